/*
 * Sends the user to add a payment card after a purchase failed, then returns to the purchase
 * overlay that opened this one.
 */
using System.Windows;
using System.Windows.Controls;
using QuateRo.UI;

namespace QuateRo.Launcher.UI.Overlays
{
    /// <summary>
    /// Interaction logic for AddCreditCardOverlay.xaml
    /// </summary>
    public partial class AddCreditCardOverlay : UserControl
    {
        public AddCreditCardOverlay(ConfirmPurchaseOverlay returnOverlay)
        {
            InitializeComponent();
            this.returnOverlay = returnOverlay;
        }

        /// <summary>
        /// The same ConfirmPurchaseOverlay instance, with its task, is displayed again after the
        /// account page opens.
        /// </summary>
        ConfirmPurchaseOverlay returnOverlay;

        void next_Click(object sender, RoutedEventArgs e)
        {
            UiHelpers.ExecuteCommand(MainWindow.OpenAccountUrlCommand, ":site-sec/account?task=add_ccd", this);

            MainWindow mainWindow = GetValue(MainWindow.AppWindowProperty) as MainWindow;
            if(mainWindow != null)
                mainWindow.DisplayOverlay(returnOverlay);
        }
    }
}
