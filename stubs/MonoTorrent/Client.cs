// Stand-in for MonoTorrent's client (see Common.cs): the transfer of one torrent from its web
// seeds. No peer ever connects, so the peer events are never raised.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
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
	/// The engine the transfers run in. With no peers there is no port to listen on and nothing
	/// to share between the transfers, so it keeps nothing.
	/// </summary>
	public class ClientEngine
	{
		public ClientEngine(EngineSettings settings)
		{
		}

		public void Register(TorrentManager manager)
		{
		}

		public void Unregister(TorrentManager manager)
		{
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
		private DateTime second = DateTime.UtcNow;
		private long bytesThisSecond;

		public TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
		{
			Torrent = torrent;
			SavePath = savePath;
			Monitor = new ConnectionMonitor();
		}

		public Torrent Torrent { get; private set; }

		public string SavePath { get; private set; }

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
			lock (stateLock)
			{
				if (State == state)
					return;
				State = state;
			}
			var handler = TorrentStateChanged;
			if (handler != null)
				handler(this, new TorrentStateChangedEventArgs());
		}

		/// <summary>
		/// Checks the pieces on disk, then fetches the bad and missing ones.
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
			foreach (var file in Torrent.Files)
			{
				var path = GetLocalPath(file);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
					if (stream.Length > file.Length)
						stream.SetLength(file.Length);
			}
			var missing = new List<int>();
			long have = 0;
			for (int piece = 0; piece < Torrent.PieceHashes.Length && !stopRequested; piece++)
			{
				var data = ReadPiece(piece);
				if (data != null && IsGood(piece, data))
					have += data.Length;
				else
					missing.Add(piece);
			}
			Interlocked.Exchange(ref bytesHave, have);
			if (stopRequested)
				return;

			if (missing.Count > 0)
				SetState(TorrentState.Downloading);
			foreach (var piece in missing)
			{
				while (!stopRequested && !FetchPiece(piece))
					Thread.Sleep(RetryDelay);
				if (stopRequested)
					return;
			}
			Monitor.DownloadSpeed = 0;
			SetState(TorrentState.Seeding);
		}

		/// <summary>
		/// The parts of the files that a piece covers: each file with the offset and length in it.
		/// </summary>
		private List<Tuple<TorrentFile, long, int>> GetPieceParts(int piece)
		{
			var parts = new List<Tuple<TorrentFile, long, int>>();
			long start = piece * Torrent.PieceLength, end = Math.Min(start + Torrent.PieceLength, Torrent.Size), fileStart = 0;
			foreach (var file in Torrent.Files)
			{
				long from = Math.Max(start, fileStart), to = Math.Min(end, fileStart + file.Length);
				if (from < to)
					parts.Add(Tuple.Create(file, from - fileStart, (int)(to - from)));
				fileStart += file.Length;
			}
			return parts;
		}

		private bool IsGood(int piece, byte[] data)
		{
			using (var sha1 = SHA1.Create())
				return sha1.ComputeHash(data).SequenceEqual(Torrent.PieceHashes[piece]);
		}

		/// <summary>
		/// The piece as it is on disk; null when a file is too short to hold it.
		/// </summary>
		private byte[] ReadPiece(int piece)
		{
			var parts = GetPieceParts(piece);
			var data = new byte[parts.Sum(p => p.Item3)];
			int offset = 0;
			foreach (var part in parts)
			{
				using (var stream = new FileStream(GetLocalPath(part.Item1), FileMode.Open, FileAccess.Read))
				{
					stream.Position = part.Item2;
					if (ReadFully(stream, data, offset, part.Item3) < part.Item3)
						return null;
				}
				offset += part.Item3;
			}
			return data;
		}

		/// <summary>
		/// Fetches the piece from the first seed that sends it whole and right, and writes it. True
		/// when it is written or the transfer is stopping.
		/// </summary>
		private bool FetchPiece(int piece)
		{
			var parts = GetPieceParts(piece);
			foreach (var seed in Torrent.GetRightHttpSeeds)
			{
				var data = new byte[parts.Sum(p => p.Item3)];
				int offset = 0;
				foreach (var part in parts)
				{
					if (!FetchPart(seed, part.Item1, part.Item2, data, offset, part.Item3))
						break;
					offset += part.Item3;
				}
				if (stopRequested)
					return true;
				if (offset < data.Length || !IsGood(piece, data))
					continue;
				offset = 0;
				foreach (var part in parts)
				{
					using (var stream = new FileStream(GetLocalPath(part.Item1), FileMode.Open, FileAccess.Write))
					{
						stream.Position = part.Item2;
						stream.Write(data, offset, part.Item3);
					}
					offset += part.Item3;
				}
				Interlocked.Add(ref bytesHave, data.Length);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads a range of a file from a seed into the buffer; false when the seed doesn't send it.
		/// </summary>
		private bool FetchPart(string seed, TorrentFile file, long position, byte[] buffer, int offset, int count)
		{
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(GetSeedUrl(seed, file));
				request.AddRange(position, position + count - 1);
				currentRequest = request;
				if (stopRequested)
					return false;
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var body = response.GetResponseStream())
				{
					// A seed that ignores the range sends the whole file.
					if (response.StatusCode != HttpStatusCode.PartialContent)
						ReadFully(body, new byte[position], 0, (int)position);
					var read = ReadFully(body, buffer, offset, count);
					CountDownloaded(read);
					return read == count;
				}
			}
			catch (Exception)
			{
				// The next seed is tried; when none answers, the transfer retries later.
				return false;
			}
		}

		private static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
		{
			int total = 0, read;
			while (total < count && (read = stream.Read(buffer, offset + total, count - total)) > 0)
				total += read;
			return total;
		}

		private void CountDownloaded(int count)
		{
			Monitor.DataBytesDownloaded += count;
			bytesThisSecond += count;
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
