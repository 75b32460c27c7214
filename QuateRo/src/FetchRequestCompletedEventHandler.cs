/*
 * Delegate signature for handlers taking FetchRequestCompletedEventArgs.
 */
namespace QuateRo
{
	public delegate void FetchRequestCompletedEventHandler(object sender, FetchRequestCompletedEventArgs e);
}
