/*
 * Tests the purchase confirmation task against a local HTTP server that stands in for the secure
 * server. The static constructor registers a WebRequest prefix creator for the secure server's
 * authority. Each request made there is then rebuilt on the local server's base address, keeping
 * the same path and query. Buy points that shared address at a fresh server, starts the task and
 * pumps the dispatcher until a success or failure event arrives. The tests then check the
 * resulting status and the profile's licences.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using QuateRo.Launcher.Tasks;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class PurchaseTests
	{
		public PurchaseTests()
		{
			MonoDispatcherFix.Ensure();
		}

		/// <summary>
		/// Static so the prefix creator, registered once in the static constructor, can read
		/// whichever server Buy opened last; Buy must set it before the task sends anything.
		/// </summary>
		private static Uri localServer;

		/// <summary>
		/// Requests to the configured secure server (https) go to the local server instead.
		/// </summary>
		private sealed class ToLocalServer : IWebRequestCreate
		{
			public WebRequest Create(Uri uri)
			{
				return WebRequest.CreateHttp(new Uri(localServer, uri.PathAndQuery));
			}
		}

		static PurchaseTests()
		{
			// The prefix is scheme, host and port plus a slash, so every request under the secure
			// server's authority is handed to ToLocalServer.
			WebRequest.RegisterPrefix(NetHelpers.SecureServerUri.GetLeftPart(UriPartial.Authority) + "/", new ToLocalServer());
		}

		/// <summary>
		/// Buys product 7 for a signed-in profile, the local server standing for the secure one.
		/// </summary>
		private static StatusEventArgs Buy(Profile profile, Func<int, string, Tuple<int, string>> server)
		{
			using (var local = new LocalHttpServer(server))
			{
				localServer = local.BaseUri;
				var task = new ConfirmPurchaseTask { Profile = profile, Product = new Product(new ProductID(7), 1) };
				StatusEventArgs result = null;
				task.TaskSucceeded += (s, e) => result = e;
				task.TaskFailed += (s, e) => result = e;
				task.BeginTask("secret");
				Assert.True(Pump.Until(() => result != null));
				return result;
			}
		}

		private static Profile SignedInProfile()
		{
			var xml = "<Profile id=\"Ab12Cd34Ef56Gh78\"><Token>tok</Token><Name>Ann</Name><LicensedProducts/></Profile>";
			return Profile.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "ann@example.org");
		}

		[Fact]
		public void UnpaidAnswerFailsWithInvalidCredit()
		{
			var profile = SignedInProfile();
			var result = Buy(profile, (n, path) => Tuple.Create(402, "InvalidCredit"));

			var error = Assert.IsType<CodedErrorException>(result.Status);
			Assert.Equal(ConfirmPurchaseTask.PurchaseFailureReason.InvalidCredit, error.Reason);
			Assert.Empty(profile.LicensedProducts);
		}

		[Fact]
		public void PaidAnswerBringsItsLicencesIntoTheProfile()
		{
			var profile = SignedInProfile();
			// Only a request for /client/purchase gets the licence list and any other path gets
			// 404, so a pass also shows the task asked that path.
			var result = Buy(profile, (n, path) => path == "/client/purchase"
				? Tuple.Create(200, "<LicensedProducts><Product id=\"7\"><EncKey>AQID</EncKey></Product><Product id=\"8\"><EncKey>BAU=</EncKey></Product></LicensedProducts>")
				: Tuple.Create(404, ""));

			var bought = Assert.IsType<ConfirmPurchaseTask.Result>(result.Status);
			Assert.Equal(new long[] { 7, 8 }, bought.LicenseData.Select(l => l.ProductID.Value));
			Assert.True(profile.LicensedProducts.Contains(new ProductID(7)));
			Assert.True(profile.LicensedProducts.Contains(new ProductID(8)));
		}
	}
}
