namespace QuateRo.CachedData
{
    /// <summary>
    /// What <see cref="CacheObject.GetValue(string, ValueUnavailableReturn, ExternalValueBehavior)"/>
    /// returns for a value that is missing or not loaded.
    /// </summary>
    public enum ValueUnavailableReturn
    {
        ReturnNull,
    }
}
