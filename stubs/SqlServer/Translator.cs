// The SQL Server stand-in for runs and tests here: translates T-SQL (ScriptDom tree) to SQLite and infers SQL Server result types.
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Scope = System.Collections.Generic.List<(string alias, SqlServerStandIn.Table table)>;

namespace SqlServerStandIn;

sealed class Translator
{
    readonly Session S; readonly IList<TSqlParserToken> T;
    readonly Dictionary<int, List<TSqlFragment>> hooks = new();
    readonly HashSet<TSqlFragment> active = new();
    readonly List<Scope> scopes = new();
    readonly Dictionary<string, Table> ctes = new(StringComparer.OrdinalIgnoreCase);
    readonly List<(int from, int to)> skips = new();
    public readonly HashSet<string> UsedVars = new(StringComparer.OrdinalIgnoreCase);
    public string InsertTable, LastSql;

    public Translator(Session s, IList<TSqlParserToken> tokens, TSqlFragment root)
    {
        S = s; T = tokens;
        root.Accept(new Visitor(f =>
        {
            if (f.FirstTokenIndex < 0 || !IsHook(f)) return;
            if (!hooks.TryGetValue(f.FirstTokenIndex, out var l)) hooks[f.FirstTokenIndex] = l = new();
            l.Add(f);
        }));
        foreach (var l in hooks.Values) l.Sort((a, b) => b.LastTokenIndex.CompareTo(a.LastTokenIndex));
    }
    sealed class Visitor : TSqlFragmentVisitor
    {
        readonly Action<TSqlFragment> f; public Visitor(Action<TSqlFragment> f) { this.f = f; }
        public override void Visit(TSqlFragment node) => f(node);
    }
    static bool IsHook(TSqlFragment f) => f is QuerySpecification or InsertSpecification or UpdateSpecification or DeleteSpecification
        or NamedTableReference or FunctionCall or LeftFunctionCall or RightFunctionCall or CastCall or ConvertCall or TryCastCall
        or TryConvertCall or GlobalVariableExpression or IIfCall or ParameterlessCall or FullTextPredicate or FullTextTableReference
        or BooleanComparisonExpression or SelectSetVariable or OffsetClause or BooleanTernaryExpression or ExistsPredicate
        or BinaryExpression { BinaryExpressionType: BinaryExpressionType.Add or BinaryExpressionType.Subtract }
        or ColumnReferenceExpression { MultiPartIdentifier.Count: >= 2 };

    // ---------- entry points ----------
    public string Statement(TSqlStatement st)
    {
        UsedVars.Clear(); InsertTable = null; ctes.Clear(); skips.Clear(); scopes.Clear();
        var with = (st as StatementWithCtesAndXmlNamespaces)?.WithCtesAndXmlNamespaces;
        if (with != null)
            foreach (var c in with.CommonTableExpressions)
            {
                var cols = Columns(c.QueryExpression) ?? new();
                for (int i = 0; i < c.Columns.Count && i < cols.Count; i++) cols[i] = (c.Columns[i].Value, cols[i].type);
                ctes[c.ExpressionName.Value] = new Table { Name = c.ExpressionName.Value, Cols = cols.Select(x => new Col { Name = x.name, Type = x.type }).ToList() };
            }
        if (st is SelectStatement sel && sel.Into != null)
        {
            int a = sel.Into.FirstTokenIndex - 1;
            while (a > 0 && T[a].TokenType != TSqlTokenType.Into) a--;
            skips.Add((a, sel.Into.LastTokenIndex));
            return LastSql = Gen(sel.QueryExpression);
        }
        int last = st.LastTokenIndex;
        while (last > st.FirstTokenIndex && T[last].TokenType is TSqlTokenType.Semicolon or TSqlTokenType.WhiteSpace) last--;
        return LastSql = Span(st.FirstTokenIndex, last);
    }
    /// <summary>
    /// A fragment with no tokens, such as an omitted default, is written as NULL.
    /// </summary>
    public string Expr(ScalarExpression e) { if (e.FirstTokenIndex < 0) return "NULL"; UsedVars.Clear(); scopes.Clear(); return Gen(e); }
    public string Bool(BooleanExpression e) { UsedVars.Clear(); scopes.Clear(); ctes.Clear(); return Gen(e); }

    // ---------- generation: tokens as written, hooked fragments rewritten ----------
    string Gen(TSqlFragment f)
    {
        if (f == null) return "";
        if (IsHook(f) && active.Add(f))
            try { return Rewrite(f); } finally { active.Remove(f); }
        return Span(f.FirstTokenIndex, f.LastTokenIndex);
    }
    string Span(int a, int b)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = a; i <= b;)
        {
            var sk = skips.FirstOrDefault(s => s.from == i);
            if (sk != default) { i = sk.to + 1; continue; }
            TSqlFragment h = null;
            if (hooks.TryGetValue(i, out var l)) h = l.FirstOrDefault(x => x.LastTokenIndex <= b && !active.Contains(x));
            if (h != null) { sb.Append(Gen(h)); i = h.LastTokenIndex + 1; continue; }
            sb.Append(Tok(T[i])); i++;
        }
        return sb.ToString();
    }
    static readonly HashSet<string> sqliteWords = new(StringComparer.OrdinalIgnoreCase) { "LIMIT", "OFFSET", "GLOB", "REGEXP", "MATCH",
        "NOTNULL", "ISNULL", "INDEXED", "RETURNING", "AUTOINCREMENT", "ABORT", "ACTION", "ANALYZE", "ATTACH", "CONFLICT", "DETACH",
        "EXCLUSIVE", "IGNORE", "INSTEAD", "PRAGMA", "QUERY", "RAISE", "REINDEX", "RENAME", "TEMP", "TEMPORARY", "VACUUM", "VIRTUAL",
        "NOTHING", "OTHERS", "EXCLUDE", "GROUPS", "TIES", "WINDOW", "FILTER", "DO", "FIRST", "LAST", "NULLS", "ROW", "ROWS", "RANGE", "GENERATED", "ALWAYS" };
    string Tok(TSqlParserToken t)
    {
        switch (t.TokenType)
        {
            case TSqlTokenType.Variable: UsedVars.Add(t.Text); return t.Text.ToLowerInvariant();
            case TSqlTokenType.QuotedIdentifier:
                return Session.Q(t.Text.Length >= 2 && (t.Text[0] == '[' || t.Text[0] == '"') ? t.Text[1..^1].Replace(t.Text[0] == '[' ? "]]" : "\"\"", t.Text[0] == '[' ? "]" : "\"") : t.Text);
            case TSqlTokenType.UnicodeStringLiteral: return t.Text[1..];
            case TSqlTokenType.HexLiteral: { var h = t.Text[2..]; if (h.Length % 2 == 1) h = "0" + h; return "X'" + h + "'"; }
            case TSqlTokenType.SingleLineComment: case TSqlTokenType.MultilineComment: return " ";
            case TSqlTokenType.Exists: return "";  // ScriptDom leaves EXISTS outside its predicate: the predicate writes it
            case TSqlTokenType.Identifier: return sqliteWords.Contains(t.Text) ? Session.Q(t.Text) : t.Text;
            default: return t.Text;
        }
    }

    string Rewrite(TSqlFragment f)
    {
        switch (f)
        {
            case QuerySpecification q: return Query(q);
            case InsertSpecification i: return Insert(i);
            case UpdateSpecification u: return Update(u);
            case DeleteSpecification d: return Delete(d);
            case NamedTableReference n: return S.MapTable(n.SchemaObject) + (n.Alias != null ? " AS " + Session.Q(n.Alias.Value) : "");
            case ColumnReferenceExpression c:
                {
                    var ids = c.MultiPartIdentifier.Identifiers;
                    if (c.ColumnType != ColumnType.Regular) return Span(c.FirstTokenIndex, c.LastTokenIndex);
                    // For an UPDATE, a deleted.col in OUTPUT becomes a plain column in SQLite's
                    // RETURNING, which yields the value after the change; SQL Server gives the old
                    // value there.
                    if (ids.Count == 2 && ids[0].Value.ToLowerInvariant() is "inserted" or "deleted") return Session.Q(ids[1].Value);
                    return string.Join(".", ids.Skip(Math.Max(0, ids.Count - 2)).Select(x => Session.Q(x.Value)));
                }
            case FunctionCall fc: return Func(fc);
            // LEFT is sent to a __left function with the arguments rewritten; its result type is
            // worked out separately in TypeOf.
            case LeftFunctionCall l: return "__left(" + string.Join(", ", l.Parameters.Select(Gen)) + ")";
            case RightFunctionCall r: return "__right(" + string.Join(", ", r.Parameters.Select(Gen)) + ")";
            case CastCall c: return Cast(c.Parameter, c.DataType, null);
            case ConvertCall c: return Cast(c.Parameter, c.DataType, c.Style);
            case TryCastCall c: return Cast(c.Parameter, c.DataType, null);
            case TryConvertCall c: return Cast(c.Parameter, c.DataType, c.Style);
            case BinaryExpression b: return Binary(b);
            case GlobalVariableExpression g: return Global(g.Name);
            case IIfCall i: return $"(CASE WHEN {Gen(i.Predicate)} THEN {Gen(i.ThenExpression)} ELSE {Gen(i.ElseExpression)} END)";
            // CURRENT_TIMESTAMP maps to GETDATE(). Every other parameterless call (CURRENT_USER,
            // SESSION_USER, SYSTEM_USER, USER) becomes SUSER_SNAME(), the login name. In SQL
            // Server, CURRENT_USER, USER and SESSION_USER return the database user name instead.
            case ParameterlessCall p: return p.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? "GETDATE()" : "SUSER_SNAME()";
            // CONTAINS and FREETEXT predicates are always false here, so no row matches them,
            // unlike SQL Server, which searches the full-text index.
            case FullTextPredicate: return "(1=0)";
            // CONTAINSTABLE and FREETEXTTABLE give an empty rowset with only KEY and RANK columns,
            // unlike SQL Server, which returns the matching keys and their ranks.
            case FullTextTableReference ft: return "(SELECT 0 AS \"KEY\", 0 AS \"RANK\" WHERE 0)" + (ft.Alias != null ? " AS " + Session.Q(ft.Alias.Value) : "");
            case BooleanComparisonExpression bc: return Compare(bc);
            case BooleanTernaryExpression bt:
                {
                    var t = TypeOf(bt.FirstExpression);
                    if (t?.IsDate != true) return Span(bt.FirstTokenIndex, bt.LastTokenIndex);
                    return $"{Gen(bt.FirstExpression)} {(bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {DateOperand(bt.SecondExpression)} AND {DateOperand(bt.ThirdExpression)}";
                }
            case SelectSetVariable sv: return Gen(sv.Expression);
            case ExistsPredicate ep: return "EXISTS " + Gen(ep.Subquery);
            case OffsetClause o: return $"LIMIT {(o.FetchExpression != null ? Gen(o.FetchExpression) : "-1")} OFFSET {Gen(o.OffsetExpression)}";
        }
        return Span(f.FirstTokenIndex, f.LastTokenIndex);
    }

    string Query(QuerySpecification q)
    {
        scopes.Add(BuildScope(q.FromClause));
        try
        {
            if (q.ForClause is XmlForClause x) return XmlPath(q, x);
            var top = q.TopRowFilter;
            if (top == null) return Span(q.FirstTokenIndex, q.LastTokenIndex);
            var s = Span(q.FirstTokenIndex, top.FirstTokenIndex - 1) + " " + Span(top.LastTokenIndex + 1, q.LastTokenIndex);
            // With TOP ... PERCENT the TOP clause is dropped and no LIMIT is added, so every row
            // comes back, unlike SQL Server, which returns that share of the rows. WITH TIES is
            // likewise not honoured beyond the plain row count.
            return top.Percent ? s : s + " LIMIT " + Gen(top.Expression);
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }
    // (SELECT x AS [text()] FROM ... FOR XML PATH('')) -> string aggregation
    string XmlPath(QuerySpecification q, XmlForClause x)
    {
        var el = (SelectScalarExpression)q.SelectElements[0];
        var name = el.ColumnName?.Value ?? (el.Expression is ColumnReferenceExpression c ? c.MultiPartIdentifier.Identifiers.Last().Value : null);
        var expr = "xml_escape(" + Gen(el.Expression) + ")";
        if (name != null && name != "text()" && name != "*") expr = $"'<{name}>' || {expr} || '</{name}>'";
        var path = x.Options.FirstOrDefault(o => o.OptionKind == XmlForClauseOptions.Path);
        var row = path?.Value == null ? "row" : path.Value.Value;
        if (row.Length > 0) expr = $"'<{row}>' || {expr} || '</{row}>'";
        int forTok = q.ForClause.FirstTokenIndex;
        while (forTok > 0 && T[forTok].TokenType != TSqlTokenType.For) forTok--;
        var rest = Span(q.SelectElements.Last().LastTokenIndex + 1, forTok - 1);
        return $"SELECT group_concat(__x, '') FROM (SELECT {expr} AS __x {rest})";
    }
    string Insert(InsertSpecification i)
    {
        var target = i.Target as NamedTableReference;
        InsertTable = target?.SchemaObject.BaseIdentifier.Value;
        scopes.Add(BuildScope(target));
        try
        {
            var s = "INSERT INTO " + Gen(i.Target);
            if (i.Columns.Count > 0) s += " (" + string.Join(", ", i.Columns.Select(c => Session.Q(c.MultiPartIdentifier.Identifiers.Last().Value))) + ")";
            s += " " + (i.InsertSource is ValuesInsertSource { IsDefaultValues: true } ? "DEFAULT VALUES" : i.InsertSource is ValuesInsertSource v ? Values(v, target, i.Columns) : Gen(i.InsertSource));
            return s + Returning(i.OutputClause);
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }
    // a string literal written into a datetime column is normalised to the stored format
    string Values(ValuesInsertSource v, NamedTableReference target, IList<ColumnReferenceExpression> cols)
    {
        var t = target == null ? null : S.FindTable(target.SchemaObject.BaseIdentifier.Value);
        var names = cols.Count > 0 ? cols.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList() : t?.Cols.Select(c => c.Name).ToList() ?? new();
        return "VALUES " + string.Join(", ", v.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select((e, k) =>
            e is StringLiteral && k < names.Count && t?.Find(names[k])?.Type.IsDate == true ? $"__dt({Gen(e)}, 0)" : Gen(e))) + ")"));
    }
    string Returning(OutputClause o) => o == null ? "" : " RETURNING " + string.Join(", ", o.SelectColumns.Select(Gen));
    string Update(UpdateSpecification u)
    {
        scopes.Add(BuildScope(u.Target)); if (u.FromClause != null) scopes[^1].AddRange(BuildScope(u.FromClause));
        try
        {
            var sets = u.SetClauses.Select(c => c is AssignmentSetClause a && a.Column != null
                ? Session.Q(a.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + (a.AssignmentKind == AssignmentKind.Equals ? Gen(a.NewValue)
                    : Session.Q(a.Column.MultiPartIdentifier.Identifiers.Last().Value) + " + " + Gen(a.NewValue))
                : throw new SqlError(50000, "The SQL Server stand-in does not run this SET clause."));
            var s = "UPDATE " + Gen(u.Target) + " SET " + string.Join(", ", sets);
            if (u.FromClause != null) s += " " + Gen(u.FromClause);
            if (u.WhereClause != null) s += " " + Gen(u.WhereClause);
            return s + Returning(u.OutputClause);
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }
    string Delete(DeleteSpecification d)
    {
        scopes.Add(BuildScope(d.Target));
        try
        {
            if (d.FromClause == null) return "DELETE FROM " + Gen(d.Target) + (d.WhereClause != null ? " " + Gen(d.WhereClause) : "") + Returning(d.OutputClause);
            scopes[^1].AddRange(BuildScope(d.FromClause));
            var t = (NamedTableReference)d.Target;
            return $"DELETE FROM {S.MapTable(t.SchemaObject)} WHERE rowid IN (SELECT {Session.Q(t.SchemaObject.BaseIdentifier.Value)}.rowid {Gen(d.FromClause)} {(d.WhereClause != null ? Gen(d.WhereClause) : "")})";
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }

    string Unit(ScalarExpression e) => e is StringLiteral s ? s.Value : T[e.FirstTokenIndex].Text;
    string Func(FunctionCall fc)
    {
        var name = fc.FunctionName.Value.ToUpperInvariant(); var ps = fc.Parameters;
        var distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        string Args(int from = 0) => string.Join(", ", ps.Skip(from).Select(Gen));
        var over = fc.OverClause != null ? " " + Gen(fc.OverClause) : "";
        // (SELECT ... FOR XML PATH(''), TYPE).value('.', ...) -> the text of that xml
        if (name == "VALUE" && fc.CallTarget is ExpressionCallTarget xml) return $"__xml_value({Gen(xml.Expression)})";
        switch (name)
        {
            case "ISNULL": return $"IFNULL({Args()})";
            case "DATEADD": case "DATEDIFF": case "DATENAME": case "DATEPART": case "DATEDIFF_BIG":
                return $"{(name == "DATEDIFF_BIG" ? "DATEDIFF" : name)}('{Unit(ps[0]).ToLowerInvariant()}', {Args(1)})";
            case "AVG": return TypeOf(ps[0])?.IsInteger == true ? $"CAST(AVG({distinct}{Args()}){over} AS INTEGER)" : $"AVG({distinct}{Args()}){over}";
            case "COUNT_BIG": return $"COUNT({distinct}{Args()}){over}";
            // Only the arguments are passed on, so a WITHIN GROUP (ORDER BY ...) clause is dropped
            // and the concatenation order is whatever SQLite's group_concat yields, unlike SQL
            // Server, which concatenates in that order.
            case "STRING_AGG": return $"group_concat({Args()})";
            case "NCHAR": return $"char({Args()})";
            case "ASCII": return $"unicode({Args()})";
            case "CHECKSUM": case "BINARY_CHECKSUM": return $"__checksum({Args()})";
        }
        return $"{fc.FunctionName.Value}({distinct}{Args()}){over}";
    }
    string Cast(ScalarExpression p, DataTypeReference dt, ScalarExpression style)
    {
        var t = SqlType.FromCastRef(dt); var a = Gen(p); var at = TypeOf(p);
        switch (t.Kind)
        {
            case K.TinyInt: case K.SmallInt: case K.Int: case K.BigInt: return at?.IsDate == true ? $"DATEDIFF('day', '1900-01-01', {a})" : $"CAST({a} AS INTEGER)";
            case K.Bit: return $"__bit({a})";
            case K.Decimal: case K.Money: return $"__dec({a}, {(t.Kind == K.Money ? 4 : t.Scale)})";
            case K.Float: case K.Real: return $"CAST({a} AS REAL)";
            case K.DateTime: case K.Date: case K.Time: return $"__dt({a}, {(t.Kind == K.Date ? 1 : 0)})";
            case K.Guid: return $"UPPER({a})";
            case K.VarBinary: case K.Image: return $"CAST({a} AS BLOB)";
            case K.Variant: return a;
            default: return $"(__str({a}, {t.Len}, {(style != null ? Gen(style) : "NULL")}, {(at?.IsDate == true ? 1 : 0)}) COLLATE SQLCI)";
        }
    }
    string Binary(BinaryExpression b)
    {
        var lt = TypeOf(b.FirstExpression); var rt = TypeOf(b.SecondExpression);
        bool add = b.BinaryExpressionType == BinaryExpressionType.Add;
        if (add && (lt?.IsString == true && rt?.IsNumeric != true || rt?.IsString == true && lt?.IsNumeric != true))
            return $"({Gen(b.FirstExpression)} || {Gen(b.SecondExpression)})";
        if (lt?.IsDate == true && rt?.IsDate != true && rt?.IsString != true)
            return $"DATEADD('dayf', {(add ? "" : "-")}({Gen(b.SecondExpression)}), {Gen(b.FirstExpression)})";
        if (add && rt?.IsDate == true && lt?.IsDate != true && lt?.IsString != true)
            return $"DATEADD('dayf', ({Gen(b.FirstExpression)}), {Gen(b.SecondExpression)})";
        if (!add && lt?.IsDate == true && rt?.IsDate == true)
            return $"DATEADD('dayf', (julianday({Gen(b.FirstExpression)}) - julianday({Gen(b.SecondExpression)})), '1900-01-01 00:00:00.000')";
        return Span(b.FirstTokenIndex, b.LastTokenIndex);
    }
    static string Global(string n) => n.ToUpperInvariant() switch
    {
        "@@IDENTITY" => "SCOPE_IDENTITY()", "@@ROWCOUNT" => "__rowcount()", "@@TRANCOUNT" => "__trancount()", "@@ERROR" => "0",
        "@@VERSION" => "'Microsoft SQL Server 2012 - 11.0.3128.0 (X64) (stand-in on SQLite)'", "@@SPID" => "51",
        "@@SERVERNAME" => "'localhost'", "@@LANGUAGE" => "'us_english'", "@@FETCH_STATUS" => "-1", "@@MAX_PRECISION" => "38",
        "@@DATEFIRST" => "7", "@@SERVICENAME" => "'MSSQLSERVER'", "@@OPTIONS" => "5496", _ => "NULL"
    };
    static bool IsColumn(ScalarExpression e) => e is ColumnReferenceExpression || e is ParenthesisExpression p && IsColumn(p.Expression);
    string DateOperand(ScalarExpression e) => e is StringLiteral ? $"__dt({Gen(e)}, 0)" : Gen(e);
    string Compare(BooleanComparisonExpression bc)
    {
        var l = bc.FirstExpression; var r = bc.SecondExpression;
        var op = bc.ComparisonType switch
        {
            BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
            BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => ">=",
            BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => "<=", _ => "<>"
        };
        var lt = TypeOf(l); var rt = TypeOf(r);
        if (lt?.IsDate == true && r is StringLiteral) return $"{Gen(l)} {op} {DateOperand(r)}";
        if (rt?.IsDate == true && l is StringLiteral) return $"{DateOperand(l)} {op} {Gen(r)}";
        if ((lt?.IsString == true || rt?.IsString == true) && !IsColumn(l) && !IsColumn(r))
            return $"({Gen(l)}) COLLATE SQLCI {op} {Gen(r)}";
        return $"{Gen(l)} {op} {Gen(r)}";
    }

    // ---------- scopes and types ----------
    Scope BuildScope(TSqlFragment from)
    {
        var l = new Scope();
        void Add(TableReference r)
        {
            switch (r)
            {
                case NamedTableReference n:
                    var nm = n.SchemaObject.BaseIdentifier.Value;
                    l.Add((n.Alias?.Value ?? nm, ctes.GetValueOrDefault(nm) ?? S.FindTable(nm))); break;
                case QualifiedJoin j: Add(j.FirstTableReference); Add(j.SecondTableReference); break;
                case UnqualifiedJoin u: Add(u.FirstTableReference); Add(u.SecondTableReference); break;
                case JoinParenthesisTableReference p: Add(p.Join); break;
                case QueryDerivedTable d:
                    {
                        var cols = Columns(d.QueryExpression) ?? new();
                        for (int i = 0; i < d.Columns.Count && i < cols.Count; i++) cols[i] = (d.Columns[i].Value, cols[i].type);
                        l.Add((d.Alias?.Value ?? "", new Table { Name = d.Alias?.Value, Cols = cols.Select(c => new Col { Name = c.name, Type = c.type }).ToList() }));
                        break;
                    }
                case FullTextTableReference ft:
                    l.Add((ft.Alias?.Value ?? "", new Table { Cols = { new Col { Name = "KEY", Type = SqlType.Int }, new Col { Name = "RANK", Type = SqlType.Int } } })); break;
            }
        }
        if (from is FromClause fc) foreach (var r in fc.TableReferences) Add(r);
        else if (from is TableReference tr) Add(tr);
        return l;
    }
    SqlType Resolve(ColumnReferenceExpression c)
    {
        if (c.MultiPartIdentifier == null) return null;
        var ids = c.MultiPartIdentifier.Identifiers; var col = ids[^1].Value; var q = ids.Count >= 2 ? ids[^2].Value : null;
        for (int i = scopes.Count - 1; i >= 0; i--)
            foreach (var (alias, t) in scopes[i])
            {
                if (t == null || q != null && !alias.Equals(q, StringComparison.OrdinalIgnoreCase)) continue;
                var cc = t.Find(col); if (cc != null) return cc.Type;
            }
        return null;
    }
    // the columns a query returns, with SQL Server's names and types (null type: unknown)
    public List<(string name, SqlType type)> Columns(QueryExpression q)
    {
        switch (q)
        {
            case QueryParenthesisExpression p: return Columns(p.QueryExpression);
            case BinaryQueryExpression b:
                {
                    var a = Columns(b.FirstQueryExpression); var c = Columns(b.SecondQueryExpression);
                    if (a == null || c == null || a.Count != c.Count) return a;
                    return a.Select((x, i) => (x.name, SqlType.Merge(x.type, c[i].type))).ToList();
                }
            case QuerySpecification s:
                {
                    scopes.Add(BuildScope(s.FromClause));
                    try
                    {
                        var res = new List<(string, SqlType)>();
                        foreach (var e in s.SelectElements)
                            switch (e)
                            {
                                case SelectScalarExpression se:
                                    res.Add((se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null ? cr.MultiPartIdentifier.Identifiers.Last().Value : ""), TypeOf(se.Expression)));
                                    break;
                                case SelectStarExpression st:
                                    var qual = st.Qualifier?.Identifiers.Last().Value;
                                    foreach (var (alias, t) in scopes[^1])
                                    {
                                        if (qual != null && !alias.Equals(qual, StringComparison.OrdinalIgnoreCase)) continue;
                                        if (t == null) return null;
                                        res.AddRange(t.Cols.Select(c => (c.Name, c.Type)));
                                    }
                                    break;
                                case SelectSetVariable sv: res.Add((sv.Variable.Name, TypeOf(sv.Expression))); break;
                            }
                        return res;
                    }
                    finally { scopes.RemoveAt(scopes.Count - 1); }
                }
        }
        return null;
    }
    public List<(string name, SqlType type)> OutputColumns(OutputClause o, TSqlStatement st)
    {
        var target = ((st as InsertStatement)?.InsertSpecification.Target ?? (st as UpdateStatement)?.UpdateSpecification.Target ?? (st as DeleteStatement)?.DeleteSpecification.Target) as NamedTableReference;
        var t = target == null ? null : S.FindTable(target.SchemaObject.BaseIdentifier.Value);
        return o.SelectColumns.Select(e => e is SelectScalarExpression { Expression: ColumnReferenceExpression c } se
            ? (se.ColumnName?.Value ?? c.MultiPartIdentifier.Identifiers.Last().Value, t?.Find(c.MultiPartIdentifier.Identifiers.Last().Value)?.Type)
            : ("", (SqlType)null)).ToList();
    }

    static readonly HashSet<string> intFuncs = new(StringComparer.OrdinalIgnoreCase) { "COUNT", "DATEDIFF", "DATEPART", "YEAR", "MONTH", "DAY",
        "LEN", "CHARINDEX", "PATINDEX", "DATALENGTH", "ASCII", "UNICODE", "OBJECT_ID", "DB_ID", "COL_LENGTH", "OBJECTPROPERTY",
        "OBJECTPROPERTYEX", "FULLTEXTSERVICEPROPERTY", "FULLTEXTCATALOGPROPERTY", "ISNUMERIC", "ISDATE", "USER_ID", "SUSER_ID", "IS_SRVROLEMEMBER", "IS_MEMBER", "HAS_DBACCESS", "COLUMNPROPERTY", "ERROR_NUMBER", "ERROR_SEVERITY",
        "ERROR_STATE", "ERROR_LINE", "CHECKSUM", "BINARY_CHECKSUM", "HAS_PERMS_BY_NAME", "DATABASEPROPERTY" };
    static readonly HashSet<string> strFuncs = new(StringComparer.OrdinalIgnoreCase) { "SUBSTRING", "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER",
        "REPLACE", "REVERSE", "STUFF", "REPLICATE" };
    public SqlType TypeOf(ScalarExpression e)
    {
        switch (e)
        {
            case null: return null;
            case ColumnReferenceExpression c: return Resolve(c);
            case IntegerLiteral i: return long.TryParse(i.Value, out var iv) && iv > int.MaxValue ? new SqlType(K.Decimal, 0, 19, 0) : SqlType.Int;
            case NumericLiteral n: { var parts = n.Value.Split('.'); int sc = parts.Length > 1 ? parts[1].Length : 0; return new SqlType(K.Decimal, 0, Math.Max(1, n.Value.Length - 1), sc); }
            case RealLiteral: return SqlType.Float;
            case MoneyLiteral: return new SqlType(K.Money);
            case StringLiteral s: return new SqlType(s.IsNational ? K.NVarChar : K.VarChar, Math.Max(1, s.Value.Length));
            case NullLiteral: return SqlType.Null;
            case BinaryLiteral: return SqlType.VarBinMax;
            case VariableReference v: try { return S.GetVar(v.Name).Type; } catch (SqlError) { return null; }
            case GlobalVariableExpression g:
                return g.Name.ToUpperInvariant() switch { "@@IDENTITY" => SqlType.Numeric38, "@@VERSION" or "@@SERVERNAME" or "@@LANGUAGE" or "@@SERVICENAME" => SqlType.NVar(300), _ => SqlType.Int };
            case ParenthesisExpression p: return TypeOf(p.Expression);
            // A unary operator on a bit value is typed as int, matching SQL Server; every other
            // operand keeps its own type.
            case UnaryExpression u: { var t = TypeOf(u.Expression); return t?.Kind == K.Bit ? SqlType.Int : t; }
            case CastCall c: return SqlType.FromCastRef(c.DataType);
            case ConvertCall c: return SqlType.FromCastRef(c.DataType);
            case TryCastCall c: return SqlType.FromCastRef(c.DataType);
            case TryConvertCall c: return SqlType.FromCastRef(c.DataType);
            case IIfCall i: return SqlType.Merge(TypeOf(i.ThenExpression), TypeOf(i.ElseExpression));
            case SearchedCaseExpression sc: return sc.WhenClauses.Select(w => TypeOf(w.ThenExpression)).Aggregate(TypeOf(sc.ElseExpression), SqlType.Merge);
            case SimpleCaseExpression sc: return sc.WhenClauses.Select(w => TypeOf(w.ThenExpression)).Aggregate(TypeOf(sc.ElseExpression), SqlType.Merge);
            case CoalesceExpression ce: return ce.Expressions.Select(TypeOf).Aggregate((SqlType)null, SqlType.Merge);
            case NullIfExpression ni: return TypeOf(ni.FirstExpression);
            case LeftFunctionCall l: { var t = TypeOf(l.Parameters[0]); return t?.IsString == true ? t : new SqlType(K.VarChar, 8000); }
            case RightFunctionCall r: { var t = TypeOf(r.Parameters[0]); return t?.IsString == true ? t : new SqlType(K.VarChar, 8000); }
            case ParameterlessCall p: return p.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? SqlType.DateTime : SqlType.NVar(128);
            case ScalarSubquery sq:
                {
                    var q = sq.QueryExpression;
                    while (q is QueryParenthesisExpression qp) q = qp.QueryExpression;
                    if (q is QuerySpecification { ForClause: XmlForClause }) return SqlType.NVarMax;
                    var cols = Columns(q); return cols?.Count > 0 ? cols[0].type : null;
                }
            case BinaryExpression b:
                {
                    var lt = TypeOf(b.FirstExpression); var rt = TypeOf(b.SecondExpression);
                    bool add = b.BinaryExpressionType == BinaryExpressionType.Add;
                    if (add && (lt?.IsString == true && rt?.IsNumeric != true || rt?.IsString == true && lt?.IsNumeric != true))
                    {
                        var a = lt?.IsString == true ? lt : SqlType.NVar(30); var c = rt?.IsString == true ? rt : SqlType.NVar(30);
                        return new SqlType(a.Kind == K.NVarChar || c.Kind == K.NVarChar ? K.NVarChar : K.VarChar, a.Len < 0 || c.Len < 0 || a.Len + c.Len > 4000 ? -1 : a.Len + c.Len);
                    }
                    if (lt?.IsDate == true || rt?.IsDate == true && add) return SqlType.DateTime;
                    var m = SqlType.Merge(lt, rt);
                    return m?.Kind == K.Bit ? SqlType.Int : m;
                }
            case FunctionCall f:
                {
                    var n = f.FunctionName.Value.ToUpperInvariant(); var ps = f.Parameters;
                    SqlType A(int i) => i < ps.Count ? TypeOf(ps[i]) : null;
                    if (intFuncs.Contains(n)) return SqlType.Int;
                    if (strFuncs.Contains(n)) { var t = A(0); return t?.IsString == true ? t : new SqlType(K.VarChar, 8000); }
                    switch (n)
                    {
                        case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": case "NTILE": return SqlType.BigInt;
                        case "SUM": { var t = A(0); return t == null ? null : t.Kind is K.Bit or K.TinyInt or K.SmallInt ? SqlType.Int : t.Kind == K.Decimal ? new SqlType(K.Decimal, 0, 38, t.Scale) : t; }
                        case "AVG": { var t = A(0); return t == null ? null : t.Kind is K.TinyInt or K.SmallInt ? SqlType.Int : t.Kind == K.Decimal ? new SqlType(K.Decimal, 0, 38, Math.Max(6, t.Scale)) : t; }
                        case "MIN": case "MAX": case "ABS": case "FLOOR": case "CEILING": case "ROUND": case "SIGN": return A(0);
                        case "ISNULL": { var t = A(0); return t == null || t.Kind == K.Null ? A(1) : t; }
                        // SYSDATETIME and SYSUTCDATETIME are typed as datetime and EOMONTH too,
                        // unlike SQL Server, where the first two return datetime2(7) and EOMONTH
                        // returns date.
                        case "GETDATE": case "GETUTCDATE": case "SYSDATETIME": case "SYSUTCDATETIME": case "EOMONTH": return SqlType.DateTime;
                        case "DATEADD": { var t = A(2); return t?.IsDate == true ? t : SqlType.DateTime; }
                        case "DATENAME": return SqlType.NVar(30);
                        case "NEWID": return SqlType.Guid;
                        case "SCOPE_IDENTITY": case "IDENT_CURRENT": return SqlType.Numeric38;
                        case "POWER": case "SQRT": case "SQUARE": case "LOG": case "LOG10": case "EXP": case "RAND": case "PI": return SqlType.Float;
                        case "SPACE": case "STR": case "CHAR": return new SqlType(K.VarChar, 8000);
                        case "NCHAR": case "QUOTENAME": case "DB_NAME": case "USER_NAME": case "SUSER_SNAME": case "SUSER_NAME": case "HOST_NAME":
                        // OBJECT_NAME, DB_NAME, USER_NAME, SUSER_SNAME and the like are typed
                        // nvarchar(4000) here, wider than SQL Server's nvarchar(128) for these
                        // name functions.
                        case "APP_NAME": case "OBJECT_NAME": case "ERROR_MESSAGE": case "ERROR_PROCEDURE": case "FORMAT": return SqlType.NVar(4000);
                        // CONCAT and STRING_AGG always report nvarchar(4000) here, even for
                        // varchar or max-length inputs, unlike SQL Server, which derives the type
                        // and length from the arguments.
                        case "CONCAT": case "STRING_AGG": return SqlType.NVar(4000);
                        case "SERVERPROPERTY": case "DATABASEPROPERTYEX": return SqlType.Variant;
                    }
                    return null;
                }
        }
        return null;
    }
}
