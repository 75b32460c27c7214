/*
 * Tracks one drive for the storage code. It reports how much space is left for new data after
 * holding back an optional reserve, and keeps a sorted list of the storage locations made on it.
 * CouldAccept compares a data size against AvailableSpace, which is read from the drive on every
 * call, so no space figure is cached. Locations is read-only to callers, so the list changes only
 * through GetOrCreateStorageLocation and RemoveStorageLocation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

namespace QuateRo.Storage
{
    public class Volume : INotifyPropertyChanged
    {
        /// <summary>
        /// These event args are shared and reused. FreeSpaceLimit raises them because changing the
        /// reserve changes AvailableSpace.
        /// </summary>
        private static readonly PropertyChangedEventArgs AvailableSpace_ChangedArgs = new PropertyChangedEventArgs("AvailableSpace");

        /// <summary>
        /// Kept sorted by Path, compared ordinally and ignoring case, because
        /// GetOrCreateStorageLocation binary-searches it.
        /// </summary>
        private ObservableCollection<StorageLocation> locations;

        public ReadOnlyObservableCollection<StorageLocation> Locations
        {
            get;
            private set;
        }

        private long? freeSpaceLimit;

        private DriveInfo driveInfo;

        public StorageManager Owner
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public long? FreeSpaceLimit
        {
            get
            {
                return freeSpaceLimit;
            }
            internal set
            {
                // A null value compares as false here, so clearing the limit is allowed and only
                // negative numbers are rejected.
                if(value < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                freeSpaceLimit = value;
                // Only AvailableSpace is announced here; free space that changes on the drive
                // itself raises no event.
                OnPropertyChanged(AvailableSpace_ChangedArgs);
            }
        }

        internal Volume(StorageManager owner, string name, DriveInfo driveInfo)
        {
            this.Owner = owner;
            this.Name = name;

            this.locations = new ObservableCollection<StorageLocation>();
            this.Locations = new ReadOnlyObservableCollection<StorageLocation>(locations);

            this.driveInfo = driveInfo;
        }

        internal bool CouldAccept(long newDataSize)
        {
            if(newDataSize < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            return newDataSize <= AvailableSpace;
        }

        public long AvailableSpace
        {
            get
            {
                try
                {
                    long space = driveInfo.AvailableFreeSpace;
                    if (FreeSpaceLimit != null)
                    {
                        // Example: 10,000 bytes free with a limit of 4,000 gives 6,000. With a
                        // limit of 12,000 the result would be -2,000, which is clamped to 0 below.
                        space -= (long)FreeSpaceLimit;
                    }
                    return Math.Max(0, space);
                }
                catch(IOException)
                {
                    // A drive that can't be read counts as having no space, so CouldAccept then
                    // refuses any positive size.
                    return 0;
                }
            }
        }

        public char? DriveLetter
        {
            get
            {
                // Takes the first character of Name, so a name like C:\ gives 'C'. An empty or
                // null name gives null.
                return string.IsNullOrEmpty(Name) ? null : (char?)Name[0];
            }
        }

        public bool IsDriveOf(string path)
        {
            if(string.IsNullOrEmpty(path))
            {
                return false;
            }
            char? dl = DriveLetter;
            // Only the first character of path is compared, ignoring case, so a relative path
            // whose first letter matches also counts.
            return (dl != null && char.ToLowerInvariant(dl.GetValueOrDefault()) == char.ToLowerInvariant(path[0]));
        }

        internal StorageLocation GetOrCreateStorageLocation(string path)
        {
            // If the location already exists, return it
            int i = CollectionHelpers.BinarySearch(
                locations,
                l => string.Compare(l.Path, path, StringComparison.OrdinalIgnoreCase));
            if(i >= 0)
            {
                return locations[i];
            }

            StorageLocation location = new StorageLocation(Owner, this, path);
            // A negative search result is taken as the bitwise complement of the insertion point,
            // so inserting at ~i keeps the list sorted. For example, a result of -3 inserts at
            // index 2.
            locations.Insert(~i, location);

            return location;
        }

        internal void RemoveStorageLocation(StorageLocation location)
        {
            // A location that is not in the list leaves it unchanged.
            locations.Remove(location);
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if(PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion
    }
}
