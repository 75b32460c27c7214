/*
 * Loads and unloads a signed-in user's services as sign-in state changes. The SignInState
 * callbacks only record the profile and queue HandleSignedIn or HandleSignedOut on the dispatcher,
 * which read the recorded profile when they run. Sign-in loads the profile's config file, starts
 * messaging when the profile has a ServerQueue, and starts a StoreProductManager before raising
 * Loaded; sign-out raises Unloading, tears these down and raises Unloaded. Product, queue and
 * setting events become status messages, notifications or registry writes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using QuateRo.Launcher.UI;
using QuateRo.Messaging;
using QuateRo.Store;

namespace QuateRo.Launcher
{
	public sealed class ProfileStateManager : DispatcherObject, SignInState.IListener,
	                                          INotifyPropertyChanged
	{
		/// <summary>
		/// Registering as a listener is what drives all loading and unloading; a null state throws
		/// ArgumentNullException.
		/// </summary>
		public ProfileStateManager(SignInState signInState)
		{
			if (signInState == null)
				throw new ArgumentNullException("signInState");

			SignInState = signInState;
			signInState.RegisterListener(this);
		}

		public SignInState SignInState { get; private set; }

		App App
		{
			get { return App.Current; }
		}

		#region Sign-in state management

		/// <summary>
		/// Root name handed to the ConfigSaver that writes the per-profile settings file.
		/// </summary>
		public const string ProfileConfigRoot = "ProfileConfig";

		// Track this manually in case a profile is changed while not signed in.
		Profile signInProfile;

		/// <summary>
		/// Invoked after the data and managers for a user have been loaded.
		/// </summary>
		public event EventHandler Loaded;
		/// <summary>
		/// Invoked right before the data and managers for a user begin shutting down.
		/// </summary>
		public event EventHandler Unloading;
		/// <summary>
		/// Invoked after the data and managers for a user have been unloaded.
		/// </summary>
		public event EventHandler Unloaded;

		public StoreProductManager Products { get; private set; }

		/// <summary>
		/// Uses signInProfile as it is when this dispatch runs, so a sign-out reported first leaves
		/// it null and nothing loads. It also returns when the running product manager already
		/// belongs to this profile, so a repeated dispatch does not load twice. Config, messaging
		/// and product manager follow in that order, and Products is assigned only after Start,
		/// just before Loaded.
		/// </summary>
		void HandleSignedIn()
		{
			Profile profile = signInProfile;

			if (signInProfile == null || (Products != null && Products.Profile == signInProfile))
				return;

			Trace.Info(Trace.Run, "Signed in as {0} ({1}).", profile.Name, profile.ID);

			// Config comes first so profile.LocalConfig is set before the product manager is built
			// from the profile.
			InitProfileConfig(profile);

			if (profile.ServerQueue != null)
			{
				InitMessaging(profile.ServerQueue);
				SendStatusMessage(new PlayerLaunchMessage
				                  {
				                  	Args = App.StartupArguments,
				                  	IsAdmin = App.IsRunningAsAdmin
				                  });
			}

			profile.PropertyChanged += profile_PropertyChanged;

			Trace.Info(Trace.Run, "Initializing product manager.");
			var productManager = new StoreProductManager(profile, App.ProductCachePath);
			productManager.StorageManager.UpdateConfiguration(App.StorageConfig);

			productManager.ProductLaunched +=
				(s, e) =>
				{
					var message = new ProductLaunchMessage(e.Product.ID, e.Cmd, e.Cwd, e.LaunchId) { Time = e.Time };
					SendStatusMessage(message);
				};
			productManager.ProductShutdown += Products_ProductShutdown;
			productManager.ProductDownloaded += Products_ProductDownloaded;

			// Settings are read before the PropertyChanged handler is attached, so applying the
			// stored AllowUploading value is not written straight back.
			LoadProductManagerSettings(productManager);
			productManager.PropertyChanged += Products_PropertyChanged;

			productManager.Start();
			Products = productManager;

			var handler = Loaded;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Skips teardown when the current sign-in already owns the running manager: a sign-out
		/// then sign-in of the same profile before this runs leaves signInProfile equal to
		/// Products.Profile. Unloading is raised before teardown so handlers still see Products.
		/// </summary>
		void HandleSignedOut()
		{
			if (signInProfile != null && Products != null && Products.Profile == signInProfile)
				return;

			var handler = Unloading;
			if (handler != null)
				handler(this, EventArgs.Empty);

			if (Products != null)
				Products.Profile.PropertyChanged -= profile_PropertyChanged;

			ShutdownMessaging();

			if (Products != null)
			{
				Trace.Verbose(Trace.Run, "Stopping product manager.");
				Products.Stop();
				Products = null;
			}

			ShutdownProfileConfig();

			handler = Unloaded;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// On a ServerQueue change the old messaging is torn down; a non-null value starts
		/// messaging again and re-announces the launch, a null one leaves it off.
		/// </summary>
		void profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "ServerQueue":
					ShutdownMessaging();
					var connectParams = ((Profile)sender).ServerQueue;
					if (connectParams != null)
					{
						InitMessaging(connectParams);
						SendStatusMessage(new PlayerLaunchMessage
						                  {
						                  	Args = App.StartupArguments,
						                  	IsAdmin = App.IsRunningAsAdmin
						                  });
					}
					break;

				default:
					break;
			}
		}

		#endregion

		#region ProductManager event handling

		void Products_ProductShutdown(object sender, ProductShutdownEventArgs e)
		{
			// Put up the post-game install notification.
			// We don't do this in the Downloaded event because we may not have the new version's announcement data yet.
			NotificationService notifyService = App.NotificationService;
			if (notifyService != null)
				notifyService.HandleGameClosed();

			// Carries the event's LaunchId, the same value the ProductLaunchMessage is built with.
			var msg = new ProcessExitMessage(e.LaunchId);
			msg.Time = e.Time;
			msg.Product = e.Product.ID;
			msg.RunTime = e.RunTime;
			msg.ExitCode = e.ExitCode;
			SendStatusMessage(msg);
		}

		/// <summary>
		/// When a notification service exists, shows a notification whose click opens the product's
		/// details, then reports the download with its InfoHash.
		/// </summary>
		void Products_ProductDownloaded(object sender, ProductDownloadEventArgs e)
		{
			NotificationService notifyService = App.NotificationService;
			if (notifyService != null)
			{
				var notif = new DownloadCompleteNotification(e.Product);
				notif.Clicked += delegate
				                 {
				                 	MainWindow wnd = App.ShowMainWindow();
				                 	if (wnd != null)
				                 		wnd.SwitchToMyGamesDetails(e.Product);
				                 };
				notifyService.Notify(notif);
			}

			var msg = new DownloadCompleteMessage(e.Product.ID);
			msg.Time = e.Time;
			msg.InfoHash = e.InfoHash;
			SendStatusMessage(msg);
		}

		#endregion

		#region Product manager settings

		void Products_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "AllowUploading":
					SaveProductManagerSettings();
					break;
			}
		}

		void SaveProductManagerSettings()
		{
			// Stored as a DWORD of 1 or 0 in HKEY_CURRENT_USER.
			using (RegistryKey key = RegistryHelpers.CreateAppRegistryKey(Microsoft.Win32.Registry.CurrentUser))
				key.SetValue("AllowUploading", Products.AllowUploading ? 1 : 0, RegistryValueKind.DWord);
		}

		/// <summary>
		/// A missing key leaves AllowUploading as the manager has it; a missing value reads as 0,
		/// meaning false.
		/// </summary>
		void LoadProductManagerSettings(ProductManager productManager)
		{
			using (RegistryKey key = RegistryHelpers.OpenAppRegistryKey(Microsoft.Win32.Registry.CurrentUser))
			{
				if (key != null)
					productManager.AllowUploading = ((int)key.GetValue("AllowUploading", 0) != 0);
			}
		}

		#endregion

		#region Per-profile configuration

		ConfigSaver profileConfigSaver;

		/// <summary>
		/// A missing file gives an empty config; any other load failure is traced, the file deleted
		/// with delete errors ignored, and an empty config used. The attached ConfigSaver stays
		/// until ShutdownProfileConfig.
		/// </summary>
		void InitProfileConfig(Profile profile)
		{
			string file = App.Current.GetProfileSettingsPath(profile);

			ConfigCache config;
			try
			{
				config = ConfigCache.Load(file);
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
					File.Delete(file);
				}
				catch {}

				config = new ConfigCache();
			}

			profile.LocalConfig = config;

			profileConfigSaver = new ConfigSaver(config, file, ProfileConfigRoot);
			profileConfigSaver.Attach();
		}

		/// <summary>
		/// Does nothing when no config is loaded; if Detach(true) throws, the error is traced and
		/// Detach(false) is called before the saver is dropped.
		/// </summary>
		void ShutdownProfileConfig()
		{
			if (profileConfigSaver == null) return;

			try
			{
				profileConfigSaver.Detach(true);
			}
			catch (Exception ex)
			{
				Trace.Error(Trace.Run, ex, "Couldn't save profile config on shutdown, abandoned trying.");
				profileConfigSaver.Detach(false);
			}

			profileConfigSaver = null;
		}
		
		#endregion

		#region Messaging

		static readonly PropertyChangedEventArgs IsMessagingConnected_ChangedArgs =
			new PropertyChangedEventArgs("IsMessagingConnected");

		Connection mqConn;
		Listener mqListener;
		Sender mqSender;

		bool isMessagingConnected;

		public bool IsMessagingConnected
		{
			get { return isMessagingConnected; }
			private set
			{
				if (isMessagingConnected == value) return;
				isMessagingConnected = value;
				OnPropertyChanged(IsMessagingConnected_ChangedArgs);
			}
		}

		/// <summary>
		/// Listener and sender are created once and kept across retries, so their handlers attach
		/// only at creation. With no connection, one is opened on the thread pool and this returns;
		/// StartMessagingConnection calls back once it is stored. Otherwise each stopped part is
		/// started. Example: listener starts, sender throws, so the flag goes false, the listener
		/// stops, the connection is disposed, and a retry after RequestTimeout finds mqConn null
		/// and opens a new one.
		/// </summary>
		void InitMessaging(ConnectionParameters connectParams)
		{
			// A retry for a session or queue that has ended meanwhile starts nothing.
			if (signInProfile == null || signInProfile.ServerQueue != connectParams)
				return;

			if (mqListener == null)
			{
				mqListener = new Listener();
				mqListener.DisconnectMessage += mqListener_DisconnectMessage;
				mqListener.ProductDataUpdatedMessage += mqListener_ProductDataUpdatedMessage;
				mqListener.NewLicenseData += mqListener_NewLicenseData;
				mqListener.NewExtraKeyData += mqListener_NewExtraKeyData;
				mqListener.LauncherUpdateAvailable += mqListener_LauncherUpdateAvailable;
				mqListener.SalesUpdated += mqListener_SalesUpdated;
			}
			if (mqSender == null)
				mqSender = new Sender();

			// Set before the outcome is known, so it reads true while a connection is still
			// opening.
			IsMessagingConnected = true;

			bool failed = false;
			if (mqConn == null)
			{
				// Start up a connection.
				// StartMessagingConnection() will send us back to the dispatcher when it's done.
				ThreadPool.QueueUserWorkItem(StartMessagingConnection, connectParams);
				return;
			}

			if (!mqListener.IsRunning)
			{
				try { mqListener.Start(mqConn); }
				catch { failed = true; }
			}

			if (!mqSender.IsRunning)
			{
				try { mqSender.Start(mqConn); }
				catch { failed = true; }
			}

			IsMessagingConnected = !failed;

			if (failed)
			{
				// We were presumably disconnected from the queue, so we need a new connection:
				// the dead one is dropped, and the listener and sender start again on the next.
				// Use a DeferredInvoke in case we're failing repeatedly very quickly.
				if (mqListener.IsRunning)
					mqListener.Stop();
				if (mqSender.IsRunning)
					mqSender.Stop();
				Helpers.DisposeAndClearIgnoreExceptions(ref mqConn);
				DispatcherHelpers.DeferredInvoke(Dispatcher, NetHelpers.RequestTimeout,
				                                 delegate { InitMessaging(connectParams); });
			}
		}

		/// <summary>
		/// Runs on a thread pool thread and changes no shared field itself; results go back through
		/// the dispatcher.
		/// </summary>
		void StartMessagingConnection(object param)
		{
			var connectParams = (ConnectionParameters)param;
			Connection conn = null;
			try
			{
				conn = new Connection(connectParams);
				conn.Start();
			}
			catch
			{
				// The failed connection is this attempt's own; the shared field belongs to the
				// dispatcher.
				Helpers.DisposeAndClearIgnoreExceptions(ref conn);

				// Marks messaging disconnected and retries after RequestTimeout; the guard in
				// InitMessaging stops retries once the session or queue has changed.
				DispatcherHelpers.DeferredInvoke(Dispatcher, NetHelpers.RequestTimeout,
				                                 delegate
				                                 {
				                                 	IsMessagingConnected = false;
				                                 	InitMessaging(connectParams);
				                                 });

				return;
			}

			// Stored on the dispatcher before InitMessaging runs, so that call takes the path that
			// starts the listener and sender; a connection for a session or queue that has ended
			// meanwhile is closed instead.
			DispatcherHelpers.DeferredInvoke(Dispatcher, delegate
			{
				if (signInProfile == null || signInProfile.ServerQueue != connectParams)
				{
					conn.Stop();
					return;
				}
				mqConn = conn;
				InitMessaging(connectParams);
			});
		}

		/// <summary>
		/// Clearing the listener and sender makes the next InitMessaging build new ones with fresh
		/// subscriptions; the connection is stopped after them.
		/// </summary>
		void ShutdownMessaging()
		{
			if (mqListener != null)
			{
				Trace.Verbose(Trace.Run, "Disconnecting from message queue.");
				mqListener.Stop();
				mqListener = null;
			}

			if (mqSender != null)
			{
				Trace.Verbose(Trace.Run, "Shutting down status sender.");
				mqSender.Stop();
				mqSender = null;
			}

			if (mqListener == null && mqSender == null && mqConn != null)
			{
				mqConn.Stop();
				mqConn = null;
			}
		}

		/// <summary>
		/// Sends messages to the server. Best-effort delivery: messages may sometimes not arrive for any reason.
		/// </summary>
		public void SendStatusMessage(Message message)
		{
			// Dropped while the loaded profile has no ServerQueue; with no product manager loaded
			// they still go to the sender. A sender created here is not started; InitMessaging
			// starts it once a connection exists.
			if (Products != null && Products.Profile.ServerQueue == null)
				return;

			if (mqSender == null)
				mqSender = new Sender();

			mqSender.Send(message);
		}

		void mqListener_DisconnectMessage(object sender, DisconnectEventArgs e)
		{
			MessageBox.Show(
				"You've logged in at another location. This copy of the QuateRo player will now sign out.",
				"QuateRo", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			App.Shutdown();
		}

		/// <summary>
		/// Refreshes when the new version is -1, the product is unknown, or the local version is
		/// older. Example: local 3, new 5 refreshes; local 5, new 5 does not.
		/// </summary>
		void mqListener_ProductDataUpdatedMessage(object sender, ProductDataUpdatedEventArgs e)
		{
			if (Products != null)
			{
				Product product;
				if (e.NewMetadataVersion == -1 || !Products.Products.TryGetValue(e.Product, out product) ||
				    product.MetadataVersion < e.NewMetadataVersion)
					Products.RefreshProductData(e.Product, e.IsPrivateProduct);
			}
		}

		/// <summary>
		/// Records the license, then notifies only if the product is already known and a
		/// notification service exists.
		/// </summary>
		void mqListener_NewLicenseData(object sender, NewLicenseDataEventArgs e)
		{
			if (Products == null) return;

			Products.Profile.LicensedProducts.AddOrUpdate(e.License);

			if (App.NotificationService != null)
			{
				Product prod;
				if (Products.Products.TryGetValue(e.License.ProductID, out prod))
				{
					var notif = new NewProductNotification(prod);
					notif.Clicked += delegate
					                 {
					                 	MainWindow wnd = App.ShowMainWindow();
					                 	if (wnd != null)
					                 		wnd.SwitchToMyGamesDetails(prod);
					                 };
					App.NotificationService.Notify(notif);
				}
			}
		}

		void mqListener_NewExtraKeyData(object sender, NewExtraKeyEventArgs e)
		{
			if (Products == null) return;
			Products.Profile.LicensedProducts.AddExtraKey(e.productId, e.key, e.value);
		}

		void mqListener_LauncherUpdateAvailable(object sender, EventArgs e)
		{
			App.CheckForUpdateNow();
		}

		void mqListener_SalesUpdated(object sender, EventArgs e)
		{
			if (Products != null)
				Products.CheckSalesData();
		}

		#endregion

		#region Signin interface

		void SignInState.IListener.OnCredentialsChanged() {}
		void SignInState.IListener.OnIsSigningInChanged() {}

		/// <summary>
		/// Records the profile at once and defers loading; a repeat of the same profile is ignored.
		/// A quick sign-in then sign-out therefore loads nothing.
		/// </summary>
		void SignInState.IListener.OnSignedIn(Profile newProfile)
		{
			if (signInProfile == newProfile)
				return;

			signInProfile = newProfile;

			DispatcherHelpers.DeferredInvoke(Dispatcher, HandleSignedIn);
		}

		/// <summary>
		/// Clears the recorded profile at once and defers teardown; ignored when none is recorded.
		/// </summary>
		void SignInState.IListener.OnSignedOut()
		{
			if (signInProfile == null)
				return;

			signInProfile = null;
			DispatcherHelpers.DeferredInvoke(Dispatcher, HandleSignedOut);
		}

		void SignInState.IListener.OnSignInAttemptFailed(Exception ex) {}
		
		#endregion

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copying the handler first means an unsubscribe between check and call cannot leave a
		/// null delegate.
		/// </summary>
		void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null) handler(this, e);
		}

		#endregion
	}
}
