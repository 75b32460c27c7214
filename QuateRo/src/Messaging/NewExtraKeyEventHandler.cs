/*
 * Delegate signature for handlers taking NewExtraKeyEventArgs.
 */
namespace QuateRo.Messaging
{
	public delegate void NewExtraKeyEventHandler(object sender, NewExtraKeyEventArgs e);
}
