/*
 * Saves text to a file with a chosen encoding and FileMode, first creating any missing parent
 * directories.
 */
using System.IO;
using System.Text;

namespace QuadeTia.SQLSynchronizer.Core {
    public static class FileOperator {

        /// <summary>
        /// 保存文本文件，必要时创建目录
        /// </summary>
        /// <param name="path">路径，如c:\serivce\services\Service1.asmx</param>
        /// <param name="text">需要保存的文本</param>
        /// <param name="encoding">保存文本输出的编码格式</param>
        /// <param name="fileMode">文件保存模式</param>
        public static void SaveTextFile(string path, string text, Encoding encoding, FileMode fileMode) {
            // 生成文件的目录名
            string directory = Path.GetDirectoryName(path);
            // 不空的情况下
            if (directory != null) {
                // 创建目录树
                Directory.CreateDirectory(directory);
            }
            // fileMode decides what happens to an existing file: Create overwrites it, CreateNew
            // throws and Append writes after the old content. The writer also disposes fs, and
            // disposing it again has no further effect.
            var fs = new FileStream(path, fileMode, FileAccess.Write);
            try {
                try {
                    using (StreamWriter writer = new StreamWriter(fs, encoding)) {
                        writer.Write(text);
                    }
                }
                catch {
                    throw;
                }
            }
            finally {
                fs.Dispose();
            }
        }
    }
}
