/*
 * Lists the manager's products on sale and re-points the list on each manager change. Each time
 * the view becomes visible while a manager is set, it tells the manager that every sale has been
 * seen.
 */
using System.Windows;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views
{
    /// <summary>
    /// The products on sale; opening the list marks every sale as seen.
    /// </summary>
    public partial class OnSale : ProductListView
    {
        public OnSale()
        {
            InitializeComponent();
            IsVisibleChanged += (s, e) =>
            {
                // Becoming hidden marks nothing.
                if (IsVisible && ProductManager != null)
                    ProductManager.NotifySeenAllSales();
            };
        }

        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnProductManagerChanged(e);
            var manager = e.NewValue as StoreProductManager;
            ShowProducts(manager != null ? manager.OnSale : null);
        }
    }
}
