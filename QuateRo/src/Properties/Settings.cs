/*
 * A settings class that exposes five application-scoped values through one shared, synchronized
 * instance: two retry and timeout delays, and three base URIs. Each property reads its value by
 * name from the ApplicationSettingsBase indexer. When the configuration file gives no value, the
 * value comes from the DefaultSettingValue attribute. The properties have no setters, so callers
 * can only read these values.
 */
using System;
using System.Configuration;

namespace QuateRo.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// Wrapping the instance with Synchronized makes the shared Default instance safe to read
        /// from several threads.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        /// <summary>
        /// The default "00:00:30" becomes a TimeSpan of 30 seconds. Because the setting is
        /// application-scoped, it is read-only and is not saved per user.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:30")]
        public global::System.TimeSpan ServerQueryRetryDelay {
            get {
                // The indexer returns an object, so it is cast back to the property's declared
                // type, here TimeSpan.
                return ((global::System.TimeSpan)(this["ServerQueryRetryDelay"]));
            }
        }

        /// <summary>
        /// Defaults to a 15-second TimeSpan, half of ServerQueryRetryDelay.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("00:00:15")]
        public global::System.TimeSpan ServerRequestTimeout {
            get {
                return ((global::System.TimeSpan)(this["ServerRequestTimeout"]));
            }
        }

        /// <summary>
        /// A plain string. Its default is parsed neither here nor on read, so callers get the text
        /// exactly as configured.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://cdn.quatero.com")]
        public string CdnUri {
            get {
                return ((string)(this["CdnUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://www.quatero.com")]
        public string ServerApiUri {
            get {
                return ((string)(this["ServerApiUri"]));
            }
        }

        /// <summary>
        /// Its default differs from ServerApiUri's only in using the https scheme.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://www.quatero.com")]
        public string SecureServerApiUri {
            get {
                return ((string)(this["SecureServerApiUri"]));
            }
        }
    }
}
