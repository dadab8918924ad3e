// Stand-in for SQL Server: runs a T-SQL batch on one database's SQLite file. It knows the T-SQL
// that the programs send: statements without separators, IF / ELSE with BEGIN / END blocks and
// EXISTS, [bracketed] names, N'...' and 0x... literals, TOP n, @@IDENTITY, sys.columns, OBJECT_ID,
// master..sysdatabases, CREATE DATABASE and CREATE TABLE with IDENTITY.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace StandIn.SqlServer
{
    /// <summary>
    /// Splits a T-SQL batch into tokens and walks IF, ELSE and BEGIN/END itself. The rest is cut
    /// into single statements, which Rewrite turns into SQLite text and runs with the caller's
    /// parameters. Branches not taken are still parsed so that positions advance. Each column of a
    /// SELECT result gets a SqlType from its declared SQLite type or, failing that, from its
    /// values, and each value is normalized to that type.
    /// </summary>
    public enum SqlType { Int, SmallInt, BigInt, Bit, NVarChar, VarBinary, DateTime, SmallDateTime }

    public class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class Column
    {
        public string Name;
        public SqlType Type;
    }

    /// <summary>What one statement gives back: a result set, a row count, or an error.</summary>
    public class StatementResult
    {
        public List<Column> Columns;
        public List<object[]> Rows;
        public long RowCount;
        public bool HasCount;
        public ushort CurCmd;
        public SqlError Error;
    }

    public sealed class SqlEngine : IDisposable
    {
        private enum K { Word, Quoted, Str, Num, Param, Sym }

        private class Tok
        {
            public K Kind;
            public string Text;
            public Tok(K kind, string text) { Kind = kind; Text = text; }
            public bool Is(string word) { return Kind == K.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
            public override string ToString() { return Text; }
        }

        private static readonly string[] StatementStarts = { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "BEGIN", "END", "ELSE", "CREATE", "SET", "DECLARE", "EXEC", "EXECUTE" };

        private readonly Server _server;
        private SqliteConnection _connection;
        public string Database { get; private set; }

        public SqlEngine(Server server, string database)
        {
            _server = server;
            Open(database);
        }

        private void Open(string database)
        {
            if (!_server.DatabaseExists(database))
                throw new SqlError(4060, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
            bool master = string.Equals(database, "master", StringComparison.OrdinalIgnoreCase);
            // master is an empty in-memory SQLite database here, so unlike SQL Server nothing
            // written to master outlasts its connection.
            _connection = new SqliteConnection("Data Source=" + (master ? ":memory:" : _server.DatabaseFile(database)) + ";Version=3");
            _connection.Open();
            using (var cmd = new SqliteCommand("PRAGMA busy_timeout = 30000", _connection)) cmd.ExecuteNonQuery();
            Database = master ? "master" : database;
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>Runs a batch; the first error ends it, as a compile or statement error does.</summary>
        public List<StatementResult> Execute(string sql, Dictionary<string, object> parameters)
        {
            // Unlike SQL Server, which goes on after many run-time statement errors, any exception
            // here ends the whole batch and becomes the last result.
            var results = new List<StatementResult>();
            try
            {
                List<Tok> toks = Tokenize(sql);
                int pos = 0;
                while (pos < toks.Count) RunStatement(toks, ref pos, true, parameters, results);
            }
            catch (SqlError e)
            {
                results.Add(new StatementResult { Error = e });
            }
            catch (SqliteException e)
            {
                results.Add(new StatementResult { Error = Translate(e) });
            }
            catch (Exception e)
            {
                results.Add(new StatementResult { Error = new SqlError(50000, e.Message) });
            }
            foreach (StatementResult failed in results.Where(r => r.Error != null))
                Console.Error.WriteLine("Error {0}: {1}\n  in: {2}", failed.Error.Number, failed.Error.Message, sql);
            return results;
        }

        private static SqlError Translate(SqliteException e)
        {
            string message = e.Message;
            Match m = Regex.Match(message, @"no such table: (?:\w+\.)?(\S+)");
            if (m.Success) return new SqlError(208, string.Format("Invalid object name '{0}'.", m.Groups[1].Value));
            m = Regex.Match(message, @"no such column: (\S+)");
            if (m.Success) return new SqlError(207, string.Format("Invalid column name '{0}'.", m.Groups[1].Value));
            m = Regex.Match(message, "near \"([^\"]*)\": syntax error");
            if (m.Success) return new SqlError(102, string.Format("Incorrect syntax near '{0}'.", m.Groups[1].Value));
            // Any SQLite message not matched above keeps SQLite's own text under number 50000, not
            // the number SQL Server would raise.
            return new SqlError(50000, message);
        }

        #region Tokens

        private static List<Tok> Tokenize(string sql)
        {
            var toks = new List<Tok>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int end = sql.IndexOf("*/", i + 2); i = end < 0 ? sql.Length : end + 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    int start = c == '\'' ? i : i + 1;
                    int j = start + 1;
                    while (j < sql.Length) { if (sql[j] == '\'') { if (j + 1 < sql.Length && sql[j + 1] == '\'') j += 2; else break; } else j++; }
                    toks.Add(new Tok(K.Str, sql.Substring(start, j - start + 1)));
                    i = j + 1;
                    continue;
                }
                if (c == '[') { int j = sql.IndexOf(']', i); toks.Add(new Tok(K.Quoted, sql.Substring(i, j - i + 1))); i = j + 1; continue; }
                if (c == '"') { int j = sql.IndexOf('"', i + 1); toks.Add(new Tok(K.Quoted, sql.Substring(i, j - i + 1))); i = j + 1; continue; }
                if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
                {
                    int j = i + 1;
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_' || sql[j] == '@' || sql[j] == '$' || sql[j] == '#')) j++;
                    toks.Add(new Tok(c == '@' ? K.Param : K.Word, sql.Substring(i, j - i)));
                    i = j;
                    continue;
                }
                if (c == '0' && i + 1 < sql.Length && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    int j = i + 2;
                    while (j < sql.Length && Uri.IsHexDigit(sql[j])) j++;
                    toks.Add(new Tok(K.Str, "X'" + sql.Substring(i + 2, j - i - 2) + "'"));
                    i = j;
                    continue;
                }
                if (char.IsDigit(c))
                {
                    int j = i + 1;
                    while (j < sql.Length && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
                    toks.Add(new Tok(K.Num, sql.Substring(i, j - i)));
                    i = j;
                    continue;
                }
                string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                if (two == "<=" || two == ">=" || two == "<>" || two == "!=") { toks.Add(new Tok(K.Sym, two)); i += 2; continue; }
                toks.Add(new Tok(K.Sym, c.ToString()));
                i++;
            }
            return toks;
        }

        private static bool IsStatementStart(Tok t)
        {
            return t.Kind == K.Word && StatementStarts.Any(t.Is);
        }

        /// <summary>
        /// The tokens of one plain statement from pos: up to a ';' or the next statement's keyword
        /// outside parentheses (a SELECT inside INSERT ... SELECT stays).
        /// </summary>
        private static List<Tok> TakeStatement(List<Tok> toks, ref int pos)
        {
            var list = new List<Tok> { toks[pos++] };
            bool insert = list[0].Is("INSERT"), values = false;
            int depth = 0, cases = 0;
            while (pos < toks.Count)
            {
                Tok t = toks[pos];
                if (t.Text == "(") depth++;
                else if (t.Text == ")") depth--;
                else if (depth == 0)
                {
                    if (t.Text == ";") { pos++; break; }
                    if (t.Is("CASE")) cases++;
                    else if (t.Is("VALUES")) values = true;
                    else if (cases > 0 && t.Is("END")) cases--;
                    else if (cases == 0 && IsStatementStart(t) && !t.Is("SET"))
                    {
                        if (!(t.Is("SELECT") && insert && !values)) break;
                    }
                }
                list.Add(t);
                pos++;
            }
            return list;
        }

        #endregion

        #region Control flow

        private void RunStatement(List<Tok> toks, ref int pos, bool execute, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            Tok first = toks[pos];
            if (first.Text == ";") { pos++; return; }
            if (first.Is("IF"))
            {
                pos++;
                var condition = new List<Tok>();
                int depth = 0;
                while (pos < toks.Count && !(depth == 0 && IsStatementStart(toks[pos])))
                {
                    if (toks[pos].Text == "(") depth++;
                    else if (toks[pos].Text == ")") depth--;
                    condition.Add(toks[pos++]);
                }
                bool holds = execute && Evaluate(condition, parameters);
                RunStatement(toks, ref pos, holds, parameters, results);
                if (pos < toks.Count && toks[pos].Is("ELSE"))
                {
                    pos++;
                    RunStatement(toks, ref pos, execute && !holds, parameters, results);
                }
                return;
            }
            if (first.Is("BEGIN"))
            {
                pos++;
                while (pos < toks.Count && !toks[pos].Is("END")) RunStatement(toks, ref pos, execute, parameters, results);
                pos++;
                return;
            }
            if (first.Is("END") || first.Is("ELSE"))
                throw new SqlError(156, string.Format("Incorrect syntax near the keyword '{0}'.", first.Text));
            List<Tok> statement = TakeStatement(toks, ref pos);
            if (!execute) return;
            if (first.Is("EXEC") || first.Is("EXECUTE")) RunExec(statement, parameters, results);
            else results.Add(RunSimple(statement, parameters));
        }

        /// <summary>EXEC sp_executesql N'statement', N'declarations', @name = value, ...</summary>
        private void RunExec(List<Tok> t, Dictionary<string, object> parameters, List<StatementResult> results)
        {
            if (t.Count < 3 || !t[1].Is("sp_executesql") || t[2].Kind != K.Str)
                throw new SqlError(2812, string.Format("Could not find stored procedure '{0}'.", t.Count > 1 ? t[1].Text : ""));
            var inner = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 3; i + 2 < t.Count; i++)
            {
                if (t[i].Kind != K.Param || t[i + 1].Text != "=") continue;
                Tok v = t[i + 2];
                object value;
                if (v.Kind == K.Param) parameters.TryGetValue(v.Text, out value);
                else value = v.Kind == K.Str ? Literal(v.Text) : v.Is("NULL") ? null : (object)long.Parse(v.Text, CultureInfo.InvariantCulture);
                inner[t[i].Text] = value;
            }
            List<Tok> toks = Tokenize(Literal(t[2].Text));
            int pos = 0;
            while (pos < toks.Count) RunStatement(toks, ref pos, true, inner, results);
        }

        private static string Literal(string quoted)
        {
            return quoted.Substring(1, quoted.Length - 2).Replace("''", "'");
        }

        private bool Evaluate(List<Tok> condition, Dictionary<string, object> parameters)
        {
            using (SqliteCommand cmd = Command("SELECT CASE WHEN " + Rewrite(condition) + " THEN 1 ELSE 0 END", parameters))
                return Convert.ToInt64(cmd.ExecuteScalar()) == 1;
        }

        #endregion

        #region Statements

        private StatementResult RunSimple(List<Tok> t, Dictionary<string, object> parameters)
        {
            string verb = t[0].Text.ToUpperInvariant();
            if (verb == "CREATE" && t.Count > 2 && t[1].Is("DATABASE"))
            {
                string name = Unquote(t[2].Text);
                if (_server.DatabaseExists(name)) throw new SqlError(1801, string.Format("Database '{0}' already exists. Choose a different database name.", name));
                // CREATE DATABASE only makes an empty SQLite file; anything after the name is
                // ignored.
                using (var c = new SqliteConnection("Data Source=" + _server.DatabaseFile(name) + ";Version=3")) { c.Open(); }
                return new StatementResult();
            }
            // SET and DECLARE do nothing here: session options are not applied and declared
            // variables get no value, unlike in SQL Server.
            if (verb == "SET" || verb == "DECLARE") return new StatementResult();

            string sql = verb == "CREATE" ? RewriteCreate(t) : Rewrite(t);
            if (sql.IndexOf("sysdatabases", StringComparison.OrdinalIgnoreCase) >= 0) FillSysDatabases();
            using (SqliteCommand cmd = Command(sql, parameters))
            {
                if (verb != "SELECT")
                {
                    int count = cmd.ExecuteNonQuery();
                    ushort curCmd = verb == "INSERT" ? (ushort)0xC3 : verb == "UPDATE" ? (ushort)0xC5 : verb == "DELETE" ? (ushort)0xC4 : (ushort)0;
                    return new StatementResult { RowCount = count, HasCount = curCmd != 0, CurCmd = curCmd };
                }
                using (SqliteDataReader reader = cmd.ExecuteReader())
                    return ReadResult(reader);
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            var cmd = new SqliteCommand(sql, _connection);
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    if (sql.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object value = p.Value is DateTime ? SqlFunctions.Format((DateTime)p.Value) : p.Value ?? DBNull.Value;
                    cmd.Parameters.Add(new SqliteParameter(p.Key, value));
                }
            }
            return cmd;
        }

        private static StatementResult ReadResult(SqliteDataReader reader)
        {
            var result = new StatementResult { Columns = new List<Column>(), Rows = new List<object[]>(), CurCmd = 0xC1, HasCount = true };
            var declared = new string[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                result.Columns.Add(new Column { Name = reader.GetName(i) });
                declared[i] = (reader.GetDataTypeName(i) ?? "").ToLowerInvariant();
            }
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    object v;
                    try { v = reader.GetValue(i); }
                    catch (FormatException) { v = reader.GetString(i); }
                    row[i] = v;
                }
                result.Rows.Add(row);
            }
            for (int i = 0; i < declared.Length; i++)
            {
                int column = i;
                SqlType? type = Declared(declared[i]);
                // A column with no declared SQLite type, such as an expression, is typed from its
                // values: an empty or all-null column becomes NVarChar and whole numbers become
                // Int or BigInt, where SQL Server would report the expression's own type.
                result.Columns[i].Type = type ?? Infer(result.Rows.Select(r => r[column]).Where(v => v != null && !(v is DBNull)).ToList());
                foreach (object[] row in result.Rows) row[i] = Normalize(row[i], result.Columns[i].Type);
            }
            result.RowCount = result.Rows.Count;
            return result;
        }

        private static SqlType? Declared(string decl)
        {
            if (decl.StartsWith("smallint")) return SqlType.SmallInt;
            if (decl.StartsWith("bigint")) return SqlType.BigInt;
            if (decl.StartsWith("int")) return SqlType.Int;
            if (decl.StartsWith("bit")) return SqlType.Bit;
            if (decl.StartsWith("smalldatetime")) return SqlType.SmallDateTime;
            if (decl.StartsWith("datetime")) return SqlType.DateTime;
            if (decl.StartsWith("image") || decl.StartsWith("varbinary") || decl.StartsWith("binary")) return SqlType.VarBinary;
            if (decl.StartsWith("nvarchar") || decl.StartsWith("varchar") || decl.StartsWith("nchar") || decl.StartsWith("char") || decl.StartsWith("ntext")) return SqlType.NVarChar;
            return null;
        }

        private static SqlType Infer(List<object> values)
        {
            if (values.Count == 0) return SqlType.NVarChar;
            if (values.All(v => v is long || v is int || v is short || v is bool))
                return values.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? SqlType.Int : SqlType.BigInt;
            if (values.All(v => v is byte[])) return SqlType.VarBinary;
            if (values.All(v => v is DateTime || (v is string && Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d")))) return SqlType.DateTime;
            return SqlType.NVarChar;
        }

        private static object Normalize(object v, SqlType type)
        {
            if (v == null || v is DBNull) return null;
            switch (type)
            {
                case SqlType.NVarChar: return v is byte[] ? Encoding.UTF8.GetString((byte[])v) : v is DateTime ? SqlFunctions.Format((DateTime)v) : Convert.ToString(v, CultureInfo.InvariantCulture);
                case SqlType.VarBinary: return v is byte[] ? v : Encoding.Default.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                case SqlType.DateTime:
                case SqlType.SmallDateTime: return SqlFunctions.ToDateTime(v);
                default: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
        }

        private void FillSysDatabases()
        {
            var sql = new StringBuilder("CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name nvarchar(128), dbid smallint, crdate datetime); DELETE FROM temp.sysdatabases;");
            sql.Append("INSERT INTO temp.sysdatabases VALUES ('master', 1, '2000-01-01T00:00:00'), ('tempdb', 2, '2000-01-01T00:00:00'), ('model', 3, '2000-01-01T00:00:00'), ('msdb', 4, '2000-01-01T00:00:00');");
            int id = 5;
            // dbid values follow the sorted file names, so they can shift when files are added,
            // unlike SQL Server's fixed ids.
            foreach (string file in Directory.GetFiles(_server.DataFolder, "*.db").OrderBy(f => f, StringComparer.Ordinal))
                sql.AppendFormat("INSERT INTO temp.sysdatabases VALUES ('{0}', {1}, '{2}');", Path.GetFileNameWithoutExtension(file).Replace("'", "''"), id++,
                    SqlFunctions.Format(File.GetCreationTime(file)));
            using (var cmd = new SqliteCommand(sql.ToString(), _connection)) cmd.ExecuteNonQuery();
        }

        #endregion

        #region Rewriting to SQLite

        private static string Unquote(string name)
        {
            return name.Trim('[', ']', '"');
        }

        /// <summary>T-SQL tokens to SQLite text.</summary>
        private static string Rewrite(List<Tok> source)
        {
            var t = new List<Tok>(source);
            for (int i = 0; i < t.Count; i++)
            {
                Tok k = t[i];
                if (k.Kind == K.Param && k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                    t[i] = new Tok(K.Word, "last_insert_rowid()");
                else if ((k.Is("DATEADD") || k.Is("DATEDIFF")) && i + 2 < t.Count && t[i + 1].Text == "(" && t[i + 2].Kind == K.Word)
                    t[i + 2] = new Tok(K.Str, "'" + t[i + 2].Text + "'");
                else if (k.Is("master") && i + 3 < t.Count && t[i + 1].Text == "." && t[i + 2].Text == ".")
                    t.RemoveRange(i, 3);
                else if (k.Is("sys") && i + 2 < t.Count && t[i + 1].Text == "." && t[i + 2].Is("columns"))
                {
                    t.RemoveRange(i, 3);
                    // This sys.columns has only name and object_id, and it lists only columns of
                    // tables.
                    t.Insert(i, new Tok(K.Word, "(SELECT p.name AS name, OBJECT_ID(m.name) AS object_id FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table')"));
                }
                else if (k.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
                {
                    bool parenthesized = t[i + 1].Text == "(";
                    string count = parenthesized ? t[i + 2].Text : t[i + 1].Text;
                    t.RemoveRange(i, parenthesized ? 4 : 2);
                    int depth = 0, end = i;
                    for (; end < t.Count; end++)
                    {
                        if (t[end].Text == "(") depth++;
                        else if (t[end].Text == ")") { if (depth == 0) break; depth--; }
                    }
                    t.Insert(end, new Tok(K.Word, "LIMIT " + count));
                    i--;
                }
            }
            return string.Join(" ", t.Select(x => x.Text));
        }

        /// <summary>CREATE TABLE: an IDENTITY column becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT.</summary>
        private static string RewriteCreate(List<Tok> source)
        {
            var t = new List<Tok>(source);
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("CLUSTERED") || t[i].Is("NONCLUSTERED")) { t.RemoveAt(i--); continue; }
                if (!t[i].Is("IDENTITY")) continue;
                int close = t.FindIndex(i, x => x.Text == ")");
                t.RemoveRange(i, close - i + 1);
                // The IDENTITY seed and increment are dropped, so values start at 1 and step by 1
                // whatever was asked, and the column's type becomes INTEGER.
                t[i - 1] = new Tok(K.Word, "INTEGER");
                if (i + 1 < t.Count && t[i].Is("PRIMARY") && t[i + 1].Is("KEY")) t.RemoveRange(i, 2);
                t.Insert(i, new Tok(K.Word, "PRIMARY KEY AUTOINCREMENT"));
            }
            return Rewrite(t);
        }

        #endregion
    }
}
