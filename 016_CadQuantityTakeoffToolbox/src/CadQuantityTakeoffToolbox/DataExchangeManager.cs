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
    /// Runtime data transfer helper.
    /// CSV/HTML parsing is hand-written and keeps Excel-like merged-cell behavior. XLSX reads use ReoGrid.
    /// </summary>
    public static class DataExchangeManager
    {
        /// <summary>
        /// Escapes a single CSV field: wraps it in double quotes when it contains a comma, quote or newline,
        /// doubling any embedded quotes.
        /// </summary>
        public static string EscapeCsv(string field)
        {
            // Only comma, double quote and line feed trigger quoting; a tab or a lone carriage
            // return is written bare, so TSV-looking text passes through unchanged.
            if (!field.Contains(',') && !field.Contains('"') && !field.Contains('\n'))
                return field;
            // Example: a"b,c becomes "a""b,c". A null field would throw here, so callers pass ""
            // for null cells.
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Parses the lines of a CSV/TSV text file.
        /// </summary>
        public static DataTable ParseCsv(string[] lines)
        {
            // An empty input yields null rather than an empty table, so callers must null-check.
            if (lines.Length == 0) return null;

            // The delimiter is chosen once from the first line: any tab there makes the whole file
            // tab-separated, even if later lines use commas.
            char delimiter = lines[0].Contains('\t') ? '\t' : ',';
            DataTable dt = new DataTable();

            // Build headers
            string[] headers = ParseCsvLine(lines[0], delimiter);
            for (int i = 0; i < headers.Length; i++)
            {
                // Columns are named A, B, C… by position; the file's own header text is kept as
                // data row 0, not as column names.
                dt.Columns.Add(ColumnLabel(i));
            }

            DataRow headerRow = dt.NewRow();
            for (int i = 0; i < headers.Length; i++)
            {
                headerRow[i] = headers[i].Trim();
            }
            dt.Rows.Add(headerRow);

            // Rows wider than the header are truncated to the header's column count; shorter rows
            // leave the remaining cells DBNull.
            for (int i = 1; i < lines.Length; i++)
            {
                // Blank or whitespace-only lines are dropped, so row indices after a blank line
                // shift up by one compared with the file.
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                string[] fields = ParseCsvLine(lines[i], delimiter);
                DataRow row = dt.NewRow();
                for (int j = 0; j < fields.Length && j < dt.Columns.Count; j++)
                {
                    row[j] = fields[j].Trim();
                }
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Splits one CSV line respecting quoted fields (RFC 4180 subset):
        /// text inside a pair of double-quotes is treated as a single field even when it
        /// contains the delimiter, and a doubled quote pair (<c>""</c>) inside a quoted
        /// field encodes a literal quote character.
        /// </summary>
        public static string[] ParseCsvLine(string line, char delimiter)
        {
            // Null or empty yields zero fields, while a line holding only a delimiter yields two
            // empty fields.
            if (string.IsNullOrEmpty(line)) return new string[0];

            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // A doubled quote is a literal only inside a quoted field; outside quotes each
                    // quote just toggles the state and is dropped.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        // Escaped quote – emit a literal '"' and skip the second quote.
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // Quotes are never appended, so text before or after a quoted section is
                        // joined into one field, e.g. ab"c,d"e gives abc,de.
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == delimiter && !inQuotes)
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }

            // The last field is always added, so a trailing delimiter produces a final empty
            // field; an unclosed quote swallows the rest of the line.
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Writes a DataTable to a CSV file (plain text, first row is header).
        /// </summary>
        public static void WriteCsv(string path, DataTable data)
        {
            // Every row is written with the table's column count; there is no separate header
            // line, so row 0 plays that role when it holds headers.
            int cols = data.Columns.Count;
            using (StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8))
            {
                foreach (DataRow row in data.Rows)
                {
                    string[] fields = new string[cols];
                    for (int c = 0; c < cols; c++)
                    {
                        // DBNull's ToString is the empty string, so null cells come out as empty
                        // fields.
                        fields[c] = EscapeCsv(row[c]?.ToString() ?? "");
                    }
                    // Output is always comma-separated, even when the table came from a
                    // tab-separated file.
                    sw.WriteLine(string.Join(",", fields));
                }
            }
        }

        public static string BuildCsvText(IEnumerable<string[]> rows)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string[] row in rows)
            {
                // A null row becomes an empty line rather than being skipped, so row positions are
                // preserved.
                sb.AppendLine(string.Join(",", (row ?? new string[0]).Select(EscapeCsv)));
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Zero-based bijective base-26 label: 0 gives A, 25 gives Z, 26 gives AA, 27 gives AB, 701
        /// gives ZZ, 702 gives AAA.
        /// </summary>
        public static string ColumnLabel(int index)
        {
            StringBuilder sb = new StringBuilder();
            do
            {
                sb.Insert(0, (char)('A' + (index % 26)));
                // Subtracting one after division makes the scheme bijective; without it 26 would
                // give BA instead of AA.
                index = (index / 26) - 1;
            } while (index >= 0);
            return sb.ToString();
        }

        public class TableData
        {
            public DataTable Data { get; set; }
            /// <summary>
            /// Ranges are zero-based and inclusive on both ends: (row, col, lastRow, lastCol).
            /// </summary>
            public List<(int startRow, int startCol, int endRow, int endCol)> MergedRanges { get; } = new List<(int, int, int, int)>();
        }

        /// <summary>
        /// Parses an HTML table into a tabular structure, expanding
        /// <c>colspan</c>/<c>rowspan</c> so each cell lands in its absolute column/row.
        /// Covered cells receive the spanning cell's text; markup inside cells is discarded.
        /// </summary>
        public static TableData ParseHtmlTable(string rawHtml)
        {
            // Only the body is scanned when present, so cells in the head are ignored; without a
            // body tag the whole input is used.
            Match bodyMatch = Regex.Match(rawHtml, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string content = bodyMatch.Success ? bodyMatch.Groups[1].Value : rawHtml;

            // Only td cells are matched; th header cells are not picked up, and a row made only of
            // th cells becomes an empty row.
            MatchCollection cellMatches = Regex.Matches(content, @"<td([^>]*)>(.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (cellMatches.Count == 0) return null;

            MatchCollection trMatches = Regex.Matches(content, @"<tr[^>]*>", RegexOptions.IgnoreCase);
            // Cells are grouped by the position of each opening tr tag; with no tr tags every cell
            // falls into a single row.
            int rowGroups = trMatches.Count > 0 ? trMatches.Count : 1;
            int[] groupStarts = new int[rowGroups + 1];
            for (int i = 0; i < trMatches.Count; i++)
                groupStarts[i] = IndexOfCellMatch(cellMatches, trMatches[i].Index);
            if (trMatches.Count == 0)
            {
                groupStarts[0] = 0;
                groupStarts[1] = cellMatches.Count;
            }
            else
                groupStarts[trMatches.Count] = cellMatches.Count;

            DataTable preliminary = new DataTable();
            // The scratch table is capped at 256 columns; cells or span copies beyond that index
            // are not stored.
            for (int col = 0; col < 256; col++) preliminary.Columns.Add(ColumnLabel(col));
            List<(int, int, int, int)> rawMerges = new List<(int, int, int, int)>();
            HashSet<(int, int)> covered = new HashSet<(int, int)>();
            for (int rowIndex = 0; rowIndex < rowGroups; rowIndex++) preliminary.Rows.Add(preliminary.NewRow());

            for (int rowIndex = 0; rowIndex < rowGroups; rowIndex++)
            {
                DataRow row = preliminary.Rows[rowIndex];
                int colIndex = 0;
                // colIndex restarts at zero per row and skips cells already covered by a
                // rowspan from above.
                for (int cellIndex = groupStarts[rowIndex]; cellIndex < groupStarts[rowIndex + 1]; cellIndex++)
                {
                    while (covered.Contains((rowIndex, colIndex))) colIndex++;
                    Match cell = cellMatches[cellIndex];
                    string attrs = cell.Groups[1].Value;
                    string value = Regex.Replace(cell.Groups[2].Value, "<[^>]*>", "").Trim();
                    int colspan = 1, rowspan = 1;
                    // The span value may be bare or in double quotes; single-quoted values do not
                    // match and leave the span at 1.
                    Match attr = Regex.Match(attrs, @"colspan\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                    if (attr.Success) colspan = int.Parse(attr.Groups[1].Value);
                    attr = Regex.Match(attrs, @"rowspan\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                    if (attr.Success) rowspan = int.Parse(attr.Groups[1].Value);

                    // A cell starting at column 256 or beyond would throw here, since only the
                    // covered-cell copies check the 256 limit.
                    row[colIndex] = value;
                    if (colspan > 1 || rowspan > 1)
                    {
                        // The merge is recorded at its full size even if it reaches past the
                        // table; ranges that end beyond the used area are dropped further down.
                        rawMerges.Add((rowIndex, colIndex, rowIndex + rowspan - 1, colIndex + colspan - 1));
                        for (int c = 1; c < colspan; c++)
                            if (colIndex + c < 256) row[colIndex + c] = value;
                        for (int r = 1; r < rowspan; r++)
                        {
                            // All row groups are created up front; copies that would fall below the
                            // last row group are skipped.
                            if (rowIndex + r >= preliminary.Rows.Count) continue;
                            for (int c = 0; c < colspan; c++)
                            {
                                covered.Add((rowIndex + r, colIndex + c));
                                if (colIndex + c < 256) preliminary.Rows[rowIndex + r][colIndex + c] = value;
                            }
                        }
                    }
                    colIndex += colspan;
                }
            }

            // The used rectangle is found from non-blank text, so trailing empty rows and columns
            // are trimmed.
            int maxRow = -1, maxCol = -1;
            for (int r = 0; r < preliminary.Rows.Count; r++)
                for (int c = 0; c < 256; c++)
                    if (!string.IsNullOrWhiteSpace(preliminary.Rows[r][c]?.ToString()))
                    { maxRow = Math.Max(maxRow, r); maxCol = Math.Max(maxCol, c); }
            // A table whose cells are all blank yields null, the same as having no cells at all.
            if (maxRow < 0 || maxCol < 0) return null;

            DataTable data = new DataTable();
            for (int col = 0; col <= maxCol; col++) data.Columns.Add(ColumnLabel(col));
            for (int row = 0; row <= maxRow; row++)
            {
                DataRow item = data.NewRow();
                // Unfilled cells become empty strings here, so the result holds no DBNull values.
                for (int col = 0; col <= maxCol; col++) item[col] = preliminary.Rows[row][col] ?? "";
                data.Rows.Add(item);
            }

            TableData result = new TableData { Data = data };
            foreach (var range in rawMerges)
                if (range.Item3 <= maxRow && range.Item4 <= maxCol) result.MergedRanges.Add(range);
            return result;
        }

        /// <summary>Returns the index of the first cell match that follows a row start.</summary>
        private static int IndexOfCellMatch(MatchCollection cells, int value)
        {
            for (int i = 0; i < cells.Count; i++)
                if (cells[i].Index > value) return i;
            // No cell after the row start means the row is empty: returning Count makes its start
            // equal to its end.
            return cells.Count;
        }



        /// <summary>Reads one sheet of an .xlsx file via ReoGrid: the named sheet, else the current one.</summary>
        public static TableData ReadXlsxSheet(string path, string sheetName = null)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                using (ReoGridControl grid = new ReoGridControl())
                {
                    grid.Load(path);
                    // Falls back to the current worksheet when no name is given or when no sheet
                    // matches the name exactly.
                    Worksheet sheet = sheetName != null && grid.Worksheets.Any(w => w.Name == sheetName)
                        ? grid.Worksheets[sheetName]
                        : grid.CurrentWorksheet;
                    if (sheet == null) return null;
                    return SheetToTable(sheet);
                }
            }
            catch { return null; }
        }

        /// <summary>Reads all worksheets of an .xlsx file via ReoGrid, in sheet-tab order.</summary>
        public static Dictionary<string, TableData> ReadXlsxAllSheets(string path)
        {
            Dictionary<string, TableData> result = new Dictionary<string, TableData>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return result;
            try
            {
                using (ReoGridControl grid = new ReoGridControl())
                {
                    grid.Load(path);
                    foreach (Worksheet sheet in grid.Worksheets)
                        result[sheet.Name] = SheetToTable(sheet);
                }
            }
            catch { /* leave what was collected so far */ }
            return result;
        }

        /// <summary>
        /// Converts one ReoGrid worksheet into the same TableData shape the manager
        /// uses for CSV/HTML: the used rectangle, its first row as header row,
        /// with merged ranges carried over.
        /// </summary>
        public static TableData SheetToTable(Worksheet sheet)
        {
            if (sheet == null) return null;
            int maxRow = -1, maxCol = -1;
            // Every cell in the sheet's full row and column count is visited, so the cost grows
            // with the sheet size, not with the used area.
            for (int r = 0; r < sheet.RowCount; r++)
                for (int c = 0; c < sheet.ColumnCount; c++)
                    if (!string.IsNullOrWhiteSpace(sheet.Cells[r, c].DisplayText))
                    { maxRow = Math.Max(maxRow, r); maxCol = Math.Max(maxCol, c); }
            if (maxRow < 0 || maxCol < 0) return null;

            DataTable data = new DataTable();
            for (int col = 0; col <= maxCol; col++) data.Columns.Add(ColumnLabel(col));

            DataRow header = data.NewRow();
            // Row 0 is always the header row even if it is blank, so the table starts at the
            // sheet's first row rather than the first used row.
            for (int col = 0; col <= maxCol; col++) header[col] = sheet.Cells[0, col].DisplayText;
            data.Rows.Add(header);

            for (int row = 1; row <= maxRow; row++)
            {
                DataRow dataRow = data.NewRow();
                for (int col = 0; col <= maxCol; col++)
                    dataRow[col] = sheet.Cells[row, col].DisplayText;
                data.Rows.Add(dataRow);
            }

            TableData result = new TableData { Data = data };

            for (int r = 0; r <= maxRow; r++)
                for (int c = 0; c <= maxCol; c++)
                {
                    Cell cell = sheet.Cells[r, c];
                    // Only a merge's top-left cell reports spans greater than 1, so each merge is
                    // added once.
                    if (!cell.IsMergedCell) continue;
                    short rowspan = cell.GetRowspan();
                    short colspan = cell.GetColspan();
                    if (rowspan > 1 || colspan > 1)
                        result.MergedRanges.Add((r, c, r + rowspan - 1, c + colspan - 1));
                }

            return result;
        }

        /// <summary>Flattens a DataTable into tab-separated text.</summary>
        public static string ToTabText(DataTable data)
        {
            // No escaping is done, so tabs or newlines inside a value break the column layout when
            // pasted elsewhere.
            int cols = data.Columns.Count;
            StringBuilder sb = new StringBuilder();
            foreach (DataRow row in data.Rows)
            {
                string[] fields = new string[cols];
                for (int c = 0; c < cols; c++)
                    fields[c] = row[c]?.ToString() ?? "";
                // AppendLine uses the platform newline, CRLF on Windows.
                sb.AppendLine(string.Join("\t", fields));
            }
            return sb.ToString();
        }
    }
}
