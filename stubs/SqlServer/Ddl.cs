// The SQL Server stand-in for runs and tests here: CREATE/ALTER/DROP TABLE and indexes, translated to SQLite with a catalog of T-SQL types.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

sealed partial class Session
{
    Col ColumnFrom(ColumnDefinition cd, Translator tr, List<(bool pk, List<string> cols, string name)> uniques)
    {
        var c = new Col { Name = cd.ColumnIdentifier.Value, Type = cd.DataType == null ? SqlType.NVar(4000) : SqlType.FromRef(cd.DataType), Ident = cd.IdentityOptions != null };
        // Only the identity seed is read; the increment is ignored, so values step by one through
        // SQLite AUTOINCREMENT, unlike SQL Server's IDENTITY(seed, increment).
        if (c.Ident && cd.IdentityOptions.IdentitySeed != null) c.Seed = SqlType.ToLong(Eval(cd.IdentityOptions.IdentitySeed, tr));
        if (cd.DefaultConstraint != null) c.Default = tr.Expr(cd.DefaultConstraint.Expression);
        foreach (var con in cd.Constraints)
            switch (con)
            {
                case NullableConstraintDefinition n: c.NotNull = !n.Nullable; break;
                case UniqueConstraintDefinition u: uniques.Add((u.IsPrimaryKey, new() { c.Name }, u.ConstraintIdentifier?.Value)); if (u.IsPrimaryKey) c.NotNull = true; break;
                case DefaultConstraintDefinition d: c.Default = tr.Expr(d.Expression); break;
            }
        return c;
    }
    static List<string> ConstraintCols(UniqueConstraintDefinition u) => u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();

    void CreateTable(CreateTableStatement ct, Translator tr)
    {
        var name = ct.SchemaObjectName.BaseIdentifier.Value;
        var t = new Table { Name = name, Temp = name.StartsWith("#") };
        if (FindTable(name) != null) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        var uniques = new List<(bool pk, List<string> cols, string name)>();
        foreach (var cd in ct.Definition.ColumnDefinitions) t.Cols.Add(ColumnFrom(cd, tr, uniques));
        foreach (var con in ct.Definition.TableConstraints)
            if (con is UniqueConstraintDefinition u) uniques.Add((u.IsPrimaryKey, ConstraintCols(u), u.ConstraintIdentifier?.Value));
            else if (con is DefaultConstraintDefinition d && t.Find(d.Column.Value) is Col dc) dc.Default = tr.Expr(d.Expression);
        foreach (var u in uniques.Where(u => u.pk))
            for (int i = 0; i < u.cols.Count; i++) if (t.Find(u.cols[i]) is Col pc) { pc.Pk = i + 1; pc.NotNull = true; }
        Raw(CreateSql(t, name));
        var id = t.Identity;
        if (id != null && id.Seed != 1) Raw($"INSERT INTO sqlite_sequence (name, seq) VALUES ({Lit(name)}, {id.Seed - 1})");
        SaveCatalog(t);
        // An unnamed UNIQUE constraint gets a name built from its columns, such as UQ_a_b for
        // columns a and b, where SQL Server generates a system name of its own.
        foreach (var u in uniques.Where(u => !u.pk)) CreateIndex(name, u.name ?? "UQ_" + string.Join("_", u.cols), true, u.cols.Select(Q));
        foreach (var ix in ct.Definition.Indexes) CreateIndex(name, ix.Name.Value, ix.Unique, ix.Columns.Select(c => ColName(c.Column)));
        Done(0, 0, false);
    }
    static string ColSql(Col c)
    {
        // An IDENTITY column becomes SQLite's row key here, so it is always the key. In SQL
        // Server, IDENTITY alone makes no key. CreateSql therefore turns a primary key declared on
        // other columns into UNIQUE.
        var s = Q(c.Name) + " " + (c.Ident ? "INTEGER PRIMARY KEY AUTOINCREMENT" : c.Type.SqliteDecl);
        if (!c.Ident && c.NotNull) s += " NOT NULL";
        if (c.Default != null) s += $" DEFAULT ({c.Default})";
        if ((c.Type.Kind is K.VarChar or K.NVarChar or K.VarBinary) && c.Type.Len > 0) s += $" CHECK (length({Q(c.Name)}) <= {c.Type.Len})";
        return s;
    }
    static string CreateSql(Table t, string name)
    {
        var parts = t.Cols.Select(ColSql).ToList();
        var pk = t.Cols.Where(c => c.Pk > 0).OrderBy(c => c.Pk).ToList();
        if (pk.Count > 0 && !(pk.Count == 1 && pk[0].Ident))
            parts.Add((t.Identity != null ? "UNIQUE (" : "PRIMARY KEY (") + string.Join(", ", pk.Select(c => Q(c.Name))) + ")");
        return $"CREATE {(t.Temp ? "TEMP " : "")}TABLE {Q(name)} ({string.Join(", ", parts)})";
    }
    void CreateIndex(string table, string name, bool unique, IEnumerable<string> cols)
    {
        var schema = table.StartsWith("#") ? "temp." : "";
        Raw($"CREATE {(unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {schema}{Q(table + "." + name)} ON {Q(table)} ({string.Join(", ", cols)})");
    }
    Table MustFind(SchemaObjectName n) => FindTable(n.BaseIdentifier.Value)
        ?? throw new SqlError(4902, $"Cannot find the object \"{n.BaseIdentifier.Value}\" because it does not exist or you do not have permissions.");

    void AlterAdd(AlterTableAddTableElementStatement at, Translator tr)
    {
        var t = MustFind(at.SchemaObjectName);
        var uniques = new List<(bool pk, List<string> cols, string name)>();
        bool rebuild = false; var adds = new List<Col>();
        foreach (var cd in at.Definition.ColumnDefinitions)
        {
            if (t.Find(cd.ColumnIdentifier.Value) != null)
                throw new SqlError(2705, $"Column names in each table must be unique. Column name '{cd.ColumnIdentifier.Value}' in table '{t.Name}' is specified more than once.");
            var c = ColumnFrom(cd, tr, uniques); t.Cols.Add(c); adds.Add(c);
            if (c.Ident) rebuild = true;
        }
        foreach (var con in at.Definition.TableConstraints)
            if (con is DefaultConstraintDefinition d && t.Find(d.Column.Value) is Col dc) { dc.Default = tr.Expr(d.Expression); rebuild = true; }
            else if (con is UniqueConstraintDefinition u) uniques.Add((u.IsPrimaryKey, ConstraintCols(u), u.ConstraintIdentifier?.Value));
        foreach (var u in uniques.Where(u => u.pk))
        {
            if (t.Cols.Any(c => c.Pk > 0 && !u.cols.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
                throw new SqlError(1779, $"Table '{t.Name}' already has a primary key defined on it.");
            for (int i = 0; i < u.cols.Count; i++) if (t.Find(u.cols[i]) is Col pc) { pc.Pk = i + 1; pc.NotNull = true; }
            rebuild = true;
        }
        if (!rebuild)
            foreach (var c in adds)
                try { Raw($"ALTER TABLE {Q(t.Name)} ADD COLUMN {ColSql(c)}"); }
                catch (SqliteException) { rebuild = true; break; }
        if (rebuild) Rebuild(t); else SaveCatalog(t);
        foreach (var u in uniques.Where(u => !u.pk)) CreateIndex(t.Name, u.name ?? "UQ_" + string.Join("_", u.cols), true, u.cols.Select(Q));
        Done(0, 0, false);
    }
    void AlterColumn(AlterTableAlterColumnStatement ac)
    {
        var t = MustFind(ac.SchemaObjectName);
        var c = t.Find(ac.ColumnIdentifier.Value) ?? throw new SqlError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{ac.ColumnIdentifier.Value}' does not exist in table '{t.Name}'.");
        if (ac.DataType != null)
        {
            c.Type = SqlType.FromRef(ac.DataType);
            c.NotNull = ac.AlterTableAlterColumnOption == AlterTableAlterColumnOption.NotNull || c.Pk > 0;
        }
        Rebuild(t);
        Done(0, 0, false);
    }
    void AlterDrop(AlterTableDropTableElementStatement ad)
    {
        var t = MustFind(ad.SchemaObjectName); bool rebuild = false;
        // A column is dropped by rebuilding the table, with no check for indexes or defaults that
        // depend on it, which SQL Server refuses. Rebuild skips any index that no longer fits. Any
        // other element is dropped only as the index named table.name with IF EXISTS, so a missing
        // name or a default constraint passes silently where SQL Server reports an error.
        foreach (var e in ad.AlterTableDropTableElements)
            if (e.TableElementType == TableElementType.Column)
            {
                var c = t.Find(e.Name.Value);
                if (c == null) { if (e.IsIfExists) continue; throw new SqlError(4924, $"ALTER TABLE DROP COLUMN failed because column '{e.Name.Value}' does not exist in table '{t.Name}'."); }
                t.Cols.Remove(c); rebuild = true;
            }
            else if (e.Name != null) Raw($"DROP INDEX IF EXISTS {Q(t.Name + "." + e.Name.Value)}");
        if (rebuild) Rebuild(t);
        Done(0, 0, false);
    }
    // SQLite cannot change a column in place: make the table anew from the catalog, keep rows, indexes and the identity counter
    void Rebuild(Table t)
    {
        var old = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var idx = new List<string>();
        using (var c = cn.CreateCommand())
        {
            c.CommandText = $"SELECT name FROM pragma_table_info({Lit(t.Name)})";
            using (var r = c.ExecuteReader()) while (r.Read()) old.Add(r.GetString(0));
            c.CommandText = $"SELECT sql FROM sqlite_master WHERE type='index' AND sql IS NOT NULL AND tbl_name={Lit(t.Name)}";
            using (var r = c.ExecuteReader()) while (r.Read()) idx.Add(r.GetString(0));
        }
        object seq = null;
        try { seq = RawScalar("SELECT seq FROM sqlite_sequence WHERE name=@n", ("@n", t.Name)); } catch (SqliteException) { }
        var tmp = "__rebuild_" + t.Name; bool own = !InTransaction;
        if (own) Raw("BEGIN IMMEDIATE");
        try
        {
            Raw($"DROP TABLE IF EXISTS {Q(tmp)}");
            Raw(CreateSql(t, tmp));
            var common = string.Join(", ", t.Cols.Where(c => old.Contains(c.Name)).Select(c => Q(c.Name)));
            if (common.Length > 0) Raw($"INSERT INTO {Q(tmp)} ({common}) SELECT {common} FROM {Q(t.Name)}");
            Raw($"DROP TABLE {Q(t.Name)}");
            Raw($"ALTER TABLE {Q(tmp)} RENAME TO {Q(t.Name)}");
            foreach (var s in idx) try { Raw(s); } catch (SqliteException) { }
            if (seq != null)
            {
                Raw($"DELETE FROM sqlite_sequence WHERE name={Lit(t.Name)} AND seq < {SqlType.ToLong(seq)}");
                if (RawScalar($"SELECT COUNT(*) FROM sqlite_sequence WHERE name={Lit(t.Name)}") is long n && n == 0)
                    Raw($"INSERT INTO sqlite_sequence (name, seq) VALUES ({Lit(t.Name)}, {SqlType.ToLong(seq)})");
            }
            SaveCatalog(t);
            if (own) Raw("COMMIT");
        }
        catch { if (own && InTransaction) Raw("ROLLBACK"); schemaVer = -1; RefreshCatalog(); throw; }
    }
    void DropTable(string name, bool ifExists)
    {
        bool temp = name.StartsWith("#");
        bool exists = FindTable(name) != null || RawScalar($"SELECT 1 FROM {(temp ? "sqlite_temp_master" : "sqlite_master")} WHERE type='table' AND name={Lit(name)} COLLATE NOCASE") != null;
        if (!exists) { if (ifExists) return; throw new SqlError(3701, $"Cannot drop the table '{name}', because it does not exist or you do not have permission."); }
        Raw($"DROP TABLE IF EXISTS {(temp ? "temp." : "")}{Q(name)}");
        if (temp) temps.Remove(name);
        else { Raw($"DELETE FROM __tsql_cols WHERE tbl={Lit(name)}"); catalog.Remove(name); schemaVer = (long)RawScalar("PRAGMA schema_version"); }
        Done(0, 0, false);
    }
}
