/*
 * Checks that the messaging sender publishes each kind of message to the broker's exchange under
 * the customer's routing key. The test binds the broker's queue to that key and starts a
 * connection. It sends one message before the sender is started and four after, then stops the
 * sender and polls the queue for the five deliveries. Each delivery must be persistent plain text,
 * and its body a query-style string whose fields follow the order the test fixes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using QuateRo.Messaging;
using QuateRo.Store;
using RabbitMQ.Client;
using Xunit;

namespace QuateRo.Tests
{
	public class SenderTests
	{
		public SenderTests()
		{
			MonoDispatcherFix.Ensure();
		}

		private static readonly CustomerID Customer = new CustomerID("Ab12Cd34Ef56Gh78");

		/// <summary>
		/// Polls with auto-acknowledging BasicGet, sleeping 20 ms whenever the queue is empty,
		/// until count messages arrive or ten seconds pass. The caller checks the count, so a
		/// shortfall shows as a failed assertion rather than a hang.
		/// </summary>
		private static List<BasicGetResult> Receive(Broker broker, int count)
		{
			var received = new List<BasicGetResult>();
			var deadline = DateTime.UtcNow.AddSeconds(10);
			while (received.Count < count && DateTime.UtcNow < deadline)
			{
				var result = broker.Channel.BasicGet(broker.Queue, true);
				if (result != null)
					received.Add(result);
				else
					Thread.Sleep(20);
			}
			return received;
		}

		[Fact]
		public void EachMessageKindIsPublishedToTheCustomersRoute()
		{
			using (var broker = new Broker())
			using (var connection = new Connection(broker.ClientParameters(Customer)))
			{
				broker.Channel.QueueBind(broker.Queue, Broker.Exchange, Customer.ToString());
				connection.Start();
				var sender = new Sender();
				var time = new DateTime(2011, 5, 1, 12, 30, 0, DateTimeKind.Utc);

				// Sent before Start yet expected first among the deliveries, so a message sent
				// early is held until the sender has a connection and keeps its place.
				sender.Send(new DownloadCompleteMessage(new ProductID(12)) { Time = time, InfoHash = "abc123" });
				sender.Start(connection);
				sender.Send(new ProductLaunchMessage(new ProductID(12), "game.exe", "bin", 4242) { Time = time });
				sender.Send(new ProcessExitMessage(4242) { Time = time, ExitCode = 3, RunTime = TimeSpan.FromSeconds(90) });
				sender.Send(new PlayerCrashingMessage(new InvalidOperationException("boom")) { Time = time, RunTime = TimeSpan.FromSeconds(5) });
				sender.Send(new PlayerExitMessage { Time = time, RunTime = TimeSpan.FromSeconds(7) });
				sender.Stop();

				var received = Receive(broker, 5);
				Assert.Equal(5, received.Count);
				Assert.Null(broker.Channel.BasicGet(broker.Queue, true));
				foreach (var message in received)
				{
					Assert.Equal(2, message.BasicProperties.DeliveryMode);
					Assert.Equal("text/plain", message.BasicProperties.ContentType);
					Assert.Equal(Customer.ToString(), message.RoutingKey);
				}
				var common = "&machine_id=machine-1&session=session-1&user_id=Ab12Cd34Ef56Gh78&time=2011-05-01 12:30:00Z";
				var bodies = received.ConvertAll(m => Encoding.UTF8.GetString(m.Body));
				Assert.Equal("action=download_complete" + common + "&product_id=12&data_hash=abc123", bodies[0]);
				Assert.Equal("action=product_launch" + common + "&proc_id=4242&product_id=12&cmd=game.exe&cwd=bin", bodies[1]);
				Assert.Equal("action=product_exit" + common + "&proc_id=4242&run_time=90&exit_code=3", bodies[2]);
				Assert.StartsWith("action=player_exit" + common + "&reason=crash&run_time=5&message=System.InvalidOperationException: boom", bodies[3]);
				Assert.Equal("action=player_exit" + common + "&reason=ok&run_time=7", bodies[4]);
			}
		}
	}
}
