/*
 * Starts the real service executable as a console process with no settings given, and checks its
 * start, its Ctrl+C stop and its debug log.
 */
using System.IO;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using Xunit;

namespace OPUSSMS.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void ConsoleStartCreatesSettingsAndCtrlCStopsAndSavesThem()
        {
            using (var service = new ServiceProcess("-console"))
            {
                Assert.True(service.WaitFor("Service started."), service.Output);
                var settings = SettingsConverter.XmlAsConfig(File.ReadAllText(service.SettingsFile));
                // With no settings file present, the service writes one with the default
                // PollingInterval of 15 minutes.
                Assert.Equal(15, settings.PollingInterval);
                // Deleting the file lets the check after Ctrl+C show that stopping writes it
                // again.
                File.Delete(service.SettingsFile);

                Assert.True(service.CtrlC(), service.Output);
                Assert.Contains("Stopping service...", service.Output);
                Assert.Contains("Service stopped.", service.Output);
                Assert.True(File.Exists(service.SettingsFile), "OnStop saves the settings");
            }
        }

        [Fact]
        public void DebugSwitchWritesTheDebugLog()
        {
            using (var service = new ServiceProcess("-console", "-debug"))
            {
                Assert.True(service.WaitFor("Service started."), service.Output);
                // The drive-letter log path is expected beneath the working folder, in a directory
                // named C:.
                string log = Path.Combine(service.Folder, "C:", "opuslogfiles", "SMSService.log");
                Assert.True(File.Exists(log), service.Output);
                Assert.Contains("Enabling verbose logging", File.ReadAllText(log));
                Assert.True(service.CtrlC(), service.Output);
            }
        }
    }
}
