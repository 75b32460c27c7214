/*
 * Hosts the launcher's main window. It holds the signed-in product manager, that manager's product
 * list and profile, and one active product picked by an ID that is bound one way from the
 * application. Class-level command bindings send the install, download, launch, upgrade, repair,
 * sign-out and connection-log commands to static handlers; each handler gets the window from the
 * sender and the product from the command parameter, and acts only when the product's Status
 * object is of a matching kind. When the active product's Status changes, the window may start an
 * install, resume a download or apply a preloaded upgrade; a flag then stops further automatic
 * starts until the next sign-in. UserDidSignIn must run before any command that reaches
 * ProductManager, and UserDidSignOut or closing the window detaches the list and product handlers.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.ComponentModel;
using QuateRo.Store;
using QuateRo.UI;
using QuateRo.Storage;

namespace QuateRo.ProductLauncher
{
	public class ProductLauncherWindow : System.Windows.Window
	{
		/// <summary>
		/// Set once an install, download or upgrade has been started, either automatically or by a
		/// command, so later Status changes don't start another one. Only UserDidSignIn clears it.
		/// </summary>
		private bool dontAutoStartProductDownload;

		/// <summary>
		/// Registered as an inheriting attached property, so any element inside the window can read
		/// the manager through GetProductManager without a reference to the window. The key is
		/// internal, so only this assembly can set the value.
		/// </summary>
		internal static readonly DependencyPropertyKey ProductManagerPropertyKey =
			DependencyProperty.RegisterAttachedReadOnly("ProductManager", typeof(ProductManager), typeof(ProductLauncherWindow), new FrameworkPropertyMetadata((ProductManager)null, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty ProductManagerProperty = ProductManagerPropertyKey.DependencyProperty;
		public static ProductManager GetProductManager(DependencyObject obj)
		{
			return (ProductManager)obj.GetValue(ProductManagerProperty);
		}
		public ProductManager ProductManager
		{
			get { return GetProductManager(this); }
			private set { SetValue(ProductManagerPropertyKey, value); }
		}

		/// <summary>
		/// Attached but not inheriting, so reading it on a child element gives the default null
		/// unless the value was set on that element.
		/// </summary>
		private static readonly DependencyPropertyKey AllProductsPropertyKey =
			DependencyProperty.RegisterAttachedReadOnly("AllProducts", typeof(ProductList), typeof(ProductLauncherWindow),
				new FrameworkPropertyMetadata((ProductList)null));
		public static readonly DependencyProperty AllProductsProperty = AllProductsPropertyKey.DependencyProperty;
		public static ProductList GetAllProducts(DependencyObject target)
		{
			return (ProductList)target.GetValue(AllProductsProperty);
		}
		public ProductList AllProducts
		{
			get { return GetAllProducts(this); }
			private set { SetValue(AllProductsPropertyKey, value); }
		}

		private static readonly DependencyPropertyKey ProfilePropertyKey =
			DependencyProperty.RegisterReadOnly("Profile", typeof(Profile), typeof(ProductLauncherWindow),
				new UIPropertyMetadata((Profile)null));
		public static readonly DependencyProperty ProfileProperty = ProfilePropertyKey.DependencyProperty;
		public Profile Profile
		{
			get { return (Profile)GetValue(ProfileProperty); }
			private set { SetValue(ProfilePropertyKey, value); }
		}

		/// <summary>
		/// This is the only writable property here. The constructor binds it one way to the
		/// application's ActiveProductID, and each change looks up the matching product.
		/// </summary>
		public static readonly DependencyProperty ActiveProductIDProperty = DependencyProperty.Register("ActiveProductID",
			typeof(ProductID), typeof(ProductLauncherWindow),
				new UIPropertyMetadata(ProductID.Invalid, HandleActiveProductIDChanged));
		/// <summary>
		/// Resolves the new ID against AllProducts and stores the product found as ActiveProduct.
		/// Before sign-in AllProducts is null, so the change is ignored; UserDidSignIn or
		/// AllProducts_CollectionChanged picks the product up later.
		/// </summary>
		private static void HandleActiveProductIDChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null || window.AllProducts == null)
				return;
			Product product = null;
			window.AllProducts.TryGetValue((ProductID)e.NewValue, out product);
			window.ActiveProduct = product;
		}
		public ProductID ActiveProductID
		{
			get { return (ProductID)GetValue(ActiveProductIDProperty); }
			set { SetValue(ActiveProductIDProperty, value); }
		}

		private static readonly DependencyPropertyKey ActiveProductPropertyKey =
			DependencyProperty.RegisterReadOnly("ActiveProduct", typeof(Product), typeof(ProductLauncherWindow),
				new UIPropertyMetadata((Product)null, HandleActiveProductChanged));
		public static readonly DependencyProperty ActiveProductProperty = ActiveProductPropertyKey.DependencyProperty;
		/// <summary>
		/// Asks WPF to re-query command availability, then moves the Status subscription from the
		/// old product to the new one. The handler is also called at once with a Status change, so
		/// a newly active product that is already installable, paused or upgradeable starts without
		/// waiting for its next change. While AllProducts is null, no subscription is moved.
		/// </summary>
		private static void HandleActiveProductChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			CommandManager.InvalidateRequerySuggested();

			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null || window.AllProducts == null)
				return;

			Product oldValue = (Product)e.OldValue;
			if (oldValue != null)
				oldValue.PropertyChanged -= window.activeProduct_PropertyChanged;
			Product newValue = (Product)e.NewValue;
			if (newValue != null)
			{
				newValue.PropertyChanged += window.activeProduct_PropertyChanged;
				window.activeProduct_PropertyChanged(newValue, new PropertyChangedEventArgs("Status"));
			}
		}
		/// <summary>
		/// Only Status changes matter here. The checks run in the order installable, paused
		/// download, preloaded; the first match acts and sets dontAutoStartProductDownload, so at
		/// most one automatic attempt happens per sign-in. A preloaded status without an upgrade
		/// does nothing and leaves the flag clear, so a later Status change can still start
		/// something.
		/// </summary>
		private void activeProduct_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "Status")
				return;
			CommandManager.InvalidateRequerySuggested();
			if (dontAutoStartProductDownload)
				return;
			Product product = (Product)sender;
			InstallableStatus installable = product.Status as InstallableStatus;
			if (installable != null)
			{
				BeginInstall(product);
				dontAutoStartProductDownload = true;
				return;
			}
			DownloadPausedStatus paused = product.Status as DownloadPausedStatus;
			if (paused != null)
			{
				paused.BeginDownload();
				dontAutoStartProductDownload = true;
				return;
			}
			PreloadedStatus preloaded = product.Status as PreloadedStatus;
			if (preloaded != null)
			{
				if (preloaded.HasUpgrade)
				{
					preloaded.Upgrade();
					dontAutoStartProductDownload = true;
				}
				return;
			}
		}
		public Product ActiveProduct
		{
			get { return (Product)GetValue(ActiveProductProperty); }
			private set { SetValue(ActiveProductPropertyKey, value); }
		}

		/// <summary>
		/// Five of these commands are shared from ProductCommands, and three are created for this
		/// window type.
		/// </summary>
		public static readonly RoutedCommand OpenAccountUrlCommand = new RoutedCommand("OpenAccountUrl", typeof(ProductLauncherWindow));
		public static readonly RoutedCommand UpgradeProductCommand = QuateRo.UI.ProductCommands.UpgradeProductCommand;
		public static readonly RoutedCommand LaunchProductCommand = QuateRo.UI.ProductCommands.LaunchProductCommand;
		public static readonly RoutedCommand InstallProductCommand = QuateRo.UI.ProductCommands.InstallProductCommand;
		public static readonly RoutedCommand StartStopDownloadCommand = QuateRo.UI.ProductCommands.StartStopDownloadCommand;
		public static readonly RoutedCommand RepairProductCommand = QuateRo.UI.ProductCommands.RepairProductCommand;
		public static readonly RoutedCommand SaveConnectionInfoCommand = new RoutedCommand("SaveConnectionInfo", typeof(ProductLauncherWindow));
		public static readonly RoutedCommand SignOutCommand = new RoutedCommand("SignOut", typeof(ProductLauncherWindow));
		/// <summary>
		/// Class bindings apply to every instance of this window. The upgrade, install, account-URL
		/// and save-connection commands are bound without a CanExecute handler, so WPF reports them
		/// as executable whenever they reach the window.
		/// </summary>
		static ProductLauncherWindow()
		{
			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
							new CommandBinding(OpenAccountUrlCommand, OpenAccountUrlCommand_Executed));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
				new CommandBinding(UpgradeProductCommand, UpgradeProductCommand_Executed));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
				new CommandBinding(LaunchProductCommand, LaunchProductCommand_Executed, LaunchProductCommand_CanExecute));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
				new CommandBinding(InstallProductCommand, InstallProductCommand_Executed));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
				new CommandBinding(StartStopDownloadCommand, StartStopDownloadCommand_Executed,
													StartStopDownloadCommand_CanExecute));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
				new CommandBinding(RepairProductCommand, RepairProductCommand_Executed, RepairProductCommand_CanExecute));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
								new CommandBinding(SignOutCommand, SignOutCommand_Executed, SignOutCommand_CanExecute));

			CommandManager.RegisterClassCommandBinding(typeof(ProductLauncherWindow),
								new CommandBinding(SaveConnectionInfoCommand, SaveConnectionInfo_Executed));
		}

		/// <summary>
		/// When the sender is not this window, CanExecute is left unset, which leaves the command
		/// disabled.
		/// </summary>
		private static void SignOutCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			var window = sender as ProductLauncherWindow;
			if (window == null)
				return;
			e.CanExecute = Application.Current.SignInState.IsSignedIn;
		}
		/// <summary>
		/// Disables the window and asks SignInState to sign out. It then runs a nested dispatcher
		/// loop until the product manager has no running torrents and the state is no longer signed
		/// in, and after that re-enables the window.
		/// </summary>
		private static void SignOutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			SignInState state = Application.Current.SignInState;
			if (!state.IsSignedIn)
				return;

			// Temporarily disable the UI while we're signing out, so the user doesn't try to 
			// use something while we signing out.

			window.EnableOrDisableLoggedInUI(false);

			// Copied into a local so that the polling lambda below reads this manager rather than
			// the window's property.
			ProductManager productManager = window.ProductManager;
			state.SignOut();

			// Wait for signout to complete. Since it's likely to take a while, we continue to have responsive UI.
			DispatcherHelpers.RunModalLoopUntil(() => !productManager.HasAnyRunningTorrents && !state.IsSignedIn );

			// The user may close the window at any time now, but nothing bad should happen.

			window.EnableOrDisableLoggedInUI(true);
		}

		/// <summary>
		/// Subclasses can override this to toggle only part of the UI; the base version enables or
		/// disables the whole window.
		/// </summary>
		protected virtual void EnableOrDisableLoggedInUI(bool enable)
		{
			IsEnabled = enable;
		}

		/// <summary>
		/// Nothing happens unless the parameter string parses as a link through ParseBeamLink and a
		/// profile is present. The link is opened for that profile's ID.
		/// </summary>
		private static void OpenAccountUrlCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			var window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			System.Uri link = QuateRo.UI.UiHelpers.ParseBeamLink(e.Parameter as string);
			if (link == null)
				return;

			if (window.Profile == null)
				return;

			QuateRo.UI.UiHelpers.OpenAccountUrl(link, window.Profile.ID);
		}
		/// <summary>
		/// A launchable update asks for confirmation first; a preloaded upgrade starts without a
		/// prompt. Lack of disk space, and any other failure, is reported to the user.
		/// </summary>
		private static void UpgradeProductCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
				return;

			// Both status checks below run in turn. A launchable status that cannot upgrade, or a
			// status of any other kind, does nothing.
			LaunchableStatus launchable = product.Status as LaunchableStatus;
			if ((launchable != null) && (launchable.CanUpgrade))
			{
				// If the localized string is missing, built-in English text is used; the repair
				// prompt and the disk-space message use the same pattern.
				string message = (string)window.TryFindResource("S_PLAUNCH_ApplyUpdatePrompt");
				if (message == null)
					message = "This will update to the latest version. Any files added or changed in the game's installation folder will be deleted. Do you wish to continue?";
				if (MessageBox.Show(window, message, window.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
					return;

				try
				{
					launchable.Upgrade();
				}
				catch (OutOfSpaceException)
				{
					window.ShowInsufficientDiskSpaceError(product);
				}
				catch (Exception error)
				{
					// Any other failure is shown too, so the update isn't taken for started.
					MessageBox.Show(window, error.Message, window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			
			PreloadedStatus preloaded = product.Status as PreloadedStatus;
			if (preloaded != null)
			{
				try
				{
					preloaded.Upgrade();
				}
				catch (OutOfSpaceException)
				{
					window.ShowInsufficientDiskSpaceError(product);
				}
				catch (Exception error)
				{
					// Any other failure is shown too, so the update isn't taken for started.
					MessageBox.Show(window, error.Message, window.Title, MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}
		/// <summary>
		/// The parameter is either a Product or a two-element array of a Product and a RunCommand;
		/// for a plain Product, cmd stays null. Any other shape, or a product whose Status is not
		/// launchable, does nothing.
		/// </summary>
		private static void LaunchProductCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			RunCommand cmd = null;
			if (product == null)
			{
				object[] paramArrayObjs = e.Parameter as object[];
				if ((paramArrayObjs != null) && (paramArrayObjs.Length == 2))
				{
					product = paramArrayObjs[0] as Product;
					cmd = paramArrayObjs[1] as RunCommand;
				}
				else
					product = null;
			}
			if (product == null)
				return;

			LaunchableStatus launchable = product.Status as LaunchableStatus;
			if (launchable == null)
				return;

			// A failed launch is only traced and keeps the window open. A successful launch closes
			// the window, which runs OnClosed and notifies the application.
			try
			{
				launchable.Launch(cmd);
			}
			catch (Exception ex)
			{
				Trace.Error(Trace.Launch, ex, "Failed to launch product {0} ({1})", product.Name, product.ID);
				return;
			}
			window.Close();
		}
		/// <summary>
		/// Accepts the same parameter shapes as the Executed handler but ignores the RunCommand.
		/// CanExecute starts at false, so every early return after that point leaves the command
		/// disabled.
		/// </summary>
		private static void LaunchProductCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			var window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			e.CanExecute = false;

			Product product = e.Parameter as Product;
			if (product == null)
			{
				object[] paramArrayObjs = e.Parameter as object[];
				if ((paramArrayObjs != null) && (paramArrayObjs.Length == 2))
				{
					product = paramArrayObjs[0] as Product;
				}
				else
					product = null;
			}
			if (product == null)
				return;

			LaunchableStatus launchable = product.Status as LaunchableStatus;
			if (launchable == null)
				return;

			e.CanExecute = launchable.CanLaunch;
		}
		/// <summary>
		/// Goes through BeginInstall, which does nothing unless Status is installable. This handler
		/// does not set dontAutoStartProductDownload.
		/// </summary>
		private static void InstallProductCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
				return;

			window.BeginInstall(product);
		}
		/// <summary>
		/// Toggles the download: a paused download resumes, a running download pauses, and a
		/// preloaded product with an upgrade applies it. Each action sets
		/// dontAutoStartProductDownload, so a manual pause, which changes Status, is not resumed at
		/// once by the automatic-start handler.
		/// </summary>
		private static void StartStopDownloadCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
				return;

			DownloadPausedStatus paused = product.Status as DownloadPausedStatus;
			if (paused != null)
			{
				paused.BeginDownload();
				window.dontAutoStartProductDownload = true;
				return;
			}

			DownloadingStatus downloading = product.Status as DownloadingStatus;
			if (downloading != null)
			{
				downloading.PauseDownload();
				window.dontAutoStartProductDownload = true;
				return;
			}

			PreloadedStatus preloaded = product.Status as PreloadedStatus;
			if (preloaded != null)
			{
				if (preloaded.HasUpgrade)
				{
					preloaded.Upgrade();
					window.dontAutoStartProductDownload = true;
				}
				return;
			}
		}
		/// <summary>
		/// When the parameter is not a Product, the command is reported as available. Otherwise the
		/// result matches the status kinds that the Executed handler acts on.
		/// </summary>
		private static void StartStopDownloadCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
			{
				e.CanExecute = true;
				return;
			}

			if (product.Status is DownloadPausedStatus || product.Status is DownloadingStatus)
			{
				e.CanExecute = true;
				return;
			}

			PreloadedStatus preloaded = product.Status as PreloadedStatus;
			if (preloaded != null)
			{
				e.CanExecute = preloaded.HasUpgrade;
				return;
			}

			e.CanExecute = false;
		}
		/// <summary>
		/// Falls back to the active product when the parameter is not a Product. Repair is done
		/// only for transfer, launchable and preloaded statuses, and only after the user answers
		/// Yes.
		/// </summary>
		private static void RepairProductCommand_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
				product = window.ActiveProduct;
			if (product == null)
				return;
			if (!(product.Status is TransferStatus || product.Status is LaunchableStatus || product.Status is PreloadedStatus))
				return;

			string message = (string)window.TryFindResource("S_PLAUNCH_RepairDataPrompt");
			if (message == null)
				message = "This will check your install for damaged files and update it to the latest version. Any intentional modifications to files in the game's installation folder will be lost. Do you wish to continue?";
			if (MessageBox.Show(window, message, window.Title, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
				return;

			window.ProductManager.RepairProductInstallation(product);
		}
		/// <summary>
		/// Uses the same status checks as the Executed handler. When there is no product at all, it
		/// still reports the command as available.
		/// </summary>
		private static void RepairProductCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
				product = window.ActiveProduct;
			if (product == null)
			{
				e.CanExecute = true;
				return;
			}

			if (product.Status is TransferStatus || product.Status is LaunchableStatus || product.Status is PreloadedStatus)
			{
				e.CanExecute = true;
				return;
			}
			e.CanExecute = false;
		}
		/// <summary>
		/// For a downloading product with a connection monitor, writes the monitor's log into the
		/// application's logs folder and then shows the user the path. The file name is built from
		/// the product ID and the current UTC time to the minute.
		/// </summary>
		private static void SaveConnectionInfo_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			ProductLauncherWindow window = sender as ProductLauncherWindow;
			if (window == null)
				return;

			Product product = e.Parameter as Product;
			if (product == null)
				return;

			DownloadingStatus downloading = product.Status as DownloadingStatus;
			if (downloading == null)
				return;

			var monitor = downloading.Monitor;
			if(monitor == null)
				return;

			string filePath = System.IO.Path.Combine(Application.Current.LogsPath, string.Format("{0}-({1:MM-dd-yyyy HHmm})-Connections.txt", product.ID, DateTime.UtcNow));

			// If writing fails, the error is traced and no message is shown.
			try
			{
				monitor.WriteInfoLog(filePath);
			}
			catch(Exception ex)
			{
				Trace.Error(Trace.Run, ex, "Failed writing connection info log.");
				return;
			}
			
			string message;
			try
			{
				// FindResource throws when the key is missing, so the catch turns that case into
				// the English fallback text.
				message = (string)window.FindResource("InfoLogMessageText");
			}
			catch
			{
				message = null;
			}
			if (message == null)
				message = "The connection log has been saved at the following location:";
			// The path goes on its own line under the message.
			message = message + '\n' + filePath;
			MessageBox.Show(window, message, window.Title, MessageBoxButton.OK, MessageBoxImage.Information);
		}
		
		/// <summary>
		///  Given either a Product or a ProductID, this resolves the argument to a product.
		/// </summary>
		private static Product ResolveProductParam(object param)
		{
			Product result = param as Product;
			if (result != null)
				return result;
			// A ProductID is looked up in the application's profile state. A missing profile
			// state, a missing product list or an unknown ID gives null.
			if (!(param is ProductID))
				return null;
			ProfileStateManager profileState = Application.Current.ProfileState;
			if (profileState == null)
				return null;
			if (profileState.Products == null)
				return null;
			ProductID productID = (ProductID)param;
			if (!profileState.Products.Products.TryGetValue(productID, out result))
				return null;
			return result;
		}

		public ProductLauncherWindow()
		{
			// The one-way binding keeps ActiveProductID in step with the application's value, so
			// its change handler chooses the active product.
			BindingOperations.SetBinding(this, ProductLauncherWindow.ActiveProductIDProperty, new Binding
			{
				Source = Application.Current,
				Path = new PropertyPath("ActiveProductID"),
				Mode = BindingMode.OneWay
			});
			// Defaults to true, so Loaded signs in with stored credentials even when AutoSignin is
			// off; subclasses can set it to false.
			ForceAutoSignIn = true;
			Loaded += new RoutedEventHandler(ProductLauncherWindow_Loaded);
			Icon = QuateRo.UI.UiHelpers.LoadWin32Icon(Application.Current.GetType().Module, "#32512");
		}

		protected bool ForceAutoSignIn
		{
			get;
			set;
		}

		/// <summary>
		/// If sign-in can begin and the stored credentials have a non-empty user name and a
		/// password, sign-in starts and the method returns without calling UserDidSignIn.
		/// Otherwise, if the user is already signed in, the profile's products are adopted
		/// directly.
		/// </summary>
		private void ProductLauncherWindow_Loaded(object sender, RoutedEventArgs e)
		{
			SignInState state = Application.Current.SignInState;
			if ((state != null) && state.CanBeginSigningIn)
			{
				if (state.AutoSignin || ForceAutoSignIn)
				{
					if (state.Credentials != null && state.Credentials.UserName != string.Empty
						&& state.Credentials.Password != null)
					{
						state.BeginSigningIn(state.Credentials);
						return;
					}
				}
			}

			if (state.IsSignedIn)
			{
				UserDidSignIn(Application.Current.ProfileState.Products);
			}
		}

		/// <summary>
		/// Asks the storage manager for a default location with room for the product's data size. A
		/// null result is treated as lack of space: the disk-space error is shown and nothing is
		/// installed.
		/// </summary>
		private void BeginInstall(Product prod)
		{
			InstallableStatus installable = prod.Status as InstallableStatus;
			if (installable == null)
				return;

			var installLocation = ProductManager.StorageManager.GetDefaultInstallLocation(ProductHelpers.GetProductDataSize(prod));
			if (installLocation == null)
			{
				ShowInsufficientDiskSpaceError(prod);
				return;
			}

			installable.Install(installLocation);
		}
		/// <summary>
		/// The message template takes the formatted size as {0} and the product name as {1}. The
		/// size is formatted by a localized converter, then a shared converter, or else by plain
		/// ToString; with no converter and a BeamSize of 1024, the text reads "At least 1024 of
		/// free space".
		/// </summary>
		private void ShowInsufficientDiskSpaceError(Product product)
		{
			string message = (string)TryFindResource("S_PLAUNCH_NoSpaceToInstall");
			if (message == null)
				message = "You don't have enough free disk space to install {1}. (At least {0} of free space is required.)";
			IValueConverter converter = (IValueConverter)this.TryFindResource("S_PLAUNCH_FileSizeFormatter");
			if (converter == null)
				converter = (IValueConverter)this.TryFindResource("Shared_FileSizeConverter");
			string fileSizeString;
			if (converter != null)
				fileSizeString = (string)converter.Convert(product.BeamSize, typeof(string), null, System.Globalization.CultureInfo.CurrentCulture);
			else
				fileSizeString = product.BeamSize.ToString();
			message = string.Format(message, fileSizeString, product.Name);
			MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Stop);
		}

		/// <summary>
		/// Clears the auto-start flag, then publishes the manager, its product list and its
		/// profile. AllProducts is set before ActiveProduct because HandleActiveProductChanged
		/// ignores changes while the list is null, and the Status subscription would otherwise be
		/// skipped.
		/// </summary>
		internal void UserDidSignIn(ProductManager productManager)
		{
			dontAutoStartProductDownload = false;
			ProductManager = productManager;
			AllProducts = productManager.Products;
			Profile = productManager.Profile;
			Product prod;
			if (ActiveProductID != ProductID.Invalid && ProductManager.Products.TryGetValue(ActiveProductID, out prod))
				ActiveProduct = prod;
			// Covers an ActiveProductID whose product only appears in the list later.
			AllProducts.CollectionChanged += new NotifyCollectionChangedEventHandler(AllProducts_CollectionChanged);
		}
		/// <summary>
		/// Removing a new delegate for the same method works because delegates compare equal by
		/// target and method. ActiveProduct is cleared while AllProducts is still set, so its
		/// change handler unsubscribes from the old product's Status.
		/// </summary>
		internal void UserDidSignOut()
		{
			AllProducts.CollectionChanged -= new NotifyCollectionChangedEventHandler(AllProducts_CollectionChanged);
			ActiveProduct = null;
			ProductManager = null;
			AllProducts = null;
			Profile = null;
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);

			// Cleared while AllProducts is still set, so the Status handler leaves the product.
			ActiveProduct = null;
			if (AllProducts != null)
				AllProducts.CollectionChanged -= new NotifyCollectionChangedEventHandler(AllProducts_CollectionChanged);

			// Notifies the application last, once this window no longer listens to the product
			// list.
			Application.Current.HandleMainWindowClosed();
		}

		/// <summary>
		/// Fills in the active product only while none is set and the ID is valid, for example when
		/// the product enters the list after sign-in. Move actions are skipped because a move adds
		/// no new item.
		/// </summary>
		private void AllProducts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (ActiveProduct != null || ActiveProductID == ProductID.Invalid)
				return;
			if (e.Action == NotifyCollectionChangedAction.Move)
				return;
			Product prod;
			AllProducts.TryGetValue(ActiveProductID, out prod);
			ActiveProduct = prod;
		}
	}
} 
