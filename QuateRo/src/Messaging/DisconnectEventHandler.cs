/*
 * Delegate signature for handlers taking DisconnectEventArgs.
 */
namespace QuateRo.Messaging
{
	public delegate void DisconnectEventHandler(object sender, DisconnectEventArgs e);
}
