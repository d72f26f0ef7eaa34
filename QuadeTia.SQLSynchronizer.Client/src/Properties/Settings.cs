/*
 * Holds the client's user-scoped settings behind one synchronized default instance;
 * CurrentProfileFilePath names the open project file, starts empty, and is set by Program before
 * the profile is loaded.
 */
using System.Configuration;

namespace QuadeTia.SQLSynchronizer.Client.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The project file the user has open.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CurrentProfileFilePath
        {
            get { return (string)this["CurrentProfileFilePath"]; }
            set { this["CurrentProfileFilePath"] = value; }
        }
    }
}
