// Part of the CAD host stand-in: the plain text drawing format (see stubs/AutoCAD/README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    /// <summary>
    /// The fields of one object: an ordered list of key=value pairs. It is what a drawing file line
    /// holds, and what a transaction keeps to restore an object on Abort.
    /// </summary>
    public sealed partial class DwgFields
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public string Type { get; set; }
        public List<KeyValuePair<string, string>> Items { get; } = new List<KeyValuePair<string, string>>();
        internal Database Db { get; set; }
        /// <summary>Handle text → object, filled while a file is read.</summary>
        internal Func<string, DBObject> Resolve { get; set; }

        public DwgFields(string type) { Type = type; }

        public bool Has(string key) => Items.Any(kv => kv.Key == key);
        public string Get(string key) { foreach (var kv in Items) if (kv.Key == key) return kv.Value; return null; }
        public IEnumerable<KeyValuePair<string, string>> WithPrefix(string prefix) => Items.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal));
        public void Set(string key, string value) { if (value != null) Items.Add(new KeyValuePair<string, string>(key, value)); }

        public void Set(string key, double v) => Set(key, D(v));
        public void Set(string key, int v) => Set(key, v.ToString(Inv));
        public void Set(string key, long v) => Set(key, v.ToString(Inv));
        public void Set(string key, bool v) => Set(key, v ? "1" : "0");
        public void Set(string key, Point3d p) => Set(key, P(p));
        public void Set(string key, Vector3d v) => Set(key, D(v.X) + "," + D(v.Y) + "," + D(v.Z));
        public void Set(string key, ObjectId id) { if (!id.IsNull) Set(key, id.Handle.ToString()); }
        public void Set(string key, IEnumerable<Point3d> pts) => Set(key, string.Join(";", pts.Select(P)));

        public string Str(string key, string def = null) => Get(key) ?? def;
        public double Dbl(string key, double def = 0) => double.TryParse(Get(key), NumberStyles.Float, Inv, out var d) ? d : def;
        public int Int(string key, int def = 0) => int.TryParse(Get(key), NumberStyles.Integer, Inv, out var i) ? i : (int)Dbl(key, def);
        public bool Bool(string key, bool def = false) { var s = Get(key); return s == null ? def : s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase); }
        public Point3d Pt(string key) => Pt(key, Point3d.Origin);
        public Point3d Pt(string key, Point3d def) { var s = Get(key); return s == null ? def : ParsePoint(s); }
        public Vector3d Vec(string key, Vector3d def) { var s = Get(key); return s == null ? def : ParsePoint(s).GetAsVector(); }
        public List<Point3d> Pts(string key) { var s = Get(key); return string.IsNullOrEmpty(s) ? new List<Point3d>() : SplitList(s).Select(ParsePoint).ToList(); }
        public ObjectId Id(string key) { var s = Get(key); var o = s == null ? null : Resolve?.Invoke(s); return o == null ? ObjectId.Null : o.ObjectId; }

        public static string D(double v) => v.ToString("R", Inv);
        public static string P(Point3d p) => D(p.X) + "," + D(p.Y) + "," + D(p.Z);
        public static Point3d ParsePoint(string s)
        {
            var parts = s.Split(',');
            double c(int i) => i < parts.Length ? double.Parse(parts[i], NumberStyles.Float, Inv) : 0;
            return new Point3d(c(0), c(1), c(2));
        }

        /// <summary>Splits a list value on ';' (a literal ';' is written as "\;").</summary>
        public static List<string> SplitList(string s)
        {
            var list = new List<string>(); var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == ';' || s[i + 1] == '\\')) { sb.Append(s[++i]); continue; }
                if (s[i] == ';') { list.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(s[i]);
            }
            list.Add(sb.ToString());
            return list;
        }
        public static string JoinList(IEnumerable<string> items) => string.Join(";", items.Select(x => (x ?? "").Replace("\\", "\\\\").Replace(";", "\\;")));

        // ---------- typed values (XData, Xrecords) ----------

        /// <summary>Writes "code:value" items; ObjectId values become handles.</summary>
        public static string EncodeValues(IEnumerable<TypedValue> values) => JoinList(values.Select(v => v.TypeCode.ToString(Inv) + ":" + EncodeValue(v.Value)));

        private static string EncodeValue(object v)
        {
            switch (v)
            {
                case null: return "";
                case Point3d p: return P(p);
                // A Point2d is written with a zero Z, so DecodeValue gives it back as a Point3d,
                // not a Point2d.
                case Point2d p2: return D(p2.X) + "," + D(p2.Y) + ",0";
                case Vector3d vec: return D(vec.X) + "," + D(vec.Y) + "," + D(vec.Z);
                case ObjectId id: return id.IsNull ? "0" : id.Handle.ToString();
                case Handle h: return h.ToString();
                case double d: return D(d);
                case byte[] bytes: return BitConverter.ToString(bytes).Replace("-", "");
                case bool b: return b ? "1" : "0";
                case IFormattable f: return f.ToString(null, Inv);
                default: return v.ToString();
            }
        }

        public List<TypedValue> Values(string key) => DecodeValues(Get(key));

        public List<TypedValue> DecodeValues(string text)
        {
            var list = new List<TypedValue>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var item in SplitList(text))
            {
                int colon = item.IndexOf(':');
                if (colon <= 0) continue;
                short code = short.Parse(item.Substring(0, colon), Inv);
                list.Add(new TypedValue(code, DecodeValue(code, item.Substring(colon + 1))));
            }
            return list;
        }

        private object DecodeValue(short code, string s)
        {
            switch (KindOf(code))
            {
                case ValueKind.Point: return ParsePoint(s);
                case ValueKind.Real: return double.Parse(s, NumberStyles.Float, Inv);
                case ValueKind.Int16: return short.Parse(s, Inv);
                case ValueKind.Int32: return int.Parse(s, Inv);
                case ValueKind.Int64: return long.Parse(s, Inv);
                case ValueKind.Byte: return byte.Parse(s, Inv);
                case ValueKind.Bool: return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                case ValueKind.Binary:
                    var bytes = new byte[s.Length / 2];
                    for (int i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, Inv);
                    return bytes;
                case ValueKind.Id:
                    var o = s == "0" || s.Length == 0 ? null : Resolve?.Invoke(s);
                    return o == null ? ObjectId.Null : o.ObjectId;
                case ValueKind.Handle: return Handle.Parse(s.Length == 0 ? "0" : s);
                default: return s;
            }
        }

        public enum ValueKind { Text, Point, Real, Int16, Int32, Int64, Byte, Bool, Binary, Id, Handle }

        /// <summary>The value type of a DXF group code.</summary>
        public static ValueKind KindOf(int code)
        {
            if (code >= 10 && code <= 39) return ValueKind.Point;
            if (code >= 40 && code <= 59) return ValueKind.Real;
            if (code >= 60 && code <= 79) return ValueKind.Int16;
            if (code >= 90 && code <= 99) return ValueKind.Int32;
            if (code == 105) return ValueKind.Handle;
            if (code >= 110 && code <= 119) return ValueKind.Point;
            if (code >= 140 && code <= 149) return ValueKind.Real;
            if (code >= 160 && code <= 169) return ValueKind.Int64;
            if (code >= 170 && code <= 179) return ValueKind.Int16;
            if (code >= 210 && code <= 239) return ValueKind.Point;
            if (code >= 270 && code <= 279) return ValueKind.Int16;
            if (code >= 280 && code <= 289) return ValueKind.Byte;
            if (code >= 290 && code <= 299) return ValueKind.Bool;
            if (code >= 310 && code <= 319) return ValueKind.Binary;
            if (code >= 320 && code <= 369) return ValueKind.Id;
            if (code >= 370 && code <= 389) return ValueKind.Int16;
            if (code >= 390 && code <= 399) return ValueKind.Id;
            if (code >= 400 && code <= 409) return ValueKind.Int16;
            if (code >= 420 && code <= 429) return ValueKind.Int32;
            if (code >= 440 && code <= 459) return ValueKind.Int32;
            if (code >= 460 && code <= 469) return ValueKind.Real;
            if (code == 1004) return ValueKind.Binary;
            if (code == 1005) return ValueKind.Handle;
            if (code >= 1010 && code <= 1039) return ValueKind.Point;
            if (code >= 1040 && code <= 1042) return ValueKind.Real;
            if (code == 1070) return ValueKind.Int16;
            if (code == 1071) return ValueKind.Int32;
            // Any code not matched above decodes as a string, including 120–139, which DXF defines
            // as real values.
            return ValueKind.Text;
        }

        // ---------- one line of the file ----------

        public string ToLine()
        {
            var sb = new StringBuilder(Type);
            foreach (var kv in Items) sb.Append(' ').Append(kv.Key).Append('=').Append(Quote(kv.Value));
            return sb.ToString();
        }

        private static string Quote(string v)
        {
            if (v.Length > 0 && v.IndexOfAny(new[] { ' ', '"', '\t', '\n', '\r', '=' }) < 0 && v[0] != '#') return v;
            return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t") + "\"";
        }

        public static DwgFields FromLine(string line)
        {
            int i = 0;
            string Next()
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                if (i >= line.Length) return null;
                var sb = new StringBuilder();
                while (i < line.Length && !char.IsWhiteSpace(line[i]))
                {
                    if (line[i] == '"')
                    {
                        i++;
                        while (i < line.Length && line[i] != '"')
                        {
                            if (line[i] == '\\' && i + 1 < line.Length)
                            {
                                var c = line[++i];
                                sb.Append(c == 'n' ? "\n" : c == 'r' ? "\r" : c == 't' ? "\t" : c.ToString());
                            }
                            else sb.Append(line[i]);
                            i++;
                        }
                        i++;
                    }
                    else sb.Append(line[i++]);
                }
                return sb.ToString();
            }
            var type = Next();
            if (type == null) return null;
            var f = new DwgFields(type);
            string tok;
            while ((tok = Next()) != null)
            {
                int eq = tok.IndexOf('=');
                if (eq <= 0) f.Set(tok, "1");
                else f.Set(tok.Substring(0, eq), tok.Substring(eq + 1));
            }
            return f;
        }
    }
}
