/*
 * Delegate signature for handlers taking FetchRequestFailingEventArgs.
 */
namespace QuateRo
{
	public delegate void FetchRequestFailingEventHandler(object sender, FetchRequestFailingEventArgs e);
}
