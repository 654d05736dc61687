// Stands in for the SQL Server of ICG FrontRest, which the program reaches through
// System.Data.SqlClient (src/Services/DbService.cs, src/Parochos/FrontRestRepository.cs,
// TransmissionStateStore.cs, TransmitterLock.cs, src/PreloadedRepository.cs, src/ParochosTokenService.cs).
// A TDS 7.4 server on 127.0.0.1:14330 (Settings.DbServer = "127.0.0.1,14330", SQL login): PRELOGIN
// is answered with encryption not supported, any login is accepted, SQL batches and RPC requests
// (sp_executesql with typed parameters, sp_getapplock by name with a return status) are run by
// TsqlToSqlite on <data folder>/frontrest.db; a fresh file gets the ICG tables of frontrest-schema.sql.
// Application locks (sp_getapplock, APPLOCK_MODE) belong to the TDS session and end with it.
using System.Net.Sockets;
using System.Numerics;
using System.Text;

static class SqlServerStandIn
{
    const int Port = 14330;
    static TsqlToSqlite _db;
    static int _nextSpid = 51;

    /// <summary>Application locks: resource → owning session and the mode it asked for.</summary>
    static readonly Dictionary<string, (Session Owner, string Mode)> Locks = new(StringComparer.OrdinalIgnoreCase);

    public static void Start(string dataDir)
    {
        var path = Path.Combine(dataDir, "frontrest.db");
        bool fresh = !File.Exists(path);
        _db = new TsqlToSqlite(path);
        if (fresh)
            _db.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "frontrest-schema.sql")),
                new Dictionary<string, object>(), _ => "NoLock", new List<StatementResult>());
        Listen.Tcp(Port, client =>
        {
            client.NoDelay = true;
            var session = new Session(client.GetStream(), Interlocked.Increment(ref _nextSpid));
            try { session.Run(); }
            finally { ReleaseLocks(session); }
        });
    }

    /// <summary>sp_getapplock: 0 granted at once, 1 granted after waiting, -1 timed out.</summary>
    static int GetAppLock(Session session, string resource, string mode, int timeoutMs)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs < 0 ? int.MaxValue : timeoutMs);
        bool waited = false;
        lock (Locks)
        {
            while (Locks.TryGetValue(resource, out var held) && held.Owner != session)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return -1;
                Monitor.Wait(Locks, left);
                waited = true;
            }
            Locks[resource] = (session, mode);
            return waited ? 1 : 0;
        }
    }

    static string AppLockMode(Session session, string resource)
    {
        lock (Locks) return Locks.TryGetValue(resource, out var held) && held.Owner == session ? held.Mode : "NoLock";
    }

    static void ReleaseLocks(Session session)
    {
        lock (Locks)
        {
            foreach (var key in Locks.Where(l => l.Value.Owner == session).Select(l => l.Key).ToList()) Locks.Remove(key);
            Monitor.PulseAll(Locks);
        }
    }

    sealed class Session
    {
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttention = 0x20;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly Stream _stream;
        readonly int _spid;
        int _packetSize = 4096;

        public Session(Stream stream, int spid) { _stream = stream; _spid = spid; }

        public void Run()
        {
            while (ReadMessage(out byte type, out byte[] data))
            {
                switch (type)
                {
                    case 0x12: Send(PreLoginResponse()); break;
                    case 0x10: Send(LoginResponse(data)); break;
                    case 0x01: Send(Batch(data)); break;
                    case 0x03: Send(Rpc(data)); break;
                    case 0x06: Send(w => WriteDone(w, Done, DoneAttention, 0, 0)); break;
                    default: Send(w => WriteError(w, 50000, "Unsupported TDS message type " + type + ".", DoneError)); break;
                }
            }
        }

        // ------------------------------------------------------------ packets
        bool ReadMessage(out byte type, out byte[] data)
        {
            type = 0;
            data = null;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header)) return false;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body)) return false;
                message.Write(body);
                if ((header[1] & 0x01) != 0) break;
            }
            data = message.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        void Send(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.Unicode, true)) write(w);
            var payload = ms.ToArray();
            int chunk = _packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int len = Math.Min(chunk, payload.Length - offset);
                bool last = offset + len >= payload.Length;
                var packet = new byte[len + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((len + 8) >> 8);
                packet[3] = (byte)(len + 8);
                packet[4] = (byte)(_spid >> 8);
                packet[5] = (byte)_spid;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, len);
                _stream.Write(packet);
                offset += len;
            } while (offset < payload.Length);
            _stream.Flush();
        }

        // ------------------------------------------------------------ PRELOGIN and LOGIN7
        static Action<BinaryWriter> PreLoginResponse() => w =>
        {
            // option, offset, length; VERSION 15.0.2000, ENCRYPTION 2 (not supported), INSTOPT 0,
            // THREADID empty, MARS 0.
            var options = new (byte Token, byte[] Data)[]
            {
                (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 })
            };
            int offset = options.Length * 5 + 1;
            foreach (var o in options)
            {
                w.Write(o.Token);
                WriteUInt16BigEndian(w, offset);
                WriteUInt16BigEndian(w, o.Data.Length);
                offset += o.Data.Length;
            }
            w.Write((byte)0xFF);
            foreach (var o in options) w.Write(o.Data);
        };

        Action<BinaryWriter> LoginResponse(byte[] login)
        {
            int requested = BitConverter.ToInt32(login, 8);
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            if (database.Length == 0) database = "master";
            return w =>
            {
                WriteEnvChange(w, 1, Encoding.Unicode.GetBytes(database), "master", true);
                WriteEnvChange(w, 7, Collation, null, false);
                // LOGINACK: interface SQL_TSQL, TDS 7.4, program name, version 15.0.2000.
                var prog = "Microsoft SQL Server";
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                WriteBVarChar(w, prog);
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                if (requested >= 512 && requested <= 32767) _packetSize = requested;
                WriteEnvChange(w, 4, Encoding.Unicode.GetBytes(_packetSize.ToString()), "4096", true);
                WriteDone(w, Done, 0, 0, 0);
            };
        }

        static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, string oldValue, bool text)
        {
            var old = oldValue == null ? Array.Empty<byte>() : Encoding.Unicode.GetBytes(oldValue);
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + 1 + newValue.Length + 1 + old.Length));
            w.Write(type);
            w.Write((byte)(text ? newValue.Length / 2 : newValue.Length));
            w.Write(newValue);
            w.Write((byte)(text ? old.Length / 2 : old.Length));
            w.Write(old);
        }

        // ------------------------------------------------------------ SQL batch and RPC
        Action<BinaryWriter> Batch(byte[] data)
        {
            int headers = BitConverter.ToInt32(data, 0);
            string sql = Encoding.Unicode.GetString(data, headers, data.Length - headers);
            return Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
        }

        Action<BinaryWriter> Rpc(byte[] data)
        {
            var r = new Reader(data, BitConverter.ToInt32(data, 0));
            int nameLength = r.UInt16();
            string proc = nameLength == 0xFFFF ? (r.UInt16() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
            r.UInt16(); // option flags
            var values = new List<(string Name, object Value)>();
            while (r.Position < data.Length && data[r.Position] != 0xFF && data[r.Position] != 0xFE)
            {
                string name = r.Unicode(r.Byte());
                r.Byte(); // status flags
                values.Add((name, r.Value()));
            }
            proc = proc.Split('.').Last().Trim('[', ']');
            if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in values.Skip(2)) parameters[p.Name] = p.Value;
                return Execute((string)values[0].Value, parameters, true);
            }
            if (proc.Equals("sp_getapplock", StringComparison.OrdinalIgnoreCase))
            {
                var named = values.ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase);
                string resource = named.GetValueOrDefault("@Resource") as string;
                string mode = named.GetValueOrDefault("@LockMode") as string ?? "Exclusive";
                int timeout = Convert.ToInt32(named.GetValueOrDefault("@LockTimeout") ?? -1);
                int status = GetAppLock(this, resource ?? string.Empty, mode, timeout);
                return w =>
                {
                    w.Write((byte)0x79);
                    w.Write(status);
                    WriteDone(w, DoneProc, 0, 0, 0);
                };
            }
            return w => WriteError(w, 2812, "Could not find stored procedure '" + proc + "'.", DoneError, DoneProc);
        }

        Action<BinaryWriter> Execute(string sql, Dictionary<string, object> parameters, bool inProc)
        {
            var results = new List<StatementResult>();
            TsqlException error = null;
            try { _db.Execute(sql, parameters, resource => AppLockMode(this, resource), results); }
            catch (TsqlException ex) { error = ex; }
            catch (Exception ex) { error = new TsqlException(50000, ex.Message); }
            if (error != null) Console.Error.WriteLine("sql: " + error.Number + " " + error.Message + " in: " + sql);
            return w =>
            {
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    if (result.Columns != null)
                    {
                        WriteColumns(w, result.Columns);
                        foreach (var row in result.Rows) WriteRow(w, result.Columns, row);
                    }
                    bool last = !inProc && error == null && i == results.Count - 1;
                    WriteDone(w, inProc ? DoneInProc : Done, (ushort)((last ? 0 : DoneMore) | (result.HasCount ? DoneCount : 0)), result.Command, result.Count);
                }
                if (error != null) WriteError(w, error.Number, error.Message, DoneError, inProc ? DoneProc : Done);
                else if (inProc)
                {
                    w.Write((byte)0x79);
                    w.Write(0);
                    WriteDone(w, DoneProc, 0, 0, 0);
                }
                else if (results.Count == 0) WriteDone(w, Done, 0, 0, 0);
            };
        }

        // ------------------------------------------------------------ tokens
        static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static void WriteError(BinaryWriter w, int number, string message, ushort doneStatus, byte doneToken = Done)
        {
            const string server = "SQLSTANDIN";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);  // state
            w.Write((byte)16); // class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, server);
            WriteBVarChar(w, "");
            w.Write(1); // line
            WriteDone(w, doneToken, doneStatus, 0, 0);
        }

        static void WriteColumns(BinaryWriter w, List<ResultColumn> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (var c in columns)
            {
                w.Write(0);              // user type
                w.Write((ushort)0x0009); // nullable, updatable unknown
                switch (c.Kind)
                {
                    case TdsKind.TinyInt: w.Write((byte)0x26); w.Write((byte)1); break;
                    case TdsKind.SmallInt: w.Write((byte)0x26); w.Write((byte)2); break;
                    case TdsKind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case TdsKind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case TdsKind.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                    case TdsKind.Decimal: w.Write((byte)0x6A); w.Write(DecimalLength(c.Precision)); w.Write(c.Precision); w.Write(c.Scale); break;
                    case TdsKind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case TdsKind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)(c.Max ? 0xFFFF : 8000)); w.Write(Collation); break;
                }
                WriteBVarChar(w, c.Name);
            }
        }

        static void WriteRow(BinaryWriter w, List<ResultColumn> columns, object[] row)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                var v = row[i];
                if (v == null)
                {
                    if (c.Kind != TdsKind.NVarChar) w.Write((byte)0);
                    else if (c.Max) w.Write(ulong.MaxValue);
                    else w.Write((ushort)0xFFFF);
                    continue;
                }
                switch (c.Kind)
                {
                    case TdsKind.TinyInt: w.Write((byte)1); w.Write((byte)(long)v); break;
                    case TdsKind.SmallInt: w.Write((byte)2); w.Write((short)(long)v); break;
                    case TdsKind.Int: w.Write((byte)4); w.Write((int)(long)v); break;
                    case TdsKind.BigInt: w.Write((byte)8); w.Write((long)v); break;
                    case TdsKind.Bit: w.Write((byte)1); w.Write((bool)v ? (byte)1 : (byte)0); break;
                    case TdsKind.Float: w.Write((byte)8); w.Write((double)v); break;
                    case TdsKind.Decimal:
                    {
                        var d = (decimal)v;
                        var digits = BigInteger.Parse(Math.Abs(d).ToString("F" + c.Scale, System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));
                        var bytes = new byte[DecimalLength(c.Precision) - 1];
                        digits.ToByteArray(true).CopyTo(bytes, 0);
                        w.Write((byte)(bytes.Length + 1));
                        w.Write((byte)(d < 0 ? 0 : 1));
                        w.Write(bytes);
                        break;
                    }
                    case TdsKind.DateTime:
                    {
                        var d = (DateTime)v;
                        long ticks = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3, MidpointRounding.AwayFromZero);
                        int days = (d.Date - new DateTime(1900, 1, 1)).Days;
                        if (ticks >= 25920000) { ticks -= 25920000; days++; }
                        w.Write((byte)8);
                        w.Write(days);
                        w.Write((uint)ticks);
                        break;
                    }
                    default:
                    {
                        var bytes = Encoding.Unicode.GetBytes((string)v);
                        if (!c.Max) { w.Write((ushort)bytes.Length); w.Write(bytes); break; }
                        w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                        w.Write(0);
                        break;
                    }
                }
            }
        }

        static byte DecimalLength(byte precision) => precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;

        static void WriteBVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void WriteUInt16BigEndian(BinaryWriter w, int value)
        {
            w.Write((byte)(value >> 8));
            w.Write((byte)value);
        }
    }

    /// <summary>Reads RPC parameters: the TYPE_INFO and value of the types SqlClient sends.</summary>
    sealed class Reader
    {
        readonly byte[] _data;
        public int Position;

        public Reader(byte[] data, int position) { _data = data; Position = position; }

        public byte Byte() => _data[Position++];
        public ushort UInt16() { var v = BitConverter.ToUInt16(_data, Position); Position += 2; return v; }
        public int Int32() { var v = BitConverter.ToInt32(_data, Position); Position += 4; return v; }
        public byte[] Bytes(int n) { var b = _data.AsSpan(Position, n).ToArray(); Position += n; return b; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN, BITN, FLTN, DATETIMN
                {
                    Byte();
                    int len = Byte();
                    return len == 0 ? null : Fixed(type, Bytes(len));
                }
                case 0x30: return (long)Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (long)BitConverter.ToInt16(Bytes(2));
                case 0x38: return (long)Int32();
                case 0x7F: return BitConverter.ToInt64(Bytes(8));
                case 0x3E: return BitConverter.ToDouble(Bytes(8));
                case 0x3D: return Fixed(0x6F, Bytes(8));
                case 0x6A: case 0x6C: // DECIMALN, NUMERICN
                {
                    Byte();
                    Byte(); // precision
                    byte scale = Byte();
                    int len = Byte();
                    if (len == 0) return null;
                    bool positive = Byte() == 1;
                    var mantissa = new byte[16];
                    Bytes(len - 1).CopyTo(mantissa, 0);
                    return new decimal(BitConverter.ToInt32(mantissa, 0), BitConverter.ToInt32(mantissa, 4), BitConverter.ToInt32(mantissa, 8), !positive, scale);
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: // NVARCHAR, NCHAR, VARCHAR, CHAR
                {
                    int max = UInt16();
                    Bytes(5); // collation
                    byte[] bytes;
                    if (max == 0xFFFF) bytes = Plp();
                    else
                    {
                        int len = UInt16();
                        bytes = len == 0xFFFF ? null : Bytes(len);
                    }
                    if (bytes == null) return null;
                    return type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case 0x63: case 0x23: // NTEXT, TEXT
                {
                    Int32();
                    Bytes(5);
                    int len = Int32();
                    if (len == -1) return null;
                    var bytes = Bytes(len);
                    return type == 0x63 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                default: throw new TsqlException(8009, "Unsupported parameter type 0x" + type.ToString("X2") + ".");
            }
        }

        byte[] Plp()
        {
            ulong total = BitConverter.ToUInt64(Bytes(8));
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int chunk; (chunk = Int32()) != 0;) ms.Write(Bytes(chunk));
            return ms.ToArray();
        }

        static object Fixed(byte type, byte[] b)
        {
            switch (type)
            {
                case 0x26: return b.Length switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
                case 0x68: return b[0] != 0;
                case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
                default:
                    if (b.Length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
            }
        }
    }
}
