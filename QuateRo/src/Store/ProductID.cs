/*
 * Wraps a product's numeric ID in its own type, with value equality on the number,
 * invariant-culture decimal parsing and printing, and a type converter that turns metadata text
 * into an ID. Zero, the default value, is the invalid ID, so an unset field and a failed TryParse
 * both read as invalid.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace QuateRo.Store
{
	/// <summary>
	/// Represents a product's ID: a number, written in decimal on the wire and in the catalogue.
	/// </summary>
	[TypeConverter(typeof(ProductID.Converter))]
	public struct ProductID : IEquatable<ProductID>
	{
		/// <summary>
		/// Represents an invalid product ID; the same as default(ProductID).
		/// </summary>
		public static readonly ProductID Invalid = default(ProductID);

		private long value;

		public ProductID(long value)
		{
			this.value = value;
		}

		public long Value
		{
			get { return value; }
		}

		public bool IsValid
		{
			// Compares with Invalid, so an ID of 0 is invalid, and a parsed "0" counts as invalid
			// too.
			get { return !Equals(Invalid); }
		}

		#region Equality
		public static bool operator ==(ProductID a, ProductID b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(ProductID a, ProductID b)
		{
			return !a.Equals(b);
		}

		public bool Equals(ProductID other)
		{
			return value == other.value;
		}
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is ProductID)) return false;
			return Equals((ProductID)obj);
		}
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
		#endregion

		public static ProductID Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			// NumberStyles.Integer accepts surrounding spaces and a leading sign, so " -12 "
			// parses to -12; overflow or any other text throws.
			return new ProductID(Int64.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture));
		}

		public static bool TryParse(string text, out ProductID id)
		{
			long value;
			bool parsed = Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
			// On failure, including null text, id becomes Invalid.
			id = parsed ? new ProductID(value) : Invalid;
			return parsed;
		}

		public override string ToString()
		{
			// "D" with the invariant culture writes plain digits with no group separators, such as
			// 1234567, so the text parses back with Parse.
			return value.ToString("D", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads a ProductID from its decimal text, as catalogue metadata holds it.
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
