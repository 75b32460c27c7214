namespace QuateRo.Launcher.UI.Views
{
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Data;
    using QuateRo.Store;
    using QuateRo.UI;

    /// <summary>
    /// A view of a list of products, sorted by <see cref="GenerateSortComparer"/>; its XAML shows
    /// <see cref="SortedProducts"/>.
    /// </summary>
    public class ProductListView : PlayerView
    {
        private static readonly DependencyPropertyKey SortedProductsPropertyKey =
            DependencyProperty.RegisterReadOnly("SortedProducts", typeof(ICollectionView), typeof(ProductListView), new UIPropertyMetadata(null));

        public static readonly DependencyProperty SortedProductsProperty = SortedProductsPropertyKey.DependencyProperty;

        /// <summary>
        /// The products shown, in their order.
        /// </summary>
        public ICollectionView SortedProducts
        {
            get { return (ICollectionView)GetValue(SortedProductsProperty); }
            private set { SetValue(SortedProductsPropertyKey, value); }
        }

        /// <summary>
        /// Shows these products (null for none).
        /// </summary>
        protected void ShowProducts(IList products)
        {
            if (products == null)
            {
                SortedProducts = null;
                return;
            }
            SortedProducts = new ListCollectionView(products) { CustomSort = new Sort(GenerateSortComparer()) };
        }

        /// <summary>
        /// By default, by the name the user's sort text matches best.
        /// </summary>
        protected virtual IComparer<Product> GenerateSortComparer()
        {
            return ProductSort.ByNameString(SortString);
        }

        protected override void OnSortStringChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnSortStringChanged(e);
            var view = SortedProducts as ListCollectionView;
            if (view != null)
                view.CustomSort = new Sort(GenerateSortComparer());
        }

        /// <summary>
        /// A collection view sorts through the non-generic IComparer.
        /// </summary>
        private sealed class Sort : IComparer
        {
            private readonly IComparer<Product> comparer;

            public Sort(IComparer<Product> comparer)
            {
                this.comparer = comparer;
            }

            public int Compare(object x, object y)
            {
                return comparer.Compare((Product)x, (Product)y);
            }
        }
    }
}
