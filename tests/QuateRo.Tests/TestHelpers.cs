using System;
using System.Net;
using System.Net.Sockets;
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
	/// An HTTP server on 127.0.0.1 that answers each request with the handler's status and body.
	/// </summary>
	internal sealed class LocalHttpServer : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly Func<int, HttpListenerRequest, Tuple<int, string>> handler;
		private int requestCount;

		public LocalHttpServer(Func<int, HttpListenerRequest, Tuple<int, string>> handler)
		{
			this.handler = handler;
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			BaseUri = new Uri("http://127.0.0.1:" + Port + "/");
			listener.Prefixes.Add(BaseUri.ToString());
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public int Port { get; private set; }

		public Uri BaseUri { get; private set; }

		public int RequestCount { get { return Volatile.Read(ref requestCount); } }

		private void Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try { context = listener.GetContext(); }
				catch { return; }
				var reply = handler(Interlocked.Increment(ref requestCount), context.Request);
				context.Response.StatusCode = reply.Item1;
				var body = System.Text.Encoding.UTF8.GetBytes(reply.Item2);
				context.Response.ContentLength64 = body.Length;
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
