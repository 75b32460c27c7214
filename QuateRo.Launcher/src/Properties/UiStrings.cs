namespace QuateRo.Launcher.Properties
{
	/// <summary>
	/// The launcher's messages shown from code.
	/// </summary>
	internal static class UiStrings
	{
		public const string Msg_FailedToForgetLoginCredentials = "Your sign-in details could not be removed from this computer.";
	}
}
