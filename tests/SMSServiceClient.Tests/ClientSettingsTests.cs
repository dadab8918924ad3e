/*
 * Covers the client's settings path through the running service. ClientSettingsHandler reads and
 * saves settings only while the service runs. The manager lists databases, shows test mode and a
 * status report. The Options dialog edits databases and options and saves them into the service,
 * and the tray blinks in manual mode. Saved values are checked by reading ScmStandIn.SettingsFile
 * directly. Modal dialogs are driven by WhenShown, which must be set up before the click that
 * opens the dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using RALLAVIK.SMSServiceClient;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using Xunit;

namespace SMSServiceClient.Tests
{
    /// <summary>Reading and saving the service's settings through its settings pipe.</summary>
    public class ClientSettingsTests
    {
        private static void Click(object form, string handler, EventArgs args = null)
        {
            // When args is omitted, the handler gets EventArgs.Empty; the sender is always null.
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, args ?? EventArgs.Empty });
        }

        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static SmsServiceConfiguration SavedSettings()
        {
            // Reads the file the service saved, bypassing the service, so a test can confirm what
            // was written.
            return SettingsConverter.XmlAsConfig(File.ReadAllText(ScmStandIn.SettingsFile));
        }

        private static SMSServiceController RunningService()
        {
            var controller = new SMSServiceController(SystemInformation.ComputerName);
            // Start only asks the service to start; WaitFor blocks until the status is Running
            // before the controller is returned.
            controller.Start();
            ScmStandIn.WaitFor(controller, ServiceControllerStatus.Running);
            return controller;
        }

        [Fact]
        public void SettingsTravelThroughThePipeOnlyWhileTheServiceRuns()
        {
            var db = new ClientDatabase();
            using (new ScmStandIn(ScmStandIn.Settings(db.Config)))
            using (var dialogs = new Dialogs())
            {
                SMSServiceController controller = RunningService();
                // With the service running, Initialize loads settings through it, so the single
                // database in ConfigObject is the one ScmStandIn was given.
                ClientSettingsHandler.Initialize();
                Assert.True(ClientSettingsHandler.HasValidSettings());
                Assert.Equal(db.Config.Database, ClientSettingsHandler.ConfigObject.DatabasList.Single().Database);
                Assert.False(ClientSettingsHandler.GetHasSmsToSendFromService());

                ClientSettingsHandler.ConfigObject.PollingInterval = 7;
                // SaveSettings goes through the service, which writes the file read back by
                // SavedSettings.
                ClientSettingsHandler.SaveSettings();
                Assert.Equal(7, SavedSettings().PollingInterval);

                controller.Stop();
                ScmStandIn.WaitFor(controller, ServiceControllerStatus.Stopped);
                // After the service stops, Initialize cannot connect. The settings are reported
                // invalid, HasSmsToSend is false, and an error text is captured by Dialogs.
                ClientSettingsHandler.Initialize();
                Assert.False(ClientSettingsHandler.HasValidSettings());
                Assert.False(ClientSettingsHandler.GetHasSmsToSendFromService());
                Assert.Contains(dialogs.Texts, t => t.StartsWith("The SMS client could not connect to the SMS service."));
            }
        }

        [Fact]
        public void ManagerListsTheDatabasesTestModeAndStatus()
        {
            var db = new ClientDatabase();
            db.AddSms(1);
            // One SMS has status 1 and one has status 32, and the status report is expected to
            // count both as waiting.
            db.AddSms(32);
            var missing = new DatabaseConfiguration { Server = ClientDatabase.Server, Database = "Missing", Username = "sa", Password = "x" };
            SmsServiceConfiguration settings = ScmStandIn.Settings(db.Config, missing);
            settings.IsInTestMode = true;
            using (new ScmStandIn(settings))
            using (var dialogs = new Dialogs())
            using (var main = new frmMain(true))
            using (var client = new frmSMSClient(RunningService(), main))
            {
                // The display items are filled by a direct call, listing each configured database
                // by its ToString in settings order.
                client.GetType().GetMethod("InitializeDisplayItems", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, null);
                Assert.Equal(new[] { db.Config.ToString(), missing.ToString() }, Field<ListBox>(client, "lstDatabases").Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal("The service is in test mode, no SMS will be processed.", client.lblError.Text);

                Click(client, "cmdStatus_Click");
                // The unreachable database is named after the header through its ToString.
                Assert.Equal("The service runs in automatic mode.\n\nNumber of SMS waiting to be sent: 2\n\nDatabases that could not be checked:\n" + missing,
                    dialogs.Texts.Last());
            }
        }

        /// <summary>Runs act on the dialog of type T once the program has shown it.</summary>
        private static void WhenShown<T>(Action<T> act) where T : Form
        {
            // The WinForms timer ticks on the UI thread, so it keeps firing while the modal
            // dialog's message loop runs. Each 100 ms tick looks for the first visible form of
            // type T. Once one is found, the timer is disposed so act runs only once. If act
            // throws, the dialog is closed so the modal call returns, and the exception is
            // rethrown.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null) return;
                timer.Dispose();
                try { act(form); }
                catch (Exception) { form.Close(); throw; }
            };
            timer.Start();
        }

        [Fact]
        public void OptionsOkSavesTheSettingsIntoTheServiceAndAppliesTheNewInterval()
        {
            var db = new ClientDatabase();
            // "Old" is the second database; the dialog script deletes it and adds "New".
            var old = new DatabaseConfiguration { Server = ClientDatabase.Server, Database = "Old", Username = "sa", Password = "x" };
            SmsServiceConfiguration settings = ScmStandIn.Settings(db.Config, old);
            settings.PollingInterval = 60;
            using (new ScmStandIn(settings))
            using (new Dialogs())
            using (var main = new frmMain(true))
            using (var client = new frmSMSClient(RunningService(), main))
            {
                client.GetType().GetMethod("InitializeDisplayItems", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, null);
                // Clicking row 1 selects "Old" for Delete. After Add, selecting the server must
                // fill the database box with that server's databases, which holds db's name, and
                // "New" is typed and saved as an extra entry.
                WhenShown<SMSSetting>(options =>
                {
                    Click(options, "dgvDatabases_CellClick", new DataGridViewCellEventArgs(0, 1));
                    Click(options, "cmdDelete_Click");
                    Click(options, "cmdAdd_Click");
                    ComboBox server = Field<ComboBox>(options, "cboServer");
                    server.Items.Add(ClientDatabase.Server);
                    server.SelectedIndex = server.Items.Count - 1;
                    Assert.Contains(db.Config.Database, Field<ComboBox>(options, "cboDatabase").Items.Cast<string>());
                    Field<ComboBox>(options, "cboDatabase").Text = "New";
                    Click(options, "cmdSave_Click");
                    // Save's clearing of the server box leaves no server selected (on .NET; Mono
                    // keeps the selection, so it is cleared here).
                    server.SelectedIndex = -1;
                    // After the database edits, the options change: interval 1, the Saturday
                    // exception, NHN mode and a time zone offset of -2, then OK.
                    Field<NumericUpDown>(options, "numPollingInterval").Value = 1;
                    Field<CheckBox>(options, "chkExceptionSaturday").Checked = true;
                    Field<CheckBox>(options, "chkNHN").Checked = true;
                    Field<NumericUpDown>(options, "numTimeZoneOffset").Value = -2;
                    Field<RallavikButton>(options, "cmdOK").PerformClick();
                });
                // The time is taken before the dialog opens; it is compared later to see when the
                // service's next pass ran.
                DateTime ok = DateTime.Now;
                Click(client, "cmdOptions_Click");
                Assert.Equal(new[] { db.Config.Database, "New" }, Field<ListBox>(client, "lstDatabases").Items.Cast<DatabaseConfiguration>().Select(d => d.Database));
                SmsServiceConfiguration saved = SavedSettings();
                Assert.Equal(new[] { db.Config.Database, "New" }, saved.DatabasList.Select(d => d.Database));
                Assert.Equal(1, saved.PollingInterval);
                // Only bit 2 of SendExceptions is checked, since that is the Saturday checkbox;
                // other bits may be set.
                Assert.Equal(2, saved.SendExceptions & 2);
                Assert.Equal(1, saved.NhnMode);
                Assert.Equal(-2, saved.TimeZoneOffset);

                WhenShown<SMSSetting>(options =>
                {
                    Field<RadioButton>(options, "optManual").Checked = true;
                    // Cancel must discard the Manual choice, so ManualMode stays 0.
                    Field<RallavikButton>(options, "cmdCancel").PerformClick();
                });
                Click(client, "cmdOptions_Click");
                Assert.Equal(0, SavedSettings().ManualMode);

                // Command 128: the service's next pass comes at the new interval of one minute.
                for (int i = 0; i < 900 && !(db.Scalar("SELECT EndProcessTime FROM SMSService") is DateTime); i++) System.Threading.Thread.Sleep(100);
                Assert.InRange(DateTime.Now - ok, TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(90));

                WhenShown<SMSSetting>(options =>
                {
                    Field<RadioButton>(options, "optManual").Checked = true;
                    // The same choice confirmed with OK is saved, so ManualMode becomes 1.
                    Field<RallavikButton>(options, "cmdOK").PerformClick();
                });
                Click(client, "cmdOptions_Click");
                Assert.Equal(1, SavedSettings().ManualMode);
            }
        }

        [Fact]
        public void TrayIconBlinksWhileManualModeHasSmsWaiting()
        {
            SmsServiceConfiguration settings = ScmStandIn.Settings();
            settings.ManualMode = 1;
            settings.HasSmsToSend = true;
            // The static handler is cleared so no config from an earlier test is left in it.
            ClientSettingsHandler.ConfigObject = null;
            using (new ScmStandIn(settings))
            {
                RunningService();
                using (var main = new frmMain(true))
                {
                    MethodInfo setMenuItems = typeof(frmMain).GetMethod("SetMenuItems", BindingFlags.NonPublic | BindingFlags.Instance);
                    // In manual mode with SMS waiting, SetMenuItems sets the tray text and a 1000
                    // ms timer. Each call flips _isInDisplay, which is how the icon blinks.
                    setMenuItems.Invoke(main, null);
                    Assert.Equal("You have new SMS in your outbox to be sent", Field<NotifyIcon>(main, "notifyIcon1").Text);
                    Assert.Equal(1000, Field<Timer>(main, "timer1").Interval);
                    bool shown = Field<bool>(main, "_isInDisplay");
                    setMenuItems.Invoke(main, null);
                    Assert.NotEqual(shown, Field<bool>(main, "_isInDisplay"));
                }
            }
        }
    }
}
