/*
 * Gives one SQL Server database, named by the connection string passed to the constructor, the
 * operations needed to copy its schema and data: listing tables and databases, counting and paging
 * rows, bulk inserting, running GO-separated scripts and following foreign keys. Each method that
 * runs SQL itself opens a new SqlConnection and releases it before it returns, so calls share no
 * connection, session setting or transaction. Table and column names are bracket-quoted through
 * quoteName before they are put into SQL text. Lookups build on one another: GetSchemaTable checks
 * the name against GetAllUserTables, generateInsertCommand and GetIdentityColumnName read
 * GetSchemaTable, and GetRelatedTables walks the sp_fkeys helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;

namespace QuadeTia.SQLSynchronizer.Core {
    public class DbOperator {
        /// <summary>
        /// This is the only state an instance holds; every connection is created from it when
        /// needed, so an instance costs nothing to keep or to create per call.
        /// </summary>
        string ConnectionString { get; set; }

        public DbOperator(string connectionString) {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Doubles each closing bracket so the name can sit inside [ ]: a]b becomes a]]b and is
        /// written as [a]]b]. Null stays null, which string.Format renders as empty text, giving
        /// [].
        /// </summary>
        private static string quoteName(string name) {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Runs sp_msforeachtable twice on one connection, constraints first and triggers second;
        /// the procedure substitutes each user table for the ? mark. With false, constraints are
        /// set to NOCHECK and triggers are disabled, so rows can be inserted or deleted without
        /// foreign-key checks or trigger side effects. With true, CHECK CONSTRAINT ALL enables them
        /// again, but SQL Server does not recheck rows that are already stored.
        /// </summary>
        public void EnableConstraintsAndTriggers(bool enabled) {
            string sql1, sql2;
            if (enabled) {
                sql1 = @"exec sp_msforeachtable ""alter table ? check CONSTRAINT all"" ";
                sql2 = @"exec sp_msforeachtable ""alter table ? ENABLE TRIGGER all"" ";
            }
            else {
                sql1 = @"exec sp_msforeachtable ""alter table ? nocheck CONSTRAINT all"" ";
                sql2 = @"exec sp_msforeachtable ""alter table ? DISABLE  TRIGGER all"" ";
            }
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();
                using (var command = connection.CreateCommand()) {
                    command.CommandText = sql1;
                    command.ExecuteNonQuery();

                    command.CommandText = sql2;
                    command.ExecuteNonQuery();
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Reads only TABLE_NAME from the Views schema collection, with no schema prefix.
        /// GetAllUserTables uses these names to remove views from its list.
        /// </summary>
        IEnumerable<string> getAllViews() {
            var allViews = new List<string>();

            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var dt = connection.GetSchema(SqlClientMetaDataCollectionNames.Views)) {
                    foreach (DataRow dr in dt.Rows) {
                        allViews.Add((string)dr["TABLE_NAME"]);
                    }
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }
            return allViews.ToArray();
        }

        /// <summary>
        /// Returns the base-table names in sorted order. The list is taken from the Tables schema
        /// collection with views removed and with the dtproperties and sysdiagrams tables removed.
        /// Names carry no schema prefix.
        /// </summary>
        public string[] GetAllUserTables() {
            var allTables = new List<string>();

            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var dt = connection.GetSchema(SqlClientMetaDataCollectionNames.Tables)) {
                    foreach (DataRow dr in dt.Rows) {
                        allTables.Add((string)dr["TABLE_NAME"]);
                    }
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }

            // List.Remove is case-sensitive and removes only the first equal entry, so a name
            // listed twice keeps one copy.
            var views = getAllViews();
            foreach (var view in views) {
                allTables.Remove(view);
            }

            allTables.Remove("dtproperties");
            allTables.Remove("sysdiagrams");
            // Sorts with the default string comparer, which is culture-sensitive.
            allTables.Sort();
            return allTables.ToArray();
        }

        /// <summary>
        /// Counts every row with count(*). SQL Server returns count(*) as int, which is why the
        /// cast to int matches.
        /// </summary>
        public int GetTotalRecords(string tableName) {

            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    command.CommandText = string.Format("select count(*) from [{0}]", quoteName(tableName));
                    // The connection is still closed by the finally block after this return.
                    return (int)command.ExecuteScalar();
                }

            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// where is placed as is after WHERE, so it must be a complete SQL predicate, e.g. Id &gt;
        /// 10, which gives select count(*) from [T] where Id &gt; 10.
        /// </summary>
        public int GetTotalRecordsWhere(string tableName, string where) {
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    command.CommandText = string.Format("select count(*) from [{0}] where {1}", quoteName(tableName), where);
                    return (int)command.ExecuteScalar();
                }

            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Returns one page of rows. Fill(startRecord, maxRecords, dt) runs select * and skips the
        /// first startRecord rows on the client, then keeps at most maxRecords rows. For example,
        /// 100 and 50 yield the 101st to 150th rows. Because the query has no ORDER BY, the rows
        /// come in whatever order the server returns them. The DataTable takes the source table's
        /// name so that InsertRecords can use TableName as its target.
        /// </summary>
        public DataTable GetData(string tableName, int startRecord, int maxRecords) {
            using (var dt = new DataTable()) {
                dt.TableName = tableName;
                var connection = new SqlConnection(ConnectionString);
                try {
                    connection.Open();

                    using (var command = connection.CreateCommand()) {
                        command.CommandText = string.Format("select * from [{0}]", quoteName(tableName));
                        using (var da = new SqlDataAdapter(command)) {
                            da.Fill(startRecord, maxRecords, dt);
                        }
                    }

                }
                finally {
                    connection.Close();
                    connection.Dispose();
                }
                return dt;
            }
        }

        /// <summary>
        /// Pages like GetData but runs select * from [t] where {where}, with where placed as is.
        /// </summary>
        public DataTable GetDataWhere(string tableName, string where, int startRecord, int maxRecords) {
            var dt = new DataTable();
            dt.TableName = tableName;
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                var command = connection.CreateCommand();
                command.CommandText = string.Format("select * from [{0}] where {1}", quoteName(tableName), where);
                var da = new SqlDataAdapter(command);
                da.Fill(startRecord, maxRecords, dt);

            }
            finally {
                connection.Close();
                connection.Dispose();
            }
            return dt;
        }

        /// <summary>
        /// Inserts every row of table into the database table named by table.TableName and returns
        /// the row count reported by SqlDataAdapter.Update. If the target has an identity column,
        /// IDENTITY_INSERT is switched on so the source identity values are kept. A parameterized
        /// INSERT is then built from the target's schema, every row is marked Added so that Update
        /// sends an INSERT for it, and IDENTITY_INSERT is switched off again. All steps share one
        /// open connection because IDENTITY_INSERT is a session setting.
        /// </summary>
        public int InsertRecords(DataTable table) {

            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    // 是否有IDENTITY
                    bool idExists = false;

                    // 查询值
                    command.CommandText = "Select OBJECTPROPERTY(OBJECT_ID(@tableName),'TableHasIdentity')";
                    // The name is passed to OBJECT_ID without brackets, so it is resolved against
                    // the connection's default schema. A null TableName is sent as DBNull.
                    command.Parameters.Add("@tableName", SqlDbType.NVarChar).Value = (object)table.TableName ?? DBNull.Value;
                    // OBJECTPROPERTY returns int 1 for yes, 0 for no and NULL (DBNull here) for an
                    // unknown object; only a boxed int 1 passes the Equals check.
                    var o = command.ExecuteScalar();

                    // 如果有就设置为TRUE
                    if (Equals(o, 1)) {
                        idExists = true;
                    }

                    // 支持IDENTITY字段的插入
                    if (idExists) {
                        command.CommandText = string.Format("SET IDENTITY_INSERT [{0}] ON", quoteName(table.TableName));
                        command.ExecuteNonQuery();
                    }

                    // 插入命令
                    generateInsertCommand(table, command);
                    // 带插入命令的Sql数据适配器                        
                    using (var da = new SqlDataAdapter() { InsertCommand = command }) {
                        // 标志为添加模式
                        foreach (DataRow dr in table.Rows) {
                            // SetAdded requires each row to be in the Unchanged state, which is
                            // the state rows are in after a Fill with default settings; a row in
                            // any other state makes it throw.
                            dr.SetAdded();
                        }
                        // 执行插入满足条件的记录
                        var ret = da.Update(table);

                        // SQL Server allows IDENTITY_INSERT ON for only one table per session at a
                        // time, so it is switched off before the method returns.
                        if (idExists) {
                            command.CommandText = string.Format("SET IDENTITY_INSERT [{0}] OFF", quoteName(table.TableName));
                            command.ExecuteNonQuery();
                        }
                        return ret;
                    }
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        void generateInsertCommand(DataTable table, SqlCommand cmd) {
            // 清除参数
            cmd.Parameters.Clear();
            StringBuilder insertBuilder;
            var valueBuilder = new StringBuilder("VALUES ("); // 值列表
            using (DataTable schemaTable = GetSchemaTable(table.TableName)) {
                insertBuilder = new StringBuilder(string.Format("INSERT INTO [{0}] (", quoteName(table.TableName)));
                var first = true;
                // A column is skipped if it is a rowversion, or if it is read-only and not
                // auto-increment. So a computed column is skipped, while an identity column is
                // kept because InsertRecords supplies its value under IDENTITY_INSERT.
                foreach (DataRow dr in schemaTable.Rows) {
                    // rowversion 和计算字段由服务器生成，不插入
                    if ((bool)dr[SchemaTableOptionalColumn.IsRowVersion] || ((bool)dr[SchemaTableOptionalColumn.IsReadOnly] && !(bool)dr[SchemaTableOptionalColumn.IsAutoIncrement])) {
                        continue;
                    }
                    if (first) {// 第一个字段，不增加逗号
                        first = false;
                    }
                    else {// 之后的字段要增加逗号
                        insertBuilder.Append(", ");
                        valueBuilder.Append(", ");
                    }

                    // 字段名
                    var name = (string)dr[SchemaTableColumn.ColumnName];
                    insertBuilder.Append("[");
                    insertBuilder.Append(quoteName(name));
                    insertBuilder.Append("]");
                    // 值
                    valueBuilder.Append("@p");
                    // Count is read before the Add below, so the placeholder and the parameter
                    // name share the same index: the first column kept gets @p0, the next @p1.
                    valueBuilder.Append(cmd.Parameters.Count);
                    // 创建参数                        
                    var param = new SqlParameter {
                        ParameterName = "@p" + cmd.Parameters.Count, // 参数名称（按序号，字段名可含空格）
                        SourceColumn = name, // 字段名
                        SourceVersion = DataRowVersion.Current, // 数据行的当前数据
                        Direction = ParameterDirection.Input, // 输入参数
                        SqlDbType = (SqlDbType)dr[SchemaTableColumn.ProviderType], // 参数类型
                    };
                    // 将以上参数加入到SqlCommand中
                    cmd.Parameters.Add(param);
                }
            }
            insertBuilder.Append(") "); // 表列表 结束
            valueBuilder.Append(") "); // 值列表 结束

            insertBuilder.Append(valueBuilder);
            cmd.CommandText = insertBuilder.ToString();
        }

        /// <summary>
        /// 分隔符为单独一行的“GO”
        /// </summary>
        /// <param name="script"></param>
        public void ExecuteScript(string script) {
            // Splits on lines that hold only GO, in any case and with optional whitespace;
            // Multiline makes ^ and $ match at each line break. For example, a script "create
            // table a (...)", GO, "create view v ..." yields two batches that are sent one at a
            // time on one connection, which statements such as CREATE VIEW need because they must
            // start a batch. Blank pieces, such as the one after a trailing GO, are skipped. A
            // failing batch throws and leaves the later batches unrun.
            var batches = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    foreach (var t in batches) {
                        if (string.IsNullOrEmpty(t.Trim())) {
                            continue;
                        }
                        command.CommandText = t;
                        command.ExecuteNonQuery();
                    }
                }

            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Runs, in row order, the Script of each scriptTable row whose FileName lies directly in
        /// dir. The comparison is ordinal and exact, so dir Tables\Indexes matches
        /// Tables\Indexes\IX_a.sql but not tables\indexes\IX_a.sql or Tables\Indexes\Sub\x.sql. A
        /// trailing backslash is trimmed first because GetDirectoryName returns the directory
        /// without one.
        /// </summary>
        public void ExecuteScriptsInDirectory(string dir, DataTable scriptTable) {
            dir = dir.TrimEnd(@"\".ToCharArray());
            foreach (DataRow dr in scriptTable.Rows) {
                var file = (string)dr["FileName"];
                if (string.CompareOrdinal(dir, System.IO.Path.GetDirectoryName(file)) == 0) {
                    var script = (string)dr["Script"];
                    ExecuteScript(script);
                }
            }
        }

        public DataTable GenerateScript() {
            return DatabaseScripter.GenerateScript(ConnectionString);
        }

        /// <summary>
        /// Lists every database on the server from master..sysdatabases in name order; the database
        /// in the connection string only decides where the connection is made.
        /// </summary>
        public string[] GetDatabaseList() {
            List<string> list = new List<string>();
            var connection = new SqlConnection(ConnectionString);
            try {
                using (var cmd = new SqlCommand("SELECT [NAME] FROM master..sysdatabases ORDER BY [NAME]", connection)) {
                    connection.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader()) {
                        while (dr.Read()) {
                            list.Add(dr.GetString(0));
                        }
                        dr.Close();
                    }
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }

            return list.ToArray();
        }

        /// <summary>
        /// fkTable is sent to sp_fkeys as the primary-key table. The result therefore lists the
        /// foreign keys in other tables that reference this table, and each one is dropped from its
        /// referencing table.
        /// </summary>
        public void DropForeignKeys(string fkTable) {
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var cmd = connection.CreateCommand()) {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "sp_fkeys";
                    cmd.Parameters.Add("@pktable_name", SqlDbType.NVarChar).Value = fkTable;

                    // The whole result is buffered into a DataTable before any drop, so no reader
                    // is still open on the connection when the ALTER commands run on it.
                    using (var dt = new DataTable()) {
                        using (var da = new SqlDataAdapter(cmd)) {
                            da.Fill(dt);
                        }
                        foreach (DataRow dr in dt.Rows) {
                            using (var command = connection.CreateCommand()) {
                                command.CommandText = string.Format("alter table [{0}] drop constraint [{1}]",
                                    quoteName(dr["FKTABLE_NAME"].ToString()), quoteName(dr["FK_NAME"].ToString()));
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }

            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Returns table plus every table reachable from it through foreign keys in either
        /// direction, in depth-first order with table first. For example, if Order references
        /// Customer and OrderLine references Order, starting at Order gives Order, Customer,
        /// OrderLine.
        /// </summary>
        public List<string> GetRelatedTables(string table) {
            var relatedTables = new List<string>();
            dfs(table, relatedTables);
            return relatedTables;
        }

        /// <summary>
        /// Recursion stops on a name already collected (compared ignoring case), which also ends
        /// cycles and self-references. Parents are visited before children, and each newly visited
        /// table opens two connections, one for each sp_fkeys call.
        /// </summary>
        void dfs(string table, List<string> relatedTables) {

            if (Util.Exists(relatedTables, table)) {
                return;
            }

            relatedTables.Add(table);
            var related = new List<string>();
            related.AddRange(getParentTables(table));
            related.AddRange(getChildTables(table));
            foreach (var p in related) {
                dfs(p, relatedTables);
            }
        }

        /// <summary>
        /// Returns the column metadata of table by opening a reader on select * and calling
        /// GetSchemaTable. It returns null when the name, compared ignoring case, is not among
        /// GetAllUserTables. Each row describes one column, with fields such as ColumnName,
        /// ProviderType, IsReadOnly and IsIdentity, which are read by generateInsertCommand and
        /// GetIdentityColumnName.
        /// </summary>
        public DataTable GetSchemaTable(string table) {
            var allTables = GetAllUserTables();
            if (!Util.Exists(allTables, table)) {
                return null;
            }

            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    command.CommandText = string.Format("select * from [{0}]", quoteName(table));
                    using (var reader = command.ExecuteReader()) {
                        var dt = reader.GetSchemaTable();
                        reader.Close();
                        return dt;
                    }
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        /// <summary>
        /// Filters the column rows on IsIdentity and returns the column name only when exactly one
        /// row matches, otherwise null. A name that GetSchemaTable does not find gives null there,
        /// and this method then throws NullReferenceException.
        /// </summary>
        public string GetIdentityColumnName(string tableName) {
            using (var dt = GetSchemaTable(tableName)) {
                // ReSharper disable once PossibleNullReferenceException
                dt.DefaultView.RowFilter = "IsIdentity = true";
                return dt.DefaultView.Count == 1 ? (string)dt.DefaultView[0]["ColumnName"] : null;
            }
        }

        /// <summary>
        /// Returns the largest value in the identity column as long, or null when the table is
        /// empty. It throws when GetIdentityColumnName finds no single identity column.
        /// Convert.ToInt64 accepts int, smallint, tinyint, bigint and decimal identity values
        /// alike.
        /// </summary>
        public long? GetMaxIdValue(string tableName) {
            var identityColumnName = GetIdentityColumnName(tableName);
            if (identityColumnName == null) {
                throw new Exception("table has no identity column");
            }

            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                object o;
                using (var command = connection.CreateCommand()) {
                    command.CommandText = string.Format("select max([{0}]) from [{1}]", quoteName(identityColumnName), quoteName(tableName));
                    o = command.ExecuteScalar();
                }
                // max over no rows yields one NULL, which ExecuteScalar returns as DBNull; both
                // that and a null result map to null.
                return (o == null || o is DBNull) ? null : (long?)Convert.ToInt64(o);

            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }

        IEnumerable<string> getParentTables(string table) {
            var parents = new List<string>();
            using (var connection = new SqlConnection(ConnectionString)) {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "sp_fkeys";

                    using (var da = new SqlDataAdapter(command)) {
                        command.Parameters.Clear();
                        command.Parameters.Add("@fktable_name", SqlDbType.NVarChar).Value = table;

                        using (var dt = new DataTable()) {
                            da.Fill(dt);
                            foreach (DataRow dr in dt.Rows) {
                                parents.Add((string)dr["PKTABLE_NAME"]);
                            }
                        }
                    }
                }
                return parents;
            }
        }

        IEnumerable<string> getChildTables(String table) {
            var children = new List<string>();
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    command.CommandType = CommandType.StoredProcedure;
                    command.CommandText = "sp_fkeys";

                    var da = new SqlDataAdapter(command);

                    command.Parameters.Clear();
                    command.Parameters.Add("@pktable_name", SqlDbType.NVarChar).Value = table;

                    using (var dt = new DataTable()) {
                        da.Fill(dt);
                        foreach (DataRow dr in dt.Rows) {
                            children.Add((string)dr["FKTABLE_NAME"]);
                        }
                    }
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }
            return children;
        }

        /// <summary>
        /// Removes all rows with DELETE rather than TRUNCATE, so it also works on tables that
        /// foreign keys reference, as long as no referencing rows remain or the constraints are
        /// turned off. Triggers fire unless they are disabled, and the identity seed is not reset.
        /// </summary>
        public void DeleteRecords(string table) {
            var connection = new SqlConnection(ConnectionString);
            try {
                connection.Open();

                using (var command = connection.CreateCommand()) {
                    command.CommandText = string.Format(@"delete from [{0}]", quoteName(table));
                    command.ExecuteNonQuery();
                }
            }
            finally {
                connection.Close();
                connection.Dispose();
            }
        }
    }
}
