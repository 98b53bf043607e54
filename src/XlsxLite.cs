/*
 * Reads one worksheet of an .xlsx package into a DataTable whose string columns are named A, B, C
 * and so on, opening the zip archive directly. ReadSheet finds the sheet part through workbook.xml
 * and its relationships file, loads the shared-string list, then turns the cell elements into
 * sparse rows. SheetNames lists the sheet names from the same workbook.xml. Both methods open the
 * file with FileShare.ReadWrite so a workbook held open elsewhere can still be read, and both
 * catch every exception, returning null or an empty list instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// xlsx（SpreadsheetML）最小读取器，只为设计土方量"Excel 比较"服务：把一张工作表读成扁平表。
    ///
    /// - 只读 .xlsx（OOXML 压缩包），不依赖任何 Excel 控件或 Interop。
    /// - 不展开公式；拿缓存值。
    /// - 读整张工作表的实际数据列；空单元格不写值（稀疏行），本模块
    ///   靠按首行表头名取值，不依赖位置。
    /// - 坏包或单字段读不出来都返回空结果不抛到 CAD 宿主。
    /// </summary>
    public static class XlsxLite
    {
        /// <summary>
        /// Elements and attributes must be looked up with these namespaces. A bare name such as
        /// "sheets" or "id" would match nothing, because the parts declare them in these
        /// namespaces.
        /// </summary>
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>读一张工作表（按名称，找不到时取第一张）；读不出返回 null。</summary>
        public static DataExchangeManager.TableData ReadSheet(string path, string sheetName)
        {
            // A missing path is reported the same way as a broken package, by returning null, so
            // callers cannot tell the two apart.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // The sheet is resolved before the shared strings are read, so when the sheet
                    // is missing the shared-string part is never loaded.
                    var sheetEntry = ResolveSheetEntry(zip, sheetName);
                    if (sheetEntry == null) return null;
                    var shared = ReadSharedStrings(zip);
                    return ParseSheet(sheetEntry, shared);
                }
            }
            catch { return null; }
        }

        /// <summary>workbook.xml 里的工作表名列表；用于 UI 下拉。</summary>
        public static List<string> SheetNames(string path)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return result;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    var wb = LoadXml(zip, "xl/workbook.xml");
                    var sheets = wb?.Root?.Element(Main + "sheets");
                    if (sheets == null) return result;
                    foreach (var el in sheets.Elements(Main + "sheet"))
                    {
                        string name = (string)el.Attribute("name");
                        if (!string.IsNullOrEmpty(name)) result.Add(name);
                    }
                }
            }
            catch { }
            // If the workbook fails partway through, the names collected before the failure are
            // still returned.
            return result;
        }

        private static XDocument LoadXml(ZipArchive zip, string entryName)
        {
            var entry = zip.GetEntry(entryName);
            if (entry == null) return null;
            // XDocument.Load reads the whole entry into memory, so the entry stream can be closed
            // as soon as this returns.
            using (Stream s = entry.Open()) return XDocument.Load(s);
        }

        private static ZipArchiveEntry ResolveSheetEntry(ZipArchive zip, string sheetName)
        {
            var wb = LoadXml(zip, "xl/workbook.xml");
            var sheetsEl = wb?.Root?.Element(Main + "sheets");
            if (sheetsEl == null) return null;

            var sheets = sheetsEl.Elements(Main + "sheet").ToList();
            // The name match is ordinal and case-sensitive. A null or unknown name falls back to
            // the first sheet, and the caller is not told that a fallback happened.
            var target = sheets.FirstOrDefault(s =>
                string.Equals((string)s.Attribute("name"), sheetName, StringComparison.Ordinal))
                ?? sheets.FirstOrDefault();
            if (target == null) return null;

            // The sheet element points to its part only indirectly, through an r:id. That id is
            // then looked up in workbook.xml.rels to get the path.
            string relId = (string)target.Attribute(Rel + "id");
            var rel = LoadXml(zip, "xl/_rels/workbook.xml.rels");
            var relEntry = rel?.Root?.Elements(PackageRel + "Relationship")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("Id"), relId, StringComparison.Ordinal));
            string partPath = (string)relEntry?.Attribute("Target");
            if (string.IsNullOrEmpty(partPath)) return null;

            partPath = partPath.Replace('\\', '/');
            // Targets are normally relative to xl/: "worksheets/sheet1.xml" becomes
            // "xl/worksheets/sheet1.xml". An absolute "/xl/worksheets/sheet1.xml" loses its
            // leading slash instead. Backslashes were turned into slashes first because zip entry
            // names use forward slashes.
            string full = partPath.StartsWith("/", StringComparison.Ordinal) ? partPath.TrimStart('/') : "xl/" + partPath.TrimStart('/');
            return zip.GetEntry(full) ?? zip.GetEntry(full.StartsWith("xl/xl/", StringComparison.Ordinal) ? full.Substring(3) : full);
        }

        private static List<string> ReadSharedStrings(ZipArchive zip)
        {
            var list = new List<string>();
            var sst = LoadXml(zip, "xl/sharedStrings.xml");
            if (sst?.Root == null) return list;
            // A rich-text string is split into several runs, each with its own t element. Joining
            // all descendant t values rebuilds the full text. The position in the list is the
            // index that cells of type "s" refer to.
            foreach (var si in sst.Root.Elements(Main + "si"))
            {
                var sb = new StringBuilder();
                foreach (var t in si.Descendants(Main + "t").Where(t => t.Parent?.Name != Main + "rPh")) sb.Append(t.Value);
                list.Add(sb.ToString());
            }
            return list;
        }

        private static DataExchangeManager.TableData ParseSheet(ZipArchiveEntry entry, List<string> shared)
        {
            XDocument doc;
            using (Stream s = entry.Open()) doc = XDocument.Load(s);
            var sheetData = doc.Root?.Element(Main + "sheetData");
            if (sheetData == null) return null;

            // Each row is a sparse map from zero-based column to text. Row elements missing from
            // the XML produce no row, so a table row index is not the sheet row number.
            var rows = new List<Dictionary<int, string>>();
            int maxCol = -1;
            foreach (var rowEl in sheetData.Elements(Main + "row"))
            {
                var row = new Dictionary<int, string>();
                int sequential = 0;
                foreach (var c in rowEl.Elements(Main + "c"))
                {
                    string r = (string)c.Attribute("r");
                    // Cells without an r reference are placed just after the previous cell. For
                    // example, cells A1, (no r), (no r) land in columns 0, 1 and 2.
                    int col = r != null ? ColumnOf(r) : sequential;
                    sequential = col + 1;
                    string text = CellText(c, shared);
                    // Empty text is not stored, but the cell still widens maxCol. A trailing empty
                    // cell therefore still creates a column.
                    if (!string.IsNullOrEmpty(text)) row[col] = text;
                    if (col > maxCol) maxCol = col;
                }
                rows.Add(row);
            }
            // A sheet with no cells at all gives null, the same as a read failure.
            if (maxCol < 0) return null;

            var tbl = new DataTable();
            for (int col = 0; col <= maxCol; col++) tbl.Columns.Add(ColumnName(col), typeof(string));
            foreach (var row in rows)
            {
                var dr = tbl.NewRow();
                // Values are written by column index, so column k receives the value from sheet
                // column ColumnName(k). Columns with no value in a row stay DBNull.
                foreach (var kv in row) dr[kv.Key] = kv.Value;
                tbl.Rows.Add(dr);
            }
            return new DataExchangeManager.TableData { Data = tbl };
        }

        /// <summary>
        /// Inline strings join their t runs, and shared strings map through the list. Anything else
        /// returns the raw v text: numbers, "1"/"0" booleans and the cached values of formulas. A
        /// shared index that does not parse or is out of range falls back to the raw index text.
        /// </summary>
        private static string CellText(XElement cell, List<string> shared)
        {
            string t = (string)cell.Attribute("t");
            if (string.Equals(t, "inlineStr", StringComparison.Ordinal))
            {
                var sb = new StringBuilder();
                foreach (var node in cell.Descendants(Main + "t")) sb.Append(node.Value);
                return sb.ToString();
            }
            string v = cell.Element(Main + "v")?.Value ?? "";
            if (string.Equals(t, "s", StringComparison.Ordinal))
            {
                if (int.TryParse(v, out int idx) && idx >= 0 && idx < shared.Count) return shared[idx];
            }
            return v;
        }

        /// <summary>
        /// Reads the leading letters in base 26 and stops at the first digit, accepting lowercase
        /// too. For "AB12": A gives 1, then 1×26+2=28, and the zero-based result is 27. A reference
        /// with no letters maps to 0.
        /// </summary>
        private static int ColumnOf(string cellReference)
        {
            int result = 0;
            foreach (char c in cellReference)
            {
                if (c >= 'A' && c <= 'Z') result = result * 26 + (c - 'A' + 1);
                else if (c >= 'a' && c <= 'z') result = result * 26 + (c - 'a' + 1);
                else break;
            }
            return Math.Max(0, result - 1);
        }

        private static string ColumnName(int index)
        {
            string letters = "";
            int i = index;
            // This is the inverse of ColumnOf. For index 27: 27%26=1 gives "B" and i becomes 0;
            // then 0 gives "A", so the result is "AB". Index 0 gives "A".
            do { letters = (char)('A' + (i % 26)) + letters; i = i / 26 - 1; } while (i >= 0);
            return letters;
        }
    }
}
