/*
 * Keeps a CloseToNotificationArea flag in step, both ways, with the
 * "Interface"/"CloseToNotificationArea" entry in the current product manager's profile local
 * config. Setting the flag writes the entry, and a config change re-reads it. Swapping managers
 * moves the config subscription and reloads the flag, which defaults to true. The view also shows
 * the application version and starts the admin task and the build-log overlay.
 */
using System;
using System.Windows;
using QuateRo.Launcher.UI.Overlays;
using QuateRo.Store;

namespace QuateRo.Launcher.UI.Views {
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : PlayerView {
        /// <summary>
        /// The default of true matches the fallback used when reading config, so the flag is true
        /// both before a manager is set and when the entry is missing.
        /// </summary>
        public static readonly DependencyProperty CloseToNotificationAreaProperty = DependencyProperty.Register("CloseToNotificationArea", typeof(bool), typeof(Settings), new UIPropertyMetadata(true, HandleCloseToNotificationAreaChanged));
        #region Constructor(s)
        public Settings() {
            InitializeComponent();
        }
        #endregion
        #region Property change callbacks
        private static void HandleCloseToNotificationAreaChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            // The callback is static, so it fetches the manager from the sender; with no manager
            // the new value lives only on the control.
            var manager = (ProductManager)sender.GetValue(ProductManagerProperty);
            if(manager != null) {
                manager.Profile.LocalConfig.SetValue("Interface", "CloseToNotificationArea", (bool)e.NewValue);
            }
        }
        #endregion
        #region Event handlers
        protected override void OnProductManagerChanged(DependencyPropertyChangedEventArgs e) {
            base.OnProductManagerChanged(e);
            var oldManager = (ProductManager)e.OldValue;
            if(oldManager != null) {
                // Unhooking the old cache stops its later changes from overwriting this view's
                // flag.
                oldManager.Profile.LocalConfig.GroupValueChanged -= LocalConfig_GroupValueChanged;
            }

            var newManager = (ProductManager)e.NewValue;
            if(newManager != null) {
                SetValue(CloseToNotificationAreaProperty, newManager.Profile.LocalConfig.GetValueOrDefault<bool>("Interface", "CloseToNotificationArea", true));
                newManager.Profile.LocalConfig.GroupValueChanged += LocalConfig_GroupValueChanged;
            }
        }
        /// <summary>
        /// This fires for any cached value, not just this key, so it re-reads the one entry; WPF
        /// skips the change callback when the value is equal, so unrelated changes write nothing
        /// back.
        /// </summary>
        void LocalConfig_GroupValueChanged(object sender, ConfigValueChangedEventArgs e) {
            var cache = (ConfigCache)sender;
            SetValue(CloseToNotificationAreaProperty, cache.GetValueOrDefault<bool>("Interface", "CloseToNotificationArea", true));
        }
        private void manageInstallLocs_Click(object sender, RoutedEventArgs e) {
            App.Current.SuspendAndRunAdminTask("/configure");
        }
        private void Version_Click(object sender, RoutedEventArgs e) {
            OpenOverlay(new BuildLogOverlay());
        }
        #endregion
        #region Properties
        public Version ApplicationVersion {
            get { return App.Current.Version; }
        }

        public bool CloseToNotificationArea {
            get { return (bool)GetValue(CloseToNotificationAreaProperty); }
            set { SetValue(CloseToNotificationAreaProperty, value); }
        }
        #endregion
    }
}
