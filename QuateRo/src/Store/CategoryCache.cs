using System;
using System.Xml.Linq;
using QuateRo.CachedData;

namespace QuateRo.Store
{
	/// <summary>
	/// The store's categories, from the store front's <c>&lt;Categories&gt;</c> object list, cached
	/// on disk between runs.
	/// </summary>
	public class CategoryCache : CacheManager<Category, CategoryID, CategoryList>
	{
		public CategoryCache(string cacheDir)
			: base(cacheDir)
		{
		}

		/// <summary>
		/// Merges a category list from the server and writes the cache.
		/// </summary>
		public void ParseCategoryList(XElement categories)
		{
			ParseObjectList(categories, c => CheckNewMetadata(c));
			CacheObjectData();
		}

		/// <summary>
		/// The category, or an empty one that the server's data fills in when it arrives.
		/// </summary>
		public Category GetCategoryOrCreatePlaceholder(CategoryID id)
		{
			Category category;
			if (!Objects.TryGetValue(id, out category))
				category = CheckNewMetadata(new Category(id, MetadataVersionForceRefresh));
			return category;
		}

		protected override int CachedDataVersion
		{
			get { return 1; }
		}

		protected override void HashID(CategoryID id, out long bucket, out long slot)
		{
			bucket = (id.Value & ~255L) >> 8;
			slot = id.Value & 255;
		}

		protected override int CompareIDs(CategoryID a, CategoryID b)
		{
			return a.Value.CompareTo(b.Value);
		}

		protected override CategoryID ParseID(string text)
		{
			return CategoryID.Parse(text);
		}

		protected override Category CreateCacheObject(string elementName, CategoryID id, long metadataVersion)
		{
			return new Category(id, metadataVersion);
		}

		protected override string GetObjectListName()
		{
			return "Categories";
		}

		protected override string GetObjectElementName(Category obj)
		{
			return "Category";
		}
	}
}
