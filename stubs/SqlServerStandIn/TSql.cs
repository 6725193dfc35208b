// Stand-in for Microsoft SQL Server (stubs/, see README): reads the T-SQL that this project sends
// and translates it into MariaDB SQL. It is no general T-SQL engine; MariaDB does the work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    enum K { Word, Id, Str, Num, Var, Op, Group, Case }

    class Tok
    {
        public K K; public string S; public List<Tok> Kids;
        public Tok(K k, string s, List<Tok> kids = null) { K = k; S = s; Kids = kids; }
        public string U => K == K.Word || K == K.Op ? S.ToUpperInvariant() : "";
        public bool Is(string u) => (K == K.Word || K == K.Op) && string.Equals(S, u, StringComparison.OrdinalIgnoreCase);
        public bool Name => K == K.Word || K == K.Id;
    }

    /// <summary>A statement: SIMPLE (T), BLOCK (Body), IF/WHILE (Cond, Then, Else) or ROUTINE (CREATE PROCEDURE/FUNCTION/VIEW).</summary>
    class St { public string Kind; public List<Tok> T, Cond; public List<St> Body; public St Then, Else; }

    static class TSql
    {
        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>(); int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char e = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                    while (i < n)
                    {
                        if (s[i] == e) { if (i + 1 < n && s[i + 1] == e) { sb.Append(e); i += 2; continue; } i++; break; }
                        sb.Append(s[i++]);
                    }
                    r.Add(new Tok(c == '\'' ? K.Str : K.Id, sb.ToString())); continue;
                }
                int j = i + 1;
                if (c == '@')
                {
                    if (j < n && s[j] == '@') j++;
                    while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_')) j++;
                    r.Add(new Tok(K.Var, s.Substring(i, j - i))); i = j; continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '#' || s[j] == '$')) j++;
                    r.Add(new Tok(K.Word, s.Substring(i, j - i))); i = j; continue;
                }
                if (char.IsDigit(c) || (c == '.' && j < n && char.IsDigit(s[j])))
                {
                    if (c == '0' && j < n && (s[j] == 'x' || s[j] == 'X')) { j++; while (j < n && Uri.IsHexDigit(s[j])) j++; }
                    else
                    {
                        while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                        if (j + 1 < n && (s[j] == 'e' || s[j] == 'E') && (char.IsDigit(s[j + 1]) || s[j + 1] == '-')) { j += 2; while (j < n && char.IsDigit(s[j])) j++; }
                    }
                    r.Add(new Tok(K.Num, s.Substring(i, j - i))); i = j; continue;
                }
                string two = j < n ? s.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "!<" || two == "!>") { r.Add(new Tok(K.Op, two)); i += 2; continue; }
                r.Add(new Tok(K.Op, c.ToString())); i++;
            }
            return r;
        }

        /// <summary>Folds (…) into Group tokens and CASE … END into Case tokens.</summary>
        public static List<Tok> Tree(List<Tok> f) { int i = 0; return Tree(f, ref i, 0); }

        static List<Tok> Tree(List<Tok> f, ref int i, int mode)
        {
            var r = new List<Tok>();
            while (i < f.Count)
            {
                var t = f[i++];
                if (t.Is("(")) r.Add(new Tok(K.Group, "(", Tree(f, ref i, 1)));
                else if (t.Is(")")) { if (mode == 1) return r; }
                else if (t.K == K.Word && t.Is("CASE")) r.Add(new Tok(K.Case, "CASE", Tree(f, ref i, 2)));
                else if (mode == 2 && t.Is("END")) return r;
                else r.Add(t);
            }
            return r;
        }

        static readonly HashSet<string> Starts = new HashSet<string> { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "WHILE",
            "BEGIN", "END", "ELSE", "EXEC", "EXECUTE", "CREATE", "DROP", "ALTER", "TRUNCATE", "RETURN", "PRINT", "MERGE", "WITH", "BREAK",
            "CONTINUE", "COMMIT", "ROLLBACK", "RAISERROR", "THROW", "USE" };

        public static List<St> Parse(List<Tok> t)
        {
            int p = 0; var r = new List<St>();
            while (p < t.Count) { var s = ParseOne(t, ref p); if (s != null) r.Add(s); }
            return r;
        }

        static St ParseOne(List<Tok> t, ref int p)
        {
            while (p < t.Count && t[p].Is(";")) p++;
            if (p >= t.Count) return null;
            string u = t[p].U, u1 = p + 1 < t.Count ? t[p + 1].U : "";
            if (u == "BEGIN" && u1 != "TRAN" && u1 != "TRANSACTION")
            {
                p++; var body = new List<St>();
                while (p < t.Count && !t[p].Is("END")) { var s = ParseOne(t, ref p); if (s != null) body.Add(s); }
                p++; return new St { Kind = "BLOCK", Body = body };
            }
            if (u == "IF" || u == "WHILE")
            {
                int s0 = ++p;
                while (p < t.Count && !(t[p].K == K.Word && Starts.Contains(t[p].U))) p++;
                var st = new St { Kind = u, Cond = t.GetRange(s0, p - s0) };
                st.Then = ParseOne(t, ref p);
                int q = p; while (q < t.Count && t[q].Is(";")) q++;
                if (u == "IF" && q < t.Count && t[q].Is("ELSE")) { p = q + 1; st.Else = ParseOne(t, ref p); }
                return st;
            }
            if ((u == "CREATE" || u == "ALTER") && t.Skip(p + 1).Take(3).Any(x => x.Is("PROC") || x.Is("PROCEDURE") || x.Is("FUNCTION") || x.Is("VIEW")))
            {
                var all = t.GetRange(p, t.Count - p); p = t.Count; return new St { Kind = "ROUTINE", T = all };
            }
            int b = p++; bool hasSet = false, hasSel = false;
            while (p < t.Count)
            {
                var x = t[p];
                if (x.Is(";")) break;
                if (x.Is("VALUES")) hasSel = true;
                if (x.K == K.Word && Starts.Contains(x.U) && !Cont(u, x.U, t[p - 1].U, p + 1 < t.Count ? t[p + 1] : null, ref hasSet, ref hasSel)) break;
                p++;
            }
            return new St { Kind = "SIMPLE", T = t.GetRange(b, p - b) };
        }

        /// <summary>Whether a statement keyword continues the current statement (T-SQL needs no semicolons).</summary>
        static bool Cont(string kind, string w, string prev, Tok next, ref bool hasSet, ref bool hasSel)
        {
            switch (w)
            {
                case "SELECT":
                    if (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT") return true;
                    return (kind == "INSERT" || kind == "WITH") && !hasSel && (hasSel = true);
                case "SET": return kind == "UPDATE" && !hasSet ? (hasSet = true) : kind == "MERGE";
                case "INSERT": case "UPDATE": case "DELETE":
                    if (kind == "WITH" && !hasSel) return hasSel = true;
                    return kind == "MERGE" || prev == "FOR" || prev == "ON" && (kind == "CREATE" || kind == "ALTER");
                case "WITH": return next != null && next.K == K.Group;
                case "IF": return prev == "TABLE" || prev == "PROCEDURE" || prev == "PROC" || prev == "VIEW" || prev == "FUNCTION" || prev == "INDEX";
                case "DROP": case "ALTER": return kind == "ALTER";
                case "EXEC": case "EXECUTE": return kind == "INSERT" && !hasSel;
            }
            return false;
        }

        public static List<List<Tok>> Split(List<Tok> t, string sep = ",")
        {
            var r = new List<List<Tok>> { new List<Tok>() };
            foreach (var x in t) if (x.Is(sep)) r.Add(new List<Tok>()); else r[r.Count - 1].Add(x);
            return r;
        }

        public static int Find(List<Tok> t, string w, int from = 0)
        {
            for (int i = from; i < t.Count; i++) if (t[i].Is(w)) return i;
            return -1;
        }

        public static string Q(string name) => "`" + name.Replace("`", "``") + "`";

        public static string Lit(object v)
        {
            switch (v)
            {
                case null: case DBNull _: return "NULL";
                case string s: return "'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";
                case bool b: return b ? "1" : "0";
                case DateTime d: return "'" + d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case byte[] a: return a.Length == 0 ? "''" : "X'" + BitConverter.ToString(a).Replace("-", "") + "'";
                case Guid g: return "'" + g + "'";
                case TimeSpan ts: return "'" + ts.ToString("c") + "'";
                case double f: return f.ToString("R", CultureInfo.InvariantCulture);
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
            }
            return Lit(v.ToString());
        }
    }

    /// <summary>Translates statements for one batch (variables as MariaDB user variables, parameters as literals)
    /// or for one routine body (variables as local v_ variables).</summary>
    class Tx
    {
        readonly Session S; readonly Dictionary<string, object> P; readonly bool Proc;
        public readonly HashSet<string> StrVars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Tx(Session s, Dictionary<string, object> p, bool proc) { S = s; P = p ?? new Dictionary<string, object>(); Proc = proc; }

        static readonly Regex GermanDate = new Regex(@"^(\d{1,2})\.(\d{1,2})\.(\d{4})( \d{1,2}:\d\d(:\d\d(\.\d+)?)?)?$");
        static readonly HashSet<string> StrFuncs = new HashSet<string> { "LEFT", "RIGHT", "SUBSTRING", "LTRIM", "RTRIM", "UPPER", "LOWER", "REPLACE", "CONCAT", "VOLLERNAME", "SPACE", "STR" };
        static readonly HashSet<string> NotAlias = new HashSet<string> { "WHERE", "ORDER", "GROUP", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "JOIN", "ON", "UNION", "HAVING", "AS" };

        public string Var(string name)
        {
            switch (name.ToUpperInvariant())
            {
                // @@IDENTITY and SCOPE_IDENTITY() both become LAST_INSERT_ID(), so the difference
                // SQL Server makes between identity values from the current scope and those from
                // triggers or other scopes is not kept.
                case "@@IDENTITY": return "LAST_INSERT_ID()";
                case "@@ROWCOUNT": return "ROW_COUNT()";
                // MariaDB's in_transaction is only 0 or 1, while SQL Server's @@TRANCOUNT counts
                // nested BEGIN TRAN levels, so nesting depth above one is not reported.
                case "@@TRANCOUNT": return "@@in_transaction";
            }
            if (name.StartsWith("@@")) return name;
            if (P.TryGetValue(name, out var v)) return TSql.Lit(v);
            return Proc ? "v_" + name.Substring(1) : name;
        }

        /// <summary>One statement (without control flow) as MariaDB SQL.</summary>
        public string Stmt(List<Tok> t)
        {
            t = new List<Tok>(t); string u0 = t[0].U, u1 = t.Count > 1 ? t[1].U : "", prefix = "";
            int from = TSql.Find(t, "FROM");
            if (u0 == "SELECT" || u0 == "WITH")
            {
                var vars = new List<string>(); int end = from < 0 ? t.Count : from;
                for (int i = 1; i + 1 < end; i++)
                    if (t[i].K == K.Var && t[i + 1].Is("=") && (t[i - 1].Is("SELECT") || t[i - 1].Is(",") || t[i - 1].Is("DISTINCT") || (i > 2 && t[i - 2].Is("TOP"))))
                    { vars.Add(Var(t[i].S)); t.RemoveRange(i, 2); end -= 2; }
                if (vars.Count > 0) t.InsertRange(end, new[] { new Tok(K.Word, "INTO"), new Tok(K.Word, string.Join(", ", vars)) });
                int into = TSql.Find(t, "INTO");
                if (vars.Count == 0 && into > 0 && into + 1 < t.Count && t[into + 1].Name)
                {
                    string name = t[into + 1].S; t.RemoveRange(into, 2);
                    // A ## name gives an ordinary permanent table here, unlike SQL Server, where
                    // ## tables are global temporary tables dropped after the last session using
                    // them ends.
                    prefix = "CREATE " + (name.StartsWith("#") && !name.StartsWith("##") ? "TEMPORARY " : "") + "TABLE " + TSql.Q(name) + " AS ";
                }
            }
            else if (u0 == "INSERT" && u1 != "INTO") t.Insert(1, new Tok(K.Word, "INTO"));
            else if (u0 == "DELETE" && u1 != "FROM" && from < 0) t.Insert(1, new Tok(K.Word, "FROM"));
            else if (u0 == "UPDATE" && from > 0) return UpdateFrom(t, from);
            else if (u0 == "DROP" && u1 == "TABLE" && t.Skip(2).Where(x => x.Name && !x.Is("IF") && !x.Is("EXISTS")).All(x => x.S.StartsWith("#") && !x.S.StartsWith("##")))
                t.Insert(1, new Tok(K.Word, "TEMPORARY"));
            else if (u0 == "CREATE" && u1 == "TABLE") return CreateTable(t);
            else if (u0 == "CREATE" || (u0 == "ALTER" && u1 == "TABLE"))
            {
                t.RemoveAll(x => x.Is("CLUSTERED") || x.Is("NONCLUSTERED"));
                int inc = TSql.Find(t, "INCLUDE"); if (inc > 0) t.RemoveRange(inc, 2);
                int add = TSql.Find(t, "ADD");
                if (u0 == "ALTER" && add > 0 && add + 2 < t.Count && t[add + 1].Name && t[add + 2].K == K.Word && !t[add + 1].Is("CONSTRAINT"))
                    return R(t.GetRange(0, add + 1)) + " " + Column(t.GetRange(add + 1, t.Count - add - 1), true);
            }
            return prefix + R(t);
        }

        string UpdateFrom(List<Tok> t, int from)
        {
            int set = TSql.Find(t, "SET"), where = TSql.Find(t, "WHERE", from);
            var target = t[1]; var src = t.GetRange(from + 1, (where < 0 ? t.Count : where) - from - 1);
            var assigns = TSql.Split(t.GetRange(set + 1, from - set - 1)).Select(a =>
                (a.Count > 1 && a[0].Name && !a[1].Is(".") ? Ref(target) + "." : "") + R(a));
            string head = src.Any(x => x.Name && x.S.Equals(target.S, StringComparison.OrdinalIgnoreCase)) ? R(src) : R(new List<Tok> { target }) + ", " + R(src);
            return "UPDATE " + head + " SET " + string.Join(", ", assigns) + (where < 0 ? "" : " " + R(t.GetRange(where, t.Count - where)));
        }

        string Ref(Tok t) => t.K == K.Id || t.S.StartsWith("#") ? TSql.Q(t.S) : t.S;

        string CreateTable(List<Tok> t)
        {
            int g = t.FindIndex(x => x.K == K.Group);
            var name = t.GetRange(2, g - 2); string n = name[name.Count - 1].S;
            bool pk = t[g].Kids.Any(x => x.Is("PRIMARY"));
            var parts = TSql.Split(t[g].Kids).Select(p =>
            {
                if (p[0].K == K.Word && new[] { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX", "KEY" }.Contains(p[0].U))
                    return R(p.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList());
                return Column(p, !pk);
            });
            return "CREATE " + (n.StartsWith("#") && !n.StartsWith("##") ? "TEMPORARY " : "") + "TABLE " + R(name) + " (" + string.Join(", ", parts) + ")";
        }

        /// <summary>A column definition: name, type and the rest, with IDENTITY as AUTO_INCREMENT (numeric IDs as BIGINT UNSIGNED,
        /// which returns to the client as decimal).</summary>
        string Column(List<Tok> p, bool makeKey)
        {
            int i = 2; var args = p.Count > 2 && p[2].K == K.Group ? p[i++].Kids : null;
            var rest = p.Skip(i).ToList(); string extra = "";
            int id = TSql.Find(rest, "IDENTITY");
            string type = DdlType(p[1].U, args);
            if (id >= 0)
            {
                rest.RemoveRange(id, id + 1 < rest.Count && rest[id + 1].K == K.Group ? 2 : 1);
                if (type.StartsWith("DECIMAL")) type = "BIGINT UNSIGNED";
                extra = " AUTO_INCREMENT" + (TSql.Find(rest, "PRIMARY") >= 0 ? "" : makeKey ? " PRIMARY KEY" : ", UNIQUE KEY (" + Ref(p[0]) + ")");
            }
            rest.RemoveAll(x => x.Is("CLUSTERED") || x.Is("NONCLUSTERED"));
            int c = TSql.Find(rest, "CONSTRAINT"); if (c >= 0) rest.RemoveRange(c, 2);
            int d = TSql.Find(rest, "DEFAULT");
            if (d >= 0 && d + 2 < rest.Count && rest[d + 1].K == K.Word && rest[d + 2].K == K.Group)
            { var f = rest.GetRange(d + 1, 2); rest.RemoveRange(d + 1, 2); rest.Insert(d + 1, new Tok(K.Group, "(", f)); }
            return Ref(p[0]) + " " + type + " " + R(rest) + extra;
        }

        public string DdlType(string u, List<Tok> a)
        {
            string n = a == null ? null : string.Join(",", a.Where(x => !x.Is(",")).Select(x => x.S));
            bool max = n != null && n.Equals("MAX", StringComparison.OrdinalIgnoreCase);
            switch (u)
            {
                case "INT": case "INTEGER": return "INT";
                case "TINYINT": return "TINYINT UNSIGNED";
                case "BIT": return "TINYINT(1)";
                case "DECIMAL": case "NUMERIC": case "DEC": return "DECIMAL(" + (n ?? "18,0") + ")";
                case "MONEY": return "DECIMAL(19,4)";
                case "FLOAT": return "DOUBLE";
                case "REAL": return "FLOAT";
                // All these become DATETIME(3), so DATETIMEOFFSET loses its time zone offset and
                // DATETIME2 keeps only millisecond precision instead of SQL Server's up to seven
                // fractional digits.
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": case "DATETIMEOFFSET": return "DATETIME(3)";
                case "TIME": return "TIME(3)";
                case "CHAR": case "NCHAR": return "CHAR(" + (n ?? "1") + ")";
                case "VARCHAR": case "NVARCHAR": return max || int.Parse(n ?? "1") > 2000 ? "LONGTEXT" : "VARCHAR(" + (n ?? "1") + ")";
                case "TEXT": case "NTEXT": case "XML": return "LONGTEXT";
                case "VARBINARY": case "BINARY": return max ? "LONGBLOB" : u + "(" + (n ?? "1") + ")";
                case "IMAGE": return "LONGBLOB";
                case "UNIQUEIDENTIFIER": return "CHAR(36)";
                case "SYSNAME": return "VARCHAR(128)";
            }
            return u + (n == null ? "" : "(" + n + ")");
        }

        string CastType(List<Tok> t)
        {
            var a = t.Count > 1 && t[1].K == K.Group ? t[1].Kids : null;
            switch (t[0].U)
            {
                // BIT casts become SIGNED, so CAST(5 AS BIT) yields 5 here, while SQL Server turns
                // any nonzero value into 1.
                case "INT": case "INTEGER": case "BIGINT": case "SMALLINT": case "TINYINT": case "BIT": return "SIGNED";
                case "VARCHAR": case "NVARCHAR": case "CHAR": case "NCHAR": case "TEXT": case "NTEXT": case "SYSNAME":
                    // Without a length this gives CHAR with no limit, whereas SQL Server cuts
                    // CAST(x AS VARCHAR) with no length to 30 characters.
                    return a == null || a[0].Is("MAX") ? "CHAR" : "CHAR(" + a[0].S + ")";
                case "VARBINARY": case "BINARY": case "IMAGE": return "BINARY";
                case "FLOAT": case "REAL": return "DOUBLE";
            }
            return DdlType(t[0].U, a);
        }

        /// <summary>Renders tokens: functions, TOP (as LIMIT), + on strings (as CONCAT), names, literals and variables.</summary>
        public string R(List<Tok> L)
        {
            L = new List<Tok>(L); string limit = null;
            for (int i = 1; i + 1 < L.Count; i++)
                if (L[i].Is("TOP") && (L[i - 1].Is("SELECT") || L[i - 1].Is("DISTINCT") || L[i - 1].Is("UPDATE") || L[i - 1].Is("DELETE")))
                {
                    limit = L[i + 1].K == K.Group ? R(L[i + 1].Kids) : L[i + 1].S;
                    L.RemoveRange(i, 2); break;
                }
            Concat(L);
            var sb = new StringBuilder();
            for (int i = 0; i < L.Count; i++)
            {
                // Lock table hints such as NOLOCK or UPDLOCK are dropped below, so reads use
                // MariaDB's normal locking and isolation rather than the dirty reads or update
                // locks SQL Server would apply.
                var t = L[i]; string s;
                if (t.Is("WITH") && i + 1 < L.Count && L[i + 1].K == K.Group && L[i + 1].Kids.All(x => x.Is(",") || x.Is("NOLOCK") || x.Is("ROWLOCK") || x.Is("UPDLOCK") || x.Is("HOLDLOCK")))
                { i++; continue; } // table hints
                else if (t.Is("IN") && i + 1 < L.Count && L[i + 1].K == K.Group && L[i + 1].Kids.Count > 2 && L[i + 1].Kids[0].Is("SELECT") && L[i + 1].Kids[1].Is("TOP"))
                {   // MariaDB takes no LIMIT in IN (…): TOP 1 as a scalar subquery (which may be correlated), others as a derived table
                    var g = L[++i].Kids;
                    s = g[2].S == "1" && (i < 2 || !L[i - 2].Is("NOT")) ? "= (" + R(g) + ")" : "IN (SELECT * FROM (" + R(g) + ") AS top_in)";
                }
                else if (t.K == K.Word && i + 1 < L.Count && L[i + 1].K == K.Group)
                {
                    var args = TSql.Split(L[i + 1].Kids);
                    if ((t.Is("LEAD") || t.Is("LAG")) && args.Count == 3 && i + 3 < L.Count && L[i + 2].Is("OVER"))
                    { s = "COALESCE(" + t.S + "(" + R(args[0]) + ", " + R(args[1]) + ") OVER (" + R(L[i + 3].Kids) + "), " + R(args[2]) + ")"; i += 3; }
                    else { s = Fn(t, L[i + 1].Kids, args); i++; }
                }
                else s = One(L, ref i);
                if (s.Length == 0) continue;
                if (sb.Length > 0 && s != "." && s != "," && sb[sb.Length - 1] != '.') sb.Append(' ');
                sb.Append(s);
            }
            if (limit != null) sb.Append(" LIMIT " + limit);
            return sb.ToString();
        }

        string One(List<Tok> L, ref int i)
        {
            var t = L[i]; bool dot = i + 2 < L.Count && L[i + 1].Is(".");
            switch (t.K)
            {
                case K.Word:
                    if (dot && (t.Is("sys") || t.Is("INFORMATION_SCHEMA")) && L[i + 2].Name)
                    {
                        string w = L[i + 2].S.ToUpperInvariant(); i += 2;
                        string alias = i + 1 < L.Count && L[i + 1].Name && !NotAlias.Contains(L[i + 1].U) || i + 1 < L.Count && L[i + 1].Is("AS") ? "" : " AS " + w.ToLowerInvariant();
                        return Catalog(t.Is("sys"), w) + alias;
                    }
                    if (dot && (t.Is("dbo") || t.Is("sys"))) { i++; return ""; }
                    if (t.Is("CURRENT_TIMESTAMP")) return "NOW(3)";
                    return t.S.StartsWith("#") ? TSql.Q(t.S) : t.S;
                case K.Id: if (dot && t.S.Equals("dbo", StringComparison.OrdinalIgnoreCase)) { i++; return ""; } return TSql.Q(t.S);
                case K.Str:
                    var m = GermanDate.Match(t.S);
                    return TSql.Lit(m.Success ? $"{m.Groups[3].Value}-{m.Groups[2].Value.PadLeft(2, '0')}-{m.Groups[1].Value.PadLeft(2, '0')}{m.Groups[4].Value}" : t.S);
                case K.Var: return Var(t.S);
                case K.Group: return "(" + R(t.Kids) + ")";
                case K.Case: return "CASE " + R(t.Kids) + " END";
            }
            return t.S;
        }

        string Catalog(bool sys, string w)
        {
            string schema = " WHERE TABLE_SCHEMA = DATABASE()";
            // object_id is computed from the lowercased table name, so it stays the same when a
            // table is dropped and recreated, unlike SQL Server, which assigns a new object_id.
            if (sys && w == "TABLES") return "(SELECT TABLE_NAME AS name, (CRC32(LOWER(TABLE_NAME)) & 2147483647) AS object_id FROM information_schema.TABLES" + schema + " AND TABLE_TYPE = 'BASE TABLE')";
            if (sys && w == "COLUMNS")
            {
                S.Hints["system_type_id"] = S.Hints["scale"] = 0x30;
                return "(SELECT COLUMN_NAME AS name, (CRC32(LOWER(TABLE_NAME)) & 2147483647) AS object_id, CASE WHEN COLUMN_TYPE = 'tinyint(1)' THEN 104 WHEN DATA_TYPE = 'decimal' THEN 106 " +
                    "WHEN DATA_TYPE = 'int' THEN 56 WHEN DATA_TYPE = 'bigint' THEN 127 WHEN DATA_TYPE = 'smallint' THEN 52 WHEN DATA_TYPE = 'tinyint' THEN 48 " +
                    "WHEN DATA_TYPE IN ('datetime', 'date') THEN 61 WHEN DATA_TYPE = 'double' THEN 62 WHEN DATA_TYPE LIKE '%blob' OR DATA_TYPE LIKE '%binary' THEN 165 ELSE 231 END AS system_type_id, " +
                    "IFNULL(NUMERIC_SCALE, 0) AS scale, CAST(ORDINAL_POSITION AS SIGNED) AS column_id FROM information_schema.COLUMNS" + schema + ")";
            }
            if (w == "COLUMNS")
                return "(SELECT TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, CAST(ORDINAL_POSITION AS SIGNED) AS ORDINAL_POSITION, DATA_TYPE, IS_NULLABLE, " +
                    "CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE FROM information_schema.COLUMNS" + schema + ")";
            return "(SELECT TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, TABLE_NAME, IF(TABLE_TYPE = 'VIEW', 'VIEW', 'BASE TABLE') AS TABLE_TYPE FROM information_schema.TABLES" + schema + ")";
        }

        string Fn(Tok name, List<Tok> kids, List<List<Tok>> a)
        {
            string A(int k) => R(a[k]);
            string unit = a.Count > 0 && a[0].Count == 1 ? a[0][0].S.ToUpperInvariant() : "";
            switch (name.U)
            {
                case "ISNULL": // typed as its first argument: a date text for a date column stays a date, a smallint column stays smallint
                    bool datum = a[1].Count == 1 && a[1][0].K == K.Str && (GermanDate.IsMatch(a[1][0].S) || Regex.IsMatch(a[1][0].S, @"^\d{8}$")) && !IsStr(a[0]);
                    var spalte = a[0][a[0].Count - 1];
                    if (a[0].Count <= 3 && spalte.Name && S != null && S.IsSmallintColumn(spalte.S)) S.Hints[spalte.S] = 0x34;
                    return "IFNULL(" + A(0) + ", " + (datum ? "CAST(" + A(1) + " AS DATETIME(3))" : A(1)) + ")";
                case "GETDATE": return "NOW(3)";
                case "LEN": return "CHAR_LENGTH(RTRIM(" + A(0) + "))";
                case "DATALENGTH": return "LENGTH(" + A(0) + ")";
                case "NEWID": return "UUID()";
                case "SCOPE_IDENTITY": return "LAST_INSERT_ID()";
                case "CHARINDEX": return "LOCATE(" + string.Join(", ", a.Select(R)) + ")";
                // Only 'Exclusive' or 'NoLock' can come back here, and only the resource argument
                // is used, while SQL Server's APPLOCK_MODE also reports modes such as 'Shared' and
                // checks the given principal and owner.
                case "APPLOCK_MODE": return "IF(IS_USED_LOCK(" + A(1) + ") = CONNECTION_ID(), 'Exclusive', 'NoLock')";
                case "OBJECT_ID":
                    var x = a[0].Count == 1 ? a[0][0] : null; object v = null;
                    string on = x?.K == K.Str ? x.S : x?.K == K.Var && P.TryGetValue(x.S, out v) ? v as string : null;
                    if (on != null && S != null) return S.ObjectId(on)?.ToString() ?? "NULL";
                    return "(SELECT (CRC32(LOWER(TABLE_NAME)) & 2147483647) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = SUBSTRING_INDEX(" + A(0) + ", '.', -1))";
                case "CAST":
                    int asAt = a[0].FindLastIndex(y => y.Is("AS"));
                    return "CAST(" + R(a[0].GetRange(0, asAt)) + " AS " + CastType(a[0].Skip(asAt + 1).ToList()) + ")";
                case "CONVERT": return "CAST(" + A(1) + " AS " + CastType(a[0]) + ")";
                case "DATEADD": return "TIMESTAMPADD(" + Unit(unit) + ", " + A(1) + ", " + A(2) + ")";
                case "DATEDIFF":
                    switch (Unit(unit))
                    {
                        case "DAY": return "DATEDIFF(" + A(2) + ", " + A(1) + ")";
                        case "MONTH": return "((YEAR(" + A(2) + ") - YEAR(" + A(1) + ")) * 12 + MONTH(" + A(2) + ") - MONTH(" + A(1) + "))";
                        case "YEAR": return "(YEAR(" + A(2) + ") - YEAR(" + A(1) + "))";
                    }
                    return "TIMESTAMPDIFF(" + Unit(unit) + ", " + A(1) + ", " + A(2) + ")";
                case "DATEPART": case "DATENAME":
                    string d = A(1);
                    switch (unit)
                    {   // a German login: DATEFIRST 1 (weeks start on Monday), week 1 is the week of 1 January
                        case "WEEKDAY": case "DW": return "(WEEKDAY(" + d + ") + 1)";
                        case "WEEK": case "WK": case "WW": return "(WEEK(" + d + ", 5) + IF(WEEKDAY(MAKEDATE(YEAR(" + d + "), 1)) = 0, 0, 1))";
                        case "DAYOFYEAR": case "DY": case "Y": return "DAYOFYEAR(" + d + ")";
                    }
                    return Unit(unit) + "(" + d + ")";
            }
            return (name.S.StartsWith("#") ? TSql.Q(name.S) : name.S) + "(" + R(kids) + ")";
        }

        static string Unit(string u)
        {
            switch (u)
            {
                case "YY": case "YYYY": case "YEAR": return "YEAR";
                case "QQ": case "Q": case "QUARTER": return "QUARTER";
                case "MM": case "M": case "MONTH": return "MONTH";
                case "DD": case "D": case "DAY": return "DAY";
                case "WK": case "WW": case "WEEK": return "WEEK";
                case "HH": case "HOUR": return "HOUR";
                case "MI": case "N": case "MINUTE": return "MINUTE";
                case "SS": case "S": case "SECOND": return "SECOND";
                case "MS": case "MILLISECOND": return "MICROSECOND";
            }
            return u;
        }

        /// <summary>T-SQL's + on strings becomes CONCAT; GETDATE() + n adds days.</summary>
        void Concat(List<Tok> L)
        {
            for (int i = 1; i < L.Count; i++)
            {
                if (!L[i].Is("+")) continue;
                int ls = TermStart(L, i - 1); if (ls < 0) continue;
                var terms = new List<List<Tok>> { L.GetRange(ls, i - ls) }; int j = i;
                while (j < L.Count && L[j].Is("+")) { int e = TermEnd(L, j + 1); if (e < 0) break; terms.Add(L.GetRange(j + 1, e - j)); j = e + 1; }
                if (terms.Count < 2) continue;
                var kids = new List<Tok>(); string fn = null;
                if (terms.Any(IsStr)) { fn = "CONCAT"; foreach (var tm in terms) { if (kids.Count > 0) kids.Add(new Tok(K.Op, ",")); kids.AddRange(tm); } }
                else if (terms[0].Count == 2 && terms[0][0].Is("GETDATE") && terms.Count == 2)
                { fn = "TIMESTAMPADD"; kids.Add(new Tok(K.Word, "DAY")); kids.Add(new Tok(K.Op, ",")); kids.AddRange(terms[1]); kids.Add(new Tok(K.Op, ",")); kids.AddRange(terms[0]); }
                if (fn == null) { i = j; continue; }
                L.RemoveRange(ls, j - ls);
                L.Insert(ls, new Tok(K.Word, fn)); L.Insert(ls + 1, new Tok(K.Group, "(", kids)); i = ls + 1;
            }
        }

        static int TermEnd(List<Tok> L, int s)
        {
            if (s >= L.Count) return -1;
            if (L[s].Is("-")) s++;
            if (s >= L.Count) return -1;
            var t = L[s];
            if (t.K == K.Str || t.K == K.Num || t.K == K.Var || t.K == K.Group || t.K == K.Case) return s;
            if (!t.Name) return -1;
            while (s + 2 < L.Count && L[s + 1].Is(".") && L[s + 2].Name) s += 2;
            return s + 1 < L.Count && L[s + 1].K == K.Group ? s + 1 : s;
        }

        static int TermStart(List<Tok> L, int e)
        {
            var t = L[e];
            if (t.K == K.Group && e > 0 && L[e - 1].K == K.Word) e--;
            else if (t.K == K.Str || t.K == K.Num || t.K == K.Var || t.K == K.Group || t.K == K.Case) return e;
            else if (!t.Name) return -1;
            while (e >= 2 && L[e - 1].Is(".") && L[e - 2].Name) e -= 2;
            return e;
        }

        bool IsStr(List<Tok> t)
        {
            var f = t[0]; var last = t[t.Count - 1];
            if (t.Count == 1 && f.K == K.Str) return true;
            if (t.Count == 1 && f.K == K.Var) return P.TryGetValue(f.S, out var v) ? v is string : StrVars.Contains(f.S);
            if (last.K == K.Group && f.K == K.Word)
            {
                if (StrFuncs.Contains(f.U)) return true;
                var a = TSql.Split(last.Kids);
                if (f.Is("CAST")) return a[0].Any(x => x.U.Contains("CHAR"));
                if (f.Is("CONVERT")) return a[0][0].U.Contains("CHAR");
                if (f.Is("ISNULL") || f.Is("COALESCE")) return a.Any(IsStr);
                return false;
            }
            if (t.Count == 1 && (f.K == K.Group || f.K == K.Case)) return f.Kids.Any(x => x.K == K.Str) || f.K == K.Group && f.Kids.Count > 0 && IsStr(f.Kids);
            return last.Name && S != null && S.IsStringColumn(last.S);
        }

        /// <summary>EXEC [@r =] name args: sp_getapplock/sp_releaseapplock as MariaDB locks, otherwise CALL with the arguments in the procedure's order.</summary>
        public string Exec(List<Tok> t)
        {
            int i = 1; string ret = null;
            if (i + 1 < t.Count && t[i].K == K.Var && t[i + 1].Is("=")) { ret = Var(t[i].S); i += 2; }
            string name = null;
            for (; i < t.Count && (t[i].Name || t[i].Is(".")); i++) if (t[i].Name) name = t[i].S;
            var args = new List<(string, string)>();
            if (i < t.Count)
                foreach (var a in TSql.Split(t.GetRange(i, t.Count - i)))
                {
                    var x = a.Where(y => !y.Is("OUTPUT") && !y.Is("OUT")).ToList();
                    if (x.Count > 2 && x[0].K == K.Var && x[1].Is("=")) args.Add((x[0].S, R(x.Skip(2).ToList())));
                    else args.Add((null, R(x)));
                }
            string Arg(string n) => args.First(a => string.Equals(a.Item1, n, StringComparison.OrdinalIgnoreCase)).Item2;
            switch (name.ToLowerInvariant())
            {
                case "sp_getapplock":
                    string wait = args.Any(a => string.Equals(a.Item1, "@LockTimeout", StringComparison.OrdinalIgnoreCase)) ? "IF(" + Arg("@LockTimeout") + " < 0, 31536000, " + Arg("@LockTimeout") + " / 1000)" : "31536000";
                    // @LockMode and @LockOwner are ignored, and every lock is an exclusive MariaDB
                    // session lock. SQL Server defaults to transaction-owned locks released at
                    // commit, and it returns 1 for a lock granted after waiting. This returns only
                    // 0 or -1.
                    return "SET " + (ret ?? "@standin_applock") + " = IF(GET_LOCK(" + Arg("@Resource") + ", " + wait + ") = 1, 0, -1)";
                case "sp_releaseapplock":
                    return "SET " + (ret ?? "@standin_applock") + " = IF(RELEASE_LOCK(" + Arg("@Resource") + ") = 1, 0, -999)";
            }
            // The return variable is always set to 0, and a procedure's RETURN becomes LEAVE with
            // no value, unlike SQL Server, where EXEC @r = proc receives the procedure's RETURN
            // status.
            return S.Call(name, args) + (ret == null ? "" : "; SET " + ret + " = 0");
        }

        /// <summary>CREATE PROCEDURE/FUNCTION/VIEW as MariaDB statements (the routine body translated with local variables).</summary>
        public List<string> Routine(List<Tok> t)
        {
            int p = 1; bool replace = t[0].Is("ALTER");
            if (t[p].Is("OR")) { replace = true; p += 2; }
            string kind = t[p].Is("PROC") ? "PROCEDURE" : t[p].U; p++;
            while (p + 2 < t.Count && t[p + 1].Is(".")) p += 2;
            string name = TSql.Q(t[p++].S);
            var r = new List<string>();
            if (replace) r.Add("DROP " + kind + " IF EXISTS " + name);
            int asAt = TSql.Find(t, "AS", p);
            if (kind == "VIEW") { r.Add("CREATE OR REPLACE VIEW " + name + " AS " + Stmt(t.Skip(asAt + 1).ToList())); return r; }
            var pt = t.GetRange(p, asAt - p); string returns = "";
            int rs = TSql.Find(pt, "RETURNS");
            if (rs >= 0) { returns = " RETURNS " + DdlType(pt[rs + 1].U, rs + 2 < pt.Count && pt[rs + 2].K == K.Group ? pt[rs + 2].Kids : null); pt = pt.GetRange(0, rs); }
            if (pt.Count == 1 && pt[0].K == K.Group) pt = pt[0].Kids;
            var ps = new List<string>(); var pre = new StringBuilder();
            if (pt.Count > 0)
                foreach (var a in TSql.Split(pt))
                {
                    string v = "v_" + a[0].S.Substring(1);
                    if (a[1].U.Contains("CHAR")) StrVars.Add(a[0].S);
                    ps.Add((kind == "PROCEDURE" ? (a.Any(x => x.Is("OUTPUT") || x.Is("OUT")) ? "INOUT " : "IN ") : "") + v + " " + DdlType(a[1].U, a.Count > 2 && a[2].K == K.Group ? a[2].Kids : null));
                    int eq = TSql.Find(a, "=");
                    // The default is applied whenever the parameter is NULL, so an explicitly
                    // passed NULL also gets the default, unlike SQL Server, which applies a
                    // default only when the argument is omitted.
                    if (eq > 0) pre.Append("IF " + v + " IS NULL THEN SET " + v + " = " + R(a.Skip(eq + 1).Where(x => !x.Is("OUTPUT")).ToList()) + "; END IF; ");
                }
            var body = TSql.Parse(t.Skip(asAt + 1).ToList()); var decl = new StringBuilder();
            string code = Emit(body, decl, kind == "FUNCTION");
            r.Add("CREATE " + kind + " " + name + "(" + string.Join(", ", ps) + ")" + returns + " routine: BEGIN " + decl + pre + code + " END");
            return r;
        }

        readonly List<string> loops = new List<string>();

        string Emit(List<St> list, StringBuilder decl, bool fn)
        {
            var sb = new StringBuilder();
            foreach (var s in list) sb.Append(Emit(s, decl, fn));
            return sb.ToString();
        }

        string Emit(St s, StringBuilder decl, bool fn)
        {
            if (s == null) return "";
            switch (s.Kind)
            {
                case "BLOCK": return Emit(s.Body, decl, fn);
                case "IF":
                    string th = Emit(s.Then, decl, fn), el = s.Else == null ? "" : Emit(s.Else, decl, fn);
                    return "IF " + R(s.Cond) + " THEN " + (th.Length == 0 ? "DO 0; " : th) + (el.Length == 0 ? "" : "ELSE " + el) + "END IF; ";
                case "WHILE":
                    string label = "loop" + loops.Count; loops.Add(label);
                    string b = Emit(s.Then, decl, fn); loops.RemoveAt(loops.Count - 1);
                    return label + ": WHILE " + R(s.Cond) + " DO " + b + "END WHILE " + label + "; ";
            }
            var t = s.T; string u = t[0].U;
            switch (u)
            {
                case "DECLARE":
                    var sets = new StringBuilder();
                    foreach (var a in TSql.Split(t.Skip(1).ToList()))
                    {
                        int i = a.Count > 1 && a[1].Is("AS") ? 2 : 1;
                        if (a[i].U.Contains("CHAR")) StrVars.Add(a[0].S);
                        decl.Append("DECLARE " + Var(a[0].S) + " " + DdlType(a[i].U, a.Count > i + 1 && a[i + 1].K == K.Group ? a[i + 1].Kids : null) + "; ");
                        int eq = TSql.Find(a, "=");
                        if (eq > 0) sets.Append("SET " + Var(a[0].S) + " = " + R(a.Skip(eq + 1).ToList()) + "; ");
                    }
                    return sets.ToString();
                // SET statements that do not assign a variable, such as SET NOCOUNT ON, produce
                // nothing, so their effect in SQL Server does not happen here.
                case "SET": return t.Count > 1 && t[1].K == K.Var ? R(t) + "; " : "";
                // PRINT is dropped, so no informational message reaches the client as it would
                // from SQL Server.
                case "PRINT": return "";
                case "RETURN": return fn ? "RETURN " + R(t.Skip(1).ToList()) + "; " : "LEAVE routine; ";
                case "BREAK": return "LEAVE " + loops.Last() + "; ";
                case "CONTINUE": return "ITERATE " + loops.Last() + "; ";
                case "EXEC": case "EXECUTE": return Exec(t) + "; ";
            }
            return Stmt(t) + "; ";
        }
    }
}
