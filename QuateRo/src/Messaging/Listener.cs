/*
 * Receives server messages from the queue named in the connection's parameters and turns each into
 * an event on the dispatcher thread. Start, called on that thread, opens a channel and consumer,
 * then starts ConsumeWorker on its own thread, which blocks on the consumer queue and posts each
 * delivery to HandleDelivery through the dispatcher. HandleDelivery decodes the body as UTF-8
 * URL-encoded pairs and picks an event by the action value. Stop releases consumer and channel and
 * clears consumeThread, the flag the worker loop checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using QuateRo.Store;

namespace QuateRo.Messaging
{
	public class Listener : DispatcherObject
	{
		#region Fields

		private Connection connection;
		private IModel channel;
		private QueueingBasicConsumer consumer;
		private Thread consumeThread;

		#endregion	// Fields

		public Listener()
		{
		}


		public bool IsRunning
		{
			get { return channel != null; }
		}


		public void Start(Connection connection)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");
			// A channel can only come from a started Connection, whose CreateChannel throws
			// otherwise.
			if (!connection.IsRunning)
				throw new ArgumentException();
			if (consumeThread != null)
				throw new InvalidOperationException("Listener already started.");

			VerifyAccess();
			this.connection = connection;
			try
			{
				channel = connection.CreateChannel();
				consumer = new QueueingBasicConsumer(channel);
				// Auto-acknowledge is off, so ConsumeWorker acks each message explicitly once it
				// is handed to the dispatcher.
				channel.BasicConsume(connection.Parameters.ListenQueue, false, consumer);
			}
			catch (Exception error)
			{
				Trace.Error(Trace.ServerMessaging, error, "Error connecting to message queue.");
				// Undoes a partial start; consumeThread is still null, so Start may be called
				// again.
				Helpers.DisposeAndClearIgnoreExceptions(ref channel);
				Helpers.DisposeAndClearIgnoreExceptions(ref consumer);
				throw;
			}

			consumeThread = new Thread(ConsumeWorker);
			consumeThread.Priority = ThreadPriority.BelowNormal;
			consumeThread.Start();
		}


		public void Stop()
		{
			VerifyAccess();
			Trace.Info(Trace.ServerMessaging, "Listener.Stop()");
			Helpers.DisposeAndClearIgnoreExceptions(ref consumer);
			Helpers.DisposeAndClearIgnoreExceptions(ref channel);
			// Clearing this ends the worker loop at its next check; Stop does not join the thread.
			consumeThread = null;
		}


		/// <summary>
		/// Runs until the queue closes or Stop clears consumeThread; a message is acked as soon as
		/// it has been queued to the dispatcher, so a failure in its handler does not cause
		/// redelivery. Reads the consumer and channel into locals because Stop nulls the fields.
		/// </summary>
		private void ConsumeWorker()
		{
			var consumer = this.consumer;
			var channel = this.channel;
			while (consumeThread != null)
			{
				try
				{
					// Blocks until a delivery arrives; when the consumer's queue closes, one of
					// the two exceptions caught below ends the loop.
					var e = (BasicDeliverEventArgs)consumer.Queue.Dequeue();
					Trace.Verbose(Trace.ServerMessaging, "Server message received.");
					Dispatcher.BeginInvoke(new Action<BasicDeliverEventArgs>(HandleDelivery), e);
					channel.BasicAck(e.DeliveryTag, false);
				}
				catch (System.IO.EndOfStreamException error)
				{
					Trace.Info(Trace.ServerMessaging, error, "Queue closed, done reading.");
					break;
				}
				catch (OperationInterruptedException error)
				{
					Trace.Info(Trace.ServerMessaging, error, "Queue closed, done reading.");
					break;
				}
			}

			// Runs HandleQueueClosed on the dispatcher once the loop has ended.
			DispatcherHelpers.DeferredInvoke(Dispatcher, HandleQueueClosed);
		}


		private void HandleDelivery(BasicDeliverEventArgs e)
		{
			string body;
			Dictionary<string, string> messageParse;
			// Runs on the dispatcher thread. A body that cannot be decoded and parsed is logged by
			// its delivery tag and dropped; it has already been acked.
			try
			{
				body = Encoding.UTF8.GetString(e.Body);
				messageParse = NetHelpers.ParseUrlEncodedValues(body);
			}
			catch
			{
				Trace.Warning(Trace.ServerMessaging, "Error parsing message body. MessageID: {0}", e.DeliveryTag);
				return;
			}

			Trace.Verbose(Trace.ServerMessaging, "Recieved message: '{0}'", body);

			string action;
			// Every handled message needs an action pair, e.g. the body action=disconnect&reason=x
			// raises DisconnectMessage with Reason x; ServerMessageEventArgs also reads this key.
			if (!messageParse.TryGetValue("action", out action))
			{
				Trace.Error(Trace.ServerMessaging, "Message {0} has no action, ignoring.\n\tBody: {1}", e.DeliveryTag, body);
				return;
			}

			// The event-args constructors throw on missing keys or bad values, and subscribers may
			// throw too; both are logged here so one bad message does not escape into the
			// dispatcher.
			try
			{
				switch (action)
				{
					case "disconnect":			OnDisconnectMessage(new DisconnectEventArgs(messageParse)); break;
					case "product_update":		OnProductDataUpdatedMessage(new ProductDataUpdatedEventArgs(messageParse)); break;
					case "product_key":			OnNewLicenseData(new NewLicenseDataEventArgs(messageParse)); break;
					case "extra_key":			OnNewExtraKey(new NewExtraKeyEventArgs(messageParse)); break;
					case "launcher_update":		OnLauncherUpdateAvailable(EventArgs.Empty); break;
					case "sales_update":        OnSalesUpdated(EventArgs.Empty); break;
					default:
						Trace.Warning(Trace.ServerMessaging, "Unknown message action '{0}'", action);
						break;
				}
			}
			catch (Exception error)
			{
				Trace.Error(Trace.ServerMessaging, error, "Error dispatching message.");
			}
		}


		private void HandleQueueClosed()
		{
		}

		#region Disconnect

		public event DisconnectEventHandler DisconnectMessage;
		/// <summary>
		/// The handler is copied to a local first so an unsubscribe between the check and the call
		/// cannot leave it null; the other On methods follow the same pattern.
		/// </summary>
		protected virtual void OnDisconnectMessage(DisconnectEventArgs e)
		{
			var handler = DisconnectMessage;
			if (handler != null)
				handler(this, e);
		}

		#endregion // Disconnect

		#region ProductDataUpdated

		public event ProductDataUpdatedEventHandler ProductDataUpdatedMessage;
		protected virtual void OnProductDataUpdatedMessage(ProductDataUpdatedEventArgs e)
		{
			var handler = ProductDataUpdatedMessage;
			if (handler != null)
				handler(this, e);
		}

		#endregion // ProductDataUpdated

		#region NewLicenseArgs

		public event NewLicenseDataEventHandler NewLicenseData;
		protected virtual void OnNewLicenseData(NewLicenseDataEventArgs e)
		{
			var handler = NewLicenseData;
			if (handler != null)
				handler(this, e);
		}

		#endregion  // NewLicenseArgs
		
		#region NewExtraKeyArgs

		public event NewExtraKeyEventHandler NewExtraKeyData;
		protected virtual void OnNewExtraKey(NewExtraKeyEventArgs e)
		{
			var handler = NewExtraKeyData;
			if (handler != null)
				handler(this, e);
		}

		#endregion  // NewExtraKeyArgs

		public event EventHandler LauncherUpdateAvailable;
		protected virtual void OnLauncherUpdateAvailable(EventArgs e)
		{
			var handler = LauncherUpdateAvailable;
			if (handler != null)
				handler(this, e);
		}

		public event EventHandler SalesUpdated;
		protected virtual void OnSalesUpdated(EventArgs e)
		{
			var handler = SalesUpdated;
			if (handler != null)
				handler(this, e);
		}
	}
}
