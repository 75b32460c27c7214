/*
 * Parses and formats numbers, booleans, Unix times and hex digits with the invariant culture, so
 * text written by the ToString overloads parses the same way on any locale.
 */
using System;
using System.Globalization;

namespace QuateRo
{

public static class ParseHelpers
{
		public static bool ParseBool(string s)
		{ return bool.Parse(s); }
		public static int ParseInt32(string s)
		{ return Int32.Parse(s, CultureInfo.InvariantCulture); }
		public static uint ParseUInt32(string s)
		{ return UInt32.Parse(s, CultureInfo.InvariantCulture); }
		public static long ParseInt64(string s)
		{ return Int64.Parse(s, CultureInfo.InvariantCulture); }
		public static ulong ParseUInt64(string s)
		{ return UInt64.Parse(s, CultureInfo.InvariantCulture); }
		public static double ParseDouble(string s)
		{ return Double.Parse(s, CultureInfo.InvariantCulture); }

		private static readonly DateTime UnixEpoch =
			new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		/// <summary>
		/// Seconds count from 1970-01-01 UTC, so ParseUnixTime of "1.5" gives one and a half
		/// seconds past that instant.
		/// </summary>
		public static DateTime UnixTimeToDateTime(double secondsSinceEpoch)
		{
				return UnixEpoch.AddSeconds(secondsSinceEpoch);
		}
		public static DateTime ParseUnixTime(string s)
		{ return UnixTimeToDateTime(ParseDouble(s)); }
		/// <summary>
		/// DateTime subtraction ignores Kind, so the date's clock value is counted as if it were
		/// UTC.
		/// </summary>
		public static double DateTimeToUnixTime(this DateTime date)
		{
				return (date - UnixEpoch).TotalSeconds;
		}

		public static byte ParseHexByte(string s, int index)
		{
				// Two hex digits are at most 255, so the cast to byte loses nothing.
				return (byte)ParseHexChars(s, index, 2);
		}
		/// <summary>
		/// Reads count digits, most significant first: "1F" gives 1 * 16 + 15 = 31. A char outside
		/// 0-9, a-f or A-F throws FormatException, and reading past the string's end throws.
		/// </summary>
		public static int ParseHexChars(string s, int index, int count)
		{
				var res = 0;
				for (int i = 0; i < count; i++)
						res = res * 0x10 + ParseHexChar(s[index + i]);
				return res;
		}
		public static int ParseHexChar(char c)
		{
				if ('0' <= c && c <= '9')
						return c - '0';
				else if ('a' <= c && c <= 'f')
						return c - 'a' + 0x0A;
				else if ('A' <= c && c <= 'F')
						return c - 'A' + 0x0A;
				else throw new FormatException("Invalid hex character.");
		}

		public static string ToString(bool b) { return b.ToString(); }
		public static string ToString(int n)
		{ return n.ToString(CultureInfo.InvariantCulture); }
		public static string ToString(uint n)
		{ return n.ToString(CultureInfo.InvariantCulture); }
		public static string ToString(long n)
		{ return n.ToString(CultureInfo.InvariantCulture); }
		public static string ToString(ulong n)
		{ return n.ToString(CultureInfo.InvariantCulture); }
		public static string ToString(double n)
		{ return n.ToString(CultureInfo.InvariantCulture); }
}

}
