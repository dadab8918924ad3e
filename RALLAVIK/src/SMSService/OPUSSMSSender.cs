/*
 * Runs one sending pass of an SMS service. For each configured database it reads pending messages,
 * sends them through an HTTPS gateway and records the outcome, then collects replies and account
 * status from the gateway. ProcessSMS() (with schedule and machine checks) and ProcessSMSManual()
 * (without them) walk the database list and call the per-database ProcessSMS. That method fetches
 * rows, decrypts each business's remote ID, sends, writes status back, stamps encrypted checksums,
 * marks expired and answered messages, and calls ProcessAccountInfo, which calls ProcessAnswers
 * and TestAccount once per remote ID. Static state is shared across a run: the answer timestamp
 * captured at the start, the weekend flags that choose the date range, and the process-wide
 * certificate policy set before each gateway call.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Data;
using RALLAVIK.SMSServiceClient;
using System.Collections.Generic;
using ClientSettings = RALLAVIK.SMSServiceClient.ClientSettings;
namespace RALLAVIK.SMSService
{
    class OPUSSMSSender
    {
        /// <summary>
        /// Created fresh at the start of ProcessSMS() and ProcessSMSManual() and set back to null
        /// in their finally blocks, so it holds nothing between runs.
        /// </summary>
        private static Dictionary<string, DataSet> AnswersDictionary;
        // The latest successful answer processing as it stood when the run began. Every database
        // of the run fetches its replies from there, though each one records a new time.
        private static long _answersFromTimestamp;
        /// <summary>
        /// Shared GeneralFunctions instance used for the machine, schedule and start/end
        /// bookkeeping calls in ProcessSMS(); TestAccount builds its own instance instead.
        /// </summary>
        public static GeneralFunctions General
        {
            get { return OPUSSMSSender._generalFunctions; }
        }
        public static object LockObject = new object();

        private static bool _includeSaturday = false;
        /// <summary>
        /// Read in the per-database ProcessSMS only together with IncludeSunday: with both set,
        /// messages dated one to two days ahead are fetched, while Saturday alone leaves the
        /// default selection.
        /// </summary>
        public static bool IncludeSaturday
        {
            get
            {
                return _includeSaturday;
            }
            set { _includeSaturday = value; }
        }
        private static bool _includeSunday = false;
        /// <summary>
        /// With only this flag set, messages for the next day are fetched; together with
        /// IncludeSaturday the selection widens to the range from tomorrow to the day after.
        /// </summary>
        public static bool IncludeSunday { get { return _includeSunday; } set { _includeSunday = value; } }
        private static bool _isRunning = false;
        public static bool IsRunning { get { return _isRunning; } set { _isRunning = value; } }

        private static GeneralFunctions _generalFunctions = new GeneralFunctions();

        #region Hanterar fel
        /// <summary>
        /// Formats the exception type, message and the exception's own Source into one text and
        /// writes it as an Error entry under the OPUSSMSService event source.
        /// </summary>
        public static void HandleError(Exception ex)
        {
            string strExceptionError = string.Format("Exception:\n{0}\nMessage:\n{1}", ex.GetType().ToString(), ex.Message);
            System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog();

            strExceptionError += "\nPosition: " + ex.Source;
            myEventLog.Source = "OPUSSMSService";
            myEventLog.WriteEntry(strExceptionError, System.Diagnostics.EventLogEntryType.Error);
        }

        /// <summary>
        /// Works like the other overload, but the caller names the position instead of relying on
        /// ex.Source; ProcessSMS() and ProcessSMSManual() pass their own method names here.
        /// </summary>
        public static void HandleError(Exception ex, string position)
        {
            string strExceptionError = string.Format("Exception:\n{0}\nMessage:\n{1}", ex.GetType().ToString(), ex.Message);
            strExceptionError += "\nPosition: " + position;
            System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog();

            myEventLog.Source = "OPUSSMSService";
            myEventLog.WriteEntry(strExceptionError, System.Diagnostics.EventLogEntryType.Error);
        }
        #endregion

        #region GW Test-tjänster
        /// <summary>
        /// Asks the gateway for the account state of one remote ID, also sending the service
        /// version read from file, and returns the parsed XML. ProcessAccountInfo expects either an
        /// "account" table (balance, fromDate, blocked) or a "result" table holding a message.
        /// </summary>
        internal static DataSet TestAccount(string remoteID)
        {
            // this code for srv credential security
            ServicePointManager.CertificatePolicy = new MyCertPolicy();
            string url = "https://sms-gateway.example/gateway/testaccount.jsp";

            WebClient myWebClient = new WebClient();
            GeneralFunctions gf = new GeneralFunctions();
            string strVersion =  gf.GetServiceVersionFromFile();

            myWebClient.QueryString.Add("remoteId", remoteID);
            myWebClient.QueryString.Add("version", strVersion);

            // OpenRead issues the GET with the query string built above; a network or HTTP error
            // throws here and reaches ProcessAccountInfo, which sets the exception's Source and
            // rethrows.
            Stream myStream = myWebClient.OpenRead(url);

            DataSet dsAccount = new DataSet();

            // XmlReadMode.Auto infers tables from the returned XML, so which tables exist depends
            // on the reply; callers check with Tables.Contains before reading.
            dsAccount.ReadXml(myStream, XmlReadMode.Auto);

            myStream.Close();

            return dsAccount;
        }

        /// <summary>
        /// Fetches replies for one remote ID from the given epoch-millisecond timestamp onward;
        /// getCollected is sent as the literal text "true" or "false". ProcessAnswers always passes
        /// true, and the parsed result may or may not contain a "reply" table.
        /// </summary>
        internal static DataSet GetAnswer(string remoteID, string timestamp, bool getCollected)
        {
            // this code for srv credential security
            ServicePointManager.CertificatePolicy = new MyCertPolicy();
            string url = "https://sms-gateway.example/gateway/getreplies.jsp";

            WebClient myWebClient = new WebClient();
             
            myWebClient.QueryString.Add("remoteId", remoteID);
            myWebClient.QueryString.Add("timestamp", timestamp);
            if (getCollected)
            {
                myWebClient.QueryString.Add("getCollected", "true");
            }
            else
            {
                myWebClient.QueryString.Add("getCollected", "false");
            }

            Stream myStream = myWebClient.OpenRead(url);

            DataSet dsResult = new DataSet();

            dsResult.ReadXml(myStream, XmlReadMode.Auto);

            myStream.Close();

            return dsResult;
        }
        // overload, returns all answers
        internal static DataSet GetAnswer(string remoteID)
        {
            // this code for srv credential security
            ServicePointManager.CertificatePolicy = new MyCertPolicy();
            string url = "https://sms-gateway.example/gateway/getreplies.jsp";

            WebClient myWebClient = new WebClient();

            // Only remoteId is sent, with no timestamp or getCollected, so the gateway's own
            // defaults decide which replies come back.
            myWebClient.QueryString.Add("remoteId", remoteID);

            Stream myStream = myWebClient.OpenRead(url);

            DataSet dsResult = new DataSet();

            dsResult.ReadXml(myStream, XmlReadMode.Auto);

            myStream.Close();

            return dsResult;
        }


        /// <summary>
        /// Builds a success Response without contacting the gateway: an empty error label, the
        /// current time as both timestamp and send time, fixed test texts, and the number echoed
        /// back as valid. ProcessSMS uses it in test mode, so rows still move to SENT.
        /// </summary>
        internal static Response SendSMSTEST(string remoteID, string msisdn, string SMSOriginator, string message)
        {
            Response rs = new Response();

            try
            {
                rs.ErrorLabel = "";
                rs.Timestamp = GetTimeStampFromTime(System.DateTime.Now);

                rs.SendDatetime = System.DateTime.Now;
                rs.MessageText = "(Test) The message has been sent";
                rs.MessageLabel = "(Test)MessageSent ";
                rs.ValidMsisdn = msisdn;
            }
            catch
            {
                rs.ErrorLabel = "Error";
            }

            return rs;
        }

        /// <summary>
        /// Sends one message and turns the gateway's response headers into a Response. Messages
        /// that need a reply go to the sendsms endpoint, whose timestamp header later becomes the
        /// row's ExternalID. Others go to sendmessage_action with the sender as SMSOriginator and
        /// take the local time as their send time.
        /// </summary>
        internal static Response SendSMS(string remoteID, string msisdn, string SMSOriginator, string message, bool requiresReply)
        {
            System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog();
            myEventLog.Source = "OPUSSMSService";

            // CertificatePolicy is a static setting, so assigning it here affects every later web
            // request in the process; each gateway method assigns it again before its call.
            ServicePointManager.CertificatePolicy = new MyCertPolicy();
            WebClient myWebClient = new WebClient();
            string url;

            if (requiresReply)
            {
                url = "https://sms-gateway.example/foreign/sendsms.jsp";
            }
            else
            {
                url = "https://sms-gateway.example/foreign/sendmessage_action.jsp";
                myWebClient.QueryString.Add("SMSOriginator", SMSOriginator);
            }

            // truncationmode=reject, the remote ID and the receiver are added for both endpoints.
            myWebClient.QueryString.Add("truncationmode", "reject");
            myWebClient.QueryString.Add("remoteId", remoteID);
            myWebClient.QueryString.Add("msisdn", msisdn);

            // The text is URL-encoded with the machine's default code page before it is put into
            // the query string.
            message = HttpUtility.UrlEncode(message, Encoding.Default);
            myWebClient.QueryString.Add("message", message);

            // The response body is discarded; the outcome is read only from the response headers.
            myWebClient.DownloadData(url);

            Response rs = new Response();
            // Any expected header that is missing makes Get return null and ToString throw
            // NullReferenceException, which switches to reading the errorlabel header. A non-empty
            // ErrorLabel tells ProcessSMS that the send failed.
            try
            {
                rs.ErrorLabel = "";
                if (requiresReply)
                {
                    // The timestamp header is parsed as a long; text that is not a number throws
                    // FormatException, which is not caught here and reaches the per-row catch in
                    // ProcessSMS, marking that row EXCEPTION.
                    rs.Timestamp = Convert.ToInt64(myWebClient.ResponseHeaders.Get("timestamp").ToString());
                    rs.SendDatetime = GetTimeFromTimeStamp(rs.Timestamp);
                }
                else
                {
                    rs.SendDatetime = System.DateTime.Now;
                }
                rs.MessageText = myWebClient.ResponseHeaders.Get("messagetext").ToString();
                rs.MessageLabel = myWebClient.ResponseHeaders.Get("messagelabel").ToString();
                rs.ValidMsisdn = myWebClient.ResponseHeaders.Get("validmsisdn").ToString();
            }
            catch (System.NullReferenceException)
            {
                // If the errorlabel header is absent as well, this line throws
                // NullReferenceException out of the method.
                rs.ErrorLabel = myWebClient.ResponseHeaders.Get("errorlabel").ToString();
            }

            return rs;
        }
        #endregion

        #region Hantering av datum/tid
        /// <summary>
        /// Treats the value as milliseconds since the Unix epoch in UTC and returns local time; the
        /// base DateTime has Unspecified kind, which ToLocalTime handles as UTC. For example,
        /// 3600000 gives the epoch start plus one hour, shifted to the local zone.
        /// </summary>
        private static DateTime GetTimeFromTimeStamp(long timestamp)
        {
            DateTime dtmReceived = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dtmReceived = dtmReceived.AddMilliseconds(System.Convert.ToDouble(timestamp));
            dtmReceived = dtmReceived.ToLocalTime();

            return dtmReceived;
        }

        /// <summary>
        /// Inverse of GetTimeFromTimeStamp: the input is first converted to UTC (local or
        /// unspecified input is taken as local time), then the epoch is subtracted in milliseconds.
        /// A UTC time 1.5 seconds after the epoch gives 1500, and sub-millisecond ticks are dropped
        /// by integer division.
        /// </summary>
        private static long GetTimeStampFromTime(DateTime dtmTimeStamp)
        {
            dtmTimeStamp = dtmTimeStamp.ToUniversalTime();

            DateTime unixdate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long quotient = unixdate.Ticks / System.TimeSpan.TicksPerMillisecond;

            return (dtmTimeStamp.Ticks / System.TimeSpan.TicksPerMillisecond) - quotient;
        }
        #endregion

        #region Hanterar SMS
        /// <summary>
        /// Scheduled entry point. It returns early, without touching any database, if the computer
        /// check fails (event 1012), the process-time check fails (warning 1013), or manual mode, a
        /// time exception or a day exception applies now. The order of these checks decides which
        /// one is logged.
        /// </summary>
        internal static void ProcessSMS()
        {
            // Validerar om datorn är behörig att köra service
            System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog();
            myEventLog.Source = "OPUSSMSService";

            if (!General.ComputerNameOK())
            {
                myEventLog.WriteEntry("Fatal error.\nService is running on more than one computer.\nService will be stopped", System.Diagnostics.EventLogEntryType.Error, 1012);
                return;
            }
            if (!General.ProcessTimeOK())
            {
                myEventLog.WriteEntry("Service is running", System.Diagnostics.EventLogEntryType.Warning, 1013);
                return;
            }

            if (General.ManualModeNow(true))
                return;

            if (General.TimeExceptionNow(true))
                return;
            if (General.DayExceptionNow(true))
                return;

            // Resets per-run state before any database is visited.
            AnswersDictionary = new Dictionary<string, DataSet>();
            _answersFromTimestamp = ClientSettings.ClientSettingsHandler.ConfigObject.GetLatestSuccessfulAnswerProcessing();
            try
            {
                List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> myDBSettings = ClientSettings.ClientSettingsHandler.ConfigObject.DatabasList;

                // For each database, start info, sending and end time must run in this order. Each
                // step logs its own event ID and rethrows, so a failure ends the loop and later
                // databases are not processed in this run.
                for (int i = 0; i < myDBSettings.Count; i++)
                {
                    RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration DBSetting = myDBSettings[i];

                    try
                    {
                        General.SetStartServiceInfo(DBSetting);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("SetStartServiceInfo", System.Diagnostics.EventLogEntryType.Error, 1014);
                        throw ex;
                    }

                    try
                    {
                        ProcessSMS(DBSetting);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1017);
                        throw ex;
                    }

                    try
                    {
                        General.SetEndProcessTime(DBSetting);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("SetEndProcessTime", System.Diagnostics.EventLogEntryType.Error, 1015);
                        throw ex;
                    }
                }
            }
            catch (SystemException Ex)
            {
                // Only SystemException types are logged here; other exceptions leave the method
                // after the finally block has run.
                HandleError(Ex, "ProcessSMS");
            }
            finally
            {
                AnswersDictionary = null;
            }
        }

        /// <summary>
        /// Manual entry point: the same per-database loop as ProcessSMS(), but without the machine,
        /// time, manual-mode and exception-day checks, and with event IDs 1004-1006 so the two
        /// paths can be told apart in the log.
        /// </summary>
        internal static void ProcessSMSManual()
        {
            System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog();
            myEventLog.Source = "OPUSSMSService";

            AnswersDictionary = new Dictionary<string, DataSet>();
            _answersFromTimestamp = ClientSettings.ClientSettingsHandler.ConfigObject.GetLatestSuccessfulAnswerProcessing();
            try
            {
                List<RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration> myDBSettings = ClientSettings.ClientSettingsHandler.ConfigObject.DatabasList;

                for (int i = 0; i < myDBSettings.Count; i++)
                {
                    RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration DBSetting = myDBSettings[i];

                    try
                    {
                        General.SetStartServiceInfo(DBSetting);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("SetStartServiceInfo", System.Diagnostics.EventLogEntryType.Error, 1004);
                        throw ex;
                    }

                    try
                    {
                        ProcessSMS(DBSetting);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1005);
                        throw ex;
                    }

                    try
                    {
                        General.SetEndProcessTime(DBSetting);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("SetEndProcessTime", System.Diagnostics.EventLogEntryType.Error, 1006);
                        throw ex;
                    }
                }
            }
            catch (SystemException Ex)
            {
                HandleError(Ex, "ProcessSMSManual");
            }
            finally
            {
                AnswersDictionary = null;
            }
        }

        /// <summary>
        /// For each SMSSettings row, reads the SenderID bytes, turns them into text with
        /// Blowfish.CipherEncoding, decrypts them with a fixed key and stores the result in the
        /// EnChrypted column. GetRemoteID and ProcessAccountInfo read remote IDs from that column,
        /// so this must run first. A DBNull SenderID makes the byte[] cast throw
        /// InvalidCastException.
        /// </summary>
        private static void DeChryptSenderID(DataSet ds)
        {
            for (int i = 0; i < ds.Tables["SMSSettings"].Rows.Count; i++)
            {
                DataRow cr = ds.Tables["SMSSettings"].Rows[i];
                byte[] bEnChypted = (byte[])cr["SenderID"];
                string sEnChrypted = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetString(bEnChypted);
                string strDeChrypted = RALLAVIK.Crypto.Blowfish.Decrypt("SENDER_ID_KEY_PLACEHOLDER", sEnChrypted);
                cr["EnChrypted"] = strDeChrypted;
            }
        }

        /// <summary>
        /// Retrieves the specific remoteID in the SMSSettings attached to the given business_id.
        /// </summary>
        /// <param name="ds">The DataSet which contains both SMS and SMSSettings to retrieve the remoteID from.</param>
        /// <param name="Business_ID">The business_id to get the remoteID for.</param>
        /// <returns>The remoteID used for sending SMS on the specified business_id, or an empty string if not found.</returns>
        private static string GetRemoteID(DataSet ds, int Business_ID)
        {
            string sReturn = ""; // remoteID default empty
            // Business_ID is an int, so the filter is a plain numeric comparison such as
            // "Business_ID = 42".
            DataRow[] drResult = ds.Tables["SMSSettings"].Select("Business_ID = " + Business_ID.ToString());
            if (drResult.Length > 0)
            {
                // first hit gets pulled, usually multiple wont exist
                sReturn = drResult[0]["EnChrypted"] != DBNull.Value ? (string)drResult[0]["EnChrypted"] : "";
            }
            return sReturn;
        }


        /// <summary>
        /// Handles one database: fetch due messages, send each one, write the results and checksums
        /// back, mark expired messages, refresh replies and account data, then mark answered
        /// messages. A SystemException in the sending and marking part first writes a shortened
        /// message into every SMSSettings row through UpdateProcessInfo and is then rethrown to the
        /// caller's loop.
        /// </summary>
        private static void ProcessSMS(RALLAVIK.SMSServiceClient.ConfigurationNs.DatabaseConfiguration dbSetting)
        {
            string strConn = OPUSSMSDataAccess.GetConnectionString(dbSetting);

            DataSet dsSMS = new DataSet();
            System.Diagnostics.EventLog myEventLog = new System.Diagnostics.EventLog();
            myEventLog.Source = "OPUSSMSService";
            
            // With both weekend flags set, messages dated between tomorrow and the day after are
            // fetched; with only Sunday, tomorrow's; otherwise the data layer's default selection
            // is used.
            if (IncludeSaturday && IncludeSunday)
            {
                DateTime dtmDateFrom = System.DateTime.Now.AddDays(1);
                DateTime dtmDateTo = System.DateTime.Now.AddDays(2);
                try
                {
                    dsSMS = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, dtmDateFrom, dtmDateTo);
                }
                catch (Exception ex)
                {
                    myEventLog.WriteEntry("GetSMSFromDataBase in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1007);
                    throw ex;
                }
            }
            else
            {
                if (IncludeSunday)
                {
                    DateTime dtmDate = System.DateTime.Now.AddDays(1);
                    try
                    {
                        dsSMS = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, dtmDate);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("GetSMSFromDataBase in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1008);
                        throw ex;
                    }
                }
                else
                {
                    try
                    {
                        dsSMS = OPUSSMSDataAccess.GetSMSFromDataBase(strConn);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("Error GetSMSFromDataBase in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1009);
                        throw ex;
                    }
                }
            }
            try
            {
                DeChryptSenderID(dsSMS);
            }
            catch (Exception ex)
            {
                myEventLog.WriteEntry("DeChryptSenderID", System.Diagnostics.EventLogEntryType.Error, 1010);
                throw ex;
            }
            
            // Reassigned for every row before use.
            string remoteID = "";

            try
            {
                for (int i = 0; i < dsSMS.Tables["SMS"].Rows.Count; i++)
                {
                    DataRow Row = dsSMS.Tables["SMS"].Rows[i];

                    try
                    {
                        // The (int) cast requires Business_ID to be stored as an int; any other
                        // type throws InvalidCastException, which is logged as 1011.
                        remoteID = GetRemoteID(dsSMS, (int)Row["Business_ID"]);
                    }
                    catch (Exception ex)
                    {
                        myEventLog.WriteEntry("GetRemoteID", System.Diagnostics.EventLogEntryType.Error, 1011);
                        throw ex;
                    }

                    // An empty ID means no settings row matched the business, or its decrypted ID
                    // was null or empty. The row is marked FAILURE and no send is attempted, but
                    // the loop goes on to the next row.
                    if (remoteID == "")
                    {
                        myEventLog.WriteEntry("Empty or bad remoteID for Business_ID = " + Row["Business_ID"].ToString(), System.Diagnostics.EventLogEntryType.Error, 1011);
                        Row["MessageLabel"] = "Empty or bad remoteID for Business_ID = " + Row["Business_ID"].ToString();
                        Row["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                    }
                    else
                    {

                        try
                        {
                            // Test mode is read from the configuration for each row; in test mode
                            // nothing is sent and every row with a remote ID gets a success
                            // response.
                            Response staSendSMS;

                            // check if Test mode, then Send SMS test
                            if (ClientSettings.ClientSettingsHandler.ConfigObject.IsInTestMode)
                            {
                                // Test
                                if ((short)Row["RequiresReply"] == 1)
                                {
                                    // svar ska ges
                                    staSendSMS = SendSMSTEST(remoteID, (string)Row["receiver"], null, (string)Row["Message"]);
                                }
                                else
                                {
                                    // svar ska ej ges
                                    staSendSMS = SendSMSTEST(remoteID, (string)Row["receiver"], (string)Row["sender"], (string)Row["Message"]);
                                }
                            }

                            else
                            {
                                // Normal
                                try
                                {
                                    // Only a RequiresReply value of 1 selects the reply endpoint;
                                    // the column is cast to short, so any other stored type throws
                                    // here.
                                    if ((short)Row["RequiresReply"] == 1)
                                    {
                                        // svar ska ges
                                        staSendSMS = SendSMS(remoteID, (string)Row["receiver"], (string)Row["sender"], (string)Row["Message"], true);
                                    }
                                    else
                                    {
                                        // svar ska ej ges
                                        staSendSMS = SendSMS(remoteID, (string)Row["receiver"], (string)Row["sender"], (string)Row["Message"], false);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    myEventLog.WriteEntry("SendSMS", System.Diagnostics.EventLogEntryType.Error, 1018);
                                    throw ex;
                                }
                            }
                            // A non-empty ErrorLabel marks the row FAILURE. Otherwise the label,
                            // text, send time and gateway timestamp (as ExternalID) are copied,
                            // and the row becomes SENT.
                            if (staSendSMS.ErrorLabel != "")
                            {
                                Row["MessageLabel"] = staSendSMS.ErrorLabel;
                                Row["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                            }
                            else
                            {
                                Row["MessageLabel"] = staSendSMS.MessageLabel;
                                Row["MessageText"] = staSendSMS.MessageText;
                                Row["Sent"] = staSendSMS.SendDatetime;
                                Row["ExternalID"] = staSendSMS.Timestamp;
                                Row["Status"] = (int)OPUSSMS.SMSStatus.SENT;
                            }
                        }
                        catch (System.SystemException Ex)
                        {
                            // This row gets the exception message and EXCEPTION status; rows not
                            // yet reached keep the values they were fetched with.
                            Row["MessageLabel"] = ((System.SystemException)Ex).Message;
                            Row["Status"] = (int)OPUSSMS.SMSStatus.EXCEPTION;
                            OPUSSMSDataAccess.UpdateSMSToBase(strConn, dsSMS);

                            if (dsSMS.Tables.Contains("SMSSettings"))
                            {
                                // The message is cut to at most 50 characters: an 80-character
                                // message keeps its first 50, and a 20-character one stays whole.
                                // When this exception is rethrown, the outer catch of this method
                                // runs UpdateProcessInfo again with the same text.
                                UpdateProcessInfo(strConn, dsSMS, Ex.Message.Substring(0, Math.Min(50, Ex.Message.Length)));
                            }

                            // Rethrowing leaves the loop before the UpdateSMSToBase below, so the
                            // statuses set on earlier rows in this pass, and this row's, are
                            // written back above.
                            throw Ex;
                        }
                    }
                }
                // All row results of the pass are saved in one call; the returned set then drives
                // the checksum pass.
                DataSet dsTempSMS = OPUSSMSDataAccess.UpdateSMSToBase(strConn, dsSMS);

                for (int i = 0; i < dsTempSMS.Tables["SMS"].Rows.Count; i++)
                {
                    DataRow Row = dsSMS.Tables["SMS"].Rows[i];
                    // CheckSum must be an int column; it is turned into decimal text before
                    // encryption, so a value of 1234 is encrypted as the string "1234".
                    string strCheckSum = ((int)Row["CheckSum"]).ToString();
                    // The checksum is stored as Blowfish-encrypted text converted to bytes with
                    // Blowfish.CipherEncoding. The same code page must be used wherever these
                    // bytes are read back.
                    string strEnChrypted = RALLAVIK.Crypto.Blowfish.Encrypt("CHECKSUM_KEY_PLACEHOLDER", strCheckSum);
                    Byte[] bEnChypted = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(strEnChrypted);
                    Row["RALLAVIKChrypto"] = bEnChypted;
                }
                OPUSSMSDataAccess.UpdateSMSChrypto(strConn, dsTempSMS);

                //  Markerar övriga SMS som är expired med statusen Expired ("64")
                DataSet dsExpiredSMS = OPUSSMSDataAccess.GetExpiredSMSFromDataBase(strConn);

                // Expired rows get a fresh checksum and EXPIRED status in the same update, and the
                // set is disposed once it has been written.
                for (int i = 0; i < dsExpiredSMS.Tables["SMS"].Rows.Count; i++)
                {
                    DataRow Row = dsExpiredSMS.Tables["SMS"].Rows[i];
                    string strCheckSum = ((int)Row["CheckSum"]).ToString();
                    string strEnChrypted = RALLAVIK.Crypto.Blowfish.Encrypt("CHECKSUM_KEY_PLACEHOLDER", strCheckSum);
                    Byte[] bEnChypted = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(strEnChrypted);
                    Row["RALLAVIKChrypto"] = bEnChypted;
                    Row["Status"] = (int)OPUSSMS.SMSStatus.EXPIRED;

                }
                OPUSSMSDataAccess.UpdateSMSChrypto(strConn, dsExpiredSMS);
                dsExpiredSMS.Dispose();

                // Cleared after sending and expiry marking, before replies and account data are
                // fetched, so a failure later in this method still leaves the flag false.
                ClientSettings.ClientSettingsHandler.ConfigObject.HasSmsToSend = false;

                // Fetches replies and account state for every remote ID in this database's
                // settings and saves them before answered messages are marked below.
                ProcessAccountInfo(strConn, dsSMS);

                //  Markerar övriga SMS som är besvarade med statusen Answer ("4")
                DataSet dsAnsweredSMS = OPUSSMSDataAccess.GetAnsweredSMSFromDataBase(strConn);

                // Answered rows get SENT_AND_ANSWERED with a new checksum, following the same
                // steps as the expired rows.
                for (int i = 0; i < dsAnsweredSMS.Tables["SMS"].Rows.Count; i++)
                {
                    DataRow Row = dsAnsweredSMS.Tables["SMS"].Rows[i];
                    string strCheckSum = ((int)Row["CheckSum"]).ToString();
                    string strEnChrypted = RALLAVIK.Crypto.Blowfish.Encrypt("CHECKSUM_KEY_PLACEHOLDER", strCheckSum);
                    Byte[] bEnChypted = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(strEnChrypted);
                    Row["RALLAVIKChrypto"] = bEnChypted;
                    Row["Status"] = (int)OPUSSMS.SMSStatus.SENT_AND_ANSWERED;
                }
                OPUSSMSDataAccess.UpdateSMSChrypto(strConn, dsAnsweredSMS);
                dsAnsweredSMS.Dispose();

            }
            catch (SystemException Ex)
            {
                // Settings are stamped only when the SMSSettings table is present. Errors from
                // fetching or sender ID decryption happen before this try block, so they are
                // logged and rethrown without reaching UpdateProcessInfo.
                if (dsSMS.Tables.Contains("SMSSettings"))
                {
                    UpdateProcessInfo(strConn, dsSMS, Ex.Message.Substring(0, Math.Min(50, Ex.Message.Length)));
                }
                throw Ex;
            }
        }

        /// <summary>
        /// For every SMSSettings row, fetches replies and tests the gateway account, each at most
        /// once per remote ID, then writes either the account values or the gateway's message into
        /// the row. After saving the settings, it records the current time as the latest successful
        /// answer processing.
        /// </summary>
        private static void ProcessAccountInfo(string strConn, DataSet ds)
        {
            SortedList AnsweredAccounts = new SortedList();
            SortedList ProcessedAccounts = new SortedList();
            bool Processed = false;
            bool Answered = false;
            DataSet dsAccounts = null;
            Dictionary<string, DataSet> TestedAccounts = new Dictionary<string, DataSet>();
            
            //Hämtar svar och uppdaterar SMSSettings
            for (int i = 0; i < ds.Tables["SMSSettings"].Rows.Count; i++)
            {
                DataRow Row = ds.Tables["SMSSettings"].Rows[i];
                try
                {
                    // SortedList returns null for a missing key, and Convert.ToBoolean(null) is
                    // false, so an ID seen for the first time reads as not answered. The empty
                    // catch leaves Answered with its value from the previous row if this lookup
                    // throws.
                    Answered = Convert.ToBoolean(AnsweredAccounts[Row["EnChrypted"]]);
                }
                catch { }
                if (!Answered)
                {
                    try
                    {
                        ProcessAnswers((string)Row["EnChrypted"], strConn);
                        // The ID is added only after ProcessAnswers succeeds; a failure is
                        // rethrown with its Source set, ending processing for this database.
                        AnsweredAccounts.Add((string)Row["EnChrypted"], true);
                    }
                    catch (System.SystemException Ex)
                    {
                        Ex.Source = "OPUSSMSService.ProcessAnswers";
                        throw Ex;
                    }
                }
               
                try
                {
                    Processed = Convert.ToBoolean(ProcessedAccounts[Row["EnChrypted"]]);
                }
                catch { }
                if (!Processed)
                {
                    try
                    {
                        // Each remote ID is tested once. Rows sharing that ID get the same account
                        // values from TestedAccounts.
                        dsAccounts = TestAccount((string)Row["EnChrypted"]);
                        ProcessedAccounts.Add((string)Row["EnChrypted"], true);
                        TestedAccounts[(string)Row["EnChrypted"]] = dsAccounts;
                    }
                    catch (System.SystemException Ex)
                    {
                        Ex.Source = "OPUSSMSService.ProcessAccount";
                        throw Ex;
                    }
                }
                // Every row, whether its ID was tested now or for an earlier row, reads its
                // account set from here.
                dsAccounts = TestedAccounts[(string)Row["EnChrypted"]];

                // An "account" table means the test succeeded, and only its first row is read.
                // balance goes into NoOfSentSMS, fromDate (epoch milliseconds) becomes a local
                // DateTime, and blocked is copied. GWProcessTime is stored as text in the sortable
                // "s" form, local time.
                if (dsAccounts.Tables.Contains("account"))
                {
                    Row["ProcessTime"] = DateTime.Now;
                    Row["NoOfSentSMS"] = dsAccounts.Tables["account"].Rows[0]["balance"];
                    // fromDate passes through ToString and Convert.ToInt64, so a non-numeric value
                    // throws FormatException here.
                    long lngFromDate = Convert.ToInt64(dsAccounts.Tables["account"].Rows[0]["fromDate"].ToString());
                    Row["FromDate"] = GetTimeFromTimeStamp(lngFromDate);
                    Row["Blocked"] = dsAccounts.Tables["account"].Rows[0]["blocked"];
                    Row["ProcessResult"] = "SMS Processed successfully";

                    // last time an succesful account test was made for this IP
                    Row["GWProcessTime"] = DateTime.Now.ToString("s");
                    // clear time for last fail
                    Row["GWFailTime"] = DBNull.Value;
                }
                else
                {
                    // A "result" table carries the gateway's message instead: counters are
                    // cleared, Blocked is set to 0 and only the fail time is updated. With neither
                    // table, the row is left unchanged but is still saved below.
                    if (dsAccounts.Tables.Contains("result"))
                    {
                        Row["ProcessTime"] = DateTime.Now;
                        Row["ProcessResult"] = dsAccounts.Tables["result"].Rows[0]["message"].ToString();
                        Row["NoOfSentSMS"] = System.DBNull.Value;
                        Row["FromDate"] = System.DBNull.Value;
                        Row["Blocked"] = 0;

                        // last time an failed account test was made for this IP
                        Row["GWFailTime"] = DateTime.Now.ToString("s");
                    }
                }
            }
            // All rows are saved in one call, which runs only when no row threw. The following
            // timestamp write happens once per database processed, so the stored value ends as the
            // time the last database finished this step.
            OPUSSMSDataAccess.UpdateSMSSettings(strConn, ds);

            // Mark the latest successful call to account info to note the timestamp.
            // Timestamp is stored in clientsettings
            ClientSettings.ClientSettingsHandler.ConfigObject.SetLatestSuccessfulAnswerProcessing(GetTimeStampFromTime(DateTime.Now));
        }

        /// <summary>
        /// Writes the same text into ProcessResult of every SMSSettings row and saves them; used to
        /// record the shortened exception message when a pass fails.
        /// </summary>
        private static void UpdateProcessInfo(string strConn, DataSet ds, string message)
        {
            for (int i = 0; i < ds.Tables["SMSSettings"].Rows.Count; i++)
            {
                ds.Tables["SMSSettings"].Rows[i]["ProcessResult"] = message;
            }
            OPUSSMSDataAccess.UpdateSMSSettings(strConn, ds);
        }

        /// <summary>
        /// Fetches replies for one remote ID since the chosen timestamp and inserts them, then
        /// stamps an encrypted checksum on each stored reply and updates those rows. Exceptions are
        /// rethrown with Source set to this method's name.
        /// </summary>
        private static void ProcessAnswers(string remoteID, string strConn)
        {
            try
            {
                // get last timestamp from clientsettings, if its 0, it means this is first run and we need collected
                // stamp for answers from last month (30 days) to be safe
                // else we clone the timestamp and remove 5 min overlap incase timestamps arent 100% synced between data transfers
                long lngTimestamp = _answersFromTimestamp;

                if (lngTimestamp == 0)
                {
                    lngTimestamp = GetTimeStampFromTime(DateTime.Now.Subtract(new TimeSpan(30, 0, 0, 0, 0)));
                }
                else
                {
                    lngTimestamp -= (long)300000; // 5 min = 300 000ms
                }

                // With a stored value of 1,000,000 ms, the query starts at 700,000; the number is
                // sent as plain decimal text.
                DataSet dsAnswers = GetAnswer(remoteID, lngTimestamp.ToString(), true);

                // if we found data in the dataset, insert it to db, else skip
                if (dsAnswers.Tables.Contains("reply"))
                {
                    dsSMSReply dsAnswer = new dsSMSReply();
                    for (int i = 0; i < dsAnswers.Tables["reply"].Rows.Count; i++)
                    {
                        DataRow Row = dsAnswers.Tables["reply"].Rows[i];
                        string strMsisdn = Row["msisdn"].ToString();
                        string strTimeStamp = Row["timestamp"].ToString();
                        // lngReceived keeps the raw received timestamp for the new row, because
                        // lngTimeStamp is reused below for the collected time.
                        long lngTimeStamp = Convert.ToInt64(strTimeStamp);
                        long lngReceived = lngTimeStamp;
                        DateTime dtmReceived = GetTimeFromTimeStamp(lngTimeStamp);
                        strTimeStamp = Row["collectedTimeStamp"].ToString();
                        // A collectedTimeStamp of "0" is replaced by the current time, so every
                        // stored reply has a collected time.
                        if (strTimeStamp == "0")
                        {
                            lngTimeStamp = GetTimeStampFromTime(DateTime.Now); // populate with current time per specs
                        }
                        else
                        {
                            lngTimeStamp = Convert.ToInt64(strTimeStamp);
                        }
                        DateTime dtmCollected = GetTimeFromTimeStamp(lngTimeStamp);

                        // Each reply becomes one typed row carrying the number, text, received and
                        // collected times, and the raw received timestamp.
                        dsAnswer.SMSReply.AddSMSReplyRow(0, 0, strMsisdn, Row["message"].ToString(), dtmReceived, dtmCollected,
                                        false, 0, lngReceived, null, 0);
                    }
                    dsAnswer = OPUSSMSDataAccess.InsertSMSReplyToBase(strConn, dsAnswer);

                    for (int i = 0; i < dsAnswer.SMSReply.Rows.Count; i++)
                    {
                        DataRow Row = dsAnswer.SMSReply.Rows[i];
                        // Rows with a positive SMSReplyID after the insert get a checksum, read as
                        // long here rather than the int used for SMS rows; the other rows are
                        // deleted from the set so they are not updated.
                        if ((int)Row["SMSReplyID"] > 0)
                        {
                            string strCheckSum = ((long)Row["CheckSum"]).ToString();
                            string strEnChrypted = RALLAVIK.Crypto.Blowfish.Encrypt("CHECKSUM_KEY_PLACEHOLDER", strCheckSum);
                            Byte[] bEnChypted = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(strEnChrypted);
                            Row["RALLAVIKChrypto"] = bEnChypted;
                        }
                        else
                        {
                            dsAnswer.SMSReply.Rows[i].Delete();
                        }
                    }

                    // GetChanges(Modified) keeps only rows in the Modified state, so deleted rows
                    // drop out; it returns null when no row qualifies, which skips the update.
                    dsAnswer = (dsSMSReply)dsAnswer.GetChanges(DataRowState.Modified);
                    if (dsAnswer != null)
                    {
                        OPUSSMSDataAccess.UpdateSMSReplyToBase(strConn, dsAnswer);
                    }
                }
            }
            catch (System.SystemException Ex)
            {
                Ex.Source = "OPUSSMSService.ProcessAnswers";
                throw Ex;
            }
        }
        #endregion
    }
    /// <summary>
    /// Certificate policy installed before every gateway call; ServicePointManager consults it for
    /// each server certificate, and the connection proceeds only when it returns true.
    /// </summary>
    class MyCertPolicy : ICertificatePolicy
    {
        public MyCertPolicy()
        {
        }
        /// <summary>
        /// problem is the status code the framework passes for the certificate check, where zero
        /// means no error was found.
        /// </summary>
        public bool CheckValidationResult(ServicePoint sp,
            X509Certificate cert,
            WebRequest req, int problem)
        {
            // Accept only certificates without validation problems
            return problem == 0;
        }
    }
}
