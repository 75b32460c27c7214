namespace QuateRo.UI {
	using System;
	using System.Windows;
	using System.Windows.Interop;
	using System.Windows.Media;
	using System.Windows.Threading;


	/// <summary>
	/// Contains properties and methods for getting and chaning glass settings.
	/// </summary>
	/// <remarks>
	/// <para>
	/// This class is not instantiable, and provides all of its functionality through statics.
	/// </para>
	/// </remarks>
	public sealed class Glass {
		// Static-only
		private Glass() {
		}

		/// <summary>
		/// Gets or sets whether to enable glass on the owning window.
		/// </summary>
		public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled", typeof(Boolean), typeof(Glass), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsEnabledChanged));

		/// <summary>
		/// Gets or sets the margins to extend the glass from the top of the owning window.
		/// </summary>
		public static readonly DependencyProperty MarginsProperty = DependencyProperty.RegisterAttached("Margins", typeof(Thickness), typeof(Glass), new FrameworkPropertyMetadata(new Thickness(0), FrameworkPropertyMetadataOptions.AffectsRender, OnMarginsChanged));

		/// <summary>
		/// Gets or sets whether to enable the blur-behind effect.
		/// </summary>
		public static readonly DependencyProperty EnableBlurBehindProperty = DependencyProperty.RegisterAttached("EnableBlurBehind", typeof(Boolean), typeof(Glass), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnEnableBlurBehindChanged));

		/// <summary>
		/// IsActive inherits down the tree, so child elements can read whether glass is applied on
		/// their window. Only this class holds the key, so only this class can write it.
		/// </summary>
		private static readonly DependencyPropertyKey IsActivePropertyKey = DependencyProperty.RegisterAttachedReadOnly("IsActive", typeof(Boolean), typeof(Glass), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits, OnIsActiveChanged));
		/// <summary>
		/// Identifies whether glass is currently enabled on the owning window.
		/// </summary>
		public static readonly DependencyProperty IsActiveProperty = IsActivePropertyKey.DependencyProperty;

		/// <summary>
		/// Gets or sets whether to suppress the opaque caption in DWM.
		/// </summary>
		public static readonly DependencyProperty SuppressCaptionProperty = DependencyProperty.RegisterAttached("SuppressCaption", typeof(Boolean), typeof(Glass), new PropertyMetadata(false, OnThemePropertyChanged));

		/// <summary>
		/// Gets or sets whether to suppress the opaque caption icon in DWM.
		/// </summary>
		public static readonly DependencyProperty SuppressIconProperty = DependencyProperty.RegisterAttached("SuppressIcon", typeof(Boolean), typeof(Glass), new PropertyMetadata(false, OnThemePropertyChanged));


		private static readonly RoutedEvent IsActiveChangedEvent = EventManager.RegisterRoutedEvent("IsActiveChanged", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(Glass));

		/// <summary>
		/// Gets the value of the IsEnabled property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element from which to read the property value.</param>
		/// <returns>The value of the IsEnabled property for the specified dependency object.</returns>
		public static Boolean GetIsEnabled(DependencyObject element) {
			return (Boolean)element.GetValue(IsEnabledProperty);
		}

		/// <summary>
		/// Sets the value of the IsEnabled property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element to which to write the property value.</param>
		/// <param name="value">The value to set as the IsEnabled property.</param>
		public static void SetIsEnabled(DependencyObject element, Boolean value) {
			element.SetValue(IsEnabledProperty, value);
		}

		/// <summary>
		/// Gets the value of the Margins property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element from which to read the property value.</param>
		/// <returns>The value of the Margins property for the specified dependency object.</returns>
		public static Thickness GetMargins(DependencyObject element) {
			return (Thickness)element.GetValue(MarginsProperty);
		}

		/// <summary>
		/// Sets the value of the Margins property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element to which to write the property value.</param>
		/// <param name="value">The value to set as the Margins property.</param>
		public static void SetMargins(DependencyObject element, Thickness value) {
			element.SetValue(MarginsProperty, value);
		}

		/// <summary>
		/// Gets the value of the EnableBlurBehind property for the specified dependency object.
		/// </summary>
		/// <param name="obj">Element from which to read the property value.</param>
		/// <returns>The value of the EnableBlurBehind property for the specified dependency object.</returns>
		public static Boolean GetEnableBlurBehind(DependencyObject obj) {
			return (Boolean)obj.GetValue(EnableBlurBehindProperty);
		}

		/// <summary>
		/// Sets the value of the EnableBlurBehind property for the specified dependency object.
		/// </summary>
		/// <param name="obj">Element to which to write the property value.</param>
		/// <param name="value">The value to set as the EnableBlurBehind property.</param>
		public static void SetEnableBlurBehind(DependencyObject obj, Boolean value) {
			obj.SetValue(EnableBlurBehindProperty, value);
		}

		/// <summary>
		/// Gets the value indicating the state of the glass.
		/// </summary>
		/// <param name="element">Element from which to read the property value.</param>
		/// <returns>The current state of the glass.</returns>
		/// <remarks>
		/// <para>
		/// This information is useful for determining how to render an element during the IsActiveChanged event.
		/// </para>
		/// </remarks>
		public static Boolean GetIsActive(DependencyObject element) {
			return (Boolean)element.GetValue(IsActiveProperty);
		}

		/// <summary>
		/// Gets the value of the SuppressCaption property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element from which to read the property value.</param>
		/// <returns>The value of the SuppressCaption property for the specified dependency object.</returns>
		public static Boolean GetSuppressCaption(DependencyObject element) {
			return (bool)element.GetValue(SuppressCaptionProperty);
		}

		/// <summary>
		/// Sets the value of the SuppressCaption property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element to which to write the property value.</param>
		/// <param name="value">The value to set as the SuppressCaption property.</param>
		public static void SetSuppressCaption(DependencyObject element, Boolean value) {
			element.SetValue(SuppressCaptionProperty, value);
		}

		/// <summary>
		/// Gets the value of the SuppressIcon property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element from which to read the property value.</param>
		/// <returns>The value of the SuppressIcon property for the specified dependency object.</returns>
		public static Boolean GetSuppressIcon(DependencyObject element) {
			return (bool)element.GetValue(SuppressIconProperty);
		}

		/// <summary>
		/// Sets the value of the SuppressIcon property for the specified dependency object.
		/// </summary>
		/// <param name="element">Element to which to write the property value.</param>
		/// <param name="value">The value to set as the SuppressIcon property.</param>
		public static void SetSuppressIcon(DependencyObject element, Boolean value) {
			element.SetValue(SuppressIconProperty, value);
		}




		/// <summary>
		/// Arrange is invalidated and layout updated at once. Elements that draw differently on
		/// glass are then re-laid out before anything else reads them.
		/// </summary>
		private static void SetIsActive(DependencyObject element, Boolean value) {
			element.SetValue(IsActivePropertyKey, value);

			var uiElement = (element as UIElement);
			if (uiElement != null) {
				uiElement.InvalidateArrange();
				uiElement.UpdateLayout();
			}
		}


		private static void OnIsEnabledChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
			if ((bool)e.NewValue) {
				DwmManager.AttachManager(obj);
			} else {
				DwmManager.RemoveManager(obj);
			}
		}

		private static void OnMarginsChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
			// Until glass is active, margin changes are only stored. EnableGlass reads the current
			// margins when glass is turned on.
			if (!GetIsActive(obj)) {
				return;
			}

			var manager = DwmManager.GetManager(obj);
			if (manager != null) {
				manager.HandleMarginsChanged();
			}
		}

		private static void OnEnableBlurBehindChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
			if (!GetIsActive(obj)) {
				return;
			}

			var manager = DwmManager.GetManager(obj);
			if (manager != null) {
				manager.HandleBlurBehindChanged();
			}
		}

		private static void OnThemePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
			if (!GetIsActive(obj)) {
				return;
			}

			var manager = DwmManager.GetManager(obj);
			if (manager != null) {
				manager.HandleThemePropertyChanged();
			}
		}

		private static void OnIsActiveChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
			var element = (obj as FrameworkElement);
			if (element == null) {
				return;
			}

			var args = new RoutedEventArgs(Glass.IsActiveChangedEvent);
			element.RaiseEvent(args);
		}


		/// <summary>
		/// Composition is reported as off before Vista. A missing DWM library is also reported as
		/// off rather than thrown.
		/// </summary>
		private static Boolean IsDwmEnabled() {
			if (!Native.OsInfo.IsWindowsVistaOrLater) {
				return false;
			}

			try {
				return Native.DwmIsCompositionEnabled();
			} catch (DllNotFoundException) {
				return false;
			}
		}

		/// <summary>
		/// Walks up the visual tree to the nearest element that has a manager attached. Returns
		/// null if there is none.
		/// </summary>
		internal static DependencyObject GetGlassedRoot(UIElement elem) {
			for (DependencyObject obj = elem; obj != null; obj = VisualTreeHelper.GetParent(obj)) {
				if (DwmManager.GetManager(obj) != null) {
					return obj;
				}
			}

			return null;
		}


		/// <summary>
		/// Kept in a read-only attached property, with at most one per element. It follows the
		/// element's HwndSource and re-applies glass when the theme or composition changes.
		/// </summary>
		private sealed class DwmManager : IDisposable {
			private static readonly DependencyPropertyKey DwmManagerAttachmentKey = DependencyProperty.RegisterAttachedReadOnly("DwmManagerAttachment", typeof(DwmManager), typeof(Glass), new PropertyMetadata(null));

			private DependencyObject obj;
			private HwndSource windowSource;

			public static DwmManager AttachManager(DependencyObject obj) {
				if (obj == null) {
					throw new ArgumentNullException();
				}

				// Attaching again reuses the existing manager, so event handlers are not
				// subscribed twice.
				var manager = (DwmManager)obj.GetValue(DwmManagerAttachmentKey.DependencyProperty);
				if (manager == null) {
					manager = new DwmManager(obj);
					obj.SetValue(DwmManagerAttachmentKey, manager);
				}

				return manager;
			}

			public static DwmManager GetManager(DependencyObject obj) {
				if (obj == null) {
					throw new ArgumentNullException();
				}

				return (DwmManager)obj.GetValue(DwmManagerAttachmentKey.DependencyProperty);
			}

			public static void RemoveManager(DependencyObject obj) {
				if (obj == null) {
					throw new ArgumentNullException();
				}

				var manager = (DwmManager)obj.GetValue(DwmManagerAttachmentKey.DependencyProperty);
				if (manager != null) {
					manager.Dispose();
				}
				// The attachment is cleared even when no manager was present.
				obj.ClearValue(DwmManagerAttachmentKey);
			}


			private DwmManager(DependencyObject obj) {
				this.obj = obj;

				var wnd = (obj as Window);
				if (wnd != null) {
					wnd.SourceInitialized += wnd_SourceInitialized;
					// If the handle already exists, SourceInitialized has already fired, so the
					// handler runs now. Open popups and initialized custom windows below are
					// handled the same way.
					if (new WindowInteropHelper(wnd).Handle != IntPtr.Zero) {
						wnd_SourceInitialized(wnd, EventArgs.Empty);
					}
				}

				var pop = (obj as System.Windows.Controls.Primitives.Popup);
				if (pop != null) {
					pop.Opened += pop_Opened;
					if (pop.IsOpen) {
						pop_Opened(pop, EventArgs.Empty);
					}
				}

				var customWnd = (obj as ICustomWindow);
				if (customWnd != null) {
					customWnd.SourceInitialized += cwnd_SourceInitialized;
					if (customWnd.HwndSource != null) {
						cwnd_SourceInitialized(customWnd, EventArgs.Empty);
					}
				}
			}

			private void wnd_SourceInitialized(object sender, EventArgs e) {
				var source = HwndSource.FromHwnd(new WindowInteropHelper(sender as Window).Handle);
				this.AttachToWindowSource(source);

				this.CheckGlassState(false);
			}

			private void pop_Opened(object sender, EventArgs e) {
				// A popup's window belongs to its child. If no HwndSource is found, nothing is
				// attached and glass is not applied.
				var source = (PresentationSource.FromVisual(((System.Windows.Controls.Primitives.Popup)sender).Child) as HwndSource);
				if (source == null) {
					return;
				}
				this.AttachToWindowSource(source);

				this.CheckGlassState(false);
			}

			private void cwnd_SourceInitialized(object sender, EventArgs e) {
				var source = ((ICustomWindow)sender).HwndSource;
				this.AttachToWindowSource(source);

				this.CheckGlassState(false);
			}

			private void AttachToWindowSource(HwndSource source) {
				// Re-attaching to the same source would add the message hook a second time.
				if (source == this.windowSource) {
					return;
				}

				if (this.windowSource != null) {
					this.windowSource.RemoveHook(this.windowSource_MessageHook);
					this.windowSource.Disposed -= this.windowSource_Disposed;
				}

				this.windowSource = source;

				if (source != null) {
					source.Disposed += this.windowSource_Disposed;
					source.AddHook(this.windowSource_MessageHook);
				}
			}

			private IntPtr windowSource_MessageHook(IntPtr handle, int message, IntPtr wParam, IntPtr lParam, ref Boolean handled) {
				switch ((Native.WM)message) {
					case Native.WM.ThemeChanged:
					case Native.WM.DwmCompositionChanged:
						// The check is deferred until the current message is done. Force
						// re-applies glass even when IsActive already matches IsEnabled.
						this.windowSource.Dispatcher.DeferredInvoke(() => this.CheckGlassState(true));
						// The message is left unhandled so WPF and any other hooks still receive
						// it.
						handled = false;
						break;
					default:
						handled = false;
						break;
				}
				return IntPtr.Zero;
			}

			private void windowSource_Disposed(object sender, EventArgs e) {
				this.AttachToWindowSource(null);
				// Once the source is gone, there is no window left to carry glass.
				Glass.SetIsActive(this.obj, false);
			}

			public void Dispose() {
				var wnd = (this.obj as Window);
				if (wnd != null) {
					wnd.SourceInitialized -= this.wnd_SourceInitialized;
				}

				var pop = (this.obj as System.Windows.Controls.Primitives.Popup);
				if (pop != null) {
					pop.Opened -= this.pop_Opened;
				}

				var customWnd = (this.obj as ICustomWindow);
				if (customWnd != null) {
					customWnd.SourceInitialized -= this.cwnd_SourceInitialized;
				}

				// Glass must be turned off before detaching, because EnableGlass reads
				// windowSource; without a source there is no glass to turn off.
				if (this.windowSource != null) {
					this.EnableGlass(false);
				}

				this.AttachToWindowSource(null);
				this.obj = null;
			}


			public void HandleMarginsChanged() {
				if (Glass.GetIsActive(this.obj)) {
					this.EnableGlass(true);
				}
			}

			public void HandleBlurBehindChanged() {
				if (Glass.GetIsActive(this.obj)) {
					this.EnableGlass(true);
				}
			}

			public void HandleThemePropertyChanged() {
				if (!IsDwmEnabled()) {
					return;
				}

				var suppressCaption = Glass.GetSuppressCaption(this.obj);
				var suppressIcon = Glass.GetSuppressIcon(this.obj);

				// The mask covers both options, so a property set back to false turns that part
				// back on. Flags are set only for the parts being suppressed.
				var mask = Native.WTNCA.NoDrawCaption | Native.WTNCA.NoDrawIcon;
				var options = new Native.WTA_OPTIONS {
					dwMask = mask
				};

				if (suppressCaption) {
					options.dwFlags |= Native.WTNCA.NoDrawCaption;
				}
				if (suppressIcon) {
					options.dwFlags |= Native.WTNCA.NoDrawIcon;
				}

				// The last argument is the size of the options struct, which is two 32-bit fields
				// (8 bytes).
				Native.SetWindowThemeAttribute(this.windowSource.Handle, Native.WINDOWTHEMEATTRIBUTETYPE.NonClient, ref options, 8);
			}

			private void CheckGlassState(Boolean force) {
				// Nothing can be applied until a window handle exists. Each source handler calls
				// this again once one does.
				if (this.windowSource == null) {
					return;
				}

				if (!IsDwmEnabled()) {
					Glass.SetIsActive(this.obj, false);
					return;
				}

				var isActive = Glass.GetIsActive(this.obj);
				var isEnabled = Glass.GetIsEnabled(this.obj);

				// Without force, glass is changed only when the applied state differs from the
				// requested one.
				if (force || (isActive != isEnabled)) {
					this.EnableGlass(isEnabled);
				}

				this.HandleThemePropertyChanged();
			}

			private void EnableGlass(Boolean enable) {
				try {
					var target = this.windowSource.CompositionTarget;
					var hwnd = this.windowSource.Handle;

					if (enable) {
						var margins = Glass.GetMargins(this.obj);
						var enableBlurBehind = Glass.GetEnableBlurBehind(this.obj);

						// A transparent background lets the extended frame show through the client
						// area. Disabling glass restores opaque black.
						target.BackgroundColor = Color.FromArgb(0, 0, 0, 0);

						Native.DwmMargins m;
						// Any negative margin turns the whole window into glass, by passing -1 on
						// every side.
						if (margins.Left < 0.0 ||
							margins.Right < 0.0 ||
							margins.Bottom < 0.0 ||
							margins.Top < 0.0) {
							m.Left = m.Top = m.Right = m.Bottom = -1;
						} else {
							var topLeft = new Point(margins.Left, margins.Top);
							var bottomRight = new Point(margins.Right, margins.Bottom);

							// Margins are in device-independent units, but DWM takes pixels. At
							// 144 DPI, a margin of 5 becomes 7.5, and Ceiling rounds it up to 8.
							topLeft = target.TransformToDevice.Transform(topLeft);
							bottomRight = target.TransformToDevice.Transform(bottomRight);

							m.Left = (Int32)Math.Ceiling(topLeft.X);
							m.Top = (Int32)Math.Ceiling(topLeft.Y);
							m.Right = (Int32)Math.Ceiling(bottomRight.X);
							m.Bottom = (Int32)Math.Ceiling(bottomRight.Y);
						}
						Native.DwmExtendFrameIntoClientArea(hwnd, ref m);

						var blurBehind = new Native.DwmBlurBehind {
							Flags = Native.BlurBehindFlags.Enable | Native.BlurBehindFlags.TransitionOnMaximized,
							Enable = enableBlurBehind,
							TransitionOnMaximized = true
						};
						Native.DwmEnableBlurBehindWindow(hwnd, ref blurBehind);
					} else {
						target.BackgroundColor = Color.FromArgb(255, 0, 0, 0);

						var margins = new Native.DwmMargins { Left = 0, Right = 0, Top = 0, Bottom = 0 };
						Native.DwmExtendFrameIntoClientArea(hwnd, ref margins);

						var blurBehind = new Native.DwmBlurBehind {
							Flags = Native.BlurBehindFlags.Enable,
							Enable = false
						};
						Native.DwmEnableBlurBehindWindow(hwnd, ref blurBehind);
					}

					// IsActive is set only after every native call has returned without throwing.
					Glass.SetIsActive(this.obj, enable);
				} catch (DllNotFoundException) {
					// If the DWM library is missing, glass is left marked inactive.
					Glass.SetIsActive(this.obj, false);
				}
			}
		}
	}
}
