namespace QuateRo.Launcher.UI.Views
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;
    using QuateRo.Launcher;
    using QuateRo.Store;
    /// <summary>
    /// Base control used by all of the views within the QuateRo Store
    /// when operating in regular mode.
    /// </summary>
    public class PlayerView : UserControl
    {
        /// <summary>
        /// Identifies the SortString dependency property.
        /// </summary>
        public static readonly DependencyProperty SortStringProperty = MainWindow.SortStringProperty.AddOwner(
          typeof(PlayerView),
          new FrameworkPropertyMetadata(MainWindow.SortStringProperty.DefaultMetadata.DefaultValue, FrameworkPropertyMetadataOptions.Inherits, (sender, e) => (sender as PlayerView).OnSortStringChanged(e)));

        /// <summary>
        /// Identifies the ProductManager dependency property.
        /// </summary>
        public static readonly DependencyProperty ProductManagerProperty = MainWindow.ProductManagerProperty.AddOwner(typeof(PlayerView));

        /// <summary>
        /// Identifies the AppWindow dependency property.
        /// </summary>
        public static readonly DependencyProperty AppWindowProperty = MainWindow.AppWindowProperty.AddOwner(typeof(PlayerView));

        /// <summary>
        /// Initializes static members of the PlayerView class.
        /// </summary>
        static PlayerView()
        {
            // ProductManager is registered from MainWindow's key, so its metadata must be
            // overridden with that same key; with Inherits set, the value flows down the visual
            // tree and each change reaches OnProductManagerChanged.
            ProductManagerProperty.OverrideMetadata(
              typeof(PlayerView),
              new FrameworkPropertyMetadata(MainWindow.ProductManagerProperty.DefaultMetadata.DefaultValue, FrameworkPropertyMetadataOptions.Inherits, (sender, e) => (sender as PlayerView).OnProductManagerChanged(e)),
              MainWindow.ProductManagerPropertyKey);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the current view is a subordinate view
        /// within the pipeline. This value is used to simplify output and to normalize
        /// routing parameters between subordinate and primary player views.
        /// </summary>
        public bool IsSubordinateView { get; set; }

        /// <summary>
        /// Called when the SortString dependency property has changed
        /// within the client control.
        /// </summary>
        /// <param name="e">Event arguments associated with property change.</param>
        protected virtual void OnSortStringChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Gets or sets the sort expression used to alter how manageable media within
        /// the client control is ordered.
        /// </summary>
        public string SortString
        {
            get
            {
                // SortString is inherited from MainWindow, so reading it on a view gives the
                // window's value unless something closer in the tree has set its own.
                return (string)GetValue(SortStringProperty);
            }

            set
            {
                // Setting a value here overrides the inherited one for this view and its
                // descendants only, and raises OnSortStringChanged on each PlayerView whose value
                // changes.
                SetValue(SortStringProperty, value);
            }
        }

        /// <summary>
        /// Gets the currently active instance of the store product manager from within
        /// the main application window. Product manager is used to provided access to
        /// the current product catalog being actively managed by the store.
        /// </summary>
        public StoreProductManager ProductManager => (StoreProductManager)GetValue(ProductManagerProperty);

        /// <summary>
        /// Gets the main QuateRo store application window. This property will generally
        /// only be initialized for views that are top level children of the main window.
        /// </summary>
        public MainWindow AppWindow => (MainWindow)GetValue(AppWindowProperty);

        /// <summary>
        /// Called when the ProductManager dependency property has changed
        /// within the client control.
        /// </summary>
        /// <param name="e">Event arguments associated with property change.</param>
        protected virtual void OnProductManagerChanged(DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Navigates to a new position within the application view piplene.
        /// </summary>
        /// <param name="view">View or view model to navigate to.</param>
        protected void NavigateTo(object view)
        {
            // AppWindow is only inherited by views placed under the main window, so a detached or
            // nested view may see null here and the request is dropped without error.
            if (AppWindow != null)
            {
                // The second argument is always false from this base class, so derived views
                // cannot choose the other navigation mode through this method.
                AppWindow.NavigateTo(view, false);
            }
        }

        /// <summary>
        /// Opens an overlay view within the current application context.
        /// </summary>
        /// <param name="value">View or view-model to place within the overlay window.</param>
        protected void OpenOverlay(object value)
        {
            // With no AppWindow to host it, the overlay request is ignored instead of throwing.
            if (AppWindow != null)
            {
                AppWindow.DisplayOverlay(value);
            }
        }
    }
}
