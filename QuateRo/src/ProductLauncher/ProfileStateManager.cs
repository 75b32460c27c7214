/*
 * Follows a sign-in listener and, on this object's dispatcher, builds or tears down a per-profile
 * configuration and product manager. The listener callbacks only record the reported profile in
 * signInProfile and pass HandleSignedIn or HandleSignedOut to DispatcherHelpers.DeferredInvoke.
 * When a handler runs, it compares signInProfile with Products.Profile and skips work that later
 * callbacks have made stale. Sign-in loads the profile's config file, attaches a ConfigSaver, then
 * creates and starts a ProductManager seeded with the saved upload setting, and raises Loaded.
 * Sign-out raises Unloading, stops the manager, detaches the config saver, and raises Unloaded.
 */
namespace QuateRo.ProductLauncher
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Windows.Threading;
    using QuateRo.Store;

    /// <summary>
    /// Manages the state of the profile (if signed-in), its configuration and the product manager.
    /// </summary>
    public sealed class ProfileStateManager : DispatcherObject, SignInState.IListener, INotifyPropertyChanged
    {
        /// <summary>
        /// Root element name of the profile configuration file.
        /// </summary>
        public const string ProfileConfigRoot = "ProfileConfig";

        /// <summary>
        /// Latest profile reported by the listener callbacks, with null meaning signed out. It is
        /// set at once, before the handler is deferred, so a handler reads whatever value holds
        /// when it finally runs.
        /// </summary>
        private Profile signInProfile;
        /// <summary>
        /// Set in InitProfileConfig and cleared in ShutdownProfileConfig; null while no profile
        /// config is attached.
        /// </summary>
        private ConfigSaver profileConfigSaver;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProfileStateManager"/> class.
        /// </summary>
        /// <param name="signInState">The sign-in state to listen to.</param>
        public ProfileStateManager(SignInState signInState)
        {
            if (signInState == null)
            {
                throw new ArgumentNullException("signInState");
            }

            this.SignInState = signInState;
            // From this point the IListener callbacks below may be invoked.
            signInState.RegisterListener(this);
        }

        /// <summary>
        /// Gets the sign-in state.
        /// </summary>
        public SignInState SignInState
        {
            get;
            private set;
        }

        private Application App
        {
            get { return Application.Current; }
        }

        private void HandleSignedIn()
        {
            Profile profile = this.signInProfile;
            // Example: sign in A, out, in A again before any handler runs. HandleSignedOut sees A
            // still owning Products and returns, and this check then returns because
            // Products.Profile is already A.
            if (profile == null || (this.Products != null && this.Products.Profile == profile))
            {
                return;
            }

            Trace.Info(Trace.Run, "Signed in as {0} ({1}).", profile.Name, profile.ID);

            // Must precede LoadProductManagerSettings, which reads the LocalConfig this assigns to
            // the profile.
            InitProfileConfig(profile);

            Trace.Info(Trace.Run, "Initializing product manager.");
            ProductManager productManager = new ProductManager(profile, this.App.ProductCachePath);
            productManager.SetSingleProductMode(this.App.ActiveProductID, this.App.IsBetaProduct);
            productManager.StorageManager.UpdateConfiguration(this.App.CreateStorageConfiguration());
            // Subscribed before the settings load, so if the manager raises PropertyChanged when
            // AllowUploading is assigned, the loaded value is written back to config.
            productManager.PropertyChanged += this.Products_PropertyChanged;
            LoadProductManagerSettings(productManager);
            productManager.Start();

            // Assigned only after Start, so the duplicate checks in both handlers treat the
            // profile as loaded only from here on.
            this.Products = productManager;

            if (this.Loaded != null)
            {
                this.Loaded(this, EventArgs.Empty);
            }
        }

        private void HandleSignedOut()
        {
            // Signed in again with the same profile before this ran.
            if (this.signInProfile != null && this.Products != null && this.Products.Profile == this.signInProfile)
            {
                return;
            }

            // Raised while Products and the profile config are still in place, so handlers can
            // read them one last time.
            if (this.Unloading != null)
            {
                this.Unloading(this, EventArgs.Empty);
            }

            if (this.Products != null)
            {
                Trace.Verbose(Trace.Run, "Stopping product manager.");
                // Unsubscribed before Stop, so any AllowUploading change raised during stopping is
                // not written to config.
                this.Products.PropertyChanged -= this.Products_PropertyChanged;
                this.Products.Stop();
                this.Products = null;
            }

            // Runs even when no manager existed; it returns early if no config saver is attached.
            ShutdownProfileConfig();

            if (this.Unloaded != null)
            {
                this.Unloaded(this, EventArgs.Empty);
            }
        }

        #region loaded, unloading, unloaded

        /// <summary>
        /// Raised when profile configuration is loaded.
        /// </summary>
        public event EventHandler Loaded;

        /// <summary>
        /// Raised just before profile configuration will unload.
        /// </summary>
        public event EventHandler Unloading;

        /// <summary>
        /// Raised when profile configuration unloads.
        /// </summary>
        public event EventHandler Unloaded;

        #endregion

        /// <summary>
        /// Gets the product manager.
        /// </summary>
        public ProductManager Products
        {
            get;
            private set;
        }

        private void Products_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Only AllowUploading is persisted; every other property name is ignored.
                case "AllowUploading":
                    SaveProductManagerSettings((ProductManager)sender);
                    break;
            }
        }

        private void SaveProductManagerSettings(ProductManager productManager)
        {
            // Stored under the key UseTurboMode, not under the property name, in the config of
            // the manager's own profile (the sign-in field may already have moved on).
            productManager.Profile.LocalConfig.SetValue("Launcher", "UseTurboMode", productManager.AllowUploading);
        }

        private void LoadProductManagerSettings(ProductManager productManager)
        {
            // Falls back to true when the Launcher section has no UseTurboMode value, as with a
            // new or just-deleted config file.
            productManager.AllowUploading = this.signInProfile.LocalConfig.GetValueOrDefault("Launcher", "UseTurboMode", true);
        }

        private void InitProfileConfig(Profile profile)
        {
            string configPath = this.App.GetProfileSettingsPath(profile);
            ConfigCache config;

            // A missing file quietly gives an empty cache. Any other load failure is logged, the
            // file is deleted with delete errors swallowed, and an empty cache is used instead.
            try
            {
                config = ConfigCache.Load(configPath);
            }
            catch (FileNotFoundException)
            {
                config = new ConfigCache();
            }
            catch (Exception ex)
            {
                Trace.Warning(Trace.Run, ex, "Failed loading profile configuration file.");
                try
                {
                    File.Delete(configPath);
                }
                catch
                {
                }
                config = new ConfigCache();
            }

            // The profile's LocalConfig is the same cache the saver below is given, so values set
            // through the profile reach that saver.
            profile.LocalConfig = config;

            this.profileConfigSaver = new ConfigSaver(config, configPath, ProfileConfigRoot);
            this.profileConfigSaver.Attach();
        }

        private void ShutdownProfileConfig()
        {
            if (this.profileConfigSaver == null)
            {
                return;
            }

            try
            {
                // Detach(true) is tried first. If it throws, the error is logged and Detach(false)
                // is called, and the field is cleared in either case.
                this.profileConfigSaver.Detach(true);
            }
            catch (Exception ex)
            {
                Trace.Error(Trace.Run, ex, "Couldn't save profile config on shutdown, abandoned trying.");
                this.profileConfigSaver.Detach(false);
            }
            this.profileConfigSaver = null;
        }

        #region SignInState.IListener Members

        void SignInState.IListener.OnCredentialsChanged()
        {
            // N/C.
        }

        void SignInState.IListener.OnIsSigningInChanged()
        {
            // N/C.
        }

        void SignInState.IListener.OnSignedIn(Profile newProfile)
        {
            // Don't do anything if this is a redundant call.
            if (this.signInProfile == newProfile)
            {
                return;
            }

            // Recorded synchronously, so a sign-out that arrives before HandleSignedIn runs makes
            // that handler return at its null check.
            this.signInProfile = newProfile;

            DispatcherHelpers.DeferredInvoke(this.Dispatcher, this.HandleSignedIn);
        }

        void SignInState.IListener.OnSignedOut()
        {
            // Don't do anything if this is a redundant call.
            if (this.signInProfile == null)
            {
                return;
            }

            // Cleared at once, so a new sign-in before HandleSignedOut runs is not mistaken for a
            // redundant call, and the deferred handlers resolve the order between them.
            this.signInProfile = null;

            DispatcherHelpers.DeferredInvoke(this.Dispatcher, this.HandleSignedOut);
        }

        void SignInState.IListener.OnSignInAttemptFailed(Exception ex)
        {
            // N/C.
        }

        #endregion

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised when property of this object changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        #endregion
    }
}
