/*
 * Checks that SmsSettingsService round-trips the settings file. The file is deleted and
 * SettingsHandler re-initialized, so the first read gives the polling interval the test expects
 * from a fresh start. A changed config is written back as XML, and both the file on disk and a new
 * GetSettings call must show the change. GetHasSmsToSend must follow SettingsHandler.ConfigObject
 * as soon as that shared object changes.
 */
using System.IO;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra.Settings;
using Xunit;

namespace OPUSSMS.Tests
{
    /// <summary>
    /// SettingsHandler is static and the settings file is shared, so xUnit runs this class serially
    /// with any other class in the "Settings" collection.
    /// </summary>
    [Collection("Settings")]
    public class SettingsServiceTests
    {
        [Fact]
        public void SettingsServiceReadsAndSavesTheSettingsFile()
        {
            File.Delete(SettingsHandler.SettingsFile);
            SettingsHandler.Initialize();
            var service = new SmsSettingsService();

            var changed = SettingsConverter.XmlAsConfig(service.GetSettings());
            Assert.Equal(15, changed.PollingInterval);
            changed.PollingInterval = 7;
            // The added database is written through UpdateSettings and read back from the file as
            // its first entry.
            changed.DatabasList.Add(new DatabaseConfiguration { Server = "127.0.0.1,14330", Database = "Salon" });
            service.UpdateSettings(changed.ObjectAsXml());

            var saved = SettingsConverter.XmlAsConfig(File.ReadAllText(SettingsHandler.SettingsFile));
            Assert.Equal(7, saved.PollingInterval);
            Assert.Equal("Salon", saved.DatabasList[0].Database);
            Assert.Equal(7, SettingsConverter.XmlAsConfig(service.GetSettings()).PollingInterval);

            Assert.False(service.GetHasSmsToSend());
            // No UpdateSettings call comes between these two lines, so the flag is read from the
            // shared ConfigObject rather than from the file.
            SettingsHandler.ConfigObject.HasSmsToSend = true;
            Assert.True(service.GetHasSmsToSend());
        }
    }
}
