/*
 * Reads .xlsx workbooks straight from their zip package using LINQ to XML. ReadSheet finds the
 * sheet through workbook.xml and its relationships part, loads the shared-string table, and then
 * turns the sheet's rows into a DataTable of string columns named A, B, C and so on. SheetNames
 * only lists the names found in workbook.xml. Both methods open the file with shared read/write
 * access and swallow every exception. Each call reopens the zip, and nothing is cached between
 * calls.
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
    /// XLSX 讀取專用的薄層（Open XML over System.IO.Compression + System.Xml.Linq）。
    /// </summary>
    public static class XlsxLite
    {
        // ---------- Public API ----------
        /// <summary>讀取指定工作表為 <see cref="DataExchangeManager.TableData"/>（吃掉 shared strings 及公式快取結果）。</summary>
        public static DataExchangeManager.TableData ReadSheet(string path, string sheetName)
        {
            // Callers get null both for a missing path and for any failure below, so a null result
            // cannot tell the two apart.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // FileShare.ReadWrite lets the read succeed while another program holds the
                // workbook open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // Names are matched ordinally and case-sensitively, so a name that does not
                    // match returns the first sheet rather than null.
                    var sheetEntry = FindSheetEntry(zip, sheetName);
                    if (sheetEntry == null) return null;

                    // A workbook without sharedStrings.xml gives an empty list, and its "s" cells
                    // then keep their raw index text.
                    var shared = LoadSharedStrings(zip);
                    return ParseSheet(sheetEntry, shared);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>回傳活頁簿的所有工作表名稱。</summary>
        public static List<string> SheetNames(string path)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return names;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // The null-conditionals return an empty list, without throwing, when
                    // workbook.xml or its sheets element is absent.
                    var sheets = LoadXml(zip, "xl/workbook.xml")?.Root?.Element(NsSheet + "sheets");
                    if (sheets == null) return names;
                    foreach (var s in sheets.Elements(NsSheet + "sheet"))
                    {
                        var n = (string)s.Attribute("name");
                        if (!string.IsNullOrEmpty(n)) names.Add(n);
                    }
                }
            }
            catch { }
            // If an exception occurs partway through, the names collected before it are still
            // returned.
            return names;
        }

        // ---------- 檔案讀取 ----------
        private static XDocument LoadXml(ZipArchive zip, string entryName)
        {
            // Returning null for a missing entry lets callers chain with ?. instead of checking
            // first.
            var e = zip.GetEntry(entryName);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        /// <summary>依工作表名稱取得 zip 內對應工作表的 XML 部分；若指定名稱不存在則退回第一張。</summary>
        private static ZipArchiveEntry FindSheetEntry(ZipArchive zip, string sheetName)
        {
            var sheets = LoadXml(zip, "xl/workbook.xml")?.Root?.Element(NsSheet + "sheets");
            if (sheets == null) return null;
            var list = sheets.Elements(NsSheet + "sheet").ToList();
            var match = list.FirstOrDefault(s => string.Equals((string)s.Attribute("name"), sheetName, StringComparison.Ordinal))
                     ?? list.FirstOrDefault();
            if (match == null) return null;

            // The sheet's r:id attribute points to a Relationship in workbook.xml.rels, and that
            // Relationship's Target holds the part's path.
            var rId = (string)match.Attribute(NsRel + "id");
            var rels = LoadXml(zip, "xl/_rels/workbook.xml.rels");
            var relTarget = rels?.Root?.Elements(NsPkgRel + "Relationship")
                .FirstOrDefault(r => string.Equals((string)r.Attribute("Id"), rId, StringComparison.Ordinal));
            var target = (string)relTarget?.Attribute("Target");
            if (string.IsNullOrEmpty(target)) return null;
            // For example, "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", while the
            // absolute "/xl/worksheets/sheet1.xml" only loses its leading slash.
            target = target.Replace('\\', '/');
            // Target 多半是相對路徑（『worksheets/sheet1.xml』），需對齊 zip 中的 entry 命名。
            var entryName = target.StartsWith("/", StringComparison.Ordinal)
                ? target.TrimStart('/')
                : "xl/" + target.TrimStart('/');
            // The second lookup covers a Target that already starts with "xl/", which would
            // otherwise become "xl/xl/..."; it drops the doubled leading segment.
            return zip.GetEntry(entryName) ?? zip.GetEntry(entryName.StartsWith("xl/xl/", StringComparison.Ordinal) ? entryName.Substring(3) : entryName);
        }

        /// <summary>
        /// Cells of type "s" refer to this list by position, so the order of the si elements must
        /// be kept.
        /// </summary>
        private static List<string> LoadSharedStrings(ZipArchive zip)
        {
            var result = new List<string>();
            var doc = LoadXml(zip, "xl/sharedStrings.xml");
            if (doc?.Root == null) return result;
            foreach (var si in doc.Root.Elements(NsSheet + "si"))
            {
                var sb = new StringBuilder();
                // Rich-text runs are joined, so "Ab" followed by "c" gives "Abc"; t elements whose
                // parent is rPh are left out.
                foreach (var t in si.Descendants(NsSheet + "t").Where(t => t.Parent?.Name != NsSheet + "rPh")) sb.Append(t.Value);
                result.Add(sb.ToString());
            }
            return result;
        }

        /// <summary>解析單張工作表 → TableData（欄名為 A、B、C…；每一列都是資料列，儲存格一律以字串保存）。</summary>
        private static DataExchangeManager.TableData ParseSheet(ZipArchiveEntry entry, List<string> shared)
        {
            XDocument doc;
            using (var s = entry.Open()) doc = XDocument.Load(s);
            var sheetData = doc.Root?.Element(NsSheet + "sheetData");
            if (sheetData == null) return null;

            // There is one sparse dictionary per row element, in document order; the row elements'
            // own r numbers are not read.
            var rowsRaw = new List<Dictionary<int, string>>();
            var maxCol = -1;

            foreach (var rowElement in sheetData.Elements(NsSheet + "row"))
            {
                var cells = new Dictionary<int, string>();
                // A cell without an r attribute takes the column just after the previous cell in
                // the same row.
                var nextColumn = 0;
                foreach (var cell in rowElement.Elements(NsSheet + "c"))
                {
                    int colIndex;
                    var r = (string)cell.Attribute("r");
                    // For "C7", ColumnIndexOf stops at the digit and returns 2.
                    colIndex = r != null ? ColumnIndexOf(r) : nextColumn;
                    nextColumn = colIndex + 1;
                    var text = ReadCellText(cell, shared);
                    // Empty text is not stored, but the next line still lets such a cell widen
                    // maxCol.
                    if (!string.IsNullOrEmpty(text)) cells[colIndex] = text;
                    if (colIndex > maxCol) maxCol = colIndex;
                }
                rowsRaw.Add(cells);
            }

            // A sheet whose row elements hold no c elements at all returns null.
            if (maxCol < 0) return null;
            var table = new DataTable();
            for (var c = 0; c <= maxCol; c++)
                table.Columns.Add(ColumnNameOf(c), typeof(string));

            foreach (var raw in rowsRaw)
            {
                var row = table.NewRow();
                // The dictionary key is the zero-based column ordinal, and it lines up with the
                // columns created above.
                foreach (var kv in raw) row[kv.Key] = kv.Value;
                table.Rows.Add(row);
            }

            return new DataExchangeManager.TableData { Data = table };
        }

        private static string ReadCellText(XElement cell, List<string> shared)
        {
            var type = (string)cell.Attribute("t");
            if (string.Equals(type, "inlineStr", StringComparison.Ordinal))
            {
                var sb = new StringBuilder();
                foreach (var t in cell.Descendants(NsSheet + "t")) sb.Append(t.Value);
                return sb.ToString();
            }
            // Numbers, booleans and cached formula results come back as their raw v text, with no
            // number format applied; a cell without v gives "".
            var vText = cell.Element(NsSheet + "v")?.Value ?? "";
            // A non-numeric or out-of-range shared index falls through and returns the raw v text.
            if (string.Equals(type, "s", StringComparison.Ordinal) &&
                int.TryParse(vText, out var idx) &&
                idx >= 0 && idx < shared.Count)
                return shared[idx];
            return vText;
        }

        // ---------- 欄位座標轉換（A=0...Z=25, AA=26...）----------
        private static int ColumnIndexOf(string reference)
        {
            // Letters are read as base-26 digits with no zero. For "AB12": A gives 1, B gives
            // 1*26+2=28, the scan stops at '1', and the method returns 27.
            var n = 0;
            foreach (var ch in reference)
            {
                if (ch >= 'A' && ch <= 'Z') n = n * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z') n = n * 26 + (ch - 'a' + 1);
                else break;
            }
            // A reference with no leading letters leaves n at 0, and the result is clamped to
            // column 0.
            return Math.Max(0, n - 1);
        }

        private static string ColumnNameOf(int index)
        {
            // This is the inverse of ColumnIndexOf. For 27: 27%26=1 gives "B", then v=27/26-1=0
            // gives "A", for "AB". The -1 accounts for the missing zero digit.
            var sb = "";
            var v = index;
            do
            {
                sb = (char)('A' + v % 26) + sb;
                v = v / 26 - 1;
            } while (v >= 0);
            return sb;
        }

        /// <summary>
        /// Open XML element names are namespace-qualified, so lookups that omit these namespaces
        /// would match nothing. NsRel qualifies the sheet's r:id attribute, and NsPkgRel the
        /// Relationship elements of the .rels part.
        /// </summary>
        private static readonly XNamespace NsSheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace NsRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace NsPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
    }
}
