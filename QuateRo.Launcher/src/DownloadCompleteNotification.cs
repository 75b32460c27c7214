/*
 * Announces a finished download. Several such notices merged from the queue show one counted
 * message instead of the product's name.
 */
using QuateRo.Store;

namespace QuateRo.Launcher.UI
{
	public class DownloadCompleteNotification : Notification
	{
		private readonly Product product;

		public DownloadCompleteNotification(Product product)
		{
			this.product = product;
		}

		protected override string HeaderText
		{
			get { return "Download complete"; }
		}

		protected override string GetContentText(int count)
		{
			// A count of 3 reads "3 games are ready to play."
			return count == 1 ? string.Format("{0} is ready to play.", product.Name) : string.Format("{0} games are ready to play.", count);
		}
	}
}
