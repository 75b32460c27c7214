/*
 * Handler signature for product launch notifications, receiving a ProductLaunchEventArgs.
 */
namespace QuateRo.Store
{
	public delegate void ProductLaunchEventHandler(object sender, ProductLaunchEventArgs e);
}
