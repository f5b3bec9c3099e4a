using System;
using System.Configuration;

namespace PeldaLin.IEDP.AppConfigService
{
    /// <summary>
    /// The running program's settings, kept as appSettings entries of its .config file.
    /// </summary>
    public class ApplicationCfg
    {
        private static Configuration Open()
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// The value saved under key, or null when there is none.
        /// </summary>
        public string GetValue(string key)
        {
            KeyValueConfigurationElement element = Open().AppSettings.Settings[key];
            return element == null ? null : element.Value;
        }

        /// <summary>
        /// Changes the entry, or adds it, and saves the .config file.
        /// </summary>
        public void ModefyElement(string key, string value)
        {
            Configuration config = Open();
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}
