using System;

namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// An overlay of the main window that may forbid being closed or replaced for a while.
	/// </summary>
	public interface IModalOverlay
	{
		bool CanClose { get; }

		event EventHandler CanCloseChanged;
	}
}
