/*
 * Lists the store manager's TopTen products, ordered by each product's "TopTenIndex" value.
 */
using System.Collections.Generic;
using System.Windows;
using QuateRo.Store;
using QuateRo.UI;

namespace QuateRo.Launcher.UI.Views {
    /// <summary>
    /// Interaction logic for TopTen.xaml
    /// </summary>
    public partial class TopTen : ProductListView {
        /// <summary>
        /// The comparison subtracts the indices, so 3 against 7 gives -4 and index 3 sorts first.
        /// The second lambda tests that a product has an index.
        /// </summary>
        private static ProductSort ByTopTenIndex = new ProductSort((a, b) => { return (int)a["TopTenIndex"] - (int)b["TopTenIndex"]; }, p => p["TopTenIndex"] != null);

        #region Constructor(s)
        public TopTen() {
            InitializeComponent();
        }
        #endregion

        #region Protected Methods
        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e) {
            base.OnProductManagerChanged(e);
            var manager = e.NewValue as StoreProductManager;
            // A manager that is not a StoreProductManager, or null, shows nothing.
            ShowProducts(manager != null ? manager.TopTen : null);
        }

        protected override IComparer<Product> GenerateSortComparer() {
            return ByTopTenIndex;
        }
        #endregion
    }
}
