/*
 * Holds one user's profile (customer ID, login name, auth token, server queue parameters, web
 * seeds, torrent encryption flag, licensed products and local config) and raises PropertyChanged
 * for each bindable value. Deserialize builds a Profile from an XML stream. UpdateToNewSnapshot
 * then copies a newer snapshot of the same customer into an existing instance, so bound listeners
 * keep the same object. IsOfflineProfile is derived from Token and ServerQueue, so both of those
 * setters re-raise it when it flips. CustomerID and Token are value types wrapping a string with
 * ordinal equality; their default instances hold a null value and report IsValid false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using QuateRo.Messaging;
using QuateRo.Store;

namespace QuateRo
{
	/// <summary>
	/// Represents a Quatero user profile.
	/// Exposes product and connection information to the user.
	/// </summary>
	public class Profile : INotifyPropertyChanged
	{
		/// <summary>
		/// Set only by the constructor; UpdateToNewSnapshot rejects a snapshot whose ID differs.
		/// </summary>
		public CustomerID ID { get; private set; }

		private string loginName;
		public string LoginName
		{
			get { return loginName; }
			private set
			{
				// String equality here is ordinal, so an unchanged value raises no event.
				if (loginName == value) return;
				loginName = value;
				OnPropertyChanged(LoginName_ChangedArgs);
			}
		}
		/// <summary>
		/// Event args are cached per property so raising a change allocates nothing.
		/// </summary>
		private static readonly PropertyChangedEventArgs LoginName_ChangedArgs = new PropertyChangedEventArgs("LoginName");


		private string name;
		public string Name
		{
			get { return name; }
			private set
			{
				if (name == value) return;
				name = value;
				OnPropertyChanged(Name_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs Name_ChangedArgs = new PropertyChangedEventArgs("Name");


		private Token token;
		public Token Token
		{
			get { return token; }
			private set
			{
				if (token == value) return;
				// IsOfflineProfile is read before the assignment so its own change event is raised
				// only when the offline state actually flips.
				bool oldValue = IsOfflineProfile;
				token = value;
				OnPropertyChanged(Token_ChangedArgs);
				if (IsOfflineProfile != oldValue) OnPropertyChanged(IsOfflineProfile_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs Token_ChangedArgs = new PropertyChangedEventArgs("Token");
		private static readonly PropertyChangedEventArgs IsOfflineProfile_ChangedArgs = new PropertyChangedEventArgs("IsOfflineProfile");


		/// <summary>
		/// Values go through the private setters, so listeners see events only for values that
		/// differ. Licensed products are merged in place rather than replaced, and LocalConfig is
		/// left untouched. Since Token is set before ServerQueue, IsOfflineProfile can be raised
		/// twice in one update.
		/// </summary>
		public void UpdateToNewSnapshot(Profile newProfile)
		{
			if (newProfile == null) throw new ArgumentNullException("newProfile");
			if (newProfile.ID != ID) throw new ArgumentException("New profile belongs to a different user ID.");
			Name = newProfile.Name;
			LoginName = newProfile.LoginName;
			Token = newProfile.Token;
			ServerQueue = newProfile.ServerQueue;
			WebSeedsKey = newProfile.WebSeedsKey;
			WebSeeds = newProfile.WebSeeds;
			EncryptTorrentTraffic = newProfile.EncryptTorrentTraffic;
			LicensedProducts.UpdateTo(newProfile.LicensedProducts);
		}


		/// <summary>
		/// Offline when no queue was supplied or the token holds no value, for example the default
		/// Token used when Deserialize finds no Token element.
		/// </summary>
		public bool IsOfflineProfile
		{
			get { return ServerQueue == null || !Token.IsValid; }
		}


		private string webSeedsKey;
		public string WebSeedsKey
		{
			get
			{
				return webSeedsKey;
			}
			private set
			{
				if (webSeedsKey == value) return;
				webSeedsKey = value;
				OnPropertyChanged(WebSeedsKey_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs WebSeedsKey_ChangedArgs = new PropertyChangedEventArgs("WebSeedsKey");


		/// <summary>
		/// Starts as a shared empty collection, so readers get an empty list rather than null
		/// before any seeds are loaded.
		/// </summary>
		private ReadOnlyCollection<string> webSeeds = CollectionHelpers.EmptyCollection<string>.Instance;

		/// <summary>
		/// List of HTTP web seeds to use for torrent downloads.
		/// </summary>
		public ReadOnlyCollection<string> WebSeeds
		{
			get { return webSeeds; }
			private set
			{
				// This compares collection references, so a new list with the same contents still
				// raises a change.
				if (webSeeds == value) return;
				webSeeds = value;
				OnPropertyChanged(WebSeeds_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs WebSeeds_ChangedArgs = new PropertyChangedEventArgs("WebSeeds");


		private bool encryptTorrentTraffic;
		public bool EncryptTorrentTraffic
		{
			get { return encryptTorrentTraffic; }
			set
			{
				if (encryptTorrentTraffic == value) return;
				encryptTorrentTraffic = value;
				OnPropertyChanged(EncryptTorrentTraffic_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs EncryptTorrentTraffic_ChangedArgs = new PropertyChangedEventArgs("EncryptTorrentTraffic");


		private ConnectionParameters queueParams;
		public ConnectionParameters ServerQueue
		{
			get { return queueParams; }
			private set
			{
				if (queueParams == value) return;
				bool oldValue = IsOfflineProfile;
				queueParams = value;
				OnPropertyChanged(ServerQueue_ChangedArgs);
				if (IsOfflineProfile != oldValue) OnPropertyChanged(IsOfflineProfile_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs ServerQueue_ChangedArgs = new PropertyChangedEventArgs("ServerQueue");


		/// <summary>
		/// Products are keyed by ProductID, and only this assembly can create a cache.
		/// </summary>
		public class LicensedProductCache : KeyedObservableCollection<ProductID, LicensedProductInfo>
		{
			internal LicensedProductCache() { }

			protected override ProductID GetKeyForItem(LicensedProductInfo item)
			{
				return item.ProductID;
			}

			public void AddOrUpdate(LicensedProductInfo newInfo)
			{
				if (newInfo == null) throw new ArgumentNullException("newInfo");
				// Linear scan by ProductID; replacing through the indexer keeps the item's
				// position.
				int index = CollectionHelpers.Find(Items, x => x.ProductID == newInfo.ProductID);
				if (index == -1)
				{
					Add(newInfo);
				}
				else
				{
					this[index] = newInfo;
				}
			}

			public void AddExtraKey(ProductID productId, string key, string value)
			{
				// An empty key or value is rejected with ArgumentNullException, and an unknown
				// product with ArgumentOutOfRangeException.
				if (key == "") throw new ArgumentNullException("key");
				if (value == "") throw new ArgumentNullException("value");
				int index = CollectionHelpers.Find(Items, x => x.ProductID == productId);
				if (index == -1) throw new ArgumentOutOfRangeException(string.Format("Could not find {0} in LicensedProductCache", productId.Value));
				this[index].ExtraKeys.Add(key, value);
				this[index].HasKeys = true;
			}

			/// <summary>
			/// Surviving products keep their positions and get the new info; dropped products are
			/// removed, and new ones are appended in the snapshot's order. Example: this [A,B,C]
			/// updated to [C,D,A] gives i=2 C replaced, i=1 B removed, i=0 A replaced, so [A,C],
			/// then D appended, so [A,C,D].
			/// </summary>
			internal void UpdateTo(LicensedProductCache newLicenses)
			{
				// Iterating backwards keeps RemoveAt from shifting indices that have not been
				// visited yet.
				for (int i = this.Count - 1; i >= 0; i--)
				{
					LicensedProductInfo newInfo;
					if (newLicenses.TryGetValue(this[i].ProductID, out newInfo))
					{
						this[i] = newInfo;
						continue;
					}
					RemoveAt(i);
				}

				foreach (LicensedProductInfo newInfo in newLicenses)
				{
					if (!Contains(newInfo.ProductID)) Add(newInfo);
				}
			}
		}

		public LicensedProductCache LicensedProducts { get; private set; }

		/// <summary>
		/// Never null; the setter refuses null.
		/// </summary>
		private ConfigCache localConfig = new ConfigCache();
		public ConfigCache LocalConfig
		{
			get { return localConfig; }
			set
			{
				if (value == null) throw new ArgumentNullException("LocalConfig");
				if (localConfig == value) return;
				localConfig = value;
				OnPropertyChanged(LocalConfig_ChangedArgs);
			}
		}
		private static readonly PropertyChangedEventArgs LocalConfig_ChangedArgs = new PropertyChangedEventArgs("LocalConfig");

		public bool GetShowKeys(ProductID id)
		{
			// Stored per product under the product ID's string as section with key "ShowKeys"; an
			// absent entry reads as true.
			return LocalConfig.GetValueOrDefault(id.ToString(), "ShowKeys", true);
		}

		public void SetShowKeys(ProductID id, bool showKeys)
		{
			LocalConfig.SetValue(id.ToString(), "ShowKeys", showKeys);
		}

		#region Construction and loading from server

		/// <summary>
		/// Both a default CustomerID and the Invalid sentinel fail IsValid. Fields are assigned
		/// directly, so construction raises no events; a default Token yields an offline profile.
		/// </summary>
		public Profile(CustomerID id, string loginName, Token token)
		{
			if (!id.IsValid || loginName == null) throw new ArgumentException();
			ID = id;
			this.loginName = loginName;
			this.token = token;
			LicensedProducts = new LicensedProductCache();
		}

		public static Profile Deserialize(Stream stream, string loginName)
		{
			try
			{
				// With a null resolver, no external resources referenced by the document are
				// fetched while loading.
				var readerSettings = new XmlReaderSettings { XmlResolver = null };
				XDocument doc = XDocument.Load(XmlReader.Create(new StreamReader(stream), readerSettings));

				// The root's id attribute and the Name element are required. If either is missing,
				// the null dereference is wrapped as a FormatException below.
				var id = CustomerID.Parse(doc.Root.Attribute("id").Value);

				Token authToken = default(Token);
				XElement tokenElement = doc.Root.Element("Token");
				if (tokenElement != null)
				{
					authToken = Token.Parse(tokenElement.Value);
				}

				Profile profile = new Profile(id, loginName, authToken);

				profile.Name = doc.Root.Element("Name").Value;

				var licensesNode = doc.Root.Element("LicensedProducts");
				var licenses = from e in licensesNode.Elements("Product")
				               select LicensedProductInfo.Parse(e);
				// The LINQ query is lazy, so each Product element is parsed while AddRange
				// enumerates it, and any parse failure surfaces here.
				CollectionHelpers.AddRange(profile.LicensedProducts, licenses);

				XElement queueNode = doc.Root.Element("Queue");
				// Queue is optional, but when it is present the SessionId and MachineId elements
				// are required. The routing key is the customer ID string.
				if (queueNode != null)
				{
					profile.ServerQueue = ConnectionParameters.Parse(queueNode);
					profile.ServerQueue.Customer = id;
					profile.ServerQueue.PublishParameters.RoutingKey = profile.ID.ToString();
					profile.ServerQueue.PublishParameters.SessionId = doc.Root.Element("SessionId").Value;
					profile.ServerQueue.PublishParameters.MachineId = doc.Root.Element("MachineId").Value;
					profile.ServerQueue.PublishParameters.Exchange = "client_messages";
				}

				XElement httpKeyNode = doc.Root.Element("HTTPKey");
				// A missing HTTPKey element yields an empty key rather than null.
				profile.WebSeedsKey = httpKeyNode != null ? httpKeyNode.Value : String.Empty;

				XElement httpSeedsNode = doc.Root.Element("WebSeeds");
				// Without a WebSeeds element the initial empty collection stays in place.
				if (httpSeedsNode != null)
				{
					var seeds = from elem in httpSeedsNode.Elements("Seed")
					            select elem.Value;
					profile.WebSeeds = new ReadOnlyCollection<string>(seeds.ToArray());
				}
				XElement encryptNode = doc.Root.Element("EncryptTorrentTraffic");
				if (encryptNode != null)
				{
					// Assigned to the field directly, so no event is raised. Boolean.Parse accepts
					// only true or false, ignoring case; other text throws and ends up wrapped as
					// FormatException.
					profile.encryptTorrentTraffic = Boolean.Parse(encryptNode.Value);
				}
				return profile;
			}
			catch (IOException)
			{
				throw;
			}
			catch (Exception e)
			{
				// Every other failure, including missing elements and invalid IDs, becomes a
				// FormatException with the original as inner exception.
				throw new FormatException("Unable to parse profile info.", e);
			}
		}

		public void Serialize(Stream stream)
		{
			// Only the id, Name and licensed products are written, with no XML declaration since
			// WriteStartDocument is not called. The writer is flushed but not closed, leaving the
			// stream open for the caller.
			var writer = new XmlTextWriter(stream, Encoding.UTF8);
			writer.WriteStartElement("Profile");
			writer.WriteAttributeString("id", ID.ToString());
			writer.WriteElementString("Name", name);
			writer.WriteStartElement("LicensedProducts");
			foreach (LicensedProductInfo productInfo in LicensedProducts)
			{
				productInfo.Serialize(writer);
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.Flush();
		}
		#endregion

		#region PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}
		#endregion
	}

	/// <summary>
	/// Represents a unique user ID.
	/// </summary>
	public struct CustomerID
	{
		/// <summary>
		/// Represents an invalid customer ID.
		/// </summary>
		public static readonly CustomerID Invalid = new CustomerID("0000000000000000");

		/// <summary>
		/// Null for default(CustomerID), which bypasses the constructor's validation.
		/// </summary>
		private string value;

		public CustomerID(string value)
		{
			ValidateValue(value);
			this.value = value;
		}
		/// <summary>
		/// Requires exactly 16 ASCII letters or digits; for example, a 15-character value or one
		/// containing '-' throws ArgumentException.
		/// </summary>
		private static void ValidateValue(string value)
		{
			if (value == null) throw new ArgumentNullException();
			if (value.Length != 16) throw new ArgumentException();
			foreach (char c in value) if (!(('a' <= c && c <= 'z') || ('A' <= c && c <= 'Z') || ('0' <= c && c <= '9'))) throw new ArgumentException();
		}

		public bool IsValid
		{
			get { return value != null && !Equals(Invalid); }
		}

		public string Value
		{
			get { return value; }
		}

		#region Equality
		public static bool operator ==(CustomerID a, CustomerID b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(CustomerID a, CustomerID b)
		{
			return !a.Equals(b);
		}

		public bool Equals(CustomerID other)
		{
			// Ordinal comparison is case-sensitive, so values differing only in letter case are
			// different customers.
			return String.Equals(value, other.value, StringComparison.Ordinal);
		}
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is CustomerID)) return false;
			return Equals((CustomerID)obj);
		}
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
		#endregion

		/// <summary>
		/// Parse differs from the constructor only in naming the parameter in the null exception.
		/// </summary>
		public static CustomerID Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			return new CustomerID(text);
		}

		public override string ToString()
		{
			return value == null ? "<null>" : value;
		}
	}
	/// <summary>
	/// Wraps an opaque string. Any non-null string, including an empty one, is accepted; only a
	/// default Token holds null.
	/// </summary>
	public struct Token
	{
		/// <summary>
		/// Format of the token is unknown.  Make no assumptions about it.
		/// </summary>
		private string value;

		public Token(string value)
		{
			if (value == null) throw new ArgumentNullException();
			this.value = value;
		}

		#region Equality
		public static bool operator ==(Token a, Token b)
		{
			return a.Equals(b);
		}
		public static bool operator !=(Token a, Token b)
		{
			return !a.Equals(b);
		}

		public bool Equals(Token other)
		{
			return String.Equals(value, other.value, StringComparison.Ordinal);
		}
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is Token)) return false;
			return Equals((Token)obj);
		}
		public override int GetHashCode()
		{
			return value.GetHashCode();
		}
		#endregion

		public bool IsValid
		{
			// Validity means only that a value is present; an empty string counts as valid.
			get { return !(value == null); }
		}

		public string Value
		{
			get { return value; }
		}

		public static Token Parse(string text)
		{
			if (text == null) throw new ArgumentNullException("text");
			return new Token(text);
		}

		public override string ToString()
		{
			return value == null ? "<null>" : value;
		}
	}
}
