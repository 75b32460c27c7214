/*
 * Lets elements inside a window answer the window's non-client hit test. Marking an element with a
 * NonClientHitRegion other than Client attaches a per-window HitTestManager, which is stored on
 * the window in a read-only attached property and counts one reference per mark. The manager hooks
 * the window's HwndSource; on each WM_NCHITTEST it hit tests the window's visual tree at the
 * cursor and returns the region set on the topmost visual hit. Unmarking lowers the count, and the
 * last unmark removes the hook and the stored manager.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;

namespace QuateRo.UI
{
    public sealed class NcHitTest
    {
        /// <summary>
        /// Client is the default; only changes to or from Client attach or detach a manager.
        /// </summary>
        public static readonly DependencyProperty NonClientHitRegionProperty =
            DependencyProperty.RegisterAttached("NonClientHitRegion", typeof(NonClientHitRegion), typeof(NcHitTest),
            new UIPropertyMetadata(NonClientHitRegion.Client, OnNonClientHitRegionChanged));

        [AttachedPropertyBrowsableForChildren]
        public static NonClientHitRegion GetNonClientHitRegion(DependencyObject obj) {
            return (NonClientHitRegion)obj.GetValue(NonClientHitRegionProperty);
        }

        [AttachedPropertyBrowsableForChildren]
        public static void SetNonClientHitRegion(DependencyObject obj, NonClientHitRegion value) {
            obj.SetValue(NonClientHitRegionProperty, value);
        }

        private static void OnNonClientHitRegionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
            var wasNormal = (NonClientHitRegion)e.OldValue == NonClientHitRegion.Client;
            var isNormal = (NonClientHitRegion)e.NewValue == NonClientHitRegion.Client;
            // Example: Client to A attaches once, A to B changes nothing, and B to Client detaches
            // once, keeping the window's count balanced.
            if (wasNormal == isNormal) {
                return;
            }

            if (isNormal) {
                HitTestManager.DetachManager(obj);
            }
            else {
                HitTestManager.AttachManager(obj);
            }
        }

        private sealed class HitTestManager : IDisposable
        {
            public static void AttachManager(DependencyObject obj) {
                var window = obj as Window;
                if (window == null) {
                    window = Window.GetWindow(obj);
                }

                // An element that is not yet in a window attaches once it is loaded into one.
                if (window == null) {
                    var element = obj as FrameworkElement;
                    if (element != null) {
                        // Hooked once, however often the mark changes before the load.
                        element.Loaded -= AttachWhenLoaded;
                        element.Loaded += AttachWhenLoaded;
                    }
                    return;
                }

                // One manager per window: a stored one is reused, and a new one is created only
                // when none is stored.
                var mgr = (HitTestManager)window.GetValue(HitTestManagerAttachmentKey.DependencyProperty);
                if (mgr == null) {
                    mgr = new HitTestManager(window);
                }
                // Each attach adds one reference; the window hook is installed only on the first.
                mgr.Attach();
            }

            private static void AttachWhenLoaded(object sender, RoutedEventArgs e) {
                var element = (FrameworkElement)sender;
                element.Loaded -= AttachWhenLoaded;
                // Unmarked again before it loaded: nothing to attach.
                if (GetNonClientHitRegion(element) != NonClientHitRegion.Client) {
                    AttachManager(element);
                }
            }

            /// <summary>
            /// An element outside any window, or a window with no manager, has nothing to release.
            /// </summary>
            public static void DetachManager(DependencyObject obj) {
                var window = Window.GetWindow(obj);
                if (window == null) {
                    return;
                }

                var mgr = (HitTestManager)window.GetValue(HitTestManagerAttachmentKey.DependencyProperty);
                if (mgr == null) {
                    return;
                }
                mgr.Detach();
            }

            private static readonly DependencyPropertyKey HitTestManagerAttachmentKey =
                DependencyProperty.RegisterAttachedReadOnly("HitTestManagerAttachment", typeof(HitTestManager),
                                                            typeof(NcHitTest), new PropertyMetadata(null));

            private Window target;
            private HwndSource windowSource;
            /// <summary>
            /// Number of current attaches. Two marked elements give 2; unmarking one leaves the
            /// hook in place, and unmarking the second reaches 0 and disposes.
            /// </summary>
            private int refcount;

            private HitTestManager(Window target) { this.target = target; }

            private void Attach() {
                if (target == null) { return; }
                // Stored on every attach so that AttachManager finds this instance for the window.
                target.SetValue(HitTestManagerAttachmentKey, this);

                refcount++;
                if (refcount == 1) {
                    target.SourceInitialized += target_SourceInitialized;
                    // If the handle already exists, SourceInitialized has fired, so the hook is
                    // installed directly.
                    if (new WindowInteropHelper(target).Handle != IntPtr.Zero)
                    {
                        target_SourceInitialized(target, EventArgs.Empty);
                    }
                }
            }

            private void Detach() {
                if (target == null) { return; }

                refcount--;
                if (refcount == 0) {
                    Dispose();
                }
            }

            public void Dispose() {
                if (target == null) { return; }

                target.SourceInitialized -= target_SourceInitialized;

                if (windowSource != null) {
                    windowSource.RemoveHook(WndProc);
                    windowSource = null;
                }

                // With the stored manager and target cleared, a later attach builds a fresh
                // manager, and further Attach or Detach calls on this instance do nothing.
                target.ClearValue(HitTestManagerAttachmentKey);
                target = null;
            }

            private void target_SourceInitialized(object sender, EventArgs e) {
                var window = sender as Window;
                if (window == null) {
                    return;
                }
                // A handler left on a window this manager no longer targets removes itself.
                if (target != window) {
                    window.SourceInitialized -= target_SourceInitialized;
                    return;
                }

                // The same source is left hooked once; a different source replaces the previous
                // hook.
                var newWindowSource = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                if (windowSource != null) {
                    if (newWindowSource == windowSource) {
                        return;
                    }

                    windowSource.RemoveHook(WndProc);
                }

                windowSource = newWindowSource;
                if (windowSource != null) {
                    windowSource.AddHook(WndProc);
                }
            }

            IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
                IntPtr ret;

                // Only WM_NCHITTEST is answered; every other message passes on unhandled with a
                // zero result.
                var wm = (Native.WM)msg;
                switch (wm) {
                    case Native.WM.NcHitTest:
                        handled = OnWmNcHitTest(hwnd, lParam, out ret);
                        return ret;
                    default:
                        handled = false;
                        return IntPtr.Zero;
                }
            }

            /// <summary>
            /// Returns false when nothing under the point is hit, so the window's default
            /// non-client handling applies.
            /// </summary>
            bool OnWmNcHitTest(IntPtr hwnd, IntPtr lParam, out IntPtr ret) {
                ret = (IntPtr)0;

                // Get where user clicked
                var point = Native.LParamToPoint(lParam);
                // Convert from screen to client coordinates
                point = Native.ScreenToClient(hwnd, point);
                // Convert from device unit to logical coordinates
                point = UiHelpers.ToLogicalCoords(windowSource, point);

                // Set by the first result only; HitTestResultBehavior.Stop ends the test at the
                // topmost visual hit.
                IntPtr? hitRegion = null;

                // Perform a new hit testing only on this window 
                var p = new PointHitTestParameters(point);
                VisualTreeHelper.HitTest(target, FilterHitTestVisibility, (hit) => {
                    // Reads the mark on the exact visual hit, since the property is not inherited,
                    // so an unmarked visual reports Client. The enum's integer value becomes the
                    // message result.
                    hitRegion = (IntPtr)(int)NcHitTest.GetNonClientHitRegion(hit.VisualHit);
                    return HitTestResultBehavior.Stop;
                }, p);

                if (hitRegion == null) { return false; }

                ret = hitRegion.Value;

                return true;
            }

            /// <summary>
            /// An element with IsHitTestVisible false is skipped along with its whole subtree, so
            /// it never decides the region.
            /// </summary>
            private HitTestFilterBehavior FilterHitTestVisibility(DependencyObject o) {
                if (!(bool)o.GetValue(UIElement.IsHitTestVisibleProperty)) {
                    return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
                }
                return HitTestFilterBehavior.Continue;
            }
        }
    }
}
