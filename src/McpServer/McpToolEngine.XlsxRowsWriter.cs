/*
 * Turns drawing content into string rows laid out in header order, and moves such rows between
 * workbooks and the drawing. Three collectors walk one block table record inside the caller's
 * transaction. They emit rows for entities, block attributes or table cells, each projected onto
 * the caller's column list and capped by a row limit. The read action previews a parsed sheet. The
 * import action matches each sheet row to an object by hexadecimal handle and writes one value
 * into a tagged attribute or into extended data, all within a single transaction. The writer packs
 * rows into a one-sheet workbook zip built from five XML parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    #region excel_inspect：扫 CAD 元素 + 读写 .xlsx --------------------------------------------(excel_arrang)

    // ---------------------------------------- xl_inspect：把 CAD 里的可读元素扫成"候选表" ------------------
    // excel_inspect 只读：不临时建/删任何实体；不进块，不碰视口。
    private static void XlCollectEntities(Transaction tr, BlockTableRecord space, List<string> cols, List<string[]> rows, string? layerPattern, int limit, out bool truncated)
    {
        // Truncated is set only when the limit is reached while another object remains. So exactly
        // limit rows with nothing left reports false, and a limit of 0 on a non-empty space
        // reports true with no rows.
        truncated = false;
        foreach (ObjectId id in space)
        {
            if (rows.Count >= limit) { truncated = true; break; }
            Entity? ent = null;
            // An object that cannot be opened is skipped rather than aborting the scan;
            // non-entities become null through the cast and are dropped on the next line.
            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
            if (ent == null || ent is Viewport) continue;
            if (layerPattern != null && !CmpGlob(layerPattern, ent.Layer ?? "")) continue;

            // The dictionary ignores case, so a requested column such as "Handle" still finds
            // "handle". Keys absent from cols are dropped by XlRowOf, and requested columns with
            // no key here come out empty.
            var cell = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Point3d ip = CmpAnchor(ent);
            cell["handle"] = ent.Handle.ToString();
            cell["layer"] = ent.Layer ?? "";
            cell["type"] = ent.GetType().Name;
            cell["text"] = XlTextOf(ent);
            cell["length"] = XlLengthOf(ent);
            cell["area"] = XlAreaOf(ent);
            cell["closed"] = XlClosedOf(ent);
            cell["rotation"] = XlRotationOf(ent);       // °
            // XlNum rounds to six decimals and drops trailing zeros: 12.3400001 becomes "12.34"
            // and 5.0 becomes "5", always with a dot as separator.
            cell["insertX"] = XlNum(ip.X);
            cell["insertY"] = XlNum(ip.Y);
            rows.Add(XlRowOf(cols, cell));
        }
    }

    // 块属性：一行一个属性（Tag=Value），带上所属块参照的句柄、块名和图层
    private static void XlCollectAttributes(Transaction tr, BlockTableRecord space, List<string> cols, List<string[]> rows, string? layerPattern, int limit, out bool truncated)
    {
        truncated = false;
        foreach (ObjectId id in space)
        {
            if (rows.Count >= limit) { truncated = true; break; }
            // Only block references yield rows. Each attribute row carries the reference's handle,
            // which import later resolves back to the reference before searching its attributes by
            // tag.
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
            if (layerPattern != null && !CmpGlob(layerPattern, br.Layer ?? "")) continue;
            string blockName = "";
            try
            {
                // A failure reading the definition leaves blockName empty instead of dropping the
                // reference's attributes.
                if (tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) is BlockTableRecord btr)
                    blockName = btr.Name ?? "";
            }
            catch { }
            foreach (ObjectId aid in br.AttributeCollection)
            {
                // The limit is also checked per attribute. This break leaves only the inner loop,
                // and the outer check then sets truncated again and ends the scan.
                if (rows.Count >= limit) { truncated = true; break; }
                if (tr.GetObject(aid, OpenMode.ForRead) is not AttributeReference ar) continue;
                var cell = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["handle"] = br.Handle.ToString(),
                    ["blockName"] = blockName,
                    ["tag"] = ar.Tag ?? "",
                    ["value"] = ar.TextString ?? "",
                    ["layer"] = br.Layer ?? ""
                };
                rows.Add(XlRowOf(cols, cell));
            }
        }
    }

    // 已有表格（AcDbTable）：按行展开 —— 一行一个单元格，text = 该格文本
    private static void XlCollectTables(Transaction tr, BlockTableRecord space, List<string> cols, List<string[]> rows, string? layerPattern, int limit, out bool truncated)
    {
        truncated = false;
        foreach (ObjectId id in space)
        {
            if (rows.Count >= limit) { truncated = true; break; }
            // Every cell becomes its own row, so a 3 by 4 table produces 12 rows that share the
            // table's handle and differ in row and col.
            if (tr.GetObject(id, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Table tbl) continue;
            if (layerPattern != null && !CmpGlob(layerPattern, tbl.Layer ?? "")) continue;
            for (int r = 0; r < tbl.Rows.Count; r++)
            {
                for (int c = 0; c < tbl.Columns.Count; c++)
                {
                    // This break leaves only the column loop. Each later row hits the same check
                    // at c = 0 and breaks at once, and the outer check then ends the scan.
                    if (rows.Count >= limit) { truncated = true; break; }
                    string text;
                    // A cell whose text cannot be read yields an empty text rather than stopping
                    // the rest of the table.
                    try { text = tbl.Cells[r, c].TextString ?? ""; } catch { text = ""; }
                    var cell = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["handle"] = tbl.Handle.ToString(),
                        ["row"] = r.ToString(CultureInfo.InvariantCulture),
                        ["col"] = c.ToString(CultureInfo.InvariantCulture),
                        ["text"] = text
                    };
                    rows.Add(XlRowOf(cols, cell));
                }
            }
        }
    }

    // 把"字段名 → 值"按表头顺序铺成一行；缺的字段补空串
    private static string[] XlRowOf(List<string> cols, Dictionary<string, string> cell)
    {
        // For example, cols ["handle","area"] with a line entity gives [its handle, ""], because
        // XlAreaOf returns empty for a line.
        var r = new string[cols.Count];
        for (int i = 0; i < cols.Count; i++) r[i] = cell.TryGetValue(cols[i], out string? v) ? v ?? "" : "";
        return r;
    }

    // 单行/多行文字的显示文本；属性参照算它的可见文本
    private static string XlTextOf(Entity ent)
    {
        if (ent is DBText dt) return dt.TextString ?? "";
        if (ent is MText mt) return mt.Text ?? "";
        if (ent is AttributeReference ar) return ar.TextString ?? "";
        return "";
    }

    // 曲线实体的几何长度：直线/多段线/圆弧都能算，取终点参数处的距离（曲线全长）
    private static string XlLengthOf(Entity ent)
    {
        if (ent is not Curve c) return "";
        // The distance at the end parameter is the whole curve length. A curve that throws here
        // yields an empty cell instead of failing the row.
        try { return XlNum(c.GetDistanceAtParameter(c.EndParam)); }
        catch { return ""; }
    }

    // 面积：闭合型实体才给值（不闭合给空）—— 闭合多段线 / 圆 / 图案填充 / 面域
    private static string XlAreaOf(Entity ent)
    {
        if (ent is Hatch ha) { try { return XlNum(ha.Area); } catch { return ""; } }
        if (ent is Circle ci) { try { return XlNum(ci.Area); } catch { return ""; } }
        // An open polyline returns empty even though it has an Area, so a non-empty area marks a
        // closed shape. Polyline2d and Polyline3d fall through to empty.
        if (ent is Polyline pl) { if (!pl.Closed) return ""; try { return XlNum(pl.Area); } catch { return ""; } }
        if (ent is Region rg) { try { return XlNum(rg.Area); } catch { return ""; } }
        return "";
    }

    // 是否闭合：多段线用它自己的 Closed；不是多段线返回空（直线/圆的"闭合"由 area 是否非空体现）
    private static string XlClosedOf(Entity ent)
    {
        // Fixed lowercase strings are used, so the cell reads "true"/"false" regardless of how
        // bool would format itself.
        if (ent is Polyline pl) return pl.Closed ? "true" : "false";
        return "";
    }

    // 块参照 / 单行文字的方向（rotation，弧度换成°）
    private static string XlRotationOf(Entity ent)
    {
        // For example, a rotation of π/2 radians becomes "90"; every other entity type returns
        // empty.
        if (ent is BlockReference br) return XlNum(br.Rotation * 180.0 / Math.PI);
        if (ent is DBText dt) return XlNum(dt.Rotation * 180.0 / Math.PI);
        return "";
    }

    // 统一的数值格式化：保留 6 位小数，去尾零，免得生成的 .xlsx 里出现一串浮点噪点
    private static string XlNum(double v) => Math.Round(v, 6, MidpointRounding.AwayFromZero).ToString("0.######", CultureInfo.InvariantCulture);

    // ---------------------------------------- 读 .xlsx 预览 / 把 Excel 表回填到 CAD 实体 --------------
    // 回填按键列（默认 handle，即 inspect 产出的那一列）找实体；
    // target=attribute 只改块属性，target=xdata 只改扩展数据（注册名 CADQTO）—— 两种互不污染。
    private object XlReadAction(JsonElement args, string path, string sheet)
    {
        // Import uses the same XlTryRead parsing, so a file that previews here also reads there.
        if (!XlTryRead(path, sheet, out List<string[]> raw, out string? err))
            return new { ok = false, kind = "unsupported", message = err, hint = "确认是 .xlsx（不是改了扩展名的 .xls）、没有被密码保护、且 " + sheet + " 表存在" };
        bool hasHeader = true;
        // hasHeader defaults to true when absent. It is validated only when present, so a
        // non-boolean value is rejected rather than ignored.
        if (args.TryGetProperty("hasHeader", out _) && !TryReadBool(args, "hasHeader", out hasHeader, out string? e1))
            return new { ok = false, kind = "invalid_input", message = e1 };
        // With hasHeader false the first sheet row counts as data and columns comes back empty. An
        // empty sheet gives rows 0 and an empty preview either way.
        string[]? header = hasHeader && raw.Count > 0 ? raw[0] : null;
        int bodyStart = hasHeader && raw.Count > 0 ? 1 : 0;
        int dataRows = raw.Count - bodyStart;
        int preview = Math.Min(dataRows, 5); // 预览最多 5 行
        var sample = new List<string[]>();
        // For example, a header plus 12 data rows gives rows 12 and previewRows 5 (sheet rows 2 to
        // 6). A header plus 3 gives all 3.
        for (int i = 0; i < preview; i++) sample.Add(raw[bodyStart + i]);
        return new
        {
            ok = true,
            action = "read",
            path,
            sheet,
            rows = dataRows,
            columns = header ?? Array.Empty<string>(),
            preview = sample,
            previewRows = preview,
            hasHeader
        };
    }

    /// <summary>
    /// Import validates every argument and reads and checks the sheet before entering RunInDoc, so
    /// bad input returns without touching the document.
    /// </summary>
    private object XlImport(JsonElement args, string path, string sheet)
    {
        // A blank or missing keyColumn falls back to handle, the column the entity, attribute and
        // table scans emit.
        string keyColumn = (ReadStr(args, "keyColumn", out _) ?? "handle").Trim();
        if (keyColumn.Length == 0) keyColumn = "handle";
        string valueColumn = (ReadStr(args, "valueColumn", out bool hasVal) ?? "").Trim();
        if (!hasVal || valueColumn.Length == 0)
            return new { ok = false, kind = "invalid_input", message = "import 缺少 valueColumn（要写入哪一列的值）",
                hint = "例如 {\"action\":\"import\",\"valueColumn\":\"value\"}" };
        // target is lowercased, so "XData" and "xdata" are both accepted.
        string target = (ReadStr(args, "target", out _) ?? "attribute").Trim().ToLowerInvariant();
        if (target != "attribute" && target != "xdata")
            return new { ok = false, kind = "invalid_input", message = "target 非法：" + target, hint = "合法值：attribute（块属性）/ xdata（扩展数据）" };
        string attributeTag = (ReadStr(args, "attributeTag", out bool hasTag) ?? "").Trim();
        // attributeTag is required only for attribute; for xdata it is read but never used.
        if (target == "attribute" && (!hasTag || attributeTag.Length == 0))
            return new { ok = false, kind = "invalid_input", message = "target=attribute 时缺少 attributeTag（写哪个 Tag 的属性）",
                hint = "例如 {\"target\":\"attribute\",\"attributeTag\":\"BZ\"}" };

        // 读表（文件读取本身不需要主线程）
        if (!XlTryRead(path, sheet, out List<string[]> rows, out string? rerr))
            return new { ok = false, kind = "unsupported", message = rerr };
        // Import always treats the first sheet row as the header, whatever hasHeader says, so at
        // least one data row below it is required.
        if (rows.Count < 2)
            return new { ok = false, kind = "invalid_input", message = "表里没有数据行（只有表头或全空）" };

        string[] header = rows[0];
        // Matching ignores case and spaces around header cells, so a header " Handle " matches
        // keyColumn handle.
        int keyIdx = XlIndexOf(header, keyColumn);
        int valIdx = XlIndexOf(header, valueColumn);
        if (keyIdx < 0) return new { ok = false, kind = "invalid_input", message = "找不到键列：" + keyColumn, hint = "表头是：" + string.Join(", ", header) };
        if (valIdx < 0) return new { ok = false, kind = "invalid_input", message = "找不到值列：" + valueColumn, hint = "表头是：" + string.Join(", ", header) };

        return RunInDoc<object>(() =>
        {
            Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "unsupported", message = "没有活动文档" };
            Database db = doc.Database;
            int read = 0, applied = 0;
            var skipped = new List<object>();
            bool skippedN = false;
            // One transaction covers every row. A failing row is recorded in skipped and the loop
            // continues with the next.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                for (int i = 1; i < rows.Count; i++)
                {
                    string[] r = rows[i];
                    if (r == null) continue;
                    // A row shorter than the key column gives an empty key and is skipped. A row
                    // shorter than the value column gives an empty value, which is still written
                    // and so clears the target.
                    string key = keyIdx < r.Length ? (r[keyIdx] ?? "").Trim() : "";
                    string val = valIdx < r.Length ? (r[valIdx] ?? "") : "";
                    if (key.Length == 0) { XlSkip(skipped, ref skippedN, "", "键列为空"); continue; }
                    if (!XlTryHandleId(db, key, out ObjectId id)) { XlSkip(skipped, ref skippedN, key, "handle 不是合法十六进制"); continue; }
                    DBObject? obj = null;
                    // openErased is false, so opening an erased object throws. The exception is
                    // swallowed and the row is reported as a missing entity.
                    try { obj = tr.GetObject(id, OpenMode.ForRead, false); }
                    catch { }
                    if (obj == null) { XlSkip(skipped, ref skippedN, key, "实体不存在"); continue; }
                    // matched counts every object opened, including ones skipped afterwards for
                    // being the wrong type or lacking the tag, so matched can exceed written.
                    read++;
                    try
                    {
                        if (target == "attribute")
                        {
                            if (obj is not BlockReference br) { XlSkip(skipped, ref skippedN, key, "不是块参照，无法写属性（type=" + obj.GetType().Name + "）"); continue; }
                            // Only the first attribute whose tag matches, ignoring case, is
                            // changed.
                            AttributeReference? attr = XlFindAttribute(tr, br, attributeTag, forWrite: true);
                            if (attr == null) { XlSkip(skipped, ref skippedN, key, "块里没有 Tag=" + attributeTag + " 的属性"); continue; }
                            attr.TextString = val;
                            applied++;
                        }
                        else
                        {
                            // The object is opened again for write through the same transaction,
                            // since the earlier open was read-only.
                            XlWriteXData(tr.GetObject(id, OpenMode.ForWrite), val);
                            applied++;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        XlSkip(skipped, ref skippedN, key, "写入失败：" + ex.GetType().Name + "：" + ex.Message);
                    }
                }
                // With nothing written, the transaction is disposed without Commit, which aborts
                // it, so an all-skipped import leaves the database unchanged.
                if (applied > 0) tr.Commit();
            }
            var notes = new List<string>
            {
                "import 只按 " + keyColumn + " 精确匹配，不做模糊匹配；找不到的行进 skipped[]。",
                target == "attribute"
                    ? "写入的是块属性 Tag=" + attributeTag + "；同一块有多个属性时只改第一个匹配的。"
                    : "写入的是 XData（注册名 CADQTO），同名旧值会先清掉再写，避免叠加。",
                "一行失败不会回滚整批，但 skipped[] 里会给出原因（超过 50 条时截断）。"
            };
            // rows counts every line under the header, including null and skipped ones.
            return new
            {
                ok = true,
                action = "import",
                path,
                sheet, target,
                rows = rows.Count - 1,
                matched = read, written = applied,
                skipped, skippedTruncated = skippedN,
                notes
            };
        });
    }

    private static void XlSkip(List<object> skipped, ref bool truncated, string key, string reason)
    {
        // After 50 entries further reasons are dropped and only the flag shows that some were
        // lost; matched and written stay exact.
        if (skipped.Count >= 50) { truncated = true; return; }
        skipped.Add(new { key, reason });
    }

    // 把表里的键解析成实体：键是"句柄 = inspect 返回的 handle[] 列"，十六进制 ASCII
    private static bool XlTryHandleId(Database db, string hex, out ObjectId id)
    {
        id = ObjectId.Null;
        // HexNumber accepts bare hex digits with optional surrounding spaces: "1A3F" parses as
        // 6719, while "0x1A3F" or "G1" fail.
        if (!long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long h)) return false;
        // TryGetObjectId returns false for a handle the database does not know; any exception is
        // also turned into false.
        try { return db.TryGetObjectId(new Handle(h), out id); }
        catch { return false; }
    }

    // 按 Tag 精确匹配块属性（不比大小写）；找不到返回 null
    private static AttributeReference? XlFindAttribute(Transaction tr, BlockReference br, string tag, bool forWrite)
    {
        // Every attribute examined is opened in the requested mode, so with forWrite the
        // attributes before the match are opened for write as well.
        var mode = forWrite ? OpenMode.ForWrite : OpenMode.ForRead;
        foreach (ObjectId aid in br.AttributeCollection)
        {
            if (tr.GetObject(aid, mode) is not AttributeReference ar) continue;
            // The first match wins; later attributes with the same tag are never reached.
            if (string.Equals(ar.Tag, tag, StringComparison.OrdinalIgnoreCase)) return ar;
        }
        return null;
    }

    // 写扩展数据：注册名 CADQTO。已有 CADQTO 时先把旧值清掉再写，避免叠加
    private static void XlWriteXData(DBObject obj, string value)
    {
        Database db = obj.Database;
        Transaction tr = db.TransactionManager.TopTransaction;
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (!rat.Has(XlAppName))
        {
            rat.UpgradeOpen();
            var ratr = new RegAppTableRecord { Name = XlAppName };
            rat.Add(ratr);
            tr.AddNewlyCreatedDBObject(ratr, true);
        }
        ResultBuffer? old = obj.XData;
        // Scans existing XData for an entry naming XlAppName before anything is written.
        if (old != null && old.AsArray().Length > 0)
        {
            bool had = false;
            foreach (TypedValue tv in old.AsArray())
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName && string.Equals(Convert.ToString(tv.Value), XlAppName, StringComparison.Ordinal)) { had = true; break; }
            if (had)
            {
                var keep = new ResultBuffer(new TypedValue((short)DxfCode.ExtendedDataRegAppName, XlAppName));
                obj.XData = keep;
            }
        }
        // The final buffer holds the application name followed by exactly one ASCII string; a null
        // value becomes an empty string.
        var rb = new ResultBuffer(
            new TypedValue((short)DxfCode.ExtendedDataRegAppName, XlAppName),
            new TypedValue((short)DxfCode.ExtendedDataAsciiString, value ?? ""));
        obj.XData = rb;
    }

    // ---------------------------------------- 列表工具 ------------------------------------------------------
    private static int XlIndexOf(string[] header, string name)
    {
        // A null header yields -1, which import reports as a missing column. With duplicate header
        // names the leftmost column wins.
        if (header == null) return -1;
        for (int i = 0; i < header.Length; i++)
            if (string.Equals((header[i] ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    // ---------------------------------------- 写最简 .xlsx（OOXML + Zip，不引 NuGet）-----------------------
    // 只写一张表：[Content_Types].xml + _rels/* + xl/workbook.xml + worksheets/sheet1.xml；
    // 内容一律走 inlineStr（<is><t>…</t></is>），不引 sharedStrings.xml。
    private static void XlWrite(Stream s, string sheetName, List<string[]> rows)
    {
        // leaveOpen keeps the caller's stream usable after the archive is disposed. The zip's
        // central directory is written at that disposal, so s holds a complete workbook only once
        // XlWrite returns.
        using (var zip = new ZipArchive(s, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Entry paths must match the PartName overrides in XlContentTypes and the Target paths
            // in both relationship parts; renaming one means renaming the others.
            XlAddEntry(zip, "[Content_Types].xml", XlContentTypes());
            XlAddEntry(zip, "_rels/.rels", XlRootRels());
            XlAddEntry(zip, "xl/workbook.xml", XlWorkbook(sheetName));
            XlAddEntry(zip, "xl/_rels/workbook.xml.rels", XlWorkbookRels());
            XlAddEntry(zip, "xl/worksheets/sheet1.xml", XlSheet(rows));
        }
    }

    // 进 using 再释放流：不显式 Dispose 的话 Zip 条目不完整，外头读到的是半成品 .xlsx
    private static void XlAddEntry(ZipArchive zip, string name, XDocument doc)
    {
        using Stream entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // DisableFormatting writes the XML without indentation whitespace.
        doc.Save(entry, SaveOptions.DisableFormatting);
    }

    private static XDocument XlContentTypes()
    {
        // The rels and xml extensions get defaults. The workbook and sheet need overrides, because
        // the generic xml default would not mark them as spreadsheet parts.
        XNamespace ct = (XNamespace)"http://schemas.openxmlformats.org/package/2006/content-types";
        const string mainXml = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml";
        const string workbookCt = mainXml;
        const string sheetXml = "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml";
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new object[]
        {
            new XElement(ct + "Types",
                new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", workbookCt)),
                new XElement(ct + "Override", new XAttribute("PartName", "/xl/worksheets/sheet1.xml"), new XAttribute("ContentType", sheetXml)))
        });
    }

    /// <summary>
    /// The single package relationship names xl/workbook.xml as the main document.
    /// </summary>
    private static XDocument XlRootRels()
    {
        XNamespace ns = XlPkgRel;
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new object[]
        {
            new XElement(ns + "Relationships",
                new XElement(ns + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))
        });
    }

    /// <summary>
    /// The sheet's r:id value rId1 must equal the Id in XlWorkbookRels, and sheetName becomes the
    /// sheet's tab name.
    /// </summary>
    private static XDocument XlWorkbook(string sheetName)
    {
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new object[]
        {
            new XElement(XlMain + "workbook",
                new XAttribute(XNamespace.Xmlns + "r", XlRel.NamespaceName),
                new XElement(XlMain + "sheets",
                    new XElement(XlMain + "sheet", new XAttribute("name", sheetName), new XAttribute("sheetId", "1"), new XAttribute(XlRel + "id", "rId1"))))
        });
    }

    /// <summary>
    /// Target is relative to the xl folder holding workbook.xml, so worksheets/sheet1.xml resolves
    /// to the entry XlWrite adds.
    /// </summary>
    private static XDocument XlWorkbookRels()
    {
        XNamespace ns = XlPkgRel;
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new object[]
        {
            new XElement(ns + "Relationships",
                new XElement(ns + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"), new XAttribute("Target", "worksheets/sheet1.xml")))
        });
    }

    /// <summary>
    /// Every list entry gets a row element numbered from 1, even when null, so sheet row numbers
    /// stay aligned with list positions.
    /// </summary>
    private static XDocument XlSheet(List<string[]> rows)
    {
        var sheetData = new XElement(XlMain + "sheetData");
        for (int r = 0; r < rows.Count; r++)
        {
            string[] row = rows[r];
            var xr = new XElement(XlMain + "row", new XAttribute("r", (r + 1).ToString(CultureInfo.InvariantCulture)));
            if (row != null)
            {
                for (int c = 0; c < row.Length; c++)
                {
                    // Empty cells after XlSanitize are omitted but c still advances, so later
                    // cells in the row keep their column letters.
                    string v = XlSanitize(row[c]);
                    if (v.Length == 0) continue; // 空值不写单元格（省字节）
                    xr.Add(new XElement(XlMain + "c",
                        new XAttribute("r", XlCellRef(c, r + 1)),
                        new XAttribute("t", "inlineStr"),
                        new XElement(XlMain + "is", new XElement(XlMain + "t", v))));
                }
            }
            sheetData.Add(xr);
        }
        return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new object[]
        {
            new XElement(XlMain + "worksheet", sheetData)
        });
    }

    // 列下标（0 起）+ 行号 → A1 坐标：列字母 "A".."Z"、"AA".."AZ"…
    private static string XlCellRef(int col, int row)
    {
        var sb = new StringBuilder();
        int n = col;
        // Bijective base 26: col 27 takes 27 % 26 = 1 giving "B" and n becomes 0; then 0 gives "A"
        // and n becomes -1, so (27, 3) yields "AB3". Col 25 gives "Z" directly.
        do { sb.Insert(0, (char)('A' + n % 26)); n = n / 26 - 1; } while (n >= 0);
        return sb.ToString() + row.ToString(CultureInfo.InvariantCulture);
    }

    #endregion
}
