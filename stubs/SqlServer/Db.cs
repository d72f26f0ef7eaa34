// Stand-in for Microsoft SQL Server for this project's tests and runs; not part of the product.
// Answers the statements the project sends from one SQLite file per database. Constraints and module
// definitions are kept in the stand-in's own tables __obj and __cols, which no listing shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Answers each statement by matching it against a fixed list of shapes, then rewriting it for
/// SQLite or serving it from __obj and __cols. Any other text fails with error 102, whereas SQL
/// Server parses any valid T-SQL.
/// </summary>
class Db : IDisposable {
    const StringComparison Ci = StringComparison.OrdinalIgnoreCase;
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    const string Part = @"\[(?:[^\]]|\]\])+\]|[\w@#$]+";
    /// <summary>
    /// Names may carry only a dbo prefix, so other schemas and database-qualified names do not
    /// match here, whereas SQL Server resolves names in any schema.
    /// </summary>
    const string N = @"(?:\[?dbo\]?\.)?(" + Part + ")";
    const string Cond = @"OBJECT_ID\(\s*N?'((?:[^']|'')*)'\s*(?:,\s*N?'((?:[^']|'')*)'\s*)?\)\s+IS\s+(NOT\s+)?NULL";
    const string TablesSql = @"select name from sqlite_master where type = 'table' and name not like '\_\_%' escape '\' and name not like 'sqlite\_%' escape '\'";

    // The catalog queries of QuadeTia.SQLSynchronizer.Core/src/DatabaseScripter.cs, as written there.
    const string ColumnsQuery = "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.IS_NULLABLE, COLUMNPROPERTY(OBJECT_ID(c.TABLE_NAME), c.COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY, IDENT_SEED(c.TABLE_NAME) AS IDENT_SEED, IDENT_INCR(c.TABLE_NAME) AS IDENT_INCR FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME WHERE t.TABLE_TYPE = 'BASE TABLE' ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION";
    const string KeysQuery = "SELECT tc.TABLE_NAME, tc.CONSTRAINT_NAME, tc.CONSTRAINT_TYPE, k.COLUMN_NAME, r.TABLE_NAME AS REFERENCED_TABLE_NAME, r.COLUMN_NAME AS REFERENCED_COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON k.CONSTRAINT_NAME = tc.CONSTRAINT_NAME LEFT JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc ON rc.CONSTRAINT_NAME = tc.CONSTRAINT_NAME LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE r ON r.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME AND r.ORDINAL_POSITION = k.ORDINAL_POSITION WHERE tc.CONSTRAINT_TYPE IN ('PRIMARY KEY', 'UNIQUE', 'FOREIGN KEY') ORDER BY tc.TABLE_NAME, tc.CONSTRAINT_NAME, k.ORDINAL_POSITION";
    const string ModulesQuery = "SELECT o.name, o.type, m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id WHERE o.is_ms_shipped = 0 ORDER BY o.type, o.name";

    static readonly Dictionary<string, int> Precision = new Dictionary<string, int> {
        ["tinyint"] = 3, ["smallint"] = 5, ["int"] = 10, ["bigint"] = 19, ["real"] = 24, ["float"] = 53,
    };

    readonly SqliteConnection c;
    readonly string dir, name;

    public Db(string dir, string name) {
        this.dir = dir;
        this.name = name;
        c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dir, name + ".db") }.ToString());
        c.Open();
        Run("pragma synchronous = off; create table if not exists __obj(name collate nocase, type, tbl collate nocase, ref collate nocase, def);"
            + " create table if not exists __cols(name collate nocase, ord, col, rcol)");
    }

    public void Dispose() => c.Dispose();

    public Result Exec(string sql, Dictionary<string, object> ps) {
        string text = sql.Trim(), s = text.TrimEnd(';', ' ', '\t', '\r', '\n');
        if (s == ColumnsQuery) return TableColumns();
        if (s == KeysQuery) return Keys();
        if (s == ModulesQuery) return Modules();
        Match m = null;
        bool Is(string pattern) => (m = Regex.Match(s, "^" + pattern + "$", Opt)).Success;
        string G(int i) => Unq(m.Groups[i].Value);
        string Where(int i) => m.Groups[i].Success ? " where " + Lite(m.Groups[i].Value) : "";

        if (Is(@"select\s+count\(\*\)\s+from\s+" + N + @"(?:\s+where\s+(.+))?")) {
            return Scalar(new Col("", "int"), Convert.ToInt32(Query($"select count(*) from {Q(G(1))}{Where(2)}")[0][0]));
        }
        // The WHERE text goes to SQLite with only its bracketed names rewritten, so its
        // comparisons and functions follow SQLite's rules rather than T-SQL's.
        if (Is(@"select\s+\*\s+from\s+" + N + @"(?:\s+where\s+(.+))?")) {
            return new Result { Cols = Columns(G(1)), Rows = Query($"select * from {Q(G(1))}{Where(2)}") };
        }
        if (Is(@"select\s+max\(\s*" + N + @"\s*\)\s+from\s+" + N)) {
            var col = Columns(G(2)).Find(x => x.Name.Equals(G(1), Ci))
                ?? throw new SqlError(207, $"Invalid column name '{G(1)}'.");
            col.Name = "";
            col.Null = true;
            col.Ident = false;
            return new Result { Cols = new List<Col> { col }, Rows = Query($"select max({Q(G(1))}) from {Q(G(2))}") };
        }
        if (Is(@"delete\s+from\s+" + N + @"(?:\s+where\s+(.+))?")) {
            return new Result { Count = Run($"delete from {Q(G(1))}{Where(2)}") };
        }
        if (Is(@"insert\s+into\s+" + N + @"\s*\(([^)]*)\)\s*values\s*\((.*)\)")) {
            var cmd = Cmd($"insert into {Q(G(1))} ({string.Join(", ", Names(m.Groups[2].Value).Select(Q))}) values ({Lite(m.Groups[3].Value)})");
            foreach (Match p in Regex.Matches(m.Groups[3].Value, @"@\w+")) {
                if (!ps.TryGetValue(p.Value, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"{p.Value}\".");
                if (!cmd.Parameters.Contains(p.Value)) cmd.Parameters.AddWithValue(p.Value, Store(v));
            }
            return new Result { Count = cmd.ExecuteNonQuery() };
        }
        if (Is(@"select\s+objectproperty\(\s*object_id\(\s*(@\w+)\s*\)\s*,\s*'TableHasIdentity'\s*\)")) {
            var t = ps.TryGetValue(m.Groups[1].Value, out var v) && v is string vs ? LastName(vs) : null;
            return Scalar(new Col("", "int"), t != null && Kind(t) == "U" ? (Columns(t).Any(x => x.Ident) ? 1 : 0) : (object)DBNull.Value);
        }
        // SET IDENTITY_INSERT and the sp_msforeachtable switches for constraints and triggers are
        // accepted and change nothing here, whereas SQL Server really toggles explicit identity
        // values, constraint checking and triggers.
        if (Is(@"set\s+identity_insert\s+" + N + @"\s+(on|off)")
            || Is(@"exec(?:ute)?\s+sp_msforeachtable\s+""alter\s+table\s+\?\s+(?:(?:no)?check\s+constraint|(?:enable|disable)\s+trigger)\s+all\s*""")) {
            return new Result();
        }
        if (Is(@"alter\s+table\s+" + N + @"\s+drop\s+constraint\s+" + N)) {
            if (Query("select 1 from __obj where name = @p0 and tbl = @p1 and type in ('PK', 'UQ', 'F')", G(2), G(1)).Count == 0) {
                throw new SqlError(3728, $"'{G(2)}' is not a constraint.");
            }
            DropObjects("name = @p0", G(2));
            return new Result();
        }
        if (Is(@"select\s+\[?name\]?\s+from\s+master\.(?:\[?dbo\]?)?\.sysdatabases\s+order\s+by\s+\[?name\]?")) {
            var r = new Result { Cols = Cols("name") };
            foreach (var f in Directory.GetFiles(dir, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
                r.Rows.Add(new object[] { f });
            }
            return r;
        }
        if (Is(@"select\s+TABLE_CATALOG,\s*TABLE_SCHEMA,\s*TABLE_NAME,\s*TABLE_TYPE\s+from\s+INFORMATION_SCHEMA\.TABLES\b.*")) {
            return Listing(true);
        }
        if (Is(@"select\s+TABLE_CATALOG,\s*TABLE_SCHEMA,\s*TABLE_NAME,\s*CHECK_OPTION,\s*IS_UPDATABLE\s+from\s+INFORMATION_SCHEMA\.VIEWS\b.*")) {
            return Listing(false);
        }
        if (Is($@"IF\s+((?:{Cond}\s+AND\s+)*{Cond})\s+(?<s>.+)")) {
            foreach (Match x in Regex.Matches(m.Groups[1].Value, Cond, Opt)) {
                var k = Kind(LastName(x.Groups[1].Value.Replace("''", "'")));
                bool found = k != null && (!x.Groups[2].Success || x.Groups[2].Value.Replace("''", "'").Trim().Equals(k, Ci));
                if (found != x.Groups[3].Success) return new Result();
            }
            return Exec(m.Groups["s"].Value, ps);
        }
        if (Is(@"drop\s+(table|view|procedure|proc|function|trigger)\s+" + N)) {
            string what = m.Groups[1].Value.ToLowerInvariant(), x = G(2), k = Kind(x);
            var types = what == "table" ? "U" : what == "view" ? "V" : what.StartsWith("proc") ? "P" : what == "trigger" ? "TR" : "FN IF TF";
            if (k == null || !types.Split(' ').Contains(k)) {
                throw new SqlError(3701, $"Cannot drop the {(what == "proc" ? "procedure" : what)} '{x}', because it does not exist or you do not have permission.");
            }
            if (k != "U") {
                Run("delete from __obj where name = @p0", x);
                return new Result();
            }
            if (Query("select 1 from __obj where type = 'F' and ref = @p0 and tbl <> @p0", x).Count > 0) {
                throw new SqlError(3726, $"Could not drop object '{x}' because it is referenced by a FOREIGN KEY constraint.");
            }
            DropObjects("tbl = @p0", x);
            Run($"drop table {Q(x)}");
            return new Result();
        }
        if (Is(@"create\s+table\s+" + N + @"\s*\((.*)\)")) {
            if (Kind(G(1)) != null) throw Exists(G(1));
            // (max) is stored as (-1); decimal/numeric as decimal_blob/numeric_blob, whose BLOB affinity keeps TEXT values exact.
            var body = Regex.Replace(Regex.Replace(m.Groups[2].Value, @"\(\s*max\s*\)", "(-1)", Opt), @"(?<=[\w\]""]\s+)(decimal|numeric)\b", "$1_blob", Opt);
            Run($"create table {Q(G(1))} ({Lite(body)})");
            return new Result();
        }
        if (Is(@"alter\s+table\s+" + N + @"\s+add\s+constraint\s+" + N + @"\s+(primary\s+key|unique)(?:\s+(?:non)?clustered)?\s*\(([^)]*)\)")) {
            string t = G(1), x = G(2), type = m.Groups[3].Value.StartsWith("p", Ci) ? "PK" : "UQ";
            var cols = KeyColumns(t, x, m.Groups[4].Value);
            Run($"create unique index {Q("__" + x)} on {Q(t)} ({string.Join(", ", cols.Select(col => Q(col.Name)))})");
            Add(x, type, t, null, cols.Select(col => col.Name).ToList(), null);
            return new Result();
        }
        if (Is(@"alter\s+table\s+" + N + @"\s+add\s+constraint\s+" + N + @"\s+foreign\s+key\s*\(([^)]*)\)\s*references\s+" + N + @"\s*\(([^)]*)\)")) {
            string t = G(1), x = G(2), p = G(4);
            var cols = KeyColumns(t, x, m.Groups[3].Value);
            var refs = Names(m.Groups[5].Value);
            if (Kind(p) != "U") throw new SqlError(1767, $"Foreign key '{x}' references invalid table '{p}'.");
            if (refs.Count != cols.Count) {
                throw new SqlError(8139, $"Number of referencing columns in foreign key differs from number of referenced columns, table '{t}'.");
            }
            // A foreign key is only recorded in __obj and __cols, with no index, and inserts and
            // deletes are never checked against it. SQL Server enforces the reference and requires
            // the referenced columns to form a primary key or unique constraint.
            Add(x, "F", t, p, cols.Select(col => col.Name).ToList(), refs);
            return new Result();
        }
        if (Is(@"(?:\s|--[^\n]*\n|/\*.*?\*/)*create\s+(view|procedure|proc|function|trigger)\s+" + N + @"(?:\s+on\s+" + N + ")?.*")) {
            string kind = m.Groups[1].Value.ToLowerInvariant(), x = G(2), t = m.Groups[3].Success ? G(3) : null;
            string type = kind == "view" ? "V" : kind.StartsWith("proc") ? "P" : kind == "trigger" ? "TR"
                : Regex.IsMatch(text, @"\breturns\s+table\b", Opt) ? "IF" : Regex.IsMatch(text, @"\breturns\s+@\w+\s+table\b", Opt) ? "TF" : "FN";
            if (Kind(x) != null) throw Exists(x);
            if (type == "TR" && (t == null || Kind(t) != "U" && Kind(t) != "V")) {
                throw new SqlError(8197, $"The object '{t}' does not exist or is invalid for this operation.");
            }
            // Views, procedures, functions and triggers are stored as text only and are never
            // compiled or run, whereas SQL Server checks a definition when it is created and
            // executes it when called.
            Run("insert into __obj(name, type, tbl, def) values (@p0, @p1, @p2, @p3)", x, type, t, text);
            return new Result();
        }
        throw new SqlError(102, $"Statement not supported by the SQL Server stand-in: {(s.Length > 300 ? s.Substring(0, 300) + "..." : s)}");
    }

    // sp_fkeys with @pktable_name and/or @fktable_name.
    public Result ForeignKeys(Dictionary<string, object> ps) {
        ps.TryGetValue("@pktable_name", out var pk);
        ps.TryGetValue("@fktable_name", out var fk);
        var r = new Result { Cols = Cols("PKTABLE_NAME", "PKCOLUMN_NAME", "FKTABLE_NAME", "FKCOLUMN_NAME") };
        r.Cols.Add(new Col("KEY_SEQ", "smallint", 0, false));
        r.Cols.AddRange(Cols("FK_NAME"));
        r.Rows = Query("select o.ref, c.rcol, o.tbl, c.col, c.ord, o.name from __obj o join __cols c on c.name = o.name where o.type = 'F'"
            + " and (@p0 is null or o.ref = @p0) and (@p1 is null or o.tbl = @p1) order by o.tbl, o.name, c.ord", pk, fk);
        return r;
    }

    // GetSchema("Tables") lists tables and views; GetSchema("Views") only views.
    Result Listing(bool tables) {
        var r = new Result { Cols = Cols("TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME") };
        r.Cols.AddRange(tables ? new[] { new Col("TABLE_TYPE", "varchar", 10) } : new[] { new Col("CHECK_OPTION", "varchar", 7), new Col("IS_UPDATABLE", "varchar", 2) });
        var sql = "select name, 'VIEW' from __obj where type = 'V'" + (tables ? $" union all select name, 'BASE TABLE' from ({TablesSql})" : "");
        foreach (var row in Query(sql + " order by 1 collate nocase")) {
            // The schema is always dbo, and every view reports CHECK_OPTION NONE and IS_UPDATABLE
            // NO, whereas SQL Server gives each object's real schema and settings.
            r.Rows.Add(tables ? new[] { name, "dbo", row[0], row[1] } : new[] { name, "dbo", row[0], "NONE", "NO" });
        }
        return r;
    }

    Result TableColumns() {
        var r = new Result { Cols = Cols("TABLE_NAME", "COLUMN_NAME", "DATA_TYPE") };
        r.Cols.AddRange(new[] {
            new Col("CHARACTER_MAXIMUM_LENGTH", "int"), new Col("NUMERIC_PRECISION", "tinyint"), new Col("NUMERIC_SCALE", "int"),
            new Col("IS_NULLABLE", "varchar", 3), new Col("IS_IDENTITY", "int"),
            new Col("IDENT_SEED", "numeric") { Prec = 38 }, new Col("IDENT_INCR", "numeric") { Prec = 38 },
        });
        foreach (var t in Query(TablesSql + " order by name collate nocase").Select(row => (string)row[0])) {
            var cols = Columns(t);
            var id = cols.Find(col => col.Ident);
            foreach (var col in cols) {
                r.Rows.Add(new object[] {
                    t, col.Name, col.Type,
                    col.IsChar || col.Type.EndsWith("binary") ? col.Len : (object)null,
                    col.Prec > 0 ? col.Prec : Precision.TryGetValue(col.Type, out var p) ? p : (object)null,
                    col.Prec > 0 ? col.Scale : col.Type.EndsWith("int") ? 0 : (object)null,
                    col.Null ? "YES" : "NO", col.Ident ? 1 : 0, id?.Seed, id?.Incr,
                });
            }
        }
        return r;
    }

    Result Keys() {
        var r = new Result { Cols = Cols("TABLE_NAME", "CONSTRAINT_NAME", "CONSTRAINT_TYPE", "COLUMN_NAME", "REFERENCED_TABLE_NAME", "REFERENCED_COLUMN_NAME") };
        r.Rows = Query("select o.tbl, o.name, case o.type when 'PK' then 'PRIMARY KEY' when 'UQ' then 'UNIQUE' else 'FOREIGN KEY' end, c.col, o.ref, c.rcol"
            + " from __obj o join __cols c on c.name = o.name order by o.tbl, o.name, c.ord");
        return r;
    }

    Result Modules() {
        var r = new Result { Cols = new List<Col> { new Col("name", "nvarchar", 128, false), new Col("type", "char", 2), new Col("definition", "nvarchar", -1) } };
        r.Rows = Query("select name, type, def from __obj where def is not null order by type, name");
        return r;
    }

    // The columns of a new key: the table must exist and the constraint name be free.
    List<Col> KeyColumns(string table, string constraint, string list) {
        if (Kind(table) != "U") throw new SqlError(4902, $"Cannot find the object \"{table}\" because it does not exist or you do not have permissions.");
        if (Kind(constraint) != null) throw Exists(constraint);
        var all = Columns(table);
        return Names(list).Select(n => all.Find(col => col.Name.Equals(n, Ci))
            ?? throw new SqlError(1911, $"Column name '{n}' does not exist in the target table or view.")).ToList();
    }

    void Add(string constraint, string type, string table, string referenced, List<string> cols, List<string> refs) {
        Run("insert into __obj(name, type, tbl, ref) values (@p0, @p1, @p2, @p3)", constraint, type, table, referenced);
        for (int i = 0; i < cols.Count; i++) {
            Run("insert into __cols values (@p0, @p1, @p2, @p3)", constraint, i + 1, cols[i], refs?[i]);
        }
    }

    void DropObjects(string where, string arg) {
        foreach (var row in Query("select name from __obj where " + where, arg)) {
            Run($"drop index if exists {Q("__" + row[0])}");
        }
        Run($"delete from __cols where name in (select name from __obj where {where})", arg);
        Run("delete from __obj where " + where, arg);
    }

    // The kind of object a name stands for, as sys.objects.type: U, V, P, FN, IF, TF, TR, PK, UQ, F; null if none.
    string Kind(string x) {
        var r = Query($"select type from __obj where name = @p0 union all select 'U' from ({TablesSql}) where name = @p0 collate nocase", x);
        return r.Count > 0 ? (string)r[0][0] : null;
    }

    List<Col> Columns(string table) {
        var cols = Query("select name, type, \"notnull\" from pragma_table_info(@p0)", table)
            .Select(row => Col.Parse((string)row[0], row[1] as string, (long)row[2] != 0)).ToList();
        if (cols.Count == 0 || table.StartsWith("__")) throw new SqlError(208, $"Invalid object name '{table}'.");
        return cols;
    }

    SqliteCommand Cmd(string sql, params object[] args) {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) {
            cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        }
        return cmd;
    }

    int Run(string sql, params object[] args) {
        using (var cmd = Cmd(sql, args)) return cmd.ExecuteNonQuery();
    }

    List<object[]> Query(string sql, params object[] args) {
        var rows = new List<object[]>();
        using (var cmd = Cmd(sql, args))
        using (var r = cmd.ExecuteReader()) {
            while (r.Read()) {
                var row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }
        }
        return rows;
    }

    static Result Scalar(Col col, object value) => new Result { Cols = new List<Col> { col }, Rows = { new[] { value } } };
    static List<Col> Cols(params string[] names) => names.Select(n => new Col(n, "nvarchar", 128)).ToList();
    static SqlError Exists(string x) => new SqlError(2714, $"There is already an object named '{x}' in the database.");
    static string Q(string x) => "\"" + x.Replace("\"", "\"\"") + "\"";
    static string Unq(string x) => x.StartsWith("[") ? x.Substring(1, x.Length - 2).Replace("]]", "]") : x;
    static List<string> Names(string list) => Regex.Matches(list, Part).Select(x => Unq(x.Value)).ToList();
    static string LastName(string x) => Unq(Regex.Match(x.Trim(), @"(?:\[(?:[^\]]|\]\])+\]|[^.\[]+)$").Value);

    // T-SQL text for SQLite: [names] become "names"; string literals stay as they are.
    static string Lite(string sql) => Regex.Replace(sql, @"'(?:[^']|'')*'|\[((?:[^\]]|\]\])*)\]", x => x.Groups[1].Success ? Q(x.Groups[1].Value.Replace("]]", "]")) : x.Value);

    // Parameter values for SQLite: datetime as text, bit as 0/1, decimal as REAL when a double holds it exactly, else as TEXT.
    static object Store(object v) =>
        v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : v is bool b ? (b ? 1 : 0)
        : v is decimal m ? ((decimal)(double)m == m ? (object)(double)m : m.ToString(CultureInfo.InvariantCulture)) : v ?? DBNull.Value;
}
