using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views {
    /// <summary>
    /// Interaction logic for Search.xaml
    /// </summary>
    public partial class Search : ProductListView {
        /// <summary>
        /// Read-only outside this class, so only a search or a clear can change it. Null means no
        /// search is active.
        /// </summary>
        static readonly DependencyPropertyKey FoundProductsPropertyKey = DependencyProperty.RegisterReadOnly("FoundProducts", typeof(ProductList), typeof(Search), new UIPropertyMetadata(null));
        public static readonly DependencyProperty FoundProductsProperty = FoundProductsPropertyKey.DependencyProperty;

        public ProductList FoundProducts {
            get { return (ProductList)GetValue(FoundProductsProperty); }
            private set { SetValue(FoundProductsPropertyKey, value); }
        }

        /// <summary>
        /// Text of the last search, kept so that later catalogue changes can be tested against it.
        /// It is null whenever FoundProducts is null.
        /// </summary>
        private string matchText;

        public Search() {
            InitializeComponent();

            // Set the search box as the focus subject
            FocusManager.SetFocusedElement(this, SearchBox);
        }

        /// <summary>
        /// Builds a new list instead of editing the old one, so bindings get a fresh value each
        /// search. An empty search text matches every product.
        /// </summary>
        private void FindMatching(string matchText) {
            var result = new ProductList();
            foreach(Product product in ProductManager.Products) {
                if(HasMatch(product.Name, matchText)) {
                    result.Add(product);
                }
            }

            this.matchText = matchText;
            this.FoundProducts = result;
        }

        /// <summary>
        /// Case-insensitive substring test. An empty toMatch matches any text; a null text (a
        /// product whose metadata hasn't loaded yet) matches nothing.
        /// </summary>
        private bool HasMatch(string text, string toMatch) {
            return text != null && text.IndexOf(toMatch, StringComparison.InvariantCultureIgnoreCase) != -1;
        }

        private void ClearSearchResults() {
            FoundProducts = null;
            matchText = null;
        }

        #region event handlers
        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e) {
            // The results came from the old manager's products, so they are dropped before the
            // handlers move to the new collection.
            ClearSearchResults();
            // Unhooking the old collection stops a detached catalogue from editing the current
            // results.
            if(e.OldValue != null) {
                (e.OldValue as ProductManager).Products.CollectionChanged -= Products_CollectionChanged;
            }

            if(e.NewValue != null) {
                (e.NewValue as ProductManager).Products.CollectionChanged += Products_CollectionChanged;
            }
            base.OnProductManagerChanged(e);
        }

        private void Products_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            switch(e.Action) {
                case NotifyCollectionChangedAction.Add:
                    // added to the collection - if there's any active searching,
                    // it might match the product and make it a member
                    if(matchText != null && FoundProducts != null) {
                        // Only newly added items are tested, so the existing results keep their
                        // order.
                        foreach(Product p in e.NewItems) {
                            if(HasMatch(p.Name, matchText)) {
                                FoundProducts.Add(p);
                            }
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    // removed from the collection - if they were a member because
                    // of search matching, remove them
                    if(FoundProducts != null) {
                        foreach(Product p in e.OldItems) {
                            FoundProducts.Remove(p);
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    // if the object they were replaced with is in the
                    // FoundProducts, replace that too
                    if(FoundProducts != null) {
                        // Old items are removed before the new ones are tested, so an item
                        // replaced by itself stays listed once.
                        foreach(Product p in e.OldItems) {
                            FoundProducts.Remove(p);
                        }

                        if(matchText != null) {
                            foreach(Product np in e.NewItems) {
                                if(HasMatch(np.Name, matchText)) {
                                    FoundProducts.Add(np);
                                }
                            }
                        }
                    }
                    break;

                case NotifyCollectionChangedAction.Reset:
                    // no idea what happened - something is really wrong, just
                    // clear the search results
                    ClearSearchResults();
                    break;
            }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e) {
            // Only Return starts a search, and the key is marked handled so it goes no further.
            if(e.Key != Key.Return) {
                return;
            }

            FindMatching(SearchBox.Text);
            e.Handled = true;
        }
        #endregion
    }
}
