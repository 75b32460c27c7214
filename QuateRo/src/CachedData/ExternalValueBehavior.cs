namespace QuateRo.CachedData
{
    /// <summary>
    /// What reading an external value that is not loaded yet does.
    /// </summary>
    public enum ExternalValueBehavior
    {
        /// <summary>Nothing is fetched.</summary>
        DoNothing,
        /// <summary>It is fetched, and set on a later dispatcher turn.</summary>
        FetchDeferred,
    }
}
