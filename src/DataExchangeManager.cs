/*
 * Converts tables between text lines, CSV files, tab text, HTML tables and spreadsheet files,
 * always producing DataTables with columns named A, B, C whose first row is ordinary data, not a
 * header. Text input goes line by line through ParseCsvLine into ParseCsv. Output goes through
 * EscapeCsv into WriteCsv or BuildCsvText, or unescaped into ToTabText. HTML and spreadsheet input
 * return TableData, which pairs the trimmed table with inclusive zero-based merge ranges.
 * Spreadsheet files are loaded through a ReoGridControl, and each sheet is read by SheetToTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using unvell.ReoGrid;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 电子表格互通层：CSV / XLSX / HTML 读写。
    /// 这是整个程序的纯数据处理层，只依赖 .NET 与 ReoGridControl，
    /// **完全不触碰 AutoCAD 对象**。
    /// </summary>
    public static class DataExchangeManager
    {
        // ── 通用 CSV 文本工具 ───────────────────────────────────────

        /// <summary>解析一行 CSV / 制表符分隔文本（含双引号转义）。</summary>
        public static string[] ParseCsvLine(string line, char delimiter)
        {
            // A null or empty line yields zero fields, while a line holding only the delimiter
            // yields two empty fields.
            if (string.IsNullOrEmpty(line))
                return Array.Empty<string>();

            var fields = new List<string>();
            var current = new StringBuilder();
            var inQuotes = false;

            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                // Example: a,"b,""c""",d splits into a | b,"c" | d. A doubled quote inside quotes
                // adds one quote and skips the second one. Any other quote only toggles quoting
                // and is not kept.
                if (ch == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++; // 跳过转义引号
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (ch == delimiter && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The last field is added after the loop, so a trailing delimiter gives a trailing
            // empty field.
            fields.Add(current.ToString());
            return fields.ToArray();
        }

        /// <summary>对包含逗号、引号或换行的字段进行 CSV 转义。</summary>
        public static string EscapeCsv(string field)
        {
            if (!field.Contains(',') && !field.Contains('"') && !field.Contains('\n'))
                return field;
            // Inner quotes are doubled, so He said "x" becomes "He said ""x""", which ParseCsvLine
            // turns back into the original.
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// 把 CSV / 制表符分隔的文本行读成数据表；首行含制表符时按制表符分隔。
        /// 列数以首行为准，列名为 Excel 风格列标。
        /// </summary>
        public static DataTable? ParseCsv(string[] lines)
        {
            if (lines.Length == 0)
                return null;

            // The first line alone decides the delimiter, so if it holds a tab, every later line
            // is split on tabs.
            var delimiter = lines[0].Contains('\t') ? '\t' : ',';
            var data = new DataTable();
            var header = ParseCsvLine(lines[0], delimiter);
            // The first line sets the column count. Later fields beyond it are dropped, and
            // missing trailing fields stay DBNull.
            for (var c = 0; c < header.Length; c++)
                data.Columns.Add(ColumnLabel(c));

            // The first line is stored as a data row, not as column names, so callers find the
            // headers in row 0.
            var firstRow = data.NewRow();
            for (var c = 0; c < header.Length; c++)
                firstRow[c] = header[c].Trim();
            data.Rows.Add(firstRow);

            for (var r = 1; r < lines.Length; r++)
            {
                // Blank lines after the first are skipped, so once one is skipped, row indices no
                // longer match line numbers.
                if (string.IsNullOrWhiteSpace(lines[r]))
                    continue;

                var fields = ParseCsvLine(lines[r], delimiter);
                var dataRow = data.NewRow();
                for (var c = 0; c < fields.Length && c < data.Columns.Count; c++)
                    dataRow[c] = fields[c].Trim();
                data.Rows.Add(dataRow);
            }

            return data;
        }

        /// <summary>把数据表按 UTF-8 写成逗号分隔的 CSV 文件。</summary>
        public static void WriteCsv(string path, DataTable data)
        {
            var colCount = data.Columns.Count;
            // Any existing file is overwritten, and Encoding.UTF8 writes a byte-order mark. Column
            // names are not written, which matches ParseCsv keeping the header in row 0.
            using var writer = new StreamWriter(path, false, Encoding.UTF8);
            foreach (DataRow dr in data.Rows)
            {
                var fields = new string[colCount];
                for (var c = 0; c < colCount; c++)
                    fields[c] = EscapeCsv(dr[c]?.ToString() ?? "");
                writer.WriteLine(string.Join(",", fields));
            }
        }

        /// <summary>把若干行字段拼成 CSV 文本（每行一条，字段逐个转义）。</summary>
        public static string BuildCsvText(IEnumerable<string[]> rows)
        {
            var sb = new StringBuilder();
            foreach (var row in rows)
                sb.AppendLine(string.Join(",", (row ?? Array.Empty<string>()).Select(EscapeCsv)));
            return sb.ToString();
        }

        /// <summary>把 0 基列号转换为 "A","B",…,"Z","AA",…（Excel 风格）。</summary>
        public static string ColumnLabel(int index)
        {
            var sb = new StringBuilder();
            do
            {
                // This is bijective base 26: subtracting one after each division makes 26 map to
                // AA. For 27, 27 % 26 = 1 gives B, then 27 / 26 - 1 = 0 gives A, so the result is
                // AB. For 25, the result is Z and the loop stops at -1.
                sb.Insert(0, (char)('A' + index % 26));
                index = index / 26 - 1;
            } while (index >= 0);
            return sb.ToString();
        }

        /// <summary>
        /// 解析 HTML &lt;table&gt; 生成数据表 + 合并单元格范围。
        /// 返回表格数据和包含合并范围的结构。
        /// </summary>
        public static TableData? ParseHtmlTable(string rawHtml)
        {
            // 从完整 HTML 文档中提取 <body> 内容
            var bodyMatch = Regex.Match(rawHtml, @"<body[^>]*>(.*)</body>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // The pattern is greedy, so everything from the first body tag to the last closing
            // body tag is kept. Without a body, the whole input is searched.
            var body = bodyMatch.Success ? bodyMatch.Groups[1].Value : rawHtml;

            // 提取所有 <td ...>content</td>
            var tdMatches = Regex.Matches(body,
                @"<td([^>]*)>(.*?)</td>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            // Only td cells are collected; with none, there is no table.
            if (tdMatches.Count == 0)
                return null;

            // 估算行列数：按 <tr> 分割
            var trMatches = Regex.Matches(body, @"<tr[^>]*>", RegexOptions.IgnoreCase);
            // The row count is the number of opening tr tags. With none, all cells form a single
            // row.
            var rows = trMatches.Count > 0 ? trMatches.Count : 1;

            // 计算每行的单元格数量（当前索引 → 下一个 <tr> 之前的 <td> 数量）
            var cellIndicesPerRow = new int[rows + 1];
            for (var i = 0; i < trMatches.Count; i++)
            {
                // Slot i is the index of the first td after the i-th tr, and the last slot holds
                // the total, so row i owns cells from slot i up to slot i+1. Two rows of 2 and 3
                // cells give 0, 2, 5.
                cellIndicesPerRow[i] = IndexAfterTag(tdMatches, trMatches[i].Index);
            }
            // 处理没有 <tr> 而只有 <td> 的情况（单行）
            if (trMatches.Count == 0)
            {
                cellIndicesPerRow[0] = 0;
                cellIndicesPerRow[1] = tdMatches.Count;
            }
            else
            {
                cellIndicesPerRow[trMatches.Count] = tdMatches.Count;
            }

            // 构建数据矩阵
            var maxDataCols = 256;
            var data = new DataTable();
            // The grid starts 256 columns wide and is trimmed to the used range afterwards.
            for (var i = 0; i < maxDataCols; i++)
                data.Columns.Add(ColumnLabel(i));

            // 先填充数据
            var allMergedRanges = new List<(int r1, int c1, int r2, int c2)>();

            for (var r = 0; r < rows; r++)
                data.Rows.Add(data.NewRow());

            for (var r = 0; r < rows; r++)
            {
                var dRow = data.Rows[r];
                var col = 0;
                for (var tdIdx = cellIndicesPerRow[r]; tdIdx < cellIndicesPerRow[r + 1]; tdIdx++)
                {
                    var td = tdMatches[tdIdx];
                    // Skip columns already taken by a rowspan from an earlier row.
                    while (col < maxDataCols && !dRow.IsNull(col))
                        col++;
                    var attrs = td.Groups[1].Value;
                    // Inner tags are stripped and whitespace trimmed, so <b>Wall</b> becomes Wall.
                    var content = Regex.Replace(td.Groups[2].Value, @"<[^>]*>", "").Trim();

                    // 解析 colspan 和 rowspan
                    var colspan = 1;
                    var rowspan = 1;
                    var csMatch = Regex.Match(attrs, @"colspan\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                    // Span attributes accept quoted or bare numbers, such as colspan="2" or
                    // colspan=2.
                    if (csMatch.Success) colspan = int.Parse(csMatch.Groups[1].Value);
                    var rsMatch = Regex.Match(attrs, @"rowspan\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                    if (rsMatch.Success) rowspan = int.Parse(rsMatch.Groups[1].Value);

                    // 填充第一个单元格
                    dRow[col] = content;

                    // 记录合并范围
                    if (colspan > 1 || rowspan > 1)
                    {
                        // Ranges are inclusive: a cell at row 1, column 2 with colspan 3 records
                        // (1, 2, 1, 4).
                        allMergedRanges.Add((r, col, r + rowspan - 1, col + colspan - 1));
                        // 右方窗格：跨列则自动在当前行填充
                        for (var cs = 1; cs < colspan; cs++)
                        {
                            // Spanned columns in the same row get the same text, so the content
                            // stays visible if the merge is dropped.
                            if (col + cs < maxDataCols)
                                dRow[col + cs] = content;
                        }
                        // 下方窗格：后续行的对应列填充
                        for (var rs = 1; rs < rowspan; rs++)
                        {
                            if (r + rs < data.Rows.Count)
                            {
                                for (var cs = 0; cs < colspan; cs++)
                                {
                                    if (col + cs < maxDataCols)
                                        data.Rows[r + rs][col + cs] = content;
                                }
                            }
                        }
                    }
                    // The next cell starts after the full colspan, not after one column.
                    col += colspan;
                }
            }

            // 找出实际使用范围
            var maxRow = -1;
            var maxCol = -1;
            // The used range ends at the last row and the last column holding non-blank text, so
            // trailing empty rows and columns are cut off.
            for (var r = 0; r < data.Rows.Count; r++)
            {
                for (var c = 0; c < maxDataCols; c++)
                {
                    var v = data.Rows[r][c]?.ToString();
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        maxRow = Math.Max(maxRow, r);
                        maxCol = Math.Max(maxCol, c);
                    }
                }
            }

            // A table whose cells are all blank returns null.
            if (maxRow < 0 || maxCol < 0)
                return null;

            // 创建带列头的最终表
            var result = new DataTable();
            for (var c = 0; c <= maxCol; c++)
                result.Columns.Add(ColumnLabel(c));
            for (var r = 0; r <= maxRow; r++)
            {
                var row = result.NewRow();
                for (var c = 0; c <= maxCol; c++)
                    row[c] = data.Rows[r][c] ?? "";
                result.Rows.Add(row);
            }

            var mergeInfo = new TableData { Data = result };

            // 保留落在实际使用范围内的合并范围
            foreach (var (r1, c1, r2, c2) in allMergedRanges)
            {
                // A range reaching past the trimmed area is dropped entirely, not clipped.
                if (r2 <= maxRow && c2 <= maxCol)
                    mergeInfo.MergedRanges.Add((r1, c1, r2, c2));
            }

            return mergeInfo;
        }

        /// <summary>
        /// A linear scan returns the index of the first match starting after the given position, or
        /// Count when there is none. Because both collections are in document order, the results
        /// never decrease.
        /// </summary>
        private static int IndexAfterTag(MatchCollection mc, int index)
        {
            for (var i = 0; i < mc.Count; i++)
            {
                if (mc[i].Index > index)
                    return i;
            }
            return mc.Count;
        }

        /// <summary>
        /// 把数据表写成 tab 分隔文本，可直接粘贴到 Excel 等的单元格中。
        /// </summary>
        public static string ToTabText(DataTable data)
        {
            var colCount = data.Columns.Count;
            var sb = new StringBuilder();
            foreach (DataRow dr in data.Rows)
            {
                var fields = new string[colCount];
                for (var c = 0; c < colCount; c++)
                    fields[c] = dr[c]?.ToString() ?? "";
                // Cell text is joined with tabs without quoting, and AppendLine ends each row with
                // a line break.
                sb.AppendLine(string.Join("\t", fields));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Excel 工作表数据（含合并单元格范围）。
        /// </summary>
        public class TableData
        {
            public DataTable? Data { get; set; }
            /// <summary>
            /// Entries are inclusive zero-based row and column indices into Data, top-left corner
            /// first.
            /// </summary>
            public List<(int r1, int c1, int r2, int c2)> MergedRanges { get; } = new();
        }

        /// <summary>
        /// 把 xlsx 的指定工作表读成 <see cref="DataTable"/>（含合并单元格信息）。
        ///
        /// 读取走 ReoGridControl 的 <c>Load(path)</c>。
        ///
        /// 传 <c>null</c> 或找不到该名称时用当前工作表。
        /// </summary>
        public static TableData? ReadXlsxSheet(string path, string? sheetName = null)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            try
            {
                // The control serves only as a loader and is disposed when the call returns.
                using var wb = new ReoGridControl();
                wb.Load(path);
                // The sheet name must match exactly and case-sensitively. A null or unknown name
                // falls back to the current worksheet.
                var ws = (sheetName != null
                          && wb.Worksheets.Any(w => w.Name == sheetName))
                    ? wb.Worksheets[sheetName]
                    : wb.CurrentWorksheet;
                if (ws == null) return null;
                return SheetToTable(ws);
            }
            catch
            {
                // A load failure gives null, the same as a missing file.
                return null;
            }
        }

        /// <summary>把工作簿里每张工作表都读成 <see cref="DataTable"/>，`sheetName → 表` 字典。</summary>
        public static Dictionary<string, TableData?> ReadXlsxAllSheets(string path)
        {
            var result = new Dictionary<string, TableData?>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return result;
            try
            {
                using var wb = new ReoGridControl();
                wb.Load(path);
                foreach (var ws in wb.Worksheets)
                    result[ws.Name] = SheetToTable(ws);
            }
            catch
            {
                // 工作簿读不下去：保留已经读到的工作表。
            }
            return result;
        }

        /// <summary>把已经加载好的工作表转成 <see cref="TableData"/>（含合并单元格范围）。</summary>
        public static TableData? SheetToTable(Worksheet sheet)
        {
            if (sheet == null) return null;

            // 找出实际数据范围
            var maxRow = -1;
            var maxCol = -1;
            // Scans every cell of the sheet's RowCount by ColumnCount grid by DisplayText, the
            // text as the sheet shows it.
            for (var r = 0; r < sheet.RowCount; r++)
            {
                for (var c = 0; c < sheet.ColumnCount; c++)
                {
                    if (!string.IsNullOrWhiteSpace(sheet.Cells[r, c].DisplayText))
                    {
                        maxRow = Math.Max(maxRow, r);
                        maxCol = Math.Max(maxCol, c);
                    }
                }
            }
            if (maxRow < 0 || maxCol < 0)
                return null;

            // 建结果表
            var result = new DataTable();
            for (var c = 0; c <= maxCol; c++)
                result.Columns.Add(ColumnLabel(c));

            // 首行（列头）
            var firstRow = result.NewRow();
            // Row 0 is copied like any other row and kept as data, matching ParseCsv.
            for (var c = 0; c <= maxCol; c++)
                firstRow[c] = sheet.Cells[0, c].DisplayText;
            result.Rows.Add(firstRow);

            // 数据行
            for (var r = 1; r <= maxRow; r++)
            {
                var dataRow = result.NewRow();
                for (var c = 0; c <= maxCol; c++)
                    dataRow[c] = sheet.Cells[r, c].DisplayText;
                result.Rows.Add(dataRow);
            }

            // 合并单元格范围
            var mergeInfo = new TableData { Data = result };
            for (var r = 0; r <= maxRow; r++)
            {
                for (var c = 0; c <= maxCol; c++)
                {
                    var cell = sheet.Cells[r, c];
                    if (cell.IsMergedCell)
                    {
                        var rowspan = cell.GetRowspan();
                        var colspan = cell.GetColspan();
                        // Only cells that report a span above 1 are recorded, and the range starts
                        // at that cell.
                        if (rowspan > 1 || colspan > 1)
                            mergeInfo.MergedRanges.Add((r, c, r + rowspan - 1, c + colspan - 1));
                    }
                }
            }
            return mergeInfo;
        }
    }
}
