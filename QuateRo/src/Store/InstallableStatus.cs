namespace QuateRo.Store
{
	/// <summary>
	/// Licensed, with no data on this machine yet.
	/// </summary>
	public class InstallableStatus : ManagedProductStatus
	{
		public InstallableStatus(Product product, ProductManager manager)
			: base(product, manager)
		{
		}

		/// <summary>
		/// Downloads the product into that install folder.
		/// </summary>
		public void Install(Storage.StorageLocation location)
		{
			Manager.InstallProduct(Product, location);
		}
	}
}
