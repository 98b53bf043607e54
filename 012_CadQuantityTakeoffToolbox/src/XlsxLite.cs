/*
 * Reads the cell values of one worksheet in an .xlsx workbook into a table of strings, and lists a
 * workbook's sheet names. ReadSheet opens the file as a zip archive, maps the requested sheet name
 * to its worksheet part through xl/workbook.xml and its relationships file, and loads the
 * shared-string list. It then turns each row element into a DataTable row whose columns are named
 * A, B, C and so on. Errors are swallowed: ReadSheet answers null and SheetNames an empty or
 * partial list.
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
    // Minimal .xlsx reader: opens the package as a zip and reads one worksheet into a string table.
    public static class XlsxLite
    {
        private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";

        public static DataExchangeManager.TableData ReadSheet(string path, string sheetName)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // FileShare.ReadWrite lets the workbook be read while another process still has it
                // open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    var entry = ResolveSheetEntry(zip, sheetName);
                    if (entry == null) return null;
                    // Cells of type "s" store only an index, so the shared-string list must be
                    // loaded before the sheet is parsed.
                    var shared = ReadSharedStrings(zip);
                    return ParseSheet(entry, shared);
                }
            }
            catch
            {
                // A corrupt zip or malformed XML gives the same null as a missing file or sheet.
                return null;
            }
        }

        public static List<string> SheetNames(string path)
        {
            var names = new List<string>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return names;
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    var sheets = LoadXml(zip, "xl/workbook.xml")?.Root?.Element(Main + "sheets");
                    if (sheets == null) return names;
                    foreach (var sheet in sheets.Elements(Main + "sheet"))
                    {
                        var name = (string)sheet.Attribute("name");
                        if (!string.IsNullOrEmpty(name)) names.Add(name);
                    }
                }
            }
            catch
            {
            }
            // Also reached after an exception, so names gathered before the failure are still
            // returned.
            return names;
        }

        private static XDocument LoadXml(ZipArchive zip, string entryName)
        {
            var entry = zip.GetEntry(entryName);
            if (entry == null) return null;
            using (var stream = entry.Open())
            {
                return XDocument.Load(stream);
            }
        }

        private static ZipArchiveEntry ResolveSheetEntry(ZipArchive zip, string sheetName)
        {
            var sheets = LoadXml(zip, "xl/workbook.xml")?.Root?.Element(Main + "sheets");
            if (sheets == null) return null;
            var all = sheets.Elements(Main + "sheet").ToList();
            // The match is exact and case-sensitive; when no sheet has that name, including a null
            // sheetName, the first sheet is read instead.
            var sheet = all.FirstOrDefault(s => string.Equals((string)s.Attribute("name"), sheetName, StringComparison.Ordinal))
                        ?? all.FirstOrDefault();
            if (sheet == null) return null;

            var relId = (string)sheet.Attribute(Rel + "id");
            var rels = LoadXml(zip, "xl/_rels/workbook.xml.rels");
            var relation = rels?.Root?.Elements(PackageRel + "Relationship")
                .FirstOrDefault(e => string.Equals((string)e.Attribute("Id"), relId, StringComparison.Ordinal));
            var target = (string)relation?.Attribute("Target");
            if (string.IsNullOrEmpty(target)) return null;

            target = target.Replace('\\', '/');
            // Targets are relative to the xl folder unless they start with "/":
            // "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
            // "/xl/worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
            var entryName = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "xl/" + target.TrimStart('/');
            // A target that already began with "xl/" joins to "xl/xl/worksheets/sheet1.xml", so
            // the second lookup drops the first three characters.
            return zip.GetEntry(entryName) ?? zip.GetEntry(entryName.StartsWith("xl/xl/", StringComparison.Ordinal) ? entryName.Substring(3) : entryName);
        }

        private static List<string> ReadSharedStrings(ZipArchive zip)
        {
            var list = new List<string>();
            var doc = LoadXml(zip, "xl/sharedStrings.xml");
            if (doc?.Root == null) return list;
            foreach (var si in doc.Root.Elements(Main + "si"))
            {
                var sb = new StringBuilder();
                // Rich text splits an item over several t elements, which are joined; t elements
                // under rPh hold phonetic readings and are left out.
                foreach (var t in si.Descendants(Main + "t").Where(t => t.Parent == null || t.Parent.Name != Main + "rPh")) sb.Append(t.Value);
                // An entry is added for every si, even an empty one, so list positions keep
                // matching the indexes stored in cells.
                list.Add(sb.ToString());
            }
            return list;
        }

        private static DataExchangeManager.TableData ParseSheet(ZipArchiveEntry entry, List<string> shared)
        {
            XDocument doc;
            using (var stream = entry.Open())
            {
                doc = XDocument.Load(stream);
            }
            var sheetData = doc.Root?.Element(Main + "sheetData");
            if (sheetData == null) return null;

            var rows = new List<Dictionary<int, string>>();
            int maxColumn = -1;
            // Rows are taken in document order and the row's own r attribute is not read, so row
            // numbers absent from the part produce no blank rows.
            foreach (var row in sheetData.Elements(Main + "row"))
            {
                var cells = new Dictionary<int, string>();
                int next = 0;
                foreach (var cell in row.Elements(Main + "c"))
                {
                    var reference = (string)cell.Attribute("r");
                    // A cell without an r reference goes right after the previous cell of the row,
                    // starting at column 0.
                    int column = reference != null ? ColumnOf(reference) : next;
                    next = column + 1;
                    var text = CellText(cell, shared);
                    // Empty values are not stored, yet the column still counts toward maxColumn,
                    // so an empty trailing cell widens the table.
                    if (!string.IsNullOrEmpty(text)) cells[column] = text;
                    if (column > maxColumn) maxColumn = column;
                }
                rows.Add(cells);
            }
            // A sheet with no c elements yields null rather than an empty table.
            if (maxColumn < 0) return null;

            var table = new DataTable();
            // Every column is a string column; cells never set stay DBNull.
            for (int i = 0; i <= maxColumn; i++) table.Columns.Add(ColumnName(i), typeof(string));
            foreach (var cells in rows)
            {
                var dataRow = table.NewRow();
                foreach (var kv in cells) dataRow[kv.Key] = kv.Value;
                table.Rows.Add(dataRow);
            }
            return new DataExchangeManager.TableData { Data = table };
        }

        private static string CellText(XElement cell, List<string> shared)
        {
            var type = (string)cell.Attribute("t");
            if (string.Equals(type, "inlineStr", StringComparison.Ordinal))
            {
                var sb = new StringBuilder();
                foreach (var t in cell.Descendants(Main + "t")) sb.Append(t.Value);
                return sb.ToString();
            }
            var value = cell.Element(Main + "v")?.Value ?? "";
            // Only type "s" is looked up; an index that doesn't parse or lies outside the list
            // returns the raw v text.
            if (string.Equals(type, "s", StringComparison.Ordinal) && int.TryParse(value, out var index) && index >= 0 && index < shared.Count)
                return shared[index];
            // Other types come back as stored, with no number formatting: a date shows as its
            // serial number and a boolean as "1" or "0".
            return value;
        }

        private static int ColumnOf(string cellReference)
        {
            int column = 0;
            foreach (char ch in cellReference)
            {
                // Leading letters are read as base 26 with A = 1: "AB12" gives 1*26 + 2 = 28, and
                // the first digit ends the loop.
                if (ch >= 'A' && ch <= 'Z') column = column * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z') column = column * 26 + (ch - 'a' + 1);
                else break;
            }
            // Converts to zero-based, so "AB12" gives 27; a reference with no leading letters
            // lands in column 0.
            return Math.Max(0, column - 1);
        }

        private static string ColumnName(int index)
        {
            var name = "";
            int n = index;
            do
            {
                // Inverse of ColumnOf: index 27 gives 27 % 26 = 1 → "B", then n = 27 / 26 - 1 = 0
                // → "A", so "AB"; index 26 gives "AA".
                name = (char)('A' + n % 26) + name;
                n = n / 26 - 1;
            } while (n >= 0);
            return name;
        }
    }
}
