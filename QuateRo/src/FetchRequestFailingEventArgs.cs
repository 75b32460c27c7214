/*
 * Arguments for `FetchRequest.Failing`. `Cancel` ends the run, and otherwise the request is
 * retried after `RetryDelay`. The delay starts at `NetHelpers.RetryDelay` raised to zero, and
 * later values must not be negative.
 */
using System;
using System.ComponentModel;

namespace QuateRo
{
	public class FetchRequestFailingEventArgs : CancelEventArgs
	{
		private TimeSpan retryDelay;

		public FetchRequest Request { get; private set; }

		public Exception Error { get; private set; }

		public TimeSpan RetryDelay
		{
			get { return retryDelay; }
			set
			{
				if (value < TimeSpan.Zero)
					throw new ArgumentOutOfRangeException("RetryDelay");
				retryDelay = value;
			}
		}

		public FetchRequestFailingEventArgs(FetchRequest request, Exception error)
		{
			Request = request;
			Error = error;
			retryDelay = NetHelpers.RetryDelay;
			if (retryDelay < TimeSpan.Zero)
				retryDelay = TimeSpan.Zero;
		}
	}
}
