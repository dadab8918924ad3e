/*
 * Runs ScmHost.exe under mono on a fixed local port to host the OPUSSMSService.exe in the given
 * folder, after writing the given settings to OPUSSMSService.settings.xml in the test folder and
 * the start mode to a temporary file whose path is passed to the host. The constructor returns
 * only once the port accepts a TCP connection. Tests then drive the service through
 * SMSServiceController and poll it with WaitFor. Dispose stops the service, ends the host and
 * deletes the start-mode file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using RALLAVIK.SMSServiceClient;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using Xunit;

namespace SMSServiceClient.Tests
{
    /// <summary>
    /// The SCM stand-in, started as the README does, hosting the OPUSSMSService.exe that lies beside
    /// the client in the test folder, with these settings in its settings file.
    /// </summary>
    public sealed class ScmStandIn : IDisposable
    {
        public const int Port = 17135;
        public static readonly string Folder = Path.GetDirectoryName(typeof(SMSServiceController).Assembly.Location);
        public static string SettingsFile { get { return Path.Combine(Folder, "OPUSSMSService.settings.xml"); } }
        private readonly Process _host;
        private readonly string _startModeFile = Path.GetTempFileName();

        /// <param name="folder">the folder of the service as the service manager names it</param>
        public ScmStandIn(SmsServiceConfiguration settings, string startMode = "Manual", string folder = null)
        {
            // Set in this process's environment, which the host started below inherits.
            Environment.SetEnvironmentVariable("SCM_STANDIN_PORT", Port.ToString());
            File.WriteAllText(SettingsFile, settings.ObjectAsXml());
            File.WriteAllText(_startModeFile, startMode);
            // Climbs four levels from the test output folder to reach the stubs tree.
            string scmHost = Path.GetFullPath(Path.Combine(Folder, "..", "..", "..", "..", "stubs", "WindowsHost", "ScmHost", "bin", "Debug", "ScmHost.exe"));
            _host = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --service \"{2}\" --startmode-file \"{3}\"",
                scmHost, Port, Path.Combine(folder ?? Folder, "OPUSSMSService.exe"), _startModeFile)) { UseShellExecute = false });
            // 100 attempts with a 100 ms pause each gives the host about 10 seconds before the
            // constructor throws.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("The SCM stand-in did not start");
        }

        public static void WaitFor(SMSServiceController controller, ServiceControllerStatus status)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds; if the status is never reached,
            // the assert fails showing the last status.
            for (int i = 0; i < 300 && controller.Status != status; i++) Thread.Sleep(100);
            Assert.Equal(status, controller.Status);
        }

        public static SmsServiceConfiguration Settings(params DatabaseConfiguration[] databases)
        {
            var settings = new SmsServiceConfiguration();
            settings.Initialize();
            settings.DatabasList.AddRange(databases);
            return settings;
        }

        public void Dispose()
        {
            var controller = new ServiceController("OPUSSMSService");
            if (controller.Status != ServiceControllerStatus.Stopped)
            {
                controller.Stop();
                // Waits up to about 30 seconds, but the host is killed afterwards whether or not
                // Stopped was reached.
                for (int i = 0; i < 300 && controller.Status != ServiceControllerStatus.Stopped; i++) Thread.Sleep(100);
            }
            _host.Kill();
            _host.WaitForExit();
            File.Delete(_startModeFile);
        }
    }
}
