/*
 * Handler signature for product-download notifications, carrying a ProductDownloadEventArgs.
 */
namespace QuateRo.Store
{
	public delegate void ProductDownloadEventHandler(object sender, ProductDownloadEventArgs e);
}
