// Stand-in for Microsoft SQL Server (stubs/, see README): one client connection of Mono's System.Data.SqlClient,
// spoken to in TDS 7.4, with one MariaDB session behind it that does the work.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace SqlServerStandIn
{
    class Ti { public byte T; public int Len; public byte P, S; }
    class Col { public string Name; public byte T; public int Len; public byte P, S; public bool Ident; }
    class Rs { public List<Col> Cols = new List<Col>(); public List<object[]> Rows = new List<object[]>(); }
    class Signal : Exception { public readonly string Kind; public Signal(string k) { Kind = k; } }

    class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        static long tranCounter;
        readonly Socket sock; readonly NetworkStream ns; readonly string myCs;
        readonly MemoryStream o = new MemoryStream(); readonly BinaryWriter w;
        readonly BlockingCollection<(byte type, byte status, byte[] data)> inbox = new BlockingCollection<(byte, byte, byte[])>();
        readonly Dictionary<int, (string stmt, string decl)> prepared = new Dictionary<int, (string, string)>();
        readonly Dictionary<string, List<string>> procParams = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        MySqlConnection my; string db = "master", lastSql;
        int packetSize = 4096, nextHandle = 1; byte packetId; long tranId;
        volatile bool busy; bool rpc, fmtOnly;
        (string table, List<string> cols) bulk;
        HashSet<string> strCols, shortCols;
        public readonly Dictionary<string, byte> Hints = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        public Session(Socket s, string mariaDb) { sock = s; ns = new NetworkStream(s); myCs = mariaDb; w = new BinaryWriter(o, Encoding.Unicode); }

        public void Run()
        {
            new Thread(ReadLoop) { IsBackground = true }.Start();
            try
            {
                while (true)
                {
                    var m = inbox.Take();
                    if (m.data == null) break;
                    busy = true;
                    try
                    {
                        if ((m.status & 0x18) != 0 && my != null) { my.Close(); my.Open(); fmtOnly = false; tranId = 0; }
                        Handle(m.type, new BinaryReader(new MemoryStream(m.data), Encoding.Unicode), m.data);
                    }
                    finally { busy = false; }
                    Flush(true);
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally { my?.Dispose(); sock.Close(); }
        }

        /// <summary>Reads whole messages in parallel with the work, so that an attention can stop a running query.</summary>
        void ReadLoop()
        {
            try
            {
                var cur = new MemoryStream(); var h = new byte[8]; byte type = 0, status = 0; bool first = true;
                while (true)
                {
                    ReadFull(h, 8);
                    var body = new byte[(h[2] << 8 | h[3]) - 8]; ReadFull(body, body.Length);
                    if (first) { type = h[0]; status = h[1]; first = false; }
                    cur.Write(body, 0, body.Length);
                    if ((h[1] & 1) == 0) continue;
                    if (type == 6 && busy) KillQuery();
                    inbox.Add((type, status, cur.ToArray())); cur.SetLength(0); first = true;
                }
            }
            catch (Exception) { if (busy) KillQuery(); inbox.Add((0, 0, null)); }
        }

        void ReadFull(byte[] b, int n)
        {
            for (int i = 0; i < n;) { int k = ns.Read(b, i, n - i); if (k <= 0) throw new EndOfStreamException(); i += k; }
        }

        void KillQuery()
        {
            try { using (var k = new MySqlConnection(myCs)) { k.Open(); new MySqlCommand("KILL QUERY " + my.ServerThread, k).ExecuteNonQuery(); } }
            catch (Exception) { }
        }

        void Handle(byte type, BinaryReader b, byte[] data)
        {
            switch (type)
            {
                case 0x12: PreLogin(); break;
                case 0x10: Login(data); break;
                case 0x01: Headers(b); rpc = false; Batch(Encoding.Unicode.GetString(data, (int)b.BaseStream.Position, data.Length - (int)b.BaseStream.Position), null); Done(0, 0, 0); break;
                case 0x03: Headers(b); rpc = true; Rpc(b, data.Length); break;
                case 0x0E: Headers(b); rpc = false; Tm(b); break;
                case 0x07: rpc = false; BulkRows(b, data.Length); break;
                case 0x06: Done(0x20, 0, 0); break;
            }
        }

        static void Headers(BinaryReader b) => b.BaseStream.Position = b.ReadUInt32();

        // ---- login ----

        void PreLogin()
        {
            var opts = new (byte t, byte[] d)[] { (0, new byte[] { 16, 0, 0, 0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[0]), (4, new byte[] { 0 }) };
            int off = opts.Length * 5 + 1;
            foreach (var (t, d) in opts) { w.Write(t); w.Write((byte)(off >> 8)); w.Write((byte)off); w.Write((byte)0); w.Write((byte)d.Length); off += d.Length; }
            w.Write((byte)0xFF);
            foreach (var (_, d) in opts) w.Write(d);
        }

        void Login(byte[] d)
        {
            int size = BitConverter.ToInt32(d, 8), ib = BitConverter.ToUInt16(d, 68), cch = BitConverter.ToUInt16(d, 70);
            if (cch > 0) db = Encoding.Unicode.GetString(d, ib, cch * 2);
            try
            {
                my = new MySqlConnection(myCs + ";Database=" + db + ";AllowUserVariables=true;GuidFormat=Char36;DefaultCommandTimeout=0;IgnoreCommandTransaction=true");
                my.Open();
            }
            catch (Exception e) { Error(e, 18456, 14); Done(0x02, 0, 0); return; }
            Env(1, S(db), S("master"));
            Env(7, Collation, new byte[0]);
            Env(2, S("Deutsch"), S(""));
            Token(0xAD, x => { x.Write((byte)1); x.Write(new byte[] { 0x74, 0, 0, 4 }); BVar(x, "Microsoft SQL Server"); x.Write(new byte[] { 16, 0, 0, 0 }); });
            if (size >= 512 && size <= 32767) packetSize = size;
            Env(4, S(packetSize.ToString()), S("4096"));
            Done(0, 0, 0);
        }

        // ---- requests ----

        void Batch(string text, Dictionary<string, object> ps)
        {
            var tx = new Tx(this, ps, false);
            try { foreach (var s in TSql.Parse(TSql.Tree(TSql.Lex(text)))) Exec(s, tx); }
            catch (Signal) { }
            catch (Exception e) { Error(e); }
        }

        void Exec(St s, Tx tx)
        {
            if (s == null) return;
            switch (s.Kind)
            {
                case "BLOCK": foreach (var x in s.Body) Exec(x, tx); break;
                case "IF": if (Cond(s.Cond, tx)) Exec(s.Then, tx); else Exec(s.Else, tx); break;
                case "WHILE":
                    while (Cond(s.Cond, tx))
                        try { Exec(s.Then, tx); }
                        catch (Signal g) when (g.Kind != "RETURN") { if (g.Kind == "BREAK") break; }
                    break;
                case "ROUTINE": foreach (var q in new Tx(this, null, true).Routine(s.T)) Query(q, false); break;
                default: Simple(s.T, tx); break;
            }
        }

        bool Cond(List<Tok> c, Tx tx) => Convert.ToInt64(Scalar("SELECT CASE WHEN " + tx.R(c) + " THEN 1 ELSE 0 END")) == 1;

        void Simple(List<Tok> t, Tx tx)
        {
            string u0 = t[0].U, u1 = t.Count > 1 ? t[1].U : "";
            Hints.Clear();
            switch (u0)
            {
                case "DECLARE":
                    foreach (var a in TSql.Split(t.Skip(1).ToList()))
                    {
                        int i = a.Count > 2 && a[1].Is("AS") ? 2 : 1, eq = TSql.Find(a, "=");
                        if (a.Count > i && a[i].U.Contains("CHAR")) tx.StrVars.Add(a[0].S);
                        Query("SET " + tx.Var(a[0].S) + " = " + (eq > 0 ? tx.R(a.Skip(eq + 1).ToList()) : "NULL"), false);
                    }
                    return;
                case "SET":
                    if (t[1].K == K.Var || u1 == "TRANSACTION") Query(tx.R(t), false);
                    else if (u1 == "FMTONLY") fmtOnly = t[2].Is("ON");
                    return; // other session options (NOCOUNT, DATEFORMAT, ...) have no MariaDB counterpart
                case "PRINT": case "USE": return;
                case "RETURN": case "BREAK": case "CONTINUE": throw new Signal(u0);
                case "BEGIN": Query("START TRANSACTION", false); return;
                case "COMMIT": case "ROLLBACK": Query(u0, false); return;
                case "EXEC": case "EXECUTE":
                    var coll = t.FindIndex(x => x.Is("sp_tablecollations_100"));
                    if (coll > 0) { Collations(Regex.Match(t[coll + 1].S, @"([^.\[\]]+)\]?$").Groups[1].Value); return; }
                    Query(tx.Exec(t), false); return;
                case "INSERT" when u1 == "BULK":
                    int g = t.FindIndex(x => x.K == K.Group);
                    bulk = (tx.R(t.GetRange(2, g - 2)), TSql.Split(t[g].Kids).Select(c => TSql.Q(c[0].S)).ToList());
                    return;
                case "UPDATE" when TSql.Find(t, "OUTPUT") > 0:
                    // UPDATE … OUTPUT deleted.x WHERE …: the old values as a result set, then the update
                    int op = TSql.Find(t, "OUTPUT"), wh = TSql.Find(t, "WHERE", op), end = wh < 0 ? t.Count : wh;
                    var cols = t.GetRange(op + 1, end - op - 1).Where(x => !x.Is("deleted") && !x.Is(".")).ToList();
                    Query("SELECT " + tx.R(cols) + " FROM " + tx.R(t.GetRange(1, 1)) + (wh < 0 ? "" : " " + tx.R(t.Skip(wh).ToList())) + " FOR UPDATE", false);
                    t.RemoveRange(op, end - op);
                    Query(tx.Stmt(t), true);
                    return;
            }
            string sql = tx.Stmt(t);
            if (fmtOnly && u0 == "SELECT") sql += " LIMIT 0";
            Query(sql, u0 == "INSERT" || u0 == "UPDATE" || u0 == "DELETE" || u0 == "MERGE");
        }

        /// <summary>sp_tablecollations_100 for SqlBulkCopy: one row per column of the target table, read from MariaDB.</summary>
        void Collations(string table)
        {
            var rs = new Rs();
            rs.Cols.Add(new Col { Name = "colid", T = 0x26, Len = 4 });
            rs.Cols.Add(new Col { Name = "name", T = 0xE7, Len = 256 });
            rs.Cols.Add(new Col { Name = "tds_collation_100", T = 0xA5, Len = 5 });
            rs.Cols.Add(new Col { Name = "collation_100", T = 0xE7, Len = 256 });
            using (var c = new MySqlCommand("SELECT * FROM " + TSql.Q(table) + " LIMIT 0", my))
            using (var r = c.ExecuteReader())
                for (int i = 0; i < r.FieldCount; i++)
                {
                    bool s = r.GetFieldType(i) == typeof(string);
                    rs.Rows.Add(new object[] { i + 1, r.GetName(i), s ? Collation : null, s ? "SQL_Latin1_General_CP1_CI_AS" : null });
                }
            Send(rs);
            DoneTok(0xFF, 0x11, 0xC1, rs.Rows.Count);
            w.Write((byte)0x79); w.Write(0);
            DoneTok(0xFE, 0x01, 0xE0, 0);
        }

        void Rpc(BinaryReader b, int len)
        {
            while (b.BaseStream.Position < len)
            {
                ushort nl = b.ReadUInt16(); int proc = 0; string name = null;
                if (nl == 0xFFFF) proc = b.ReadUInt16(); else name = Str(b, nl);
                b.ReadUInt16();
                var ps = new List<(string n, object v)>();
                while (b.BaseStream.Position < len)
                {
                    byte nx = b.ReadByte();
                    if (nx == 0x80 || nx == 0xFF) break;
                    string pn = Str(b, nx); b.ReadByte();
                    ps.Add((pn, ReadValue(b, ReadType(b))));
                }
                (string n, int h)? ret = null;
                try
                {
                    switch (proc)
                    {
                        case 10: Batch((string)ps[0].v, Params(ps.Skip(2), ps.Count > 1 ? ps[1].v as string : null)); break;
                        case 11: case 13:
                            int h = nextHandle++; prepared[h] = ((string)ps[2].v, ps[1].v as string); ret = (ps[0].n, h);
                            if (proc == 13) Batch((string)ps[2].v, Params(ps.Skip(3), ps[1].v as string));
                            break;
                        case 12: var p = prepared[Convert.ToInt32(ps[0].v)]; Batch(p.stmt, Params(ps.Skip(1), p.decl)); break;
                        case 15: prepared.Remove(Convert.ToInt32(ps[0].v)); break;
                        case 0: Hints.Clear(); Query(Call(name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']'), ps.Select(x => (x.n, TSql.Lit(x.v))).ToList()), false); break;
                        default: throw new NotSupportedException("RPC " + proc);
                    }
                }
                catch (Exception e) { Error(e); }
                w.Write((byte)0x79); w.Write(0);
                if (ret != null)
                    Token(0xAC, null, x => { x.Write((ushort)0); BVar(x, ret.Value.n); x.Write((byte)1); x.Write(0u); x.Write((ushort)0); x.Write((byte)0x26); x.Write((byte)4); x.Write((byte)4); x.Write(ret.Value.h); });
                DoneTok(0xFE, (byte)(b.BaseStream.Position < len ? 1 : 0), 0xE0, 0);
            }
        }

        static Dictionary<string, object> Params(IEnumerable<(string n, object v)> ps, string decl)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (decl != null) foreach (Match m in Regex.Matches(decl, @"@\w+")) d[m.Value] = null;
            foreach (var p in ps) d[p.n] = p.v;
            return d;
        }

        /// <summary>Transaction manager request: BEGIN (5), COMMIT (7), ROLLBACK (8).</summary>
        void Tm(BinaryReader b)
        {
            try
            {
                ushort req = b.ReadUInt16();
                if (req == 5) Begin(b.ReadByte());
                else if (req == 7 || req == 8)
                {
                    Str(b, b.ReadByte());
                    Query(req == 7 ? "COMMIT" : "ROLLBACK", false);
                    Env((byte)(req == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(tranId)); tranId = 0;
                    if ((b.ReadByte() & 1) != 0) Begin(b.ReadByte());
                }
            }
            catch (Exception e) { Error(e); }
            Done(0, 0, 0);
        }

        void Begin(byte iso)
        {
            string l = iso == 1 ? "READ UNCOMMITTED" : iso == 3 || iso == 5 ? "REPEATABLE READ" : iso == 4 ? "SERIALIZABLE" : "READ COMMITTED";
            Query("SET TRANSACTION ISOLATION LEVEL " + l, false);
            Query("START TRANSACTION", false);
            tranId = Interlocked.Increment(ref tranCounter);
            Env(8, BitConverter.GetBytes(tranId), new byte[0]);
        }

        /// <summary>Bulk load rows (packet 0x07) after "insert bulk": inserted with multi-row INSERTs.</summary>
        void BulkRows(BinaryReader b, int len)
        {
            long count = 0;
            try
            {
                if (b.ReadByte() != 0x81) throw new InvalidDataException("bulk load without COLMETADATA");
                var tis = new Ti[b.ReadUInt16()];
                for (int i = 0; i < tis.Length; i++)
                {
                    b.ReadUInt32(); b.ReadUInt16(); tis[i] = ReadType(b);
                    if (tis[i].T == 0x22 || tis[i].T == 0x23 || tis[i].T == 0x63) for (int p = b.ReadByte(); p > 0; p--) Str(b, b.ReadUInt16());
                    Str(b, b.ReadByte());
                }
                var rows = new List<string>();
                void Insert()
                {
                    if (rows.Count > 0) Query("INSERT INTO " + bulk.table + " (" + string.Join(", ", bulk.cols) + ") VALUES " + string.Join(", ", rows), false);
                    rows.Clear();
                }
                while (b.BaseStream.Position < len && b.ReadByte() == 0xD1)
                {
                    rows.Add("(" + string.Join(", ", tis.Select(t => TSql.Lit(ReadValue(b, t)))) + ")"); count++;
                    if (rows.Count >= 500) Insert();
                }
                Insert();
            }
            catch (Exception e) { Error(e); }
            Done(0x10, 0, count);
        }

        // ---- MariaDB ----

        void Query(string sql, bool dml)
        {
            lastSql = sql;
            if (Environment.GetEnvironmentVariable("STANDIN_TRACE") != null) Console.Error.WriteLine("sql: " + sql);
            using (var c = new MySqlCommand(sql, my))
            using (var r = c.ExecuteReader())
            {
                do { if (r.FieldCount > 0) { var rs = Read(r); Send(rs); Done(0x11, 0xC1, rs.Rows.Count); } } while (r.NextResult());
                if (dml) Done(0x11, 0xC3, Math.Max(0, r.RecordsAffected));
            }
        }

        object Scalar(string sql)
        {
            lastSql = sql;
            using (var c = new MySqlCommand(sql, my)) return c.ExecuteScalar();
        }

        public string Call(string name, List<(string n, string sql)> args)
        {
            if (!procParams.TryGetValue(name, out var order))
            {
                order = new List<string>();
                using (var c = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = " +
                    TSql.Lit(name) + " AND ROUTINE_TYPE = 'PROCEDURE' ORDER BY ORDINAL_POSITION", my))
                using (var r = c.ExecuteReader()) while (r.Read()) order.Add(r.GetString(0).Substring(2));
                if (order.Count > 0) procParams[name] = order;
            }
            var vals = new List<string>(); int k = 0;
            if (order.Count == 0) vals = args.Select(a => a.sql).ToList();
            foreach (var p in order)
            {
                var named = args.FirstOrDefault(a => a.n != null && a.n.TrimStart('@').Equals(p, StringComparison.OrdinalIgnoreCase));
                vals.Add(named.sql ?? (k < args.Count && string.IsNullOrEmpty(args[k].n) ? args[k++].sql : "NULL"));
            }
            return "CALL " + TSql.Q(name) + "(" + string.Join(", ", vals) + ")";
        }

        public long? ObjectId(string name)
        {
            name = name.Replace("[", "").Replace("]", ""); name = name.Substring(name.LastIndexOf('.') + 1);
            object v;
            if (name.StartsWith("#") && !name.StartsWith("##"))
            {
                try { Scalar("SELECT 1 FROM " + TSql.Q(name) + " LIMIT 0"); } catch (MySqlException) { return null; }
                v = Scalar("SELECT CRC32(LOWER(" + TSql.Lit(name) + ")) & 2147483647");
            }
            else v = Scalar("SELECT (CRC32(LOWER(TABLE_NAME)) & 2147483647) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = " + TSql.Lit(name) +
                " UNION ALL SELECT (CRC32(LOWER(ROUTINE_NAME)) & 2147483647) FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = " + TSql.Lit(name) + " LIMIT 1");
            return v == null || v is DBNull ? (long?)null : Convert.ToInt64(v);
        }

        /// <summary>Whether a column name is a text column in every table that has it (for + as concatenation).</summary>
        public bool IsStringColumn(string name) =>
            Columns(ref strCols, "DATA_TYPE NOT IN ('char', 'varchar', 'text', 'mediumtext', 'longtext', 'tinytext')").Contains(name);

        /// <summary>Whether a column name is a smallint column in every table that has it (ISNULL keeps that type on SQL Server).</summary>
        public bool IsSmallintColumn(string name) => Columns(ref shortCols, "DATA_TYPE <> 'smallint'").Contains(name);

        /// <summary>The column names for which no table has a column that is <paramref name="other"/>, read once a session.</summary>
        HashSet<string> Columns(ref HashSet<string> cols, string other)
        {
            if (cols == null)
            {
                cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var c = new MySqlCommand("SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() GROUP BY COLUMN_NAME " +
                    "HAVING SUM(" + other + ") = 0", my))
                using (var r = c.ExecuteReader()) while (r.Read()) cols.Add(r.GetString(0));
            }
            return cols;
        }

        /// <summary>Reads a result set and picks the SQL Server type that the client expects for each column.</summary>
        Rs Read(MySqlDataReader r)
        {
            var rs = new Rs(); var schema = r.GetSchemaTable();
            while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rs.Rows.Add(row); }
            for (int i = 0; i < r.FieldCount; i++)
            {
                var sr = schema.Rows[i]; var ft = r.GetFieldType(i); string name = r.GetName(i);
                // SQL Server leaves expressions, variables and literals unnamed
                bool unnamed = name.Contains("(") || name.StartsWith("@") || name == "NULL" || decimal.TryParse(name, NumberStyles.Any, CultureInfo.InvariantCulture, out _);
                var c = new Col { Name = unnamed ? "" : name, Ident = sr["IsAutoIncrement"] is true, T = 0x26 };
                int size = sr["ColumnSize"] is DBNull ? -1 : Convert.ToInt32(sr["ColumnSize"]);
                bool computed = sr["BaseColumnName"] is DBNull || (string)sr["BaseColumnName"] == "";
                Func<object, object> conv = null;
                var vals = rs.Rows.Select(x => x[i]).Where(x => !(x is DBNull));
                if (Hints.TryGetValue(name, out var h)) { c.Len = h == 0x34 ? 2 : 1; conv = h == 0x34 ? v => Convert.ToInt16(v) : (Func<object, object>)(v => Convert.ToByte(v)); }
                else if (ft == typeof(bool)) { c.T = 0x68; c.Len = 1; }
                else if (ft == typeof(byte)) c.Len = 1;
                else if (ft == typeof(sbyte) || ft == typeof(short)) { c.Len = 2; conv = v => Convert.ToInt16(v); }
                else if (ft == typeof(ushort) || ft == typeof(int)) { c.Len = 4; conv = v => Convert.ToInt32(v); }
                else if (ft == typeof(uint)) { c.Len = 8; conv = v => Convert.ToInt64(v); }
                else if (ft == typeof(long))
                {   // COUNT(*), CAST(… AS SIGNED) and integer variables are int on SQL Server
                    if (computed && vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue)) { c.Len = 4; conv = v => Convert.ToInt32(v); }
                    else c.Len = 8;
                }
                else if (ft == typeof(ulong) || ft == typeof(decimal))
                {
                    c.T = 0x6A; c.Len = 17;
                    c.P = (byte)Math.Max(1, Math.Min(38, ft == typeof(ulong) ? 20 : sr["NumericPrecision"] is DBNull ? 38 : Convert.ToInt32(sr["NumericPrecision"])));
                    c.S = (byte)Math.Min(c.P, ft == typeof(ulong) || sr["NumericScale"] is DBNull ? 0 : Convert.ToInt32(sr["NumericScale"]));
                    conv = v => Convert.ToDecimal(v);
                }
                else if (ft == typeof(double) || ft == typeof(float)) { c.T = 0x6D; c.Len = ft == typeof(double) ? 8 : 4; }
                else if (ft == typeof(DateTime)) { c.T = 0x6F; c.Len = 8; }
                else if (ft == typeof(Guid)) { c.T = 0x24; c.Len = 16; }
                else if (ft == typeof(byte[])) { c.T = 0xA5; c.Len = size > 0 && size <= 8000 && vals.All(v => ((byte[])v).Length <= size) ? size : 0xFFFF; }
                else
                {
                    c.T = 0xE7; conv = v => v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
                    c.Len = size > 0 && size <= 4000 && vals.All(v => ((string)conv(v)).Length <= size) ? size * 2 : 0xFFFF;
                }
                if (conv != null) foreach (var row in rs.Rows) if (!(row[i] is DBNull)) row[i] = conv(row[i]);
                rs.Cols.Add(c);
            }
            return rs;
        }

        // ---- TDS out ----

        void Send(Rs rs)
        {
            w.Write((byte)0x81); w.Write((ushort)rs.Cols.Count);
            foreach (var c in rs.Cols)
            {
                w.Write(0u); w.Write((ushort)(c.Ident ? 0x19 : 0x09)); w.Write(c.T);
                if (c.T == 0x6A) { w.Write((byte)17); w.Write(c.P); w.Write(c.S); }
                else if (c.T == 0xE7) { w.Write((ushort)c.Len); w.Write(Collation); }
                else if (c.T == 0xA5) w.Write((ushort)c.Len);
                else w.Write((byte)c.Len);
                BVar(w, c.Name);
            }
            foreach (var row in rs.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) Value(rs.Cols[i], row[i]);
                if (o.Length > 1 << 18) Flush(false);
            }
        }

        void Value(Col c, object v)
        {
            if ((v == null || v is DBNull) && c.T != 0xE7 && c.T != 0xA5) { w.Write((byte)0); return; }
            switch (c.T)
            {
                case 0x26:
                    w.Write((byte)c.Len);
                    if (c.Len == 1) w.Write(Convert.ToByte(v)); else if (c.Len == 2) w.Write((short)v); else if (c.Len == 4) w.Write((int)v); else w.Write((long)v);
                    break;
                case 0x68: w.Write((byte)1); w.Write((byte)((bool)v ? 1 : 0)); break;
                case 0x6D: if (c.Len == 8) { w.Write((byte)8); w.Write(Convert.ToDouble(v)); } else { w.Write((byte)4); w.Write(Convert.ToSingle(v)); } break;
                case 0x24: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
                case 0x6F:
                    var d = (DateTime)v;
                    w.Write((byte)8); w.Write((d.Date - Base1900).Days); w.Write((uint)Math.Min(25919999, Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3)));
                    break;
                case 0x6A:
                    var m = Math.Round((decimal)v, Math.Min((int)c.S, 28)); var bits = decimal.GetBits(m); int e = (bits[3] >> 16) & 0xFF;
                    var n = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    if (e < c.S) n *= BigInteger.Pow(10, c.S - e);
                    var buf = new byte[16]; var nb = n.ToByteArray(); Array.Copy(nb, buf, Math.Min(16, nb.Length));
                    w.Write((byte)17); w.Write((byte)(m < 0 ? 0 : 1)); w.Write(buf);
                    break;
                default:
                    var a = v == null || v is DBNull ? null : c.T == 0xE7 ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
                    if (c.Len == 0xFFFF)
                    {
                        if (a == null) { w.Write(ulong.MaxValue); break; }
                        w.Write((ulong)a.Length);
                        if (a.Length > 0) { w.Write(a.Length); w.Write(a); }
                        w.Write(0);
                    }
                    else if (a == null) w.Write((ushort)0xFFFF);
                    else { w.Write((ushort)a.Length); w.Write(a); }
                    break;
            }
        }

        void Done(ushort status, ushort cmd, long count) => DoneTok((byte)(rpc ? 0xFF : 0xFD), status, cmd, count);

        void DoneTok(byte token, ushort status, ushort cmd, long count)
        {
            w.Write(token); w.Write(status); w.Write(cmd); w.Write(count);
        }

        void Error(Exception e, int number = 50000, byte cls = 16)
        {
            if (e is MySqlException me)
                switch (me.Number)
                {
                    case 1050: number = 2714; break;
                    case 1146: number = 208; break;
                    case 1062: number = 2627; break;
                    case 1064: number = 102; break;
                    case 1054: number = 207; break;
                    case 1451: case 1452: number = 547; break;
                    case 1213: number = 1205; break;
                }
            Console.Error.WriteLine("error: " + e.Message + (e is MySqlException ? " | " + lastSql : "\n" + e));
            Token(0xAA, x => { x.Write(number); x.Write((byte)1); x.Write(cls); x.Write((ushort)e.Message.Length); x.Write(e.Message.ToCharArray()); BVar(x, "standin"); BVar(x, ""); x.Write(1); });
            Done(0x03, 0, 0);
        }

        static byte[] S(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        /// <summary>ENVCHANGE; strings come as B_VARCHAR (from S), binary values get a length byte here.</summary>
        void Env(byte type, byte[] nv, byte[] ov)
        {
            bool bin = type == 7 || type == 8 || type == 9 || type == 10;
            Token(0xE3, x =>
            {
                x.Write(type);
                if (bin) x.Write((byte)nv.Length); x.Write(nv);
                if (bin) x.Write((byte)ov.Length); x.Write(ov);
            });
        }

        void Token(byte t, Action<BinaryWriter> body) => Token(t, (ushort?)0, body);

        void Token(byte t, ushort? withLength, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream(); body(new BinaryWriter(ms, Encoding.Unicode));
            w.Write(t);
            if (withLength != null) w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        static void BVar(BinaryWriter x, string s) { x.Write((byte)s.Length); x.Write(s.ToCharArray()); }

        void Flush(bool final)
        {
            var buf = o.GetBuffer(); int len = (int)o.Length, pos = 0, max = packetSize - 8;
            while (final ? pos < len : len - pos > max)
            {
                int n = Math.Min(max, len - pos); bool last = final && pos + n == len;
                ns.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, ++packetId, 0 }, 0, 8);
                ns.Write(buf, pos, n); pos += n;
            }
            Array.Copy(buf, pos, buf, 0, len - pos); o.SetLength(len - pos); o.Position = len - pos;
        }

        // ---- TDS in ----

        static string Str(BinaryReader b, int chars) => new string(b.ReadChars(chars));

        static Ti ReadType(BinaryReader b)
        {
            var t = new Ti { T = b.ReadByte() };
            switch (t.T)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: t.Len = b.ReadByte(); break;
                case 0x6A: case 0x6C: t.Len = b.ReadByte(); t.P = b.ReadByte(); t.S = b.ReadByte(); break;
                case 0x29: case 0x2A: case 0x2B: t.S = b.ReadByte(); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: t.Len = b.ReadUInt16(); b.ReadBytes(5); break;
                case 0xA5: case 0xAD: t.Len = b.ReadUInt16(); break;
                case 0x23: case 0x63: t.Len = b.ReadInt32(); b.ReadBytes(5); break;
                case 0x22: t.Len = b.ReadInt32(); break;
                case 0xF1: if (b.ReadByte() != 0) { Str(b, b.ReadByte()); Str(b, b.ReadByte()); Str(b, b.ReadUInt16()); } t.Len = 0xFFFF; break;
                case 0x1F: case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x3A: case 0x3B: case 0x3C: case 0x3D: case 0x3E: case 0x7A: case 0x28: break;
                default: throw new NotSupportedException("TDS type 0x" + t.T.ToString("X2"));
            }
            return t;
        }

        static object ReadValue(BinaryReader b, Ti t)
        {
            int n;
            switch (t.T)
            {
                case 0x1F: return null;
                case 0x30: return b.ReadByte();
                case 0x32: return b.ReadByte() != 0;
                case 0x34: return b.ReadInt16();
                case 0x38: return b.ReadInt32();
                case 0x7F: return b.ReadInt64();
                case 0x3B: return b.ReadSingle();
                case 0x3E: return b.ReadDouble();
                case 0x3C: return Money(b, 8);
                case 0x7A: return Money(b, 4);
                case 0x3D: return DateTime8(b);
                case 0x3A: return Base1900.AddDays(b.ReadUInt16()).AddMinutes(b.ReadUInt16());
                case 0x26:
                    n = b.ReadByte();
                    return n == 0 ? null : n == 1 ? b.ReadByte() : n == 2 ? b.ReadInt16() : n == 4 ? b.ReadInt32() : (object)b.ReadInt64();
                case 0x68: return b.ReadByte() == 0 ? null : (object)(b.ReadByte() != 0);
                case 0x6D: n = b.ReadByte(); return n == 0 ? null : n == 4 ? b.ReadSingle() : (object)b.ReadDouble();
                case 0x6E: n = b.ReadByte(); return n == 0 ? null : Money(b, n);
                case 0x6F: n = b.ReadByte(); return n == 0 ? null : n == 8 ? DateTime8(b) : Base1900.AddDays(b.ReadUInt16()).AddMinutes(b.ReadUInt16());
                case 0x24: n = b.ReadByte(); return n == 0 ? null : (object)new Guid(b.ReadBytes(16));
                case 0x6A: case 0x6C:
                    n = b.ReadByte(); if (n == 0) return null;
                    bool pos = b.ReadByte() == 1; var mag = new BigInteger(b.ReadBytes(n - 1).Concat(new byte[] { 0 }).ToArray());
                    var d = (decimal)mag / (decimal)BigInteger.Pow(10, t.S);
                    return pos ? d : -d;
                case 0x28: n = b.ReadByte(); return n == 0 ? null : (object)new DateTime(1, 1, 1).AddDays(Int24(b));
                case 0x29: case 0x2A: case 0x2B:
                    n = b.ReadByte(); if (n == 0) return null;
                    int tl = t.S <= 2 ? 3 : t.S <= 4 ? 4 : 5; var tb = b.ReadBytes(tl).Concat(new byte[8 - tl]).ToArray();
                    var time = TimeSpan.FromTicks(BitConverter.ToInt64(tb, 0) * (long)Math.Pow(10, 7 - t.S));
                    if (t.T == 0x29) return time;
                    var dt = new DateTime(1, 1, 1).AddDays(Int24(b)).Add(time);
                    if (t.T == 0x2B) dt = dt.AddMinutes(b.ReadInt16());
                    return dt;
                case 0x23: case 0x63: case 0x22:
                    n = b.ReadByte(); if (n == 0) return null;
                    b.ReadBytes(n + 8); // text pointer and timestamp
                    return Decode(t.T, b.ReadBytes(b.ReadInt32()));
            }
            byte[] data;
            if (t.Len == 0xFFFF)
            {
                ulong total = b.ReadUInt64(); if (total == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (int k = b.ReadInt32(); k > 0; k = b.ReadInt32()) ms.Write(b.ReadBytes(k), 0, k);
                data = ms.ToArray();
            }
            else { n = b.ReadUInt16(); if (n == 0xFFFF) return null; data = b.ReadBytes(n); }
            return Decode(t.T, data);
        }

        static object Decode(byte t, byte[] data) =>
            t == 0xE7 || t == 0xEF || t == 0x63 || t == 0xF1 ? Encoding.Unicode.GetString(data) :
            t == 0xA7 || t == 0xAF || t == 0x23 ? Encoding.GetEncoding(1252).GetString(data) : (object)data;

        static int Int24(BinaryReader b) { var x = b.ReadBytes(3); return x[0] | x[1] << 8 | x[2] << 16; }

        static DateTime DateTime8(BinaryReader b) => Base1900.AddDays(b.ReadInt32()).AddMilliseconds(Math.Round(b.ReadUInt32() / 0.3));

        static decimal Money(BinaryReader b, int n) => (n == 4 ? b.ReadInt32() : ((long)b.ReadInt32() << 32 | b.ReadUInt32())) / 10000m;
    }
}
