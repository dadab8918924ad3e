// Stand-in for LinkMobility's DLRMOWS SOAP service (SOAP 1.1, the contract of the service's proxy):
// send and getReply, with delivery reports and phone replies each handed out once.
using System.Collections.Generic;
using System.ServiceModel;
using SyteTra.LinkMobilityService_MO;

namespace StandIn.Gateways
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class LinkMobilityService : DLRMOWS
    {
        private readonly GatewayState _state;

        public LinkMobilityService(GatewayState state)
        {
            _state = state;
        }

        private static string Account(string username, string password, int serviceId)
        {
            return username + ":" + password + ":" + serviceId;
        }

        public sendResult send(sendParameters p)
        {
            if (!_state.LinkMobilityAccounts.Contains(Account(p.username, p.password, p.serviceId)))
                return new sendResult { resultCode = 1100, resultDescription = "Invalid username, password or service id" };
            if (!GatewayState.PlausibleMsisdn(p.destination))
                return new sendResult { resultCode = 1101, resultDescription = "Invalid destination" };
            SentMessage message = _state.Send(GatewayState.LinkMobility, Account(p.username, p.password, p.serviceId), p.destination, p.userData, p.dcs);
            return new sendResult { resultCode = 1005, resultDescription = "Message accepted", messageId = message.Id, messageIdSpecified = true };
        }

        public reply[] getReply(int serviceId, string username, string password)
        {
            string account = Account(username, password, serviceId);
            var replies = new List<reply>();
            if (!_state.LinkMobilityAccounts.Contains(account)) return replies.ToArray();
            foreach (SentMessage m in _state.TakeReports(GatewayState.LinkMobility, account))
                replies.Add(new reply { replyType = "REPORT", responseCode = 1001, messageId = m.Id });
            foreach (PendingReply r in _state.TakeReplies(GatewayState.LinkMobility, account))
                replies.Add(new reply { replyType = "REPLY", destination = r.Message.Msisdn, userdata = r.Text, timestamp = r.Timestamp, messageId = r.Message.Id });
            return replies.ToArray();
        }
    }
}
