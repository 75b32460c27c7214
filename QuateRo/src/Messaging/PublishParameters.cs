/*
 * Holds the exchange, routing key, machine and session identifiers that Sender reads for each
 * publish; every setter turns null into an empty string, so readers never get null and the encoder
 * keeps machine_id and session present, if empty.
 */
using System;

namespace QuateRo.Messaging
{
	public class PublishParameters
	{
		#region Fields

		private String exchange = String.Empty;
		private String routingKey = String.Empty;
		private String machineId = String.Empty;
		private String sessionId = String.Empty;

		#endregion	// Fields

		#region Properties

		public String Exchange
		{
			get { return exchange; }
			set { exchange = value ?? String.Empty; }
		}


		public String RoutingKey
		{
			get { return routingKey; }
			set { routingKey = value ?? String.Empty; }
		}


		public String MachineId
		{
			get { return machineId; }
			set { machineId = value ?? String.Empty; }
		}


		public String SessionId
		{
			get { return sessionId; }
			set { sessionId = value ?? String.Empty; }
		}

		#endregion	// Properties
	}
}
