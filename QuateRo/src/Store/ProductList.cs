namespace QuateRo.Store
{
	/// <summary>
	/// Products, looked up by their ID.
	/// </summary>
	public class ProductList : KeyedObservableCollection<ProductID, Product>
	{
		protected override ProductID GetKeyForItem(Product item)
		{
			return item.ID;
		}
	}
}
