using System;
using System.Configuration;
using System.Globalization;

namespace gov.va.med.vbecs.Common.Configuration
{
    public enum ApplicationNames
    {
        Vbecs
    }

    /// <summary>
    /// Reads the appSettings of the running program's .config file, which every application shares.
    /// </summary>
    public class AppSettingsReader
    {
        /// <summary>
        /// Returns the default of T, null for a string, when the key is absent.
        /// </summary>
        public T GetValue<T>(ApplicationNames application, string key)
        {
            var value = ConfigurationManager.AppSettings[key];
            return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
