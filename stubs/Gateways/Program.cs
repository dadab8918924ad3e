// Stand-in for the SMS gateways: starts the 21st HTTP gateway and LinkMobility's DLRMOWS service.
using System;
using System.ServiceModel;
using System.Threading;
using SyteTra.LinkMobilityService_MO;

namespace StandIn.Gateways
{
    public class Gateways
    {
        public readonly GatewayState State = new GatewayState();
        private readonly TwentyFirstGateway _twentyFirst;
        private readonly ServiceHost _linkMobility;

        public Gateways(int twentyFirstPort, int linkMobilityPort)
        {
            _twentyFirst = new TwentyFirstGateway(State, twentyFirstPort);
            _linkMobility = new ServiceHost(new LinkMobilityService(State), new Uri(string.Format("http://127.0.0.1:{0}/DLRMOWS", linkMobilityPort)));
            _linkMobility.AddServiceEndpoint(typeof(DLRMOWS), new BasicHttpBinding(), "");
        }

        public void Start()
        {
            _twentyFirst.Start();
            _linkMobility.Open();
        }

        /// <summary>
        /// GatewaysStandIn.exe [--twentyfirst-port 8021] [--linkmobility-port 8022]
        ///     [--twentyfirst REMOTEID[,REMOTEID...]] [--linkmobility USER:PASSWORD:SERVICEID[,...]]
        /// </summary>
        public static void Main(string[] args)
        {
            int twentyFirstPort = 8021, linkMobilityPort = 8022;
            string twentyFirst = "", linkMobility = "";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--twentyfirst-port": twentyFirstPort = int.Parse(args[i + 1]); break;
                    case "--linkmobility-port": linkMobilityPort = int.Parse(args[i + 1]); break;
                    case "--twentyfirst": twentyFirst = args[i + 1]; break;
                    case "--linkmobility": linkMobility = args[i + 1]; break;
                    default: Console.Error.WriteLine("Usage: GatewaysStandIn.exe [--twentyfirst-port N] [--linkmobility-port N] [--twentyfirst IDS] [--linkmobility USER:PASSWORD:SERVICEID,...]"); return;
                }
            }
            var gateways = new Gateways(twentyFirstPort, linkMobilityPort);
            foreach (string id in twentyFirst.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) gateways.State.TwentyFirstAccounts.Add(id);
            foreach (string login in linkMobility.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) gateways.State.LinkMobilityAccounts.Add(login);
            gateways.Start();
            Console.WriteLine("21st gateway at http://127.0.0.1:{0}/gateway/, LinkMobility at http://127.0.0.1:{1}/DLRMOWS, replies: http://127.0.0.1:{0}/reply?msisdn=...&text=...",
                twentyFirstPort, linkMobilityPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
