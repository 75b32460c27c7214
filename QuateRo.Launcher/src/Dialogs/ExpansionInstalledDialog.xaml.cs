/*
 * Shows the first of the given expansions through a read-only Product dependency property; Install
 * closes it with DialogResult true, ViewExpansion with false.
 */
namespace QuateRo.Launcher.UI.Dialogs
{
  using System.Collections.ObjectModel;
  using System.Windows;
  using QuateRo.Store;

  public partial class ExpansionInstalledDialog : Window
  {
    #region Dependency Properties

    /// <summary>
    /// Outside code can only read it through ProductProperty; setting needs this key.
    /// </summary>
    private static readonly DependencyPropertyKey ProductPropertyKey = DependencyProperty.RegisterReadOnly("Product", typeof(Product), typeof(ExpansionInstalledDialog), new UIPropertyMetadata(null));
    public static readonly DependencyProperty ProductProperty = ProductPropertyKey.DependencyProperty;

    #endregion

    public ExpansionInstalledDialog(Collection<Product> expansions)
    {
      // An empty collection throws here.
      this.Product = expansions[0];
      this.InitializeComponent();
    }

    public Product Product
    {
      get { return (Product)GetValue(ProductProperty); }
      set { this.SetValue(ProductPropertyKey, value); }
    }

    public void Install(object sender, RoutedEventArgs e)
    {
      // This closes a window opened with ShowDialog, which then returns true.
      this.DialogResult = true;
    }
    
    public void ViewExpansion(object sender, RoutedEventArgs e)
    {
      this.DialogResult = false;
    }
  }
}
