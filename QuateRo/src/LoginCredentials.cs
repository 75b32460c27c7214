/*
 * Holds a user name and an optional SecureString password and round-trips them through an
 * encrypted blob. ToEncryptedBytes packs both into a length-prefixed buffer for
 * CryptoHelpers.Encrypt with the current-user scope. FromEncryptedBytes undoes this with
 * CryptoHelpers.Decrypt and the same scope, and the Write and Load overloads only move that blob
 * to and from a stream or a file. A second reader parses an older BinaryReader layout, so stored
 * credentials can be loaded that way and written back in the current one.
 */
using System;
using System.IO;
using System.Text;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuateRo
{

public class LoginCredentials
{
		public string UserName { get; private set; }
		public SecureString Password { get; private set; }
		/// <summary>
		/// A null user name is rejected, but a null password is kept and means no password, which
		/// the blob keeps apart from an empty one.
		/// </summary>
		public LoginCredentials(string userName, SecureString password)
		{
				if (userName == null)
						throw new ArgumentNullException("userName");
				UserName = userName;
				Password = password;
		}
		/// <summary>
		/// The salt is the bytes from CryptoHelpers.GetSha1Hash of the password, or 20 zero bytes
		/// when there is none, followed by the UTF-8 user name. User "bob" with no password gives
		/// 23 bytes.
		/// </summary>
		public byte[] CreateSalt()
		{
				var user = Encoding.UTF8.GetBytes(UserName);
				var pass = Password != null ? CryptoHelpers.GetSha1Hash(Password) : new byte[20];
				var salt = new byte[pass.Length + user.Length];
				Array.Copy(pass, 0, salt, 0, pass.Length);
				Array.Copy(user, 0, salt, pass.Length, user.Length);
				return salt;
		}
		/// <summary>
		/// Layout before encryption: bytes 0-3 hold the name's byte count, and bytes 4-7 hold the
		/// password's char count, or -1 when it is null. Then come the UTF-8 name and the password
		/// at two bytes per UTF-16 char in machine order. User "bob" with password "pw" gives 8 + 3
		/// + 4 = 15 bytes.
		/// </summary>
		public byte[] ToEncryptedBytes()
		{
				var user = Encoding.UTF8.GetBytes(UserName);
				var size = 8 + user.Length;
				if (Password != null)
						size += 2 * Password.Length;
				var bytes = new byte[size];
				var gch = default(GCHandle);
				RuntimeHelpers.PrepareConstrainedRegions();
				try {
						// Pinning stops the collector from moving the plaintext buffer, so the
						// clear in the finally block reaches the memory that held it.
						gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
						Array.Copy(BitConverter.GetBytes(user.Length), 0, bytes, 0, 4);
						Array.Copy(BitConverter.GetBytes(Password != null ? Password.Length : -1), 0, bytes, 4, 4);
						Array.Copy(user, 0, bytes, 8, user.Length);
						if (Password != null && Password.Length != 0) {
								// The unmanaged copy of the password is zeroed and freed right
								// after use, even when Marshal.Copy throws.
								var ptr = Marshal.SecureStringToGlobalAllocUnicode(Password);
								try {
										Marshal.Copy(ptr, bytes, 8 + user.Length, Password.Length * 2);
								} finally {
										Marshal.ZeroFreeGlobalAllocUnicode(ptr);
								}
						}
						return CryptoHelpers.Encrypt(bytes, DataProtectionScope.CurrentUser);
				} finally {
						Array.Clear(bytes, 0, bytes.Length);
						if (gch.IsAllocated)
								gch.Free();
				}
		}
		public void Write(Stream stream)
		{
				if (stream == null)
						throw new ArgumentNullException("stream");
				if (!stream.CanWrite)
						throw new ArgumentException();
				var bytes = ToEncryptedBytes();
				stream.Write(bytes, 0, bytes.Length);
		}
		public void Write(string path)
		{
				if (path == null)
						throw new ArgumentNullException("path");
				var bytes = ToEncryptedBytes();
				File.WriteAllBytes(path, bytes);
		}

		public static LoginCredentials FromEncryptedBytes(byte[] encryptedBlob)
		{
				if (encryptedBlob == null)
						throw new ArgumentNullException("encryptedBlob");
				var creds = new LoginCredentials(string.Empty, null);
				byte[] bytes = null;
				var gch = default(GCHandle);
				RuntimeHelpers.PrepareConstrainedRegions();
				try {
						bytes = CryptoHelpers.Decrypt(encryptedBlob, DataProtectionScope.CurrentUser);
						gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
						// Fewer than 8 bytes cannot hold the two length fields. A length that runs
						// past the buffer makes the reads below throw.
						if (bytes.Length < 8)
								throw new InvalidDataException();
						int userLength = BitConverter.ToInt32(bytes, 0);
						int passLength = BitConverter.ToInt32(bytes, 4);
						creds.UserName = Encoding.UTF8.GetString(bytes, 8, userLength);
						// A count of -1 leaves Password null, while 0 yields an empty read-only
						// SecureString, keeping the null/empty difference.
						if (passLength >= 0) {
								var sec = new SecureString();
								for (int i = 0; i < passLength; i++)
								    sec.AppendChar(BitConverter.ToChar(bytes, 8 + userLength + i * 2));
								sec.MakeReadOnly();
								creds.Password = sec;
						}
				} finally {
						if (bytes != null) {
								Array.Clear(bytes, 0, bytes.Length);
								if (gch.IsAllocated)
										gch.Free();
						}
				}
				return creds;
		}
		public static LoginCredentials Load(Stream stream)
		{
				if (stream == null)
						throw new ArgumentNullException("stream");
				var blob = IoHelpers.ReadToEnd(stream);
				return FromEncryptedBytes(blob);
		}
		public static LoginCredentials Load(string path)
		{
				if (path == null)
						throw new ArgumentNullException("path");
				var blob = File.ReadAllBytes(path);
				return FromEncryptedBytes(blob);
		}

		// For migrating to new format
		public static LoginCredentials FromOldFormatEncryptedBytes(byte[] encryptedBlob)
		{
				if (encryptedBlob == null)
						throw new ArgumentNullException("encryptedBlob");
				var creds = new LoginCredentials(string.Empty, null);
				byte[] bytes = null;
				var gch = default(GCHandle);
				RuntimeHelpers.PrepareConstrainedRegions();
				try {
						bytes = CryptoHelpers.Decrypt(encryptedBlob, DataProtectionScope.CurrentUser);
						gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
						// The old layout is a length-prefixed UTF-8 name read by
						// BinaryReader.ReadString, then a bool flag. Only when the flag is true
						// does a second length-prefixed string follow, holding the password.
						var r = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
						creds.UserName = r.ReadString();
						bool hasPw = r.ReadBoolean();
						if (hasPw) {
								var s = r.ReadString();
								var sec = new SecureString();
								for (int i = 0; i < s.Length; i++)
									sec.AppendChar(s[i]);
								sec.MakeReadOnly();
								creds.Password = sec;
						}
				} finally {
						if (bytes != null) {
								Array.Clear(bytes, 0, bytes.Length);
								if (gch.IsAllocated)
										gch.Free();
						}
				}
				return creds;
		}
		public static LoginCredentials LoadOldFormat(Stream stream)
		{
				if (stream == null)
						throw new ArgumentNullException("stream");
				var blob = IoHelpers.ReadToEnd(stream);
				return FromOldFormatEncryptedBytes(blob);
		}
		public static LoginCredentials LoadOldFormat(string path)
		{
				if (path == null)
						throw new ArgumentNullException("path");
				var blob = File.ReadAllBytes(path);
				return FromOldFormatEncryptedBytes(blob);
		}
}

}
