/*
 * A WPF dialog that asks whether to install an update, returning true for Install and false for
 * Skip through DialogResult.
 */
using System.Windows;

namespace QuateRo.ProductLauncher {
    /// <summary>
    /// Interaction logic for UpdatePrompt.xaml
    /// </summary>
    public partial class UpdatePrompt : Window {
        public UpdatePrompt() {
            InitializeComponent();
            Icon = UI.UiHelpers.LoadWin32Icon(Application.Current.GetType().Module, "#32512");
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e) {
            // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog returns
            // this value to the caller.
            DialogResult = true;
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e) {
            DialogResult = false;
        }
    }
}
