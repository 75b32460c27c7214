// Stand-in for MonoTorrent's client (see Common.cs): the transfer of one torrent from its web
// seeds. No peer ever connects, so the peer events are never raised.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MonoTorrent.Common;

namespace MonoTorrent.Client
{
	public class EngineSettings
	{
		public int ListenPort { get; set; }

		public bool EncryptConnections { get; set; }
	}

	public class TorrentSettings
	{
		/// <summary>
		/// 0 means no uploading.
		/// </summary>
		public int UploadSlots { get; set; }
	}

	/// <summary>
	/// The engine the transfers run in; it owns the listen port.
	/// </summary>
	public class ClientEngine : IDisposable
	{
		private readonly List<TorrentManager> torrents = new List<TorrentManager>();

		public ClientEngine(EngineSettings settings)
		{
			Settings = settings;
		}

		public EngineSettings Settings { get; private set; }

		public IList<TorrentManager> Torrents
		{
			get { return torrents.AsReadOnly(); }
		}

		public void Register(TorrentManager manager)
		{
			lock (torrents)
				torrents.Add(manager);
		}

		public void Unregister(TorrentManager manager)
		{
			lock (torrents)
				torrents.Remove(manager);
		}

		public void Dispose()
		{
			foreach (var manager in torrents.ToArray())
				manager.Stop();
		}
	}

	/// <summary>
	/// Transfer rates and totals.
	/// </summary>
	public class ConnectionMonitor
	{
		public double DownloadSpeed { get; internal set; }

		public double UploadSpeed { get; internal set; }

		public long DataBytesDownloaded { get; internal set; }

		public long DataBytesUploaded { get; internal set; }
	}

	public class PeerId
	{
		public ConnectionMonitor Monitor { get; private set; }

		public Uri Uri { get; private set; }

		public Uri DisplayUri { get; private set; }

		public Software ClientApp { get; private set; }
	}

	public class PeerConnectionEventArgs : EventArgs
	{
		public PeerId PeerID { get; private set; }

		public Direction ConnectionDirection { get; private set; }

		public string Message { get; private set; }
	}

	public class PeersAddedEventArgs : EventArgs
	{
	}

	public class TorrentStateChangedEventArgs : EventArgs
	{
		public TorrentStateChangedEventArgs(TorrentState oldState, TorrentState newState)
		{
			OldState = oldState;
			NewState = newState;
		}

		public TorrentState OldState { get; private set; }

		public TorrentState NewState { get; private set; }
	}

	/// <summary>
	/// One torrent's transfer into its save path (the files are stored at their torrent paths
	/// beneath it). State changes are raised on the transfer's own thread.
	/// </summary>
	public class TorrentManager
	{
		private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

		private readonly object stateLock = new object();
		private Thread worker;
		private volatile bool stopRequested;
		private volatile HttpWebRequest currentRequest;
		private long bytesHave;

		public TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
		{
			Torrent = torrent;
			SavePath = savePath;
			Settings = settings;
			Monitor = new ConnectionMonitor();
		}

		public Torrent Torrent { get; private set; }

		public string SavePath { get; private set; }

		public TorrentSettings Settings { get; private set; }

		public ConnectionMonitor Monitor { get; private set; }

		public TorrentState State { get; private set; }

		/// <summary>
		/// Percent of the data on disk.
		/// </summary>
		public double Progress
		{
			get { return Torrent.Size == 0 ? 100 : 100.0 * Interlocked.Read(ref bytesHave) / Torrent.Size; }
		}

		public bool Complete
		{
			get { return Interlocked.Read(ref bytesHave) == Torrent.Size; }
		}

		public event EventHandler<TorrentStateChangedEventArgs> TorrentStateChanged;
		public event EventHandler<PeerConnectionEventArgs> PeerConnected { add { } remove { } }
		public event EventHandler<PeerConnectionEventArgs> PeerDisconnected { add { } remove { } }
		public event EventHandler<PeersAddedEventArgs> PeersFound { add { } remove { } }

		private void SetState(TorrentState state)
		{
			TorrentState old;
			lock (stateLock)
			{
				old = State;
				if (old == state)
					return;
				State = state;
			}
			var handler = TorrentStateChanged;
			if (handler != null)
				handler(this, new TorrentStateChangedEventArgs(old, state));
		}

		/// <summary>
		/// Checks what is on disk, then fetches the rest.
		/// </summary>
		public void Start()
		{
			lock (stateLock)
			{
				if (worker != null)
					return;
				stopRequested = false;
				worker = new Thread(Transfer) { IsBackground = true, Name = "Transfer " + Torrent.Name };
			}
			worker.Start();
		}

		public void Pause()
		{
			EndTransfer(TorrentState.Paused);
		}

		public void Stop()
		{
			EndTransfer(TorrentState.Stopped);
		}

		private void EndTransfer(TorrentState endState)
		{
			Thread running;
			lock (stateLock)
			{
				running = worker;
				worker = null;
				stopRequested = true;
			}
			if (running != null)
			{
				SetState(TorrentState.Stopping);
				// A request still waiting for the seed is cut short.
				var request = currentRequest;
				if (request != null)
					request.Abort();
				running.Join();
			}
			Monitor.DownloadSpeed = 0;
			SetState(endState);
		}

		private string GetLocalPath(TorrentFile file)
		{
			return Path.Combine(SavePath, file.Path.Replace('/', Path.DirectorySeparatorChar));
		}

		private string GetSeedUrl(string seed, TorrentFile file)
		{
			var path = string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString));
			if (seed.EndsWith("/"))
				seed += Uri.EscapeDataString(Torrent.Name) + (Torrent.IsSingleFile ? string.Empty : "/");
			else if (!Torrent.IsSingleFile)
				seed += "/";
			return Torrent.IsSingleFile ? seed : seed + path;
		}

		private void Transfer()
		{
			SetState(TorrentState.Hashing);
			long have = 0;
			foreach (var file in Torrent.Files)
			{
				var info = new FileInfo(GetLocalPath(file));
				if (info.Exists && info.Length > file.Length)
					using (var stream = info.Open(FileMode.Open))
						stream.SetLength(file.Length);
				have += info.Exists ? Math.Min(info.Length, file.Length) : 0;
			}
			Interlocked.Exchange(ref bytesHave, have);

			if (!Complete)
				SetState(TorrentState.Downloading);
			foreach (var file in Torrent.Files)
			{
				while (!stopRequested && !FetchFile(file))
					Thread.Sleep(RetryDelay);
				if (stopRequested)
					return;
			}
			Monitor.DownloadSpeed = 0;
			SetState(TorrentState.Seeding);
		}

		/// <summary>
		/// True when the file is whole or the transfer is stopping.
		/// </summary>
		private bool FetchFile(TorrentFile file)
		{
			var path = GetLocalPath(file);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			foreach (var seed in Torrent.GetRightHttpSeeds)
			{
				try
				{
					using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
					{
						if (stream.Length == file.Length)
							return true;
						var request = (HttpWebRequest)WebRequest.Create(GetSeedUrl(seed, file));
						if (stream.Length > 0)
							request.AddRange(stream.Length);
						currentRequest = request;
						if (stopRequested)
							return true;
						using (var response = (HttpWebResponse)request.GetResponse())
						using (var body = response.GetResponseStream())
						{
							// A seed that ignores the range sends the whole file again.
							if (response.StatusCode != HttpStatusCode.PartialContent)
							{
								Interlocked.Add(ref bytesHave, -stream.Length);
								stream.SetLength(0);
							}
							stream.Position = stream.Length;
							Copy(body, stream, file.Length);
						}
						if (stream.Length == file.Length || stopRequested)
							return true;
					}
				}
				catch (Exception)
				{
					// The next seed is tried; when none answers, the transfer retries later.
				}
			}
			return false;
		}

		private void Copy(Stream body, FileStream stream, long length)
		{
			var buffer = new byte[64 * 1024];
			var second = DateTime.UtcNow;
			long bytesThisSecond = 0;
			int read;
			while (!stopRequested && stream.Length < length && (read = body.Read(buffer, 0, (int)Math.Min(buffer.Length, length - stream.Length))) > 0)
			{
				stream.Write(buffer, 0, read);
				Interlocked.Add(ref bytesHave, read);
				Monitor.DataBytesDownloaded += read;
				bytesThisSecond += read;
				var elapsed = DateTime.UtcNow - second;
				if (elapsed >= TimeSpan.FromSeconds(1))
				{
					Monitor.DownloadSpeed = bytesThisSecond / elapsed.TotalSeconds;
					second = DateTime.UtcNow;
					bytesThisSecond = 0;
				}
			}
		}
	}
}
