using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using MonoTorrent.Client;
using MonoTorrent.Common;
using QuateRo.Storage;

namespace QuateRo.Store
{
	/// <summary>
	/// The BitTorrent transfer of one product's data into its storage location, from the
	/// torrent's own web seeds and the profile's. It lives on the product manager's thread; the
	/// engine's state changes come back to it there, and its status is ticked once a second.
	/// </summary>
	internal sealed class TorrentTransfer : ITransferManager
	{
		private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

		private readonly TorrentManager manager;
		private readonly DispatcherTimer tickTimer;
		private TorrentMonitor monitor;
		private bool closed;

		public TorrentTransfer(ProductManager owner, Product product, StorageLocation location)
		{
			Owner = owner;
			Product = product;
			Location = location;

			var torrent = Torrent.Load(File.ReadAllBytes(ProductManager.GetBeamPath(location, product.ID)));
			foreach (var seed in owner.Profile.WebSeeds)
				torrent.GetRightHttpSeeds.Add(seed);
			manager = new TorrentManager(torrent, location.GetDataPath(product.ID),
				new TorrentSettings { UploadSlots = owner.AllowUploading ? 4 : 0 });
			manager.TorrentStateChanged += (s, e) => owner.Dispatcher.BeginInvoke(new Action(HandleStateChanged));
			owner.Engine.Register(manager);

			tickTimer = new DispatcherTimer(TickInterval, DispatcherPriority.Normal, (s, e) => Tick(), owner.Dispatcher);
		}

		public ProductManager Owner { get; private set; }

		public Product Product { get; private set; }

		public StorageLocation Location { get; private set; }

		public string InfoHash
		{
			get { return manager.Torrent.InfoHash; }
		}

		public TorrentState State
		{
			get { return manager.State; }
		}

		/// <summary>
		/// Whether the transfer is working or finishing its work.
		/// </summary>
		public bool IsRunning
		{
			get { return State == TorrentState.Hashing || State == TorrentState.Downloading || State == TorrentState.Stopping; }
		}

		public TorrentStatus TorrentStatus
		{
			get
			{
				return new TorrentStatus
				{
					State = manager.State,
					DownloadRate = manager.Monitor.DownloadSpeed,
					TorrentSize = manager.Torrent.Size,
					Progress = manager.Progress,
				};
			}
		}

		public TorrentMonitor GetMonitor()
		{
			if (monitor == null)
				monitor = new TorrentMonitor(manager);
			return monitor;
		}

		public void StartDownload()
		{
			ProductManager.WriteTransferState(Location, Product.ID, ProductManager.StateDownloading);
			tickTimer.Start();
			manager.Start();
		}

		/// <summary>
		/// Pausing waits for the engine's thread, so it is done off this thread; the status shows
		/// the transfer stopping until then.
		/// </summary>
		public void PauseDownload()
		{
			ProductManager.WriteTransferState(Location, Product.ID, ProductManager.StatePaused);
			ThreadPool.QueueUserWorkItem(_ => manager.Pause());
		}

		/// <summary>
		/// Ends the transfer for good: it stops, and the engine forgets it.
		/// </summary>
		public void Close()
		{
			closed = true;
			tickTimer.Stop();
			manager.Stop();
			Owner.Engine.Unregister(manager);
			Helpers.DisposeAndClear(ref monitor);
		}

		private void Tick()
		{
			var status = Product.Status as TransferStatus;
			if (status != null && status.TransferManager == this)
			{
				var stat = TorrentStatus;
				status.OnTick(ref stat);
			}
			if (monitor != null)
				monitor.Tick();
		}

		private void HandleStateChanged()
		{
			// A closed transfer's last changes (its stop) no longer concern the product.
			if (closed)
				return;
			if (!IsRunning)
				tickTimer.Stop();
			if (manager.State == TorrentState.Seeding && manager.Complete)
				Owner.HandleTransferComplete(this);
			else
				Owner.ComputeProductStatus(Product);
		}

		/// <summary>
		/// The status that shows this transfer's state.
		/// </summary>
		public TransferStatus CreateStatus()
		{
			switch (manager.State)
			{
				case TorrentState.Hashing: return new HashingStatus(this);
				case TorrentState.Downloading: return new DownloadingStatus(this);
				case TorrentState.Stopping: return new StoppingDownloadStatus(this);
				default: return new DownloadPausedStatus(this);
			}
		}
	}
}
