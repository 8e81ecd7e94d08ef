// The SQL Server stand-in for runs and tests here: one client session, running T-SQL statements on its SQLite connection.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed class Var { public SqlType Type; public object Value; public Var(SqlType t, object v) { Type = t; Value = v; } }
sealed class SqlError : Exception { public int Number; public SqlError(int n, string m) : base(m) { Number = n; } }
sealed class ReturnSignal : Exception { }
sealed class Col { public string Name; public SqlType Type; public bool Ident, NotNull; public string Default; public int Pk; public long Seed = 1; }
sealed class Table
{
    public string Name; public List<Col> Cols = new(); public bool Temp;
    public Col Find(string n) => Cols.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
    public Col Identity => Cols.FirstOrDefault(c => c.Ident);
}

sealed partial class Session : IDisposable
{
    public static bool Verbose = Environment.GetEnvironmentVariable("SQLSTANDIN_LOG") == "1";
    static readonly object ddlLock = new();
    readonly string dir; readonly string loginDb; public readonly string Login;
    public string Database; SqliteConnection cn;
    Dictionary<string, Table> catalog = new(StringComparer.OrdinalIgnoreCase); long schemaVer = -1;
    readonly Dictionary<string, Table> temps = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> sysViews = new();
    public object LastIdentity; public long RowCount; bool noCount; int tranCount; string lastError = ""; int lastErrorNo;
    Dictionary<string, Var> vars = new(StringComparer.OrdinalIgnoreCase);
    TokenWriter w; bool inProc;

    public Session(string dir, string db, string login)
    {
        this.dir = dir; Login = login;
        if (!db.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(DbPath(db)))
            throw new SqlError(4060, $"Cannot open database \"{db}\" requested by the login. The login failed.");
        Open(db); loginDb = Database;
    }
    public void Dispose() { try { cn?.Dispose(); } catch { } }

    string DbPath(string name)
    {
        foreach (var f in Directory.GetFiles(dir, "*.db"))
            if (Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)) return f;
        return Path.Combine(dir, name + ".db");
    }
    string DbName(string path) => Path.GetFileNameWithoutExtension(path);
    static SqliteConnection Connect(string path)
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, DefaultTimeout = 60 }.ToString());
        c.Open();
        foreach (var sql in new[] { "PRAGMA busy_timeout=60000", "PRAGMA journal_mode=WAL", "CREATE TABLE IF NOT EXISTS __tsql_cols (tbl TEXT COLLATE NOCASE, ord INTEGER, col TEXT COLLATE NOCASE, type TEXT, ident INTEGER, nn INTEGER, dflt TEXT, pk INTEGER, PRIMARY KEY (tbl, col))" })
        {
            using var cmd = c.CreateCommand(); cmd.CommandText = sql;
            using var r = cmd.ExecuteReader(); while (r.Read()) { }
        }
        return c;
    }
    void Open(string db)
    {
        var path = DbPath(db);
        cn?.Dispose();
        cn = Connect(path); Database = DbName(path);
        catalog = new(StringComparer.OrdinalIgnoreCase); schemaVer = -1; temps.Clear(); sysViews.Clear(); tranCount = 0;
        RegisterFunctions();
    }
    public void Interrupt() { try { SQLitePCL.raw.sqlite3_interrupt(cn.Handle); } catch { } }
    public bool InTransaction => cn != null && SQLitePCL.raw.sqlite3_get_autocommit(cn.Handle) == 0;
    public void Reset(bool keepTran)
    {
        LastIdentity = null; noCount = false; RowCount = 0;
        if (!keepTran && InTransaction) Raw("ROLLBACK");
        if (InTransaction || Database == loginDb) { foreach (var t in temps.Keys.ToList()) Raw($"DROP TABLE IF EXISTS temp.{Q(t)}"); temps.Clear(); }
        else Open(loginDb);
        if (!InTransaction) tranCount = 0;
    }
    /// <summary>
    /// BEGIN IMMEDIATE takes SQLite's write lock on the whole database file. A second session's
    /// transaction on the same database therefore waits, up to the 60-second busy timeout, rather
    /// than locking rows as SQL Server does.
    /// </summary>
    public void Begin() { if (!InTransaction) Raw("BEGIN IMMEDIATE"); tranCount = 1; }
    public void Commit() { if (InTransaction) Raw("COMMIT"); tranCount = 0; }
    public void Rollback() { if (InTransaction) Raw("ROLLBACK"); tranCount = 0; }
    public int TranCount => InTransaction ? Math.Max(1, tranCount) : 0;

    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    public void Raw(string sql) { using var c = cn.CreateCommand(); c.CommandText = sql; c.ExecuteNonQuery(); }
    object RawScalar(string sql, params (string, object)[] ps)
    {
        using var c = cn.CreateCommand(); c.CommandText = sql;
        foreach (var (n, v) in ps) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        var r = c.ExecuteScalar(); return r is DBNull ? null : r;
    }

    // ---------- catalog of T-SQL declared column types ----------
    void RefreshCatalog()
    {
        var ver = (long)RawScalar("PRAGMA schema_version");
        if (ver == schemaVer) return;
        var cat = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        using (var c = cn.CreateCommand())
        {
            c.CommandText = "SELECT tbl, col, type, ident, nn, dflt, pk FROM __tsql_cols ORDER BY tbl, ord";
            using var r = c.ExecuteReader();
            while (r.Read())
            {
                var tn = r.GetString(0);
                if (!cat.TryGetValue(tn, out var t)) cat[tn] = t = new Table { Name = tn };
                t.Cols.Add(new Col { Name = r.GetString(1), Type = SqlType.Parse(r.GetString(2)) ?? SqlType.NVar(4000), Ident = r.GetInt64(3) != 0,
                    NotNull = r.GetInt64(4) != 0, Default = r.IsDBNull(5) ? null : r.GetString(5), Pk = (int)r.GetInt64(6) });
            }
        }
        catalog = cat; schemaVer = ver;
    }
    public Table FindTable(string name)
    {
        // Names starting with # are looked up only in this session's list, so ## global temporary
        // tables stay private to the connection that made them. In SQL Server any session can see
        // them.
        if (name.StartsWith("#")) return temps.GetValueOrDefault(name);
        return catalog.GetValueOrDefault(name);
    }
    void SaveCatalog(Table t)
    {
        if (t.Temp) { temps[t.Name] = t; return; }
        Raw($"DELETE FROM __tsql_cols WHERE tbl={Lit(t.Name)}");
        int i = 0;
        foreach (var c in t.Cols)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "INSERT INTO __tsql_cols VALUES (@t, @o, @c, @ty, @i, @n, @d, @p)";
            cmd.Parameters.AddWithValue("@t", t.Name); cmd.Parameters.AddWithValue("@o", ++i); cmd.Parameters.AddWithValue("@c", c.Name);
            cmd.Parameters.AddWithValue("@ty", c.Type.ToString()); cmd.Parameters.AddWithValue("@i", c.Ident ? 1 : 0);
            cmd.Parameters.AddWithValue("@n", c.NotNull ? 1 : 0); cmd.Parameters.AddWithValue("@d", (object)c.Default ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@p", c.Pk); cmd.ExecuteNonQuery();
        }
        catalog[t.Name] = t; schemaVer = (long)RawScalar("PRAGMA schema_version");
    }
    static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    // ---------- batches ----------
    public void ExecBatch(string sql, Dictionary<string, Var> args, TokenWriter tw, bool rpc)
    {
        var (pw, pp, pv) = (w, inProc, vars);
        w = tw; inProc = rpc; vars = args;
        bool ok = true;
        try { Run(sql); }
        catch (SqlError e) { ok = false; Error(e.Number, e.Message); }
        finally { (w, inProc, vars) = (pw, pp, pv); }
        if (!rpc) tw.Done(0xFD, ok ? 0 : 2, 0, 0);
    }
    void Error(int number, string msg)
    {
        lastError = msg; lastErrorNo = number;
        w.Message(true, number, 16, msg);
        w.Done(inProc ? 0xFF : 0xFD, 2 | 1, 0, 0);
    }
    void Run(string sql)
    {
        var parser = new TSql160Parser(true);
        var script = parser.Parse(new StringReader(sql), out var errors) as TSqlScript;
        if (errors.Count > 0)
        {
            Log("parse error " + errors[0].Message + " in: " + sql);
            var m = Regex.Match(errors[0].Message, "near (.*)\\.$");
            // Every parse error is reported as number 102, the incorrect-syntax error, whatever
            // the parser actually found.
            throw new SqlError(102, m.Success ? $"Incorrect syntax near '{m.Groups[1].Value.Trim('\'')}'." : errors[0].Message);
        }
        try { RefreshCatalog(); } catch (SqliteException) { }
        var tr = new Translator(this, script.ScriptTokenStream, script);
        try
        {
            foreach (var b in script.Batches)
                foreach (var st in b.Statements) Exec(st, tr);
        }
        catch (ReturnSignal) { }
    }
    public static void Log(string s) { if (Verbose) Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + s); }

    public bool ExecRpc(string name, List<(string name, Var v)> args, TokenWriter tw)
    {
        var (pw, pp) = (w, inProc); w = tw; inProc = true;
        try
        {
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var stmt = SqlType.ToStr(args.Count > 0 ? args[0].v.Value : "") ?? "";
                var vs = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
                if (args.Count > 1) Declare(SqlType.ToStr(args[1].v.Value), vs);
                foreach (var (n, v) in args.Skip(2)) vs[n] = v;
                Log("rpc: " + stmt + "  " + string.Join(", ", vs.Select(kv => kv.Key + "=" + kv.Value.Value)));
                var saved = vars; vars = vs;
                try { Run(stmt); } finally { vars = saved; }
            }
            else Proc(name, args.Select(a => (a.name, a.v.Value)).ToList());
            return true;
        }
        catch (SqlError e) { Error(e.Number, e.Message); return false; }
        finally { (w, inProc) = (pw, pp); }
    }
    // "@a int, @b nvarchar(10) OUTPUT" -> variables with NULL
    void Declare(string decl, Dictionary<string, Var> vs)
    {
        if (string.IsNullOrWhiteSpace(decl)) return;
        int depth = 0, start = 0;
        for (int i = 0; i <= decl.Length; i++)
        {
            if (i < decl.Length && decl[i] == '(') depth++;
            else if (i < decl.Length && decl[i] == ')') depth--;
            else if (i == decl.Length || decl[i] == ',' && depth == 0)
            {
                var m = Regex.Match(decl[start..i], @"^\s*(@[\w@#$]+)\s+(?:AS\s+)?(.+?)\s*(?:OUT|OUTPUT)?\s*$", RegexOptions.IgnoreCase);
                if (m.Success) vs[m.Groups[1].Value] = new Var(SqlType.Parse(m.Groups[2].Value) ?? SqlType.NVar(4000), null);
                start = i + 1;
            }
        }
    }

    public Var GetVar(string name) => vars.TryGetValue(name, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");

    SqliteCommand Cmd(string sql, Translator tr)
    {
        var c = cn.CreateCommand(); c.CommandText = sql;
        foreach (var n in tr.UsedVars) c.Parameters.AddWithValue(n.ToLowerInvariant(), GetVar(n).Value ?? DBNull.Value);
        Log("sql: " + sql);
        return c;
    }
    static SqlError Map(SqliteException e, string sql)
    {
        var m = e.Message; Match x;
        Console.Error.WriteLine($"sqlite error: {m}\n   in: {sql}");
        // Every SQLite uniqueness failure becomes error 2627 with a made-up PK_ constraint name.
        // This includes unique-index violations, which SQL Server reports as 2601. A CHECK failure
        // always becomes truncation error 8152.
        if ((x = Regex.Match(m, "UNIQUE constraint failed: (\\w+)")).Success)
            return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{x.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{x.Groups[1].Value}'.");
        if ((x = Regex.Match(m, "NOT NULL constraint failed: (\\w+)\\.(\\w+)")).Success)
            return new SqlError(515, $"Cannot insert the value NULL into column '{x.Groups[2].Value}', table 'dbo.{x.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
        if (m.Contains("CHECK constraint failed")) return new SqlError(8152, "String or binary data would be truncated.");
        if ((x = Regex.Match(m, "no such table: (?:\\w+\\.)?(.+?)'?\\.?$")).Success) return new SqlError(208, $"Invalid object name '{x.Groups[1].Value}'.");
        if ((x = Regex.Match(m, "no such column: (.+?)'?\\.?$")).Success) return new SqlError(207, $"Invalid column name '{x.Groups[1].Value.Split('.').Last()}'.");
        if ((x = Regex.Match(m, "no such function: (\\w+)")).Success) return new SqlError(195, $"'{x.Groups[1].Value}' is not a recognized built-in function name.");
        if ((x = Regex.Match(m, "table \"?(.+?)\"? already exists")).Success) return new SqlError(2714, $"There is already an object named '{x.Groups[1].Value}' in the database.");
        if ((x = Regex.Match(m, "duplicate column name: (\\w+)")).Success) return new SqlError(2705, $"Column names in each table must be unique. Column name '{x.Groups[1].Value}' is specified more than once.");
        return new SqlError(50000, m.Replace("SQLite Error", "Error"));
    }

    // ---------- statements ----------
    void Done(int curCmd, long count, bool withCount = true)
    {
        w.Done(inProc ? 0xFF : 0xFD, 1 | (withCount && !noCount ? 0x10 : 0), curCmd, count);
    }
    void Exec(TSqlStatement st, Translator tr)
    {
        try { ExecInner(st, tr); }
        catch (SqliteException e) { throw Map(e, tr.LastSql ?? ""); }
    }
    void ExecInner(TSqlStatement st, Translator tr)
    {
        switch (st)
        {
            case SelectStatement sel: Select(sel, tr); break;
            case InsertStatement or UpdateStatement or DeleteStatement: Dml((DataModificationStatement)st, tr); break;
            case IfStatement ifs:
                if (Truth(ifs.Predicate, tr)) Exec(ifs.ThenStatement, tr);
                else if (ifs.ElseStatement != null) Exec(ifs.ElseStatement, tr);
                break;
            case WhileStatement ws:
                // The loop ends silently after a million passes even while the predicate still
                // holds, where SQL Server keeps looping.
                for (int guard = 0; guard < 1000000 && Truth(ws.Predicate, tr); guard++)
                    try { Exec(ws.Statement, tr); } catch (BreakSignal) { break; } catch (ContinueSignal) { }
                break;
            case BreakStatement: throw new BreakSignal();
            case ContinueStatement: throw new ContinueSignal();
            case BeginEndBlockStatement be: foreach (var s in be.StatementList.Statements) Exec(s, tr); break;
            case TryCatchStatement tc:
                try { foreach (var s in tc.TryStatements.Statements) Exec(s, tr); }
                catch (SqlError e) { lastError = e.Message; lastErrorNo = e.Number; foreach (var s in tc.CatchStatements.Statements) Exec(s, tr); }
                break;
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    var t = SqlType.FromRef(d.DataType);
                    // Each pass through a DECLARE resets the variable, so a DECLARE inside a WHILE
                    // body goes back to NULL or its initial value on every loop. SQL Server keeps
                    // the value across passes.
                    vars[d.VariableName.Value] = new Var(t, d.Value == null ? null : t.Coerce(Eval(d.Value, tr)));
                }
                break;
            case SetVariableStatement sv:
                {
                    var v = GetVar(sv.Variable.Name);
                    object val = Eval(sv.Expression, tr);
                    if (sv.AssignmentKind != AssignmentKind.Equals)
                        val = EvalSql($"SELECT {sv.Variable.Name.ToLowerInvariant()} {(sv.AssignmentKind == AssignmentKind.AddEquals && v.Type.IsString ? "||" : Op(sv.AssignmentKind))} @__v", ("@__v", val), tr);
                    v.Value = v.Type.Coerce(val);
                    break;
                }
            // Only NOCOUNT takes effect here. Other SET options and the statements listed next are
            // accepted and ignored without error, unlike SQL Server.
            case PredicateSetStatement ps: if ((ps.Options & SetOptions.NoCount) != 0) noCount = ps.IsOn; break;
            case SetOnOffStatement or SetTransactionIsolationLevelStatement or SetCommandStatement or SetIdentityInsertStatement
                or SetRowCountStatement or SetErrorLevelStatement or SetTextSizeStatement: break;
            case UseStatement us: Use(us.DatabaseName.Value); break;
            case CreateDatabaseStatement cd: CreateDatabase(cd.DatabaseName.Value); break;
            case DropDatabaseStatement dd: foreach (var d in dd.Databases) DropDatabase(d.Value, dd.IsIfExists); break;
            case CreateLoginStatement cl: SetDefaultDb(cl.Name.Value, (cl.Source as PasswordCreateLoginSource)?.Options); break;
            case AlterLoginOptionsStatement al: SetDefaultDb(al.Name.Value, al.Options); break;
            case AlterDatabaseStatement or AlterLoginStatement or DropLoginStatement or CreateUserStatement
                or AlterUserStatement or DropUserStatement or AlterRoleStatement or CreateRoleStatement or GrantStatement or DenyStatement
                or RevokeStatement or CreateSchemaStatement or CreateFullTextCatalogStatement or CreateFullTextIndexStatement
                or AlterFullTextIndexStatement or DropFullTextIndexStatement or DropFullTextCatalogStatement or AlterFullTextCatalogStatement
                or CheckpointStatement or AlterAuthorizationStatement or AlterServerRoleStatement or DbccStatement
                or AlterTableConstraintModificationStatement or AlterTableSetStatement or AlterTableTriggerModificationStatement
                or CreateStatisticsStatement or UpdateStatisticsStatement or ReconfigureStatement or AlterIndexStatement: break;
            case ExecuteStatement ex: Execute(ex, tr); break;
            case CreateTableStatement ct: CreateTable(ct, tr); break;
            case AlterTableAddTableElementStatement at: AlterAdd(at, tr); break;
            case AlterTableAlterColumnStatement ac: AlterColumn(ac); break;
            case AlterTableDropTableElementStatement ad: AlterDrop(ad); break;
            case CreateIndexStatement ci: CreateIndex(ci.OnName.BaseIdentifier.Value, ci.Name.Value, ci.Unique, ci.Columns.Select(c => ColName(c.Column) + (c.SortOrder == SortOrder.Descending ? " DESC" : ""))); break;
            case DropIndexStatement di:
                foreach (var c in di.DropIndexClauses)
                    if (c is DropIndexClause d) Raw($"DROP INDEX IF EXISTS {Q(d.Object.BaseIdentifier.Value + "." + d.Index.Value)}");
                    else if (c is BackwardsCompatibleDropIndexClause b) Raw($"DROP INDEX IF EXISTS {Q(b.Index.BaseIdentifier.Value + "." + b.Index.ChildIdentifier.Value)}");
                break;
            case DropTableStatement dt: foreach (var o in dt.Objects) DropTable(o.BaseIdentifier.Value, dt.IsIfExists); break;
            case TruncateTableStatement tt:
                {
                    var n = tt.TableName.BaseIdentifier.Value; Raw($"DELETE FROM {Q(n)}");
                    try { Raw($"DELETE FROM sqlite_sequence WHERE name={Lit(n)}"); } catch (SqliteException) { }
                    break;
                }
            case BeginTransactionStatement: if (!InTransaction) Raw("BEGIN IMMEDIATE"); tranCount++; break;
            // A COMMIT with no open transaction just leaves the count at zero, where SQL Server
            // raises error 3902.
            case CommitTransactionStatement: if (--tranCount <= 0) { tranCount = 0; if (InTransaction) Raw("COMMIT"); } break;
            // SAVE TRANSACTION is ignored, so ROLLBACK with a savepoint name undoes the whole
            // transaction. SQL Server rolls back only to that savepoint.
            case RollbackTransactionStatement rt: if (rt.Name == null || tranCount > 0) { if (InTransaction) Raw("ROLLBACK"); tranCount = 0; } break;
            case SaveTransactionStatement: break;
            case PrintStatement pr: w.Message(false, 0, 0, SqlType.ToStr(Eval(pr.Expression, tr)) ?? ""); break;
            case RaiseErrorStatement re:
                {
                    var msg = SqlType.ToStr(Eval(re.FirstParameter, tr)) ?? "";
                    int sev = (int)SqlType.ToLong(Eval(re.SecondParameter, tr));
                    var args = re.OptionalParameters.Select(p => Eval(p, tr)).ToArray(); int ai = 0;
                    // Format specifiers are replaced by the argument's text, with width, precision
                    // and flags dropped, and the state argument is ignored. Anything above
                    // severity 10 always becomes error 50000.
                    msg = Regex.Replace(msg, "%[-+ 0#]*\\d*(?:\\.\\d+)?[dsiuxX]", _ => ai < args.Length ? SqlType.ToStr(args[ai++]) : "");
                    if (sev > 10) throw new SqlError(50000, msg);
                    w.Message(false, 50000, sev, msg); break;
                }
            case ThrowStatement th:
                // THROW without arguments rethrows the last error anywhere, while SQL Server
                // allows it only inside a CATCH block.
                throw th.Message == null ? new SqlError(lastErrorNo, lastError) : new SqlError((int)SqlType.ToLong(Eval(th.ErrorNumber, tr)), SqlType.ToStr(Eval(th.Message, tr)));
            case ReturnStatement: throw new ReturnSignal();
            default: throw new SqlError(50000, $"The SQL Server stand-in does not run {st.GetType().Name}.");
        }
    }
    sealed class BreakSignal : Exception { }
    sealed class ContinueSignal : Exception { }
    static string Op(AssignmentKind k) => k switch
    {
        AssignmentKind.AddEquals => "+", AssignmentKind.SubtractEquals => "-", AssignmentKind.MultiplyEquals => "*",
        AssignmentKind.DivideEquals => "/", AssignmentKind.ModEquals => "%", AssignmentKind.BitwiseAndEquals => "&",
        AssignmentKind.BitwiseOrEquals => "|", _ => "+"
    };
    static string ColName(ColumnReferenceExpression c) => Q(c.MultiPartIdentifier.Identifiers.Last().Value);

    object EvalSql(string sql, (string, object) extra, Translator tr)
    {
        using var c = Cmd(sql, tr);
        if (extra.Item1 != null) c.Parameters.AddWithValue(extra.Item1, extra.Item2 ?? DBNull.Value);
        var r = c.ExecuteScalar(); return r is DBNull ? null : r;
    }
    object Eval(ScalarExpression e, Translator tr)
    {
        if (e == null) return null;
        var sql = "SELECT " + tr.Expr(e); tr.LastSql = sql;
        return EvalSql(sql, default, tr);
    }
    bool Truth(BooleanExpression b, Translator tr)
    {
        var sql = "SELECT CASE WHEN " + tr.Bool(b) + " THEN 1 ELSE 0 END"; tr.LastSql = sql;
        return SqlType.ToLong(EvalSql(sql, default, tr)) == 1;
    }

    void Select(SelectStatement sel, Translator tr)
    {
        var sql = tr.Statement(sel);
        if (sel.Into != null)
        {
            var name = sel.Into.BaseIdentifier.Value; bool temp = name.StartsWith("#");
            var cols = tr.Columns(sel.QueryExpression);
            using (var c = Cmd($"CREATE {(temp ? "TEMP " : "")}TABLE {Q(name)} AS {sql}", tr)) RowCount = c.ExecuteNonQuery();
            var t = new Table { Name = name, Temp = temp };
            foreach (var (n, ty) in cols ?? new()) t.Cols.Add(new Col { Name = n, Type = ty ?? SqlType.NVar(4000) });
            SaveCatalog(t);
            RowCount = (long)RawScalar($"SELECT COUNT(*) FROM {Q(name)}");
            Done(0xC1, RowCount); return;
        }
        var assigns = Assignments(sel.QueryExpression);
        using var cmd = Cmd(sql, tr);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
        RowCount = rows.Count;
        if (assigns != null)
        {
            if (rows.Count > 0) for (int i = 0; i < assigns.Count; i++) { var v = GetVar(assigns[i]); v.Value = v.Type.Coerce(rows[^1][i]); }
            Done(0xC1, rows.Count); return;
        }
        SendRows(r, rows, tr.Columns(sel.QueryExpression));
    }
    void SendRows(SqliteDataReader r, List<object[]> rows, List<(string name, SqlType type)> comp)
    {
        int n = r.FieldCount;
        var cols = new List<(string, SqlType)>();
        for (int i = 0; i < n; i++)
        {
            var name = comp != null && comp.Count == n ? comp[i].name : r.GetName(i);
            var t = comp != null && comp.Count == n ? comp[i].type : null;
            if (t == null || t.Kind == K.Null) t = SqlType.Guess(rows.Select(x => x[i] is DBNull ? null : x[i]));
            cols.Add((name, t));
        }
        w.ColMetadata(cols);
        foreach (var row in rows) w.Row(cols, row);
        Done(0xC1, rows.Count);
    }
    static List<string> Assignments(QueryExpression q)
    {
        if (q is not QuerySpecification qs || !qs.SelectElements.Any(e => e is SelectSetVariable)) return null;
        return qs.SelectElements.Select(e => e is SelectSetVariable v ? v.Variable.Name : throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.")).ToList();
    }

    void Dml(DataModificationStatement st, Translator tr)
    {
        var sql = tr.Statement(st);
        var output = (st as InsertStatement)?.InsertSpecification.OutputClause ?? (st as UpdateStatement)?.UpdateSpecification.OutputClause ?? (st as DeleteStatement)?.DeleteSpecification.OutputClause;
        int cur = st is InsertStatement ? 0xC3 : st is UpdateStatement ? 0xC5 : 0xC4;
        using var cmd = Cmd(sql, tr);
        if (output != null)
        {
            using var r = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); rows.Add(row); }
            RowCount = rows.Count;
            SendRows(r, rows, tr.OutputColumns(output, st));
        }
        else { RowCount = cmd.ExecuteNonQuery(); Done(cur, RowCount); }
        if (st is InsertStatement && RowCount > 0 && tr.InsertTable != null)
            LastIdentity = FindTable(tr.InsertTable)?.Identity != null ? RawScalar("SELECT last_insert_rowid()") : null;
    }

    void Execute(ExecuteStatement ex, Translator tr)
    {
        var ent = ex.ExecuteSpecification.ExecutableEntity;
        if (ent is ExecutableStringList sl)
        {
            var text = string.Concat(sl.Strings.Select(s => SqlType.ToStr(Eval(s, tr))));
            var saved = vars; vars = new(StringComparer.OrdinalIgnoreCase);
            try { Run(text); } finally { vars = saved; }
            return;
        }
        var pr = (ExecutableProcedureReference)ent;
        var name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var args = pr.Parameters.Select(p => (p.Variable?.Name, Eval(p.ParameterValue, tr))).ToList();
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var vs = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase);
            if (args.Count > 1) Declare(SqlType.ToStr(args[1].Item2), vs);
            var named = vs.Keys.ToList(); int pos = 0;
            foreach (var (n, v) in args.Skip(2))
            {
                var key = n ?? (pos < named.Count ? named[pos] : "@p" + pos); pos++;
                if (vs.TryGetValue(key, out var dv)) dv.Value = dv.Type.Coerce(v); else vs[key] = new Var(SqlType.NVar(4000), v);
            }
            var saved = vars; vars = vs;
            try { Run(SqlType.ToStr(args[0].Item2)); } finally { vars = saved; }
            return;
        }
        Proc(name, args);
    }
    /// <summary>
    /// These system procedures do nothing here apart from sp_defaultdb recording a login's default
    /// database. SQL Server would change logins, users, roles or settings.
    /// </summary>
    static readonly HashSet<string> noOpProcs = new(StringComparer.OrdinalIgnoreCase) { "sp_password", "sp_addsrvrolemember", "sp_grantdbaccess",
        "sp_addrolemember", "sp_adduser", "sp_addlogin", "sp_droplogin", "sp_defaultdb", "sp_changedbowner", "sp_configure", "sp_dboption",
        "sp_fulltext_database", "sp_fulltext_catalog", "sp_fulltext_table", "sp_fulltext_column", "sp_fulltext_service", "sp_droprolemember",
        "sp_dropuser", "sp_revokedbaccess", "sp_change_users_login", "sp_dropsrvrolemember", "sp_grantlogin", "sp_defaultlanguage", "sp_updatestats" };
    void Proc(string name, List<(string name, object v)> args)
    {
        if (noOpProcs.Contains(name)) { if (name.Equals("sp_defaultdb", StringComparison.OrdinalIgnoreCase) && args.Count > 1) SetDefaultDbProc(SqlType.ToStr(args[0].v), SqlType.ToStr(args[1].v)); Done(0, 0, false); return; }
        if (name.Equals("sp_rename", StringComparison.OrdinalIgnoreCase) && args.Count >= 2)
        {
            var from = SqlType.ToStr(args[0].v).Replace("[", "").Replace("]", "").Split('.').Where(x => x != "dbo").ToArray();
            var to = SqlType.ToStr(args[1].v);
            var t = FindTable(from[0]) ?? throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (OBJECT) is wrong.");
            // Only table and column renames happen. @objtype is ignored, and dbo parts of the name
            // are dropped before the lookup.
            if (from.Length == 2) { Raw($"ALTER TABLE {Q(t.Name)} RENAME COLUMN {Q(from[1])} TO {Q(to)}"); t.Find(from[1]).Name = to; SaveCatalog(t); }
            else { Raw($"ALTER TABLE {Q(t.Name)} RENAME TO {Q(to)}"); Raw($"DELETE FROM __tsql_cols WHERE tbl={Lit(t.Name)}"); catalog.Remove(t.Name); t.Name = to; SaveCatalog(t); }
            return;
        }
        throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
    }

    // ---------- databases ----------
    // a login's DEFAULT_DATABASE, kept in master, is where a sign-in without Initial Catalog lands
    void SetDefaultDb(string login, IList<PrincipalOption> opts)
    {
        var db = opts?.OfType<IdentifierPrincipalOption>().FirstOrDefault(o => o.OptionKind == PrincipalOptionKind.DefaultDatabase)?.Identifier.Value;
        if (db != null) SetDefaultDbProc(login, db);
    }
    void SetDefaultDbProc(string login, string db)
    {
        using var m = Connect(DbPath("master")); using var c = m.CreateCommand();
        c.CommandText = "CREATE TABLE IF NOT EXISTS __logins (name TEXT COLLATE NOCASE PRIMARY KEY, defdb TEXT)"; c.ExecuteNonQuery();
        c.CommandText = "INSERT OR REPLACE INTO __logins VALUES (@n, @d)"; c.Parameters.AddWithValue("@n", login); c.Parameters.AddWithValue("@d", db); c.ExecuteNonQuery();
    }
    public static string DefaultDb(string dir, string login)
    {
        try
        {
            var path = Path.Combine(dir, "master.db"); if (!File.Exists(path)) return "master";
            using var m = Connect(path); using var c = m.CreateCommand();
            c.CommandText = "SELECT defdb FROM __logins WHERE name=@n"; c.Parameters.AddWithValue("@n", login);
            return c.ExecuteScalar() as string ?? "master";
        }
        catch (SqliteException) { return "master"; }
    }
    void Use(string name)
    {
        if (!name.Equals("master", StringComparison.OrdinalIgnoreCase) && !File.Exists(DbPath(name)))
            throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        var before = Database; Open(name);
        w.EnvChange(1, TokenWriter.BV(Database), TokenWriter.BV(before));
        w.Message(false, 5701, 0, $"Changed database context to '{Database}'.");
    }
    public bool DatabaseExists(string name) => name.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(DbPath(name));
    public IEnumerable<string> Databases() => Directory.GetFiles(dir, "*.db").Select(DbName).Append("master").Distinct(StringComparer.OrdinalIgnoreCase);
    void CreateDatabase(string name)
    {
        lock (ddlLock)
        {
            if (DatabaseExists(name)) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
            Connect(Path.Combine(dir, name + ".db")).Dispose();
        }
    }
    void DropDatabase(string name, bool ifExists)
    {
        if (!DatabaseExists(name)) { if (ifExists) return; throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission."); }
        // Only this session's current database counts as in use, so a database another session has
        // open can still be deleted. SQL Server refuses that with 3702.
        if (name.Equals(Database, StringComparison.OrdinalIgnoreCase)) throw new SqlError(3702, $"Cannot drop database \"{name}\" because it is currently in use.");
        var p = DbPath(name);
        foreach (var f in new[] { p, p + "-wal", p + "-shm" }) if (File.Exists(f)) File.Delete(f);
    }
}
