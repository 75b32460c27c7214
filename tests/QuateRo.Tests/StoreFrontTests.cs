/*
 * Tests that the store product manager fills its top-ten, featured, sale and category lists from
 * the store's replies. Requests go to the configured store address but reach a local server set as
 * the default web proxy. That server answers three paths through Reply and gives 404 for any other
 * path. Dispose restores the original proxy. After the profile is taken online and CheckSalesData
 * is called, the test pumps the dispatcher until every list is filled.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	/// <summary>
	/// The updater tests share this collection because both replace the process-wide
	/// WebRequest.DefaultWebProxy, and xUnit does not run one collection's tests in parallel.
	/// </summary>
	[Collection("Default web proxy")]
	public class StoreFrontTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "QuateRoTests-" + Guid.NewGuid().ToString("N"));
		private readonly IWebProxy defaultProxy = WebRequest.DefaultWebProxy;

		public StoreFrontTests()
		{
			MonoDispatcherFix.Ensure();
		}

		public void Dispose()
		{
			WebRequest.DefaultWebProxy = defaultProxy;
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		private static string Reply(string path)
		{
			switch (path)
			{
				case "/client/featured":
					return "<root><Top10><Product id=\"2\"/><Product id=\"1\"/></Top10><Featured><Product id=\"3\"/></Featured></root>";
				case "/client/sales":
					return "<root><Product id=\"1\" sale_id=\"900\"><SaleStart>0</SaleStart><SaleEnd>2000000000</SaleEnd><SalePrice>4.99</SalePrice></Product>" +
						"<Product id=\"3\" sale_id=\"901\"><SaleStart>0</SaleStart><SaleEnd>2000000000</SaleEnd><SalePrice>1.5</SalePrice></Product></root>";
				case "/client/store":
					return "<root><Categories><Category id=\"4\" updated_at=\"1\"><Name>Action</Name></Category></Categories></root>";
				default:
					return null;
			}
		}

		[Fact]
		public void FeaturedAndSalesRepliesFillTheStoreFront()
		{
			// The store's address is the configured one; the requests reach the local server
			// through it as a proxy, so they never leave this machine.
			using (var server = new LocalHttpServer((n, path) => Reply(path) == null ? Tuple.Create(404, "") : Tuple.Create(200, Reply(path))))
			{
				// BypassOnLocal is true, so only requests for non-local hosts pass through the
				// local server.
				WebRequest.DefaultWebProxy = new WebProxy(server.BaseUri, true);
				var profile = StoreFixtures.MakeProfile("http://127.0.0.1:1/", 1);
				var manager = new StoreProductManager(profile, folder);
				foreach (var id in new[] { 1, 2, 3 })
				{
					var product = new Product(new ProductID(id), 1);
					product.SetValue("Categories", new[] { new CategoryID(4) });
					manager.Products.Add(product);
				}

				// Going online fetches the store front again.
				profile.UpdateToNewSnapshot(StoreFixtures.OnlineSnapshot());
				manager.CheckSalesData();

				Assert.True(Pump.Until(() => manager.TopTen.Count == 2 && manager.OnSale.Count == 2 && manager.Categories.Any(c => c.Name == "Action")));
				Assert.Equal(new long[] { 2, 1 }, manager.TopTen.Select(p => p.ID.Value));
				// TopTenIndex follows the order of the reply, not the id: product 2 comes first
				// and gets 0.
				Assert.Equal(0, manager.Products[new ProductID(2)]["TopTenIndex"]);
				Assert.Equal(1, manager.Products[new ProductID(1)]["TopTenIndex"]);
				Assert.Equal(new long[] { 3 }, manager.Featured.Select(p => p.ID.Value));
				Assert.Equal(4.99, manager.Products[new ProductID(1)]["SalePrice"]);
				Assert.Equal(3, manager.Categories[new CategoryID(4)].Products.Count);

				// Both products in the sales reply start unseen; marking one seen drops the count
				// by one, and marking all clears it.
				Assert.Equal(2, manager.NumSalesNotSeen);
				manager.NotifySeenSaleOn(new ProductID(1));
				Assert.Equal(1, manager.NumSalesNotSeen);
				manager.NotifySeenAllSales();
				Assert.Equal(0, manager.NumSalesNotSeen);
			}
		}
	}
}
