/*
 * Reads one business's SMS supplier settings out of a DataSet and judges them.
 * GetSmsSettingsForBusinessId must run first: it sets the flags and supplier fields that NotValid,
 * EmptyOrIncompleteSupplierSettings and the two account id methods read afterwards. The supplier
 * number decides which fields are filled. 21st gets only the decrypted sender id, while
 * LinkMobility gets the user name and service id from their columns and the password from the
 * decrypted data. A small helper alongside turns on TLS 1.2 for outgoing connections.
 */
using System.Data;
using System.Net;
using SyteTra.DBFunctions;

namespace SyteTra.General
{
    /// <summary>
    /// These numbers are compared with the stored SMS_SupplierId and written into
    /// UniqueSupplierAndAccountId, so renumbering them changes which rows match and every account
    /// id string.
    /// </summary>
    public enum SMS_SupplierId
    {
        TwentyFirst = 1,
        LinkMobility = 2
    }

    /// <summary>
    /// The SMSSettings row of one business, read from the SMSSettings table of a processing
    /// DataSet after DecryptSmsSettingsData has put the decrypted secret into DecryptedData.
    /// </summary>
    public class SmsSettings
    {
        public bool MissingSettingsForBusinessId { get; private set; }
        public bool InactiveSettingsForBusinessId { get; private set; }
        public bool UnknownSmsSupplierId { get; private set; }
        public int SmsSupplierIdInteger { get; private set; }
        public SMS_SupplierId SmsSupplierId { get; private set; }
        public string TwentyFirstSenderId { get; private set; }
        public string LinkMobilityUserName { get; private set; }
        public int LinkMobilityServiceId { get; private set; }
        public string LinkMobilityPassword { get; private set; }

        /// <summary>
        /// Resets every flag and value, then reads the first settings row of the business.
        /// </summary>
        public void GetSmsSettingsForBusinessId(DataSet dataset, int businessId)
        {
            MissingSettingsForBusinessId = false;
            InactiveSettingsForBusinessId = false;
            UnknownSmsSupplierId = false;
            SmsSupplierIdInteger = 0;
            SmsSupplierId = 0;
            TwentyFirstSenderId = "";
            LinkMobilityUserName = "";
            LinkMobilityServiceId = 0;
            LinkMobilityPassword = "";

            DataRow settingsRow = null;
            // The SMSSettings table must exist, or reading Rows throws a NullReferenceException. A
            // DBNull Business_ID reads as 0, so a businessId of 0 matches such a row.
            foreach (DataRow row in dataset.Tables["SMSSettings"].Rows)
            {
                if (RallavikConvertDBNull.NullToInt(row["Business_ID"]) == businessId)
                {
                    settingsRow = row;
                    break;
                }
            }

            if (settingsRow == null)
            {
                MissingSettingsForBusinessId = true;
                return;
            }
            // A DBNull Active reads as 0 and so counts as inactive.
            if (RallavikConvertDBNull.NullToShort(settingsRow["Active"]) == 0)
            {
                InactiveSettingsForBusinessId = true;
                return;
            }

            // The value is read as a short, so a stored number outside the short range throws
            // here.
            SmsSupplierIdInteger = RallavikConvertDBNull.NullToShort(settingsRow["SMS_SupplierId"]);
            // The cast checks nothing: a stored 3 gives an SMS_SupplierId of 3, which the switch
            // below sends to the default branch.
            SmsSupplierId = (SMS_SupplierId)SmsSupplierIdInteger;
            string decryptedData = RallavikConvertDBNull.NullToString(settingsRow["DecryptedData"]);
            switch (SmsSupplierId)
            {
                case SMS_SupplierId.TwentyFirst:
                    TwentyFirstSenderId = decryptedData;
                    break;
                case SMS_SupplierId.LinkMobility:
                    LinkMobilityUserName = RallavikConvertDBNull.NullToString(settingsRow["LinkMobilityUserName"]);
                    LinkMobilityServiceId = RallavikConvertDBNull.NullToInt(settingsRow["LinkMobilityServiceId"]);
                    LinkMobilityPassword = decryptedData;
                    break;
                default:
                    UnknownSmsSupplierId = true;
                    break;
            }
        }

        /// <summary>
        /// Anything other than 21st is judged by the LinkMobility fields. After a missing, inactive
        /// or unknown row those fields are still "" and 0, so this returns true.
        /// </summary>
        public bool EmptyOrIncompleteSupplierSettings()
        {
            if (SmsSupplierId == SMS_SupplierId.TwentyFirst)
            {
                return string.IsNullOrWhiteSpace(TwentyFirstSenderId);
            }
            return string.IsNullOrWhiteSpace(LinkMobilityUserName) || string.IsNullOrWhiteSpace(LinkMobilityPassword)
                || LinkMobilityServiceId <= 0;
        }

        /// <summary>
        /// Any one of the four conditions makes the settings invalid; an unknown supplier is
        /// invalid by its flag alone.
        /// </summary>
        public bool NotValid()
        {
            return MissingSettingsForBusinessId || InactiveSettingsForBusinessId || UnknownSmsSupplierId
                || EmptyOrIncompleteSupplierSettings();
        }

        /// <summary>
        /// The account at the supplier: the 21st remote id, or the LinkMobility login.
        /// </summary>
        public string UniqueAccountId()
        {
            if (SmsSupplierId == SMS_SupplierId.TwentyFirst)
            {
                return TwentyFirstSenderId;
            }
            // For user "abc", service 12 and password "pw", this gives "abc|12|pw".
            return string.Format("{0}|{1}|{2}", LinkMobilityUserName, LinkMobilityServiceId, LinkMobilityPassword);
        }

        public string UniqueSupplierAndAccountId()
        {
            // The supplier number goes in front, so that LinkMobility example becomes
            // "2:abc|12|pw", and a 21st sender "S1" becomes "1:S1".
            return string.Format("{0}:{1}", (int)SmsSupplierId, UniqueAccountId());
        }
    }

    public static class DotNetVersionHelper
    {
        /// <summary>
        /// Turns TLS 1.2 on for the gateway calls.
        /// </summary>
        public static void SetSSLProtocolVersion()
        {
            // The OR adds TLS 1.2 to the protocols already enabled instead of replacing them. The
            // setting applies to the whole process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
