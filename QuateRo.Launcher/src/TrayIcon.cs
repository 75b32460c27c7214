using System;
using System.Windows;
using System.Windows.Controls;
using QuateRo.Store;

namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// The launcher's icon in the notification area: a click opens the main window, its menu opens
	/// it or exits. When the main window is first closed to the notification area, a balloon says
	/// that the launcher is still running.
	/// </summary>
	public sealed class TrayIcon : IDisposable
	{
		private static readonly TimeSpan BalloonTimeout = TimeSpan.FromSeconds(10);

		private NotifyIcon icon;
		private MainWindow window;
		private bool suppressCloseNotification;
		private bool isShuttingDown;
		private bool hasShownBalloon;

		public TrayIcon(StoreProductManager productManager)
		{
			var open = new MenuItem { Header = "_Open QuateRo" };
			open.Click += (s, e) => App.Current.ShowMainWindow();
			var exit = new MenuItem { Header = "E_xit" };
			exit.Click += (s, e) => App.Current.CloseMainUI();
			var menu = new ContextMenu();
			menu.Items.Add(open);
			menu.Items.Add(new Separator());
			menu.Items.Add(exit);

			// Never part of a window, the icon shows because it is told to.
			icon = new NotifyIcon { ToolTipText = "QuateRo (" + productManager.Profile.Name + ")", ContextMenu = menu, DoActivate = true };
			icon.IconClick += (s, e) => App.Current.ShowMainWindow();
		}

		/// <summary>
		/// Watches the new main window for being hidden to the notification area.
		/// </summary>
		public void NotifyCreatingMainWindow(MainWindow window)
		{
			UnhookWindow();
			this.window = window;
			window.IsVisibleChanged += window_IsVisibleChanged;
			window.Closed += window_Closed;
		}

		/// <summary>
		/// The main window is about to close for good: no balloon for it.
		/// </summary>
		public void SuppressCloseNotification()
		{
			suppressCloseNotification = true;
		}

		public void NotifyShuttingDown()
		{
			isShuttingDown = true;
		}

		private void window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue || suppressCloseNotification || isShuttingDown || hasShownBalloon || icon == null)
				return;
			hasShownBalloon = true;
			icon.OpenBalloon("QuateRo is still running", "Downloads go on here. Click the icon to open QuateRo again.", BalloonTimeout, NotifyBalloonIcon.Info);
		}

		private void window_Closed(object sender, EventArgs e)
		{
			UnhookWindow();
		}

		private void UnhookWindow()
		{
			if (window == null)
				return;
			window.IsVisibleChanged -= window_IsVisibleChanged;
			window.Closed -= window_Closed;
			window = null;
		}

		public void Dispose()
		{
			UnhookWindow();
			Helpers.DisposeAndClear(ref icon);
		}
	}
}
