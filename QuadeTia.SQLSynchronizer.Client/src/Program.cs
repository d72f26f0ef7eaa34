/*
 * Runs the client from the command line. It points the settings at the project file, loads the
 * profile, prepares the data folder and style sheets, then dispatches on the command. publish
 * writes the web service with the profile's credential, saveas copies the profile to a new file,
 * and upload or download runs a Synchronizer to its end. Exit code 0 means success, 1 a failed
 * open or sync, and 2 a usage error.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuadeTia.SQLSynchronizer.Client.Core;
using QuadeTia.SQLSynchronizer.Client.Core.DataUpdaters;
using QuadeTia.SQLSynchronizer.Client.Core.ProfileType;
using QuadeTia.SQLSynchronizer.Client.Core.StructureUpdaters;
using QuadeTia.SQLSynchronizer.Client.DAL;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client
{
    static class Program
    {
        /// <summary>
        /// Printed to standard error for any command line that Main or synchronize cannot match.
        /// </summary>
        const string usage = @"Usage:
  QuadeTiaSQLSynchronizerClient.exe <project file> publish
  QuadeTiaSQLSynchronizerClient.exe <project file> saveas <file>
  QuadeTiaSQLSynchronizerClient.exe <project file> upload|download whole|tables|newdata <table> [<table> ...]";

        [STAThread]
        static int Main(string[] args)
        {
            // Both a project file and a command are required before anything is read.
            if (args.Length < 2)
            {
                Console.Error.WriteLine(usage);
                return 2;
            }

            // Set before Profile.Current is read; the path is made absolute against the current
            // directory.
            Properties.Settings.Default.CurrentProfileFilePath = Path.GetFullPath(args[0]);
            var profile = Profile.Current;
            if (profile == null)
            {
                Console.Error.WriteLine("Cannot open the project {0}", args[0]);
                return 1;
            }

            // The data folder holds the report, the log and the publish folder, as an installer would leave it.
            Directory.CreateDirectory(DAL.Constants.AppDataFolderLocation);
            // Both style sheets are put in place before any command, so a saved profile or a
            // new-data report can refer to them.
            copyStyleSheet(DAL.Constants.newDataOnlyReportStyleSheetFileName);
            copyStyleSheet(DAL.Constants.profilePrintStyleSheetFileName);

            // Argument counts are exact: publish takes no extra words and saveas takes one file;
            // anything else falls through to the usage message.
            if (args[1] == "publish" && args.Length == 2)
            {
                WebServicePublisher.Publish(LocalResourcePath.localAsmxPath, LocalResourcePath.localDllFolder, profile.WebServiceCredential.UserName, profile.WebServiceCredential.Password);
                return 0;
            }
            if (args[1] == "saveas" && args.Length == 3)
            {
                Profile.SaveProfile(profile, args[2]);
                return 0;
            }
            if ((args[1] == "upload" || args[1] == "download") && args.Length > 3)
            {
                // Everything after the option is a table list, e.g. "p.xml upload newdata Item
                // Other" gives upload true, option newdata and tables Item, Other.
                return synchronize(args[1] == "upload", args[2], args.Skip(3).ToArray());
            }
            Console.Error.WriteLine(usage);
            return 2;
        }

        /// <summary>
        /// Copies the file of the same name from the program folder only when the target is
        /// missing, so an existing copy is left untouched.
        /// </summary>
        static void copyStyleSheet(string path)
        {
            if (!File.Exists(path))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(path)), path);
            }
        }

        static int synchronize(bool upload, string option, string[] tables)
        {
            var local = Profile.Current.LocalConnectionString;
            var remote = Profile.Current.RemoteConnString;
            IStructureUpdater structureUpdater = null;
            DataUpdater dataUpdater;
            // newdata copies rows only and leaves the structure updater null; whole and tables
            // also rebuild structure, with updateWholeDB true only for whole.
            if (option == "newdata")
            {
                dataUpdater = upload ? (DataUpdater)new NewDataOnlyLocalToRemoteDataUpdater(local, remote, tables) : new NewDataOnlyRemoteToLocalDataUpdater(local, remote, tables);
            }
            else if (option == "whole" || option == "tables")
            {
                var updateWholeDB = option == "whole";
                structureUpdater = upload ? (IStructureUpdater)new LocalToRemoteStructureUpdater(local, remote, updateWholeDB, tables) : new RemoteToLocalStructureUpdater(local, remote, updateWholeDB, tables);
                dataUpdater = upload ? (DataUpdater)new LocalToRemoteDataUpdater(local, remote, tables) : new RemoteToLocalDataUpdater(local, remote, tables);
            }
            else
            {
                Console.Error.WriteLine(usage);
                return 2;
            }

            var result = new SyncResult { Action = upload ? "upload" : "download", Option = option, Selections = string.Join(", ", tables) };
            var synchronizer = new Synchronizer(structureUpdater, dataUpdater, result);
            // Main blocks until the Stopped handler sets this event, whether Stopped fires inside
            // Start or later.
            var stopped = new ManualResetEvent(false);
            string lastMessage = null;
            synchronizer.Message += (sender, e) => Console.WriteLine(lastMessage = e.Message);
            synchronizer.DataUpdaterProgressChanged += (sender, e) => Console.WriteLine("{0}%", e.ProgressPercentage);
            synchronizer.Stopped += (sender, e) => stopped.Set();
            synchronizer.Start();
            stopped.WaitOne();

            if (option == "newdata")
            {
                ReportHelper.SaveReport(result);
                foreach (var tableResult in result.TableResults)
                {
                    Console.WriteLine("{0}: {1} rows", tableResult.TableName, tableResult.NumberOfRowsUpdated);
                }
            }
            // Success is judged only from the text of the last message; any other ending,
            // including an error message, gives exit code 1.
            return lastMessage == "All done!" ? 0 : 1;
        }
    }
}
