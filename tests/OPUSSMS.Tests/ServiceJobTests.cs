using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra.Settings;
using Xunit;

namespace OPUSSMS.Tests
{
    /// <summary>The service's passes, commands, pause and continue, and error log against the SQL and gateway stand-ins.</summary>
    [Collection("Settings")]
    public class ServiceJobTests
    {
        /// <summary>
        /// Initialize fills in the defaults. PollingInterval 1 then gives a one-minute timer (60000
        /// ms), and the databases are added in the order given.
        /// </summary>
        private static SmsServiceConfiguration Settings(params TestDatabase[] databases)
        {
            var settings = new SmsServiceConfiguration();
            settings.Initialize();
            settings.PollingInterval = 1;
            foreach (TestDatabase db in databases) settings.DatabasList.Add(db.Config);
            return settings;
        }

        [Fact]
        public void ScheduledPassOfTheRunningServiceProcessesTheExampleDatabase()
        {
            TestGateways.Start();
            var db = new TestDatabase("example.sql");
            using (var service = new ServiceProcess(Settings(db), "-console", "-debug"))
            {
                Assert.True(service.WaitFor("Service started."), service.Output);
                // Polls for up to 150 seconds until the pass writes EndProcessTime; until then the
                // value read is not a DateTime.
                for (int i = 0; i < 150 && !(db.Scalar("SELECT EndProcessTime FROM SMSService") is DateTime); i++) Thread.Sleep(1000);
                Assert.True(service.CtrlC(), service.Output);
            }

            Assert.Equal(SystemInformation.ComputerName, db.Scalar("SELECT ComputerName FROM SMSService"));
            Assert.Equal(1, (int)db.Scalar("SELECT SMSMode FROM SMSService"));
            // These are the expected statuses of the eight example rows in SMSID order; the labels
            // below give the reasons for rows 2, 3, 4 and 5.
            Assert.Equal(new short[] { 2, 2, 8, 8, 8, 64, 129, 17 }, new[] { 1, 2, 3, 4, 5, 6, 7, 8 }.Select(db.Status));
            Assert.Equal("MessageSent", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = 1"));
            Assert.Equal((short)1, db.Scalar("SELECT SMS_SupplierId FROM SMS WHERE SMSID = 1"));
            Assert.Equal("ResultCode: 1005", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = 2"));
            Assert.Equal("SMS are deactivated for BusinessID = 3", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = 3"));
            Assert.Equal("Missing SMS settings for BusinessID = 4", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = 4"));
            Assert.Equal("Unknown SMS supplier ID = 9", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = 5"));
            Assert.Equal(0, (int)db.Scalar("SELECT count(*) FROM SMS WHERE RALLAVIKChrypto IS NULL"));
            Assert.Equal(new[] { "21st", "4790000001", "0", "Velkommen til timen, æøå & 100%" },
                TestGateways.Message((long)db.Scalar("SELECT ExternalID FROM SMS WHERE SMSID = 1")));
            Assert.Equal("SMS Processed successfully", db.Scalar("SELECT ProcessResult FROM SMSSettings WHERE Business_ID = 1"));
            Assert.IsType<DateTime>(db.Scalar("SELECT FromDate FROM SMSSettings WHERE Business_ID = 1"));
            Assert.Equal(1, (int)db.Scalar("SELECT NoOfSentSMS FROM SMSSettings WHERE Business_ID = 2"));
            Assert.Equal("SMS account settings are not valid.", db.Scalar("SELECT ProcessResult FROM SMSSettings WHERE Business_ID = 3"));
        }

        [Fact]
        public void TimerPassRunsOnlyWhenNoCheckStopsIt()
        {
            TestGateways.Start();
            var db = new TestDatabase();
            db.AddSettings(1, 1, TestGateways.TwentyFirstAccount);
            int sms = db.AddSms(1, "4791000011");
            // An SMSService entry from another computer, processed an hour ago.
            db.Execute("INSERT INTO SMSService (SMSServiceID, ComputerName, ProcessTime) VALUES (1, 'OTHER-HOST', @p0)", DateTime.Now.AddHours(-1));
            using (var service = new HostedService(Settings(db)))
            {
                DateTime start = DateTime.Now;
                service.Tick();
                // That entry stops the pass with event 1012, and the SMS stays at status 1.
                Assert.Contains(1012L, HostedService.EventIds(start));
                Assert.Equal(1, db.Status(sms));

                // An entry under this computer's name with a fresh ProcessTime also stops the
                // pass, this time with event 1013.
                db.Execute("UPDATE SMSService SET ComputerName = @p0, ProcessTime = @p1", SystemInformation.ComputerName, DateTime.Now);
                service.Tick();
                Assert.Contains(1013L, HostedService.EventIds(start));
                Assert.Equal(1, db.Status(sms));

                // From here on, ProcessTime is put an hour back before each tick, so neither stop
                // applies and only the setting under test decides.
                SettingsHandler.ConfigObject.ManualMode = 1;
                db.Execute("UPDATE SMSService SET ProcessTime = @p0", DateTime.Now.AddHours(-1));
                service.Tick();
                Assert.Equal(1, db.Status(sms));
                // Manual mode sends nothing but records mode 3, the waiting count and
                // HasSmsToSend.
                Assert.Equal(3, (int)db.Scalar("SELECT SMSMode FROM SMSService"));
                Assert.Equal(1, (int)db.Scalar("SELECT NoOfSMSToSend FROM SMSSettings"));
                Assert.IsType<DateTime>(db.Scalar("SELECT ProcessTime FROM SMSSettings"));
                Assert.True(SettingsHandler.ConfigObject.HasSmsToSend);

                SettingsHandler.ConfigObject.ManualMode = 0;
                SettingsHandler.ConfigObject.SendExceptions = 1;
                // The window runs from an hour ago to an hour ahead, so it holds the current time;
                // near midnight it wraps, which the night rule handles.
                SettingsHandler.ConfigObject.FromExceptionHour = DateTime.Now.AddHours(-1).ToString("HH:mm");
                SettingsHandler.ConfigObject.ToExceptionHour = DateTime.Now.AddHours(1).ToString("HH:mm");
                db.Execute("UPDATE SMSService SET ProcessTime = @p0", DateTime.Now.AddHours(-1));
                service.Tick();
                Assert.Equal(1, db.Status(sms));
                Assert.Equal(2, (int)db.Scalar("SELECT SMSMode FROM SMSService"));
                Assert.Equal(SettingsHandler.ConfigObject.FromExceptionHour, db.Scalar("SELECT PauseFromTime FROM SMSService"));
                Assert.Equal(true, db.Scalar("SELECT PauseAtNight FROM SMSService"));

                SettingsHandler.ConfigObject.SendExceptions = 0;
                db.Execute("UPDATE SMSService SET ProcessTime = @p0", DateTime.Now.AddHours(-1));
                service.Tick();
                // With no pause the SMS goes out, and the existing SMSService row is updated
                // rather than duplicated.
                Assert.Equal(2, db.Status(sms));
                Assert.Equal(1, (int)db.Scalar("SELECT SMSMode FROM SMSService"));
                Assert.IsType<DateTime>(db.Scalar("SELECT EndProcessTime FROM SMSService"));
                Assert.Equal(1, (int)db.Scalar("SELECT PollingInterval FROM SMSService"));
                Assert.Equal(1, (int)db.Scalar("SELECT count(*) FROM SMSService"));
            }
        }

        [Fact]
        public void SecretsAreReadAlikeUnderAUtf8DefaultCodePage()
        {
            TestGateways.Start();
            var db = new TestDatabase();
            db.AddSettings(2, 2, TestGateways.LinkMobilityPassword);
            int sms = db.AddSms(2, "4791000017");
            string lang = Environment.GetEnvironmentVariable("LANG");
            // Child processes inherit the test process's environment, so the service starts under
            // a UTF-8 locale. The finally block restores LANG, removing it if it was unset before.
            Environment.SetEnvironmentVariable("LANG", "C.UTF-8");
            try
            {
                using (var service = new ServiceProcess(Settings(db), "-console"))
                {
                    Assert.True(service.WaitFor("Service started."), service.Output);
                    for (int i = 0; i < 150 && !(db.Scalar("SELECT EndProcessTime FROM SMSService") is DateTime); i++) Thread.Sleep(1000);
                    Assert.True(service.CtrlC(), service.Output);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("LANG", lang);
            }
            // The supplier-2 send succeeds, so the stored password is read the same under this
            // code page.
            Assert.Equal(2, db.Status(sms));
        }

        [Fact]
        public void ManualPassProcessesEveryDatabaseWithoutTheChecks()
        {
            TestGateways.Start();
            var db = new TestDatabase();
            db.AddSettings(2, 2, TestGateways.LinkMobilityPassword);
            db.Execute("INSERT INTO RegSetting (Setting_ID, SettingValue) VALUES (25, '64')");
            int sms = db.AddSms(2, "4791000012", requiresReply: true);
            // A fresh entry from another computer would stop a timer pass, but command 130
            // processes the database regardless.
            db.Execute("INSERT INTO SMSService (SMSServiceID, ComputerName, ProcessTime) VALUES (1, 'OTHER-HOST', @p0)", DateTime.Now);
            using (var service = new HostedService(Settings(db)))
            {
                // Command 130 runs the pass synchronously, so the database can be read as soon as
                // the call returns.
                service.Command(130);
                Assert.Equal(2, db.Status(sms));
                long messageId = (long)db.Scalar("SELECT ExternalID FROM SMS WHERE SMSID = @p0", sms);
                Assert.Equal("8", TestGateways.Message(messageId)[2]);

                TestGateways.PostReply("4791000012", "Ja");
                service.Command(130);
                Assert.Equal(4, db.Status(sms));
                Assert.Equal((short)4, db.Scalar("SELECT DeliveryStatus FROM SMS WHERE SMSID = @p0", sms));
                Assert.Equal(2, (int)db.Scalar("SELECT Business_ID FROM SMSReply WHERE ReplyText = 'Ja'"));
            }
        }

        /// <summary>
        /// A 21st gateway at the NHN address that sends for the remote id "good" and answers any
        /// other with neither the result nor the error headers.
        /// </summary>
        private static HttpListener NhnGateway()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18029/gateway/");
            listener.Start();
            new Thread(() =>
            {
                // Serves requests until GetContext throws, which happens once the listener is
                // disposed at the end of the test's using block. IsBackground keeps the thread
                // from holding the process open.
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // Only the remote id good gets the result headers, with validmsisdn echoing
                    // the receiver; any other request gets an empty response.
                    if (context.Request.QueryString["remoteId"] == "good")
                    {
                        context.Response.AddHeader("timestamp", "1700000000000");
                        context.Response.AddHeader("messagetext", "The message has been sent");
                        context.Response.AddHeader("messagelabel", "MessageSent");
                        context.Response.AddHeader("validmsisdn", context.Request.QueryString["msisdn"]);
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void ASendThatBreaksOffThePassKeepsTheResultsBeforeIt()
        {
            var db = new TestDatabase();
            db.AddSettings(1, 1, "good");
            db.AddSettings(2, 1, "broken");
            int sent = db.AddSms(1, "4791000015");
            int broken = db.AddSms(2, "4791000016");
            SmsServiceConfiguration settings = Settings(db);
            // NhnMode 1 sends supplier 1 to the NhnGateway listener. The listener is disposed
            // after the service, so it serves the whole pass.
            settings.NhnMode = 1;
            using (NhnGateway())
            using (var service = new HostedService(settings))
            {
                service.Command(130);
            }

            // The first SMS keeps its sent status 2 and its label, even though the second send
            // failed and ended at status 32.
            Assert.Equal(2, db.Status(sent));
            Assert.Equal("MessageSent", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = @p0", sent));
            Assert.Equal(32, db.Status(broken));
        }

        [Fact]
        public void IntervalCommandPauseAndContinueSteerTheTimer()
        {
            var db = new TestDatabase();
            using (var service = new HostedService(Settings(db)))
            {
                Assert.True(service.Timer.Enabled);
                // PollingInterval is in minutes: 1 gives 60000 ms, and once command 128 reloads
                // it, 3 gives 180000 ms.
                Assert.Equal(60000, service.Timer.Interval);
                SettingsHandler.ConfigObject.PollingInterval = 3;
                service.Command(128);
                Assert.Equal(180000, service.Timer.Interval);

                service.PauseService();
                // Pausing stops the timer, and continuing starts it again.
                Assert.False(service.Timer.Enabled);
                service.ContinueService();
                Assert.True(service.Timer.Enabled);
            }
        }

        [Fact]
        public void ErrorsAreLoggedAndTheNextDatabaseStillRuns()
        {
            TestGateways.Start();
            var good = new TestDatabase();
            good.AddSettings(1, 1, TestGateways.TwentyFirstAccount);
            good.AddSettings(2, 2, TestGateways.LinkMobilityPassword);
            int first = good.AddSms(1, "4791000013");
            int second = good.AddSms(2, "4791000014");
            SmsServiceConfiguration settings = Settings(good);
            // A database that cannot be opened goes first in the list. Its failure is logged, and
            // the good database after it is still processed.
            settings.DatabasList.Insert(0, new DatabaseConfiguration { Server = good.Config.Server, Database = "Missing", Username = "sa", Password = "x" });
            // No NhnGateway runs in this test, so the supplier-1 send fails to connect, which
            // gives ConnectFailure, status 8 and a GWFailTime.
            settings.NhnMode = 1;
            DateTime start = DateTime.Now;
            using (var service = new HostedService(settings))
            {
                service.Command(130);
            }

            Assert.Contains(1005L, HostedService.EventIds(start));
            Assert.Contains(1017L, HostedService.EventIds(start));
            Assert.Equal(8, good.Status(first));
            Assert.Contains("ConnectFailure", (string)good.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = @p0", first));
            Assert.Equal(8, good.Status(second));
            Assert.IsType<DateTime>(good.Scalar("SELECT GWFailTime FROM SMSSettings WHERE Business_ID = 1"));
            Assert.IsType<DateTime>(good.Scalar("SELECT EndProcessTime FROM SMSService"));
        }
    }
}
