namespace QuateRo.CachedData
{
    /// <summary>
    /// <see cref="CacheObjectEventArgs"/> with the object typed.
    /// </summary>
    public class CacheObjectEventArgs<T> : CacheObjectEventArgs
        where T : CacheObject
    {
        public CacheObjectEventArgs(T obj)
            : base(obj)
        {
        }

        public new T Object
        {
            get { return (T)base.Object; }
        }
    }
}
