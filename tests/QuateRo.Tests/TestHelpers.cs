using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace QuateRo.Tests
{
	/// <summary>
	/// Pumps the current thread's dispatcher until a condition holds or the time runs out.
	/// </summary>
	internal static class Pump
	{
		public static bool Until(Func<bool> condition, int timeoutMs = 10000)
		{
			var frame = new DispatcherFrame();
			var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background,
				(s, e) => { if (condition() || DateTime.UtcNow > deadline) frame.Continue = false; },
				Dispatcher.CurrentDispatcher);
			timer.Start();
			Dispatcher.PushFrame(frame);
			timer.Stop();
			return condition();
		}
	}

	/// <summary>
	/// An HTTP server on 127.0.0.1 that answers each request with the handler's status and body,
	/// given the request's path and query. It also answers requests sent to it as a proxy.
	/// </summary>
	internal sealed class LocalHttpServer : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly Func<int, string, Tuple<int, string, byte[]>> handler;
		private int requestCount;

		/// <summary>
		/// Answers with the handler's status and text.
		/// </summary>
		public LocalHttpServer(Func<int, string, Tuple<int, string>> handler)
			: this((n, path) => { var reply = handler(n, path); return Tuple.Create(reply.Item1, "text/plain", Encoding.UTF8.GetBytes(reply.Item2)); })
		{
		}

		/// <summary>
		/// Answers with the handler's status, content type and body.
		/// </summary>
		public LocalHttpServer(Func<int, string, Tuple<int, string, byte[]>> handler)
		{
			this.handler = handler;
			listener.Start();
			BaseUri = new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/");
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public Uri BaseUri { get; private set; }

		public int RequestCount { get { return Volatile.Read(ref requestCount); } }

		private void Serve()
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch { return; }
				ThreadPool.QueueUserWorkItem(_ => Answer(client));
			}
		}

		private void Answer(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			{
				var reader = new StreamReader(stream, Encoding.ASCII);
				var target = (reader.ReadLine() ?? "").Split(' ')[1];
				int contentLength = 0;
				string header;
				while (!string.IsNullOrEmpty(header = reader.ReadLine()))
				{
					if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
						contentLength = int.Parse(header.Substring("Content-Length:".Length).Trim());
				}
				// The body is read, so the client isn't cut off while it still sends.
				reader.Read(new char[contentLength], 0, contentLength);
				if (target.StartsWith("http"))
					target = new Uri(target).PathAndQuery;
				var reply = handler(Interlocked.Increment(ref requestCount), target);
				var body = reply.Item3;
				var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Item1 + " Status\r\nContent-Type: " + reply.Item2 +
					"\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
				try
				{
					stream.Write(head, 0, head.Length);
					stream.Write(body, 0, body.Length);
				}
				catch (IOException)
				{
				}
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
