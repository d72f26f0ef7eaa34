using System.Data;
using System.IO;
using System.Text;

namespace QuadeTia.SQLSynchronizer.Core
{
    class StrangeTableWriter : StreamWriter
    {
        readonly string _path;
        readonly DataTable _resv;
        public StrangeTableWriter(string path,  DataTable resv)
            : base(new MemoryStream()) {
            _path = path;
            _resv = resv;
        }

        protected override void Dispose(bool disposing) {
            try {
                if (disposing) {
                    this.Flush();
                    object[] objects;
                    using (MemoryStream stream = (MemoryStream)BaseStream) {
                        objects = new object[] { _path,  Encoding.UTF8.GetString(stream.ToArray()) };
                    }
                    _resv.LoadDataRow(objects, true);
                }
            } finally {
                base.Dispose(disposing);
            }
        }
    }
}
