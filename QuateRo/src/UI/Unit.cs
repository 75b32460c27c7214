namespace QuateRo.UI
{
	/// <summary>
	/// A unit of a <see cref="UnitConverter"/>: how many base units it holds and its format.
	/// </summary>
	public class Unit
	{
		public double Scale { get; set; }

		public string Format { get; set; }
	}
}
