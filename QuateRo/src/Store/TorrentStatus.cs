using MonoTorrent.Common;

namespace QuateRo.Store
{
	/// <summary>
	/// A transfer's state at one tick.
	/// </summary>
	public struct TorrentStatus
	{
		public TorrentState State;

		/// <summary>
		/// Bytes per second.
		/// </summary>
		public double DownloadRate;

		/// <summary>
		/// Bytes.
		/// </summary>
		public long TorrentSize;

		/// <summary>
		/// Percent, 0 to 100.
		/// </summary>
		public double Progress;
	}
}
