namespace QuateRo.Store
{
	/// <summary>
	/// The transfer of one product's data, which its transfer statuses show and control.
	/// </summary>
	internal interface ITransferManager
	{
		Product Product { get; }
		ProductManager Owner { get; }
		TorrentStatus TorrentStatus { get; }
		TorrentMonitor GetMonitor();
		void StartDownload();
		void PauseDownload();
	}
}
