/*
 * Starts SMSServiceClient.exe under mono with "/M -debug" in a new temporary working folder while
 * ScmStandIn runs. The test checks that the debug log appears with its verbose-logging line and
 * that the process is still alive two seconds later. The finally always kills the process, waits
 * for it to exit and deletes the folder.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SMSServiceClient.Tests
{
    public class ClientStartTests
    {
        private static Process StartClient(string folder, string args)
        {
            // The exe comes from ScmStandIn.Folder, but the working folder is the temp folder, so
            // files the client writes on relative paths land there.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(ScmStandIn.Folder, "SMSServiceClient.exe") + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = folder
            });
        }

        [Fact]
        public void ClientStartsToTheTrayWithItsDebugLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), "smsclient-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (new ScmStandIn(ScmStandIn.Settings()))
            {
                Process first = StartClient(folder, "/M -debug");
                try
                {
                    // The log is looked for in a folder named "C:" inside the working folder,
                    // under opuslogfiles.
                    string log = Path.Combine(folder, "C:", "opuslogfiles", "SMSServiceClient.log");
                    // Waits up to 100 × 100 ms, about ten seconds, for the log file to appear.
                    for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
                    Assert.Contains("Enabling verbose logging", File.ReadAllText(log));
                    // After two more seconds the client must still be running, showing it stays up
                    // in the tray rather than exiting after start.
                    Thread.Sleep(2000);
                    Assert.False(first.HasExited);
                }
                finally
                {
                    first.Kill();
                    first.WaitForExit();
                    // Delete with recursive true also removes the log folders the client created.
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
