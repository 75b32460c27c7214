using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;

namespace QuateRo.CachedData
{
	/// <summary>
	/// Subclasses supply the data version, the split of an ID into a bucket and a slot, an ID
	/// ordering, ID parsing and object creation; CacheListType needs a parameterless constructor
	/// because the collection is created here.
	/// </summary>
	public abstract class CacheManager<CacheObjectType, CacheID, CacheListType> :
		DispatcherObject, ICacheManager
		where CacheObjectType : CacheObject<CacheID>
		where CacheListType : KeyedObservableCollection<CacheID, CacheObjectType>, new()
	{
		// The updated_at parameter here indicates that we don't have updated_at data,
		// either because it wasn't available in the xml file or it was available but
		// it wasn't reliable data and we decided to regenerate all of the data.
		// This will force the data to be refetched.
		protected const long MetadataVersionForceRefresh = -1;

		// Protected State
		protected abstract int CachedDataVersion { get; }
		protected abstract void HashID(CacheID id, out long bucket, out long slot);
		protected abstract int CompareIDs(CacheID a, CacheID b);
		protected abstract CacheID ParseID(string text);
		protected abstract CacheObjectType CreateCacheObject(string elementName, CacheID id, long metadataVersion);
		public CacheListType Objects { get; private set; }

		// Private State
		string cacheDir;
		string tempCacheDir;
		HashSet<long> updatedBuckets = new HashSet<long>();
		readonly object checkMetadataLock = new object();
		HashSet<SubResource> outstandingFetches = new HashSet<SubResource>();

		// Public State
		public bool IsStarted { get; set; }

		// Constructor
		public CacheManager(string cacheDir)
		{
			// The cache directory is not touched until Start, so constructing a manager does no
			// I/O.
			this.cacheDir = cacheDir;
			// A random name under the system temp path holds files of objects marked
			// DontCacheInfo; DeleteTempData removes it again on Stop.
			this.tempCacheDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Objects = new CacheListType();
		}

		// Start/Stop
		public void Start()
		{
			// The temp directory must exist before loading; bucket parsing is only scheduled here,
			// so IsStarted turning true does not mean the cache is loaded, and OnCacheLoaded marks
			// that point.
			Directory.CreateDirectory(tempCacheDir);
			LoadCachedData();
			InternalStart();
			IsStarted = true;
		}

		public void Stop()
		{
			// In-flight fetches are aborted before InternalStop and before the temp directory
			// holding some of their target files is removed.
			IsStarted = false;
			CancelOutstandingFetchRequests();
			InternalStop();
			DeleteTempData();
		}

		void DeleteTempData()
		{
			// Failures are swallowed, so a file still held open leaves the temp directory behind.
			try
			{
				Directory.Delete(tempCacheDir, true);
			}
			catch (DirectoryNotFoundException)
			{
				// It's already gone, who cares.
			}
			catch (IOException)
			{
				// It's a temp dir, chances are we can ignore this.
			}
		}

		// Override if necesary
		protected virtual void InternalStart() { }
		protected virtual void InternalStop() { }
		protected virtual void OnCacheLoaded() { }

		// Even more Protected State
		protected string CacheDirectory { get { return cacheDir; } }
		protected string TempCacheDirectory { get { return tempCacheDir; } }

		protected long MaxMetadataVersion { get; private set; }

		// Metadata loading/processing

		void LoadCachedData()
		{
			// Any mismatch, including the -1 returned for a missing or unreadable info.xml, wipes
			// the whole cache directory and forces a refresh; delete errors are ignored, so bucket
			// files that survive a failed delete are still loaded below.
			if (ParseCacheInfo() != CachedDataVersion)
			{
				try
				{
					Directory.Delete(cacheDir, true);
				}
				catch
				{
				}
				// This overrides any metadataVersion ParseCacheInfo read before it found the
				// mismatch.
				MaxMetadataVersion = MetadataVersionForceRefresh;
			}

			Directory.CreateDirectory(cacheDir);
			LoadCachedObjectList();
		}

		#region Cache Update Utility Methods

		protected void AddDeferredAction(System.Action action)
		{
			// A null action is dropped without error.
			if (action == null)
				return;

			this.Dispatcher.DeferredInvoke(action);
		}

		protected void AddDeferredAction(System.Action action, TimeSpan delay)
		{
			if (action == null)
				return;

			// A zero or negative delay goes through the undelayed overload.
			if (delay <= TimeSpan.Zero)
			{
				AddDeferredAction(action);
				return;
			}

			this.Dispatcher.DeferredInvoke(delay, action);
		}

		#endregion

		#region Cache Update Info (info.xml)

		int ParseCacheInfo()
		{
			// Returns -1 for a missing file, unloadable XML or a missing info root; otherwise the
			// stored data version, or -1 if the cachedDataVersion element is absent.
			int cacheDataVersion = -1;

			string path = Path.Combine(cacheDir, "info.xml");
			if (File.Exists(path) == false)
			{
				return -1;
			}

			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(path);
			}
			catch (System.Exception error)
			{
				Trace.Warning(Trace.GenericCacheInfo, error,
					"Error loading cache info, invalidating cache.");
				// Just ignore this file.
				return -1;
			}

			XmlElement info = doc["info"];
			if (info == null)
			{
				return -1;
			}

			XmlElement cachedDataVersionElem = info["cachedDataVersion"];
			if (cachedDataVersionElem != null)
			{
				// On a mismatch the stored version is returned at once, so metadataVersion is not
				// read; for example a stored 3 against a subclass version 4 returns 3 and
				// LoadCachedData wipes the cache.
				if (Int32.TryParse(cachedDataVersionElem.InnerText, out cacheDataVersion) == false ||
					cacheDataVersion != this.CachedDataVersion)
				{
					return cacheDataVersion;
				}
			}

			XmlElement metadataVersionElem = info["metadataVersion"];
			long metadataVersion;
			// A missing or unparseable metadataVersion leaves MaxMetadataVersion at its current
			// value, zero on a fresh instance.
			if (metadataVersionElem != null && Int64.TryParse(metadataVersionElem.InnerText, out metadataVersion))
			{
				MaxMetadataVersion = metadataVersion;
			}

			return cacheDataVersion;
		}

		// Parsing functions

		void SaveCacheInfo()
		{
			// Produces an info root holding cachedDataVersion and metadataVersion as plain decimal
			// text, the same shape ParseCacheInfo reads back.
			XmlDocument newInfoDocument = new XmlDocument();

			XmlElement newInfo = newInfoDocument.CreateElement("info");
			newInfoDocument.AppendChild(newInfo);

			XmlNode cachedDataVersionNode = newInfo.AppendChild(newInfoDocument.CreateElement("cachedDataVersion"));
			cachedDataVersionNode.InnerText = CachedDataVersion.ToString("D");

			// CheckNewMetadata raises MaxMetadataVersion under this lock, so the read is taken
			// under it too.
			lock (checkMetadataLock)
			{
				XmlNode metadataVersionNode = newInfo.AppendChild(newInfoDocument.CreateElement("metadataVersion"));
				metadataVersionNode.InnerText = MaxMetadataVersion.ToString("D");
			}

			// The directory is recreated in case it was deleted since Start.
			Directory.CreateDirectory(cacheDir);
			newInfoDocument.Save(Path.Combine(cacheDir, "info.xml"));
		}

		#endregion

		#region Cache Local Data Enumeration/Generation

		string GetBucketName(CacheID id)
		{
			long bucket, slot;
			// Bucket names are uppercase hex padded to two digits, for example bucket 10 gives
			// "0A"; only buckets 0 to 255 give the two-character names LoadCachedObjectList looks
			// for.
			HashID(id, out bucket, out slot);
			return GetBucketName(bucket);
		}

		string GetBucketName(long bucket)
		{
			return bucket.ToString("X2");
		}

		string GetBucketEntryName(CacheID id, string entryName)
		{
			return Path.Combine(GetBucketName(id), entryName);
		}

		string GetBucketEntryName(long bucket, string entryName)
		{
			return Path.Combine(GetBucketName(bucket), entryName);
		}

		string GetResourceEntryName(CacheID id, string resourceName)
		{
			long bucket, slot;
			HashID(id, out bucket, out slot);
			// For example slot 3 and resource "icon.png" give "03-icon.png", so resources of
			// objects sharing a bucket are told apart by slot.
			return String.Format("{0:X2}-{1}", slot, resourceName);
		}

		string GetResourceEntryName(long slot, string resourceName)
		{
			return String.Format("{0:X2}-{1}", slot, resourceName);
		}

		string GetObjectCacheLocation(CacheObjectType obj, string resourceName)
		{
			// For example bucket 10 and slot 3 give cacheDir\0A\03-icon.png, or the same entry
			// under the temp directory when the object is DontCacheInfo.
			long bucket, slot;
			HashID(obj.ID, out bucket, out slot);
			return Path.Combine(
				obj.DontCacheInfo ? tempCacheDir : cacheDir,
				GetBucketEntryName(bucket, GetResourceEntryName(slot, resourceName)));
		}

		// Cache writing functions

		bool WriteCacheData(string path, Stream data, long? expectedLength = null)
		{
			// The start position is remembered so the retry after creating a missing directory can
			// rewind the stream.
			long offset = 0;
			if (data.CanSeek)
			{
				offset = data.Position;
			}
			else 
			{
				// If the input data isn't seekable, we'll throw if the
				// bucket directory doesn't already exist.  So we'll
				// create it up-front.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
			}

			// Although the single-threaded execution model should guarantee
			// that there is only one active write at any one time, there
			// can be multiple pending writes.  This leads to the possibility
			// that we create the CacheBucket directory but have pending writes
			// for other files in that directory.
			//
			// This mostly should not be possible because we cache each
			// bucket in sequence.

			long actualLength;
			try
			{
				try
				{
					IoHelpers.SaveTo(data, path, out actualLength);
				}
				catch (DirectoryNotFoundException)
				{
					// The missing bucket directory is created and the write retried once from the
					// remembered offset.
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					data.Position = offset;
					IoHelpers.SaveTo(data, path, out actualLength);
				}
			}
			catch
			{
				// Any failure forces a length mismatch (1 against 0), so the partial file is
				// deleted and false returned.
				actualLength = 0;
				expectedLength = 1;
			}

			// With no expected length any written length counts as success.
			if (expectedLength != null &&
				expectedLength != actualLength)
			{
				IoHelpers.DeleteFileEatException(path);
				return false;
			}

			return true;
		}

		protected void CacheObjectData()
		{
			// Nothing is written unless CheckNewMetadata marked at least one bucket since the last
			// pass.
			if (updatedBuckets.Count == 0)
				return;
			
			// Sort by hash order before scheduling as a deferred action.
			// This ensures we have a stable ordering for our info.xml files.

			CacheListType objectList = this.Objects;
			// Create a copy because we'll need a consumable enumeration
			// for our sorting.  Ack.
			CacheObjectType[] inorderList = objectList.ToArray();
			// Sort by hash order
			Array.Sort(inorderList,
				delegate(CacheObjectType a, CacheObjectType b)
				{
					// CompareIDs must put IDs of the same bucket next to each other, because the
					// writer below treats each run of equal buckets as one bucket file.
					return CompareIDs(a.ID, b.ID);
				});

			// To cut down on the frequency at which we write our data,
			// we batch our caching into blocks and only re-emit block
			// info files (info.xml) when we touch the block.  This
			// gives us ({updated blocks} / {total blocks}) updates
			// instead of ({updates + inserts} / {total blocks})
			// updates.  This saves on bandwidth and I/O time and is
			// generally a good thing.

			HashSet<long> bucketsToWrite;
			// The set is swapped under the lock so buckets marked during the write land in a fresh
			// set and trigger the next pass.
			lock(checkMetadataLock)
			{
				bucketsToWrite = updatedBuckets;
				updatedBuckets = new HashSet<long>();
			}
			
			// The work runs on a snapshot of the list; objects added after this call are written
			// on a later pass.
			AddDeferredAction(delegate() { CacheObjectData(inorderList, bucketsToWrite, 0); });
		}

		void CacheObjectData(CacheObjectType[] objects, HashSet<long> bucketsToWrite, int s)
		{
			// Past the last object, the touched buckets that hold no object any more lose their
			// info.xml, so that deleted objects don't come back at the next start.
			if (s >= objects.Length)
			{
				foreach (long emptyBucket in bucketsToWrite)
					IoHelpers.DeleteFileEatException(Path.Combine(cacheDir, GetBucketEntryName(emptyBucket, "info.xml")));
				// The top-level info.xml is saved last, after every bucket file of this pass.
				AddDeferredAction(SaveCacheInfo);
				return;
			}

			long bucketStart, bucketEnd, s_slot, e_slot;
			// The run for one bucket is found by scanning forward until the bucket changes; for
			// buckets 0A, 0A, 0B starting at index 0, bucketIndex ends at 2, the start of the next
			// run.
			HashID(objects[s].ID, out bucketStart, out s_slot);

			int bucketIndex;
			for (bucketIndex = s + 1; bucketIndex < objects.Length; bucketIndex++)
			{
				HashID(objects[bucketIndex].ID, out bucketEnd, out e_slot);
				if (bucketStart != bucketEnd) 
					break;
			}

			string cachePath = Path.Combine(cacheDir, GetBucketEntryName(objects[s].ID, "info.xml"));
			// A bucket file is rewritten when the bucket was touched or when the file is missing,
			// so an untouched bucket whose file vanished is regenerated too.
			if (bucketsToWrite.Contains(bucketStart) || !File.Exists(cachePath))
			{
				// Buffer for safety
				MemoryStream memOut = new MemoryStream();
				// DontCacheInfo objects are left out, so a run may produce an empty object list.
				WriteObjectList(memOut,
					CollectionHelpers.Subrange<CacheObjectType>(objects, s, bucketIndex - s)
						.Where(delegate(CacheObjectType o) { return o.DontCacheInfo == false; }));

				memOut.Position = 0;
				// Note that we don't require an expected value here because it's not
				// a hard fatal error to fail to update the cache. You just see either
				// spurious object updates (because we can't check our incremental
				// caches) or see fetch errors because the latest object isn't on the
				// server.
				WriteCacheData(cachePath, memOut);
			}
			// Removing the bucket leaves only touched buckets with no object in the snapshot for
			// the final pass to delete.
			bucketsToWrite.Remove(bucketStart);

			// One bucket is written per dispatcher callback, so large caches don't block the
			// dispatcher in one long step.
			AddDeferredAction(delegate() { CacheObjectData(objects, bucketsToWrite, bucketIndex); });
		}

		// Reading local data

		void LoadCachedObjectList()
		{
			string[] bucketDirs;
			try
			{
				// The "??" pattern only matches two-character names; ParseBucket drops those that
				// are not hex.
				bucketDirs = Directory.GetDirectories(cacheDir, "??", SearchOption.TopDirectoryOnly);
			}
			catch (IOException error)
			{
				Trace.Warning(LoggingSwitch, error, "Can't enumerate object cache directory.");
				// OnCacheLoaded still fires when the directory can't be listed, with an empty
				// object list.
				Dispatcher.DeferredInvoke(this.OnCacheLoaded);
				return;
			}

			IEnumerable<long> bucketList =
				from d in bucketDirs
				let bucket = ParseBucket(Path.GetFileName(d))
				where bucket != -1
				select bucket;

			bool failedAny = false;

			// Declared null first so the delegate can capture and reschedule itself, parsing one
			// bucket per BeginInvoke callback.
			Action<IEnumerator<long>> parseNextBucket = null;
			parseNextBucket = delegate(IEnumerator<long> buckets) {
				if (!buckets.MoveNext())
				{
					buckets.DisposeIgnoreExceptions();

					// If any bucket failed to load, a full refresh is forced, overriding versions
					// gathered from the buckets that loaded.
					if (failedAny == true)
					{
						MaxMetadataVersion = MetadataVersionForceRefresh;
					}

					// Cleanup
					Dispatcher.DeferredInvoke(this.OnCacheLoaded);
					return;
				}

				long bucket = buckets.Current;
				try
				{
					// A missing or malformed bucket info.xml is logged and loading moves on to the
					// next bucket.
					LoadCachedObjectData(bucket);
				}
				catch (Exception error)
				{
					Trace.Warning(LoggingSwitch, error,
						"Error loading cached object data for bucket {0}.", bucket);
					failedAny = true;
				}
				Dispatcher.BeginInvoke(parseNextBucket, buckets);
			};

			Dispatcher.BeginInvoke(parseNextBucket, bucketList.GetEnumerator());
		}

		void LoadCachedObjectData(long bucket)
		{
			string cacheInfoPath = Path.Combine(cacheDir, GetBucketEntryName(bucket, "info.xml"));
			using (FileStream cacheInfoStm = File.Open(
				cacheInfoPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// The ProcessCachedObject hook sees each object before CheckNewMetadata merges it
				// into Objects.
				ParseObjectList(cacheInfoStm, obj => { ProcessCachedObject(obj); CheckNewMetadata(obj); });
			}
		}

		long ParseBucket(string s)
		{
			// For example "0A" gives 10 and "zz" gives -1, which the bucket query filters out.
			if (s == null || s.Length != 2)
			{
				return -1;
			}

			long v;
			if (Int64.TryParse(s, NumberStyles.AllowHexSpecifier, null, out v))
			{
				return v;
			}

			return -1;
		}

		protected virtual void ProcessCachedObject(CacheObjectType newObject)
		{
		}

		// Metadata handling

		public static bool IsDeleted(CacheObjectType obj)
		{
			object deletedBoolValue;
			// Only a stored boxed true counts; ParseObjectElement sets it when the element carries
			// deleted="true".
			if (obj.RawPropertyValues.TryGetValue("Deleted", out deletedBoolValue) &&
				deletedBoolValue is bool &&
				(bool)deletedBoolValue)
				return true;
			else
				return false;
		}

		protected CacheObjectType CheckNewMetadata(CacheObjectType newObject, bool forceUpdate)
		{
			// Must run on the dispatcher thread; VerifyAccess throws otherwise.
			VerifyAccess();

			lock (checkMetadataLock)
			{
				System.Action pendingDeferredAction = null;

				CacheObjectType obj;
				CacheListType objects = this.Objects;

				// An unknown ID that arrives already deleted is dropped and null returned;
				// otherwise it is owned by this manager, added and its bucket marked.
				if (!objects.TryGetValue(newObject.ID, out obj))
				{
					if (IsDeleted(newObject))
						return null;
					
					SetOwner(newObject, this);
					objects.Add(newObject);

					long bucket, slot;
					HashID(newObject.ID, out bucket, out slot);
					updatedBuckets.Add(bucket);

					obj = newObject;
				}
				else if (forceUpdate == true ||
					newObject.MetadataVersion == MetadataVersionForceRefresh ||
					obj.MetadataVersion < newObject.MetadataVersion)
				{
					// An existing object is replaced only when forced, when the incoming version
					// is the force-refresh value, or when it is strictly newer; equal versions are
					// ignored. Its sub-resources are killed first, deleting their local files.
					FlushCachedData(obj);

					if (IsDeleted(newObject))
					{
						// A deleted object is removed from Objects but still returned and passed
						// to the update event.
						objects.Remove(obj.ID);
					}
					else
					{
						obj.FlushToNewVersion(newObject);
					}

					// Cache new info
					long bucket, slot;
					HashID(newObject.ID, out bucket, out slot);
					// Marking the bucket makes the next CacheObjectData pass rewrite its file, or
					// delete it if the bucket is now empty.
					updatedBuckets.Add(bucket);

					if (pendingDeferredAction == null)
					{
						pendingDeferredAction = delegate() { OnObjectDataUpdated(obj); };
					}
					// ObjectDataUpdated is raised later from the dispatcher queue rather than
					// inside the lock.
					AddDeferredAction(pendingDeferredAction);
				}

				// Every merged object, even one ignored above, can raise the maximum; for example
				// after a forced refresh (-1), an object at 500 sets it to 500.
				if (newObject.MetadataVersion > MaxMetadataVersion)
				{
					MaxMetadataVersion = newObject.MetadataVersion;
				}

				return obj;
			}
		}

		protected CacheObjectType CheckNewMetadata(CacheObjectType newObject)
		{
			return CheckNewMetadata(newObject, false);
		}

		static readonly Action<CacheManager<CacheObjectType, CacheID, CacheListType>, CacheObjectType, bool> checkNewMetadata_Fn =
			delegate(CacheManager<CacheObjectType, CacheID, CacheListType> s, CacheObjectType newObj, bool force)
			{ s.CheckNewMetadata(newObj, force); };

		protected void CheckNewMetadataAsync(CacheObjectType newObject, bool forceUpdate)
		{
			// On the dispatcher thread the merge runs inline; elsewhere the static delegate is
			// queued with the manager as an argument, so no closure is created.
			if (CheckAccess())
			{
				CheckNewMetadata(newObject, forceUpdate);
			}
			else
			{
				Dispatcher.BeginInvoke(checkNewMetadata_Fn, this, newObject, forceUpdate);
			}
		}

		protected void CheckNewMetadataAsync(CacheObjectType newObject)
		{
			CheckNewMetadataAsync(newObject, false);
		}

		void FlushCachedData(CacheObjectType obj)
		{
			// Matching entries are copied first because SetValue writes back into the dictionary
			// being filtered; each sub-resource is replaced by the value-less wrapper Kill
			// returns.
			List<KeyValuePair<string, object>> subResources = new List<KeyValuePair<string,object>>(obj.RawPropertyValues.Where(
				delegate(KeyValuePair<string, object> p) { return p.Value is SubResource; }));
			subResources.ForEach((KeyValuePair<string, object> p) => obj.SetValue(p.Key, ((SubResource)p.Value).Kill()));
		}

		// Events

		public event CacheObjectEventHandler<CacheObjectType> ObjectDataUpdated;

		protected virtual void OnObjectDataUpdated(CacheObjectEventArgs<CacheObjectType> e)
		{
			if (ObjectDataUpdated != null)
			{
				ObjectDataUpdated(this, e);
			}
		}

		void OnObjectDataUpdated(CacheObjectType obj)
		{
			this.OnObjectDataUpdated(new CacheObjectEventArgs<CacheObjectType>(obj));
		}

		// Callbacks from cached objects

		void ICacheManager.MetadataNeeded(CacheObject obj, string valueName, bool deferSet)
		{
			object value;
			// A property the object doesn't hold is ignored.
			if (obj.RawPropertyValues.TryGetValue(valueName, out value) == false)
			{
				return;
			}

			SubResource sr = value as SubResource;
			// Only a sub-resource without a loaded value is fetched; the callback stores the
			// loaded wrapper back on the object under the same name.
			if (sr != null && sr.Value == null)
			{
				sr.Fetch(v => { obj.SetValue(valueName, v); }, deferSet);
			}
		}

		void ICacheManager.MetadataNeeded(CacheValueList list, int index, bool deferSet)
		{
			// The list variant hands the loaded wrapper back through ElementProvided at the same
			// index.
			object value = list.RawValues[index];
			SubResource sr = value as SubResource;
			if (sr != null && sr.Value == null)
			{
				sr.Fetch(v => { list.ElementProvided(index, v); }, deferSet);
			}
		}

		protected virtual TraceSwitch LoggingSwitch { get { return Trace.GenericCacheInfo; } }

		// Reader support

		protected static void SetOwner(CacheObjectType obj, CacheManager<CacheObjectType, CacheID, CacheListType> owner)
		{
			obj.owner = owner;
		}

		protected static IDictionary<string, object> GetRawPropertyStore(CacheObjectType obj)
		{
			return obj.RawPropertyValues;
		}

		protected void ParseObjectList(Stream stm, Action<CacheObjectType> parseAction)
		{
			// The root element is the list container; each child element is one top-level object.
			XDocument doc = XDocument.Load(new StreamReader(stm));
			ParseObjectList(doc.Root, parseAction);
		}

		protected void ParseObjectList(XElement containerElem, Action<CacheObjectType> parseAction)
		{
			foreach (XElement objElem in containerElem.Elements())
			{
				// A null root tells ParseObjectElement that the element is a top-level object.
				CacheObjectType obj = (CacheObjectType)ParseObjectElement(objElem, typeof(CacheObjectType), null, default(CacheObjectType));
				parseAction(obj);
			}
		}

		protected virtual CacheObject CreateCacheSubObject(Type type, CacheObject parentObject, CacheObjectType rootObject)
		{
			var obj = (CacheObject)Activator.CreateInstance(type);
			obj.owner = this;
			return obj;
		}

		CacheObject ParseObjectElement(
			XElement elem,
			Type objType,
			CacheObject parent,
			CacheObjectType root)
		{
			CacheObject result;
			if (root == null)
			{
				// Top-level elements need an id attribute and an updated_at that parses as Int64;
				// otherwise this throws and the bucket load fails.
				CacheID id = ParseID(elem.Attribute("id").Value);
				XAttribute updatedAttribute = elem.Attribute("updated_at");
				// A missing updated_at gives MetadataVersionForceRefresh, so such objects always
				// count as newer.
				long metadataVersion = updatedAttribute != null ? Int64.Parse(updatedAttribute.Value) : MetadataVersionForceRefresh;
				root = CreateCacheObject(elem.Name.LocalName, id, metadataVersion);
				result = root;
			}
			else
			{
				// Nested elements become sub-objects of the property's type, sharing the same
				// root.
				result = CreateCacheSubObject(objType, parent, root);
			}

			XAttribute deletedAttribute = elem.Attribute("deleted");
			// Sometimes there's a deleted attribute present that isn't true,
			// so check its value too.
			if (deletedAttribute != null && deletedAttribute.Value == "true")
			{
				// A deleted object keeps only the flag, which is all CheckNewMetadata needs to
				// remove it.
				result.RawPropertyValues["Deleted"] = true;
				// Don't bother parsing the rest of the data.
				return result;
			}

			// The schema comes from objType, which for top-level elements is CacheObjectType
			// itself, not the runtime type CreateCacheObject returned.
			Schema schema = CacheObjectTypeDescriptionProvider.GetSchema(objType);

			foreach (XElement propElem in elem.Elements())
			{
				string textName = propElem.Name.LocalName;
				PropertyDescriptor prop;
				// Unknown child elements are kept as an InvalidValueWrapper holding their inner
				// XML, which the writer emits again as that element's text.
				if (!schema.Properties.TryGetValue(textName, out prop))
				{
					XmlReader r = propElem.CreateReader();
					r.MoveToContent(); // to the root element
					string text = r.ReadInnerXml();

					result.SetValue(textName, new InvalidValueWrapper(text, text));
					continue;
				}

				result.SetValue(prop.Name, ParseProperty(result, prop, prop.PropertyType, propElem, root));
			}

			// Implicit properties absent from the XML get generated values; the writer skips
			// values equal to the generated one, so they stay implicit on the next save.
			foreach (var implProp in schema.ImplicitProperties)
			{
				if (!result.RawPropertyValues.ContainsKey(implProp.Key))
				{
					result.SetValue(implProp.Key, GenerateImplicitPropertyValue(result, implProp.Value, root));
				}
			}

			return result;
		}

		object GenerateImplicitPropertyValue(CacheObject obj, CachePropertyDescriptor prop, CacheObjectType root)
		{
			object value;
			// A fixed DefaultValue wins; otherwise DefaultValueString is formatted with the root
			// ID and parsed, for example "{0}.png" with ID 42 gives "42.png".
			object defaultValue = prop.DefaultValue;
			if (defaultValue != null)
			{
				value = defaultValue;
			}
			else
			{
				string rawValue = String.Format(prop.DefaultValueString, root.ID);
				value = ParseProperty(obj, prop, prop.PropertyType, rawValue, root);
			}

			return value;
		}

		object ParseProperty(CacheObject obj, PropertyDescriptor property, Type type, XElement value, CacheObjectType root)
		{
			// Nested cache object
			if (typeof(CacheObject).IsAssignableFrom(type))
			{
				// Nested cache objects recurse with the same root, so external resources inside
				// them are stored under the root's bucket.
				return ParseObjectElement(value, type, obj, root);
			}

			// Only arrays and CacheValueList<T> are supported as lists; any other IList type
			// throws. Each child Value element is parsed as the element type.
			if (type.IsArray ||
				typeof(IList).IsAssignableFrom(type))
			{
				// Recursive List
				Type elementType;
				if (type.IsArray)
				{
					elementType = type.GetElementType();
				}
				else if (type.IsGenericType &&
					type.GetGenericTypeDefinition() == typeof(CacheValueList<>))
				{
					elementType = type.GetGenericArguments()[0];
				}
				else
				{
					throw new InvalidOperationException();
				}

				IEnumerable<object> list = 
					from e in value.Elements("Value")
					select ParseProperty(obj, property, elementType, e, root);

				object result;
				if (type.IsArray)
				{
					// ToArray yields object[], so the items are copied into an array of the
					// declared element type.
					var resultArray = list.ToArray();
					var arrayInstance = Array.CreateInstance(elementType, resultArray.Length);
					Array.Copy(resultArray, arrayInstance, resultArray.Length);
					result = arrayInstance;
				}
				else
				{
					// CacheValueList is built by reflection through its constructor taking the
					// owning object and the item sequence.
					result = Activator.CreateInstance(type, obj, list);
				}

				return result;
			}

			// Leaf values parse the element's text content.
			return ParseProperty(obj, property, type, value.Value, root);
		}

		// Primitive
		object ParseProperty(
			CacheObject obj,
			PropertyDescriptor property,
			Type type,
			string value,
			CacheObjectType root)
		{
			CachePropertyDescriptor descriptor = property as CachePropertyDescriptor;

			// External properties store a SubResource holding the remote path rather than the
			// data, fetched later through MetadataNeeded; only string, ImageSource and CachedBits
			// are supported, anything else throws.
			if (descriptor != null && descriptor.IsExternal)
			{
				SubResource redirect = null;

				if (type == typeof(String))
				{
					redirect = new CachedTextValue(this, root, value, descriptor.ExternalSource, descriptor.ExternalDataValidator);
				}
				if (type == typeof(ImageSource))
				{
					redirect = new CachedImageValue(this, root, value, descriptor.ExternalSource, descriptor.ExternalDataValidator);
				}
				if (type == typeof(CachedBits))
				{
					redirect = new CachedBitsValue(this, root, value, descriptor.ExternalSource, descriptor.ExternalDataValidator);
				}
				if (redirect == null)
				{
					throw new InvalidOperationException();
				}

				// The local path template is used later by GetLocalPath.
				redirect.LocalStorePath = descriptor.LocalCachePath;
				return redirect;
			}

			// Strings return before the empty-string check, so an empty string stays a valid
			// value.
			if (type == typeof(string))
			{
				return value;
			}

			// Short circuit empty strings (avoids lots of exception catches)
			if (String.IsNullOrEmpty(value))
			{
				// Non-string types share one invalid wrapper for empty text rather than attempting
				// a parse.
				return InvalidEmptyStringWrapper;
			}

			// Unix time
			if (type == typeof(DateTime))
			{
				double time;
				try
				{
					// Dates are Unix seconds in invariant culture, and fractions are allowed, for
					// example "1.5".
					time = Double.Parse(value, DataCulture);
				}
				catch (Exception error)
				{
					Trace.Warning(LoggingSwitch, error,
						"Error parsing property value for object {0} ({1}).",
						obj.TryGetName(), root.ID);

					// Fix data error, but return invalid wrapper
					return new InvalidValueWrapper(null, value);
				}
				return ParseHelpers.UnixTimeToDateTime(time);
			}

			// Pseudo XML
			if (type == typeof(CachedBits))
			{
				byte[] rawBits;
				try
				{
					// Bit data is stored as base64 text.
					rawBits = Convert.FromBase64String(value);
				}
				catch (Exception error)
				{
					Trace.Warning(LoggingSwitch, error,
						"Error parsing property value for object {0} ({1}).",
						obj.TryGetName(), root.ID);
					
					// Fix data error, but return invalid wrapper
					return new InvalidValueWrapper(null, value);
				}
				return new CachedBits(rawBits);
			}

			TypeConverter converter;
			try
			{
				// A TypeConverter is tried first with invariant culture; any exception falls
				// through to Convert.ChangeType, which uses the current culture.
				converter = TypeDescriptor.GetConverter(type);
				if (converter != null && converter.CanConvertFrom(typeof(string)))
				{
					return converter.ConvertFrom(null, DataCulture, value);
				}
			}
			catch
			{
				// eat
			}

			try
			{
				return Convert.ChangeType(value, type);
			}
			catch
			{
				Trace.Warning(LoggingSwitch, "Error parsing property value for object {0} ({1}).",
					obj.TryGetName(), root.ID);

				// Fix data error, but return invalid wrapper
				return new InvalidValueWrapper(null, value);
			}
		}

		class InvalidValueWrapper : ValueWrapper, ICustomValueString
		{
			public InvalidValueWrapper(object value, string rawValue)
				: base(value)
			{
				// RawValue is what the writer emits, so unparseable text round-trips even though
				// Value is null.
				RawValue = rawValue;
			}

			public string RawValue { get; private set; }

			public string GetValueString()
			{
				return RawValue;
			}
		}

		static readonly InvalidValueWrapper InvalidEmptyStringWrapper = new InvalidValueWrapper(null, String.Empty);

		// Writer support
		protected virtual string GetObjectListName() { return "Objects"; }
		protected virtual string GetObjectElementName(CacheObjectType obj) { return obj.GetType().Name; }

		protected virtual string IdToString(CacheID id)
		{
			// The result is written to the id attribute and read back through ParseID, so both
			// must agree.
			return id.ToString();
		}

		static readonly CultureInfo DataCulture = CultureInfo.InvariantCulture;

		protected interface ICustomValueString
		{
			string GetValueString();
		}

		void WriteObjectList(Stream stm, IEnumerable<CacheObjectType> objects)
		{
			// UTF-8 output with tab indentation into the caller's buffer.
			XmlWriter writer = XmlWriter.Create(stm, new XmlWriterSettings {
				Encoding = Encoding.UTF8,
				Indent = true,
				IndentChars = "\t",
			});

			writer.WriteStartDocument();
			writer.WriteStartElement(GetObjectListName());

			foreach (CacheObjectType obj in objects)
			{
				string id = IdToString(obj.ID);
				writer.WriteStartElement(GetObjectElementName(obj));
				writer.WriteAttributeString("id", id);
				// Objects at the force-refresh version are written without updated_at, so they
				// reload at that version and count as newer again.
				if (obj.MetadataVersion != MetadataVersionForceRefresh) {
					writer.WriteAttributeString("updated_at", obj.MetadataVersion.ToString("D"));
				}

				// Unlike parsing, writing looks up the schema by the object's runtime type.
				Schema schema = CacheObjectTypeDescriptionProvider.GetSchema(obj.GetType());
				foreach (var prop in obj.RawPropertyValues)
				{
					WritePropertyContents(writer, obj, schema, prop.Key, prop.Value, obj);
				}

				writer.WriteEndElement();
			}

			writer.WriteEndElement();
			writer.WriteEndDocument();

			writer.Flush();
		}

		void WritePropertyContents(XmlWriter writer, CacheObject obj, Schema schema, string key, object value, CacheObjectType root)
		{
			// Special handling for autogenerated defaults
			if (schema != null)
			{
				CachePropertyDescriptor prop = null;
				PropertyDescriptor rawProp;
				if (schema.Properties.TryGetValue(key, out rawProp))
				{
					prop = rawProp as CachePropertyDescriptor;
				}

				// Properties marked DontCache are never persisted, and implicit properties are
				// skipped when equal to their generated default.
				if (prop != null)
				{
					// Don't write out any properties that shouldn't be cached
					if (prop.DontCache)
					{
						return;
					}

					// No need to write out auto generated defaults
					if (prop.IsImplicit)
					{
						// For example an implicit "{0}.png" on object 42 still equal to "42.png"
						// is omitted.
						object rawValue = GenerateImplicitPropertyValue(obj, prop, root);
						if (object.Equals(rawValue, value))
						{
							return;
						}
					}
				}
			}

			// Write primitive values

			CacheObject valueAsCacheObject = value as CacheObject;
			IList valueAsCacheList = value as IList;

			if (valueAsCacheObject != null)
			{
				writer.WriteStartElement(key);
				Schema valueSchema = CacheObjectTypeDescriptionProvider.GetSchema(value.GetType());
				foreach (var prop in valueAsCacheObject.RawPropertyValues)
				{
					WritePropertyContents(writer, valueAsCacheObject, valueSchema, prop.Key, prop.Value, root);
				}
				writer.WriteEndElement();
			}
			else if (valueAsCacheList != null)
			{
				// Lists become a container element with one Value child per item, written with no
				// schema so no item is filtered out.
				writer.WriteStartElement(key);

				IList list = valueAsCacheList;
				var cacheValueList = valueAsCacheList as CacheValueList;
				if (cacheValueList != null)
				{
					// Use the raw values
					list = cacheValueList.RawValues;
				}

				for (var i = 0; i < list.Count; i++)
				{
					WritePropertyContents(writer, null, null, "Value", list[i], root);
				}

				writer.WriteEndElement();
			}
			else
			{
				string rawValue;
				ICustomValueString customValueString = value as ICustomValueString;
				if (customValueString != null)
				{
					// Sub-resources write their remote path and invalid wrappers their raw text
					// through this interface.
					rawValue = customValueString.GetValueString();
				}
				else if (value is DateTime)
				{
					// Dates go back to Unix seconds in invariant culture, matching the parser.
					rawValue = ((DateTime)value).DateTimeToUnixTime().ToString(DataCulture);
				}
				else
				{
					rawValue = value.ToString();
				}
				// Other values use ToString, which ParseProperty must be able to convert back.
				writer.WriteElementString(key, rawValue);
			}
		}


		#endregion

		#region Sub Resource support

		protected abstract class SubResource : ValueWrapper, ICustomValueString
		{
			// Subclasses must implement
			protected abstract object LoadValue(string localPath);

			protected abstract SubResource CreateWrapper(object value);

			protected abstract SubResource InternalRewriteUrl(TargetServer newSourceServer, string newRemoteResource);

			// Fields
			Action<SubResource> finalAssignment;
			/// <summary>
			/// The request is set only while a download is in flight, and refetching is true
			/// between Refetch and the successful deletion of the local file; both make
			/// LoadLocalValue and FetchValue return early.
			/// </summary>
			FetchRequest request;
			bool refetching;
			public string TokenQuery { get; set; }

			public CacheManager<CacheObjectType, CacheID, CacheListType> Owner { get; private set; }
			public CacheObjectType Object { get; private set; }
			public string RemoteResource { get; private set; }
			public TargetServer SourceServer { get; private set; }
			public IExternalDataValidator DataValidator { get; private set; }
			public string LocalStorePath { get; set; }

			// Constructors
			protected SubResource(CacheManager<CacheObjectType, CacheID, CacheListType> owner, CacheObjectType obj, string remoteResource,
				TargetServer sourceServer, IExternalDataValidator dataValidator)
				: base(null)
			{
				// Resources built from parsed data start without a value; the template constructor
				// copies identity onto a new wrapper that holds a loaded value.
				this.Owner = owner;
				this.Object = obj;
				this.RemoteResource = remoteResource;
				this.SourceServer = sourceServer;
				this.DataValidator = dataValidator;
			}

			protected SubResource(SubResource template, object value)
				: base(value)
			{
				this.Owner = template.Owner;
				this.Object = template.Object;
				this.RemoteResource = template.RemoteResource;
				this.LocalStorePath = template.LocalStorePath;
				this.SourceServer = template.SourceServer;
				this.DataValidator = template.DataValidator;
			}

			// Interface methods
			#region ICustomValueString Interface

			string ICustomValueString.GetValueString()
			{
				// The writer persists the remote path, never the loaded data.
				return RemoteResource;
			}

			protected string GetLocalPath()
			{
				// LocalStorePath is a format string: {0} full remote filename, {1} its base name,
				// {2} its extension without the dot; for remote "a/pic.jpg" and "{1}_large.{2}"
				// the file is "pic_large.jpg" before the bucket and slot are prepended.
				string localBasename = LocalStorePath ?? "{0}"; // Just the filename from the remote resource

				// If the local path here isn't explicitly overriden, we just use the
				// remote basename.  If it is overridden, we don't want to waste the
				// filename in the remote resource path, so we format it into the whole
				// thing in one chunk.
				string localFile;
				if (localBasename == "{0}")
				{
					localFile = Path.GetFileName(RemoteResource);
				}
				else
				{
					string remoteFile = Path.GetFileName(RemoteResource);
					string remoteBase = Path.GetFileNameWithoutExtension(remoteFile);
					string remoteExt = Path.GetExtension(remoteFile);
					if (remoteExt.Length > 0)
						remoteExt = remoteExt.Substring(1);
					localFile = String.Format(localBasename, remoteFile, remoteBase, remoteExt);
				}

				return Owner.GetObjectCacheLocation(Object, localFile);
			}
			#endregion

			#region URL Rewriting
			public SubResource RewriteUrl(TargetServer newSourceServer, string newRemoteResource)
			{
				SubResource result = InternalRewriteUrl(newSourceServer, newRemoteResource);
				// InternalRewriteUrl implementations don't carry LocalStorePath, so it is copied
				// here.
				result.LocalStorePath = this.LocalStorePath;
				return result;
			}
			#endregion
			#region Diagnostic Trace Helpers
			/// <summary>
			/// Conditional on TRACE, so without that symbol the calls and their argument formatting
			/// are compiled out.
			/// </summary>
			[Conditional("TRACE")]
			protected void TraceVerbose(string format, params object[] args)
			{
				Trace.Verbose(Trace.CacheSubresource, "SubResource[{0} ({1})]: {2}",
					Object.TryGetName(), Object.ID, String.Format(format, args));
			}

			[Conditional("TRACE")]
			protected void TraceInfo(string format, params object[] args)
			{
				Trace.Info(Trace.CacheSubresource, "SubResource[{0} ({1})]: {2}",
					Object.TryGetName(), Object.ID, String.Format(format, args));
			}

			[Conditional("TRACE")]
			protected void TraceWarning(string format, params object[] args)
			{
				Trace.Warning(Trace.CacheSubresource, "SubResource[{0} ({1})]: {2}",
					Object.TryGetName(), Object.ID, String.Format(format, args));
			}

			[Conditional("TRACE")]
			protected void TraceError(string format, params object[] args)
			{
				Trace.Error(Trace.CacheSubresource, "SubResource[{0} ({1})]: {2}",
					Object.TryGetName(), Object.ID, String.Format(format, args));
			}
			#endregion
			#region External Resource Fetching
			/// <summary>
			/// Calls back with this wrapper when it already holds a value; does nothing when there
			/// is no remote path; otherwise queues the callback and starts the local-file, then
			/// network, path.
			/// </summary>
			public void Fetch(Action<SubResource> finalAssignment, bool defer)
			{
				TraceVerbose("Fetch()");
				Owner.VerifyAccess();
				if (this.Value != null)
				{
					TraceVerbose("Fetch() : has value");
					if (defer)
						Owner.AddDeferredAction(() => finalAssignment(this));
					else
						finalAssignment(this);
					return;
				}
				if (String.IsNullOrEmpty(this.RemoteResource))
				{
					// No remote source
					return;
				}

				if (request == null)
				{
					Action<SubResource> a;
					if (defer)
					{
						// A deferred callback is wrapped so it is posted back to the dispatcher
						// instead of running inside the load.
						a = s => Owner.AddDeferredAction(() => finalAssignment(s));
					}
					else
					{
						a = finalAssignment;
					}
					this.finalAssignment += a;

					LoadLocalValue();
				}
			}

			public void CancelFetch()
			{
				// Only acts while a request is in flight, unregistering it from the manager before
				// aborting.
				if (request != null)
				{
					// Should be an event for this
					Owner.NotifyEndingFetch(this);

					request.Abort();
					request = null;
					refetching = false;
				}
			}

			void LoadLocalValue()
			{
				Owner.VerifyAccess();
				TraceVerbose("LoadLocalValue()");
				if (request != null)
				{
					TraceVerbose("LoadLocalValue() : request != null");
					return;
				}
				if (refetching)
				{
					TraceVerbose("LoadLocalValue() : refetching");
					return;
				}

				object value = null;
				try
				{
					// A missing file or directory starts a download, another IO error retries
					// later from the queue, and a validation failure, format error or any other
					// error deletes the file and refetches.
					value = LoadValue(GetLocalPath());
					if (DataValidator != null && DataValidator.Validate(value) == false)
					{
						TraceWarning("LoadLocalValue() : Failed validation, refetching.");
						Refetch();
						return;
					}
				}
				catch (FileNotFoundException error)
				{
					TraceWarning("LoadLocalValue() : File not found, fetching.\n{0}", error);
					FetchValue();
					return;
				}
				catch (DirectoryNotFoundException error)
				{
					TraceWarning("LoadLocalValue() : File not found, fetching.\n{0}", error);
					FetchValue();
					return;
				}
				catch (IOException error)
				{
					TraceWarning("LoadLocalValue() : IO error loading, retrying.\n{0}", error);
					Owner.AddDeferredAction(LoadLocalValue);
					return;
				}
				catch (FormatException error)
				{
					TraceWarning("LoadLocalValue() : data error loading, refetcing.\n{0}", error);
					Refetch();
					return;
				}
				catch (Exception error)
				{
					TraceWarning("LoadLocalValue() : error loading, refetcing.\n{0}", error);
					Refetch();
					return;
				}

				// All queued callbacks receive a new wrapper holding the value and the list is
				// cleared; this instance itself stays without a value.
				var newWrapper = CreateWrapper(value);

				if (finalAssignment != null)
				{
					finalAssignment(newWrapper);
					finalAssignment = null;
				}
			}

			void FetchValue()
			{
				TraceVerbose("FetchValue()");
				Owner.VerifyAccess();
				if (request != null)
				{
					TraceVerbose("FetchValue() : request != null");
					return;
				}
				if (refetching)
				{
					TraceVerbose("FetchValue() : refetching");
					return;
				}

				string remoteResource = RemoteResource;
				// The token is appended with "&" when the path already has a query, for example
				// "img.png?s=2" with "t=x" becomes "img.png?s=2&t=x".
				bool remoteHasQuery = remoteResource.LastIndexOf('?') != -1;
				if (TokenQuery != null)
				{
					remoteResource += (remoteHasQuery ? '&' : '?') + TokenQuery;
				}

				// The response is written to the local path, checked against Content-Length when
				// the server sends one; afterwards the queued step clears the request, unregisters
				// it and reloads from disk, so downloaded data goes through LoadValue and the
				// validator.
				this.request = new FetchRequest(
					NetHelpers.GetResourceUri(remoteResource, this.SourceServer),
					delegate(FetchRequest fetch, WebResponse response)
					{
						TraceVerbose("FetchValue() : got response");
						string localPath = GetLocalPath();
						try
						{
							long? expectedLength = null;
							if (response.ContentLength != -1)
								expectedLength = response.ContentLength;

							using (var responseStm = response.GetResponseStream())
							{
								if (Owner.WriteCacheData(localPath, responseStm, expectedLength) == false)
								{
									throw new InvalidDataException();
								}
							}

							Owner.AddDeferredAction(delegate() {
								// Clear out the current fetch request and start up loading again
								this.request = null;
								// Should be an event for this
								Owner.NotifyEndingFetch(this);
								LoadLocalValue();
							});
						}
						catch (Exception error)
						{
							if (error is InvalidDataException)
								TraceWarning("FetchValue() : resource was truncated.\n");
							else
								TraceWarning("FetchValue() : failed to fetch resource.\n", error);

							// Rethrowing passes the failure on to the FetchRequest after it has
							// been traced.
							throw;
						}
					}
				);

				// The request is registered with the owner after starting, so Stop can cancel it.
				request.Start();

				// Should be an event for this
				Owner.NotifyBeginningFetch(this);
			}

			void Refetch()
			{
				TraceVerbose("Refetch()");
				if (refetching)
					return;

				// Setting refetching first blocks the load and fetch paths until the corrupt file
				// is gone.
				refetching = true;
				request = null;

				InternalRefetch();
			}

			void InternalRefetch()
			{
				try
				{
					// A deletion failure other than a missing file is retried from the queue for
					// as long as refetching remains set.
					File.Delete(GetLocalPath());
				}
				catch (FileNotFoundException)
				{
				}
				catch (Exception error)
				{
					TraceWarning("Refetch() : error deleting file, retrying.\n{0}", error);
					// If you're corrupted enough, we may not be able to delete,
					// just retry once and a while
					if (refetching)
						Owner.AddDeferredAction(() => InternalRefetch());
					return;
				}

				// The flag is cleared before FetchValue because FetchValue returns early while it
				// is set.
				refetching = false;
				FetchValue();
			}
			#endregion
			/// <summary>
			/// Aborts any download, unregisters it, deletes the local file and returns a value-less
			/// wrapper with the same remote and local paths, which FlushCachedData stores in place
			/// of the old value.
			/// </summary>
			public SubResource Kill()
			{
				TraceVerbose("Kill()");
				Owner.VerifyAccess();
				if (request != null)
				{
					request.Abort();
					request = null;

					// Should be an event for this
					Owner.NotifyEndingFetch(this);
				}

				try
				{
					File.Delete(GetLocalPath());
				}
				catch (FileNotFoundException)
				{
				}
				catch (Exception error)
				{
					TraceWarning("Kill() : error deleting file.\n{0}", error);
				}
				return CreateWrapper(null);
			}
			/// <summary>
			/// Equality uses only the remote path and local path template, so the outstanding-fetch
			/// set treats resources with the same pair as one entry.
			/// </summary>
			public override bool Equals(object obj)
			{
				var other = obj as CacheManager<CacheObjectType, CacheID, CacheListType>.SubResource;
				if (other == null)
				{
					return false;
				}

				return this.RemoteResource == other.RemoteResource && this.LocalStorePath == other.LocalStorePath;
			}

			public override int GetHashCode()
			{
				// Built from the same two fields as Equals, with null counting as zero.
				return (RemoteResource != null ? RemoteResource.GetHashCode() : 0) +
					(LocalStorePath != null ? LocalStorePath.GetHashCode() : 0);
			}
		}

		void NotifyBeginningFetch(SubResource res)
		{
			// The outstanding-fetch set is only touched from the dispatcher thread.
			VerifyAccess();
			outstandingFetches.Add(res);
		}

		void NotifyEndingFetch(SubResource res)
		{
			VerifyAccess();
			outstandingFetches.Remove(res);
		}

		void CancelOutstandingFetchRequests()
		{
			// The set is replaced before cancelling because CancelFetch calls NotifyEndingFetch,
			// which then removes from the new set instead of the one being enumerated.
			var oldFetches = outstandingFetches;
			outstandingFetches = new HashSet<SubResource>();
			foreach (var res in oldFetches)
			{
				res.CancelFetch();
			}
		}

		#endregion

		#region Resource value types

		class CachedImageValue : SubResource
		{
			public CachedImageValue(CacheManager<CacheObjectType, CacheID, CacheListType> owner, CacheObjectType obj, string remoteResource,
				TargetServer sourceServer, IExternalDataValidator dataValidator)
				: base(owner, obj, remoteResource, sourceServer, dataValidator)
			{
			}

			CachedImageValue(CachedImageValue template, object value)
				: base(template, value)
			{
			}

			protected override object LoadValue(string localPath)
			{
				// Backslashes are turned into forward slashes for a file URI; freezing makes the
				// bitmap usable from other threads.
				BitmapImage newImage = new BitmapImage(new Uri("file://" + localPath.Replace('\\', '/')));
				if (newImage.CanFreeze)
				{
					newImage.Freeze();
				}
				return newImage;
			}

			protected override SubResource CreateWrapper(object value)
			{
				return new CachedImageValue(this, value);
			}

			protected override SubResource InternalRewriteUrl(TargetServer newSourceServer, string newRemoteResource)
			{
				// The rewritten resource starts unfetched and without LocalStorePath; RewriteUrl
				// restores that afterwards.
				return new CachedImageValue(this.Owner, this.Object, newRemoteResource, newSourceServer, this.DataValidator);
			}
		}

		class CachedTextValue : SubResource
		{
			public CachedTextValue(CacheManager<CacheObjectType, CacheID, CacheListType> owner, CacheObjectType obj, string remoteResource,
				TargetServer sourceServer, IExternalDataValidator dataValidator)
				: base(owner, obj, remoteResource, sourceServer, dataValidator)
			{
			}

			CachedTextValue(CachedTextValue template, object value)
				: base(template, value)
			{
			}

			protected override object LoadValue(string localPath)
			{
				// The whole file is read as text.
				return File.ReadAllText(localPath);
			}

			protected override SubResource CreateWrapper(object value)
			{
				return new CachedTextValue(this, value);
			}

			protected override SubResource InternalRewriteUrl(TargetServer newSourceServer, string newRemoteResource)
			{
				return new CachedTextValue(this.Owner, this.Object, newRemoteResource, newSourceServer, this.DataValidator);
			}
		}

		class CachedBitsValue : SubResource
		{
			public CachedBitsValue(CacheManager<CacheObjectType, CacheID, CacheListType> owner, CacheObjectType obj, string remoteResource,
				TargetServer sourceServer, IExternalDataValidator dataValidator)
				: base(owner, obj, remoteResource, sourceServer, dataValidator)
			{
			}

			CachedBitsValue(CachedBitsValue template, object value)
				: base(template, value)
			{
			}

			protected override object LoadValue(string localPath)
			{
				// The whole file is read as raw bytes.
				return new CachedBits(File.ReadAllBytes(localPath));
			}

			protected override SubResource CreateWrapper(object value)
			{
				return new CachedBitsValue(this, value);
			}

			protected override SubResource InternalRewriteUrl(TargetServer newSourceServer, string newRemoteResource)
			{
				return new CachedBitsValue(this.Owner, this.Object, newRemoteResource, newSourceServer, this.DataValidator);
			}
		}

		#endregion
	}
}
