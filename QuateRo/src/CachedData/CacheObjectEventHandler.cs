/*
 * Delegate signature for events that carry a typed CacheObjectEventArgs.
 */
namespace QuateRo.CachedData
{
    public delegate void CacheObjectEventHandler<T>(object sender, CacheObjectEventArgs<T> e)
        where T : CacheObject;
}
