using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace QuateRo.CachedData
{
    /// <summary>
    /// An object whose properties are live metadata: values parsed from the server's object
    /// lists (kept raw, as parsed), plus tags that the program attaches and that are never cached.
    /// Its <see cref="LiveMetadataAttribute"/> properties show up as typed, bindable properties.
    /// Not a DispatcherObject: objects are parsed on worker threads.
    /// </summary>
    public abstract class CacheObject : INotifyPropertyChanged
    {
        /// <summary>
        /// The manager that fetches this object's external values.
        /// </summary>
        internal ICacheManager owner;

        private readonly Dictionary<string, object> rawPropertyValues = new Dictionary<string, object>();
        private readonly Dictionary<string, object> tagValues = new Dictionary<string, object>();

        protected CacheObject()
        {
            CacheObjectTypeDescriptionProvider.Initialize(GetType());
        }

        protected CacheObject(long metadataVersion)
            : this()
        {
            MetadataVersion = metadataVersion;
        }

        /// <summary>
        /// The server's updated_at of the data this object holds.
        /// </summary>
        public long MetadataVersion { get; private set; }

        internal IDictionary<string, object> RawPropertyValues
        {
            get { return rawPropertyValues; }
        }

        #region Values

        /// <summary>
        /// A tag if one has this name, else the metadata value (see <see cref="GetValue(string)"/>).
        /// </summary>
        public object this[string name]
        {
            get
            {
                object tag;
                if (tagValues.TryGetValue(name, out tag))
                    return tag;
                return GetValue(name);
            }
        }

        /// <summary>
        /// The effective metadata value, or null; an external value not loaded yet is fetched, and
        /// announced through PropertyChanged once it is there.
        /// </summary>
        public object GetValue(string name)
        {
            return GetValue(name, ValueUnavailableReturn.ReturnNull, ExternalValueBehavior.FetchDeferred);
        }

        public object GetValue(string name, ValueUnavailableReturn unavailableReturn, ExternalValueBehavior externalBehavior)
        {
            object raw;
            if (!rawPropertyValues.TryGetValue(name, out raw))
                return null;

            // An unloaded external value: the manager fetches it and sets the loaded value.
            object value = Value.GetEffectivePropertyValue(raw);
            if (value == null && raw is ValueWrapper && externalBehavior == ExternalValueBehavior.FetchDeferred && owner != null)
                owner.MetadataNeeded(this, name, true);
            return value;
        }

        public void SetValue(string name, object value)
        {
            rawPropertyValues[name] = value;
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Takes the metadata of a newer version of this object; tags and the owner stay.
        /// </summary>
        internal void FlushToNewVersion(CacheObject newer)
        {
            MetadataVersion = newer.MetadataVersion;
            rawPropertyValues.Clear();
            foreach (var pair in newer.rawPropertyValues)
                rawPropertyValues.Add(pair.Key, pair.Value);
            // An empty name tells bindings that every property may have changed.
            OnPropertyChanged(new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// The object's name, for traces; null when it has none.
        /// </summary>
        public string TryGetName()
        {
            object name;
            rawPropertyValues.TryGetValue("Name", out name);
            return Value.GetEffectivePropertyValue(name) as string;
        }
        #endregion

        #region Tags

        public void AddTagValue(string name, object value)
        {
            tagValues[name] = value;
            OnPropertyChanged(new PropertyChangedEventArgs(name));
        }

        public void RemoveTagValue(string name)
        {
            if (tagValues.Remove(name))
                OnPropertyChanged(new PropertyChangedEventArgs(name));
        }
        #endregion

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
