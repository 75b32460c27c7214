/*
 * Records which of two buttons the user pressed on this overlay: Status starts at Waiting, the
 * enum's default, and the click handlers change it to Play or Cancel for other code to read.
 */
namespace QuateRo.Launcher.UI.Overlays
{
	/// <summary>
	/// Interaction logic for PrerequisitesInstalledOverlay.xaml
	/// </summary>
	public partial class PrerequisitesInstalledOverlay
	{
		public PrerequisitesInstalledOverlay()
		{
			InitializeComponent();
		}

		public UiStatus Status { get; private set; }

		public enum UiStatus
		{
			Waiting, Play, Cancel
		}

		private void Play_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Status = UiStatus.Play;
		}

		private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Status = UiStatus.Cancel;
		}
	}
}
