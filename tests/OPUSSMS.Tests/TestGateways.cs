using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace OPUSSMS.Tests
{
    /// <summary>
    /// The gateway stand-ins, started as the README does, on the ports of the tests' App.config.
    /// </summary>
    public static class TestGateways
    {
        public const string TwentyFirstAccount = "remote-1";
        /// <summary>
        /// These values go on the command line of the child process and are also written into
        /// SMSSettings by TestDatabase.AddSettings, so both sides agree.
        /// </summary>
        public const string LinkMobilityUser = "salon", LinkMobilityPassword = "secret";
        public const int LinkMobilityServiceId = 42;

        private static readonly Lazy<Process> Instance = new Lazy<Process>(() =>
        {
            // The executable is found four folders above the test assembly's folder, under
            // stubs/Gateways/bin/Debug.
            string exe = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestGateways).Assembly.Location),
                "..", "..", "..", "..", "stubs", "Gateways", "bin", "Debug", "GatewaysStandIn.exe"));
            Process process = Process.Start(new ProcessStartInfo("mono", string.Format(
                "\"{0}\" --twentyfirst-port 18021 --linkmobility-port 18022 --twentyfirst {1} --linkmobility {2}:{3}:{4}",
                exe, TwentyFirstAccount, LinkMobilityUser, LinkMobilityPassword, LinkMobilityServiceId)) { UseShellExecute = false });
            // The child is killed when the AppDomain unloads, so it does not outlive the test run.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { if (!process.HasExited) process.Kill(); };
            // Readiness is checked only on port 18022: up to 100 attempts 100 ms apart, about ten
            // seconds, before giving up with the exception below.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 18022)) return process; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("The gateway stand-ins did not start");
        });

        public static void Start()
        {
            // Reading Instance.Value launches the process on the first call and does nothing on
            // later calls.
            GC.KeepAlive(Instance.Value);
        }

        /// <summary>A phone answers, through the stand-in's reply call.</summary>
        public static void PostReply(string msisdn, string text)
        {
            Start();
            using (var web = new WebClient())
                web.DownloadString("http://127.0.0.1:18021/reply?msisdn=" + Uri.EscapeDataString(msisdn) + "&text=" + Uri.EscapeDataString(text));
        }

        /// <summary>The message the stand-ins got with this id: gateway, msisdn, dcs, text.</summary>
        public static string[] Message(long id)
        {
            Start();
            // Each line of /messages is tab-separated with the id first. Single throws unless
            // exactly one line has that id, and the id field is dropped. For example,
            // "17\tx\t479\t0\tHi" for id 17 gives {"x", "479", "0", "Hi"}.
            using (var web = new WebClient())
                return System.Text.Encoding.UTF8.GetString(web.DownloadData("http://127.0.0.1:18021/messages")).Split('\n')
                    .Select(line => line.Split('\t')).Single(f => f[0] == id.ToString()).Skip(1).ToArray();
        }
    }
}
