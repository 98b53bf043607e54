/*
 * Lets the user pick a data source and an export target in a dialog, loads the source into a
 * DataExchangeManager.TableData, then writes that table to the target. Sources are native drawing
 * tables, spreadsheet and comma-separated files, the clipboard, loose text grids, and tables drawn
 * with lines and text. Targets also include a text-only layout. Every loader returns rows top to
 * bottom, with row 0 as an ordinary first row, and merged areas as (top row, left column, bottom
 * row, right column) in the same cell indices, so any loader can feed any exporter. Each drawing
 * read or write runs inside its own transaction on the active document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.PluginKit;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using unvell.ReoGrid;
using Zuby.ADGV;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using FlowDirection = System.Windows.Forms.FlowDirection;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// Stateless: the constants below are the only shared data, and each step hands its result on as a
/// return value.
/// </summary>
internal static class DataExchangeCommand
{
    /// <summary>
    /// Every column and row of a native table created by ExportCadTable gets this fixed width and
    /// height, in drawing units.
    /// </summary>
    private const double CadTableColumnWidth = 80.0;
    private const double CadTableRowHeight = 25.0;
    private const double FakeTableRowHeight = 3.0;
    private const double FakeTableColumnWidth = 25.0;
    /// <summary>
    /// Serves as a line-height factor: both text exporters multiply the text height by it to get
    /// one line of a cell, e.g. 2.5 × 1.5 = 3.75.
    /// </summary>
    private const double FakeTableHeaderHeight = 1.5;
    private const double FakeTableCellHeight = 1.2;
    // MText format codes.
    private const string MTextFormatCodes = "fFHWQACcTp";

    /// <summary>
    /// Command entry point. It returns quietly when no drawing is active or the dialog is not
    /// closed with OK.
    /// </summary>
    [CadCommand("SJDRYDC")]
    public static void Run()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            return;
        }

        using DataExchangeMainDialog mainDialog = new();
        // The chosen source and target keys are read from the dialog only after it closes with OK.
        if (Application.ShowModalDialog(mainDialog) != DialogResult.OK)
        {
            return;
        }

        DataExchangeManager.TableData? result = LoadFromSource(doc, mainDialog.SelectedSourceKey);
        // A null result or a table with no rows ends the command before any export prompt, so
        // exporters can rely on row 0 existing.
        if (result is null || result.Data.Rows.Count == 0)
        {
            return;
        }

        ExportToTarget(doc, result, mainDialog.SelectedTargetKey);
    }

#pragma warning disable CA1502 // Central import/export router intentionally dispatches a flat set of supported source types.
    // Reads the chosen source into a table, independent of the export target.
    private static DataExchangeManager.TableData? LoadFromSource(Document doc, string type)
    {
        // The keys are the first items of DataExchangeMainDialog._sourceTypes. An unmatched key
        // only prints a message and yields null, which Run treats as nothing to export.
        switch (type)
        {
            case "CSV":
                return Wrap(LoadFromCsv(doc.Editor));
            case "Excel":
                return LoadFromExcel(doc.Editor);
            case "CADTable":
                return LoadFromCadTable(doc);
            case "Clipboard":
                return LoadFromClipboard();
            case "PickText":
                return Wrap(LoadFromPickText(doc));
            case "FakeTable":
                return LoadFromFakeTable(doc);
            default:
                doc.Editor.WriteMessage("\n未知数据源: " + type);
                return null;
        }
    }
#pragma warning restore CA1502

    /// <summary>
    /// Turns a bare DataTable from the CSV, clipboard-text and loose-text loaders into a TableData
    /// and adds no merged ranges. Null stays null, so callers see a cancelled load.
    /// </summary>
    private static DataExchangeManager.TableData? Wrap(DataTable? dt)
    {
        return dt is not null ? new DataExchangeManager.TableData { Data = dt } : null;
    }

    private static DataTable? LoadFromCsv(Editor editor)
    {
        using OpenFileDialog dialog = new()
        {
            Filter = "CSV 文件|*.csv",
            Title = "选择 CSV 文件"
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return null;
        }
        // The whole file is read into memory as lines, and parsing is left to
        // DataExchangeManager.ParseCsv. The message counts a null result as 0 rows.
        DataTable? data = DataExchangeManager.ParseCsv(File.ReadAllLines(dialog.FileName));
        editor.WriteMessage($"\n从 CSV 读取 {data?.Rows.Count ?? 0} 行。");
        return data;
    }

    private static DataExchangeManager.TableData? LoadFromExcel(Editor editor)
    {
        using OpenFileDialog dialog = new()
        {
            Filter = "Excel 文件|*.xlsx",
            Title = "选择 Excel 文件"
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return null;
        }
        // The second argument is passed as null. A null result means the workbook yielded no
        // usable table, and this is reported before returning.
        DataExchangeManager.TableData? data = DataExchangeManager.ReadXlsxSheet(dialog.FileName, null);
        if (data is null)
        {
            editor.WriteMessage("\nExcel 文件无有效数据。");
            return null;
        }
        editor.WriteMessage($"\n从 Excel 读取 {data.Data.Rows.Count} 行，{data.MergedRanges.Count} 个合并区域。");
        return data;
    }

    /// <summary>
    /// Reads a picked native table cell by cell into a DataTable with one generic column per table
    /// column, stripping MText formatting from each cell. Every merged region is recorded once. Row
    /// r of the DataTable is row r of the table, title and header rows included, so merged
    /// coordinates need no shifting.
    /// </summary>
    private static DataExchangeManager.TableData? LoadFromCadTable(Document doc)
    {
        Editor editor = doc.Editor;
        PromptEntityOptions opts = new("\n选择 CAD 表格");
        opts.SetRejectMessage("\n请选择表格图元");
        PromptEntityResult res = editor.GetEntity(opts);
        if (res.Status != PromptStatus.OK)
        {
            return null;
        }

        DataTable data = new();
        DataExchangeManager.TableData result = new() { Data = data };
        using (Transaction tr = doc.TransactionManager.StartTransaction())
        {
            // The entity prompt adds no allowed class, so any entity can be picked. The as-cast
            // plus the null check is what turns a non-table pick into a message and a null result.
            Table table = (tr.GetObject(res.ObjectId, OpenMode.ForRead) as Table)!;
            if (table is null)
            {
                editor.WriteMessage("\n不是 CAD 表格。");
                return null;
            }
            for (int i = 0; i < table.Columns.Count; i++)
            {
                _ = data.Columns.Add(DataExchangeManager.ColumnLabel(i));
            }
            // Row 0 is filled in its own loop but stored as an ordinary data row, not as column
            // names.
            DataRow headerRow = data.NewRow();
            for (int c = 0; c < table.Columns.Count; c++)
            {
                headerRow[c] = StripMText(table.Cells[0, c].TextString) ?? "";
            }
            data.Rows.Add(headerRow);
            for (int r = 1; r < table.Rows.Count; r++)
            {
                DataRow row = data.NewRow();
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    row[c] = StripMText(table.Cells[r, c].TextString) ?? "";
                }
                data.Rows.Add(row);
            }
            // Every cell of an already recorded merged block goes into processedCells, so the
            // row-major scan records each block only once, at the first of its cells it meets.
            // Example: a block spanning rows 1–2 and columns 0–2 is recorded at (1,0) as
            // (1,0,2,2), and its other five cells are skipped.
            HashSet<(int R, int C)> processedCells = [];
            // Filled by reference in IsMergedCell and read only after that call has returned true.
            CellRange range = default!;
            for (int r = 0; r < table.Rows.Count; r++)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    if (processedCells.Contains((r, c)))
                    {
                        continue;
                    }
                    if (!table.IsMergedCell(r, c, ref range))
                    {
                        continue;
                    }
                    for (int rr = range.TopRow; rr <= range.BottomRow; rr++)
                    {
                        for (int cc = range.LeftColumn; cc <= range.RightColumn; cc++)
                        {
                            _ = processedCells.Add((rr, cc));
                        }
                    }
                    result.MergedRanges.Add((range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn));
                }
            }
            // All objects here were opened for read, so committing only closes the transaction.
            tr.Commit();
        }
        editor.WriteMessage($"\n从 CAD 表格读取 {data.Rows.Count} 行，{result.MergedRanges.Count} 个合并区域。");
        return result;
    }

    /// <summary>
    /// Tries the clipboard's HTML flavour first, because ParseHtmlTable returns a full TableData.
    /// Any exception, an empty string or a null parse falls through to plain text.
    /// </summary>
    private static DataExchangeManager.TableData? LoadFromClipboard()
    {
        try
        {
            string? data = Clipboard.GetData(DataFormats.Html) as string;
            if (data is not null && data.Length > 0)
            {
                DataExchangeManager.TableData? htmlTable = DataExchangeManager.ParseHtmlTable(data);
                if (htmlTable is not null)
                {
                    return htmlTable;
                }
            }
        }
        catch
        {
        }

        // Plain text is split on CR and LF with empty entries removed, so blank lines vanish and
        // CRLF endings add no empty rows, then it is parsed as CSV. Only this path shows a message
        // box for an empty clipboard.
        string text = Clipboard.GetText();
        if (string.IsNullOrEmpty(text))
        {
            _ = MessageBox.Show("剪贴板为空");
            return null;
        }
        return Wrap(DataExchangeManager.ParseCsv(text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>
    /// Builds a grid from loose TEXT and MTEXT. Insertion points give row and column anchors, and
    /// each text goes to the nearest anchor pair within tolerance. No merged ranges are produced.
    /// </summary>
    private static DataTable? LoadFromPickText(Document doc)
    {
        Editor editor = doc.Editor;
        PromptSelectionResult ssRes = CadPrompt.Select(editor, "要导入的文字", CadPrompt.FilterOf("TEXT,MTEXT"));
        if (ssRes.Status != PromptStatus.OK)
        {
            return null;
        }

        List<TextEntry> texts = [];
        using (Transaction tr = doc.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject obj in ssRes.Value)
            {
                DBObject? entity = tr.GetObject(obj.ObjectId, OpenMode.ForRead);
                if (entity is DBText txt)
                {
                    // Each kind of text contributes its insertion point and its text; null text
                    // becomes an empty string.
                    texts.Add(new TextEntry { X = txt.Position.X, Y = txt.Position.Y, Content = txt.TextString ?? "" });
                }
                else if (entity is MText mt)
                {
                    texts.Add(new TextEntry { X = mt.Location.X, Y = mt.Location.Y, Content = mt.Text ?? "" });
                }
            }
            tr.Commit();
        }
        if (texts.Count == 0)
        {
            return null;
        }

        double xMin = texts.Min(e => e.X);
        double xMax = texts.Max(e => e.X);
        double yMin = texts.Min(e => e.Y);
        double yMax = texts.Max(e => e.Y);
        // Extents are clamped to at least 10 units, so a single text or a one-line selection still
        // gives positive tolerances.
        double width = Math.Max(10.0, xMax - xMin);
        double height = Math.Max(10.0, yMax - yMin);

        // 估计行高列宽
        int estimatedCols = Math.Max(1, (int)(width / 25.0));
        // Rows and columns are assumed to be about 25 units apart, and each tolerance is half the
        // estimated pitch, never below 3. Example: texts spanning 100 units in X and 8 in Y give
        // width 100 and height 10, hence 4 columns and 1 row estimated, xTolerance = 12.5 and
        // yTolerance = 5.
        int estimatedRows = Math.Max(1, (int)(height / 25.0));
        double xTolerance = Math.Max(3.0, width / estimatedCols / 2.0);
        double yTolerance = Math.Max(3.0, height / estimatedRows / 2.0);

        // The distinct X values, compared through DoubleTolerance, become column anchors sorted
        // left to right. Y anchors are sorted descending because drawing Y grows upward, so row 0
        // holds the topmost text.
        List<double> sortedCols = texts.Select(e => e.X).Distinct(new DoubleTolerance(xTolerance))
            .OrderBy(x => x).ToList();
        List<double> sortedRows = texts.Select(e => e.Y).Distinct(new DoubleTolerance(yTolerance))
            .OrderByDescending(y => y).ToList();

        DataTable data = new();
        for (int c = 0; c < sortedCols.Count; c++)
        {
            _ = data.Columns.Add(DataExchangeManager.ColumnLabel(c));
        }

        for (int r = 0; r < sortedRows.Count; r++)
        {
            DataRow newRow = data.NewRow();
            for (int c = 0; c < sortedCols.Count; c++)
            {
                newRow[c] = "";
            }

            data.Rows.Add(newRow);
        }

        foreach (TextEntry txt in texts)
        {
            // Of all anchor pairs within tolerance on both axes, the one with the smallest dx + dy
            // wins. A text with no such pair is left out of the table.
            int bestRowIdx = -1;
            int bestColIdx = -1;
            double bestDist = double.MaxValue;

            for (int r = 0; r < sortedRows.Count; r++)
            {
                for (int c = 0; c < sortedCols.Count; c++)
                {
                    double dy = Math.Abs(txt.Y - sortedRows[r]);
                    double dx = Math.Abs(txt.X - sortedCols[c]);
                    if (dy < yTolerance && dx < xTolerance && dy + dx < bestDist)
                    {
                        bestRowIdx = r;
                        bestColIdx = c;
                        bestDist = dy + dx;
                    }
                }
            }

            if (bestRowIdx >= 0 && bestColIdx >= 0)
            {
                string? current = data.Rows[bestRowIdx][bestColIdx]?.ToString();
                // Several texts landing in one cell are joined with newlines, in selection order.
                data.Rows[bestRowIdx][bestColIdx] = string.IsNullOrEmpty(current) ? txt.Content : current + "\n" + txt.Content;
            }
        }

        editor.WriteMessage($"\n从行列文字读取 {sortedRows.Count}行 × {sortedCols.Count}列 ({texts.Count}个文字)。");
        return data;
    }

    // Equality comparer for tolerance-based Distinct on double values.
    private class DoubleTolerance(double tolerance) : IEqualityComparer<double>
    {
        private readonly double tol = tolerance;

        /// <summary>
        /// Two values count as equal when they differ by less than the tolerance. With tolerance
        /// 2.0, 100.0 and 101.5 are equal but 100.0 and 102.0 are not.
        /// </summary>
        public bool Equals(double x, double y) => Math.Abs(x - y) < tol;
        public int GetHashCode(double value) => 0;
    }

    /// <summary>
    /// A placed text: its insertion point in drawing coordinates and its raw content.
    /// </summary>
    private class TextEntry
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Content { get; set; } = "";
    }

    /// <summary>
    /// Rebuilds a table drawn as lines and text. Horizontal and vertical segments give row and
    /// column boundaries, and each text goes into the cell whose boundaries enclose its insertion
    /// point. Merged cells are inferred from grid lines that do not cross a cell span. The table is
    /// returned together with those merged ranges.
    /// </summary>
    private static DataExchangeManager.TableData? LoadFromFakeTable(Document doc)
    {
        Editor editor = doc.Editor;
        PromptSelectionResult ssRes = CadPrompt.Select(editor, "要导入的文字与网格线", CadPrompt.FilterOf("TEXT,MTEXT,LINE,LWPOLYLINE,POLYLINE"));
        if (ssRes.Status != PromptStatus.OK)
        {
            return null;
        }

        List<TextEntry> texts = [];
        // Horizontal segments are kept as (left X, right X, Y) and vertical ones as (bottom Y, top
        // Y, X). Each extent is ordered low to high, so later span tests do not depend on drawing
        // direction.
        List<(double XMin, double XMax, double Y)> hLines = [];
        List<(double YMin, double YMax, double X)> vLines = [];

        using (Transaction tr = doc.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject sObj in ssRes.Value)
            {
                DBObject entity = tr.GetObject(sObj.ObjectId, OpenMode.ForRead);
                if (entity is DBText dbText)
                {
                    texts.Add(new TextEntry { X = dbText.Position.X, Y = dbText.Position.Y, Content = dbText.TextString });
                }
                else if (entity is MText mt)
                {
                    texts.Add(new TextEntry { X = mt.Location.X, Y = mt.Location.Y, Content = mt.Text });
                }
                else if (entity is Line line)
                {
                    // A line counts as horizontal when its ends differ by less than 5 units in Y,
                    // otherwise as vertical when they differ by less than 5 in X; slanted lines
                    // are dropped. The start point's Y or X stands for the whole line.
                    if (Math.Abs(line.StartPoint.Y - line.EndPoint.Y) < 5.0) // 水平线
                    {
                        hLines.Add((Math.Min(line.StartPoint.X, line.EndPoint.X), Math.Max(line.StartPoint.X, line.EndPoint.X), line.StartPoint.Y));
                    }
                    else if (Math.Abs(line.StartPoint.X - line.EndPoint.X) < 5.0) // 垂直线
                    {
                        vLines.Add((Math.Min(line.StartPoint.Y, line.EndPoint.Y), Math.Max(line.StartPoint.Y, line.EndPoint.Y), line.StartPoint.X));
                    }
                }
                else if (entity is Polyline pLine)
                {
                    // Each edge of a lightweight polyline is tested the same way, and must also be
                    // longer than 5 along its main axis. For a closed polyline the modulo pairs the
                    // last vertex with the first, so the closing edge of a closed border is included.
                    for (int i = 0; i < (pLine.Closed ? pLine.NumberOfVertices : pLine.NumberOfVertices - 1); i++)
                    {
                        Point3d p1 = pLine.GetPoint3dAt(i);
                        Point3d p2 = pLine.GetPoint3dAt((i + 1) % pLine.NumberOfVertices);
                        if (Math.Abs(p1.Y - p2.Y) < 5.0 && Math.Abs(p1.X - p2.X) > 5.0)
                        {
                            hLines.Add((Math.Min(p1.X, p2.X), Math.Max(p1.X, p2.X), p1.Y));
                        }
                        else if (Math.Abs(p1.X - p2.X) < 5.0 && Math.Abs(p1.Y - p2.Y) > 5.0)
                        {
                            vLines.Add((Math.Min(p1.Y, p2.Y), Math.Max(p1.Y, p2.Y), p1.X));
                        }
                    }
                }
            }
            tr.Commit();
        }

        if (texts.Count == 0)
        {
            editor.WriteMessage("\n未找到文字。");
            return null;
        }

        // Same extent and tolerance estimate as LoadFromPickText, but with a floor of 5 units.
        // These tolerances only feed the text-based anchors below.
        double xMin = texts.Min(dbText => dbText.X);
        double xMax = texts.Max(dbText => dbText.X);
        double yMin = texts.Min(dbText => dbText.Y);
        double yMax = texts.Max(dbText => dbText.Y);
        double width = Math.Max(10.0, xMax - xMin);
        double height = Math.Max(10.0, yMax - yMin);

        int estimatedCols = Math.Max(1, (int)(width / 25.0));
        int estimatedRows = Math.Max(1, (int)(height / 25.0));
        double xTolerance = Math.Max(5.0, width / estimatedCols / 2.0);
        double yTolerance = Math.Max(5.0, height / estimatedRows / 2.0);

        // 从实线段中提取行列位置，只取长度大于 10 的线段。
        List<double> sortedRows = hLines.Where(blockHeight => blockHeight.XMax - blockHeight.XMin > 10)
            .Select(blockHeight => blockHeight.Y).Distinct(new DoubleTolerance(2.0))
            .OrderByDescending(y => y).ToList();
        // Positions within 2 units compare as equal. Row boundaries run top to bottom (descending
        // Y) and column boundaries left to right, which is the order FindInterval expects.
        List<double> sortedCols = vLines.Where(cellText => cellText.YMax - cellText.YMin > 10)
            .Select(cellText => cellText.X).Distinct(new DoubleTolerance(2.0))
            .OrderBy(x => x).ToList();

        // 如果没有线，回退到文字坐标估算
        List<double> sortedRowsFromText = texts.Select(dbText => dbText.Y)
            .Distinct(new DoubleTolerance(yTolerance))
            .OrderByDescending(y => y).ToList();
        // These anchors come from text positions and take over only when the lines yield no cells.
        List<double> sortedColsFromText = texts.Select(dbText => dbText.X)
            .Distinct(new DoubleTolerance(xTolerance))
            .OrderBy(x => x).ToList();

        // n boundaries enclose n − 1 cells, so the number of midpoints is the cell count. Example:
        // boundaries 0, 10 and 30 give centers 5 and 20, i.e. two cells.
        List<double> colCenters = BuildCentersBetween(sortedCols);
        List<double> rowCenters = BuildCentersBetween(sortedRows);

        if (colCenters.Count == 0)
        {
            colCenters = sortedColsFromText;
        }
        if (rowCenters.Count == 0)
        {
            rowCenters = sortedRowsFromText;
        }

        // Once the check below passes, totalRows is sortedRows.Count − 1 and totalCols is
        // sortedCols.Count − 1. That keeps every sortedRows[r + 1] and sortedCols[c + 1] access in
        // range.
        int totalRows = rowCenters.Count;
        int totalCols = colCenters.Count;
        string[,] fakeTableData = new string[totalRows, totalCols];
        for (int r = 0; r < totalRows; r++)
        {
            for (int c = 0; c < totalCols; c++)
            {
                fakeTableData[r, c] = "";
            }
        }

        // 检查是否检测到足够的线来构成表格
        if (sortedRows.Count < 2 || sortedCols.Count < 2)
        {
            // The test looks at the line-derived boundaries, so at least two horizontal and two
            // vertical lines are required, whatever the text fallback produced.
            editor.WriteMessage("\n未检测到足够的表格线（至少需要上下左右4条）。请框选包含线和文字的区域。");
            return null;
        }

        // 将文字分配到单元格中
        foreach (TextEntry txt in texts)
        {
            // 找到文字所在的行区间
            int rowIdx = FindInterval(sortedRows, txt.Y, ascending: false);
            // 找到文字所在的列区间
            int colIdx = FindInterval(sortedCols, txt.X, ascending: true);

            // FindInterval returns −1 for a point outside the outer boundaries, so such texts are
            // dropped. The upper bounds check also guards the array size.
            if (rowIdx >= 0 && rowIdx < totalRows && colIdx >= 0 && colIdx < totalCols)
            {
                string current = fakeTableData[rowIdx, colIdx];
                fakeTableData[rowIdx, colIdx] = string.IsNullOrEmpty(current) ? txt.Content : current + "\n" + txt.Content;
            }
        }

        // 检测合并单元格（通过缺失的网格线来判断）
        List<(int Row1, int Col1, int Row2, int Col2)> mergedRanges = [];
        // Segments are indexed by their Y (horizontal) or X (vertical) rounded to an integer. A
        // boundary later finds its segments only when its own position rounds to the same key.
        Dictionary<int, List<(double L, double R)>> hMap = [];
        Dictionary<int, List<(double B, double T)>> vMap = [];

        foreach ((double XMin, double XMax, double Y) in hLines)
        {
            int yKey = (int)Math.Round(Y);
            if (!hMap.ContainsKey(yKey))
            {
                hMap[yKey] = [];
            }

            hMap[yKey].Add((XMin, XMax));
        }

        foreach ((double YMin, double YMax, double X) in vLines)
        {
            int xKey = (int)Math.Round(X);
            if (!vMap.ContainsKey(xKey))
            {
                vMap[xKey] = [];
            }

            vMap[xKey].Add((YMin, YMax));
        }

        // 检测垂直方向的合并（上下两行之间缺失水平线）
        for (int r = 0; r <= totalRows; r++)
        {
            // Pass 1 goes over each row boundary. Columns whose span is covered by a horizontal
            // segment on that boundary are skipped. Each run of uncovered columns c … colEnd − 1
            // becomes a range over the two rows the boundary separates. At the top (r = 0) and
            // bottom (r = totalRows) boundaries the range is clamped to a single row.
            int yKey = (int)Math.Round(sortedRows[r]);
            if (!hMap.TryGetValue(yKey, out List<(double L, double R)>? segs))
            {
                continue;
            }

            int c = 0;
            while (c < totalCols)
            {
                int colEnd = c;
                // Here HorizontalSegmentCovers gets horizontal segments and the column's two
                // boundaries. It checks that a segment starts no more than 3 units right of the
                // left boundary and ends no more than 3 units left of the right one.
                while (colEnd < totalCols && HorizontalSegmentCovers(segs, sortedCols[colEnd], sortedCols[colEnd + 1]))
                {
                    colEnd++;
                }

                if (colEnd > c)
                {
                    c = colEnd;
                    continue;
                }

                // colEnd starts one past c because column c is already known to be uncovered.
                colEnd = c + 1;
                while (colEnd < totalCols && !HorizontalSegmentCovers(segs, sortedCols[colEnd], sortedCols[colEnd + 1]))
                {
                    colEnd++;
                }

                // Example: at boundary r = 2, with columns 1 and 2 uncovered and column 3 covered,
                // c = 1 and colEnd = 3, which gives the range (1, 1, 2, 2).
                mergedRanges.Add((Math.Max(0, r - 1), c, Math.Min(totalRows - 1, r), colEnd - 1));
                c = colEnd;
            }
        }

        // 检测水平方向的合并（左右两列之间缺失垂直线）
        for (int c = 0; c <= totalCols; c++)
        {
            // Pass 2 mirrors pass 1 for each column boundary, using vertical segments and row
            // spans. Rows are passed as (lower Y, upper Y) because sortedRows descends. An
            // uncovered run r … rowEnd − 1 becomes a range over the two columns the boundary
            // separates.
            int xKey = (int)Math.Round(sortedCols[c]);
            if (!vMap.TryGetValue(xKey, out List<(double B, double T)>? segs))
            {
                continue;
            }

            int r = 0;
            while (r < totalRows)
            {
                int rowEnd = r;
                while (rowEnd < totalRows && VerticalSegmentCovers(segs, sortedRows[rowEnd + 1], sortedRows[rowEnd]))
                {
                    rowEnd++;
                }

                if (rowEnd > r)
                {
                    r = rowEnd;
                    continue;
                }

                rowEnd = r + 1;
                while (rowEnd < totalRows && !VerticalSegmentCovers(segs, sortedRows[rowEnd + 1], sortedRows[rowEnd]))
                {
                    rowEnd++;
                }

                mergedRanges.Add((r, Math.Max(0, c - 1), rowEnd - 1, Math.Min(totalCols - 1, c)));
                r = rowEnd;
            }
        }

        // 去除重复的合并区域，并解决重叠冲突
        List<(int Row1, int Col1, int Row2, int Col2)> uniqueMerged = [];
        // Marks the cells claimed by accepted ranges. A range whose top-left cell is already
        // claimed is not grown. Instead, the most recently accepted range that overlaps it is
        // widened to the bounding box of both, and the grid is updated.
        bool[,] mergedGrid = new bool[totalRows, totalCols];

        foreach ((int Row1, int Col1, int Row2, int Col2) in mergedRanges)
        {
            int r1 = Row1;
            int c1 = Col1;
            int r2 = Row2;
            int c2 = Col2;

            if (mergedGrid[r1, c1])
            {
                // Check for overlaps with already accepted unique ranges
                for (int i = uniqueMerged.Count - 1; i >= 0; i--)
                {
                    (int Row1, int Col1, int Row2, int Col2) existing = uniqueMerged[i];
                    // Overlap test on inclusive bounds: the two rectangles share at least one
                    // cell.
                    if (existing.Row1 <= r2 && existing.Row2 >= r1 && existing.Col1 <= c2 && existing.Col2 >= c1)
                    {
                        // They overlap. Merge them into the accepted one
                        int minR1 = Math.Min(existing.Row1, r1);
                        int maxR2 = Math.Max(existing.Row2, r2);
                        int minC1 = Math.Min(existing.Col1, c1);
                        int maxC2 = Math.Max(existing.Col2, c2);

                        uniqueMerged[i] = (minR1, minC1, maxR2, maxC2);

                        // Update grid
                        for (int rr = minR1; rr <= maxR2; rr++)
                        {
                            for (int cc = minC1; cc <= maxC2; cc++)
                            {
                                mergedGrid[rr, cc] = true;
                            }
                        }

                        break;
                    }
                }

                // A range whose top-left cell is claimed never becomes a separate entry, even when
                // no accepted range overlaps it.
                continue;
            }

            // Grow the range while its bounding grid lines are missing
            while (c1 > 0 && !SegmentContainsRightLeft(vMap, c1, r1, r2, sortedCols, sortedRows))
            {
                // Before a range is accepted it grows left while no vertical segment at
                // sortedCols[c1] spans rows r1…r2. It then grows right, testing
                // sortedCols[c2 + 1]. Every loop stops at the table edge.
                c1--;
            }
            while (c2 + 1 < totalCols && !SegmentContainsRightLeft(vMap, c2 + 1, r1, r2, sortedCols, sortedRows))
            {
                c2++;
            }
            // Vertical growth uses SegmentContains on the boundary between the edge row and its
            // neighbour, over the already widened columns c1…c2.
            while (r1 > 0 && !SegmentContains(hMap, r1 - 1, c1, c2, sortedCols, sortedRows))
            {
                r1--;
            }
            while (r2 + 1 < totalRows && !SegmentContains(hMap, r2, c1, c2, sortedCols, sortedRows))
            {
                r2++;
            }

            // Accepted ranges can be single cells or one-row strips; both exporters drop
            // single-cell ranges.
            uniqueMerged.Add((r1, c1, r2, c2));
            for (int rr = r1; rr <= r2; rr++)
            {
                for (int cc = c1; cc <= c2; cc++)
                {
                    mergedGrid[rr, cc] = true;
                }
            }
        }

        // Apply merges to table data
        mergedRanges = uniqueMerged;
        foreach ((int Row1, int Col1, int Row2, int Col2) in mergedRanges)
        {
            int rStart = Row1;
            int cStart = Col1;
            int rEnd = Row2;
            int cEnd = Col2;

            // The top-left text is the seed. Each other non-empty cell that differs from the text
            // collected so far is appended after a newline, then every cell but the top-left is
            // cleared. Example: cells A, empty and B merge into A and B on two lines in the first
            // cell.
            string mergedString = fakeTableData[rStart, cStart];
            for (int rr = rStart; rr <= rEnd; rr++)
            {
                for (int cc = cStart; cc <= cEnd; cc++)
                {
                    if (fakeTableData[rr, cc] != mergedString && !string.IsNullOrEmpty(fakeTableData[rr, cc]))
                    {
                        mergedString = string.IsNullOrEmpty(mergedString) ? fakeTableData[rr, cc] : mergedString + "\n" + fakeTableData[rr, cc];
                    }
                }
            }
            fakeTableData[rStart, cStart] = mergedString;
            for (int rr = rStart; rr <= rEnd; rr++)
            {
                for (int cc = cStart; cc <= cEnd; cc++)
                {
                    if (rr != rStart || cc != cStart)
                    {
                        fakeTableData[rr, cc] = "";
                    }
                }
            }
        }

        // Build DataTable
        DataTable data = new();
        for (int c = 0; c < totalCols; c++)
        {
            _ = data.Columns.Add(DataExchangeManager.ColumnLabel(c));
        }
        for (int r = 0; r < totalRows; r++)
        {
            DataRow row = data.NewRow();
            for (int c = 0; c < totalCols; c++)
            {
                row[c] = fakeTableData[r, c];
            }
            data.Rows.Add(row);
        }

        editor.WriteMessage($"\n从假表格读取 {totalRows}行 × {totalCols}列，{mergedRanges.Count} 个合并区域。");
        // Merged ranges go out with the same row and column indices as the DataTable rows.
        DataExchangeManager.TableData wrapped = new() { Data = data };
        wrapped.MergedRanges.AddRange(mergedRanges);
        return wrapped;
    }

    /// <summary>
    /// Returns the midpoints of neighbouring values. Fewer than two values give an empty list.
    /// </summary>
    private static List<double> BuildCentersBetween(List<double> sortedValues)
    {
        List<double> centers = [];
        for (int i = 0; i < sortedValues.Count - 1; i++)
        {
            centers.Add((sortedValues[i] + sortedValues[i + 1]) / 2.0);
        }

        return centers;
    }

    /// <summary>
    /// Returns the index i of the interval between sorted[i] and sorted[i + 1] that holds value, or
    /// −1. Ascending intervals include their lower bound and descending ones their upper, so a text
    /// exactly on a row line falls into the row below it. Example: boundaries 100, 90, 80 give 0
    /// for 95, 1 for 90 and −1 for 75.
    /// </summary>
    private static int FindInterval(List<double> sorted, double value, bool ascending)
    {
        for (int i = 0; i < sorted.Count - 1; i++)
        {
            if (ascending)
            {
                if (value >= sorted[i] && value < sorted[i + 1])
                {
                    return i;
                }
            }
            else if (value <= sorted[i] && value > sorted[i + 1])
            {
                return i;
            }
        }

        return -1;
    }

    // Writes the already-loaded table to the chosen export target. Called once per export run, after
    // LoadFromSource has completed independently.
    private static void ExportToTarget(Document doc, DataExchangeManager.TableData result, string type)
    {
        // Target keys are the first items of DataExchangeMainDialog._targetTypes. CSV, clipboard
        // and both text layouts receive only the DataTable, so merged ranges are not passed to
        // them. Excel and native tables get the whole TableData.
        switch (type)
        {
            case "CSV":
                ExportCsv(doc.Editor, result.Data);
                return;
            case "Excel":
                ExportExcel(doc.Editor, result);
                return;
            case "CADTable":
                ExportCadTable(doc, result);
                return;
            case "Clipboard":
                ExportClipboard(doc.Editor, result.Data);
                return;
            case "FakeTable":
                ExportFakeTable(doc, result.Data);
                return;
            case "RowColText":
                ExportRowColText(doc.Editor, result.Data);
                return;
            default:
                doc.Editor.WriteMessage("\n未知导出目标: " + type);
                return;
        }
    }

    /// <summary>
    /// Writing the file is left to DataExchangeManager.WriteCsv; a cancelled save dialog writes
    /// nothing.
    /// </summary>
    private static void ExportCsv(Editor editor, DataTable data)
    {
        using SaveFileDialog dialog = new()
        {
            Filter = "CSV 文件|*.csv",
            FileName = "导出数据.csv"
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }
        DataExchangeManager.WriteCsv(dialog.FileName, data);
        editor.WriteMessage($"\n已导出 {data.Rows.Count - 1} 行到 CSV: {dialog.FileName}");
    }

    /// <summary>
    /// Copies the table into a ReoGrid worksheet held by a control that is never shown, styles it,
    /// applies the merged ranges that pass validation, and saves to the chosen .xlsx path. Row r of
    /// the DataTable becomes worksheet row r.
    /// </summary>
    private static void ExportExcel(Editor editor, DataExchangeManager.TableData result)
    {
        using SaveFileDialog dialog = new()
        {
            Filter = "Excel 文件|*.xlsx",
            FileName = "导出数据.xlsx"
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        DataTable data = result.Data;
        using ReoGridControl grid = new();
        Worksheet ws = grid.CurrentWorksheet;
        int rowCount = data.Rows.Count;
        int colCount = data.Columns.Count;

        // Row 0 is written by its own loop, guarded so that an empty table leaves it blank.
        for (int c = 0; c < colCount; c++)
        {
            ws[0, c] = rowCount > 0 ? data.Rows[0][c]?.ToString() ?? "" : "";
        }
        for (int r = 1; r < rowCount; r++)
        {
            for (int c = 0; c < colCount; c++)
            {
                ws[r, c] = data.Rows[r][c]?.ToString() ?? "";
            }
        }

        // RangePosition takes start row, start column, row count and column count, so this range
        // covers every written cell.
        RangePosition fullRange = new(0, 0, rowCount, colCount);
        ws.SetRangeStyles(fullRange, new WorksheetRangeStyle
        {
            Flag = PlainStyleFlag.FontName | PlainStyleFlag.FontSize | PlainStyleFlag.TextWrap
                | PlainStyleFlag.HorizontalAlign | PlainStyleFlag.VerticalAlign,
            FontName = "SimSun",
            FontSize = 10f,
            TextWrapMode = TextWrapMode.WordBreak,
            HAlign = ReoGridHorAlign.Center,
            VAlign = ReoGridVerAlign.Middle
        });
        ws.SetRangeBorders(fullRange, BorderPositions.All, new RangeBorderStyle
        {
            Color = unvell.ReoGrid.Graphics.SolidColor.Black,
            Style = BorderLineStyle.Solid
        });

        // Each column gets the widest measured text in SimSun 10, at least 40 pixels, plus 8
        // pixels. Example: texts measuring 35 and 62 pixels give a width of 70.
        using (Font font = new("SimSun", 10f))
        {
            for (int c = 0; c < colCount; c++)
            {
                float maxW = 40f;
                for (int r = 0; r < rowCount; r++)
                {
                    float w = TextRenderer.MeasureText(ws.GetCellData<string>(r, c) ?? "", font).Width;
                    if (w > maxW)
                    {
                        maxW = w;
                    }
                }
                ws.ColumnHeaders[c].Width = (ushort)(maxW + 8f);
            }
        }
        for (int r = 0; r < rowCount; r++)
        {
            ws.RowHeaders[r].Height = 20;
        }

        // Merges are checked before ReoGrid sees them. Corners are normalised so they can come in
        // either order. Out-of-bounds ranges and ranges overlapping an accepted one are counted as
        // skipped, and single cells are dropped without counting.
        int mergeSkipped = 0;
        List<(int R1, int C1, int R2, int C2)> validMerges = [];
        foreach ((int R1, int C1, int R2, int C2) in result.MergedRanges)
        {
            // 边界校验：跳过越界范围，避免 ReoGrid 抛异常中断整个保存
            int rr1 = Math.Min(R1, R2);
            int rr2 = Math.Max(R1, R2);
            int cc1 = Math.Min(C1, C2);
            int cc2 = Math.Max(C1, C2);
            if (rr1 < 0 || cc1 < 0 || rr2 >= rowCount || cc2 >= colCount)
            {
                mergeSkipped++;
                continue;
            }
            if (rr1 == rr2 && cc1 == cc2)
            {
                continue; // 单格范围跳过
            }

            // ReoGrid 会严格拒绝重叠合并；这里跳过与已接受区域重叠的范围
            bool overlap = false;
            foreach ((int R1, int C1, int R2, int C2) v in validMerges)
            {
                // Two inclusive rectangles are disjoint when one lies wholly above, below, left or
                // right of the other.
                if (rr1 > v.R2 || rr2 < v.R1 || cc1 > v.C2 || cc2 < v.C1)
                {
                    continue;
                }

                overlap = true;
                break;
            }
            if (overlap)
            {
                mergeSkipped++;
                continue;
            }

            validMerges.Add((rr1, cc1, rr2, cc2));
        }
        foreach ((int R1, int C1, int R2, int C2) in validMerges)
        {
            try
            {
                // RangePosition needs a size, so inclusive corners become counts: (1, 0, 2, 2)
                // merges 2 rows by 3 columns. An intersection error ReoGrid still raises is
                // counted, and the remaining merges go on.
                _ = ws.MergeRange(new RangePosition(R1, C1, R2 - R1 + 1, C2 - C1 + 1));
            }
            catch (RangeIntersectionException)
            {
                // 残余重叠：跳过冲突区域，保留其余合并结果
                mergeSkipped++;
            }
        }

        // A save error is reported in the command line and ends the export. The skip count is
        // reported only after a successful save.
        try
        {
            grid.Save(dialog.FileName);
        }
        catch (Exception ex)
        {
            editor.WriteMessage("\n❌ 保存 Excel 失败: " + ex.Message);
            return;
        }
        string skipMsg = mergeSkipped > 0
            ? $" ⚠️ 跳过 {mergeSkipped} 个冲突合并区域（疑似表格识别范围重叠）。"
            : "";
        editor.WriteMessage($"\n已导出 {data.Rows.Count} 行到 Excel: {dialog.FileName}{skipMsg}");
    }

    /// <summary>
    /// Creates a native table at a picked point with fixed cell sizes, fills every cell and applies
    /// the checked merges. All of this happens in one transaction, which is aborted on an AutoCAD
    /// runtime error so that no partial table is added.
    /// </summary>
    private static void ExportCadTable(Document doc, DataExchangeManager.TableData result)
    {
        DataTable data = result.Data;
        Editor editor = doc.Editor;
        PromptPointResult ptRes = editor.GetPoint(new PromptPointOptions("\n指定表格插入点"));
        if (ptRes.Status != PromptStatus.OK)
        {
            return;
        }

        int rows = data.Rows.Count;
        int cols = data.Columns.Count;
        // Empty tables, more than 64 columns or more than 32767 rows end the export with a message
        // before the transaction starts.
        if (rows <= 0 || cols <= 0)
        {
            editor.WriteMessage($"\n❌ 表格为空（行 {rows}, 列 {cols}），无法导出。检查表格识别结果。");
            return;
        }
        // CAD 表格列数上限 64，超出则提前返回。
        const int CadTableColumnLimit = 64;
        if (cols > CadTableColumnLimit)
        {
            editor.WriteMessage($"\n❌ CAD 表格列数上限 {CadTableColumnLimit}，当前识别出 {cols} 列（疑似表格识别异常）。请检查 Trim / 合并 / 行列聚类结果。");
            return;
        }
        if (rows > 32767)
        {
            editor.WriteMessage($"\n❌ CAD 表格行数上限 32767，当前 {rows} 行。");
            return;
        }

        // Same normalisation, bounds, single-cell and overlap rules as ExportExcel, but skipped
        // ranges are not counted.
        List<(int, int, int, int)> validMerges = [];
        foreach ((int R1, int C1, int R2, int C2) in result.MergedRanges)
        {
            int rr1 = Math.Min(R1, R2);
            int rr2 = Math.Max(R1, R2);
            int cc1 = Math.Min(C1, C2);
            int cc2 = Math.Max(C1, C2);
            if (rr1 < 0 || cc1 < 0 || rr2 >= rows || cc2 >= cols)
            {
                continue;
            }
            if (rr1 == rr2 && cc1 == cc2)
            {
                continue;
            }

            // 跳过与已接受区域重叠的 merge（与 Excel 导出同款守护）
            bool overlap = false;
            foreach ((int vr1, int vc1, int vr2, int vc2) in validMerges)
            {
                if (rr1 > vr2 || rr2 < vr1 || cc1 > vc2 || cc2 < vc1)
                {
                    continue;
                }

                overlap = true;
                break;
            }
            if (overlap)
            {
                continue;
            }

            validMerges.Add((rr1, cc1, rr2, cc2));
        }

        using (Transaction tr = doc.TransactionManager.StartTransaction())
        {
            try
            {
                BlockTableRecord modelSpace = OpenModelSpace(doc, tr);
                Table table = new();
                // SetSize must come before any column, row or cell is addressed by index.
                table.SetSize(rows, cols);
                table.Position = ptRes.Value;
                for (int c = 0; c < cols; c++)
                {
                    table.Columns[c].Width = CadTableColumnWidth;
                }
                for (int r = 0; r < rows; r++)
                {
                    table.Rows[r].Height = CadTableRowHeight;
                }

                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        string cellText = data.Rows[r][c]?.ToString() ?? "";
                        // CAD Cell.TextString 不接受换行 \n（真换行用 \P）；防 NUL / \r 字符让 eInvalidInput 抛出
                        cellText = cellText.Replace("\0", "").Replace("\r", "").Replace("\n", " ");
                        // Newlines become spaces, so multi-line text from merged or stacked cells
                        // ends up on one line.
                        table.Cells[r, c].TextString = cellText;
                    }
                }

                foreach ((int R1, int C1, int R2, int C2) in validMerges)
                {
                    // CellRange.Create takes the inclusive top row, left column, bottom row and
                    // right column, which matches the stored tuples directly.
                    table.MergeCells(CellRange.Create(table, R1, C1, R2, C2));
                }

                // The table is appended to model space and registered with the transaction only
                // after it has been filled and merged.
                _ = modelSpace.AppendEntity(table);
                tr.AddNewlyCreatedDBObject(table, true);
                tr.Commit();
            }
            catch (Autodesk.AutoCAD.Runtime.Exception cadEx)
            {
                // Aborting discards the table. The messages report the error status, the table
                // size and the merge count.
                tr.Abort();
                editor.WriteMessage($"\n❌ 导出 CAD 表格失败 ({cadEx.ErrorStatus}): {cadEx.Message}");
                editor.WriteMessage($"\n   表格大小 {rows}×{cols}，合并 {result.MergedRanges.Count} 区域。");
                editor.WriteMessage("\n   常见原因: ①列数>64（CAD 硬限制）②单元格文本含非法字符 ③合并区域越界");
                return;
            }
        }
        editor.WriteMessage($"\n已创建 CAD 表格 ({data.Rows.Count}行 × {data.Columns.Count}列，{result.MergedRanges.Count} 合并区域)。");
    }

    /// <summary>
    /// Writes one tab-separated line per DataTable row, row 0 included. Merged ranges are not
    /// carried.
    /// </summary>
    private static void ExportClipboard(Editor editor, DataTable data)
    {
        int cols = data.Columns.Count;
        StringBuilder sb = new();
        foreach (DataRow row in data.Rows)
        {
            string[] cells = new string[cols];
            for (int c = 0; c < cols; c++)
            {
                cells[c] = row[c]?.ToString() ?? "";
            }
            _ = sb.AppendLine(string.Join("\t", cells));
        }
        Clipboard.SetText(sb.ToString());
        editor.WriteMessage($"\n已复制 {data.Rows.Count} 行到剪贴板。");
    }

    /// <summary>
    /// Draws a table as lines plus MText. Row heights are estimated from text length, horizontal
    /// lines are drawn top to bottom, vertical lines span the full height, and each cell's text is
    /// centred in its cell.
    /// </summary>
    private static void ExportFakeTable(Document doc, DataTable data)
    {
        Editor editor = doc.Editor;
        PromptDistanceOptions htOpts = new("\n文字高度 <2.5>: ")
        {
            DefaultValue = 2.5
        };
        htOpts.AllowZero = false;
        htOpts.AllowNegative = false;
        PromptDoubleResult htRes = editor.GetDistance(htOpts);
        // Any status other than OK falls back to a text height of 2.5. Only the point prompt can
        // end the export.
        double textH = htRes.Status == PromptStatus.OK ? htRes.Value : 2.5;

        PromptPointResult ptRes = editor.GetPoint(new PromptPointOptions("\n指定假表格左上角"));
        if (ptRes.Status != PromptStatus.OK)
        {
            return;
        }

        int rowCount = data.Rows.Count;
        int colCount = data.Columns.Count;
        double colWidth = textH * 10.0;
        double rowHeightBase = textH * 0.6;

        // A column is 10 text heights wide and a character is taken as 0.6 of a text height, so
        // one line holds colWidth / rowHeightBase characters. Example with textH 2.5: colWidth is
        // 25, giving 16 characters per line. A 40-character cell needs 1 + 40 / 16 = 3 lines, so 3
        // × 2.5 × 1.5 = 11.25 units, while an empty row still gets 3.75.
        int maxCharsPerLine = Math.Max(1, (int)(colWidth / rowHeightBase));
        double[] rowHeights = new double[rowCount];
        for (int r = 0; r < rowCount; r++)
        {
            double maxH = 0;
            for (int c = 0; c < colCount; c++)
            {
                string text = data.Rows[r][c]?.ToString() ?? "";
                double h = Math.Max(1, 1 + text.Length / maxCharsPerLine) * textH * FakeTableHeaderHeight;
                if (h > maxH)
                {
                    maxH = h;
                }
            }
            rowHeights[r] = maxH;
        }

        double xOrigin = ptRes.Value.X;
        double yOrigin = ptRes.Value.Y;
        double tableWidth = colCount * colWidth;
        double currY = yOrigin;

#pragma warning disable IDISP001
        using Transaction tr = doc.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(doc, tr);

        // Draws rowCount + 1 horizontal lines. After the loop, currY is the bottom edge, which the
        // vertical lines then reach down to.
        for (int r = 0; r <= rowCount; r++)
        {
            CreateLine(tr, modelSpace, xOrigin, currY, xOrigin + tableWidth, currY);
            if (r < rowCount)
            {
                currY -= rowHeights[r];
            }
        }

        double currX = xOrigin;
        for (int c = 0; c <= colCount; c++)
        {
            CreateLine(tr, modelSpace, currX, yOrigin, currX, currY);
            currX += colWidth;
        }

        currY = yOrigin;
        for (int r = 0; r < rowCount; r++)
        {
            double rH = rowHeights[r];
            currX = xOrigin;
            for (int c = 0; c < colCount; c++)
            {
                string text = data.Rows[r][c]?.ToString() ?? "";
                // Full-width commas are replaced with an ASCII comma followed by a space.
                if (text.Contains("，"))
                {
                    text = text.Replace("，", ", ");
                }
                // Setting the MText width to the column width keeps the text within the cell
                // width. The middle-centre attachment puts the text's centre on the cell centre.
                MText mtxt = new()
                {
                    Contents = text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}"),
                    TextHeight = textH,
                    Location = new Point3d(currX + (colWidth * 0.5), currY - (rH * 0.5), 0),
                    Width = colWidth,
                    Attachment = AttachmentPoint.MiddleCenter
                };
                _ = modelSpace.AppendEntity(mtxt);
                tr.AddNewlyCreatedDBObject(mtxt, true);
                currX += colWidth;
            }
            currY -= rH;
        }

        tr.Commit();
        editor.WriteMessage($"\n已创建假表格 ({rowCount}行 × {colCount}列)。");
    }

    /// <summary>
    /// Writes the table as MText only, with no lines, in one of four layouts chosen in a small
    /// dialog: one paragraph, one line per row, one block per column, or one text per cell.
    /// </summary>
    private static void ExportRowColText(Editor editor, DataTable data)
    {
        PromptDistanceOptions htOpts = new("\n文字高度 <2.5>: ")
        {
            DefaultValue = 2.5
        };
        htOpts.AllowZero = false;
        htOpts.AllowNegative = false;
        PromptDoubleResult htRes = editor.GetDistance(htOpts);
        double textH = htRes.Status == PromptStatus.OK ? htRes.Value : 2.5;

        PromptPointResult ptRes = editor.GetPoint(new PromptPointOptions("\n指定文字插入点"));
        if (ptRes.Status != PromptStatus.OK)
        {
            return;
        }

        // The option form is built in code, and its result is read before any entity is created,
        // so cancelling it leaves the drawing unchanged.
        using Form modeForm = new() { Text = "行列文字 — 合并选项", Width = 380, Height = 230, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MaximizeBox = false, MinimizeBox = false };
        DialogStyle.Prepare(modeForm);
        CheckBox chkRow = new() { Text = "按行合并（行内各列加英文逗号）", Location = new Point(20, 20), Width = 330, AutoSize = true };
        CheckBox chkCol = new() { Text = "按列合并（列内各行加英文逗号）", Location = new Point(20, 52), Width = 330, AutoSize = true };
        Label labelHint = new() { Text = "两项同时勾选则合并为一整段文字", Location = new Point(25, 84), AutoSize = true, ForeColor = Color.Gray };
        Button btnOk = new() { Text = "确定", Location = new Point(105, 120), DialogResult = DialogResult.OK, Width = 75, Height = 28 };
        Button btnCancel = new() { Text = "取消", Location = new Point(200, 120), DialogResult = DialogResult.Cancel, Width = 75, Height = 28 };
        modeForm.Controls.AddRange([chkRow, chkCol, labelHint, btnOk, btnCancel]);
        modeForm.AcceptButton = btnOk;
        modeForm.CancelButton = btnCancel;
        DialogStyle.ScaleToDpi(modeForm, 0f);
        if (modeForm.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        bool joinRow = chkRow.Checked;
        bool joinCol = chkCol.Checked;

        // 行高根据文字长度估算
        int colCount = data.Columns.Count;
        int rowCount = data.Rows.Count;
        double xOrigin = ptRes.Value.X;
        double yOrigin = ptRes.Value.Y;
        double colWidth = textH * 10.0;
        double rowHeightBase = textH * 0.6;
        int maxCharsPerLine = Math.Max(1, (int)(colWidth / rowHeightBase));
        // rowHeight, one line of text, is the fixed step of the per-row layout. rowHeights,
        // estimated as in ExportFakeTable, is used only by the grid layout.
        double rowHeight = textH * FakeTableHeaderHeight;
        double[] rowHeights = new double[rowCount];
        for (int r = 0; r < rowCount; r++)
        {
            double maxH = 0;
            for (int c = 0; c < colCount; c++)
            {
                string cellText = data.Rows[r][c]?.ToString() ?? "";
                double cellH = Math.Max(1, 1 + cellText.Length / maxCharsPerLine) * textH * FakeTableHeaderHeight;
                if (cellH > maxH)
                {
                    maxH = cellH;
                }
            }
            rowHeights[r] = maxH;
        }

        using Transaction tr = editor.Document.TransactionManager.StartTransaction();
        BlockTableRecord modelSpace = OpenModelSpace(editor.Document, tr);

        // Local helper that adds one MText to model space in the shared transaction. Without a
        // width, no width is set and the text is anchored at its top-left corner; with a width, it
        // is centred on the given point.
        void AddMText(string text, double x, double y, double? width, bool center)
        {
            MText mt = new() { Contents = text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}"), TextHeight = textH, Location = new Point3d(x, y, 0) };
            if (width.HasValue)
            {
                mt.Width = width.Value;
            }

            mt.Attachment = center ? AttachmentPoint.MiddleCenter : AttachmentPoint.TopLeft;
            _ = modelSpace.AppendEntity(mt);
            tr.AddNewlyCreatedDBObject(mt, true);
        }

        // Whole-table paragraph: every cell of row 0 is written, empty ones included, while later
        // rows add only non-empty cells, each preceded by a comma and a space. Example: row 0 with
        // A and B, then rows (1, empty) and (2, 3), give A, B, 1, 2, 3.
        if (joinRow && joinCol)
        {
            // 整体合并：所有非空文字用 ", " 连为一整段
            StringBuilder sb = new();
            for (int c = 0; c < colCount; c++)
            {
                if (c > 0)
                {
                    _ = sb.Append(", ");
                }
                _ = sb.Append(data.Rows[0][c]?.ToString() ?? "");
            }
            for (int r = 1; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    string text = data.Rows[r][c]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(text))
                    {
                        _ = sb.Append(", ");
                        _ = sb.Append(text);
                    }
                }
            }

            AddMText(sb.ToString(), xOrigin, yOrigin, null, false);
            editor.WriteMessage("\n[写入成功] 行列文字（整段合并）");
        }
        else if (joinRow)
        {
            // 按行合并：每行各列用 ", " 连接，垂直排列
            double currY = yOrigin;
            // One line per row at a fixed rowHeight spacing. Empty cells still contribute their
            // separators.
            for (int r = 0; r < rowCount; r++)
            {
                StringBuilder sb = new();
                for (int c = 0; c < colCount; c++)
                {
                    if (c > 0)
                    {
                        _ = sb.Append(", ");
                    }

                    _ = sb.Append(data.Rows[r][c]?.ToString() ?? "");
                }
                AddMText(sb.ToString(), xOrigin, currY, null, false);
                currY -= (r == 0 ? rowHeight : rowHeight); // 行间距 = rowHeight
            }
            editor.WriteMessage("\n[写入成功] 行列文字（按行合并）");
        }
        else if (joinCol)
        {
            // 按列合并：每列各行用 ", " 连接，水平排列
            for (int c = 0; c < colCount; c++)
            {
                // Column blocks start at the same Y and are placed 12 text heights apart. Within a
                // block, row 0 is always the first item and empty cells below it are skipped.
                StringBuilder sb = new(data.Rows[0][c]?.ToString() ?? "");
                for (int r = 1; r < rowCount; r++)
                {
                    string text = data.Rows[r][c]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(text))
                    {
                        _ = sb.Append(", ");
                        _ = sb.Append(text);
                    }
                }

                AddMText(sb.ToString(), xOrigin + (c * textH * 12.0), yOrigin, null, false);
            }
            editor.WriteMessage("\n[写入成功] 行列文字（按列合并）");
        }
        else
        {
            // 网格对齐：逐格写入，第一行起到最后一行，按行高和列宽定位
            double currY = yOrigin;
            // Grid layout uses the same cell geometry as ExportFakeTable without the lines. Each
            // text is centred with the column width set.
            for (int r = 0; r < rowCount; r++)
            {
                double currX = xOrigin;
                double rowH = rowHeights[r];
                for (int c = 0; c < colCount; c++)
                {
                    AddMText(data.Rows[r][c]?.ToString() ?? "", currX + (colWidth * 0.5), currY - (rowH * 0.5), colWidth, true);
                    currX += colWidth;
                }
                currY -= rowH;
            }
            editor.WriteMessage("\n[写入成功] 行列文字（网格对齐）");
        }

        tr.Commit();
    }

    private static IEnumerable<string> GetColumnNames(DataTable data)
    {
        return from System.Data.DataColumn column in data.Columns select column.ColumnName;
    }

    /// <summary>
    /// Model space is opened for write because callers append entities; the block table itself is
    /// only read.
    /// </summary>
    private static BlockTableRecord OpenModelSpace(Document doc, Transaction transaction)
    {
        BlockTable blockTable = (BlockTable)transaction.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
        return (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
    }

    /// <summary>
    /// Adds a line at Z = 0 to model space and registers it with the caller's transaction, which
    /// the caller must still commit.
    /// </summary>
    private static void CreateLine(Transaction transaction, BlockTableRecord modelSpace, double x1, double y1, double x2, double y2)
    {
        Line line = new(new Point3d(x1, y1, 0.0), new Point3d(x2, y2, 0.0));
        _ = modelSpace.AppendEntity(line);
        transaction.AddNewlyCreatedDBObject(line, true);
    }

    private static void CreateText(Transaction transaction, BlockTableRecord modelSpace, string text, double x, double y, double height)
    {
        DBText dbText = new()
        {
            TextString = text,
            Position = new Point3d(x, y, 0.0),
            Height = height
        };
        _ = modelSpace.AppendEntity(dbText);
        transaction.AddNewlyCreatedDBObject(dbText, true);
    }

    /// <summary>
    /// Removes MText formatting from native table cell text. \P becomes a newline and a doubled
    /// backslash becomes a single one, and braces are dropped. A backslash followed by a character
    /// from MTextFormatCodes starts a code that is skipped up to and including the next semicolon.
    /// Everything else is kept, including a backslash before any other letter. Example:
    /// {\fArial;Hello}\PWorld gives Hello and World on two lines.
    /// </summary>
    private static string? StripMText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        StringBuilder sb = new();
        bool skipFormat = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // MText 换行
            if (c == '\\' && i + 1 < text.Length)
            {
                if (text[i + 1] == '\\' || text[i + 1] == 'P')
                {
                    _ = sb.Append(text[i + 1] == 'P' ? '\n' : '\\');
                    i++;
                    continue;
                }
            }

            if (c == '{' || c == '}')
            {
                continue; // MText 格式括号
            }

            if (c == '\\')
            {
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                // At the last character, next is '\0', which is not in MTextFormatCodes, so a
                // trailing backslash is kept.
                if (MTextFormatCodes.IndexOf(next) >= 0)
                {
                    skipFormat = true;
                    continue;
                }
            }

            // The semicolon that ends a skipped code is dropped as well, and the text after it is
            // kept again.
            if (skipFormat && c == ';')
            {
                skipFormat = false;
                continue;
            }

            if (!skipFormat)
            {
                _ = sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns true when any segment starts no more than 3 units past start and ends no more than 3
    /// units short of the second bound, i.e. it covers that span within a 3-unit allowance.
    /// LoadFromFakeTable passes horizontal segments and a column's two boundaries.
    /// </summary>
    internal static bool HorizontalSegmentCovers(List<(double L, double R)> segs, double start, double end)
    {
        return segs.Any(s => s.L <= start + 3.0 && s.R >= end - 3.0);
    }

    /// <summary>
    /// Same test as HorizontalSegmentCovers, used with vertical segments and a row span given as lower
    /// Y, then upper Y.
    /// </summary>
    internal static bool VerticalSegmentCovers(List<(double B, double T)> segs, double start, double end)
    {
        return segs.Any(s => s.B <= start + 3.0 && s.T >= end - 3.0);
    }

    /// <summary>
    /// Looks up the horizontal segments on the boundary bY[rowIndex + 1], the line under row
    /// rowIndex. It tests whether one reaches from bX[cL] to bX[cR + 1] within 3 units. No segment
    /// at that rounded Y counts as no line.
    /// </summary>
    internal static bool SegmentContains(Dictionary<int, List<(double L, double R)>> hD, int rowIndex, int cL, int cR, List<double> bX, List<double> bY)
    {
        int yKey = (int)Math.Round(bY[rowIndex + 1]);
        return hD.TryGetValue(yKey, out List<(double L, double R)>? segs)
            && segs.Any(l => l.L <= bX[cL] + 3.0 && l.R >= bX[cR + 1] - 3.0);
    }

    /// <summary>
    /// Looks up the vertical segments at bX[columnIndex]. It tests whether one has its lower end no
    /// higher than bY[rT] + 3 and its upper end no lower than bY[rB + 1] − 3. No segment at that
    /// rounded X counts as no line.
    /// </summary>
    internal static bool SegmentContainsRightLeft(Dictionary<int, List<(double B, double T)>> vD, int columnIndex, int rT, int rB, List<double> bX, List<double> bY)
    {
        int xKey = (int)Math.Round(bX[columnIndex]);
        return vD.TryGetValue(xKey, out List<(double B, double T)>? segs)
            && segs.Any(l => l.B <= bY[rT] + 3.0 && l.T >= bY[rB + 1] - 3.0);
    }

    // Main dialog -- pick data source (left) and export target (right).
    private class DataExchangeMainDialog : ToolboxDialog
    {
        /// <summary>
        /// The keys must match the cases in LoadFromSource, and the second item is the shown label.
        /// The source list offers PickText where the target list offers RowColText.
        /// </summary>
        private static readonly (string, string)[] _sourceTypes =
        [
            ("CADTable", "CAD原生表格"),
            ("Excel", "Excel文件"),
            ("CSV", "CSV文件"),
            ("FakeTable", "文字直线型表格"),
            ("Clipboard", "剪贴板"),
            ("PickText", "行列文字")
        ];

        private static readonly (string, string)[] _targetTypes =
        [
            ("CADTable", "CAD原生表格"),
            ("Excel", "Excel文件"),
            ("CSV", "CSV文件"),
            ("FakeTable", "文字直线型表格"),
            ("Clipboard", "剪贴板"),
            ("RowColText", "行列文字")
        ];

        /// <summary>
        /// BuildGroup checks the first radio button before attaching its handler, so no change
        /// event fires at start and these defaults must equal the first keys.
        /// </summary>
        public string SelectedSourceKey { get; private set; } = _sourceTypes[0].Item1;
        public string SelectedTargetKey { get; private set; } = _targetTypes[0].Item1;

        public DataExchangeMainDialog()
        {
            Text = "数据导入导出";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(440, 380);

            TableLayoutPanel rootLayout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(8)
            };
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 90f));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45f));

            Panel sourceGroup = BuildGroup("数据源", _sourceTypes, true, key =>
            {
                SelectedSourceKey = key;
            });
            Panel targetGroup = BuildGroup("导出格式", _targetTypes, true, key =>
            {
                SelectedTargetKey = key;
            });

            Panel buttonPanel = new() { Dock = DockStyle.Fill };
            Button okButton = new()
            {
                Text = "确定",
                DialogResult = DialogResult.OK,
                Size = new Size(90, 30)
            };
            Button cancelButton = new()
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Size = new Size(90, 30)
            };
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Controls.Add(cancelButton);
            // The two buttons sit at absolute locations, so they are re-centred 20 pixels apart
            // whenever layout resizes the panel.
            buttonPanel.SizeChanged += (_, _) =>
            {
                int totalW = okButton.Width + cancelButton.Width + 20;
                int startX = (buttonPanel.Width - totalW) / 2;
                okButton.Location = new Point(startX, 8);
                cancelButton.Location = new Point(startX + okButton.Width + 20, 8);
            };

            rootLayout.Controls.Add(sourceGroup, 0, 0);
            rootLayout.Controls.Add(targetGroup, 1, 0);
            rootLayout.Controls.Add(buttonPanel, 0, 1);
            // The button panel spans both columns of the bottom row.
            rootLayout.SetColumnSpan(buttonPanel, 2);

            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.Add(rootLayout);
        }

        /// <summary>
        /// Builds a titled, framed panel with one radio button per (key, label) pair in a top-down
        /// scrolling list. onChange receives the key of whichever button becomes checked. All
        /// buttons share one container, so each group holds exactly one choice.
        /// </summary>
        private static Panel BuildGroup(string title, (string, string)[] items, bool firstChecked, Action<string> onChange)
        {
            Panel outer = new() { Dock = DockStyle.Fill, Padding = new Padding(4) };
            Label label = new()
            {
                Text = title,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = DialogStyle.DialogMetrics.For(outer).Dp(24),
                Font = DialogStyle.UiFontBold
            };
            FlowLayoutPanel flow = new()
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(16, 0, 0, 0)
            };
            // Row pitch is twice the height of a measured character in the panel font, with a
            // quarter of that pitch as the top and bottom margins.
            int spacing = TextRenderer.MeasureText("X", outer.Font).Height * 2;
            RadioButton? first = null;
            foreach ((string key, string text) in items)
            {
                RadioButton radio = new()
                {
                    Text = text,
                    Tag = key,
                    AutoSize = true,
                    Height = spacing,
                    Margin = new Padding(2, spacing / 4, 2, spacing / 4)
                };
                if (first is null)
                {
                    radio.Checked = firstChecked;
                    first = radio;
                }
                radio.CheckedChanged += (_, _) =>
                {
                    if (radio.Checked)
                    {
                        onChange(key);
                    }
                };
                flow.Controls.Add(radio);
            }
            // Draws a 1-pixel grey frame just inside the panel's client area.
            outer.Paint += (sender, e) =>
            {
                Rectangle rect = outer.ClientRectangle;
                rect.Inflate(-1, -1);
                e.Graphics.DrawRectangle(Pens.Gray, rect);
            };
            // flow is added before label. Docking lays out the last-added control first, so the
            // top-docked label takes the top strip and flow fills the rest.
            outer.Controls.Add(flow);
            outer.Controls.Add(label);
            return outer;
        }
    }

    /// <summary>
    /// Read-only preview of an imported table.
    /// </summary>
    private class DataPreviewDialog : ToolboxDialog
    {
        public DataPreviewDialog(DataTable data)
        {
            Text = $"数据预览 - {data.Rows.Count} 行";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            DialogStyle.DialogMetrics m = DialogStyle.Prepare(this);
            ClientSize = new Size(m.Dp(750), m.Dp(470));
            AdvancedDataGridView grid = new()
            {
                DataSource = new System.Windows.Forms.BindingSource { DataSource = data },
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                FilterAndSortEnabled = true
            };
            Button closeBtn = new() { Text = "关闭", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom, Height = m.Dp(35) };
            CancelButton = closeBtn;
            Controls.Add(grid);
            Controls.Add(closeBtn);
        }
    }
}
