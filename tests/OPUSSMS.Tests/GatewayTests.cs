using System;
using System.Data;
using System.Linq;
using System.Reflection;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra.General;
using SyteTra.Settings;
using Xunit;
using LinkMobilityService_MO = SyteTra.LinkMobilityService_MO;

namespace OPUSSMS.Tests
{
    /// <summary>OPUSSMSSender's gateway calls against the gateway stand-ins.</summary>
    [Collection("Settings")]
    public class GatewayTests
    {
        public GatewayTests()
        {
            SettingsHandler.ConfigObject = new SmsServiceConfiguration();
            TestGateways.Start();
        }

        /// <summary>
        /// One plain word as the text here: under Mono, a URL whose query holds '+' or %-escapes
        /// empties ConfigurationManager in a second AppDomain, as the test runner's is (the
        /// service's own default domain is not affected; ServiceJobTests sends spaces and æøå
        /// through the service process).
        /// </summary>
        [Fact]
        public void TwentyFirstSendsTestsTheAccountAndHandsOutReportsAndReplies()
        {
            Exception error = null;
            // On success the ref error stays null. The returned Timestamp identifies the message,
            // so TestGateways.Message can look it up, with the text at index 3.
            Response sent = OPUSSMSSender.SendSMSTwentyFirst(TestGateways.TwentyFirstAccount, "4791000001", "Salon", "Velkommen", false, ref error);
            Assert.Null(error);
            Assert.Equal("", sent.ErrorLabel);
            Assert.Equal("MessageSent", sent.MessageLabel);
            Assert.Equal("4791000001", sent.ValidMsisdn);
            Assert.Equal("Velkommen", TestGateways.Message(sent.Timestamp)[3]);

            // An unknown account comes back as an ErrorLabel rather than an exception.
            Response refused = OPUSSMSSender.SendSMSTwentyFirst("unknown", "4791000001", "Salon", "Hi", false, ref error);
            Assert.Equal("Unknown remoteId", refused.ErrorLabel);

            DataSet account = OPUSSMSSender.TestAccount(TestGateways.TwentyFirstAccount);
            Assert.True(Convert.ToInt32(account.Tables["account"].Rows[0]["balance"]) >= 1);
            Assert.Equal("Unknown remoteId", OPUSSMSSender.TestAccount("unknown").Tables["result"].Rows[0]["message"]);

            TestGateways.PostReply("4791000001", "Ja");
            // One table holds both REPORT and REPLY rows; the delivery report is found by the
            // send's timestamp as a string.
            DataTable replies = OPUSSMSSender.GetAnswer(TestGateways.TwentyFirstAccount, "0", false).Tables["reply"];
            DataRow report = replies.Rows.Cast<DataRow>().Single(r => (string)r["replyType"] == "REPORT" && (string)r["timestamp"] == sent.Timestamp.ToString());
            Assert.Equal("DELIVERED", report["status"]);
            DataRow reply = replies.Rows.Cast<DataRow>().Single(r => (string)r["replyType"] == "REPLY");
            Assert.Equal("Ja", reply["message"]);
            // The reply carries the timestamp of the message it answers.
            Assert.Equal(sent.Timestamp.ToString(), reply["timestamp"]);
        }

        /// <summary>
        /// Builds a one-row SMSSettings table in the shape that GetSmsSettingsForBusinessId reads
        /// for business 2, with the password in DecryptedData.
        /// </summary>
        private static SmsSettings LinkMobilitySettings(string password)
        {
            var ds = new DataSet();
            DataTable t = ds.Tables.Add("SMSSettings");
            foreach (string c in new[] { "Business_ID", "SMS_SupplierId", "Active", "LinkMobilityServiceId" }) t.Columns.Add(c, typeof(int));
            t.Columns.Add("LinkMobilityUserName");
            t.Columns.Add("DecryptedData");
            t.Rows.Add(2, 2, 1, TestGateways.LinkMobilityServiceId, TestGateways.LinkMobilityUser, password);
            var settings = new SmsSettings();
            settings.GetSmsSettingsForBusinessId(ds, 2);
            return settings;
        }

        [Fact]
        public void LinkMobilitySendsAndGetsReportsAndRepliesThroughTheSecondEndpoint()
        {
            Exception error = null;
            Response sent = OPUSSMSSender.SendSMSLinkMobility(LinkMobilitySettings(TestGateways.LinkMobilityPassword), "4791000002", "Salon Bella Vista", "Hei", true, ref error);
            Assert.Null(error);
            Assert.Equal("", sent.ErrorLabel);
            // On a successful send the gateway's result code becomes the MessageLabel.
            Assert.Equal("ResultCode: 1005", sent.MessageLabel);
            Assert.Equal(new[] { "LinkMobility", "4791000002", "0", "Hei" }, TestGateways.Message(sent.Timestamp));

            Response refused = OPUSSMSSender.SendSMSLinkMobility(LinkMobilitySettings("wrong"), "4791000002", "Salon", "Hei", false, ref error);
            Assert.Equal("1100, Invalid username, password or service id", refused.ErrorLabel);

            TestGateways.PostReply("4791000002", "Nei");
            // GetReplyListLinkMobility is private, so it is called through reflection; its second
            // argument receives the error, and null there means no error.
            MethodInfo getReplies = typeof(OPUSSMSSender).GetMethod("GetReplyListLinkMobility", BindingFlags.NonPublic | BindingFlags.Static);
            var args = new object[] { LinkMobilitySettings(TestGateways.LinkMobilityPassword), null };
            var replies = (LinkMobilityService_MO.reply[])getReplies.Invoke(null, args);
            Assert.Null(args[1]);
            // The delivery report for the sent message carries response code 1001.
            Assert.Equal(1001, replies.Single(r => r.replyType == "REPORT" && r.messageId == sent.Timestamp).responseCode);
            LinkMobilityService_MO.reply reply = replies.Single(r => r.replyType == "REPLY");
            Assert.Equal("Nei", reply.userdata);
            Assert.Equal("4791000002", reply.destination);
            Assert.Equal(sent.Timestamp, reply.messageId);
        }
    }
}
