// Stand-in for SQL Server: the T-SQL functions that the programs' SQL calls, as SQLite functions.
// Datetimes are kept as text in one form, yyyy-MM-ddTHH:mm:ss, the form of the code's
// ToString("s") literals, so that text comparisons order them as SQL Server orders datetimes.
using System;
using System.Globalization;
using Mono.Data.Sqlite;

namespace StandIn.SqlServer
{
    /// <summary>
    /// Registers SQLite scalar functions named after T-SQL ones, once per process and under a lock.
    /// They take and give datetimes as text in DateFormat, and table ids as a hash of the
    /// lowercased name without brackets or dbo.
    /// </summary>
    public static class SqlFunctions
    {
        public const string DateFormat = "yyyy-MM-ddTHH:mm:ss";
        private static bool _registered;

        public static void Register()
        {
            lock (typeof(SqlFunctions))
            {
                if (_registered) return;
                _registered = true;
                foreach (Type t in new[] { typeof(GetDate), typeof(GetUtcDate), typeof(DateAdd), typeof(DateDiff), typeof(Checksum), typeof(ObjectId) })
                    SqliteFunction.RegisterFunction(t);
            }
        }

        public static string Format(DateTime value)
        {
            return value.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDateTime(object value)
        {
            if (value is DateTime) return (DateTime)value;
            return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        /// <summary>An object id for a table name, the same for [dbo].[Name], Name and N'Name'.</summary>
        public static long TableId(string name)
        {
            string key = name.Replace("[", "").Replace("]", "").ToLowerInvariant();
            if (key.StartsWith("dbo.")) key = key.Substring(4);
            long h = 17;
            foreach (char c in key) h = (h * 31 + c) % 2147483647;
            return h;
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class GetDate : SqliteFunction
        {
            public override object Invoke(object[] args) { return Format(DateTime.Now); }
        }

        [SqliteFunction(Name = "GETUTCDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        public class GetUtcDate : SqliteFunction
        {
            public override object Invoke(object[] args) { return Format(DateTime.UtcNow); }
        }

        /// <summary>DATEADD(part, number, date); the rewriter quotes the part.</summary>
        [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateAdd : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[1] is DBNull || args[2] is DBNull) return DBNull.Value;
                DateTime d = ToDateTime(args[2]);
                long n = Convert.ToInt64(args[1]);
                switch (args[0].ToString().ToLowerInvariant())
                {
                    case "year": case "yy": case "yyyy": return Format(d.AddYears((int)n));
                    case "month": case "mm": case "m": return Format(d.AddMonths((int)n));
                    case "day": case "dd": case "d": return Format(d.AddDays(n));
                    case "hour": case "hh": return Format(d.AddHours(n));
                    case "minute": case "mi": case "n": return Format(d.AddMinutes(n));
                    case "second": case "ss": case "s": return Format(d.AddSeconds(n));
                    // Week, quarter, millisecond and other parts that SQL Server accepts throw
                    // here, which ends the batch.
                    default: throw new ArgumentException("DATEADD part " + args[0]);
                }
            }
        }

        /// <summary>DATEDIFF(part, start, end): the number of part boundaries crossed.</summary>
        [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateDiff : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[1] is DBNull || args[2] is DBNull) return DBNull.Value;
                DateTime a = ToDateTime(args[1]), b = ToDateTime(args[2]);
                switch (args[0].ToString().ToLowerInvariant())
                {
                    case "day": case "dd": case "d": return (long)(b.Date - a.Date).TotalDays;
                    case "hour": case "hh": return Units(a, b, TimeSpan.TicksPerHour);
                    case "minute": case "mi": case "n": return Units(a, b, TimeSpan.TicksPerMinute);
                    case "second": case "ss": case "s": return Units(a, b, TimeSpan.TicksPerSecond);
                    // Parts that SQL Server's DATEDIFF also takes, such as year, month and week,
                    // throw here.
                    default: throw new ArgumentException("DATEDIFF part " + args[0]);
                }
            }

            private static long Units(DateTime a, DateTime b, long unit)
            {
                return b.Ticks / unit - a.Ticks / unit;
            }
        }

        /// <summary>CHECKSUM(...): an int hash over the values, NULL included.</summary>
        [SqliteFunction(Name = "CHECKSUM", Arguments = -1, FuncType = FunctionType.Scalar)]
        public class Checksum : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                unchecked
                {
                    int h = 0;
                    foreach (object arg in args)
                    {
                        int v;
                        if (arg is DBNull || arg == null) v = 0x5F3759DF;
                        else if (arg is byte[]) { v = 0; foreach (byte b in (byte[])arg) v = v * 31 + b; }
                        else { v = 0; foreach (char c in Convert.ToString(arg, CultureInfo.InvariantCulture).ToUpperInvariant()) v = v * 31 + c; }
                        h = ((h << 4) | (int)((uint)h >> 28)) ^ v;
                    }
                    return (long)h;
                }
            }
        }

        [SqliteFunction(Name = "OBJECT_ID", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class ObjectId : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // Any name gets a hash id here, whether or not the table exists, where SQL
                // Server's OBJECT_ID gives NULL for an unknown name.
                return args[0] is DBNull ? (object)DBNull.Value : TableId(args[0].ToString());
            }
        }
    }
}
