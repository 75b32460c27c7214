/*
 * Queues notifications and shows each one as a popup stacked beside the taskbar. Notify adds to
 * the queue, lets every queued notification collapse against the list, then tries to display.
 * HandleGameClosed and system preference changes retry display for whatever is still queued. A
 * shown popup closes on click or after its timeout. While open, each popup reserves a vertical
 * span so popup_Opened can place new ones clear of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using QuateRo.UI;
using Microsoft.Win32;

namespace QuateRo.Launcher.UI
{
	public class NotificationService : DispatcherObject
	{
		public TimeSpan DefaultTimeout
		{
			get
			{
				return defaultTimeout;
			}
			set
			{
				// Zero is accepted; only negative timeouts are rejected.
				if (value < TimeSpan.Zero)
					throw new ArgumentOutOfRangeException();
				defaultTimeout = value;
			}
		}
		private TimeSpan defaultTimeout = TimeSpan.FromSeconds(10);
		
		List<Notification> notifications = new List<Notification>();
		
		/// <summary>
		/// Distance from the taskbar edge held by each open popup; an entry is added when a popup
		/// opens and removed when it closes.
		/// </summary>
		Dictionary<NotificationPopup, Span> usedSpans = new Dictionary<NotificationPopup, Span>();
		
		public NotificationService()
		{
			SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
		}
		
		public void Notify(Notification notification)
		{
			if (notification == null)
				throw new ArgumentNullException("notification");
			
			notifications.Add(notification);
			TryCollapsing();
			TryDisplaying();
		}
		
		public void HandleGameClosed()
		{
			TryDisplaying();
		}
		
		void TryCollapsing()
		{
			for (int i = 0; i < notifications.Count; ++i)
				notifications[i].Collapse(notifications);
		}
		
		void TryDisplaying()
		{
			bool quietTimeActive;
			if (Native.OsInfo.IsWindowsVistaOrLater) {
				switch (Native.SHQueryUserNotificationState()) {
				case Native.UserNotificationState.AcceptsNotifications:
					quietTimeActive = false;
					break;
				case Native.UserNotificationState.QuietTime:
					quietTimeActive = true;
					break;
				// Any other state leaves every notification queued until a later call retries.
				default:
					return;
				}
			}
			else
				quietTimeActive = false;
			
			for (int i = 0; i < notifications.Count; ++i) {
				var notification = notifications[i];
				if (!quietTimeActive || !notification.RespectQuietTime) {
					Display(notification);
					// Stepping the index back keeps removal from skipping the next item; in quiet
					// time, notifications that respect it stay queued.
					notifications.RemoveAt(i--);
				}
			}
		}
		
		void Display(Notification not)
		{
			not.EnsureStyle();
			
			var pop = new NotificationPopup();
			
			pop.Style = (Style) Application.Current.FindResource("NotifyWindow");
			
			pop.BindContentProperties(not, "Header");
			pop.BindContentProperties(not, "Content");
			
			pop.Placement = PlacementMode.AbsolutePoint;
			pop.Opened += popup_Opened;
			
			pop.StaysOpen = true;
			pop.Clicked += delegate(object s, EventArgs e) {
				not.HandleClicked(e);
				pop.IsOpen = false;
			};
			
			pop.IsOpen = true;
			
			// Auto-close uses the notification's own timeout, or DefaultTimeout when that is null.
			Dispatcher.DeferredInvoke(not.Timeout ?? DefaultTimeout, () => pop.IsOpen = false);
		}
		
		void popup_Opened(object sender, EventArgs e)
		{
			var pop = (NotificationPopup) sender;
			
			// Placement waits for Opened so the popup's measured size is available.
			var popupSize = new Size(pop.ActualWidth, pop.ActualHeight);
			
			Native.AppBarData taskbarInfo = new Native.AppBarData();
			taskbarInfo.Init();
			Native.SHAppBarMessage(Native.AppBarMessage.GetTaskBarPos, ref taskbarInfo);
			
			// d is the popup's gap from the taskbar edge, starting at 4.
			double d = 4;
			
			// Moves outward past overlapping spans: with a 100-high popup at Span(104,4), a new
			// 80-high popup tests Span(84,4), overlaps, moves to d = 108, and Span(188,108) is
			// clear.
			while (true) {
				var overlaps = from s in usedSpans.Values
					where s.Overlaps(new Span(d + popupSize.Height, d))
					select s;
				if (overlaps.IsEmpty())
					break;
				d = overlaps.First().Top + 4;
			}
			
			Point loc;
			switch (taskbarInfo.Edge) {
			case Native.AppBarEdge.Left: loc = new Point(taskbarInfo.rc.right + 4, taskbarInfo.rc.bottom - popupSize.Height - d); break;
			case Native.AppBarEdge.Right: loc = new Point(taskbarInfo.rc.left - popupSize.Width - 4, taskbarInfo.rc.bottom - popupSize.Height - d); break;
			case Native.AppBarEdge.Top: loc = new Point(taskbarInfo.rc.right - popupSize.Width - 4, taskbarInfo.rc.bottom + d); break;
			// A bottom taskbar or any other edge value stacks popups upward from the taskbar's
			// top.
			default: loc = new Point(taskbarInfo.rc.right - popupSize.Width - 4, taskbarInfo.rc.top - popupSize.Height - d); break;
			}
			
			pop.HorizontalOffset = loc.X;
			pop.VerticalOffset = loc.Y;
			
			usedSpans.Add(pop, new Span(d + popupSize.Height, d));
			// Freeing the span on close lets later popups reuse the slot.
			pop.Closed += delegate { usedSpans.Remove(pop); };
		}
		
		void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
		{
			TryDisplaying();
		}
		
		struct Span
		{
			public double Top, Bottom;
			
			public Span(double top, double bottom)
			{
				this.Top = top;
				this.Bottom = bottom;
			}
			
			/// <summary>
			/// Returns whether this span overlaps another. 
			/// </summary>
			public bool Overlaps(Span other)
			{
				// Top holds the larger value; spans that only touch count as overlapping.
				return !(Top < other.Bottom) && !(Bottom > other.Top);
			}
		}
	}
}
