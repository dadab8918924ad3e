using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using SyteTra.Settings;
using System.Windows.Forms;

namespace RALLAVIK.SMSService
{
    public class GeneralFunctions
    {
        private static EventLog EventLog = new EventLog();
        private static bool _debugLog;
        private static int _timeZoneOffset;

        public GeneralFunctions()
        {

        }


        ///<summary>
        /// Creates A SQL For Getting Current Datetime
        ///</summary>
        ///<returns>The SQL</returns>
        public string CreateGetDateSql()
        {
            // Returns the SQL expression for "now" that queries embed. It also stores the offset
            // in _timeZoneOffset, so GetLocalNow only matches this expression after this method
            // has run at least once. Before that, GetLocalNow uses an offset of 0, which is plain
            // UTC.
            if (SettingsHandler.ConfigObject.IsSmsForV8)
            {
                int localOffs = SettingsHandler.ConfigObject.TimeZoneOffset;
                if (SettingsHandler.ConfigObject.AdjustForDST)
                { // call for DST schema 2009
                    // localUTC is local standard time, without DST, and both DST boundaries below
                    // are compared against it.
                    DateTime localUTC = DateTime.UtcNow.AddHours(localOffs);
                    DateTime dtFirstSun = new DateTime(1900, 1, 7); // Start of US cyle
                    DateTime dtMar = new DateTime(localUTC.Year, 3, 31);
                    DateTime dtNov = new DateTime(localUTC.Year, 10, 31);
                    // dtFirstSun is a Sunday and earlier than dtMar, so this value lies between -6
                    // and 0. C# % keeps the sign of the dividend. Adding it steps back to the last
                    // Sunday on or before 31 March. For example, if 31 March is a Wednesday the
                    // value is -3, which lands on Sunday 28 March.
                    double dblDaysadjMar = ((dtFirstSun - dtMar).TotalDays % 7);
                    // The same step for 31 October gives the last Sunday of October.
                    double dblDaysadjNov = ((dtFirstSun - dtNov).TotalDays % 7);
                    // DST starts at 02:00 on that Sunday and ends at 02:00 on the October Sunday.
                    // Both boundaries count as inside the DST period.
                    DateTime dtDSTStart = dtMar.AddDays(dblDaysadjMar).AddHours(2);
                    DateTime dtDSTEnd = dtNov.AddDays(dblDaysadjNov).AddHours(2);
                    if (localUTC >= dtDSTStart && localUTC <= dtDSTEnd)
                        localOffs++;
                }
                // The offset is static and shared by every instance, so the last call from any
                // instance decides what GetLocalNow returns.
                _timeZoneOffset = localOffs;
                // The offset is concatenated as an integer into the SQL text. For an offset of 1
                // plus DST, this gives "DATEADD(HOUR, 2, GETUTCDATE())".
                return "DATEADD(HOUR, " + localOffs + ", GETUTCDATE())";
            }
            return "GETDATE()";
        }
        /// <summary>
        /// This must follow the same rule as CreateGetDateSql, so that times written from C# line
        /// up with times the database computes.
        /// </summary>
        public DateTime GetLocalNow()
        {
            if (SettingsHandler.ConfigObject.IsSmsForV8)
            {
                return DateTime.UtcNow.AddHours(_timeZoneOffset);
            }
            return DateTime.Now;
        }
        /// <summary>
        /// The first count covers every database. HasSmsToSend is refreshed from it, and cleared
        /// when that total is zero.
        /// </summary>
        public bool UpdateManualModeInfo()
        {
            int noOfSMSToSend = GetNumSMStoSend();
            if (noOfSMSToSend > 0)
            {
                WriteSMStoSendToConfigObject();
            }
            else
            {
                SettingsHandler.ConfigObject.HasSmsToSend = false;
            }
            List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> dblist = SettingsHandler.ConfigObject.DatabasList;

            for (int i = 0; i < dblist.Count; i++)
            {
                RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration currentDBSetting = dblist[i];
                // A status row is written only where one already exists here. SetStartServiceInfo
                // can also insert a row, but this caller never needs it to.
                if (CheckSMSServiceInfoExists(currentDBSetting))
                {
                    SetStartServiceInfo(currentDBSetting);
                    noOfSMSToSend = GetNumSMStoSend(currentDBSetting);
                    UpdateNoOfSMSToSend(noOfSMSToSend, currentDBSetting);
                    SetEndProcessTime(currentDBSetting);
                }
                // SMSSettings.ProcessTime is stamped for every database, even one without an
                // SMSService row.
                SetProcessTime(currentDBSetting);
            }
            return true;

        }


        ///<summary>Updates Service  information when an exception has occurred.</summary>
        private bool UpdateTimeExceptionInfo()
        {
            List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> dblist = SettingsHandler.ConfigObject.DatabasList;

            for (int i = 0; i < dblist.Count; i++)
            {
                RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration currentDBSetting = dblist[i];
                if (CheckSMSServiceInfoExists(currentDBSetting))
                {
                    SetStartServiceInfo(currentDBSetting);
                    SetEndProcessTime(currentDBSetting);
                }
                SetProcessTime(currentDBSetting);
            }
            return true;

        }



        ///<summary>Updates Service  information when an exception has occurred.</summary>
        private bool UpdateDayExceptionInfo()
        {
            return UpdateTimeExceptionInfo();
        }


        ///<summary>Updates SMSService page with Start-information.</summary>
        public void SetStartServiceInfo(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {

            // GetSMSMode calls the mode checks with updateInfo false. Passing true would call back
            // into this method and recurse.
            int smsMode = GetSMSMode();
            string computerName = SystemInformation.ComputerName;
            int pollingInterval = SettingsHandler.ConfigObject.PollingInterval;
            bool isInTestMode = SettingsHandler.ConfigObject.IsInTestMode;
            bool pauseOnSat = false;
            bool pauseOnSun = false;
            bool pauseAtNight = false;
            DateTime pauseFromTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime pauseTomTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            string serviceVersion = GetServiceVersionFromFile();

            string pauseFromHour = "";
            string pauseFromMinutes = "";
            string pauseToHour = "";
            string pauseToMinutes = "";


            string dbconnection = "";
            string sqlCommandString = "";

            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();

            GetExceptionInfo(ref pauseOnSat, ref pauseOnSun, ref pauseAtNight, ref pauseFromTime, ref pauseTomTime);
            // The hour and minute strings are filled when night pause is on. Otherwise they stay
            // empty.
            if (pauseAtNight)
            {
                pauseFromHour = pauseFromTime.Hour.ToString("00");
                pauseFromMinutes = pauseFromTime.Minute.ToString("00");
                pauseToHour = pauseTomTime.Hour.ToString("00");
                pauseToMinutes = pauseTomTime.Minute.ToString("00");
            }

            int iIsInTestMode = 0;
            int iPauseOnSat = 0;
            int iPauseOnSun = 0;
            int iPauseAtNight = 0;

            if (isInTestMode)
            {
                iIsInTestMode = 1;
            }
            if (pauseOnSat)
            {
                iPauseOnSat = 1;
            }
            if (pauseOnSun)
            {
                iPauseOnSun = 1;
            }
            if (pauseAtNight)
            {
                iPauseAtNight = 1;
            }


            if (CheckSMSServiceInfoExists(dbSetting))
            {
                dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                // The "s" format gives a sortable ISO-style local timestamp without a zone, such
                // as 2000-01-02T03:04:05. The computer name has its quotes doubled so it stays
                // inside the SQL string literal. The other values are numbers or flags converted
                // to 0 or 1.
                sqlCommandString = "Update SMSService  SET ProcessTime =  '" + GetLocalNow().ToString("s") + "', SMSMode = " + smsMode +
                ", IsInTestMode = " + iIsInTestMode + ", ComputerName = '" + computerName.Replace("'", "''") + "', PollingInterval = " + pollingInterval +
                ", PauseOnSat = " + iPauseOnSat + ", PauseOnSun = " + iPauseOnSun + ", PauseAtNight = " + iPauseAtNight + ",";

                // The pause times are written as "HH:mm" only when night pause is on. Otherwise
                // they are written as empty strings.
                if (pauseAtNight)
                {
                    sqlCommandString = sqlCommandString + " PauseFromTime = '" + pauseFromHour + ":" + pauseFromMinutes + "', " +
                        "PauseToTime = '" + pauseToHour + ":" + pauseToMinutes + "', Version = '" + serviceVersion + "'";
                }
                else
                {
                    sqlCommandString = sqlCommandString + " PauseFromTime = '', PauseToTime = '', Version = '" + serviceVersion + "'";
                }

                smsData.ExecuteSQL(dbconnection, sqlCommandString);
            }
            else
            {
                dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                sqlCommandString = "INSERT INTO SMSService (SMSServiceID, ProcessTime, SMSMode, IsInTestMode, ComputerName, PollingInterval, PauseOnSat, " +
                "PauseOnSun, PauseAtNight, PauseFromTime, PauseToTime, Version)  VALUES (1,'" + GetLocalNow().ToString("s") + "'," + smsMode +
                "," + iIsInTestMode + ",'" + computerName.Replace("'", "''") + "'," + pollingInterval + "," + iPauseOnSat + "," + iPauseOnSun + "," + iPauseAtNight + ",";
                if (pauseAtNight)
                {
                    sqlCommandString = sqlCommandString + "'" + pauseFromHour + ":" + pauseFromMinutes + "'," +
                    "'" + pauseToHour + ":" + pauseToMinutes + "','" + serviceVersion + "')";
                }
                else
                {
                    sqlCommandString = sqlCommandString + "'','','" + serviceVersion + "')";
                }

                smsData.ExecuteSQL(dbconnection, sqlCommandString);
            }



        }


        ///<summary>Updates SMSService page with Endtime-information.</summary>
        public void SetEndProcessTime(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {
            // Nothing is written when the table has no row, because only the start info creates
            // that row.
            if (CheckSMSServiceInfoExists(dbSetting) == false)
                return;

            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            string sqlCommandString = "Update SMSService set EndProcessTime = '" + GetLocalNow().ToString("s") + "'";
            smsData.ExecuteSQL(dbconnection, sqlCommandString);
        }


        ///<summary>Checks if service is in Manual Mode.In that case Service  information is updated accordingly and true is returned.</summary>
        public bool ManualModeNow(bool updateInfo)
        {


            if (SettingsHandler.ConfigObject.ManualMode == 0)
            {
                return false;
            }
            else
            {
                if (updateInfo)
                {
                    UpdateManualModeInfo();
                    return true;
                }
                else
                {
                    return true;
                }
            }
        }

        ///<summary>Checks if service is not sending during day exception(s).In that case true is returned and if updateInfo = true, Service  information is updated.</summary>
        public bool DayExceptionNow(bool updateInfo)
        {

            // OPUSSMSSender.IncludeSaturday and IncludeSunday are static and are reset on every
            // call, even when no day pause is set up. On Friday they report whether the coming
            // weekend days are paused. On a Saturday that is not itself paused, IncludeSunday
            // reports whether Sunday is paused.
            bool isDayException = false;
            SendExceptions sendExceptions;
            OPUSSMSSender.IncludeSaturday = false;
            OPUSSMSSender.IncludeSunday = false;

            // SendExceptions is a set of flags. GetExceptionInfo reads bit 1 as the night pause,
            // bit 2 as Saturday and bit 4 as Sunday.
            sendExceptions = (SendExceptions)SettingsHandler.ConfigObject.SendExceptions;
            if (sendExceptions == SendExceptions.none)
            {
                //No day exception is defined
                return false;
            }

            switch (GetLocalNow().DayOfWeek)
            {
                case DayOfWeek.Friday:
                    {
                        //Friday must check for if saturday is included in exception.
                        if ((sendExceptions & SendExceptions.saturday) == SendExceptions.saturday)
                        {
                            OPUSSMSSender.IncludeSaturday = true;
                            if ((sendExceptions & SendExceptions.sunday) == SendExceptions.sunday)
                            {
                                OPUSSMSSender.IncludeSunday = true;
                            }

                        }
                        break;
                    }

                case DayOfWeek.Saturday:
                    {
                        //Must check for sunday as well. Sunday is also counted as exception making service not sending
                        if ((sendExceptions & SendExceptions.saturday) == SendExceptions.saturday)
                        {
                            if (updateInfo)
                            {
                                UpdateDayExceptionInfo();
                            }

                            isDayException = true;
                        }
                        else
                        {
                            if ((sendExceptions & SendExceptions.sunday) == SendExceptions.sunday)
                            {
                                OPUSSMSSender.IncludeSunday = true;
                            }
                        }


                        break;
                    }

                case DayOfWeek.Sunday:
                    {
                        //Sunday counted as exception makes service not sending
                        if ((sendExceptions & SendExceptions.sunday) == SendExceptions.sunday)
                        {
                            if (updateInfo)
                            {
                                UpdateDayExceptionInfo();
                            }

                            isDayException = true;
                        }

                        break;
                    }

            }

            return isDayException;
        }

        ///<summary>Checks if service is not sending during time exception(s).If true is returned Service information is updated.</summary>
        public bool TimeExceptionNow(bool updateInfo)
        {
            // Values are expected in the form "HH:mm". Substring and Convert.ToInt32 throw if the
            // text is shorter or not numeric.
            string exceptionToHour = "07:00";

            int exceptionFromHourHour = 0;
            int exceptionFromHourMinute = 0;
            int exceptionToHourHour = 0;
            int exceptionToHourMinute = 0;



            // Bit 1 of SendExceptions turns on the night pause.
            if ((SettingsHandler.ConfigObject.SendExceptions & (int)SendExceptions.timeInterval) == (int)SendExceptions.timeInterval)
            {
                string exceptionFromHour = SettingsHandler.ConfigObject.FromExceptionHour;
                exceptionToHour = SettingsHandler.ConfigObject.ToExceptionHour;
                exceptionFromHourHour = Convert.ToInt32(exceptionFromHour.Substring(0, 2));
                exceptionToHourHour = Convert.ToInt32(exceptionToHour.Substring(0, 2));
                exceptionFromHourMinute = Convert.ToInt32(exceptionFromHour.Substring(3, 2));
                exceptionToHourMinute = Convert.ToInt32(exceptionToHour.Substring(3, 2));


                TimeSpan exceptionFromHourTimeSpan = new DateTime(1970, 1, 1, exceptionFromHourHour, exceptionFromHourMinute, 0, 0).TimeOfDay;
                TimeSpan exceptionToHourTimeSpan = new DateTime(1970, 1, 1, exceptionToHourHour, exceptionToHourMinute, 0, 0).TimeOfDay;
                TimeSpan now = GetLocalNow().TimeOfDay;
                // A window that wraps past midnight is now >= from OR now <= to: with 22:00 to
                // 07:00, 23:30 passes the first check and 06:00 the second. A window within one
                // day, such as 01:00 to 05:00, needs both. Both ends count as inside the window.
                if (exceptionFromHourTimeSpan < exceptionToHourTimeSpan
                    ? now >= exceptionFromHourTimeSpan && now <= exceptionToHourTimeSpan
                    : now == exceptionFromHourTimeSpan || now > exceptionFromHourTimeSpan || now < exceptionToHourTimeSpan || now == exceptionToHourTimeSpan)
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

            return false;
        }

        ///<summary>Writes Windows Event log entry.</summary>
        ///<returns>True on success and false on failure</returns>
        public bool WriteEventLog(string errorMessage)
        {
            // The source is set before each write. A failure, such as a source that cannot be
            // used, is reported only by the false return value.
            try
            {
                EventLog.Source = "SyteTra";
                EventLog.WriteEntry(errorMessage, EventLogEntryType.Error);
                return true;
            }
            catch
            {
                return false;
            }
        }

        ///<summary>Sets the processtime for the Service polling loop.</summary>
        private void SetProcessTime()
        {
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> dblist = SettingsHandler.ConfigObject.DatabasList;

            for (int i = 0; i < dblist.Count; i++)
            {
                string dbconnection = OPUSSMSDataAccess.GetConnectionString(dblist[i]);
                string sqlCommandString = "Update SMSSettings set ProcessTime = '" + GetLocalNow().ToString("s") + "'";
                smsData.ExecuteSQL(dbconnection, sqlCommandString);
            }
        }

        ///<summary>Sets the processtime for the Service polling loop.</summary>
        private void SetProcessTime(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {


            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            string sqlCommandString = "Update SMSSettings set ProcessTime = '" + GetLocalNow().ToString("s") + "'";
            smsData.ExecuteSQL(dbconnection, sqlCommandString);

        }

        ///<summary>Updates Delivery status in table SMS. As primary key in table SMS is (Creationtimestamp, SMSSupplierID) these are used in the where-clause.but also Status must be filtered on.</summary>
        ///<remarks>
        ///Valid deliveryStatusInfo = Failed, Delivered, Expired all other values are catched and Last error information is updated to.
        ///The statusnumbers correspond like this:
        ///Failed = 2
        ///Delivered = 4
        ///Expired = 8
        ///OtherError = 1
        ///</remarks>
        public void UpdateDeliveryStatus(string creationTimestamp, int smsSupplierId, string deliveryStatusInfo, string connectionString)
        {


            // The creation timestamp arrives as text and must parse as a 64-bit integer, otherwise
            // this throws before any update. The status text is matched without regard to case.
            long lCreationtimeStamp = Convert.ToInt64(creationTimestamp);
            short iNewstatus = -1;
            switch (deliveryStatusInfo.ToUpper())
            {
                case "FAILED":
                    iNewstatus = 2;
                    break;

                case "DELIVERED":
                    iNewstatus = 4;
                    break;
                case "EXPIRED":
                    iNewstatus = 8;
                    break;
                // Any status text not listed above becomes 1.
                default:
                    iNewstatus = 1;
                    break;
            }
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            smsData.UpdateDeliveryStatus(lCreationtimeStamp, smsSupplierId, iNewstatus, connectionString);

        }

        ///<summary>Updates the number of sms to send for the current pollingmode (manual,free pause,day pause or time pause).</summary>
        private void UpdateNoOfSMSToSend(int numberOfSMS, RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {

            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            string sqlCommandString = "Update SMSSettings set NoOfSMSToSend = " + numberOfSMS;
            smsData.ExecuteSQL(dbconnection, sqlCommandString);

        }

        ///<summary>Writes true or false to configobject, depending of wether there is sms to send or not.</summary>
        ///<remarks>The purpose is to enable a better select and detection of DB-Exceptions caused by datalocks</remarks>
        private void WriteSMStoSendToConfigObject()
        {
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();

            List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> dblist = SettingsHandler.ConfigObject.DatabasList;

            // The flag is cleared first and then set at the first database with pending messages,
            // so later databases are not queried.
            SettingsHandler.ConfigObject.HasSmsToSend = false;
            for (int i = 0; i < dblist.Count; i++)
            {
                string dbconnection = OPUSSMSDataAccess.GetConnectionString(dblist[i]);
                // Statuses 1 and 32 count as waiting to be sent. BETWEEN includes both Scheduled
                // and Expire, and the current time is taken from the database-side expression.
                string sqlCommandString = "Select count(*) from SMS WHERE Status in (1,32) AND " + OPUSSMSDataAccess.GetDateSql + " BETWEEN Scheduled AND Expire";

                // The cast assumes count(*) comes back as a boxed int.
                int iNosms = (int)smsData.GetSingleData(dbconnection, sqlCommandString);
                if (iNosms > 0)
                {
                    SettingsHandler.ConfigObject.HasSmsToSend = true;
                    return;
                }

            }



        }

        ///<summary>Gets the number of sms in table SMS with status 1 or 32 and Scheduled <= Current Datetime
        ///<= expire date)</summary>
        ///<returns>Integer = number of sms to send.</returns>
        public int GetNumSMStoSend()
        {
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();

            List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> dblist = SettingsHandler.ConfigObject.DatabasList;
            int iTotalNosms = 0;
            for (int i = 0; i < dblist.Count; i++)
            {
                string dbconnection = OPUSSMSDataAccess.GetConnectionString(dblist[i]);
                string sqlCommandString = "Select count(*) from SMS WHERE Status in (1,32) AND " + OPUSSMSDataAccess.GetDateSql + " BETWEEN Scheduled AND Expire";

                // Only positive counts are added to the total.
                int iNosms = (int)smsData.GetSingleData(dbconnection, sqlCommandString);
                if (iNosms > 0)
                {
                    iTotalNosms = iTotalNosms + iNosms;
                }
            }

            return iTotalNosms;

        }

        ///<summary>Gets the number of sms in table SMS for one database setting. (with status 1 or 32 and Scheduled <= Current Datetime
        ///<= expire date)</summary>
        ///<returns>Integer = number of sms to send.</returns>
        private int GetNumSMStoSend(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            string sqlCommandString = "Select count(*) from SMS WHERE Status in (1,32) AND " + OPUSSMSDataAccess.GetDateSql + " BETWEEN Scheduled AND Expire";

            return (int)smsData.GetSingleData(dbconnection, sqlCommandString);

        }


        ///<summary>Check is the SMSService table is empty or contains a row</summary>
        ///<returns>True when row exist and false when not.</returns>
        ///<remarks>This information is used to determin if service information should be written by Insert or Update.</remarks>
        private bool CheckSMSServiceInfoExists(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();
            string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            string sqlCommandString = "Select count(*) from SMSService";
            // Any non-zero count means a row exists. The result chooses between INSERT and UPDATE
            // in SetStartServiceInfo.
            if ((int)smsData.GetSingleData(dbconnection, sqlCommandString) == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        ///<summary>Gets the current SMSmode</summary>
        ///<returns>The current smsmode as integer</returns>
        private int GetSMSMode()
        {
            // The modes in priority order are 3 for manual, 2 for a time or day pause, and 1 for
            // normal sending.
            if (ManualModeNow(false))
            {
                return (int)SMSMode.Manual;
            }
            else
            {

                if (TimeExceptionNow(false) || DayExceptionNow(false))
                {
                    return (int)SMSMode.OSA;
                }
                else
                {
                    return (int)SMSMode.Auto;
                }
            }
        }

        ///<summary>Gets the exception information (night, saturday and sunday pause) from configobject.</summary>
        private void GetExceptionInfo(ref bool pauseOnSaturday, ref bool pauseOnSunday, ref bool pauseAtNight, ref DateTime pauseFromTime, ref DateTime pauseTomTime)
        {
            // All outputs are reset first, so a caller always gets defaults: no pause, and times
            // of midnight on 1 January 1970.
            pauseOnSaturday = false;
            pauseOnSunday = false;
            pauseAtNight = false;
            pauseFromTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            pauseTomTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);


            int iSendExceptions = SettingsHandler.ConfigObject.SendExceptions;

            if ((iSendExceptions & (int)SendExceptions.timeInterval) == (int)SendExceptions.timeInterval)
            {
                //Night pause
                string exceptionToHour = "07:00";
                pauseAtNight = true;

                string exceptionFromHour = SettingsHandler.ConfigObject.FromExceptionHour;
                exceptionToHour = SettingsHandler.ConfigObject.ToExceptionHour;
                // Expects "HH:mm". The minutes are read from index 3, after the separator.
                int exceptionFromHourHour = Convert.ToInt32(exceptionFromHour.Substring(0, 2));
                int exceptionFromHourMinute = Convert.ToInt32(exceptionFromHour.Substring(3, 2));
                int exceptionToHourHour = Convert.ToInt32(exceptionToHour.Substring(0, 2));
                int exceptionToHourMinute = Convert.ToInt32(exceptionToHour.Substring(3, 2));
                pauseFromTime = new DateTime(1970, 1, 1, exceptionFromHourHour, exceptionFromHourMinute, 0, 0);
                pauseTomTime = new DateTime(1970, 1, 1, exceptionToHourHour, exceptionToHourMinute, 0, 0);
            }

            if ((iSendExceptions & (int)SendExceptions.saturday) == (int)SendExceptions.saturday)
            {

                pauseOnSaturday = true;
            }
            if ((iSendExceptions & (int)SendExceptions.sunday) == (int)SendExceptions.sunday)
            {

                pauseOnSunday = true;
            }
        }

        ///<summary>Checks if Computername written in Service table (SMSService) in SMSSETTINGS (the current working database) equals the current computer running the service.</summary>
        ///<returns>True when there is a match and false if no match</returns>
        public bool ComputerNameOK()
        {
            // The check returns false at the first database whose stored name differs. Databases
            // without a row, or whose query throws, are skipped and treated as a match.
            string serviceComputerName = SystemInformation.ComputerName;
            string computerName = "";
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();

            foreach (RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting in SettingsHandler.ConfigObject.DatabasList)
            {
                string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                try
                {
                    if (CheckSMSServiceInfoExists(dbSetting))
                    {
                        string sqlCommandString = "SELECT ComputerName FROM SMSService";
                        computerName = (string)smsData.GetSingleData(dbconnection, sqlCommandString);
                        if (serviceComputerName != computerName)
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    //No errorhandling here just continue and get errors else where;
                }
            }
            return true;
        }


        ///<summary>Checks DateTime written in Service table (SMSService) in SMSSETTINGS (the current working database) with Local datetime.</summary>
        ///<returns>False when difference is less than 1 min and true if difference is >= 1 min</returns>
        ///<remarks>It can not be depended on that computers running the bin-program are on the same local time as the program is running from. Therefore no provition look at the sql current date time when reading from the same database from many clients.</remarks>
        public bool ProcessTimeOK()
        {
            OPUSSMSDataAccess smsData = new OPUSSMSDataAccess();

            foreach (RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting in SettingsHandler.ConfigObject.DatabasList)
            {
                string dbconnection = OPUSSMSDataAccess.GetConnectionString(dbSetting);
                try
                {
                    if (CheckSMSServiceInfoExists(dbSetting))
                    {
                        string sqlCommandString = "SELECT ProcessTime FROM SMSService";
                        DateTime processTime = (DateTime)smsData.GetSingleData(dbconnection, sqlCommandString);
                        // DateDiff subtracts the second date from the first. A value under 1 means
                        // the stored ProcessTime is less than a minute old or lies in the future.
                        // For example, now 10:05:00 against a stored 10:04:30 gives 0.5, which
                        // returns false.
                        if (DateDiff("m", GetLocalNow(), processTime) < 1) // This means process time by Service have been change in db by configuration
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    //No errorhandling here just continue and get errors else where;
                }

            }
            return true;
        }




        ///<summary>A datetime function like the VB 6 function DateDiff</summary>
        ///<param name="howtocompare">Possible parameter values "m" = minute, "mm" = millisecond, "s" = seconds, "d" = days.</param>
        ///<returns>The number of corresponding unit of time as double.</returns>
        private double DateDiff(string howtocompare, DateTime startDate, DateTime endDate)
        {

            double diff = 0;

            try
            {
                // Subtracting ticks ignores DateTime.Kind, so both dates must be on the same
                // clock.
                TimeSpan TS = new TimeSpan(startDate.Ticks - endDate.Ticks);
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
                        diff = TS.TotalDays / 365 / 4;
                        break;
                    default:
                        diff = TS.TotalDays;
                        break;
                }
            }
            catch (Exception)
            {
                diff = -1;
                //Exception handling is further up in the chain.
            }
            return diff;
        }

        ///<summary>Gets the version of the service from file in AssemblyFileVersion attribute. The information is on form 0.0.0</summary>
        ///<returns>The version information as string</returns>
        public string GetServiceVersionFromFile()
        {
            System.Diagnostics.FileVersionInfo fvi;

            try
            {
                fvi = FileVersionInfo.GetVersionInfo(Application.StartupPath + "\\OPUSSMSService.exe");
            }
            catch
            {
                return "0.0.0";
            }
            return String.Format("{0}.{1}.{2}", fvi.ProductMajorPart, fvi.ProductMinorPart, fvi.ProductBuildPart);
        }

        public static void EnableDebugLog()
        {
            // The flag is static, so enabling it turns on file logging for the whole process.
            _debugLog = true;
        }

        /// <summary>
        /// Does nothing until EnableDebugLog has been called. Creating the folder or writing the
        /// file may fail, and any such error is swallowed so logging never stops the caller.
        /// </summary>
        public static void DebugLogToFile(string message)
        {
            if (!_debugLog)
                return;
            string path = @"C:\opuslogfiles\SMSService.log";

            try
            {
                string directory = Path.GetDirectoryName(path);

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                File.AppendAllText(path, message + Environment.NewLine);
            }
            catch (Exception)
            {}
        }



        /// <summary>
        /// Null and empty strings are returned unchanged. A negative maxLength on a non-empty
        /// string makes Substring throw.
        /// </summary>
        public static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) 
                return value;
            return value.Length <= maxLength ? value : value.Substring(0, maxLength); 
        }
    }

    /// <summary>
    /// A value type: copying a Response copies all its fields, so setting a property on a copy
    /// leaves the original unchanged.
    /// </summary>
    public struct Response
    {
        long timestamp;
        DateTime senddatetime;
        string errorlabel;
        string messagelabel;
        string messagetext;
        string validmsisdn;

        internal string ErrorLabel
        {
            set 
            {
                errorlabel = value;
            }
            get
            {
                return errorlabel; 
            }            
        }
        internal string MessageLabel
        {
            set
            {
                messagelabel = value;
            }
            get
            {
                return messagelabel; 
            } 
        }
        internal long Timestamp
        {
            set
            {
                timestamp = value;
            }
            get
            {
                return timestamp;
            }
        }
        internal DateTime SendDatetime
        {
            set
            {
                senddatetime = value;
            }
            get
            {
                return senddatetime;
            }
            
        }
        internal string MessageText
        {
            set 
            { 
                messagetext = value; 
            }
            get 
            { 
                return messagetext; 
            }
        }

        internal string ValidMsisdn
        {
            set
            {
                validmsisdn = value;
            }
            get
            {
                return validmsisdn;
            }
        }
    }
}
