/*
 * Tracks one torrent's peers for display. TorrentMonitor subscribes to the torrent manager's
 * connect and disconnect events and posts each one to its dispatcher thread, where it keeps one
 * PeerMonitor per connected peer plus a text log. Each PeerMonitor wraps a MonitorMonitor that
 * copies rates and byte totals from the peer's ConnectionMonitor, but only when Tick is called, so
 * figures move only if TorrentMonitor.Tick is called repeatedly. WriteInfoLog renders peers and
 * log as text, and Dispose unsubscribes from the manager.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;

using MonoTorrent.Client;
using MonoTorrent.Common;

using QuateRo.UI;

namespace QuateRo
{
	/// <summary>
	/// Values are pulled rather than pushed, so they stay at zero until the first Tick.
	/// </summary>
	public class MonitorMonitor : INotifyPropertyChanged
	{
		ConnectionMonitor monitor;

		static readonly PropertyChangedEventArgs
			UploadRate_ChangedArgs = new PropertyChangedEventArgs("UploadRate"),
			DownloadRate_ChangedArgs = new PropertyChangedEventArgs("DownloadRate"),
			BytesUploaded_ChangedArgs = new PropertyChangedEventArgs("BytesUploaded"),
			BytesDownloaded_ChangedArgs = new PropertyChangedEventArgs("BytesDownloaded");

		double uploadRate;
		public double UploadRate
		{
			get { return uploadRate; }
			set { if (uploadRate == value) return; uploadRate = value; OnPropertyChanged(UploadRate_ChangedArgs); }
		}

		double downloadRate;
		public double DownloadRate
		{
			get { return downloadRate; }
			set { if (downloadRate == value) return; downloadRate = value; OnPropertyChanged(DownloadRate_ChangedArgs); }
		}

		long bytesUploaded;
		public long BytesUploaded
		{
			get { return bytesUploaded; }
			set { if (bytesUploaded == value) return; bytesUploaded = value; OnPropertyChanged(BytesUploaded_ChangedArgs); }
		}

		long bytesDownloaded;
		public long BytesDownloaded
		{
			get { return bytesDownloaded; }
			set { if (bytesDownloaded == value) return; bytesDownloaded = value; OnPropertyChanged(BytesDownloaded_ChangedArgs); }
		}

		public MonitorMonitor(ConnectionMonitor monitor)
		{
			this.monitor = monitor;
		}

		/// <summary>
		/// Each setter raises PropertyChanged only for figures that differ from the previous tick.
		/// </summary>
		public void Tick()
		{
			UploadRate = monitor.UploadSpeed;
			DownloadRate = monitor.DownloadSpeed;
			BytesUploaded = monitor.DataBytesUploaded;
			BytesDownloaded = monitor.DataBytesDownloaded;

		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

	}

	public class PeerMonitor : INotifyPropertyChanged
	{
		PeerId peer;

		public PeerId Peer { get { return peer; } }

		public PeerMonitor(PeerId peer)
		{
			this.peer = peer;
			ConnectionMonitor = new MonitorMonitor(peer.Monitor);
		}

		public void Tick()
		{
			ConnectionMonitor.Tick();
		}


		public Uri ConnectionUri { get { return peer.DisplayUri; } }
		public string ClientType { get { return peer.ClientApp.ShortId; } }
		public MonitorMonitor ConnectionMonitor { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

	}

	/// <summary>
	/// DispatcherObject binds the instance to its creating thread's dispatcher, and the event
	/// handlers change the peer list and log only through actions queued there.
	/// </summary>
	public class TorrentMonitor : DispatcherObject, INotifyPropertyChanged, IDisposable
	{
		private object lockObj = new object();

		TorrentManager manager;
		ObservableCollection<PeerMonitor> peers;
		ObservableCollection<string> connectionLog;



		public TorrentMonitor(TorrentManager manager)
		{
			this.manager = manager;
			peers = new ObservableCollection<PeerMonitor>();
			ActivePeers = new ReadOnlyObservableCollection<PeerMonitor>(peers);

			connectionLog = new ObservableCollection<string>();
			ConnectionLog = new ReadOnlyObservableCollection<string>(connectionLog);

			// A null manager is accepted; the collections then stay empty.
			if (manager != null)
			{
				manager.PeerConnected += manager_PeerConnected;
				manager.PeerDisconnected += manager_PeerDisconnected;
				manager.PeersFound += manager_PeersFound;
			}


		}

		/// <summary>
		/// The peer list is enumerated here, so this belongs on the dispatcher thread; an add or
		/// remove during the loop would make ObservableCollection throw.
		/// </summary>
		public void Tick()
		{
			foreach (var p in peers)
				p.Tick();
		}

		protected void BeginInvokeOnUiThread(Action action)
		{
			if (action == null) return;
			// BeginInvoke queues the action and returns at once, so the engine's event thread
			// never waits on the UI.
			this.Dispatcher.BeginInvoke(action, DispatcherPriority.Normal);


		}
		private void manager_PeersFound(object sender, PeersAddedEventArgs e)
		{
		}

		private void manager_PeerDisconnected(object sender, PeerConnectionEventArgs e)
		{
			BeginInvokeOnUiThread(() =>
			{
				// Peers are matched by PeerId reference. With no match, a log line marked
				// untracked is the only effect.
				var index = CollectionHelpers.Find<PeerMonitor>(peers, p => p.Peer == e.PeerID);
				if (index == -1)
				{
					connectionLog.Add(string.Format("Dropped {2} connection to {0} ({1}) [was untracked]\n{3}", e.PeerID.Uri, e.PeerID.ClientApp.ShortId, e.ConnectionDirection, e.Message));
					return;
				}

				var peer = peers[index];

				connectionLog.Add(string.Format("Dropped {2} connection to {0} ({1})\n{3}", peer.ConnectionUri, peer.ClientType, e.ConnectionDirection, e.Message));
				peers.RemoveAt(index);
			});
		}

		private void manager_PeerConnected(object sender, PeerConnectionEventArgs e)
		{
			BeginInvokeOnUiThread(() =>
			{
				// No existing entry is checked, so a repeated connect event for one peer adds a
				// second row.
				var peer = new PeerMonitor(e.PeerID);
				connectionLog.Add(string.Format("New {2} connection to {0} ({1})", peer.ConnectionUri, peer.ClientType, e.ConnectionDirection));
				peers.Add(peer);
			});
		}



		public ReadOnlyObservableCollection<PeerMonitor> ActivePeers { get; private set; }
		public ReadOnlyObservableCollection<string> ConnectionLog { get; private set; }

		public void WriteInfoLog(TextWriter writer)
		{
			if (writer == null) throw new ArgumentNullException("writer");

			// Units go from the largest binary step down to 1024. The byte table needs 1L because
			// an int 1 << 40 masks the shift to 8 and gives 256.
			var kbConvert = new UnitConverter
			{
				DefaultFormat = "{0:0.00} b/s",
				ZeroFormat = "-",
				Units =
				{
					new Unit { Scale = 1 << 30, Format = "{0:0.00} GB/s"},
					new Unit { Scale = 1 << 20, Format = "{0:0.00} MB/s"},
					new Unit { Scale = 1 << 10, Format = "{0:0.00} KB/s"},
				}
			};

			var dataConvert = new UnitConverter
			{
				DefaultFormat = "{0:0} B",
				ZeroFormat = "0 B",
				Units =
				{
					new Unit { Scale = 1L << 40, Format = "{0:0.0} TB"},
					new Unit { Scale = 1L << 30, Format = "{0:0.0} GB"},
					new Unit { Scale = 1L << 20, Format = "{0:0} MB"},
					new Unit { Scale = 1L << 10, Format = "{0:0} KB"},
				}
			};

			writer.WriteLine("Active Peers: ");
			foreach (var p in peers)
			{
				writer.WriteLine("•{0} ↓[{1} : {2}] ↑[{3} : {4}]", p.ConnectionUri, kbConvert.ConvertToString(p.ConnectionMonitor.DownloadRate), dataConvert.ConvertToString(p.ConnectionMonitor.BytesDownloaded), kbConvert.ConvertToString(p.ConnectionMonitor.UploadRate), dataConvert.ConvertToString(p.ConnectionMonitor.BytesUploaded));
			}

			writer.WriteLine();
			writer.WriteLine("Connection Log:");
			foreach (var line in connectionLog)
				writer.WriteLine("•" + line);


		}

		/// <summary>
		/// The writer is flushed but not disposed, so the stream stays open for the caller.
		/// </summary>
		public void WriteInfoLog(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			var writer = new StreamWriter(stream);
			WriteInfoLog(writer);
			writer.Flush();

		}

		/// <summary>
		/// Creates or overwrites the file; the using block closes it even if writing throws.
		/// </summary>
		public void WriteInfoLog(string path)
		{
			if (path == null) throw new ArgumentNullException("path");

			using (var writer = new StreamWriter(path))
				WriteInfoLog(writer);

		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, e);
		}

		/// <summary>
		/// Clearing the field makes a second Dispose a no-op, but actions already queued on the
		/// dispatcher still run.
		/// </summary>
		public void Dispose()
		{
			if (manager != null)
			{
				manager.PeerConnected -= manager_PeerConnected;
				manager.PeerDisconnected -= manager_PeerDisconnected;
				manager.PeersFound -= manager_PeersFound;

				manager = null;

			}
		}
	}
}
