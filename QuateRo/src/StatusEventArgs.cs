using System;

namespace QuateRo
{
	/// <summary>
	/// Carries the result of a <see cref="TaskObject"/> run: its result on success, the exception on
	/// failure.
	/// </summary>
	public class StatusEventArgs : EventArgs
	{
		public object Status { get; private set; }

		public StatusEventArgs(object status)
		{
			Status = status;
		}
	}
}
