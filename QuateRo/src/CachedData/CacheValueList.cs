/*
 * Wraps a CacheObject's list value. Elements are stored raw, and reading one through the indexer
 * or the enumerator resolves it with Value.GetEffectivePropertyValue. An unloaded wrapper reads as
 * null and asks the owner's cache manager to fetch it. ElementProvided, internal to the assembly,
 * stores a loaded element and raises a Reset so that bindings read the list again. Every mutating
 * IList member, and the indexer's setter, throws NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace QuateRo.CachedData
{
    /// <summary>
    /// A read-only list value of a <see cref="CacheObject"/> whose elements may be external
    /// values: an element not loaded yet reads as null and is fetched, and the list announces a
    /// reset once it is there.
    /// </summary>
    public class CacheValueList : IList, INotifyCollectionChanged
    {
        /// <summary>
        /// The CacheObject whose owner field supplies the cache manager; when either is null,
        /// nothing is fetched.
        /// </summary>
        private readonly CacheObject owner;
        private readonly List<object> rawValues;

        public CacheValueList(CacheObject owner, IEnumerable<object> src)
        {
            this.owner = owner;
            // Copies src, so later changes to the source sequence don't reach this list.
            rawValues = new List<object>(src);
        }

        /// <summary>
        /// The elements as parsed, external ones as their wrappers.
        /// </summary>
        public IList RawValues
        {
            get { return rawValues; }
        }

        public object this[int index]
        {
            get
            {
                object raw = rawValues[index];
                object value = Value.GetEffectivePropertyValue(raw);
                // Only an unloaded wrapper triggers a fetch; a plain null element does not. The
                // list and index identify the element to the manager.
                if (value == null && raw is ValueWrapper && owner != null && owner.owner != null)
                    owner.owner.MetadataNeeded(this, index, true);
                return value;
            }
            set { throw new NotSupportedException(); }
        }

        internal void ElementProvided(int index, object value)
        {
            // Overwrites the raw element, wrapper included, so the next read of this index
            // resolves the new value.
            rawValues[index] = value;
            var handler = CollectionChanged;
            if (handler != null)
                handler(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #region IList Members

        public int Count
        {
            get { return rawValues.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool IsFixedSize
        {
            get { return true; }
        }

        public bool IsSynchronized
        {
            get { return false; }
        }

        public object SyncRoot
        {
            // Locking is left to callers, who lock on the inner list.
            get { return rawValues; }
        }

        public IEnumerator GetEnumerator()
        {
            // Goes through the indexer, so enumerating fetches every unloaded element.
            for (int i = 0; i < rawValues.Count; i++)
                yield return this[i];
        }

        public bool Contains(object value)
        {
            return IndexOf(value) != -1;
        }

        public int IndexOf(object value)
        {
            // Compares effective values without fetching, so an unloaded element compares as null.
            return rawValues.FindIndex(raw => Equals(Value.GetEffectivePropertyValue(raw), value));
        }

        public void CopyTo(Array array, int index)
        {
            // Also resolves without fetching; Array.CopyTo throws when the array is too small from
            // index on.
            rawValues.Select(Value.GetEffectivePropertyValue).ToArray().CopyTo(array, index);
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
