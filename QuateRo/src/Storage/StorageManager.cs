using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Threading;
using QuateRo;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using QuateRo.Store;

namespace QuateRo.Storage
{
    /// <summary>
    /// Maintains knowledge about products, their storage locations and the available storage space.
    /// </summary>
	public class StorageManager : DispatcherObject, INotifyPropertyChanged
	{
		private static readonly PropertyChangedEventArgs StoredDataSize_ChangedArgs = new PropertyChangedEventArgs("StoredDataSize");
		private static readonly PropertyChangedEventArgs FreeStorageSpace_ChangedArgs = new PropertyChangedEventArgs("FreeStorageSpace");
		private static readonly StorageLocation[] noLocations = new StorageLocation[0];

		private ObservableCollection<Volume> volumes;
		private ObservableCollection<StorageLocation> locations;
		private long storedDataSize;
		private long freeStorageSpace;

		public ReadOnlyObservableCollection<Volume> Volumes
		{
			get;
			private set;
		}

		public ReadOnlyObservableCollection<StorageLocation> Locations
		{
			get;
			private set;
		}

		public long StoredDataSize
		{
			get
			{
				return storedDataSize;
			}
			private set
			{
				if (storedDataSize == value)
					return;
				storedDataSize = value;
				OnPropertyChanged(StoredDataSize_ChangedArgs);
			}
		}

		public long FreeStorageSpace
		{
			get
			{
				return freeStorageSpace;
			}
			set
			{
				if (freeStorageSpace == value)
					return;
				freeStorageSpace = value;
				OnPropertyChanged(FreeStorageSpace_ChangedArgs);
			}
		}

		private void RecomputeStoredDataSize()
		{
			// Also refreshes FreeStorageSpace, because stored data consumes volume space.
			StoredDataSize = this.Locations.Sum(l => l.StoredDataSize);
			FreeStorageSpace = this.Volumes.Sum(v => v.AvailableSpace);
		}

		internal void RecomputeAvailableSpace()
		{
			// Throws unless it is called on the dispatcher thread that created this manager.
			this.VerifyAccess();
			FreeStorageSpace = this.Volumes.Sum(v => v.AvailableSpace);
		}

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public StorageManager()
		{
			volumes = new ObservableCollection<Volume>();
			this.Volumes = new ReadOnlyObservableCollection<Volume>(volumes);
			locations = new ObservableCollection<StorageLocation>();
			this.Locations = new ReadOnlyObservableCollection<StorageLocation>(locations);
			// Only volumes are observed directly. The locations collection is filled through
			// volume and location hooks.
			this.volumes.CollectionChanged += volumes_CollectionChanged;
		}

		/// <summary>
		/// Gets the current configuration.
		/// </summary>
		/// <returns>The configuration.</returns>
		public Configuration GetConfiguration()
		{
			var cfg = new Configuration();
			foreach (var vol in this.volumes)
				cfg.Volumes.Add(new VolumeSetup(vol.Name) { FreeSpaceLimit = vol.FreeSpaceLimit });
			var locs = locations.ToArray();
			// Ranks assigned by UpdateConfiguration are list indices, so their difference stays
			// small. Paths are written in rank order, and a later UpdateConfiguration compacts
			// ranks 0 and 2 to 0 and 1.
			Array.Sort(locs, (a, b) => a.PreferenceRank - b.PreferenceRank);
			cfg.StoragePaths.AddRange(locs.Select(l => l.Path));
			return cfg;
		}

		/// <summary>
		/// Updates the storage manager's configuration.
		/// </summary>
		/// <param name="configuration">The new configuration.</param>
		public void UpdateConfiguration(Configuration configuration)
		{
			if (configuration == null)
				throw new ArgumentNullException("configuration");
			// Validation runs before any state is touched.
			configuration.Validate();
			// removals are only done if there are no products in the respective folders
			var removedLocations = new List<StorageLocation>();
			foreach (var loc in this.locations)
			{
				// Paths are compared case-insensitively, matching how Windows treats folder names.
				if (!configuration.StoragePaths.Contains(loc.Path, StringComparer.OrdinalIgnoreCase))
				{
					if (loc.Products.Count != 0)
						throw new InvalidOperationException("Cannot remove a non-empty location while the storage manager is running.");
					removedLocations.Add(loc);
				}
			}
			// Removal is deferred until the check loop has finished. Any non-empty location throws
			// before a single location is removed, and the loop over locations never sees that
			// collection change while it runs.
			removedLocations.ForEach(l => l.Volume.RemoveStorageLocation(l));
			for (int i = 0; i < configuration.StoragePaths.Count; i++)
			{
				// An invalid or unwritable path is skipped, but i still counts it, so ranks can
				// have gaps. Paths [A, bad, C] give A rank 0 and C rank 2.
				try
				{
					var loc = GetOrCreateLocation(configuration.StoragePaths[i]);
					loc.PreferenceRank = i;
				}
				catch
				{
				}
			}
			foreach (var volConfig in configuration.Volumes)
			{
				var vol = GetOrCreateVolume(volConfig.Name);
				vol.FreeSpaceLimit = volConfig.FreeSpaceLimit;
			}
			// remove volumes if not existing anymore
			for (int i = volumes.Count - 1; i >= 0; i--)
			{
				if (volumes[i].Locations.Count == 0)
				{
					if (!volumes[i].FreeSpaceLimit.HasValue)
						volumes.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Checks whether a new configuration can be applied while the storage manager is
		/// running. If not, <see cref="UpdateConfiguration"/> throws an exception.
		/// </summary>
		/// <param name="oldConfig">The old configuration.</param>
		/// <param name="newConfig">The new configuration.</param>
		/// <returns><see langword="true"/> if the change can be applied while running, otherwise <see langword="false"/>.</returns>
		public static bool CanApplyNewConfigurationWhileRunning(Configuration oldConfig, Configuration newConfig)
		{
			// Only removals block a live change. Added paths never make this return false.
			return !GetRemovedLocations(oldConfig, newConfig).HasValues();
		}

		/// <summary>
		/// Checks if all specified storage paths are accessible
		/// </summary>
		/// <param name="config">A <see cref="Configuration"/>.</param>
		/// <returns><c>true</c> if all storage paths in the configuration
		/// can be accessed, otherwise false.</returns>
		public static bool CheckConfiguredFolders(Configuration config)
		{
			foreach (var path in config.StoragePaths)
			{
				// A zero-byte ".test" file is written to prove write access. Any exception means
				// the folder fails. A failed delete is ignored and leaves the file behind.
				var tempFile = Path.Combine(path, ".test");
				try { File.WriteAllBytes(tempFile, new byte[0]); }
				catch { return false; }
				try { File.Delete(tempFile); }
				catch { }
			}
			return true;
		}

		/// <summary>
		/// Creates the <see cref="DirectorySecurity"/>-Object. Used to create new directories,
		/// and to apply to the storage locations specified in the <see cref="Configuration"/>
		/// </summary>
		/// <returns>A <see cref="DirectorySecurity"/> object.</returns>
		public static DirectorySecurity GetDirectorySecurity()
		{
			var usersAccount = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
			var usersPermission = GetFSARule();

			Trace.Info(Trace.ProductStorage, "Creating directory security object.");
			var security = new DirectorySecurity();
			Trace.Info(Trace.ProductStorage, "Adding access rules for local system.");
			// local system shouldn't have a problem on any directory
			security.AddAccessRule(
				new FileSystemAccessRule(
					new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
					FileSystemRights.FullControl,
					InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
					PropagationFlags.None,
					AccessControlType.Allow)
				);
			Trace.Info(Trace.ProductStorage, "Adding access rules for user accounts.");
			// users will definitely need read/write access plus all extended rights
			security.AddAccessRule(usersPermission);
			// users may delete the contained files and folders
			security.AddAccessRule(
				new FileSystemAccessRule(
					usersAccount,
					FileSystemRights.Delete,
					InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
					PropagationFlags.InheritOnly,
					AccessControlType.Allow)
				);
			return security;
		}

		/// <summary>
		/// Creates the <see cref="FileSecurity"/>-Object. 
		/// </summary>
		/// <returns>A <see cref="FileSecurity"/> object.</returns>
		public static FileSecurity GetFileSecurity()
		{
			var usersAccount = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
			// A file has nothing to pass rights on to, so its rules carry no inheritance flags.
			var usersPermission = new FileSystemAccessRule(usersAccount, GetFSARule().FileSystemRights, AccessControlType.Allow);

			Trace.Info(Trace.ProductStorage, "Creating file security object.");
			var security = new FileSecurity();
			Trace.Info(Trace.ProductStorage, "Adding access rules for local system.");
			// local system shouldn't have a problem on any file
			security.AddAccessRule(
				new FileSystemAccessRule(
					new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
					FileSystemRights.FullControl,
					AccessControlType.Allow)
				);
			Trace.Info(Trace.ProductStorage, "Adding access rules for user accounts.");
			// users will definitely need read/write access plus all extended rights
			security.AddAccessRule(usersPermission);
			// users may delete the file
			security.AddAccessRule(
				new FileSystemAccessRule(
					usersAccount,
					FileSystemRights.Delete,
					AccessControlType.Allow)
				);
			return security;
		}

		/// <summary>
		/// Creates a <see cref="FileSystemAccessRule"/> object that is applied to files
		/// created by the StorageManager. It grants the built-in Users group
		/// the 'ReadData', 'WriteData', 'AppendData', 'ReadExtendedAttributes',
		/// 'WriteExtendedAttributes', 'ExecuteFile', 'DeleteSubdirectoriesAndFiles',
		/// 'ReadAttributes', 'WriteAttributes', 'Delete' and 'ReadPermissions' rights
		/// to allow changes to the directories.
		/// </summary>
		/// <returns></returns>
		public static FileSystemAccessRule GetFSARule()
		{
			var usersAccount = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
			var rule = new FileSystemAccessRule(
				usersAccount,
				FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
				FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
				FileSystemRights.ExecuteFile | FileSystemRights.DeleteSubdirectoriesAndFiles |
				FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
				FileSystemRights.ReadPermissions,
				InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
				PropagationFlags.None,
				AccessControlType.Allow
				);
			return rule;
		}

		/// <summary>
		/// Creates the directories needed for other storage locations, and moves
		/// products as needed into the new locations. Also deletes the no-longer
		/// used directories after they have been moved over.
		/// </summary>
		/// <param name="oldConfig">The old storage configuration.</param>
		/// <param name="newConfig">The new storage configuration.</param>
		public static void ApplyConfigurationChangeToFileSystem(Configuration oldConfig, Configuration newConfig)
		{
			Trace.Info(Trace.ProductStorage, "Setting up directory permission object.");
			var storageLocationsSecurity = GetDirectorySecurity();
			var storageLocationsPermission = GetFSARule();

			var addedLocations = GetNewLocations(oldConfig, newConfig).ToList();
			Trace.Info(Trace.ProductStorage, "Creating new directories.");
			// Added folders are created before any removals, so a move below has its target. Every
			// failure here is only logged, and processing continues.
			foreach (var location in addedLocations)
			{
				if (Directory.Exists(location))
				{
					Trace.Info(Trace.ProductStorage, "Attempting to change permissions on existing directory.");
					try
					{
						// An existing folder keeps its current ACL, and only the Users rule is
						// added. A new folder gets the full security object.
						var security = Directory.GetAccessControl(location);
						security.AddAccessRule(storageLocationsPermission);
						Directory.SetAccessControl(location, security);
					}
					catch
					{
						Trace.Error(Trace.ProductStorage, "Failed to change permissions on existing directory.");
					}
				}
				else
				{
					Trace.Info(Trace.ProductStorage, "Directory does not exist, creating.");
					try
					{
						Directory.CreateDirectory(location, storageLocationsSecurity);
					}
					catch
					{
						Trace.Error(Trace.ProductStorage, "Error creating directory.");
					}
				}
			}
			var removedLocations = GetRemovedLocations(oldConfig, newConfig).ToList();
			foreach (var location in removedLocations)
			{
				Trace.Info(Trace.ProductStorage, "Removing old directories.");
				// Products are only moved within the same drive root, where Directory.Move works
				// as a rename. A removed folder with no added folder on its drive is left
				// completely untouched: nothing is moved or deleted there.
				var otherLocation = FindNewLocation(location, addedLocations);
				if (otherLocation != null)
				{
					// find products in location and move to otherLocation
					string[] files = null;
					try
					{
						// Products are found by their "*.beam" marker files. GetFiles returns full
						// paths, so directory below is the removed location itself.
						files = Directory.GetFiles(location, "*.beam");
					}
					catch (DirectoryNotFoundException)
					{
						// directory is gone, we can just consider it processed
						continue;
					}
					for (int i = 0; i < files.Count(); i++)
					{
						var directory = Path.GetDirectoryName(files[i]);
						int prodId;
						try
						{
							// The marker name must parse as an int. Otherwise Convert throws, and
							// that file is skipped. "42.beam" gives product 42, whose data folder
							// is "00042" and whose other files are "42.status" and "42.beam".
							prodId = Convert.ToInt32(Path.GetFileNameWithoutExtension(files[i]));
						}
						catch
						{
							continue;
						}
						if (newConfig.MoveGames)
						{
							Trace.Info(Trace.ProductStorage, "Moving game files to new directories.");
							// The folder, the status file and the beam file are handled in
							// separate try blocks. A failure on one is only logged and does not
							// stop the other two.
							try
							{
								var pathFrom = Path.Combine(directory, string.Format("{0:00000}", prodId));
								var pathTo = Path.Combine(otherLocation, string.Format("{0:00000}", prodId));
								Directory.Move(pathFrom, pathTo);
							}
							catch
							{
								Trace.Error(Trace.ProductStorage, "Failed to move product, " + prodId);
							}
							try
							{
								var pathFrom = Path.Combine(directory, prodId + ".status");
								var pathTo = Path.Combine(otherLocation, prodId + ".status");
								File.Move(pathFrom, pathTo);
							}
							catch
							{
								Trace.Error(Trace.ProductStorage, "Failed to move status file, " + prodId + ".status");
							}
							try
							{
								var pathFrom = Path.Combine(directory, prodId + ".beam");
								var pathTo = Path.Combine(otherLocation, prodId + ".beam");
								File.Move(pathFrom, pathTo);
							}
							catch
							{
								Trace.Error(Trace.ProductStorage, "Failed to move beam file, " + prodId + ".beam");
							}
						}
						else
						{
							// When MoveGames is false, the product files in the removed folder are
							// deleted. This happens only when a same-drive replacement exists.
							Trace.Info(Trace.ProductStorage, "Deleting game files from old directories.");
							try
							{
								Directory.Delete(Path.Combine(directory, string.Format("{0:00000}", prodId)), true);
							}
							catch
							{
								Trace.Error(Trace.ProductStorage, "Failed to delete product, " + prodId);
							}
							try
							{
								File.Delete(Path.Combine(directory, prodId + ".status"));
							}
							catch
							{
								Trace.Error(Trace.ProductStorage, "Failed to delete status file, " + prodId + ".status");
							}
							try
							{
								File.Delete(Path.Combine(directory, prodId + ".beam"));
							}
							catch
							{
								Trace.Error(Trace.ProductStorage, "Failed to delete beam file, " + prodId + ".beam");
							}
						}
					}
					// delete directory (it should be empty, but if something went wrong we can't help it now)
					if (Directory.GetFileSystemEntries(location).Count() == 0)
					{
						try { Directory.Delete(location); }
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Finds a storage location with the same path root, if any.
		/// </summary>
		/// <param name="path">The path to find another location for.</param>
		/// <param name="newLocations">The other locations to search through.</param>
		/// <returns>A path in the other locations that is on the same volume (drive), if <paramref name="path"/> is on a volume.</returns>
		private static string FindNewLocation(string path, IEnumerable<string> newLocations)
		{
			var volume = Path.GetPathRoot(path);
			foreach (var loc in newLocations)
			{
				if (Path.GetPathRoot(loc) == volume)
					return loc;
			}
			return null;
		}

		/// <summary>
		/// Gets a list of store locations that exist in <paramref name="newConfig"/> but not
		/// in <paramref name="oldConfig"/>.
		/// </summary>
		/// <param name="oldConfig">The old configuration.</param>
		/// <param name="newConfig">The new configuration.</param>
		/// <returns>A list of store locations that are new.</returns>
		private static IEnumerable<string> GetNewLocations(Configuration oldConfig, Configuration newConfig)
		{
			// With no old configuration, every new path counts as added. GetRemovedLocations then
			// returns none, so nothing is moved or deleted.
			if (oldConfig == null)
				return newConfig.StoragePaths;
			return newConfig.StoragePaths.Where(p => !oldConfig.StoragePaths.Contains(p, StringComparer.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Gets a list of store locations that exist in <paramref name="oldConfig"/> but not
		/// in <paramref name="newConfig"/>.
		/// </summary>
		/// <param name="oldConfig">The old configuration.</param>
		/// <param name="newConfig">The new configuration.</param>
		/// <returns>A list of store locations that are removed.</returns>
		private static IEnumerable<string> GetRemovedLocations(Configuration oldConfig, Configuration newConfig)
		{
			if (oldConfig == null)
				return new string[0];
			return oldConfig.StoragePaths.Where(p => !newConfig.StoragePaths.Contains(p, StringComparer.OrdinalIgnoreCase));
		}

		private StorageLocation GetOrCreateLocation(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (path == String.Empty)
				throw new ArgumentException("Empty path.");
			// Relative paths are resolved against the current directory before they are tested.
			path = Path.GetFullPath(path);
			if (!TestPath(path))
				throw new ArgumentException("Path does not exist or cannot be written to.");
			// get volume for path to either use an existing object or create a new one
			var volName = Path.GetPathRoot(path);
			// Accepts roots such as "C:" or "C:\". The first character is then taken as the drive
			// name.
			if (volName.Length != 2 && volName.Length != 3 && volName[1] != ':')
				throw new ArgumentException("Path is not rooted to a drive letter.");
			// "C:\" becomes "C". ToUpper below makes "c:\data" and "C:\data" produce the same
			// volume name.
			volName = volName.Substring(0, 1);

			var volume = GetOrCreateVolume(volName.ToUpper());
			return volume.GetOrCreateStorageLocation(path);
		}

		/// <summary>
		/// Only IOException counts as failure here. Other exceptions, such as
		/// UnauthorizedAccessException, reach the caller; UpdateConfiguration swallows them per
		/// path.
		/// </summary>
		private bool TestPath(string path)
		{
			var testFile = Path.Combine(path, ".test");
			try
			{
				File.WriteAllBytes(testFile, new byte[0]);
			}
			catch (IOException)
			{
				return false;
			}
			try
			{
				File.Delete(testFile);
			}
			catch
			{ }
			return true;
		}

		private Volume GetOrCreateVolume(string name)
		{
			int i = volumes.Find(v => v.IsDriveOf(name));
			if (i >= 0)
				return volumes[i];

			DriveInfo info;
			try
			{
				info = new DriveInfo(name);
			}
			catch (ArgumentException ex)
			{
				throw new ArgumentException("Unsupported drive.", ex);
			}
			// Only fixed drives are accepted. Removable, network and optical drives are rejected.
			if (info.DriveType != DriveType.Fixed)
				throw new ArgumentException("Removable drives are not supported.");

			var vol = new Volume(this, name, info);
			// Adding to volumes raises CollectionChanged, and that runs HookVolume. That hook is
			// what registers the volume's locations and space, so volumes must not be hooked by
			// hand.
			volumes.Add(vol);
			return vol;
		}

		#region ProductLocationsChanged
		/// <summary>
		/// Maps each product to the set of locations holding it. A product is present only while
		/// its set has members.
		/// </summary>
		private Dictionary<ProductID, HashSet<StorageLocation>> storageCandidates = new Dictionary<ProductID, HashSet<StorageLocation>>();

		private void AddProductStorageCandidate(ProductID product, StorageLocation location)
		{
			HashSet<StorageLocation> candidate;
			if (!storageCandidates.TryGetValue(product, out candidate))
			{
				candidate = new HashSet<StorageLocation>();
				storageCandidates.Add(product, candidate);
			}
			// The event fires only when the set actually changes. A duplicate add is ignored.
			if (candidate.Add(location))
				OnProductLocationsChanged(new ProductIDEventArgs(product));
		}

		private void RemoveProductStorageCandidate(ProductID product, StorageLocation location)
		{
			HashSet<StorageLocation> candidate;
			if (!storageCandidates.TryGetValue(product, out candidate))
				return;
			bool removed = candidate.Remove(location);
			// Empty sets are dropped, so an unknown product and a product in no location look the
			// same.
			if (candidate.Count == 0)
				storageCandidates.Remove(product);
			if (removed)
				OnProductLocationsChanged(new ProductIDEventArgs(product));
		}

		/// <summary>
		/// Gets the locations of a product.
		/// </summary>
		/// <param name="product">Product to get the locations of.</param>
		/// <returns>A list of locations in which the product may be stored.</returns>
		public StorageLocation[] GetProductLocations(ProductID product)
		{
			HashSet<StorageLocation> candidate;
			if (!storageCandidates.TryGetValue(product, out candidate))
				return noLocations;
			if (candidate.Count == 0)
				return noLocations;
			return candidate.ToArray();
		}

		/// <summary>
		/// Occurs when the set of locations holding a product has changed.
		/// </summary>
		public event ProductIDEventHandler ProductLocationsChanged;

		/// <summary>
		/// Raises the <see cref="ProductLocationsChanged"/> event.
		/// </summary>
		protected virtual void OnProductLocationsChanged(ProductIDEventArgs e)
		{
			if (this.ProductLocationsChanged != null)
				this.ProductLocationsChanged(this, e);
		}
		#endregion

		/// <summary>
		/// Gets a storage location that a product can be downloaded to.
		/// </summary>
		/// <param name="dataSize">The size of the product data to download.</param>
		/// <returns>A <see cref="StorageLocation"/>, or <c>null</c>.</returns>
		public StorageLocation GetDefaultInstallLocation(long dataSize)
		{
			// Returns the lowest-ranked location that can accept dataSize. It returns null when
			// there are no locations or none fits.
			var locs = locations.ToArray();
			if (locs.Length == 0)
				return null;
			Array.Sort(locs, (a, b) => a.PreferenceRank - b.PreferenceRank);
			foreach (var loc in locs)
			{
				if (loc.CouldAccept(dataSize))
					return loc;
			}
			return null;
		}

		#region Location hooking
		private Dictionary<StorageLocation, LocationHook> locationHooks = new Dictionary<StorageLocation, LocationHook>();

		/// <summary>
		/// Only Add and Remove are mirrored. Volumes must change through those actions alone, or
		/// hooks and totals drift.
		/// </summary>
		private void volumes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					e.NewItems.ForEach(v => HookVolume((Volume)v));
					break;
				case NotifyCollectionChangedAction.Remove:
					e.OldItems.ForEach(v => UnhookVolume((Volume)v));
					break;
			}
		}

		private void HookVolume(Volume volume)
		{
			volume.Locations.ForEach(l => HookStorageLocation(l));
			((INotifyCollectionChanged)volume.Locations).CollectionChanged += volumeLocations_CollectionChanged;
			// Totals are kept incrementally on hook and unhook. A change of AvailableSpace
			// triggers a full recompute, which realigns any drift.
			this.FreeStorageSpace += volume.AvailableSpace;
			volume.PropertyChanged += volume_PropertyChanged;
		}

		void volume_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "AvailableSpace":
					RecomputeAvailableSpace();
					break;
			}
		}

		/// <summary>
		/// Undoes HookVolume in reverse order, detaching the handler before subtracting the
		/// volume's space.
		/// </summary>
		private void UnhookVolume(Volume volume)
		{
			volume.PropertyChanged -= volume_PropertyChanged;
			this.FreeStorageSpace -= volume.AvailableSpace;
			((INotifyCollectionChanged)volume.Locations).CollectionChanged -= volumeLocations_CollectionChanged;
			volume.Locations.ForEach(l => UnhookStorageLocation(l));
		}

		private void volumeLocations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					e.NewItems.ForEach(l => HookStorageLocation((StorageLocation)l));
					break;
				case NotifyCollectionChangedAction.Remove:
					e.OldItems.ForEach(l => UnhookStorageLocation((StorageLocation)l));
					break;
			}
		}

		private void HookStorageLocation(StorageLocation location)
		{
			// Dictionary.Add throws if the location is already hooked. Each location must be
			// hooked exactly once.
			locationHooks.Add(location, new LocationHook(location));
			locations.Add(location);
		}

		/// <summary>
		/// Tolerates a location that was never hooked. It is removed from locations and nothing
		/// else happens.
		/// </summary>
		private void UnhookStorageLocation(StorageLocation location)
		{
			locations.Remove(location);
			LocationHook hook;
			if (!locationHooks.TryGetValue(location, out hook))
				return;
			hook.Unhook();
			locationHooks.Remove(location);
		}

		private class LocationHook
		{
			private StorageLocation location;

			public LocationHook(StorageLocation location)
			{
				this.location = location;
				// Registers every product already in the location before subscribing, so products
				// present at hook time are not missed.
				location.Products.ForEach(p => location.Owner.AddProductStorageCandidate(p, location));
				((INotifyCollectionChanged)location.Products).CollectionChanged += locationProducts_CollectionChanged;
				// The nested class can use the owner's private StoredDataSize setter. The amount
				// added here is subtracted again in Unhook.
				location.Owner.StoredDataSize += location.StoredDataSize;
				location.PropertyChanged += location_PropertyChanged;
			}

			public void Unhook()
			{
				location.Owner.StoredDataSize -= location.StoredDataSize;
				location.PropertyChanged -= location_PropertyChanged;
				((INotifyCollectionChanged)location.Products).CollectionChanged -= locationProducts_CollectionChanged;
				location.Products.ForEach(p => location.Owner.RemoveProductStorageCandidate(p, location));
			}

			private void locationProducts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						e.NewItems.ForEach(p => location.Owner.AddProductStorageCandidate((ProductID)p, location));
						break;
					case NotifyCollectionChangedAction.Remove:
						e.OldItems.ForEach(p => location.Owner.RemoveProductStorageCandidate((ProductID)p, location));
						break;
				}
			}

			void location_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				switch (e.PropertyName)
				{
					case "StoredDataSize":
						// A size change recomputes both totals from all locations instead of
						// applying a delta.
						location.Owner.RecomputeStoredDataSize();
						break;
				}
			}
		}
		#endregion

		#region PropertyChanged event
		/// <summary>
		/// Occurs when a property of this <see cref="StorageManager"/> changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises the <see cref="PropertyChanged"/> event.
		/// </summary>
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, e);
		}
		#endregion
	}
}
