namespace QuateRo.Launcher.UI.Views
{
    /// <summary>
    /// The products of a store category (its DataContext).
    /// </summary>
    public partial class CategoryView : PlayerView
    {
        public CategoryView()
        {
            InitializeComponent();
        }
    }
}
