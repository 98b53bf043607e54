// Stand-in for unvell.ReoGrid's Excel format support: reads and writes .xlsx workbooks through
// DocumentFormat.OpenXml (sheet names, cell values, merged ranges, alignment, fonts, borders,
// column widths and row heights).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace unvell.ReoGrid
{
    internal static class XlsxFile
    {
        // ── read ──

        public static List<Worksheet> Read(string path)
        {
            var result = new List<Worksheet>();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var doc = SpreadsheetDocument.Open(stream, false))
            {
                var wbPart = doc.WorkbookPart ?? throw new InvalidDataException("not a workbook: " + path);
                var shared = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<X.SharedStringItem>().Select(i => i.InnerText).ToList()
                             ?? new List<string>();
                var formats = wbPart.WorkbookStylesPart?.Stylesheet?.CellFormats?.Elements<X.CellFormat>().ToList()
                              ?? new List<X.CellFormat>();
                foreach (var sheetEl in wbPart.Workbook.Sheets?.Elements<X.Sheet>() ?? Enumerable.Empty<X.Sheet>())
                {
                    var ws = new Worksheet(sheetEl.Name?.Value ?? "Sheet" + (result.Count + 1));
                    var part = (WorksheetPart)wbPart.GetPartById(sheetEl.Id);
                    ReadSheet(ws, part.Worksheet, shared, formats);
                    result.Add(ws);
                }
            }
            return result;
        }

        private static void ReadSheet(Worksheet ws, X.Worksheet xs, List<string> shared, List<X.CellFormat> formats)
        {
            int maxRow = -1, maxCol = -1;
            foreach (var row in xs.Descendants<X.Row>())
            {
                int rowIndex = row.RowIndex != null ? (int)row.RowIndex.Value - 1 : maxRow + 1;
                if (row.CustomHeight?.Value == true && row.Height != null)
                    ws.RowHeights[rowIndex] = (ushort)Math.Round(row.Height.Value / 0.75);
                int colIndex = -1;
                foreach (var cell in row.Elements<X.Cell>())
                {
                    colIndex = cell.CellReference?.Value is string r ? Worksheet.ParseAddress(r).Col : colIndex + 1;
                    // ReadSheet keeps only each cell's cached value and its horizontal and
                    // vertical alignment; fonts, borders, wrapping and formulas are not loaded.
                    // ReoGrid's own xlsx loader also restores cell fonts, borders and formulas. So
                    // a workbook saved by Write and read back here loses the fonts, borders and
                    // wrapping that Write stored.
                    var value = ReadValue(cell, shared);
                    var align = cell.StyleIndex != null && cell.StyleIndex.Value < formats.Count
                        ? formats[(int)cell.StyleIndex.Value].Alignment : null;
                    if (value == null && align == null) continue;
                    var c = ws.GetOrCreate(rowIndex, colIndex);
                    c.InnerData = value;
                    if (align?.Horizontal != null) c.Style.HAlign = ToHAlign(align.Horizontal.Value);
                    if (align?.Vertical != null) c.Style.VAlign = ToVAlign(align.Vertical.Value);
                    if (value != null) { maxRow = Math.Max(maxRow, rowIndex); maxCol = Math.Max(maxCol, colIndex); }
                }
            }
            foreach (var col in xs.Descendants<X.Column>())
            {
                if (col.Width == null || col.Min == null || col.Max == null) continue;
                for (uint i = col.Min.Value; i <= col.Max.Value && i <= 1024; i++)
                    ws.ColumnWidths[(int)i - 1] = (ushort)Math.Round(col.Width.Value * 7 + 5);
            }
            foreach (var mc in xs.Descendants<X.MergeCell>())
            {
                var refs = (mc.Reference?.Value ?? "").Split(':');
                if (refs.Length != 2) continue;
                var a = Worksheet.ParseAddress(refs[0]);
                var b = Worksheet.ParseAddress(refs[1]);
                ws.MergeRange(new RangePosition(a.Row, a.Col, b.Row - a.Row + 1, b.Col - a.Col + 1));
                maxRow = Math.Max(maxRow, b.Row);
                maxCol = Math.Max(maxCol, b.Col);
            }
            // a loaded sheet is as large as its data
            ws.RowCount = Math.Max(1, maxRow + 1);
            ws.ColumnCount = Math.Max(1, maxCol + 1);
        }

        private static object ReadValue(X.Cell cell, List<string> shared)
        {
            var type = cell.DataType?.Value;
            if (type == X.CellValues.InlineString) return cell.InlineString?.InnerText;
            var text = cell.CellValue?.Text;
            if (text == null) return null;
            if (type == X.CellValues.SharedString)
                return int.TryParse(text, out var i) && i >= 0 && i < shared.Count ? shared[i] : null;
            if (type == X.CellValues.Boolean) return text == "1";
            if (type == X.CellValues.String || type == X.CellValues.Error) return text;
            // A formula cell yields only the value cached in the file, as a double or as text, and
            // its formula is dropped. ReoGrid's loader keeps the formula on the cell.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (object)text;
        }

        private static ReoGridHorAlign ToHAlign(X.HorizontalAlignmentValues v) =>
            v == X.HorizontalAlignmentValues.Left ? ReoGridHorAlign.Left
            : v == X.HorizontalAlignmentValues.Center ? ReoGridHorAlign.Center
            : v == X.HorizontalAlignmentValues.Right ? ReoGridHorAlign.Right
            : ReoGridHorAlign.General;

        private static ReoGridVerAlign ToVAlign(X.VerticalAlignmentValues v) =>
            v == X.VerticalAlignmentValues.Top ? ReoGridVerAlign.Top
            : v == X.VerticalAlignmentValues.Center ? ReoGridVerAlign.Middle
            : v == X.VerticalAlignmentValues.Bottom ? ReoGridVerAlign.Bottom
            : ReoGridVerAlign.General;

        // ── write ──

        public static void Write(string path, IList<Worksheet> sheets)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var wbPart = doc.AddWorkbookPart();
                wbPart.Workbook = new X.Workbook();
                var styles = new StyleTable();
                var xsheets = wbPart.Workbook.AppendChild(new X.Sheets());
                uint id = 1;
                foreach (var ws in sheets)
                {
                    var part = wbPart.AddNewPart<WorksheetPart>();
                    part.Worksheet = BuildSheet(ws, styles);
                    xsheets.Append(new X.Sheet { Id = wbPart.GetIdOfPart(part), SheetId = id++, Name = ws.Name });
                }
                var stylePart = wbPart.AddNewPart<WorkbookStylesPart>();
                stylePart.Stylesheet = styles.Build();
            }
        }

        private static X.Worksheet BuildSheet(Worksheet ws, StyleTable styles)
        {
            var xs = new X.Worksheet();
            if (ws.ColumnWidths.Count > 0)
            {
                var cols = new X.Columns();
                foreach (var kv in ws.ColumnWidths.OrderBy(k => k.Key))
                    cols.Append(new X.Column
                    {
                        Min = (uint)kv.Key + 1, Max = (uint)kv.Key + 1,
                        Width = Math.Max(1, (kv.Value - 5) / 7.0), CustomWidth = true,
                    });
                xs.Append(cols);
            }
            var data = new X.SheetData();
            var rows = ws.CellMap.Values.Where(c => c.InnerData != null || styles.HasStyle(c))
                .GroupBy(c => c.Row).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Column).ToList());
            foreach (var r in rows.Keys.Union(ws.RowHeights.Keys).OrderBy(k => k))
            {
                var row = new X.Row { RowIndex = (uint)r + 1 };
                if (ws.RowHeights.TryGetValue(r, out var h)) { row.Height = h * 0.75; row.CustomHeight = true; }
                if (rows.TryGetValue(r, out var cells))
                    foreach (var c in cells) row.Append(BuildCell(c, styles));
                data.Append(row);
            }
            xs.Append(data);
            if (ws.Merged.Count > 0)
            {
                var merges = new X.MergeCells();
                foreach (var m in ws.Merged)
                    merges.Append(new X.MergeCell { Reference = Worksheet.Address(m.Row, m.Col) + ":" + Worksheet.Address(m.EndRow, m.EndCol) });
                xs.Append(merges);
            }
            return xs;
        }

        private static X.Cell BuildCell(Cell c, StyleTable styles)
        {
            var cell = new X.Cell { CellReference = Worksheet.Address(c.Row, c.Column) };
            uint style = styles.IndexOf(c);
            if (style != 0) cell.StyleIndex = style;
            switch (c.InnerData)
            {
                case null: break;
                case bool b:
                    cell.DataType = X.CellValues.Boolean;
                    cell.CellValue = new X.CellValue(b ? "1" : "0");
                    break;
                case double _: case float _: case decimal _: case int _: case long _: case short _:
                    cell.CellValue = new X.CellValue(Convert.ToDouble(c.InnerData, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
                    break;
                default:
                    cell.DataType = X.CellValues.InlineString;
                    cell.InlineString = new X.InlineString(new X.Text(Cell.Format(c.InnerData)) { Space = SpaceProcessingModeValues.Preserve });
                    break;
            }
            return cell;
        }

        /// <summary>The distinct cell formats (font, alignment, wrapping, borders) used by the cells.</summary>
        private sealed class StyleTable
        {
            private readonly List<string> _fonts = new List<string> { "Calibri|11" };
            private readonly List<string> _borders = new List<string> { "" };
            private readonly List<(int Font, int Border, ReoGridHorAlign H, ReoGridVerAlign V, bool Wrap)> _formats =
                new List<(int, int, ReoGridHorAlign, ReoGridVerAlign, bool)> { (0, 0, ReoGridHorAlign.General, ReoGridVerAlign.General, false) };

            public bool HasStyle(Cell c) => IndexOf(c) != 0;

            public uint IndexOf(Cell c)
            {
                var s = c.Style;
                int font = 0;
                if (!string.IsNullOrEmpty(s.FontName) || s.FontSize > 0)
                    font = Add(_fonts, (s.FontName ?? "Calibri") + "|" + (s.FontSize > 0 ? s.FontSize : 11).ToString(CultureInfo.InvariantCulture));
                int border = c.Borders == BorderPositions.None ? 0
                    : Add(_borders, ((int)c.Borders).ToString(CultureInfo.InvariantCulture) + "|" + c.BorderColor.R + "," + c.BorderColor.G + "," + c.BorderColor.B);
                var key = (font, border, s.HAlign, s.VAlign, s.TextWrapMode != TextWrapMode.NoWrap);
                int i = _formats.IndexOf(key);
                if (i < 0) { _formats.Add(key); i = _formats.Count - 1; }
                return (uint)i;
            }

            private static int Add(List<string> list, string key)
            {
                int i = list.IndexOf(key);
                if (i < 0) { list.Add(key); i = list.Count - 1; }
                return i;
            }

            public X.Stylesheet Build()
            {
                var fonts = new X.Fonts();
                foreach (var f in _fonts)
                {
                    var p = f.Split('|');
                    fonts.Append(new X.Font(new X.FontSize { Val = double.Parse(p[1], CultureInfo.InvariantCulture) }, new X.FontName { Val = p[0] }));
                }
                var fills = new X.Fills(new X.Fill(new X.PatternFill { PatternType = X.PatternValues.None }),
                    new X.Fill(new X.PatternFill { PatternType = X.PatternValues.Gray125 }));
                var borders = new X.Borders();
                foreach (var b in _borders)
                {
                    if (b.Length == 0) { borders.Append(new X.Border(new X.LeftBorder(), new X.RightBorder(), new X.TopBorder(), new X.BottomBorder(), new X.DiagonalBorder())); continue; }
                    var p = b.Split('|');
                    var sides = (BorderPositions)int.Parse(p[0], CultureInfo.InvariantCulture);
                    var rgb = p[1].Split(',').Select(byte.Parse).ToArray();
                    string hex = "FF" + rgb[0].ToString("X2") + rgb[1].ToString("X2") + rgb[2].ToString("X2");
                    T Side<T>(BorderPositions side) where T : X.BorderPropertiesType, new()
                    {
                        var t = new T();
                        if (sides.HasFlag(side)) { t.Style = X.BorderStyleValues.Thin; t.Color = new X.Color { Rgb = hex }; }
                        return t;
                    }
                    borders.Append(new X.Border(Side<X.LeftBorder>(BorderPositions.Left), Side<X.RightBorder>(BorderPositions.Right),
                        Side<X.TopBorder>(BorderPositions.Top), Side<X.BottomBorder>(BorderPositions.Bottom), new X.DiagonalBorder()));
                }
                var cellFormats = new X.CellFormats();
                foreach (var f in _formats)
                {
                    var cf = new X.CellFormat { FontId = (uint)f.Font, FillId = 0, BorderId = (uint)f.Border, FormatId = 0 };
                    if (f.Font != 0) cf.ApplyFont = true;
                    if (f.Border != 0) cf.ApplyBorder = true;
                    if (f.H != ReoGridHorAlign.General || f.V != ReoGridVerAlign.General || f.Wrap)
                    {
                        var al = new X.Alignment();
                        if (f.H == ReoGridHorAlign.Left) al.Horizontal = X.HorizontalAlignmentValues.Left;
                        else if (f.H == ReoGridHorAlign.Center) al.Horizontal = X.HorizontalAlignmentValues.Center;
                        else if (f.H == ReoGridHorAlign.Right) al.Horizontal = X.HorizontalAlignmentValues.Right;
                        if (f.V == ReoGridVerAlign.Top) al.Vertical = X.VerticalAlignmentValues.Top;
                        else if (f.V == ReoGridVerAlign.Middle) al.Vertical = X.VerticalAlignmentValues.Center;
                        else if (f.V == ReoGridVerAlign.Bottom) al.Vertical = X.VerticalAlignmentValues.Bottom;
                        if (f.Wrap) al.WrapText = true;
                        cf.Append(al);
                        cf.ApplyAlignment = true;
                    }
                    cellFormats.Append(cf);
                }
                return new X.Stylesheet(fonts, fills, borders,
                    new X.CellStyleFormats(new X.CellFormat { FontId = 0, FillId = 0, BorderId = 0 }), cellFormats);
            }
        }
    }
}
