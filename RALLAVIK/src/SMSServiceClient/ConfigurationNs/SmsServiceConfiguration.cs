using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using RALLAVIK.SMSServiceClient;

namespace RALLAVIK.SMSServiceClient.ConfigurationNs
{
    [Serializable]
    public class DatabaseConfiguration
    {
        /// <summary>
        /// NonSerialized affects only binary serialization. XmlSerializer still writes these fields
        /// through the public properties below, password included, in plain text.
        /// </summary>
        [NonSerialized]
        private string _server;
        [NonSerialized]
        private string _database;
        [NonSerialized]
        private string _username;
        [NonSerialized]
        private string _password;

        /// <summary>
        /// XmlIgnore keeps CountryId out of the XML, so it is always -1 after loading until code
        /// sets it. The copy constructor does not copy it either.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public int CountryId = -1;

        public string Server {
            get { return _server; }
            set { _server = value; }
        }
        public string Database {
            get { return _database; }
            set { _database = value; }
        }
        public string Username {
            get { return _username; }
            set { _username = value; }
        }
        public string Password {
            get { return _password; }
            set { _password = value; }
        }

        public DatabaseConfiguration()
        {
        }

        /// <summary>
        /// Copies only the four connection values, so the copy's CountryId is back at -1.
        /// </summary>
        public DatabaseConfiguration(DatabaseConfiguration dbConfig)
        {
            Server = dbConfig.Server;
            Database = dbConfig.Database;
            Username = dbConfig.Username;
            Password = dbConfig.Password;

        }

        public override string ToString()
        {
            // This text, for example "srv1.Sales", is what list controls show through ToString. A
            // null server or database shows as an empty part, e.g. ".Sales".
            return String.Format("{0}.{1}", Server, Database);
        }
    }

    public static class SettingsConverter
    {
        public static string ConfigAsXml(SmsServiceConfiguration configObject)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(SmsServiceConfiguration));
            StringWriter stringWriter = new StringWriter();
            // The result is UTF-16 text from StringWriter, so the XML header says utf-16. The same
            // serializer code is in ObjectAsXml, and the two should stay in step.
            xmlSerializer.Serialize(stringWriter, configObject);
            string xmlString = stringWriter.ToString();
            stringWriter.Close();
            return xmlString;
        }

        public static SmsServiceConfiguration XmlAsConfig(string xmlString)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(SmsServiceConfiguration));
            TextReader stringReader = new StringReader(xmlString);
            // Throws InvalidOperationException on malformed XML or a different root element.
            // Fields missing from the XML keep the values the parameterless constructor sets.
            return (SmsServiceConfiguration)xmlSerializer.Deserialize(stringReader);
        }
    }

    [Serializable]
    public class SmsServiceConfiguration
    {
        /// <summary>
        /// Indicates that the configuration file has its initial values
        /// </summary>
        public bool IsInitialized;
        /// <summary>
        /// How often should the service check for waiting SMS to be sent.
        /// Should also be used as an arguments for setting the next wait time.
        /// </summary>
        public int PollingInterval;
        /// <summary>
        /// Indicates that the SMS events should only be read from the database
        /// and not sent.
        /// </summary>
        public bool IsInTestMode;
        /// <summary>
        /// What is the last timestamp that was used for a checkup
        /// </summary>
        public long Timestamp;
        /// <summary>
        /// Indicates that SMS events that arrives during forbidden hours
        /// should be sent anyway
        /// </summary>
        public int SendExceptions;
        /// <summary>
        /// What is the first forbidden hour
        /// </summary>
        public string FromExceptionHour;
        /// <summary>
        /// What is the last forbidden hour
        /// </summary>
        public string ToExceptionHour;
        /// <summary>
        /// Manual lookup of SMS events is on if nonzero
        /// </summary>
        public int ManualMode;
        /// <summary>
        /// NHN extended mode if true
        /// </summary>
        public int NhnMode;
        /// <summary>
        /// Indicates whether any database contains SMS events post check
        /// </summary>
        public bool HasSmsToSend;// Post check value
        /// <summary>
        /// The time zone's offset from GMT
        /// </summary>
        public int TimeZoneOffset;
        /// <summary>
        /// Indicates whether the client needs to adjust for DST
        /// </summary>
        public bool AdjustForDST;
        /// <summary>
        /// Indicates whether if the SMS is for RALLAVIK Meca V8
        /// </summary>
        public bool IsSmsForV8;
        /// <summary>
        /// Member for how we should connect to Visma Link for sending of service sms
        /// </summary>
        public VismaLinkConfiguration VismaLink;
        /// <summary>
        /// What databases should be probed
        /// </summary>
        public List<DatabaseConfiguration> DatabasList;

        #region Constructors

        /// <summary>
        /// XmlSerializer calls this constructor, so IsInitialized, the 15 polling interval and the
        /// empty VismaLink and list hold for any XML that leaves those out.
        /// </summary>
        public SmsServiceConfiguration()
        {
            IsInitialized = true;
            PollingInterval = 15;
            VismaLink = new VismaLinkConfiguration();
            DatabasList = new List<DatabaseConfiguration>();
        }

        /// <summary>
        /// Deep copy: VismaLink and every database entry are new objects, so editing the copy, for
        /// example in a settings dialog, leaves the source untouched. A field added to the class
        /// has to be added here as well. A null VismaLink or DatabasList in the source throws
        /// NullReferenceException.
        /// </summary>
        public SmsServiceConfiguration(SmsServiceConfiguration fromObject)
        {
            VismaLink = new VismaLinkConfiguration();
            DatabasList = new List<DatabaseConfiguration>();
            this.IsInitialized = fromObject.IsInitialized;
            this.PollingInterval = fromObject.PollingInterval;
            this.IsInTestMode = fromObject.IsInTestMode;
            this.Timestamp = fromObject.Timestamp;
            this.SendExceptions = fromObject.SendExceptions;
            this.FromExceptionHour = fromObject.FromExceptionHour;
            this.ToExceptionHour = fromObject.ToExceptionHour;
            this.ManualMode = fromObject.ManualMode;
            this.NhnMode = fromObject.NhnMode;
            this.HasSmsToSend = fromObject.HasSmsToSend;
            this.TimeZoneOffset = fromObject.TimeZoneOffset;
            this.AdjustForDST = fromObject.AdjustForDST;
            this.IsSmsForV8 = fromObject.IsSmsForV8;
            this.VismaLink.Password = fromObject.VismaLink.Password;
            this.VismaLink.Port = fromObject.VismaLink.Port;
            this.VismaLink.URL = fromObject.VismaLink.URL;
            this.VismaLink.User = fromObject.VismaLink.User;
            foreach (DatabaseConfiguration db in fromObject.DatabasList) {
                DatabasList.Add(new DatabaseConfiguration(db));
            }
        }
        #endregion

        /// <summary>
        /// Resets to defaults, and these differ from the constructor's: time zone offset 1 and DST
        /// on. VismaLink is left as it is, and the database list is emptied, not replaced.
        /// </summary>
        public void Initialize()
        {
            IsInitialized = true;
            PollingInterval = 15;
            IsInTestMode = false;
            Timestamp = 0;
            SendExceptions = 0;
            // Empty strings mean no forbidden hours are set. The hours are kept as text, so their
            // format is up to the code that reads them.
            FromExceptionHour = "";
            ToExceptionHour = "";
            ManualMode = 0;
            NhnMode = 0;
            HasSmsToSend = false;
            TimeZoneOffset = 1;
            AdjustForDST = true;
            IsSmsForV8 = false;
            DatabasList.Clear();
        }

        /// <summary>
        /// Timestamp is serialized, so the value set here is written with the configuration and
        /// read back with it.
        /// </summary>
        public void SetLatestSuccessfulAnswerProcessing(long timestamp)
        {
            this.Timestamp = timestamp;
        }

        public long GetLatestSuccessfulAnswerProcessing()
        {
            return this.Timestamp;
        }

        public string ObjectAsXml()
        {
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(SmsServiceConfiguration));
            StringWriter stringWriter = new StringWriter();
            xmlSerializer.Serialize(stringWriter, this);
            string xmlString = stringWriter.ToString();
            stringWriter.Close();
            return xmlString;
        }
    }

    /// <summary>
    /// VismaLink is a web service which can be called for sending of service SMS
    /// </summary>
    public class VismaLinkConfiguration
	{
		//The URL to the sms service supporting the vismalink profile.
		public string URL;
		//The port of the sms service supporting the vismalink profile, example {10443}.
		public string Port;
		//The username of the sms service supporting the vismalink profile, example {username}.
		public string User;
		//The password of the sms service supporting the vismalink profile, example {password}.
		public string Password;
	}

}
