/*
 * Signature of handlers that receive a task's StatusEventArgs result.
 */
namespace QuateRo
{
	public delegate void StatusEventHandler(object sender, StatusEventArgs e);
}
