/*
 * Drives the tray form frmMain and the manager window frmSMSClient against OPUSSMSService hosted
 * by ScmStandIn, with Dialogs active. Private handlers, methods and controls are reached by
 * reflection. After each status change the test waits through ScmStandIn.WaitFor and calls
 * SetMenuItems itself before asserting, so the checks see state for a known service status. The
 * tests cover start, pause, continue and stop, a manual processing pass, the start-mode checkbox,
 * and switching language.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using RALLAVIK.SMSServiceClient;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using Xunit;

namespace SMSServiceClient.Tests
{
    /// <summary>The client against the service hosted by the SCM stand-in.</summary>
    public class ClientServiceTests
    {
        private static void Click(object form, string handler)
        {
            // The handler gets a null sender and EventArgs.Empty. A wrong name makes GetMethod
            // return null, and Invoke then throws NullReferenceException.
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        private static T Field<T>(object form, string name)
        {
            // Reads a private instance field; a wrong T makes the cast throw InvalidCastException.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Run(object form, string method)
        {
            // Calls a private parameterless method, here used to make the forms recompute their
            // menus and buttons at a chosen moment.
            form.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        [Fact]
        public void ManagerButtonsAndTrayMenuStartPauseContinueAndStopTheService()
        {
            // The service manager names the client's folder in other letter case.
            string folder = Path.Combine(Path.GetDirectoryName(ScmStandIn.Folder), Path.GetFileName(ScmStandIn.Folder).ToUpperInvariant());
            // When the upper-case folder is absent, it is created as a symbolic link to the real
            // one with ln -s, so both spellings reach the same files on a case-sensitive file
            // system.
            if (!Directory.Exists(folder)) Process.Start("ln", "-s \"" + ScmStandIn.Folder + "\" \"" + folder + "\"").WaitForExit();
            using (new ScmStandIn(ScmStandIn.Settings(), folder: folder))
            using (new Dialogs())
            using (var main = new frmMain(true))
            {
                var controller = new SMSServiceController(SystemInformation.ComputerName);
                Assert.Equal("OPUSSMSService", controller.ServiceName);
                using (var client = new frmSMSClient(controller, main))
                {
                    // Before any click the service is stopped: the status bar starts with "Stopped
                    // - " and the tray's Stop item is disabled.
                    Assert.StartsWith("Stopped - ", Field<StatusBar>(client, "statusBar1").Text);
                    Assert.False(Field<MenuItem>(main, "mnuItemStop").Enabled);

                    // The service is started from the tray menu and checked in the manager window,
                    // then paused from the manager and checked in the tray, so each form is tested
                    // reacting to the other's action.
                    Click(main, "Start_Click");
                    ScmStandIn.WaitFor(controller, ServiceControllerStatus.Running);
                    Run(client, "SetMenuItems");
                    Assert.StartsWith("Running - ", Field<StatusBar>(client, "statusBar1").Text);
                    Assert.False(Field<RallavikButton>(client, "cmdStart").Enabled);
                    Assert.True(Field<RallavikButton>(client, "cmdProcess").Enabled);

                    Click(client, "Pause_Click");
                    ScmStandIn.WaitFor(controller, ServiceControllerStatus.Paused);
                    Run(main, "SetMenuItems");
                    Assert.False(Field<MenuItem>(main, "mnuItemPause").Enabled);
                    Assert.StartsWith("Paused - ", Field<NotifyIcon>(main, "notifyIcon1").Text);

                    // Start_Click while paused is expected to bring the service back to Running,
                    // which is the continue step.
                    Click(client, "Start_Click");
                    ScmStandIn.WaitFor(controller, ServiceControllerStatus.Running);

                    Click(main, "Stop_Click");
                    ScmStandIn.WaitFor(controller, ServiceControllerStatus.Stopped);
                    Run(client, "SetMenuItems");
                    Assert.False(Field<RallavikButton>(client, "cmdStop").Enabled);
                    Assert.False(Field<RallavikButton>(client, "cmdProcess").Enabled);
                }

                // Closing the tray form only minimizes it; Exit's Application.Exit closes it.
                MethodInfo closing = typeof(frmMain).GetMethod("Form1_Closing", BindingFlags.NonPublic | BindingFlags.Instance);
                // Both the user close and the close from Application.Exit go through the same
                // handler; only the user close is cancelled.
                var userClose = new FormClosingEventArgs(CloseReason.UserClosing, false);
                var exit = new FormClosingEventArgs(CloseReason.ApplicationExitCall, false);
                closing.Invoke(main, new object[] { main, userClose });
                closing.Invoke(main, new object[] { main, exit });
                Assert.True(userClose.Cancel);
                Assert.False(exit.Cancel);
            }
        }

        [Fact]
        public void ProcessSmsMakesTheServiceRunItsManualPass()
        {
            var db = new ClientDatabase();
            // Supplier 1 is given a fixed SenderID value in the SMSSettings row, and one SMS with
            // status 1 is queued.
            db.Execute("INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, SenderID, Active) VALUES (1, 1, 0xDB7A78F07DE3FC45B1E791D99CF1AD7A, 1)");
            db.AddSms(1);
            SmsServiceConfiguration settings = ScmStandIn.Settings(db.Config);
            // The service runs in test mode, which is what gives the "(Test)" label asserted
            // below.
            settings.IsInTestMode = true;
            using (new ScmStandIn(settings))
            using (new Dialogs())
            using (var main = new frmMain(true))
            {
                var controller = new SMSServiceController(SystemInformation.ComputerName);
                controller.Start();
                ScmStandIn.WaitFor(controller, ServiceControllerStatus.Running);
                using (var client = new frmSMSClient(controller, main))
                {
                    Click(client, "cmdProcess_Click");
                    // Polls up to 300 times at 100 ms, about 30 seconds, until the service has set
                    // status 2.
                    for (int i = 0; i < 300 && (short)db.Scalar("SELECT Status FROM SMS") != 2; i++) Thread.Sleep(100);
                }
                Assert.Equal((short)2, db.Scalar("SELECT Status FROM SMS"));
                // The expected label includes a trailing space.
                Assert.Equal("(Test)MessageSent ", db.Scalar("SELECT MessageLabel FROM SMS"));
            }
        }

        [Fact]
        public void AutoStartBoxShowsAndChangesTheStartMode()
        {
            using (new ScmStandIn(ScmStandIn.Settings()))
            using (new Dialogs())
            using (var main = new frmMain(true))
            {
                var controller = new SMSServiceController(SystemInformation.ComputerName);
                // The service starts with start mode "Manual", and GetStartMode reports automatic
                // start as "Auto".
                Assert.Equal("Manual", ServiceHelper.GetStartMode("OPUSSMSService"));
                using (var client = new frmSMSClient(controller, main))
                {
                    // The checkbox is read again in a new manager window, and it is checked only
                    // while the start mode is Auto.
                    Run(client, "InitializeServiceStartModeCheckBox");
                    Assert.False(Field<CheckBox>(client, "chkStartMode").Checked);
                }

                Assert.True(ServiceHelper.ChangeStartMode(new ServiceController("OPUSSMSService"), ServiceStartMode.Automatic));
                Assert.Equal("Auto", ServiceHelper.GetStartMode("OPUSSMSService"));
                using (var client = new frmSMSClient(controller, main))
                {
                    Run(client, "InitializeServiceStartModeCheckBox");
                    Assert.True(Field<CheckBox>(client, "chkStartMode").Checked);
                }
                // The test ends by putting the start mode back to Manual and checking it.
                Assert.True(ServiceHelper.ChangeStartMode(new ServiceController("OPUSSMSService"), ServiceStartMode.Manual));
                Assert.Equal("Manual", ServiceHelper.GetStartMode("OPUSSMSService"));
            }
        }

        [Fact]
        public void LanguageMenuRetranslatesBothWindowsAndSavesTheCulture()
        {
            // The UI culture is saved here and put back in the finally, because the language
            // clicks below set the thread's UI culture.
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            using (new ScmStandIn(ScmStandIn.Settings()))
            using (new Dialogs())
            using (var main = new frmMain(true))
            using (var client = new frmSMSClient(new SMSServiceController(SystemInformation.ComputerName), main))
            {
                try
                {
                    // One click in the manager must retranslate its own menu and the tray's menu,
                    // and save "sv-se" in UICulture in the exe's appSettings.
                    Click(client, "mnuSwedish_Click");
                    Assert.Equal("Språk", Field<ToolStripMenuItem>(client, "mnuLanguage").Text);
                    Assert.Equal("Avsluta", Field<MenuItem>(main, "mnuItemExit").Text);
                    Assert.Equal("sv-se", ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["UICulture"].Value);

                    Click(client, "mnuEnglish_Click");
                    Assert.Equal("Exit", Field<MenuItem>(main, "mnuItemExit").Text);
                    Assert.Equal("en-gb", ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["UICulture"].Value);
                }
                finally
                {
                    Thread.CurrentThread.CurrentUICulture = before;
                }
            }
        }
    }
}
