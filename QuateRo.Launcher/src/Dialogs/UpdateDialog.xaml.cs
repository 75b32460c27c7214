using System.Windows;

namespace QuateRo.Launcher.UI.Dialogs
{
	/// <summary>
	/// Shows an update found and asks whether to apply it now: ShowDialog returns true for yes.
	/// </summary>
	public partial class UpdateDialog : Window
	{
		public UpdateDialog(UpdateDescription description)
		{
			InitializeComponent();
			Heading.Text = description.Version != null
				? string.Format("Version {0} of QuateRo is available. QuateRo restarts to install it.", description.Version)
				: "A new version of QuateRo is available. QuateRo restarts to install it.";
			Notes.Text = description.ReleaseNotes;
		}

		private void Update_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
