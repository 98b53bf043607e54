/*
 * Holds two static helpers. DataExchangeManager turns delimited text, HTML table markup and .xlsx
 * worksheets (loaded through a ReoGrid control) into DataTables. Their columns are named A, B, C…
 * by ColumnLabel, and row 0 holds the header text. The HTML and sheet readers also return merged
 * ranges in a TableData, and the CSV and tab writers go the other way. DialogStyle supplies a
 * lazily built shared UI font and DPI-based metrics. It also has factories for buttons, labels and
 * grids, and layout helpers that fit dialogs to the screen and share column widths by measured
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// CSV 读写 + 通过 ReoGrid 读取 .xlsx。
    /// </summary>
    public static class DataExchangeManager
    {
        /// <summary>
        /// Splits one line on the delimiter while honouring double quotes: a delimiter inside
        /// quotes is kept, and the quote characters themselves are dropped. Null or empty input
        /// returns an empty array. Otherwise there is one more field than unquoted delimiters, e.g.
        /// a,"b,""c""" gives "a" and b,"c".
        /// </summary>
        public static string[] ParseCsvLine(string line, char delimiter)
        {
            if (string.IsNullOrEmpty(line)) return new string[0];
            var list = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // A doubled quote counts as an escaped literal quote only inside a quoted
                    // section; anywhere else each quote just toggles the quoted state.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                        inQuotes = !inQuotes;
                }
                else if (c == delimiter && !inQuotes)
                {
                    list.Add(sb.ToString());
                    sb.Clear();
                }
                else
                    sb.Append(c);
            }
            // The last field is added after the loop, so a trailing delimiter yields a trailing
            // empty field.
            list.Add(sb.ToString());
            return list.ToArray();
        }

        /// <summary>
        /// Quotes the field and doubles inner quotes when it holds a comma, quote or newline, e.g.
        /// say "x" becomes "say ""x""" wrapped in quotes. Only the comma is checked because both
        /// writers join with commas; a tab alone does not trigger quoting. The field must not be
        /// null.
        /// </summary>
        public static string EscapeCsv(string field)
        {
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n"))
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            return field;
        }

        /// <summary>
        /// Returns null for an empty array. The first line fixes both the delimiter and the column
        /// count. Blank lines are skipped. Cells are trimmed, extra fields past the header count
        /// are dropped, and missing trailing fields stay DBNull.
        /// </summary>
        public static DataTable ParseCsv(string[] lines)
        {
            if (lines.Length == 0) return null;
            // A tab anywhere in the first line selects tab for every line, e.g. "Name\tQty" gives
            // a two-column tab-separated table.
            char delimiter = lines[0].Contains("\t") ? '\t' : ',';
            var dt = new DataTable();
            var headers = ParseCsvLine(lines[0], delimiter);
            // Columns are named A, B, …, and the header text goes into row 0 instead of into
            // column names, so duplicate or empty headers cannot clash with DataTable's
            // unique-name rule.
            for (int i = 0; i < headers.Length; i++)
                dt.Columns.Add(ColumnLabel(i));
            var headerRow = dt.NewRow();
            for (int i = 0; i < headers.Length; i++)
                headerRow[i] = headers[i].Trim();
            dt.Rows.Add(headerRow);
            for (int r = 1; r < lines.Length; r++)
            {
                if (string.IsNullOrWhiteSpace(lines[r])) continue;
                var fields = ParseCsvLine(lines[r], delimiter);
                var row = dt.NewRow();
                for (int c = 0; c < fields.Length && c < dt.Columns.Count; c++)
                    row[c] = fields[c].Trim();
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// Writes every row, including header row 0, as comma-joined escaped fields; column names
        /// are not written. The file is overwritten, and Encoding.UTF8 makes StreamWriter begin it
        /// with a byte-order mark. Null and DBNull values are written as empty fields.
        /// </summary>
        public static void WriteCsv(string path, DataTable data)
        {
            int colCount = data.Columns.Count;
            using (var w = new StreamWriter(path, false, Encoding.UTF8))
                foreach (DataRow row in data.Rows)
                {
                    var fields = new string[colCount];
                    for (int c = 0; c < colCount; c++)
                        fields[c] = EscapeCsv(row[c]?.ToString() ?? "");
                    w.WriteLine(string.Join(",", fields));
                }
        }

        /// <summary>按行写 CSV 文本（纯 string[] 行，无需 DataTable）。</summary>
        public static string BuildCsvText(IEnumerable<string[]> rows)
        {
            // A null row becomes an empty line, but null cells inside a row are passed on to
            // EscapeCsv unchanged.
            var sb = new StringBuilder();
            foreach (var row in rows)
                sb.AppendLine(string.Join(",", (row ?? new string[0]).Select(EscapeCsv)));
            return sb.ToString();
        }

        /// <summary>
        /// Bijective base-26 labels. Subtracting one after each division leaves no zero digit: 0→A,
        /// 25→Z, 26→AA (26%26=0 gives A, then 26/26−1=0 gives A), 27→AB, 701→ZZ.
        /// </summary>
        public static string ColumnLabel(int index)
        {
            var sb = new StringBuilder();
            do { sb.Insert(0, (char)('A' + index % 26)); index = index / 26 - 1; } while (index >= 0);
            return sb.ToString();
        }

        /// <summary>解析 HTML 表格为带合并信息的 TableData。</summary>
        public static TableData ParseHtmlTable(string rawHtml)
        {
            // The greedy match takes everything up to the last </body>. Without a body element,
            // the whole string is searched.
            var bodyMatch = Regex.Match(rawHtml, @"<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string bodyHtml = bodyMatch.Success ? bodyMatch.Groups[1].Value : rawHtml;
            // Every td element in the body is collected in document order. Rows come from the tr
            // tags below, so only td cells are read.
            var cellMatches = Regex.Matches(bodyHtml, @"<td([^>]*)>(.*?)</td>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (cellMatches.Count == 0) return null;

            // A cell belongs to row r when it starts after that row's tr tag and before the next
            // one. rowStartIdx[r]..rowStartIdx[r+1] is that half-open range, and the extra last
            // slot is the total cell count. With no tr tags, all cells form a single row.
            var rowMatches = Regex.Matches(bodyHtml, @"<tr[^>]*>", RegexOptions.IgnoreCase);
            int totalRows = rowMatches.Count > 0 ? rowMatches.Count : 1;
            int[] rowStartIdx = new int[totalRows + 1];
            for (int r = 0; r < rowMatches.Count; r++)
                rowStartIdx[r] = IndexAfterTag(cellMatches, rowMatches[r].Index);
            if (rowMatches.Count == 0) { rowStartIdx[0] = 0; rowStartIdx[1] = cellMatches.Count; }
            else rowStartIdx[rowMatches.Count] = cellMatches.Count;

            var merged = new List<(int, int, int, int)>(); // (r0, c0, r1, c1) 0-based
            var dt = new DataTable();
            // Uses a fixed 256-column working table, which is cut down to the used area after
            // filling.
            for (int c = 0; c < 256; c++) dt.Columns.Add(ColumnLabel(c));

            for (int r = 0; r < totalRows; r++) dt.Rows.Add(dt.NewRow());
            for (int r = 0; r < totalRows; r++)
            {
                var dr = dt.Rows[r];
                int curCol = 0;
                for (int ci = rowStartIdx[r]; ci < rowStartIdx[r + 1]; ci++)
                {
                    var m = cellMatches[ci];
                    string attrs = m.Groups[1].Value;
                    // Inner tags are stripped and the text trimmed; HTML entities are left as
                    // written.
                    string text = Regex.Replace(m.Groups[2].Value, "<[^>]*>", "").Trim();
                    int colspan = 1, rowspan = 1;
                    // Accepts colspan=3 or colspan="3"; with no match, the span stays 1.
                    var cs = Regex.Match(attrs, @"colspan\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                    if (cs.Success) colspan = int.Parse(cs.Groups[1].Value);
                    var rs = Regex.Match(attrs, @"rowspan\s*=\s*""?(\d+)""?", RegexOptions.IgnoreCase);
                    if (rs.Success) rowspan = int.Parse(rs.Groups[1].Value);
                    // Columns already taken by a rowspan from an earlier row are skipped.
                    while (curCol < 256 && !dr.IsNull(curCol)) curCol++;
                    dr[curCol] = text;
                    if (colspan > 1 || rowspan > 1)
                    {
                        // Ranges are inclusive and zero-based. For example, a cell at row 1,
                        // column 2 with colspan 2 and rowspan 3 is stored as (1,2,3,3).
                        merged.Add((r, curCol, r + rowspan - 1, curCol + colspan - 1));
                        // Each covered column gets the same text, so every cell of a span reads
                        // the span's value. The skip loop on later cells also treats those cells
                        // as taken.
                        for (int dc = 1; dc < colspan; dc++) if (curCol + dc < 256) dr[curCol + dc] = text;
                        // All rows are added first, so rowspan text reaches the rows below.
                        for (int dr2 = 1; dr2 < rowspan; dr2++) if (r + dr2 < dt.Rows.Count) for (int dc = 0; dc < colspan; dc++) if (curCol + dc < 256) dt.Rows[r + dr2][curCol + dc] = text;
                    }
                    // Advances past this cell's full width. The skip loop then also jumps over
                    // cells filled by rowspans from earlier rows.
                    curCol += colspan;
                }
            }
            // Finds the bounding box of non-blank cells. DBNull and whitespace count as blank, and
            // a table with no text returns null.
            int maxRow = -1, maxCol = -1;
            for (int r = 0; r < dt.Rows.Count; r++)
                for (int c = 0; c < 256; c++)
                {
                    if (!string.IsNullOrWhiteSpace(dt.Rows[r][c]?.ToString()))
                    { maxRow = Math.Max(maxRow, r); maxCol = Math.Max(maxCol, c); }
                }
            if (maxRow < 0 || maxCol < 0) return null;

            // Keeps rows 0..maxRow and columns 0..maxCol, so trailing empty rows and columns are
            // dropped while leading ones stay.
            var trimmed = new DataTable();
            for (int c = 0; c <= maxCol; c++) trimmed.Columns.Add(ColumnLabel(c));
            for (int r = 0; r <= maxRow; r++)
            {
                var row = trimmed.NewRow();
                for (int c = 0; c <= maxCol; c++) row[c] = dt.Rows[r][c] ?? "";
                trimmed.Rows.Add(row);
            }
            var result = new TableData { Data = trimmed };
            // A merged range that extends past the trimmed area is dropped whole, not clipped.
            foreach (var m in merged) if (m.Item3 <= maxRow && m.Item4 <= maxCol) result.MergedRanges.Add(m);
            return result;
        }

        /// <summary>
        /// Returns the index of the first cell that starts after the given tag position, or Count
        /// if there is none. Both collections are in document order, so the row starts this
        /// produces never decrease.
        /// </summary>
        private static int IndexAfterTag(MatchCollection mc, int index)
        {
            for (int i = 0; i < mc.Count; i++)
                if (mc[i].Index > index) return i;
            return mc.Count;
        }

        /// <summary>
        /// Joins each row with tabs and ends it with Environment.NewLine. Values are written raw,
        /// without quoting, and null or DBNull becomes empty.
        /// </summary>
        public static string ToTabText(DataTable data)
        {
            int colCount = data.Columns.Count;
            var sb = new StringBuilder();
            foreach (DataRow row in data.Rows)
            {
                var fields = new string[colCount];
                for (int c = 0; c < colCount; c++)
                    fields[c] = row[c]?.ToString() ?? "";
                sb.AppendLine(string.Join("\t", fields));
            }
            return sb.ToString();
        }

        /// <summary>从 .xlsx 读取指定 sheet（或首个 sheet）为 TableData（含合并区域）。失败返回 null。</summary>
        public static TableData ReadXlsxSheet(string path, string sheetName = null)
        {
            // Returns null when the file is missing, the load throws, no worksheet is found, or
            // the sheet has no text. A named sheet is used only if a sheet with exactly that name
            // exists; otherwise the control's current worksheet after loading is read. Each call
            // loads the file into a fresh ReoGrid control that is disposed afterwards.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return null;
            try
            {
                using (var grid = new unvell.ReoGrid.ReoGridControl())
                {
                    grid.Load(path);
                    var ws = sheetName != null && grid.Worksheets.Any(w => w.Name == sheetName)
                        ? grid.Worksheets[sheetName] : grid.CurrentWorksheet;
                    if (ws == null) return null;
                    return SheetToTable(ws);
                }
            }
            catch { return null; }
        }

        /// <summary>读取文件中所有 sheet 为 “sheet 名 → TableData” 字典（供 xlsx 解析用）。</summary>
        public static Dictionary<string, TableData> ReadXlsxAllSheets(string path)
        {
            // Sheet names are compared ordinally, so they are case-sensitive. A sheet with no text
            // maps to null. If loading or conversion throws, the sheets read so far are still
            // returned.
            var result = new Dictionary<string, TableData>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return result;
            try
            {
                using (var grid = new unvell.ReoGrid.ReoGridControl())
                {
                    grid.Load(path);
                    foreach (var ws in grid.Worksheets)
                        result[ws.Name] = SheetToTable(ws);
                }
            }
            catch { }
            return result;
        }

        /// <summary>把一个 ReoGrid 工作表转换为 DataTable（第 0 行为表头，含全部单元格）并提取合并区域。</summary>
        public static TableData SheetToTable(unvell.ReoGrid.Worksheet sheet)
        {
            // Scans every cell of the sheet's full row and column count for non-blank DisplayText.
            // The cost therefore grows with the sheet's dimensions, not with its content. Values
            // are the formatted display strings, not raw numbers or formulas.
            if (sheet == null) return null;
            int rows = -1, cols = -1;
            for (int r = 0; r < sheet.RowCount; r++)
                for (int c = 0; c < sheet.ColumnCount; c++)
                {
                    var ca = sheet.Cells[r, c].DisplayText;
                    if (!string.IsNullOrWhiteSpace(ca)) { rows = Math.Max(rows, r); cols = Math.Max(cols, c); }
                }
            if (rows < 0 || cols < 0) return null;
            var dt = new DataTable();
            for (int c = 0; c <= cols; c++) dt.Columns.Add(ColumnLabel(c));
            var hr = dt.NewRow();
            for (int c = 0; c <= cols; c++) hr[c] = sheet.Cells[0, c].DisplayText;
            dt.Rows.Add(hr);
            for (int r = 1; r <= rows; r++)
            {
                var dr = dt.NewRow();
                for (int c = 0; c <= cols; c++) dr[c] = sheet.Cells[r, c].DisplayText;
                dt.Rows.Add(dr);
            }
            var result = new TableData { Data = dt };
            // Adds a range for every merged cell whose reported row or column span exceeds one.
            // Coordinates match Data, where row 0 is the sheet's first row.
            for (int r = 0; r <= rows; r++)
                for (int c = 0; c <= cols; c++)
                {
                    var cell = sheet.Cells[r, c];
                    if (cell.IsMergedCell)
                    {
                        int rs = cell.GetRowspan(), cs = cell.GetColspan();
                        if (rs > 1 || cs > 1) result.MergedRanges.Add((r, c, r + rs - 1, c + cs - 1));
                    }
                }
            return result;
        }

        /// <summary>
        /// Pairs a table with its merged areas as inclusive zero-based (Row0, Col0, Row1, Col1)
        /// coordinates in Data, where row 0 is the header row.
        /// </summary>
        public class TableData
        {
            public DataTable Data { get; set; }
            public List<(int Row0, int Col0, int Row1, int Col1)> MergedRanges { get; } = new List<(int, int, int, int)>();
        }
    }

    /// <summary>统一弹窗外观：字体、按钮样式、合理的窗口尺寸。</summary>
    public static class DialogStyle
    {
        /// <summary>
        /// Built on first use and cached for the rest of the process; the shared fonts are never
        /// disposed.
        /// </summary>
        private static Font _uiFont;
        private static Font _uiFontBold;
        /// <summary>
        /// Keys are held weakly, so recording a label's ToolTip here does not keep a closed
        /// dialog's label alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Label, ToolTip> _clipTips = new System.Runtime.CompilerServices.ConditionalWeakTable<Label, ToolTip>();

        /// <summary>
        /// Design pixels at 96 DPI. BtnHeight also serves as the horizontal text padding in the
        /// font-aware CreateButton.
        /// </summary>
        public const int BtnWidth = 126;
        public const int BtnHeight = 32;
        public const int BtnGap = 18;
        public const int MinColWidth = 44;
        public const int CheckBoxColWidth = 56;
        /// <summary>
        /// Number of leading rows ComputeWeights measures per column.
        /// </summary>
        private const int SampleRows = 20;

        public static Font UiFont
        {
            get
            {
                if (_uiFont == null)
                {
                    // Copies the message-box font, falling back to the default fonts, and rebuilds
                    // it in points so its size follows the system setting.
                    var baseFont = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont ?? Control.DefaultFont;
                    _uiFont = new Font(baseFont.FontFamily, baseFont.SizeInPoints, baseFont.Style, GraphicsUnit.Point);
                }
                return _uiFont;
            }
        }

        /// <summary>
        /// Measures line height on a 1×1 bitmap set to 96 DPI, so the result does not depend on the
        /// monitor's DPI. It is never below 8, and if GDI+ fails it falls back to Font.Height.
        /// </summary>
        public static int EmHeightAt96Dpi(Font font)
        {
            if (font == null) font = UiFont;
            try
            {
                using (var dummy = new Bitmap(1, 1))
                {
                    dummy.SetResolution(96f, 96f);
                    using (var g = Graphics.FromImage(dummy))
                        return Math.Max(8, (int)Math.Round(font.GetHeight(g)));
                }
            }
            catch { return Math.Max(8, font.Height); }
        }

        public static Font UiFontScaled(float scale)
        {
            // For a non-positive scale or one within 0.001 of 1, the shared UiFont is returned and
            // must not be disposed. Otherwise a new font owned by the caller is returned, e.g. 1.5
            // turns 9 pt into 13.5 pt.
            if (scale <= 0f || Math.Abs(scale - 1f) < 0.001f) return UiFont;
            var baseFont = UiFont;
            return new Font(baseFont.FontFamily, baseFont.SizeInPoints * scale, baseFont.Style, GraphicsUnit.Point);
        }

        public static Font UiFontBold
        {
            get
            {
                if (_uiFontBold == null)
                {
                    var baseFont = UiFont;
                    _uiFontBold = new Font(baseFont.FontFamily, baseFont.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point);
                }
                return _uiFontBold;
            }
        }

        /// <summary>
        /// Uses the control's DeviceDpi once its handle exists. Otherwise it reads the desktop DPI,
        /// and falls back to 96 if that fails. DPI below 96 clamps to 1.0, so 144 DPI gives 1.5 and
        /// 72 DPI gives 1.0.
        /// </summary>
        public static float DpiScale(Control control)
        {
            int dpi = 0;
            try { if (control != null && control.IsHandleCreated) dpi = control.DeviceDpi; } catch { }
            if (dpi <= 0) { try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpi = (int)Math.Round(g.DpiX); } catch { dpi = 96; } }
            return Math.Max(1f, Math.Max(96, dpi) / 96f);
        }

        /// <summary>
        /// Throws on a null form. It turns off auto-scaling and sets the shared font before
        /// measuring, so the returned metrics reflect that font.
        /// </summary>
        public static DialogStyle.DialogMetrics Prepare(Form form)
        {
            if (form == null) throw new ArgumentNullException("form");
            form.AutoScaleMode = AutoScaleMode.None;
            form.Font = UiFont;
            return DialogMetrics.For(form);
        }

        /// <summary>
        /// Form.Scale multiplies the current sizes and positions of the form and its children, so
        /// each call compounds. Scales of 1.001 or less do nothing, and a positive override
        /// replaces the measured DPI.
        /// </summary>
        public static void ScaleToDpi(Form form, float scaleOverride = 0f)
        {
            if (form == null) return;
            float scale = scaleOverride > 0f ? scaleOverride : DpiScale(form);
            if (scale <= 1.001f) return;
            try { form.Scale(new SizeF(scale, scale)); } catch { }
        }

        /// <summary>
        /// Em is the 96-DPI line height times Scale, never below 8. For example, a 16 px line at
        /// scale 1.5 gives Em 24, Px(2.5) gives 60 and Dp(10) gives 15; both helpers return at
        /// least 1.
        /// </summary>
        public sealed class DialogMetrics
        {
            public Font Font { get; }
            public float Scale { get; }
            public int Em { get; }

            public DialogMetrics(Font font, float scale)
            {
                Font = font ?? UiFont;
                // A scale below 1 is raised to 1, so metrics never shrink below design size.
                Scale = Math.Max(1f, scale);
                Em = Math.Max(8, (int)Math.Round(EmHeightAt96Dpi(Font) * Scale));
            }

            public static DialogStyle.DialogMetrics For(Control control)
            {
                var font = control != null ? control.Font : null;
                if (font == null) font = UiFont;
                return new DialogMetrics(font, DpiScale(control));
            }

            public int Px(float emMultiple) { return Math.Max(1, (int)Math.Round(Em * emMultiple)); }

            public int Dp(int designPixelsAt96Dpi) { return Math.Max(1, (int)Math.Round(designPixelsAt96Dpi * Scale)); }
        }

        public static Button CreateButton(string text)
        {
            return new Button
            {
                Text = text,
                Size = new Size(DialogStyle.BtnWidth, DialogStyle.BtnHeight),
                BackColor = Color.White
            };
        }

        /// <summary>
        /// A call that passes only text binds to the one-parameter overload above, because C#
        /// prefers a candidate that needs no default arguments. This version runs only when a font
        /// argument is given.
        /// </summary>
        public static Button CreateButton(string text, Font font = null)
        {
            var btn = CreateButton(text);
            var measureFont = font ?? btn.Font;
            // Widens the button to the text width plus BtnHeight, up to half the primary screen's
            // working width, and never narrower than BtnWidth. For example, 150 px of text gives
            // 182 px.
            int needed = MeasureTextWidth(text, measureFont) + DialogStyle.BtnHeight;
            if (needed > btn.Width)
                btn.Width = Math.Min(needed, Screen.PrimaryScreen.WorkingArea.Width / 2);
            return btn;
        }

        public static Label CreateHint(string text, int availableWidth, Font font = null)
        {
            // The label wraps at availableWidth (at least 80 px) and a zero maximum height lets it
            // grow downward without limit.
            var f = font ?? SystemFonts.MessageBoxFont ?? Control.DefaultFont;
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(80, availableWidth), 0),
                ForeColor = Color.DimGray,
                Font = f,
                Padding = new Padding(0, 2, 0, 2),
                Margin = new Padding(0, 2, 0, 2),
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        public static Label CreateLabel(string text, int maxWidth, Font font = null)
        {
            var f = font ?? SystemFonts.MessageBoxFont ?? Control.DefaultFont;
            // Measured on one line with no width limit, to decide whether it fits.
            var measure = MeasureText(text, f, 0);
            // Wraps only when the text is wider than a positive maxWidth. Otherwise it stays on
            // one line with ellipsis. The ToolTip is disposed together with the label.
            bool needsWrap = measure.Width > maxWidth && maxWidth > 0;
            var lbl = new Label
            {
                Text = text,
                Font = f,
                AutoSize = true,
                MaximumSize = needsWrap ? new Size(maxWidth, 0) : Size.Empty,
                AutoEllipsis = !needsWrap,
                Margin = new Padding(0, 2, 6, 2),
            };
            if (needsWrap)
                lbl.Height = MeasureText(text, f, maxWidth).Height + 2;
            if (needsWrap)
            {
                var tip = new ToolTip();
                tip.SetToolTip(lbl, text);
                lbl.Disposed += (s, e) => tip.Dispose();
            }
            return lbl;
        }

        /// <summary>
        /// Uses the working area of the screen under the mouse cursor and caps each side at 92% of
        /// it. The result is never below 200×80, and the form is set to open centred. For example,
        /// a 1040 px tall area caps the height at 956.
        /// </summary>
        public static void FitToScreen(Form form, int preferredWidth, int preferredHeight)
        {
            if (form == null) return;
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            int w = Math.Min(preferredWidth, (int)(area.Width * 0.92));
            int h = Math.Min(preferredHeight, (int)(area.Height * 0.92));
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Width = Math.Max(200, w);
            form.Height = Math.Max(80, h);
        }

        /// <summary>
        /// Walks the control tree recursively, checking only labels that are not AutoSize. When the
        /// single-line text plus horizontal padding exceeds the width by more than 2 px, it turns
        /// on ellipsis and shows the full text as a tooltip. Labels that fit are left unchanged.
        /// </summary>
        public static void EnsureNoClippedText(Control root)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                var lbl = c as Label;
                if (lbl != null && !string.IsNullOrEmpty(lbl.Text) && !lbl.AutoSize)
                {
                    int needed = MeasureTextWidth(lbl.Text, lbl.Font) + lbl.Padding.Horizontal;
                    if (needed > lbl.Width + 2)
                    {
                        lbl.AutoEllipsis = true;
                        // One ToolTip per label, reused on repeated calls and disposed with the label.
                        var tip = _clipTips.GetValue(lbl, l =>
                        {
                            var t = new ToolTip();
                            l.Disposed += (s, e) => t.Dispose();
                            return t;
                        });
                        tip.SetToolTip(lbl, lbl.Text);
                    }
                }
                if (c.HasChildren) EnsureNoClippedText(c);
            }
        }

        public static DataGridView CreateGrid()
        {
            // The grid is for viewing and choosing rows: it allows no row adding, deleting or
            // resizing, selects one whole row at a time, and centres its cells.
            return new DataGridView
            {
                Dock = DockStyle.Top,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
            };
        }

        /// <summary>
        /// Places the controls side by side, centred within width, and starts at 0 when they do not
        /// fit. For example, width 400 with two 126 px buttons and gap 18 gives a total of 270, so
        /// they sit at x 65 and 209.
        /// </summary>
        public static void LayoutCentered(int width, int y, IEnumerable<Control> controls, int gap = DialogStyle.BtnGap)
        {
            var items = controls as Control[] ?? controls.ToArray();
            if (items.Length == 0) return;
            int total = items.Sum(c => c.Width) + gap * (items.Length - 1);
            int x = Math.Max(0, (width - total) / 2);
            foreach (var c in items) { c.Location = new Point(x, y); x += c.Width + gap; }
        }

        /// <summary>按列内容分配列宽权重：表头与前 20 行取最大文本宽；勾选列取最小宽。</summary>
        public static void DistributeColumnWidths(DataGridView grid, int totalWidth = 0, bool forceRecompute = false)
        {
            // Weights are cached in grid.Tag and replace anything stored there. They are reused
            // until forceRecompute is set or the column count changes, so callers must force a
            // recompute after the content changes.
            if (grid == null || grid.Columns.Count == 0) return;
            double[] w = grid.Tag as double[];
            if (forceRecompute || w == null || w.Length != grid.Columns.Count)
            {
                w = ComputeWeights(grid);
                grid.Tag = w;
            }
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                grid.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                // Fill mode shares the width in proportion to these weights. Each weight is at
                // least 1, and each column keeps at least MinColWidth pixels.
                grid.Columns[i].FillWeight = (float)Math.Max(w[i], 1);
                grid.Columns[i].MinimumWidth = DialogStyle.MinColWidth;
            }
        }

        /// <summary>
        /// Each weight is the widest of the header text and the string values in the first
        /// SampleRows rows, plus 12 px. Non-string values are ignored, and checkbox columns get at
        /// least MinColWidth without sampling.
        /// </summary>
        private static double[] ComputeWeights(DataGridView grid)
        {
            double[] w = new double[grid.Columns.Count];
            Font font = grid.Font ?? Control.DefaultFont;
            int sampleRows = Math.Min(grid.Rows.Count, DialogStyle.SampleRows);
            for (int ci = 0; ci < grid.Columns.Count; ci++)
            {
                double maxW = MeasureTextWidth(grid.Columns[ci].HeaderText, font) + 12;
                if (grid.Columns[ci] is DataGridViewCheckBoxColumn)
                {
                    maxW = Math.Max(maxW, DialogStyle.MinColWidth);
                }
                else
                {
                    for (int r = 0; r < sampleRows; r++)
                    {
                        string s = grid.Rows[r].Cells[ci].Value as string;
                        if (s != null) maxW = Math.Max(maxW, MeasureTextWidth(s, font) + 12);
                    }
                }
                w[ci] = maxW;
            }
            return w;
        }

        /// <summary>
        /// With maxWidth above 0, the text word-wraps within that width, as a TextBox would.
        /// Otherwise it is measured on one line. NoPrefix shows '&amp;' literally, and NoPadding
        /// drops GDI's side padding. Empty text gives width 0 with the font's line height.
        /// </summary>
        public static Size MeasureText(string text, Font font, int maxWidth = 0)
        {
            if (font == null) font = SystemFonts.MessageBoxFont ?? Control.DefaultFont;
            if (string.IsNullOrEmpty(text)) return new Size(0, font.Height);
            if (maxWidth > 0)
                return TextRenderer.MeasureText(text, font, new Size(maxWidth, 10000),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl);
            return TextRenderer.MeasureText(text, font, new Size(10000, 10000),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        public static int MeasureTextWidth(string text, Font font)
        {
            return MeasureText(text, font, 0).Width;
        }
    }
}
