/*
 * Reads one worksheet of an xlsx workbook by opening the file as a zip and parsing its XML parts
 * directly. It also compares the active drawing's current space with a second DWG or DXF file that
 * is loaded into a separate database. For the workbook, XlTryRead resolves the sheet's part
 * through workbook.xml and its relationships, loads the shared string table once, and turns every
 * row into a string array padded to one common width. DrawingCompare first checks its JSON
 * arguments. Inside RunInDoc it then builds one record per entity for each drawing with CmpCollect
 * and CmpAnchor, hands both lists to CmpPair, and assembles counts, notes and optional item lists.
 * Failures on both paths come back as result objects with ok=false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Xml.Linq;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>
    /// 本地工具调用引擎：图纸比对与 xlsx 读取等辅助工具。
    /// </summary>
    public sealed partial class McpToolEngine
    {
        /// <summary>去掉 XML 不允许的字符（保留制表、换行、回车）。</summary>
        static string XlSanitize(string s)
        {
            // Null and empty input both give an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(s)) return "";
            // The first pass only scans the string, so when every character is allowed the
            // original string is returned and no builder is allocated.
            bool dirty = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsSurrogatePair(s, i)) { i++; continue; }
                if (!IsXmlChar(s[i])) { dirty = true; break; }
            }
            if (!dirty) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsSurrogatePair(s, i)) { sb.Append(s, i, 2); i++; continue; }
                if (IsXmlChar(s[i])) sb.Append(s[i]);
            }
            return sb.ToString();

            // The allowed set is tab, line feed, carriage return, U+0020 to U+D7FF and U+E000 to
            // U+FFFD, plus characters above U+FFFF. A well-formed surrogate pair is kept whole,
            // while a lone UTF-16 half falls between those ranges and is removed.
            static bool IsXmlChar(char ch) =>
                ch == '\t' || ch == '\n' || ch == '\r' || (ch >= ' ' && ch <= '\uD7FF') || (ch >= '\uE000' && ch <= '\uFFFD');
        }

        /// <summary>直接解 xlsx（zip + XML）读取一个工作表，按列号补齐成矩形行。</summary>
        static bool XlTryRead(string path, string sheetName, out List<string[]> rows, out string error)
        {
            // Both out values are set before anything can fail, so every return path leaves rows
            // as a list and error either null or a message.
            rows = new List<string[]>();
            error = null;
            try
            {
                // FileShare.ReadWrite lets the workbook be read while another process still has it
                // open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // Returns null when the name is not listed, its relationship is missing, or
                    // the target part is absent from the zip.
                    string sheetPath = XlResolveSheetPath(zip, sheetName);
                    if (sheetPath == null) { error = "找不到工作表：" + sheetName; return false; }
                    // The shared string table is loaded once per call. Cells of type "s" hold an
                    // index into this list.
                    List<string> shared = XlReadSharedStrings(zip);
                    ZipArchiveEntry entry = zip.GetEntry(sheetPath);
                    if (entry == null) { error = "zip 里缺少 " + sheetPath; return false; }
                    XDocument doc;
                    using (Stream s = entry.Open()) doc = XDocument.Load(s);
                    if (doc.Root == null) { error = sheetPath + " 不是合法 XML"; return false; }

                    // maxCol is the widest column index seen in any row, so that every output row
                    // can get the same length.
                    int maxCol = 0;
                    var cellRows = new List<Dictionary<int, string>>();
                    // Output rows follow the order of the row elements, and the row number in
                    // their r attribute is not used. Blank rows that the file leaves out are
                    // therefore not recreated, while a row element without cells still yields a
                    // row of empty strings.
                    foreach (XElement row in doc.Root.Descendants(XlMain + "row"))
                    {
                        var cells = new Dictionary<int, string>();
                        foreach (XElement c in row.Elements(XlMain + "c"))
                        {
                            // Example: r="C5" gives column 2. A cell with no r attribute gives -1
                            // and is skipped, and the 10000 cap bounds the width of every array
                            // built below.
                            int col = XlColOf((string)c.Attribute("r"));
                            if (col < 0 || col > 10000) continue;
                            // If two cells in one row resolve to the same column, the later one
                            // overwrites the earlier.
                            cells[col] = XlCellValue(c, shared);
                            if (col > maxCol) maxCol = col;
                        }
                        cellRows.Add(cells);
                    }
                    foreach (Dictionary<int, string> cells in cellRows)
                    {
                        // Example: a maxCol of 3 gives arrays of 4 strings, with missing cells set
                        // to "". A sheet with no cells at all still gives one-element rows,
                        // because maxCol stays 0.
                        var arr = new string[maxCol + 1];
                        for (int i = 0; i <= maxCol; i++)
                            arr[i] = cells.TryGetValue(i, out string v) ? v : "";
                        rows.Add(arr);
                    }
                }
                return true;
            }
            catch (InvalidDataException)
            {
                // ZipArchive throws InvalidDataException when the bytes are not a zip archive,
                // which covers the older binary workbook format as well as truncated files.
                error = "不是合法的 zip 包（可能只是把 .xls 改了扩展名，或文件损坏）";
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a missing file, denied access or malformed XML, is
                // reported with the exception type name.
                error = "读取失败：" + ex.GetType().Name + "：" + ex.Message;
                return false;
            }
        }

        /// <summary>workbook.xml 按表名找 r:id，再经 workbook.xml.rels 解析出工作表在 zip 里的路径。</summary>
        static string XlResolveSheetPath(ZipArchive zip, string sheetName)
        {
            ZipArchiveEntry wb = zip.GetEntry("xl/workbook.xml");
            // Without workbook.xml there is no sheet list to search, so the sheet cannot be
            // resolved.
            if (wb == null) return null;
            string relId = null;
            XDocument wbDoc;
            using (Stream s = wb.Open()) wbDoc = XDocument.Load(s);
            if (wbDoc.Root != null)
            {
                foreach (XElement sheet in wbDoc.Root.Descendants(XlMain + "sheet"))
                {
                    // The name match is ordinal and case-sensitive, and the first sheet with that
                    // name wins.
                    if (string.Equals((string)sheet.Attribute("name"), sheetName, StringComparison.Ordinal))
                    {
                        relId = (string)sheet.Attribute(XlRel + "id");
                        break;
                    }
                }
            }
            if (relId == null) return null;

            string target = null;
            ZipArchiveEntry rels = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (rels != null)
            {
                XDocument relDoc;
                using (Stream s = rels.Open()) relDoc = XDocument.Load(s);
                if (relDoc.Root != null)
                {
                    foreach (XElement rel in relDoc.Root.Elements(XlPkgRel + "Relationship"))
                    {
                        // The relationship Id is compared as an exact string against the r:id
                        // taken from the sheet element.
                        if ((string)rel.Attribute("Id") == relId)
                        {
                            target = (string)rel.Attribute("Target");
                            break;
                        }
                    }
                }
            }
            if (target == null) return null;
            // Targets are usually relative to the xl folder. Example: "worksheets/sheet1.xml"
            // becomes "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet2.xml" loses its
            // leading slash and is kept.
            target = target.Replace('\\', '/').TrimStart('/');
            if (!target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) target = "xl/" + target;
            // A non-null result always names an entry that exists in the archive.
            return zip.GetEntry(target) == null ? null : target;
        }

        /// <summary>读取共享字符串表；si 下所有 t 拼接（含富文本片段）。</summary>
        static List<string> XlReadSharedStrings(ZipArchive zip)
        {
            var list = new List<string>();
            ZipArchiveEntry entry = zip.GetEntry("xl/sharedStrings.xml");
            // A workbook without a sharedStrings part gives an empty list, so every "s" cell then
            // reads as "".
            if (entry == null) return list;
            XDocument doc;
            using (Stream s = entry.Open()) doc = XDocument.Load(s);
            if (doc.Root == null) return list;
            foreach (XElement si in doc.Root.Elements(XlMain + "si"))
            {
                var sb = new StringBuilder();
                foreach (XElement t in si.Descendants(XlMain + "t").Where(t => t.Parent?.Name != XlMain + "rPh")) sb.Append(t.Value);
                // One entry is added for every si, even an empty one, so list positions stay equal
                // to the indexes that cells refer to.
                list.Add(sb.ToString());
            }
            return list;
        }

        /// <summary>单元格取值：内联字符串、共享字符串索引，其余原样返回 v 的文本。</summary>
        static string XlCellValue(XElement c, List<string> shared)
        {
            string type = (string)c.Attribute("t");
            // Inline string cells keep their text in is/t elements rather than in v, and several
            // runs are joined in document order.
            if (type == "inlineStr")
            {
                var sb = new StringBuilder();
                foreach (XElement t in c.Descendants(XlMain + "t")) sb.Append(t.Value);
                return sb.ToString();
            }
            XElement v = c.Element(XlMain + "v");
            // A cell with no v element, for example one that carries only a style, reads as "".
            if (v == null) return "";
            string raw = v.Value ?? "";
            if (type == "s")
            {
                // Example: v="3" returns shared[3]. A negative index, text that is not a number,
                // or an index past the end of the list gives "".
                if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx) && idx >= 0 && idx < shared.Count)
                    return shared[idx];
                return "";
            }
            // Numbers, booleans, errors and cached formula results are returned as the raw stored
            // text. A date stays a serial number and a boolean stays "1" or "0".
            return raw;
        }

        /// <summary>单元格引用（如 "AB12"）转 0 起列号；没有字母时返回 -1。</summary>
        static int XlColOf(string r)
        {
            // Example: "AB12" reads A as 1, then B as 1*26+2=28, stops at '1' and returns 27. "12"
            // has no letters and returns -1. Letters after the first digit are ignored.
            if (string.IsNullOrEmpty(r)) return -1;
            int col = 0;
            bool any = false;
            foreach (char ch in r)
            {
                if (ch >= 'A' && ch <= 'Z') { col = col * 26 + (ch - 'A' + 1); any = true; }
                else if (ch >= 'a' && ch <= 'z') { col = col * 26 + (ch - 'a' + 1); any = true; }
                else break;
            }
            return any ? col - 1 : -1;
        }

        /// <summary>比对当前图与另一张 DWG/DXF 的实体差异；对比图只读打开。</summary>
        public object DrawingCompare(JsonElement args)
        {
            // The has flag separates a missing path from one that is present but blank after
            // trimming, and both are rejected.
            string path = (ReadStr(args, "path", out bool has) ?? "").Trim();
            if (!has || path.Length == 0)
                return new { ok = false, kind = "invalid_input", message = "缺少 path（要比对的 DWG 路径）", hint = "传绝对路径；对比图只会被只读打开，不会被修改" };

            // Mode and detail are lowercased before checking, so "Geometry" is accepted. Mode is
            // later passed to both entity collection and pairing.
            string mode = (ReadStr(args, "mode", out _) ?? "all").Trim().ToLowerInvariant();
            if (mode != "all" && mode != "geometry" && mode != "text" && mode != "property")
                return new { ok = false, kind = "invalid_input", message = "mode 非法：" + mode, hint = "合法值：all / geometry / text / property" };
            string detail = (ReadStr(args, "detail", out _) ?? "summary").Trim().ToLowerInvariant();
            if (detail != "summary" && detail != "items")
                return new { ok = false, kind = "invalid_input", message = "detail 非法：" + detail, hint = "合法值：summary（只给计数）/ items（带明细）" };
            bool includeXrefs = false;
            // includeXrefs is parsed only when present. Left false, it drops xref and overlay
            // block references, underlays and raster images from both drawings.
            if (args.TryGetProperty("includeXrefs", out _) && !TryReadBool(args, "includeXrefs", out includeXrefs, out string err))
                return new { ok = false, kind = "invalid_input", message = err };
            double tolerance = GeomTolLen;
            if (args.TryGetProperty("tolerance", out JsonElement tolJ))
            {
                double tv;
                // Tolerance accepts a JSON number or a numeric string read with the invariant
                // culture, so "0.5" is accepted and "0,5" is rejected.
                if (tolJ.ValueKind == JsonValueKind.Number) tv = tolJ.GetDouble();
                else if (tolJ.ValueKind == JsonValueKind.String && double.TryParse(tolJ.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ts)) tv = ts;
                else return new { ok = false, kind = "invalid_input", message = "tolerance 需要数字（图形单位）" };
                // Zero is allowed and means positions must match exactly. Negative, NaN and
                // infinite values are rejected.
                if (tv < 0 || double.IsNaN(tv) || double.IsInfinity(tv)) return new { ok = false, kind = "invalid_input", message = "tolerance 必须是非负有限数，收到：" + tv };
                tolerance = tv;
            }
            int limit = 200;
            if (args.TryGetProperty("limit", out JsonElement limJ))
            {
                // Limit must be a JSON number that fits an int and is above zero, so "50" given as
                // a string, 2.5, or 0 are rejected. It only caps the detail lists.
                if (limJ.ValueKind != JsonValueKind.Number || !limJ.TryGetInt32(out int lv) || lv <= 0) return new { ok = false, kind = "invalid_input", message = "limit 需要正整数" };
                limit = lv;
            }
            System.Collections.Generic.List<string> layers = null;
            if (args.TryGetProperty("layers", out JsonElement layJ))
            {
                if (layJ.ValueKind != JsonValueKind.Array) return new { ok = false, kind = "invalid_input", message = "layers 需要字符串数组（支持 * 通配）" };
                layers = new System.Collections.Generic.List<string>();
                foreach (JsonElement le in layJ.EnumerateArray())
                {
                    if (le.ValueKind != JsonValueKind.String) return new { ok = false, kind = "invalid_input", message = "layers 里只能放字符串" };
                    layers.Add(le.GetString());
                }
                // An empty layers array is treated like no filter, which keeps every layer.
                if (layers.Count == 0) layers = null;
            }

            // Path and extension checks run before RunInDoc, so bad input returns without opening
            // any transaction on the drawing.
            if (!File.Exists(path))
                return new { ok = false, kind = "invalid_input", message = "文件不存在：" + path, hint = "确认路径是绝对路径、且没有写错盘符；网络路径要先连上" };
            string ext = Path.GetExtension(path) ?? "";
            if (!ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
                return new { ok = false, kind = "invalid_input", message = "只支持 .dwg / .dxf，收到：" + ext, hint = "用 drawing_saveas 另存成 DWG 再比对" };

            // 当前图：只读遍历；对比图：独立 Database + 独立事务（绝不触碰当前图的 Database/StartTransaction）。
            // Database 构造与 ReadDwgFile 都可能抛 AutoCAD Runtime.Exception，统一捕获成工具错误，不让命令失败。
            // 指纹表会按实体数成比例占内存 → 硬限 20 万实体，超出明确拒绝、告诉怎么缩小范围。
            return RunInDoc<object>(() =>
            {
                Document curDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (curDoc == null) return new { ok = false, kind = "unsupported", message = "没有活动文档（只在无图形会话下会发生）" };
                Database curDb = curDoc.Database;
                List<CmpRec> cur, old;
                string curName, oldName, oldVer;
                try
                {
                    // This transaction is disposed without Commit, so reading the current drawing
                    // changes nothing. CurrentSpaceId limits the comparison to whichever space is
                    // active, model or layout.
                    using (Transaction t = curDb.TransactionManager.StartTransaction())
                    {
                        cur = CmpCollect(curDb, t, curDb.CurrentSpaceId, mode, includeXrefs, layers, out int _);
                        curName = Path.GetFileNameWithoutExtension(curDoc.Name ?? "");
                        // Checking the current drawing's count first avoids loading the other file
                        // when the current side is already too large.
                        if (cur.Count > CmpMaxEntities) return new { ok = false, kind = "invalid_input", message = "当前图实体过多（" + cur.Count + "）", hint = "上限 " + CmpMaxEntities + "；先用 layer 参数缩小范围" };
                    }
                    // The arguments ask for no default drawing content and no associated document,
                    // so the compared file lives only in this database and is disposed at the end
                    // of the block.
                    using (Database oldDb = new(false, true))
                    {
                        if (ext.Equals(".dxf", StringComparison.OrdinalIgnoreCase)) oldDb.DxfIn(path, null);
                        else oldDb.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                        // CloseInput(true) loads all objects into memory and lets go of the source
                        // file before any transaction is opened.
                        oldDb.CloseInput(true);
                        oldVer = oldDb.OriginalFileVersion.ToString();
                        oldName = Path.GetFileNameWithoutExtension(path);
                        using (Transaction t2 = oldDb.TransactionManager.StartTransaction())
                            old = CmpCollect(oldDb, t2, oldDb.CurrentSpaceId, mode, includeXrefs, layers, out int _);
                    }
                }
                catch (Autodesk.AutoCAD.Runtime.Exception ex)
                {
                    return new { ok = false, kind = "engine", status = ex.ErrorStatus.ToString(), message = "打开对比图失败：" + ex.Message, hint = "若 ErrorStatus 含 VersionMismatch/DwgNeedsRecovery，先在对应版本 CAD 里另存为本机版本，或先 RECOVER" };
                }
                catch (Exception ex) { return new { ok = false, kind = "engine", message = "打开对比图失败：" + ex.GetType().Name + "：" + ex.Message, hint = "确认文件没坏、不是加密图纸、且当前 CAD 版本能打开它" }; }
                // This second check covers the compared drawing, which is only counted after it is
                // read.
                if (cur.Count > CmpMaxEntities || old.Count > CmpMaxEntities)
                    return new { ok = false, kind = "invalid_input", message = "实体过多（当前 " + cur.Count + " / 对比 " + old.Count + "）", hint = "上限 " + CmpMaxEntities + "；先用 layers 参数缩小范围" };

                // Counts are taken from CmpPair's full lists, before any limit is applied.
                CmpPairResult df = CmpPair(cur, old, tolerance, mode);
                var notes = new List<string>
                {
                    "方向：path 视为旧版本，added = 当前图有而对比图没有（当前图新增）。",
                    "块参照只比块参照本身（名称/插入点/旋转/缩放），不递归展开块内实体。",
                    "实体移动距离超过 tolerance 时会算成 added + removed，而不是 modified —— 本实现不做全局最优匹配，只做锚点邻近配对。",
                    "按锚点配对：Line 用中点、Arc/Circle 用圆心、Polyline 用首顶点、文本与块参照用插入点；其余类型退化为包围盒中心。",
                    "匿名块名（Table 的 *T、标注的 *D、匿名块的 *U）在 DXF 往返时会被 AutoCAD 重新编号，因此指纹里只保留类型前缀、丢掉序号。" +
                    "副作用：同一位置上换成另一张内容不同的 Table 会被判 unchanged —— 这类要逐格比表格内容，本工具做不到，请用 entity_table_read 单独核。",
                };
                // Notes specific to the mode are appended after the fixed notes, so callers always
                // see the general matching rules first.
                if (mode == "all" || mode == "property") notes.Add("property 差异只看图层/颜色/线型/线宽；模式 " + mode + " 下同位置同类型但属性不同也会记进 modified，reason=property。");
                if (mode == "text") notes.Add("text 模式只比 Text/MText/AttributeReference，几何变化不会出现在结果里。");
                if (mode == "geometry") notes.Add("geometry 模式不看文本内容与颜色线型，只比几何指纹。");
                notes.Add("图案填充、标注、多行文字的格式差异（字体/字高/对齐）可能漏检。");

                // Example: 120 current and 118 compared records report scanned=238. Entities
                // removed by filters or skipped are not counted.
                var result = new Dictionary<string, object?>
                {
                    ["ok"] = true, ["path"] = path, ["currentDrawing"] = curName ?? "", ["comparedDrawing"] = oldName ?? "", ["comparedVersion"] = oldVer ?? "",
                    ["mode"] = mode, ["tolerance"] = tolerance,
                    ["counts"] = new { added = df.Added.Count, removed = df.Removed.Count, modified = df.Modified.Count, unchanged = df.Unchanged, scanned = cur.Count + old.Count },
                    ["notes"] = notes,
                };
                if (detail == "items")
                {
                    // Each list is cut to limit on its own. truncated is true when any one of the
                    // three was cut.
                    var items = new Dictionary<string, object?>
                    {
                        ["added"] = CmpBrief(df.Added, limit, out bool t1),
                        ["removed"] = CmpBrief(df.Removed, limit, out bool t2),
                        ["modified"] = CmpModified(df.Modified, limit, out bool t3),
                    };
                    result["items"] = items;
                    result["truncated"] = t1 || t2 || t3;
                    if (t1 || t2 || t3) result["truncatedNote"] = "每类最多返回 " + limit + " 条；counts 里的数字是全量，不受 limit 影响。";
                }
                else result["truncated"] = false;
                return result;
            });
        }

        /// <summary>采集当前上下文（模型/图纸布局 BTR）的实体清单。</summary>
        static List<CmpRec> CmpCollect(Database db, Transaction tr, ObjectId spaceId, string mode, bool includeXrefs,
            List<string> layers, out int skipped)
        {
            // Callers receive the skipped count but discard it, so skipped entities leave no trace
            // in the result.
            skipped = 0;
            var list = new List<CmpRec>();
            // If spaceId does not open as a block table record, an empty list is returned and no
            // exception is raised.
            if (!(tr.GetObject(spaceId, OpenMode.ForRead) is BlockTableRecord space)) return list;
            foreach (ObjectId id in space)
            {
                Entity ent = null;
                // Objects that fail to open or are not entities are counted as skipped and never
                // compared.
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { skipped++; continue; }
                if (ent == null) { skipped++; continue; }
                // Viewports are left out entirely, which mainly affects layout spaces.
                if (ent is Viewport) continue;
                string layer = ent.Layer ?? "";
                if (!includeXrefs)
                {
                    if (ent is BlockReference br && !br.BlockTableRecord.IsNull)
                    {
                        // Whether a block reference is an xref is decided by its definition's
                        // external or overlay flag, not by its name.
                        var btr2 = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (btr2 != null && (btr2.IsFromExternalReference || btr2.IsFromOverlayReference)) continue;
                    }
                    if (ent is UnderlayReference || ent is RasterImage) continue;
                }
                // The layer filter runs after the xref filter and uses the raw layer name.
                if (layers != null && !CmpLayerMatch(layer, layers)) continue;
                // Text, MText and attribute references form the text set: text mode keeps only
                // them, geometry mode drops them, and all and property keep everything.
                bool isText = ent is DBText || ent is MText || ent is AttributeReference;
                if (mode == "text" && !isText) continue;
                if (mode == "geometry" && isText) continue;
                string fp;
                try { fp = CmpFingerprint(ent, mode); }
                catch { skipped++; continue; }
                // A null fingerprint is treated like a failed one, so the entity is skipped rather
                // than compared on an empty key.
                if (fp == null) { skipped++; continue; }
                // Type is the runtime class name, and Handle is the drawing handle turned into a
                // string.
                list.Add(new CmpRec { Handle = ent.Handle.ToString(), Layer = layer, Type = ent.GetType().Name, Anchor = CmpAnchor(ent), Fingerprint = fp, Props = CmpProps(ent) });
            }
            return list;
        }

        /// <summary>配对用锚点：几何中心的可比近似（Line 中点、Arc/Circle 圆心、Polyline 首顶点、文本插入点）。</summary>
        static Point3d CmpAnchor(Entity ent)
        {
            // Example: a line from (0,0,0) to (10,4,0) is anchored at (5,2,0).
            if (ent is Line ln) return new Point3d((ln.StartPoint.X + ln.EndPoint.X) / 2, (ln.StartPoint.Y + ln.EndPoint.Y) / 2, (ln.StartPoint.Z + ln.EndPoint.Z) / 2);
            if (ent is Arc a) return a.Center;
            if (ent is Circle c) return c.Center;
            // The first vertex is used as stored, with Elevation as Z. A polyline with no vertices
            // falls through to the extents fallback.
            if (ent is Polyline pl && pl.NumberOfVertices > 0) { Point2d pt = pl.GetPoint2dAt(0); return new Point3d(pt.X, pt.Y, pl.Elevation); }
            if (ent is DBText t) return t.Position;
            if (ent is MText mt) return mt.Location;
            if (ent is AttributeReference at) return at.Position;
            if (ent is BlockReference br) return br.Position;
            if (ent is DBPoint dp) return dp.Position;
            try
            {
                // Entities without type-specific handling are anchored at the centre of their
                // bounding box. Any that throw when asked for extents are all anchored at the
                // origin, so they can only pair with each other there.
                Extents3d e = ent.GeometricExtents;
                return new Point3d((e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2, (e.MinPoint.Z + e.MaxPoint.Z) / 2);
            }
            catch { return Point3d.Origin; }
        }
    }
}
