/*
 * Holds the host, virtual host, credentials and listen queue for a message-queue connection, read
 * from an XML element, with one PublishParameters object created alongside each instance.
 */
using System;
using System.Xml.Linq;

namespace QuateRo.Messaging
{

public class ConnectionParameters
{
		public CustomerID Customer { get; set; }

		private string host = string.Empty;
		private string vHost = string.Empty;
		private string userName = string.Empty;
		private string password = string.Empty;
		private string queue = string.Empty;

		/// <summary>
		/// Each string setter turns null into an empty string, so the getters never return null.
		/// </summary>
		public string Host {
				get { return host; }
				set { host = value ?? string.Empty; }
		}
		public string VHost {
				get { return vHost; }
				set { vHost = value ?? string.Empty; }
		}
		public string UserName {
				get { return userName; }
				set { userName = value ?? string.Empty; }
		}
		public string Password {
				get { return password; }
				set { password = value ?? string.Empty; }
		}
		public string ListenQueue {
				get { return queue; }
				set { queue = value ?? string.Empty; }
		}
		private PublishParameters publishParams =
			new PublishParameters();
		public PublishParameters PublishParameters {
				get { return publishParams; }
		}

		public ConnectionParameters()
		{
		}

		/// <summary>
		/// Reads the Host, Vhost, Username and Password child elements and takes the name attribute
		/// as the listen queue. A missing one throws when its Value is read, and Customer stays
		/// unset.
		/// </summary>
		public static ConnectionParameters Parse(XElement elem)
		{
				return new ConnectionParameters {
						Host = elem.Element("Host").Value,
						VHost = elem.Element("Vhost").Value,
						UserName = elem.Element("Username").Value,
						Password = elem.Element("Password").Value,
						ListenQueue = elem.Attribute("name").Value
				};
		}

		/// <summary>
		/// Leaves the password out, since this form is written to the trace.
		/// </summary>
		public override string ToString()
		{
				return string.Format("mq://{0}@{1}{2}-{3}",
				                     userName, host, vHost, queue);
		}
}

}
