/*
 * Implements an AutoCAD command that moves tabular data between six sources and six targets: a
 * native table, an .xlsx file, a CSV file, the clipboard, loose text entities, and text drawn
 * inside line grids. A modal dialog picks one source key and one target key. The loader turns the
 * source into a TableData, which holds a DataTable of string cells plus merged ranges stored as
 * (top, left, bottom, right) tuples, and the exporter writes that out. Loose text is rebuilt into
 * rows and columns by clustering insertion points within a tolerance, and line grids by reading
 * line coordinates. Each exporter that draws entities appends them to model space in one
 * transaction and commits at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using DataTable = System.Data.DataTable;
using DataColumn = System.Data.DataColumn;
using DataRow = System.Data.DataRow;
using FlowDirection = System.Windows.Forms.FlowDirection;
using TableData = CadQuantityTakeoffToolbox.DataExchangeManager.TableData;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// Stateless: every command run builds its own dialogs, transactions and tables, so nothing
    /// carries over between invocations.
    /// </summary>
    internal static class DataExchangeCommand
    {
        /// <summary>
        /// Width and height given to each column and row of a native table created by
        /// ExportCadTable.
        /// </summary>
        private const double CadTableColumnWidth = 80.0;
        private const double CadTableRowHeight = 25.0;
        private const double FakeTableRowHeight = 3.0;
        private const double FakeTableColumnWidth = 25.0;
        private const double FakeTableHeaderHeight = 1.5;
        private const double FakeTableCellHeight = 1.2;
        // MText 格式控制字符集：f(字体) F(堆叠字体) H(字高) W(宽度因子) Q(倾斜) A(对齐)
        // C(颜色) c(背景色) T(字偶距) p(段落)——遇到 \X 时一直删到分号
        // 花括号一并处理（仅改变外观样式）
        private const string MTextFormatCodes = "fFHWQACcTp";

        // ==================== 数据交换窗口 ====================
        [CadCommand("SJDRYDC")]
        public static void Run()
        {
            // Without an active drawing there is no editor or database to prompt against, so the
            // command does nothing.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            // The dialog is disposed when Run exits, but its selected keys are read before that
            // and stay valid while the method runs.
            using var mainDialog = new DataExchangeMainDialog();
            if (Application.ShowModalDialog(mainDialog) != DialogResult.OK) return;

            // ---- 第1步：从选定数据源加载数据 ----
            var result = LoadFromSource(doc, mainDialog.SelectedSourceKey);
            // Loaders return null on cancel or failure; an empty table is also stopped here, so
            // every exporter can index Rows[0] without checking.
            if (result == null || result.Data.Rows.Count == 0) return;

            // ---- 第2步：导出到选定目标格式 ----
            ExportToTarget(doc, result, mainDialog.SelectedTargetKey);
        }

        // ==================== 加载数据 ====================
        private static TableData LoadFromSource(Document doc, string type)
        {
            // The keys must match the first items of the dialog's _sourceTypes tuples; any other
            // string prints a message and yields null.
            switch (type)
            {
                case "CSV":  return Wrap(LoadFromCsv(doc.Editor));
                case "Excel": return LoadFromExcel(doc.Editor);   // 已返回 TableData
                case "CADTable": return LoadFromCadTable(doc);    // 已返回 TableData
                case "Clipboard": return LoadFromClipboard();     // 已返回 TableData
                case "PickText":  return Wrap(LoadFromPickText(doc));
                case "FakeTable": return LoadFromFakeTable(doc);  // 已返回 TableData
                default:      doc.Editor.WriteMessage("\n未知数据源: " + type); return null;
            }
        }

        /// <summary>
        /// CSV and pick-text loaders produce a plain DataTable, so wrapping gives a TableData whose
        /// merged-range list is empty.
        /// </summary>
        private static TableData Wrap(DataTable dt)
            => dt == null ? null : new TableData { Data = dt };

        private static DataTable LoadFromCsv(Editor editor)
        {
            var dlg = new OpenFileDialog { Filter = "CSV 文件|*.csv", Title = "选择 CSV 文件" };
            if (dlg.ShowDialog() != DialogResult.OK) return null;
            // The whole file is read into lines before parsing; the null-conditional in the
            // message allows ParseCsv to return null.
            var dt = DataExchangeManager.ParseCsv(File.ReadAllLines(dlg.FileName));
            editor.WriteMessage($"\n从 CSV 读取 {dt?.Rows.Count ?? 0} 行。");
            return dt;
        }

        private static TableData LoadFromExcel(Editor editor)
        {
            var dlg = new OpenFileDialog { Filter = "Excel 文件|*.xlsx", Title = "选择 Excel 文件" };
            if (dlg.ShowDialog() != DialogResult.OK) return null;
            // A null result means the workbook had nothing usable; a non-null result already
            // carries the merged areas read from the sheet.
            var result = DataExchangeManager.ReadXlsxSheet(dlg.FileName);
            if (result == null) { editor.WriteMessage("\nExcel 文件无有效数据。"); return null; }
            editor.WriteMessage($"\n从 Excel 读取 {result.Data.Rows.Count} 行，{result.MergedRanges.Count} 个合并区域。");
            return result;
        }

        /// <summary>
        /// Copies every cell of a picked native table into a DataTable with the same row and column
        /// counts, strips MText formatting, and records each merged block once.
        /// </summary>
        private static TableData LoadFromCadTable(Document doc)
        {
            var editor = doc.Editor;
            var peo = new PromptEntityOptions("\n选择 CAD 表格");
            peo.SetRejectMessage("\n请选择表格图元");
            // Any entity can be picked here; the type is checked after opening it, and non-tables
            // return null inside the using block, so the transaction is disposed without a commit.
            var pr = editor.GetEntity(peo);
            if (pr.Status != PromptStatus.OK) return null;

            DataTable dataTable = new DataTable();
            var result = new TableData { Data = dataTable };

            using var trans = doc.TransactionManager.StartTransaction();
            // Opened read-only, so committing afterwards changes nothing in the drawing.
            var table = trans.GetObject(pr.ObjectId, OpenMode.ForRead) as Table;
            if (table == null) { editor.WriteMessage("\n不是 CAD 表格。"); return null; }

            // 列头
            for (int c = 0; c < table.Columns.Count; c++)
                dataTable.Columns.Add(DataExchangeManager.ColumnLabel(c));

            // 第一行（表头）
            var firstRow = dataTable.NewRow();
            // Row 0 is filled the same way as the later rows; it goes into the DataTable as
            // ordinary data, not as column names.
            for (int c = 0; c < table.Columns.Count; c++)
                firstRow[c] = StripMText(table.Cells[0, c].TextString) ?? "";
            dataTable.Rows.Add(firstRow);

            // 后续行
            for (int r = 1; r < table.Rows.Count; r++)
            {
                var row = dataTable.NewRow();
                for (int c = 0; c < table.Columns.Count; c++)
                    row[c] = StripMText(table.Cells[r, c].TextString) ?? "";
                dataTable.Rows.Add(row);
            }

            // 合并区域
            var visited = new HashSet<(int,int)>();
            // Filled in by IsMergedCell through the ref parameter; its value is only read when
            // that call returns true.
            CellRange range = default;
            // Every cell of a merged block reports the same block, so the visited set marks all of
            // its cells and each block is recorded only once. A 2×3 block at rows 1–2, columns 0–2
            // gives one tuple (1, 0, 2, 2), and the other five cells are skipped.
            for (int r = 0; r < table.Rows.Count; r++)
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    if (visited.Contains((r,c))) continue;
                    if (table.IsMergedCell(r, c, ref range))
                    {
                        for (int rr = range.TopRow; rr <= range.BottomRow; rr++)
                            for (int cc = range.LeftColumn; cc <= range.RightColumn; cc++)
                                visited.Add((rr, cc));
                        // Tuple order is top row, left column, bottom row, right column, matching
                        // what the exporters unpack.
                        result.MergedRanges.Add((range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn));
                    }
                }

            trans.Commit();
            editor.WriteMessage($"\n从 CAD 表格读取 {dataTable.Rows.Count} 行，{result.MergedRanges.Count} 个合并区域。");
            return result;
        }

        /// <summary>
        /// Tries the clipboard's HTML format first so merged cells can survive, then falls back to
        /// plain text lines.
        /// </summary>
        private static TableData LoadFromClipboard()
        {
            // 尝试 HTML 剪贴板协议（浏览器/Excel 复制有完整结构）
            try
            {
                // Any exception on the HTML path is swallowed by the empty catch below; a null
                // parse result also falls through to the text path.
                var html = Clipboard.GetData(DataFormats.Html) as string;
                if (!string.IsNullOrEmpty(html))
                {
                    var td = DataExchangeManager.ParseHtmlTable(html);
                    if (td != null) return td;
                }
            }
            catch { /* HTML 格式不可用时降级 */ }

            // 降级：纯文本 TSV/CSV
            string text = Clipboard.GetText();
            if (string.IsNullOrEmpty(text)) { MessageBox.Show("剪贴板为空"); return null; }
            // Splitting on CR and LF with empty entries removed drops blank lines, so a pasted
            // table with an empty row comes back one row shorter.
            return Wrap(DataExchangeManager.ParseCsv(text.Split(new[] { '\r', '\n' },
                                                    StringSplitOptions.RemoveEmptyEntries)));
        }

        // ==================== 行列文字识别 ====================

        private static DataTable LoadFromPickText(Document doc)
        {
            var editor = doc.Editor;
            // The filter limits the selection to single-line and multi-line text, so only those
            // two types reach the loop.
            var ss = editor.GetSelection(new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "TEXT,MTEXT")
            }));
            if (ss.Status != PromptStatus.OK) return null;

            var texts = new List<TextEntry>();
            using var tr = doc.TransactionManager.StartTransaction();
            foreach (SelectedObject so in ss.Value)
            {
                var ent = tr.GetObject(so.ObjectId, OpenMode.ForRead);
                if (ent is DBText dbText)
                {
                    // DBText is placed by its Position and MText by its Location; only these
                    // insertion points feed the clustering, not the text extents.
                    texts.Add(new TextEntry { X = dbText.Position.X, Y = dbText.Position.Y, Content = dbText.TextString ?? "" });
                }
                else if (ent is MText mtext)
                {
                    texts.Add(new TextEntry { X = mtext.Location.X, Y = mtext.Location.Y, Content = mtext.Text ?? "" });
                }
            }
            tr.Commit();
            // Nothing readable was selected, so there is no grid to build.
            if (texts.Count == 0) return null;

            // 估算数据范围：优先用实际包围盒，若过窄用 10 的最小跨度
            double minX = texts.Min(e => e.X), maxX = texts.Max(e => e.X);
            double minY = texts.Min(e => e.Y), maxY = texts.Max(e => e.Y);
            // The floor of 10 keeps a single text or one row or column of texts from giving a zero
            // span, which would later divide to a zero tolerance.
            double spanX = Math.Max(10, maxX - minX);
            double spanY = Math.Max(10, maxY - minY);

            // 行高和列宽均为25mm → 用25mm作为聚类容差
            const double CadTableRowHeight = 25.0;
            const double CadTableColumnWidth = 25.0;
            // Inside this method the local constants shadow the class-level ones, so the 25 here
            // is used, not 80. Example: texts spread over 100 units in X give cols = 4 and xTol =
            // 100 / 4 / 2 = 12.5; a span below 25 still gives one column.
            int cols = Math.Max(1, (int)(spanX / CadTableColumnWidth));
            int rows = Math.Max(1, (int)(spanY / CadTableRowHeight));
            // Tolerances never drop below 3 drawing units, so texts a few units apart always fall
            // into the same row or column.
            double xTol = Math.Max(3, spanX / cols / 2);
            double yTol = Math.Max(3, spanY / rows / 2);

            // 从数据反推列中心/行中心（容差：半个栅格间距）
            var xCenters = texts.Select(e => e.X).Distinct(new DoubleTolerance(xTol)).OrderBy(x => x).ToList();
            // Descending Y puts the highest text line in row 0, since drawing Y grows upward.
            var yCenters = texts.Select(e => e.Y).Distinct(new DoubleTolerance(yTol)).OrderByDescending(y => y).ToList();

            // Only the column count comes from xCenters; the labels themselves come from
            // ColumnLabel.
            var table = new DataTable();
            for (int c = 0; c < xCenters.Count; c++)
                table.Columns.Add(DataExchangeManager.ColumnLabel(c));

            // yCenters 降序（CAD Y 上大下小 = 表格第0行在上）
            for (int r = 0; r < yCenters.Count; r++)
            {
                var row = table.NewRow();
                // Cells start as empty strings rather than DBNull, so the append step below can
                // treat them as text.
                for (int c = 0; c < xCenters.Count; c++) row[c] = "";
                table.Rows.Add(row);
            }

            // 逐个文字查找：在容差内取 dy+dx 最小的行列配对
            foreach (var te in texts)
            {
                // Each text's own X and Y were either kept as centers or dropped for being within
                // tolerance of one, so a matching row and column always exists and every text gets
                // placed.
                int bestRi = -1, bestCi = -1;
                double bestScore = double.MaxValue;
                for (int r = 0; r < yCenters.Count; r++)
                    for (int c = 0; c < xCenters.Count; c++)
                    {
                        var dy = Math.Abs(te.Y - yCenters[r]);
                        var dx = Math.Abs(te.X - xCenters[c]);
                        // Choosing the smallest dy + dx settles texts that fall within tolerance
                        // of two neighbouring centers.
                        if (dy < yTol && dx < xTol && dy + dx < bestScore)
                        {
                            bestRi = r; bestCi = c; bestScore = dy + dx;
                        }
                    }
                if (bestRi >= 0 && bestCi >= 0)
                {
                    var old = table.Rows[bestRi][bestCi]?.ToString();
                    // Texts landing in the same cell are joined with a newline in selection order,
                    // not in position order.
                    table.Rows[bestRi][bestCi] = string.IsNullOrEmpty(old) ? te.Content : old + "\n" + te.Content;
                }
            }

            // Reports the grid size and how many texts were read.
            editor.WriteMessage($"\n从行列文字读取 {yCenters.Count}行 × {xCenters.Count}列 ({texts.Count}个文字)。");
            return table;
        }

        // ==================== 假表格（文字+直线）识别 ====================
        // 基于坐标空间的表格检测：从线段提取网格边界线，构建行列模型
        // 然后将文字分配到行列区间，输出标准的 TableData

        private static TableData LoadFromFakeTable(Document doc)
        {
            var editor = doc.Editor;
            // Lines and both polyline kinds are selected together with text; the branches below
            // keep only DBText, MText, Line and Polyline, the managed type for lightweight
            // polylines.
            var ss = editor.GetSelection(new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "TEXT,MTEXT,LINE,LWPOLYLINE,POLYLINE")
            }));
            if (ss.Status != PromptStatus.OK) return null;

            var texts = new List<TextEntry>();
            // Horizontal segments as (left X, right X, Y); vertical ones as (bottom Y, top Y, X).
            // Endpoints are ordered with Min and Max so direction does not matter.
            var hLines = new List<(double minX, double maxX, double y)>();
            var vLines = new List<(double minY, double maxY, double x)>();

            using var tr = doc.TransactionManager.StartTransaction();
            foreach (SelectedObject so in ss.Value)
            {
                var ent = tr.GetObject(so.ObjectId, OpenMode.ForRead);

                if (ent is DBText dbText)
                {
                    texts.Add(new TextEntry { X = dbText.Position.X, Y = dbText.Position.Y, Content = dbText.TextString });
                }
                else if (ent is MText mtext)
                {
                    texts.Add(new TextEntry { X = mtext.Location.X, Y = mtext.Location.Y, Content = mtext.Text });
                }
                else if (ent is Line line)
                {
                    // A line counts as horizontal when its ends differ by under 5 units in Y,
                    // otherwise as vertical when they differ by under 5 in X; diagonal lines are
                    // ignored.
                    if (Math.Abs(line.StartPoint.Y - line.EndPoint.Y) < 5)
                        hLines.Add((Math.Min(line.StartPoint.X, line.EndPoint.X),
                                    Math.Max(line.StartPoint.X, line.EndPoint.X), line.StartPoint.Y));
                    else if (Math.Abs(line.StartPoint.X - line.EndPoint.X) < 5)
                        vLines.Add((Math.Min(line.StartPoint.Y, line.EndPoint.Y),
                                    Math.Max(line.StartPoint.Y, line.EndPoint.Y), line.StartPoint.X));
                }
                else if (ent is Polyline pl)
                {
                    // An open polyline with N vertices has N − 1 segments and a closed one has N.
                    for (int i = 0; i < (pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1); i++)
                    {
                        var v1 = pl.GetPoint3dAt(i);
                        // The modulo pairs the last vertex with the first only when the
                        // polyline is closed. Bulges are ignored, so an arc segment is judged by
                        // its chord.
                        var v2 = pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices);
                        // Requiring more than 5 units along the other axis drops zero-length or
                        // near-point segments that would otherwise count as both kinds.
                        if (Math.Abs(v1.Y - v2.Y) < 5 && Math.Abs(v1.X - v2.X) > 5)
                            hLines.Add((Math.Min(v1.X, v2.X), Math.Max(v1.X, v2.X), v1.Y));
                        else if (Math.Abs(v1.X - v2.X) < 5 && Math.Abs(v1.Y - v2.Y) > 5)
                            vLines.Add((Math.Min(v1.Y, v2.Y), Math.Max(v1.Y, v2.Y), v1.X));
                    }
                }

            }
            // Everything needed has been copied into the lists, so the read-only transaction can
            // end before the geometry work.
            tr.Commit();

            // A grid without any text yields nothing to export.
            if (texts.Count == 0)
            {
                editor.WriteMessage("\n未找到文字。");
                return null;
            }

            // ---- 以直线定位的表格识别 ----
            // 原理：直线就是表格的网格边界，直接得到准确行列边界。
            // 中心 = 相邻边界线的中点

            double minX_all = texts.Min(t => t.X), maxX_all = texts.Max(t => t.X);
            double minY_all = texts.Min(t => t.Y), maxY_all = texts.Max(t => t.Y);
            // Same 10-unit floor on the text spans as in LoadFromPickText.
            double spanX = Math.Max(10, maxX_all - minX_all), spanY = Math.Max(10, maxY_all - minY_all);
            const double CadTableRowHeight = 25.0, CadTableColumnWidth = 25.0;
            int cols = Math.Max(1, (int)(spanX / CadTableColumnWidth));
            int rows = Math.Max(1, (int)(spanY / CadTableRowHeight));
            // The 5-unit floor here is larger than the 3 used for pick-text; these tolerances only
            // feed the text clustering just below.
            double xTol = Math.Max(5, spanX / cols / 2);
            double yTol = Math.Max(5, spanY / rows / 2);

            // 从网格线提取行/列位置，排除短线段（跨度 ≤10）
            var rawYs = hLines.Where(b => b.maxX - b.minX > 10).Select(b => b.y).Distinct(new DoubleTolerance(2)).OrderByDescending(y => y).ToList();
            // Lines longer than 10 units are kept and their coordinates clustered at tolerance 2,
            // so slightly offset strokes of one grid line become one boundary. The first value met
            // in each cluster represents it, and X is sorted ascending so column 0 is leftmost.
            var rawXs = vLines.Where(b => b.maxY - b.minY > 10).Select(b => b.x).Distinct(new DoubleTolerance(2)).OrderBy(x => x).ToList();

            // 文字坐标聚类，作为没有网格线时的备用行列中心
            var allTextYs = texts.Select(t => t.Y).Distinct(new DoubleTolerance(yTol)).OrderByDescending(y => y).ToList();
            var allTextXs = texts.Select(t => t.X).Distinct(new DoubleTolerance(xTol)).OrderBy(x => x).ToList();
            // n boundary lines give n − 1 cells, each centered midway. Example: rawYs [100, 75,
            // 50] gives row centers [87.5, 62.5], so two rows.
            var lineRows = BuildCentersBetween(rawYs);
            var lineCols = BuildCentersBetween(rawXs);
            if (lineRows.Count == 0) lineRows = allTextYs;
            if (lineCols.Count == 0) lineCols = allTextXs;
            // From here on, lineRowsCount is one less than rawYs.Count and lineColsCount one less
            // than rawXs.Count, which the index arithmetic below relies on.
            int lineRowsCount = lineRows.Count;
            int lineColsCount = lineCols.Count;

            // A plain string grid is used during assembly because merging moves text between cells
            // before the DataTable is built.
            var cellText = new string[lineRowsCount, lineColsCount];
            for (int r = 0; r < lineRowsCount; r++) for (int c = 0; c < lineColsCount; c++) cellText[r, c] = "";

            // 用网格线坐标做“线+文字”表格识别
            // 直接用原始线坐标（非居中）做边界
            if (rawYs.Count < 2 || rawXs.Count < 2)
            {
                // Fewer than two distinct long lines in either direction leaves no interval to
                // place text in.
                editor.WriteMessage("\n未检测到足够的表格线（至少需要上下左右4条）。请框选包含线和文字的区域。");
                return null;
            }
            // rawYs 降序：第0个=最上=表格顶部，最后=底部
            // rawXs 升序：第0个=最左=表格左侧，最后=右侧

            // 将文字按网格线区间分配
            foreach (var te in texts)
            {
                // Y is searched top-down between consecutive boundaries. With rawYs [100, 75, 50],
                // a text at Y 80 gets row 0 and one exactly at Y 75 gets row 1; texts above the
                // top line or below the bottom line get −1.
                int ri = FindInterval(rawYs, te.Y, false); // y参照上部
                int ci = FindInterval(rawXs, te.X, true);  // x参照左侧
                // Texts outside the outer grid lines are dropped here rather than forced into an
                // edge cell.
                if (ri >= 0 && ri < lineRowsCount && ci >= 0 && ci < lineColsCount)
                {
                    var old = cellText[ri, ci];
                    // Several texts in one grid cell are joined with newlines in selection order.
                    cellText[ri, ci] = string.IsNullOrEmpty(old) ? te.Content : old + "\n" + te.Content;
                }
            }

            // 检测合并区域：相邻单元格之间没有网格线 = 合并
            var mergedRanges = new List<(int, int, int, int)>();
            // Raw segments grouped by their rounded coordinate: horizontal ones by Y for the F
            // dictionary and vertical ones by X for the S dictionary. Lookups later round the
            // clustered boundary the same way to find the strokes drawn on it.
            var wallBlocksF = new Dictionary<int, List<(double l, double r)>>();
            var wallBlocksS = new Dictionary<int, List<(double t, double b)>>();
            foreach (var bw in hLines)
            {
                // Rounding to int lets a line at 75.2 and a boundary at 74.9 share key 75.
                int sy = (int)Math.Round(bw.y);
                if (!wallBlocksF.ContainsKey(sy)) wallBlocksF[sy] = new List<(double, double)>();
                wallBlocksF[sy].Add((bw.minX, bw.maxX));
            }
            foreach (var bw in vLines)
            {
                int sx = (int)Math.Round(bw.x);
                if (!wallBlocksS.ContainsKey(sx)) wallBlocksS[sx] = new List<(double, double)>();
                wallBlocksS[sx].Add((bw.minY, bw.maxY));
            }

            // Step 1: 垂直合并（沿每条水平网格线查找缺线的连续列）
            for (int r = 0; r <= lineRowsCount; r++)
            {
                // r runs over every horizontal boundary, including the top and bottom borders. If
                // no stroke at all lies on a boundary, the lookup fails and that boundary adds no
                // ranges.
                var yk = (int)Math.Round(rawYs[r]);
                if (!wallBlocksF.TryGetValue(yk, out var segs)) continue;
                int c = 0;
                while (c < lineColsCount)
                {
                    // First skips a run of columns whose span along this boundary is covered,
                    // within 3 units, by some segment.
                    int runEnd = c;
                    while (runEnd < lineColsCount && HasHorizontalSegment(segs, rawXs[runEnd], rawXs[runEnd + 1])) runEnd++;
                    // Covered columns need no merge, so scanning resumes after them.
                    if (runEnd > c) { c = runEnd; continue; }
                    // Start of run
                    runEnd = c + 1;
                    while (runEnd < lineColsCount && !HasHorizontalSegment(segs, rawXs[runEnd], rawXs[runEnd + 1])) runEnd++;
                    // An uncovered stretch means the cells above and below this boundary are
                    // joined, so rows r − 1 and r merge over those columns. On the top or bottom
                    // border this collapses to one row. Example: rawXs [0, 25, 50, 75] and a
                    // stroke at Y 75 covering only X 0–25 gives (0, 1, 1, 2).
                    mergedRanges.Add((r > 0 ? r-1 : 0, c, r < lineRowsCount ? r : lineRowsCount-1, runEnd - 1));
                    c = runEnd;
                }
            }

            // Step 2: 水平合并（沿每条垂直网格线查找缺线的连续行）
            for (int c = 0; c <= lineColsCount; c++)
            {
                // Mirrors step 1 for vertical boundaries: a gap between rows along column line c
                // joins columns c − 1 and c.
                var xk = (int)Math.Round(rawXs[c]);
                if (!wallBlocksS.TryGetValue(xk, out var segs)) continue;
                int r = 0;
                while (r < lineRowsCount)
                {
                    // HasVerticalSegment takes the lower Y first, so rawYs[runEnd + 1] (below)
                    // comes before rawYs[runEnd] (above) because rawYs is descending.
                    int runEnd = r;
                    while (runEnd < lineRowsCount && HasVerticalSegment(segs, rawYs[runEnd + 1], rawYs[runEnd])) runEnd++;
                    // Rows whose span on this line is drawn need no merge; scanning continues
                    // after them.
                    if (runEnd > r) { r = runEnd; continue; }
                    runEnd = r + 1;
                    while (runEnd < lineRowsCount && !HasVerticalSegment(segs, rawYs[runEnd + 1], rawYs[runEnd])) runEnd++;
                    // Rows r to runEnd − 1 merge across the two columns beside this line, clamped
                    // to one column at the outer borders.
                    mergedRanges.Add((r, c > 0 ? c-1 : 0, runEnd - 1, c < lineColsCount ? c : lineColsCount-1));
                    r = runEnd;
                }
            }

            // Step 3: 去重（合并相邻重叠矩形）
            {
                // Marks cells already claimed by an accepted rectangle; only the top-left cell of
                // each incoming range is checked against it.
                var ir = new bool[lineRowsCount, lineColsCount];
                var unique = new List<(int, int, int, int)>();
                foreach (var mr in mergedRanges)
                {
                    int rt = mr.Item1, cl = mr.Item2, rb = mr.Item3, cr = mr.Item4;
                    // A range whose top-left cell is claimed is folded into the most recently
                    // added accepted rectangle that overlaps it, which becomes their bounding box.
                    // If none overlaps, the range is discarded.
                    if (ir[rt, cl])
                    {
                        // 起点已被占用：并入与之重叠的已有区域
                        for (int i = unique.Count - 1; i >= 0; i--)
                        {
                            var (ert, ecl, erb, ecr) = unique[i];
                            // Standard closed-interval rectangle overlap: row spans intersect and
                            // column spans intersect.
                            if (ert <= rb && erb >= rt && ecl <= cr && ecr >= cl)
                            {
                                int nt = Math.Min(ert, rt), nb = Math.Max(erb, rb);
                                int nl = Math.Min(ecl, cl), nr = Math.Max(ecr, cr);
                                unique[i] = (nt, nl, nb, nr);
                                for (int r = nt; r <= nb; r++) for (int c = nl; c <= nr; c++) ir[r, c] = true;
                                break;
                            }
                        }
                        continue;
                    }
                    // Expand：向四周扩展，直到遇到网格线
                    while (cl > 0 && !HasVerticalWall(wallBlocksS, cl, rt, rb, rawXs, rawYs)) cl--;
                    while (cr + 1 < lineColsCount && !HasVerticalWall(wallBlocksS, cr + 1, rt, rb, rawXs, rawYs)) cr++;
                    while (rt > 0 && !HasHorizontalWall(wallBlocksF, rt - 1, cl, cr, rawXs, rawYs)) rt--;
                    while (rb + 1 < lineRowsCount && !HasHorizontalWall(wallBlocksF, rb, cl, cr, rawXs, rawYs)) rb++;
                    // The four loops above have grown the rectangle left, right, up and down until
                    // each side meets a drawn wall covering its full length. A gap found on one
                    // boundary therefore also takes in open neighbours on other sides.
                    unique.Add((rt, cl, rb, cr));
                    for (int r = rt; r <= rb; r++) for (int c = cl; c <= cr; c++) ir[r, c] = true;
                }
                // From here on mergedRanges holds only the expanded and combined rectangles.
                mergedRanges = unique;
            }

            // Each merged block keeps its text only in its top-left cell, which is the only cell a
            // native table or sheet shows after merging.
            foreach (var (r1, c1, r2, c2) in mergedRanges)
            {
                // Starts from the top-left text; in the loop that cell equals mergedVal and is not
                // appended twice.
                var mergedVal = cellText[r1, c1];
                for (int rr = r1; rr <= r2; rr++)
                    for (int cc = c1; cc <= c2; cc++)
                    {
                        // Non-empty text from other cells is appended with newlines in row-major
                        // order, and every covered cell is cleared.
                        if (cellText[rr, cc] != mergedVal && !string.IsNullOrEmpty(cellText[rr, cc]))
                            mergedVal = string.IsNullOrEmpty(mergedVal) ? cellText[rr, cc] : mergedVal + "\n" + cellText[rr, cc];
                        cellText[rr, cc] = "";
                    }
                // Written back after the loop because the loop has just cleared this cell too.
                cellText[r1, c1] = mergedVal;
            }

            // Row 0 holds the topmost grid row as ordinary data, the same layout the other loaders
            // produce.
            var result = new DataTable();
            for (int c = 0; c < lineColsCount; c++) result.Columns.Add(DataExchangeManager.ColumnLabel(c));
            for (int r = 0; r < lineRowsCount; r++)
            {
                var row = result.NewRow();
                for (int c = 0; c < lineColsCount; c++) row[c] = cellText[r, c];
                result.Rows.Add(row);
            }

            editor.WriteMessage($"\n从假表格读取 {lineRowsCount}行 × {lineColsCount}列，{mergedRanges.Count} 个合并区域。");
            var tableData = new TableData { Data = result };
            // The stored ranges use the (top, left, bottom, right) order that the exporters
            // unpack.
            tableData.MergedRanges.AddRange(mergedRanges);
            return tableData;
        }

        /// <summary>
        /// Returns the midpoints of consecutive values, so an input of n values gives n − 1 results
        /// and an input of zero or one value gives an empty list.
        /// </summary>
        private static List<double> BuildCentersBetween(List<double> sortedValues)
        {
            var list = new List<double>();
            // Works for either sort direction because it only averages neighbours.
            for (int i = 0; i + 1 < sortedValues.Count; i++)
                list.Add((sortedValues[i] + sortedValues[i + 1]) / 2);
            return list;
        }

        // 找到 value 所落的区间索引（line[i] ≤ value < line[i+1]）
        private static int FindInterval(List<double> sorted, double value, bool ascending)
        {
            // For ascending lists an interval is [sorted[i], sorted[i + 1]), so a value on an
            // inner boundary belongs to the next interval.
            for (int i = 0; i + 1 < sorted.Count; i++)
            {
                if (ascending)
                {
                    if (value >= sorted[i] && value < sorted[i + 1]) return i;
                }
                else
                {
                    // For descending lists an interval is (sorted[i + 1], sorted[i]], so a value
                    // on a boundary belongs to the interval below it, and a value equal to the
                    // last entry matches nothing.
                    if (value <= sorted[i] && value > sorted[i + 1]) return i;
                }
            }
            // −1 means the value lies outside the outer boundaries or the list has fewer than two
            // entries.
            return -1;
        }

        // 某条水平线上是否有线段覆盖 [fromX, toX]
        internal static bool HasHorizontalSegment(List<(double, double)> segs, double fromX, double toX)
            => segs.Any(s => s.Item1 <= fromX + 3 && s.Item2 >= toX - 3);

        // 某条垂直线上是否有线段覆盖 [fromY, toY]
        internal static bool HasVerticalSegment(List<(double, double)> segs, double fromY, double toY)
            => segs.Any(s => s.Item1 <= fromY + 3 && s.Item2 >= toY - 3);

        // 第 rowIndex 行下边是否有横线覆盖 cL..cR 列
        internal static bool HasHorizontalWall(Dictionary<int, List<(double l, double r)>> wb, int rowIndex, int cL, int cR,
            List<double> xs, List<double> ys)
        {
            // ys is descending, so ys[rowIndex + 1] is the boundary under row rowIndex. A segment
            // must span from column line cL to column line cR + 1, within 3 units at each end.
            var yk = (int)Math.Round(ys[rowIndex + 1]);
            // A missing key means no stroke was drawn at that rounded Y, which counts as no wall.
            return wb.TryGetValue(yk, out var segs) && segs.Any(l => l.l <= xs[cL] + 3 && l.r >= xs[cR + 1] - 3);
        }

        // 第 columnIndex 条列线上是否有竖线覆盖 rT..rB 行
        internal static bool HasVerticalWall(Dictionary<int, List<(double t, double b)>> wb, int columnIndex, int rT, int rB,
            List<double> xs, List<double> ys)
        {
            // xs[columnIndex] is the boundary to the left of that column; a segment must reach
            // from the bottom of row rB up to the top of row rT, within 3 units.
            var xk = (int)Math.Round(xs[columnIndex]);
            return wb.TryGetValue(xk, out var segs) && segs.Any(l => l.t <= ys[rB + 1] + 3 && l.b >= ys[rT] - 3);
        }

        // ==================== 导出到目标格式 ====================
        private static void ExportToTarget(Document doc, TableData result, string type)
        {
            // Keys must match _targetTypes; a merged range only reaches the Excel and native-table
            // exports, and the other targets get cell text only.
            switch (type)
            {
                case "CSV":        ExportCsv(doc.Editor, result.Data); break;
                case "Excel":      ExportExcel(doc.Editor, result); break;
                case "CADTable":   ExportCadTable(doc, result); break;
                case "Clipboard":  ExportClipboard(doc.Editor, result.Data); break;
                case "FakeTable":  ExportFakeTable(doc, result.Data); break;
                case "RowColText": ExportRowColText(doc.Editor, result.Data); break;
                default:           doc.Editor.WriteMessage("\n未知导出目标: " + type); break;
            }
        }

        /// <summary>
        /// Writing is left to WriteCsv; the reported count is one less than the row count, so row 0
        /// is not counted.
        /// </summary>
        private static void ExportCsv(Editor editor, DataTable data)
        {
            var dlg = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "导出数据.csv" };
            if (dlg.ShowDialog() != DialogResult.OK) return;
            DataExchangeManager.WriteCsv(dlg.FileName, data);
            editor.WriteMessage($"\n已导出 {data.Rows.Count - 1} 行到 CSV: {dlg.FileName}");
        }

        /// <summary>
        /// Builds the workbook in a ReoGrid control that is never shown, then saves it to the
        /// chosen path.
        /// </summary>
        private static void ExportExcel(Editor editor, TableData result)
        {
            var dlg = new SaveFileDialog { Filter = "Excel 文件|*.xlsx", FileName = "导出数据.xlsx" };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            var data = result.Data;

            // Disposed when the method returns, after saving.
            using var grid = new unvell.ReoGrid.ReoGridControl();
            var sheet = grid.CurrentWorksheet;
            // Sheet rows and columns map one-to-one onto DataTable rows and columns, with row 0 at
            // sheet row 0.
            int rows = data.Rows.Count;
            int cols = data.Columns.Count;

            // 写入单元格值
            for (int c = 0; c < cols; c++) sheet[0, c] = rows <= 0 ? "" : data.Rows[0][c]?.ToString() ?? "";
            for (int r = 1; r < rows; r++)
                for (int c = 0; c < cols; c++) sheet[r, c] = data.Rows[r][c]?.ToString() ?? "";

            // 统一样式：SimSun 10 + 自动换行 + 居中 + 全边框
            var range = new unvell.ReoGrid.RangePosition(0, 0, rows, cols);
            // One style call covers the whole filled range: font, size, word-break wrapping and
            // centering.
            sheet.SetRangeStyles(range, new unvell.ReoGrid.WorksheetRangeStyle
            {
                Flag = unvell.ReoGrid.PlainStyleFlag.FontName | unvell.ReoGrid.PlainStyleFlag.FontSize
                     | unvell.ReoGrid.PlainStyleFlag.HorizontalAlign | unvell.ReoGrid.PlainStyleFlag.VerticalAlign
                     | unvell.ReoGrid.PlainStyleFlag.TextWrap,
                FontName = "SimSun",
                FontSize = 10f,
                TextWrapMode = unvell.ReoGrid.TextWrapMode.WordBreak,
                HAlign = unvell.ReoGrid.ReoGridHorAlign.Center,
                VAlign = unvell.ReoGrid.ReoGridVerAlign.Middle
            });
            // Every inner and outer edge of the filled range gets a solid black border.
            sheet.SetRangeBorders(range, unvell.ReoGrid.BorderPositions.All,
                new unvell.ReoGrid.RangeBorderStyle { Color = unvell.ReoGrid.Graphics.SolidColor.Black, Style = unvell.ReoGrid.BorderLineStyle.Solid });

            // 列宽/行高估算
            using (var measureFont = new Font("SimSun", 10f))
            {
                // Each column is as wide as its widest measured cell, at least 40 pixels, plus 8
                // pixels of margin. Measurement uses the same font and size as the sheet style.
                for (int c = 0; c < cols; c++)
                {
                    float w = 40;
                    for (int r = 0; r < rows; r++)
                    {
                        var size = TextRenderer.MeasureText(sheet.GetCellData<string>(r, c) ?? "", measureFont);
                        if (size.Width > w) w = size.Width;
                    }
                    // The cast to ushort matches the header width type; very long cells make w
                    // large before the cast.
                    sheet.ColumnHeaders[c].Width = (ushort)(w + 8);
                }
            }
            // Rows get a fixed height of 20 regardless of wrapped content.
            for (int r = 0; r < rows; r++)
                sheet.RowHeaders[r].Height = 20;

            // 合并区域（去除越界与重叠）
            var merged = new List<(int, int, int, int)>();
            // Counts ranges dropped for being out of bounds, overlapping an earlier one, or
            // rejected by ReoGrid; single cells are dropped without counting.
            int skipped = 0;
            foreach (var (r1, c1, r2, c2) in result.MergedRanges)
            {
                // Corners are normalized, so a range given bottom-right first still works.
                int tTop = Math.Min(r1, r2), tBot = Math.Max(r1, r2);
                int tLeft = Math.Min(c1, c2), tRight = Math.Max(c1, c2);
                // 越界矩形直接跳过（不抛错让最终用户看到干净的提示）
                if (tTop < 0 || tLeft < 0 || tBot >= rows || tRight >= cols)
                {
                    skipped++;
                    continue;
                }
                // A one-cell range would merge nothing.
                if (tTop == tBot && tLeft == tRight) continue;
                // The first accepted range wins; a later one overlapping any accepted range is
                // dropped rather than combined.
                if (merged.Any(m => tTop <= m.Item3 && tBot >= m.Item1 && tLeft <= m.Item4 && tRight >= m.Item2))
                {
                    skipped++;
                    continue;
                }
                merged.Add((tTop, tLeft, tBot, tRight));
            }
            foreach (var (r1, c1, r2, c2) in merged)
            {
                try
                {
                    // RangePosition takes a start cell plus row and column counts, so (0, 1, 1, 2)
                    // becomes a 2×2 block at row 0, column 1.
                    sheet.MergeRange(new unvell.ReoGrid.RangePosition(r1, c1, r2 - r1 + 1, c2 - c1 + 1));
                }
                catch (unvell.ReoGrid.RangeIntersectionException)
                {
                    skipped++;
                }
            }

            try
            {
                // On failure only the error is reported and the method returns before the success
                // message.
                grid.Save(dlg.FileName);
            }
            catch (Exception ex)
            {
                editor.WriteMessage("\n❌ 保存 Excel 失败: " + ex.Message);
                return;
            }
            // The note is only added when at least one range was dropped.
            string skipNote = skipped > 0 ? $" ⚠️ 跳过 {skipped} 个冲突合并区域（疑似表格识别范围重叠）。" : "";
            editor.WriteMessage($"\n已导出 {data.Rows.Count} 行到 Excel: {dlg.FileName}{skipNote}");
        }

        /// <summary>
        /// Creates a native table at a picked point with one cell per DataTable cell, then merges
        /// the filtered ranges; the whole insertion is undone on an AutoCAD exception.
        /// </summary>
        private static void ExportCadTable(Document doc, TableData result)
        {
            var data = result.Data;
            var editor = doc.Editor;

            // The point is requested before any checks, so cancelling leaves the drawing
            // untouched.
            var ppr = editor.GetPoint(new PromptPointOptions("\n指定表格插入点"));
            if (ppr.Status != PromptStatus.OK) return;

            int rows = data.Rows.Count;
            int cols = data.Columns.Count;

            // Run already refuses zero rows, so this mainly guards against a table with no
            // columns.
            if (rows <= 0 || cols <= 0)
            {
                editor.WriteMessage($"\n❌ 表格为空（行 {rows}, 列 {cols}），无法导出。检查表格识别结果。");
                return;
            }

            // CAD 表格上限：列 64、行 32767（超出会抛 eInvalidInput）
            if (cols > 64)
            {
                editor.WriteMessage($"\n❌ CAD 表格列数上限 64，当前识别出 {cols} 列（疑似表格识别异常）。请检查 Trim / 合并 / 行列聚类结果。");
                return;
            }
            if (rows > 32767)
            {
                editor.WriteMessage($"\n❌ CAD 表格行数上限 32767，当前 {rows} 行。");
                return;
            }

            // 过滤/解决合并范围重叠（静默丢弃越界或非法矩形）
            var mergedToAdd = new List<(int, int, int, int)>();
            // Same normalization and first-wins overlap filter as the Excel export, but drops are
            // silent here.
            foreach (var (r1, c1, r2, c2) in result.MergedRanges)
            {
                int tTop = Math.Min(r1, r2), tBot = Math.Max(r1, r2);
                int tLeft = Math.Min(c1, c2), tRight = Math.Max(c1, c2);
                if (tTop < 0 || tLeft < 0 || tBot >= rows || tRight >= cols) continue;
                if (tTop == tBot && tLeft == tRight) continue;
                if (mergedToAdd.Any(m => tTop <= m.Item3 && tBot >= m.Item1 && tLeft <= m.Item4 && tRight >= m.Item2))
                    continue;
                mergedToAdd.Add((tTop, tLeft, tBot, tRight));
            }

            // All table changes happen in this transaction; if an exception occurs before Commit,
            // Abort rolls back the new table.
            using var trans = doc.TransactionManager.StartTransaction();
            try
            {
                // Model space is opened for write because the table is appended to it.
                var ms = OpenModelSpace(doc, trans);
                var table = new Table();
                table.SetSize(rows, cols);
                table.Position = ppr.Value;
                // Every column and row gets the same fixed size from the class constants; text
                // does not resize them.
                for (int c = 0; c < cols; c++) table.Columns[c].Width = CadTableColumnWidth;
                for (int r = 0; r < rows; r++) table.Rows[r].Height = CadTableRowHeight;

                // 先填内容
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        // Empty or null cells become empty strings; line breaks are removed, so
                        // multi-line cells from the text loaders become single lines joined by
                        // spaces.
                        var raw = data.Rows[r][c]?.ToString() ?? "";
                        // 防止控制字符导致 eInvalidInput
                        raw = raw.Replace("\0", "").Replace("\r", "").Replace("\n", " ");
                        table.Cells[r, c].TextString = raw;
                    }

                // 恢复合并区域（已过滤/规范化）
                foreach (var (r1, c1, r2, c2) in mergedToAdd)
                    table.MergeCells(CellRange.Create(table, r1, c1, r2, c2));

                // Content and merges are set while the table is still outside the database, then
                // it is appended and registered so the commit writes it.
                ms.AppendEntity(table);
                trans.AddNewlyCreatedDBObject(table, true);
                trans.Commit();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception acEx)
            {
                // Reports the error status and the table's size to help tell which input was
                // rejected.
                trans.Abort();
                editor.WriteMessage($"\n❌ 导出 CAD 表格失败 ({acEx.ErrorStatus}): {acEx.Message}");
                editor.WriteMessage($"\n   表格大小 {rows}×{cols}，合并 {result.MergedRanges.Count} 区域。");
                editor.WriteMessage("\n   常见原因: ①列数>64（CAD 硬限制）②单元格文本含非法字符 ③合并区域越界");
                return;
            }

            // The count shown is of ranges that came in, including any filtered out above.
            editor.WriteMessage($"\n已创建 CAD 表格 ({data.Rows.Count}行 × {data.Columns.Count}列，{result.MergedRanges.Count} 合并区域)。");
        }

        /// <summary>
        /// One line per DataTable row with cells joined by tabs, the layout the clipboard loader's
        /// text fallback reads back in.
        /// </summary>
        private static void ExportClipboard(Editor editor, DataTable data)
        {
            int cols = data.Columns.Count;
            var sb = new StringBuilder();
            foreach (DataRow row in data.Rows)
            {
                var vals = new string[cols];
                for (int c = 0; c < cols; c++) vals[c] = row[c]?.ToString() ?? "";
                // Cell text is written as is; tabs or newlines inside a cell are not escaped.
                sb.AppendLine(string.Join("\t", vals));
            }
            // The clipboard is replaced with plain text only, with no HTML form.
            Clipboard.SetText(sb.ToString());
            editor.WriteMessage($"\n已复制 {data.Rows.Count} 行到剪贴板。");
        }

        /// <summary>
        /// Draws the table as separate Line and MText entities: a full grid of lines plus one
        /// centered, wrapped text per cell.
        /// </summary>
        private static void ExportFakeTable(Document doc, DataTable data)
        {
            var editor = doc.Editor;

            // Text height must be positive; any status other than OK, including cancel, falls back
            // to 2.5 instead of stopping.
            var hpr = editor.GetDistance(new PromptDistanceOptions("\n文字高度 <2.5>: ")
                { DefaultValue = 2.5, AllowZero = false, AllowNegative = false });
            // The height drives all other sizes below.
            double textH = hpr.Status == PromptStatus.OK ? hpr.Value : 2.5;

            var ppr = editor.GetPoint(new PromptPointOptions("\n指定假表格左上角"));
            if (ppr.Status != PromptStatus.OK) return;

            int rows = data.Rows.Count;
            int cols = data.Columns.Count;
            // Columns are 10 text heights wide and each character is assumed 0.6 text heights
            // wide. At height 2.5 a column is 25 units and holds 16 characters per line (25 / 1.5
            // = 16.67, truncated).
            double colW = textH * 10;
            double charW = textH * 0.6;
            // Never below 1, so the later division cannot be by zero.
            int charsPerLine = Math.Max(1, (int)(colW / charW));

            // Row height is estimated from character count, not measured. A 40-character cell at
            // height 2.5 gives 1 + 40 / 16 = 3 lines, so 3 × 2.5 × 1.5 = 11.25 units; an empty row
            // still gets one line, 3.75.
            double[] rowHeights = new double[rows];
            for (int r = 0; r < rows; r++)
            {
                double maxH = 0;
                for (int c = 0; c < cols; c++)
                {
                    string cv = data.Rows[r][c]?.ToString() ?? "";
                    // FakeTableHeaderHeight acts as a line-spacing factor for every row, not only
                    // the first.
                    double h = Math.Max(1, (1 + cv.Length / charsPerLine)) * textH * FakeTableHeaderHeight;
                    if (h > maxH) maxH = h;
                }
                rowHeights[r] = maxH;
            }

            // The picked point is the top-left corner; rows grow downward in drawing Y.
            double left = ppr.Value.X, top = ppr.Value.Y;
            // Every column has the same width, so the right edge is fixed before drawing.
            double tableRight = left + cols * colW;
            double y = top;

            using var trans = doc.TransactionManager.StartTransaction();
            var ms = OpenModelSpace(doc, trans);

            // 水平线
            for (int r = 0; r <= rows; r++)
            {
                // rows + 1 horizontal lines are drawn; after the last one y is left at the bottom
                // edge, which the vertical lines use as their end.
                CreateLine(trans, ms, left, y, tableRight, y);
                // The step is skipped after the bottom line so y stays on it.
                if (r < rows) y -= rowHeights[r];
            }
            // 垂直线
            double x = left;
            for (int c = 0; c <= cols; c++)
            {
                // cols + 1 vertical lines run from the top to the bottom edge reached above.
                CreateLine(trans, ms, x, top, x, y);
                x += colW;
            }

            // 文字
            y = top;
            for (int r = 0; r < rows; r++)
            {
                double rh = rowHeights[r];
                x = left;
                for (int c = 0; c < cols; c++)
                {
                    var val = data.Rows[r][c]?.ToString() ?? "";
                    // Full-width commas become ASCII comma plus space, giving the wrapper a break
                    // point.
                    if (val.Contains("，")) val = val.Replace("，", ", ");
                    var mt = new MText();
                    // Backslashes and braces are escaped so MText shows them as literal characters
                    // instead of reading them as formatting codes.
                    mt.Contents = val.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
                    mt.TextHeight = textH;
                    // Text is anchored at the cell center with middle-center attachment, so it
                    // stays centered whatever its wrapped height.
                    mt.Location = new Point3d(x + colW * 0.5, y - rh * 0.5, 0);
                    // Setting the width to the column width makes MText wrap inside the cell.
                    mt.Width = colW;
                    mt.Attachment = AttachmentPoint.MiddleCenter;
                    ms.AppendEntity(mt);
                    trans.AddNewlyCreatedDBObject(mt, true);
                    x += colW;
                }
                y -= rh;
            }

            // Lines and texts go into the drawing together at this single commit.
            trans.Commit();
            editor.WriteMessage($"\n已创建假表格 ({rows}行 × {cols}列)。");
        }

        // ==================== 行列文字输出 ====================
        private static void ExportRowColText(Editor editor, DataTable data)
        {
            // Same height prompt and fallback as ExportFakeTable.
            var hpr = editor.GetDistance(new PromptDistanceOptions("\n文字高度 <2.5>: ")
                { DefaultValue = 2.5, AllowZero = false, AllowNegative = false });
            double textH = hpr.Status == PromptStatus.OK ? hpr.Value : 2.5;

            var ppr = editor.GetPoint(new PromptPointOptions("\n指定文字插入点"));
            if (ppr.Status != PromptStatus.OK) return;

            // 弹出选项对话框
            using var dlg = new Form { Text = "行列文字 — 合并选项", Width = 380, Height = 230,
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false };
            // Applies the shared dialog styling before the controls are created and added.
            DialogStyle.Prepare(dlg);
            var cbRow = new CheckBox { Text = "按行合并（行内各列加英文逗号）", Location = new Point(20, 20), Width = 330, AutoSize = true };
            var cbCol = new CheckBox { Text = "按列合并（列内各行加英文逗号）", Location = new Point(20, 52), Width = 330, AutoSize = true };
            var lblNote = new Label { Text = "两项同时勾选则合并为一整段文字", Location = new Point(25, 84), AutoSize = true, ForeColor = Color.Gray };
            var btnOk = new Button { Text = "确定", Location = new Point(105, 120), DialogResult = DialogResult.OK, Width = 75, Height = 28 };
            var btnCancel = new Button { Text = "取消", Location = new Point(200, 120), DialogResult = DialogResult.Cancel, Width = 75, Height = 28 };
            dlg.Controls.AddRange(new Control[] { cbRow, cbCol, lblNote, btnOk, btnCancel });
            dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
            DialogStyle.ScaleToDpi(dlg);

            // Cancelling the options dialog returns before any transaction is opened.
            if (dlg.ShowDialog() != DialogResult.OK) return;
            bool mergeByRow = cbRow.Checked;
            bool mergeByCol = cbCol.Checked;

            int cols = data.Columns.Count;
            int rows = data.Rows.Count;

            double left = ppr.Value.X, top = ppr.Value.Y;
            // Column width, characters per line and row heights use the same estimates as
            // ExportFakeTable; rowH is one line of text, used by the row-merge mode.
            double colW = textH * 10;
            double charW = textH * 0.6;
            int charsPerLine = Math.Max(1, (int)(colW / charW));
            // One line height: text height times 1.5.
            double rowH = textH * FakeTableHeaderHeight;

            // Only the unmerged grid mode reads these per-row heights.
            double[] rowHeights = new double[rows];
            for (int r = 0; r < rows; r++)
            {
                double maxH = 0;
                for (int c = 0; c < cols; c++)
                {
                    string cv = data.Rows[r][c]?.ToString() ?? "";
                    double h = Math.Max(1, (1 + cv.Length / charsPerLine)) * textH * FakeTableHeaderHeight;
                    if (h > maxH) maxH = h;
                }
                rowHeights[r] = maxH;
            }

            var doc = editor.Document;
            // All modes add their MText through AddMText on this one transaction.
            using var trans = doc.TransactionManager.StartTransaction();
            var ms = OpenModelSpace(doc, trans);

            // ⚠️ trans 必须先提交，MText 才被写入数据库，否则无任何输出
            void AddMText(string text, double mx, double my, double? width = null, bool center = false)
            {
                // Captures textH, ms and trans from the enclosing method, so it is only valid
                // before the commit at the end.
                var mt = new MText();
                // Same literal escaping of backslashes and braces as the fake-table text.
                mt.Contents = text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
                mt.TextHeight = textH;
                mt.Location = new Point3d(mx, my, 0);
                if (width.HasValue) mt.Width = width.Value;
                // Merged modes anchor at the top-left and, without a width, do not wrap; grid mode
                // centers the text in its cell.
                mt.Attachment = center? AttachmentPoint.MiddleCenter : AttachmentPoint.TopLeft;
                ms.AppendEntity(mt);
                trans.AddNewlyCreatedDBObject(mt, true);
            }

            // With both boxes checked, all values go into one MText at the picked point.
            if (mergeByRow && mergeByCol)
            {
                // 整段合并：第一行各列之后，后续非空文字依次接上
                var all = new StringBuilder();
                // Row 0 is joined in full, empty cells included, so its column positions stay
                // visible.
                for (int c = 0; c < cols; c++)
                {
                    if (c > 0) all.Append(", ");
                    // Rows[0] exists because Run never exports an empty table.
                    all.Append(data.Rows[0][c]?.ToString() ?? "");
                }
                // From row 1 on, only non-empty values are appended, each after ", ", in row-major
                // order.
                for (int r = 1; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                    {
                        var v = data.Rows[r][c]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(v))
                        {
                            all.Append(", ");
                            all.Append(v);
                        }
                    }
                // A single MText with no width, anchored top-left at the picked point.
                AddMText(all.ToString(), left, top);
                editor.WriteMessage("\n[写入成功] 行列文字（整段合并）");
            }
            else if (mergeByRow)
            {
                // 按行合并：每行一段，行内逗号分隔
                double y = top;
                // Each row becomes one unwrapped MText; rows step down by one line height, rowH,
                // however long the text is.
                for (int r = 0; r < rows; r++)
                {
                    var sb = new StringBuilder();
                    for (int c = 0; c < cols; c++)
                    {
                        if (c > 0) sb.Append(", ");
                        sb.Append(data.Rows[r][c]?.ToString() ?? "");
                    }
                    // Empty cells still add a separator, so a row "a", "", "c" becomes "a, , c".
                    AddMText(sb.ToString(), left, y);
                    y -= r == 0? rowH : rowH;
                }
                editor.WriteMessage("\n[写入成功] 行列文字（按行合并）");
            }
            else if (mergeByCol)
            {
                // 按列合并：每列一段，列内逗号分隔
                for (int c = 0; c < cols; c++)
                {
                    // Each column becomes one MText: its row 0 value, then the non-empty values
                    // below it, each after ", ".
                    var sb = new StringBuilder(data.Rows[0][c]?.ToString() ?? "");
                    for (int r = 1; r < rows; r++)
                    {
                        var v = data.Rows[r][c]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(v))
                        {
                            sb.Append(", ");
                            sb.Append(v);
                        }
                    }
                    // Columns are laid out 12 text heights apart along the top edge, slightly
                    // wider than the 10-height column width used elsewhere.
                    AddMText(sb.ToString(), left + c * textH * 12, top);
                }
                editor.WriteMessage("\n[写入成功] 行列文字（按列合并）");
            }
            else
            {
                // 每格独立，居中文字保持网格对齐（每行取该行最大估算高度）
                double cellY = top;
                // Grid mode places texts like ExportFakeTable but draws no lines.
                for (int r = 0; r < rows; r++)
                {
                    double cellX = left;
                    double rh = rowHeights[r];
                    for (int c = 0; c < cols; c++)
                    {
                        // Each cell is centered in its estimated cell and wraps at the column
                        // width.
                        AddMText(data.Rows[r][c]?.ToString() ?? "", cellX + colW * 0.5, cellY - rh * 0.5, colW, true);
                        cellX += colW;
                    }
                    cellY -= rh;
                }
                editor.WriteMessage("\n[写入成功] 行列文字（网格对齐）");
            }
            // Commits whichever mode ran; every AddMText call above only registered entities with
            // this transaction.
            trans.Commit();
        }

        private static IEnumerable<string> GetColumnNames(DataTable data)
            => from DataColumn column in data.Columns select column.ColumnName;

        /// <summary>
        /// Returns model space open for write inside the caller's transaction, which owns both
        /// opened objects.
        /// </summary>
        private static BlockTableRecord OpenModelSpace(Document doc, Transaction transaction)
        {
            var bt = (BlockTable)transaction.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            // The block table itself only needs to be read to look up the model space record.
            return (BlockTableRecord)transaction.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
        }

        /// <summary>
        /// Draws one flat segment at Z 0 and registers it with the transaction so the caller's
        /// commit saves it.
        /// </summary>
        private static void CreateLine(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, BlockTableRecord modelSpace, double x1, double y1, double x2, double y2)
        {
            var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
            modelSpace.AppendEntity(line);
            // Without this registration the new line would not be managed by the transaction and
            // would not be committed with it.
            transaction.AddNewlyCreatedDBObject(line, true);
        }

        private static void CreateText(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, BlockTableRecord modelSpace, string text, double x, double y, double height)
        {
            var dbText = new DBText { TextString = text, Position = new Point3d(x, y, 0), Height = height };
            modelSpace.AppendEntity(dbText);
            transaction.AddNewlyCreatedDBObject(dbText, true);
        }

        // ==================== 通用辅助类 ====================

        // 去除 MText 格式化代码，保留纯文本
        private static string StripMText(string text)
        {
            // Null and empty inputs are returned unchanged; callers map null to "".
            if (string.IsNullOrEmpty(text)) return text;
            var sb = new StringBuilder();
            // True from a backslash-plus-format-letter until the next ';'; everything in between
            // is dropped. If no ';' follows, the rest of the string is dropped.
            bool inFmt = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Two-character escapes are handled first so an escaped backslash is never read as
                // the start of a format code.
                if (c == '\\' && i + 1 < text.Length)
                {
                    // "\\P" becomes a newline and "\\\\" becomes one backslash; both skip their
                    // second character.
                    if (text[i + 1] == '\\' || text[i + 1] == 'P')
                    {
                        if (text[i + 1] == 'P') sb.Append('\n');
                        else sb.Append('\\');
                        i++;
                        continue;
                    }
                }
                // Braces only group formatting, so both are dropped wherever they appear.
                if (c == '{') continue;
                if (c == '}') continue;
                // Example: "{\\fArial;abc}" drops '{', sees "\\f", drops "fArial" up to ';', keeps
                // "abc" and drops '}'.
                if (c == '\\')
                {
                    char nextC = (i + 1 < text.Length) ? text[i + 1] : '\0';
                    // The backslash is skipped here; the code letter itself is skipped because
                    // inFmt is now set.
                    if (MTextFormatCodes.IndexOf(nextC) >= 0) { inFmt = true; continue; }
                }
                // The terminating semicolon is dropped as well.
                if (inFmt && c == ';') { inFmt = false; continue; }
                if (!inFmt) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Equality means the two values differ by less than the tolerance. The relation is not
        /// transitive, so Distinct's grouping depends on input order: with tolerance 3, values 0,
        /// 2, 4 keep 0 and 4.
        /// </summary>
        private class DoubleTolerance : IEqualityComparer<double>
        {
            private readonly double tol;
            public DoubleTolerance(double tolerance) { tol = tolerance; }
            /// <summary>
            /// Strict less-than: values exactly one tolerance apart count as different.
            /// </summary>
            public bool Equals(double x, double y) => Math.Abs(x - y) < tol;
            /// <summary>
            /// A constant hash puts every value in one bucket, which forces comparison against
            /// every kept value; hashing by value would split values the tolerance should join.
            /// </summary>
            public int GetHashCode(double value) => 0;
        }

        /// <summary>
        /// Position and text of one selected text entity, used for row and column assignment.
        /// </summary>
        private class TextEntry
        {
            public double X { get; set; }
            public double Y { get; set; }
            public string Content { get; set; }
        }

        // ==================== 主菜单对话框 ====================
        private class DataExchangeMainDialog : ToolboxDialog
        {
            /// <summary>
            /// The first item of each tuple is the key LoadFromSource switches on and the second is
            /// the radio label. Order sets the radio order, and the first entry is the default.
            /// </summary>
            private static readonly (string, string)[] _sourceTypes = new[]
            {
                ("CADTable",      "CAD原生表格"),
                ("Excel",         "Excel文件"),
                ("CSV",           "CSV文件"),
                ("FakeTable",     "文字直线型表格"),
                ("Clipboard",     "剪贴板"),
                ("PickText",      "行列文字"),
            };

            private static readonly (string, string)[] _targetTypes = new[]
            {
                ("CADTable",      "CAD原生表格"),
                ("Excel",         "Excel文件"),
                ("CSV",           "CSV文件"),
                ("FakeTable",     "文字直线型表格"),
                ("Clipboard",     "剪贴板"),
                ("RowColText",    "行列文字"),
            };

            /// <summary>
            /// Defaults to the first entry, which matches the radio checked at start because
            /// BuildGroup is called with firstChecked true.
            /// </summary>
            public string SelectedSourceKey { get; private set; } = _sourceTypes[0].Item1;
            public string SelectedTargetKey { get; private set; } = _targetTypes[0].Item1;

            /// <summary>
            /// Lays out source and target radio groups side by side in the top row and an OK/Cancel
            /// strip spanning both columns below.
            /// </summary>
            public DataExchangeMainDialog()
            {
                Text = "数据导入导出";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;

                ClientSize = new Size(440, 380);

                var tableLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 2,
                    Padding = new Padding(8)
                };
                tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 90));
                tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));

                // The callbacks write straight into the selected-key properties, so Run reads the
                // final choice after the dialog closes.
                var sourceGroup = BuildGroup("数据源", _sourceTypes, true,
                    key => SelectedSourceKey = key);
                var targetGroup = BuildGroup("导出格式", _targetTypes, true,
                    key => SelectedTargetKey = key);

                var buttonPanel = new Panel { Dock = DockStyle.Fill };
                var okButton = new Button { Text = "确定", DialogResult = DialogResult.OK, Size = new Size(90, 30) };
                var cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Size = new Size(90, 30) };
                buttonPanel.Controls.Add(okButton);
                buttonPanel.Controls.Add(cancelButton);

                // Re-centers the buttons whenever the panel is resized.
                buttonPanel.SizeChanged += (_, _) =>
                {
                    // With two 90-pixel buttons and a 20-pixel gap, totalW is 200; a 400-pixel
                    // panel puts OK at X 100 and Cancel at X 210.
                    int totalW = okButton.Width + cancelButton.Width + 20;
                    int left = (buttonPanel.Width - totalW) / 2;
                    okButton.Location = new Point(left, 8);
                    cancelButton.Location = new Point(left + okButton.Width + 20, 8);
                };

                // The left cell holds the sources and the right cell the targets.
                tableLayout.Controls.Add(sourceGroup, 0, 0);
                tableLayout.Controls.Add(targetGroup, 1, 0);
                tableLayout.Controls.Add(buttonPanel, 0, 1);
                tableLayout.SetColumnSpan(buttonPanel, 2);

                AcceptButton = okButton;
                CancelButton = cancelButton;
                Controls.Add(tableLayout);
            }

            /// <summary>
            /// Builds one bordered panel with a title label and a vertical list of radios, one per
            /// item, reporting the key of whichever radio becomes checked.
            /// </summary>
            private static Panel BuildGroup(string title, (string, string)[] items,
                bool firstChecked, Action<string> onChange)
            {
                var outer = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
                var label = new Label
                {
                    Text = title,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Dock = DockStyle.Top,
                    Height = DialogStyle.DialogMetrics.For(outer).Dp(24),
                    Font = DialogStyle.UiFontBold
                };

                // All radios share this panel as parent, so WinForms makes them mutually exclusive
                // within the group but independent of the other group.
                var inner = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    AutoScroll = true,
                    Padding = new Padding(16, 0, 0, 0)
                };

                // Radio height is twice the text height of the panel font, with a quarter of that
                // as top and bottom margin.
                int radioH = TextRenderer.MeasureText("X", outer.Font).Height * 2;

                // Tracks whether the first radio has been made yet, so only that one takes
                // firstChecked.
                RadioButton? first = null;
                foreach (var (key, txt) in items)
                {
                    var radio = new RadioButton
                    {
                        Text = txt, Tag = key, AutoSize = true,
                        Height = radioH,
                        Margin = new Padding(2, radioH / 4, 2, radioH / 4)
                    };
                    // Setting Checked here happens before the handler is attached, so the initial
                    // state does not call onChange; the property default covers it.
                    if (first == null)
                    {
                        radio.Checked = firstChecked;
                        first = radio;
                    }
                    // CheckedChanged fires for both the radio losing and the one gaining the
                    // check; the test passes only the newly checked key.
                    radio.CheckedChanged += (_, _) => { if (radio.Checked) onChange(key); };
                    inner.Controls.Add(radio);
                }

                // Draws a gray frame inset by one pixel so the whole rectangle stays inside the
                // client area.
                outer.Paint += (sender, e) =>
                {
                    var r = outer.ClientRectangle;
                    r.Inflate(-1, -1);
                    e.Graphics.DrawRectangle(Pens.Gray, r);
                };
                // Added before the label so that WinForms docking, which handles later-added
                // controls first, places the label at the top and lets the list fill the remaining
                // space.
                outer.Controls.Add(inner);
                outer.Controls.Add(label);
                return outer;
            }
        }

        // ==================== 数据预览对话框 ====================
        private class DataPreviewDialog : ToolboxDialog
        {
            /// <summary>
            /// A sizable window with a read-only grid bound to the given table, where the user can
            /// filter and sort columns.
            /// </summary>
            public DataPreviewDialog(DataTable data)
            {
                Text = $"数据预览 - {data.Rows.Count} 行";
                FormBorderStyle = FormBorderStyle.Sizable;
                MinimizeBox = true;
                MaximizeBox = true;
                StartPosition = FormStartPosition.CenterScreen;

                // Prepare returns the metrics used to scale sizes to the screen DPI.
                var metrics = DialogStyle.Prepare(this);
                ClientSize = new Size(metrics.Dp(750), metrics.Dp(470));

                // Binding through a BindingSource lets the grid's filter and sort act on a view
                // instead of on the table itself.
                var bindingSource = new BindingSource { DataSource = data };
                var advGrid = new Zuby.ADGV.AdvancedDataGridView
                {
                    DataSource = bindingSource,
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                    FilterAndSortEnabled = true
                };

                // The close button is also CancelButton, so Esc closes the dialog as well.
                var closeButton = new Button
                {
                    Text = "关闭",
                    DialogResult = DialogResult.Cancel,
                    Dock = DockStyle.Bottom,
                    Height = metrics.Dp(35)
                };
                CancelButton = closeButton;

                Controls.Add(advGrid);
                Controls.Add(closeButton);
            }
        }
    }
}
