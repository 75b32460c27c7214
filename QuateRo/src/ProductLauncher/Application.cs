/*
 * Runs the launcher's whole lifetime as a WPF application. Startup sets the settings path and
 * tracing, then handles update arguments, a stored update package and single-instance gating, and
 * only then loads the global config and sign-in state. Shutdown is gated by two flag sets:
 * shutdownStatus holds the conditions that must be met, and currentStatus holds those reached so
 * far. The main window closing, the background update check completing and a launched product
 * exiting each set a flag, and the app shuts down once the two sets are equal. Sign-in and
 * sign-out notify every open ProductLauncherWindow and hook or unhook the product events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using QuateRo.Store;
using QuateRo.Storage;

namespace QuateRo.ProductLauncher
{
	/// <summary>
	/// Application infrastructure class for the "installer-launcher" user experience.
	/// </summary>
	public abstract class Application : QuateRo.Application
	{
		#region Construction and initialization
		/// <summary>
		/// The application.
		/// </summary>
		public new static Application Current { get { return (Application)System.Windows.Application.Current; } }

		public Application()
		{
			Startup += new StartupEventHandler(this.Application_Startup);
			Exit += new ExitEventHandler(this.Application_Exit);
			// With explicit shutdown, closing the main window does not end the process; only the
			// flag checks below call Shutdown.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
		}

		private void Application_Startup(object sender, StartupEventArgs e)
		{

			string name = launcherName;
			// Only the settings path uses this fallback; InstanceGatingId reads the launcherName
			// field directly.
			if (string.IsNullOrEmpty(name)) name = GetType().FullName;

			InitSettingsPaths(@"QuateRo\" + IoHelpers.PathEscapeString(name));

			SetupTraceLogger();

			// Each of these three checks calls Shutdown and returns early, so config and sign-in
			// state are never initialized for an instance that is leaving.
			if (ApplicationUpdater.CheckUpdateArgs(e.Args, InstanceGatingId))
			{
				Shutdown();
				return;
			}
			if (BeginUpdating())
			{
				Shutdown();
				return;
			}
			// A non-null result means gating decided this instance must exit, using that code.
			int? exitCode = CheckInstanceGating(InstanceGatingId, e.Args);
			if (exitCode != null)
			{
				Shutdown(exitCode.Value);
				return;
			}

			InitGlobalConfig();
			InitSignInState();
		}

		private void Application_Exit(object sender, ExitEventArgs e)
		{
			SignOut();
			ShutdownGlobalConfig();
			ReleaseInstanceGating();
			RelaunchIfNeeded();
		}

		protected void InitSignInState()
		{
			// The active product ID goes into the sign-in payload here, which is why the
			// ActiveProductID setter refuses changes once profileState exists.
			var extraPayload = new Dictionary<string, string>() {
				{ "launcher_id", activeProductID.ToString() }
			};
			InitSignInState(extraPayload);
			var ss = SignInState;
			ss.RememberUser = true;
			ss.RememberPassword = true;
			ss.AutoSignin = true;

			profileState = new ProfileStateManager(ss);
			profileState.Loaded += new EventHandler(profileState_Loaded);
			profileState.Unloading += new EventHandler(profileState_Unloading);
		}

		void profileState_Loaded(object sender, EventArgs e)
		{
			// Only windows that are ProductLauncherWindow get the product list; other windows in
			// the collection are skipped.
			foreach (object w in Windows)
			{
				ProductLauncherWindow pw = w as ProductLauncherWindow;
				if (pw != null) pw.UserDidSignIn(profileState.Products);
			}

			// The product events are subscribed only while a profile is loaded and are removed
			// again in profileState_Unloading.
			profileState.Products.ProductLaunched += new ProductLaunchEventHandler(Products_ProductLaunched);
			profileState.Products.ProductShutdown += new ProductExitEventHandler(Products_ProductShutdown);
		}

		void profileState_Unloading(object sender, EventArgs e)
		{
			foreach (object w in Windows)
			{
				ProductLauncherWindow pw = w as ProductLauncherWindow;
				if (pw != null) pw.UserDidSignOut();
			}

			// Removal with fresh delegate instances works because delegates compare equal by
			// target and method.
			profileState.Products.ProductLaunched -= new ProductLaunchEventHandler(Products_ProductLaunched);
			profileState.Products.ProductShutdown -= new ProductExitEventHandler(Products_ProductShutdown);

			// Clears the play flag from both sets so a signed-out user's game no longer blocks
			// exit. For example, mask 0x7 and current 0x3 both become 0x3, they match, and the app
			// shuts down.
			currentStatus &= ~ShutDownFlags.DidFinishPlaying;
			shutdownStatus &= ~ShutDownFlags.DidFinishPlaying;

			if (currentStatus == shutdownStatus)
			{
				Shutdown(0);
			}
		}

		internal Configuration CreateStorageConfiguration()
		{
			Configuration sc = new Configuration();
			sc.StoragePaths.Add(DataDirectory);
			return sc;
		}


		public string DataDirectory
		{
			get
			{
				return Path.Combine(Helpers.GetInstallPath(), "Data");
			}
		}

		void Products_ProductLaunched(object sender, ProductLaunchEventArgs e)
		{
			// Launching a product adds game exit to the shutdown mask, and an earlier game's exit
			// no longer counts.
			shutdownStatus |= ShutDownFlags.DidFinishPlaying;
			currentStatus &= ~ShutDownFlags.DidFinishPlaying;
		}

		void Products_ProductShutdown(object sender, ProductShutdownEventArgs e)
		{
			// A non-zero exit code goes to HandleAbnormalExit, which does nothing unless a
			// subclass overrides it.
			if (e.ExitCode != 0) HandleAbnormalExit(e.Product.ID, e.ExitCode);

			// For example, mask 0x7 (window, update, play) and current 0x3 become 0x7 here, so the
			// app exits.
			currentStatus |= ShutDownFlags.DidFinishPlaying;
			if (currentStatus == shutdownStatus)
			{
				Shutdown(0);
			}
		}
		#endregion

		#region Command-Line Arguments Handling

		protected virtual void HandleAbnormalExit(ProductID productId, int exitCode)
		{
		}

		/// <summary>
		/// A second launch brings the existing main window forward and restores it if minimized;
		/// the arguments themselves are ignored.
		/// </summary>
		protected override void HandleLaunchArguments(string[] args, bool isFromSecondaryInstance)
		{
			Window main = MainWindow;
			if (main != null)
			{
				if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
				main.Activate();
			}
		}
		#endregion

		#region Update Download and Installation
		/// <summary>
		/// Shutdown the launcher if a new version of the launcher is available
		/// </summary>
		/// <returns><c>true</c> if the application is being shutdown; <c>false otherwise</c></returns>
		private bool BeginUpdating()
		{
			// The download is written to the .pkp file and renamed to .pk only after verification,
			// so a partial download is never treated as a package.
			string updateDownloadPath = Path.Combine(DataDirectory, "update.pkp");
			string updatePackagePath  = Path.Combine(DataDirectory, "update.pk");

			if (File.Exists(updatePackagePath))
			{
				UpdatePrompt up = new UpdatePrompt();
				// Declining the prompt marks updating as done and skips the online check, so the
				// stored package stays in place for the next start.
				if (up.ShowDialog() != true)
				{
					currentStatus |= ShutDownFlags.DidFinishUpdating;
					return false;
				}

				if (ApplicationUpdater.BeginUpdatingFromStashedPackage(updatePackagePath)) return true;
			}

			// This is reached when no package exists or applying it did not start; the package is
			// deleted and a fresh check is made.
			IoHelpers.DeleteFileEatException(updatePackagePath);

			Uri u = NetHelpers.GetResourceUri(String.Format("client/update?version={0}&product_id={1}", Version, ActiveProductID), TargetServer.Store);

			int retries = 1;

			FetchRequest fetchUpdate = new FetchRequest(u, delegate(FetchRequest fetch, WebResponse response)
			{
				if (response.ContentType != "application/update" || response.ContentLength == 0) return; // Probably an HTML response

				try
				{
					long bytes;
					using (Stream s = response.GetResponseStream()) IoHelpers.SaveTo(s, updateDownloadPath, out bytes);

					// A short read counts as corrupt data; the rethrow below passes the failure to
					// FetchRequest, which raises Failing.
					if (bytes != response.ContentLength) throw new InvalidDataException();

					if (ApplicationUpdater.VerifyUpdatePackage(updateDownloadPath))
					{
						File.Move(updateDownloadPath, updatePackagePath);
					}
				}
				catch (Exception exc)
				{
					Trace.Warning(Trace.Upgrade, exc, "Unable to save upgrade package, retrying.");
					throw;
				}
			});

			fetchUpdate.Failing += delegate(object s, FetchRequestFailingEventArgs e)
			{
				// With retries starting at 1, one retry is allowed unless the main window has
				// already closed, in which case the request gives up.
				if ((currentStatus & ShutDownFlags.DidFinishDisplayingMainWindow) != 0 || retries == 0)
				{
					e.Cancel = true;
				}
				else
				{
					--retries;
				}

				if (!e.Cancel) Trace.Warning(Trace.Upgrade, e.Error, "Error checking for upgrade package, retrying.");
			};

			fetchUpdate.Completed += (object s, FetchRequestCompletedEventArgs e) =>
			{
				currentStatus |= ShutDownFlags.DidFinishUpdating;
				// A package saved by this request is only applied on a later start, through the
				// stored-package path above.
				if (currentStatus == shutdownStatus) Shutdown();
			};

			fetchUpdate.Start();

			return false;
		}
		#endregion

		#region Window Event Handlers

		/// <summary>
		/// These hide the base overloads so that BeforeShutdown runs first; a call through a
		/// base-type reference skips it.
		/// </summary>
		public void Shutdown()
		{
			BeforeShutdown();
			base.Shutdown();
		}

		public void Shutdown(int exitCode)
		{
			BeforeShutdown();
			base.Shutdown(exitCode);
		}

		private void BeforeShutdown()
		{
			StartupUri = new Uri("/QuateRo;component/UI/NullWindow.xaml", UriKind.Relative);
		}

		internal void HandleMainWindowClosed()
		{
			currentStatus |= ShutDownFlags.DidFinishDisplayingMainWindow;
			if (currentStatus == shutdownStatus) Shutdown();
		}
		#endregion

		#region Properties
		string launcherName;
		public string LauncherName
		{
			get { return launcherName; }
			set
			{
				// This is a write-once value: the first non-null value sticks, and a later
				// different value throws.
				if (launcherName != null && value != launcherName)
				{
					throw new InvalidOperationException();
				}
				launcherName = value;
			}
		}

		string productName;
		public string ProductName
		{
			get { return productName; }
			set
			{
				if (productName != null && value != productName)
				{
					throw new InvalidOperationException();
				}
				productName = value;
			}
		}

		private ProductID activeProductID;
		public ProductID ActiveProductID
		{
			get { return activeProductID; }
			set
			{
				// The ID is fixed once InitSignInState has created profileState, because it was
				// already sent in the sign-in payload.
				if (profileState != null) throw new InvalidOperationException();
				if (value == activeProductID) return;
				activeProductID = value;
				OnPropertyChanged(ActiveProductID_ChangedArgs);
			}
		}

		private bool isBetaProduct;
        public bool IsBetaProduct
        {
			get { return isBetaProduct; }
			set
			{
				if (isBetaProduct == value) return;
				isBetaProduct = value;
				OnPropertyChanged(IsBetaProduct_ChangedArgs);
			}	
        }

		protected string InstanceGatingId
		{
			// If launcherName is null, this yields "QuateRo--Interactive".
			get { return @"QuateRo-" + launcherName + @"-Interactive"; }
		}

		private static readonly PropertyChangedEventArgs ActiveProductID_ChangedArgs = new PropertyChangedEventArgs("ActiveProductID");
		private static readonly PropertyChangedEventArgs IsBetaProduct_ChangedArgs = new PropertyChangedEventArgs("IsBetaProduct");
		#endregion

		#region ProfileState-dependent methods and properties
		public ProfileStateManager ProfileState
		{
			get
			{
				// This throws until InitSignInState has run, so it is not available before startup
				// finishes or on instances that exit early.
				if (profileState == null) throw new InvalidOperationException();
				return profileState;
			}
		}
		ProfileStateManager profileState;
		#endregion

		#region Shutdown locking
		[Flags]
		enum ShutDownFlags
		{
			None = 0,
			DidFinishDisplayingMainWindow = 0x1,
			DidFinishUpdating = 0x2,
			DidFinishPlaying = 0x4,
		}

		ShutDownFlags currentStatus;
		/// <summary>
		/// By default, exit waits for the main window to close and the update check to finish; the
		/// play flag is added to the mask only when a product launches.
		/// </summary>
		ShutDownFlags shutdownStatus = ShutDownFlags.DidFinishDisplayingMainWindow | ShutDownFlags.DidFinishUpdating;
		#endregion
	}
}
