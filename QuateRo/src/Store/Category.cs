using QuateRo.CachedData;

namespace QuateRo.Store
{
	/// <summary>
	/// A store category and the products in it. The product list stays the same across metadata
	/// refreshes, so a placeholder made before the category list arrives keeps its products.
	/// </summary>
	public class Category : CacheObject<CategoryID>
	{
		public Category(CategoryID id, long metadataVersion)
			: base(id, metadataVersion)
		{
			Products = new ProductList();
		}

		[LiveMetadata("Name", typeof(string))]
		public string Name
		{
			get { return GetValue("Name") as string; }
		}

		[LiveProperty]
		public ProductList Products { get; private set; }
	}
}
