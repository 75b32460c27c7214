namespace QuateRo.Store
{
	/// <summary>
	/// Store categories, looked up by their ID.
	/// </summary>
	public class CategoryList : KeyedObservableCollection<CategoryID, Category>
	{
		protected override CategoryID GetKeyForItem(Category item)
		{
			return item.ID;
		}
	}
}
