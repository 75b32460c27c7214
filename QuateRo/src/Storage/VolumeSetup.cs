using System;
using System.ComponentModel;

namespace QuateRo.Storage
{
    /// <summary>
    /// A drive in the storage configuration, with the free space to keep on it.
    /// </summary>
    public class VolumeSetup : INotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs FreeSpaceLimit_ChangedArgs = new PropertyChangedEventArgs("FreeSpaceLimit");

        private long? freeSpaceLimit;

        /// <param name="name">The drive: "C", "C:" or "C:\".</param>
        public VolumeSetup(string name)
        {
            Name = name;
        }

        public VolumeSetup(char driveLetter)
            : this(driveLetter + @":\")
        {
        }

        public string Name { get; private set; }

        /// <summary>
        /// The bytes to keep free on the drive; null for none.
        /// </summary>
        public long? FreeSpaceLimit
        {
            get { return freeSpaceLimit; }
            set
            {
                if (freeSpaceLimit == value)
                    return;
                freeSpaceLimit = value;
                OnPropertyChanged(FreeSpaceLimit_ChangedArgs);
            }
        }

        public bool IsDriveOf(string path)
        {
            return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(Name)
                && char.ToLowerInvariant(Name[0]) == char.ToLowerInvariant(path[0]);
        }

        public VolumeSetup Clone()
        {
            return new VolumeSetup(Name) { FreeSpaceLimit = FreeSpaceLimit };
        }

        #region INotifyPropertyChanged Members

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
