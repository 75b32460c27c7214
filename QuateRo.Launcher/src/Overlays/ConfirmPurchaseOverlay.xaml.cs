/*
 * Asks for the account password to confirm a purchase and runs the ConfirmPurchaseTask with it,
 * while TaskOverlay calls back on success or failure. A failure keeps the user here to retry,
 * unless the task reports invalid credit. In that case control passes to AddCreditCardOverlay,
 * which returns to this same overlay.
 */
using System.Windows;
using System.Windows.Controls;
using QuateRo.Launcher.Tasks;
using QuateRo.Store;
using Strings = QuateRo.Launcher.Properties.UiStrings;

namespace QuateRo.Launcher.UI.Overlays
{
    /// <summary>
    /// Interaction logic for ConfirmPurchaseOverlay.xaml
    /// </summary>
    public partial class ConfirmPurchaseOverlay : TaskOverlay
    {
        public ConfirmPurchaseTask PurchaseTask { get { return (ConfirmPurchaseTask)Task; } }

        public ConfirmPurchaseOverlay(ConfirmPurchaseTask task) : base(task)
        {
            InitializeComponent();
        }

        protected override void OnTaskSucceeded(StatusEventArgs e)
        {
            SwitchOverlay(null);
        }

        protected override void OnTaskFailed(StatusEventArgs e)
        {
            PasswordEdit.Focus();
            // Selecting the rejected password lets the user retype it at once.
            PasswordEdit.SelectAll();

            var exception = e.Status as CodedErrorException;
            // Reason is type-checked before the cast, so failures carrying another reason type
            // stay on this overlay.
            if(exception != null && exception.Reason is ConfirmPurchaseTask.PurchaseFailureReason && (ConfirmPurchaseTask.PurchaseFailureReason)exception.Reason == ConfirmPurchaseTask.PurchaseFailureReason.InvalidCredit)
                SwitchOverlay(new AddCreditCardOverlay(this));
        }

        void confirm_Click(object sender, RoutedEventArgs e)
        {
            PurchaseTask.BeginTask(PasswordEdit.Password);
        }

        void PasswordEdit_GotFocus(object sender, RoutedEventArgs e)
        {
            PasswordEdit.SelectAll();
        }

        void Self_Loaded(object sender, RoutedEventArgs e)
        {
            PasswordEdit.Focus();
        }
    }
}
