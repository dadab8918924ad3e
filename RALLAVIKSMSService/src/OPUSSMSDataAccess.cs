/*
 * Handles all SQL Server access for the SMS service. Static methods load pending, expired and
 * answered SMS rows, settings and lookup values into DataSets. Matching update methods write the
 * caller's edited rows back through SqlDataAdapter commands whose parameters are bound to
 * DataTable column names. The expected flow is: a fetch method fills tables named SMS or
 * SMSSettings, the caller changes those rows, and the matching Update method sends only the
 * changed rows, keyed by SMSID, SMSReplyID or SMSSettingsID. Each method that talks to the
 * database opens its own connection from the given connection string, so no connection is shared
 * between calls. Most of them retry a command that hits a client timeout, log each timeout, and
 * end with a SystemException once TimeoutTries attempts are used up.
 */
namespace RALLAVIK.SMSService
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;

    /// <summary>
    /// Mixes static members with three instance methods (UpdateDeliveryStatus, ExecuteSQL,
    /// GetSingleData), so callers need an instance only for those three. The class keeps no
    /// per-instance state.
    /// </summary>
    internal class OPUSSMSDataAccess
    {
        /// <summary>
        /// Shared, writable text that is spliced verbatim into the WHERE clauses of
        /// GetExpiredSMSFromDataBase and every GetSMSFromDataBase overload, where T-SQL expects a
        /// date expression. It has to hold a valid expression before any of those queries run, and
        /// changing it affects every later call in the process.
        /// </summary>
        public static string GetDateSql = "";

        /// <summary>
        /// Used as CommandTimeout, which counts in seconds, so each attempt may wait 3000 s, that
        /// is 50 minutes. With five tries a command can wait 5 × 3000 = 15000 s, about 4 h 10 min,
        /// before the SystemException is raised.
        /// </summary>
        private static short _timeoutSeconds = 3000;

        /// <summary>
        /// Upper bound on attempts in every retry loop, counting the first run. The command runs at
        /// most this many times when it keeps timing out.
        /// </summary>
        private static byte _timeoutTries = 5;

        /// <summary>
        /// One shared instance used only to write the "Timeout in ..." event log lines from the
        /// retry loops.
        /// </summary>
        private static GeneralFunctions _generalFunctions = new GeneralFunctions();

        public OPUSSMSDataAccess()
        {
        }

        /// <summary>
        /// Read-only wrappers; the underlying fields are never reassigned in this class, so every
        /// command uses the same 3000 s / 5 tries.
        /// </summary>
        private static short TimeoutSeconds
        {
            get
            {
                return OPUSSMSDataAccess._timeoutSeconds;
            }
        }

        private static byte TimeoutTries
        {
            get
            {
                return OPUSSMSDataAccess._timeoutTries;
            }
        }

        /// <summary>
        /// Sets DeliveryStatus on every SMS row that matches both the supplier's external id and
        /// the supplier id. Matching zero rows raises no error. The statement is sent through
        /// ExecuteReader rather than ExecuteNonQuery, and the method returns once one attempt
        /// finishes without a timeout.
        /// </summary>
        internal void UpdateDeliveryStatus(long externalId, int smsSupplierId, short deliveryStatus, string connectionString)
        {
            var strSqlUpdate = "UPDATE SMS SET DeliveryStatus = @DeliveryStatus WHERE ExternalID = @ExternalID AND SMS_SupplierID = @SMSSupplierID";
            using (var scnUpdate = new SqlConnection(connectionString))
            {
                using (var cmdUpdate = new SqlCommand(strSqlUpdate, scnUpdate))
                {
                    var prmDeliveryStatus = new SqlParameter("@DeliveryStatus", SqlDbType.SmallInt);
                    prmDeliveryStatus.Value = deliveryStatus;
                    cmdUpdate.Parameters.Add(prmDeliveryStatus);

                    var prmExternalId = new SqlParameter("@ExternalID", SqlDbType.BigInt);
                    prmExternalId.Value = externalId;
                    cmdUpdate.Parameters.Add(prmExternalId);

                    var prmSMSSupplier = new SqlParameter("@SMSSupplierID", SqlDbType.Int);
                    prmSMSSupplier.Value = smsSupplierId;
                    cmdUpdate.Parameters.Add(prmSMSSupplier);

                    // Set once before the loop, so every retry gets the same 3000 s limit.
                    cmdUpdate.CommandTimeout = TimeoutSeconds;
                    // Open sits outside the try, so a failure to connect is not retried and goes
                    // straight to the caller.
                    scnUpdate.Open();
                    // i counts attempts and is incremented before each try. A timeout with i below
                    // TimeoutTries loops again. With TimeoutTries at 5, the fifth timeout (i = 5)
                    // fails the 5 < 5 test and raises the SystemException, so the statement runs
                    // at most five times.
                    for (int i = 0;;)
                    {
                        try
                        {
                            i++;
                            cmdUpdate.ExecuteReader();
                            break;
                        }
                        catch (SqlException Ex)
                        {
                            // SqlException.Number -2 is the client-side timeout. Any other
                            // SqlException is passed on to the caller.
                            if (Ex.Number == -2)
                            {
                                _generalFunctions.WriteEventLog("Timeout in UpdateDeliveryStatus");
                                if (i < TimeoutTries)
                                {
                                    continue;
                                }
                                throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                            }
                            throw;
                        }
                    }

                    scnUpdate.Close();
                }
            }
        }
        /// <summary>
        /// Loads SMS rows still in status 1 or 32 whose Expire lies before the GetDateSql moment.
        /// datediff(ss, expire, X) &gt; 0 means X is at least one second boundary past Expire, so a
        /// row expiring exactly at X (difference 0) is left out. Only a few columns come back
        /// (checksum, SMSID, Received, STATUS, RALLAVIKChrypto, Business_ID), not the whole row.
        /// </summary>
        internal static DataSet GetExpiredSMSFromDataBase(string connString)
        {
            var dsUpdate = new DataSet();

            using var scnSelect = new SqlConnection();
            scnSelect.ConnectionString = connString;

            // The literal 64 sits in the CHECKSUM slot where UpdateSMSToBase's checksum lists
            // Status. The value therefore reflects the row's other fields with 64 in place of its
            // current status.
            var strSqlSelect = "Select CHECKSUM(Type, RequiresReply, SMS.Created, Scheduled, Expire, Sent," +
                              "Received, 64, Receiver, Sender, Message, ReceivedText," +
                              "ExternalID, InfoText, MessageLabel, MessageText) as checksum ," +
                              "SMSID, Received,STATUS,RALLAVIKChrypto,Business_ID from SMS WHERE Status in (1,32) AND " +
                              "datediff(ss, expire, "+ GetDateSql+") > 0";

            var daSelect = new SqlDataAdapter(strSqlSelect, scnSelect);

            scnSelect.Open();

            // Renames the adapter's default first result "Table" so the rows land in
            // dsUpdate.Tables["SMS"], the name the update methods pass to Update.
            daSelect.TableMappings.Add("Table", "SMS");
            daSelect.SelectCommand.CommandTimeout = TimeoutSeconds;
            // Same bounded timeout retry as UpdateDeliveryStatus; any other SqlException reaches
            // the caller unchanged.
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daSelect.Fill(dsUpdate);
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in GetExpiredSMSFromDataBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }

            scnSelect.Close();

            return dsUpdate;
        }

        /// <summary>
        /// Loads SMS rows in status 2 with RequiresReply = 1 that have at least one SMSReply from
        /// the same number (SMS.Receiver = Mobile). That reply must come within 14 days after Sent.
        /// The Received column is replaced by the newest reply time for that number.
        /// </summary>
        internal static DataSet GetAnsweredSMSFromDataBase(string connString)
        {
            var dsUpdate = new DataSet();

            using var scnSelect = new SqlConnection();
            scnSelect.ConnectionString = connString;
            
            // 24*14*60 = 20160 minutes, i.e. 14 days, and DateDiff(n) counts minute boundaries, so
            // a reply 5 minutes before Sent (−5) is outside the range. The Received subquery takes
            // max(Replied) over all replies from that mobile, not only those inside the window. In
            // the CHECKSUM, that reply time fills the Received slot and the literal 4 fills the
            // Status slot.
            var strSqlSelect = "Select CHECKSUM(Type, RequiresReply, SMS.Created, Scheduled, Expire, Sent," +
                               "(Select  max(Replied) from SMSReply where SMS.Receiver = Mobile), 4, Receiver, Sender, Message, ReceivedText," +
                               "ExternalID, InfoText, MessageLabel, MessageText) as checksum ," +
                               "SMSID, STATUS,RALLAVIKChrypto,Business_ID,(Select max(Replied) from SMSReply where SMS.Receiver = Mobile) as Received from SMS WHERE SMSID IN (Select DISTINCT SMSID from SMS,SMSReply WHERE SMS.Receiver = Mobile AND DateDiff(n, SMS.Sent,SMSReply.Replied) between 0 and 24*14*60 AND SMS.Status = 2 and RequiresReply = 1)";
                         
            var daSelect = new SqlDataAdapter(strSqlSelect, scnSelect);

            scnSelect.Open();

            // As in GetExpiredSMSFromDataBase, the single result set is mapped to a table named
            // SMS.
            daSelect.TableMappings.Add("Table", "SMS");
            daSelect.SelectCommand.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daSelect.Fill(dsUpdate);
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in GetAnsweredSMSFromDataBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }

            scnSelect.Close();

            return dsUpdate;
        }

        /// <summary>
        /// Counts SMS rows for one supplier that have a Sent value. Any exception at all, including
        /// a failed open or a timeout, is swallowed and the method returns 0. A 0 therefore does
        /// not tell "none sent" apart from "query failed". This method has no retry loop.
        /// </summary>
        internal static int GetSentSMSCountFromDatabase(string connectionString, int smsSupplierId)
        {
            var sqlCon = new SqlConnection();
            try
            {
                sqlCon.ConnectionString = connectionString;
                sqlCon.Open();
                var sqlCmd = new SqlCommand("SELECT COUNT(*) FROM SMS WHERE SMS_SupplierId = @SMSSupplierId AND ([Sent] IS NOT NULL);", sqlCon);
                sqlCmd.Parameters.Add("@SMSSupplierId", SqlDbType.Int).Value = smsSupplierId;
                // COUNT(*) comes back as an int boxed in an object, so the direct cast to int
                // holds.
                return (int) sqlCmd.ExecuteScalar();
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                // Closes only if Open succeeded; the connection object itself is not wrapped in a
                // using block here.
                if(sqlCon.State==ConnectionState.Open)sqlCon.Close();
            }
            return 0;
        }

        /// <summary>
        /// Reads the single RegSetting row with Setting_ID 25 and returns its SettingValue as an
        /// int. Returns -1 when no row, or more than one row, comes back.
        /// </summary>
        internal static int GetCountryId(string connString)
        {
            var eLog = new System.Diagnostics.EventLog();
            eLog.Source = "OPUSSMSService";

            var dsSelect = new DataSet();

            using var scnSelect = new SqlConnection();
            scnSelect.ConnectionString = connString;

            var strSqlSelect = "SELECT SettingValue FROM RegSetting WHERE Setting_ID = 25";

            var daSelect = new SqlDataAdapter(strSqlSelect, scnSelect);

            // A failed open writes an Error entry with event id 1016 under the "OPUSSMSService"
            // source before rethrowing, so startup failures show in the event log even if the
            // caller logs nothing.
            try
            {
                scnSelect.Open();
            }
            catch (Exception ex)
            {
                eLog.WriteEntry("Init processing", System.Diagnostics.EventLogEntryType.Error, 1016);
                throw ex;
            }

            // Maps the result to the name RegSetting, which the row check below looks up.
            daSelect.TableMappings.Add("Table", "RegSetting");
            daSelect.SelectCommand.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daSelect.Fill(dsSelect);
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in IsIslandDatabase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            scnSelect.Close();
            // -1 is kept only when the row count is not exactly one. With one row, TryParse always
            // writes result: "7" gives 7, while a non-numeric value gives 0, because TryParse sets
            // its out value to 0 on failure.
            var result = -1;
            if (dsSelect.Tables["RegSetting"].Rows.Count == 1)
            {
                int.TryParse(Convert.ToString(dsSelect.Tables["RegSetting"].Rows[0]["SettingValue"]), out result);
            }
            return result;
        }

        /// <summary>
        /// Returns two tables from one batch: SMSSettings (every settings row plus an empty
        /// DecryptedData column) and SMS (rows in status 1 or 32 whose Scheduled..Expire window
        /// contains the GetDateSql moment, both ends inclusive). With isCheck, the SMS table
        /// instead holds booking-linked rows with booking columns and a Checksum.
        /// </summary>
        internal static DataSet GetSMSFromDataBase(string connString, bool isCheck = false)
        {
           var eLog = new System.Diagnostics.EventLog();
            eLog.Source = "OPUSSMSService";

            var dsSelect = new DataSet();
            // DecryptedData exists only in the fetched table as an empty string column. It gives
            // callers a slot to fill in memory; UpdateSMSSettings never writes it back.
            const string strSqlSMSSettingsSelect = "SELECT *, '' AS DecryptedData FROM SMSSettings ";

            var strSqlSelect = "";

            using var scnSelect = new SqlConnection();
            scnSelect.ConnectionString = connString;

            if (isCheck)
            {
                // The inner joins keep only SMS rows linked to a booking whose status is 3 to 7,
                // and skip SMS Type 10. An SMS linked to two qualifying bookings comes back twice,
                // once per BookingID. Unlike GetExpiredSMSFromDataBase, this CHECKSUM uses the
                // row's real Status, in the same column order as UpdateSMSToBase.
                var strSqlBookingSMSSelect =
                    "SELECT B.BookingID, B.[Status] AS BookingStatus, S.*, " +
                    "CHECKSUM(S.[Type], " +
                    "         S.RequiresReply, " +
                    "         S.Created, " +
                    "         S.Scheduled, " +
                    "         S.Expire, " +
                    "         S.[Sent], " +
                    "         S.Received, " +
                    "         S.[Status], " +
                    "         S.Receiver, " +
                    "         S.Sender, " +
                    "         S.[Message], " +
                    "         S.ReceivedText, " +
                    "         S.ExternalID, " +
                    "         S.InfoText, " +
                    "         S.MessageLabel, " +
                    "         S.MessageText) AS [Checksum] " +
                    "FROM SMS S " +
                    "INNER JOIN lnkBookingSMS LNK " +
                    "ON LNK.SMS_ID = S.SMSID " +
                    "INNER JOIN BookingObject B " +
                    "ON B.BookingID = LNK.Booking_ID " +
                    "WHERE (S.[Status] IN (1,32) " +
                    "AND " + GetDateSql + " BETWEEN S.Scheduled AND S.Expire) " +
                    "AND B.[Status] IN (3,4,5,6,7) " +
                    "AND S.[Type] <> 10";
                // Both SELECTs go in one command, so one Fill returns two result sets in this
                // order: settings first, SMS second.
                strSqlSelect = strSqlSMSSettingsSelect + (" " + strSqlBookingSMSSelect) + "; ";
            }
            else
            {
                var strSqlSMSSelect = "SELECT SMS.* " +
                                               "FROM SMS " +
                                               "WHERE Status IN (1,32) " +
                                               "AND " +
                                               "      " + GetDateSql + " " +
                                               "      BETWEEN Scheduled " +
                                               "      AND Expire";
                strSqlSelect = strSqlSMSSettingsSelect + (" " + strSqlSMSSelect);
            }


            var daSelect = new SqlDataAdapter(strSqlSelect, scnSelect);

            // A failed open is logged with event id 1016 and rethrown, as in GetCountryId.
            try
            {
                scnSelect.Open();
            }
            catch (Exception ex)
            {
                eLog.WriteEntry("Init processing", System.Diagnostics.EventLogEntryType.Error, 1016);
                throw ex;
            }

            // Fill names result sets Table, Table1, ... in order, so these two mappings depend on
            // the settings SELECT coming first in the batch.
            daSelect.TableMappings.Add("Table", "SMSSettings");
            daSelect.TableMappings.Add("Table1", "SMS");
            daSelect.SelectCommand.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daSelect.Fill(dsSelect);
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in GetSMSFromDataBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }
            scnSelect.Close();

            return dsSelect;
        }

        /// <summary>
        /// Same as the two-argument overload, but also picks up pending rows (status 1 or 32) whose
        /// Scheduled falls on sundayTom's date, from midnight up to sundayTom itself, even if the
        /// GetDateSql moment is outside their window.
        /// </summary>
        internal static DataSet GetSMSFromDataBase(string connString, DateTime sundayTom, bool isCheck = false)
        {
            // The "s" format gives yyyy-MM-ddTHH:mm:ss and drops fractions of a second. For a
            // sundayTom at 14:30:15.7, the window runs from 00:00:00 to 14:30:15 of that day, both
            // ends inclusive in BETWEEN.
            var sundayTomMidnight = new DateTime(sundayTom.Year, sundayTom.Month, sundayTom.Day, 0, 0, 0, 0).ToString("s");
            var timeSunday = sundayTom.ToString("s");

            var dsSelect = new DataSet();

            const string strSqlSMSSettingsSelect = "SELECT *, '' AS DecryptedData FROM SMSSettings ";

            var strSqlSelect = "";

            using var scnSelect = new SqlConnection();
            scnSelect.ConnectionString = connString;

            if (isCheck)
            {
                var strSqlBookingSMSSelect =
                    "SELECT B.BookingID, B.[Status] AS BookingStatus, S.*, " +
                    "CHECKSUM(S.[Type], " +
                    "         S.RequiresReply, " +
                    "         S.Created, " +
                    "         S.Scheduled, " +
                    "         S.Expire, " +
                    "         S.[Sent], " +
                    "         S.Received, " +
                    "         S.[Status], " +
                    "         S.Receiver, " +
                    "         S.Sender, " +
                    "         S.[Message], " +
                    "         S.ReceivedText, " +
                    "         S.ExternalID, " +
                    "         S.InfoText, " +
                    "         S.MessageLabel, " +
                    "         S.MessageText) AS [Checksum] " +
                    "FROM SMS S " +
                    "INNER JOIN lnkBookingSMS LNK " +
                    "ON LNK.SMS_ID = S.SMSID " +
                    "INNER JOIN BookingObject B " +
                    "ON B.BookingID = LNK.Booking_ID " +
                    "WHERE ((S.[Status] IN (1,32) " +
                    "AND " + GetDateSql + " BETWEEN S.Scheduled AND S.Expire) " +
                    "OR (S.[Status] IN (1,32) " +
                    "AND S.Scheduled BETWEEN @SundayFrom AND @SundayTo)) " +
                    "AND B.[Status] IN (3,4,5,6,7) " +
                    "AND S.[Type] <> 10";
                strSqlSelect = strSqlSMSSettingsSelect + (" " + strSqlBookingSMSSelect) + "; ";
            }
            else
            {
                var strSqlSMSSelect = "SELECT SMS.* " +
                                               "FROM SMS " +
                                               "WHERE (Status IN (1,32) " +
                                               "       AND " + GetDateSql + " " +
                                               "       BETWEEN Scheduled " +
                                               "       AND Expire)" +
                                               "OR (Status IN (1,32) " +
                                               "    AND Scheduled BETWEEN @SundayFrom AND @SundayTo)";
                strSqlSelect = strSqlSMSSettingsSelect + (" " + strSqlSMSSelect);
            }


            var daSelect = new SqlDataAdapter(strSqlSelect, scnSelect);
            // AddWithValue with strings sends the bounds as nvarchar, and SQL Server converts them
            // when it compares them with Scheduled. The ISO 8601 "s" form converts the same way
            // under any session date format.
            daSelect.SelectCommand.Parameters.AddWithValue("@SundayFrom", sundayTomMidnight);
            daSelect.SelectCommand.Parameters.AddWithValue("@SundayTo", timeSunday);

            scnSelect.Open();

            // Same two-table mapping as the first overload.
            daSelect.TableMappings.Add("Table", "SMSSettings");
            daSelect.TableMappings.Add("Table1", "SMS");
            daSelect.SelectCommand.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daSelect.Fill(dsSelect);
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in GetSMSFromDataBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }
            scnSelect.Close();
            return dsSelect;
        }

        /// <summary>
        /// Extends the Sunday overload with a second window for saturdayTom. A pending row
        /// qualifies if the GetDateSql moment is inside its Scheduled..Expire window, or if its
        /// Scheduled lies between midnight and the given time on either day. A row matching several
        /// conditions still comes back once per joined row.
        /// </summary>
        internal static DataSet GetSMSFromDataBase(string connString, DateTime saturdayTom, DateTime sundayTom, bool isCheck = false)
        {
            // Each day's lower bound is that date at 00:00:00 and its upper bound is the given
            // DateTime, both formatted with "s". A saturdayTom at 09:00 gives 00:00:00–09:00:00 on
            // that date.
            var saturdayTomMidnight = new DateTime(saturdayTom.Year, saturdayTom.Month, saturdayTom.Day, 0, 0, 0, 0).ToString("s");
            var timeSaturday = saturdayTom.ToString("s");
            var sundayTomMidnight = new DateTime(sundayTom.Year, sundayTom.Month, sundayTom.Day, 0, 0, 0, 0).ToString("s");
            var timeSunday = sundayTom.ToString("s");

            var dsSelect = new DataSet();

            const string strSqlSMSSettingsSelect = "SELECT *, '' AS DecryptedData FROM SMSSettings ";

            var strSqlSelect = "";

            using var scnSelect = new SqlConnection();
            scnSelect.ConnectionString = connString;

            if (isCheck)
            {
                var strSqlBookingSMSSelect =
                    "SELECT B.BookingID, B.[Status] AS BookingStatus, S.*, " +
                    "CHECKSUM(S.[Type], " +
                    "         S.RequiresReply, " +
                    "         S.Created, " +
                    "         S.Scheduled, " +
                    "         S.Expire, " +
                    "         S.[Sent], " +
                    "         S.Received, " +
                    "         S.[Status], " +
                    "         S.Receiver, " +
                    "         S.Sender, " +
                    "         S.[Message], " +
                    "         S.ReceivedText, " +
                    "         S.ExternalID, " +
                    "         S.InfoText, " +
                    "         S.MessageLabel, " +
                    "         S.MessageText) AS [Checksum] " +
                    "FROM SMS S " +
                    "INNER JOIN lnkBookingSMS LNK " +
                    "ON LNK.SMS_ID = S.SMSID " +
                    "INNER JOIN BookingObject B " +
                    "ON B.BookingID = LNK.Booking_ID " +
                    "WHERE ((S.[Status] IN (1,32) " +
                    "AND " + GetDateSql + " BETWEEN S.Scheduled AND S.Expire) " +
                    "OR (S.[Status] IN (1,32) " +
                    "AND S.Scheduled BETWEEN @SaturdayFrom AND @SaturdayTo) " +
                    "OR (S.[Status] IN (1,32) " +
                    "AND S.Scheduled BETWEEN @SundayFrom AND @SundayTo)) " +
                    "AND B.[Status] IN (3,4,5,6,7) " +
                    "AND S.[Type] <> 10";
                strSqlSelect = strSqlSMSSettingsSelect + (" " + strSqlBookingSMSSelect) + "; ";
            }
            else
            {
                var strSqlSMSSelect = "SELECT SMS.* "+
                                               "FROM SMS "+
                                               "WHERE (Status in (1,32) "+
                                               "       AND "+ GetDateSql + " "+
                                               "       BETWEEN Scheduled "+
                                               "       AND Expire)"+
                                               "OR (Status IN (1,32) "+
                                               "    AND Scheduled BETWEEN @SaturdayFrom AND @SaturdayTo)"+
                                               "OR (Status IN (1,32) "+
                                               "    AND Scheduled BETWEEN @SundayFrom AND @SundayTo)";
                strSqlSelect = strSqlSMSSettingsSelect + (" " + strSqlSMSSelect);
            }


            var daSelect = new SqlDataAdapter(strSqlSelect, scnSelect);
            // Four string parameters, converted by SQL Server in the same way as in the
            // Sunday-only overload.
            daSelect.SelectCommand.Parameters.AddWithValue("@SaturdayFrom", saturdayTomMidnight);
            daSelect.SelectCommand.Parameters.AddWithValue("@SaturdayTo", timeSaturday);
            daSelect.SelectCommand.Parameters.AddWithValue("@SundayFrom", sundayTomMidnight);
            daSelect.SelectCommand.Parameters.AddWithValue("@SundayTo", timeSunday);

            scnSelect.Open();

            daSelect.TableMappings.Add("Table", "SMSSettings");
            daSelect.TableMappings.Add("Table1", "SMS");
            daSelect.SelectCommand.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daSelect.Fill(dsSelect);
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in GetSMSFromDataBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }
            scnSelect.Close();
            return dsSelect;
        }

        /// <summary>
        /// Marks every row in dsToUse.Tables["SMS"] as interrupted (the fixed MessageLabel text and
        /// Status 256) and writes those two columns back by SMSID. The same DataSet is returned
        /// with the new values in place. The table has to exist under the name SMS and carry SMSID,
        /// MessageLabel and Status columns.
        /// </summary>
        internal static DataSet UpdateInProcess(string connString, DataSet dsToUse)
        {
            using var scnUpdate = new SqlConnection();
            scnUpdate.ConnectionString = connString;

            var i = 0;
            DataRow dataUpdRow;
            // Walks rows by index; it changes values only, so the row count stays the same during
            // the loop.
            while (i < dsToUse.Tables["SMS"].Rows.Count)
            {
                dataUpdRow = dsToUse.Tables["SMS"].Rows[i];
                // The label is 44 characters, so it fits the 50-character size given to
                // @MessageLabel below.
                dataUpdRow["MessageLabel"] = "Communication interupted when SMS in process";
                dataUpdRow["Status"] = 256;
                i++;
            }

            const string strSqlUpdate = "UPDATE SMS SET MessageLabel = @MessageLabel, Status = @Status "+
                                        "WHERE Smsid = @SMSID "; 

            var daUpdate = new SqlDataAdapter();

            scnUpdate.Open();

            // Only UpdateCommand is set, so the adapter can write Modified rows only. Rows in the
            // Added or Deleted state need commands this adapter does not have, so the table is
            // expected to hold rows that were loaded from the database.
            daUpdate.UpdateCommand = new SqlCommand(strSqlUpdate, scnUpdate);
            daUpdate.UpdateCommand.Parameters.Add("@SMSID", SqlDbType.Int, 0, "SMSID");
            daUpdate.UpdateCommand.Parameters.Add("@MessageLabel", SqlDbType.NVarChar, 50, "MessageLabel");
            daUpdate.UpdateCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
            // The UPDATE returns no result set, so nothing is copied back into the rows.
            daUpdate.UpdateCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
            daUpdate.UpdateCommand.CommandTimeout = TimeoutSeconds;
            // No retry loop here: a timeout during this update goes straight to the caller.
            daUpdate.Update(dsToUse, "SMS");

            scnUpdate.Close();

            return dsToUse;
        }

        /// <summary>
        /// Writes the caller's changes to the delivery columns of each modified SMS row, keyed by
        /// SMSID. Each row is then refreshed from the database in the same round trip, and the same
        /// DataSet is returned with those refreshed values.
        /// </summary>
        internal static DataSet UpdateSMSToBase(string connString, DataSet dsToUse)
        {
            using var scnUpdate = new SqlConnection();
            scnUpdate.ConnectionString = connString;
            
            // The SELECT after the UPDATE re-reads the row and recomputes CHECKSUM over the saved
            // values. FirstReturnedRecord then copies that record into the DataRow, so in-memory
            // values and checksum match what was stored. Returned columns map to table columns by
            // name.
            const string strSqlUpdate = "Update SMS Set " +
                "MessageLabel = @MessageLabel, " +
                "Status = @Status, " +
                "MessageText = @MessageText, " +
                "Sent = @Sent, "+ 
                "ExternalID = @ExternalID, "+
                "Received = @Received, "+ 
                "ReceivedText = @ReceivedText, " +
                "SMS_SupplierId = @SMS_SupplierId "+
                "WHERE SMSID = @SMSID "+ 
                "Select *, CHECKSUM(Type, RequiresReply, SMS.Created, Scheduled, Expire, Sent," +
                "Received, Status, Receiver, Sender, Message, ReceivedText,"+
                "ExternalID, InfoText, MessageLabel, MessageText) as checksum "+
                "from SMS WHERE SMSID = @SMSID";

            var daUpdate = new SqlDataAdapter();

            scnUpdate.Open();

            daUpdate.UpdateCommand = new SqlCommand(strSqlUpdate, scnUpdate);
            // The fourth argument names the source column, so each parameter takes its value from
            // the current row as the adapter processes it. MessageText is limited to 50 characters
            // and ReceivedText to 200.
            daUpdate.UpdateCommand.Parameters.Add("@SMSID", SqlDbType.Int, 0, "SMSID");
            daUpdate.UpdateCommand.Parameters.Add("@MessageLabel", SqlDbType.NVarChar, 50, "MessageLabel");
            daUpdate.UpdateCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
            daUpdate.UpdateCommand.Parameters.Add("@MessageText", SqlDbType.NVarChar, 50, "MessageText");
            daUpdate.UpdateCommand.Parameters.Add("@ReceivedText", SqlDbType.NVarChar, 200, "ReceivedText");
            // SmallDateTime stores values only to the minute, so Sent and Received come back
            // rounded, and the refreshed row then holds the rounded times.
            daUpdate.UpdateCommand.Parameters.Add("@Sent", SqlDbType.SmallDateTime, 0, "Sent");
            daUpdate.UpdateCommand.Parameters.Add("@Received", SqlDbType.SmallDateTime, 0, "Received");
            daUpdate.UpdateCommand.Parameters.Add("@ExternalID", SqlDbType.BigInt, 0, "ExternalID");
            daUpdate.UpdateCommand.Parameters.Add("@SMS_SupplierId", SqlDbType.SmallInt, 0, "SMS_SupplierId");
            daUpdate.UpdateCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
            daUpdate.UpdateCommand.CommandTimeout = TimeoutSeconds;
            
            // The adapter accepts each row after it is written successfully. A retry after a
            // timeout therefore resends only rows still marked as changed, not those already
            // saved.
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daUpdate.Update(dsToUse, "SMS");
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in UpdateSMSToBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            scnUpdate.Close();

            return dsToUse;
        }

        /// <summary>
        /// Inserts each new row of the typed dataset's SMSReply table, but only when some SMS
        /// carries the same ExternalID and SMS_SupplierId. A reply with no matching SMS is not
        /// stored. After inserting, it copies Business_ID, Customer_ID and, where the column
        /// exists, Employee_ID from the newest SMS sent to the same mobile.
        /// </summary>
        internal static global::OPUSSMSService.dsSMSReply InsertSMSReplyToBase(string connectionString, global::OPUSSMSService.dsSMSReply dsToUse)
        {
            using var scnUpdate = new SqlConnection();
            scnUpdate.ConnectionString = connectionString;
            
            var strSqlUpdate = new StringBuilder();
            // The whole batch sits inside this IF, so when the count is 0 neither the INSERT nor
            // the follow-up UPDATE runs for that row.
            strSqlUpdate.Append("IF (SELECT Count(*) FROM SMS WHERE ExternalID = @ExternalID AND SMS_SupplierId = @SMS_SupplierId) > 0 \n");
            strSqlUpdate.Append( "  BEGIN \n");
            strSqlUpdate.Append( "      INSERT INTO SMSReply \n");
            strSqlUpdate.Append( "                  ([Mobile], \n");
            strSqlUpdate.Append( "                   [ReplyText], \n");
            strSqlUpdate.Append( "                   [Replied], \n");
            strSqlUpdate.Append( "                   [Reg], \n");
            strSqlUpdate.Append( "                   [ReadByUser], \n");
            strSqlUpdate.Append( "                   [Status], \n");
            strSqlUpdate.Append( "                   [ExternalID], \n");
            strSqlUpdate.Append( "                   [SMS_SupplierId]) \n");
            strSqlUpdate.Append( "      VALUES      (@Mobile, \n");
            strSqlUpdate.Append( "                   @ReplyText, \n"); 
            strSqlUpdate.Append( "                   @Replied, \n");
            strSqlUpdate.Append( "                   @Reg, \n"); 
            strSqlUpdate.Append( "                   @ReadByUser, \n");
            strSqlUpdate.Append( "                   @Status, \n");
            strSqlUpdate.Append( "                   @ExternalID, \n");
            strSqlUpdate.Append( "                   @SMS_SupplierId) \n");
            strSqlUpdate.Append( " \n");
            // Checks the catalog for an Employee_ID column on SMSReply and picks the UPDATE that
            // sets it, or the one without it.
            strSqlUpdate.Append( "      IF EXISTS(SELECT * \n");  
            strSqlUpdate.Append( "                FROM   sys.columns \n");
            strSqlUpdate.Append( "                WHERE  Name = N'Employee_ID' \n");
            strSqlUpdate.Append( "                       AND Object_ID = Object_id(N'SMSReply')) \n");
            strSqlUpdate.Append( "        BEGIN \n");
            strSqlUpdate.Append( "            UPDATE SMSReply \n");
            // Each subquery takes the SMS most recently sent to @Mobile (ORDER BY sent DESC). If
            // no SMS was sent to that number, the column is set to NULL.
            strSqlUpdate.Append( "            SET    Business_ID = (SELECT TOP 1 Business_ID \n");
            strSqlUpdate.Append( "                                  FROM   SMS \n");
            strSqlUpdate.Append( "                                  WHERE  Receiver = @Mobile \n");
            strSqlUpdate.Append( "                                  ORDER  BY sent DESC), \n");
            strSqlUpdate.Append( "                   Customer_ID = (SELECT TOP 1 Customer_ID \n");
            strSqlUpdate.Append( "                                  FROM   SMS \n");
            strSqlUpdate.Append( "                                  WHERE  Receiver = @Mobile \n");
            strSqlUpdate.Append( "                                  ORDER  BY sent DESC), \n");
            strSqlUpdate.Append( "                   Employee_ID = (SELECT TOP 1 Employee_ID \n");
            strSqlUpdate.Append( "                                  FROM   SMS \n");
            strSqlUpdate.Append( "                                  WHERE  Receiver = @Mobile \n");
            strSqlUpdate.Append( "                                  ORDER  BY sent DESC) \n");
            // @@IDENTITY gives the last identity value created in this session, which here is the
            // SMSReply row inserted just above in the same batch.
            strSqlUpdate.Append( "            WHERE  SMSReplyID = @@IDENTITY \n");
            strSqlUpdate.Append( "        END \n");
            strSqlUpdate.Append( "      ELSE \n");
            strSqlUpdate.Append( "        BEGIN \n");
            strSqlUpdate.Append( "            UPDATE SMSReply \n");
            strSqlUpdate.Append( "            SET    Business_ID = (SELECT TOP 1 Business_ID \n");
            strSqlUpdate.Append( "                                  FROM   SMS \n");
            strSqlUpdate.Append( "                                  WHERE  Receiver = @Mobile \n");
            strSqlUpdate.Append( "                                  ORDER  BY sent DESC), \n");
            strSqlUpdate.Append( "                   Customer_ID = (SELECT TOP 1 Customer_ID \n");
            strSqlUpdate.Append( "                                  FROM   SMS \n");
            strSqlUpdate.Append( "                                  WHERE  Receiver = @Mobile \n"); 
            strSqlUpdate.Append( "                                  ORDER  BY sent DESC) \n");
            strSqlUpdate.Append( "            WHERE  SMSReplyID = @@IDENTITY \n");
            strSqlUpdate.Append( "        END \n");
            strSqlUpdate.Append( "  END ");


            var daUpdate = new SqlDataAdapter();

            scnUpdate.Open();

            // Only InsertCommand is set, so the adapter sends only rows in the Added state.
            daUpdate.InsertCommand = new SqlCommand(strSqlUpdate.ToString(), scnUpdate);
            // The @Mobile parameter is sized to 13 characters.
            daUpdate.InsertCommand.Parameters.Add("@Mobile", SqlDbType.NVarChar, 13, "Mobile");
            daUpdate.InsertCommand.Parameters.Add("@ReplyText", SqlDbType.NVarChar, 200, "ReplyText");
            daUpdate.InsertCommand.Parameters.Add("@Replied", SqlDbType.SmallDateTime, 0, "Replied");
            daUpdate.InsertCommand.Parameters.Add("@Reg", SqlDbType.SmallDateTime, 0, "Reg");
            daUpdate.InsertCommand.Parameters.Add("@ReadByUser", SqlDbType.Bit, 0, "ReadByUser");
            daUpdate.InsertCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
            daUpdate.InsertCommand.Parameters.Add("@ExternalID", SqlDbType.BigInt, 0, "ExternalID");
            daUpdate.InsertCommand.Parameters.Add("@SMS_SupplierId", SqlDbType.SmallInt, 0, "SMS_SupplierId");
            // The batch has no SELECT, so no record comes back and the new SMSReplyID is not
            // copied into the DataRow.
            daUpdate.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
            daUpdate.InsertCommand.CommandTimeout = TimeoutSeconds;
            
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daUpdate.Update(dsToUse, "SMSReply");
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in InsertSMSReplyToBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            scnUpdate.Close();

            return dsToUse;
        }

        /// <summary>
        /// Writes PID, Business_ID and RALLAVIKChrypto for each modified SMSReply row, keyed by
        /// SMSReplyID. The caller's dataset is updated in place and nothing is returned.
        /// </summary>
        internal static void UpdateSMSReplyToBase(string connString, global::OPUSSMSService.dsSMSReply dsToUse)
        {
            using var scnUpdate = new SqlConnection();
            scnUpdate.ConnectionString = connString;

            const string strSqlUpdate = "Update SMSReply Set PID = @PID, Business_ID = @Business_ID, RALLAVIKChrypto = @RALLAVIKChrypto Where SMSReplyID = @SMSReplyID";

            var daUpdate = new SqlDataAdapter();

            scnUpdate.Open();

            daUpdate.UpdateCommand = new SqlCommand(strSqlUpdate, scnUpdate);
            daUpdate.UpdateCommand.Parameters.Add("@SMSReplyID", SqlDbType.Int, 0, "SMSReplyID");
            daUpdate.UpdateCommand.Parameters.Add("@Business_ID", SqlDbType.Int, 0, "Business_ID");
            daUpdate.UpdateCommand.Parameters.Add("@PID", SqlDbType.Int, 0, "PID");
            // SqlDbType.Image carries the column's value as binary data of any length, which is
            // why the size argument is 0.
            daUpdate.UpdateCommand.Parameters.Add("@RALLAVIKChrypto", SqlDbType.Image, 0, "RALLAVIKChrypto");
            // Nothing is read back into the rows after the update.
            daUpdate.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
            daUpdate.UpdateCommand.CommandTimeout = TimeoutSeconds;
            
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daUpdate.Update(dsToUse, "SMSReply");
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in UpdateSMSReplyToBase");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            scnUpdate.Close();
        }

        /// <summary>
        /// Writes process bookkeeping (times, sent count, result text, Blocked flag, gateway times)
        /// for each modified SMSSettings row, keyed by SMSSettingsID. It works with the SMSSettings
        /// table that GetSMSFromDataBase loads.
        /// </summary>
        internal static void UpdateSMSSettings(string connString, DataSet dsToUse)
        {
            using var scnUpdate = new SqlConnection();
            scnUpdate.ConnectionString = connString;

            // Only these columns are written; the in-memory DecryptedData column and any other
            // fetched settings columns are not sent.
            const string strSqlUpdate = "Update SMSSettings "+
                                        "Set ProcessTime = @ProcessTime,"+
                                        "NoOfSentSMS = @NoOfSentSMS, "+
                                        "FromDate = @FromDate,"+
                                        "ProcessResult = @ProcessResult,"+
                                        "Blocked = @Blocked,"+
                                        "GWprocessTime = @GWProcessTime,"+
                                        "GWFailTime = @GWFailTime "+
                                        "where SMSSettingsID = @SMSSettingsID";

            var daUpdate = new SqlDataAdapter();

            scnUpdate.Open();

            daUpdate.UpdateCommand = new SqlCommand(strSqlUpdate, scnUpdate);
            daUpdate.UpdateCommand.Parameters.Add("@SMSSettingsID", SqlDbType.Int, 0, "SMSSettingsID");
            // ProcessTime and FromDate go as SmallDateTime, rounded to the minute, while
            // GWProcessTime and GWFailTime go as DateTime and keep seconds.
            daUpdate.UpdateCommand.Parameters.Add("@ProcessTime", SqlDbType.SmallDateTime, 0, "ProcessTime");
            daUpdate.UpdateCommand.Parameters.Add("@NoOfSentSMS", SqlDbType.Int, 0, "NoOfSentSMS");
            daUpdate.UpdateCommand.Parameters.Add("@FromDate", SqlDbType.SmallDateTime, 0, "FromDate");
            daUpdate.UpdateCommand.Parameters.Add("@Blocked", SqlDbType.Bit, 0, "Blocked");
            daUpdate.UpdateCommand.Parameters.Add("@ProcessResult", SqlDbType.NVarChar, 50, "ProcessResult");
            daUpdate.UpdateCommand.Parameters.Add("@GWProcessTime", SqlDbType.DateTime, 0, "GWProcessTime");
            daUpdate.UpdateCommand.Parameters.Add("@GWFailTime", SqlDbType.DateTime, 0, "GWFailTime");
            // The UPDATE returns no record, so nothing is copied back into the rows.
            daUpdate.UpdateCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
            daUpdate.UpdateCommand.CommandTimeout = TimeoutSeconds;

            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daUpdate.Update(dsToUse, "SMSSettings");
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in UpdateSMSSettings");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }

            scnUpdate.Close();
        }

        /// <summary>
        /// Writes RALLAVIKChrypto, Status and Received for each modified row of the SMS table,
        /// keyed by SMSID, with the same timeout retry as the other update methods.
        /// </summary>
        internal static void UpdateSMSChrypto(string connString, DataSet dsToUse)
        {
            using var scnUpdate = new SqlConnection {ConnectionString = connString};


            const string strSqlUpdate = "Update SMS Set RALLAVIKChrypto = @RALLAVIKChrypto, Status = @Status,Received = @Received "+ 
                                        " WHERE SMSID = @SMSID";  

            var daUpdate = new SqlDataAdapter();

            scnUpdate.Open();

            daUpdate.UpdateCommand = new SqlCommand(strSqlUpdate, scnUpdate);
            daUpdate.UpdateCommand.Parameters.Add("@SMSID", SqlDbType.Int, 0, "SMSID");
            daUpdate.UpdateCommand.Parameters.Add("@RALLAVIKChrypto", SqlDbType.Image, 0, "RALLAVIKChrypto");
            daUpdate.UpdateCommand.Parameters.Add("@Status", SqlDbType.SmallInt, 0, "Status");
            // Received is sent as SmallDateTime, so it is stored rounded to the minute.
            daUpdate.UpdateCommand.Parameters.Add("@Received", SqlDbType.SmallDateTime, 0, "Received");
            daUpdate.UpdateCommand.UpdatedRowSource = UpdateRowSource.None;
            daUpdate.UpdateCommand.CommandTimeout = TimeoutSeconds;
           
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    daUpdate.Update(dsToUse, "SMS");
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in UpdateSMSChrypto");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }
            scnUpdate.Close();
        }


        /// <summary>
        /// Returns rows affected. A SqlException other than a timeout is passed on. The
        /// connection is always new here, so close is always set.
        /// </summary>
        internal int ExecuteSQL(string connString, string sqlString)
        {
            var ret = 0;

            var close = false;
            var sqlComm = new SqlCommand();
            using var sqlCon = new SqlConnection();
            sqlCon.ConnectionString = connString;
            // Nothing has opened the connection at this point, so this branch runs and the
            // connection is closed after the command.
            if (sqlCon.State == ConnectionState.Closed)
            {
                sqlCon.Open();
                close = true;
            }
            sqlComm.CommandType = CommandType.Text;
            sqlComm.Connection = sqlCon;
            sqlComm.CommandText = sqlString;
            // The text is run as given, with no parameters.
            sqlComm.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    // ExecuteNonQuery returns -1 for statements other than INSERT, UPDATE and
                    // DELETE, or when row counts are switched off. The result is -1 in those
                    // cases, not 0.
                    ret = sqlComm.ExecuteNonQuery();
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in ExecuteSQL");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }
            if (close)
            {
                sqlCon.Close();
            }
            return ret;
        }

        /// <summary>
        /// Runs the text and returns column 0 of the first row. It returns the boxed int 0 when no
        /// row comes back, so callers get an object whose type depends on the query.
        /// </summary>
        internal object GetSingleData(string connString, string sqlString)
        {
            object ret = null;
            var close = false;
            var sqlComm = new SqlCommand();
            SqlDataReader sqlDR = null;
            using var sqlCon = new SqlConnection();
            sqlCon.ConnectionString = connString;
            if (sqlCon.State == ConnectionState.Closed)
            {
                sqlCon.Open();
                close = true;
            }
            sqlComm.Connection = sqlCon;
            sqlComm.CommandText = sqlString;
            sqlComm.CommandTimeout = TimeoutSeconds;
            for (int i = 0;;)
            {
                try
                {
                    i++;
                    // Other rows and result sets are ignored; the reader is closed right after the
                    // first row is read.
                    sqlDR = sqlComm.ExecuteReader();
                    break;
                }
                catch (SqlException Ex)
                {
                    if (Ex.Number == -2)
                    {
                        _generalFunctions.WriteEventLog("Timeout in GetSingleData");
                        if (i < TimeoutTries)
                        {
                            continue;
                        }
                        throw new SystemException("Maximum number of Timeouts has expired.\nProcessing SMS has terminated with fatal error");
                    }
                    throw;
                }
            }
            // A SQL NULL in the first column comes back as DBNull.Value, which is not null. Such a
            // result is returned as DBNull, not turned into 0.
            if (sqlDR.Read())
            {
                ret = sqlDR.GetValue(0);
            }
            sqlDR.Close();
            if (close)
            {
                sqlCon.Close();
            }
            if (ret == null)
            {
                return 0;
            }
            return ret;
        }

        /// <summary>
        /// Builds a SQL Server login connection string from the configured server, database and
        /// credentials.
        /// </summary>
        internal static string GetConnectionString(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {
            var user = dbSetting.Username;
            var password = dbSetting.Password;
            // A blank or whitespace username replaces both user and password with values decoded
            // from fixed base64 text. In that case the configured password is ignored even if it
            // is set.
            if (string.IsNullOrWhiteSpace(user))
            {
                user = DecodeFrom64("REPLACE/WITH/BASE64/USER");
                password = DecodeFrom64("REPLACE/WITH/BASE64/PASSWORD");
            }

            // The values are inserted as they are, with no quoting.
            return $"Initial Catalog={dbSetting.Database};Data Source={dbSetting.Server};User ID={user};Pwd={password}";
        }

        /// <summary>
        /// Turns base64 text into a string by decoding the bytes as UTF-8. Invalid base64 input
        /// throws a FormatException from Convert.FromBase64String.
        /// </summary>
        private static string DecodeFrom64(string encodedData)
        {
            System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
            System.Text.Decoder utf8Decode = encoder.GetDecoder();
            byte[] todecode_byte = Convert.FromBase64String(encodedData);
            // The char array is sized to the decoder's count, so GetChars fills it exactly.
            // Invalid UTF-8 byte sequences become replacement characters rather than throwing.
            int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
            char[] decoded_char = new char[charCount];
            utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
            string result = new String(decoded_char);
            return result;
        }
    }
}
