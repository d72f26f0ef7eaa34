/*
 * Rebuilds the structure of a target database from a script table whose rows pair a relative
 * FileName, such as Tables\X.sql, with its Script text; Rows.Find requires FileName to be the
 * table's primary key. UpdateTargetDB is the entry point and fixes the order. Foreign keys are
 * dropped from every target table first, so that tables can be dropped or recreated. In
 * whole-database mode, unselected target tables are dropped next. Then the selected tables and
 * views are created, then keys, indexes and finally foreign keys are added, and in whole-database
 * mode programmability objects come last.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace QuadeTia.SQLSynchronizer.Core {
    public class StructureHelper {

        private string TargetConnectionString { get; set; }
        private readonly bool _updateWholeDB;
        private readonly string[] _selectedSourceTables;
        private readonly DataTable _scriptTable;

        public StructureHelper(string targetConnectionString, DataTable scriptTable, bool updateWholeDB, String[] selectedSourceTables) {
            TargetConnectionString = targetConnectionString;
            _scriptTable = scriptTable;
            _updateWholeDB = updateWholeDB;
            _selectedSourceTables = selectedSourceTables;
        }

        /// <summary>
        /// Each selected name needs a script at Tables\name.sql; a missing one throws with that
        /// path as the message, after the earlier tables have already been created.
        /// </summary>
        private void createTables() {
            foreach (var tb in _selectedSourceTables) {
                var file = Path.Combine("Tables", tb + ".sql");
                var dr = this._scriptTable.Rows.Find(file);
                if (dr == null) {
                    throw new Exception(file);
                }
                var script = (string)dr["Script"];
                var op = new DbOperator(TargetConnectionString);
                op.ExecuteScript(script);
            }
        }

        /// <summary>
        /// Foreign keys are applied last so the primary and unique keys they reference already
        /// exist.
        /// </summary>
        private void completeTableStructures() {
            var op = new DbOperator(TargetConnectionString);

            var dir = Path.Combine("Tables", "Constraints");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Tables", "Indexes");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Tables", "PrimaryKeys");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Tables", "UniqueKeys");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Tables", "ForeignKeys");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);
        }

        private void createViews() {
            var op = new DbOperator(TargetConnectionString);
            op.ExecuteScriptsInDirectory("Views", this._scriptTable);
        }

        /// <summary>
        /// Defaults, rules and types come before functions and stored procedures, which may use
        /// them, and triggers run last, after the procedures.
        /// </summary>
        private void createProgrammabilityObjects() {
            var op = new DbOperator(TargetConnectionString);

            var dir = Path.Combine("Programmability", "Defaults");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Programmability", "Rules");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Programmability", "Types");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Programmability", "Functions");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Programmability", "StoredProcedures");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);

            dir = Path.Combine("Programmability", "Triggers");
            op.ExecuteScriptsInDirectory(dir, this._scriptTable);
        }

        private void dropAllForeignKeys() {
            var op = new DbOperator(TargetConnectionString);
            var tables = op.GetAllUserTables();
            foreach (var table in tables) {
                op.DropForeignKeys(table);
            }
        }

        /// <summary>
        /// Drops every target table whose name, compared ignoring case, is not in the selection.
        /// The names are unqualified, so each drop resolves through the connection's default
        /// schema.
        /// </summary>
        private void dropTablesMissing() {
            var op = new DbOperator(TargetConnectionString);
            var tables = op.GetAllUserTables();
            foreach (var table in tables) {
                if (!exists(this._selectedSourceTables, table)) {
                    var sql = string.Format("drop table [{0}]", table.Replace("]", "]]"));
                    op.ExecuteScript(sql);
                }
            }
        }

        private static bool exists(IEnumerable<string> arr, string str) {
            foreach (var a in arr) {
                if (string.Compare(a, str, StringComparison.OrdinalIgnoreCase) == 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// No transaction covers these steps, so a failure partway leaves the foreign keys dropped
        /// and only some objects created.
        /// </summary>
        public void UpdateTargetDB() {
            this.dropAllForeignKeys();

            if (this._updateWholeDB) {
                this.dropTablesMissing();
            }

            this.createTables();
            this.createViews();
            this.completeTableStructures();

            if (this._updateWholeDB) {
                this.createProgrammabilityObjects();
            }
        }


    }
}
