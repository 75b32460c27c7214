/*
 * Keeps a prerequisite's number as its own value type, comparing, hashing and testing equality by
 * that number alone. Parse turns invariant-culture decimal text into an ID, and ToString writes
 * plain decimal digits, so "42" parses to an ID whose ToString is again "42". The private
 * Converter, attached through the TypeConverter attribute, lets type-descriptor readers build an
 * ID from a string.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuateRo.Store
{
	/// <summary>
	/// Represents a prerequisite's ID: a number, written in decimal on the wire and in the catalogue.
	/// </summary>
	[TypeConverter(typeof(PrerequisiteID.Converter))]
	public struct PrerequisiteID : IEquatable<PrerequisiteID>
	{
		private long value;

		public PrerequisiteID(long value)
		{
			this.value = value;
		}

		public long Value
		{
			get { return value; }
		}

		#region Equality
		public static bool operator ==(PrerequisiteID a, PrerequisiteID b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(PrerequisiteID a, PrerequisiteID b)
		{
			return !a.Equals(b);
		}

		public bool Equals(PrerequisiteID other)
		{
			return value == other.value;
		}
		public override bool Equals(object obj)
		{
			// A boxed value of another type, even a CategoryID with the same number, is never
			// equal.
			if (obj == null || !(obj is PrerequisiteID)) return false;
			return Equals((PrerequisiteID)obj);
		}
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
		#endregion

		public static PrerequisiteID Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			return new PrerequisiteID(Int64.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture));
		}

		public override string ToString()
		{
			return value.ToString("D", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads a PrerequisiteID from its decimal text, as catalogue metadata holds it.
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
				// Any non-string source goes to the base converter, which throws
				// NotSupportedException.
				return base.ConvertFrom(context, culture, value);
			}
		}
	}
}
