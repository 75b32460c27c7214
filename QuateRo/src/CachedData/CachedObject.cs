using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Management;
using System.Reflection;

namespace QuateRo.CachedData
{
    /// <summary>
    /// Represents an object with live metadata
    /// </summary>
    /// <typeparam name="CacheID">The type of the id value.
    ///  This must be a type for which Equals(CacheID) can be used and dictionary lookups will work correctly.</typeparam>
    public abstract class CacheObject<CacheID> : CacheObject
    {
        /// <summary>
        /// Gets the ID for this attributed object
        /// </summary>
        public CacheID ID { get; private set; }

        /// <summary>
        /// Constructor for CachedObject.
        /// </summary>
        /// <param name="id">The new ID value</param>
        /// <param name="metadataVersion">The metadata version id to associate with this object</param>
        protected CacheObject(CacheID id, long metadataVersion)
            : base(metadataVersion)
        {
            ID = id;
        }

        public CacheObject()
        {
        }

        public bool DontCacheInfo { get; set; }
    }

    /// <summary>
    /// Event args for events involving CacheObjects
    /// </summary>
    public class CacheObjectEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the live object in context
        /// </summary>
        public CacheObject Object { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="obj">The object in the context of this notification</param>
        public CacheObjectEventArgs(CacheObject obj)
        {
            this.Object = obj;
        }
    }


    #region PropertyDescriptor

    internal class CachePropertyDescriptor : PropertyDescriptor
    {
        private Type type;
        internal static readonly Attribute[] NoAttributes = new Attribute[0];

        public CachePropertyDescriptor(string name, Type type)
            : base(name, NoAttributes)
        {
            // Nullable property types are unwrapped so that a boxed value, which is never a
            // Nullable<T> at runtime, still passes the IsAssignableFrom checks in GetValue and
            // SetValue.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                type = type.GetGenericArguments()[0];
            this.type = type;
        }

        internal static CachePropertyDescriptor FromAttribute(LiveMetadataAttribute attrib)
        {
            // External array types are mapped to CacheValueList before the descriptor is built, so
            // the type checks in GetValue and SetValue expect the list type rather than the array.
            CachePropertyDescriptor retval = new CachePropertyDescriptor(attrib.Name, GetRealType(attrib.Type, attrib.IsExternal));
            retval.DontCache = attrib.DontCache;
            retval.IsExternal = attrib.IsExternal;
            retval.ExternalSource = attrib.ExternalSource;
            if (attrib.ExternalDataValidator != null)
                retval.ExternalDataValidator = (IExternalDataValidator)(Activator.CreateInstance(attrib.ExternalDataValidator));
            retval.LocalCachePath = attrib.CacheStoreName;
            ImplicitLiveMetadataAttribute ima = attrib as ImplicitLiveMetadataAttribute;
            if (ima!=null)
            {
                retval.IsImplicit = true;
                retval.DefaultValue = ima.Value;
                retval.DefaultValueString = ima.ValueString;
            }
            return retval;
        }

        internal static Type GetRealType(Type type, bool isExternal)
        {
            // If externally-sourced and of array type, convert to a CacheValueList
            if (isExternal && type.IsArray)
                return typeof(CacheValueList<>).MakeGenericType(new Type[] { type.GetElementType() });
            return type;
        }

        public bool DontCache { get; private set; }

        public bool IsImplicit { get; private set; }

        public bool IsExternal { get; private set; }

        public TargetServer ExternalSource { get; private set; }

        public IExternalDataValidator ExternalDataValidator { get; private set; }
        /// <summary>
        /// The storage location to be used for external files that exist only in (for example) FTP. Ignored for local files.
        /// </summary>
        public string LocalCachePath { get; private set; }

        public string DefaultValueString { get; private set; }
        public object DefaultValue { get; private set; }

        public override bool CanResetValue(object component)
        {
            // Values cannot be reset, which matches ResetValue throwing NotSupportedException.
            return false;
        }

        public override Type ComponentType
        {
            get { return typeof(CacheObject); }
        }

        public override object GetValue(object component)
        {
            if (component == null) throw new ArgumentNullException();
            CacheObject obj = component as CacheObject;
            if (obj == null) throw new ArgumentException();
            object retval = obj.GetValue(Name);
            // A stored value whose type does not match the declared type throws here instead of
            // reaching a binding tool; null always passes.
            if (retval != null && !type.IsAssignableFrom(retval.GetType()))
                throw new InvalidOperationException();
            return retval;
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override Type PropertyType
        {
            get { return type; }
        }

        public override void ResetValue(object component)
        {
            throw new NotSupportedException();
        }

        public override void SetValue(object component, object value)
        {
            if (component == null) throw new ArgumentNullException();
            CacheObject obj = component as CacheObject;
            if (obj == null) throw new ArgumentException();
            // This mirrors the check in GetValue, so only values of the declared type, or null,
            // are ever stored through the descriptor.
            if (value != null && !type.IsAssignableFrom(value.GetType()))
                throw new ArgumentException();
            obj.SetValue(Name, value);
        }

        public override bool ShouldSerializeValue(object component)
        {
            // Always persist non-null values
            return GetValue(component) != null;
        }
    }
    #endregion

    #region Attributes
    /// <summary>
    /// Annotates a property or field on a cache object as representing
    /// live data
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class LivePropertyAttribute : System.Attribute
    {
        /// <summary>
        /// If true, metadata will never be cached or read from
        /// cache and will operate only in live mode.
        /// </summary>
        public bool DontCache { get; set; }
    }

    /// <summary>
    /// Annotates a property or field on a cache object as representing
    /// a standard, named piece of live data
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple=true)]
    public class LiveMetadataAttribute : LivePropertyAttribute
    {
        /// <summary>
        /// The name of the property
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// The type of the data
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// Whether or not the property is mapped to an external file instead of RabbitMQ.
        /// If this is set, external servers will be scanned for the file.
        /// In this case, the datatype must be an array.
        /// </summary>
        public bool IsExternal { get; set; }
        /// <summary>
        /// Sets the server from which the external source can be retrieved.
        /// This must be specified as there is no effective default to use.
        /// </summary>
        public TargetServer ExternalSource { get; set; }
        /// <summary>
        /// A type that derives from IExternalDataValidator which can be used
        /// to check if external data needs to be refreshed.
        /// </summary>
        public Type ExternalDataValidator { get; set; }
        /// <summary>
        /// The path to the subfolder within the caching area (C:\BeamWork\Cache\ for example)
        /// to be used to cache the file that is downloaded if IsExternal is true.
        /// </summary>
        public string CacheStoreName { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">The name of this property</param>
        /// <param name="type">The type of the associated data</param>
        public LiveMetadataAttribute(string name, Type type)
        {
            Name = name;
            Type = type;
        }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class ImplicitLiveMetadataAttribute : LiveMetadataAttribute
    {
        /// <summary>
        /// The initial value of this property
        /// </summary>
        public string ValueString { get; set; }
        /// <summary>
        /// The object-typed value of this property
        /// </summary>
        public Object Value { get; set; }

        public ImplicitLiveMetadataAttribute(String name, System.Type type)
            : base(name, type)
        { }
    }

    #endregion

    #region TypeDescriptor

    internal class CacheObjectTypeDescriptor : CustomTypeDescriptor
    {
        private PropertyDescriptorCollection properties;

        public CacheObjectTypeDescriptor(ICustomTypeDescriptor baseDescriptor, PropertyDescriptorCollection properties)
            : base(baseDescriptor)
        {
            this.properties = properties;
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(null);
        }

        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return this.properties;
        }
    } 
    #endregion

    internal class Schema
    {
        public Type TargetType { get; private set; }
        public Dictionary<string, PropertyDescriptor> Properties { get; private set; }
        public Dictionary<string, CachePropertyDescriptor> ImplicitProperties { get; private set; }
        internal Schema(Type targetType)
        {
            TargetType = targetType;
            Properties = new Dictionary<string, PropertyDescriptor>();
            ImplicitProperties = new Dictionary<string, CachePropertyDescriptor>();
        }
    }

    #region TypeDescriptor
    public sealed class CacheObjectTypeDescriptionProvider : TypeDescriptionProvider
    {
        private PropertyDescriptorCollection properties;

        private static readonly Dictionary<Type, Schema> schemas = new Dictionary<Type, Schema>();

        internal static Schema GetSchema(Type type)
        {
            // Walks up the base chain so a subclass of an initialized type reuses its ancestor's
            // schema; the walk stops before CacheObject itself. Initialize adds under the same lock.
            lock (schemas)
                for (; type != null && type != typeof(CacheObject); type = type.BaseType)
                {
                    Schema schema;
                    if (schemas.TryGetValue(type, out schema))
                        return schema;
                }

            // When no schema is registered, this returns a new empty schema, which is not stored;
            // after a walk that reaches CacheObject or null, its TargetType is CacheObject or
            // null, not the type asked for.
            return new Schema(type);
        }

        /// <summary>
        /// Chains to the provider that was current before this one is added, so everything except
        /// the properties still comes from the default description.
        /// </summary>
        private CacheObjectTypeDescriptionProvider(Schema schema)
            : base(TypeDescriptor.GetProvider(schema.TargetType))
        {
            // The property set is captured once here; schema changes made after construction are
            // not seen by this provider.
            this.properties = new PropertyDescriptorCollection(schema.Properties.Values.ToArray());
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            return new CacheObjectTypeDescriptor(base.GetTypeDescriptor(objectType, instance), this.properties);
        }

        public static void Initialize(Type cacheObjType)
        {
            if (cacheObjType == null) throw new ArgumentNullException("cacheObjType");
            if (!typeof(CacheObject).IsAssignableFrom(cacheObjType)) throw new ArgumentException();

            // The static schema dictionary is shared, so the check, add and provider registration
            // must happen under one lock to avoid registering a type twice.
            lock (schemas)
            {
                // Repeated calls for the same type do nothing, so Initialize may be called freely
                // before each use.
                if (schemas.ContainsKey(cacheObjType)) return;

                Schema schema = GenerateSchema(cacheObjType);
                schemas.Add(cacheObjType, schema);
                // The schema is added before the provider is registered so that GetSchema already
                // sees it once binding tools start asking for this type.
                TypeDescriptor.AddProvider(new CacheObjectTypeDescriptionProvider(schema), cacheObjType);
            }
        }

        private static Schema GenerateSchema(Type cacheObjType)
        {
            Schema schema = new Schema(cacheObjType);
            foreach (PropertyInfo prop in cacheObjType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Inherited attributes are included, so properties overridden in a subclass keep
                // their live metadata.
                object[] attribs = Attribute.GetCustomAttributes(prop, typeof(LivePropertyAttribute), true);
                if (attribs == null || attribs.Length == 0) continue;

                // One property can carry several LiveMetadata attributes, and each one becomes its
                // own named descriptor; a plain LiveProperty attribute instead describes the CLR
                // property itself.
                foreach (LivePropertyAttribute att in attribs)
                {
                    PropertyDescriptor desc;
                    bool implicitAllowed;
                    LiveMetadataAttribute liveatt = att as LiveMetadataAttribute;
                    if (liveatt != null)
                    {
                        CachePropertyDescriptor cpd = CachePropertyDescriptor.FromAttribute(liveatt);
                        desc = cpd;
                        implicitAllowed = cpd.IsImplicit;
                    }
                    else
                    {
                        desc = TypeDescriptor.CreateProperty(cacheObjType, prop.Name, prop.PropertyType,
                            CachePropertyDescriptor.NoAttributes);
                        implicitAllowed = false;
                    }
                    // Descriptor names must be unique across the type; a duplicate name throws
                    // ArgumentException from Dictionary.Add and stops Initialize before the schema
                    // is stored.
                    schema.Properties.Add(desc.Name, desc);
                    if (implicitAllowed)
                        schema.ImplicitProperties.Add(desc.Name, (CachePropertyDescriptor)desc);
                }
            }
            return schema;
        }
    }
    #endregion
}
