/*
 * General utilities: size constants, dispose-and-reset helpers, XML child lookup, truncated
 * remainder, brace matching, `StringBuilder` search, install paths, a value holder, and type
 * coercion through `TypeDescriptor` converters.
 */
using System;
using System.Text;
using System.Xml.Linq;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Reflection;

namespace QuateRo
{
	/* Utilty stuff */

	public static class Helpers
	{
		/* Size Vars */
		public const int Kilo = 1024;
		public const int Mega = Kilo * 1024;
		public const int Giga = Mega * 1024;

		/// <summary>
		/// If `Dispose` throws, the reference is not cleared. The variant below clears it
		/// regardless.
		/// </summary>
		public static void DisposeAndClear<T>(ref T value)
		{
			var disposable = value as IDisposable;
			if (disposable != null)
				disposable.Dispose();
			value = default(T);
		}

		public static void DisposeAndClearIgnoreExceptions<T>(ref T value)
		{
			var disposable = value as IDisposable;
			if (disposable != null)
			{
				try { disposable.Dispose(); }
				catch { }
			}
			value = default(T);
		}

		public static void DisposeIgnoreExceptions<T>(this T value)
		{
			var disposable = value as IDisposable;
			if (disposable != null)
			{
				try { disposable.Dispose(); }
				catch { }
			}
		}

		/// <summary>Returns the value of a child element path.</summary>
		/// <param name="path">If omitted, the element itself is queried.</param>
		/// <returns>The value of the queried element.</returns>
		public static string GetValueAt(this XElement element, params XName[] path)
		{
			if (element == null)
				throw new ArgumentNullException("element");
			if (path == null || path.Length == 0)
				return element.Value;

			for (int i = 0; i < path.Length; ++i)
			{
				element = element.Element(path[i]);
				if (element == null)
					return null;
			}
			return element.Value;
		}

		/* Math */

		public static double Mod(double x, double y)
		{
			// Zero, NaN and an infinite dividend give NaN.
			if (Double.IsNaN(x) || Double.IsNaN(y) || y == 0)
				return Double.NaN;
			if (Double.IsInfinity(x))
				return Double.NaN;
			// Returns positive zero for both signs of zero.
			if (x == 0)
				return 0;
			// Truncated remainder: the sign follows `x`. `Mod(-7, 3)` gives t = -2, so the result
			// is -7 + 6 = -1. An infinite `y` returns `x` unchanged.
			double t = Math.Truncate(x / y);
			return x - t * y;
		}

		/* StringBuilder extensions */

		public static int IndexOfMatchingBrace(this string text, int startIndex, int count, char closingBrace)
		{
			char openingBrace = text[startIndex];
			// The brace at startIndex is already counted, so the scan starts after it.
			int nestTracer = 1;
			for (int i = 1; i < count; i++)
			{
				char ch = text[startIndex + i];
				if (ch == closingBrace)
				{
					if (--nestTracer == 0)
						return startIndex + i;
				}
				else if (ch == openingBrace)
					nestTracer++;
			}
			return -1;
		}

		public static bool BeginsWith(this StringBuilder buf, string text)
		{
			if (buf.Length < text.Length)
				return false;
			for (int i = 0; i < text.Length; ++i)
			{
				if (buf[i] != text[i])
					return false;
			}
			return true;
		}

		public static int IndexOf(this StringBuilder buf, char ch, int startIdx)
		{
			for (int i = startIdx; i < buf.Length; ++i)
			{
				if (buf[i] == ch)
					return i;
			}
			return -1;
		}

		public static string GetInstallPath()
		{
			// `CodeBase` is a URI, so `LocalPath` turns it into a file path before the directory
			// is taken.
			string assemblyFileName = new Uri(typeof(Helpers).Assembly.CodeBase).LocalPath;
			return Path.GetDirectoryName(assemblyFileName);
		}

		public static string GetEntryAssemblyPath()
		{
			return new Uri(Assembly.GetEntryAssembly().CodeBase).LocalPath;
		}

		public static readonly Action EmptyAction = delegate { };

		/// <summary>
		/// Holds a value in a shared reference that several holders can read and replace.
		/// </summary>
		public class Flag<T>
		{
			public Flag() { }
			public Flag(T value) { Value = value; }
			public T Value { get; set; }

			public T Get()
			{
				return Value;
			}
		}

		public static object CoerceType(object value, Type targetType, CultureInfo culture)
		{
			// A value already of the target type is returned unchanged. Otherwise converters are
			// tried in order: the target's `ConvertFrom`, then the source's `ConvertTo`. Converter
			// exceptions are swallowed, and `NotSupportedException` is thrown only when both fail.
			if (value != null && targetType.IsAssignableFrom(value.GetType()))
				return value;
			
			if (targetType.IsGenericType && targetType.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				// For nullable targets the value is first coerced to the underlying type and then
				// wrapped by the nullable converter.
				if (value != null)
					value = CoerceType(value, targetType.GetGenericArguments()[0], culture);
				return TypeDescriptor.GetConverter(targetType).ConvertFrom(value);
			}

			var converter = TypeDescriptor.GetConverter(targetType);
			try { return converter.ConvertFrom(value); }
			catch { }
			
			if (value != null)
			{
				converter = TypeDescriptor.GetConverter(value.GetType());
				try { return converter.ConvertTo(value, targetType); }
				catch { }
			}

			throw new NotSupportedException();
		}
	}
}
