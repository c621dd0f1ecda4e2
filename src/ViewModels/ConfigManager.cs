/*
 * Reads and writes the application's AppConfig as indented JSON in appsettings.json, a relative
 * path resolved against the process's current directory. A missing file is created holding
 * defaults, while an unreadable or unparsable file yields fresh defaults and is left as it is.
 */
using Lorrovan.Models;
using Newtonsoft.Json;
using System.IO;
using System.Text.Json;
using System.Windows.Controls;

namespace Lorrovan.ViewModels
{
    public static class ConfigManager
    {
        private static readonly string ConfigFilePath = "appsettings.json";

        public static AppConfig LoadConfig()
        {
            if (!File.Exists(ConfigFilePath))
            {
                var defaultConfig = new AppConfig();
                SaveConfig(defaultConfig);
                return defaultConfig;
            }

            try
            {
                string json = File.ReadAllText(ConfigFilePath);
                AppConfig? config = Newtonsoft.Json.JsonConvert.DeserializeObject<AppConfig>(json);
                // A file holding only JSON null deserializes to null, which also falls back to
                // defaults.
                return config ?? new AppConfig();
            }
            catch
            {
                return new AppConfig();
            }
        }

        public static void SaveConfig(AppConfig config)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(config, Formatting.Indented);
            File.WriteAllText(ConfigFilePath, json);
        }
    }
}
