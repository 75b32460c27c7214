using System;
using System.Collections.Generic;
using System.Text;
using QuateRo.Messaging;
using RabbitMQ.Client;

namespace QuateRo.Tests
{
	/// <summary>
	/// The server's side of the message broker (127.0.0.1, guest/guest): declares the exchange
	/// `client_messages` and a fresh queue, as the real service would for a user.
	/// </summary>
	internal sealed class Broker : IDisposable
	{
		public const string Exchange = "client_messages";

		private readonly IConnection connection;

		public Broker()
		{
			connection = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
			Channel = connection.CreateModel();
			Channel.ExchangeDeclare(Exchange, ExchangeType.Direct, durable: true, autoDelete: false, arguments: null);
			Queue = Channel.QueueDeclare("quatero-test-" + Guid.NewGuid().ToString("N"), durable: false, exclusive: false, autoDelete: false, arguments: null).QueueName;
		}

		public IModel Channel { get; private set; }

		public string Queue { get; private set; }

		/// <summary>
		/// Connection parameters for the launcher's side, listening on this broker's queue.
		/// </summary>
		public ConnectionParameters ClientParameters(CustomerID customer)
		{
			var parameters = new ConnectionParameters { Host = "127.0.0.1", VHost = "/", UserName = "guest", Password = "guest", ListenQueue = Queue, Customer = customer };
			parameters.PublishParameters.Exchange = Exchange;
			parameters.PublishParameters.RoutingKey = customer.ToString();
			parameters.PublishParameters.MachineId = "machine-1";
			parameters.PublishParameters.SessionId = "session-1";
			return parameters;
		}

		public void SendToQueue(string body)
		{
			Channel.BasicPublish("", Queue, null, Encoding.UTF8.GetBytes(body));
		}

		public void Dispose()
		{
			try { Channel.QueueDelete(Queue); }
			catch { }
			connection.Dispose();
		}
	}
}
