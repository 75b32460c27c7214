using System.Windows.Input;

namespace QuateRo.UI
{
	/// <summary>
	/// Provides <see cref="RoutedCommand"/> commands for working with <see cref="QuateRo.Store.Product"/> objects.
	/// </summary>
	public static class ProductCommands
	{
		/// <summary>
		/// A command that installs the selected <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand InstallProductCommand = new RoutedCommand("InstallProduct", typeof(ProductCommands));
		/// <summary>
		/// A command that triggers a start or stop of a download.
		/// </summary>
		public static readonly RoutedCommand StartStopDownloadCommand = new RoutedCommand("StartStopDownload", typeof(ProductCommands));
		/// <summary>
		/// A command that deletes all downloaded data.
		/// </summary>
		public static readonly RoutedCommand ClearDownloadedDataCommand = new RoutedCommand("ClearDownloadedData", typeof(ProductCommands));
		/// <summary>
		/// A command that launches the selected <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand LaunchProductCommand = new RoutedCommand("LaunchProduct", typeof(ProductCommands));
		/// <summary>
		/// A command that creates a desktop shortcut for the currently selected <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand CreateProductShortcutCommand = new RoutedCommand("CreateProductShortcut", typeof(ProductCommands));
		/// <summary>
		/// A command that upgrades the selected <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand UpgradeProductCommand = new RoutedCommand("UpgradeProduct", typeof(ProductCommands));
		/// <summary>
		/// A command that begins the purchase process of a <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand PurchaseProductCommand = new RoutedCommand("PurchaseProduct", typeof(ProductCommands));
		/// <summary>
		/// A command that uninstalls the currently selected <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand UninstallProductCommand = new RoutedCommand("UninstallProduct", typeof(ProductCommands));
		/// <summary>
		/// A command that repairs the selected <see cref="QuateRo.Store.Product"/>.
		/// </summary>
		public static readonly RoutedCommand RepairProductCommand = new RoutedCommand("RepairProduct", typeof(ProductCommands));
	}
}
