/*
 * Tests two data-access rules from the client project. GeneralFunctions.GetDatabaseList, given a
 * connection to the Master catalog, must include user databases (even those with no tables), leave
 * out master, and return names in current-culture order. OPUSSMSDataAccess's static and instance
 * calls must let SqlException through when the database has no SMS tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using RALLAVIK.SMSService;
using Xunit;

namespace SMSServiceClient.Tests
{
    public class ClientRuleTests
    {
        [Fact]
        public void DatabaseListOfAServerLeavesOutTheSystemDatabases()
        {
            var first = new ClientDatabase();
            // The second database has no schema, showing that the list does not depend on a
            // database's tables.
            var second = new ClientDatabase(false);
            List<string> names = new GeneralFunctions().GetDatabaseList(
                string.Format("Data Source={0};Initial Catalog=Master;User ID=sa;Pwd=x", ClientDatabase.Server));
            Assert.Contains(first.Config.Database, names);
            Assert.Contains(second.Config.Database, names);
            Assert.DoesNotContain("master", names);
            // Comparing the list with its sorted copy asserts it already arrives sorted, not
            // merely that it holds the same names.
            Assert.Equal(names.OrderBy(n => n, StringComparer.CurrentCulture), names);
        }

        [Fact]
        public void TheClientsDataAccessPassesSqlErrorsOn()
        {
            // The connection string points at a database without tables, so any statement on SMS
            // fails on the server.
            string empty = OPUSSMSDataAccess.GetConnectionString(new ClientDatabase(false).Config);
            var access = new OPUSSMSDataAccess();
            var ds = new DataSet();
            DataTable sms = ds.Tables.Add("SMS");
            foreach (string column in new[] { "SMSID", "MessageLabel", "Status", "MessageText", "ReceivedText", "Sent", "Received", "ExternalID" })
                sms.Columns.Add(column);
            // The row gets SMSID 1, label "MessageSent" and status 2. AcceptChanges followed by
            // setting Status to 8 leaves it Modified, so UpdateSMSToBase has a pending change to
            // send to the missing table.
            sms.Rows.Add("1", "MessageSent", "2");
            sms.AcceptChanges();
            sms.Rows[0]["Status"] = "8";

            Assert.Throws<SqlException>(() => OPUSSMSDataAccess.UpdateSMSToBase(empty, ds));
            Assert.Throws<SqlException>(() => OPUSSMSDataAccess.GetSMSFromDataBase(empty));
            Assert.Throws<SqlException>(() => access.GetSingleData(empty, "SELECT count(*) FROM SMS"));
            Assert.Throws<SqlException>(() => access.ExecuteSQL(empty, "Update SMS set InfoText = 'x'"));
        }
    }
}
