namespace QuateRo
{
	/// <summary>
	/// The server a resource path is relative to (see <see cref="NetHelpers.GetResourceUri"/>).
	/// </summary>
	public enum TargetServer
	{
		Store,
		SecureStore,
		ContentDeliveryNetwork,
	}
}
