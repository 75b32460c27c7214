/*
 * Wraps a category's long number in a value type whose equality, ==, != and hash code all use that
 * number alone, so two IDs made from the same value act as the same dictionary key. Parse reads
 * invariant-culture decimal text and ToString writes plain digits back, so "42" round-trips to
 * "42". The nested Converter, attached by the TypeConverter attribute, lets type-descriptor
 * readers turn strings into a CategoryID through Parse.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuateRo.Store
{
	/// <summary>
	/// Represents a store category's ID: a number, written in decimal on the wire and in the catalogue.
	/// </summary>
	[TypeConverter(typeof(CategoryID.Converter))]
	public struct CategoryID : IEquatable<CategoryID>
	{
		private long value;

		public CategoryID(long value)
		{
			this.value = value;
		}

		public long Value
		{
			get { return value; }
		}

		#region Equality
		public static bool operator ==(CategoryID a, CategoryID b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(CategoryID a, CategoryID b)
		{
			return !a.Equals(b);
		}

		public bool Equals(CategoryID other)
		{
			return value == other.value;
		}
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is CategoryID)) return false;
			return Equals((CategoryID)obj);
		}
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
		#endregion

		public static CategoryID Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			// NumberStyles.Integer allows surrounding white space and a leading sign, so " -12 "
			// parses to -12. Text beyond the long range throws OverflowException, and other
			// non-digits throw FormatException.
			return new CategoryID(Int64.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture));
		}

		public override string ToString()
		{
			return value.ToString("D", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads a CategoryID from its decimal text, as catalogue metadata holds it.
		/// </summary>
		private sealed class Converter : TypeConverter
		{
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				var text = value as string;
				if (text != null)
					return Parse(text.Trim());
				return base.ConvertFrom(context, culture, value);
			}
		}
	}
}
