// Stand-in for Microsoft SQL Server for this project's tests and runs; not part of the product.
// TDS encoding and decoding of tokens and typed values, written from the MS-TDS specification.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// Encodes query results as TDS token streams and decodes typed RPC parameters from them. Col turns
/// a declared T-SQL type, such as a length, precision, scale or IDENTITY seed and increment, into
/// the metadata that TdsWriter.Result emits as COLMETADATA, followed by one ROW per result row and
/// a closing DONE token. TdsWriter accumulates bytes little-endian in its MemoryStream, and Token
/// builds a body in a nested writer so its length can be written first. TdsReader walks a byte
/// array through the Pos cursor. The static Ansi encoding has to be assigned before char or varchar
/// values are written or read.
/// </summary>
class SqlError : Exception {
    public readonly int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

// A result column, or a table column read from its declared T-SQL type text.
class Col {
    public string Name, Type;
    public int Len;          // characters for char types, -1 for (max)
    public byte Prec, Scale;
    public bool Null = true, Ident;
    public long Seed = 1, Incr = 1;

    public Col(string name, string type, int len = 0, bool nullable = true) {
        Name = name; Type = type; Len = len; Null = nullable;
    }

    public bool IsChar => Type.EndsWith("char");
    public bool IsUnicode => Type.StartsWith("n");

    // "int IDENTITY(1,1)", "nvarchar(-1)" (stored nvarchar(max)), "decimal_blob(18,2)" (stored decimal(18,2)), ...
    public static Col Parse(string name, string decl, bool notNull) {
        var m = Regex.Match(decl ?? "", @"^\s*(\w+)(?:\s*\(\s*(-?\d+|max)\s*(?:,\s*(\d+)\s*)?\))?");
        var c = new Col(name, m.Groups[1].Value.ToLowerInvariant().Replace("_blob", ""), 1, !notNull);
        string a = m.Groups[2].Value.ToLowerInvariant(), b = m.Groups[3].Value;
        int n = a == "" ? 0 : a == "max" ? -1 : int.Parse(a);
        if (c.Type == "decimal" || c.Type == "numeric") {
            c.Prec = (byte)(n > 0 ? n : 18);
            c.Scale = (byte)(b == "" ? 0 : int.Parse(b));
        }
        else if (c.Type == "float" && n > 0 && n <= 24) {
            c.Type = "real";
        }
        else if (n != 0) {
            c.Len = n;
        }
        var id = Regex.Match(decl ?? "", @"\bidentity\b(?:\s*\(\s*(-?\d+)\s*,\s*(-?\d+))?", RegexOptions.IgnoreCase);
        c.Ident = id.Success;
        if (id.Groups[1].Success) {
            c.Seed = long.Parse(id.Groups[1].Value);
            c.Incr = long.Parse(id.Groups[2].Value);
        }
        return c;
    }
}

class Result {
    public List<Col> Cols;   // null: no result set
    public List<object[]> Rows = new List<object[]>();
    public long Count = -1;  // rows affected, -1: none
}

class TdsWriter {
    /// <summary>
    /// In this stub every char column carries these same collation bytes, whereas SQL Server sends
    /// each column's own collation.
    /// </summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    public static Encoding Ansi;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    // TDS type id, value size, and the fixed-length type id sent for NOT NULL columns (as SQL Server does).
    public static readonly Dictionary<string, (int Id, int Len, int Fixed)> Types = new Dictionary<string, (int, int, int)> {
        ["tinyint"] = (0x26, 1, 0x30), ["smallint"] = (0x26, 2, 0x34), ["int"] = (0x26, 4, 0x38), ["bigint"] = (0x26, 8, 0x7F),
        ["bit"] = (0x68, 1, 0x32), ["real"] = (0x6D, 4, 0x3B), ["float"] = (0x6D, 8, 0x3E), ["datetime"] = (0x6F, 8, 0x3D),
        ["decimal"] = (0x6A, 0, 0), ["numeric"] = (0x6C, 0, 0),
        ["char"] = (0xAF, 0, 0), ["varchar"] = (0xA7, 0, 0), ["nchar"] = (0xEF, 0, 0), ["nvarchar"] = (0xE7, 0, 0),
    };

    public readonly MemoryStream Buf = new MemoryStream();

    public void B(int v) => Buf.WriteByte((byte)v);
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(long v) { U16((int)v); U16((int)(v >> 16)); }
    public void I64(long v) { I32(v); I32(v >> 32); }
    public void Raw(byte[] b) => Buf.Write(b, 0, b.Length);
    public void Str(string s) => Raw(Encoding.Unicode.GetBytes(s));
    public void BVar(string s) { B(s.Length); Str(s); }
    public void Append(TdsWriter w) => w.Buf.WriteTo(Buf);

    // A token whose body is preceded by its USHORT length.
    public void Token(int token, Action<TdsWriter> body) {
        var t = new TdsWriter();
        body(t);
        B(token);
        U16((int)t.Buf.Length);
        t.Buf.WriteTo(Buf);
    }

    public void EnvChange(int type, string value, string old) => Token(0xE3, t => { t.B(type); t.BVar(value); t.BVar(old); });

    public void Error(int number, string message) => Token(0xAA, t => {
        t.I32(number); t.B(1); t.B(16);
        t.U16(message.Length); t.Str(message);
        // The server name, procedure name and line number are fixed here, and state and class are
        // always 1 and 16; SQL Server reports the actual server, procedure, line, state and
        // severity.
        t.BVar("localhost"); t.BVar(""); t.I32(1);
    });

    public void Done(int token, int status, int curCmd, long count) { B(token); U16(status); U16(curCmd); I64(count); }

    // COLMETADATA, ROWs and the DONE (or DONEINPROC) that closes one statement.
    public void Result(Result r, int doneToken) {
        if (r.Cols != null) {
            B(0x81);
            U16(r.Cols.Count);
            foreach (var c in r.Cols) {
                I32(0);
                // identity columns read-only, others of unknown updatability (as outside browse mode)
                U16((c.Null ? 0x01 : 0) | (c.Ident ? 0x10 : 0x08));
                TypeInfo(c);
                BVar(c.Name);
            }
            foreach (var row in r.Rows) {
                B(0xD1);
                for (int i = 0; i < r.Cols.Count; i++) {
                    Value(r.Cols[i], row[i]);
                }
            }
            Done(doneToken, 0x10, 0xC1, r.Rows.Count);
        }
        else {
            Done(doneToken, r.Count >= 0 ? 0x10 : 0, r.Count >= 0 ? 0xC3 : 0, Math.Max(r.Count, 0));
        }
    }

    void TypeInfo(Col c) {
        if (!Types.TryGetValue(c.Type, out var t)) {
            // Types missing from the table, such as money, date or varbinary, are refused in this
            // stub, whereas SQL Server returns columns of those types.
            throw new SqlError(2715, $"Column '{c.Name}': type '{c.Type}' is not supported by the SQL Server stand-in.");
        }
        if (t.Fixed != 0 && !c.Null) {
            B(t.Fixed);
        }
        else if (t.Len > 0) {
            B(t.Id);
            B(t.Len);
        }
        else if (!c.IsChar) {
            B(t.Id); B(17); B(c.Prec); B(c.Scale);
        }
        else {
            B(t.Id);
            U16(c.Len < 0 ? 0xFFFF : c.IsUnicode ? c.Len * 2 : c.Len);
            Raw(Collation);
        }
    }

    void Value(Col c, object v) {
        if (v == null || v is DBNull) {
            if (!c.Null) throw new SqlError(515, $"Cannot return NULL in the NOT NULL column '{c.Name}'.");
            if (c.IsChar && c.Len < 0) I64(-1);
            else if (c.IsChar) U16(0xFFFF);
            else B(0);
            return;
        }
        var t = Types[c.Type];
        if (t.Len > 0 && (c.Null || t.Fixed == 0)) B(t.Len);
        switch (c.Type) {
            case "bit":
                B(ToDecimal(v) != 0 ? 1 : 0);
                break;
            case "float":
                I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v, Inv)));
                break;
            case "real":
                I32(BitConverter.SingleToInt32Bits(Convert.ToSingle(v, Inv)));
                break;
            case "datetime":
                var d = v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v, Inv), Inv);
                long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond), days = (d.Date - Epoch).Days;
                if (ticks >= 300L * 86400) { days++; ticks -= 300L * 86400; }
                I32(days); I32(ticks);
                break;
            case "decimal":
            case "numeric":
                var m = Scaled(ToDecimal(v), c.Scale);
                var bytes = new byte[16];
                BigInteger.Abs(m).ToByteArray(true).CopyTo(bytes, 0);
                B(17); B(m.Sign < 0 ? 0 : 1); Raw(bytes);
                break;
            default:
                if (c.IsChar) {
                    var s = Convert.ToString(v, Inv);
                    if (!c.Type.Contains("var")) s = s.PadRight(c.Len);
                    var b = (c.IsUnicode ? Encoding.Unicode : Ansi).GetBytes(s);
                    if (c.Len >= 0) { U16(b.Length); Raw(b); break; }
                    I64(b.Length);
                    if (b.Length > 0) { I32(b.Length); Raw(b); }
                    I32(0);
                }
                else {
                    long n = Convert.ToInt64(v is string ? ToDecimal(v) : v, Inv);
                    for (int i = 0; i < t.Len; i++) B((int)(n >> (8 * i)));
                }
                break;
        }
    }

    static decimal ToDecimal(object v) =>
        v is string s ? decimal.Parse(s, NumberStyles.Float, Inv) : Convert.ToDecimal(v, Inv);

    // The value times 10^scale, rounded, as an integer.
    static BigInteger Scaled(decimal d, int scale) {
        d = Math.Round(d, Math.Min(scale, 28));
        var bits = decimal.GetBits(d);
        var m = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
        m *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
        return d < 0 ? -m : m;
    }
}

class TdsReader {
    static readonly Dictionary<int, string> Unsupported = new Dictionary<int, string> {
        [0x22] = "image", [0x23] = "text", [0x24] = "uniqueidentifier", [0x28] = "date", [0x29] = "time",
        [0x2A] = "datetime2", [0x2B] = "datetimeoffset", [0x62] = "sql_variant", [0x63] = "ntext",
        [0x6E] = "money", [0x7A] = "smallmoney", [0xA5] = "varbinary", [0xAD] = "binary", [0xF0] = "udt",
        [0xF1] = "xml", [0xF3] = "table type",
    };
    readonly byte[] d;
    public int Pos;

    public TdsReader(byte[] data) { d = data; }
    public bool End => Pos >= d.Length;
    public int B() => d[Pos++];
    public int U16() => B() | B() << 8;
    public int I32() => U16() | U16() << 16;
    public long I64() => (uint)I32() | (long)I32() << 32;
    public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(d, Pos, r, 0, n); Pos += n; return r; }
    public string Str(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    static SqlError TypeError(string name) => new SqlError(2715, $"Parameter type '{name}' is not supported by the SQL Server stand-in.");

    // TYPE_INFO followed by a value, as an RPC parameter carries them.
    public object TypedValue() {
        int t = B(), len, scale = 0;
        switch (t) {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                len = B();
                break;
            case 0x6A: case 0x6C:
                len = B(); B(); scale = B();
                break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                len = U16(); Pos += 5;
                break;
            default:
                // Parameters of any type outside these cases are refused here, unlike SQL Server,
                // which accepts them.
                throw TypeError(Unsupported.TryGetValue(t, out var name) ? name : $"0x{t:X2}");
        }
        if (t >= 0xA7) {
            byte[] raw;
            if (len == 0xFFFF) {
                if (I64() == -1) return DBNull.Value;
                var ms = new MemoryStream();
                for (int n; (n = I32()) != 0;) ms.Write(Bytes(n), 0, n);
                raw = ms.ToArray();
            }
            else {
                int n = U16();
                if (n == 0xFFFF) return DBNull.Value;
                raw = Bytes(n);
            }
            return (t >= 0xE7 ? Encoding.Unicode : TdsWriter.Ansi).GetString(raw);
        }
        int size = B();
        if (size == 0) return DBNull.Value;
        switch (t) {
            case 0x26:
                return size == 1 ? B() : size == 2 ? (short)U16() : size == 4 ? I32() : I64();
            case 0x68:
                return B() != 0;
            case 0x6D:
                return size == 4 ? BitConverter.Int32BitsToSingle(I32()) : BitConverter.Int64BitsToDouble(I64());
            case 0x6F:
                // A 4-byte datetime value (smalldatetime) is refused in this stub, though SQL
                // Server accepts such parameters.
                if (size != 8) throw TypeError("smalldatetime");
                var day = TdsWriter.Epoch.AddDays(I32());
                return day.AddMilliseconds(Math.Round((uint)I32() * 10 / 3.0));
            default:
                bool negative = B() == 0;
                decimal r = (decimal)new BigInteger(Bytes(size - 1), true);
                for (int i = 0; i < scale; i++) r /= 10;
                return negative ? -r : r;
        }
    }
}
