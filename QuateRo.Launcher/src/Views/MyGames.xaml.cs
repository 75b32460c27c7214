/*
 * Shows its own product list, given to the base view once at construction and then only refilled.
 * The list holds the catalogue products whose IDs the profile has licensed. Each manager change
 * moves its handlers to the new manager's catalogue and licence collections. Any change in either
 * collection clears and rebuilds the whole list.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views
{
    /// <summary>
    /// The user's games: the catalogue's products licensed to the user, kept current as licences
    /// and the catalogue change.
    /// </summary>
    public partial class MyGames : ProductListView
    {
        private readonly ProductList games = new ProductList();
        private StoreProductManager manager;

        public MyGames()
        {
            InitializeComponent();
            ShowProducts(games);
        }

        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnProductManagerChanged(e);
            if (manager != null)
            {
                // Unhooking the old manager's collections stops their changes from refilling this
                // view after the manager is replaced.
                manager.Products.CollectionChanged -= Refill;
                manager.Profile.LicensedProducts.CollectionChanged -= Refill;
            }
            manager = e.NewValue as StoreProductManager;
            if (manager != null)
            {
                manager.Products.CollectionChanged += Refill;
                manager.Profile.LicensedProducts.CollectionChanged += Refill;
            }
            Refill(null, null);
        }

        private void Refill(object sender, NotifyCollectionChangedEventArgs e)
        {
            games.Clear();
            if (manager == null)
                return;
            // Products are added in catalogue order; the base view's sorted collection view orders
            // them for display.
            foreach (var product in manager.Products.Where(p => manager.Profile.LicensedProducts.Contains(p.ID)))
                games.Add(product);
        }
    }
}
