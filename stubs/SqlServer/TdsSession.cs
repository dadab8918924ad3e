// Stand-in for SQL Server: one client connection speaking TDS 7.4 (PRELOGIN without encryption,
// LOGIN7, SQL batches, RPC sp_executesql, attention), answering with SqlEngine's results.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace StandIn.SqlServer
{
    public sealed class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private int _packetSize = 4096;
        private byte _packetId;
        private SqlEngine _engine;

        public TdsSession(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while (ReadMessage(out type, out message))
                {
                    switch (type)
                    {
                        case PreLogin: SendPreLogin(); break;
                        case Login7: if (!Login(message)) return; break;
                        case SqlBatch: Send(Results(_engine.Execute(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), null), false)); break;
                        case Rpc: RunRpc(message); break;
                        case Attention: Send(Done(0xFD, 0x20, 0, 0)); break;
                        default: Send(Done(0xFD, 0, 0, 0)); break;
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (_engine != null) _engine.Dispose();
                _client.Close();
            }
        }

        #region Packets

        private bool ReadMessage(out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            type = 0;
            var header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) { message = null; return false; }
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var payload = new byte[length - 8];
                if (!ReadFully(payload, payload.Length)) { message = null; return false; }
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            message = body.ToArray();
            return true;
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(byte[] message)
        {
            int max = _packetSize - 8, offset = 0;
            do
            {
                int size = Math.Min(max, message.Length - offset);
                bool last = offset + size >= message.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                // Bytes 4 and 5 of the header give every packet session id 51, while SQL Server
                // gives each connection its own id.
                packet[5] = 51;
                packet[6] = ++_packetId;
                Buffer.BlockCopy(message, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < message.Length);
            _stream.Flush();
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        #endregion

        #region Login

        private void SendPreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator.
            byte[][] options = { new byte[] { 14, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var w = new BinaryWriter(new MemoryStream());
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write((byte)i);
                w.Write((byte)(offset >> 8)); w.Write((byte)offset);
                w.Write((byte)(options[i].Length >> 8)); w.Write((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] option in options) w.Write(option);
            Send(((MemoryStream)w.BaseStream).ToArray());
        }

        /// <summary>
        /// LOGIN7's user name and password are never read, so the login succeeds whenever the
        /// database opens. SQL Server checks the credentials and refuses wrong ones with error
        /// 18456.
        /// </summary>
        private bool Login(byte[] m)
        {
            _packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
            int dbOffset = BitConverter.ToUInt16(m, 68), dbLength = BitConverter.ToUInt16(m, 70);
            string database = dbLength == 0 ? "master" : Encoding.Unicode.GetString(m, dbOffset, dbLength * 2);
            var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            try
            {
                _engine = new SqlEngine(_server, database);
            }
            catch (SqlError e)
            {
                WriteError(w, e);
                WriteError(w, new SqlError(18456, "Login failed for user."));
                w.Write(Done(0xFD, 0x02, 0, 0));
                Send(((MemoryStream)w.BaseStream).ToArray());
                return false;
            }
            WriteEnvChange(w, 1, _engine.Database, "master");
            WriteCollationChange(w);
            WriteEnvChange(w, 4, _packetSize.ToString(), _packetSize.ToString());
            var ack = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            ack.Write((byte)1);
            ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteB(ack, "Microsoft SQL Server");
            ack.Write(new byte[] { 14, 0, 0, 0 });
            byte[] body = ((MemoryStream)ack.BaseStream).ToArray();
            w.Write((byte)0xAD);
            w.Write((ushort)body.Length);
            w.Write(body);
            w.Write(Done(0xFD, 0, 0, 0));
            Send(((MemoryStream)w.BaseStream).ToArray());
            return true;
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            w.Write(type);
            WriteB(w, newValue);
            WriteB(w, oldValue);
        }

        private static void WriteCollationChange(BinaryWriter w)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
        }

        #endregion

        #region RPC

        private void RunRpc(byte[] m)
        {
            var r = new BinaryReader(new MemoryStream(m), Encoding.Unicode);
            r.BaseStream.Position = SkipHeaders(m);
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                int length = r.ReadByte();
                string name = Encoding.Unicode.GetString(r.ReadBytes(length * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            List<StatementResult> results;
            // Only sp_executesql, sent by name or as procedure id 10, is run. Every other
            // procedure, such as sp_prepare or sp_execute, gets error 2812 here, though SQL Server
            // runs it.
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                results = new List<StatementResult> { new StatementResult { Error = new SqlError(2812, string.Format("Could not find stored procedure '{0}'.", procedure)) } };
            }
            else
            {
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // The @params declaration in values[1] is skipped, so each value keeps the type it
                // was sent with. SQL Server converts each value to the type declared there.
                for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
                results = _engine.Execute((string)values[0].Value, parameters);
            }
            Send(Results(results, true));
        }

        /// <summary>Reads a parameter's TYPE_INFO and value.</summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x30: return (long)r.ReadByte();
                case 0x32: return (long)r.ReadByte();
                case 0x34: return (long)r.ReadInt16();
                case 0x38: return (long)r.ReadInt32();
                case 0x7F: return r.ReadInt64();
                case 0x3E: return r.ReadDouble();
                case 0x3D: return DateTime8(r);
                case 0x3A: return DateTime4(r);
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    {
                        r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0) return null;
                        if (type == 0x6F) return length == 4 ? DateTime4(r) : DateTime8(r);
                        if (type == 0x6D) return length == 4 ? (double)r.ReadSingle() : r.ReadDouble();
                        switch (length)
                        {
                            case 1: return (long)r.ReadByte();
                            case 2: return (long)r.ReadInt16();
                            case 4: return (long)r.ReadInt32();
                            default: return r.ReadInt64();
                        }
                    }
                case 0x2A: // DATETIME2N
                    {
                        int scale = r.ReadByte();
                        int length = r.ReadByte();
                        if (length == 0) return null;
                        byte[] b = r.ReadBytes(length);
                        long time = 0;
                        for (int i = length - 4; i >= 0; i--) time = (time << 8) | b[i];
                        int days = b[length - 3] | (b[length - 2] << 8) | (b[length - 1] << 16);
                        return new DateTime(1, 1, 1).AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
                    }
                case 0xA5: case 0xAD: // BIGVARBINARY, BIGBINARY
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: // BIGVARCHAR, BIGCHAR, NVARCHAR, NCHAR
                    {
                        ushort max = r.ReadUInt16();
                        bool text = type != 0xA5 && type != 0xAD;
                        if (text) r.ReadBytes(5);
                        byte[] bytes;
                        if (max == 0xFFFF)
                        {
                            if (r.ReadUInt64() == ulong.MaxValue) return null;
                            var plp = new MemoryStream();
                            for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) plp.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                            bytes = plp.ToArray();
                        }
                        else
                        {
                            ushort length = r.ReadUInt16();
                            if (length == 0xFFFF) return null;
                            bytes = r.ReadBytes(length);
                        }
                        if (!text) return bytes;
                        // Varchar and text values are decoded with Encoding.Default, and the
                        // collation bytes in TYPE_INFO are skipped. SQL Server uses the code page
                        // of that collation.
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Default.GetString(bytes);
                    }
                case 0x22: case 0x23: case 0x63: // IMAGE, TEXT, NTEXT
                    {
                        r.ReadInt32();
                        if (type != 0x22) r.ReadBytes(5);
                        int length = r.ReadInt32();
                        if (length == -1) return null;
                        byte[] bytes = r.ReadBytes(length);
                        if (type == 0x22) return bytes;
                        return type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Default.GetString(bytes);
                    }
                default:
                    // Decimal, numeric, uniqueidentifier, date, time, money and other unlisted
                    // types reach this throw. Run does not catch it, so the connection is closed,
                    // whereas SQL Server accepts these types.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        private static DateTime DateTime8(BinaryReader r)
        {
            int days = r.ReadInt32();
            uint ticks = r.ReadUInt32();
            return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks * 10 / 3.0));
        }

        private static DateTime DateTime4(BinaryReader r)
        {
            ushort days = r.ReadUInt16();
            ushort minutes = r.ReadUInt16();
            return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
        }

        #endregion

        #region Results

        private byte[] Results(List<StatementResult> results, bool rpc)
        {
            var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            bool failed = false;
            for (int i = 0; i < results.Count; i++)
            {
                StatementResult result = results[i];
                bool more = rpc || i < results.Count - 1;
                if (result.Error != null)
                {
                    WriteError(w, result.Error);
                    w.Write(Done(done, (ushort)(0x02 | (more ? 0x01 : 0)), 0, 0));
                    failed = true;
                    continue;
                }
                if (result.Columns != null) WriteResultSet(w, result);
                w.Write(Done(done, (ushort)((more ? 0x01 : 0) | (result.HasCount ? 0x10 : 0)), result.CurCmd, result.RowCount));
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(failed ? 1 : 0);
                w.Write(Done(0xFE, 0, 0xE0, 0));
            }
            else if (results.Count == 0)
            {
                w.Write(Done(0xFD, 0, 0, 0));
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void WriteResultSet(BinaryWriter w, StatementResult result)
        {
            w.Write((byte)0x81);
            w.Write((ushort)result.Columns.Count);
            foreach (Column c in result.Columns)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                switch (c.Type)
                {
                    case SqlType.SmallInt: w.Write((byte)0x26); w.Write((byte)2); break;
                    case SqlType.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case SqlType.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case SqlType.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                    case SqlType.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    case SqlType.SmallDateTime: w.Write((byte)0x6F); w.Write((byte)4); break;
                    case SqlType.VarBinary: w.Write((byte)0xA5); w.Write((ushort)8000); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
                }
                WriteB(w, c.Name);
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(w, result.Columns[i].Type, row[i]);
            }
        }

        private static void WriteValue(BinaryWriter w, SqlType type, object v)
        {
            bool isNull = v == null;
            switch (type)
            {
                case SqlType.NVarChar:
                    if (isNull) { w.Write((ushort)0xFFFF); return; }
                    byte[] text = Encoding.Unicode.GetBytes((string)v);
                    // Text past 8000 bytes (4000 UTF-16 units) is cut off, and WriteResultSet
                    // declares every string column with an 8000-byte maximum. SQL Server sends
                    // longer values whole.
                    if (text.Length > 8000) Array.Resize(ref text, 8000);
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    return;
                case SqlType.VarBinary:
                    if (isNull) { w.Write((ushort)0xFFFF); return; }
                    w.Write((ushort)((byte[])v).Length);
                    w.Write((byte[])v);
                    return;
            }
            if (isNull) { w.Write((byte)0); return; }
            switch (type)
            {
                case SqlType.SmallInt: w.Write((byte)2); w.Write((short)(long)v); break;
                case SqlType.Int: w.Write((byte)4); w.Write((int)(long)v); break;
                case SqlType.BigInt: w.Write((byte)8); w.Write((long)v); break;
                case SqlType.Bit: w.Write((byte)1); w.Write((byte)((long)v != 0 ? 1 : 0)); break;
                case SqlType.DateTime:
                    {
                        var d = (DateTime)v;
                        int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                        long ticks = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
                        if (ticks >= 25920000) { days++; ticks = 0; }
                        w.Write((byte)8); w.Write(days); w.Write((uint)ticks);
                        break;
                    }
                case SqlType.SmallDateTime:
                    {
                        DateTime d = ((DateTime)v).AddSeconds(30);
                        w.Write((byte)4);
                        w.Write((ushort)(d.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((ushort)(d.Hour * 60 + d.Minute));
                        break;
                    }
            }
        }

        private static void WriteError(BinaryWriter w, SqlError e)
        {
            var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            body.Write(e.Number);
            body.Write((byte)1);
            // Error 18456 is sent at severity 11 here, where SQL Server sends 14. Every number
            // other than 4060 and 18456 gets 16, whatever SQL Server would give, and the state is
            // always 1.
            body.Write((byte)(e.Number == 4060 || e.Number == 18456 ? 11 : 16));
            body.Write((ushort)e.Message.Length);
            body.Write(Encoding.Unicode.GetBytes(e.Message));
            // The server name is fixed, the procedure name is empty and the line number is always
            // 1. SQL Server names its instance and gives the line within the batch.
            WriteB(body, "127.0.0.1");
            WriteB(body, "");
            body.Write(1);
            byte[] bytes = ((MemoryStream)body.BaseStream).ToArray();
            w.Write((byte)0xAA);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static byte[] Done(byte token, ushort status, ushort curCmd, long count)
        {
            var b = new byte[13];
            b[0] = token;
            BitConverter.GetBytes(status).CopyTo(b, 1);
            BitConverter.GetBytes(curCmd).CopyTo(b, 3);
            BitConverter.GetBytes(count).CopyTo(b, 5);
            return b;
        }

        private static void WriteB(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        #endregion
    }
}
