/*
 * Declares the handler type for events that carry ActivateEventArgs.
 */
namespace QuateRo
{
	public delegate void ActivateEventHandler(object sender, ActivateEventArgs e);
}
