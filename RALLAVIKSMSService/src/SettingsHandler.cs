using System.IO;
using RALLAVIK.SMSServiceClient.ConfigurationNs;

namespace SyteTra.Settings
{
    /// <summary>
    /// Holds the service's settings and keeps them in an XML file beside OPUSSMSService.exe.
    /// </summary>
    public static class SettingsHandler
    {
        public static SmsServiceConfiguration ConfigObject;

        private static readonly object FileLock = new object();

        public static string SettingsFile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(typeof(SettingsHandler).Assembly.Location), "OPUSSMSService.settings.xml");
            }
        }

        /// <summary>
        /// Loads the settings file, or on the first start creates it with the defaults.
        /// </summary>
        public static void Initialize()
        {
            lock (FileLock)
            {
                if (File.Exists(SettingsFile))
                {
                    ConfigObject = SettingsConverter.XmlAsConfig(File.ReadAllText(SettingsFile));
                    return;
                }
                ConfigObject = new SmsServiceConfiguration();
                ConfigObject.Initialize();
            }
            SaveSettings();
        }

        public static void SaveSettings()
        {
            lock (FileLock)
            {
                File.WriteAllText(SettingsFile, SettingsConverter.ConfigAsXml(ConfigObject));
            }
        }
    }
}
