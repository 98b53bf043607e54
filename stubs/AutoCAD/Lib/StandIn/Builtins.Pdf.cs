// Part of the CAD host stand-in: the host commands a batch PDF import drives from the command line:
// SETVAR (name, value) and -PDFIMPORT (File, path, page, insertion point, scale, rotation), which
// draws a page's vector paths as lines and polylines and its literal text strings as texts. PDF
// points are taken as 1/72 drawing unit at scale 1; curves are drawn as straight segments to their
// end points. (UNDO, which the batch also sends, is in Builtins.Plot.cs.)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class Builtins
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Registers the commands of this file (called from Register).</summary>
        private static void RegisterPdf()
        {
            CadSession.SystemVariables["PDFIMPORTLAYERS"] = (short)1;
            CadSession.SystemVariables["PDFIMPORTMODE"] = (short)0;
            CadSession.AddBuiltin("SETVAR", () =>
            {
                var name = (CadSession.ReadAnswer("\n输入变量名: ") ?? "").Trim();
                if (name.Length == 0) return;
                if (!CadSession.SystemVariables.ContainsKey(name)) { CadSession.WriteMessage("\n未知变量名。\n"); return; }
                var cur = CadSession.GetVariable(name);
                var ans = (CadSession.ReadAnswer("\n输入 " + name.ToUpperInvariant() + " 的新值 <" + Convert.ToString(cur, Inv) + ">: ") ?? "").Trim();
                if (ans.Length == 0) return;
                CadSession.SetVariable(name, cur is short ? (object)short.Parse(ans, Inv) : cur is double ? double.Parse(ans, Inv) : ans);
            });
            CadSession.AddBuiltin("PDFIMPORT", PdfImport);
        }

        private static void PdfImport()
        {
            var source = (CadSession.ReadAnswer("\n选择 PDF 参考底图或 [文件(F)] <文件>: ") ?? "").Trim().TrimStart('_');
            // Any answer other than empty, F or File ends the command here, so an attached
            // underlay cannot be picked, although the prompt offers it and AutoCAD allows it.
            if (source.Length > 0 && !source.Equals("F", StringComparison.OrdinalIgnoreCase) && !source.Equals("File", StringComparison.OrdinalIgnoreCase)) return;
            var path = (CadSession.ReadAnswer("\n选择 PDF 文件: ") ?? "").Trim().Trim('"');
            var pageText = (CadSession.ReadAnswer("\n输入页码 <1>: ") ?? "").Trim();
            var at = (CadSession.ReadAnswer("\n指定插入点 <0,0>: ") ?? "").Trim();
            var scaleText = (CadSession.ReadAnswer("\n指定比例因子 <1>: ") ?? "").Trim();
            var rotText = (CadSession.ReadAnswer("\n指定旋转角度 <0>: ") ?? "").Trim();
            if (Doc == null) return;
            if (!File.Exists(path)) { CadSession.WriteMessage("\n找不到文件: " + path + "\n"); return; }
            int page = pageText.Length == 0 ? 1 : int.Parse(pageText, Inv);
            var origin = at.Length == 0 ? Point3d.Origin : DwgFields.ParsePoint(at);
            double scale = scaleText.Length == 0 ? 1 : double.Parse(scaleText, Inv);
            double rotation = rotText.Length == 0 ? 0 : double.Parse(rotText, Inv) * Math.PI / 180;
            string content;
            try { content = PdfPageContent(File.ReadAllBytes(path), page); }
            catch (Exception ex) { CadSession.WriteMessage("\n无法读取 PDF: " + ex.Message + "\n"); return; }
            if (content == null) { CadSession.WriteMessage("\n页码无效。\n"); return; }
            var place = Matrix3d.Displacement(origin.GetAsVector()) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(scale / 72.0, Point3d.Origin);
            var entities = PdfPaths(content);
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var e in entities)
                {
                    e.SetDatabaseDefaults(Doc.Database);
                    e.TransformBy(place);
                    space.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                }
                tr.Commit();
            }
            CadSession.WriteMessage("\n已输入 " + entities.Count + " 个对象。\n");
        }

        // ---------- the PDF file: objects, page order, content streams ----------

        /// <summary>The decoded content of page <paramref name="page"/> (1-based), or null when there is no such page.</summary>
        private static string PdfPageContent(byte[] data, int page)
        {
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(data);
            var objects = new Dictionary<int, (string Dict, int StreamAt)>();
            // Objects are found by scanning the whole file for "n g obj" headers, not through the
            // cross-reference table, so objects packed inside compressed object streams are never
            // seen. A file whose pages sit there yields no pages and is reported as an invalid
            // page number, where AutoCAD reads it.
            foreach (Match m in Regex.Matches(text, @"(\d+)\s+\d+\s+obj\b(.*?)(?:\bstream\r?\n|endobj)", RegexOptions.Singleline))
                objects[int.Parse(m.Groups[1].Value, Inv)] = (m.Groups[2].Value, m.Value.EndsWith("endobj") ? -1 : m.Index + m.Length);
            int Ref(string dict, string key) { var r = Regex.Match(dict, "/" + key + @"\s+(\d+)\s+\d+\s+R"); return r.Success ? int.Parse(r.Groups[1].Value, Inv) : -1; }
            var pages = new List<int>();
            void Walk(int id, int depth)
            {
                if (depth > 32 || !objects.TryGetValue(id, out var o)) return;
                if (Regex.IsMatch(o.Dict, @"/Type\s*/Pages\b"))
                {
                    var kids = Regex.Match(o.Dict, @"/Kids\s*\[([^\]]*)\]");
                    foreach (Match k in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R")) Walk(int.Parse(k.Groups[1].Value, Inv), depth + 1);
                }
                else if (Regex.IsMatch(o.Dict, @"/Type\s*/Page\b")) pages.Add(id);
            }
            var root = Regex.Match(text, @"/Root\s+(\d+)\s+\d+\s+R");
            if (root.Success && objects.TryGetValue(int.Parse(root.Groups[1].Value, Inv), out var catalog)) Walk(Ref(catalog.Dict, "Pages"), 0);
            if (page < 1 || page > pages.Count) return null;
            var pageDict = objects[pages[page - 1]].Dict;
            var ids = new List<int>();
            var array = Regex.Match(pageDict, @"/Contents\s*\[([^\]]*)\]");
            if (array.Success) foreach (Match k in Regex.Matches(array.Groups[1].Value, @"(\d+)\s+\d+\s+R")) ids.Add(int.Parse(k.Groups[1].Value, Inv));
            else if (Ref(pageDict, "Contents") is int one && one >= 0) ids.Add(one);
            var sb = new StringBuilder();
            foreach (var id in ids)
            {
                if (!objects.TryGetValue(id, out var o) || o.StreamAt < 0) continue;
                int end = text.IndexOf("endstream", o.StreamAt, StringComparison.Ordinal);
                var lengthMatch = Regex.Match(o.Dict, @"/Length\s+(\d+)(?!\s+\d+\s+R)");
                int length = lengthMatch.Success ? int.Parse(lengthMatch.Groups[1].Value, Inv) : end - o.StreamAt;
                var bytes = new byte[Math.Min(length, data.Length - o.StreamAt)];
                Array.Copy(data, o.StreamAt, bytes, 0, bytes.Length);
                // Only FlateDecode is undone. The first two bytes, the zlib header that
                // DeflateStream does not read, are skipped first. Streams under any other filter
                // are passed on still encoded.
                if (o.Dict.Contains("/FlateDecode"))
                    using (var z = new DeflateStream(new MemoryStream(bytes, 2, bytes.Length - 2), CompressionMode.Decompress))
                    using (var ms = new MemoryStream()) { z.CopyTo(ms); bytes = ms.ToArray(); }
                sb.Append(Encoding.GetEncoding("ISO-8859-1").GetString(bytes)).Append('\n');
            }
            return sb.ToString();
        }

        // ---------- the content stream: paths and text ----------

        private static List<Entity> PdfPaths(string content)
        {
            var result = new List<Entity>();
            var operands = new List<string>();
            var ctm = Matrix3d.Identity; var stack = new Stack<Matrix3d>();
            var subpaths = new List<(List<Point3d> Pts, bool Closed)>();
            List<Point3d> current = null;
            Matrix3d textMatrix = Matrix3d.Identity, lineMatrix = Matrix3d.Identity; double fontSize = 12;
            double N(int i) => double.Parse(operands[operands.Count - 1 - i], Inv);
            Point3d P(double x, double y) => ctm.Apply(new Point3d(x, y, 0));
            void Paint(bool closeAll)
            {
                foreach (var (pts, closed) in subpaths)
                {
                    if (pts.Count < 2) continue;
                    if (pts.Count == 2 && !closed && !closeAll) result.Add(new Line(pts[0], pts[1]));
                    else
                    {
                        var pl = new Polyline();
                        for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                        pl.Closed = closed || closeAll;
                        result.Add(pl);
                    }
                }
                subpaths.Clear(); current = null;
            }
            foreach (Match t in Regex.Matches(content, @"\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>|\[|\]|/[^\s/\[\]()<>]+|[-+]?(?:\d+\.?\d*|\.\d+)|[A-Za-z'""*]+"))
            {
                var tok = t.Value;
                if (tok.StartsWith("(") || tok.StartsWith("<") || tok.StartsWith("/") || tok == "[" || tok == "]" || char.IsDigit(tok[0]) || tok[0] == '-' || tok[0] == '+' || tok[0] == '.')
                { operands.Add(tok); continue; }
                switch (tok)
                {
                    case "q": stack.Push(ctm); break;
                    case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                    case "cm": ctm = ctm * new Matrix3d(new[] { N(5), N(3), 0, N(1), N(4), N(2), 0, N(0), 0, 0, 1, 0, 0, 0, 0, 1 }); break;
                    case "m": current = new List<Point3d> { P(N(1), N(0)) }; subpaths.Add((current, false)); break;
                    case "l": case "c": case "v": case "y":
                        if (current != null) current.Add(P(N(1), N(0))); break;
                    case "h": if (subpaths.Count > 0) subpaths[subpaths.Count - 1] = (subpaths[subpaths.Count - 1].Pts, true); break;
                    case "re":
                        {
                            double x = N(3), y = N(2), w = N(1), hh = N(0);
                            subpaths.Add((new List<Point3d> { P(x, y), P(x + w, y), P(x + w, y + hh), P(x, y + hh) }, true));
                            current = null;
                            break;
                        }
                    case "S": Paint(false); break;
                    case "s": case "f": case "F": case "f*": case "B": case "B*": case "b": case "b*": Paint(true); break;
                    case "n": subpaths.Clear(); current = null; break;
                    case "BT": textMatrix = lineMatrix = Matrix3d.Identity; break;
                    case "Tf": fontSize = N(0); break;
                    case "Td": case "TD": lineMatrix = lineMatrix * Matrix3d.Displacement(new Vector3d(N(1), N(0), 0)); textMatrix = lineMatrix; break;
                    case "Tm": textMatrix = lineMatrix = new Matrix3d(new[] { N(5), N(3), 0, N(1), N(4), N(2), 0, N(0), 0, 0, 1, 0, 0, 0, 0, 1 }); break;
                    case "Tj": case "'": case "\"": case "TJ":
                        {
                            // Only literal (…) strings are shown, with each escape reduced to the
                            // character after the backslash and no font encoding applied. Hex <…>
                            // strings are dropped, though a PDF reader decodes both kinds.
                            var strings = operands.Where(o => o.StartsWith("(")).Select(o => Regex.Replace(o.Substring(1, o.Length - 2), @"\\(.)", "$1"));
                            var s = string.Concat(strings);
                            if (s.Length > 0)
                                result.Add(new DBText { Position = ctm.Apply(textMatrix.Apply(Point3d.Origin)), Height = fontSize * (ctm * textMatrix).GetScale(), TextString = s });
                            break;
                        }
                }
                operands.Clear();
            }
            return result;
        }
    }
}
