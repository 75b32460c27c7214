/*
 * Holds the prerequisites a game lacks so its XAML can list them. Each button click records the
 * user's choice in Status for the code that shows the overlay to read. BeginDownloadingUi and
 * BeginInstallUi switch the message, and the second also hides the buttons. CanClose starts false
 * and raises CanCloseChanged only when its value really changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Overlays
{
	/// <summary>
	/// Lists the prerequisites a game lacks and lets the user install them, skip them or cancel;
	/// then shows their download and installation.
	/// </summary>
	public partial class RequiresPrereqsOverlay : IModalOverlay
	{
		public RequiresPrereqsOverlay(List<Prerequisite> prerequisites)
		{
			Prerequisites = prerequisites;
			InitializeComponent();
		}

		public List<Prerequisite> Prerequisites { get; private set; }

		public UiStatus Status { get; private set; }

		public enum UiStatus
		{
			/// <summary>
			/// Waiting is the enum's default value, so Status reads Waiting until a button is
			/// clicked.
			/// </summary>
			Waiting, Installing, Skipped, Cancelled
		}

		public void BeginDownloadingUi()
		{
			Message.Text = "Downloading…";
		}

		public void BeginInstallUi()
		{
			Message.Text = "Installing…";
			Buttons.Visibility = Visibility.Collapsed;
		}

		private void Install_Click(object sender, RoutedEventArgs e)
		{
			Status = UiStatus.Installing;
		}

		private void Skip_Click(object sender, RoutedEventArgs e)
		{
			Status = UiStatus.Skipped;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Status = UiStatus.Cancelled;
		}

		#region Implementation of IModalOverlay

		private bool canClose;

		public bool CanClose
		{
			get { return canClose; }
			set
			{
				// Setting the value it already has raises no event.
				if (canClose == value)
					return;
				canClose = value;
				var handler = CanCloseChanged;
				if (handler != null)
					handler(this, EventArgs.Empty);
			}
		}

		public event EventHandler CanCloseChanged;

		#endregion
	}
}
