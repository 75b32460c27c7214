/*
 * Delegate signature for handlers taking NewLicenseDataEventArgs.
 */
namespace QuateRo.Messaging
{
	public delegate void NewLicenseDataEventHandler(object sender, NewLicenseDataEventArgs e);
}
