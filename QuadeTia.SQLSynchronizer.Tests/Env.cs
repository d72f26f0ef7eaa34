/*
 * Test helpers that build Profile objects whose local and remote database names carry a per-run
 * stamp and save them as project files. Run starts the client program under mono as a separate
 * process. Publish runs the publish command only while no publish has succeeded yet. Other helpers
 * run scripts, insert rows and read rows back as sorted text for comparison. Test parallelization
 * is off for the assembly, so the static published flag and the client's shared files are never
 * used by two tests at once.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadeTia.SQLSynchronizer.Tests
{
    /// <summary>
    /// Projects and databases on the services that .ci/run starts: the SQL Server stand-in on
    /// localhost,14330 (local side through Kerberos, remote side through a SQL login) and the
    /// web host on 127.0.0.1:8080 serving the client's publish folder.
    /// </summary>
    static class Env
    {
        /// <summary>
        /// Time of day to the millisecond, taken once, so names repeat within one run, e.g. upwhole
        /// with stamp 143005123 gives database upwhole143005123_local.
        /// </summary>
        static readonly string run = DateTime.Now.ToString("HHmmssfff");
        static readonly string clientExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuadeTiaSQLSynchronizerClient.exe");
        static bool published;

        /// <summary>
        /// RecordChunkSize 2 forces any table with more than two rows through several chunks; the
        /// manual install choice makes ManualInstallSettings supply the credential, and password
        /// lets a test build a project that the published service refuses.
        /// </summary>
        public static Profile NewProject(string name, string password = "secret")
        {
            return new Profile
            {
                Name = name,
                LocalDbServerName = "localhost,14330",
                DataBaseType = LocalDbType.FullBlownSqlServerTargetDb,
                LocalServerConnectedDbName = name + run + "_local",
                RemoteConnString = string.Format("Data Source=127.0.0.1,14330;Initial Catalog={0}{1}_remote;User ID=sa;Password=sa", name, run),
                RemoteWebSiteRootUrl = "http://127.0.0.1:8080/",
                RecordChunkSize = 2,
                InstallChoice = InstallChoiceType.ManualProxyInstallation,
                ManualInstallSettings = new ManualProxyInstallSettings { UserName = "sync", PassWord = password }
            };
        }

        public static string Save(Profile profile)
        {
            var file = Path.Combine(Path.GetTempPath(), profile.Name + run + ".xml");
            Profile.SaveProfile(profile, file);
            return file;
        }

        /// <summary>
        /// Runs the client's start on the project; sync commands publish the service first, once.
        /// </summary>
        public static string Run(Profile profile, int expectedExitCode, params string[] args)
        {
            // Sync commands need the service, so it is published first; publish and saveas skip
            // this step.
            if (args[0] != "publish" && args[0] != "saveas")
            {
                Publish();
            }
            var info = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" {2}", clientExe, Save(profile), string.Join(" ", args)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // The captured standard output is the assertion message, so a wrong exit code
                // shows what the client printed.
                Assert.True(expectedExitCode == process.ExitCode, output);
                if (args[0] == "publish")
                {
                    // After a publish, the WSDL is polled until the host serves the new page, and
                    // only then is the service marked as published.
                    waitForService(profile.WebServiceUrl + "?WSDL");
                    published = true;
                }
                return output;
            }
        }

        public static void Publish()
        {
            if (!published)
            {
                Run(NewProject("publish"), 0, "publish");
            }
        }

        static void waitForService(string url)
        {
            // Makes up to 61 attempts one second apart, with i running from 0 to 60; the 61st
            // failure is rethrown.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadString(url);
                        return;
                    }
                }
                catch (WebException)
                {
                    if (i == 60) throw;
                    Thread.Sleep(1000);
                }
            }
        }

        public static void Script(string connectionString, string script)
        {
            new DbOperator(connectionString).ExecuteScript(script);
        }

        public static void Insert(string connectionString, string table, params object[][] rows)
        {
            var db = new DbOperator(connectionString);
            // The 1=0 filter returns no rows but keeps the table's columns, so rows can be added
            // by position in column order.
            using (var dt = db.GetDataWhere(table, "1=0", 0, 0))
            {
                foreach (var row in rows)
                {
                    dt.Rows.Add(row);
                }
                dt.AcceptChanges();
                db.InsertRecords(dt);
            }
        }

        /// <summary>
        /// A table's rows as text, in key order, with its column names first.
        /// </summary>
        public static string[] Rows(string connectionString, string table)
        {
            using (var dt = new DbOperator(connectionString).GetData(table, 0, 0))
            {
                var columns = string.Join("|", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // Rows are sorted by their joined text, so e.g. 10 sorts before 2; both sides of a
                // comparison sort the same way.
                var rows = dt.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).OrderBy(r => r);
                return new[] { columns }.Concat(rows).ToArray();
            }
        }

        /// <summary>
        /// Two tables with identity keys and a foreign key from Child to Parent; Child's [Created
        /// On] column has a name with a space, which scripts must bracket.
        /// </summary>
        public const string ParentChild = @"
CREATE TABLE [Parent] ([Id] int IDENTITY(1,1) NOT NULL, [Name] nvarchar(50) NULL)
GO
ALTER TABLE [Parent] ADD CONSTRAINT [PK_Parent] PRIMARY KEY ([Id])
GO
CREATE TABLE [Child] ([Id] int IDENTITY(1,1) NOT NULL, [ParentId] int NOT NULL, [Amount] decimal(10,2) NULL, [Created On] datetime NULL)
GO
ALTER TABLE [Child] ADD CONSTRAINT [PK_Child] PRIMARY KEY ([Id])
GO
ALTER TABLE [Child] ADD CONSTRAINT [FK_Child_Parent] FOREIGN KEY ([ParentId]) REFERENCES [Parent] ([Id])
GO";
    }
}
