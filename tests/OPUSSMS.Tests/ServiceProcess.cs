using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using RALLAVIK.SMSServiceClient.ConfigurationNs;

namespace OPUSSMS.Tests
{
    /// <summary>
    /// Runs a copy of bin/OPUSSMSService.exe from a folder of its own, on a pseudo terminal
    /// (util-linux script), so that Ctrl+C reaches it as it does in a console.
    /// </summary>
    public sealed class ServiceProcess : IDisposable
    {
        public readonly string Folder;
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public ServiceProcess(params string[] args) : this(null, args)
        {
        }

        /// <summary>
        /// Starts with these settings in the settings file, and the gateway addresses of the
        /// shipped config moved to the test gateways' ports.
        /// </summary>
        public ServiceProcess(SmsServiceConfiguration settings, params string[] args)
        {
            Folder = Path.Combine(Path.GetTempPath(), "opussms-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string bin = Path.GetDirectoryName(typeof(RALLAVIK.SMSService.OPUSSMSService).Assembly.Location);
            foreach (string file in new[] { "OPUSSMSService.exe", "OPUSSMSService.exe.config" })
                File.Copy(Path.Combine(bin, file), Path.Combine(Folder, file));
            if (settings != null)
            {
                File.WriteAllText(SettingsFile, settings.ObjectAsXml());
                string config = Path.Combine(Folder, "OPUSSMSService.exe.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace(":8021/", ":18021/").Replace(":8022/", ":18022/"));
            }

            var info = new ProcessStartInfo("script", "-qfec \"mono OPUSSMSService.exe " + string.Join(" ", args) + "\" /dev/null")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public string SettingsFile { get { return Path.Combine(Folder, "OPUSSMSService.settings.xml"); } }

        public bool WaitFor(string text, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (Output.Contains(text)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>Types Ctrl+C and waits for the process to end.</summary>
        public bool CtrlC()
        {
            _process.StandardInput.Write("\x03");
            _process.StandardInput.Flush();
            return _process.WaitForExit(30000);
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
