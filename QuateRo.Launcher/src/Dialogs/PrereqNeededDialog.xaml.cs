/*
 * Code-behind for a two-button dialog: Launch sets DialogResult true, Cancel sets it false,
 * returning that from ShowDialog.
 */
using System.Windows;

namespace QuateRo.Launcher.UI.Dialogs
{
	public partial class PrereqNeededDialog
	{
		public PrereqNeededDialog()
		{
			InitializeComponent();
		}

		public void Launch(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		public void Cancel(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
