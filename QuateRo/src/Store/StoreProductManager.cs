/*
 * Extends the base product manager with store data: a category list kept in a cache directory,
 * server-chosen top-ten and featured lists, and the current sales with a persisted count of sales
 * the user has not yet seen. Network fetches read the XML response in their callbacks and hand
 * parsing back through Dispatcher.DeferredInvoke, so all list and field updates happen there. Each
 * FeatureList mirrors the manager's Products, keeping only IDs from a server-supplied list, and
 * raises events as products enter or leave. Include handlers add tag values such as TopTenIndex
 * and SalePrice to products, and uninclude handlers remove them. Start must follow construction,
 * and Stop undoes Start in reverse order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using QuateRo.CachedData;

namespace QuateRo.Store
{
    public class StoreProductManager : ProductManager
    {
        private FeatureList topTen;
        private FeatureList featured;
        private FeatureList onSale;
        /// <summary>
        /// Current sales keyed by product; replaced as a whole by ParseSales. The onSale include
        /// handler indexes it directly, so every ID given to onSale must be a key here.
        /// </summary>
        private Dictionary<ProductID, SaleInfo> sales = new Dictionary<ProductID, SaleInfo>();
        /// <summary>
        /// Number of current sales whose sale ID is not a key in the "SalesIveSeen" config group.
        /// </summary>
        private int numSalesNotSeen;
        /// <summary>
        /// Set when a sales check arrives while a fetch is in flight; that fetch's result is then
        /// thrown away and a fresh fetch is started instead.
        /// </summary>
        private bool fetchSalesAgain;
        /// <summary>
        /// Non-null while a sales fetch is outstanding; FetchSaleData uses it to avoid starting a
        /// second one.
        /// </summary>
        private FetchRequest salesFetch;
        private CategoryCache categoryInfo;

        public ProductList TopTen { get { return topTen; } }

        public ProductList Featured { get { return featured; } }

        public ProductList OnSale { get { return onSale; } }


        public int NumSalesNotSeen
        {
            get { return numSalesNotSeen; }
            // Raises PropertyChanged only when the value actually changes.
            private set
            {
                if (numSalesNotSeen == value)
                    return;

                numSalesNotSeen = value;
                OnPropertyChanged(NumSalesNotSeen_ChangedArgs);
            }
        }

        static readonly PropertyChangedEventArgs NumSalesNotSeen_ChangedArgs = new PropertyChangedEventArgs("NumSalesNotSeen");



        /// <summary>
        /// Wires tag handlers so tag values exist on a product exactly while it is in the matching
        /// list.
        /// </summary>
        private void InitializeFeatured()
        {
            topTen = new FeatureList(Products);
            // The index is the position in the server's list, not in topTen. For the list [A, B,
            // C] with B not loaded, A gets 0 and C gets 2.
            topTen.IncludingProduct += (s, e) => e.Product.AddTagValue("TopTenIndex", e.IndexInIncludeList);
            topTen.UnincludingProduct += (s, e) => e.Product.RemoveTagValue("TopTenIndex");

            featured = new FeatureList(Products);

            onSale = new FeatureList(Products);
            onSale.IncludingProduct += (object s, IncludingProductEventArgs e) =>
            {
                // Relies on sales already holding this product; ParseSales assigns sales before
                // setting the include list.
                SaleInfo info = sales[e.Product.ID];
                e.Product.AddTagValue("SalePrice", info.SalePrice);
                e.Product.AddTagValue("SaleEndDate", info.SaleEnd);
            };
            onSale.UnincludingProduct += (object s, ProductEventArgs e) =>
            {
                e.Product.RemoveTagValue("SalePrice");
                e.Product.RemoveTagValue("SaleEndDate");
            };
        }

        private void StartFeatured()
        {
            FetchFeaturedList();
            FetchSaleData();
        }

        private void StopFeatured()
        {
            // An aborted fetch is dropped, so a later start or recheck fetches again; one that
            // can't be aborted any more clears itself as it completes.
            if (salesFetch != null && salesFetch.Abort())
                salesFetch = null;
        }

        /// <summary>
        /// One Product element of the sales feed.
        /// </summary>
        class SaleInfo
        {
            public ProductID Product { get; set; }
            public UInt64 SaleId { get; set; }
            public Double SalePrice { get; set; }
            public DateTime SaleStart { get; set; }
            public DateTime SaleEnd { get; set; }
        }

        /// <summary>
        /// A repeat call during a fetch only marks it stale, so callers can ask freely without
        /// stacking requests.
        /// </summary>
        public void CheckSalesData()
        {
            // Checks that the call is on the manager's own dispatcher thread.
            VerifyAccess();
            if (salesFetch != null)
            {
                fetchSalesAgain = true;
            }
            else
            {
                FetchSaleData();
            }
        }

        /// <summary>
        /// Each call starts a new request; the result replaces both topTen and featured lists
        /// together.
        /// </summary>
        private void FetchFeaturedList()
        {
            var fetch = new FetchRequest(NetHelpers.GetResourceUri("client/featured", TargetServer.Store), (f, r) =>
            {
                XDocument doc;
                try
                {
                    doc = XDocument.Load(new System.IO.StreamReader(r.GetResponseStream()));
                }
                catch (Exception e)
                {
                    Trace.Warning(Trace.ProductInfo, e, "Error fetching featured list, retrying.");
                    // The exception is rethrown so the request itself sees the failure; nothing is
                    // parsed.
                    throw;
                }

                Trace.Info(Trace.ProductInfo, "Fetched featured list.");
                // Parsing and list updates happen on the dispatcher, not in the network callback.
                Dispatcher.DeferredInvoke(() => ParseFeatured(doc));
            });

            fetch.Start();
        }

        private void ParseFeatured(XDocument doc)
        {
            topTen.SetIncludeList(ParseProductIDs(doc.Root.Element("Top10")));
            featured.SetIncludeList(ParseProductIDs(doc.Root.Element("Featured")));
        }

        /// <summary>
        /// IDs come back lazily in document order, and that order decides TopTenIndex.
        /// </summary>
        private IEnumerable<ProductID> ParseProductIDs(XElement groupElems)
        {
            return groupElems.Elements("Product").Select(e => ProductID.Parse(e.Attribute("id").Value));
        }

        private void FetchSaleData()
        {
            if (salesFetch != null)
                return;

            salesFetch = new FetchRequest(NetHelpers.GetResourceUri("client/sales", TargetServer.Store), (f, r) =>
            {
                XDocument doc;
                try
                {
                    doc = XDocument.Load(new System.IO.StreamReader(r.GetResponseStream()));
                }
                catch (Exception e)
                {
                    Trace.Warning(Trace.ProductInfo, e, "Error fetching sale info, retrying.");
                    throw;
                }

                Trace.Info(Trace.ProductInfo, "Fetched sale list.");
                Dispatcher.DeferredInvoke(() =>
                {
                    // Cleared first so the FetchSaleData calls below, or the one in ParseSales on
                    // a parse error, are not blocked by the guard.
                    salesFetch = null;
                    if (fetchSalesAgain)
                    {
                        fetchSalesAgain = false;
                        FetchSaleData();
                    }
                    else
                    {
                        ParseSales(doc);
                    }
                });
            });

            salesFetch.Start();
        }

        /// <summary>
        /// Builds a complete new table before touching any state, so a bad feed leaves the old
        /// sales and lists in place.
        /// </summary>
        private void ParseSales(XDocument doc)
        {
            Dictionary<ProductID, SaleInfo> newSales = new Dictionary<ProductID, SaleInfo>();

            try
            {
                foreach (XElement saleElem in doc.Root.Elements("Product"))
                {
                    SaleInfo info = new SaleInfo();
                    info.Product = ProductID.Parse(saleElem.Attribute("id").Value);
                    info.SaleId = ParseHelpers.ParseUInt64(saleElem.Attribute("sale_id").Value);
                    info.SaleStart = ParseHelpers.ParseUnixTime(saleElem.Element("SaleStart").Value);
                    info.SaleEnd = ParseHelpers.ParseUnixTime(saleElem.Element("SaleEnd").Value);
                    info.SalePrice = ParseHelpers.ParseDouble(saleElem.Element("SalePrice").Value);

                    // A product listed twice keeps its last sale entry.
                    newSales[info.Product] = info;
                }
            }
            catch (Exception e)
            {
                Trace.Error(Trace.ProductInfo, e, "Error parsing sale data, refetching.");
                // Any malformed element drops the whole batch and requests the feed again.
                FetchSaleData();
                return;
            }

            sales = newSales;
            // The include list is set after sales so the include handler can find each sale's
            // price and end date.
            onSale.SetIncludeList(newSales.Keys);

            CountUnseenSales();
            // Runs after counting; it drops seen IDs for sales that are no longer current, keeping
            // the config group bounded.
            PruneOldSeenSaleIDs();
        }

        private void CountUnseenSales()
        {
            // Sale IDs are stored as keys with empty values; only key presence matters.
            OptionGroup seenSales = Profile.LocalConfig.GetOrCreateGroup("SalesIveSeen");

            int count = 0;
            foreach (var kvp in sales)
                if (!seenSales.HasValue(ParseHelpers.ToString(kvp.Value.SaleId)))
                    count++;

            NumSalesNotSeen = count;
        }

        private void PruneOldSeenSaleIDs()
        {
            // Sale IDs of the sales just loaded; any seen key not among them is stale.
            HashSet<UInt64> currentIDs = new HashSet<ulong>(sales.Values.Select(s => s.SaleId));

            OptionGroup seenGroup = Profile.LocalConfig.GetOrCreateGroup("SalesIveSeen");
            // Keys are gathered first and removed after the loop so the group is not changed while
            // it is being enumerated.
            var invalidIds = new HashSet<string>();

            foreach (var kvp in seenGroup)
            {
                UInt64 value;
                try
                {
                    value = ParseHelpers.ParseUInt64(kvp.Key);
                }
                catch
                {
                    // Keys that don't parse as a UInt64 are removed too.
                    invalidIds.Add(kvp.Key);
                    continue;
                }

                if (!currentIDs.Contains(value))
                    invalidIds.Add(kvp.Key);
            }

            invalidIds.ForEach(id => seenGroup.RemoveValue(id));
        }

        /// <summary>
        /// Marks the sale on this product as seen. Unknown products and already-seen sales leave
        /// the count alone, so repeated calls decrement it at most once per sale.
        /// </summary>
        public void NotifySeenSaleOn(ProductID id)
        {
            SaleInfo sale;
            if (!sales.TryGetValue(id, out sale))
                return;

            String saleIdString = ParseHelpers.ToString(sale.SaleId);
            OptionGroup seenSales = Profile.LocalConfig.GetOrCreateGroup("SalesIveSeen");

            if (seenSales.HasValue(saleIdString))
                return;

            seenSales.SetValue(saleIdString, String.Empty);

            // Keeps the count from going below zero.
            if (NumSalesNotSeen != 0)
                NumSalesNotSeen--;
        }

        /// <summary>
        /// Records every current sale as seen and sets the count straight to zero, which raises one
        /// change notification.
        /// </summary>
        public void NotifySeenAllSales()
        {
            OptionGroup seenGroup = Profile.LocalConfig.GetOrCreateGroup("SalesIveSeen");
            sales.Values.ForEach(s => seenGroup.SetValue(ParseHelpers.ToString(s.SaleId), String.Empty));

            NumSalesNotSeen = 0;
        }

        public CategoryList Categories { get { return categoryInfo.Objects; } }

        private void InitializeMetadata()
        {
            // Categories are cached in a "Categories" subfolder of the manager's cache directory.
            categoryInfo = new CategoryCache(System.IO.Path.Combine(this.CacheDirectory, "Categories"));
        }

        private void StartMetadata()
        {
            categoryInfo.Start();
            // The store metadata fetch is queued on the dispatcher after the cache starts, not run
            // inline.
            Dispatcher.DeferredInvoke(FetchStoreData);
        }

        private void StopMetadata()
        {
            categoryInfo.Stop();
        }

        private void FetchStoreData()
        {
            var fetch = new FetchRequest(NetHelpers.GetResourceUri("client/store", TargetServer.Store), (f, r) =>
            {
                XDocument doc;
                try
                {
                    doc = XDocument.Load(new System.IO.StreamReader(r.GetResponseStream()));
                }
                catch (Exception e)
                {
                    Trace.Warning(Trace.ProductInfo, e, "Error fetching store metadata, retrying.");
                    throw;
                }

                Trace.Info(Trace.ProductInfo, "Fetched metadata info.");
                Dispatcher.DeferredInvoke(() => ParseMetadata(doc.Root));
            });

            fetch.Start();
        }

        private void ParseMetadata(XElement doc)
        {
            // Updates the cached category list from the Categories element of the store document.
            categoryInfo.ParseCategoryList(doc.Element("Categories"));
        }

        /// <summary>
        /// Unknown IDs get a placeholder category, so a product can be filed before its category's
        /// metadata arrives.
        /// </summary>
        private Category GetCategory(CategoryID id)
        {
            return categoryInfo.GetCategoryOrCreatePlaceholder(id);
        }

        /// <summary>
        /// The base constructor runs first and provides Products, which each FeatureList subscribes
        /// to; metadata is set up before the feature lists.
        /// </summary>
        public StoreProductManager(Profile profile, String cacheDirectory)
            : base(profile, cacheDirectory)
        {
            profile.PropertyChanged += Profile_PropertyChanged;

            InitializeMetadata();
            InitializeFeatured();
        }

        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsOfflineProfile":
                    // Only when the profile goes online are store metadata and the featured list
                    // fetched again; sales are not refetched here.
                    if (!Profile.IsOfflineProfile)
                    {
                        FetchStoreData();
                        FetchFeaturedList();
                    }
                    break;

                default:
                    break;
            }
        }

        public override void Start()
        {
            base.Start();
            StartMetadata();
            StartFeatured();
        }

        public override void Stop()
        {
            // Undoes Start in reverse order, stopping this class's parts before the base.
            StopMetadata();
            StopFeatured();
            base.Stop();
        }

        protected override void HandleResetProducts()
        {
            // Category membership is cleared first because the base reset will not report the
            // products one by one.
            Categories.ForEach(c => c.Products.Clear());
            base.HandleResetProducts();
        }

        protected override void HandleNewProducts(System.Collections.IList products)
        {
            // Base handling runs first, then each product is filed into its categories; entries
            // that are not Product are skipped.
            base.HandleNewProducts(products);

            for (int i = 0; i < products.Count; i++)
            {
                Product product = products[i] as Product;
                if (product != null)
                    InsertIntoCategories(product);
            }
        }

        protected override void HandleRemoveProducts(System.Collections.IList products)
        {
            // Products leave their categories before the base removes them from the manager.
            for (int i = 0; i < products.Count; i++)
            {
                Product product = products[i] as Product;
                if (product != null)
                    RemoveFromCategories(product);
            }

            base.HandleRemoveProducts(products);
        }

        private void InsertIntoCategories(Product product)
        {
            // Reads the product's category IDs with the ReturnNull and DoNothing options; a
            // product without them is not filed anywhere.
            var vals = product.GetValue("Categories", ValueUnavailableReturn.ReturnNull, ExternalValueBehavior.DoNothing) as IEnumerable<CategoryID>;
            if (vals != null)
            {
                foreach (var id in vals)
                {
                    var cat = GetCategory(id);
                    // Checked by ID so a product listed in one category twice, or inserted again,
                    // appears once.
                    if (!cat.Products.Contains(product.ID))
                        cat.Products.Add(product);
                }
            }
        }

        private void RemoveFromCategories(Product product)
        {
            var vals = product.GetValue("Categories", ValueUnavailableReturn.ReturnNull, ExternalValueBehavior.DoNothing) as IEnumerable<CategoryID>;
            if (vals != null)
            {
                foreach (var id in vals)
                {
                    var cat = GetCategory(id);
                    cat.Products.Remove(product);
                }
            }
        }
    }


    /// <summary>
    /// A view of a source product list holding only products whose IDs are in the include list.
    /// Products enter or leave as the include list is replaced or the source changes, and each one
    /// raises an event before the list itself changes.
    /// </summary>
    class FeatureList : ProductList
    {
        private ProductList source;
        /// <summary>
        /// Starts empty, so nothing is included until SetIncludeList is called.
        /// </summary>
        private ProductID[] includeList = CollectionHelpers.EmptyArray<ProductID>.Instance;

        public FeatureList(ProductList source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            this.source = source;
            source.CollectionChanged += source_CollectionChanged;
        }

        public ProductList Source { get { return source; } }

        /// <summary>
        /// A null sequence is treated as empty. The sequence is copied to an array once, before any
        /// product is removed.
        /// </summary>
        public void SetIncludeList(IEnumerable<ProductID> includeList)
        {
            ProductID[] newList = includeList != null
                ? includeList.ToArray()
                : CollectionHelpers.EmptyArray<ProductID>.Instance;

            // Old members are unincluded while the old list is still current, so handlers see the
            // previous state.
            UnincludeAll();

            this.includeList = newList;

            IncludeAll();
        }

        void source_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    IncludeSet(e.NewItems);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    UnincludeSet(e.OldItems);
                    IncludeSet(e.NewItems);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    UnincludeSet(e.OldItems);
                    break;

                // Reordering the source changes no membership.
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    // no-op
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    // just refresh
                    UnincludeAll();
                    IncludeAll();
                    break;
            }
        }

        void UnincludeAll()
        {
            // Events are raised for every member before the list is cleared.
            foreach (var product in Items)
                UnincludingItem(product);

            Clear();
        }

        /// <summary>
        /// Adds products in include-list order, skipping IDs the source does not hold yet; they are
        /// added later through IncludeSet if they arrive.
        /// </summary>
        void IncludeAll()
        {
            for (int i = 0; i < includeList.Length; i++)
            {
                Product product;
                if (source.TryGetValue(includeList[i], out product))
                {
                    IncludingItem(product, i);
                    Add(product);
                }
            }
        }

        void IncludeSet(System.Collections.IEnumerable source)
        {
            foreach (var obj in source)
            {
                Product product = obj as Product;
                if (product == null)
                    continue;

                // Linear search; a repeated ID gets its first index. Products added this way go at
                // the end of the list, not at their include-list position.
                int index = Array.IndexOf(includeList, product.ID);
                if (index != -1)
                {
                    IncludingItem(product, index);
                    Add(product);
                }
            }
        }

        void UnincludeSet(System.Collections.IEnumerable source)
        {
            foreach (var obj in source)
            {
                Product product = obj as Product;
                // Only products that are actually members raise an uninclude event.
                if (product != null && Contains(product.ID))
                {
                    UnincludingItem(product);
                    Remove(product);
                }
            }
        }

        /// <summary>
        /// Raised before the product is removed, so handlers still see it as a member.
        /// </summary>
        protected virtual void UnincludingItem(Product product)
        {
            OnUnincludingProduct(new ProductEventArgs(product));
        }

        /// <summary>
        /// Raised before the product is added, so tags set by handlers are in place when the list
        /// reports the new item.
        /// </summary>
        protected virtual void IncludingItem(Product product, int indexInIncludeList)
        {
            OnIncludingProduct(new IncludingProductEventArgs(product, indexInIncludeList));
        }

        public event ProductEventHandler UnincludingProduct;

        protected virtual void OnUnincludingProduct(ProductEventArgs e)
        {
            if (UnincludingProduct != null)
                UnincludingProduct(this, e);
        }

        public event IncludingProductEventHandler IncludingProduct;

        protected virtual void OnIncludingProduct(IncludingProductEventArgs e)
        {
            if (IncludingProduct != null)
                IncludingProduct(this, e);
        }
    }


    /// <summary>
    /// Carries the product's position in the array last passed to SetIncludeList.
    /// </summary>
    public class IncludingProductEventArgs : ProductEventArgs
    {
        public int IndexInIncludeList { get; private set; }

        public IncludingProductEventArgs(Product product, int indexInIncludeList)
            : base(product)
        {
            this.IndexInIncludeList = indexInIncludeList;
        }
    }


    public class ProductDownloadEventArgs : ProductEventArgs
    {
        /// <summary>
        /// Stamps the event with the current local time.
        /// </summary>
        public ProductDownloadEventArgs(Product product, String infoHash)
            : base(product)
        {
            this.InfoHash = infoHash;
            this.Time = DateTime.Now;
        }

        public ProductDownloadEventArgs(Product product, String infoHash, DateTime time)
            : base(product)
        {
            this.InfoHash = infoHash;
            this.Time = time;
        }

        public DateTime Time { get; private set; }

        public String InfoHash { get; private set; }
    }


    public class ProductLaunchEventArgs : ProductEventArgs
    {
        public ProductLaunchEventArgs(Product product, String cmd, String cwd, DateTime time, long launchId)
            : base(product)
        {
            this.Cmd = cmd;
            this.Cwd = cwd;
            this.Time = time;
            this.LaunchId = launchId;
        }

        public DateTime Time { get; private set; }

        public long LaunchId { get; private set; }

        public string Cwd { get; private set; }

        public string Cmd { get; private set; }
    }


    public class ProductShutdownEventArgs : ProductEventArgs
    {
        public ProductShutdownEventArgs(Product product, DateTime time, long launchId, int exitCode, TimeSpan runTime)
            : base(product)
        {
            this.Time = time;
            this.LaunchId = launchId;
            this.ExitCode = exitCode;
            this.RunTime = runTime;
        }

        public DateTime Time { get; private set; }

        public long LaunchId { get; private set; }

        public int ExitCode { get; private set; }

        public TimeSpan RunTime { get; private set; }
    }


    [Serializable]
    public class ProductIsRunningException : InvalidOperationException
    {
        public ProductIsRunningException()
            : base()
        { }

        public ProductIsRunningException(String message)
            : base(message)
        { }

        public ProductIsRunningException(String message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Serialization constructor required for a [Serializable] exception type.
        /// </summary>
        protected ProductIsRunningException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }
    }


    /// <summary>
    /// Product status that also keeps a reference to the manager that owns it.
    /// </summary>
    public abstract class ManagedProductStatus : ProductStatus
    {
        public ProductManager Manager { get; private set; }

        protected ManagedProductStatus(Product product, ProductManager manager)
            : base(product)
        {
            this.Manager = manager;
        }
    }
}
