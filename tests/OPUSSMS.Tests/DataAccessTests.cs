/*
 * Runs the SQL statements of OPUSSMSDataAccess against a fresh TestDatabase in each test. Each
 * test seeds rows with AddSms and Execute, calls one or more data-access methods, and then checks
 * either the returned DataSet tables or the stored columns, read back with Scalar. Where a test
 * edits rows of a fetched DataSet and writes them back, the same DataSet object carries the
 * changes through. Being in the Settings collection, these tests never run in parallel with the
 * other classes of that collection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using OPUSSMSService;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using Xunit;

namespace OPUSSMS.Tests
{
    /// <summary>The statements of OPUSSMSDataAccess against the SQL Server stand-in.</summary>
    [Collection("Settings")]
    public class DataAccessTests
    {
        [Fact]
        public void DueSmsAreFetchedPlainByBookingAndForPausedDays()
        {
            var db = new TestDatabase();
            // One active settings row for business 1, so the plain fetch is expected to return
            // exactly this one SMSSettings row.
            db.Execute("INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, Active) VALUES (1, 1, 1)");
            int due = db.AddSms(1, "4790000001");
            int cancelled = db.AddSms(1, "4790000002");
            int confirmed = db.AddSms(1, "4790000003");
            // Scheduled for 01:00 tomorrow and expiring in three days, so the plain fetch leaves
            // it out and only the fetches given a later horizon return it.
            int tomorrow = db.AddSms(1, "4790000004", scheduled: DateTime.Now.Date.AddDays(1).AddHours(1), expire: DateTime.Now.AddDays(3));
            // A status-2 row, which none of the fetches below return: five rows are added, but at
            // most four ever come back.
            db.AddSms(1, "4790000005", status: 2);
            // Booking 10 has status 4 and booking 11 has status 2; the next line links them to the
            // cancelled and confirmed messages.
            db.Execute("INSERT INTO BookingObject (BookingID, Status) VALUES (10, 4), (11, 2)");
            db.Execute("INSERT INTO lnkBookingSMS (Booking_ID, SMS_ID) VALUES (10, @p0), (11, @p1)", cancelled, confirmed);

            DataSet plain = OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString);
            Assert.Equal(1, plain.Tables["SMSSettings"].Rows.Count);
            Assert.Equal("", plain.Tables["SMSSettings"].Rows[0]["DecryptedData"]);
            // The plain fetch ignores booking links and returns all three due rows; the ids are
            // sorted so that row order does not matter.
            Assert.Equal(new[] { due, cancelled, confirmed }, plain.Tables["SMS"].Rows.Cast<DataRow>().Select(r => (int)r["SMSID"]).OrderBy(i => i));

            // With the booking check, only the message whose linked booking has status 4 comes
            // back, with a short BookingStatus and an int Checksum.
            DataSet check = OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString, true);
            DataRow booked = check.Tables["SMS"].Rows.Cast<DataRow>().Single();
            Assert.Equal(cancelled, (int)booked["SMSID"]);
            Assert.Equal((short)4, booked["BookingStatus"]);
            Assert.IsType<int>(booked["Checksum"]);

            DateTime dayAhead = DateTime.Now.Date.AddDays(1).AddHours(2);
            // A horizon of 02:00 tomorrow covers the 01:00 schedule of the tomorrow row.
            DataSet withTomorrow = OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString, dayAhead);
            Assert.Contains(tomorrow, withTomorrow.Tables["SMS"].Rows.Cast<DataRow>().Select(r => (int)r["SMSID"]));
            DataSet withWeekend = OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString, DateTime.Now.AddHours(-1), dayAhead);
            // Four rows come back for the window from an hour ago up to the horizon: due,
            // cancelled, confirmed and tomorrow. The status-2 row is still left out.
            Assert.Equal(4, withWeekend.Tables["SMS"].Rows.Count);
            // The booking check narrows the same kind of window to one row.
            Assert.Equal(1, OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString, DateTime.Now, dayAhead, true).Tables["SMS"].Rows.Count);
        }

        [Fact]
        public void SendResultsAreWrittenBackWithAFreshChecksum()
        {
            var db = new TestDatabase();
            int id = db.AddSms(1, "4790000001");
            // UpdateInProcess marks the fetched rows as being processed, stored as Status 256.
            // Convert.ToInt64 accepts whichever integer type Scalar returns.
            DataSet ds = OPUSSMSDataAccess.UpdateInProcess(db.ConnectionString, OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString));
            Assert.Equal(256L, Convert.ToInt64(db.Scalar("SELECT Status FROM SMS WHERE SMSID = @p0", id)));

            DataRow row = ds.Tables["SMS"].Rows[0];
            DateTime sent = DateTime.Now;
            // These lines fill the row as a successful gateway send would before it is written
            // back.
            row["Status"] = 2;
            row["Sent"] = sent;
            row["ExternalID"] = 1700000000123L;
            row["MessageLabel"] = "MessageSent";
            row["SMS_SupplierId"] = (short)1;
            OPUSSMSDataAccess.UpdateSMSToBase(db.ConnectionString, ds);

            Assert.Equal(1700000000123L, (long)db.Scalar("SELECT ExternalID FROM SMS WHERE SMSID = @p0", id));
            Assert.Equal("MessageSent", db.Scalar("SELECT MessageLabel FROM SMS WHERE SMSID = @p0", id));
            // After the write-back, the in-memory row holds an int CheckSum.
            Assert.IsType<int>(row["CheckSum"]);
            Assert.Equal(sent.Date, ((DateTime)row["Sent"]).Date);

            // UpdateSMSChrypto stores both the byte column and the new Status of the same row.
            row["RALLAVIKChrypto"] = new byte[] { 1, 2, 3 };
            row["Status"] = 64;
            OPUSSMSDataAccess.UpdateSMSChrypto(db.ConnectionString, ds);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])db.Scalar("SELECT RALLAVIKChrypto FROM SMS WHERE SMSID = @p0", id));
            Assert.Equal(64L, Convert.ToInt64(db.Scalar("SELECT Status FROM SMS WHERE SMSID = @p0", id)));
        }

        [Fact]
        public void ExpiredAnsweredSentAndCountryQueries()
        {
            var db = new TestDatabase();
            // Scheduled five hours ago and expired a minute ago, so it is the only row the expired
            // query returns.
            int expired = db.AddSms(1, "4790000001", scheduled: DateTime.Now.AddHours(-5), expire: DateTime.Now.AddMinutes(-1));
            db.AddSms(1, "4790000002");
            // Two sent messages for business 2 and supplier 2 that require a reply; only the first
            // mobile gets an SMSReply row.
            int answered = db.AddSms(2, "4790000003", status: 2, requiresReply: true, sent: DateTime.Now.AddHours(-1), supplier: 2);
            db.AddSms(2, "4790000004", status: 2, requiresReply: true, sent: DateTime.Now.AddHours(-1), supplier: 2);
            DateTime replied = DateTime.Now.AddMinutes(-2);
            db.Execute("INSERT INTO SMSReply (Mobile, ReplyText, Replied) VALUES ('4790000003', 'Yes', @p0)", replied);

            DataRow exp = OPUSSMSDataAccess.GetExpiredSMSFromDataBase(db.ConnectionString).Tables["SMS"].Rows.Cast<DataRow>().Single();
            Assert.Equal(expired, (int)exp["SMSID"]);
            Assert.IsType<int>(exp["checksum"]);

            DataRow ans = OPUSSMSDataAccess.GetAnsweredSMSFromDataBase(db.ConnectionString).Tables["SMS"].Rows.Cast<DataRow>().Single();
            Assert.Equal(answered, (int)ans["SMSID"]);
            // Compared to the minute, so the stored time need not match the inserted time exactly.
            Assert.Equal(replied.ToString("yyyy-MM-dd HH:mm"), ((DateTime)ans["Received"]).ToString("yyyy-MM-dd HH:mm"));

            // The argument 2 matches both the business and the supplier of the two sent rows, so
            // the count is 2.
            Assert.Equal(2, OPUSSMSDataAccess.GetSentSMSCountFromDatabase(db.ConnectionString, 2));
            // An unreachable server gives 0 instead of an exception.
            Assert.Equal(0, OPUSSMSDataAccess.GetSentSMSCountFromDatabase(TestDatabase.Unreachable(), 2));

            // With no RegSetting row for Setting_ID 25 the result is -1; once the row exists, its
            // value is returned as an int.
            Assert.Equal(-1, OPUSSMSDataAccess.GetCountryId(db.ConnectionString));
            db.Execute("INSERT INTO RegSetting (Setting_ID, SettingValue) VALUES (25, '64')");
            Assert.Equal(64, OPUSSMSDataAccess.GetCountryId(db.ConnectionString));
        }

        [Fact]
        public void RepliesAreStoredOnlyForAKnownMessageWithTheLatestSmsBusiness()
        {
            var db = new TestDatabase();
            // The same mobile number has messages from two businesses, with external ids 100 and
            // 555 and customers 60 and 70.
            db.AddSms(6, "4790000001", status: 2, sent: DateTime.Now.AddDays(-2), externalId: 100, supplier: 1, customerId: 60);
            db.AddSms(7, "4790000001", status: 2, sent: DateTime.Now.AddHours(-2), externalId: 555, supplier: 1, customerId: 70);
            var replies = new dsSMSReply();
            // The first reply matches external id 555 with supplier 1. The second has the unknown
            // id 999, and the third has id 555 but supplier 2, so only the first is stored.
            replies.SMSReply.AddSMSReplyRow(0, 0, "4790000001", "Yes", DateTime.Now, DateTime.Now, false, 0, 555, null, 0, 1);
            replies.SMSReply.AddSMSReplyRow(0, 0, "4790000001", "Unknown", DateTime.Now, DateTime.Now, false, 0, 999, null, 0, 1);
            replies.SMSReply.AddSMSReplyRow(0, 0, "4790000001", "Other supplier", DateTime.Now, DateTime.Now, false, 0, 555, null, 0, 2);

            OPUSSMSDataAccess.InsertSMSReplyToBase(db.ConnectionString, replies);

            Assert.Equal(1, (int)db.Scalar("SELECT count(*) FROM SMSReply"));
            Assert.Equal("Yes", db.Scalar("SELECT ReplyText FROM SMSReply"));
            Assert.Equal(7, (int)db.Scalar("SELECT Business_ID FROM SMSReply"));
            // The stored reply takes its business and customer from the message with id 555, not
            // from the older message to the same mobile.
            Assert.Equal(70, (int)db.Scalar("SELECT Customer_ID FROM SMSReply"));
        }

        [Fact]
        public void SettingsDeliveryStatusAndPlainStatements()
        {
            var db = new TestDatabase();
            db.Execute("INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, Active) VALUES (1, 1, 1)");
            int id = db.AddSms(1, "4790000001", status: 2, externalId: 555, supplier: 1);
            db.AddSms(1, "4790000002", status: 2, externalId: 555, supplier: 2);

            DataSet ds = OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString);
            DataRow settings = ds.Tables["SMSSettings"].Rows[0];
            settings["ProcessResult"] = "SMS Processed successfully";
            settings["NoOfSentSMS"] = 12;
            settings["Blocked"] = false;
            // GWProcessTime is stored as a sortable date string.
            settings["GWProcessTime"] = DateTime.Now.ToString("s");
            OPUSSMSDataAccess.UpdateSMSSettings(db.ConnectionString, ds);
            Assert.Equal("SMS Processed successfully", db.Scalar("SELECT ProcessResult FROM SMSSettings"));
            Assert.Equal(12, (int)db.Scalar("SELECT NoOfSentSMS FROM SMSSettings"));

            // Only the message with external id 555 and supplier 1 gets delivery status 4; the
            // supplier-2 message with the same id keeps NULL.
            new OPUSSMSDataAccess().UpdateDeliveryStatus(555, 1, 4, db.ConnectionString);
            Assert.Equal(4L, Convert.ToInt64(db.Scalar("SELECT DeliveryStatus FROM SMS WHERE SMSID = @p0", id)));
            Assert.Equal(1, (int)db.Scalar("SELECT count(*) FROM SMS WHERE DeliveryStatus IS NULL"));

            var access = new OPUSSMSDataAccess();
            // ExecuteSQL returns the number of affected rows, which is two here.
            Assert.Equal(2, access.ExecuteSQL(db.ConnectionString, "Update SMS set InfoText = 'x'"));
            Assert.Equal("x", access.GetSingleData(db.ConnectionString, "SELECT InfoText FROM SMS"));
            // A query that finds no row gives 0, not null.
            Assert.Equal(0, access.GetSingleData(db.ConnectionString, "SELECT InfoText FROM SMS WHERE SMSID = 0"));
        }

        [Fact]
        public void SqlErrorsOtherThanTimeoutsReachTheCaller()
        {
            var db = new TestDatabase();
            db.AddSms(1, "4790000001");
            DataSet ds = OPUSSMSDataAccess.GetSMSFromDataBase(db.ConnectionString);
            ds.Tables["SMS"].Rows[0]["Status"] = 2;
            // A random suffix gives each run its own empty database.
            string name = "Empty" + Guid.NewGuid().ToString("N").Substring(0, 8);
            db.Execute("CREATE DATABASE [" + name + "]");
            // The connection points at a database with no tables, so every statement fails with a
            // SqlException instead of timing out.
            string empty = OPUSSMSDataAccess.GetConnectionString(new DatabaseConfiguration { Server = db.Config.Server, Database = name, Username = "sa", Password = "x" });
            var access = new OPUSSMSDataAccess();

            Assert.Throws<SqlException>(() => OPUSSMSDataAccess.GetSMSFromDataBase(empty));
            Assert.Throws<SqlException>(() => OPUSSMSDataAccess.UpdateSMSToBase(empty, ds));
            Assert.Throws<SqlException>(() => access.UpdateDeliveryStatus(555, 1, 4, empty));
            Assert.Throws<SqlException>(() => access.GetSingleData(empty, "SELECT count(*) FROM SMS"));
            // A missing table in the populated database also throws.
            Assert.Throws<SqlException>(() => access.ExecuteSQL(db.ConnectionString, "Update Missing set InfoText = 'x'"));
        }
    }
}
