using System;
using System.ComponentModel;

using MonoTorrent.Common;

namespace QuateRo.Store
{
	/// <summary>
	/// Represents the status of the product while it transferring, either downloading
	/// or uploading. This includes being paused.
	/// </summary>
	public abstract class TransferStatus : ManagedProductStatus
	{
		/// <summary>
		/// The paused state last reported by the torrent, used by IsPaused only while no subclass
		/// has set an override.
		/// </summary>
		private bool isReallyPaused;
		private bool? isPausedOverride;
		
		private double downloadRate;
		private double downloadSize;
		private double downloadedSize;
		private double progress;
		private TimeSpan timeRemaining;

		private static readonly PropertyChangedEventArgs IsPaused_ChangedArgs = new PropertyChangedEventArgs("IsPaused");
		private static readonly PropertyChangedEventArgs DownloadRate_ChangedArgs = new PropertyChangedEventArgs("DownloadRate");
		private static readonly PropertyChangedEventArgs DownloadSize_ChangedArgs = new PropertyChangedEventArgs("DownloadSize");
		private static readonly PropertyChangedEventArgs DownloadedSize_ChangedArgs = new PropertyChangedEventArgs("DownloadedSize");
		private static readonly PropertyChangedEventArgs Progress_ChangedArgs = new PropertyChangedEventArgs("Progress");
		private static readonly PropertyChangedEventArgs TimeRemaining_ChangedArgs = new PropertyChangedEventArgs("TimeRemaining");

		internal ITransferManager TransferManager { get; private set; }

		internal TransferStatus(ITransferManager manager)
			: base(manager.Product, manager.Owner)
		{
			this.TransferManager = manager;
			TorrentStatus tmp = manager.TorrentStatus;
			OnTick(ref tmp);
		}

		/// <summary>
		/// Called once from the constructor and then on each status update; every setter below
		/// raises PropertyChanged only when its value actually changes.
		/// </summary>
		internal void OnTick(ref TorrentStatus stat)
		{
			// Detect and set isPaused, raising an event if it's changed and we can
			// use the resulting new value.
			bool trigger = (!isPausedOverride.HasValue) && (!(this.isReallyPaused == (stat.State == TorrentState.Paused)));
			this.isReallyPaused = (stat.State == TorrentState.Paused);
			if (trigger)
				OnPropertyChanged(IsPaused_ChangedArgs);

			DownloadRate = stat.DownloadRate;
			DownloadSize = stat.TorrentSize;
			// The torrent reports progress as a percentage, so 42.5 becomes 0.425.
			Progress = (double)stat.Progress / 100;
			// Derived rather than reported: a 2,000,000 byte download at 0.425 progress gives
			// 850,000 bytes.
			DownloadedSize = DownloadSize * Progress;

			// When we're not downloading anything, it's really hard to guess
			// how long it will take to download. Just give it the largest
			// possible time.
			if (DownloadRate > 0.001) {
				try {
					// For example 1,000,000 bytes at 0.5 progress and 50,000 bytes per second
					// gives 10 seconds.
					TimeRemaining = TimeSpan.FromSeconds(DownloadSize * (1-Progress) / DownloadRate);
				}
				catch (OverflowException) {
					TimeRemaining = TimeSpan.MaxValue;
				}
			}
			else {
				TimeRemaining = TimeSpan.MaxValue;
			}
		}

		/// <summary>
		/// Gets an object that exposes the status of the actual bittorrent
		/// connection.
		/// </summary>
		public TorrentMonitor Monitor
		{
			get
			{
				return TransferManager.GetMonitor();
			}
		}

		/// <summary>
		/// Gets a value indicating whether or not the status of this transfer is
		/// paused. If transitioning between a paused and not paused states, then the
		/// BeginDownload and PauseDownload methods can also be used to switch to the different
		/// states, even if this value has not yet changed to reflect that.
		/// </summary>
		public bool IsPaused
		{
			get
			{
				// Once a subclass sets the override, torrent reports no longer change this value
				// for the life of the object.
				if (isPausedOverride.HasValue)
					return isPausedOverride.GetValueOrDefault();
				else
					return isReallyPaused;
			}
			protected set
			{
				// Compared against the effective value, override included, so setting the value it
				// already reports raises no event.
				bool trigger = !(this.IsPaused == value);
				isPausedOverride = value;
				if (trigger)
					OnPropertyChanged(IsPaused_ChangedArgs);
			}
		}

		/// <summary>
		/// Gets the current download rate, bytes per second.
		/// </summary>
		public double DownloadRate
		{
			get 
			{
				return downloadRate;
			}
			private set
			{
				if (downloadRate == value)
					return;
				downloadRate = value;
				OnPropertyChanged(DownloadRate_ChangedArgs);
			}
		}

		/// <summary>
		/// Gets the total size of the download, in bytes. WARNING: This may be 0 in some
		/// status types if the download hasn't yet been fully initialized.
		/// </summary>
		public double DownloadSize
		{
			get 
			{
				return downloadSize;
			}
			private set
			{
				if (downloadSize == value)
					return;
				downloadSize = value;
				OnPropertyChanged(DownloadSize_ChangedArgs);
			}
		}

		/// <summary>
		/// Gets the total amount downloaded from this torrent, in bytes. WARNING: This may be 0 in
		/// some status types if the download hasn't yet been fully initialized.
		/// </summary>
		public double DownloadedSize
		{
			get 
			{ 
				return downloadedSize;
			}
			private set
			{
				if (downloadedSize == value)
					return;
				downloadedSize = value;
				OnPropertyChanged(DownloadedSize_ChangedArgs);
			}
		}

		/// <summary>
		/// Gets the current download progress, from 0.0 to 1.0. WARNING: This may be locked to 0.0
		/// in some status types if the download isn't observed to be paused or active while the download
		/// is already started.
		/// </summary>
		public double Progress
		{
			get 
			{ 
				return progress;
			}
			private set
			{
				if (progress == value)
					return;
				progress = value;
				OnPropertyChanged(Progress_ChangedArgs);
			}
		}

		/// <summary>
		/// Gets the time remaining for the download. WARNING: This may be locked to its maximum
		/// in some status types if the download is in a state in which we don't receive updates
		/// (e.g. paused).
		/// </summary>
		public TimeSpan TimeRemaining
		{
			get 
			{
				return timeRemaining;
			}
			private set
			{
				// Equals rather than reference comparison; repeated MaxValue ticks while stalled
				// raise no event.
				if (timeRemaining.Equals(value))
					return;
				timeRemaining = value;
				OnPropertyChanged(TimeRemaining_ChangedArgs);
			}
		}
	}

	/// <summary>
	/// Implements a ProductStatus representing a paused download.
	/// Use Product.BeginDownload to initiate a download, if you have
	/// none.
	/// </summary>
	public class DownloadPausedStatus : TransferStatus
	{
		internal DownloadPausedStatus(ITransferManager manager)
			: base(manager)
		{
			// Set after the base constructor's first tick, so the reported value is pinned to
			// paused whatever the torrent state.
			IsPaused = true;
		}

		/// <summary>
		/// Instructs the product download to initiate, if there is
		/// a download available for this product.
		/// </summary>
		public void BeginDownload()
		{
			TransferManager.StartDownload();
		}
	}

	/// <summary>
	/// Implements a ProductStatus representing a state in which a download
	/// is currently being halted (i.e. waiting for the thread to finish.)
	/// </summary>
	public class StoppingDownloadStatus : TransferStatus
	{
		internal StoppingDownloadStatus(ITransferManager manager)
			: base(manager)
		{
		}
	}

	/// <summary>
	/// Implements a ProductStatus representing an ongoing download.
	/// Use PauseDownload to halt the download.
	/// </summary>
	public class DownloadingStatus : TransferStatus
	{
		internal DownloadingStatus(ITransferManager manager)
			: base(manager)
		{
			// Pins the reported state to not paused, which HashingStatus also inherits.
			IsPaused = false;
		}

		/// <summary>
		/// Instructs the product download to pause, if there is
		/// an ongoing download for this product.
		/// </summary>
		public void PauseDownload()
		{
			TransferManager.PauseDownload();
		}
	}

	/// <summary>
	/// Implements a ProductStatus representing the state in which the download
	/// has been initiated, and is currently (P2P) hashing the local file.
	/// </summary>
	public class HashingStatus : DownloadingStatus
	{
		internal HashingStatus(ITransferManager manager)
			: base(manager)
		{
		}
	}
}
