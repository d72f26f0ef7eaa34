/*
 * Appends each logged exception to exceptions.txt in the application data folder. An entry holds a
 * timestamp, the exception's full text and its Data entries, filled into a fixed template. Any
 * failure while logging is swallowed, so logging never throws to its caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using QuadeTia.SQLSynchronizer.Client.DAL;
using QuadeTia.SQLSynchronizer.Core;

namespace QuadeTia.SQLSynchronizer.Client.Core
{
    static class Log
    {
        /// <summary>
        /// Lets only one thread write at a time, so entries from concurrent calls do not interleave
        /// in the file.
        /// </summary>
        private static readonly object LogExceptionLock = new object();

        public static void LogException(Exception exception)
        {
            try
            {
                lock (LogExceptionLock)
                {
                    var file = System.IO.Path.Combine(DAL.Constants.AppDataFolderLocation, "exceptions.txt");
                    var template = @"
$time

$text

extra data

$data

-----------------------------------

";
                    using (var xdata = new StringWriter())
                    {
                        //exception.Data
                        foreach (System.Collections.DictionaryEntry item in exception.Data)
                        {
                            // Each Data entry is written as its key with a colon, then its value,
                            // then two blank lines.
                            xdata.WriteLine(item.Key + ":");
                            xdata.WriteLine(item.Value);
                            xdata.WriteLine();
                            xdata.WriteLine();
                        }

                        // The timestamp uses the invariant culture, so it is formatted the same
                        // way on every machine.
                        template =
                            template.Replace("$time", DateTime.Now.ToString(CultureInfo.InvariantCulture)).
                                Replace("$text", exception.ToString()).
                                Replace("$data", xdata.ToString());

                        // Append mode adds to earlier entries instead of replacing the file.
                        FileOperator.SaveTextFile(file, template, Encoding.UTF8, FileMode.Append);
                    }
                }
            }
            catch
            {
                //ignore any kind of exceptions.
            }
        }
    }
}
