using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace QuateRo
{
    #region CollectionHelpers
    /// <summary>Collection related helper and extension methods.</summary>
    public static class CollectionHelpers
    {
        #region Event arguments
        /// <summary>Cached event arguments for "Item" change notifications.</summary>
        public static readonly PropertyChangedEventArgs Item_ChangedArgs = new PropertyChangedEventArgs("Item[]");

        /// <summary>Cached event arguments for "Count" change notifications.</summary>
        public static readonly PropertyChangedEventArgs Count_ChangedArgs = new PropertyChangedEventArgs("Count");

        /// <summary>Cached event arguments for "CurrentPosition" change notifications.</summary>
        public static readonly PropertyChangedEventArgs CurrentPosition_ChangedArgs = new PropertyChangedEventArgs("CurrentPosition");

        /// <summary>Cached event arguments for "CurrentItem" change notifications.</summary>
        public static readonly PropertyChangedEventArgs CurrentItem_ChangedArgs = new PropertyChangedEventArgs("CurrentItem");
        #endregion

        #region IEnumerable extension methods
        /// <summary>Applies the specified action to each element of the collection.</summary>
        public static void ForEach(this IEnumerable ienum, Action<object> action)
        {
            foreach(object item in ienum)
            {
                action(item);
            }
        }

        /// <summary>Determines whether the collection has any elements.</summary>
        public static bool HasValues(this IEnumerable ienum)
        {
            // The non-generic IEnumerator is not IDisposable, but generic and iterator enumerators
            // are. Disposing one runs any cleanup it holds, such as the finally blocks of an
            // iterator.
            IEnumerator enumerator = ienum.GetEnumerator();
            try
            {
                // Only the first element is requested, so large or lazy sequences are not walked.
                return enumerator.MoveNext();
            }
            finally
            {
                IDisposable disposable = enumerator as IDisposable;
                if(disposable != null) disposable.Dispose();
            }
        }

        /// <summary>Determines whether the collection has no elements.</summary>
        public static bool IsEmpty(this IEnumerable ienum)
        {
            return !HasValues(ienum);
        }
        #endregion

        #region IEnumerable<T> extension methods
        /// <summary>Applies the specified action to each element of the collection.</summary>
        public static void ForEach<T>(this IEnumerable<T> ienum, Action<T> action)
        {
            foreach(T item in ienum)
            {
                action(item);
            }
        }
        #endregion

        #region ICollection<T> extension methods
        /// <summary>Adds a sequence of items to the specified collection.</summary>
        /// <remarks><c>null</c> items are skipped.</remarks>
        public static void AddRange<T>(this ICollection<T> coll, IEnumerable<T> items)
        {
            foreach(T item in items)
            {
                // For value types this test is always true, so every item is added.
                if(item != null) coll.Add(item);
            }
        }

        /// <summary>Adds a sequence of derived type items to the specified collection.</summary>
        /// <remarks><c>null</c> items are skipped.</remarks>
        public static void AddRangeOfSubclass<T, V>(this ICollection<T> coll, IEnumerable<V> items) where V : T
        {
            foreach(V item in items)
            {
                if(item != null) coll.Add(item);
            }
        }

        /// <summary>Removes a sequence of items from the specified collection.</summary>
        public static void RemoveRange<T>(this ICollection<T> coll, IEnumerable<T> items)
        {
            // Items not found in the collection are ignored, and each call to Remove takes out at
            // most one occurrence.
            foreach(T item in items) coll.Remove(item);
        }
        #endregion

        #region IList<T> extension methods
        #region BinarySearch

        /// <summary>Binary searches for a match in a specified range of a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="comparison"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> or <paramref name="count"/> is negative, or <paramref name="index"/> and <paramref name="count"/> are not within the collection's bounds.</exception>
        public static int BinarySearch<T>(this IList<T> list, int index, int count, T item, Comparison<T> comparison)
        {
            if(list == null) throw new ArgumentNullException();
            if(comparison == null) throw new ArgumentNullException();
            if(index < 0 || count < 0) throw new ArgumentOutOfRangeException();
            // Written as a subtraction so that index + count cannot overflow for large arguments.
            if(list.Count - index < count) throw new ArgumentOutOfRangeException();

            int low = index;
            // With count 0, high is index - 1 and the loop never runs, so the result is ~index.
            int high = index + count - 1;

            while(low <= high)
            {
                // calculates middle without overflowing
                int middle = low + ((high - low) >> 1);
                int score = comparison(list[middle], item);

                if(score == 0) return middle;
                // A negative score means the element sorts before the item, so the search moves
                // right. The comparison must follow this sign order or the search goes the wrong
                // way.
                if(score < 0) low = middle + 1;
                else high = middle - 1;
            }

            // The complement of the insertion point keeps a miss negative even when the insertion
            // point is 0. For {1, 3, 5} and item 4, low ends at 2 and the result is -3, and ~(-3)
            // gives back 2.
            return ~low;
        }

        /// <summary>Binary searches for a match in a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="comparison"/> is <c>null</c>.</exception>
        public static int BinarySearch<T>(this IList<T> list, T item, Comparison<T> comparison)
        {
            if(list == null) throw new ArgumentNullException();
            return BinarySearch(list, 0, list.Count, item, comparison);
        }

        /// <summary>Binary searches for a match in a specified range of a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="searchFunc"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> or <paramref name="count"/> is negative, or <paramref name="index"/> and <paramref name="count"/> are not within the collection's bounds.</exception>
        public static int BinarySearch<T>(this IList<T> list, int index, int count, Func<T, int> searchFunc)
        {
            if(list == null) throw new ArgumentNullException();
            if(searchFunc == null) throw new ArgumentNullException();
            if(index < 0 || count < 0) throw new ArgumentOutOfRangeException();
            if(list.Count - index < count) throw new ArgumentOutOfRangeException();

            int low = index;
            int high = index + count - 1;

            while(low <= high)
            {
                // calculates middle without overflowing
                int middle = low + ((high - low) >> 1);
                int score = searchFunc(list[middle]);

                if(score == 0) return middle;
                // searchFunc scores an element against a fixed target. Negative means the element
                // lies before it, positive after, zero a match.
                if(score < 0) low = middle + 1;
                else high = middle - 1;
            }

            return ~low;
        }

        /// <summary>Binary searches for a match in a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="searchFunc"/> is <c>null</c>.</exception>
        public static int BinarySearch<T>(this IList<T> list, Func<T, int> searchFunc)
        {
            if(list == null) throw new ArgumentNullException();
            return BinarySearch(list, 0, list.Count, searchFunc);
        }
        #endregion

        #region BinaryFind

        /// <summary>Searches for a match within a critical range of a specified range of a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="searchFunc"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> or <paramref name="count"/> is negative, or <paramref name="index"/> and <paramref name="count"/> are not within the collection's bounds.</exception>
        /// <remarks><paramref name="searchFunc"/> is used during the binary search search. Once a search match has been found, <paramref name="findFunc"/> is used to find the exact match which is in a critical region. The critical range is all elements to the left and the right of the found search match which produce scores of zero.</remarks>
        public static int BinaryFind<T>(this IList<T> list, int index, int count, Func<T, int> searchFunc, Func<T, bool> findFunc)
        {
            // The null and range checks for list and searchFunc happen inside BinarySearch.
            int search = BinarySearch(list, index, count, searchFunc);
            // On a miss, the insertion complement from BinarySearch is passed through unchanged.
            if(search < 0) return search;

            // Binary search stops at any zero-scoring element, not necessarily the first of its
            // run, so the hit is tested before its neighbours.
            if(findFunc(list[search])) return search;

            // look left of match
            int find = search;
            // The scan stays within the requested range and stops at the first neighbour that no
            // longer scores zero. This relies on the list being sorted so that equal scores are
            // contiguous.
            while(--find >= index)
            {
                T item = list[find];
                if(searchFunc(item) != 0) break;
                if(findFunc(item)) return find;
            }

            // look right of match
            find = search;
            int end = index + count;
            while(++find < end)
            {
                T item = list[find];
                if(searchFunc(item) != 0) break;
                if(findFunc(item)) return find;
            }

            // Unlike a binary-search miss, this is the complement of the matched search position,
            // not of an insertion point. A run found at 4 with no findFunc match returns -5.
            return ~search;
        }

        /// <summary>Searches for a match within a critical range in a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="searchFunc"/> is <c>null</c>.</exception>
        /// <remarks><paramref name="searchFunc"/> is used during the binary search search. Once a search match has been found, <paramref name="findFunc"/> is used to find the exact match which is in a critical region. The critical range is all elements to the left and the right of the found search match which produce scores of zero.</remarks>
        public static int BinaryFind<T>(this IList<T> list, Func<T, int> searchFunc, Func<T, bool> findFunc)
        {
            if(list == null) throw new ArgumentNullException();
            return BinaryFind(list, 0, list.Count, searchFunc, findFunc);
        }
        #endregion

        #region Find

        /// <summary>Searches for a match in a specified range of a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="findFunc"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> or <paramref name="count"/> is negative, or <paramref name="index"/> and <paramref name="count"/> are not within the collection's bounds.</exception>
        /// <remarks><paramref name="findFunc"/> is used during the linear search.</remarks>
        public static int Find<T>(this IList<T> list, int index, int count, Func<T, bool> findFunc)
        {
            if(list == null) throw new ArgumentNullException("list");
            if(index < 0) throw new ArgumentOutOfRangeException("index");
            if(count < 0) throw new ArgumentOutOfRangeException("count");
            if(list.Count - index < count) throw new ArgumentOutOfRangeException("count");
            if(findFunc == null) throw new ArgumentNullException("findFunc");

            // The returned position is in the list, like the other searches here. With index 5
            // and a match at list[7], the result is 7.
            for(int i = 0; i < count; i++)
            {
                if(findFunc(list[index + i])) return index + i;
            }

            return -1;
        }

        /// <summary>Searches for a match in a sorted collection.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> or <paramref name="findFunc"/> is <c>null</c>.</exception>
        /// <remarks><paramref name="findFunc"/> is used during the linear search.</remarks>
        public static int Find<T>(this IList<T> list, Func<T, bool> findFunc)
        {
            if(list == null) throw new ArgumentNullException("list");
            if(findFunc == null) throw new ArgumentNullException("findFunc");

            // The bound is re-read on each pass, so the loop follows the list if findFunc changes
            // its length.
            for(int i = 0; i < list.Count; i++)
            {
                if(findFunc(list[i])) return i;
            }

            return -1;
        }
        #endregion

        #region Subrange

        /// <summary>Extracts a range of element from the specified list.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The arguments are negative or do not lie within the collection.</exception>
        public static IEnumerable<T> Subrange<T>(this IList<T> list, int index, int count)
        {
            // This is an iterator method, so these checks run only when enumeration starts, not
            // when Subrange is called.
            if(list == null) throw new ArgumentNullException();
            if(index < 0 || count < 0 || count > list.Count - index) throw new ArgumentOutOfRangeException();

            for(int i = 0; i < count; i++)
            {
                // Elements are read lazily, so changes to the list made before or during
                // enumeration show in the results.
                yield return list[index + i];
            }
        }

        /// <summary>Extracts a range of element from the specified list.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="list"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The argument is negative or does not lie within the collection.</exception>
        public static IEnumerable<T> Subrange<T>(this IList<T> list, int index)
        {
            if(list == null) throw new ArgumentNullException();
            if(index < 0) throw new ArgumentOutOfRangeException();

            // An index past the end gives a negative count. The inner call then throws, but only
            // once the result is enumerated.
            return Subrange(list, index, list.Count - index);
        }
        #endregion
        #endregion

        #region IDictionary extension methods
        /// <summary>Adds a range of key/value pairs to a specified map.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="dict"/> or <paramref name="values"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">A key has a duplicate in the specified map.</exception>
        public static void AddRange<K, V>(this IDictionary<K, V> dict, IEnumerable<KeyValuePair<K, V>> values)
        {
            if(dict == null) throw new ArgumentNullException("dict");
            if(values == null) throw new ArgumentNullException("values");

            foreach(var pair in values)
            {
                // Add throws on a key that is already present, including one repeated within
                // values. Pairs added before that point stay in the map.
                dict.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>Adds a range of values to a specified map.</summary>
        /// <exception cref="ArgumentNullException"><paramref name="dict"/> or <paramref name="values"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">A key has a duplicate in the specified map.</exception>
        public static void AddRange<K, V>(this IDictionary<K, V> dict,
                                           IEnumerable<V> values, Func<V, K> keyMapper)
        {
            if(dict == null) throw new ArgumentNullException("dict");
            if(values == null) throw new ArgumentNullException("values");
            if(keyMapper == null) throw new ArgumentNullException("keyMapper");

            foreach(V value in values)
            {
                // keyMapper runs once per value, and the value is stored under whatever key it
                // returns.
                dict.Add(keyMapper(value), value);
            }
        }

        /// <summary>Removes all key/value pairs that match the specified predicate/condition from a map.</summary>
        /// <returns>Collection of key/value pairs of items removed from the collection.</returns>
        public static ICollection<KeyValuePair<K, V>> RemoveAll<K, V>(this IDictionary<K, V> dict,
                                                                        Predicate<KeyValuePair<K, V>> pred)
        {
            List<KeyValuePair<K, V>> removeList = null;
            // Matches are gathered first because removing entries while enumerating the map would
            // invalidate the enumerator.
            foreach(KeyValuePair<K, V> pair in dict)
            {
                if(pred(pair) == false) continue;

                // The list is allocated only on the first match, so a call that removes nothing
                // allocates no list.
                if(removeList == null) removeList = new List<KeyValuePair<K, V>>();
                removeList.Add(pair);
            }

            // When nothing matched, the shared read-only empty collection is returned instead of a
            // new list.
            if(removeList == null) return EmptyCollection<KeyValuePair<K, V>>.Instance;

            foreach(KeyValuePair<K, V> pair in removeList)
            {
                // This is the ICollection<KeyValuePair> overload, which removes an entry only when
                // both its key and its value match the pair.
                dict.Remove(pair);
            }

            return removeList;
        }
        #endregion

        #region Static helper methods

        /// <summary>Determines whether the specified collections are equal.</summary>
        public static bool Equals<T>(IList<T> a, IList<T> b)
        {
            // Two nulls count as equal, and a null is never equal to a non-null list.
            if(a == null) return b == null;
            if(b == null) return false;
            if(a.Count != b.Count) return false;

            EqualityComparer<T> def = EqualityComparer<T>.Default;
            for(int i = 0; i < a.Count; i++)
            {
                // Comparison is by position, so the same elements in a different order are not
                // equal.
                if(def.Equals(a[i], b[i]) == false) return false;
            }

            return true;
        }
        #endregion

        #region EmptyArray
        /// <summary>Empty array.</summary>
        /// <remarks>CLR v2.0 does not cache (Type)new T[0] arrays, thus this class will.</remarks>
        public static class EmptyArray<T>
        {
            /// <summary>Cached zero length array for the specified type.</summary>
            /// <remarks>There must be one cached empty array per generic instance.</remarks>
            public static readonly T[] Instance = new T[0];
        }
        #endregion

        #region EmptyCollection
        /// <summary>Empty read-only collection.</summary>
        public sealed class EmptyCollection<T> : ReadOnlyCollection<T>
        {
            #region Instance
            /// <summary>
            /// Created on the first read of Instance, not when the type is initialized.
            /// </summary>
            static EmptyCollection<T> instance;
            /// <summary>Cached stateless instance for empty collections.</summary>
            public static EmptyCollection<T> Instance
            {
                get
                {
                    // Every instance wraps the same shared empty array, so none of them can ever
                    // hold items.
                    if(instance == null) instance = new EmptyCollection<T>();
                    return instance;
                }
            }

            /// <summary>Initializes a new instance of the EmptyCollection class.</summary>
            EmptyCollection() : base(EmptyArray<T>.Instance)
            {
            }
            #endregion
        }
        #endregion

        #region EmptyEnumerator
        /// <summary>Empty read-only enumerator.</summary>
        public class EmptyEnumerator<T> : IEnumerator<T>
        {
            #region Instance
            /// <summary>Cached stateless instance for empty enumerators.</summary>
            public static readonly EmptyEnumerator<T> Instance = new EmptyEnumerator<T>();

            /// <summary>Initializes a new instance of the EmptyEnumerator class.</summary>
            EmptyEnumerator()
            {
            }
            #endregion

            #region Implementation of IEnumerator<T>
            /// <summary>Gets the element in the collection at the current position of the enumerator. Throws.</summary>
            public T Current
            {
                // MoveNext never returns true, so there is never a current element to return.
                get { throw new InvalidOperationException(); }
            }
            #endregion

            #region Implementation of IDisposable
            /// <summary>Dummy.</summary>
            public void Dispose()
            {
            }
            #endregion

            #region Implementation of IEnumerator
            object IEnumerator.Current
            {
                // This mirrors the generic Current, so both views of the enumerator behave the
                // same.
                get { throw new InvalidOperationException(); }
            }

            /// <summary>Always returns <c>false</c>.</summary>
            public bool MoveNext()
            {
                // An enumerator that holds no position can be shared between callers and reset
                // without effect.
                return false;
            }

            /// <summary>Dummy.</summary>
            public void Reset()
            {
            }
            #endregion
        }
        #endregion

        #region EmptyEnumerable
        /// <summary>Empty read-only enumerable.</summary>
        public class EmptyEnumerable<T> : IEnumerable<T>
        {
            #region Instance
            /// <summary>Cached stateless instance for empty enumerables.</summary>
            public static readonly EmptyEnumerable<T> Instance = new EmptyEnumerable<T>();

            /// <summary>Initializes a new instance of the EmptyEnumerable class.</summary>
            EmptyEnumerable()
            {
            }
            #endregion

            #region Implementation of IEnumerable
            /// <summary>Returns the cached empty enumerator.</summary>
            public IEnumerator<T> GetEnumerator()
            {
                // Every EmptyEnumerable hands out one shared enumerator. This works because it has
                // no position state to disturb.
                return EmptyEnumerator<T>.Instance;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }
            #endregion
        }
        #endregion
    }
    #endregion
}
