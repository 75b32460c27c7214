/*
 * Runs the launcher's WPF application lifetime. Startup goes through three early-exit modes in
 * order: finishing an update, the "/configure" storage setup, and handing off to an already
 * running instance. Only after those does it build local folders, global and storage
 * configuration, the updater and the sign-in state, and then ask for the main window. Sign-in and
 * profile events then drive the rest: ShowMainWindow returns null until a profile is loaded, and
 * ProfileState_Loaded calls it again once the profile is ready. Product launches requested on the
 * command line are queued in deferredLaunchIds until the profile's products exist.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using QuateRo.Launcher.UI;
using QuateRo.Launcher.UI.Dialogs;
using QuateRo.Messaging;
using QuateRo.Storage;
using QuateRo.Store;
using QuateRo.SystemInfo;
using Microsoft.Win32;

namespace QuateRo.Launcher
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Hides Application.Current with a typed version, so callers can reach launcher members
        /// without casting.
        /// </summary>
        public static new App Current { get { return (App)Application.Current; } }

        /// <summary>
        /// Name shared by the instance gate and the updater, so separate launcher processes can
        /// find the same running instance.
        /// </summary>
        private const string InstanceId = "QuateRo-Launcher";
        public const string AppData_ProfilesSubPath = "Profiles";
        public const string AppData_ProfileSettingsSubPath = "Profiles\\Settings";

        private DateTime startTime;

        internal NotificationService NotificationService { get; private set; }

        internal Configuration StorageConfig { get; private set; }

        /// <summary>
        /// Set once something asks for the main window. ProfileState_Loaded reads it to decide
        /// whether to open the main window after sign-in completes.
        /// </summary>
        private bool showMainUI = false;
        private TrayIcon trayIcon;
        /// <summary>
        /// Makes sure unfinished downloads are resumed only the first time the main window is shown
        /// in this process; nothing here resets it.
        /// </summary>
        private bool hasAutoResumed;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            startTime = DateTime.Now;
            InitSettingsPaths(@"QuateRo\Player");
            SetupTraceLogger();
            Trace.Info(Trace.Run, "Launcher version {0} starting up\nArgs: {1}\nIsAdmin: {2}",
                       Version, IoHelpers.AggregateCommandLine(e.Args), IsRunningAsAdmin);
            // With explicit shutdown, closing the last window does not end the process. Every exit
            // path below, and window_Closed, must call Shutdown itself.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            if (ApplicationUpdater.CheckUpdateArgs(e.Args, InstanceId))
            {
                //  Don't do normal initialization in this case, just shut down
                Trace.Info(Trace.Run, "Upgrade complete, shutting down.");
                Shutdown(0);
                return;
            }

            // A non-null value means the process ran only as a storage configuration task, and the
            // value becomes its exit code.
            int? config = CheckStorageConfigurationArgs(e.Args);
            if (config != null)
            {
                //  Don't do normal initialization in this case, just shut down
                Trace.Info(Trace.Run, "Configuration complete, shutting down.");
                Shutdown(config.Value);
                return;
            }

            // Must run before any UI or profile setup, so a second launcher hands its arguments to
            // the main instance and exits without touching shared state.
            int? result = CheckInstanceGating(e.Args);
            if (result != null)
            {
                //  Don't do normal initialization in this case, just shut down
                Trace.Info(Trace.Run, "Another instance is live, shutting down.");
                Shutdown(result.Value);
                return;
            }

            NotificationService = new NotificationService();
            try
            {
                // The launcher cannot run without its local data folders, so a failure here ends
                // the process with exit code 0.
                InitLocalSettingsPaths();
            }
            catch (Exception ex)
            {
                Trace.Error(Trace.Run, ex, "Quatero AppData folder does not exist, failed to recreate folder");
                Shutdown(0);
                return;
            }
            InitGlobalConfig();
            // Null means no storage location could be set up, either because the user declined the
            // configuration dialog or because the admin task failed.
            StorageConfig = InitializeStorageConfiguration();
            if (StorageConfig == null)
            {
                //  Don't do normal initialization in this case, just shut down
                Trace.Warning(Trace.Run, "No storage configuration, shutting down.");
                Shutdown(0);
                return;
            }
            if (!StorageManager.CheckConfiguredFolders(StorageConfig))
                Trace.Warning(Trace.Run, "One or more storage locations are invalid.");
            InitializeUpdater();

            // Must come before ShowMainWindow, which throws InvalidOperationException while
            // SignInState is null.
            InitSignInState();
            ShowMainWindow();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // ProfileState is null when startup ended early, for example in configure or hand-off
            // mode, so no exit message is sent then.
            if (ProfileState != null)
            {
                ProfileState.SendStatusMessage(new PlayerExitMessage()
                {
                    IsForRelaunch = IsRelaunching,
                    RunTime = DateTime.Now - startTime,
                });                
            }

            Trace.Info(Trace.Run, "Shutting down.");

            if (trayIcon != null)
                trayIcon.NotifyShuttingDown();

            SignInState signInState;
            try
            {
                // Reading SignInState can throw InvalidOperationException, for example when
                // startup never created it. That case is treated the same as having no sign-in
                // state.
                signInState = SignInState;
            }
            catch (InvalidOperationException)
            {
                signInState = null;
            }
            if (signInState != null)
            {
                if (signInState.IsSignedIn)
                    signInState.SignOut();
                // Pumps dispatcher messages until sign-out has unloaded the profile's products, so
                // the unload handlers finish before global config is shut down.
                DispatcherHelpers.RunModalLoopUntil(
                    () => ProfileState.Products == null);
            }

            ShutdownGlobalConfig();

            // Releasing the gate lets a later or relaunched instance become the main instance.
            Helpers.DisposeAndClear(ref instanceGate);

            RelaunchIfNeeded();

            Trace.Info(Trace.Run, "Shut down with exit code: {0}.", e.ApplicationExitCode);
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Reports the crash and logs it, but leaves e.Handled untouched, so WPF's default
            // handling of the exception still applies.
            if (ProfileState != null)
            {
                ProfileState.SendStatusMessage(new PlayerCrashingMessage(e.Exception)
                {
                    RunTime = DateTime.Now - startTime,
                });
            }
            Trace.Error(Trace.Run, e.Exception, "Unhandled dispatcher exception.");
        }


        

        private void CheckSystemInfo(Profile profile)
        {
            // Defaults to true, so system info is collected on the first run and then switched off
            // by the deferred step below.
            if (!GlobalConfig.GetValueOrDefault("System", "SendSystemInfo", true))
                return;

            var profileInfo = new SystemInfo.SystemInfo.PostProfileInfo(profile);
            // Collects the system profile on a separate STA thread so the UI thread is not
            // blocked. Failures are only logged at verbose level.
            var thread = new Thread(() =>
            {
                try
                {
                    var systemInfo = new SystemInfo.SystemInfo();
                    systemInfo.writeXml(profileInfo  );
                }
                catch (Exception ex)
                {
                    Trace.Verbose(Trace.Run, ex, "There was an error obtaining the system profile");
                    // Nothing to do.
                }
                // The flag is cleared on the dispatcher thread whether or not collection
                // succeeded, so a failed attempt is not retried on later sign-ins.
                DispatcherHelpers.DeferredInvoke(Dispatcher, () =>
                {
                    try
                    {
                        GlobalConfig.SetValue("System", "SendSystemInfo", false);
                    }
                    catch (Exception ex)
                    {
                        Trace.Verbose(Trace.Run, ex, "Error setting 'SendSystemInfo' to 'false'");
                    }
                });
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Handles the Closed event of sign-in windows. Because of explicit shutdown mode, closing
        /// the last open window has to end the process here.
        /// </summary>
        private void window_Closed(object sender, EventArgs e)
        {
            if (Windows.Count == 0)
                Shutdown(0);
        }


        /// <summary>
        /// Returns null instead of a window when the user is not signed in, which starts
        /// interactive sign-in, or when the profile's products are still loading. In both cases
        /// showMainUI stays true, so ProfileState_Loaded opens the window later. Callers must
        /// handle a null result.
        /// </summary>
        public MainWindow ShowMainWindow()
        {
            if (SignInState == null)
                throw new InvalidOperationException();

            showMainUI = true;

            //  Handle not being signed in first.
            if (!SignInState.IsSignedIn)
            {
                BeginInteractiveSignIn(honorAutoLogin: true);
                return null;
            }

            //  Wait for the profile to be ready before we launch anything.
            if (ProfileState.Products == null)
                return null;

            //  Resume any downloads that didn't complete last time.
            if (!hasAutoResumed)
            {
                ProfileState.Products.AutoResumeDownloads();
                hasAutoResumed = true;
            }

            //  If the tray icon has not been created yet, do so here.
            if (trayIcon == null)
                trayIcon = new TrayIcon(ProfileState.Products);

            // Reuses an existing main window. Only a newly created window is given the pending
            // update notice and handed to the tray icon.
            var window = FindMainWindow();
            if (window == null)
            {
                window = new MainWindow(ProfileState.Products);

                if (updater != null && updater.HasUpdate)
                    window.NotifyOfUpdate(updater.UpdateDescription);

                if (trayIcon != null)
                    trayIcon.NotifyCreatingMainWindow(window);
            }
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();

            return window;
        }
        
        public void CloseMainUI()
        {
            // Suppresses the tray icon's close notification, because the window is closed here on
            // purpose rather than by the user.
            if (trayIcon != null)
                trayIcon.SuppressCloseNotification();
            DestroyMainWindow();
            Helpers.DisposeAndClear(ref trayIcon);

            //  If there aren't any sign-in windows, don't leave ourselves running.
            if (FindSignInWindow() == null)
                showMainUI = false;
            if (!showMainUI)
                Shutdown();
        }

        /// <summary>
        /// Returns the first MainWindow among the application's open windows, or null if there is
        /// none.
        /// </summary>
        public MainWindow FindMainWindow()
        {
            foreach (var window in Windows)
            {
                var mainWindow = window as MainWindow;
                if (mainWindow != null)
                    return mainWindow;
            }
            return null;
        }

        private void DestroyMainWindow()
        {
            var window = FindMainWindow();
            if (window != null)
                window.Close();
        }


        public ProfileStateManager ProfileState { get; private set; }

        private void InitSignInState()
        {
            // The base class creates SignInState. ProfileState wraps it, so this order must hold.
            base.InitSignInState(null);
            ProfileState = new ProfileStateManager(SignInState);
            ProfileState.Loaded += ProfileState_Loaded;
            ProfileState.Unloading += ProfileState_Unloading;
            ProfileState.Unloaded += ProfileState_Unloaded;
        }

        /// <summary>
        /// Runs when a signed-in profile finishes loading. It shows the main window if one was
        /// requested, closes the sign-in window, runs queued command-line launches, and then starts
        /// the one-time system info collection.
        /// </summary>
        private void ProfileState_Loaded(object sender, EventArgs e)
        {
            if (showMainUI)
                ShowMainWindow();
            var signIn = FindSignInWindow();
            if (signIn != null)
                signIn.Close();

            DoDeferredProductLaunch();
            CheckSystemInfo(ProfileState.Products.Profile);
        }

        private void ProfileState_Unloading(object sender, EventArgs e)
        {
            //  We have to close the main wndow here (instead of just relying on sign-in
            //  to cause it to close) because the state the main window is in when
            //  someone signs out is invalid (it's extremely confusing to keep the
            //  main window open when you've just signed out and now you can't see any
            //  of your games! Ack!).
            CloseMainUI();
        }

        private void ProfileState_Unloaded(object sender, EventArgs e)
        {
            //  Destroy the tray icon. There will probably be a re-signin afterwards
            //  in which case it is recreated when the main window is shown again.
            Helpers.DisposeAndClear(ref trayIcon);
        }

        /// <summary>
        /// Returns the first SignIn window among the open windows, or null if there is none.
        /// </summary>
        private SignIn FindSignInWindow()
        {
            foreach (var window in Windows)
            {
                var signIn = window as SignIn;
                if (signIn != null)
                    return signIn;
            }
            return null;
        }

        private void BeginInteractiveSignIn(bool honorAutoLogin)
        {
            // Must run on the dispatcher thread, because it creates and shows windows.
            VerifyAccess();

            if (SignInState == null)
                throw new InvalidOperationException();
            if (SignInState.IsSignedIn)
                return;

            var signIn = FindSignInWindow();
            // Only one sign-in window is kept. A repeated request just updates its auto-login flag
            // and brings it to the front.
            if (signIn != null)
            {
                signIn.HonorSignIn = honorAutoLogin;
                signIn.Activate();
                return;
            }

            signIn = new SignIn()
            {
                HonorSignIn = honorAutoLogin,
            };
            // Subscribing to Closed lets the process shut down if the user closes the sign-in
            // window with nothing else open.
            signIn.Closed += window_Closed;
            signIn.Show();
        }

        public void ReturnToLoginScreen(bool forgetCredentials = false)
        {
            // Stored credentials are destroyed right away, but the sign-out and the new sign-in
            // window are deferred to the dispatcher.
            if (forgetCredentials)
                QuateRo.SignInState.DestroyLoginCredentials();
            
            DispatcherHelpers.DeferredInvoke(Dispatcher,() =>
            {
                if (SignInState == null)
                    return;

                SignInState.SignOut();

                if (forgetCredentials)
                    SignInState.ForgetCredentials();
                    
                BeginInteractiveSignIn(honorAutoLogin: false);
            });
        }

        /// <summary>
        /// Lets an offline profile try to reach the server without signing out. It uses a separate
        /// SignInState for the profile's login name, so the current session stays in place if the
        /// attempt fails.
        /// </summary>
        public void TrySigningInFromOfflineMode()
        {
            if (ProfileState == null || ProfileState.Products == null)
                throw new InvalidOperationException();

            var profile = ProfileState.Products.Profile;
            if (!profile.IsOfflineProfile)
                return;

            var signInState = new SignInState(profile.LoginName, null, true);
            signInState.AutoSignin = true;
            var dialog = new SignIn(signInState);
            // Closing the modal dialog with true as soon as any profile is signed in ends
            // ShowDialog below.
            signInState.SignedInProfileChanged += (s, e) =>
            {
                var newProfile = e.NewValue as Profile;
                if (newProfile != null)
                    dialog.DialogResult = true;
            };
            dialog.ShowDialog();

            // Only an online profile replaces the data of the current offline profile. An offline
            // or missing result leaves it unchanged.
            if (signInState.SignedInProfile != null && !signInState.SignedInProfile.IsOfflineProfile)
                profile.UpdateToNewSnapshot(signInState.SignedInProfile);
        }


        #region Machine Configuration

        /// <summary>
        /// Per-user local application data folder with a QuateRo\Player subfolder, for example
        /// %LOCALAPPDATA%\QuateRo\Player.
        /// </summary>
        internal string OurAppDataPath
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(path, @"QuateRo\Player");
            }
        }

        internal string ProductCachePath { get { return Path.Combine(Current.OurAppDataPath, "Cache"); } }

        private void InitLocalSettingsPaths()
        {
            var appData = OurAppDataPath;
            // Directory.CreateDirectory also creates any missing parent folders and does nothing
            // when the folder already exists, so this is safe to repeat on every start.
            Directory.CreateDirectory(appData);
            Directory.CreateDirectory(Path.Combine(appData, AppData_ProfilesSubPath));
            Directory.CreateDirectory(Path.Combine(appData, AppData_ProfileSettingsSubPath));
        }

        #endregion


        #region Instance Gating

        /// <summary>
        /// Returns 0 when this process should exit because another instance is the main one, and
        /// null when this process is the main instance. The gate is kept in a field until
        /// Application_Exit disposes it.
        /// </summary>
        private int? CheckInstanceGating(string[] args)
        {
            instanceGate = new AppInstanceGate(InstanceId);
            instanceGate.Activate += instanceGate_Activate;
            instanceGate.Shutdown += instanceGate_Shutdown;
            if (!instanceGate.IsMainInstance)
            {
                Trace.Verbose(Trace.Run, "Another instance is live.");
                // If the main instance belongs to the same user, this process forwards its
                // arguments to it. If it belongs to another user, nothing can be handed over, so
                // the user is only told to close it.
                if (instanceGate.LocalUser == instanceGate.MainUser)
                {
                    Trace.Verbose(Trace.Run, "Instance is local, transferring control.");
                    instanceGate.ActivateMainInstance(args);
                    return 0;
                }
                Trace.Verbose(Trace.Run, "Instance is in another account.");
                MessageBox.Show(
                    "A copy of the QuateRo Launcher is currently running on another user's account. " +
                        "Shut it down and restart this launcher to continue.",
                    "QuateRo", MessageBoxButton.OK, MessageBoxImage.Error);
                return 0;
            }
            // The result is ignored here: at startup no profile is loaded yet, so a launch request
            // is queued for ProfileState_Loaded.
            CheckInteractiveArgs(args);
            return null;
        }

        private void instanceGate_Shutdown(object sender, EventArgs e)
        {
            // The gate's event is marshalled onto the dispatcher so that Shutdown runs on the UI
            // thread.
            DispatcherHelpers.DeferredInvoke(Dispatcher, Shutdown);
        }

        /// <summary>
        /// Handles arguments forwarded by a second launcher. If they start a product, no window is
        /// shown; otherwise the main window is brought up.
        /// </summary>
        private void instanceGate_Activate(object sender, ActivateEventArgs e)
        {
            if (CheckInteractiveArgs(e.Args))
                return;

            DispatcherHelpers.DeferredInvoke(Dispatcher, () =>
            {
                ShowMainWindow();
            });
        }

        private bool CheckInteractiveArgs(string[] args)
        {
            // Only the form "/launch-game <id>" with exactly two arguments is recognised. Anything
            // else, including an unparsable id, returns false.
            if (args.Length != 2)
                return false;
            switch (args[0])
            {
                case "/launch-game":
                {
                    ProductID id;
                    if (!ProductID.TryParse(args[1], out id))
                        break;
                    return LaunchProduct(id);
                }
            }
            return false;
        }

        private bool LaunchProduct(ProductID id)
        {
            // Can be reached from the instance gate's event, so the call re-runs itself
            // synchronously on the dispatcher thread and returns that result.
            if (Dispatcher.Thread != Thread.CurrentThread)
            {
                return (bool)Dispatcher.Invoke(new Func<ProductID, bool>(LaunchProduct), id);
            }

            // Returns false and keeps the id in the queue until the profile and its catalog
            // contain the product. DoDeferredProductLaunch retries it after the next profile load.
            if (ProfileState == null || ProfileState.Products == null)
            {
                //  Add it to the list of deferred items. It'll be picked up when
                //  there's something valid to be done with it.
                deferredLaunchIds.Add(id);
                return false;
            }

            Product product;
            if (!ProfileState.Products.Products.TryGetValue(id, out product))
            {
                //  Product not ready yet, may still be refreshing the catalog.
                deferredLaunchIds.Add(id);
                return false;
            }
            //  Remove it in case this is a deferred command.
            deferredLaunchIds.Remove(id);

            try
            {
                // When the product cannot be launched directly, its details page is shown instead,
                // and this still counts as handled and returns true.
                if (!ProfileState.Products.LaunchProduct(product))
                {
                    var window = ShowMainWindow();
                    window.SwitchToGameDetails(product);
                }
                return true;
            }
            catch (Exception ex)
            {
                // By this point the id has already been removed from the queue, so a failed launch
                // is not retried.
                Trace.Warning(Trace.Run, ex, "Failed to launch product from command line.");
                return false;
            }
        }

        private bool DoDeferredProductLaunch()
        {
            if (deferredLaunchIds.Count == 0)
                return false;

            bool ret = false;
            // Iterates over a copy because LaunchProduct adds and removes ids in
            // deferredLaunchIds, and changing a HashSet while enumerating it throws.
            foreach (var id in new HashSet<ProductID>(deferredLaunchIds))
            {
                ret |= LaunchProduct(id);
            }
            return ret;
        }
	
        private AppInstanceGate instanceGate;
        private HashSet<ProductID> deferredLaunchIds = new HashSet<ProductID>();

        #endregion


        #region AppUpdater

        private ApplicationUpdater updater;

        private void InitializeUpdater()
        {
            // The {0} placeholder is a format slot, presumably for the running version, filled in
            // by ApplicationUpdater.
            updater = new ApplicationUpdater("client/update?version={0}");
            updater.UpdateFound += updater_UpdateFound;
            updater.BeginCheckingForUpdate();
        }

        private void ShutdownUpdater()
        {
            updater.CancelCheckingForUpdate();
        }

        public void CheckForUpdateNow()
        {
            if (updater != null)
                updater.BeginCheckingForUpdate();
        }

        /// <summary>
        /// When an update starts, the launcher shuts down so the update can replace it, and the
        /// method returns true.
        /// </summary>
        public bool ApplyUpdate()
        {
            if (!updater.HasUpdate)
                return false;
            if (!updater.BeginUpdating())
                return false;

            Shutdown();
            return true;
        }

        private void updater_UpdateFound(object sender, UpdateFoundEventArgs e)
        {
            // An update is announced right away only if a main window is open. Otherwise
            // ShowMainWindow shows it when it next creates the window, by checking
            // updater.HasUpdate.
            var window = FindMainWindow();
            if (window != null)
            {
                NotificationService.Notify(new UpdateAvailableNotification(e.Description));
                window.NotifyOfUpdate(e.Description);
            }
        }

        #endregion


        #region Storage Configuration

        /// <summary>
        /// Reads the storage configuration from the application's key under HKEY_LOCAL_MACHINE.
        /// Returns null when that key does not exist.
        /// </summary>
        private Configuration LoadStorageConfiguration()
        {
            using (var key = RegistryHelpers.OpenAppRegistryKey(Registry.LocalMachine, "Storage"))
            {
                if (key != null)
                    return Configuration.Load(key);
            }
            return null;
        }

        private void SaveStorageConfiguration(Configuration configuration)
        {
            using (var key = RegistryHelpers.CreateAppRegistryKey(Registry.LocalMachine, "Storage"))
            {
                configuration.Save(key);
            }
        }

        /// <summary>
        /// Exit codes for "/configure" mode: 0 means success, 1 means the user cancelled, 2 means
        /// failure. A null result means the arguments do not request configuration.
        /// </summary>
        private int? CheckStorageConfigurationArgs(string[] args)
        {
            if (args.Length == 0 || args[0] != "/configure")
                return null;

            // The installer path applies the default configuration with no previous one. A failure
            // to save it is only logged, and the result is still 0.
            if (args.Length > 1 && args[1] == "from-install")
            {
                Trace.Info(Trace.Run, @"Launching from install.");

                var configuration = Configuration.CreateDefault();
                try
                {
                    StorageManager.ApplyConfigurationChangeToFileSystem(null, configuration);
                }
                catch (Exception ex)
                {
                    Trace.Error(Trace.Run, ex, "Error applying new configuration to the file system.");
                    return 2;
                }
                try
                {
                    SaveStorageConfiguration(configuration);
                }
                catch (Exception ex)
                {
                    Trace.Error(Trace.Run, ex, "Error saving new configuration.");
                }
                return 0;
            }

            if (IsRunningAsAdmin)
            {
                Trace.Info(Trace.Run, @"Launching storage configuration UI.");

                var oldConfiguration = LoadStorageConfiguration();
                var window = new StorageConfiguration(oldConfiguration);
                bool? result = window.ShowDialog();
                if (result == null || result == false)
                {
                    Trace.Info(Trace.Run, @"Storage configuration cancelled, shutting down.");
                    return 1;
                }

                var newConfiguration = window.GetConfiguration();
                // Changing an existing configuration first requires this process to become the
                // main instance within 30 seconds. The gate is disposed when the using block ends.
                if (oldConfiguration != null)
                {
                    Trace.Info(Trace.Run, @"Updating existing configuration.");

                    using (var gate = new AppInstanceGate(InstanceId))
                    {
                        if (!gate.UsurpMainInstance(TimeSpan.FromSeconds(30), true))
                        {
                            Trace.Info(Trace.Run, @"Unable to take over main instance, aborting.");
                            return 2;
                        }

                        try
                        {
                            StorageManager.ApplyConfigurationChangeToFileSystem(oldConfiguration, newConfiguration);
                        }
                        catch (Exception ex)
                        {
                            Trace.Error(Trace.Run, ex, "Error applying new configuration to the file system.");
                            return 2;
                        }
                    }
                }
                else
                {
                    try
                    {
                        StorageManager.ApplyConfigurationChangeToFileSystem(oldConfiguration, newConfiguration);
                    }
                    catch (Exception ex)
                    {
                        Trace.Error(Trace.Run, ex, "Error applying new configuration to the file system.");
                        return 2;
                    }
                }
                try
                {
                    SaveStorageConfiguration(newConfiguration);
                }
                catch (Exception ex)
                {
                    Trace.Error(Trace.Run, ex, "Error saving new configuration.");
                }
                return 0;
            }
                
            // Without admin rights, the same "/configure" task is run elevated through
            // RunAdminTask. A null result from that call is reported as failure (2).
            return RunAdminTask("/configure") ?? 2;
        }

        /// <summary>
        /// Builds the configuration used for this session. The per-user folder and volume entries
        /// are added only to the in-memory object; nothing here writes them back to the registry.
        /// </summary>
        private Configuration InitializeStorageConfiguration()
        {
            var configuration = LoadStorageConfiguration();

            bool noPerUserLocation;
            using (var key = RegistryHelpers.OpenAppRegistryKey(Registry.LocalMachine, "Storage"))
                noPerUserLocation = key == null ? false : ((int)key.GetValue("ForbidPerUserLocation", 0)) != 0;
                
            if (!noPerUserLocation)
            {
                if (configuration == null)
                    configuration = new Configuration();
                
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string ourAppDataPath = Path.Combine(appData, @"QuateRo\Player");
                string gamesPath = Path.Combine(ourAppDataPath, "Games");
                Directory.CreateDirectory(gamesPath);
                // The path comparison ignores case, so a stored "...\games" entry is not added a
                // second time.
                if (!configuration.StoragePaths.Contains(gamesPath, StringComparer.OrdinalIgnoreCase))
                    configuration.StoragePaths.Add(gamesPath);
                // The volume is keyed by the first character of the path, so "C:\Users\..." gives
                // drive 'C'. The limit is a gigabyte.
                if (CollectionHelpers.Find(configuration.Volumes, v => v.IsDriveOf(ourAppDataPath)) == -1)
                    configuration.Volumes.Add(new VolumeSetup(ourAppDataPath[0]) { FreeSpaceLimit = IoHelpers.Gigabyte });    // Keep 1 gigabyte free, for our installer temp directory
            }

            // This case is reached only when per-user locations are forbidden and no machine
            // configuration exists. The user must accept an elevated "/configure" run, and the
            // configuration is then reloaded from the registry. Otherwise the result is null and
            // startup shuts down.
            if (configuration == null)
            {
                var window = new NeedsConfigurationDialog();
                bool? result = window.ShowDialog();
                if (result == null || result == false)
                    return null;
                if (RunAdminTask("/configure") != 0)
                    return null;
                configuration = LoadStorageConfiguration();
            }

            return configuration;
        }

        #endregion
    }
}
