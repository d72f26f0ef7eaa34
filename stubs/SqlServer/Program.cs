// Stand-in for Microsoft SQL Server for this project's tests and runs; not part of the product.
// Usage: dotnet SqlServer.dll [port] [data folder]   (defaults 1433 and ./data; one SQLite file <db>.db per database)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>
/// Accepts TDS connections on the loopback address and runs each client on its own background
/// thread. Each Session reads whole messages, answers each with one response, and keeps one Db open
/// for the database chosen at login.
/// </summary>
static class Program {
    static void Main(string[] args) {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        TdsWriter.Ansi = Encoding.GetEncoding(1252);
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
        Directory.CreateDirectory(dir);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {dir}");
        while (true) {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client, dir).Run()) { IsBackground = true }.Start();
        }
    }
}

// One client connection: PRELOGIN, LOGIN7, then SQL batches, RPCs and attentions.
class Session {
    readonly TcpClient client;
    readonly NetworkStream net;
    readonly string dir;
    int packetSize = 4096;
    Db db;

    public Session(TcpClient client, string dir) {
        this.client = client;
        this.dir = dir;
        net = client.GetStream();
    }

    public void Run() {
        try {
            for (var msg = Read(out int type); msg != null; msg = Read(out type)) {
                Handle(type, msg);
            }
        }
        catch (IOException) {
        }
        catch (Exception e) {
            Console.Error.WriteLine(e);
        }
        finally {
            db?.Dispose();
            client.Dispose();
        }
    }

    // A whole message: the packets up to the one with the end-of-message status bit.
    byte[] Read(out int type) {
        var ms = new MemoryStream();
        var head = new byte[8];
        type = -1;
        do {
            if (!Fill(head)) return null;
            type = head[0];
            var body = new byte[(head[2] << 8 | head[3]) - 8];
            if (!Fill(body)) return null;
            ms.Write(body, 0, body.Length);
        } while ((head[1] & 1) == 0);
        return ms.ToArray();
    }

    bool Fill(byte[] b) {
        for (int n = 0, r; n < b.Length; n += r) {
            if ((r = net.Read(b, n, b.Length - n)) == 0) return false;
        }
        return true;
    }

    // Sends a tabular response split into packets of the negotiated size.
    void Send(TdsWriter w) {
        var data = w.Buf.ToArray();
        int off = 0, id = 1;
        do {
            int n = Math.Min(packetSize - 8, data.Length - off);
            var p = new byte[n + 8];
            p[0] = 4;
            p[1] = (byte)(off + n == data.Length ? 1 : 0);
            p[2] = (byte)((n + 8) >> 8);
            p[3] = (byte)(n + 8);
            p[6] = (byte)id++;
            Array.Copy(data, off, p, 8, n);
            net.Write(p, 0, p.Length);
            off += n;
        } while (off < data.Length);
    }

    void Handle(int type, byte[] msg) {
        var w = new TdsWriter();
        switch (type) {
            case 0x12:
                w.Raw(PreLogin);
                break;
            case 0x10:
                Login(msg, w);
                break;
            case 0x01:
                int skip = BitConverter.ToInt32(msg, 0);
                Run(w, 0xFD, () => db.Exec(Encoding.Unicode.GetString(msg, skip, msg.Length - skip), new Dictionary<string, object>()));
                break;
            case 0x03:
                Rpc(new TdsReader(msg), w);
                break;
            case 0x06:
                w.Done(0xFD, 0x20, 0, 0);
                break;
            default:
                w.Error(50000, $"TDS message type {type} is not supported by the SQL Server stand-in.");
                w.Done(0xFD, 2, 0, 0);
                break;
        }
        Send(w);
    }

    // Options VERSION (15.0.2000), ENCRYPTION (2: ENCRYPT_NOT_SUP, so the session stays in clear), INSTOPT,
    // THREADID and MARS (off): each as token, offset and length, then 0xFF and the data.
    static readonly byte[] PreLogin = {
        0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
        15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0,
    };

    void Login(byte[] msg, TdsWriter w) {
        string field(int at) => Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, at), BitConverter.ToUInt16(msg, at + 2) * 2);
        packetSize = Math.Clamp(BitConverter.ToInt32(msg, 8), 512, 32767);
        // Any user and password are accepted, and the password field is never read, unlike SQL
        // Server, which rejects a login it cannot authenticate.
        string user = field(40), name = field(68), attach = field(82);
        int sspi = BitConverter.ToUInt16(msg, 80);
        if (sspi == 0xFFFF) sspi = BitConverter.ToInt32(msg, 90);
        if (name == "" && attach != "") name = Path.GetFileNameWithoutExtension(attach.Split('/', '\\').Last());
        if (name == "") name = "master";
        Console.WriteLine($"login: user '{user}', SSPI token {sspi} bytes, database '{name}'");
        // A database name with no file gets a new empty one, whereas SQL Server refuses the login
        // for a database that does not exist.
        db = new Db(dir, name);
        w.Token(0xAD, t => { t.B(1); t.Raw(new byte[] { 0x74, 0, 0, 4 }); t.BVar("Microsoft SQL Server"); t.Raw(new byte[] { 15, 0, 0x07, 0xD0 }); });
        w.EnvChange(1, name, "master");
        w.Token(0xE3, t => { t.B(7); t.B(5); t.Raw(TdsWriter.Collation); t.B(0); });
        w.EnvChange(4, packetSize.ToString(), "4096");
        w.Done(0xFD, 0, 0, 0);
    }

    // sp_executesql (proc id 10) or a procedure by name (sp_fkeys).
    void Rpc(TdsReader r, TdsWriter w) {
        r.Pos = r.I32();
        int len = r.U16();
        string proc = len == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Str(len);
        r.U16();
        var args = new List<(string Name, object Value)>();
        bool ok = Run(w, 0xFF, () => {
            while (!r.End) {
                string name = r.Str(r.B());
                r.B();
                args.Add((name, r.TypedValue()));
            }
            var ps = args.Where(a => a.Name != "").ToDictionary(a => a.Name, a => a.Value, StringComparer.OrdinalIgnoreCase);
            proc = Regex.Replace(proc, @"^(\[?(dbo|sys)\]?\.)?\[?|\]$", "");
            if (proc == "sp_executesql") return db.Exec((string)args[0].Value, ps);
            // Only sp_executesql and sp_fkeys are served, whereas SQL Server runs any stored
            // procedure.
            if (proc.Equals("sp_fkeys", StringComparison.OrdinalIgnoreCase)) return db.ForeignKeys(ps);
            throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        });
        if (ok) {
            w.B(0x79); w.I32(0);
            w.Done(0xFE, 0, 0, 0);
        }
    }

    // Runs one statement; an error becomes an ERROR token and a DONE with the error bit.
    static bool Run(TdsWriter w, int doneToken, Func<Result> statement) {
        var t = new TdsWriter();
        try {
            t.Result(statement(), doneToken);
            w.Append(t);
            return true;
        }
        catch (Exception e) {
            var m = Regex.Match(e.Message, @"no such (table|column): (?:\w+\.)?([^']+)|(UNIQUE)|(NOT NULL)");
            bool table = m.Groups[1].Value == "table";
            if (e is SqlError se) w.Error(se.Number, e.Message);
            else if (m.Groups[1].Success) w.Error(table ? 208 : 207, $"Invalid {(table ? "object" : "column")} name '{m.Groups[2].Value}'.");
            else w.Error(m.Groups[3].Success ? 2627 : m.Groups[4].Success ? 515 : 50000, e.Message);
            if (!(e is SqlError || e is SqliteException)) Console.Error.WriteLine(e);
            w.Done(doneToken == 0xFF ? 0xFE : 0xFD, 2, 0, 0);
            return false;
        }
    }
}
