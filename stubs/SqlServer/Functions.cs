// The SQL Server stand-in for runs and tests here: T-SQL built-in functions, collation, LIKE and system views registered on SQLite.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using static SqlServerStandIn.SqlType;

namespace SqlServerStandIn;

sealed partial class Session
{
    static object N(object o) => o is DBNull ? null : o;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly ConcurrentDictionary<(string, string, bool), Regex> likeCache = new();

    static ConcurrentDictionary<(string, string, bool), Regex> Clear() { likeCache.Clear(); return likeCache; }
    public static int CompareCi(string a, string b) => string.Compare(a?.TrimEnd(' '), b?.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
    static Regex LikeRx(string p, string esc, bool anchored) => (likeCache.Count > 5000 ? Clear() : likeCache).GetOrAdd((p, esc, anchored), _ =>
    {
        var sb = new StringBuilder(anchored ? "^" : "");
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (esc != null && esc.Length > 0 && c == esc[0] && i + 1 < p.Length) { sb.Append(Regex.Escape(p[++i].ToString())); continue; }
            if (c == '%') sb.Append(".*");
            else if (c == '_') sb.Append('.');
            else if (c == '[' && p.IndexOf(']', i + 1) is int j && j > i + 1)
            {
                var body = p.Substring(i + 1, j - i - 1); bool neg = body.StartsWith("^"); if (neg) body = body[1..];
                sb.Append('[').Append(neg ? "^" : "").Append(body.Replace("\\", "\\\\").Replace("[", "\\[")).Append(']'); i = j;
            }
            else sb.Append(Regex.Escape(c.ToString()));
        }
        if (anchored) sb.Append(" *$");
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    });
    static object Like(object p, object v, string esc) => p == null || v == null ? null : LikeRx(ToStr(p), esc, true).IsMatch(ToStr(v)) ? 1L : 0L;

    static string Unit(object u) => ToStr(u).ToLowerInvariant() switch
    {
        "yy" or "yyyy" => "year", "qq" or "q" => "quarter", "mm" or "m" => "month", "dy" or "y" => "dayofyear", "dd" or "d" => "day",
        "wk" or "ww" => "week", "dw" or "w" => "weekday", "hh" => "hour", "mi" or "n" => "minute", "ss" or "s" => "second",
        "ms" => "millisecond", var x => x
    };
    static object DateAdd(object u, object n, object d)
    {
        if (n == null || d == null || !TryDate(d, out var t)) return null;
        double x = ToDouble(n); int k = (int)Math.Truncate(x);
        return FmtDate(Unit(u) switch
        {
            "year" => t.AddYears(k), "quarter" => t.AddMonths(3 * k), "month" => t.AddMonths(k), "week" => t.AddDays(7 * k),
            "hour" => t.AddHours(k), "minute" => t.AddMinutes(k), "second" => t.AddSeconds(k), "millisecond" => t.AddMilliseconds(k),
            "dayf" => t.AddDays(x), _ => t.AddDays(k)
        });
    }
    static object DateDiff(object u, object a, object b)
    {
        if (a == null || b == null || !TryDate(a, out var x) || !TryDate(b, out var y)) return null;
        long By(long unit) => y.Ticks / unit - x.Ticks / unit;
        return Unit(u) switch
        {
            "year" => (long)(y.Year - x.Year), "quarter" => (long)(y.Year * 4 + (y.Month - 1) / 3 - x.Year * 4 - (x.Month - 1) / 3),
            "month" => (long)(y.Year * 12 + y.Month - x.Year * 12 - x.Month),
            "week" => (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).Days / 7),
            "hour" => By(TimeSpan.TicksPerHour), "minute" => By(TimeSpan.TicksPerMinute), "second" => By(TimeSpan.TicksPerSecond),
            "millisecond" => By(TimeSpan.TicksPerMillisecond), _ => (long)(y.Date - x.Date).Days
        };
    }
    static object DatePart(object u, object d)
    {
        if (d == null || !TryDate(d, out var t)) return null;
        return Unit(u) switch
        {
            "year" => t.Year, "quarter" => (t.Month - 1) / 3 + 1, "month" => t.Month, "dayofyear" => t.DayOfYear,
            "week" => (t.DayOfYear - 1 + (int)new System.DateTime(t.Year, 1, 1).DayOfWeek) / 7 + 1, "weekday" => (int)t.DayOfWeek + 1,
            "hour" => t.Hour, "minute" => t.Minute, "second" => t.Second, "millisecond" => t.Millisecond, _ => (long)t.Day
        };
    }
    static readonly Dictionary<long, string> styles = new() { [1] = "MM/dd/yy", [101] = "MM/dd/yyyy", [2] = "yy.MM.dd", [102] = "yyyy.MM.dd",
        [3] = "dd/MM/yy", [103] = "dd/MM/yyyy", [4] = "dd.MM.yy", [104] = "dd.MM.yyyy", [5] = "dd-MM-yy", [105] = "dd-MM-yyyy",
        [6] = "dd MMM yy", [106] = "dd MMM yyyy", [7] = "MMM dd, yy", [107] = "MMM dd, yyyy", [8] = "HH:mm:ss", [108] = "HH:mm:ss",
        [10] = "MM-dd-yy", [110] = "MM-dd-yyyy", [11] = "yy/MM/dd", [111] = "yyyy/MM/dd", [12] = "yyMMdd", [112] = "yyyyMMdd",
        [113] = "dd MMM yyyy HH:mm:ss:fff", [114] = "HH:mm:ss:fff", [20] = "yyyy-MM-dd HH:mm:ss", [120] = "yyyy-MM-dd HH:mm:ss",
        [21] = "yyyy-MM-dd HH:mm:ss.fff", [121] = "yyyy-MM-dd HH:mm:ss.fff", [23] = "yyyy-MM-dd", [126] = "yyyy-MM-ddTHH:mm:ss.fff",
        [127] = "yyyy-MM-ddTHH:mm:ss.fff" };
    static object Str(object x, object len, object style, object isDate)
    {
        if (x == null) return null;
        string s;
        if (ToLong(isDate) == 1 && TryDate(x, out var d))
            s = style != null && styles.TryGetValue(ToLong(style), out var f) ? d.ToString(f, Inv)
                : d.ToString("MMM", Inv) + " " + d.Day.ToString().PadLeft(2) + " " + d.Year + " " + d.ToString("%h", Inv).PadLeft(2) + d.ToString(":mmtt", Inv);
        else s = x is double dbl ? dbl.ToString("0.############", Inv) : ToStr(x);
        long n = ToLong(len);
        return n > 0 && s.Length > n ? s[..(int)n] : s;
    }
    /// <summary>
    /// Every user table reports the same creation date, and every index reports index_id 2 and
    /// is_primary_key 0. These views therefore do not tell primary-key or clustered indexes apart
    /// as SQL Server's do.
    /// </summary>
    static readonly Dictionary<string, string> SysDefs = new()
    {
        ["objects"] = "SELECT name COLLATE SQLCI AS name, __objid(name) AS id, __objid(name) AS object_id, 'U' AS xtype, 'U' AS type, 'USER_TABLE' AS type_desc, 1 AS schema_id, 1 AS uid, 0 AS parent_obj, 0 AS parent_object_id, '2000-01-01 00:00:00.000' AS crdate, '2000-01-01 00:00:00.000' AS create_date FROM main.sqlite_master WHERE type='table' AND substr(name,1,7)<>'sqlite_' AND substr(name,1,2)<>'__'",
        ["columns"] = "SELECT col COLLATE SQLCI AS name, __objid(tbl) AS id, __objid(tbl) AS object_id, ord AS colid, ord AS column_id, ident AS is_identity, 1 - nn AS is_nullable, 1 - nn AS isnullable FROM main.__tsql_cols",
        ["indexes"] = "SELECT substr(name, length(tbl_name) + 2) COLLATE SQLCI AS name, __objid(tbl_name) AS id, __objid(tbl_name) AS object_id, 2 AS index_id, 2 AS indid, 0 AS is_primary_key FROM main.sqlite_master WHERE type='index' AND sql IS NOT NULL",
        ["information_schema.tables"] = "SELECT db_name() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE SQLCI AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM main.sqlite_master WHERE type='table' AND substr(name,1,7)<>'sqlite_' AND substr(name,1,2)<>'__'",
        ["information_schema.columns"] = "SELECT db_name() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, tbl COLLATE SQLCI AS TABLE_NAME, col COLLATE SQLCI AS COLUMN_NAME, ord AS ORDINAL_POSITION, dflt AS COLUMN_DEFAULT, CASE WHEN nn THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, __typename(type) AS DATA_TYPE, __typelen(type) AS CHARACTER_MAXIMUM_LENGTH FROM main.__tsql_cols",
        ["sys.schemas"] = "SELECT 'dbo' AS name, 1 AS schema_id, 1 AS principal_id",
        ["empty"] = "SELECT NULL AS name, 0 AS object_id, 0 AS id, 0 AS parent_object_id, 0 AS principal_id, NULL AS type, 0 AS fulltext_catalog_id, NULL AS CONSTRAINT_NAME, NULL AS TABLE_NAME, NULL AS COLUMN_NAME WHERE 0",
    };
    /// <summary>
    /// Other system views, such as syslogins or sys.foreign_keys, map to the view that never
    /// returns a row, rather than to SQL Server's contents.
    /// </summary>
    static string SysKey(string key) => key switch
    {
        "sysobjects" or "sys.objects" or "sys.tables" or "sys.all_objects" => "objects",
        "syscolumns" or "sys.columns" or "sys.all_columns" => "columns", "sysindexes" or "sys.indexes" => "indexes",
        "sysdatabases" or "sys.databases" => "databases",
        "information_schema.tables" or "information_schema.columns" or "sys.schemas" => key,
        _ => key.StartsWith("sys.") || key.StartsWith("information_schema.") || key is "syslogins" or "sysusers" or "sysfulltextcatalogs" or "sysconstraints" or "sysforeignkeys" or "sysprocesses" ? "empty" : null
    };
    public string MapTable(SchemaObjectName so)
    {
        var b = so.BaseIdentifier.Value; var sch = so.SchemaIdentifier?.Value; var dbn = so.DatabaseIdentifier?.Value;
        var key = (sch != null && (sch.Equals("sys", StringComparison.OrdinalIgnoreCase) || sch.Equals("information_schema", StringComparison.OrdinalIgnoreCase)) ? sch.ToLowerInvariant() + "." : "") + b.ToLowerInvariant();
        var sk = SysKey(key);
        if (sk != null)
        {
            var view = "sys_" + sk.Replace('.', '_');
            if (sk == "databases")
            {
                Raw($"CREATE TEMP TABLE IF NOT EXISTS {view} (name TEXT COLLATE SQLCI, dbid INTEGER, database_id INTEGER); DELETE FROM {view}");
                foreach (var d in Databases()) Raw($"INSERT INTO {view} VALUES ({Lit(d)}, {DbId(d)}, {DbId(d)})");
            }
            else if (sysViews.Add(view)) Raw($"CREATE TEMP VIEW IF NOT EXISTS {view} AS {SysDefs[sk]}");
            return view;
        }
        if (dbn != null && !dbn.Equals(Database, StringComparison.OrdinalIgnoreCase) && !dbn.Equals("tempdb", StringComparison.OrdinalIgnoreCase))
            throw new SqlError(208, $"Invalid object name '{string.Join(".", so.Identifiers.Select(i => i.Value))}'.");
        return Q(b);
    }
    static long ObjId(string name) { uint h = 2166136261; foreach (var c in name.ToLowerInvariant()) h = (h ^ c) * 16777619; return 1000 + (h & 0x3FFFFFFF); }
    static long DbId(string name) => name.Equals("master", StringComparison.OrdinalIgnoreCase) ? 1 : 5 + ObjId(name) % 30000;
    object ObjectId(object o)
    {
        if (o == null) return null;
        var name = ToStr(o).Replace("[", "").Replace("]", "").Split('.').Last();
        if (FindTable(name) != null) return ObjId(name);
        var ix = RawScalar("SELECT tbl_name FROM sqlite_master WHERE type IN ('table','view') AND name=@n COLLATE NOCASE", ("@n", name));
        return ix != null ? ObjId(name) : null;
    }
    static long ColLength(SqlType t) => t.Kind switch
    {
        K.Bit or K.TinyInt => 1, K.SmallInt => 2, K.Int or K.Real => 4, K.BigInt or K.Float or K.Money or K.DateTime => 8, K.Decimal => 17,
        K.Date => 3, K.Guid => 16, K.NVarChar => t.Len < 0 ? -1 : t.Len * 2, K.VarChar or K.VarBinary => t.Len, _ => 16
    };

    void F(string name, Func<object[], object> f) => cn.CreateFunction(name, (object[] a) => f(a.Select(N).ToArray()), false);
    void RegisterFunctions()
    {
        cn.CreateCollation("SQLCI", CompareCi);
        cn.CreateFunction("like", (object p, object v) => Like(N(p), N(v), null), true);
        cn.CreateFunction("like", (object p, object v, object e) => Like(N(p), N(v), ToStr(N(e))), true);
        cn.CreateFunction("replace", (object s, object a, object b) => N(s) == null || N(a) == null || N(b) == null ? null : ToStr(a).Length == 0 ? ToStr(s) : ToStr(s).Replace(ToStr(a), ToStr(b), StringComparison.OrdinalIgnoreCase), true);
        cn.CreateFunction("upper", (object s) => N(s) == null ? null : ToStr(s).ToUpperInvariant(), true);
        cn.CreateFunction("lower", (object s) => N(s) == null ? null : ToStr(s).ToLowerInvariant(), true);
        var now = () => (object)FmtDate(System.DateTime.Now);
        F("GETDATE", a => now()); F("SYSDATETIME", a => now()); F("CURRENT_TIMESTAMP", a => now());
        F("GETUTCDATE", a => FmtDate(System.DateTime.UtcNow)); F("SYSUTCDATETIME", a => FmtDate(System.DateTime.UtcNow));
        F("DATEADD", a => DateAdd(a[0], a[1], a[2])); F("DATEDIFF", a => DateDiff(a[0], a[1], a[2]));
        F("DATEPART", a => DatePart(a[0], a[1]));
        F("DATENAME", a => a[1] == null || !TryDate(a[1], out var d) ? null : Unit(a[0]) switch
        {
            "month" => d.ToString("MMMM", Inv), "weekday" => d.DayOfWeek.ToString(), _ => ToStr(DatePart(a[0], a[1]))
        });
        F("YEAR", a => DatePart("year", a[0])); F("MONTH", a => DatePart("month", a[0])); F("DAY", a => DatePart("day", a[0]));
        F("EOMONTH", a => a[0] == null || !TryDate(a[0], out var d) ? null : FmtDate(new System.DateTime(d.Year, d.Month, 1).AddMonths(1).AddDays(-1)));
        F("ISDATE", a => a[0] != null && TryDate(a[0], out _) ? 1L : 0L);
        F("ISNUMERIC", a => a[0] is long or double || a[0] is string s && decimal.TryParse(s, NumberStyles.Float, Inv, out _) ? 1L : 0L);
        F("LEN", a => a[0] == null ? null : (long)ToStr(a[0]).TrimEnd(' ').Length);
        // Any string counts two bytes per character and any integer eight bytes, whereas SQL
        // Server gives one byte per character for varchar and four for int.
        F("DATALENGTH", a => a[0] switch { null => null, byte[] b => (long)b.Length, string s => (long)s.Length * 2, long => 8L, _ => 8L });
        F("__left", a => a[0] == null || a[1] == null ? null : ToStr(a[0]) is var s && ToLong(a[1]) is var n && n < s.Length ? s[..(int)Math.Max(0, n)] : ToStr(a[0]));
        F("__right", a => a[0] == null || a[1] == null ? null : ToStr(a[0]) is var s && ToLong(a[1]) is var n && n < s.Length ? s[(s.Length - (int)Math.Max(0, n))..] : ToStr(a[0]));
        F("CHARINDEX", a => a[0] == null || a[1] == null ? null : (long)ToStr(a[1]).IndexOf(ToStr(a[0]), (int)Math.Clamp(a.Length > 2 ? ToLong(a[2]) - 1 : 0, 0, ToStr(a[1]).Length), StringComparison.OrdinalIgnoreCase) + 1);
        F("PATINDEX", a => a[0] == null || a[1] == null ? null : LikeRx(ToStr(a[0]).Trim('%'), null, false).Match(ToStr(a[1])) is var m && m.Success ? m.Index + 1L : 0L);
        F("STUFF", a => a.Take(4).Any(x => x == null) ? null : ToStr(a[0]) is var s && ToLong(a[1]) is var st && st >= 1 && st <= s.Length
            ? s[..(int)(st - 1)] + ToStr(a[3]) + s[(int)Math.Min(s.Length, st - 1 + ToLong(a[2]))..] : null);
        F("REPLICATE", a => a[0] == null || a[1] == null ? null : string.Concat(Enumerable.Repeat(ToStr(a[0]), (int)Math.Max(0, ToLong(a[1])))));
        F("SPACE", a => a[0] == null ? null : new string(' ', (int)Math.Max(0, ToLong(a[0]))));
        F("REVERSE", a => a[0] == null ? null : new string(ToStr(a[0]).Reverse().ToArray()));
        F("STR", a =>
        {
            if (a[0] == null) return null;
            int len = a.Length > 1 ? (int)ToLong(a[1]) : 10, dec = a.Length > 2 ? (int)ToLong(a[2]) : 0;
            var s = Math.Round(ToDouble(a[0]), dec).ToString("F" + dec, Inv);
            return s.Length > len ? new string('*', len) : s.PadLeft(len);
        });
        F("QUOTENAME", a => a[0] == null ? null : "[" + ToStr(a[0]).Replace("]", "]]") + "]");
        F("FORMAT", a => a[0] == null ? null : TryDate(a[0], out var d) && a[0] is string ? d.ToString(ToStr(a[1]), Inv) : ToDouble(a[0]).ToString(ToStr(a[1]), Inv));
        F("FLOOR", a => a[0] is long ? a[0] : a[0] == null ? null : Math.Floor(ToDouble(a[0])));
        F("CEILING", a => a[0] is long ? a[0] : a[0] == null ? null : Math.Ceiling(ToDouble(a[0])));
        F("POWER", a => a[0] == null || a[1] == null ? null : Math.Pow(ToDouble(a[0]), ToDouble(a[1])));
        F("SQUARE", a => a[0] == null ? null : ToDouble(a[0]) * ToDouble(a[0]));
        F("SQRT", a => a[0] == null ? null : Math.Sqrt(ToDouble(a[0])));
        // RAND ignores a seed argument, so RAND(5) does not give the repeatable value it gives in
        // SQL Server.
        F("RAND", a => Random.Shared.NextDouble()); F("PI", a => Math.PI);
        F("NEWID", a => System.Guid.NewGuid().ToString().ToUpperInvariant());
        F("xml_escape", a => a[0] == null ? null : ToStr(a[0]).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#x0D;"));
        F("__xml_value", a => a[0] == null ? null : System.Net.WebUtility.HtmlDecode(Regex.Replace(ToStr(a[0]), "<[^>]*>", "")));
        F("__bit", a => a[0] == null ? null : a[0] is string s && s.Trim().ToLowerInvariant() is "true" or "false" ? (s.Trim().ToLowerInvariant() == "true" ? 1L : 0L) : ToDecCheck(a[0]) != 0 ? 1L : 0L);
        F("__dec", a => a[0] == null ? null : Math.Round(ToDecCheck(a[0]), (int)ToLong(a[1]), MidpointRounding.AwayFromZero) is var m && m == Math.Truncate(m) && Math.Abs(m) < long.MaxValue ? (long)m : (double)m);
        F("__dt", a => a[0] == null ? null : TryDate(a[0], out var d) ? FmtDate(ToLong(a[1]) == 1 ? d.Date : d)
            : throw new SqlError(241, "Conversion failed when converting date and/or time from character string."));
        F("__str", a => Str(a[0], a[1], a[2], a[3]));
        // The result is .NET's string hash of the upper-cased values joined by '|', so the numbers
        // do not match SQL Server's CHECKSUM.
        F("__checksum", a => (long)string.Join("|", a.Select(ToStr)).ToUpperInvariant().GetHashCode());
        F("__objid", a => a[0] == null ? null : ObjId(ToStr(a[0])));
        F("__typename", a => a[0] == null ? null : ToStr(a[0]).Split('(')[0]);
        F("__typelen", a => a[0] == null || Parse(ToStr(a[0])) is not SqlType t || !(t.IsString || t.IsBinary) ? null : (long)t.Len);
        F("SCOPE_IDENTITY", a => LastIdentity);
        F("IDENT_CURRENT", a => { try { return RawScalar("SELECT seq FROM sqlite_sequence WHERE name=@n COLLATE NOCASE", ("@n", ToStr(a[0]).Split('.').Last().Trim('[', ']'))); } catch { return null; } });
        F("__rowcount", a => RowCount); F("__trancount", a => (long)TranCount);
        F("OBJECT_ID", a => ObjectId(a[0]));
        F("OBJECT_NAME", a => a[0] == null ? null : catalog.Keys.FirstOrDefault(k => ObjId(k) == ToLong(a[0])));
        F("COL_LENGTH", a => a[0] == null || a[1] == null ? null : FindTable(ToStr(a[0]).Replace("[", "").Replace("]", "").Split('.').Last())?.Find(ToStr(a[1])) is Col c ? ColLength(c.Type) : null);
        // COLUMNPROPERTY gives 0 for every column and property, and the full-text property
        // functions below do the same, with none of the lookups SQL Server makes.
        F("COLUMNPROPERTY", a => 0L);
        // Any non-null id counts as a table here, even one that names no object, while SQL Server
        // gives NULL for an id that does not exist.
        F("OBJECTPROPERTY", a => a[0] == null ? null : ToStr(a[1]).ToLowerInvariant() is "isusertable" or "istable" ? 1L : 0L);
        F("OBJECTPROPERTYEX", a => a[0] == null ? null : ToStr(a[1]).ToLowerInvariant() is "isusertable" or "istable" ? 1L : 0L);
        F("FULLTEXTSERVICEPROPERTY", a => 0L); F("FULLTEXTCATALOGPROPERTY", a => 0L);
        // Answers are fixed for any existing database, and an unknown property gives 0 where SQL
        // Server gives NULL.
        F("DATABASEPROPERTYEX", a => a[0] == null || !DatabaseExists(ToStr(a[0])) ? null : ToStr(a[1]).ToLowerInvariant() switch
        {
            "collation" => "SQL_Latin1_General_CP1_CI_AS", "status" => "ONLINE", "version" => 706L, "updateability" => "READ_WRITE",
            "useraccess" => "MULTI_USER", "recovery" => "SIMPLE", _ => 0L
        });
        F("DATABASEPROPERTY", a => 0L);
        // These are fixed answers describing a local Express instance; nothing is read from a real
        // server.
        F("SERVERPROPERTY", a => ToStr(a[0])?.ToLowerInvariant() switch
        {
            "productversion" => "11.0.7001.0", "productlevel" => "SP4", "edition" => "Express Edition (64-bit)", "engineedition" => 4L,
            "machinename" or "servername" => "localhost", "collation" => "SQL_Latin1_General_CP1_CI_AS", "isintegratedsecurityonly" => 0L,
            "isfulltextinstalled" => 0L, "instancename" => null, _ => null
        });
        F("DB_NAME", a => a.Length == 0 || a[0] == null ? Database : Databases().FirstOrDefault(d => DbId(d) == ToLong(a[0])));
        F("DB_ID", a => a.Length == 0 || a[0] == null ? DbId(Database) : DatabaseExists(ToStr(a[0])) ? DbId(ToStr(a[0])) : null);
        F("SUSER_SNAME", a => Login); F("SUSER_NAME", a => Login); F("USER_NAME", a => "dbo"); F("HOST_NAME", a => "localhost");
        F("APP_NAME", a => ""); F("USER_ID", a => 1L); F("SUSER_ID", a => 1L);
        // Every role, membership and permission test answers 1, with no check of the login.
        F("IS_SRVROLEMEMBER", a => 1L); F("IS_MEMBER", a => 1L); F("HAS_DBACCESS", a => 1L); F("HAS_PERMS_BY_NAME", a => 1L);
        // ERROR_SEVERITY, ERROR_STATE and ERROR_LINE give fixed numbers, and ERROR_PROCEDURE
        // always gives null, not the values of the caught error as in SQL Server.
        F("ERROR_MESSAGE", a => lastError); F("ERROR_NUMBER", a => (long)lastErrorNo); F("ERROR_SEVERITY", a => 16L);
        F("ERROR_STATE", a => 1L); F("ERROR_LINE", a => 1L); F("ERROR_PROCEDURE", a => null);
    }
    static decimal ToDecCheck(object v)
    {
        if (v is string s && !decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _))
            throw new SqlError(8114, $"Error converting data type nvarchar to numeric.");
        return ToDec(v);
    }
}
