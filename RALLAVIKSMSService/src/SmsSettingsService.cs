using RALLAVIK.SMSServiceClient.ConfigurationNs;
using RALLAVIK.SMSServiceClient.ServiceContracts;
using SyteTra.Settings;

namespace RALLAVIK.SMSService
{
    /// <summary>
    /// The settings contract the service hosts for the client on its net.pipe address.
    /// </summary>
    public class SmsSettingsService : ISmsSettingsService
    {
        public string GetSettings()
        {
            return SettingsConverter.ConfigAsXml(SettingsHandler.ConfigObject);
        }

        public void UpdateSettings(string settingsAsXmlString)
        {
            SettingsHandler.ConfigObject = SettingsConverter.XmlAsConfig(settingsAsXmlString);
            SettingsHandler.SaveSettings();
        }

        public bool GetHasSmsToSend()
        {
            return SettingsHandler.ConfigObject.HasSmsToSend;
        }
    }
}
