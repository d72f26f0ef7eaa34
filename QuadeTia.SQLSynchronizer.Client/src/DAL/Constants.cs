/*
 * Holds fixed links, the default SQL Server instance name, and file paths that are derived at type
 * initialization from the assembly's product name and version. Static fields initialize in textual
 * order, so each derived path relies on the fields declared above it.
 */
using System;

namespace QuadeTia.SQLSynchronizer.Client.DAL
{
    internal static class Constants
    {
        public const string productInfoUrl = "http://www.vendor.example/Products/SQL-Synchronizer-for-Remote-Connection-Restricted-Hosting-6";
        public const string documentationUrl = "http://www.vendor.example/docs/SQL-Synchronizer-for-Remote-Connection-Restricted-Hosting/Introduction-72";
        public const string helpDeskUrl = "http://www.vendor.example/HelpDesk";
        public const string ProductHomePage = "http://www.vendor.example";
        public const string SQLServerInstanceName = "MSSQLSERVER";
        /// <summary>
        /// productId must stay above ApplicationDataFolderExtension, and both must stay above
        /// AppDataFolderLocation. If moved below, they would still be null when those paths are
        /// formatted, and the product name would drop out of the path.
        /// </summary>
        readonly private static string productId = AssemblyInfo.Product;
        readonly private static string ApplicationDataFolderExtension = String.Format("\\QuadeTia\\{0}", productId);
        /// <summary>
        /// Gives something like "C:\Users\x\AppData\Roaming\QuadeTia\&lt;product&gt;"; the report
        /// and style sheet file names below are all placed inside it.
        /// </summary>
        public static readonly string AppDataFolderLocation = String.Format("{0}{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ApplicationDataFolderExtension);
        /// <summary>
        /// The running assembly's version is appended as a query value, so the update check sends
        /// the version that is actually installed.
        /// </summary>
        public static readonly string CheckForUpdateUrl = String.Format("http://www.vendor.example/Products/Check4Update?productKey=SQLSync4RemoteRestrictHost&version={0}", AssemblyInfo.Version);
        /// <summary>
        /// These file names must stay below AppDataFolderLocation, which they read during
        /// initialization.
        /// </summary>
        public static readonly string newDataOnlyReportFileName = string.Format("{0}\\syncRepport.xml", AppDataFolderLocation);
        public static readonly string newDataOnlyReportStyleSheetFileName = string.Format(@"{0}\report-style-newDataOnlySyncResult.xslt", AppDataFolderLocation);
        public static readonly string profilePrintStyleSheetFileName = String.Format(@"{0}\report-style-Profile.xslt", AppDataFolderLocation);
        /// <summary>
        /// documentationUrl has no trailing slash, so the page name is appended after a "/".
        /// </summary>
        public static readonly string profileEditorHelpUrl = String.Format("{0}/ProfileEditor.aspx", documentationUrl);
    }
}
