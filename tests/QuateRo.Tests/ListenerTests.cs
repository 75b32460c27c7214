/*
 * Starts a Listener on a Connection to a local Broker and checks that it turns each queued
 * "action=..." notice into its own event, in arrival order. Unparseable or unknown notices are
 * dropped, and the queue ends empty. It also checks that the connection's Verbose trace shows user
 * and host but never the password.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using QuateRo.Messaging;
using QuateRo.Store;
using Xunit;

namespace QuateRo.Tests
{
	public class ListenerTests
	{
		public ListenerTests()
		{
			MonoDispatcherFix.Ensure();
		}

		[Fact]
		public void EachServerNoticeRaisesItsEventAndBadOnesAreDropped()
		{
			using (var broker = new Broker())
			using (var connection = new Connection(broker.ClientParameters(new CustomerID("Ab12Cd34Ef56Gh78"))))
			{
				connection.Start();
				var listener = new Listener();
				var seen = new List<string>();
				DisconnectEventArgs disconnect = null;
				var updates = new List<ProductDataUpdatedEventArgs>();
				NewLicenseDataEventArgs license = null;
				NewExtraKeyEventArgs extraKey = null;
				listener.DisconnectMessage += (s, e) => { disconnect = e; seen.Add("disconnect"); };
				listener.ProductDataUpdatedMessage += (s, e) => { updates.Add(e); seen.Add("product_update"); };
				listener.NewLicenseData += (s, e) => { license = e; seen.Add("product_key"); };
				listener.NewExtraKeyData += (s, e) => { extraKey = e; seen.Add("extra_key"); };
				listener.LauncherUpdateAvailable += (s, e) => seen.Add("launcher_update");
				listener.SalesUpdated += (s, e) => seen.Add("sales_update");
				listener.Start(connection);

				broker.SendToQueue("action=disconnect&reason=signed%20in%20elsewhere");
				// "garbage" has no action and "no_such_thing" is unknown, so neither raises an
				// event; nine notices yield the seven handled below.
				broker.SendToQueue("garbage");
				broker.SendToQueue("action=product_update&id=12&updated_at=1300000000&feed=private");
				broker.SendToQueue("action=no_such_thing&id=1");
				// updated_at=-1 comes through as metadata version -1, and without feed=private the
				// product is not marked private.
				broker.SendToQueue("action=product_update&id=13&updated_at=-1");
				// The key text arrives as the byte array asserted below for product 12.
				broker.SendToQueue("action=product_key&product_id=12&key=AQID");
				broker.SendToQueue("action=extra_key&product_id=12&type=cd&value=K-9");
				broker.SendToQueue("action=launcher_update");
				broker.SendToQueue("action=sales_update");

				// The wait counts seven, not nine, so it depends on the two bad notices being
				// dropped; if it times out, the message lists what did arrive.
				Assert.True(Pump.Until(() => seen.Count == 7), string.Join(",", seen));
				listener.Stop();

				Assert.Equal(new[] { "disconnect", "product_update", "product_update", "product_key", "extra_key", "launcher_update", "sales_update" }, seen);
				// The %20 escapes in the reason are URL-decoded.
				Assert.Equal("signed in elsewhere", disconnect.Reason);
				Assert.Equal(new ProductID(12), updates[0].Product);
				Assert.True(updates[0].IsPrivateProduct);
				Assert.Equal(1300000000L, updates[0].NewMetadataVersion);
				Assert.False(updates[1].IsPrivateProduct);
				Assert.Equal(-1L, updates[1].NewMetadataVersion);
				Assert.Equal(new ProductID(12), license.License.ProductID);
				Assert.Equal(new byte[] { 1, 2, 3 }, license.License.LicenseKey);
				Assert.Equal(new ProductID(12), extraKey.productId);
				Assert.Equal("cd", extraKey.key);
				Assert.Equal("K-9", extraKey.value);
				// Every notice has been taken off the queue, dropped ones included.
				Assert.Equal(0u, broker.Channel.MessageCount(broker.Queue));
			}
		}

		[Fact]
		public void TheConnectionsTraceLeavesThePasswordOut()
		{
			var written = new StringWriter();
			var traceListener = new TextWriterTraceListener(written);
			System.Diagnostics.Trace.Listeners.Add(traceListener);
			// The old level is saved so the finally block can restore it, and the listener is
			// removed so later traces do not write into this StringWriter.
			var level = Trace.ServerMessaging.Level;
			Trace.ServerMessaging.Level = TraceLevel.Verbose;
			try
			{
				var parameters = new ConnectionParameters { Host = "127.0.0.1", VHost = "/", UserName = "guest", Password = "not-guests-password" };
				// Start must throw; the assertions only look at what was traced along the way.
				Assert.ThrowsAny<Exception>(() => new Connection(parameters).Start());
			}
			finally
			{
				Trace.ServerMessaging.Level = level;
				System.Diagnostics.Trace.Listeners.Remove(traceListener);
			}
			Assert.Contains("mq://guest@127.0.0.1/", written.ToString());
			Assert.DoesNotContain("not-guests-password", written.ToString());
		}
	}
}
