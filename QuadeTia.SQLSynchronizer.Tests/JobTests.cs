/*
 * Runs each command of the client end to end. A test makes a project with fresh local and remote
 * databases, seeds them through Env, starts the client as a process, then compares table contents,
 * printed output and the new-data report. One test instead drives a RemoteToLocalDataUpdater in
 * this process to change the remote table while a download runs. The chunk size of 2 from Env
 * makes most transfers span several chunks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Client.DAL;
using QuadeTia.SQLSynchronizer.Client.Properties;
using Constants = QuadeTia.SQLSynchronizer.Client.DAL.Constants;
using QuadeTia.SQLSynchronizer.Client.SqlSync;
using QuadeTia.SQLSynchronizer.Core;
using Xunit;

namespace QuadeTia.SQLSynchronizer.Tests
{
    /// <summary>
    /// Each job of the client's start, run as the user runs it, on a project file.
    /// </summary>
    public class JobTests
    {
        const string table = @"CREATE TABLE [Item] ([Id] int IDENTITY(1,1) NOT NULL, [Name] nvarchar(max) NULL, [Flag] bit NULL)";
        const string otherTable = @"CREATE TABLE [Other] ([Id] bigint IDENTITY(1,1) NOT NULL, [Code] varchar(10) NULL)";

        static object[][] items(int from, int to)
        {
            // Builds rows from from through to, inclusive, with Flag true on even ids; e.g.
            // items(4, 8) gives five rows with ids 4 to 8.
            return Enumerable.Range(from, to - from + 1).Select(i => new object[] { i, "item " + i, i % 2 == 0 }).ToArray();
        }

        [Fact]
        public void UploadWholeDatabaseCopiesStructureAndRowsAndDropsUnlistedTables()
        {
            var project = Env.NewProject("upwhole");
            Env.Script(project.LocalConnectionString, Env.ParentChild);
            Env.Insert(project.LocalConnectionString, "Parent", new object[] { 1, "a" }, new object[] { 2, "b" }, new object[] { 3, null });
            Env.Insert(project.LocalConnectionString, "Child", new object[] { 1, 1, 2.5m, new DateTime(2020, 1, 2) }, new object[] { 2, 3, null, null });
            // Old exists only remotely and is not listed, so the whole-database upload is expected
            // to drop it.
            Env.Script(project.RemoteConnString, "CREATE TABLE [Old] ([Id] int NOT NULL)");

            // The output must end with the success message that the exit code depends on.
            Assert.EndsWith("All done!\n", Env.Run(project, 0, "upload", "whole", "Parent", "Child"));

            var remote = new DbOperator(project.RemoteConnString);
            Assert.Equal(new[] { "Child", "Parent" }, remote.GetAllUserTables());
            Assert.Equal(Env.Rows(project.LocalConnectionString, "Parent"), Env.Rows(project.RemoteConnString, "Parent"));
            Assert.Equal(Env.Rows(project.LocalConnectionString, "Child"), Env.Rows(project.RemoteConnString, "Child"));
            // The identity column and the Child to Parent key must survive the upload, not just
            // the rows.
            Assert.Equal("Id", remote.GetIdentityColumnName("Parent"));
            Assert.Equal(new[] { "Child", "Parent" }, remote.GetRelatedTables("Child").OrderBy(t => t));
        }

        [Fact]
        public void UploadNewDataOnlyCopiesLocalRowsAboveTheRemoteMaximum()
        {
            var project = Env.NewProject("upnew");
            foreach (var db in new[] { project.LocalConnectionString, project.RemoteConnString })
            {
                Env.Script(db, table + "\nGO\n" + otherTable);
                Env.Insert(db, "Item", items(1, 3));
            }
            // Local Item ends with ids 1 to 8 and remote Item with 1 to 3, so the rows above the
            // remote maximum of 3 are ids 4 to 8, five rows; remote Other is empty, so both of its
            // local rows are copied.
            Env.Insert(project.LocalConnectionString, "Item", items(4, 8));
            Env.Insert(project.LocalConnectionString, "Other", new object[] { 1L, "x" }, new object[] { 2L, null });

            // The old report is removed so that assertReport reads only the one this run writes.
            File.Delete(Constants.newDataOnlyReportFileName);

            var output = Env.Run(project, 0, "upload", "newdata", "Item", "Other");

            Assert.Contains("Item: 5 rows", output);
            Assert.Contains("Other: 2 rows", output);
            Assert.Equal(Env.Rows(project.LocalConnectionString, "Item"), Env.Rows(project.RemoteConnString, "Item"));
            Assert.Equal(Env.Rows(project.LocalConnectionString, "Other"), Env.Rows(project.RemoteConnString, "Other"));
            assertReport("upload", "Item, Other", "Item", 5, "Other", 2);
        }

        [Fact]
        public void DownloadSelectedTablesReplacesThemAndKeepsOtherLocalTables()
        {
            var project = Env.NewProject("downtables");
            Env.Script(project.RemoteConnString, table);
            Env.Insert(project.RemoteConnString, "Item", items(1, 5));
            // Local Item has a different shape, Id and Old, and must be replaced by the remote
            // definition; Other is not listed and must keep its row.
            Env.Script(project.LocalConnectionString, "CREATE TABLE [Item] ([Id] int NOT NULL, [Old] int NULL)\nGO\n" + otherTable);
            Env.Insert(project.LocalConnectionString, "Other", new object[] { 7L, "kept" });

            Env.Run(project, 0, "download", "tables", "Item");

            Assert.Equal(Env.Rows(project.RemoteConnString, "Item"), Env.Rows(project.LocalConnectionString, "Item"));
            Assert.Equal(new[] { "Id|Code", "7|kept" }, Env.Rows(project.LocalConnectionString, "Other"));
        }

        [Fact]
        public void DownloadEndsWhenTheRemoteTableShrinksDuringIt()
        {
            var project = Env.NewProject("shrink");
            Env.Script(project.RemoteConnString, table);
            Env.Script(project.LocalConnectionString, table);
            Env.Insert(project.RemoteConnString, "Item", items(1, 6));
            Env.Publish();
            Settings.Default.CurrentProfileFilePath = Env.Save(project);
            // The updater is driven in this process, so the settings point at a saved copy of the
            // project and the service is published first.
            var updater = new RemoteToLocalDataUpdater(project.LocalConnectionString, project.RemoteConnString, new[] { "Item" });
            // Each progress report empties the remote table; the expected result holds only ids 1
            // and 2, the first chunk of two.
            updater.ProgressChanged += (sender, e) => Env.Script(project.RemoteConnString, "DELETE FROM [Item]");

            // The update must finish within 30 seconds once the table it reads has shrunk.
            Assert.True(Task.Run(() => updater.Update()).Wait(TimeSpan.FromSeconds(30)));

            Assert.Equal(new[] { "Id|Name|Flag", "1|item 1|False", "2|item 2|True" }, Env.Rows(project.LocalConnectionString, "Item"));
        }

        [Fact]
        public void DownloadNewDataOnlyCopiesRemoteRowsAboveTheLocalMaximum()
        {
            var project = Env.NewProject("downnew");
            Env.Script(project.RemoteConnString, table);
            Env.Script(project.LocalConnectionString, table);
            Env.Insert(project.RemoteConnString, "Item", items(1, 6));
            // Remote has ids 1 to 6 and local has 1 to 2, so the rows above the local maximum of 2
            // are ids 3 to 6, four rows.
            Env.Insert(project.LocalConnectionString, "Item", items(1, 2));
            File.Delete(Constants.newDataOnlyReportFileName);

            Assert.Contains("Item: 4 rows", Env.Run(project, 0, "download", "newdata", "Item"));

            Assert.Equal(Env.Rows(project.RemoteConnString, "Item"), Env.Rows(project.LocalConnectionString, "Item"));
            assertReport("download", "Item", "Item", 4);
        }

        static void assertReport(string action, string selections, params object[] tableResults)
        {
            // The report is XML whose root holds Action, Option, Selections and one TableResults
            // child per table; the pairs are compared as a flat name, count, name, count sequence.
            var report = XDocument.Load(Constants.newDataOnlyReportFileName).Root;
            Assert.Equal(action, (string)report.Element("Action"));
            Assert.Equal("newdata", (string)report.Element("Option"));
            Assert.Equal(selections, (string)report.Element("Selections"));
            var results = report.Element("TableResults").Elements().SelectMany(r => new object[] { (string)r.Element("TableName"), (int)r.Element("NumberOfRowsUpdated") });
            Assert.Equal(tableResults, results);
        }

        [Fact]
        public void PublishedServiceAnswersAndRefusesAnotherPassword()
        {
            // The name publish gives the same remote database that the shared publish step uses,
            // and this run publishes again with the default password.
            var project = Env.NewProject("publish");
            Env.Script(project.RemoteConnString, table);
            Env.Insert(project.RemoteConnString, "Item", items(1, 3));

            Env.Run(project, 0, "publish");

            // Publishing also copies the Core assembly beside the service page.
            Assert.True(File.Exists(Path.Combine(LocalResourcePath.localDllFolder, "QuadeTia.SQLSynchronizer.Core.dll")));
            using (var service = new SqlSyncService { Url = project.WebServiceUrl })
            {
                Assert.Equal(3, service.GetTotalRecords(project.RemoteConnString, "Item", "sync", "secret"));
                // A password other than the published one must be refused with a SOAP fault.
                Assert.Throws<SoapException>(() => service.GetTotalRecords(project.RemoteConnString, "Item", "sync", "other"));
            }
        }

        [Fact]
        public void SaveAsWritesAProjectThatOpensAgain()
        {
            var project = Env.NewProject("saveas");
            var file = Path.Combine(Path.GetTempPath(), "saved-project.xml");

            Env.Run(project, 0, "saveas", file);

            // The saved file refers to the profile print style sheet, which Main copies into
            // place.
            Assert.Contains("<?xml-stylesheet type=\"text/xsl\" href=\"" + Constants.profilePrintStyleSheetFileName, File.ReadAllText(file));
            Assert.True(File.Exists(Constants.profilePrintStyleSheetFileName));
            var saved = Profile.GetProfile(file);
            Assert.Equal(project.LocalConnectionString, saved.LocalConnectionString);
            Assert.Equal(project.RemoteConnString, saved.RemoteConnString);
            Assert.Equal(project.WebServiceUrl, saved.WebServiceUrl);
            Assert.Equal(project.RecordChunkSize, saved.RecordChunkSize);
            // The password comes back through WebServiceCredential after the save and reload.
            Assert.Equal("secret", saved.WebServiceCredential.Password);
        }

        [Fact]
        public void SyncWithWrongServicePasswordStopsWithTheMessageAndLogsIt()
        {
            // The service was published with the default password, so this project's credential is
            // refused.
            var project = Env.NewProject("wrongpassword", "wrong");
            Env.Script(project.RemoteConnString, table);
            var log = Path.Combine(Constants.AppDataFolderLocation, "exceptions.txt");
            // Only text appended after this length is checked, so older log entries cannot satisfy
            // the assertion.
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;

            var output = Env.Run(project, 1, "download", "whole", "Item");

            // The fault is printed right after the structure step's message, and the exit code is
            // 1 because the last message is not the success text.
            Assert.Contains("Updating structur...\nSystem.Web.Services.Protocols.SoapException", output);
            Assert.Contains("Invalid user name or password.", output);
            Assert.Contains("Invalid user name or password.", File.ReadAllText(log).Substring(logged));

            // With a local Item in place, the new-data download is also expected to fail on the
            // credential.
            Env.Script(project.LocalConnectionString, table);
            Assert.Contains("Invalid user name or password.", Env.Run(project, 1, "download", "newdata", "Item"));
        }
    }
}
