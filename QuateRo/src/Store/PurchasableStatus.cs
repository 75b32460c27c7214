namespace QuateRo.Store
{
	/// <summary>
	/// Not licensed to the user: it can be bought.
	/// </summary>
	public class PurchasableStatus : ManagedProductStatus
	{
		public PurchasableStatus(Product product, ProductManager manager)
			: base(product, manager)
		{
		}
	}
}
