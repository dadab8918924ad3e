/*
 * Helpers for an SMS sending service that work out the current sending mode and record the
 * service's status in each database listed in ClientSettingsHandler.ConfigObject.DatabasList. Mode
 * checks run in priority order: manual mode, then the configured time window or weekend
 * exceptions, and otherwise automatic. The day check also sets or clears OPUSSMSSender's static
 * IncludeSaturday and IncludeSunday flags as a side effect. When a check is asked to update info,
 * it walks every database and writes a status row to SMSService, an end time, and a ProcessTime in
 * SMSSettings. Other helpers list SQL Server instances and user databases, count pending messages,
 * map delivery reports onto the SMS table, and write to the event log or an optional debug file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Management;
using System.Data.Sql;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Data;
using System.IO;
using RALLAVIK.SMSServiceClient.ClientSettings;
using RALLAVIK.SMSServiceClient.Messages;
using RALLAVIK.SMSServiceClient.ConfigurationNs;


namespace RALLAVIK.SMSService
{
    /// <summary>
    /// Summary description for GeneralFunctions.
    /// </summary>
    class GeneralFunctions
    {
        /// <summary>
        /// Shared by every instance and used only by WriteEventLog, which sets its Source before
        /// each write.
        /// </summary>
        private static EventLog EventLog = new EventLog();

        private String server;
        private String database;
        /// <summary>
        /// Static switch for DebugLogToFile. It starts false and only EnableDebugLog sets it, so
        /// once on it stays on for the process.
        /// </summary>
        private static bool _debugLog;

        public GeneralFunctions()
        { }

        public String Server
        {
            get{return server;}
            set{server = value;}
        }
        public String Database
        {
            get{return database;}
            set{database = value;}
        }

        /// <summary>
        /// Builds the SQL expression used as "now" when counting due messages. Without the
        /// IsSmsForV8 setting, the server's local GETDATE() is used. Otherwise UTC plus the
        /// configured hour offset is used, plus one more hour inside the summer-time window.
        /// Example: offset 1 with DST adjustment on a July day gives "DATEADD(HOUR, 2,
        /// GETUTCDATE())".
        /// </summary>
        private String CreateGetDateSql()
        {
            if (ClientSettingsHandler.ConfigObject.IsSmsForV8)
            {
                int timeZoneHourDiff = ClientSettingsHandler.ConfigObject.TimeZoneOffset;

                // Adjust to DST if required
                if (ClientSettingsHandler.ConfigObject.AdjustForDST)
                {
                    // Local time wrt time zone offset
                    DateTime localTime = DateTime.UtcNow.AddHours(timeZoneHourDiff);
                    // Sunday in 1900 is 1:st January
                    DateTime jan7th = new DateTime(1900, 1, 7);
                    // Start of DST = Last Sunday in March
                    DateTime marchLastDay = new DateTime(localTime.Year, 3, 31);
                    // End of DST = Last Sunday in October
                    DateTime octoberLastDay = new DateTime(localTime.Year, 10, 31);
                    // Days since last sunday
                    Double marchDayDiff = (jan7th - marchLastDay).TotalDays % 7;
                    // jan7th is earlier than both month ends, so each difference is negative and
                    // the C# remainder keeps that sign. The result lies between -6 and 0, and
                    // adding it steps back 0 to 6 days from the 31st to the nearest Sunday on or
                    // before it.
                    Double octoberDayDiff = (jan7th - octoberLastDay).TotalDays % 7;
                    // Last sunday of march at 02:00
                    DateTime utcDSTStart = marchLastDay.AddDays(marchDayDiff).AddHours(2);
                    // Last sunday of october at 02:00
                    DateTime utcDSTEnd = octoberLastDay.AddDays(octoberDayDiff).AddHours(2);
                    // Check if we are between start and end of DST, then add timediff by 1 hour
                    if (localTime >= utcDSTStart && localTime <= utcDSTEnd)
                    {
                        // The window test compares the offset-adjusted local time with both
                        // boundaries inclusively, so exactly 02:00 on either Sunday counts as
                        // summer time.
                        timeZoneHourDiff++;
                    }
                }

                return "DATEADD(HOUR, " + timeZoneHourDiff + ", GETUTCDATE())";
            }

            return "GETDATE()";
        }

        /// <summary>
        /// Enumerates SQL Server instances that answer the network browse. Any exception is shown
        /// in a message box and the list gathered so far is returned, which may be empty.
        /// </summary>
        internal ArrayList GetServerList()
        {
            ArrayList ar = new ArrayList();
            DataTable dataSrs = new DataTable();

            try
            {
                foreach (DataRow dr in (SqlDataSourceEnumerator.Instance.GetDataSources().Rows))
                {
                    // Default instances have a null InstanceName and are listed by server name
                    // alone. Named instances become "server\instance".
                    if (dr["InstanceName"] == System.DBNull.Value)
                        ar.Add(dr["ServerName"]);
                    else
                        ar.Add(dr["ServerName"].ToString() + "\\" + dr["InstanceName"].ToString());
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return ar;
        }

        /// <summary>
        /// Connects through SMO with SQL login credentials and returns the names of all non-system
        /// databases. When the connection fails, it writes an Application event log entry with
        /// event id 1999, shows a warning box and returns an empty list, so callers cannot tell a
        /// failed connection from a server with no user databases.
        /// </summary>
        internal ArrayList GetDatabaseList(string serverName, string username, string password)
        {
            ArrayList ar = new ArrayList();
            ServerConnection conn = new ServerConnection(serverName, username, password);
            Server srv = new Server(conn);


            try
            {
                srv.ConnectionContext.Connect();
            }
            catch (Exception ex)
            {
                EventLog log = new EventLog();
                log.Log = "Application";
                log.Source = "RallavikAnnouncementService";
                log.WriteEntry("Kan inte ansluta till vald server. System message: " + ex.Message, EventLogEntryType.Error, 1999);

                MessageBox.Show("Kan inte ansluta till angiven server.\n" + ex.Message, "Rallavik Announcement Service", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                
                return ar;
            }

            // Enumeration happens only after a successful Connect, and the explicit Disconnect
            // afterwards releases the SMO connection.
            foreach (Database db in srv.Databases)
            {
                if (!db.IsSystemObject)
                {
                    ar.Add(db.Name);
                }
            }
            srv.ConnectionContext.Disconnect();

            return ar;
        }

        /// <summary>
        /// Lists databases through the ADO.NET "Databases" schema collection instead of SMO. Rows
        /// with dbid 4 or lower are left out and the rest are sorted by name. On any exception the
        /// error is shown through UserMessage and whatever was collected up to that point is
        /// returned.
        /// </summary>
        internal List<String> GetDatabaseList(String connectionString)
        {
            List<String> ar = new List<String>();

            // Passing the string through SqlConnectionStringBuilder makes malformed keywords throw
            // here, inside the try. The using declaration disposes the connection when the try
            // block ends.
            try
            {
                using SqlConnection sqlconn = new SqlConnection(new SqlConnectionStringBuilder(connectionString).ToString());
                sqlconn.Open();
                foreach (DataRow r in sqlconn.GetSchema("Databases").Rows)
                {
                    int dbID = int.Parse(r["dbid"].ToString());
                    String dbName = r["database_name"].ToString();
                    if (dbID > 4)
                        ar.Add(dbName);
                }
                ar.Sort();
            }
            catch (System.Exception ex)
            {
                UserMessage.ShowError(ex.Message);
            }

            return ar;
        }
        
        /// <summary>
        /// Refreshes the service's status when manual mode is on. First the total of pending
        /// messages across all databases decides HasSmsToSend. Then each database that already has
        /// an SMSService row gets new start info, its own pending count written to
        /// SMSSettings.NoOfSMSToSend, and an end time. Every database gets SMSSettings.ProcessTime
        /// whether or not it has a row. The failed list is not consulted, and per-database count
        /// errors in the loop are not caught. It returns true whenever it completes.
        /// </summary>
        public bool UpdateManualModeInfo()
        {
            // Selects all the databases 
            List<DatabaseConfiguration> failed = new List<DatabaseConfiguration>();

            // Get number of messages to be sent 
            if (GetNumSMStoSend(out failed) > 0)
            {
                // HasSmsToSend is refreshed when some messages are pending, and cleared when the
                // total is 0.
                WriteSMStoSendToConfigObject();
            }
            else
            {
                ClientSettingsHandler.ConfigObject.HasSmsToSend = false;
            }
            
            // Go through this list of databases
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;
            foreach (DatabaseConfiguration dbSetting in dbs)
            {
                // Is there any info in the SMSServicce table?
                if (CheckSMSServiceInfoExists(dbSetting))
                {
                    SetStartServiceInfo(dbSetting);
                    int numSMStoSend = GetNumSMStoSend(dbSetting);
                    UpdateNoOfSMSToSend(numSMStoSend, dbSetting);
                    SetEndProcessTime(dbSetting);
                }
                SetProcessTime(dbSetting);
            }

            return true;
        }

        /// <summary>
        /// Same per-database pass as UpdateManualModeInfo without the pending counts. Databases
        /// with an SMSService row get start and end info, and every database gets
        /// SMSSettings.ProcessTime.
        /// </summary>
        private bool UpdateTimeExceptionInfo()
        {
            // Selects all the databases
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;
            foreach (DatabaseConfiguration dbSetting in dbs)
            {
                // Is there any info in the SMSService table?
                if (CheckSMSServiceInfoExists(dbSetting))
                {
                    SetStartServiceInfo(dbSetting);
                    SetEndProcessTime(dbSetting);
                }
                SetProcessTime(dbSetting);
            }

            return true;
        }

        /// <summary>
        /// Day exceptions record exactly the same information as time exceptions.
        /// </summary>
        private bool UpdateDayExceptionInfo()
        {

            return UpdateTimeExceptionInfo();
        }

        /// <summary>
        /// Writes the service's current state to the SMSService table of one database. It updates
        /// the existing row if any row exists, or else inserts one with SMSServiceID 1. Mode comes
        /// from GetSMSMode and pause settings from GetExceptionInfo. Booleans are stored as 0 or 1,
        /// timestamps use the sortable "s" format (yyyy-MM-ddTHH:mm:ss), and pause times use
        /// "HH:mm". The UPDATE has no WHERE clause, so every row in SMSService receives the same
        /// values.
        /// </summary>
        public void SetStartServiceInfo(DatabaseConfiguration dbSetting)
        {
            DateTime ts1 = DateTime.Now;
            // GetSMSMode can run DayExceptionNow, so calling this method may change
            // OPUSSMSSender's weekend flags.
            int smsMode = GetSMSMode();
            string computerName = SystemInformation.ComputerName;
            int pollingInterval = ClientSettingsHandler.ConfigObject.PollingInterval;
            bool pauseAtNight = false;
            bool pauseOnSaturday = false;
            bool pauseOnSunday = false;
            bool isInTestMode = ClientSettingsHandler.ConfigObject.IsInTestMode;
            DateTime pauseFromTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime pauseTomTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // This reads the product version of the service executable next to the application,
            // giving "0.0.0" when that fails.
            string version = GetServiceVersionFromFile();

            string frommHour = "";
            string frommMinute = "";
            string tomHour = "";
            string tomMinute = "";

            string connString = "";
            string SQL;

            //read exception values
            GetExceptionInfo(ref pauseOnSaturday, ref pauseOnSunday, ref pauseAtNight, ref pauseFromTime, ref pauseTomTime);

            // Each call creates its own data-access object. The connection string is derived per
            // database below.
            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            // The pause times are formatted when night pause is on, the only case in which they
            // are written out.
            if (pauseAtNight)
            {
                //these values will set to 0 in sql if pauseFromTime is not set.
                frommHour = pauseFromTime.Hour.ToString("00");
                // Two-digit formatting keeps the stored value in "HH:mm" form. For example, 7:05
                // becomes "07:05".
                frommMinute = pauseFromTime.Minute.ToString("00");
                tomHour = pauseTomTime.Hour.ToString("00");
                tomMinute = pauseTomTime.Minute.ToString("00");
            }

            int isTest = 0;
            int pSaturday = 0;
            int pSunday = 0;
            int pNight = 0;
            
            if (isInTestMode)
            {
                isTest = 1;
            }
            if (pauseOnSaturday)
            {
                pSaturday = 1;
            }
            if (pauseOnSunday)
            {
                pSunday = 1;
            }
            if (pauseAtNight)
            {
                pNight = 1;
            }

            // Is there a SMSService Information row?
            if (CheckSMSServiceInfoExists(dbSetting))
            {
                connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                // The string ends with a comma because the pause times and Version are appended
                // next in both branches.
                SQL = "Update SMSService  " +
                      "SET " +
                      "ProcessTime =  '" + DateTime.Now.ToString("s") + "', " +
                      "SMSMode = " + smsMode.ToString() + ", " +
                      "IsInTestMode = " + isTest.ToString() + ", " +
                      "ComputerName = '" + computerName + "', " +
                      "PollingInterval = " + pollingInterval + ", " +
                      "PauseOnSat = " + pSaturday + ", " +
                      "PauseOnSun = " + pSunday + ", " +
                      "PauseAtNight = " + pNight + ",";
                if (pauseAtNight)
                {
                    SQL = SQL +
                        " PauseFromTime = '" + frommHour + ":" + frommMinute + "', " +
                        "PauseToTime = '" + tomHour + ":" + tomMinute + "', " +
                        "Version = '" + version + "'";
                }
                else
                {
                    // With night pause off, both pause times are stored as empty strings rather
                    // than the placeholder midnight values.
                    SQL = SQL +
                        " PauseFromTime = '', " +
                        "PauseToTime = '', " +
                        "Version = '" + version + "'";
                }
                data.ExecuteSQL(connString, SQL);
            }
            else
            {
                connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                // The value order must match the column list: ID, time, mode, test flag, computer
                // name, interval, the three pause flags, the two pause times and Version.
                SQL = "INSERT INTO SMSService " +
                       "(SMSServiceID, ProcessTime, SMSMode, IsInTestMode, ComputerName, PollingInterval, " +
                       "PauseOnSat, PauseOnSun, PauseAtNight, PauseFromTime, PauseToTime, Version) " +
                       " VALUES (1," +
                       "'" + DateTime.Now.ToString("s") + "'," +
                       smsMode.ToString() + "," +
                       isTest + ",'" +
                       computerName + "'," +
                       pollingInterval + "," +
                       pSaturday + "," +
                       pSunday + "," +
                       pNight + ",";
                 if (pauseAtNight)
                {
                    SQL = SQL + "'" + frommHour + ":" + frommMinute +"','" +
                                 tomHour + ":" + tomMinute + "','" +
                                 version + "')";
                }
                else
                {
                    SQL = SQL + "'','','" + version + "')";
                }
                data.ExecuteSQL(connString, SQL);
            }
        }

        /// <summary>
        /// Stamps EndProcessTime on every SMSService row of the database, and does nothing when the
        /// table has no rows.
        /// </summary>
        public void SetEndProcessTime(DatabaseConfiguration dbSetting)
        {
            if (!CheckSMSServiceInfoExists(dbSetting))
                return;

            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            String connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            String SQL = "Update SMSService set EndProcessTime = '" + DateTime.Now.ToString("s") + "'";
            data.ExecuteSQL(connString, SQL);
        }

        /// <summary>
        /// Reports whether manual mode is set to a nonzero value. The setting is read only when
        /// ClientSettingsHandler reports valid settings; otherwise it counts as 0 and the method
        /// returns false without side effects. With updateInfo true, all databases are refreshed
        /// through UpdateManualModeInfo before returning true.
        /// </summary>
        public bool ManualModeNow(bool updateInfo)
        {

            int manualModeThisTime = 0;

            // #4026
            // Don't create new ClientSettingsHandler.CreateSettingObject is proide if it's not valid 
            if (ClientSettingsHandler.HasValidSettings())
            {
                manualModeThisTime = ClientSettingsHandler.ConfigObject.ManualMode;
            }

            if (manualModeThisTime == 0)
            {
                return false;
            }

            if (updateInfo)
            {
                UpdateManualModeInfo();
                return true;
            }

            return true;
        }

        /// <summary>
        /// Reports whether today is a weekend day that the SendExceptions flags mark as an
        /// exception day, updating database info when asked. Friday and Saturday also set
        /// OPUSSMSSender's static IncludeSaturday and IncludeSunday flags. Monday to Thursday
        /// clears both flags. Sunday leaves them unchanged, so they persist until the next weekday
        /// call. Friday sets IncludeSunday only when the Saturday flag is also set.
        /// </summary>
        public bool DayExceptionNow(bool updateInfo)
        {
            bool retval = false;
            SendExceptions sendexeptionMode = (SendExceptions)ClientSettingsHandler.ConfigObject.SendExceptions;
            if (sendexeptionMode == SendExceptions.none)
            {
                retval = false;
            }
            else
            {
                switch (DateTime.Today.DayOfWeek)
                {
                    case DayOfWeek.Friday:
                        // Friday itself never counts as an exception day, so this branch always
                        // returns false after setting the flags.
                        if ((sendexeptionMode & SendExceptions.saturday) == SendExceptions.saturday)
                        {
                            //send saturday as well...
                            OPUSSMSSender.IncludeSaturday = true;
                            if ((sendexeptionMode & SendExceptions.sunday) == SendExceptions.sunday)
                            {
                                OPUSSMSSender.IncludeSunday = true;
                            }
                        }
                        retval = false;
                        break;

                    // Example: with only the Sunday flag set, Saturday returns false but sets
                    // IncludeSunday. With the Saturday flag set, it returns true and leaves the
                    // Include flags as they were.
                    case DayOfWeek.Saturday:
                        if ((sendexeptionMode & SendExceptions.saturday) == SendExceptions.saturday)
                        {
                            if (updateInfo)
                            {
                                UpdateDayExceptionInfo();
                            }
                            retval = true;
                        }
                        else
                        {
                            if ((sendexeptionMode & SendExceptions.sunday) == SendExceptions.sunday)
                            {
                                //send sunday as well...
                                OPUSSMSSender.IncludeSunday = true;
                            }
                            retval = false;
                        }
                        break;
                    case DayOfWeek.Sunday:
                        if ((sendexeptionMode & SendExceptions.sunday) == SendExceptions.sunday)
                        {
                            if (updateInfo)
                            {
                                UpdateDayExceptionInfo();
                            }
                            retval = true;
                        }
                        else
                        {
                            retval = false;
                        }
                        break;
                    default:
                        // #3124 Clear exceptions 
                        OPUSSMSSender.IncludeSaturday = false;
                        OPUSSMSSender.IncludeSunday = false;
                        //no special message...
                        retval = false;
                        break;
                }
            }
            return retval;
        }


        /// <summary>
        /// Reports whether the current local time falls inside the configured exception window,
        /// updating database info when asked. Both bounds are read as two-digit hour and two-digit
        /// minute at string positions 0 and 3, so "22:00" gives 22 and 0. A string shorter than
        /// five characters or with non-digits there throws. When from equals to, the wrap-around
        /// branch matches every time of day. Both bounds are inclusive.
        /// </summary>
        public bool TimeExceptionNow(bool updateInfo)
        {
            String fromHour;
            DateTime fromTime;
            String toHour;
            DateTime toTime;
            int fromhour = 0;
            int fromminute = 0;
            int toHour2 = 0;
            int toMinute = 0;


            if ((ClientSettingsHandler.ConfigObject.SendExceptions & (int) SendExceptions.timeInterval) == (int) SendExceptions.timeInterval)
            {
                fromHour = ClientSettingsHandler.ConfigObject.FromExceptionHour;
                toHour = ClientSettingsHandler.ConfigObject.ToExceptionHour;
                fromhour = Convert.ToInt32(fromHour.Substring(0, 2));
                fromminute = Convert.ToInt32(fromHour.Substring(3, 2));
                toHour2 = Convert.ToInt32(toHour.Substring(0, 2));
                toMinute = Convert.ToInt32(toHour.Substring(3, 2));
                
                // Only the time of day is used; the date part is a fixed placeholder.
                fromTime = new DateTime(1970, 1, 1, fromhour, fromminute, 0, 0);
                toTime = new DateTime(1970, 1, 1, toHour2, toMinute, 0, 0);

                TimeSpan fromExceptionTime = fromTime.TimeOfDay;
                TimeSpan toExceptionTime = toTime.TimeOfDay;

                TimeSpan timeNow = DateTime.Now.TimeOfDay;
                // The ORed tests, now >= from or now <= to, match a window that wraps past
                // midnight, such as 22:00 to 06:00. A window within one day, such as 01:00 to
                // 05:00, needs both.
                if (fromExceptionTime < toExceptionTime
                    ? (timeNow >= fromExceptionTime) && (timeNow <= toExceptionTime)
                    : (timeNow == fromExceptionTime) || (timeNow > fromExceptionTime) ||
                     (timeNow < toExceptionTime) || (timeNow == toExceptionTime))
                {
                    if (updateInfo)
                    {
                        UpdateTimeExceptionInfo();
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes an error entry to the event log under a fixed source. Any exception while writing
        /// is swallowed and reported as false, so callers can continue when logging is unavailable.
        /// </summary>
        public bool WriteEventLog(String errorMessage)
        {
            try
            {
                EventLog.Source = "OPUSSMSService";
                EventLog.WriteEntry(errorMessage, EventLogEntryType.Error);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates the ProcessTime in the SMSSettings table.  ProcessTime will be used to evaluate
        /// if the last Database Service is alive or not.
        /// </summary>
        private void SetProcessTime()
        {
            // Selects all the databases
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;
            // Writes SMSSettings.ProcessTime in every configured database. This is a different
            // table from the SMSService.ProcessTime that SetStartServiceInfo writes and
            // ProcessTimeOK reads.
            for (int i = 0; i < dbs.Count; i++)
            {
                // Creates a connectionstring using the given databasesetting
                String connString = OPUSSMSDataAccess.GetConnectionString(dbs[i]);

                String SQL = "Update SMSSettings set ProcessTime = '" + DateTime.Now.ToString("s") + "'";
                OPUSSMSDataAccess data = new OPUSSMSDataAccess();
                data.ExecuteSQL(connString, SQL);
            }
        }

        /// <summary>
        /// Updates the ProcessTime in the SMSSettings table.  ProcessTime will be used to evaluate
        /// if the last Database Service is alive or not.
        /// Updates only a given database.
        /// </summary>
        /// <param name="dbSetting"></param>
        private void SetProcessTime(DatabaseConfiguration dbSetting)
        {
                // The UPDATE has no WHERE clause, so every SMSSettings row in this database gets
                // the current local time.
                String connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);

                String SQL = "Update SMSSettings set ProcessTime = '" + DateTime.Now.ToString("s") + "'";
                OPUSSMSDataAccess data = new OPUSSMSDataAccess();
                data.ExecuteSQL(connString, SQL);
        }

        // Updates delivery status in sms table.
        public int UpdateDeliveryStatus(string creationTimestamp, string deliveryStatus, string connectionString)
        {
            // Convert.ToInt64 throws on a null-free non-numeric timestamp, before any database
            // access. The value is matched against SMS.ExternalID.
            long CreationTimestamp = Convert.ToInt64(creationTimestamp);
            short DeliveryStatus = -1;
            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            int retVal = 0;
            // Matching is case-insensitive through ToUpper. For example, "delivered" maps to 4,
            // and any unrecognised text, including an empty string, maps to 1.
            switch (deliveryStatus.ToUpper())
            {
                case "FAILED":		//failed to send sms					
                    DeliveryStatus = 2;
                    break;
                case "DELIVERED":	//delivered to mobile phone				
                    DeliveryStatus = 4;
                    break;
                case "EXPIRED":		//Expired on source C-logic           
                    DeliveryStatus = 8;
                    break;
                default:			//Unknown							
                    DeliveryStatus = 1;
                    break;
            }
            String sqlToRun = "";

            //do not update if table is not updated.
            sqlToRun = "select sc.name from syscolumns sc join sysobjects so on sc.id = so.id where so.name = 'SMS' and sc.name = 'DeliveryStatus'";
            // The status is written only when the SMS table has a DeliveryStatus column. Otherwise
            // nothing is updated and 0 is returned.
            if (data.GetSingleData(connectionString, sqlToRun).ToString() == "DeliveryStatus")
            {
                sqlToRun = "Update SMS set DeliveryStatus = " + 
                        DeliveryStatus.ToString() +
                        " where ExternalID = " + CreationTimestamp.ToString();
                retVal = data.ExecuteSQL(connectionString, sqlToRun);
            }
            return retVal;
        }
        /// <summary>
        /// Stores the count on every SMSSettings row of the given database. No WHERE clause is
        /// used.
        /// </summary>
        private void UpdateNoOfSMSToSend(int numberOfSMS, DatabaseConfiguration dbSetting)
        {
                String connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);

                String SQL = "Update SMSSettings set NoOfSMSToSend = " + numberOfSMS.ToString();
                OPUSSMSDataAccess data = new OPUSSMSDataAccess();
                data.ExecuteSQL(connString, SQL);
        }

        /// <summary>
        /// Sets HasSmsToSend to true at the first database with any pending message, skipping the
        /// rest. It is set to false only after every database reported 0. A database whose count
        /// throws stops the scan with that exception.
        /// </summary>
        private void WriteSMStoSendToConfigObject()
        {
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;
            foreach (DatabaseConfiguration dbSetting in dbs)
            {
                if (GetNumSMStoSend(dbSetting) > 0)
                {
                    ClientSettingsHandler.ConfigObject.HasSmsToSend = true;
                    return;
                }
            }

            // #4026 
            ClientSettingsHandler.ConfigObject.HasSmsToSend = false;
        }

        /// <summary>
        /// Sums pending messages over all configured databases. A database whose count throws
        /// contributes 0 and is added to dbFailed instead. Example: counts 2, an exception and 5
        /// return 7, with the second database in dbFailed. An empty database list returns 0.
        /// </summary>
        public int GetNumSMStoSend(out List<DatabaseConfiguration> dbFailed)
        {
            dbFailed = new List<DatabaseConfiguration>();

            // Selects all the databases
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;

            int numberOfSMStoSend = 0;
            foreach (DatabaseConfiguration dbSetting in dbs)
            {
                try
                {
                    int SmsToSend = GetNumSMStoSend(dbSetting); 
                    numberOfSMStoSend += SmsToSend;
                    
                }
                catch
                {
                    dbFailed.Add(dbSetting);
                }
            }
            return numberOfSMStoSend;
        }

        private int GetNumSMStoSend(DatabaseConfiguration dbSetting)
        {
            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            String connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            // BETWEEN is inclusive at both ends, so a message whose Scheduled or Expire equals
            // "now" is counted. "Now" comes from CreateGetDateSql and may be an offset UTC time
            // rather than server local time.
            String SQL = "SELECT COUNT(*) FROM SMS WHERE Status IN (1,32) AND " + CreateGetDateSql() + " BETWEEN Scheduled AND Expire";
            int numSMStoSend = (int)data.GetSingleData(connString, SQL);
            return numSMStoSend;
        }


        /// <summary>
        /// True when SMSService holds at least one row. Callers use this to choose between updating
        /// and inserting, and to skip databases that were never initialised.
        /// </summary>
        private bool CheckSMSServiceInfoExists(DatabaseConfiguration dbSetting)
        {
            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            String connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            String SQL = "Select count(*) from SMSService";
            int cnt = (int)data.GetSingleData(connString, SQL);
            if (cnt == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Priority is manual, then any exception, then automatic. Because || short-circuits,
        /// DayExceptionNow runs only when the time window does not match, so the weekend flags on
        /// OPUSSMSSender are left untouched in that case.
        /// </summary>
        private int GetSMSMode()
        {
            // first check manual mode
            if (ManualModeNow(false))
            {
                return (int)SMSMode.Manual;
            }

            // then check exceptions
            if (TimeExceptionNow(false) || DayExceptionNow(false))
            {
                return (int)SMSMode.OSA;
            }

            // then default
            return (int)SMSMode.Auto;
        }

        /// <summary>
        /// Resets all five outputs to "no pause" and midnight placeholders, then fills them from
        /// the SendExceptions bit flags. The time-interval flag turns on night pause and parses the
        /// same "HH:mm" strings as TimeExceptionNow, with the same exceptions on malformed input.
        /// The Saturday and Sunday flags are independent of it.
        /// </summary>
        private void GetExceptionInfo(ref bool pauseOnSaturday,
                                            ref bool pauseOnSunday,
                                            ref bool pauseAtNight,
                                            ref DateTime pauseFromTime,
                                            ref DateTime pauseTomTime)
        {
            // read general settings
            pauseOnSaturday = false;
            pauseOnSunday = false;
            pauseAtNight = false;
            pauseFromTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            pauseTomTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            // check exceptions
            int sendexeptionMode = ClientSettingsHandler.ConfigObject.SendExceptions; 
            if ((sendexeptionMode & (int)SendExceptions.timeInterval) == (int)SendExceptions.timeInterval)
            {
                pauseAtNight = true;
                String fromHour = ClientSettingsHandler.ConfigObject.FromExceptionHour;
                String toHour = ClientSettingsHandler.ConfigObject.ToExceptionHour;
                int fromhour = Convert.ToInt32(fromHour.Substring(0, 2));
                int fromminute = Convert.ToInt32(fromHour.Substring(3, 2));
                int toHour2 = Convert.ToInt32(toHour.Substring(0, 2));
                int toMinute = Convert.ToInt32(toHour.Substring(3, 2));
                pauseFromTime = new DateTime(1970, 1, 1, fromhour, fromminute, 0, 0);
                pauseTomTime = new DateTime(1970, 1, 1, toHour2, toMinute, 0, 0);
            }
            if ((sendexeptionMode & (int)SendExceptions.saturday) == (int)SendExceptions.saturday)
            {
                pauseOnSaturday = true;
            }
            if ((sendexeptionMode & (int)SendExceptions.sunday) == (int)SendExceptions.sunday)
            {
                pauseOnSunday = true;
            }
        }

        /// <summary>
        /// Checks that each database with an SMSService row names this machine as its ComputerName.
        /// It returns false at the first mismatch. Databases without a row are ignored, and an
        /// empty database list returns true. The comparison is case-sensitive.
        /// </summary>
        public bool ComputerNameOK()
        {
            String computerName = SystemInformation.ComputerName;
            String registeredComputerName = "";
            // Selects all the databases
            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;
            for (int i = 0; i < dbs.Count; i++)
            {
                DatabaseConfiguration dbSetting = dbs[i];
                String connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                if (CheckSMSServiceInfoExists(dbSetting))
                {
                    String SQL = "Select ComputerName from SMSService";
                    registeredComputerName = (String)data.GetSingleData(connString, SQL);
                    if (computerName != registeredComputerName)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false as soon as any database's SMSService.ProcessTime lies less than one minute
        /// before now, or in the future. Otherwise it returns true. Example: a stamp 30 seconds old
        /// gives 0.5 and fails, while a stamp 3 minutes old gives 3 and passes. Databases without a
        /// row are skipped.
        /// </summary>
        public bool ProcessTimeOK()
        {
            OPUSSMSDataAccess data = new OPUSSMSDataAccess();
            String connString = "";
            String SQL = "";
            List<DatabaseConfiguration> dbs = ClientSettingsHandler.ConfigObject.DatabasList;
            for (int i = 0; i < dbs.Count; i++)
            {
                DatabaseConfiguration dbSetting = dbs[i];
                connString = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                if (CheckSMSServiceInfoExists(dbSetting))
                {
                    SQL = "Select ProcessTime from SMSService";
                    // The cast requires the column to come back as a DateTime. A NULL or a text
                    // value throws here.
                    DateTime dt = (DateTime)data.GetSingleData(connString, SQL);
                    if (DateDiff("m", DateTime.Now, dt) < 1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns startDate minus endDate in the unit named by the case-insensitive code. The
        /// codes are "m" for minutes, "s" for seconds, "t" for ticks and "mm" for milliseconds; any
        /// other code gives days. "yyyy" and "q" are derived from days divided by 365, and "q" is
        /// further divided by 4. Example: start 10:05:30, end 10:03:00 with "m" gives 2.5. Any
        /// exception gives -1.
        /// </summary>
        private double DateDiff(string howtocompare, System.DateTime startDate, System.DateTime endDate)
        {
            double diff = 0;

            try
            {

                TimeSpan TS = new System.TimeSpan(startDate.Ticks - endDate.Ticks);
                switch (howtocompare.ToLower())
                {
                    case "m":
                        diff = TS.TotalMinutes;
                        break;
                    case "s":
                        diff = TS.TotalSeconds;
                        break;
                    case "t":
                        diff = Convert.ToDouble(TS.Ticks);
                        break;
                    case "mm":
                        diff = TS.TotalMilliseconds;
                        break;
                    case "yyyy":
                        diff = TS.TotalDays / 365;
                        break;
                    case "q":
                        diff = Convert.ToDouble((TS.TotalDays / 365) / 4);
                        break;
                    default:
                        diff = TS.TotalDays;
                        break;

                }
            }
            catch
            {
                diff = -1;
            }

            return diff;
        }


        /// <summary>
        /// Reads the product version of the service executable in the application's startup folder.
        /// It returns major.minor.build, dropping the revision part, or "0.0.0" if the version info
        /// cannot be read.
        /// </summary>
        public string GetServiceVersionFromFile()
        {
            System.Diagnostics.FileVersionInfo myFileVersionInfo;
            try
            {
                myFileVersionInfo = FileVersionInfo.GetVersionInfo(Application.StartupPath + @"\OPUSSMSService.exe");
            }
            catch
            {
                return "0.0.0";
            }

            return string.Format("{0}.{1}.{2}", myFileVersionInfo.ProductMajorPart,
                myFileVersionInfo.ProductMinorPart,
                myFileVersionInfo.ProductBuildPart);
        }

        #region Debug logging

        /// <summary>
        /// Starts debug logging.
        /// </summary>
        public static void EnableDebugLog()
        {
            _debugLog = true;
        }

        /// <summary>
        /// Writes a log line to the debug log file.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public static void DebugLogToFile(string message)
        {
            // Logging is a no-op until EnableDebugLog has been called.
            if (!_debugLog)
                return;

            try
            {
                // The directory is created on demand before appending. Each message becomes one
                // line, and all file errors are swallowed so logging never interrupts the caller.
                var logFilePath = @"C:\opuslogfiles\SMSServiceClient.log";
                var dirName = Path.GetDirectoryName(logFilePath);

                if (!Directory.Exists(dirName))
                {
                    Directory.CreateDirectory(dirName);
                }
                
                File.AppendAllText(logFilePath, message + Environment.NewLine);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        #endregion
    }

    /// <summary>
    /// Value type holding the fields of one send response: the error and message labels, a
    /// timestamp, the send time, the message text and a phone number. It has plain get/set
    /// properties and no logic.
    /// </summary>
    internal struct Response
    {
        private Int64 timestamp;
        private DateTime senddatetime;
        private String errorlabel;
        private String messagelabel;
        private String messagetext;
        private String validmsisdn;
        internal String ErrorLabel
        {
            get { return errorlabel; }
            set { errorlabel = value; }
        }
        internal String MessageLabel
        {
            get { return messagelabel; }
            set { messagelabel = value; }
        }
        internal Int64 Timestamp
        {
            get { return timestamp; }
            set { timestamp = value; }
        }
        internal DateTime SendDatetime
        {
            get { return senddatetime; }
            set { senddatetime = value; }
        }
        internal String MessageText
        {
            get { return messagetext; }
            set { messagetext = value; }
        }
        internal String ValidMsisdn
        {
            get { return validmsisdn; }
            set { validmsisdn = value; }
        }
    }

    /// <summary>
    /// Value type identifying a database by key, server and name. FullName joins server and
    /// database with a dot, so server "SRV1" and database "Sms" give "SRV1.Sms". A default instance
    /// has null fields and formats as ".".
    /// </summary>
    internal struct DatabaseSetting
    {
        private String key;
        private String server;
        private String database;
        public String Key
        {
            get { return key; }
            set { key = value; }
        }
        public String Server
        {
            get { return server; }
            set { server = value; }
        }
        public String Database
        {
            get { return database; }
            set { database = value; }
        }
        public string FullName
        {
            get { return String.Format("{0}.{1}", server, database); }
        }
    }

    /// <summary>
    /// Value type holding connection details for an external link: URL, port, user name and
    /// password. The port is kept as a string, and all values are plain get/set properties with no
    /// validation.
    /// </summary>
    internal struct VismaLinkSettings
    {
        private String url;
        private String port;
        private String user;
        private String password;

        public String URL
        {
            get { return url; }
            set { url = value; }
        }

        public String Port
        {
            get { return port; }
            set { port = value; }

        }

        public String User
        {
            get { return user; }
            set { user = value; }
        }

        public String Password
        {
            get { return password; }
            set { password = value; }
        }
    }
}
