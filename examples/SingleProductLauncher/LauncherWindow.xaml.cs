using QuateRo.ProductLauncher;

namespace QuateRo.Examples.SingleProductLauncher
{
	/// <summary>
	/// The launcher's window: the framework's window binds the application's product, signs in,
	/// starts its download at once and handles the product commands its buttons raise.
	/// </summary>
	public partial class LauncherWindow : ProductLauncherWindow
	{
		public LauncherWindow()
		{
			InitializeComponent();
		}
	}
}
