/*
 * Delegate signature for handlers taking ProductDataUpdatedEventArgs.
 */
namespace QuateRo.Messaging
{
	public delegate void ProductDataUpdatedEventHandler(object sender, ProductDataUpdatedEventArgs e);
}
