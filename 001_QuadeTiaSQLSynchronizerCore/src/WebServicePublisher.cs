using System.IO;
using System.Text;
using QuadeTia.SQLSynchronizer.Core.Properties;

namespace QuadeTia.SQLSynchronizer.Core {
    /// <summary>
    /// 发布同步Web服务：写出带凭据的QuadeTiaSqlSyncService.asmx，并把Core程序集复制到bin目录
    /// </summary>
    public static class WebServicePublisher {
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
        /// C#字符串字面量：ASCII字母数字原样保留，其余字符一律写成\uXXXX，
        /// 任何文本都成为合法的字面量，也不会被asmx解析器当成指令（如 &lt;%@）
        /// </summary>
        private static string toLiteral(string text) {
            if (text == null) {
                return "null";
            }
            var builder = new StringBuilder("\"");
            foreach (var c in text) {
                if (c < 128 && char.IsLetterOrDigit(c)) {
                    builder.Append(c);
                }
                else {
                    builder.AppendFormat("\\u{0:x4}", (int)c);
                }
            }
            return builder.Append('"').ToString();
        }
    }
}
