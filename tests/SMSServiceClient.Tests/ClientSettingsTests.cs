using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Windows.Forms;
using RALLAVIK.SMSServiceClient;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using RALLAVIK.SMSServiceClient.ServiceContracts;
using Xunit;

namespace SMSServiceClient.Tests
{
    /// <summary>The jobs that read and save the service's settings through its settings pipe.</summary>
    public class ClientSettingsTests
    {
        private static void Click(object form, string handler, EventArgs args = null)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, args ?? EventArgs.Empty });
        }

        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static SmsServiceConfiguration SavedSettings()
        {
            return SettingsConverter.XmlAsConfig(File.ReadAllText(ScmStandIn.SettingsFile));
        }

        private static SMSServiceController RunningService()
        {
            var controller = new SMSServiceController(SystemInformation.ComputerName);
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
                ClientSettingsHandler.Initialize();
                Assert.True(ClientSettingsHandler.HasValidSettings());
                Assert.Equal(db.Config.Database, ClientSettingsHandler.ConfigObject.DatabasList.Single().Database);
                Assert.False(ClientSettingsHandler.GetHasSmsToSendFromService());

                ClientSettingsHandler.ConfigObject.PollingInterval = 7;
                ClientSettingsHandler.SaveSettings();
                Assert.Equal(7, SavedSettings().PollingInterval);

                var wrongProcess = new ChannelFactory<ISmsSettingsService>(new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/1/SmsSettingsPipe"));
                Assert.ThrowsAny<Exception>(() => wrongProcess.CreateChannel().GetSettings());

                controller.Stop();
                ScmStandIn.WaitFor(controller, ServiceControllerStatus.Stopped);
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
            db.AddSms(32);
            var missing = new DatabaseConfiguration { Server = ClientDatabase.Server, Database = "Missing", Username = "sa", Password = "x" };
            SmsServiceConfiguration settings = ScmStandIn.Settings(db.Config, missing);
            settings.IsInTestMode = true;
            using (new ScmStandIn(settings))
            using (var dialogs = new Dialogs())
            using (var main = new frmMain(true))
            using (var client = new frmSMSClient(RunningService(), main))
            {
                client.GetType().GetMethod("InitializeDisplayItems", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(client, null);
                Assert.Equal(new[] { db.Config.ToString(), missing.ToString() }, Field<ListBox>(client, "lstDatabases").Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal("The service is in test mode, no SMS will be processed.", client.lblError.Text);

                Click(client, "cmdStatus_Click");
                Assert.Equal("The service runs in automatic mode.\n\nNumber of SMS waiting to be sent: 2\n\nDatabases that could not be checked:\n" + missing,
                    dialogs.Texts.Single());
            }
        }

        [Fact]
        public void OptionsDialogEditsTestsAndSavesTheSettingsIntoTheService()
        {
            var db = new ClientDatabase();
            var empty = new ClientDatabase(false);
            using (new ScmStandIn(ScmStandIn.Settings()))
            using (var dialogs = new Dialogs())
            {
                SMSServiceController controller = RunningService();
                ClientSettingsHandler.Initialize();
                using (var options = new SMSSetting(controller))
                {
                    Click(options, "SMSSetting_Load");
                    Click(options, "cmdAdd_Click");
                    Assert.Single(dialogs.Texts);
                    Field<ComboBox>(options, "cboServer").Text = ClientDatabase.Server;
                    foreach (var test in new[] { new[] { db.Config.Database, "The connection test succeeded." },
                        new[] { empty.Config.Database, "The database has no SMS table." }, new[] { "Missing", "Could not connect to the server or open the database." } })
                    {
                        Field<ComboBox>(options, "cboDatabase").Text = test[0];
                        Click(options, "cmdTest_Click");
                        Assert.Equal(test[1], Field<Label>(options, "lblResult").Text);
                    }
                    Click(options, "cmdSave_Click");
                    Click(options, "cmdAdd_Click");
                    Field<ComboBox>(options, "cboServer").Text = ClientDatabase.Server;
                    Field<ComboBox>(options, "cboDatabase").Text = db.Config.Database;
                    Click(options, "cmdSave_Click");
                    Click(options, "dgvDatabases_CellClick", new DataGridViewCellEventArgs(0, 0));
                    Click(options, "cmdDelete_Click");
                    Field<RadioButton>(options, "optManual").Checked = true;
                    Field<CheckBox>(options, "chkNHN").Checked = true;
                    Field<CheckBox>(options, "chkExceptionSunday").Checked = true;
                    Field<NumericUpDown>(options, "numTimeZoneOffset").Value = 2;
                    Click(options, "cmdOK_Click");
                }

                SmsServiceConfiguration saved = SavedSettings();
                Assert.Equal(db.Config.Database, saved.DatabasList.Single().Database);
                Assert.Equal(1, saved.ManualMode);
                Assert.Equal(1, saved.NhnMode);
                Assert.Equal(4, saved.SendExceptions & 4);
                Assert.Equal(2, saved.TimeZoneOffset);

                ClientSettingsHandler.Initialize();
                using (var options = new SMSSetting(controller))
                {
                    Click(options, "SMSSetting_Load");
                    Assert.True(Field<RadioButton>(options, "optManual").Checked);
                    Field<RadioButton>(options, "optPolling").Checked = true;
                    Click(options, "cmdCancel_Click");
                }
                Assert.Equal(1, SavedSettings().ManualMode);
            }
        }

        [Fact]
        public void TrayIconBlinksWhileManualModeHasSmsWaiting()
        {
            SmsServiceConfiguration settings = ScmStandIn.Settings();
            settings.ManualMode = 1;
            settings.HasSmsToSend = true;
            using (new ScmStandIn(settings))
            using (var main = new frmMain(true))
            {
                RunningService();
                ClientSettingsHandler.Initialize();
                MethodInfo setMenuItems = typeof(frmMain).GetMethod("SetMenuItems", BindingFlags.NonPublic | BindingFlags.Instance);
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
