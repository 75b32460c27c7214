using System;
using System.Windows.Interop;

namespace QuateRo.UI
{
	/// <summary>
	/// A window-like element that makes its own Win32 window, so that <see cref="Glass"/> can
	/// extend its frame once the window exists.
	/// </summary>
	public interface ICustomWindow
	{
		event EventHandler SourceInitialized;

		/// <summary>
		/// Null until the window exists.
		/// </summary>
		HwndSource HwndSource { get; }
	}
}
