namespace QuateRo.UI
{
	/// <summary>
	/// What part of a window's frame an element stands for; the values are the Win32 HT codes
	/// that answer WM_NCHITTEST.
	/// </summary>
	public enum NonClientHitRegion
	{
		Error = -2,
		Transparent = -1,
		Nowhere = 0,
		Client = 1,
		Caption = 2,
		SysMenu = 3,
		GrowBox = 4,
		Menu = 5,
		HScroll = 6,
		VScroll = 7,
		MinButton = 8,
		MaxButton = 9,
		Left = 10,
		Right = 11,
		Top = 12,
		TopLeft = 13,
		TopRight = 14,
		Bottom = 15,
		BottomLeft = 16,
		BottomRight = 17,
		Border = 18,
		Close = 20,
		Help = 21,
	}
}
