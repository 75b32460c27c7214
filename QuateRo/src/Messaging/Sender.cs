/*
 * Publishes client messages to the configured exchange from a background thread. Send, called on
 * the dispatcher thread, enqueues a message under a lock and releases the semaphore once per
 * message; SenderWorker waits on it, dequeues, fills an EncodeBuffer with the shared identifiers
 * plus the message's own fields, and publishes the URL-style text as UTF-8. Start must follow
 * Connection.Start, and Stop signals the worker through workerThread and an extra release, then
 * closes the channel.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using RabbitMQ.Client;

namespace QuateRo.Messaging
{
	public class Sender : DispatcherObject
	{
		#region Fields

		private Connection connection;
		private IModel channel;
		private IBasicProperties props;
		private Queue<Message> messagesToSend = new Queue<Message>();
		private Semaphore queueSem;
		private Thread workerThread;

		#endregion	// Fields

		public Sender()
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
			if (!connection.IsRunning)
				throw new ArgumentException();
			if (workerThread != null)
				throw new InvalidOperationException("Sender already started.");

			VerifyAccess();
			this.connection = connection;
			try
			{
				channel = connection.CreateChannel();
				props = channel.CreateBasicProperties();
				props.ContentType = "text/plain";
				// Delivery mode 2 marks messages persistent in AMQP, so a durable queue keeps them
				// across a broker restart.
				props.DeliveryMode = 2;
			}
			catch (Exception error)
			{
				Trace.Error(Trace.ServerMessaging, error, "Unable to start sender.");
				Helpers.DisposeAndClearIgnoreExceptions(ref channel);
				throw error;
			}

			// Starting the count at the queue length lets messages sent before Start, when nothing
			// was released, still be published: three early Sends give an initial count of three.
			queueSem = new Semaphore(messagesToSend.Count, Int32.MaxValue);
			workerThread = new Thread(SenderWorker);
			workerThread.Priority = ThreadPriority.BelowNormal;
			workerThread.Start();
		}


		public void Stop()
		{
			VerifyAccess();

			// The extra release wakes the worker, which publishes what is still queued and exits
			// once it finds the queue empty and workerThread null; the channel closes after that.
			var worker = workerThread;
			if (worker != null)
			{
				workerThread = null;
				queueSem.Release();
				worker.Join();
				queueSem = null;
			}

			Helpers.DisposeAndClearIgnoreExceptions(ref props);
			Helpers.DisposeAndClearIgnoreExceptions(ref channel);
		}


		public void Send(Message message)
		{
			VerifyAccess();

			lock (messagesToSend)
			{
				messagesToSend.Enqueue(message);
			}
			// Before Start queueSem is null, so the message waits in the queue for Start's initial
			// count.
			if (queueSem != null)
				queueSem.Release();
		}

		#region Sending

		private void SenderWorker()
		{
			// Kept in a local because Stop nulls the field after joining.
			Semaphore queueSem = this.queueSem;
			string exchange = connection.Parameters.PublishParameters.Exchange;
			string routingKey = connection.Parameters.PublishParameters.RoutingKey;
			var encoder = new EncodeBuffer();

			while (queueSem.WaitOne())
			{
				// Exit only when the queue is empty and Stop has cleared workerThread; with two
				// messages queued at Stop the count is three, so both are published and the third
				// wake returns.
				if (messagesToSend.Count == 0 && workerThread == null)
					return;

				Message message;
				lock (messagesToSend)
				{
					message = messagesToSend.Dequeue();
				}

				encoder["machine_id"] = connection.Parameters.PublishParameters.MachineId;
				encoder["session"] = connection.Parameters.PublishParameters.SessionId;
				encoder["user_id"] = connection.Parameters.Customer;

				message.Encode(encoder);
				string s = encoder.ToString();
				byte[] buffer = Encoding.UTF8.GetBytes(s);
				// Cleared after each message so keys from one message never carry into the next.
				encoder.Clear();

				try
				{
					channel.BasicPublish(exchange, routingKey, props, buffer);
				}
				catch (Exception error)
				{
					Trace.Error(Trace.ServerMessaging, error, "Failed to publish message.\n{0}", s);
					// After a failed publish the worker stops for good; later Sends stay queued,
					// and Stop, finding workerThread null, only disposes props and channel.
					workerThread = null;
					queueSem = null;
					break;
				}
			}
		}

		#endregion	// Sending

		/// <summary>
		/// Collects one message's pairs and writes them as action=verb&amp;key=value text, acting
		/// as its own format provider so dates and durations use fixed forms.
		/// </summary>
		private class EncodeBuffer : Message.IEncoder, IFormatProvider, ICustomFormatter
		{
			private const string VerbKey = "action";
			private Dictionary<string, object> props = new Dictionary<string, object>();

			public void Clear()
			{
				props.Clear();
			}


			public string Verb
			{
				get
				{
					object value;
					props.TryGetValue(VerbKey, out value);
					return (string)value;
				}
				set
				{
					if (value != null)
						props[VerbKey] = value;
					else
						props.Remove(VerbKey);
				}
			}


			public object this[string prop]
			{
				get
				{
					if (prop == null)
						throw new ArgumentNullException("prop");
					if (prop == string.Empty || prop == VerbKey)
						throw new ArgumentException();

					object value;
					props.TryGetValue(prop, out value);
					return value;
				}
				set
				{
					if (prop == null)
						throw new ArgumentNullException("prop");
					// The action key is reserved for Verb, so it cannot be set or read as an
					// ordinary property.
					if (prop == string.Empty || prop == VerbKey)
						throw new ArgumentException();

					if (value != null)
						props[prop] = value;
					else
						props.Remove(prop);
				}
			}

			#region IFormatProvider Members

			public object GetFormat(Type formatType)
			{
				if (formatType == typeof(ICustomFormatter))
					return this;
				else
					return null;
			}

			#endregion

			#region ICustomFormatter Members

			public string Format(string format, object arg, IFormatProvider formatProvider)
			{
				if (arg == null)
					return string.Empty;

				Type t = arg.GetType();
				// DateTime goes out as UTC in the universal sortable pattern and TimeSpan as total
				// seconds, e.g. 90 seconds becomes 90.
				if (t == typeof(DateTime))
					return ((DateTime)arg).ToUniversalTime().ToString("u");
				else if (t == typeof(TimeSpan))
					return ((TimeSpan)arg).TotalSeconds.ToString();

				var asFormattable = arg as IFormattable;
				if (asFormattable != null)
					return asFormattable.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
				else
					return arg.ToString();
			}

			#endregion

			public override string ToString()
			{
				object verb;
				// A message that never set a verb cannot be encoded; the verb is always written
				// first.
				if (!props.TryGetValue(VerbKey, out verb))
					throw new InvalidOperationException("Verb has not been set.");

				var b = new StringBuilder();
				b.AppendFormat("{0}={1}", VerbKey, verb);
				foreach (var pair in props)
				{
					if (pair.Key == VerbKey)
						continue;

					b.AppendFormat(this, "&{0}={1}", pair.Key, pair.Value);
				}

				return b.ToString();
			}
		}
	}
}
