/*
 * Creates a fresh database per instance on one lazily started StandIn SQL server for the client
 * tests, with or without the schema. Execute and Scalar run raw SQL on a new connection built from
 * Config. AddSms inserts an SMS that is already due, with a chosen status.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using RALLAVIK.SMSServiceClient.ConfigurationNs;

namespace SMSServiceClient.Tests
{
    /// <summary>A fresh database made from the schema on the SQL Server stand-in in the test process.</summary>
    public sealed class ClientDatabase
    {
        /// <summary>
        /// One server per test process: port 0 is passed and the actual port is read through Port,
        /// and the data folder in temp is unique.
        /// </summary>
        private static readonly Lazy<StandIn.SqlServer.Server> SqlServer = new Lazy<StandIn.SqlServer.Server>(() =>
        {
            var server = new StandIn.SqlServer.Server(0, Path.Combine(Path.GetTempPath(), "smsclient-sql-" + Guid.NewGuid().ToString("N")));
            server.Start();
            return server;
        });

        public readonly DatabaseConfiguration Config;

        /// <param name="schema">false: an empty database, without the SMS tables</param>
        public ClientDatabase(bool schema = true)
        {
            string name = "Salon" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // With schema false, a null script leaves an existing database with no tables, which
            // tests use to provoke SQL errors.
            SqlServer.Value.CreateDatabase(name, schema ? File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(ClientDatabase).Assembly.Location), "schema.sql")) : null);
            Config = new DatabaseConfiguration { Server = Server, Database = name, Username = "sa", Password = "x" };
        }

        /// <summary>
        /// The "host,port" form is how SqlClient takes a port in Data Source. Reading this property
        /// starts the server if it is not running yet.
        /// </summary>
        public static string Server { get { return "127.0.0.1," + SqlServer.Value.Port; } }

        public void Execute(string sql)
        {
            // Execute runs through ExecuteScalar and discards the result.
            Scalar(sql);
        }

        public object Scalar(string sql)
        {
            using (var c = new SqlConnection(string.Format("Data Source={0};Initial Catalog={1};User ID=sa;Pwd=x", Config.Server, Config.Database)))
            using (var cmd = new SqlCommand(sql, c))
            {
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Adds an SMS due now with this status.</summary>
        public void AddSms(int status)
        {
            // The status is an int, so it is concatenated directly. The times come from the
            // server's GETDATE: scheduled an hour ago and expiring in five hours, so the row
            // counts as due right away.
            Execute("INSERT INTO SMS (Type, Created, Scheduled, Expire, Status, Receiver, Message, Business_ID) VALUES " +
                "(1, GETDATE(), DATEADD(HOUR, -1, GETDATE()), DATEADD(HOUR, 5, GETDATE()), " + status + ", '4790000001', 'Booking', 1)");
        }
    }
}
