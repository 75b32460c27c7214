namespace QuateRo.UI
{
	/// <summary>
	/// The unit of <see cref="PieGeometryProvider"/>'s angles: a full turn is 360, 2π or 1.
	/// </summary>
	public enum SweepAngleUnit
	{
		Degree,
		Radian,
		Fraction,
	}
}
