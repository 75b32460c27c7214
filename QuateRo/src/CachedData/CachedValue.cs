using System;
using System.Collections.Generic;

namespace QuateRo.CachedData
{
    /// <summary>
    /// Wrapper so that the user isn't constantly sent resource hunting
    /// to locate generic wrapper types.
    /// </summary>
    public class ValueWrapper
    {
        public Object Value { get; private set; }

        public ValueWrapper(Object value)
        {
            this.Value = value;
        }
    }

    /// <summary>
    /// Wrapper to identify EntryWithDate objects
    /// </summary>
    public class TagValue : ValueWrapper
    {
        public TagValue(Object value)
            : base(value)
        { }
    }

    public class CacheValueList<T> : CacheValueList
    {
        public CacheValueList(CacheObject owner, IEnumerable<Object> src)
            : base(owner,src)
        {
        }

        public new T this[int index]
        {
            get
            {
                // The cast throws InvalidCastException if the underlying element is not a T.
                return (T)base[index];
            }
        }
    }

    public class CachedBits
    {
        public CachedBits(Byte[] bits)
        {
            this.bits = bits;
        }

        public Int64 Length { get { return this.bits.Length; } }
        public System.IO.Stream GetStream()
        {
            // The stream is read-only and shares the array without copying it.
            return new System.IO.MemoryStream(this.bits, false);
        }

        
        internal Byte[] Bits { get { return this.bits; } }

        public override string ToString()
        {
            // A null array throws here and in Length, because the constructor does not check for
            // null.
            return Convert.ToBase64String(bits);
        }

        private Byte[] bits;
    }

    /// <summary>
    /// Provides static methods that comprise the public
    /// interface of the CachedData system related to the Value class/struct.
    /// </summary>
    public sealed class Value
    {
        public Value()
        { }

        /// <summary>
        /// These are identity sentinels: compare them only by reference, as IsSentinel does, since
        /// any other object never equals them.
        /// </summary>
        public static readonly Object NotLoaded = new Object();
        public static readonly Object NotFound = new Object();

        /// <summary>
        /// Unwraps one level only; a wrapper that holds another wrapper returns the inner wrapper.
        /// </summary>
        public static Object GetEffectivePropertyValue(Object value)
        {
            if (value == null) return null;
            ValueWrapper wrapper = value as ValueWrapper;
            if (wrapper!=null) return wrapper.Value;
            return value;
        }

        public static Boolean IsSentinel(Object value)
        {
            return (value==NotLoaded||value==NotFound);
        }
    }
}
