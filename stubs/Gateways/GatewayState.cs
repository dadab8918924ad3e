// Stand-in for the SMS gateways: the accounts, the messages sent and the replies waiting, in memory,
// shared by the 21st and the LinkMobility stand-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace StandIn.Gateways
{
    public class SentMessage
    {
        public string Gateway;
        public string Account;
        public long Id;
        public string Msisdn;
        public string Text;
        public int Dcs;
        public DateTime Sent;
        public bool Reported;
    }

    public class PendingReply
    {
        public SentMessage Message;
        public string Text;
        public long Timestamp;
    }

    public class GatewayState
    {
        public const string TwentyFirst = "21st", LinkMobility = "LinkMobility";

        public readonly HashSet<string> TwentyFirstAccounts = new HashSet<string>();
        /// <summary>LinkMobility logins as "username:password:serviceId".</summary>
        public readonly HashSet<string> LinkMobilityAccounts = new HashSet<string>();
        public readonly DateTime Started = DateTime.UtcNow;
        public readonly List<SentMessage> Messages = new List<SentMessage>();
        public readonly List<PendingReply> Replies = new List<PendingReply>();
        private long _lastId;

        public static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static long ToMilliseconds(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static bool PlausibleMsisdn(string msisdn)
        {
            return msisdn != null && Regex.IsMatch(msisdn, @"^\+?\d{8,15}$");
        }

        /// <summary>Records a message; its id is a millisecond time stamp, unique per message.</summary>
        public SentMessage Send(string gateway, string account, string msisdn, string text, int dcs)
        {
            lock (this)
            {
                _lastId = Math.Max(_lastId + 1, Now());
                var message = new SentMessage { Gateway = gateway, Account = account, Id = _lastId, Msisdn = msisdn.TrimStart('+'), Text = text, Dcs = dcs, Sent = DateTime.UtcNow };
                Messages.Add(message);
                return message;
            }
        }

        /// <summary>A phone's reply: it answers the latest message sent to that msisdn.</summary>
        public PendingReply PostReply(string msisdn, string text)
        {
            lock (this)
            {
                SentMessage latest = Messages.LastOrDefault(m => m.Msisdn == (msisdn ?? "").TrimStart('+'));
                if (latest == null) return null;
                var reply = new PendingReply { Message = latest, Text = text, Timestamp = Now() };
                Replies.Add(reply);
                return reply;
            }
        }

        /// <summary>Delivery reports not yet handed out for an account; each is handed out once.</summary>
        public List<SentMessage> TakeReports(string gateway, string account)
        {
            lock (this)
            {
                List<SentMessage> reports = Messages.Where(m => m.Gateway == gateway && m.Account == account && !m.Reported).ToList();
                foreach (SentMessage m in reports) m.Reported = true;
                return reports;
            }
        }

        /// <summary>Replies waiting for an account; each is handed out once.</summary>
        public List<PendingReply> TakeReplies(string gateway, string account)
        {
            lock (this)
            {
                List<PendingReply> replies = Replies.Where(r => r.Message.Gateway == gateway && r.Message.Account == account).ToList();
                foreach (PendingReply r in replies) Replies.Remove(r);
                return replies;
            }
        }

        public string Listing()
        {
            lock (this) return string.Concat(Messages.Select(m => string.Format("{0}\t{1}\t{2}\t{3}\t{4}\n", m.Id, m.Gateway, m.Msisdn, m.Dcs, m.Text)));
        }

        public int SentCount(string gateway, string account)
        {
            lock (this) return Messages.Count(m => m.Gateway == gateway && m.Account == account);
        }
    }
}
