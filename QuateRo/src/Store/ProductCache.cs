using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using QuateRo.Store;
using QuateRo.CachedData;
using System.Diagnostics;

namespace QuateRo.Store
{
    class ProductCache : CacheManager<Product, ProductID, ProductList>
    {
        private const string PublicRoot   = "client/products";
        private const string PrivateRoot  = "client/private";
        private const string BeamRoot     = "client/beam";
        private const string TokenQueryKey = "user_credentials";

        private ProductManager owner;

        //Hold on to this one, and prevent multiple requests from being fired at the same time
        private FetchRequest fetchProductsRequest;

        //Hold on to this one, and prevent multiple requests from being fired at the same time
        private FetchRequest fetchPrivateProductsRequest;

        private Dictionary<ProductID, FetchRequest> refreshList = new Dictionary<ProductID, FetchRequest> ();

        //If set, only fetch the feed of this single product
        private ProductID? restrictId;

        private bool checkPrivateFeed = true;

        public ProductCache(ProductManager owner, string cacheDir) : base (cacheDir)
        {
            this.owner = owner;
        }

        public ProductID? RestrictedListId
        {
            get { return restrictId; }
            set 
            {
                if (IsStarted)
                    throw new InvalidOperationException ();
                restrictId = value;
            }
        }

        public bool CheckPrivateFeed
        {
            get { return checkPrivateFeed; }
            set 
            {
                if (checkPrivateFeed == value)
                    return;

                checkPrivateFeed = value;
            }
        }

        void Profile_PropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName) 
            {
            //Recheck if we're no longer offline
            case "IsOfflineProfile":
                if (!owner.Profile.IsOfflineProfile)
                {
                    //Retry fetching the files
                    FetchNewProductList ();
                    FetchPrivateProductList ();

                    //Retry also the missing refresh requests
                    foreach (var request in refreshList.Values)
                    {
                        if (!request.IsRunning)
                            request.Start ();
                    }
                }
                break;
            }
        }

        protected override void InternalStart()
        {
            base.InternalStart();

            owner.Profile.PropertyChanged += new PropertyChangedEventHandler (Profile_PropertyChanged);
        }

        protected override void OnCacheLoaded()
        {
            base.OnCacheLoaded ();

            FetchNewProductList ();
            FetchPrivateProductList ();
        }

        private void FetchNewProductList ()
        {
            // A request that has ended, the one that failed included, is replaced by a new one.
            if (fetchProductsRequest != null && fetchProductsRequest.IsRunning)
                return;

            string path;
            if (restrictId.HasValue)
            {
                path = string.Format ("{1}/{0}", restrictId.Value, PublicRoot);
            }
            else
            {
                path = MaxMetadataVersion >= 0 ? string.Format ("{0}?since={1:D}",
                                              PublicRoot, MaxMetadataVersion + 1) : PublicRoot;
            }

            var target = NetHelpers.GetResourceUri (path, TargetServer.Store);
            fetchProductsRequest = new FetchRequest (target, (s,response) => {
                ParseProductStream (response.GetResponseStream(), false);
            });
            fetchProductsRequest.Start ();
        }

        private void FetchPrivateProductList()
        {
            if (!checkPrivateFeed || owner.Profile.IsOfflineProfile)
                return;

            //Check for private products
            if (fetchPrivateProductsRequest == null)
            {
                string path;
                if (restrictId.HasValue)
                {
                    path = string.Format ("{1}/{0}?{2}={3}", restrictId.Value,
                                          PrivateRoot, TokenQueryKey, owner.Profile.Token);
                }
                else
                {
                    path = PrivateRoot + "?" + TokenQueryKey + "=" + owner.Profile.Token;
                }

                var target = NetHelpers.GetResourceUri (path, TargetServer.SecureStore);
                fetchPrivateProductsRequest =
                    new FetchRequest (target,
                                      (s,response) => ParseProductStream (response.GetResponseStream(), true));
            }

            if (fetchPrivateProductsRequest.IsRunning)
                return;
            
            if (!owner.Profile.IsOfflineProfile)
                fetchPrivateProductsRequest.Start ();
        }

        public void RefreshProductData (Product product)
        {
            if (product == null)
                throw new ArgumentNullException ("product");

            VerifyAccess ();

            if (refreshList.ContainsKey (product.ID))
                return;
            
            InternalRefreshProductData (product.ID, product.IsPrivate);
        }

        public void RefreshProductData (ProductID id, bool isPrivate)
        {
            VerifyAccess ();

            if (refreshList.ContainsKey (id))
                return;

            Product product;
            if (Objects.TryGetValue (id, out product) && product.IsPrivate)
                isPrivate = true;
            
            InternalRefreshProductData (id, isPrivate);
        }

        private void InternalRefreshProductData (ProductID id, bool isPrivate)
        {
            string path;
            if (isPrivate)
                path = string.Format ("{1}/{0}?{2}={3}", id,
                                      PrivateRoot, TokenQueryKey, owner.Profile.Token);
            else
                path = string.Format ("{1}/{0}", id, PublicRoot);

            var targetUri = NetHelpers.GetResourceUri (path, isPrivate ? TargetServer.SecureStore : TargetServer.Store);
            var request = new FetchRequest (targetUri,
                                           (s,response) => ParseProductStream (response.GetResponseStream(),
                                                                                     isPrivate));

            //Don't fetch private products if we're in offline mode
            if (!(isPrivate && owner.Profile.IsOfflineProfile))
                request.Start ();
            refreshList.Add (id, request);
        }

        protected override void ProcessCachedObject (Product p)
        {
            SetOwner (p, this);
            RewriteBeamResource (p);
            owner.ComputeProductStatus (p);
        }

        void ParseProductStream(Stream stream, bool isPrivateFeed)
        {
            ParseObjectList(stream, p =>
            {
                if (isPrivateFeed) 
                {
                    p.IsPrivate = true;
                    p.DontCacheInfo = true;

                    RewritePrivateSubResources (p);
                }
                

                RewriteBeamResource (p);

                Dispatcher.BeginInvoke (handleParsedProduct_Fn
                                        #if !NET3
                                        ,this, p
                                        #endif
                                        );
            });

            Dispatcher.BeginInvoke (new Action (CacheObjectData)
                                    #if !NET3
                                    ,new object[0]
                                    #endif
                                    );
        }

        void RewriteBeamResource(Product product)
        {
            var beamassets = (from p in GetRawPropertyStore (product)
                              let sv = p.Value as SubResource
                              where sv != null && ResourceRootEquals (sv.RemoteResource, BeamRoot)
                              select sv).ToList ();

            foreach (var asset in beamassets)
                asset.TokenQuery = TokenQueryKey + "=" + owner.Profile.Token;

            // Must not cache beam asset, because the user could change, and the
            // token then becomes invalid, may lead to security issues!
        }

        private void RewritePrivateSubResources (Product product)
        {
            var props = GetRawPropertyStore (product);
            var publicassets = (from p in props 
                                let sv = p.Value as SubResource
                                where sv != null && ResourceRootEquals (sv.RemoteResource, PublicRoot)
                                select p).ToList ();

            //Rewrite private properties - make them by default point to secure store
            //URLs
            foreach (var kvp in publicassets)
            {
                var sv = kvp.Value as SubResource;

                var resource = sv.RemoteResource.Substring (PublicRoot.Length +
                                                            (sv.RemoteResource[0] == '/' ? 1 : 0));

                bool hasQuery = resource.LastIndexOf ('?') != -1;
                string query = string.Format (hasQuery ? "{0}{1}&{2}={3}" : "{0}{1}?{2}={3}",
                                              PrivateRoot, resource, TokenQueryKey,
                                              owner.Profile.Token);
                props[kvp.Key] = sv.RewriteUrl (TargetServer.SecureStore, query);
            }
        }

        private bool ResourceRootEquals (string resource, string root)
        {
            int index = resource.IndexOf (root);
            return index == 0 || (index == 1 && resource[0] == '/');
        }

        protected override int CachedDataVersion
        {
            get 
            {
                var version = Application.Current.Version;
                return version.Major * 1000000 + version.Minor*10000 + version.Build*100 +
                    Convert.ToInt32 (version.MinorRevision.ToString ("00"));
            }
        }

        protected override void HashID (ProductID id, out long bucket, out long slot)
        {
            bucket = (id.Value & ~255L) >> 8; // clear the last byte so the 256 ids within a single bucket are stored consecutively
            slot = (id.Value & 255);
        }

        protected override int CompareIDs (ProductID a, ProductID b)
        {
            return Math.Sign (a.Value - b.Value);
        }

        protected override Product CreateCacheObject (string elementName, ProductID id,
                                                     long metadataVersion)
        {
            return new Product (id, metadataVersion);
        }

        protected override string GetObjectListName ()
        {
            return "Products";
        }

        protected override string GetObjectElementName (Product obj)
        {
            return "Product";
        }

        protected override string IdToString (ProductID id)
        {
            return id.Value.ToString ("D");
        }

        protected override ProductID ParseID (string text)
	    {
            return ProductID.Parse (text);
	    }

        protected override TraceSwitch LoggingSwitch 
        {
            get { return Trace.ProductInfo; }
        }

        static Action<ProductCache, Product> handleParsedProduct_Fn = (ProductCache self, Product p) =>
            {
                if (!self.Objects.Contains (p.ID))
                {
                    SetOwner (p, self);
                    self.owner.ComputeProductStatus (p);
                }

                self.CheckNewMetadata (p);
                self.refreshList.Remove (p.ID);
            };
    }
}
