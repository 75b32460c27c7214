using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using QuateRo.Store;

namespace QuateRo.Storage
{
    /// <summary>
    /// One configured install folder at run time. It holds a product as <c>&lt;id&gt;.beam</c>
    /// (its marker), <c>&lt;id&gt;.status</c> and the data folder <c>&lt;id:00000&gt;</c>.
    /// </summary>
    public class StorageLocation : INotifyPropertyChanged
    {
        private static readonly PropertyChangedEventArgs StoredDataSize_ChangedArgs = new PropertyChangedEventArgs("StoredDataSize");
        private static readonly PropertyChangedEventArgs PreferenceRank_ChangedArgs = new PropertyChangedEventArgs("PreferenceRank");

        private readonly ObservableCollection<ProductID> products = new ObservableCollection<ProductID>();
        private long storedDataSize;
        private int preferenceRank;

        internal StorageLocation(StorageManager owner, Volume volume, string path)
        {
            Owner = owner;
            Volume = volume;
            Path = path;
            Products = new ReadOnlyObservableCollection<ProductID>(products);
            FindProducts();
        }

        public StorageManager Owner { get; private set; }

        public Volume Volume { get; private set; }

        public string Path { get; private set; }

        /// <summary>
        /// The products whose data this folder holds.
        /// </summary>
        public ReadOnlyObservableCollection<ProductID> Products { get; private set; }

        /// <summary>
        /// The bytes of product data in this folder.
        /// </summary>
        public long StoredDataSize
        {
            get { return storedDataSize; }
            private set
            {
                if (storedDataSize == value)
                    return;
                storedDataSize = value;
                OnPropertyChanged(StoredDataSize_ChangedArgs);
            }
        }

        /// <summary>
        /// Lower ranks are preferred for new installs.
        /// </summary>
        public int PreferenceRank
        {
            get { return preferenceRank; }
            set
            {
                if (preferenceRank == value)
                    return;
                preferenceRank = value;
                OnPropertyChanged(PreferenceRank_ChangedArgs);
            }
        }

        /// <summary>
        /// Whether the drive has room for that much new data, keeping its free-space limit.
        /// </summary>
        public bool CouldAccept(long size)
        {
            return Volume.CouldAccept(size);
        }

        private void FindProducts()
        {
            string[] markers;
            try
            {
                markers = Directory.GetFiles(Path, "*.beam");
            }
            catch (IOException ex)
            {
                Trace.Warning(Trace.ProductStorage, ex, "Can't list the products in {0}.", Path);
                return;
            }

            foreach (var marker in markers)
            {
                long id;
                if (long.TryParse(System.IO.Path.GetFileNameWithoutExtension(marker), out id))
                    products.Add(new ProductID(id));
            }
            MeasureStoredData();
        }

        /// <summary>
        /// The folder that holds a product's data.
        /// </summary>
        internal string GetDataPath(ProductID id)
        {
            return System.IO.Path.Combine(Path, string.Format("{0:00000}", id.Value));
        }

        /// <summary>
        /// Counts a product the product manager has started to store here.
        /// </summary>
        internal void AddProduct(ProductID id)
        {
            if (!products.Contains(id))
                products.Add(id);
        }

        internal void RemoveProduct(ProductID id)
        {
            products.Remove(id);
            MeasureStoredData();
        }

        /// <summary>
        /// Sums the sizes of the products' data folders.
        /// </summary>
        internal void MeasureStoredData()
        {
            StoredDataSize = products.Sum(MeasureProductData);
        }

        /// <summary>
        /// The size of one product's data folder.
        /// </summary>
        internal long MeasureProductData(ProductID id)
        {
            var dataFolder = new DirectoryInfo(GetDataPath(id));
            return dataFolder.Exists ? dataFolder.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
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
