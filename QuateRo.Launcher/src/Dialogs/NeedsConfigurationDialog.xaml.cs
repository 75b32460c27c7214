using System.Windows;

namespace QuateRo.Launcher.UI.Dialogs
{
	/// <summary>
	/// Tells the user that no storage location is configured; true means run the elevated
	/// configuration.
	/// </summary>
	public partial class NeedsConfigurationDialog : Window
	{
		public NeedsConfigurationDialog()
		{
			InitializeComponent();
		}

		private void SetUp_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
