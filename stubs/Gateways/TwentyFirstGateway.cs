// Stand-in for the 21st SMS gateway: sendsms.jsp, testaccount.jsp and getreplies.jsp under its base
// URL, answered as the service reads them, and /reply, where a test or a person posts a phone's
// reply (msisdn, text) to the latest message sent to that phone on either gateway, and /messages,
// which lists the messages sent on both gateways, one a line: id, gateway, msisdn, dcs, text.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Web;

namespace StandIn.Gateways
{
    public class TwentyFirstGateway
    {
        private readonly GatewayState _state;
        private readonly HttpListener _listener = new HttpListener();

        public TwentyFirstGateway(GatewayState state, int port)
        {
            _state = state;
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>The query as the service sends it: values URL-encoded in the default code page.</summary>
        private static NameValueCollection Query(Uri url)
        {
            return HttpUtility.ParseQueryString(url.Query, Encoding.Default);
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                NameValueCollection q = Query(context.Request.Url);
                string path = context.Request.Url.AbsolutePath;
                string body = "";
                if (path.EndsWith("/sendsms.jsp")) SendSms(q, response);
                else if (path.EndsWith("/testaccount.jsp")) body = TestAccount(q["remoteId"]);
                else if (path.EndsWith("/getreplies.jsp")) body = GetReplies(q["remoteId"]);
                else if (path == "/reply")
                {
                    PendingReply reply = _state.PostReply(q["msisdn"], q["text"]);
                    if (reply == null) response.StatusCode = 404;
                    body = reply == null ? "No message was sent to " + q["msisdn"] : "Reply to message " + reply.Message.Id + " on " + reply.Message.Gateway;
                }
                else if (path == "/messages") body = _state.Listing();
                else response.StatusCode = 404;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.ContentType = body.StartsWith("<") ? "text/xml; charset=utf-8" : "text/plain; charset=utf-8";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            finally
            {
                response.Close();
            }
        }

        private void SendSms(NameValueCollection q, HttpListenerResponse response)
        {
            string remoteId = q["remoteId"], msisdn = q["msisdn"];
            if (!_state.TwentyFirstAccounts.Contains(remoteId ?? ""))
            {
                response.AddHeader("errorlabel", "Unknown remoteId");
                return;
            }
            if (!GatewayState.PlausibleMsisdn(msisdn))
            {
                response.AddHeader("errorlabel", "Invalid msisdn");
                return;
            }
            SentMessage message = _state.Send(GatewayState.TwentyFirst, remoteId, msisdn, q["message"], 0);
            response.AddHeader("timestamp", message.Id.ToString());
            response.AddHeader("messagetext", "The message has been sent");
            response.AddHeader("messagelabel", "MessageSent");
            response.AddHeader("validmsisdn", message.Msisdn);
        }

        private string TestAccount(string remoteId)
        {
            if (!_state.TwentyFirstAccounts.Contains(remoteId ?? ""))
                return "<testaccount><result><message>Unknown remoteId</message></result></testaccount>";
            return string.Format("<testaccount><account><balance>{0}</balance><fromDate>{1}</fromDate><blocked>false</blocked></account></testaccount>",
                _state.SentCount(GatewayState.TwentyFirst, remoteId), GatewayState.ToMilliseconds(_state.Started));
        }

        private string GetReplies(string remoteId)
        {
            var xml = new StringBuilder("<replies>");
            foreach (SentMessage m in _state.TakeReports(GatewayState.TwentyFirst, remoteId ?? ""))
                xml.AppendFormat("<reply><replyType>REPORT</replyType><timestamp>{0}</timestamp><status>DELIVERED</status></reply>", m.Id);
            foreach (PendingReply r in _state.TakeReplies(GatewayState.TwentyFirst, remoteId ?? ""))
                xml.AppendFormat("<reply><replyType>REPLY</replyType><msisdn>{0}</msisdn><message>{1}</message><replyTimestamp>{2}</replyTimestamp>" +
                    "<timestamp>{3}</timestamp><collectedTimeStamp>{4}</collectedTimeStamp></reply>",
                    r.Message.Msisdn, SecurityElement.Escape(r.Text), r.Timestamp, r.Message.Id, GatewayState.Now());
            return xml.Append("</replies>").ToString();
        }
    }
}
