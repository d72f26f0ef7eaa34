using System;

namespace QuadeTia.SQLSynchronizer.Client
{
    /// <summary>
    /// Provides a static class used to get the version and other information about application.
    /// </summary>
    public static class AssemblyInfo
    {
        /// <summary>
        /// Falls back to the assembly file name when no title attribute exists or its title is
        /// empty.
        /// </summary>
        public static string Title
        {
            get
            {
                // Only the first AssemblyTitleAttribute is read; inherited attributes are ignored
                // because the second argument is false.
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    System.Reflection.AssemblyTitleAttribute titleAttribute = (System.Reflection.AssemblyTitleAttribute)attributes[0];
                    if (titleAttribute.Title != "")
                        return titleAttribute.Title;
                }
                // CodeBase is a URI string, so the file name comes from the location the assembly
                // was loaded from, without its extension.
                return System.IO.Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public static string Version
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public static string Description
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyDescriptionAttribute), false);
                if (attributes.Length == 0)
                    return "";
                return ((System.Reflection.AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public static string Copyright
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
                if (attributes.Length == 0)
                    return "";
                return ((System.Reflection.AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        /// <summary>
        /// The product attribute value feeds the per-user data folder name in Constants, so
        /// changing it moves where reports and style sheets are looked for.
        /// </summary>
        public static string Product
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);
                if (attributes.Length == 0)
                    return "";
                return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public static string Company
        {
            get
            {
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
                if (attributes.Length == 0)
                    return "";
                return ((System.Reflection.AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
    }
}
