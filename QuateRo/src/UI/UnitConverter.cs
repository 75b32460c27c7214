using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace QuateRo.UI
{
	/// <summary>
	/// Writes a quantity in the largest unit it reaches, such as 1536 bytes as "1.5 KB".
	/// </summary>
	public class UnitConverter
	{
		public UnitConverter()
		{
			Units = new Collection<Unit>();
		}

		/// <summary>
		/// Tried in order; list the largest unit first.
		/// </summary>
		public Collection<Unit> Units { get; private set; }

		/// <summary>
		/// The format for a value below every unit, in the base unit.
		/// </summary>
		public string DefaultFormat { get; set; }

		/// <summary>
		/// The text for zero.
		/// </summary>
		public string ZeroFormat { get; set; }

		public string ConvertToString(double value)
		{
			if (value == 0 && ZeroFormat != null)
				return string.Format(CultureInfo.CurrentCulture, ZeroFormat, value);
			foreach (var unit in Units)
			{
				if (Math.Abs(value) >= unit.Scale)
					return string.Format(CultureInfo.CurrentCulture, unit.Format, value / unit.Scale);
			}
			return string.Format(CultureInfo.CurrentCulture, DefaultFormat ?? "{0}", value);
		}
	}
}
