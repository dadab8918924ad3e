/*
 * Sends the queued SMS rows of each configured database through one of two gateways, then collects
 * delivery reports, replies and account status. ProcessSMS and ProcessSMSManual take LockObject,
 * create the per-run reply caches ReportsTwentyFirst and ReportsLinkMobility, and call the
 * per-database ProcessSMS for each database. That method excludes rows, fetches the rows to send
 * and marks them in process, decrypts supplier settings, sends row by row through
 * ProcessSmsAtDataRow, saves the results and re-encrypts checksums. ProcessAccountInfo then
 * fetches replies once per unique account and updates the settings rows. The static weekend flags
 * choose the date window, and _isIceland, set per database before sending, chooses the data
 * coding.
 */
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra;
using SyteTra.General;
using OPUSSMSService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Web;
using DBFunctions = SyteTra.DBFunctions;
using LinkMobilityService_MO = SyteTra.LinkMobilityService_MO;
using Settings = SyteTra.Settings;

namespace RALLAVIK.SMSService
{
    public class OPUSSMSSender
    {
        /// <summary>
        /// Reply datasets from the TwentyFirst endpoint, keyed by remote id. The dictionary is
        /// created at the start of a run and set to null in that run's finally block. A database
        /// that shares a remote id with an earlier one in the same run reuses the first successful
        /// download. ProcessAnswersTwentyFirst must therefore only be reached inside a run.
        /// </summary>
        private static Dictionary<string, DataSet> ReportsTwentyFirst;
        /// <summary>
        /// The same per-run cache for the LinkMobility reply arrays, keyed by
        /// SmsSettings.UniqueAccountId. A null array can be stored, and it is then reused as
        /// nothing to process.
        /// </summary>
        private static Dictionary<string, LinkMobilityService_MO.reply[]> ReportsLinkMobility;

        /// <summary>
        /// Read by ExcludeSmsForInactiveBookings and GetAndPrepareSmsForSend, where only how many
        /// of the two flags are set matters. Both set adds tomorrow and the day after to the query.
        /// One set adds tomorrow only.
        /// </summary>
        private static bool _includeSaturday = false;
        private static bool _includeSunday = false;
        /// <summary>
        /// Written by the per-database ProcessSMS from CountryId before any row is sent, and read
        /// by SendSMSLinkMobility to pick the data coding value.
        /// </summary>
        private static bool _isIceland = false;

        /// <summary>
        /// The shared helper instance behind General. It is also used directly for
        /// UpdateDeliveryStatus when reports arrive.
        /// </summary>
        private static GeneralFunctions _generalFunctions = new GeneralFunctions();

        /// <summary>
        /// Public, so code outside this class can also lock on it. ProcessSMS and ProcessSMSManual
        /// both hold it for a whole run.
        /// </summary>
        public static object LockObject = new object();

        public static GeneralFunctions General
        {
            get
            {
                return _generalFunctions;
            }
        }

        public static bool IncludeSaturday
        {
            get
            {
                return _includeSaturday;
            }
            set
            {
                _includeSaturday = value;
            }
        }

        public static bool IncludeSunday
        {
            get
            {
                return _includeSunday;
            }
            set
            {
                _includeSunday = value;
            }
        }

        /// <summary>
        /// Logs the exception type, the full ToString text and the position to the Windows event
        /// log under source SyteTra, then to the debug file. Any exception raised while logging is
        /// swallowed, so callers can use it inside catch blocks without a second throw.
        /// </summary>
        public static void HandleError(Exception ex, string position, int eventID = 0)
        {
            try
            {
                string errorString = string.Format("Exception:\n{0}\nMessage:\n{1}", ex.GetType().ToString(), ex.ToString());
                errorString += "\nPosition: " + position;
                EventLog eventlog = new System.Diagnostics.EventLog();
                eventlog.Source = "SyteTra";
                // An event id of 0 or below writes the entry with no event id, as the outer catch
                // blocks of the run methods do by passing 0.
                if (eventID > 0)
                {
                    eventlog.WriteEntry(errorString, System.Diagnostics.EventLogEntryType.Error, eventID);
                }
                else
                {
                    eventlog.WriteEntry(errorString, System.Diagnostics.EventLogEntryType.Error);
                }
                GeneralFunctions.DebugLogToFile(string.Format("{0} {1}", General.GetLocalNow(), errorString));
            }
            catch
            {
                //continue silently
            }
        }

        /// <summary>
        /// Tests connection to 21st. Returns a dataset of account info.
        /// Dataset might contain table "error" with messageId and message
        /// in columns.
        /// </summary>
        /// <param name="remoteID"></param>
        /// <returns></returns>
        internal static DataSet TestAccount(string remoteID)
        {
            DataSet dsReply = new DataSet();

            // The protocol and the certificate callback are set process-wide through
            // ServicePointManager. Later HTTPS calls in the process use ValidateCertificate until
            // the callback is replaced.
            DotNetVersionHelper.SetSSLProtocolVersion();

            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateCertificate);

            // The configured base URL is prefixed directly, so it must end with a path separator.
            // A missing setting gives null, and the address then becomes only the page name.
            string strBaseAddress = GetTwentyFirstBaseUrl() + "testaccount.jsp";

            var wrmServer = new WebClient();
            var generalfuncs = new GeneralFunctions();

            string version = generalfuncs.GetServiceVersionFromFile();

            wrmServer.QueryString.Add("remoteId", remoteID);
            wrmServer.QueryString.Add("version", version);

            Stream srmReply = wrmServer.OpenRead(strBaseAddress);

            // OpenRead sends a GET with the query string. XmlReadMode.Auto infers the tables from
            // the reply. UpdateAccountStatusTwentyFirst later looks for an 'account' or a 'result'
            // table and reads only its first row.
            dsReply.ReadXml(srmReply, XmlReadMode.Auto);
            srmReply.Close();

            return dsReply;
        }

        /// <summary>
        /// Accepts the server certificate only when the platform's standard SSL validation reports no errors
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="sslPolicyErrors"></param>
        /// <returns></returns>
        private static bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Downloads the pending replies and delivery reports for one remote id as an XML dataset.
        /// ProcessAnswersTwentyFirst passes getCollected as false and reads the 'reply' table,
        /// whose replyType column separates REPLY rows from REPORT rows.
        /// </summary>
        internal static DataSet GetAnswer(string remoteID, string timestamp, bool getCollected)
        {
            DotNetVersionHelper.SetSSLProtocolVersion();
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateCertificate);

            string strBaseAddress = GetTwentyFirstBaseUrl() + "getreplies.jsp";

            var wrmServer = new WebClient();

            wrmServer.QueryString.Add("remoteId", remoteID);
            wrmServer.QueryString.Add("reports", "true");
            if (getCollected)
            {
                wrmServer.QueryString.Add("getCollected", "true");
            }
            else
            {
                wrmServer.QueryString.Add("getCollected", "false");
            }

            Stream srmReply = wrmServer.OpenRead(strBaseAddress);
            DataSet dsReply = new DataSet();

            dsReply.ReadXml(srmReply, XmlReadMode.Auto);
            srmReply.Close();

            return dsReply;
        }

        /// <summary>
        /// Builds a successful Response without any network traffic, for use when IsInTestMode is
        /// set. ErrorLabel is left empty, so ProcessSmsAtDataRow stores the result like a real send
        /// and marks the row SENT.
        /// </summary>
        internal static Response SendSMSTest(string msisdn, string SMSOriginator, string message)
        {
            Response response = new Response();
            try
            {
                response.ErrorLabel = "";
                // The timestamp goes through GetTimeStampFromTime, so it has the same
                // milliseconds-since-1970 form that SendSMSTwentyFirst reads from the timestamp
                // header.
                response.Timestamp = GetTimeStampFromTime(General.GetLocalNow());
                response.SendDatetime = General.GetLocalNow();
                response.MessageText = "(Test) The message has been sent";
                response.MessageLabel = "(Test)MessageSent ";
                response.ValidMsisdn = msisdn;
            }
            catch
            {
                response.ErrorLabel = "Error";
            }
            return response;
        }

        /// <summary>
        /// Sends one SMS as an HTTP GET to sendsms.jsp and reads the result from the response
        /// headers, not the body. A transport failure is returned through sendException, with
        /// ErrorLabel set to its message. The caller maps any non-blank ErrorLabel to FAILURE.
        /// </summary>
        internal static Response SendSMSTwentyFirst(string remoteID, string msisdn, string SMSOriginator, string message,
            bool requiresReply, ref Exception sendException)
        {
            DotNetVersionHelper.SetSSLProtocolVersion();
            System.Diagnostics.EventLog EventLog = new System.Diagnostics.EventLog();
            EventLog.Source = "SyteTra";

            Response response = new Response();

            // With NhnMode set, the certificate callback is not assigned here. Whatever callback
            // an earlier call left in ServicePointManager then stays in effect.
            if (Settings.SettingsHandler.ConfigObject.NhnMode == 0)
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateCertificate);
            }

            var wrmServer = new WebClient();

            // In NhnMode the WebClient uses no proxy at all, so the request goes straight to the
            // NHN endpoint returned by GetTwentyFirstBaseUrl.
            if (Settings.SettingsHandler.ConfigObject.NhnMode != 0)
            {
                wrmServer.Proxy = null;
            }

            // The originator is sent only for messages that need no reply. ProcessSmsAtDataRow
            // mirrors this in test mode by passing a null originator when a reply is required.
            if (!requiresReply)
            {
                wrmServer.QueryString.Add("SMSOriginator", SMSOriginator);
            }
            string strBaseAddress = GetTwentyFirstBaseUrl() + "sendsms.jsp";

            // reports=true matches the reports flag that GetAnswer sends.
            // ProcessAnswersTwentyFirst passes the resulting REPORT rows on to
            // UpdateDeliveryStatus.
            wrmServer.QueryString.Add("truncationmode", "reject");
            wrmServer.QueryString.Add("reports", "true");
            wrmServer.QueryString.Add("remoteId", remoteID);
            wrmServer.QueryString.Add("msisdn", msisdn);
            // The message is encoded with Encoding.Default, the system code page on the .NET
            // Framework, before it is added to the query string. The other values are added as
            // they are.
            message = HttpUtility.UrlEncode(message, System.Text.Encoding.Default);
            wrmServer.QueryString.Add("message", message);
            try
            {
                GeneralFunctions.DebugLogToFile("21st: sending sms request to: " + strBaseAddress);
                // The body is not used. The outcome is carried in the timestamp, messagetext,
                // messagelabel, validmsisdn and errorlabel response headers read below.
                Byte[] result = wrmServer.DownloadData(strBaseAddress);
            }
            catch (Exception ex)
            {
                sendException = ex;
                response.ErrorLabel = ex.Message;
            }
            // Returns early, so the header parsing below runs only after a completed download.
            if (sendException != null)
            {
                return response;
            }

            try
            {
                response.ErrorLabel = "";
                // The timestamp header holds milliseconds since 1970. It becomes Timestamp, which
                // is later stored as the row's ExternalID, and SendDatetime through
                // GetTimeFromTimeStamp. A missing header makes Get return null, and the ToString
                // call then throws.
                response.Timestamp = Convert.ToInt64(wrmServer.ResponseHeaders.Get("timestamp").ToString());
                response.SendDatetime = GetTimeFromTimeStamp(response.Timestamp);
                response.MessageText = wrmServer.ResponseHeaders.Get("messagetext").ToString();
                response.MessageLabel = wrmServer.ResponseHeaders.Get("messagelabel").ToString();
                response.ValidMsisdn = wrmServer.ResponseHeaders.Get("validmsisdn").ToString();
            }
            catch(NullReferenceException)
            {
                // If any success header is absent, execution lands here and the server's
                // errorlabel header becomes the error. If that header is also absent, the
                // NullReferenceException leaves this method, and ProcessSmsAtDataRow marks the row
                // EXCEPTION.
                response.ErrorLabel = wrmServer.ResponseHeaders.Get("errorlabel").ToString();
            }

            return response;
        }

        /// <summary>
        /// Sends one SMS through the LinkMobility client, with endpoint failover. Every failure
        /// ends up in ErrorLabel: an endpoint error, a result code other than 1005, or an exception
        /// while building the request. Only endpoint errors are also reported through
        /// sendException.
        /// </summary>
        internal static Response SendSMSLinkMobility(SmsSettings smsSettings, string msisdn, string smsOriginator,
            string message, bool requiresReply, ref Exception sendException)
        {
            DotNetVersionHelper.SetSSLProtocolVersion();
            Response response = new Response();

            try
            {
                var sendParamsMo = new LinkMobilityService_MO.sendParameters();

                // The requestReply custom parameter carries requiresReply as the text 'true' or
                // 'false'. Unlike SendSMSTwentyFirst, this method sends the originator whether or
                // not a reply is requested.
                var customParameterMo = new LinkMobilityService_MO.customParameter() { key = "requestReply", value = requiresReply ? "true" : "false" };
                var customParametersMo = new LinkMobilityService_MO.customParameter[] { customParameterMo };

                sendParamsMo.username = smsSettings.LinkMobilityUserName;
                sendParamsMo.serviceId = smsSettings.LinkMobilityServiceId;
                sendParamsMo.password = smsSettings.LinkMobilityPassword;
                // Originators longer than 11 characters are cut to their first 11. For example, a
                // 14-character sender name keeps characters 0 to 10, while shorter names pass
                // unchanged.
                if (smsOriginator.Length > 11)
                {
                    smsOriginator = smsOriginator.Substring(0, 11);
                }

                int dcs = 0;
                // _isIceland is set per database in ProcessSMS before any row is sent, so the data
                // coding comes from the country of the database currently being processed.
                if (_isIceland)
                {
                    dcs = 8;
                }

                sendParamsMo.source = smsOriginator;
                sendParamsMo.sourceTON = 1;
                sendParamsMo.destination = msisdn;
                sendParamsMo.destinationTON = 2;
                sendParamsMo.dcs = dcs;
                sendParamsMo.useDeliveryReport = true;
                sendParamsMo.validityTime = -1;
                sendParamsMo.tariffClass = "";
                sendParamsMo.vat = -1;
                sendParamsMo.userData = message;
                sendParamsMo.customParameter = customParametersMo;

                // Tries each endpoint from GetLinkMobilityEndPointNames in turn. sendException is
                // null afterwards when one endpoint succeeded.
                LinkMobilityService_MO.sendResult sendResult = SendSMSLinkMobilityToServer(sendParamsMo, ref sendException);

                if (sendException == null)
                {
                    // Only result code 1005 counts as accepted. Any other code becomes 'code,
                    // description' in ErrorLabel; for example, code 2001 with description X gives
                    // '2001, X'.
                    if (sendResult.resultCode == 1005)
                    {
                        // The gateway messageId is stored as Timestamp, which ProcessSmsAtDataRow
                        // writes to ExternalID. Without a messageId the row is still marked sent,
                        // with 0 as its ExternalID.
                        if (sendResult.messageIdSpecified == true)
                        {
                            response.Timestamp = sendResult.messageId;
                        }
                        else
                        {
                            response.Timestamp = 0;
                        }
                        response.SendDatetime = General.GetLocalNow();
                        response.MessageText = sendResult.resultDescription;
                        response.MessageLabel = "ResultCode: " + sendResult.resultCode.ToString();
                        response.ValidMsisdn = msisdn;
                        response.ErrorLabel = "";
                    }
                    else
                    {
                        response.ErrorLabel = sendResult.resultCode.ToString() + ", " + sendResult.resultDescription;
                    }
                }
                else
                {
                    response.ErrorLabel = sendException.Message;
                }
            }
            catch (Exception ex)
            {
                response.ErrorLabel = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Gets which LinkMobility endpoints to use, based on setting NhnMode.
        ///
        /// For normal mode the result is the DLRMOWSPort1 and DLRMOWSPort2.
        ///
        /// For NhnMode the returned value is "DLRMOWSPortNHN"
        /// </summary>
        /// <returns></returns>
        private static string[] GetLinkMobilityEndPointNames()
        {
            // The array order is the try order in InvokeLinkMobility, so DLRMOWSPort2 is used only
            // after a call through DLRMOWSPort1 fails.
            if (Settings.SettingsHandler.ConfigObject.NhnMode != 0)
            {
                return new string[] { "DLRMOWSPortNHN" };
            }

            return new string[] { "DLRMOWSPort1", "DLRMOWSPort2" };
        }

        /// <summary>
        /// Every TwentyFirst request builds its address from this value plus a page name such as
        /// sendsms.jsp. NhnMode switches to the TwentyFirstEndpointNHN setting.
        /// </summary>
        private static string GetTwentyFirstBaseUrl()
        {
            if (Settings.SettingsHandler.ConfigObject.NhnMode != 0)
            {
                return System.Configuration.ConfigurationManager.AppSettings["TwentyFirstEndpointNHN"];
            }

            return System.Configuration.ConfigurationManager.AppSettings["TwentyFirstEndpoint1"];
        }

        /// <summary>
        /// Runs operation against each named endpoint in order until one attempt completes without
        /// an exception. exception is reset for each attempt, so afterwards it holds only the last
        /// attempt's failure. For example, if port 1 throws and port 2 succeeds, the caller sees
        /// null. The result stays default (null) unless some operation call returned. An empty name
        /// list leaves exception as the caller passed it.
        /// </summary>
        private static T InvokeLinkMobility<T>(string[] endPointNames, Func<LinkMobilityService_MO.DLRMOWSClient, T> operation, ref Exception exception) where T : class
        {
            T result = default(T);
            for (int i = 0; i < endPointNames.Length; i++)
            {
                exception = null;
                var clientMo = new LinkMobilityService_MO.DLRMOWSClient(endPointNames[i]);
                try
                {
                    clientMo.Open();
                    result = operation(clientMo);
                    // Close is inside the try, so a failing close counts as a failed attempt and
                    // the next endpoint is tried.
                    clientMo.Close();
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                finally
                {
                    // After a failure the channel is closed if still open, or aborted if faulted
                    // or in any other non-closed state, so no client object is left open between
                    // attempts.
                    if (clientMo.State == CommunicationState.Opened)
                        clientMo.Close();
                    else if (clientMo.State != CommunicationState.Closed)
                        clientMo.Abort();
                }

                if (exception == null)
                {
                    break;
                }
            }
            return result;
        }


        /// <summary>
        /// Wraps the send call for InvokeLinkMobility. The lambda captures sendParamsMo, so the
        /// same parameters go to each endpoint tried.
        /// </summary>
        private static LinkMobilityService_MO.sendResult SendSMSLinkMobilityToServer(LinkMobilityService_MO.sendParameters sendParamsMo,
            ref Exception exception)
        {
            var resultLinkMobility = InvokeLinkMobility<LinkMobilityService_MO.sendResult>(GetLinkMobilityEndPointNames(),
                (LinkMobilityService_MO.DLRMOWSClient clientMo) => clientMo.send(sendParamsMo),
                ref exception);
            return resultLinkMobility;
        }

        /// <summary>
        /// Turns milliseconds since 1970-01-01 into local time. The base DateTime has Kind
        /// Unspecified, which ToLocalTime treats as UTC. For example, 86400000 gives 1970-01-02
        /// 00:00 UTC, expressed in the machine's time zone.
        /// </summary>
        private static DateTime GetTimeFromTimeStamp(long timestamp)
        {
            DateTime dtDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            dtDate = dtDate.AddMilliseconds(timestamp);
            dtDate = dtDate.ToLocalTime();
            return dtDate;
        }

        /// <summary>
        /// The inverse of GetTimeFromTimeStamp. ToUniversalTime treats Local and Unspecified inputs
        /// as local time; both dates then become whole milliseconds and are subtracted. For
        /// example, 1970-01-01 00:00:01.0005 UTC gives 1000, because the integer division drops the
        /// half millisecond.
        /// </summary>
        private static long GetTimeStampFromTime(DateTime dtmTimeStamp)
        {
            dtmTimeStamp = dtmTimeStamp.ToUniversalTime();
            DateTime dtmBase = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long ticksBase = dtmBase.Ticks / TimeSpan.TicksPerMillisecond;
            return dtmTimeStamp.Ticks / TimeSpan.TicksPerMillisecond - ticksBase;
        }

        /// <summary>
        /// Both the scheduled run and the manual run take LockObject. Runs never overlap, and the
        /// static report caches and _isIceland are shared by only one run at a time.
        /// </summary>
        internal static void ProcessSMS()
        {
            lock (LockObject)
            {
                ProcessSMS_Locked();
            }
        }

        /// <summary>
        /// Runs the scheduled pass. A series of guard checks may end it early; the computer-name
        /// and process-time checks write an event when they do. Otherwise the configured databases
        /// are processed in turn. Errors in one database are logged with event id 1014, 1017 or
        /// 1015, and the loop moves on to the next database.
        /// </summary>
        internal static void ProcessSMS_Locked()
        {
            System.Diagnostics.EventLog EventLog = new System.Diagnostics.EventLog();
            EventLog.Source = "SyteTra";

            // Set first, so the data access calls in this run use the SQL text produced by
            // CreateGetDateSql.
            OPUSSMSDataAccess.GetDateSql = General.CreateGetDateSql();

            // The guard checks run in this order and return before the reply caches are created,
            // so an early return leaves the caches null.
            if (!General.ComputerNameOK())
            {
                EventLog.WriteEntry("Fatal error.\nService is running on more than one computer.\nService will be stopped", System.Diagnostics.EventLogEntryType.Error, 1012);
                return;
            }

            if (!General.ProcessTimeOK())
            {
                EventLog.WriteEntry("Service is running", System.Diagnostics.EventLogEntryType.Warning, 1013);
                return;
            }

            if (General.ManualModeNow(true))
            {
                return;
            }

            if (General.TimeExceptionNow(true))
            {
                // Sista timeChecken finns i ManualMode, men då den väljer ut DagarMED manuellt så måste jag göra detta.
                return;
            }

            if (General.DayExceptionNow(true))
            {
                // Sista timeChecken finns i ManualMode, men då den väljer ut DagarMED manuellt så måste jag göra detta.
                return;
            }

            // New caches for each run. A remote id or account shared by several databases is
            // downloaded once, and its replies are applied to each database that uses it.
            ReportsTwentyFirst = new Dictionary<string, DataSet>();
            ReportsLinkMobility = new Dictionary<string, LinkMobilityService_MO.reply[]>();

            try
            {
                List<DatabaseConfiguration> dbSettingList = Settings.SettingsHandler.ConfigObject.DatabasList;

                foreach (DatabaseConfiguration dbSetting in dbSettingList)
                {
                   // SetStartServiceInfo and SetEndProcessTime each have their own try, so they
                   // wrap a database's pass even when the pass itself throws.
                   try
                   {
                       General.SetStartServiceInfo(dbSetting);
                   }
                   catch(Exception ex) { HandleError(ex, "SetStartServiceInfo", 1014); }

                   try
                   {
                       ProcessSMS(dbSetting);
                   }
                   catch (Exception ex) { HandleError(ex, "ProcessSMS", 1017); }

                   // Utloggar tiden för processen mm.
                   try
                   {
                       General.SetEndProcessTime(dbSetting);
                   }
                   catch (Exception ex) { HandleError(ex, "SetEndProcessTime", 1015); }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, "ProcessSMS", 0);
                return;
            }
            finally
            {
                // Clearing the caches ends their lifetime with the run, so the next run downloads
                // fresh replies. The finally block also runs on the early return in the catch
                // above.
                ReportsTwentyFirst = null;
                ReportsLinkMobility = null;
            }
        }

        internal static void ProcessSMSManual()
        {
            lock (LockObject)
            {
                ProcessSMSManual_Locked();
            }
        }

        /// <summary>
        /// The manual pass uses the same per-database loop as ProcessSMS_Locked, including the
        /// fresh GetDateSql and caches, but skips the guard checks. It logs with event ids 1004 to
        /// 1006 instead of the scheduled ids.
        /// </summary>
        internal static void ProcessSMSManual_Locked()
        {
            OPUSSMSDataAccess.GetDateSql = General.CreateGetDateSql();

            ReportsTwentyFirst = new Dictionary<string, DataSet>();
            ReportsLinkMobility = new Dictionary<string, LinkMobilityService_MO.reply[]>();

            try
            {
                List<DatabaseConfiguration> dbSettingList = Settings.SettingsHandler.ConfigObject.DatabasList;

                foreach (DatabaseConfiguration dbSetting in dbSettingList)
                {
                    // Loggar tiden för processen mm.
                    try
                    {
                        General.SetStartServiceInfo(dbSetting);
                    }
                    catch (Exception ex) { HandleError(ex, "SetStartServiceInfo", 1004); }

                    try
                    {
                        ProcessSMS(dbSetting);
                    }
                    catch (Exception ex) { HandleError(ex, "ProcessSMS", 1005); }

                    // Utloggar tiden för processen mm.
                    try
                    {
                        General.SetEndProcessTime(dbSetting);
                    }
                    catch (Exception ex) { HandleError(ex, "SetEndProcessTime", 1006); }
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, "ProcessSMSManual", 0);
                return;
            }
            finally
            {
                ReportsTwentyFirst = null;
                ReportsLinkMobility = null;
            }
        }

        /// <summary>
        /// Fills the DecryptedData column of each SMSSettings row. TwentyFirst rows decrypt
        /// SenderID, LinkMobility rows decrypt LinkMobilityPassword, and rows with another supplier
        /// id are left unchanged. The stored bytes go through Blowfish.CipherEncoding to a string
        /// before Blowfish.Decrypt is called.
        /// </summary>
        private static void DecryptSmsSettingsData(DataSet dataset)
        {
            for (int i = 0; i < dataset.Tables["SMSSettings"].Rows.Count; i++)
            {
                DataRow drSmsSettings = dataset.Tables["SMSSettings"].Rows[i];
                int smsSupplierId = DBFunctions.RallavikConvertDBNull.NullToShort(drSmsSettings["SMS_SupplierId"]);

                if (smsSupplierId == (int)SMS_SupplierId.TwentyFirst)
                {
                    byte[] cpData = DBFunctions.RallavikConvertDBNull.NullToByteArray(drSmsSettings["SenderID"]);
                    string CryptedString = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetString(cpData);

                    string DecryptedString = RALLAVIK.Crypto.Blowfish.Decrypt("<settings-encryption-key>", CryptedString);
                    drSmsSettings["DecryptedData"] = DecryptedString;
                }
                else if (smsSupplierId == (int)SMS_SupplierId.LinkMobility)
                {
                    byte[] cpData = DBFunctions.RallavikConvertDBNull.NullToByteArray(drSmsSettings["LinkMobilityPassword"]);
                    string CryptedString = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetString(cpData);

                    string DecryptedString = RALLAVIK.Crypto.Blowfish.Decrypt("<settings-encryption-key>", CryptedString);
                    drSmsSettings["DecryptedData"] = DecryptedString;
                }
            }
        }

        /// <summary>
        /// processes all sms in database with the given connectionString
        /// </summary>
        /// <param name="dbSetting"></param>
        private static void ProcessSMS(DatabaseConfiguration dbSetting)
        {
            // The steps run in this order: rows are excluded, then fetched and marked in process,
            // then the country is resolved and the settings decrypted before any row is sent.
            // After sending, the SMS rows are saved before checksums, expired rows, account info
            // and answered rows are handled.
            string strConn = OPUSSMSDataAccess.GetConnectionString(dbSetting);
            DataSet dataset = new DataSet();
            System.Diagnostics.EventLog EventLog = new System.Diagnostics.EventLog();
            EventLog.Source = "SyteTra";

            // Remove too old sms not processed before. Bookings or bookings with too old sms (after timeperiod).
            ExcludeSmsForInactiveBookings(strConn, EventLog);

            // Read SMS from database
            dataset = GetAndPrepareSmsForSend(strConn, dataset, EventLog);

            // A CountryId of -1 marks a country not yet looked up. The result is written back to
            // dbSetting, so later runs with the same configuration object skip the query.
            if (dbSetting.CountryId == -1)
            {
                dbSetting.CountryId = OPUSSMSDataAccess.GetCountryId(strConn);
            }
            // A CountryId of 64 sets _isIceland and any other value clears it, so the value from a
            // previous database does not carry over.
            _isIceland = (dbSetting.CountryId == 64);


            try
            {
                // Decrypt sender id
                DecryptSmsSettingsData(dataset);
            }
            catch (Exception ex)
            {
                // The error is logged with event id 1010 and rethrown before the send loop, so no
                // row of this database is sent when decryption fails.
                EventLog.WriteEntry("DecryptSmsSettingsData", System.Diagnostics.EventLogEntryType.Error, 1010);
                throw ex;
            }

            // One SmsSettings instance is reused for all rows. ProcessSmsAtDataRow reloads it from
            // the SMSSettings table for each row's business id.
            SmsSettings smsSettings = new SmsSettings();

            try
            {
                GeneralFunctions.DebugLogToFile("Processing each sms");

                // Process outgoing SMS
                for (int i = 0; i < dataset.Tables["SMS"].Rows.Count; i++)
                {
                    DataRow drSms = dataset.Tables["SMS"].Rows[i];

                    // A send exception is rethrown from ProcessSmsAtDataRow. It leaves this loop
                    // and goes to the catch below, so the later rows are not sent in this pass.
                    ProcessSmsAtDataRow(dataset, drSms, EventLog, smsSettings, strConn);

                }

                GeneralFunctions.DebugLogToFile("Update SMS to database");

                // Update SMS status in db
                dataset = OPUSSMSDataAccess.UpdateSMSToBase(strConn, dataset);

                // The value -999 only rewrites each row's RALLAVIKChrypto from its CheckSum and
                // leaves Status as the send loop set it.
                UpdateAndSaveRallavikChryptoInDataSet(dataset, strConn, -999);

                // Check for expired sms
                DataSet dsExpired = OPUSSMSDataAccess.GetExpiredSMSFromDataBase(strConn);
                // Expired rows get their checksum rewritten and their Status set to the EXPIRED
                // value in the same call.
                UpdateAndSaveRallavikChryptoInDataSet(dsExpired, strConn, (int)OPUSSMS.SMSStatus.EXPIRED);
                dsExpired.Dispose();
                // HasSmsToSend is cleared only after the rows have been saved and the expired rows
                // handled. An exception earlier leaves it unchanged.
                Settings.SettingsHandler.ConfigObject.HasSmsToSend = false;

                // ProcessAccountInfo works on the SMSSettings table of the dataset returned by
                // UpdateSMSToBase and saves that table with UpdateSMSSettings.
                GeneralFunctions.DebugLogToFile("Processing account info");

                // Process account info
                ProcessAccountInfo(strConn, dataset);

                // Process answered SMS
                DataSet dsAnswered = OPUSSMSDataAccess.GetAnsweredSMSFromDataBase(strConn);
                // Status 4 goes through the answered mapping in
                // UpdateAndSaveRallavikChryptoInDataSet. Already-answered states keep their group.
                UpdateAndSaveRallavikChryptoInDataSet(dsAnswered, strConn, (int)OPUSSMS.SMSStatus.SENT_AND_ANSWERED);
                dsAnswered.Dispose();
            }
            catch (Exception ex)
            {
                // Writes the truncated error message into ProcessResult of every settings row when
                // the dataset has that table. It then rethrows, so the run loop logs the error
                // with event id 1017, or 1005 for manual runs.
                if (dataset.Tables.Contains("SMSSettings"))
                {
                    UpdateProcessInfo(strConn, dataset, GeneralFunctions.Truncate(ex.Message, 50));
                }
                throw ex;
            }
        }

        /// <summary>
        /// Uses the same date window as GetAndPrepareSmsForSend but passes true as the last
        /// argument. The rows it gets are given status 17 or 129 from their BookingStatus, through
        /// UpdateAndSaveRallavikChryptoInDataSet with -99. Event ids 1007, 1008 and 1009 name the
        /// branch that failed and are shared with GetAndPrepareSmsForSend.
        /// </summary>
        private static void ExcludeSmsForInactiveBookings(string strConn, System.Diagnostics.EventLog EventLog)
        {
            DataSet dataset = new DataSet();
            if ((IncludeSaturday) && (IncludeSunday))
            {
                DateTime Tomorrow = General.GetLocalNow().AddDays(1);
                DateTime DayAfterTomorrow = General.GetLocalNow().AddDays(2);

                try
                {
                    dataset = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, Tomorrow, DayAfterTomorrow, true);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Error ExcludeSmsForInactiveBookings in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1007);
                    throw ex;
                }
            }
            else if ((IncludeSaturday) || (IncludeSunday))
            {
                DateTime Tomorrow = General.GetLocalNow().AddDays(1);
                try
                {
                    dataset = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, Tomorrow, true);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Error ExcludeSmsForInactiveBookings in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1008);
                    throw ex;
                }
            }
            else
            {
                try
                {
                    dataset = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, true);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Error ExcludeSmsForInactiveBookings in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1009);
                    throw ex;
                }
            }

            // Tables["SMS"] is read without a Contains check, so GetSMSFromDataBase must return a
            // dataset with an SMS table even when no row matches. An empty table skips the update.
            if (dataset.Tables["SMS"].Rows.Count > 0)
            {
                UpdateAndSaveRallavikChryptoInDataSet(dataset, strConn, -99);
            }
        }

        /// <summary>
        /// Fetches the rows to send for the chosen date window and passes them through
        /// UpdateInProcess, returning the dataset that method gives back. The dataset argument is
        /// replaced, not filled.
        /// </summary>
        private static DataSet GetAndPrepareSmsForSend(string strConn, DataSet dataset, System.Diagnostics.EventLog EventLog)
        {
            // For example, with only IncludeSaturday set, the second branch runs and passes
            // tomorrow alone; with neither flag set, no date is passed.
            if ((IncludeSaturday) && (IncludeSunday))
            {
                DateTime Tomorrow = General.GetLocalNow().AddDays(1);
                DateTime DayAfterTomorrow = General.GetLocalNow().AddDays(2);

                try
                {
                    dataset = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, Tomorrow, DayAfterTomorrow, false);
                    // UpdateInProcess runs right after the fetch in the same try, so a failure in
                    // either call is logged with the branch's event id and rethrown.
                    dataset = OPUSSMSDataAccess.UpdateInProcess(strConn, dataset);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Error GetAndPrepareSmsForSend in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1007);
                    throw ex;
                }
            }
            else if ((IncludeSaturday) || (IncludeSunday))
            {
                DateTime Tomorrow = General.GetLocalNow().AddDays(1);
                try
                {
                    dataset = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, Tomorrow, false);
                    dataset = OPUSSMSDataAccess.UpdateInProcess(strConn, dataset);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Error GetAndPrepareSmsForSend in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1008);
                    throw ex;
                }
            }
            else
            {
                try
                {
                    dataset = OPUSSMSDataAccess.GetSMSFromDataBase(strConn, false);
                    dataset = OPUSSMSDataAccess.UpdateInProcess(strConn, dataset);
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry("Error GetAndPrepareSmsForSend in ProcessSMS", System.Diagnostics.EventLogEntryType.Error, 1009);
                    throw ex;
                }
            }
            return dataset;
        }

        /// <summary>
        /// Recomputes RALLAVIKChrypto for every SMS row from its CheckSum and, depending on status,
        /// sets Status. -99 maps from BookingStatus, SENT_AND_ANSWERED maps by the current status
        /// group, and any other non-negative value is written as is. -999, and any negative value
        /// other than -99, leaves Status alone. All rows are then saved with UpdateSMSChrypto.
        /// </summary>
        private static void UpdateAndSaveRallavikChryptoInDataSet(DataSet dataset, string strConn, int status = -999)
        {
            for (int i = 0; i < dataset.Tables["SMS"].Rows.Count; i++)
            {
                DataRow drSms = dataset.Tables["SMS"].Rows[i];
                //Make CheckSum into an RALLAVIKChrypto and save it to database
                string strSms = ((int)drSms["CheckSum"]).ToString();

                // CheckSum is unboxed as int, so the column must hold an Int32, and a DBNull value
                // makes the cast throw. The result of Blowfish.Encrypt is turned into bytes with
                // CipherEncoding, the same encoding DecryptSmsSettingsData uses to read stored
                // bytes back.
                string strSmsEncrypted = RALLAVIK.Crypto.Blowfish.Encrypt("<checksum-encryption-key>", strSms);

                Byte[] byteSms;
                byteSms = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(strSmsEncrypted);
                drSms["RALLAVIKChrypto"] = byteSms;

                if (status >= 0 || status == -99)
                {
                    if (status == -99)
                    {
                        // For example, BookingStatus 5 gives Status 129 and BookingStatus 7 gives
                        // 17. Any value not listed in the switch falls to the default case and
                        // gives 17.
                        short bookingStatus = DBFunctions.RallavikConvertDBNull.NullToShort(drSms["BookingStatus"]);
                        switch (bookingStatus)
                        {
                            case 3:
                            case 7: //Reservation
                                drSms["Status"] = 17;
                                break;
                            case 4: //Cancelled
                            case 5: //Moved
                            case 6: //Moved cancellations
                                drSms["Status"] = 129;
                                break;
                            case 1: //New
                            case 2: //Confirmed
                            case 999: //Started
                            default:
                                drSms["Status"] = 17;
                                break;
                        }
                    }
                    else if (status == (int)OPUSSMS.SMSStatus.SENT_AND_ANSWERED)
                    {
                        // Keeps the row's status group: 17, 18 and 20 become 20; 129, 130 and 132
                        // become 132; any other current status becomes SENT_AND_ANSWERED. For
                        // example, a row at 130 ends at 132.
                        switch (DBFunctions.RallavikConvertDBNull.NullToShort(drSms["Status"]))
                        {
                            case 17:
                            case 18:
                            case 20:
                                drSms["Status"] = 20;
                                break;
                            case 129:
                            case 130:
                            case 132:
                                drSms["Status"] = 132;
                                break;
                            default:
                                drSms["Status"] = (int)OPUSSMS.SMSStatus.SENT_AND_ANSWERED;
                                break;
                        }
                    }
                    else
                    {
                        drSms["Status"] = status;
                    }
                }
            }
            // The dataset is saved once, after the loop, so an exception in any row's cast leaves
            // all rows of this call unsaved.
            OPUSSMSDataAccess.UpdateSMSChrypto(strConn, dataset);
        }

        /// <summary>
        /// Sends one fetched row and normally records the result only in the row, leaving the save
        /// to the caller after the loop. Settings problems mark the row FAILURE and return without
        /// sending. An exception during sending saves the dataset at once and rethrows.
        /// </summary>
        private static void ProcessSmsAtDataRow(DataSet dataset, DataRow drSms, System.Diagnostics.EventLog EventLog
            , SmsSettings smsSettings, string strConn)
        {
            int businessId = DBFunctions.RallavikConvertDBNull.NullToInt(drSms["Business_ID"]);

            // Get SMS settings for current business id
            try
            {
                // A failure here is logged with event id 1011 and rethrown outside the send try.
                // The row's status is therefore left unchanged, and the caller's catch ends the
                // pass.
                smsSettings.GetSmsSettingsForBusinessId(dataset, businessId);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("GetSmsSettingsForBusinessId", System.Diagnostics.EventLogEntryType.Error, 1011);
                throw ex;
            }

            // The checks run in this order and the first match wins. Each one writes its message,
            // cut to 50 characters, to MessageLabel and sets FAILURE; the row is then saved later
            // with the others. Completeness of the supplier settings is checked last, once the
            // supplier id is known to be valid.
            if (smsSettings.MissingSettingsForBusinessId)
            {
                string strErrmessage = string.Format("Missing SMS settings for BusinessID = {0}", businessId);
                EventLog.WriteEntry(strErrmessage, System.Diagnostics.EventLogEntryType.Error, 1011);
                drSms["MessageLabel"] = GeneralFunctions.Truncate(strErrmessage, 50);
                drSms["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                // Aborting processing of this row.
                return;
            }
            else if (smsSettings.InactiveSettingsForBusinessId)
            {
                string strErrmessage = string.Format("SMS are deactivated for BusinessID = {0}", businessId);
                EventLog.WriteEntry(strErrmessage, System.Diagnostics.EventLogEntryType.Error, 1019);
                drSms["MessageLabel"] = GeneralFunctions.Truncate(strErrmessage, 50);
                drSms["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                // Aborting processing of this row.
                return;
            }
            else if (smsSettings.UnknownSmsSupplierId)
            {
                string strErrmessage = string.Format("Unknown SMS supplier ID = {0}", smsSettings.SmsSupplierIdInteger);
                EventLog.WriteEntry(strErrmessage, System.Diagnostics.EventLogEntryType.Error, 1011);
                drSms["MessageLabel"] = GeneralFunctions.Truncate(strErrmessage, 50);
                drSms["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                // Aborting processing of this row.
                return;
            }
            else if (smsSettings.EmptyOrIncompleteSupplierSettings())
            {
                string strErrmessage = string.Format("Incomplete SMS settings for BusinessID = {0}", businessId);
                EventLog.WriteEntry(strErrmessage, System.Diagnostics.EventLogEntryType.Error, 1011);
                drSms["MessageLabel"] = GeneralFunctions.Truncate(strErrmessage, 50);
                drSms["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                // Aborting processing of this row.
                return;
            }

            // Send SMS
            try
            {
                Response response;

                // Only a RequiresReply value of 1 requests a reply; any other value sends a
                // message without one.
                var requiresReply = (DBFunctions.RallavikConvertDBNull.NullToShort(drSms["RequiresReply"]) == 1);
                var msisdn = DBFunctions.RallavikConvertDBNull.NullToString(drSms["receiver"]);
                var smsOriginator = DBFunctions.RallavikConvertDBNull.NullToString(drSms["sender"]);
                var message = DBFunctions.RallavikConvertDBNull.NullToString(drSms["Message"]);

                Exception sendException = null;

                // In test mode no gateway is called, and the row still ends as SENT through the
                // result handling below.
                if (Settings.SettingsHandler.ConfigObject.IsInTestMode)
                {
                    if (requiresReply)
                    {
                        response = SendSMSTest(msisdn, null, message);
                    }
                    else
                    {
                        response = SendSMSTest(msisdn, smsOriginator, message);
                    }
                }
                else
                {
                    try
                    {
                        // Any supplier other than TwentyFirst goes to SendSMSLinkMobility, since
                        // unknown supplier ids were already rejected by the checks above.
                        if (smsSettings.SmsSupplierId == SMS_SupplierId.TwentyFirst)
                        {
                            response = SendSMSTwentyFirst(smsSettings.TwentyFirstSenderId, msisdn, smsOriginator, message, requiresReply,
                                ref sendException);
                        }
                        else
                        {
                            response = SendSMSLinkMobility(smsSettings, msisdn, smsOriginator, message, requiresReply,
                                ref sendException);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged with event id 1018 and rethrown to the outer catch, which marks
                        // the row EXCEPTION.
                        EventLog.WriteEntry("SendSMS (supplier specific)", System.Diagnostics.EventLogEntryType.Error, 1018);
                        throw ex;
                    }
                }

                // When the TwentyFirst sender id matches this literal in lowercase, the row is
                // marked SENT without checking ErrorLabel and saved at once. Every settings row is
                // then marked processed and saved, and the latest successful answer time is set.
                // The method returns before SMS_SupplierId is written.
                if (smsSettings.SmsSupplierId == SMS_SupplierId.TwentyFirst && smsSettings.TwentyFirstSenderId.ToLower() == "visma")
                {
                    // Update dataset with SMS send result
                    EventLog.WriteEntry("After Visma send 0", System.Diagnostics.EventLogEntryType.Information, 0);
                    drSms["MessageLabel"] = GeneralFunctions.Truncate(response.MessageLabel, 50);
                    drSms["MessageText"] = GeneralFunctions.Truncate(response.MessageText, 50);
                    drSms["Sent"] = response.SendDatetime;
                    drSms["ExternalID"] = response.Timestamp;
                    drSms["Status"] = (int)OPUSSMS.SMSStatus.SENT;
                    //Update in database here to ensure that the webserver doesnt capture its own messages before we are ready. (SMS failed...)
                    OPUSSMSDataAccess.UpdateSMSToBase(strConn, dataset);

                    EventLog.WriteEntry("Visma send 1", System.Diagnostics.EventLogEntryType.Information, 0);

                    Settings.SettingsHandler.ConfigObject.HasSmsToSend = false;
                    EventLog.WriteEntry("Visma send 2", System.Diagnostics.EventLogEntryType.Information, 0);
                    for (int i = 0; i < dataset.Tables["SMSSettings"].Rows.Count; i++)
                    {
                        DataRow drSmsSettings = dataset.Tables["SMSSettings"].Rows[i];
                        drSmsSettings["ProcessTime"] = General.GetLocalNow();
                        drSmsSettings["ProcessResult"] = "SMS Processed successfully";
                        drSmsSettings["GWProcessTime"] = General.GetLocalNow().ToString("s");
                        drSmsSettings["GWFailTime"] = DBNull.Value;
                    }

                    //This is needed because we are using silent return;
                    OPUSSMSDataAccess.UpdateSMSSettings(strConn, dataset);

                    EventLog.WriteEntry("Visma send 7", System.Diagnostics.EventLogEntryType.Information, 0);
                    // This moves the start point that ProcessAnswersTwentyFirst uses next time,
                    // which sits 300000 ms before this value.
                    Settings.SettingsHandler.ConfigObject.SetLatestSuccessfulAnswerProcessing(GetTimeStampFromTime(General.GetLocalNow()));

                    EventLog.WriteEntry("Visma send end", System.Diagnostics.EventLogEntryType.Information, 0);

                    return;
                }

                // Update dataset with SMS send result
                drSms["SMS_SupplierId"] = (short)smsSettings.SmsSupplierId;

                // A non-blank ErrorLabel means failure, whatever else the Response holds. For a
                // TwentyFirst transport error it is the exception message; for a refused
                // LinkMobility send it is 'code, description'.
                if (!string.IsNullOrWhiteSpace(response.ErrorLabel))
                {
                    drSms["MessageLabel"] = GeneralFunctions.Truncate(response.ErrorLabel, 50);
                    drSms["Status"] = (int)OPUSSMS.SMSStatus.FAILURE;
                }
                else
                {
                    // On success the gateway result is copied: the labels are cut to 50
                    // characters, Sent comes from SendDatetime, and ExternalID from Timestamp,
                    // which holds the gateway timestamp or the message id.
                    drSms["MessageLabel"] = GeneralFunctions.Truncate(response.MessageLabel, 50);
                    drSms["MessageText"] = GeneralFunctions.Truncate(response.MessageText, 50);
                    drSms["Sent"] = response.SendDatetime;
                    drSms["ExternalID"] = response.Timestamp;
                    drSms["Status"] = (int)OPUSSMS.SMSStatus.SENT;
                }
            }
            catch (Exception ex)
            {
                // The row keeps the supplier id and the exception message and is set to EXCEPTION,
                // a different status from the FAILURE used for refused sends.
                drSms["SMS_SupplierId"] = (short)smsSettings.SmsSupplierId;
                drSms["MessageLabel"] = GeneralFunctions.Truncate(ex.Message, 50);
                drSms["Status"] = (int)OPUSSMS.SMSStatus.EXCEPTION;
                // The results of the rows sent before this one, and this row's error, are saved
                // before the error ends the pass for this database.
                OPUSSMSDataAccess.UpdateSMSToBase(strConn, dataset);
                if (dataset.Tables.Contains("SMSSettings"))
                {
                    UpdateProcessInfo(strConn, dataset, GeneralFunctions.Truncate(ex.Message, 50));
                }
                // After this rethrow, the per-database ProcessSMS catch writes the same message to
                // the settings rows again and rethrows to the run loop.
                throw ex;
            }
        }

        /// <summary>
        /// Fetches replies and reports once per unique supplier-and-account key, then updates the
        /// SMSSettings rows with account status. A failure for one key is logged with event id 1017
        /// and written to every row sharing that key, while the other keys carry on. The settings
        /// are saved once at the end. For example, with rows A, A and B, account A is fetched once;
        /// if that fails, both A rows get the error while B is updated.
        /// </summary>
        private static void ProcessAccountInfo(string strConn, DataSet dataset)
        {
            List<string> uniqueAddressAndIDCollection = new List<string>();

            // uniqueAccountID + "exception information ToString()
            Dictionary<string, string> errors = new Dictionary<string, string>();

            // Account test results keyed by UniqueAccountId. They live only for this call, so rows
            // sharing an account cost one test request.
            Dictionary<string, DataSet> testedAccountsTwentyFirst = new Dictionary<string,DataSet>();

            SmsSettings smsSettings = new SmsSettings();

            // Process accounts and update settings from supplier
            for (int i = 0; i < dataset.Tables["SMSSettings"].Rows.Count; i++)
            {
                DataRow drSmsSettings = dataset.Tables["SMSSettings"].Rows[i];
                var businessId = DBFunctions.RallavikConvertDBNull.NullToInt(drSmsSettings["Business_ID"]);
                smsSettings.GetSmsSettingsForBusinessId(dataset, businessId);

                // Invalid settings are marked failed and skipped before their key is recorded, so
                // they never trigger a reply download.
                if (smsSettings.NotValid())
                {
                    drSmsSettings["ProcessTime"] = General.GetLocalNow();
                    drSmsSettings["GWFailTime"] = General.GetLocalNow().ToString("s");
                    drSmsSettings["ProcessResult"] = "SMS account settings are not valid.";

                    continue;
                }

                string uniqueAccountString = smsSettings.UniqueSupplierAndAccountId();

                // The key list makes the download run only for the first row with a given key.
                // Later rows with that key go straight to the error check and the status update.
                if (uniqueAddressAndIDCollection.Contains(uniqueAccountString) == false)
                {
                    uniqueAddressAndIDCollection.Add(uniqueAccountString);

                    try
                    {
                        if (smsSettings.SmsSupplierId == SMS_SupplierId.TwentyFirst)
                        {
                            ProcessAnswersTwentyFirst(smsSettings.UniqueAccountId(), strConn);
                        }
                        else
                        {
                            ProcessAnswersLinkMobility(smsSettings, strConn);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Source is overwritten so the event log names the supplier-specific step
                        // that failed. The message is kept per key for the rows below.
                        ex.Source = "SyteTra.ProcessAnswers (supplier specific)";
                        HandleError(ex, ex.Source, 1017);
                        errors[uniqueAccountString] = ex.Message;
                    }
                }

                if (errors.ContainsKey(uniqueAccountString))
                {
                    drSmsSettings["ProcessTime"] = General.GetLocalNow();
                    drSmsSettings["GWFailTime"] = General.GetLocalNow().ToString("s");
                    drSmsSettings["ProcessResult"] = GeneralFunctions.Truncate(errors[uniqueAccountString], 50);

                    continue;
                }

                if (smsSettings.SmsSupplierId == SMS_SupplierId.TwentyFirst)
                {
                    UpdateAccountStatusTwentyFirst(smsSettings, drSmsSettings, strConn, testedAccountsTwentyFirst);
                }
                else
                {
                    UpdateAccountStatusLinkMobility(drSmsSettings, strConn);
                }
            }

            // All SMSSettings rows, including those marked failed or invalid, are saved in one
            // call.
            OPUSSMSDataAccess.UpdateSMSSettings(strConn, dataset);

            // The successful processing time is recorded only when no key failed.
            // ProcessAnswersTwentyFirst derives its next start point from it, so a run with a
            // failure keeps the older start.
            if (errors.Count == 0)
            {
                Settings.SettingsHandler.ConfigObject.SetLatestSuccessfulAnswerProcessing(GetTimeStampFromTime(General.GetLocalNow()));
            }

            testedAccountsTwentyFirst = null;
        }

        /// <summary>
        /// Copies the account state from a TwentyFirst testaccount reply into the settings row. The
        /// test runs once per UniqueAccountId per ProcessAccountInfo call and is cached only on
        /// success. A failing test is rethrown and, because this call sits outside that method's
        /// try, it ends the database's pass through the per-database ProcessSMS catch.
        /// </summary>
        private static void UpdateAccountStatusTwentyFirst(SmsSettings smsSettings, DataRow drSmsSettings, string connectionString
            , Dictionary<string, DataSet> testedAccountsTwentyFirst)
        {
            DataSet dsAccountInfo = null;

            var accountUniqueId = smsSettings.UniqueAccountId();

            if (testedAccountsTwentyFirst.ContainsKey(accountUniqueId) == false)
            {
                //Noticed one of the tests is bad, but the other is good (2009-03-11)
                //Because we cant test each user at a time, we test all users.
                //When we test all users and get a good one we test
                //all users again to make sure they are bad.

                try
                {
                    dsAccountInfo = TestAccount(accountUniqueId);
                    testedAccountsTwentyFirst.Add(accountUniqueId, dsAccountInfo);
                }
                catch (Exception ex)
                {
                    ex.Source = "SyteTra.TestAccount (21st)";
                    throw ex;
                }
            }
            else
            {
                // account are already tested and we don't need to test it again, can save a httprequest by getting the saved dataset
                dsAccountInfo = testedAccountsTwentyFirst[accountUniqueId];
            }

            // Only the first row of the 'account' or 'result' table is read. A reply with neither
            // table leaves the settings row unchanged.
            if (dsAccountInfo.Tables.Contains("account"))
            {
                drSmsSettings["ProcessTime"] = General.GetLocalNow();
                drSmsSettings["NoOfSentSMS"] = dsAccountInfo.Tables["account"].Rows[0]["balance"];
                // fromDate holds milliseconds since 1970 and becomes local time through
                // GetTimeFromTimeStamp. balance and blocked are copied as the dataset holds them.
                long fromDate = Convert.ToInt64(dsAccountInfo.Tables["account"].Rows[0]["fromDate"].ToString());
                drSmsSettings["FromDate"] = GetTimeFromTimeStamp(fromDate);
                drSmsSettings["Blocked"] = dsAccountInfo.Tables["account"].Rows[0]["blocked"];
                drSmsSettings["ProcessResult"] = "SMS Processed successfully";
                drSmsSettings["GWProcessTime"] = General.GetLocalNow().ToString("s");  // Like DateTime in ISO 8601 string format
                drSmsSettings["GWFailTime"] = DBNull.Value;
            }
            else if (dsAccountInfo.Tables.Contains("result"))
            {
                drSmsSettings["ProcessTime"] = General.GetLocalNow();
                drSmsSettings["ProcessResult"] = dsAccountInfo.Tables["result"].Rows[0]["message"].ToString();

                // A 'result' reply clears the balance and the start date and sets Blocked to 0, so
                // values from an earlier successful test are not kept.
                drSmsSettings["NoOfSentSMS"] = DBNull.Value;
                drSmsSettings["FromDate"] = DBNull.Value;
                drSmsSettings["Blocked"] = 0;
                drSmsSettings["GWFailTime"] = General.GetLocalNow().ToString("s");  // Like DateTime in ISO 8601 string format
            }
        }

        /// <summary>
        /// Marks a LinkMobility account as processed without contacting the gateway. It is reached
        /// only when the reply download for the account's key did not fail.
        /// </summary>
        private static void UpdateAccountStatusLinkMobility(DataRow drSmsSettings,
            string connectionString)
        {
            // Used by LinkMobility
            drSmsSettings["ProcessTime"] = General.GetLocalNow();
            drSmsSettings["ProcessResult"] = "SMS Processed successfully";
            drSmsSettings["GWProcessTime"] = General.GetLocalNow().ToString("s");  // Like DateTime in ISO 8601 string format
            drSmsSettings["GWFailTime"] = DBNull.Value;

            // The second gateway reports no balance, so the sent count comes from the database,
            // counting the SMS sent through it.
            int sentCount = OPUSSMSDataAccess.GetSentSMSCountFromDatabase(connectionString, (int)SMS_SupplierId.LinkMobility);

            drSmsSettings["NoOfSentSMS"] = sentCount;
        }

        /// <summary>
        /// Update processtime and processresult for all rows in smssettings, 
        /// this is used when connection to 21st or server errors, so the customer can see what the problem is in the web
        /// </summary>
        /// <param name="strConn">connectionstring to database</param>
        /// <param name="dataset">the dataset to update</param>
        private static void UpdateProcessInfo(string strConn, DataSet dataset, string message)
        {
            // Writes the same message into ProcessResult of every SMSSettings row and saves them.
            // Callers pass text already cut to 50 characters.
            for (int i = 0; i < dataset.Tables["SMSSettings"].Rows.Count; i++)
            {
                dataset.Tables["SMSSettings"].Rows[i]["ProcessResult"] = message;
            }

            OPUSSMSDataAccess.UpdateSMSSettings(strConn, dataset);
        }

        /// <summary>
        /// Downloads the replies for one remote id, or takes them from the per-run cache, and
        /// applies them to the database behind strConn. REPORT rows update delivery status
        /// immediately, REPLY rows are gathered and stored in one batch, and other reply types are
        /// skipped. Any exception is rethrown with Source set.
        /// </summary>
        private static void ProcessAnswersTwentyFirst(string remoteID, string strConn)
        {
            try
            {
                GeneralFunctions.DebugLogToFile("21st: Get answers");

                // The supplier id is stored with each reply row and passed with each report, so
                // later steps can tell the two gateways apart.
                short connection = (short)SMS_SupplierId.TwentyFirst;

                long latestAnswerProcessing = Settings.SettingsHandler.ConfigObject.GetLatestSuccessfulAnswerProcessing();
                long timestamp;
                // With no earlier success, the start point is 30 days back. Otherwise it is the
                // last success minus 300000 ms, which gives five minutes of overlap; for example,
                // a last success of 1000000000 gives 999700000.
                if (latestAnswerProcessing == 0)
                {
                    timestamp = GetTimeStampFromTime(General.GetLocalNow().Subtract(new TimeSpan(30, 0, 0, 0)));
                }
                else
                {
                    //Make sure we dont miss report/ready for collection SMSs
                    timestamp = latestAnswerProcessing - 300000; // timestamp in milliseconds
                }

                DataSet dataset;

                if (ReportsTwentyFirst.ContainsKey(remoteID))
                {
                    // Get from our own memory -> This is always tested.
                    dataset = ReportsTwentyFirst[remoteID];
                }
                else
                {
                    // getCollected is passed as false. The result is cached before any row is
                    // read, so a later database with the same remote id reuses it.
                    dataset = GetAnswer(remoteID, timestamp.ToString () , false);
                    ReportsTwentyFirst.Add(remoteID, dataset);
                }

                // This is the section where we have a reply connection.
                if (dataset.Tables.Contains("reply"))
                {
                    GeneralFunctions.DebugLogToFile("21st: Processing answers");

                    dsSMSReply ds = new dsSMSReply();
                    for (int i = 0; i < dataset.Tables["reply"].Rows.Count; i++)
                    {
                        DataRow drReply = dataset.Tables["reply"].Rows[i];

                        switch (drReply["replyType"].ToString())
                        {
                            case "REPLY":
                                {
                                    string sender = drReply["msisdn"].ToString();
                                    string strReplyTime = drReply["replyTimestamp"].ToString();
                                    string strcollectedTime = drReply["timestamp"].ToString();
                                    // replyTimestamp gives the answer time, while the 'timestamp'
                                    // column is kept as a number and stored in the reply row.
                                    // Convert.ToInt64 throws on a non-numeric value, which ends
                                    // this method through its catch.
                                    long timeStamp = Convert.ToInt64(strReplyTime);
                                    long collectedTime = Convert.ToInt64(strcollectedTime);

                                    DateTime answerTime = GetTimeFromTimeStamp(timeStamp);
                                    // A collectedTimeStamp of '0' means no collection time was
                                    // given, so local now is used instead. Any other value is read
                                    // as milliseconds since 1970.
                                    if ((drReply["collectedTimeStamp"].ToString() == "0"))
                                    {
                                        timeStamp = GetTimeStampFromTime(General.GetLocalNow());    // No time collected by 21st, so we use our time
                                    }
                                    else
                                    {
                                        timeStamp = Convert.ToInt64(drReply["collectedTimeStamp"].ToString());
                                    }
                                    DateTime collectime = GetTimeFromTimeStamp(timeStamp);

                                    ds.SMSReply.AddSMSReplyRow(0, 0, sender,
                                        drReply["message"].ToString(), answerTime, collectime, false,
                                        0, collectedTime, null, 0, connection);

                                    break;
                                }
                            case "REPORT":
                                {
                                    // Reports are applied one at a time and immediately, passing
                                    // the 'timestamp' value and the status text, while replies
                                    // wait for the batch below.
                                    _generalFunctions.UpdateDeliveryStatus(
                                        drReply["timestamp"].ToString(), connection, drReply["status"].ToString(), strConn);

                                    break;
                                }
                            default:
                                {
                                    break;
                                }
                        }
                    }

                    // Called even when no REPLY row was added; AddCollectedSmsRepliesToDatabase
                    // then does nothing, because the dataset has no changes.
                    AddCollectedSmsRepliesToDatabase(strConn, ds);
                }
            }

            catch (Exception ex)
            {
                ex.Source = "SyteTra.ProcessAnswersTwentyFirst";
                throw ex;
            }
        }

        /// <summary>
        /// Inserts the collected replies, then stores the encrypted CheckSum for rows with a
        /// positive SMSReplyID and deletes the other rows. Only the rows left Modified are then
        /// saved.
        /// </summary>
        private static void AddCollectedSmsRepliesToDatabase(string strConn, dsSMSReply dsSmsReply)
        {
            if (dsSmsReply.HasChanges())
            {
                // The returned dataset replaces the argument, and its SMSReplyID values decide
                // below which rows are kept.
                dsSmsReply = OPUSSMSDataAccess.InsertSMSReplyToBase(strConn, dsSmsReply);

                //Make CheckSum into an RALLAVIKChrypto and save it to database
                for (int i = 0; i < dsSmsReply.SMSReply.Rows.Count; i++)
                {
                    DataRow drSmsReply = dsSmsReply.SMSReply.Rows[i];

                    if ((int)drSmsReply["SMSReplyID"] > 0)
                    {
                        // Reply checksums are unboxed as long, unlike the int CheckSum of SMS
                        // rows, and are encrypted the same way.
                        String strSmsReply = ((long)drSmsReply["CheckSum"]).ToString();

                        String strSmsReplyEncrypted = RALLAVIK.Crypto.Blowfish.Encrypt("<checksum-encryption-key>", strSmsReply);

                        Byte[] byteSmsReply;
                        byteSmsReply = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(strSmsReplyEncrypted);
                        drSmsReply["RALLAVIKChrypto"] = byteSmsReply;
                    }
                    else //Since we were unable to match this answer with an SMS we do not need to try again. So set the SMSReplyID = -1/-2/-3 and removethe corresponding answers..
                    {
                        dsSmsReply.SMSReply.Rows[i].Delete();
                    }
                }

                // GetChanges(Modified) leaves out the deleted rows and returns null when nothing
                // is modified, which the null check below handles.
                dsSmsReply = (dsSMSReply)dsSmsReply.GetChanges(DataRowState.Modified);

                if (dsSmsReply != null)
                {
                    OPUSSMSDataAccess.UpdateSMSReplyToBase(strConn, dsSmsReply);
                }
            }
        }


        /// <summary>
        /// The LinkMobility counterpart of ProcessAnswersTwentyFirst. The reply array for the
        /// account is downloaded once per run, cached by UniqueAccountId and applied to the
        /// database behind strConn. A download error is thrown before caching, so another database
        /// with the same account tries again in the same run.
        /// </summary>
        private static void ProcessAnswersLinkMobility(SmsSettings smsSettings, string strConn)
        {
            try
            {
                DotNetVersionHelper.SetSSLProtocolVersion();

                LinkMobilityService_MO.reply[] replyList = null;

                string uniqueAccountString = smsSettings.UniqueAccountId();

                if (!ReportsLinkMobility.ContainsKey(uniqueAccountString))
                {
                    Exception exception = null;
                    replyList = GetReplyListLinkMobility(smsSettings, ref exception);

                    if (exception != null)
                    {
                        throw exception;
                    }

                    // A null array from a successful call is cached too, and the check below then
                    // skips processing.
                    ReportsLinkMobility.Add(uniqueAccountString, replyList);
                }
                else
                {
                    replyList = ReportsLinkMobility[uniqueAccountString];
                }

                // This is the section where we have a reply connection.
                if (replyList != null)
                {
                    ProcessAnswersLinkMobilityFromReplyList(replyList, strConn);
                }
            }
            catch (Exception ex)
            {
                ex.Source = "SyteTra.ProcessAnswersLinkMobility";
                throw ex;
            }
        }

        /// <summary>
        /// Calls getReply with the account's service id, user name and password on each endpoint in
        /// order until one succeeds. The values are copied to locals before the lambda captures
        /// them.
        /// </summary>
        private static LinkMobilityService_MO.reply[] GetReplyListLinkMobility(
            SmsSettings smsSettings, ref Exception exception)
        {
            string userName = smsSettings.LinkMobilityUserName;
            int serviceId = smsSettings.LinkMobilityServiceId;
            string password = smsSettings.LinkMobilityPassword;

            var resultLinkMobility = InvokeLinkMobility<LinkMobilityService_MO.reply[]>(GetLinkMobilityEndPointNames(),
                (LinkMobilityService_MO.DLRMOWSClient clientMo) => clientMo.getReply(serviceId, userName, password),
                ref exception);

            return resultLinkMobility;
        }

        /// <summary>
        /// Turns a reply array into delivery status updates and reply rows for one database.
        /// Reports are applied at once, and replies are inserted in one batch at the end.
        /// </summary>
        private static void ProcessAnswersLinkMobilityFromReplyList(LinkMobilityService_MO.reply[] replyList, string strConn)
        {
            dsSMSReply ds = new dsSMSReply();
            short connection = (short)SMS_SupplierId.LinkMobility;

            foreach (LinkMobilityService_MO.reply reply in replyList)
            {
                if (reply.replyType == "REPORT")
                {
                    string status = "";

                    // Maps the response code to a status word: 1001 gives DELIVERED, 1002 and 1010
                    // give EXPIRED, and the other listed codes give FAILED. Codes not listed fall
                    // back to the check below.
                    switch (reply.responseCode)
                    {
                        // Succes
                        case 1001:
                            status = "DELIVERED";
                            break;

                        // Expired
                        case 1002:
                        case 1010:
                            status = "EXPIRED";
                            break;

                        // Unknown and default
                        case 0:
                        case 2:
                        case 1003:
                        case 1004:
                        case 1006:

                        // Failed, Canceled
                        case 2000:
                        case 2001:
                        case 2002:
                        case 2003:
                        case 2100:
                        case 2101:
                        case 2102:
                        case 2103:
                        case 2104:
                        case 2105:
                        case 2106:
                            status = "FAILED";
                            break;
                    }

                    if (string.IsNullOrEmpty(status))
                    {
                        // Unlisted codes from 4000 to 4999 count as FAILED, and anything else as
                        // UNKNOWN. For example, 4012 gives FAILED, while 1005 and 3000 give
                        // UNKNOWN.
                        if (reply.responseCode >= 4000 && reply.responseCode <= 4999)
                        {
                            status = "FAILED";
                        }
                        else 
                        {
                            status = "UNKNOWN";
                        }
                    }
                    // The status word and the report's messageId, as text, go to
                    // UpdateDeliveryStatus with the LinkMobility supplier id. SendSMSLinkMobility
                    // stored the send result's messageId as the row's ExternalID.
                    _generalFunctions.UpdateDeliveryStatus(
                        reply.messageId.ToString(), connection, status, strConn);
                }
                else if (reply.replyType == "REPLY")
                {
                    // The reply's sender is read from reply.destination and the collection time is
                    // local now. messageId fills the argument that takes the 'timestamp' value in
                    // ProcessAnswersTwentyFirst.
                    string sender = reply.destination;
                    string message = reply.userdata;
                    DateTime answerTime = GetTimeFromTimeStamp(reply.timestamp);
                    long collectedTime = reply.messageId;
                    DateTime collectTime = General.GetLocalNow();

                    ds.SMSReply.AddSMSReplyRow(0, 0, sender, message, answerTime, collectTime, false,
                        0, collectedTime, null, 0, connection);
                }
                else
                {
                    continue;
                }
            }

            // Called once after the loop, even for an empty array; an empty batch saves nothing.
            AddCollectedSmsRepliesToDatabase(strConn, ds);
        }
    }
}
