// Stand-in for SQL Server (stubs/SqlServer): a TDS 7.4 server on 127.0.0.1 that hands the SQL of
// the booking system's SMS programs to SQLite, one file per database in a data folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIn.SqlServer
{
    /// <summary>
    /// Serves a TDS endpoint on the loopback address only. Start registers the SQLite functions,
    /// then an accept thread hands each client to a TdsSession on its own background thread. Each
    /// database is a .db file in the data folder. Main reads flag-value pairs and may first create
    /// a database from its scripts joined with GO lines, then sleeps forever.
    /// </summary>
    public class Server
    {
        private readonly TcpListener _listener;
        public readonly string DataFolder;

        public Server(int port, string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>Starts listening; each connection is served on a thread of its own.</summary>
        public void Start()
        {
            SqlFunctions.Register();
            _listener.Start();
            var accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => new TdsSession(this, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true };
            accept.Start();
        }

        public string DatabaseFile(string name)
        {
            return Path.Combine(DataFolder, name + ".db");
        }

        public bool DatabaseExists(string name)
        {
            return string.Equals(name, "master", StringComparison.OrdinalIgnoreCase) || File.Exists(DatabaseFile(name));
        }

        /// <summary>
        /// SqlServerStandIn.exe [--port N] [--data FOLDER] [--create NAME --script FILE [--script FILE...]]
        /// </summary>
        public static void Main(string[] args)
        {
            int port = 14330;
            string data = "sqldata", create = null;
            var scripts = new System.Collections.Generic.List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": data = args[i + 1]; break;
                    case "--create": create = args[i + 1]; break;
                    case "--script": scripts.Add(args[i + 1]); break;
                    default: Console.Error.WriteLine("Usage: SqlServerStandIn.exe [--port N] [--data FOLDER] [--create NAME --script FILE [--script FILE...]]"); return;
                }
            }
            var server = new Server(port, data);
            if (create != null)
            {
                SqlFunctions.Register();
                server.CreateDatabase(create, string.Join("\nGO\n", scripts.Select(File.ReadAllText)));
                Console.WriteLine("Database {0} made in {1}", create, server.DatabaseFile(create));
            }
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}, data in {1}", server.Port, server.DataFolder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Makes the database file and runs a T-SQL script in it (GO lines split batches).</summary>
        public void CreateDatabase(string name, string script)
        {
            using (var engine = new SqlEngine(this, "master"))
            {
                engine.Execute("CREATE DATABASE [" + name + "]", null);
            }
            using (var engine = new SqlEngine(this, name))
            {
                foreach (string batch in System.Text.RegularExpressions.Regex.Split(script ?? "", @"^\s*GO\s*$",
                    System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    foreach (var result in engine.Execute(batch, null))
                        if (result.Error != null) throw new InvalidOperationException(result.Error.Message);
                }
            }
        }
    }
}
