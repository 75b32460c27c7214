using System;

namespace QuateRo.Storage
{
    /// <summary>
    /// A storage configuration that <see cref="Configuration.Validate"/> refuses.
    /// </summary>
    [Serializable]
    public class ConfigurationException : Exception
    {
        public ConfigurationException(string message)
            : base(message)
        {
        }
    }
}
