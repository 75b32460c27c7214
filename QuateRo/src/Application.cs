using QuateRo.Store;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace QuateRo
{
    public abstract partial class Application : System.Windows.Application, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The cast throws InvalidCastException if the running WPF application does not derive from
        /// this class.
        /// </summary>
        public static new Application Current
        {
            get { return (Application)System.Windows.Application.Current; }
        }

        public string[] StartupArguments { get; private set; }

        public string MachineId
        {
            get { return RegistryHelpers.MachineId; }
        }

        /// <summary>
        /// The version comes from the entry assembly, so it reports the hosting tool's version, not
        /// this library's.
        /// </summary>
        private readonly Version version = Assembly.GetEntryAssembly().GetName().Version;

        public Application()
        {
            this.Startup += Application_Startup;
            this.DispatcherUnhandledException += Application_DispatcherUnhandledException;
        }

        /// <summary>
        /// We'll set basic things here like whether we're the admin instance.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            StartupArguments = e.Args;
            // IsRunningAsAdmin reads false until Startup fires, and SetupTraceLogger and
            // RunTaskInternal depend on it.
            CheckIfAdmin();
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // This only logs. e.Handled stays false, so WPF still terminates the process.
            Trace.Error(Trace.Run, e.Exception, "Unhandled dispatcher exception.");
        }

        /* Core things that are used by most programs. */

        #region App settings

        /// <summary>
        /// This sets up paths for common types of program-specific data - global configuration, data caches,
        /// per-profile data, etc.
        /// </summary>

        /// <summary>
        /// The root for our local application data - profiles, global config, cache, logs, etc are all within this folder.
        /// </summary>
        public string OurAppDataPath
        {
            // This getter and the other path getters below throw until InitSettingsPaths has run.
            get
            {
                if (ourAppDataPath == null)
                    throw new InvalidOperationException();
                return ourAppDataPath;
            }
        }
        private string ourAppDataPath;

        /// <summary>
        /// A version-qualified innocuous cache folder. We do not keep valuable caches, this data is only 
        /// optimizations and we can safely discard it if it exists on the wrong version of the application
        /// or causes us problems.
        /// </summary>
        public string ProductCachePath
        {
            get
            {
                if (productCachePath == null)
                    throw new InvalidOperationException();
                return productCachePath;
            }
        }
        private string productCachePath;

        /// <summary>
        /// Where individual profiles are stored. Each profile has a folder within this.
        /// </summary>
        public string ProfilesPath
        {
            get
            {
                if (profilesPath == null)
                    throw new InvalidOperationException();
                return profilesPath;
            }
        }
        private string profilesPath;

        /// <summary>
        /// Where individual profile *settings* are stored - that is, explicit overrides of settings from the
        /// global configuration that are applied upon login with that profile. For example: if you don't have
        /// a profile overriding server settings, you'll get the global settings for that. But if you DO 
        /// have a server config override set for a specific profile, it'll be applied when you log into
        /// that profile and reverted when you log out.
        /// </summary>
        public string ProfileSettingsPath
        {
            get
            {
                if (profileSettingsPath == null)
                    throw new InvalidOperationException();
                return profileSettingsPath;
            }
        }
        private string profileSettingsPath;

        /// <summary>
        /// Where logfiles and other local traces of our operation are kept.
        /// </summary>
        public string LogsPath
        {
            get
            {
                if (logsPath == null)
                    throw new InvalidOperationException();
                return logsPath;
            }
        }
        private string logsPath;

        /// <summary>
        /// Where a profile gets cached.
        /// </summary>
        public string GetProfilePath(Profile profile)
        {
            return GetProfilePath(profile.LoginName);
        }

        public string GetProfilePath(string loginName)
        {
            var folder = IoHelpers.PathEscapeString(loginName);
            return Path.Combine(ProfilesPath, folder);
        }

        /// <summary>
        /// Where an override set for a profile gets stored.
        /// </summary>
        public string GetProfileSettingsPath(Profile profile)
        {
            return GetProfileSettingsPath(profile.LoginName);
        }
        public string GetProfileSettingsPath(string loginName)
        {
            var folder = IoHelpers.PathEscapeString(loginName);
            return Path.Combine(ProfileSettingsPath, folder);
        }

        /// <summary>
        /// Initializes settings data paths. This should be called within Application.OnStartup with an
        /// application-specific root path. The only sanctioned place for your program to write data is
        /// inside of subfolders of that root.
        /// </summary>
        protected void InitSettingsPaths(string root)
        {
            // For example, root "Tool" gives %LOCALAPPDATA%\Tool with Cache, Profiles,
            // Profiles\Settings and Logs beneath it. An absolute root replaces
            // LocalApplicationData entirely.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            ourAppDataPath = Path.Combine(localAppData, root);
            productCachePath = Path.Combine(ourAppDataPath, "Cache");
            profilesPath = Path.Combine(ourAppDataPath, "Profiles");
            // Because this sits inside Profiles, listing ProfilesPath also yields the Settings
            // folder next to the profile folders.
            profileSettingsPath = Path.Combine(ourAppDataPath, @"Profiles\Settings");

            logsPath = Path.Combine(ourAppDataPath, "Logs");

            // CreateDirectory creates missing parents and ignores folders that already exist, so
            // repeating this call has no further effect.
            Directory.CreateDirectory(ourAppDataPath);
            Directory.CreateDirectory(productCachePath);
            Directory.CreateDirectory(profilesPath);
            Directory.CreateDirectory(profileSettingsPath);

            Directory.CreateDirectory(logsPath);
        }
        #endregion
        #region Global Configuration Settings

        /// <summary>
        /// Global configuration cache.
        /// </summary>
        public ConfigCache GlobalConfig { get; private set; }

        protected const string GlobalConfigRoot = "GlobalConfig";

        private ConfigSaver globalConfigSaver;

        /// <summary>
        /// Gets the path to the global config file: OurAppDataPath + Settings.dat. This should only be called during or
        /// after Application.OnStartup has been called. Use <see cref="OurAppDataPath"/> for more detailed paths.
        /// </summary>
        protected string GlobalSettingsPath
        {
            // This throws through OurAppDataPath if InitSettingsPaths has not run.
            get { return Path.Combine(OurAppDataPath, "Settings.dat"); }
        }

        /// <summary>
        /// Initializes the global configuration cache.
        /// </summary>
        protected void InitGlobalConfig()
        {
            string path = GlobalSettingsPath;
            try
            {
                // A missing file means a first run and an empty config without a warning. Any
                // other load failure deletes the file, so an unreadable file does not fail every
                // launch, and then starts empty. Errors from the delete are ignored.
                GlobalConfig = ConfigCache.Load(path);
            }
            catch (FileNotFoundException)
            {
                GlobalConfig = new ConfigCache();
            }
            catch (Exception ex)
            {
                Trace.Warning(Trace.Run, ex, "Failed loading global configuration file.");

                try { File.Delete(path); }
                catch { }
                GlobalConfig = new ConfigCache();
            }

            // GlobalConfig is assigned on every path above, so the saver always tracks the cache
            // actually in use and writes back to the same path.
            globalConfigSaver = new ConfigSaver(GlobalConfig, path, GlobalConfigRoot);
            globalConfigSaver.Attach();
        }

        /// <summary>
        /// Shuts down the global configuration cache.
        /// </summary>
        protected void ShutdownGlobalConfig()
        {
            // Nothing happens if InitGlobalConfig never ran or shutdown already happened.
            if (globalConfigSaver == null)
                return;

            // If the flush throws, the saver is detached without flushing so shutdown can proceed,
            // and unsaved changes are lost.
            try { globalConfigSaver.Detach(flush: true); }
            catch (Exception ex)
            {
                Trace.Error(Trace.Run, ex, "Couldn't save global config on shutdown, abandoned trying.");
                globalConfigSaver.Detach(flush: false);
            }
            globalConfigSaver = null;

            GlobalConfig = null;
        }

        #endregion
        #region Sign in state

        /// <summary>
        /// Shared sign-in state used by several program components.
        /// </summary>
        public SignInState SignInState
        {
            get
            {
                if (signInState == null)
                    throw new InvalidOperationException();
                return signInState;
            }
        }
        private SignInState signInState;

        /// <summary>
        /// This initializes the sign-in state. After this, <see cref="SignInState"/> may be accessed.
        /// </summary>
        protected void InitSignInState(IDictionary<string, string> customSignInParams = null)
        {
            signInState = new SignInState(customSignInParams, true);
        }

        public bool SignOut()
        {
            if (!BeginSigningOut())
                return false;

            // This blocks in a nested dispatcher loop until IsSignedIn turns false. It returns
            // false without waiting when state was never initialized or nobody is signed in.
            DispatcherHelpers.RunModalLoopUntil(() => !signInState.IsSignedIn);
            return true;
        }

        public bool BeginSigningOut()
        {
            // Unlike the SignInState getter, this does not throw before InitSignInState.
            if (signInState == null)
                return false;

            if (!signInState.IsSignedIn)
                return false;

            signInState.SignOut();
            return true;
        }

        #endregion
        #region Instance gating
        /// <summary>
        /// Instance gating - multiple copies of our application may not run at the same time. Each copy
        /// is launched with arguments, and those arguments are passed along to the primary instance.
        /// </summary>

        private AppInstanceGate instanceGate;

        /// <summary>
        /// Other instance gating. Returns 0 if another instance is already running and we need to exit.
        /// </summary>
        protected int? CheckInstanceGating(string instanceId, string[] args)
        {
            // A null return means continue as the main instance. 0 is the exit code a secondary
            // copy should exit with. The gate is kept either way until ReleaseInstanceGating
            // disposes it.
            instanceGate = new AppInstanceGate(instanceId);
            instanceGate.Activate += instanceGate_Activate;
            instanceGate.Shutdown += instanceGate_Shutdown;
            if (!instanceGate.IsMainInstance)
            {
                Trace.Verbose(Trace.Run, "Another instance is live.");

                // Only a copy under the same account forwards its arguments to the main instance.
                // Both branches exit.
                if (instanceGate.LocalUser == instanceGate.MainUser)
                {
                    Trace.Verbose(Trace.Run, "Instance is local, transferring control.");
                    instanceGate.ActivateMainInstance(args);
                    return 0;
                }

                Trace.Verbose(Trace.Run, "Instance is in another account.");
                MessageBox.Show("A copy of this application is currently running on another user's account. Shut it down and restart this program to continue.", "Quatero", MessageBoxButton.OK, MessageBoxImage.Hand);
                return 0;
            }

            // The main instance routes its own arguments through the same virtual used for
            // forwarded ones.
            HandleLaunchArguments(args, isFromSecondaryInstance:false);
            return null;
        }

        protected void ReleaseInstanceGating()
        {
            Helpers.DisposeAndClear(ref instanceGate);
        }

        void instanceGate_Shutdown(object sender, EventArgs e)
        {
            // Gate events are handled on the application's dispatcher, not in the context that
            // raised them.
            DispatcherHelpers.DeferredInvoke(this.Dispatcher, () => HandleShutdownRequest(isFromSecondaryInstance:true));
        }

        void instanceGate_Activate(object sender, ActivateEventArgs e)
        {
            DispatcherHelpers.DeferredInvoke(this.Dispatcher, () => HandleLaunchArguments(e.Args, isFromSecondaryInstance:true));
        }

        protected virtual void HandleShutdownRequest(bool isFromSecondaryInstance)
        {
            Shutdown();
        }

        protected virtual void HandleLaunchArguments(string[] args, bool isFromSecondaryInstance)
        {
        }
        #endregion
        #region Admin task execution
        /// <summary>
        /// This supports running admin user tasks, and restarting ourselves in general (as admin or not).
        /// 
        /// Tasks are run by launching a new instance of yourself with the given arguments, then (while modal)
        /// waiting until that instance exits. Admin tasks request elevation unless we are already elevated.
        /// </summary>

        /// <summary>
        /// Are we running as admin?
        /// </summary>
        public bool IsRunningAsAdmin { get; private set; }

        private void CheckIfAdmin()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // With UAC on, this is true only for an elevated token, not merely for an account in
            // Administrators.
            IsRunningAsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Runs an admin user task, blocking. Returns the program's exit code.
        /// </summary>
        public int? RunAdminTask(string argsFormat, params object[] argsParams)
        {
            // Both arguments go through string.Format, so literal braces in argsFormat must be
            // doubled. A format that uses {0} with no argsParams throws FormatException before
            // anything is launched.
            return RunTaskInternal(string.Format(argsFormat, argsParams), asAdmin: true);
        }

        /// <summary>
        /// Runs a normal user task, blocking. Returns the program's exit code.
        /// </summary>
        public int? RunTask(string argsFormat, params object[] argsParams)
        {
            return RunTaskInternal(string.Format(argsFormat, argsParams), asAdmin: false);
        }

        private int? RunTaskInternal(string args, bool asAdmin)
        {
            // For normal tasks {1} is empty, so the message reads "Launching  task."
            Trace.Info(Trace.Run, "Launching {1} task.\nArgs: {0}", args, asAdmin ? "elevated" : string.Empty);

            var asmPath = Helpers.GetEntryAssemblyPath();
            var psi = new ProcessStartInfo(asmPath, args);
            if (asAdmin && !IsRunningAsAdmin)
            {
                Trace.Verbose(Trace.Run, "Requesting elevation.");
                // The "runas" verb raises the UAC prompt. It relies on UseShellExecute, which
                // defaults to true on .NET Framework.
                psi.Verb = "runas";
            }

            try
            {
                // A nested dispatcher loop keeps the UI pumping while the caller blocks until the
                // child exits. The child's exit code is returned, and null means the launch
                // failed. A declined UAC prompt surfaces as Win32Exception.
                using (var proc = Process.Start(psi))
                {
                    DispatcherHelpers.RunModalLoopUntil(() => proc.HasExited);
                    return proc.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Trace.Error(Trace.Run, ex, "Error launching self - UAC may have been declined.");
                return null;
            }
            catch (Exception ex)
            {
                Trace.Error(Trace.Run, ex, "Error launching self.");
                return null;
            }
        }

        /// <summary>
        /// Shuts this application down so that an admin task can be run before it relaunches.
        /// </summary>
        public void SuspendAndRunAdminTask(string argsFormat, params object[] argParams)
        {
            // Formatting happens here. RelaunchIfNeeded later passes the result as the argument to
            // "{0}", so braces in it are not read as format items a second time.
            relaunchAdminTaskArgs = string.Format(argsFormat, argParams);
            relaunch = true;

            Trace.Info(Trace.Run, "Suspending to launch admin task.\nArgs: {0}", relaunchAdminTaskArgs);
            // The relaunch occurs only if RelaunchIfNeeded is called during shutdown.
            Shutdown(0);
        }

        private bool relaunch;
        private string relaunchAdminTaskArgs;

        /// <summary>
        /// Are we scheduled to relaunch after shutting down due to <see cref="SuspendAndRunAdminTask"/>? 
        /// </summary>
        protected bool IsRelaunching
        {
            get { return relaunch; }
        }

        /// <summary>
        /// Relaunches this application if we're marked to, and runs the admin task if needed.
        /// </summary>
        protected void RelaunchIfNeeded()
        {
            if (!relaunch)
                return;

            Trace.Info(Trace.Run, "Running admin task and restarting.");

            // The admin task's exit code is ignored, and the restart happens whatever its outcome.
            if (relaunchAdminTaskArgs != null)
                RunAdminTask("{0}", relaunchAdminTaskArgs);
            
            try
            {
                Trace.Info(Trace.Run, "Restarting.");
                // The restart passes no arguments, and launch failures are ignored. Clearing
                // relaunch afterwards makes a second call do nothing.
                Process.Start(Helpers.GetEntryAssemblyPath());
            }
            catch { }

            relaunch = false;
        }
        #endregion
        #region Version info + details
        public System.Version Version
        {
            get { return version; }
        }
        #endregion
        #region Build information
        /// <summary>
        /// Build information.
        /// </summary>
        public BuildLog BuildLog
        {
            get
            {
                // The build log loads on the dispatcher thread, so concurrent readers load it at
                // most once. A load failure leaves the field null, so every later read retries and
                // can return null.
                if (buildLog == null)
                    return (BuildLog)Dispatcher.Invoke(new Func<BuildLog>(LoadBuildLog));
                return buildLog;
            }
        }
        private BuildLog buildLog;

        private BuildLog LoadBuildLog()
        {
            // This is checked again because another caller may have loaded the log while this call
            // waited on the dispatcher.
            if (buildLog == null)
            {
                try
                {
                    buildLog = BuildLog.Load();
                }
                catch { }
            }
            return buildLog;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        #endregion
 
        protected void SetupTraceLogger()
        {
            // Elevated and normal copies write to different files, so an admin task running
            // alongside the normal instance does not compete for the same trace file. This needs
            // Startup to have run CheckIfAdmin and InitSettingsPaths to have set LogsPath, or
            // LogsPath throws.
            string filename = IsRunningAsAdmin ? "QuateRoAdmin.trace" : "QuateRo.trace";
            string path = Path.Combine(LogsPath, filename);
            Stream stream;
            try
            {
                stream = new FileStream(path, FileMode.Create);
            }
            catch
            {
                // If the file cannot be opened, tracing is skipped without any error.
                return;
            }
            System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(stream));
            // Each write reaches the file at once, so the log survives an abrupt termination.
            System.Diagnostics.Trace.AutoFlush = true;
            System.Diagnostics.Trace.IndentSize = 4;
        }
    }
}
