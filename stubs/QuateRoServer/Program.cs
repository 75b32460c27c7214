// Stand-in for the QuateRo web service (the store feeds, sign-in, purchase, update and system
// upload endpoints the launcher calls), so the launcher can be used against this machine. It
// answers from the files in data/ (each says at its top that it is stand-in data). Sign-in is a
// plain user list, billing always answers unpaid, and product data is served from data/games
// as torrents whose web seed is this server. The status messages that launchers send through
// the broker are printed, as its requests are.
//
//   QuateRoServer.exe <port> [<broker host> [<upload folder>]]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace QuateRoServer
{
	internal static class Program
	{
		private static string dataPath;
		private static string baseUrl;
		private static string brokerHost;
		private static string uploadPath;
		private static readonly ConcurrentDictionary<string, XElement> tokens = new ConcurrentDictionary<string, XElement>();
		private static IConnection statusConnection;

		/// <summary>
		/// The stand-in's own queue for what launchers send to client_messages.
		/// </summary>
		private const string StatusQueue = "quatero-server.status";

		private static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: QuateRoServer <port> [<broker host> [<upload folder>]]");
				return 2;
			}
			dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
			baseUrl = "http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture) + "/";
			brokerHost = args.Length > 1 ? args[1] : "127.0.0.1";
			uploadPath = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "QuateRoServer-uploads");

			var listener = new HttpListener();
			listener.Prefixes.Add(baseUrl);
			listener.Start();
			Console.WriteLine("QuateRo stand-in server on {0}", baseUrl);
			ListenForStatusMessages();
			while (true)
			{
				var context = listener.GetContext();
				System.Threading.ThreadPool.QueueUserWorkItem(_ => Answer(context));
			}
		}

		private static void Answer(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			try
			{
				Console.WriteLine("{0} {1}", request.HttpMethod, request.Url.PathAndQuery);
				var path = request.Url.AbsolutePath.TrimEnd('/');
				if (path.StartsWith("/seed/"))
					ServeSeedFile(request, response, path.Substring("/seed/".Length));
				else if (path.StartsWith("/installers/") && path.IndexOf("..", StringComparison.Ordinal) < 0)
					Send(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(dataPath, "installers", path.Substring("/installers/".Length))));
				else
					Route(request, response, path);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				// Not when the reply had begun (a client that hung up mid-download).
				try { response.StatusCode = 500; }
				catch (InvalidOperationException) { }
			}
			try { response.Close(); }
			catch (HttpListenerException) { }
		}

		private static void Route(HttpListenerRequest request, HttpListenerResponse response, string path)
		{
			var query = request.QueryString;
			var parts = path.Split('/');
			switch (path)
			{
				case "/client/signin": SignIn(ReadForm(request), response); return;
				case "/client/products": SendXml(response, Catalogue("products.xml", query["since"], null)); return;
				case "/client/featured": SendFile(response, "featured.xml"); return;
				case "/client/sales": SendFile(response, "sales.xml"); return;
				case "/client/store": SendFile(response, "store.xml"); return;
				case "/client/prerequisites": SendFile(response, "prerequisites.xml"); return;
				case "/client/update": Update(query["version"], response); return;
				case "/client/purchase": Send(response, 402, "text/plain", Encoding.UTF8.GetBytes("InvalidCredit")); return;
				case "/client/system": KeepUpload(request, response); return;
			}
			if (parts.Length == 4 && parts[2] == "products")
			{
				SendXml(response, Catalogue("products.xml", null, parts[3]));
				return;
			}
			if (parts.Length >= 3 && parts[2] == "private")
			{
				var user = UserOf(query["user_credentials"]);
				if (user == null)
					Send(response, 401, "text/plain", new byte[0]);
				else
					SendXml(response, new XElement("Products", Catalogue("private.xml", null, parts.Length == 4 ? parts[3] : null).Elements()
						.Where(p => (string)p.Attribute("owner") == (string)user.Attribute("id"))));
				return;
			}
			if (parts.Length == 4 && parts[2] == "beam" && parts[3].EndsWith(".beam"))
			{
				if (UserOf(query["user_credentials"]) == null)
					Send(response, 401, "text/plain", new byte[0]);
				else
					Send(response, 200, "application/x-bittorrent", MakeTorrent(parts[3].Substring(0, parts[3].Length - ".beam".Length)));
				return;
			}
			Send(response, 404, "text/plain", new byte[0]);
		}

		#region Replies

		private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
		{
			response.StatusCode = status;
			response.ContentType = contentType;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
		}

		private static void SendXml(HttpListenerResponse response, XElement xml)
		{
			Send(response, 200, "text/xml", Encoding.UTF8.GetBytes(xml.ToString()));
		}

		/// <summary>
		/// A data file, with {base} standing for this server's address.
		/// </summary>
		private static void SendFile(HttpListenerResponse response, string name)
		{
			SendXml(response, XElement.Parse(File.ReadAllText(Path.Combine(dataPath, name)).Replace("{base}", baseUrl)));
		}

		private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
		{
			var body = new StreamReader(request.InputStream).ReadToEnd();
			return body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(pair => pair.Split(new[] { '=' }, 2))
				.ToDictionary(pair => Unescape(pair[0]), pair => pair.Length > 1 ? Unescape(pair[1]) : string.Empty);
		}

		private static string Unescape(string text)
		{
			return Uri.UnescapeDataString(text.Replace('+', ' '));
		}
		#endregion

		#region Sign-in

		private static XElement UserOf(string token)
		{
			XElement user;
			return token != null && tokens.TryGetValue(token, out user) ? user : null;
		}

		/// <summary>
		/// The reply of a known user and password is the user's profile, with a fresh token and
		/// the user's queue on the broker.
		/// </summary>
		private static void SignIn(Dictionary<string, string> form, HttpListenerResponse response)
		{
			string email, password;
			form.TryGetValue("email", out email);
			form.TryGetValue("password", out password);
			var user = XElement.Load(Path.Combine(dataPath, "users.xml")).Elements("User")
				.FirstOrDefault(u => (string)u.Attribute("email") == email && (string)u.Attribute("password") == password);
			if (user == null)
			{
				Send(response, 401, "text/plain", new byte[0]);
				return;
			}

			var id = (string)user.Attribute("id");
			var token = Guid.NewGuid().ToString("N");
			tokens[token] = user;
			var queue = "client." + id;
			ProvisionQueue(queue, id);
			string machineId;
			form.TryGetValue("mid", out machineId);

			SendXml(response, new XElement("Profile", new XAttribute("id", id),
				new XElement("Token", token),
				new XElement("Name", (string)user.Attribute("name")),
				new XElement("LicensedProducts", user.Elements("Product").Select(p =>
					new XElement("Product", new XAttribute("id", (string)p.Attribute("id")), new XElement("EncKey", (string)p.Attribute("enckey"))))),
				new XElement("Queue", new XAttribute("name", queue),
					new XElement("Host", brokerHost), new XElement("Vhost", "/"),
					new XElement("Username", "guest"), new XElement("Password", "guest")),
				new XElement("SessionId", Guid.NewGuid().ToString("N")),
				new XElement("MachineId", machineId ?? string.Empty),
				new XElement("WebSeeds", new XElement("Seed", baseUrl + "seed/"))));
		}

		private static IConnection ConnectToBroker()
		{
			return new ConnectionFactory { HostName = brokerHost, UserName = "guest", Password = "guest" }.CreateConnection();
		}

		/// <summary>
		/// Prints each status message that launchers send (to client_messages, routed by user id).
		/// </summary>
		private static void ListenForStatusMessages()
		{
			try
			{
				statusConnection = ConnectToBroker();
				var channel = statusConnection.CreateModel();
				channel.ExchangeDeclare("client_messages", ExchangeType.Direct, true, false, null);
				channel.QueueDeclare(StatusQueue, false, false, true, null);
				var consumer = new EventingBasicConsumer(channel);
				consumer.Received += (s, e) => Console.WriteLine("message from {0}: {1}", e.RoutingKey, Encoding.UTF8.GetString(e.Body));
				channel.BasicConsume(StatusQueue, true, consumer);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("No broker at {0}: {1}", brokerHost, ex.Message);
			}
		}

		/// <summary>
		/// Declares the exchange the launcher sends to and the user's queue it listens on, and
		/// routes what the user's launcher sends to this stand-in.
		/// </summary>
		private static void ProvisionQueue(string queue, string userId)
		{
			try
			{
				using (var connection = ConnectToBroker())
				using (var channel = connection.CreateModel())
				{
					channel.ExchangeDeclare("client_messages", ExchangeType.Direct, true, false, null);
					channel.QueueDeclare(queue, true, false, false, null);
					channel.QueueBind(StatusQueue, "client_messages", userId);
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("No broker at {0}: {1}", brokerHost, ex.Message);
			}
		}
		#endregion

		#region Catalogue

		/// <summary>
		/// The objects of a list file: those updated since a version, or the one of an id.
		/// </summary>
		private static XElement Catalogue(string file, string since, string id)
		{
			var list = XElement.Load(Path.Combine(dataPath, file));
			long minimum = since == null ? long.MinValue : long.Parse(since, CultureInfo.InvariantCulture);
			return new XElement(list.Name, list.Elements().Where(e =>
				(id == null || (string)e.Attribute("id") == id) && (long?)e.Attribute("updated_at") >= minimum));
		}
		#endregion

		#region Product data

		private static string GamePath(string id)
		{
			return Path.Combine(dataPath, "games", id);
		}

		/// <summary>
		/// A torrent of the product's files (named by its id), whose web seed is this server.
		/// </summary>
		private static byte[] MakeTorrent(string id)
		{
			const int pieceLength = 16384;
			var root = GamePath(id);
			var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
			var pieces = new MemoryStream();
			var all = new MemoryStream();
			foreach (var file in files)
			{
				var bytes = File.ReadAllBytes(file);
				all.Write(bytes, 0, bytes.Length);
			}
			using (var sha1 = SHA1.Create())
				for (long offset = 0; offset < all.Length; offset += pieceLength)
				{
					var hash = sha1.ComputeHash(all.GetBuffer(), (int)offset, (int)Math.Min(pieceLength, all.Length - offset));
					pieces.Write(hash, 0, hash.Length);
				}

			var torrent = new MemoryStream();
			Action<string> text = s => Write(torrent, Encoding.UTF8.GetBytes(s));
			text("d4:infod5:filesl");
			foreach (var file in files)
			{
				text("d6:lengthi" + new FileInfo(file).Length + "e4:pathl");
				foreach (var part in file.Substring(root.Length + 1).Split(Path.DirectorySeparatorChar))
					WriteString(torrent, part);
				text("ee");
			}
			text("e4:name");
			WriteString(torrent, id);
			text("12:piece lengthi" + pieceLength + "e6:pieces" + pieces.Length + ":");
			Write(torrent, pieces.ToArray());
			text("e8:url-list");
			WriteString(torrent, baseUrl + "seed/");
			text("e");
			return torrent.ToArray();
		}

		private static void WriteString(Stream stream, string value)
		{
			var bytes = Encoding.UTF8.GetBytes(value);
			Write(stream, Encoding.ASCII.GetBytes(bytes.Length + ":"));
			Write(stream, bytes);
		}

		private static void Write(Stream stream, byte[] bytes)
		{
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// A file of a product's data, as the web seed of its torrent: /seed/&lt;id&gt;/&lt;path&gt;,
		/// the part a "bytes=N-[M]" range asks for.
		/// </summary>
		private static void ServeSeedFile(HttpListenerRequest request, HttpListenerResponse response, string path)
		{
			var parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
			var file = Path.Combine(GamePath(parts[0]), Path.Combine(parts.Skip(1).ToArray()));
			if (parts.Any(p => p == ".." || p.Length == 0) || !File.Exists(file))
			{
				Send(response, 404, "text/plain", new byte[0]);
				return;
			}
			var bytes = File.ReadAllBytes(file);
			var range = request.Headers["Range"];
			var bounds = range != null && range.StartsWith("bytes=") ? range.Substring(6).Split('-') : null;
			long from = bounds != null ? long.Parse(bounds[0], CultureInfo.InvariantCulture) : 0;
			long to = bounds != null && bounds[1].Length > 0 ? Math.Min(long.Parse(bounds[1], CultureInfo.InvariantCulture), bytes.Length - 1) : bytes.Length - 1;
			if (bounds != null && from <= to)
			{
				response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, bytes.Length));
				var part = new byte[to - from + 1];
				Array.Copy(bytes, from, part, 0, part.Length);
				Send(response, 206, "application/octet-stream", part);
			}
			else
				Send(response, 200, "application/octet-stream", bytes);
		}
		#endregion

		#region Update and upload

		/// <summary>
		/// The newest package in data/updates (named by its version) when it is newer than the
		/// caller's version.
		/// </summary>
		private static void Update(string version, HttpListenerResponse response)
		{
			var current = new Version(version);
			var updates = Path.Combine(dataPath, "updates");
			var newest = (Directory.Exists(updates) ? Directory.GetFiles(updates, "*.zip") : new string[0])
				.Select(f => new { File = f, Version = new Version(Path.GetFileNameWithoutExtension(f)) })
				.OrderByDescending(u => u.Version).FirstOrDefault();
			if (newest != null && newest.Version > current)
				Send(response, 200, "application/update", File.ReadAllBytes(newest.File));
			else
				Send(response, 200, "text/plain", Encoding.UTF8.GetBytes("no update"));
		}

		/// <summary>
		/// Keeps the system profile (the XML of the multipart body's systemprofile part).
		/// </summary>
		private static void KeepUpload(HttpListenerRequest request, HttpListenerResponse response)
		{
			var boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=", StringComparison.Ordinal) + "boundary=".Length);
			string body;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			var part = body.Split(new[] { boundary }, StringSplitOptions.None).FirstOrDefault(p => p.Contains("name=\"systemprofile\""));
			if (part == null)
			{
				Send(response, 400, "text/plain", Encoding.UTF8.GetBytes("no systemprofile"));
				return;
			}
			var headersEnd = Regex.Match(part, "\r?\n\r?\n");
			Directory.CreateDirectory(uploadPath);
			var name = Path.Combine(uploadPath, "system-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".xml");
			File.WriteAllText(name, Regex.Replace(part.Substring(headersEnd.Index + headersEnd.Length), "\r?\n$", ""));
			Send(response, 200, "text/plain", Encoding.UTF8.GetBytes("ok"));
		}
		#endregion
	}
}
