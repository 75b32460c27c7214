namespace QuateRo.CachedData
{
    /// <summary>
    /// Checks an external value loaded from the cache folder; a value it refuses is fetched
    /// again. Named by <see cref="LiveMetadataAttribute.ExternalDataValidator"/>.
    /// </summary>
    public interface IExternalDataValidator
    {
        bool Validate(object loadedValue);
    }
}
