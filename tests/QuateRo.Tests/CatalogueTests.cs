/*
 * Tests ProductCache and CategoryCache against a LocalHttpServer that acts as the default web
 * proxy and answers store paths with canned XML. The product test reads the feed, merges newer,
 * older and deleted data by updated_at, and checks the saved cache by reloading it from disk. A
 * second test refuses the first request and expects the feed to be fetched again after the profile
 * goes online.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	/// <summary>
	/// Both product tests replace WebRequest.DefaultWebProxy, which is process-wide, so they share
	/// a collection and run one at a time.
	/// </summary>
	[Collection("Default web proxy")]
	public class CatalogueTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Saved so Dispose can put the process-wide proxy back.
		/// </summary>
		private readonly IWebProxy defaultProxy = WebRequest.DefaultWebProxy;

		public CatalogueTests()
		{
			MonoDispatcherFix.Ensure();
		}

		public void Dispose()
		{
			WebRequest.DefaultWebProxy = defaultProxy;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		/// <summary>
		/// The program's cache format is its version (Application.Current, which is WPF's); any
		/// fixed number stands for it here.
		/// </summary>
		private sealed class ProductCacheOfVersion1 : ProductCache
		{
			public ProductCacheOfVersion1(ProductManager owner, string cacheDir)
				: base(owner, cacheDir)
			{
			}

			protected override int CachedDataVersion
			{
				get { return 1000000; }
			}
		}

		private static string ProductXml(int id, long updatedAt, string name, string extra = "")
		{
			return "<Product id=\"" + id + "\" updated_at=\"" + updatedAt + "\"><Name>" + name + "</Name>" + extra + "</Product>";
		}

		/// <summary>
		/// Any since= request gets an empty list. The per-id paths give product 1 newer data (200),
		/// product 2 older data (50) and product 3 a deletion (150), all against the feed's 100.
		/// Any other path returns null, which the handlers turn into 404.
		/// </summary>
		private static string Reply(string path)
		{
			if (path.Contains("since="))
				return "<Products/>";
			switch (path)
			{
				case "/client/products":
					return "<Products>" +
						ProductXml(1, 100, "Star Raiders", "<Rank>4.5</Rank><BeamSize>4194304</BeamSize><Cwd>00001</Cwd><Categories><Value>3</Value><Value>4</Value></Categories>" +
							"<RunCommands><Value><Name>Play</Name><Executable>raiders.exe</Executable><Arguments>-full</Arguments></Value></RunCommands>") +
						ProductXml(2, 100, "Demo Quest") + ProductXml(3, 100, "Puzzle Box") + "</Products>";
				case "/client/products/1": return "<Products>" + ProductXml(1, 200, "Star Raiders II") + "</Products>";
				case "/client/products/2": return "<Products>" + ProductXml(2, 50, "Older data") + "</Products>";
				case "/client/products/3": return "<Products><Product id=\"3\" updated_at=\"150\" deleted=\"true\"/></Products>";
				default: return null;
			}
		}

		private static string ReadOrEmpty(string path)
		{
			try { return File.ReadAllText(path); }
			catch (IOException) { return string.Empty; }
		}

		[Fact]
		public void ProductsArriveMergeByUpdateAndReloadFromDisk()
		{
			// The store's address is the configured one; the local server answers as its proxy.
			var asked = new ConcurrentQueue<string>();
			using (var server = new LocalHttpServer((n, path) => { asked.Enqueue(path); return Reply(path) == null ? Tuple.Create(404, "") : Tuple.Create(200, Reply(path)); }))
			{
				WebRequest.DefaultWebProxy = new WebProxy(server.BaseUri, true);
				var manager = new ProductManager(StoreFixtures.MakeProfile("http://127.0.0.1:1/", 1), folder);
				var cacheDir = Path.Combine(folder, "Products");
				var cache = new ProductCacheOfVersion1(manager, cacheDir);
				cache.Start();
				// The feed holds three products, so a count of three means the first fetch has
				// been merged.
				Assert.True(Pump.Until(() => cache.Objects.Count == 3));

				var raiders = cache.Objects[new ProductID(1)];
				Assert.Equal("Star Raiders", raiders.Name);
				Assert.Equal(4.5, raiders.Rank);
				Assert.Equal(4194304, raiders.BeamSize);
				Assert.Equal("00001", raiders.Cwd);
				Assert.Equal(new[] { new CategoryID(3), new CategoryID(4) }, raiders.Categories);
				Assert.Equal("raiders.exe", raiders.RunCommands.Single().Executable);
				Assert.Equal("-full", raiders.RunCommands.Single().Arguments);
				Assert.IsType<InstallableStatus>(raiders.Status);
				Assert.IsType<PurchasableStatus>(cache.Objects[new ProductID(2)].Status);

				// Newer data changes the same product, older data is ignored, a deletion removes it.
				foreach (var id in new[] { 1, 2, 3 })
					cache.RefreshProductData(new ProductID(id), false);
				// Tracing the replies: 200 > 100 renames product 1, 50 < 100 leaves product 2
				// unchanged, and the deletion at 150 removes product 3.
				Assert.True(Pump.Until(() => raiders.Name == "Star Raiders II" && !cache.Objects.Contains(new ProductID(3))));
				// The update changes the existing Product object instead of replacing it.
				Assert.Same(raiders, cache.Objects[new ProductID(1)]);
				Assert.Equal(200, raiders.MetadataVersion);
				// The cache writes info.xml asynchronously, so the test polls for it. ReadOrEmpty
				// turns a file that is missing or still locked into an empty string, so polling
				// keeps going.
				Assert.True(Pump.Until(() => ReadOrEmpty(Path.Combine(cacheDir, "info.xml")).Contains("<metadataVersion>200</metadataVersion>")));
				Assert.Equal("Demo Quest", cache.Objects[new ProductID(2)].Name);
				cache.Stop();

				// A new cache over the same folder reloads two products, because the deletion of
				// product 3 was saved as well.
				var reloaded = new ProductCacheOfVersion1(manager, cacheDir);
				reloaded.Start();
				Assert.True(Pump.Until(() => reloaded.Objects.Count == 2));
				Assert.Equal(new long[] { 1, 2 }, reloaded.Objects.Select(p => p.ID.Value).OrderBy(v => v));
				Assert.Equal("Star Raiders II", reloaded.Objects[new ProductID(1)].Name);
				Assert.Equal(200, reloaded.Objects[new ProductID(1)].MetadataVersion);
				Assert.Equal("Demo Quest", reloaded.Objects[new ProductID(2)].Name);
				// Only what is newer than the cache is asked for again.
				Assert.True(Pump.Until(() => asked.Contains("/client/products?since=201")));
				reloaded.Stop();
			}
		}

		[Fact]
		public void AFeedTheServerRefusedIsFetchedAgainOnceOnline()
		{
			// The first request gets a 404 whatever its path. Later requests get the normal
			// replies.
			using (var server = new LocalHttpServer((n, path) => n == 1 || Reply(path) == null ? Tuple.Create(404, "") : Tuple.Create(200, Reply(path))))
			{
				WebRequest.DefaultWebProxy = new WebProxy(server.BaseUri, true);
				var profile = StoreFixtures.MakeProfile("http://127.0.0.1:1/", 1);
				var cache = new ProductCacheOfVersion1(new ProductManager(profile, folder), Path.Combine(folder, "Products"));
				cache.Start();
				Assert.True(Pump.Until(() => server.RequestCount == 1));
				// This condition never becomes true, so the call only waits 300 ms. The empty
				// cache afterwards shows that nothing was fetched again while offline.
				Pump.Until(() => false, 300);
				Assert.Empty(cache.Objects);

				// Switching the profile to an online snapshot is what triggers the second,
				// successful fetch.
				profile.UpdateToNewSnapshot(StoreFixtures.OnlineSnapshot());
				Assert.True(Pump.Until(() => cache.Objects.Count == 3));
				cache.Stop();
			}
		}

		[Fact]
		public void ACategoryPlaceholderIsFilledAndKeepsItsProducts()
		{
			var cache = new CategoryCache(folder);
			cache.Start();
			var placeholder = cache.GetCategoryOrCreatePlaceholder(new CategoryID(5));
			// The product is added before the category list arrives. Parsing must then fill in the
			// same placeholder object and keep its products.
			placeholder.Products.Add(new Product(new ProductID(77), 1));

			cache.ParseCategoryList(XElement.Parse("<Categories><Category id=\"5\" updated_at=\"100\"><Name>Indie</Name></Category></Categories>"));

			Assert.Same(placeholder, cache.Objects[new CategoryID(5)]);
			Assert.Equal("Indie", placeholder.Name);
			Assert.True(placeholder.Products.Contains(new ProductID(77)));
			cache.Stop();
		}
	}
}
