/*
 * Gives each test its own database on a single StandIn SQL server that is started lazily for the
 * whole test process. Building an instance loads the schema, plus an optional data script, into a
 * new database. It then replaces SettingsHandler.ConfigObject with a config that lists only that
 * database and sets OPUSSMSDataAccess.GetDateSql. Scalar and Execute run parameterized SQL on a
 * fresh connection for each call. AddSettings and AddSms insert rows shaped the way the service
 * reads them.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using RALLAVIK.SMSService;
using RALLAVIK.SMSServiceClient.ConfigurationNs;
using SyteTra.Settings;

namespace OPUSSMS.Tests
{
    /// <summary>
    /// A fresh database made from the schema on the SQL Server stand-in, which runs in the test
    /// process on a free port; the service's settings point at it.
    /// </summary>
    public sealed class TestDatabase
    {
        /// <summary>
        /// Lazy creates the server once, on first use by any instance or by Unreachable. Port 0 is
        /// passed and the real port is read back from Port. The data folder has a unique name in
        /// the temp directory.
        /// </summary>
        private static readonly Lazy<StandIn.SqlServer.Server> SqlServer = new Lazy<StandIn.SqlServer.Server>(() =>
        {
            var server = new StandIn.SqlServer.Server(0, Path.Combine(Path.GetTempPath(), "opussms-sql-" + Guid.NewGuid().ToString("N")));
            server.Start();
            return server;
        });

        public readonly DatabaseConfiguration Config;
        public readonly string ConnectionString;

        /// <param name="data">a script of tests/data run after the schema</param>
        public TestDatabase(string data = null)
        {
            StandIn.SqlServer.Server server = SqlServer.Value;
            // Eight hex characters from a new Guid give each instance its own database on the
            // shared server, for example "Salon3f9a0c1b".
            string name = "Salon" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string folder = Path.GetDirectoryName(typeof(TestDatabase).Assembly.Location);
            // A GO line sits between the schema and the data script, so the data script runs as a
            // separate batch after the schema.
            server.CreateDatabase(name, File.ReadAllText(Path.Combine(folder, "schema.sql")) +
                (data == null ? "" : "\nGO\n" + File.ReadAllText(Path.Combine(folder, data))));
            Config = new DatabaseConfiguration { Server = "127.0.0.1," + server.Port, Database = name, Username = "sa", Password = "x" };
            ConnectionString = OPUSSMSDataAccess.GetConnectionString(Config);
            // Each construction replaces the static config. With several TestDatabase instances,
            // the service sees only the database that was built last.
            SettingsHandler.ConfigObject = new SmsServiceConfiguration();
            SettingsHandler.ConfigObject.DatabasList.Add(Config);
            // GetDateSql is a static on OPUSSMSDataAccess, so it is assigned here before any data
            // access in the test.
            OPUSSMSDataAccess.GetDateSql = new GeneralFunctions().CreateGetDateSql();
        }

        public static string Unreachable()
        {
            // No instance ever creates a database called "Missing" on this server, so opening this
            // connection string fails. Reading SqlServer.Value still starts the server if needed.
            return OPUSSMSDataAccess.GetConnectionString(new DatabaseConfiguration { Server = "127.0.0.1," + SqlServer.Value.Port, Database = "Missing", Username = "sa", Password = "x" });
        }

        public object Scalar(string sql, params object[] values)
        {
            using (var c = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = Command(c, sql, values))
            {
                c.Open();
                return cmd.ExecuteScalar();
            }
        }

        public int Execute(string sql, params object[] values)
        {
            using (var c = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = Command(c, sql, values))
            {
                c.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        private static SqlCommand Command(SqlConnection c, string sql, object[] values)
        {
            var cmd = new SqlCommand(sql, c);
            // Values bind by position as @p0, @p1, and so on. A null becomes DBNull.Value, because
            // AddWithValue with a bare null leaves the parameter without a value and SqlClient
            // then reports it as not supplied.
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Adds a business's SMSSettings row, its secret as the cipher the service decrypts.</summary>
        public void AddSettings(int businessId, short supplier, string secret, bool active = true)
        {
            // The secret is Blowfish-encrypted and turned into bytes through CipherEncoding, the
            // byte form the service decrypts from these columns.
            byte[] cipher = RALLAVIK.Crypto.Blowfish.CipherEncoding.GetBytes(RALLAVIK.Crypto.Blowfish.Encrypt("<settings-encryption-key>", secret));
            // Supplier 1 puts the cipher in SenderID. Supplier 2 fills the LinkMobility user,
            // service id and password (the cipher) from TestGateways. Any other supplier leaves
            // all four columns null. For example, AddSettings(5, 2, "s") gives SenderID null,
            // LinkMobilityUserName "salon" and LinkMobilityServiceId 42.
            Execute("INSERT INTO SMSSettings (Business_ID, SMS_SupplierId, SenderID, LinkMobilityUserName, LinkMobilityServiceId, LinkMobilityPassword, Active) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", businessId, supplier, supplier == 1 ? cipher : null,
                supplier == 2 ? TestGateways.LinkMobilityUser : null, supplier == 2 ? (object)TestGateways.LinkMobilityServiceId : null,
                supplier == 2 ? cipher : null, active);
        }

        public short Status(int smsId)
        {
            // An unknown smsId makes ExecuteScalar return null, and unboxing that to short throws.
            return (short)Scalar("SELECT Status FROM SMS WHERE SMSID = @p0", smsId);
        }

        /// <summary>Adds an SMS; returns its SMSID.</summary>
        public int AddSms(int businessId, string receiver, short status = 1, DateTime? scheduled = null, DateTime? expire = null,
            bool requiresReply = false, DateTime? sent = null, long? externalId = null, short? supplier = null, int customerId = 0)
        {
            // By default the SMS was created a day ago, was scheduled ten minutes ago and expires
            // in five hours. It is therefore due now and not expired, measured by this process's
            // clock.
            DateTime now = DateTime.Now;
            Execute("INSERT INTO SMS (Type, RequiresReply, Created, Scheduled, Expire, Sent, Status, Receiver, Sender, Message, " +
                    "ExternalID, Business_ID, SMS_SupplierId, Customer_ID) VALUES (1, @p0, @p1, @p2, @p3, @p4, @p5, @p6, 'Salon', 'Booking', @p7, @p8, @p9, @p10)",
                requiresReply, now.AddDays(-1), scheduled ?? now.AddMinutes(-10), expire ?? now.AddHours(5), sent, status, receiver,
                externalId, businessId, supplier, customerId);
            // The new id is taken as max(SMSID), which holds because each instance inserts into
            // its own database one row at a time.
            return (int)Scalar("SELECT max(SMSID) FROM SMS");
        }
    }
}
