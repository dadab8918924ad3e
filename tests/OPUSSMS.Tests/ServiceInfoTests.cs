using System;
using System.Windows.Forms;
using RALLAVIK.SMSService;
using SyteTra.Settings;
using Xunit;

namespace OPUSSMS.Tests
{
    /// <summary>GeneralFunctions' SMSService and SMSSettings statements against the stand-in.</summary>
    [Collection("Settings")]
    public class ServiceInfoTests
    {
        [Fact]
        public void ServiceRowIsInsertedThenUpdatedAndGuardsTheChecks()
        {
            var db = new TestDatabase();
            db.Execute("INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, Active) VALUES (1, 1, 1)");
            db.AddSms(1, "4790000001");
            db.AddSms(1, "4790000002", status: 32);
            db.AddSms(1, "4790000003", status: 2);
            var general = new GeneralFunctions();
            SettingsHandler.ConfigObject.PollingInterval = 5;
            SettingsHandler.ConfigObject.SendExceptions = 1 | 4;
            SettingsHandler.ConfigObject.FromExceptionHour = "22:30";
            SettingsHandler.ConfigObject.ToExceptionHour = "06:15";

            Assert.True(general.ProcessTimeOK());
            general.SetStartServiceInfo(db.Config);
            Assert.Equal(1, (int)db.Scalar("SELECT count(*) FROM SMSService"));
            Assert.Equal(SystemInformation.ComputerName, db.Scalar("SELECT ComputerName FROM SMSService"));
            Assert.Equal(5, (int)db.Scalar("SELECT PollingInterval FROM SMSService"));
            Assert.Equal("22:30", db.Scalar("SELECT PauseFromTime FROM SMSService"));
            Assert.Equal(true, db.Scalar("SELECT PauseOnSun FROM SMSService"));
            general.SetStartServiceInfo(db.Config);
            Assert.Equal(1, (int)db.Scalar("SELECT count(*) FROM SMSService"));
            general.SetEndProcessTime(db.Config);
            Assert.IsType<DateTime>(db.Scalar("SELECT EndProcessTime FROM SMSService"));

            Assert.False(general.ProcessTimeOK());
            db.Execute("UPDATE SMSService SET ProcessTime = @p0", DateTime.Now.AddMinutes(-5));
            Assert.True(general.ProcessTimeOK());
            Assert.True(general.ComputerNameOK());
            db.Execute("UPDATE SMSService SET ComputerName = 'OTHER-HOST'");
            Assert.False(general.ComputerNameOK());

            Assert.Equal(2, general.GetNumSMStoSend());
            SettingsHandler.ConfigObject.ManualMode = 1;
            Assert.True(general.ManualModeNow(true));
            Assert.Equal(2, (int)db.Scalar("SELECT NoOfSMSToSend FROM SMSSettings"));
            Assert.True(SettingsHandler.ConfigObject.HasSmsToSend);
            Assert.Equal(3, (int)db.Scalar("SELECT SMSMode FROM SMSService"));
        }
    }
}
