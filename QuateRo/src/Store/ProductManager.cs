/*
 * Keeps a Status object on every catalogue product for the signed-in profile, and installs,
 * upgrades, repairs, launches and uninstalls products. The status comes from four inputs: the
 * licence list, the storage locations, a per-product .status file, and any live torrent transfer.
 * Each product in the collection has its PropertyChanged subscribed, so when a Beam arrives a
 * waiting install starts and the status is recomputed; storage and licence changes recompute
 * status too. Transfers live in a dictionary keyed by product ID and are all closed by Stop.
 * Process exits and the prerequisite response come back to the creating thread through
 * Dispatcher.BeginInvoke, because most public members call VerifyAccess.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using MonoTorrent.Client;
using QuateRo.Storage;

namespace QuateRo.Store
{
	/// <summary>
	/// The signed-in user's products: the catalogue, what each one is to the user (its status),
	/// and installing, launching, upgrading and uninstalling them. Lives on the thread that made
	/// it.
	/// </summary>
	public class ProductManager : DispatcherObject, INotifyPropertyChanged
	{
		/// <summary>
		/// One shared args instance per property, reused for every change notification.
		/// </summary>
		private static readonly PropertyChangedEventArgs AllowUploading_ChangedArgs = new PropertyChangedEventArgs("AllowUploading");
		private static readonly PropertyChangedEventArgs PrerequisitesAreLoaded_ChangedArgs = new PropertyChangedEventArgs("PrerequisitesAreLoaded");

		/// <summary>
		/// The port the transfer engine listens on, mapped on the router while the manager runs.
		/// </summary>
		private const int TransferPort = 52100;

		/// <summary>
		/// These are the texts stored in a product's .status file beside its .beam.
		/// ReadTransferState trims the file text before comparing it with them.
		/// </summary>
		internal const string StateDownloading = "downloading";
		internal const string StatePaused = "paused";
		internal const string StateComplete = "complete";

		private readonly ProductCache productCache;
		/// <summary>
		/// Holds at most one live transfer per product, from CreateTransfer until CloseTransfer or
		/// Stop. While an entry exists, ComputeProductStatus reports that transfer's status.
		/// </summary>
		private readonly Dictionary<ProductID, TorrentTransfer> transfers = new Dictionary<ProductID, TorrentTransfer>();
		/// <summary>
		/// Install folders waiting for a product's torrent. An entry is consumed in
		/// Product_PropertyChanged once Beam is non-null.
		/// </summary>
		private readonly Dictionary<ProductID, StorageLocation> pendingInstalls = new Dictionary<ProductID, StorageLocation>();
		/// <summary>
		/// Counts launched processes not yet seen exiting. Each launch adds one and each exit
		/// callback takes one away; uninstalling is refused while the count is above zero.
		/// </summary>
		private readonly Dictionary<ProductID, int> runningProducts = new Dictionary<ProductID, int>();
		/// <summary>
		/// Filled by ParsePrerequisites; a later element with the same ID replaces an earlier one.
		/// </summary>
		private readonly Dictionary<PrerequisiteID, Prerequisite> prerequisites = new Dictionary<PrerequisiteID, Prerequisite>();
		private PortMapping portMapping;
		private FetchRequest prerequisitesFetch;
		private bool allowUploading;
		private bool prerequisitesAreLoaded;
		/// <summary>
		/// Set by AutoResumeDownloads and never cleared here. From then on, ComputeProductStatus
		/// starts any leftover transfer whose file says downloading.
		/// </summary>
		private bool autoResumeDownloads;

		public ProductManager(Profile profile, string cacheDirectory)
		{
			if (profile == null)
				throw new ArgumentNullException("profile");
			Profile = profile;
			CacheDirectory = cacheDirectory;
			StorageManager = new StorageManager();
			// Listens on the same port that Start maps on the router. The profile's encryption
			// setting is read only once, here.
			Engine = new ClientEngine(new EngineSettings { ListenPort = TransferPort, EncryptConnections = profile.EncryptTorrentTraffic });
			// The cache's Objects collection is the Products list, so products appear as the cache
			// loads them.
			productCache = new ProductCache(this, Path.Combine(cacheDirectory, "Products"));

			Products.CollectionChanged += Products_CollectionChanged;
			// A location change recomputes only the product it names, and only if that product is
			// in the catalogue.
			StorageManager.ProductLocationsChanged += (s, e) =>
			{
				Product product;
				if (Products.TryGetValue(e.ProductID, out product))
					ComputeProductStatus(product);
			};
			// The handler ignores which licences changed and recomputes every product.
			Profile.LicensedProducts.CollectionChanged += (s, e) => Products.ForEach(ComputeProductStatus);
		}

		#region State

		public Profile Profile { get; private set; }

		public string CacheDirectory { get; private set; }

		public ProductList Products
		{
			get { return productCache.Objects; }
		}

		public StorageManager StorageManager { get; private set; }

		internal ClientEngine Engine { get; private set; }

		/// <summary>
		/// Whether transfers may upload to other peers.
		/// </summary>
		public bool AllowUploading
		{
			get { return allowUploading; }
			set
			{
				if (allowUploading == value)
					return;
				allowUploading = value;
				OnPropertyChanged(AllowUploading_ChangedArgs);
			}
		}

		public bool HasAnyRunningTorrents
		{
			// Computed on each read: true as soon as any tracked transfer reports running.
			get { return transfers.Values.Any(t => t.IsRunning); }
		}

		public bool PrerequisitesAreLoaded
		{
			get { return prerequisitesAreLoaded; }
			private set
			{
				if (prerequisitesAreLoaded == value)
					return;
				prerequisitesAreLoaded = value;
				OnPropertyChanged(PrerequisitesAreLoaded_ChangedArgs);
			}
		}
		#endregion

		#region Starting and stopping

		/// <summary>
		/// Loads the catalogue (the cache, then the server) and the prerequisite list.
		/// </summary>
		public virtual void Start()
		{
			// The catalogue starts loading first, then the prerequisite fetch, then the router
			// mapping.
			VerifyAccess();
			productCache.Start();
			FetchPrerequisites();
			portMapping = new PortMapping(Mono.Nat.Protocol.Tcp, TransferPort) { Description = "QuateRo transfers" };
			portMapping.Start();
		}

		public virtual void Stop()
		{
			VerifyAccess();
			// prerequisitesFetch stays null unless Start has run.
			if (prerequisitesFetch != null)
				prerequisitesFetch.Abort();
			// Runs over a snapshot, then the dictionary is cleared. Products keep their last
			// Status until something recomputes it.
			foreach (var transfer in transfers.Values.ToList())
				transfer.Close();
			transfers.Clear();
			productCache.Stop();
			if (portMapping != null)
				portMapping.Stop();
			// Clearing the field makes a second Stop skip the mapping.
			portMapping = null;
		}

		/// <summary>
		/// Fetches only the one product's feed (and the private feed unless for a beta); before
		/// <see cref="Start"/>.
		/// </summary>
		public void SetSingleProductMode(ProductID id, bool isBeta)
		{
			productCache.RestrictedListId = id;
			productCache.CheckPrivateFeed = !isBeta;
		}

		public void RefreshProductData(ProductID id, bool isPrivate)
		{
			productCache.RefreshProductData(id, isPrivate);
		}
		#endregion

		#region Product list changes

		private void Products_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Replace is handled as a removal and then an add, so the old item is unsubscribed and
			// the new one is subscribed and given a status. Move falls through and does nothing.
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					HandleNewProducts(e.NewItems);
					break;
				case NotifyCollectionChangedAction.Remove:
					HandleRemoveProducts(e.OldItems);
					break;
				case NotifyCollectionChangedAction.Replace:
					HandleRemoveProducts(e.OldItems);
					HandleNewProducts(e.NewItems);
					break;
				case NotifyCollectionChangedAction.Reset:
					HandleResetProducts();
					break;
			}
		}

		protected virtual void HandleResetProducts()
		{
			// Every current product is unsubscribed first, so that HandleNewProducts leaves each
			// one with a single handler.
			Products.ForEach(p => p.PropertyChanged -= Product_PropertyChanged);
			// The snapshot supplies the IList that HandleNewProducts takes.
			HandleNewProducts(Products.ToList());
		}

		protected virtual void HandleNewProducts(IList products)
		{
			foreach (Product product in products)
			{
				product.PropertyChanged += Product_PropertyChanged;
				ComputeProductStatus(product);
			}
		}

		protected virtual void HandleRemoveProducts(IList products)
		{
			foreach (Product product in products)
				product.PropertyChanged -= Product_PropertyChanged;
		}

		/// <summary>
		/// New metadata (a newer torrent above all) can change what the user can do.
		/// </summary>
		private void Product_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only a Beam change, or a notification with no single property named, goes on to the
			// pending install and the status step.
			if (e.PropertyName != string.Empty && e.PropertyName != "Beam")
				return;
			var product = (Product)sender;
			StorageLocation location;
			// A waiting install starts only once the torrent bits are present. The status is then
			// computed again below, on top of the call inside BeginDownload.
			if (pendingInstalls.TryGetValue(product.ID, out location) && product.Beam != null)
			{
				pendingInstalls.Remove(product.ID);
				StartTransfer(product, location, product.Beam);
			}
			ComputeProductStatus(product);
		}
		#endregion

		#region Status

		/// <summary>
		/// Sets what the product is to the user: bought or not, its data present or not, being
		/// transferred or not.
		/// </summary>
		internal void ComputeProductStatus(Product product)
		{
			// The licence flag is set on every call, even when the status object stays the same.
			bool licensed = Profile.LicensedProducts.Contains(product.ID);
			product.IsLicensedToUser = licensed;

			TorrentTransfer transfer;
			// While a transfer exists, the status is replaced only when its type changes. An
			// existing status of the same type is kept as is.
			if (transfers.TryGetValue(product.ID, out transfer))
			{
				var current = product.Status as TransferStatus;
				var next = transfer.CreateStatus();
				if (current == null || current.GetType() != next.GetType())
					product.Status = next;
				return;
			}

			// With no data on disk, a licensed product becomes installable and an unlicensed one
			// purchasable; a status already of that type is kept.
			var location = GetProductLocation(product.ID);
			if (location == null)
			{
				if (licensed && !(product.Status is InstallableStatus))
					product.Status = new InstallableStatus(product, this);
				else if (!licensed && !(product.Status is PurchasableStatus))
					product.Status = new PurchasableStatus(product, this);
				return;
			}

			// A missing or unreadable file reads as downloading, so data with no status file
			// counts as unfinished.
			var transferState = ReadTransferState(location, product.ID);
			if (transferState != StateComplete)
			{
				// Data left from a transfer that hasn't finished: it goes on when started again, or
				// at once when it was downloading as the program last ended.
				transfer = CreateTransfer(product, location);
				// CreateTransfer returns null when the torrent can't be read; the status is then
				// left unchanged.
				if (transfer != null)
				{
					product.Status = transfer.CreateStatus();
					// Only a state of downloading resumes on its own; a paused transfer waits for
					// the user.
					if (autoResumeDownloads && transferState == StateDownloading)
						transfer.StartDownload();
				}
				return;
			}

			bool hasUpgrade = HasUpgrade(product, location);
			if (licensed)
			{
				// The current LaunchableStatus is reused if there is one and only its flags are
				// updated. CanLaunch needs at least one run command, and CanUpgrade simply mirrors
				// HasUpgrade.
				var launchable = product.Status as LaunchableStatus ?? new LaunchableStatus(product, this);
				launchable.CanLaunch = product.RunCommands.Length > 0;
				launchable.HasUpgrade = hasUpgrade;
				launchable.CanUpgrade = hasUpgrade;
				product.Status = launchable;
			}
			else
			{
				// The data is on disk but there is no licence: it can be upgraded, not launched.
				var preloaded = product.Status as PreloadedStatus ?? new PreloadedStatus(product, this);
				preloaded.HasUpgrade = hasUpgrade;
				product.Status = preloaded;
			}
		}

		/// <summary>
		/// Whether the catalogue's torrent differs from the installed one.
		/// </summary>
		private static bool HasUpgrade(Product product, StorageLocation location)
		{
			var beam = product.Beam;
			if (beam == null)
				return false;
			try
			{
				// Compares the info hash of the installed .beam file with that of the catalogue
				// bits. Any failure, such as a missing file or an unparsable torrent, is logged
				// and counts as no upgrade.
				var installed = MonoTorrent.Common.Torrent.Load(File.ReadAllBytes(GetBeamPath(location, product.ID)));
				return installed.InfoHash != MonoTorrent.Common.Torrent.Load(beam.Bits).InfoHash;
			}
			catch (Exception ex)
			{
				Trace.Warning(Trace.Upgrade, ex, "Can't compare the torrents of {0}.", product.ID);
				return false;
			}
		}

		/// <summary>
		/// The install folder holding the product's data; null when it has none.
		/// </summary>
		public StorageLocation GetProductLocation(ProductID id)
		{
			// When the product sits in several locations, the first one reported wins.
			return StorageManager.GetProductLocations(id).FirstOrDefault();
		}
		#endregion

		#region Installing and transfers

		internal static string GetBeamPath(StorageLocation location, ProductID id)
		{
			// Yields location/<id>.beam; the .status file beside it uses the same naming.
			return Path.Combine(location.Path, id.ToString() + ".beam");
		}

		private static string GetTransferStatePath(StorageLocation location, ProductID id)
		{
			return Path.Combine(location.Path, id.ToString() + ".status");
		}

		internal static void WriteTransferState(StorageLocation location, ProductID id, string state)
		{
			File.WriteAllText(GetTransferStatePath(location, id), state);
		}

		private static string ReadTransferState(StorageLocation location, ProductID id)
		{
			// Any IOException, including a missing file, gives downloading. Trim drops a trailing
			// newline.
			try { return File.ReadAllText(GetTransferStatePath(location, id)).Trim(); }
			catch (IOException) { return StateDownloading; }
		}

		/// <summary>
		/// Starts downloading the product into the location, once its torrent is at hand.
		/// </summary>
		internal void InstallProduct(Product product, StorageLocation location)
		{
			VerifyAccess();
			if (location == null)
				throw new ArgumentNullException("location");
			// Reading Beam is what asks for the torrent when it is not yet loaded.
			var beam = product.Beam;
			if (beam == null)
			{
				// Reading Beam has asked for it; the transfer starts when it arrives.
				pendingInstalls[product.ID] = location;
				return;
			}
			StartTransfer(product, location, beam);
		}

		private void StartTransfer(Product product, StorageLocation location, CachedData.CachedBits beam)
		{
			Trace.Info(Trace.Install, "Downloading {0} ({1}) to {2}.", product.Name, product.ID, location.Path);
			// Any earlier transfer is closed first. The .beam is written before AddProduct,
			// because the location change recomputes status and that can create the transfer.
			CloseTransfer(product.ID);
			Directory.CreateDirectory(location.GetDataPath(product.ID));
			File.WriteAllBytes(GetBeamPath(location, product.ID), beam.Bits);
			location.AddProduct(product.ID);
			BeginDownload(product, location);
		}

		/// <summary>
		/// Downloads the product's torrent in the location (what is there already is checked).
		/// </summary>
		private void BeginDownload(Product product, StorageLocation location)
		{
			// The state is written first, so that any status read from now on sees downloading
			// rather than complete.
			WriteTransferState(location, product.ID, StateDownloading);
			// Adding the product to the location may have made its transfer already.
			TorrentTransfer transfer;
			if (!transfers.TryGetValue(product.ID, out transfer))
				transfer = CreateTransfer(product, location);
			if (transfer != null)
				transfer.StartDownload();
			ComputeProductStatus(product);
		}

		private TorrentTransfer CreateTransfer(Product product, StorageLocation location)
		{
			try
			{
				var transfer = new TorrentTransfer(this, product, location);
				// Overwrites any existing entry; StartTransfer and RepairProductInstallation close
				// the previous transfer before getting here.
				transfers[product.ID] = transfer;
				return transfer;
			}
			catch (Exception ex)
			{
				// A constructor failure leaves no entry in the dictionary.
				Trace.Error(Trace.Transfer, ex, "Can't read the torrent of {0}.", product.ID);
				return null;
			}
		}

		private void CloseTransfer(ProductID id)
		{
			TorrentTransfer transfer;
			if (transfers.TryGetValue(id, out transfer))
			{
				// The entry is removed before Close is called.
				transfers.Remove(id);
				transfer.Close();
			}
		}

		internal void HandleTransferComplete(TorrentTransfer transfer)
		{
			TorrentTransfer current;
			// Completions from a transfer that has been replaced or closed are ignored.
			if (!transfers.TryGetValue(transfer.Product.ID, out current) || current != transfer)
				return;
			Trace.Info(Trace.Transfer, "Downloaded {0} ({1}).", transfer.Product.Name, transfer.Product.ID);
			// The order matters. The state is marked complete before the transfer closes, so the
			// recomputed status takes the complete branch and becomes launchable or preloaded; the
			// event comes last.
			WriteTransferState(transfer.Location, transfer.Product.ID, StateComplete);
			CloseTransfer(transfer.Product.ID);
			transfer.Location.MeasureStoredData();
			ComputeProductStatus(transfer.Product);
			OnProductDownloaded(new ProductDownloadEventArgs(transfer.Product, transfer.InfoHash));
		}

		/// <summary>
		/// Starts the transfers that were downloading when the program last ended, now and as
		/// their products arrive.
		/// </summary>
		public void AutoResumeDownloads()
		{
			VerifyAccess();
			autoResumeDownloads = true;
			// Runs over a snapshot. Only stopped transfers whose file says downloading are
			// started; transfers created later are resumed through the flag.
			foreach (var transfer in transfers.Values.ToList())
			{
				if (!transfer.IsRunning && ReadTransferState(transfer.Location, transfer.Product.ID) == StateDownloading)
					transfer.StartDownload();
			}
		}

		/// <summary>
		/// Downloads a product just bought, into the default install folder.
		/// </summary>
		public void AutoDownloadProduct(Product product)
		{
			VerifyAccess();
			// Acts only when the status is InstallableStatus, which means licensed, with no data
			// on disk and no transfer.
			var installable = product.Status as InstallableStatus;
			if (installable == null)
				return;
			// Returns null when no install folder has room for the data size.
			var location = StorageManager.GetDefaultInstallLocation(product.GetProductDataSize());
			if (location == null)
			{
				Trace.Warning(Trace.Install, "No install folder has room for {0}.", product.ID);
				return;
			}
			installable.Install(location);
		}

		/// <summary>
		/// Downloads the catalogue's newer data over the installed one.
		/// </summary>
		public void UpgradeProduct(Product product)
		{
			VerifyAccess();
			var location = GetProductLocation(product.ID);
			var beam = product.Beam;
			if (location == null || beam == null)
				throw new InvalidOperationException("Nothing to upgrade.");
			// Only the growth must fit. For example, a new size of 5000 bytes over 3000 already
			// stored needs 2000; if the data shrinks, Math.Max clamps the need to 0.
			long growth = Math.Max(0, product.GetProductDataSize() - location.MeasureProductData(product.ID));
			if (!location.CouldAccept(growth))
				throw new OutOfSpaceException(string.Format("No room for the upgrade of {0} in {1}.", product.ID, location.Path));
			StartTransfer(product, location, beam);
		}

		/// <summary>
		/// Checks the installed data again and downloads what is missing.
		/// </summary>
		public void RepairProductInstallation(Product product)
		{
			VerifyAccess();
			var location = GetProductLocation(product.ID);
			if (location == null)
				return;
			// BeginDownload reuses any transfer still in the dictionary, so closing it here makes
			// it build a new one that checks the data again.
			CloseTransfer(product.ID);
			BeginDownload(product, location);
		}
		#endregion

		#region Launching

		/// <summary>
		/// Launches the product's default command; false when it isn't installed or has none.
		/// </summary>
		public bool LaunchProduct(Product product)
		{
			// This overload checks the status and reports failure as false, where the other
			// overload throws.
			var launchable = product.Status as LaunchableStatus;
			if (launchable == null || !launchable.CanLaunch)
				return false;
			LaunchProduct(product, null);
			return true;
		}

		/// <summary>
		/// Starts the command (the default when null) in the product's working folder and watches
		/// the process until it exits.
		/// </summary>
		public void LaunchProduct(Product product, RunCommand command)
		{
			VerifyAccess();
			var location = GetProductLocation(product.ID);
			if (location == null)
				throw new InvalidOperationException("The product is not installed.");
			// A null command means the first run command; with none, the next check throws.
			command = command ?? product.RunCommands.FirstOrDefault();
			if (command == null || string.IsNullOrEmpty(command.Executable))
				throw new InvalidOperationException("The product has no command.");

			// A null Cwd makes the install folder itself the working folder.
			var cwd = Path.Combine(location.Path, product.Cwd ?? string.Empty);
			var executable = Path.Combine(cwd, command.Executable);
			var process = Process.Start(new ProcessStartInfo(executable, command.Arguments) { WorkingDirectory = cwd, UseShellExecute = false });
			var started = DateTime.Now;
			var launchId = process.Id;
			int running;
			// When the product has no entry yet, TryGetValue leaves running at 0.
			runningProducts.TryGetValue(product.ID, out running);
			runningProducts[product.ID] = running + 1;
			Trace.Info(Trace.Launch, "Launched {0} ({1}): {2}", product.Name, product.ID, executable);
			OnProductLaunched(new ProductLaunchEventArgs(product, "\"" + executable + "\" " + command.Arguments, cwd, started, launchId));

			// The wait runs on a pool thread so the dispatcher isn't blocked. The count and the
			// event go back through the dispatcher, and the duration is ended minus started on the
			// local clock.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				process.WaitForExit();
				var exitCode = process.ExitCode;
				var ended = DateTime.Now;
				Dispatcher.BeginInvoke(new Action(() =>
				{
					runningProducts[product.ID]--;
					OnProductShutdown(new ProductShutdownEventArgs(product, ended, launchId, exitCode, ended - started));
				}));
			});
		}

		private bool IsProductRunning(ProductID id)
		{
			int running;
			return runningProducts.TryGetValue(id, out running) && running > 0;
		}

		/// <summary>
		/// A Windows shortcut (.lnk) that starts the product's default command.
		/// </summary>
		public void CreateShortcut(Product product, string path)
		{
			var location = GetProductLocation(product.ID);
			// Uses the default command, the same one LaunchProduct(product) starts.
			var command = product.RunCommands.FirstOrDefault();
			if (location == null || command == null)
				throw new InvalidOperationException("The product is not installed.");
			var cwd = Path.Combine(location.Path, product.Cwd ?? string.Empty);

			var shellType = Type.GetTypeFromProgID("WScript.Shell");
			var shell = Activator.CreateInstance(shellType);
			// Windows Script Host's shell object, driven by late-bound reflection: CreateShortcut
			// returns a shortcut object, its properties are set, and Save writes it to path.
			var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
			var shortcutType = shortcut.GetType();
			shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { Path.Combine(cwd, command.Executable) });
			shortcutType.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { command.Arguments });
			shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { cwd });
			shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
		}
		#endregion

		#region Uninstalling

		public UninstallProductTask CreateUninstaller(Product product)
		{
			return new UninstallProductTask(this, product);
		}

		/// <summary>
		/// Removes a product's data from its install folder. Refused while the product runs.
		/// </summary>
		public class UninstallProductTask : TaskObject
		{
			private readonly ProductManager manager;

			internal UninstallProductTask(ProductManager manager, Product product)
			{
				this.manager = manager;
				Product = product;
			}

			public Product Product { get; private set; }

			public void BeginUninstalling()
			{
				// State is captured on the calling thread before the task runs: the transfer is
				// closed, and the location and the running flag are stored in Work.
				VerifyAccess();
				manager.CloseTransfer(Product.ID);
				BeginRunningTask(new Work { Location = manager.GetProductLocation(Product.ID), IsRunning = manager.IsProductRunning(Product.ID) });
			}

			private sealed class Work
			{
				public StorageLocation Location;
				public bool IsRunning;
			}

			protected override object DoTask(object taskParameter)
			{
				var work = (Work)taskParameter;
				// The running check uses the snapshot taken when uninstalling began.
				if (work.IsRunning)
					throw new ProductIsRunningException("The product is running.");
				if (work.Location != null)
					DeleteProductData(work.Location, Product.ID);
				// The location goes back to OnTaskSuccess; it is null when nothing was installed,
				// and then the manager isn't told.
				return work.Location;
			}

			protected override void OnTaskSuccess(object taskResult)
			{
				var location = taskResult as StorageLocation;
				if (location != null)
					manager.HandleUninstalled(Product, location);
				base.OnTaskSuccess(taskResult);
			}
		}

		private static void DeleteProductData(StorageLocation location, ProductID id)
		{
			var data = location.GetDataPath(id);
			if (Directory.Exists(data))
				Directory.Delete(data, true);
			// File.Delete does nothing when the file is already gone.
			File.Delete(GetTransferStatePath(location, id));
			File.Delete(GetBeamPath(location, id));
		}

		private void HandleUninstalled(Product product, StorageLocation location)
		{
			Trace.Info(Trace.Install, "Uninstalled {0} ({1}).", product.Name, product.ID);
			// Once the location no longer lists the product, the recomputed status is installable
			// or purchasable.
			location.RemoveProduct(product.ID);
			ComputeProductStatus(product);
		}
		#endregion

		#region Prerequisites

		/// <summary>
		/// Loads the list of runtime installers that products may need.
		/// </summary>
		private void FetchPrerequisites()
		{
			prerequisitesFetch = new FetchRequest(NetHelpers.GetResourceUri("client/prerequisites", TargetServer.Store), (f, r) =>
			{
				// The XML is parsed in the response callback, and the parsed root is handed to
				// ParsePrerequisites through the dispatcher.
				var doc = XDocument.Load(new StreamReader(r.GetResponseStream()));
				Dispatcher.BeginInvoke(new Action(() => ParsePrerequisites(doc.Root)));
			});
			prerequisitesFetch.Start();
		}

		internal void ParsePrerequisites(XElement list)
		{
			var downloadPath = Path.Combine(CacheDirectory, "Prerequisites");
			Directory.CreateDirectory(downloadPath);
			// Each element is parsed on its own, so a bad one is logged and skipped. The loaded
			// flag is set even when every element fails.
			foreach (var element in list.Elements())
			{
				try
				{
					var prerequisite = Prerequisite.Parse(element);
					prerequisite.InitDownloadPath(downloadPath);
					prerequisites[prerequisite.ID] = prerequisite;
				}
				catch (Exception ex)
				{
					Trace.Warning(Trace.Install, ex, "Bad prerequisite in the list.");
				}
			}
			PrerequisitesAreLoaded = true;
		}

		/// <summary>
		/// The product's prerequisites that this machine lacks.
		/// </summary>
		public List<Prerequisite> GetNotYetInstalledPrerequisites(Product product)
		{
			var result = new List<Prerequisite>();
			// IDs missing from the loaded list are skipped, so prerequisites not yet loaded never
			// appear here.
			foreach (var id in product.Prerequisites)
			{
				Prerequisite prerequisite;
				if (prerequisites.TryGetValue(id, out prerequisite) && !prerequisite.CheckIsInstalled())
					result.Add(prerequisite);
			}
			return result;
		}

		/// <summary>
		/// Runs the downloaded installers one after the other, keeping the UI alive meanwhile.
		/// </summary>
		public void InstallPrerequisites(List<Prerequisite> toInstall)
		{
			VerifyAccess();
			// Only installers already downloaded run. A failing one is logged and the loop moves
			// on to the next.
			foreach (var prerequisite in toInstall.Where(p => p.IsInstallerDownloaded))
			{
				try
				{
					Trace.Info(Trace.Install, "Installing {0}.", prerequisite.Name);
					var process = Process.Start(new ProcessStartInfo(prerequisite.GetFilePath(), prerequisite.CommandLine) { UseShellExecute = false });
					// Pumps the dispatcher until the installer exits, so this call returns only
					// when all installers are done.
					DispatcherHelpers.RunModalLoopUntil(() => process.HasExited);
				}
				catch (Exception ex)
				{
					Trace.Error(Trace.Install, ex, "Couldn't install {0}.", prerequisite.Name);
				}
			}
		}
		#endregion

		#region Events

		public event ProductLaunchEventHandler ProductLaunched;

		protected virtual void OnProductLaunched(ProductLaunchEventArgs e)
		{
			// Copying the delegate first means a handler removed during the check can't leave a
			// null to call.
			var handler = ProductLaunched;
			if (handler != null)
				handler(this, e);
		}

		public event ProductExitEventHandler ProductShutdown;

		protected virtual void OnProductShutdown(ProductShutdownEventArgs e)
		{
			var handler = ProductShutdown;
			if (handler != null)
				handler(this, e);
		}

		public event ProductDownloadEventHandler ProductDownloaded;

		protected virtual void OnProductDownloaded(ProductDownloadEventArgs e)
		{
			var handler = ProductDownloaded;
			if (handler != null)
				handler(this, e);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, e);
		}
		#endregion
	}
}
