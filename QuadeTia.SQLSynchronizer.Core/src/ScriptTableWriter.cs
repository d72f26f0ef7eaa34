/*
 * Collects text written through a StreamWriter in memory; when disposed, it flushes the buffer and
 * adds one row to the script table holding the path and the text decoded as UTF-8.
 */
using System.Data;
using System.IO;
using System.Text;

namespace QuadeTia.SQLSynchronizer.Core
{
    class ScriptTableWriter : StreamWriter
    {
        readonly string _path;
        readonly DataTable _scriptTable;
        public ScriptTableWriter(string path,  DataTable scriptTable)
            : base(new MemoryStream()) {
            _path = path;
            _scriptTable = scriptTable;
        }

        protected override void Dispose(bool disposing) {
            try {
                if (disposing) {
                    this.Flush();
                    object[] objects;
                    using (MemoryStream stream = (MemoryStream)BaseStream) {
                        objects = new object[] { _path,  Encoding.UTF8.GetString(stream.ToArray()) };
                    }
                    // If the table has a primary key, a row with the same path is updated instead
                    // of a second row being added.
                    _scriptTable.LoadDataRow(objects, true);
                }
            } finally {
                base.Dispose(disposing);
            }
        }
    }
}
