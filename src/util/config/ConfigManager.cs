using System;
using System.ComponentModel;
using System.Configuration;

namespace com.sap.nw.nwbc.util.config
{
    public enum ConfigEntry
    {
        EnableWellavexServerExeGc,
        Wellavex_MessageSpyEnv
    }

    /// <summary>
    /// Reads settings from the application's appSettings, keyed by the entry's name.
    /// </summary>
    public class ConfigManager
    {
        public static ConfigManager Instance { get; } = new ConfigManager();

        /// <summary>
        /// The entry's value, or default(T) when the entry is absent.
        /// </summary>
        public T ReadValue<T>(ConfigEntry entry)
        {
            string value = ConfigurationManager.AppSettings[entry.ToString()];
            return value == null ? default(T) : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }
}
