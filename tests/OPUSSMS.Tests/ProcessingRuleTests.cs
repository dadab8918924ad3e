/*
 * Checks the service's status, delivery, clock and counting rules in the test process, without a
 * running service. Non-public static methods of OPUSSMSSender are called by reflection on rows of
 * a TestDatabase, and the rows are read back afterwards. The clock tests steer GeneralFunctions
 * through the static SettingsHandler.ConfigObject. The Settings collection keeps these tests from
 * running alongside other tests that change that object.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra.Settings;
using Xunit;
using LinkMobilityService_MO = SyteTra.LinkMobilityService_MO;

namespace OPUSSMS.Tests
{
    /// <summary>The rules the processing rests on.</summary>
    [Collection("Settings")]
    public class ProcessingRuleTests
    {
        private static object Private(string name, params object[] args)
        {
            // Finds a non-public static method of OPUSSMSSender by name and invokes it; an
            // exception thrown inside the method reaches the caller wrapped in a
            // TargetInvocationException.
            return typeof(OPUSSMSSender).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void BookingAndAnsweredStatusesMapToTheirGroups()
        {
            var db = new TestDatabase();
            int[] booked = new short[] { 3, 4, 5, 6, 7 }.Select((status, i) =>
            {
                int id = db.AddSms(1, "479100002" + i);
                // Booking i gets id 200+i and a status from 3 to 7, and lnkBookingSMS ties it to
                // its SMS so the SMS status can follow the booking.
                db.Execute("INSERT INTO BookingObject (BookingID, Status) VALUES (@p0, @p1)", 200 + i, status);
                db.Execute("INSERT INTO lnkBookingSMS (Booking_ID, SMS_ID) VALUES (@p0, @p1)", 200 + i, id);
                return id;
            }).ToArray();
            Private("UpdateAndSaveRallavikChryptoInDataSet", OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString, true), db.ConnectionString, -99);
            // Booking statuses 3 and 7 give SMS status 17, and 4 to 6 give 129; the -99 argument
            // appears in none of these rows.
            Assert.Equal(new short[] { 17, 129, 129, 129, 17 }, booked.Select(db.Status));

            int[] answered = new short[] { 17, 18, 20, 129, 130, 132, 2 }.Select(status => db.AddSms(1, "4791000030", status)).ToArray();
            var ds = new DataSet();
            using (var adapter = new SqlDataAdapter("SELECT SMSID, Status, Received, RALLAVIKChrypto, CHECKSUM(Message) AS CheckSum FROM SMS WHERE Receiver = '4791000030'", db.ConnectionString))
            {
                // Renames the adapter's default table so the rows arrive in a DataSet table named
                // SMS.
                adapter.TableMappings.Add("Table", "SMS");
                adapter.Fill(ds);
            }
            Private("UpdateAndSaveRallavikChryptoInDataSet", ds, db.ConnectionString, 4);
            // Statuses 17, 18 and 20 all end at 20, and 129, 130 and 132 at 132, while the plain
            // status 2 takes the passed 4.
            Assert.Equal(new short[] { 20, 20, 20, 132, 132, 132, 4 }, answered.Select(db.Status));
            Assert.Equal(0, (int)db.Scalar("SELECT count(*) FROM SMS WHERE Receiver = '4791000030' AND RALLAVIKChrypto IS NULL"));
        }

        [Fact]
        public void LinkMobilityDeliveryCodesMapToDeliveryStatuses()
        {
            var db = new TestDatabase();
            int[] codes = { 1001, 1002, 1010, 0, 1003, 2105, 4001, 3000 };
            int[] ids = codes.Select((code, i) => db.AddSms(2, "4791000040", 2, externalId: 500 + i, supplier: 2)).ToArray();
            // A supplier-1 SMS shares ExternalID 500 with the first report; its DeliveryStatus
            // stays NULL, so reports match on the supplier as well as the message id.
            int twentyFirst = db.AddSms(1, "4791000041", 2, externalId: 500, supplier: 1);
            var replies = codes.Select((code, i) => new LinkMobilityService_MO.reply { replyType = "REPORT", responseCode = code, messageId = 500 + i }).ToArray();

            Private("ProcessAnswersLinkMobilityFromReplyList", replies, db.ConnectionString);

            // Per code: 1001 gives 4, 1002 and 1010 give 8, 3000 gives 1, and 0, 1003, 2105 and
            // 4001 give 2.
            Assert.Equal(new short[] { 4, 8, 8, 2, 2, 2, 2, 1 }, ids.Select(id => (short)db.Scalar("SELECT DeliveryStatus FROM SMS WHERE SMSID = @p0", id)));
            Assert.Equal(DBNull.Value, db.Scalar("SELECT DeliveryStatus FROM SMS WHERE SMSID = @p0", twentyFirst));
        }

        /// <summary>Moves the service's clock (V8 time zone offset) to an hour and a day of the week.</summary>
        private static GeneralFunctions ClockAt(int hour, DayOfWeek day)
        {
            DateTime utc = DateTime.UtcNow;
            // Counts the days to the wanted weekday. At UTC Wednesday 10:xx, Monday 23:00 gives (1
            // - 3 + 7) % 7 = 5 days and an offset of 5 * 24 + 23 - 10 = 133 hours; the minutes
            // stay those of UTC.
            int days = ((int)day - (int)utc.DayOfWeek + 7) % 7;
            SettingsHandler.ConfigObject.IsSmsForV8 = true;
            // Keeps the summer hour out, so the offset alone sets the clock.
            SettingsHandler.ConfigObject.AdjustForDST = false;
            SettingsHandler.ConfigObject.TimeZoneOffset = days * 24 + hour - utc.Hour;
            var general = new GeneralFunctions();
            general.CreateGetDateSql();
            return general;
        }

        [Fact]
        public void NightAndWeekendPausesFollowTheLocalClock()
        {
            SettingsHandler.ConfigObject = new SmsServiceConfiguration();
            SettingsHandler.ConfigObject.SendExceptions = 1;
            // 22:00 to 06:00 wraps midnight, so 23:00 and 03:00 both pause; the 01:00 to 05:00
            // window below does not wrap.
            SettingsHandler.ConfigObject.FromExceptionHour = "22:00";
            SettingsHandler.ConfigObject.ToExceptionHour = "06:00";
            Assert.True(ClockAt(23, DayOfWeek.Monday).TimeExceptionNow(false));
            Assert.True(ClockAt(3, DayOfWeek.Monday).TimeExceptionNow(false));
            Assert.False(ClockAt(12, DayOfWeek.Monday).TimeExceptionNow(false));
            SettingsHandler.ConfigObject.FromExceptionHour = "01:00";
            SettingsHandler.ConfigObject.ToExceptionHour = "05:00";
            Assert.True(ClockAt(3, DayOfWeek.Monday).TimeExceptionNow(false));
            Assert.False(ClockAt(12, DayOfWeek.Monday).TimeExceptionNow(false));

            SettingsHandler.ConfigObject.SendExceptions = 2 | 4;
            Assert.False(ClockAt(12, DayOfWeek.Friday).DayExceptionNow(false));
            // IncludeSaturday and IncludeSunday are static and hold what the last DayExceptionNow
            // call left: Friday sets both when the whole weekend pauses, and Monday clears them.
            Assert.True(OPUSSMSSender.IncludeSaturday && OPUSSMSSender.IncludeSunday);
            Assert.True(ClockAt(12, DayOfWeek.Saturday).DayExceptionNow(false));
            Assert.True(ClockAt(12, DayOfWeek.Sunday).DayExceptionNow(false));
            Assert.False(ClockAt(12, DayOfWeek.Monday).DayExceptionNow(false));
            Assert.False(OPUSSMSSender.IncludeSaturday || OPUSSMSSender.IncludeSunday);

            SettingsHandler.ConfigObject.SendExceptions = 4;
            Assert.False(ClockAt(12, DayOfWeek.Friday).DayExceptionNow(false));
            Assert.False(OPUSSMSSender.IncludeSaturday || OPUSSMSSender.IncludeSunday);
            Assert.False(ClockAt(12, DayOfWeek.Saturday).DayExceptionNow(false));
            // With only bit 4, Friday sets neither flag, while Saturday, the day before the pause,
            // sets IncludeSunday.
            Assert.True(OPUSSMSSender.IncludeSunday);
            Assert.True(ClockAt(12, DayOfWeek.Sunday).DayExceptionNow(false));
        }

        [Fact]
        public void DaylightSavingAddsAnHourBetweenMarchAndOctober()
        {
            SettingsHandler.ConfigObject = new SmsServiceConfiguration();
            var general = new GeneralFunctions();
            Assert.Equal("GETDATE()", general.CreateGetDateSql());

            SettingsHandler.ConfigObject.IsSmsForV8 = true;
            SettingsHandler.ConfigObject.AdjustForDST = true;
            DateTime utc = DateTime.UtcNow;
            // These are the whole hours to noon on the next 1 July (next year's once July has
            // begun) and to mid-January. The cast truncates, so the shifted clock lands within an
            // hour of that noon and month 7 holds.
            int toJuly = (int)(new DateTime(utc.Year + (utc.Month >= 7 ? 1 : 0), 7, 1, 12, 0, 0) - utc).TotalHours;
            int toJanuary = (int)(new DateTime(utc.Year + 1, 1, 15, 12, 0, 0) - utc).TotalHours;
            SettingsHandler.ConfigObject.TimeZoneOffset = toJuly;
            // AdjustForDST adds one hour to the offset in July, but not in January and not when it
            // is switched off.
            Assert.Equal("DATEADD(HOUR, " + (toJuly + 1) + ", GETUTCDATE())", general.CreateGetDateSql());
            Assert.Equal(7, general.GetLocalNow().Month);
            SettingsHandler.ConfigObject.TimeZoneOffset = toJanuary;
            Assert.Equal("DATEADD(HOUR, " + toJanuary + ", GETUTCDATE())", general.CreateGetDateSql());
            SettingsHandler.ConfigObject.TimeZoneOffset = toJuly;
            SettingsHandler.ConfigObject.AdjustForDST = false;
            Assert.Equal("DATEADD(HOUR, " + toJuly + ", GETUTCDATE())", general.CreateGetDateSql());
        }

        [Fact]
        public void WaitingSmsAreCountedOverAllDatabasesAndSetHasSmsToSend()
        {
            var first = new TestDatabase();
            var second = new TestDatabase();
            SettingsHandler.ConfigObject.DatabasList.Insert(0, first.Config);
            var general = new GeneralFunctions();

            // A true HasSmsToSend is cleared when nothing waits and set again once an SMS waits,
            // so the flag is recomputed both ways.
            SettingsHandler.ConfigObject.HasSmsToSend = true;
            general.UpdateManualModeInfo();
            Assert.False(SettingsHandler.ConfigObject.HasSmsToSend);

            first.AddSms(1, "4791000050");
            first.AddSms(1, "4791000051", 32);
            first.AddSms(1, "4791000052", 2);
            first.AddSms(1, "4791000053", expire: DateTime.Now.AddMinutes(-1));
            second.AddSms(1, "4791000054");
            Assert.Equal(3, general.GetNumSMStoSend());
            SettingsHandler.ConfigObject.HasSmsToSend = false;
            general.UpdateManualModeInfo();
            Assert.True(SettingsHandler.ConfigObject.HasSmsToSend);
        }
    }
}
