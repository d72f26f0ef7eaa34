/*
 * Turns a SQL Server database's structure into a table of named T-SQL scripts, one row per name
 * built with Path.Combine from a folder and the object name. GenerateScript opens one connection
 * and runs three catalog queries in turn. Column metadata becomes scripts that drop and recreate
 * each base table, constraint metadata becomes keys that are added only when missing, and user
 * modules are dropped and recreated from their stored definitions. Each script is written through
 * a ScriptTableWriter that is given the name and the scripts table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace QuadeTia.SQLSynchronizer.Core {
    /// <summary>
    /// 把数据库的结构生成脚本表（FileName, Script），供StructureHelper在目标库执行
    /// </summary>
    public static class DatabaseScripter {
        /// <summary>
        /// Lists base-table columns only, because the join filters out views, in table then ordinal
        /// order so columns keep their defined order; the identity flag, seed and increment come
        /// from per-table metadata functions.
        /// </summary>
        const string columnsQuery = "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.IS_NULLABLE, COLUMNPROPERTY(OBJECT_ID(c.TABLE_NAME), c.COLUMN_NAME, 'IsIdentity') AS IS_IDENTITY, IDENT_SEED(c.TABLE_NAME) AS IDENT_SEED, IDENT_INCR(c.TABLE_NAME) AS IDENT_INCR FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME WHERE t.TABLE_TYPE = 'BASE TABLE' ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION";

        /// <summary>
        /// Returns one row per constraint column, ordered so all rows of one constraint are
        /// adjacent; for foreign keys the referenced column is matched by ordinal position, and for
        /// other keys the LEFT JOINs leave the referenced columns null.
        /// </summary>
        const string keysQuery = "SELECT tc.TABLE_NAME, tc.CONSTRAINT_NAME, tc.CONSTRAINT_TYPE, k.COLUMN_NAME, r.TABLE_NAME AS REFERENCED_TABLE_NAME, r.COLUMN_NAME AS REFERENCED_COLUMN_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k ON k.CONSTRAINT_NAME = tc.CONSTRAINT_NAME LEFT JOIN INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc ON rc.CONSTRAINT_NAME = tc.CONSTRAINT_NAME LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE r ON r.CONSTRAINT_NAME = rc.UNIQUE_CONSTRAINT_NAME AND r.ORDINAL_POSITION = k.ORDINAL_POSITION WHERE tc.CONSTRAINT_TYPE IN ('PRIMARY KEY', 'UNIQUE', 'FOREIGN KEY') ORDER BY tc.TABLE_NAME, tc.CONSTRAINT_NAME, k.ORDINAL_POSITION";

        const string modulesQuery = "SELECT o.name, o.type, m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id WHERE o.is_ms_shipped = 0 ORDER BY o.type, o.name";

        public static DataTable GenerateScript(string connectionString) {
            var scripts = new DataTable("Scripts");
            scripts.Columns.Add("FileName", typeof(string));
            scripts.Columns.Add("Script", typeof(string));
            // FileName is the key, so each script name must be unique within the table.
            scripts.PrimaryKey = new[] { scripts.Columns["FileName"] };

            using (var connection = new SqlConnection(connectionString)) {
                connection.Open();
                scriptTables(query(connection, columnsQuery), scripts);
                scriptKeys(query(connection, keysQuery), scripts);
                scriptModules(query(connection, modulesQuery), scripts);
            }
            return scripts;
        }

        static DataTable query(SqlConnection connection, string sql) {
            var dt = new DataTable();
            using (var da = new SqlDataAdapter(sql, connection)) {
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// Brackets a name and doubles any closing bracket, e.g. a]b becomes [a]]b].
        /// </summary>
        static string quoteName(string name) {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Makes a Unicode string literal with apostrophes doubled, e.g. it's becomes N'it''s';
        /// wrapped around quoteName it gives the N'[Parent]' form that OBJECT_ID takes.
        /// </summary>
        static string quoteString(string text) {
            return "N'" + text.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Adds length or precision where the type needs it. A length of -1 is written as max, so
        /// nvarchar gives nvarchar(max) with -1 and nvarchar(50) with 50, and decimal with
        /// precision 10 and scale 2 gives decimal(10,2). Other types, such as int or datetime, are
        /// returned bare.
        /// </summary>
        static string typeOf(DataRow dr) {
            var type = (string)dr["DATA_TYPE"];
            switch (type.ToLowerInvariant()) {
                case "char":
                case "varchar":
                case "nchar":
                case "nvarchar":
                case "binary":
                case "varbinary":
                    var length = Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]);
                    return string.Format("{0}({1})", type, length == -1 ? "max" : length.ToString());
                case "decimal":
                case "numeric":
                    return string.Format("{0}({1},{2})", type, dr["NUMERIC_PRECISION"], dr["NUMERIC_SCALE"]);
                default:
                    return type;
            }
        }

        static void scriptTables(DataTable columns, DataTable scripts) {
            // Columns are grouped per table, and order records each table's first appearance so
            // tables are scripted in query order, which Dictionary enumeration does not promise.
            var tables = new Dictionary<string, List<string>>();
            var order = new List<string>();
            foreach (DataRow dr in columns.Rows) {
                var table = (string)dr["TABLE_NAME"];
                if (!tables.ContainsKey(table)) {
                    tables[table] = new List<string>();
                    order.Add(table);
                }
                var column = quoteName((string)dr["COLUMN_NAME"]) + " " + typeOf(dr);
                // IS_IDENTITY can be NULL, so it is tested before conversion; e.g. Parent's Id
                // yields [Id] int IDENTITY(1,1) NOT NULL.
                if (!(dr["IS_IDENTITY"] is DBNull) && Convert.ToInt32(dr["IS_IDENTITY"]) == 1) {
                    column += string.Format(" IDENTITY({0},{1})", Convert.ToInt64(dr["IDENT_SEED"]), Convert.ToInt64(dr["IDENT_INCR"]));
                }
                column += (string)dr["IS_NULLABLE"] == "YES" ? " NULL" : " NOT NULL";
                tables[table].Add(column);
            }

            foreach (var table in order) {
                using (var writer = new ScriptTableWriter(Path.Combine("Tables", table + ".sql"), scripts)) {
                    // The script first drops any existing table of the same name, so running it
                    // replaces the table together with its rows.
                    writer.WriteLine("IF OBJECT_ID({0}, N'U') IS NOT NULL DROP TABLE {1}", quoteString(quoteName(table)), quoteName(table));
                    writer.WriteLine("GO");
                    writer.WriteLine("CREATE TABLE {0} (", quoteName(table));
                    writer.WriteLine("    " + string.Join("," + Environment.NewLine + "    ", tables[table].ToArray()));
                    writer.WriteLine(")");
                    writer.WriteLine("GO");
                }
            }
        }

        static void scriptKeys(DataTable keys, DataTable scripts) {
            var rows = keys.Rows;
            // i advances only in the inner loop, which consumes every adjacent row of one
            // constraint; the first row always matches itself, so each pass moves on at least one
            // row and the loop ends.
            for (int i = 0; i < rows.Count; ) {
                var name = (string)rows[i]["CONSTRAINT_NAME"];
                var table = (string)rows[i]["TABLE_NAME"];
                var type = (string)rows[i]["CONSTRAINT_TYPE"];
                var columns = new List<string>();
                var referenced = new List<string>();
                // Taken from the first row; it is non-null only for foreign keys, which is why
                // referenced columns are collected only then.
                var referencedTable = rows[i]["REFERENCED_TABLE_NAME"] as string;
                for (; i < rows.Count && (string)rows[i]["CONSTRAINT_NAME"] == name && (string)rows[i]["TABLE_NAME"] == table; i++) {
                    columns.Add(quoteName((string)rows[i]["COLUMN_NAME"]));
                    if (referencedTable != null) {
                        referenced.Add(quoteName((string)rows[i]["REFERENCED_COLUMN_NAME"]));
                    }
                }

                string folder, condition, definition;
                // A foreign key also waits for the referenced table to exist, e.g. FK_Child_Parent
                // gives FOREIGN KEY ([ParentId]) REFERENCES [Parent] ([Id]) under the ForeignKeys
                // folder.
                if (type == "FOREIGN KEY") {
                    folder = "ForeignKeys";
                    condition = string.Format(" AND OBJECT_ID({0}, N'U') IS NOT NULL", quoteString(quoteName(referencedTable)));
                    definition = string.Format("FOREIGN KEY ({0}) REFERENCES {1} ({2})", string.Join(", ", columns.ToArray()), quoteName(referencedTable), string.Join(", ", referenced.ToArray()));
                }
                else {
                    // The constraint type text doubles as the SQL keyword, e.g. PRIMARY KEY
                    // ([Id]); the query admits only primary, unique and foreign keys, so this
                    // branch covers the first two.
                    folder = type == "PRIMARY KEY" ? "PrimaryKeys" : "UniqueKeys";
                    condition = "";
                    definition = string.Format("{0} ({1})", type, string.Join(", ", columns.ToArray()));
                }

                using (var writer = new ScriptTableWriter(Path.Combine(Path.Combine("Tables", folder), name + ".sql"), scripts)) {
                    // The ADD runs only when the table exists and no object has the constraint's
                    // name yet, so a key that is already present is left alone instead of raising
                    // an error.
                    writer.WriteLine("IF OBJECT_ID({0}, N'U') IS NOT NULL{1} AND OBJECT_ID({2}) IS NULL ALTER TABLE {3} ADD CONSTRAINT {4} {5}",
                        quoteString(quoteName(table)), condition, quoteString(quoteName(name)), quoteName(table), quoteName(name), definition);
                    writer.WriteLine("GO");
                }
            }
        }

        static void scriptModules(DataTable modules, DataTable scripts) {
            foreach (DataRow dr in modules.Rows) {
                var name = (string)dr["name"];
                string folder, kind;
                // sys.objects pads the type code to two characters, so it is trimmed before
                // matching; any type other than V, P or TR is scripted as a FUNCTION.
                switch (((string)dr["type"]).Trim()) {
                    case "V":
                        folder = "Views";
                        kind = "VIEW";
                        break;
                    case "P":
                        folder = Path.Combine("Programmability", "StoredProcedures");
                        kind = "PROCEDURE";
                        break;
                    case "TR":
                        folder = Path.Combine("Programmability", "Triggers");
                        kind = "TRIGGER";
                        break;
                    default:
                        folder = Path.Combine("Programmability", "Functions");
                        kind = "FUNCTION";
                        break;
                }

                using (var writer = new ScriptTableWriter(Path.Combine(folder, name + ".sql"), scripts)) {
                    writer.WriteLine("IF OBJECT_ID({0}) IS NOT NULL DROP {1} {2}", quoteString(quoteName(name)), kind, quoteName(name));
                    writer.WriteLine("GO");
                    // The stored definition is emitted unchanged between GO separators, so its own
                    // CREATE statement rebuilds the object after the drop.
                    writer.WriteLine(dr["definition"]);
                    writer.WriteLine("GO");
                }
            }
        }
    }
}
