/*
 * Lets the user choose which fixed drives hold storage, and in what order, then builds a
 * Configuration from those choices. The constructor fills Locations from the given configuration,
 * or a default one, with exactly one entry per fixed drive. Drives named in the storage paths come
 * first and are switched on; the other drives follow, switched off and with a default folder.
 * Every edit to an entry rebuilds and validates the configuration to enable or disable OK. The
 * move commands reorder Locations, and that order becomes the order of StoragePaths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using QuateRo.Storage;

namespace QuateRo.Launcher.UI
{
	/// <summary>
	/// Interaction logic for StorageConfiguration.xaml
	/// </summary>
	public partial class StorageConfiguration
	{
		#region Dependency Properties

		/// <summary>
		/// Defaults to false and is copied into the result by GetConfiguration.
		/// </summary>
		public static readonly DependencyProperty MoveGamesProperty = DependencyProperty.Register("MoveGames", typeof(bool), typeof(StorageConfiguration), new PropertyMetadata(false));

		#endregion

		#region Commands

		/// <summary>
		/// Each command acts on its parameter or, if there is none, on the current item of
		/// locationsView.
		/// </summary>
		public static readonly RoutedCommand MoveLocationUpCommand = new RoutedCommand("MoveLocationUp", typeof(StorageConfiguration));
		public static readonly RoutedCommand MoveLocationDownCommand = new RoutedCommand("MoveLocationDown", typeof(StorageConfiguration));

		#endregion

		public bool MoveGames
		{
			get { return (bool)GetValue(MoveGamesProperty); }
			set { SetValue(MoveGamesProperty, value); }
		}

		private readonly ICollectionView locationsView;

		public StorageConfiguration(Configuration config)
		{
			// Locations is filled before the view is taken and before InitializeComponent, so the
			// list is complete when the markup loads.
			Locations = new ObservableCollection<StorageLocation>();
			SetupInitialState(config ?? Configuration.CreateDefault());
			locationsView = CollectionViewSource.GetDefaultView(Locations);
			locationsView.MoveCurrentToFirst();
			InitializeComponent();
		}

		public ObservableCollection<StorageLocation> Locations { get; private set; }

		private void SetupInitialState(Configuration config)
		{
			// Nothing catches here, so any exception from Validate escapes the constructor.
			config.Validate();

			List<VolumeSetup> possible = new List<VolumeSetup>();
			// setup the available volumes
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				// Only fixed drives are offered, each starting with a 1 GiB limit.
				if (drive.DriveType == DriveType.Fixed)
					possible.Add(new VolumeSetup(drive.Name) { FreeSpaceLimit = IoHelpers.Gigabyte });
			}

			// configure available volumes to match the current setup
			foreach (VolumeSetup initial in config.Volumes)
			{
				// Volumes match by drive letter only, ignoring case, so "d:\" matches drive "D:\".
				// Configured volumes on drives that are missing or not fixed are ignored, and only
				// a set limit replaces the 1 GiB default.
				VolumeSetup existing = possible.Find(v => char.ToLowerInvariant(v.Name[0]) == char.ToLowerInvariant(initial.Name[0]));
				if (existing != null && initial.FreeSpaceLimit.HasValue)
					existing.FreeSpaceLimit = initial.FreeSpaceLimit;
			}

			// set up initial locations
			foreach (string storagePath in config.StoragePaths)
			{
				// find the corresponding volume
				char drive = char.ToLowerInvariant(storagePath[0]);
				VolumeSetup volume = possible.Find(v => char.ToLowerInvariant(v.Name[0]) == drive);
				// Path keeps only what follows the three-character root, so "D:\Games" becomes
				// "Games".
				if (volume != null)
				{
					// mark location and volume is in use.
					Locations.Add(new StorageLocation { Path = storagePath.Substring("C:\\".Length), Volume = volume, UseVolume = true });
					// Removing the volume means a second storage path on the same drive finds no
					// match and is dropped, and leaves only unused drives in possible.
					possible.Remove(volume);
				}
			}

			foreach (VolumeSetup volume in possible)
			{
				Locations.Add(new StorageLocation { Path = "QuateRo", Volume = volume, UseVolume = false });
			}

			// No entries means there were no fixed drives, so there is nothing to number or watch.
			if (Locations.Count == 0)
				return;

			// Index is a 1-based position set only here, so later moves do not renumber it.
			for (int i = 0; i < Locations.Count; ++i)
				Locations[i].Index = i + 1;

			// Handlers are attached after numbering, so setting Index above does not trigger
			// validation.
			Locations.ForEach(l => l.PropertyChanged += location_PropertyChanged);
		}

		private void location_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				Configuration config = GetConfiguration();
				config.Validate();
				// OK needs a configuration that validates and has at least one storage path; any
				// exception disables it.
				OKButton.IsEnabled = config.StoragePaths.Count != 0;
			}
			catch
			{
				OKButton.IsEnabled = false;
			}
		}

		/// <summary>
		/// Walks Locations in order and skips entries that are switched off, have no volume, or
		/// have an empty path. Each volume is added once, and full paths that differ only in case
		/// are kept once.
		/// </summary>
		public Configuration GetConfiguration()
		{
			Configuration config = new Configuration();
			foreach (StorageLocation location in Locations)
			{
				if (!location.UseVolume || location.Volume == null || String.IsNullOrEmpty(location.Path))
					continue;

				// if this is the first time we use this volume, include it in the configuration
				if (!config.Volumes.Contains(location.Volume))
					config.Volumes.Add(location.Volume);

				// only include unique paths
				string fullPath = IoHelpers.CombineRootWithPath(location.Volume.Name, location.Path);
				if (CollectionHelpers.Find(config.StoragePaths, s => String.Equals(s, fullPath, StringComparison.OrdinalIgnoreCase)) == -1)
					config.StoragePaths.Add(fullPath);
			}

			// Cloning happens after the loop because the Contains check above compares against the
			// entries' own VolumeSetup objects.
			for (int i = 0; i < config.Volumes.Count; ++i)
			{
				config.Volumes[i] = config.Volumes[i].Clone();
			}

			config.MoveGames = MoveGames;

			return config;
		}

		private void MoveLocationUp_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// An explicit parameter wins over the view's current item; with neither, the command
			// is disabled.
			StorageLocation location = e.Parameter as StorageLocation ?? locationsView.CurrentItem as StorageLocation;
			if (location == null)
			{
				e.CanExecute = false;
				return;
			}

			int index = Locations.IndexOf(location);
			// False for the first entry (0) and for an entry not in the list (-1).
			e.CanExecute = index > 0;
		}

		private void MoveLocationUp_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			StorageLocation location = e.Parameter as StorageLocation ?? locationsView.CurrentItem as StorageLocation;
			if (location == null)
				return;

			int index = Locations.IndexOf(location);
			// Guards against an item that is no longer in the collection.
			if (index == -1)
				return;

			if (index > 0)
			{
				Locations.Move(index, index - 1);
			}
		}

		private void MoveLocationDown_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			StorageLocation location = e.Parameter as StorageLocation ?? locationsView.CurrentItem as StorageLocation;
			if (location == null)
			{
				e.CanExecute = false;
				return;
			}

			int index = Locations.IndexOf(location);
			// False for the last entry and for an entry not in the list.
			e.CanExecute = index != -1 && index < Locations.Count - 1;
		}

		private void MoveLocationDown_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			StorageLocation location = e.Parameter as StorageLocation ?? locationsView.CurrentItem as StorageLocation;
			if (location == null)
				return;

			int index = Locations.IndexOf(location);
			if (index == -1)
				return;

			if (index < Locations.Count - 1)
			{
				Locations.Move(index, index + 1);
			}
		}

		private void SpaceLimit_Updated(object sender, DataTransferEventArgs e)
		{
			// Reads the source back into the target right after the control writes to it, so the
			// control shows the value the source ended up holding.
			BindingOperations.GetBindingExpression(e.TargetObject, e.Property).UpdateTarget();
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// Validates once more; on failure the dialog stays open and shows no message.
			Configuration confirm = GetConfiguration();
			try
			{
				confirm.Validate();
			}
			catch
			{
				return;
			}

			DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		/// <summary>
		/// One row of the dialog. Each setter raises PropertyChanged only on a real change, which
		/// the dialog uses to re-validate.
		/// </summary>
		public class StorageLocation : INotifyPropertyChanged
		{
			private int index;

			[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "index", Justification = "Code readability.")]
			public int Index
			{
				get
				{
					return index;
				}
				set
				{
					if (index == value)
						return;
					index = value;
					OnPropertyChanged(Index_ChangedArgs);
				}
			}
			/// <summary>
			/// A shared static args object avoids allocating on every notification.
			/// </summary>
			private static readonly PropertyChangedEventArgs Index_ChangedArgs = new PropertyChangedEventArgs("Index");

			private bool useVolume;
			public bool UseVolume
			{
				get
				{
					return useVolume;
				}
				set
				{
					if (useVolume == value)
						return;
					useVolume = value;
					OnPropertyChanged(UseVolume_ChangedArgs);
				}
			}
			private static readonly PropertyChangedEventArgs UseVolume_ChangedArgs = new PropertyChangedEventArgs("UseVolume");

			private VolumeSetup volume;
			public VolumeSetup Volume
			{
				get
				{
					return volume;
				}
				set
				{
					// Compares by reference, so assigning a different but equal VolumeSetup still
					// raises a change.
					if (ReferenceEquals(volume, value))
						return;
					volume = value;
					OnPropertyChanged(Volume_ChangedArgs);
				}
			}
			private static readonly PropertyChangedEventArgs Volume_ChangedArgs = new PropertyChangedEventArgs("Volume");

			private string path;
			public string Path
			{
				get
				{
					return path;
				}
				set
				{
					// The string comparison is ordinal and case-sensitive, so a case-only edit
					// still raises a change.
					if (path == value)
						return;
					path = value;
					OnPropertyChanged(Path_ChangedArgs);
				}
			}
			private static readonly PropertyChangedEventArgs Path_ChangedArgs = new PropertyChangedEventArgs("Path");

			#region INotifyPropertyChanged Members

			public event PropertyChangedEventHandler PropertyChanged;

			protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
			{
				if (PropertyChanged != null)
					PropertyChanged(this, e);
			}
			#endregion
		}
	}
}
