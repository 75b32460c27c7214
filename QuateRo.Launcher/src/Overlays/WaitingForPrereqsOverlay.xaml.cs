/*
 * Shows a waiting overlay whose Skip button sets RequestedSkip, which never resets to false. It
 * also implements IModalOverlay with a CanClose flag that raises CanCloseChanged only when the
 * flag's value actually changes.
 */
using System;

namespace QuateRo.Launcher.UI.Overlays
{
	/// <summary>
	/// Interaction logic for WaitingForPrereqsOverlay.xaml
	/// </summary>
	public partial class WaitingForPrereqsOverlay : IModalOverlay
	{
		public bool RequestedSkip { get; private set; }

		public WaitingForPrereqsOverlay()
		{
			InitializeComponent();
		}

		private void Skip_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			RequestedSkip = true;
		}

		#region Implementation of IModalOverlay

		private bool canClose;
		public bool CanClose
		{
			get
			{
				return canClose;
			}
			set
			{
				// Returning early on an equal value keeps listeners from getting change events
				// when nothing changed.
				if (canClose == value)
					return;
				canClose = value;
				OnCanCloseChanged(EventArgs.Empty);
			}
		}

		public event EventHandler CanCloseChanged;
		protected virtual void OnCanCloseChanged(EventArgs e)
		{
			// The null check skips raising the event when there are no subscribers.
			if (CanCloseChanged != null)
				CanCloseChanged(this, e);
		}

		#endregion
	}
}
