namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// The icon of a tray balloon.
	/// </summary>
	public enum NotifyBalloonIcon
	{
		Info,
		Warning,
		Error,
		Custom,
	}
}
