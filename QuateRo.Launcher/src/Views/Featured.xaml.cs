/*
 * Lists the product manager's featured products. Each time the manager property changes, it shows
 * the new manager's list, or nothing when the manager is cleared.
 */
using System.Windows;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views
{
    /// <summary>
    /// The store's featured products.
    /// </summary>
    public partial class Featured : ProductListView
    {
        public Featured()
        {
            InitializeComponent();
        }

        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnProductManagerChanged(e);
            var manager = e.NewValue as StoreProductManager;
            ShowProducts(manager != null ? manager.Featured : null);
        }
    }
}
