/*
 * Wraps Windows data protection (DPAPI) and `SecureString` handling. `Encrypt` and `Decrypt` pass
 * the data to `ProtectedData` with entropy that `GetEntropy` derives from the assembly's public
 * key token and the pass bytes. Data can therefore be decrypted only with the same pass bytes, the
 * same scope and an assembly signed with the same key. The `SecureString` helpers copy the
 * characters to unmanaged memory only briefly, and zero and free that copy in `finally` blocks.
 */
using System;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace QuateRo
{
	public static class CryptoHelpers
	{
		/// <summary>
		/// Pass bytes used by the overloads that take none, so their output is tied to this fixed
		/// value.
		/// </summary>
		private static readonly byte[] DefaultPass = new byte[] { 1, 2, 3, 4 };

		public static byte[] Encrypt(byte[] data, byte[] passBytes, DataProtectionScope scope)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (passBytes == null)
				throw new ArgumentNullException("passBytes");

			// `Decrypt` builds its entropy the same way, so both sides must pass identical bytes.
			var entropy = GetEntropy(passBytes);
			return ProtectedData.Protect(data, entropy, scope);
		}

		public static byte[] Encrypt(byte[] data, DataProtectionScope scope)
		{
			return Encrypt(data, DefaultPass, scope);
		}

		public static byte[] Decrypt(byte[] data, byte[] passBytes, DataProtectionScope scope)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (passBytes == null)
				throw new ArgumentNullException("passBytes");

			var entropy = GetEntropy(passBytes);
			return ProtectedData.Unprotect(data, entropy, scope);
		}

		public static byte[] Decrypt(byte[] data, DataProtectionScope scope)
		{
			return Decrypt(data, DefaultPass, scope);
		}

		/// <summary>
		/// Returns the token itself when the pass is empty. Otherwise it XORs the token and the
		/// pass, each repeated cyclically, out to the longer length. With an 8-byte token and 3
		/// pass bytes the result has 8 bytes, and `result[5]` is `token[5] ^ pass[2]`.
		/// </summary>
		private static byte[] GetEntropy(byte[] passBytes)
		{
			byte[] entropy = typeof(CryptoHelpers).Assembly.GetName().GetPublicKeyToken();
			if (passBytes.Length == 0)
				return entropy;

			var result = new byte[Math.Max(entropy.Length, passBytes.Length)]; // arrays are initialized to zeros by default
			for (int i = 0; i < result.Length; i++)
				result[i] = (byte)(entropy[i % entropy.Length] ^ passBytes[i % passBytes.Length]);
			return result;
		}

		/// <summary>
		/// Hashes the UTF-16 bytes of the string: two bytes per character, with no terminator.
		/// </summary>
		public static byte[] GetSha1Hash(this SecureString str)
		{
			if (str == null)
				throw new ArgumentNullException("str");

			var buf = new byte[2 * str.Length];
			GCHandle handle = default(GCHandle);
			IntPtr nativeStr = IntPtr.Zero;
			// The handle is allocated inside the `try`, so the `finally` block can unpin it
			// whatever fails.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				// Pinning keeps the garbage collector from moving the buffer and leaving unzeroed
				// copies of the characters behind.
				handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
				nativeStr = Marshal.SecureStringToGlobalAllocUnicode(str);
				Marshal.Copy(nativeStr, buf, 0, buf.Length);
				using(var provider = new SHA1Managed())
				{
					return provider.ComputeHash(buf);
				}
			}
			finally
			{
				// Runs on every path, including after the hash has been returned: it zeroes the
				// native copy, clears the managed buffer and only then unpins it.
				if (nativeStr != IntPtr.Zero)
					Marshal.ZeroFreeGlobalAllocUnicode(nativeStr);
				Array.Clear(buf, 0, buf.Length);
				if (handle.IsAllocated)
					handle.Free();
			}
		}

		/// <summary>
		/// Two nulls, or one instance passed twice, compare equal. A single null is unequal.
		/// Strings of different lengths are rejected before any contents are copied out.
		/// </summary>
		public static bool PasswordsEqual(SecureString a, SecureString b)
		{
			if (ReferenceEquals(a, b))
				return true;
			if (a == null || b == null)
				return false;
			if (a.Length != b.Length)
				return false;

			IntPtr nativeA = IntPtr.Zero;
			IntPtr nativeB = IntPtr.Zero;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				nativeA = Marshal.SecureStringToGlobalAllocUnicode(a);
				nativeB = Marshal.SecureStringToGlobalAllocUnicode(b);
				int byteLen = a.Length * 2;
				// Compares the UTF-16 bytes one at a time and stops at the first difference.
				for (int i = 0; i < byteLen; i++)
				{
					if (Marshal.ReadByte(nativeA, i) != Marshal.ReadByte(nativeB, i))
						return false;
				}
				return true;
			}
			finally
			{
				if (nativeA != IntPtr.Zero)
					Marshal.ZeroFreeGlobalAllocUnicode(nativeA);
				if (nativeB != IntPtr.Zero)
					Marshal.ZeroFreeGlobalAllocUnicode(nativeB);
			}
		}

		/// <summary>
		/// Returns the contents as an ordinary managed string. Only the temporary native copy is
		/// zeroed and freed.
		/// </summary>
		internal static string BreakSecurity(this SecureString str)
		{
			if (str == null)
				throw new ArgumentNullException("str");

			IntPtr nativeStr = IntPtr.Zero;
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
				nativeStr = Marshal.SecureStringToGlobalAllocUnicode(str);
				return Marshal.PtrToStringUni(nativeStr, str.Length);
			}
			finally
			{
				if (nativeStr != IntPtr.Zero)
					Marshal.ZeroFreeGlobalAllocUnicode(nativeStr);
			}
		}
	}
}
