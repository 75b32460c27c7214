/*
 * File-system and stream helpers: copying and saving streams, reading exact byte counts, building
 * paths from drive roots, quoting command lines, normalizing separators, hex-escaping invalid path
 * characters, and delete or move calls that return the exception instead of throwing it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuateRo
{
	/* filesys */

	public static class IoHelpers
	{
		public const int Kilobyte = 1024;
		public const int Megabyte = 1048576;
		public const int Gigabyte = 1073741824;

		public static void Write(this Stream outStream, Stream inStream)
		{
			if (inStream == null || outStream == null)
				throw new ArgumentNullException();
			if (!inStream.CanRead || !outStream.CanWrite)
				throw new ArgumentException();

			int bytesRead;
			byte[] buffer = new byte[2 * Kilobyte];
			// Copies in 2 KB chunks until `Read` returns 0. The last `Write` is then of zero
			// bytes.
			do
			{
				bytesRead = inStream.Read(buffer, 0, buffer.Length);
				outStream.Write(buffer, 0, bytesRead);
			} while (bytesRead != 0);
		}

		public static void SaveTo(this Stream stream, string path, out long bytesWritten)
		{
			if (stream == null || path == null)
				throw new ArgumentNullException();
			if (!stream.CanRead)
				throw new ArgumentException();
			// Creates or truncates the file and holds it unshared while writing. The count is the
			// file length after the copy.
			using (var dataBuf = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				Write(dataBuf, stream);
				bytesWritten = dataBuf.Length;
			}
		}
		
		public static void SaveTo(this Stream stream, string path)
		{
			long junk;
			SaveTo(stream, path, out junk);
		}

		public static byte[] ReadToEnd(this Stream stream)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			// Needs a stream that supports `Length` and `Position`. The checked cast throws
			// `OverflowException` when more than `int.MaxValue` bytes remain.
			return ReadBytes(stream, checked((int)(stream.Length - stream.Position)));
		}

		public static byte[] ReadBytes(this Stream stream, int count)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (count < 0)
				throw new ArgumentOutOfRangeException();
			if (count == 0)
				return new byte[0];
			var arr = new byte[count];
			// A single Read may return fewer bytes than asked, so it is repeated; the array is
			// shrunk to what arrived only when the stream ends first.
			int read = 0, n;
			while (read < count && (n = stream.Read(arr, read, count - read)) > 0)
				read += n;
			if (read < count)
				Array.Resize(ref arr, read);
			return arr;
		}

		/// <summary>
		/// A root of length 1 is a drive letter, length 2 is like "C:", and length 3 is like "C:\".
		/// With root "C" and path "dir" the result is "C:\dir". With root "C:\" the path is
		/// appended as given. Any other root length throws.
		/// </summary>
		public static string CombineRootWithPath(string root, string path)
		{
			if (path[0] != '\\' && root.Length != 3)
				path = '\\' + path;
			if (root.Length == 1)
				return root + ':' + path;
			if (root.Length == 2 || root.Length == 3)
				return root + path;
			throw new ArgumentException();
		}

		public static string AggregateCommandLine(string[] args)
		{
			if (args.Length == 0)
				return string.Empty;
			var buf = new StringBuilder();
			for (int i = 0; i < args.Length; ++i)
			{
				if (i > 0)
					buf.Append(' ');
				string arg = args[i];
				// quote arguments with spaces
				bool quote = arg.IndexOf(' ') != -1;
				if (quote)
					buf.Append('"');
				// The escape range starts after the opening quote, and the closing quote is
				// appended afterwards, so neither surrounding quote gets escaped. For example, {"a
				// b", "c\"d"} yields "a b" c\"d with the first argument quoted.
				int escapeStartIdx = buf.Length;
				buf.Append(arg);
				// escape quotes
				buf.Replace("\"", "\\\"", escapeStartIdx, buf.Length - escapeStartIdx);
				if (quote)
					buf.Append('"');
			}
			return buf.ToString();
		}

		/// <summary>Verifies a path and collapses multiple slashes into single slashes and optionally removes the trailing slash.</summary>
		public static string SanitizePath(string path, bool allowTrailingSlash)
		{
			var buf = new StringBuilder(path);
			buf.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			// Scanning from the end removes the later separator of each adjacent pair, so a run of
			// any length collapses to one without shifting unscanned characters.
			for (int i = buf.Length - 1; i > 0; --i)
			{
				if (buf[i]==Path.DirectorySeparatorChar && buf[i-1]==Path.DirectorySeparatorChar)
					buf.Remove(i, 1);
			}
			if (!allowTrailingSlash && buf[buf.Length-1]==Path.DirectorySeparatorChar)
				buf.Remove(buf.Length-1, 1);
			return buf.ToString();
		}

		public static string PathEscapeString(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			char[] invalidChars = Path.GetInvalidPathChars();
			int pos = path.IndexOfAny(invalidChars);
			while (pos != -1)
			{
				// Each invalid character becomes its uppercase hex code, so code 31 becomes "1F".
				// The search then resumes after the inserted digits.
				string hex = ((int)path[pos]).ToString("X");
				path = path.Remove(pos, 1).Insert(pos, hex);
				pos += hex.Length - 1;
				pos = path.IndexOfAny(invalidChars, pos + 1);
			}
			return path;
		}

		/// <summary>
		/// Returns null on success and the caught exception on failure, so callers choose whether
		/// to report it.
		/// </summary>
		public static Exception DeleteFileEatException(string path)
		{
			try
			{
				File.Delete(path);
				return null;
			}
			catch(Exception ex)
			{
				return ex;
			}
		}

		public static Exception MoveFileEatException(string fromPath, string toPath)
		{
			try
			{
				File.Move(fromPath, toPath);
				return null;
			}
			catch (Exception ex)
			{
				return ex;
			}
		}
	}
}
