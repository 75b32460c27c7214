/*
 * Shows the store and opens a subordinate CategoryView when ViewCategoryCommand runs with a
 * Category. When the manager is a StoreProductManager, its categories are sorted by name.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views {
    /// <summary>
    /// Interaction logic for Store.xaml
    /// </summary>
    public partial class Store : PlayerView {
        public static readonly RoutedCommand ViewCategoryCommand = new RoutedCommand("ViewCategory", typeof(Store));

        public Store() {
            InitializeComponent();
        }

        void ViewCategory_Executed(object sender, ExecutedRoutedEventArgs e) {
            // Any other command parameter, including null, is silently ignored.
            if(!(e.Parameter is Category)) return;
            NavigateTo(new CategoryView { DataContext = e.Parameter, IsSubordinateView = true });
        }
        #region Event Handlers
        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e) {
            base.OnProductManagerChanged(e);
            var storeManager = e.NewValue as StoreProductManager;
            if(storeManager != null) {
                var defaultView = CollectionViewSource.GetDefaultView(storeManager.Categories);
                // The default view is shared by every binding to the same collection, and the
                // count check keeps repeated manager changes from stacking duplicate sort
                // descriptions.
                if(defaultView.SortDescriptions.Count == 0) {
                    defaultView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                }
            }
        }
        #endregion
    }
}
