/*
 * Handler signature for product exit notifications, receiving ProductShutdownEventArgs.
 */
namespace QuateRo.Store
{
	public delegate void ProductExitEventHandler(object sender, ProductShutdownEventArgs e);
}
