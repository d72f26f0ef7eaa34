using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using QuadeTia.SQLSynchronizer.Client.DAL;


namespace QuadeTia.SQLSynchronizer.Client.Core.ProfileType
{
    [Serializable]
    public class Profile
    {
        ///<summary>
        /// Gets or sets the name (used to identify the profile)
        ///</summary>
        public string Name { get; set; }

        ///<summary>
        /// Gets or sets the name of local server type / instance for the target database
        /// This can be simply "." or something like ".SQLEXPRESS"
        /// In case InstallChoice is ManualProxyInstallation, it can be a UNC server name if the remote machine is trusted and accessible
        ///</summary>
        public string LocalDbServerName { get; set; }

        /// <summary>
        /// Gets or sets the type of the databse. Can be a SQL Server full blown installation database or SQL Server Local Desktop Installation (SQLExpress.mdf) type.
        /// </summary>
        public LocalDbType DataBaseType { get; set; }


        ///<summary>
        /// Gets or sets the name of the existing database in local server to which we wll sync, without creating a database localling.
        /// If we are sync to a SQLExpress.mdf format local database, you will need to leave this blank.
        ///</summary>
        public string LocalServerConnectedDbName { get; set; }

        ///<summary>
        /// Gets or sets the name of the SQLExpress local database MDF file which is attached indepedently (without registration) locally.
        /// To avoid asking Administrator privileges (on Windows 7, on Windows Vista) so that the standard user can be enough to work with our tool.
        ///</summary>
        public string LocalIndependentMDFfileName { get; set; }

        ///<summary>
        /// Gets or sets the SQL Server connection string to connect to the remote SQL Server to sync from.
        ///</summary>
        public string RemoteConnString { get; set; }


        ///<summary>
        /// Gets or sets the root URL of the remote web site that hosts the sync web service.
        ///</summary>
        public string RemoteWebSiteRootUrl { get; set; }

        ///<summary>
        /// Gets or sets the number of records to be handled at a time during data download to the local database from remote server (during data sync).
        ///</summary>
        public int RecordChunkSize { get; set; }

        ///<summary>
        /// Gets or sets the method of installation choice made by the user during project configuration (by remote server administrator).
        ///</summary>
        public InstallChoiceType InstallChoice { get; set; }

        ///<summary>
        /// Gets or sets the settings information if user chose to use FTP setup when he would choose to download the newly auto upgraded SqlDataSync module.
        ///</summary>
        public FTPProxyInstallSettings FTPInstallSettings { get; set; }

        ///<summary>
        /// Gets or sets the settings information if user chose to use manual update method and this information was needed to provide when he
        /// would choose to download the newly auto upgraded web services.
        ///</summary>
        public ManualProxyInstallSettings ManualInstallSettings { get; set; }


        ///<summary>
        /// Gets the (auto-generated) URL of the remote SQL Server / SQL Server express WebService through which we will sync.
        ///</summary>
        [XmlIgnore]
        public string WebServiceUrl
        {
            get
            {
                var uri = new Uri(RemoteWebSiteRootUrl);

                return new Uri(uri, "/QuadeTiaSqlSyncService.asmx").ToString();
            }
        }

        ///<summary>
        /// Gets the (auto generated) WebService Username/WebService Password through which we would sync locally and into remote server/our access to webservice.
        ///</summary>
        [XmlIgnore]
        public Credential WebServiceCredential
        {
            get
            {
                if (InstallChoice == InstallChoiceType.FtpInstallation)
                {
                    return new Credential
                               {
                                   UserName = FTPInstallSettings.UserName,
                                   Password = FTPInstallSettings.Password
                               };
                }

                return new Credential
                           {
                               UserName = ManualInstallSettings.UserName,
                               Password = ManualInstallSettings.PassWord
                           };
            }
        }

        ///<summary>
        /// Gets the (aut generated) local connection string to connect to the traget local database that will be synced
        ///based on the current project configuration and local database type.
        ///</summary>
        [XmlIgnore]
        public string LocalConnectionString
        {
            get
            {
                if (DataBaseType == LocalDbType.FullBlownSqlServerTargetDb)
                {
                    return
                        string.Format(
                            "Data Source={0};Initial Catalog={1};Integrated Security=True",
                            LocalDbServerName,
                            LocalServerConnectedDbName
                            );
                }

                return
                    string.Format("Data Source={0};AttachDbFilename=\"{1}\";Integrated Security=True;User Instance=True",
                                  LocalDbServerName,
                                  LocalIndependentMDFfileName);
            }
        }

        ///<summary>
        /// Gets the current project which is selected by the user
        ///</summary>
        [XmlIgnore]
        public static Profile Current
        {
            get
            {
                var path = Properties.Settings.Default.CurrentProfileFilePath;
                return (!string.IsNullOrEmpty(path)) ? GetProfile(path) : null;
            }
        }

        ///<summary>
        /// Gets the profile when the file name to the profile is handed.
        ///</summary>
        public static Profile GetProfile(string filename)
        {
            if (!File.Exists(filename))
                return null;

            try
            {
                XmlSerializer s = new XmlSerializer(typeof(Profile));

                using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    return (Profile)s.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    string.Format(
                        "Error loading Project from the given file.{0}The file is not a valid synchronization Project file.{0}{0}Error message: {1}",
                        Environment.NewLine,
                        ex.Message
                        )
                    );
                return null;
            }
        }

        /// <summary>
        /// Saves a given profile to the given filename
        /// </summary>
        /// <param name="p">The profile to save to the file</param>
        /// <param name="fileName">The file name to save the given profile to</param>
        public static void SaveProfile(Profile p, string fileName)
        {
            XmlSerializer s = new XmlSerializer(typeof(Profile));

            using (StreamWriter sw = new StreamWriter(fileName, false, System.Text.Encoding.UTF8))
            {
                //http://stackoverflow.com/questions/753237/how-to-apply-xslt-to-xml-serialization-in-c-sharp
                XmlTextWriter xtw = new XmlTextWriter(sw) { Formatting = Formatting.Indented };

                try
                {
                    xtw.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""utf-8"" ");

                    xtw.WriteProcessingInstruction(
                        "xml-stylesheet",
                        string.Format(@"type=""text/xsl"" href=""{0}"" ", Constants.profilePrintStyleSheetFileName)
                        );

                    s.Serialize(xtw, p);
                }
                finally
                {
                    if (xtw != null) xtw.Dispose();
                }
            }
        }
    }
}
