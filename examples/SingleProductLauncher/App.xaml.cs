using QuateRo.Store;

namespace QuateRo.Examples.SingleProductLauncher
{
	/// <summary>
	/// A launcher that serves one product of the catalogue. The framework's application does the
	/// start-up (update arguments, stashed updates, instance gating, global config, sign-in with
	/// remembered credentials); the host only names itself and its product before start-up, and
	/// its window (StartupUri) shows the product.
	/// </summary>
	public partial class App : QuateRo.ProductLauncher.Application
	{
		public App()
		{
			LauncherName = "DemoQuestLauncher";
			ProductName = "Demo Quest";
			ActiveProductID = new ProductID(2);
		}
	}
}
