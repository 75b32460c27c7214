using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Linq;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class CatalogueTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));

		public CatalogueTests()
		{
			MonoDispatcherFix.Ensure();
		}

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		private static string ReadOrEmpty(string path)
		{
			try { return File.ReadAllText(path); }
			catch (IOException) { return string.Empty; }
		}

		private CategoryCache StartCache()
		{
			var cache = new CategoryCache(folder);
			cache.Start();
			Pump.Until(() => false, 200);
			return cache;
		}

		[Fact]
		public void CategoriesMergeByUpdateAndReloadFromDisk()
		{
			var cache = StartCache();
			var placeholder = cache.GetCategoryOrCreatePlaceholder(new CategoryID(5));
			placeholder.Products.Add(new Product(new ProductID(77), 1));

			cache.ParseCategoryList(XElement.Parse(
				"<Categories>" +
				"<Category id=\"1\" updated_at=\"100\"><Name>Action</Name><Icon>x.png</Icon></Category>" +
				"<Category id=\"2\" updated_at=\"100\"><Name>Puzzle</Name></Category>" +
				"<Category id=\"300\" updated_at=\"100\"><Name>Retro</Name></Category>" +
				"<Category id=\"5\" updated_at=\"100\"><Name>Indie</Name></Category>" +
				"</Categories>"));

			var action = cache.Objects[new CategoryID(1)];
			var nameProperty = TypeDescriptor.GetProperties(action)["Name"];
			Assert.Equal(typeof(string), nameProperty.PropertyType);
			Assert.Equal("Action", nameProperty.GetValue(action));
			Assert.Same(placeholder, cache.Objects[new CategoryID(5)]);
			Assert.Equal("Indie", placeholder.Name);
			Assert.True(placeholder.Products.Contains(new ProductID(77)));

			cache.ParseCategoryList(XElement.Parse(
				"<Categories>" +
				"<Category id=\"1\" updated_at=\"200\"><Name>Action games</Name></Category>" +
				"<Category id=\"2\" updated_at=\"50\"><Name>Older data</Name></Category>" +
				"<Category id=\"300\" updated_at=\"150\" deleted=\"true\"/>" +
				"</Categories>"));

			Assert.Same(action, cache.Objects[new CategoryID(1)]);
			Assert.Equal("Action games", action.Name);
			Assert.Equal("Puzzle", cache.Objects[new CategoryID(2)].Name);
			Assert.False(cache.Objects.Contains(new CategoryID(300)));

			Assert.True(Pump.Until(() => ReadOrEmpty(Path.Combine(folder, "info.xml")).Contains("<metadataVersion>200</metadataVersion>")));
			cache.Stop();

			var reloaded = StartCache();
			Assert.True(Pump.Until(() => reloaded.Objects.Count == 3));
			Assert.Equal("Action games", reloaded.Objects[new CategoryID(1)].Name);
			Assert.Equal(200, reloaded.Objects[new CategoryID(1)].MetadataVersion);
			Assert.Equal("Indie", reloaded.Objects[new CategoryID(5)].Name);
			Assert.False(reloaded.Objects.Contains(new CategoryID(300)));
			reloaded.Stop();
		}
	}
}
