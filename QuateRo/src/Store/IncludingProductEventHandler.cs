/*
 * Signature of handlers for events raised with IncludingProductEventArgs.
 */
namespace QuateRo.Store
{
	public delegate void IncludingProductEventHandler(object sender, IncludingProductEventArgs e);
}
