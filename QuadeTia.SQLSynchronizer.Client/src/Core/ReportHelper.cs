/*
 * Writes a SyncResult as XML to the report file and overwrites any earlier report. The XML
 * declaration and an xml-stylesheet instruction naming the report stylesheet are written before
 * the serialized object. This lets a browser render the report through that stylesheet.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using QuadeTia.SQLSynchronizer.Client.DAL;

namespace QuadeTia.SQLSynchronizer.Client.Core
{
    static class ReportHelper
    {
        public static void SaveReport(SyncResult result)
        {
            try
            {
                var s = new XmlSerializer(typeof(SyncResult));

                using (var sw = new StreamWriter(Constants.newDataOnlyReportFileName, false, Encoding.UTF8))
                {
                    using (XmlTextWriter xtw = new XmlTextWriter(sw))
                    {
                        // Both processing instructions must come before Serialize writes the root
                        // element, since they belong in the document prolog.
                        xtw.WriteProcessingInstruction("xml", @"version=""1.0"" encoding=""utf-8"" ");

                        xtw.WriteProcessingInstruction(
                            "xml-stylesheet",
                            string.Format(@"type=""text/xsl"" href=""{0}"" ", Constants.newDataOnlyReportStyleSheetFileName)
                        );

                        s.Serialize(xtw, result);
                    }
                }

            }
            catch
            {
                throw;
            }
        }
    }
}
