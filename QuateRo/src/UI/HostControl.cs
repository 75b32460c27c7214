using System.Windows.Controls;

namespace QuateRo.UI
{
	/// <summary>
	/// The control a <see cref="ControlHostingAdorner"/> shows; its template comes from the
	/// adorner's <see cref="ControlHostingAdorner.Template"/>.
	/// </summary>
	public class HostControl : Control
	{
	}
}
