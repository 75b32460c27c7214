/*
 * Builds typed event data from the key-value pairs that Listener parses out of a server message.
 * Each constructor reads its keys with the dictionary indexer and parses them, so a missing key or
 * malformed value throws, and Listener logs and drops that message.
 */
using System;
using System.Collections.Generic;
using QuateRo.Store;
using RabbitMQ.Client;
using System.IO.Compression;
using System.Windows.Threading;

namespace QuateRo.Messaging
{
	public class ServerMessageEventArgs : EventArgs
	{
		public string Action { get; private set; }

		public ServerMessageEventArgs(Dictionary<string, string> messageParse)
		{
			Action = messageParse["action"];
		}
	}


	public class DisconnectEventArgs : ServerMessageEventArgs
	{
		public string Reason { get; private set; }

		public DisconnectEventArgs(Dictionary<string, string> messageParse)
			: base(messageParse)
		{
			string reason;
			// Reason is optional; without it Reason is an empty string rather than null.
			if (!messageParse.TryGetValue("reason", out reason))
				reason = string.Empty;

			Reason = reason;
		}
	}

	public class ProductDataUpdatedEventArgs : EventArgs
	{
		public ProductID Product { get; private set; }
		public bool IsPrivateProduct { get; private set; }
		public long NewMetadataVersion { get; private set; }

		public ProductDataUpdatedEventArgs(Dictionary<string, string> messageParse)
		{
			Product = ProductID.Parse(messageParse["id"]);
			NewMetadataVersion = long.Parse(messageParse["updated_at"]);

			string feedValue;
			// Only feed=private, in any letter case, marks the product private; a missing or other
			// feed leaves it false.
			if (messageParse.TryGetValue("feed", out feedValue) && feedValue.Equals("private", StringComparison.OrdinalIgnoreCase))
				IsPrivateProduct = true;
		}
	}

	public class NewLicenseDataEventArgs : EventArgs
	{
		public LicensedProductInfo License { get; private set; }

		public NewLicenseDataEventArgs(Dictionary<string, string> messageParse)
		{
			ProductID productId = ProductID.Parse(messageParse["product_id"]);
			// The key arrives base64-encoded; invalid base64 throws FormatException here.
			byte[] licenseData = Convert.FromBase64String(messageParse["key"]);
			License = new LicensedProductInfo(productId, licenseData);
		}
	}
	
	public class NewExtraKeyEventArgs : EventArgs
	{
		public ProductID productId { get; private set; }
		public string key { get; private set; }
		public string value {get; private set; }

		public NewExtraKeyEventArgs(Dictionary<string, string> messageParse)
		{
			// All three of product_id, type and value are required.
			productId = ProductID.Parse(messageParse["product_id"]);
			key = messageParse["type"];
			value = messageParse["value"];
		}
	}
}
