/*
 * Shows one product, held in DetailProduct, and opens that product's key dialog through the
 * hosting application window.
 */
using System.Windows;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views
{
    /// <summary>
    /// One product's details and the actions its status allows.
    /// </summary>
    public partial class GameDetails : PlayerView
    {
        /// <summary>
        /// The metadata has no change callback, so a new product only changes what the XAML binds
        /// to it.
        /// </summary>
        public static readonly DependencyProperty DetailProductProperty =
            DependencyProperty.Register("DetailProduct", typeof(Product), typeof(GameDetails), new UIPropertyMetadata(null));

        public GameDetails()
        {
            InitializeComponent();
        }

        public Product DetailProduct
        {
            get { return (Product)GetValue(DetailProductProperty); }
            set { SetValue(DetailProductProperty, value); }
        }

        private void ShowKeys_Click(object sender, RoutedEventArgs e)
        {
            // A click does nothing unless both a hosting window and a product are set.
            if (AppWindow != null && DetailProduct != null)
                AppWindow.OpenShowKeyDialog(DetailProduct, false);
        }
    }
}
