/*
 * Tests the Core library directly against real databases made through Env. It covers structure
 * scripting replayed with StructureHelper, the failure on a listed table that has no script, and
 * the related-table, database-list and schema lookups. It also checks how a Profile picks its
 * credential and local connection string.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Core;
using Xunit;

namespace QuadeTia.SQLSynchronizer.Tests
{
    /// <summary>
    /// Core's structure scripting and the calls the client doesn't make, and the rules the jobs rest on.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Adds a table with a unique key and a foreign key to Child, plus one view, one procedure,
        /// one function and one trigger, so every script folder gets at least one file; Note has no
        /// primary key.
        /// </summary>
        const string programmability = @"
CREATE TABLE [Note] ([Id] int NOT NULL, [ChildId] int NULL, [Code] nchar(4) NOT NULL)
GO
ALTER TABLE [Note] ADD CONSTRAINT [UQ_Note_Code] UNIQUE ([Code])
GO
ALTER TABLE [Note] ADD CONSTRAINT [FK_Note_Child] FOREIGN KEY ([ChildId]) REFERENCES [Child] ([Id])
GO
CREATE VIEW [ParentNames] AS SELECT [Name] FROM [Parent]
GO
CREATE PROCEDURE [CountParents] AS SELECT COUNT(*) FROM [Parent]
GO
CREATE FUNCTION [Twice] (@x int) RETURNS int AS BEGIN RETURN @x * 2 END
GO
CREATE TRIGGER [ParentInserted] ON [Parent] AFTER INSERT AS SELECT 1
GO";

        static string database(string name)
        {
            // Each name gives a fresh database for this run, since Env stamps names with the run's
            // time.
            return Env.NewProject(name).LocalConnectionString;
        }

        static string[] scripts(string connectionString)
        {
            // Each script becomes FileName:Script and the list is sorted, so two databases compare
            // equal whatever order their rows come in.
            return new DbOperator(connectionString).GenerateScript().Rows.Cast<DataRow>()
                .Select(r => r["FileName"] + ":" + r["Script"]).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void WholeDatabaseScriptBuildsTheSameDatabaseElsewhere()
        {
            var source = database("scriptsource");
            var target = database("scripttarget");
            Env.Script(source, Env.ParentChild + programmability);
            // The target starts with its own Parent and Child plus an Extra table, which the
            // whole-database update is expected to remove.
            Env.Script(target, Env.ParentChild + "\nCREATE TABLE [Extra] ([Id] int NOT NULL)");
            var tables = new[] { "Child", "Note", "Parent" };

            using (var scriptTable = new DbOperator(source).GenerateScript())
            {
                // true is the whole-database flag; the test then expects the target to hold
                // exactly the three listed tables.
                new StructureHelper(target, scriptTable, true, tables).UpdateTargetDB();
            }

            Assert.Equal(scripts(source), scripts(target));
            Assert.Equal(tables, new DbOperator(target).GetAllUserTables());
            var files = scripts(target).Select(s => s.Substring(0, s.IndexOf(':'))).ToArray();
            // Expected names use '/', which matches Path.Combine where that is the directory
            // separator.
            foreach (var file in new[] { "Tables/Note.sql", "Tables/PrimaryKeys/PK_Parent.sql", "Tables/UniqueKeys/UQ_Note_Code.sql", "Tables/ForeignKeys/FK_Note_Child.sql", "Views/ParentNames.sql",
                "Programmability/StoredProcedures/CountParents.sql", "Programmability/Functions/Twice.sql", "Programmability/Triggers/ParentInserted.sql" })
            {
                Assert.Contains(file, files);
            }
        }

        [Fact]
        public void StructureUpdateStopsOnAListedTableWithoutScript()
        {
            var source = database("noscript");
            Env.Script(source, Env.ParentChild);

            // Missing has no script in the generated table, and the update is expected to throw
            // with the missing file name, Tables/Missing.sql joined by Path.Combine, as its
            // message.
            var error = Assert.Throws<Exception>(() => new StructureHelper(source, new DbOperator(source).GenerateScript(), false, new[] { "Parent", "Missing" }).UpdateTargetDB());

            Assert.Equal(Path.Combine("Tables", "Missing.sql"), error.Message);
        }

        [Fact]
        public void RelatedTablesDatabasesAndSchemaComparison()
        {
            var source = database("related");
            Env.Script(source, Env.ParentChild + programmability);
            var db = new DbOperator(source);

            // Child links to Parent through its own foreign key and to Note through Note's key, so
            // all three count as related; the result is sorted because its order is not relied on.
            Assert.Equal(new[] { "Child", "Note", "Parent" }, db.GetRelatedTables("Child").OrderBy(t => t));
            // NewProject with the same name yields the same database name within a run, so this
            // checks that the list includes this test's local database.
            Assert.Contains(Env.NewProject("related").LocalServerConnectedDbName, db.GetDatabaseList());
            var copy = database("relatedcopy");
            Env.Script(copy, Env.ParentChild);
            Assert.True(Util.CompareSchemaTable(db.GetSchemaTable("Parent"), new DbOperator(copy).GetSchemaTable("Parent")));
            Assert.False(Util.CompareSchemaTable(db.GetSchemaTable("Parent"), db.GetSchemaTable("Child")));
        }

        [Fact]
        public void ProfileBuildsCredentialAndLocalConnectionForEachChoice()
        {
            var profile = new Profile
            {
                LocalDbServerName = @".\SQLEXPRESS",
                LocalServerConnectedDbName = "Shop",
                LocalIndependentMDFfileName = @"C:\Data\Shop.mdf",
                FTPInstallSettings = new FTPProxyInstallSettings { UserName = "ftp", Password = "f" },
                ManualInstallSettings = new ManualProxyInstallSettings { UserName = "manual", PassWord = "m" }
            };

            profile.InstallChoice = InstallChoiceType.FtpInstallation;
            Assert.Equal("ftp:f", profile.WebServiceCredential.UserName + ":" + profile.WebServiceCredential.Password);
            profile.InstallChoice = InstallChoiceType.ManualProxyInstallation;
            Assert.Equal("manual:m", profile.WebServiceCredential.UserName + ":" + profile.WebServiceCredential.Password);

            profile.DataBaseType = LocalDbType.FullBlownSqlServerTargetDb;
            Assert.Equal(@"Data Source=.\SQLEXPRESS;Initial Catalog=Shop;Integrated Security=True", profile.LocalConnectionString);
            profile.DataBaseType = LocalDbType.SqlExpressMdfFileTargetDb;
            Assert.Equal(@"Data Source=.\SQLEXPRESS;AttachDbFilename=""C:\Data\Shop.mdf"";Integrated Security=True;User Instance=True", profile.LocalConnectionString);
        }
    }
}
