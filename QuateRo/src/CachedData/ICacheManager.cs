namespace QuateRo.CachedData
{
    /// <summary>
    /// Fetches the external values of the objects it manages.
    /// </summary>
    public interface ICacheManager
    {
        void MetadataNeeded(CacheObject obj, string valueName, bool deferSet);
        void MetadataNeeded(CacheValueList list, int index, bool deferSet);
    }
}
