/*
 * Shows a notification-area icon for the app and mirrors WPF state into it. CheckVisibility
 * decides whether the icon exists, using DoActivate, load and visibility state, and disposal.
 * Activation creates a hidden message window (IconWnd), loads icon handles and posts Add then
 * SetVersion to the shell; deactivation posts Delete and drops the window. Each later change (icon
 * handles, tooltip, balloon) refills the shared notifyData through PrepareNotifyData and posts it
 * with Shell_NotifyIcon. Mouse and popup notifications come back through IconWnd, which raises
 * IconClick, opens the ContextMenu or shows the WPF tooltip.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;
using static Native;
using Point = System.Windows.Point;

namespace QuateRo.Launcher.UI
{
    public class NotifyIcon : FrameworkElement, IDisposable
    {
        #region Dependency Properties & Events

        /// <summary>
        /// Any change re-evaluates visibility: null follows Loaded and IsVisible, while true or
        /// false forces the icon on or off regardless of them.
        /// </summary>
        public static readonly DependencyProperty DoActivateProperty = DependencyProperty.Register(
          "DoActivate", typeof(Nullable<bool>), typeof(NotifyIcon), new UIPropertyMetadata(default(Nullable<bool>),
          (s, e) => (s as NotifyIcon).CheckVisibility()));

        /// <summary>
        /// Gets or sets a value indicating whether the icon should be shown.
        /// </summary>
        /// <remarks>A value of null determines the icon visibility based on its Loaded/Visible state.</remarks>
        public Nullable<bool> DoActivate
        {
            get
            {
                return (Nullable<bool>)GetValue(DoActivateProperty);
            }
            set
            {
                SetValue(DoActivateProperty, value);
            }
        }


        /// <summary>
        /// A change rebuilds the WPF tooltip and, through UpdateIcon, the shell tooltip string.
        /// </summary>
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
          "ToolTipText", typeof(string), typeof(NotifyIcon), new UIPropertyMetadata(null,
          (s, e) => (s as NotifyIcon).OnTooltipChanged()));

        /// <summary>
        /// Gets or sets an string that is shown in the tool tip.
        /// </summary>
        public string ToolTipText
        {
            get
            {
                return (string)GetValue(ToolTipTextProperty);
            }
            set
            {
                SetValue(ToolTipTextProperty, value);
            }
        }

        public static readonly RoutedEvent IconClickEvent = EventManager.RegisterRoutedEvent(
          "IconClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NotifyIcon));

        /// <summary>
        /// Raised when the icon is clicked.
        /// </summary>
		public event RoutedEventHandler IconClick
		{
			add { AddHandler(IconClickEvent, value); }
			remove { RemoveHandler(IconClickEvent, value); }
		}

        static NotifyIcon()
        {
            // Overriding the inherited ToolTip metadata routes it into the same handler, so either
            // property can supply the tooltip.
            ToolTipProperty.OverrideMetadata(typeof(NotifyIcon), new FrameworkPropertyMetadata(null,
              (s, e) => (s as NotifyIcon).OnTooltipChanged()));
        }

        /// <summary>
        /// Sets and register the events and propeties when the object is created. 
        /// </summary>
        public NotifyIcon()
        {
            // Each of these can change the result of CheckVisibility when DoActivate is null.
            Loaded += (s, e) => CheckVisibility();
            Unloaded += (s, e) => CheckVisibility();
            IsVisibleChanged += (s, e) => CheckVisibility();
        }

        #endregion Dependency Properties & Events

        #region Fields

        /// <summary>
        /// Handles loaded by EnsureIconHandle are owned and later destroyed by SetIconHandle;
        /// handles passed with ownsHandles false are never destroyed here.
        /// </summary>
        IntPtr iconHandleSmall;
        IntPtr iconHandleLarge;
        bool ownsIconHandles;
        ToolTip toolTip;
        IconWnd window;
        /// <summary>
        /// Created once per activation and reused by every post until it is set back to null on
        /// Delete.
        /// </summary>
        NotifyIconData notifyData;
        bool isDisposed;
        #endregion Fields

        #region Functions

        #region API

        /// <summary>
        /// Shows a balloon popup with the specified properties.
        /// </summary>
        /// <param name="title">The title of the balloon popup.</param>
        /// <param name="text">The text contents of the balloon popup.</param>
        /// <param name="timeout">The duration to display the balloon popup. The timeout is clamped to the system-defined minimum and maximum duration.</param>
        /// <param name="icon">The icon to use in the balloon popup.</param>
        public void OpenBalloon(string title, string text, TimeSpan timeout, NotifyBalloonIcon icon)
        {
            // Does nothing while the icon is not added, since there is no window handle or shell
            // icon to modify.
            if(!IsActive) return;
            PrepareNotifyData();

            notifyData.InfoTitle = title;
            notifyData.InfoText = text;
            // Example: a TimeSpan of 5 seconds is sent as 5000.
            notifyData.TimeoutOrVersion = (int)timeout.TotalMilliseconds;

            switch(icon)
            {
                case NotifyBalloonIcon.Info:
                    notifyData.InfoFlags = NotifyIconInfoFlags.InfoIcon;
                    break;
                case NotifyBalloonIcon.Warning:
                    notifyData.InfoFlags = NotifyIconInfoFlags.WarningIcon;
                    break;
                case NotifyBalloonIcon.Error:
                    notifyData.InfoFlags = NotifyIconInfoFlags.ErrorIcon;
                    break;
                case NotifyBalloonIcon.Custom:
                    // A custom balloon icon needs a tray icon handle; without one the balloon gets
                    // no icon flag.
                    if(iconHandleSmall != IntPtr.Zero)
                    {
                        notifyData.InfoFlags = NotifyIconInfoFlags.UserIcon;
                        if(OsInfo.IsWindowsVistaOrLater && iconHandleLarge != IntPtr.Zero){
                            notifyData.BaloonIcon = iconHandleLarge;
                            notifyData.InfoFlags |= NotifyIconInfoFlags.LargeIcon;
                        } else {
                            notifyData.BaloonIcon = IntPtr.Zero;
                        }
                    }
                    else
                        notifyData.InfoFlags = NotifyIconInfoFlags.None;
                    break;
                default:
                    notifyData.InfoFlags = NotifyIconInfoFlags.None;
                    break;
            }

            // Vista and later get the large variant of the stock icons; a custom icon gets it
            // above only when a large handle exists.
            if(icon != NotifyBalloonIcon.Custom && OsInfo.IsWindowsVistaOrLater)
            {
                notifyData.InfoFlags |= NotifyIconInfoFlags.LargeIcon;
            }

            // Replaces the flags PrepareNotifyData set, so this Modify carries only the balloon
            // fields.
            notifyData.Flags = NotifyIconFlags.Info;

            PostNotifyData(NotifyIconAction.Modify);
        }

        #endregion API

        void SetIconHandle(IntPtr iconHandleSmall, IntPtr iconHandleLarge, bool ownsHandles)
        {
            // Old handles are released before the fields are overwritten, and only when this
            // object loaded them; passing zero handles with false, as Dispose does, just releases
            // them.
            if(ownsIconHandles)
            {
                if(this.iconHandleSmall != IntPtr.Zero)
                    Native.DestroyIcon(this.iconHandleSmall);

                if(this.iconHandleLarge != IntPtr.Zero)
                    Native.DestroyIcon(this.iconHandleLarge);
            }

            this.iconHandleSmall = iconHandleSmall;
            this.iconHandleLarge = iconHandleLarge;
            ownsIconHandles = ownsHandles;
            // While the icon is inactive, this ends in CheckVisibility instead of a post.
            UpdateIcon();
        }

        void OnTooltipChanged()
        {
            // ToolTip takes precedence over ToolTipText. A ToolTip value is used as is; any other
            // content is wrapped in a new ToolTip bound one-way to whichever property supplied it.
            object tipContent = ToolTip ?? ToolTipText;
            if(tipContent == null)
            {
                toolTip = null;
            }
            else
            {
                toolTip = tipContent as ToolTip;
                if(toolTip == null)
                {
                    toolTip = new ToolTip();

                    // Sharing the owner's name scope lets names used inside the tooltip content
                    // resolve as they do for this element.
                    NameScope.SetNameScope(toolTip, NameScope.GetNameScope(this));
                    BindingOperations.SetBinding(toolTip, ContentControl.ContentProperty, new Binding
                    {
                        Path = new PropertyPath(ToolTip != null ? ToolTipProperty : ToolTipTextProperty),
                        Mode = BindingMode.OneWay,
                        Source = this
                    });
                }
            }
            UpdateIcon();
        }

        /// <summary>
        /// Shows or hides the custom tooltip of the icon if provided.
        /// </summary>
        void ShowCustomTooltip(bool show)
        {
            // Returns when there is no tooltip or it is already in the requested state, so
            // repeated open or close notifications are ignored.
            if(toolTip == null || toolTip.IsOpen == show) return;

            if(show)
            {
                var offsetMode = PlacementMode.Mouse;

                // On Windows 7 and later the tooltip is aligned to the icon's screen rectangle,
                // but only when Shell_NotifyIconGetRect returns 0 (success); otherwise it stays at
                // the mouse position.
                if(OsInfo.IsWindows7OrLater)
                {
                    RECT rect;
                    var notifyIconIdentifier = new NotifyIconIdentifier(notifyData);
                    if(Shell_NotifyIconGetRect(notifyIconIdentifier, out rect) == 0)
                    {
                        toolTip.PlacementRectangle = new Rect(rect.left,
                                                              rect.top,
                                                              rect.right - rect.left,
                                                              rect.bottom - rect.top);

                        AppBarData appBarInfo = new AppBarData();
                        appBarInfo.Init();
                        SHAppBarMessage(AppBarMessage.GetTaskBarPos, ref appBarInfo);

                        // A taskbar at the top opens the tooltip below the icon; at the bottom,
                        // left or right it opens above.
                        switch(appBarInfo.Edge)
                        {
                            case AppBarEdge.Left:
                            case AppBarEdge.Right:
                            case AppBarEdge.Bottom:
                                offsetMode = PlacementMode.Top;
                                break;
                            case AppBarEdge.Top:
                                offsetMode = PlacementMode.Bottom;
                                break;
                        }
                    }
                }

                toolTip.Placement = offsetMode;
                toolTip.IsOpen = true;
            }
            else
                toolTip.IsOpen = false;
        }


        void ShowContextMenu()
        {
            ContextMenu menu = ContextMenu;
            // Nothing happens without a menu or while one is already open.
            if(menu == null || menu.IsOpen) return;

            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
            // Bringing the hidden window to the foreground after opening follows the usual Win32
            // handling for tray menus, so the menu can close when the user clicks elsewhere.
            SetForegroundWindow(window.Handle);
        }


        /// <summary>
        /// The args are returned so a caller could inspect them; the callers in IconWnd ignore
        /// them.
        /// </summary>
        RoutedEventArgs HandleNotificationClick()
        {
            var e = new RoutedEventArgs(IconClickEvent);
            RaiseEvent(e);
            return e;
        }

        void EnsureIconHandle()
		{
			// Runs only when no small handle is set, so handles already supplied are kept. It asks
			// for one icon at index 0 of the entry assembly file, filling one large and one small
			// slot; if nothing is extracted, both stay zero and the icon is posted without the
			// Icon flag.
			if(iconHandleSmall == IntPtr.Zero)
			{
				var largeIcons = new IntPtr[] { IntPtr.Zero };
				var smallIcons = new IntPtr[] { IntPtr.Zero };
				const int getOneSmallIcon = 1;

				Native.ExtractIconEx(Helpers.GetEntryAssemblyPath(), 0, largeIcons, smallIcons, getOneSmallIcon);

				SetIconHandle(smallIcons[0], largeIcons[0], true);
			}
		}

        bool IsActive {
            get { return window != null; }
        }

        bool CheckVisibility()
        {
            // Example: DoActivate true on an unloaded element gives true, DoActivate null needs
            // both IsLoaded and IsVisible, and disposal or design mode always gives false.
            bool requestedVisibility = !isDisposed &&
                                       (DoActivate ?? ( IsLoaded &&
                                                        IsVisible)) &&
                                       !DesignerProperties.GetIsInDesignMode(this);

            bool isActive = IsActive;

            // No transition is needed; the return value is the current state.
            if(requestedVisibility == isActive)
                return isActive;

            if(requestedVisibility)
            {
                // The window must exist before PrepareNotifyData, which asks it for a handle.
                window = new IconWnd(this);
                EnsureIconHandle();
                PrepareNotifyData();
                // SetVersion is sent after Add because it applies to an icon the shell already
                // holds.
                PostNotifyData(NotifyIconAction.Add);
                PostNotifyData(NotifyIconAction.SetVersion);
                // The exit subscription disposes this object when the app closes, so the shell
                // icon is deleted even if the element never unloads.
                Application.Current.Exit += Application_Exit;
            }
            else
            {
                Application.Current.Exit -= Application_Exit;

                PostNotifyData(NotifyIconAction.Delete);
                // Built anew on the next Add, so a balloon's timeout doesn't stand in the version
                // field that SetVersion sends.
                notifyData = null;

                Helpers.DisposeAndClear(ref window);
            }
            return requestedVisibility;
        }


        /// <summary>
        /// Only modifies an added icon; while inactive it lets CheckVisibility decide whether to
        /// add, which reads the current handles and tooltip anyway.
        /// </summary>
        void UpdateIcon()
        {
            if(!IsActive)
            {
                CheckVisibility();
                return;
            }

            PrepareNotifyData();
            PostNotifyData(NotifyIconAction.Modify);
        }

        void PrepareNotifyData()
        {
            if(notifyData == null)
            {

				// The version chosen here goes into the new data and is what SetVersion sends.
				NotifyIconVersion version;
				if (OsInfo.IsWindowsVistaOrLater)
					version = NotifyIconVersion.Vista;
				else
					version = NotifyIconVersion.Win2000;

                notifyData = new NotifyIconData(version);
            }

            // HWnd together with the fixed ID 1 identifies this icon to the shell on every call.
            notifyData.HWnd = window.GetOrCreateHandle();
            notifyData.ID = 1;
            notifyData.CallbackMessage = IconWnd.NotifyMessage;

            // Flags restart from Message on each call, so an Info flag left by OpenBalloon is
            // cleared and a later Modify does not show the balloon again.
            notifyData.Flags = NotifyIconFlags.Message;
            if(iconHandleSmall != IntPtr.Zero)
            {
                notifyData.Icon = iconHandleSmall;
                notifyData.Flags |= NotifyIconFlags.Icon;
            }

            // ToolTipText wins for the shell tip; otherwise the WPF tooltip's content is converted
            // with ToString, or the ToolTip itself when it has no content.
            string str = ToolTipText;
            if(!string.IsNullOrEmpty(str))
            {
                notifyData.ToolTip = str;
                notifyData.Flags |= NotifyIconFlags.Tip;
            }
            else if(toolTip != null)
            {
                if (toolTip.Content != null)
                    notifyData.ToolTip = toolTip.Content.ToString();
                else
                    notifyData.ToolTip = toolTip.ToString();
                notifyData.Flags |= NotifyIconFlags.Tip;
            }
        }

        bool PostNotifyData(NotifyIconAction message)
        {
            // Returns whether the shell accepted the message; every caller here ignores it.
            return Shell_NotifyIcon(message, notifyData);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Zero desired size, so the element takes no layout space.
            return default(Size);
        }

        void Application_Exit(object sender, ExitEventArgs e)
        {
            // Disposing on exit deletes the shell icon and releases owned handles.
            Dispose();
        }

        /// <summary>
        /// Hidden window that receives the callback message the shell posts for this icon.
        /// </summary>
        class IconWnd : HWnd
        {
            /// <summary>
            /// Registered as CallbackMessage in PrepareNotifyData, so shell notifications arrive
            /// with this message number.
            /// </summary>
            public const int NotifyMessage = WM_USER + 1;
            const int PopupOpenMessage = WM_USER + 6;
            const int PopupCloseMessage = WM_USER + 7;
            NotifyIcon owner;

			public IconWnd(NotifyIcon owner) { this.owner = owner; }

            public IntPtr GetOrCreateHandle()
            {
                if(Handle != IntPtr.Zero)
                    return Handle;

                CreateHandle(0, string.Empty, 0, 0, IntPtr.Zero);
                return Handle;
            }

            protected override void WindowProc(ref Message message)
            {
                switch(message.Msg)
                {
                    case NotifyMessage:
                        // The low 16 bits of LParam carry the notification or mouse code; any high
                        // bits are discarded.
                        HandleNotifyMessage((int)message.LParam & 0xffff);
                        break;
                }

                // Every message, handled or not, continues to the base procedure.
                base.WindowProc(ref message);
            }

            /// <summary>
            /// Each up is paired with a preceding down over the icon, so an up alone does not raise
            /// a click or open the menu.
            /// </summary>
            bool rMouseDown;
            bool lMouseDown;

            void HandleNotifyMessage(int message)
            {
                switch(message)
                {
                    case WM_LBUTTONDOWN:
						lMouseDown = true;
						break;
                    case WM_LBUTTONUP:
						if (lMouseDown)
							owner.HandleNotificationClick();
						lMouseDown = false;
						break;

                    case WM_RBUTTONDOWN:
						rMouseDown = true;
                        break;
                    case WM_RBUTTONUP:
						if (rMouseDown)
							owner.ShowContextMenu();
						rMouseDown = false;
						break;

                    case PopupOpenMessage:
                        owner.ShowCustomTooltip(true);
                        break;
                    case PopupCloseMessage:
                        owner.ShowCustomTooltip(false);
                        break;
                }
            }
        }

        #endregion Functions

        #region Disposable

        protected virtual void Dispose(bool disposing)
        {
            // Set first so CheckVisibility sees the disposed state, deletes the shell icon and
            // drops the window; SetIconHandle then destroys owned handles, and its UpdateIcon
            // finds the icon inactive while CheckVisibility keeps it off.
            isDisposed = true;
            CheckVisibility();
            SetIconHandle(IntPtr.Zero, IntPtr.Zero, false);
        }

        /// <summary>
        /// Dispose of the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Disposable
    }
}
