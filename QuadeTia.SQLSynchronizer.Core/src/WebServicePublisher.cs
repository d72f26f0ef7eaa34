/*
 * Writes the service page from an embedded resource with the credentials substituted, then copies
 * the assembly that holds DbOperator into the given folder, overwriting any older copy.
 */
using System.IO;
using System.Text;
using QuadeTia.SQLSynchronizer.Core.Properties;

namespace QuadeTia.SQLSynchronizer.Core {
    /// <summary>
    /// 发布同步Web服务：写出带凭据的QuadeTiaSqlSyncService.asmx，并把Core程序集复制到bin目录
    /// </summary>
    public static class WebServicePublisher {
        /// <summary>
        /// Placeholders include their quotes, so the whole quoted token is replaced by a complete
        /// string literal.
        /// </summary>
        const string userNamePlaceholder = "\"$UserName$\"";
        const string passwordPlaceholder = "\"$Password$\"";

        public static void Publish(string asmxPath, string dllFolder, string userName, string password) {
            var text = Resources.QuadeTiaSqlSyncService
                .Replace(userNamePlaceholder, toLiteral(userName))
                .Replace(passwordPlaceholder, toLiteral(password));
            FileOperator.SaveTextFile(asmxPath, text, Encoding.UTF8, FileMode.Create);

            var dll = typeof(DbOperator).Assembly.Location;
            Directory.CreateDirectory(dllFolder);
            File.Copy(dll, Path.Combine(dllFolder, Path.GetFileName(dll)), true);
        }

        /// <summary>
        /// 把文本写成C#逐字字符串字面量
        /// </summary>
        private static string toLiteral(string text) {
            // null becomes the null keyword; quotes are doubled as verbatim strings require, so
            // a"b becomes @"a""b".
            return text == null ? "null" : "@\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
