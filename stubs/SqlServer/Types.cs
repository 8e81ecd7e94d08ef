// The SQL Server stand-in for runs and tests here: SQL Server data types, value conversion and their TDS encoding.
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Maps SQL Server type names to a small set of kinds, converts values between their SQLite storage
/// form and those kinds, and writes TDS tokens (column metadata, rows, done, environment change,
/// messages) from them. Several SQL Server types share one kind here: smalldatetime, datetime2 and
/// datetimeoffset all act as datetime, and xml acts as ntext, unlike SQL Server, where each keeps
/// its own range and precision.
/// </summary>
enum K { Null, Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Money, Float, Real, DateTime, Date, Time, Guid, Variant,
         VarChar, NVarChar, Text, NText, VarBinary, Image }

sealed class SqlType
{
    public K Kind; public int Len; public int Prec, Scale;   // Len: chars or bytes, -1 = max
    public SqlType(K k, int len = 0, int prec = 0, int scale = 0) { Kind = k; Len = len; Prec = prec; Scale = scale; }
    public static readonly SqlType Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit), DateTime = new(K.DateTime),
        Float = new(K.Float), Null = new(K.Null), Numeric38 = new(K.Decimal, 0, 38, 0), NVarMax = new(K.NVarChar, -1),
        Guid = new(K.Guid), Variant = new(K.Variant), VarBinMax = new(K.VarBinary, -1);
    public static SqlType NVar(int n) => new(K.NVarChar, n);
    public bool IsString => Kind is K.VarChar or K.NVarChar or K.Text or K.NText;
    public bool IsNumeric => Kind is K.Bit or K.TinyInt or K.SmallInt or K.Int or K.BigInt or K.Decimal or K.Money or K.Float or K.Real;
    public bool IsInteger => Kind is K.Bit or K.TinyInt or K.SmallInt or K.Int or K.BigInt;
    public bool IsDate => Kind is K.DateTime or K.Date or K.Time;
    public bool IsBinary => Kind is K.VarBinary or K.Image;

    static readonly Dictionary<string, K> names = new(StringComparer.OrdinalIgnoreCase) {
        ["bit"] = K.Bit, ["tinyint"] = K.TinyInt, ["smallint"] = K.SmallInt, ["int"] = K.Int, ["integer"] = K.Int, ["bigint"] = K.BigInt,
        ["decimal"] = K.Decimal, ["numeric"] = K.Decimal, ["money"] = K.Money, ["smallmoney"] = K.Money, ["float"] = K.Float,
        ["real"] = K.Real, ["datetime"] = K.DateTime, ["smalldatetime"] = K.DateTime, ["datetime2"] = K.DateTime,
        ["datetimeoffset"] = K.DateTime, ["date"] = K.Date, ["time"] = K.Time, ["uniqueidentifier"] = K.Guid,
        ["sql_variant"] = K.Variant, ["char"] = K.VarChar, ["varchar"] = K.VarChar, ["nchar"] = K.NVarChar,
        ["nvarchar"] = K.NVarChar, ["sysname"] = K.NVarChar, ["text"] = K.Text, ["ntext"] = K.NText, ["xml"] = K.NText,
        ["binary"] = K.VarBinary, ["varbinary"] = K.VarBinary, ["image"] = K.Image, ["timestamp"] = K.VarBinary, ["rowversion"] = K.VarBinary };

    // parses "nvarchar(50)", "decimal(18,2)", "varbinary(max)", "int"
    public static SqlType Parse(string s)
    {
        var m = Regex.Match(s.Trim(), @"^\[?(\w+)\]?\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
        if (!m.Success || !names.TryGetValue(m.Groups[1].Value, out var k)) return null;
        string a = m.Groups[2].Value, b = m.Groups[3].Value, n = m.Groups[1].Value.ToLowerInvariant();
        int len = a.Length == 0 ? 0 : a.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(a);
        switch (k)
        {
            case K.Decimal:
                if (n == "money" || n == "smallmoney") return new SqlType(K.Money);
                return new SqlType(K.Decimal, 0, len == 0 ? 18 : len, b.Length == 0 ? 0 : int.Parse(b));
            case K.VarChar: case K.NVarChar: case K.VarBinary:
                // char and nchar become variable-length here, so their values are never padded
                // with spaces to the declared length, as SQL Server pads them.
                if (n == "sysname") len = 128; else if (n == "timestamp" || n == "rowversion") len = 8; else if (len == 0) len = 1;
                return new SqlType(k, len);
            case K.Float: return new SqlType(a.Length > 0 && len <= 24 ? K.Real : K.Float);
            default: return new SqlType(k);
        }
    }
    public static SqlType FromRef(Microsoft.SqlServer.TransactSql.ScriptDom.DataTypeReference r)
    {
        var name = r.Name.BaseIdentifier.Value;
        if (r is Microsoft.SqlServer.TransactSql.ScriptDom.ParameterizedDataTypeReference p && p.Parameters.Count > 0)
            name += "(" + string.Join(",", p.Parameters.Select(x => x.Value)) + ")";
        return Parse(name) ?? NVar(4000);
    }
    // the CAST default length when none is written
    public static SqlType FromCastRef(Microsoft.SqlServer.TransactSql.ScriptDom.DataTypeReference r)
    {
        var t = FromRef(r);
        if ((t.Kind is K.VarChar or K.NVarChar) && r is Microsoft.SqlServer.TransactSql.ScriptDom.ParameterizedDataTypeReference p && p.Parameters.Count == 0) t.Len = 30;
        return t;
    }
    public override string ToString() => Kind switch
    {
        K.Decimal => $"decimal({Prec},{Scale})", K.VarChar => $"varchar({(Len < 0 ? "max" : Len)})",
        K.NVarChar => $"nvarchar({(Len < 0 ? "max" : Len)})", K.VarBinary => $"varbinary({(Len < 0 ? "max" : Len)})",
        K.Guid => "uniqueidentifier", K.Variant => "sql_variant", K.Null => "int", _ => Kind.ToString().ToLowerInvariant()
    };
    // what SQLite column declaration stands for it
    public string SqliteDecl => Kind switch
    {
        K.Bit or K.TinyInt or K.SmallInt or K.Int or K.BigInt => "INTEGER",
        K.Decimal or K.Money => "NUMERIC", K.Float or K.Real => "REAL",
        K.VarChar or K.NVarChar or K.Text or K.NText or K.Guid => "TEXT COLLATE SQLCI",
        K.DateTime or K.Date or K.Time => "TEXT", _ => "BLOB"
    };

    static readonly K[] order = { K.Variant, K.DateTime, K.Date, K.Time, K.Float, K.Real, K.Decimal, K.Money, K.BigInt, K.Int, K.SmallInt,
        K.TinyInt, K.Bit, K.NText, K.Text, K.Image, K.Guid, K.NVarChar, K.VarChar, K.VarBinary, K.Null };
    // the type of a CASE / UNION / COALESCE: higher data type precedence wins, NULL counts for nothing
    public static SqlType Merge(SqlType a, SqlType b)
    {
        if (a == null || a.Kind == K.Null) return b ?? a; if (b == null || b.Kind == K.Null) return a;
        if (a.IsString && b.IsString)
            return new SqlType(a.Kind == K.NVarChar || b.Kind == K.NVarChar ? K.NVarChar : a.Kind,
                a.Len < 0 || b.Len < 0 ? -1 : Math.Max(a.Len, b.Len));
        // Two operands of the same kind give the first one unchanged, so decimal(5,2) merged with
        // decimal(10,4) stays decimal(5,2), where SQL Server would give decimal(10,4).
        return Array.IndexOf(order, a.Kind) <= Array.IndexOf(order, b.Kind) ? a : b;
    }

    // ---------- values: SQLite storage form is long / double / string / byte[] / null ----------
    public const string DateFmt = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly string[] dateFmts = { DateFmt, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" };
    public static readonly Regex DateLike = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");
    public static bool TryDate(object v, out DateTime d)
    {
        d = default;
        switch (v)
        {
            case string s:
                s = s.Trim();
                if (System.DateTime.TryParseExact(s, dateFmts, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
                return System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d);
            case long l: d = new DateTime(1900, 1, 1).AddDays(l); return true;
            case double x: d = new DateTime(1900, 1, 1).AddDays(x); return true;
        }
        return false;
    }
    public static string FmtDate(DateTime d) => d.ToString(DateFmt, CultureInfo.InvariantCulture);
    public static decimal ToDec(object v) => v switch
    {
        long l => l, double d => (decimal)d, string s => decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0m,
        bool b => b ? 1 : 0, _ => 0m
    };
    public static long ToLong(object v) => v switch
    {
        long l => l, double d => (long)d, string s => long.TryParse(s.Trim(), out var x) ? x : (long)ToDec(s), bool b => b ? 1 : 0, _ => 0
    };
    public static double ToDouble(object v) => v is double d ? d : (double)ToDec(v);
    public static string ToStr(object v) => v switch
    {
        string s => s, long l => l.ToString(CultureInfo.InvariantCulture), double d => d.ToString("R", CultureInfo.InvariantCulture),
        byte[] b => Encoding.Unicode.GetString(b), _ => v?.ToString()
    };
    // SQLite value converted to what a column of this type holds
    public object Coerce(object v)
    {
        if (v == null || v is DBNull) return null;
        if (IsInteger) return Kind == K.Bit ? (ToLong(v) != 0 ? 1L : 0L) : v is string s && s.Trim().ToLowerInvariant() is "true" or "false" ? (s.Trim().ToLowerInvariant() == "true" ? 1L : 0L) : ToLong(v);
        if (Kind is K.Float or K.Real) return ToDouble(v);
        // Decimal and money values are held as long or double, so digits beyond double precision
        // are lost, unlike SQL Server's exact decimal.
        if (Kind is K.Decimal or K.Money) return v is long ? v : ToDouble(v);
        if (IsDate) return TryDate(v, out var d) ? FmtDate(Kind == K.Date ? d.Date : d) : v;
        if (IsString || Kind == K.Guid) return ToStr(v);
        return v;
    }
    // a value guessed from data when no type is known
    public static SqlType Guess(IEnumerable<object> vals)
    {
        SqlType t = null; int maxLen = 0;
        foreach (var v in vals)
            switch (v)
            {
                case long l: if (l > int.MaxValue || l < int.MinValue) return BigInt; t ??= Int; break;
                case double: return Float;
                case byte[]: return VarBinMax;
                case string s: if (t == null && DateLike.IsMatch(s)) t = DateTime; else if (!DateLike.IsMatch(s)) t = NVarMax; maxLen = Math.Max(maxLen, s.Length); break;
            }
        if (t == NVarMax) return maxLen <= 4000 ? NVar(4000) : NVarMax;
        return t ?? Int;
    }
}

// writes TDS tokens into a buffer
sealed class TokenWriter
{
    public readonly MemoryStream Ms = new();
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public void B(int b) => Ms.WriteByte((byte)b);
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(int v) { U16(v); U16(v >> 16); }
    public void I64(long v) { I32((int)v); I32((int)(v >> 32)); }
    public void Bytes(byte[] b) => Ms.Write(b, 0, b.Length);
    public void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s[..255]; B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { s ??= ""; U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() => Ms.ToArray();

    public void Done(int token, int status, int curCmd, long count) { B(token); U16(status); U16(curCmd); I64(count); }
    public void EnvChange(int type, byte[] nv, byte[] ov) { B(0xE3); U16(1 + nv.Length + ov.Length); B(type); Bytes(nv); Bytes(ov); }
    public static byte[] BV(string s) { var w = new TokenWriter(); w.BVarChar(s); return w.ToArray(); }
    public void Message(bool error, int number, int cls, string msg, int line = 1)
    {
        // The server name in every message is fixed to localhost and the procedure name is empty,
        // where SQL Server sends its own server and procedure names.
        var w = new TokenWriter(); w.I32(number); w.B(1); w.B(cls); w.UsVarChar(msg); w.BVarChar("localhost"); w.BVarChar(""); w.I32(line);
        var b = w.ToArray(); B(error ? 0xAA : 0xAB); U16(b.Length); Bytes(b);
    }

    static bool Plp(SqlType t) => (t.IsString || t.IsBinary) && (t.Len < 0 || t.Len > 4000 || t.Kind is K.Text or K.NText or K.Image);
    public void ColMetadata(IList<(string name, SqlType type)> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var (name, t) in cols)
        {
            I32(0); U16(0x0009);
            switch (t.Kind)
            {
                case K.Bit: B(0x68); B(1); break;
                case K.TinyInt: B(0x26); B(1); break;
                case K.SmallInt: B(0x26); B(2); break;
                case K.BigInt: B(0x26); B(8); break;
                case K.Decimal: B(0x6C); B(17); B(Math.Clamp(t.Prec, 1, 38)); B(t.Scale); break;
                case K.Money: B(0x6E); B(8); break;
                case K.Float: B(0x6D); B(8); break;
                case K.Real: B(0x6D); B(4); break;
                // time columns are described and sent as datetime here, where SQL Server uses its
                // own time type.
                case K.DateTime: case K.Time: B(0x6F); B(8); break;
                case K.Date: B(0x28); break;
                case K.Guid: B(0x24); B(16); break;
                case K.Variant: B(0x62); I32(8016); break;
                // varchar and text columns go out as Unicode nvarchar with one fixed collation,
                // where SQL Server sends single-byte varchar for them.
                case K.VarChar: case K.NVarChar: case K.Text: case K.NText:
                    B(0xE7); U16(Plp(t) ? 0xFFFF : Math.Max(2, t.Len * 2)); Bytes(Collation); break;
                case K.VarBinary: case K.Image: B(0xA5); U16(Plp(t) ? 0xFFFF : Math.Max(1, t.Len)); break;
                default: B(0x26); B(4); break;
            }
            BVarChar(name);
        }
    }
    public void Row(IList<(string name, SqlType type)> cols, object[] row)
    {
        B(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i].type, row[i] is DBNull ? null : row[i]);
    }
    void PlpBytes(byte[] b)
    {
        if (b == null) { I64(-1); return; }
        I64(b.Length); if (b.Length > 0) { I32(b.Length); Bytes(b); }
        I32(0);
    }
    static byte[] DateTimeBytes(DateTime d)
    {
        var w = new TokenWriter(); var days = (d.Date - new DateTime(1900, 1, 1)).Days;
        w.I32(days); w.I32((int)Math.Round(d.TimeOfDay.Ticks / (double)TimeSpan.TicksPerSecond * 300)); return w.ToArray();
    }
    static byte[] NumericBytes(decimal v, int scale)
    {
        var n = new BigInteger(Math.Round(Math.Abs(v) * (decimal)Math.Pow(10, scale)));
        var mag = n.ToByteArray(); var b = new byte[17]; b[0] = (byte)(v < 0 ? 0 : 1);
        Array.Copy(mag, 0, b, 1, Math.Min(16, mag.Length)); return b;
    }
    public void Value(SqlType t, object v)
    {
        switch (t.Kind)
        {
            case K.Bit: if (v == null) B(0); else { B(1); B(v is string s ? (s.Trim().ToLowerInvariant() is "true" or "1" ? 1 : 0) : SqlType.ToLong(v) != 0 ? 1 : 0); } break;
            case K.TinyInt: if (v == null) B(0); else { B(1); B((byte)SqlType.ToLong(v)); } break;
            case K.SmallInt: if (v == null) B(0); else { B(2); U16((short)SqlType.ToLong(v)); } break;
            case K.BigInt: if (v == null) B(0); else { B(8); I64(SqlType.ToLong(v)); } break;
            case K.Decimal: if (v == null) B(0); else { B(17); Bytes(NumericBytes(SqlType.ToDec(v), t.Scale)); } break;
            case K.Money: if (v == null) B(0); else { var m = (long)Math.Round(SqlType.ToDec(v) * 10000); B(8); I32((int)(m >> 32)); I32((int)m); } break;
            case K.Float: if (v == null) B(0); else { B(8); I64(BitConverter.DoubleToInt64Bits(SqlType.ToDouble(v))); } break;
            case K.Real: if (v == null) B(0); else { B(4); I32(BitConverter.SingleToInt32Bits((float)SqlType.ToDouble(v))); } break;
            case K.DateTime: case K.Time:
                if (v == null || !SqlType.TryDate(v, out var d)) B(0); else { B(8); Bytes(DateTimeBytes(d)); } break;
            case K.Date:
                if (v == null || !SqlType.TryDate(v, out var dd)) B(0); else { B(3); var n = (dd.Date - DateTime.MinValue).Days; B(n); B(n >> 8); B(n >> 16); } break;
            case K.Guid:
                if (v == null) B(0); else { var g = v is byte[] gb && gb.Length == 16 ? new Guid(gb) : System.Guid.TryParse(SqlType.ToStr(v), out var gg) ? gg : System.Guid.Empty; B(16); Bytes(g.ToByteArray()); } break;
            case K.Variant: Variant(v); break;
            case K.VarChar: case K.NVarChar: case K.Text: case K.NText:
                {
                    var b = v == null ? null : Encoding.Unicode.GetBytes(SqlType.ToStr(v));
                    if (Plp(t)) PlpBytes(b); else if (b == null) U16(0xFFFF); else { if (b.Length > t.Len * 2) b = b[..(t.Len * 2)]; U16(b.Length); Bytes(b); }
                    break;
                }
            case K.VarBinary: case K.Image:
                {
                    var b = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes(SqlType.ToStr(v));
                    if (Plp(t)) PlpBytes(b); else if (b == null) U16(0xFFFF); else { if (b.Length > t.Len) b = b[..t.Len]; U16(b.Length); Bytes(b); }
                    break;
                }
            default: if (v == null) B(0); else { B(4); I32((int)SqlType.ToLong(v)); } break;
        }
    }
    void Variant(object v)
    {
        var w = new TokenWriter();
        switch (v)
        {
            case null: I32(0); return;
            case long l when l >= int.MinValue && l <= int.MaxValue: w.B(0x38); w.B(0); w.I32((int)l); break;
            case long l: w.B(0x7F); w.B(0); w.I64(l); break;
            case double d: w.B(0x3E); w.B(0); w.I64(BitConverter.DoubleToInt64Bits(d)); break;
            case byte[] b: w.B(0xA5); w.B(2); w.U16(8000); w.Bytes(b); break;
            default:
                var s = SqlType.ToStr(v);
                if (SqlType.DateLike.IsMatch(s) && SqlType.TryDate(s, out var dt)) { w.B(0x3D); w.B(0); w.Bytes(DateTimeBytes(dt)); }
                else { w.B(0xE7); w.B(7); w.U16(8000); w.Bytes(Collation); w.Bytes(Encoding.Unicode.GetBytes(s)); }
                break;
        }
        var a = w.ToArray(); I32(a.Length); Bytes(a);
    }
}
