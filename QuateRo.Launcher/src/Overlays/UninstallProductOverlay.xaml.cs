/*
 * Runs an uninstall task from a button. The constructor hands the task to the base overlay, the
 * click starts uninstalling, and success clears the overlay by switching to null.
 */
using static QuateRo.Store.ProductManager;

namespace QuateRo.Launcher.UI.Overlays
{
	/// <summary>
	/// Interaction logic for UninstallProductOverlay.xaml
	/// </summary>
	public partial class UninstallProductOverlay
	{
		/// <summary>
		/// The cast holds because the only constructor accepts an UninstallProductTask.
		/// </summary>
		public UninstallProductTask UninstallTask { get { return (UninstallProductTask)Task; } }

		public UninstallProductOverlay(UninstallProductTask task)
			: base(task)
		{
			InitializeComponent();
		}

		protected override void OnTaskSucceeded(StatusEventArgs e)
		{
			SwitchOverlay(null);
		}

		private void Uninstall_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			UninstallTask.BeginUninstalling();
		}
	}
}
