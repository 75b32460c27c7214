/*
 * Extension methods sort a product's status into three exclusive groups: installed when
 * launchable, partially downloaded when in a transfer or preloaded state, otherwise not
 * downloaded.
 */
namespace QuateRo.Store
{
	public static class ProductStatusHelpers
	{
		public static bool IsInstalled(this Product product)
		{
			return product.Status is LaunchableStatus;
		}

		public static bool IsPartiallyDownloaded(this Product product)
		{
			return
				(product.Status is DownloadingStatus) ||
				(product.Status is DownloadPausedStatus) ||
				(product.Status is StoppingDownloadStatus) ||
				(product.Status is PreloadedStatus);
		}

		public static bool IsNotDownloaded(this Product product)
		{
			// Any other status type, or a null status, lands here.
			return !IsInstalled(product) && !IsPartiallyDownloaded(product);
		}
	}
}
