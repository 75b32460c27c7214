/*
 * Wraps one RabbitMQ connection built from ConnectionParameters: Start opens it over AMQP 0-9-1,
 * CreateChannel hands out channels to Listener and Sender, and Stop raises Stopping before closing
 * it. The connection field is the only state and non-null means running, so CreateChannel needs a
 * prior Start and Start refuses a second call.
 */
using System;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace QuateRo.Messaging
{
	public class Connection : IDisposable
	{
		#region Fields

		private ConnectionParameters connectParams;
		private IConnection connection;
		#endregion	// Fields

		public Connection(ConnectionParameters parameters)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			connectParams = parameters;
		}


		public ConnectionParameters Parameters
		{
			get { return connectParams; }
		}


		public IModel CreateChannel()
		{
			if (connection == null)
				throw new InvalidOperationException("Connection not started.");

			return connection.CreateModel();
		}


		public bool IsRunning
		{
			get { return connection != null; }
		}


		public void Start()
		{
			if (connection != null)
				throw new InvalidOperationException("Attempting to start running connection.");

			Trace.Info(Trace.ServerMessaging, "Connection.Start()");
			Trace.Verbose(Trace.ServerMessaging, "Parameters: {0}", connectParams);

			var f = new ConnectionFactory();
			f.UserName = connectParams.UserName;
			f.Password = connectParams.Password;
			f.VirtualHost = connectParams.VHost;
			// Asks for a 60-second heartbeat so a dead broker link is noticed even when no
			// messages flow.
			f.RequestedHeartbeat = 60;
			f.HostName = connectParams.Host;
			f.Protocol = Protocols.AMQP_0_9_1;
			try
			{
				// The field is assigned only if CreateConnection returns, so after a failure
				// IsRunning stays false and Start may be tried again.
				connection = f.CreateConnection();
			}
			catch (Exception error)
			{
				Trace.Error(Trace.ServerMessaging, error, "Error connecting to message queue.");
				Helpers.DisposeAndClear(ref connection);
				throw;
			}
		}

		#region Stopping

		public event EventHandler Stopping;
		protected virtual void OnStopping(EventArgs e)
		{
			var handler = Stopping;
			if (handler != null)
				handler(this, e);
		}

		public void Stop()
		{
			if (connection == null)
				return;

			// Raised before the connection is closed, so handlers can still shut their channels
			// down on a live connection.
			OnStopping(EventArgs.Empty);
			Trace.Info(Trace.ServerMessaging, "Connection.Stop()");
			Helpers.DisposeAndClearIgnoreExceptions(ref connection);
		}
		#endregion // Stopping

		void IDisposable.Dispose()
		{
			Stop();
		}
	}
}
