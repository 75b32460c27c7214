/*
 * Handler signature for events that pass a product through ProductEventArgs.
 */
namespace QuateRo.Store
{
	public delegate void ProductEventHandler(object sender, ProductEventArgs e);
}
