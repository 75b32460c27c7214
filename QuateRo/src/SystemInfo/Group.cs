/*
 * Wraps a native diagnostics container as a tree of Group nodes. Each node exposes its child
 * containers and its properties as read-only collections that fill themselves lazily. Both
 * collections share SubObjectCollection. It asks the owner's native container for a count, then
 * for names by index, and fetches each value by name only when it is first read, caching it in a
 * dictionary. Every native call first checks that the owner isn't disposed. InternalDispose
 * releases the COM object and then disposes cached child groups and disposable property values.
 * After that, lookups that need the native container throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace QuateRo.SystemInfo
{
  public sealed class Group
  {
    private readonly string name;
    /// <summary>
    /// Null exactly after InternalDispose; CheckDisposed tests for that.
    /// </summary>
    private Native.IDxDiagContainer inner;
    private readonly Group parent;

    public string Name { get { return name; } }
    public Group Parent { get { return parent; } }

    /// <summary>
    /// Both collections are created here but read nothing from inner until first used.
    /// </summary>
    internal Group(Native.IDxDiagContainer inner, Group parent, string name)
    {
      this.inner = inner;
      this.name = name;
      this.parent = parent;
      properties = new PropertyCollection(this);
      this.subgroups = new SubgroupCollection(this);
    }

    private void CheckDisposed()
    {
      if (inner == null)
        throw new ObjectDisposedException("Group");
    }

    private readonly SubgroupCollection subgroups;
    public SubgroupCollection Subgroups { get { return subgroups; } }

    private readonly PropertyCollection properties;
    public PropertyCollection Properties { get { return properties; } }

    /// <summary>
    /// A second call finds inner null and does nothing. Children that were never fetched are still
    /// null in the map and have nothing to release.
    /// </summary>
    internal void InternalDispose()
    {
      if (inner != null)
      {
        // FinalReleaseComObject drops every runtime reference to the COM object at once, so any
        // other holder of the same wrapper can no longer use it.
        Marshal.FinalReleaseComObject(this.inner);
        this.inner = null;
        subgroups.DisposeValues();
        properties.DisposeValues();
      }
    }

    #region SubGroups

    /// <summary>
    /// Loads in two stages. KeysNeeded loads every name with a null placeholder, and each value is
    /// fetched on its first read. Because null means "not fetched yet", a fetch that returns null
    /// is repeated on every read.
    /// </summary>
    public abstract class SubObjectCollection<T>
        where T : class
    {
      private Dictionary<string, T> values;
      private string[] keyList;
      /// <summary>
      /// Cached after the first native query and not cleared by DiscardValues, so a later change in
      /// the native count isn't seen.
      /// </summary>
      private int? count;

      #region Protected Members

      protected abstract int GetEntryCount();
      protected abstract void GetEntryName(int index, StringBuilder outBuffer);
      protected abstract T GetEntryValue(string name);

      protected SubObjectCollection()
      {
      }

      protected IDictionary<string, T> InternalMap { get { return this.values; } }

      protected string[] KeyList { get { return this.keyList; } }

      /// <summary>
      /// After this, the next lookup rebuilds the names from the native side.
      /// </summary>
      protected void DiscardValues()
      {
        this.values = null;
        this.keyList = null;
      }

      /// <summary>
      /// Builds keyList in native index order and a map with a null for each name. Example: Count 3
      /// with names A, B and C gives keyList [A, B, C] and a map of three null entries. A name
      /// repeated by the native side makes Add throw ArgumentException. The buffer's length is
      /// reset before each name, so no earlier name remains in it.
      /// </summary>
      protected void KeysNeeded()
      {
        if (this.values != null)
          return;

        keyList = new string[this.Count];
        var temp = new Dictionary<string, T>(this.keyList.Length);
        var buffer = new StringBuilder(256);

        for (int i = 0; i < keyList.Length; i++)
        {
          buffer.Length = 0;
          this.GetEntryName(i, buffer);
          string str = buffer.ToString();
          keyList[i] = str;
          temp.Add(str, null);
        }
        values = temp;
      }

      /// <summary>
      /// If names are already loaded, fetches only the values still null, looping over a copied key
      /// array so the map can be written during the loop. Otherwise names and values load in one
      /// pass.
      /// </summary>
      protected void KeysAndValuesNeeded()
      {
        if (this.values != null)
        {
          foreach (string key in values.Keys.ToArray())
          {
            if (values[key] == null)
              values[key] = GetEntryValue(key);
          }
        }
        else
        {
          keyList = new string[this.Count];
          var temp = new Dictionary<string, T>(this.keyList.Length);
          var buffer = new StringBuilder(256);

          for (int i = 0; i < keyList.Length; i++)
          {
            buffer.Length = 0;
            this.GetEntryName(i, buffer);
            string str = buffer.ToString();
            this.keyList[i] = str;
            temp.Add(str, GetEntryValue(str));
          }
          values = temp;
        }
      }

      /// <summary>
      /// Yields pairs in native index order, fetching each value through the indexer as it is
      /// reached. A partly consumed enumeration therefore fetches only the values it visits.
      /// </summary>
      protected IEnumerator<KeyValuePair<string, T>> GetOrderedPairwiseEnumerator()
      {
        this.KeysNeeded();
        foreach (string key in this.keyList)
        {
          yield return new KeyValuePair<string, T>(key, this[key]);
        }
        yield break;
      }

      protected IEnumerator<T> GetOrderedValueEnumerator()
      {
        this.KeysNeeded();
        foreach (string key in this.keyList)
        {
          yield return this[key];
        }
        yield break;
      }

      #endregion Protected Members

      #region Lookup Members

      public int Count
      {
        get
        {
          if (!count.HasValue)
            count = GetEntryCount();
          return count.Value;
        }
      }

      /// <summary>
      /// An unknown name returns false without fetching a value. A known name is fetched and cached
      /// on its first hit.
      /// </summary>
      public bool TryGetValue(string key, out T value)
      {
        this.KeysNeeded();
        if (!values.TryGetValue(key, out value))
          return false;

        if (value == null)
        {
          value = this.GetEntryValue(key);
          values[key] = value;
        }
        return true;
      }

      public bool Contains(string valueName)
      {
        if (valueName == null)
          throw new ArgumentNullException("valueName");

        this.KeysNeeded();
        return values.ContainsKey(valueName);
      }

      /// <summary>
      /// Unlike TryGetValue, an unknown name throws KeyNotFoundException from the dictionary.
      /// </summary>
      public T this[string key]
      {
        get
        {
          this.KeysNeeded();
          T value = values[key];
          if (value == null)
          {
            value = GetEntryValue(key);
            values[key] = value;
          }
          return value;
        }
      }

      #endregion Lookup Members
    }

    /// <summary>
    /// Exposes the child containers as a read-only IList&lt;Group&gt;. Insert, RemoveAt, the
    /// indexer setter, Add, Clear and Remove all throw NotSupportedException.
    /// </summary>
    public sealed class SubgroupCollection
        : SubObjectCollection<Group>,
            IList<Group>
    {
      private Group owner;

      internal SubgroupCollection(Group owner)
      {
        this.owner = owner;
      }

      protected override int GetEntryCount()
      {
        owner.CheckDisposed();
        return owner.inner.GetNumberOfChildContainers();
      }

      protected override void GetEntryName(int index, StringBuilder outBuffer)
      {
        owner.CheckDisposed();
        // The native call is given the buffer's capacity as its limit, so the capacity is raised
        // to at least 256 first.
        if (outBuffer.Capacity < 256)
          outBuffer.Capacity = 256;

        owner.inner.EnumChildContainerNames(index, outBuffer, outBuffer.Capacity);
      }

      protected override Group GetEntryValue(string name)
      {
        owner.CheckDisposed();
        var inner = owner.inner.GetChildContainer(name);
        // Each fetched child records this owner as its parent, which IndexOf and Contains use to
        // reject groups from other nodes.
        return new Group(inner, owner, name);
      }

      internal void DisposeValues()
      {
        if (InternalMap != null)
        {
          foreach (var subgroup in InternalMap.Values)
          {
            if (subgroup != null)
              subgroup.InternalDispose();
          }
          this.DiscardValues();
        }
      }

      /// <summary>
      /// A group counts only if its Parent is this owner by reference. Its position is then its
      /// name's index in keyList, or -1.
      /// </summary>
      int IList<Group>.IndexOf(Group item)
      {
        if (item == null)
          return -1;
        if (!ReferenceEquals(item.Parent, owner))
          return -1;

        System.Diagnostics.Debug.Assert(owner != null);
        this.KeysNeeded();
        return Array.IndexOf(this.KeyList, item.Name);
      }

      void IList<Group>.Insert(int index, Group item)
      {
        throw new NotSupportedException();
      }

      void IList<Group>.RemoveAt(int index)
      {
        throw new NotSupportedException();
      }

      /// <summary>
      /// The range is checked against the cached Count. The name at that index then goes through
      /// the string indexer, which fetches and caches the child.
      /// </summary>
      public Group this[int index]
      {
        get
        {
          if ((index < 0) || (index >= this.Count))
            throw new ArgumentOutOfRangeException();

          this.KeysNeeded();
          return this[KeyList[index]];
        }
      }

      Group IList<Group>.this[int index]
      {
        get
        {
          return this[index];
        }
        set
        {
          throw new NotSupportedException();
        }
      }

      void ICollection<Group>.Add(Group item)
      {
        throw new NotSupportedException();
      }

      void ICollection<Group>.Clear()
      {
        throw new NotSupportedException();
      }

      public bool Contains(Group item)
      {
        if (item == null)
          return false;
        if (!ReferenceEquals(item.Parent, owner))
          return false;

        System.Diagnostics.Debug.Assert(owner != null);
        this.KeysNeeded();
        return (Array.IndexOf(KeyList, item.Name) != -1);
      }

      void ICollection<Group>.CopyTo(Group[] array, int arrayIndex)
      {
        if (array == null)
          throw new ArgumentNullException("array");
        // The array must hold Count items starting at arrayIndex. Example: with Count 3 and an
        // array of length 5, arrayIndex 2 fits and 3 throws.
        if (arrayIndex < 0 || this.Count > array.Length - arrayIndex)
          throw new ArgumentOutOfRangeException();

        this.KeysAndValuesNeeded();
        for (int i = 0; i < Count; i++)
        {
          array[arrayIndex + i] = InternalMap[KeyList[i]];
        }
      }

      bool ICollection<Group>.IsReadOnly { get { return true; } }


      bool ICollection<Group>.Remove(Group item)
      {
        throw new NotSupportedException();
      }

      public IEnumerator<Group> GetEnumerator()
      {
        return this.GetOrderedValueEnumerator();
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return this.GetEnumerator();
      }
    }

    #endregion SubGroups

    #region Properties

    /// <summary>
    /// Values are whatever the native GetProp returns, exposed as a read-only IDictionary; its
    /// mutating members throw NotSupportedException.
    /// </summary>
    public sealed class PropertyCollection
        : SubObjectCollection<object>,
            IDictionary<string, object>
    {
      private Group owner;

      internal PropertyCollection(Group owner)
      {
        this.owner = owner;
      }

      protected override int GetEntryCount()
      {
        owner.CheckDisposed();
        return owner.inner.GetNumberOfProps();
      }

      protected override void GetEntryName(int index, StringBuilder outBuffer)
      {
        owner.CheckDisposed();
        if (outBuffer.Capacity < 256)
          outBuffer.Capacity = 256;

        owner.inner.EnumPropNames(index, outBuffer, outBuffer.Capacity);
      }

      protected override object GetEntryValue(string name)
      {
        owner.CheckDisposed();
        return owner.inner.GetProp(name);
      }

      /// <summary>
      /// Only values that implement IDisposable are disposed; the rest are dropped along with the
      /// map.
      /// </summary>
      internal void DisposeValues()
      {
        if (InternalMap != null)
        {
          foreach (object o in InternalMap.Values)
          {
            IDisposable disposable = o as IDisposable;
            if (disposable != null)
              disposable.Dispose();
          }
          this.DiscardValues();
        }
      }

      void IDictionary<string, object>.Add(string key, object value)
      {
        throw new NotSupportedException();
      }

      bool IDictionary<string, object>.ContainsKey(string key)
      {
        return this.Contains(key);
      }

      /// <summary>
      /// Keys loads names only, while Values fetches every value first.
      /// </summary>
      public ICollection<string> Keys
      {
        get
        {
          this.KeysNeeded();
          return this.InternalMap.Keys;
        }
      }

      bool IDictionary<string, object>.Remove(string key)
      {
        throw new NotSupportedException();
      }

      public ICollection<object> Values
      {
        get
        {
          this.KeysAndValuesNeeded();
          return this.InternalMap.Values;
        }
      }

      object IDictionary<string, object>.this[string key]
      {
        get
        {
          return this[key];
        }

        set
        {
          throw new NotSupportedException();
        }
      }

      void ICollection<KeyValuePair<string, object>>.Add(KeyValuePair<string, object> item)
      {
        throw new NotSupportedException();
      }

      void ICollection<KeyValuePair<string, object>>.Clear()
      {
        throw new NotSupportedException();
      }

      /// <summary>
      /// A pair matches only if the key exists and the fetched value equals item.Value by
      /// Object.Equals.
      /// </summary>
      bool ICollection<KeyValuePair<string, object>>.Contains(KeyValuePair<string, object> item)
      {
        if (!this.Contains(item.Key))
          return false;
        return Object.Equals(this[item.Key], item.Value);
      }

      void ICollection<KeyValuePair<string, object>>.CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
      {
        if (array == null)
          throw new ArgumentNullException("array");
        if (arrayIndex < 0 || this.Count > array.Length - arrayIndex)
          throw new ArgumentOutOfRangeException();

        int index = arrayIndex;
        // Uses the ordered pair enumerator, so entries land in native index order.
        foreach (KeyValuePair<string, object> pair in this)
        {
          array[index++] = pair;
        }
      }

      bool ICollection<KeyValuePair<string, object>>.IsReadOnly { get { return true; } }

      bool ICollection<KeyValuePair<string, object>>.Remove(KeyValuePair<string, object> item)
      {
        throw new NotSupportedException();
      }

      public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
      {
        return GetOrderedPairwiseEnumerator();
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }
    }

    #endregion Properties
  }
}
