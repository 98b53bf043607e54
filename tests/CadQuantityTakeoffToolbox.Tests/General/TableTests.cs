// The General module's table jobs on the small drawing: data exchange (a table out to .xlsx and back
// in as a new table), the table editor (.xlsx open and save as), table text centring, collinear
// line joining.
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    /// <summary>
    /// Dialogs are answered by Ui handlers registered before Job.Run. Each On handles one
    /// appearance of its window title, in the order registered.
    /// </summary>
    public class TableTests
    {
        [Fact]
        public void DataExchangeTakesATableOutToXlsxAndBackInAsATable()
        {
            var doc = Job.OpenSample();
            // The export writes this file and the import reads the same file back.
            var xlsx = Path.Combine(Job.TempDir(), "表.xlsx");
            // The two 数据导入导出 handlers differ. The first sends the CAD table out to Excel, and the
            // save dialog gets the path; the second brings Excel in as a CAD table, and the open
            // dialog gets the same path.
            using var ui = new Ui()
                .On("数据导入导出", f => Choose(f, "CAD原生表格", "Excel文件"))
                .On("Save As", f => Ui.File(f, xlsx))
                .On("数据导入导出", f => Choose(f, "Excel文件", "CAD原生表格"))
                .On("选择 Excel 文件", f => Ui.File(f, xlsx));
            // 20C answers the prompt for the table to export.
            Job.Run("SJDRYDC", "20C");
            Assert.True(File.Exists(xlsx));
            // The second run answers the insertion point for the imported table.
            var output = Job.Run("SJDRYDC", "20000,0");
            Assert.Contains("从 Excel 读取 3 行，1 个合并区域", output);
            var table = ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).OfType<Table>().Last();
            // Each row's non-empty cells are joined, so the merged header cell gives its text
            // once.
            Assert.Equal("构件 数量 | 墙 2 段 | 柱 1 个", string.Join(" | ", Enumerable.Range(0, table.Rows.Count)
                .Select(r => string.Join(" ", Enumerable.Range(0, table.Columns.Count).Select(c => table.Cells[r, c].TextString).Where(t => t.Length > 0)))));
            var merged = default(CellRange);
            // Cell (0,2) lies inside the merged range, which covers row 0, columns 1 to 2, so the
            // header 数量 still spans two columns after the round trip.
            Assert.True(table.IsMergedCell(0, 2, ref merged));
            Assert.Equal((0, 1, 0, 2), (merged.TopRow, merged.LeftColumn, merged.BottomRow, merged.RightColumn));
        }

        [Fact]
        public void DataExchangeReadsATableOfLinesWhoseRowLineIsDrawnInTwoPiecesAsOneRowLine()
        {
            // two rows, three columns; the middle row line is drawn per cell, its right piece 0.3 higher
            Support.Cad.Open("LINE start=0,1000,0 end=3000,1000,0\nLINE start=0,500,0 end=2000,500,0\nLINE start=2000,500.3,0 end=3000,500.3,0\n" +
                "LINE start=0,0,0 end=3000,0,0\nLINE start=0,0,0 end=0,1000,0\nLINE start=1000,0,0 end=1000,1000,0\nLINE start=2000,0,0 end=2000,1000,0\n" +
                "LINE start=3000,0,0 end=3000,1000,0\nTEXT position=100,700,0 height=100 text=构件\nTEXT position=1100,700,0 height=100 text=数量\n" +
                "TEXT position=2100,700,0 height=100 text=单位\nTEXT position=100,200,0 height=100 text=墙\nTEXT position=1100,200,0 height=100 text=2\n" +
                "TEXT position=2100,200,0 height=100 text=段\n");
            using var ui = new Ui().On("数据导入导出", f => Choose(f, "文字直线型表格", "CAD原生表格"));
            // "all" answers the selection and 20000,0 the insertion point. The piece 0.3 higher
            // must count as the same row line, which gives 2 × 3 cells.
            Assert.Contains("从假表格读取 2行 × 3列，0 个合并区域", Job.Run("SJDRYDC", "all", "20000,0"));
        }

        [Fact]
        public void ClipboardHtmlTableKeepsTheCellsBesideARowSpanInTheirColumns()
        {
            var table = DataExchangeManager.ParseHtmlTable("<table><tr><td rowspan=\"2\">墙</td><td>长</td><td>4</td></tr><tr><td>高</td><td>3</td></tr></table>");
            // The rowspan text 墙 is repeated in the second row, so 高 and 3 stay in columns 1 and 2
            // instead of shifting left.
            Assert.Equal("墙 长 4 | 墙 高 3", string.Join(" | ", table.Data.Rows.Cast<System.Data.DataRow>().Select(r => string.Join(" ", r.ItemArray))));
            // The rowspan cell becomes the only merged range, covering rows 0 to 1 of column 0.
            Assert.Equal((0, 0, 1, 0), table.MergedRanges.Single());
        }

        // the two radio groups repeat their labels: the source is the first group, the format the second
        private static void Choose(System.Windows.Forms.Form f, string source, string target)
        {
            var radios = Ui.All(f).OfType<System.Windows.Forms.RadioButton>().ToList();
            radios.Where(r => r.Text == source).First().Checked = true;
            radios.Where(r => r.Text == target).Last().Checked = true;
            // Both choices are made before 确定 confirms the dialog.
            Ui.Click(f, "确定");
        }

        [Fact]
        public void TableEditorOpensAnXlsxAndSavesItAsAnotherKeepingTheMergedRange()
        {
            Job.OpenSample();
            var dir = Job.TempDir();
            var source = Path.Combine(dir, "a.xlsx");
            // The source workbook is built with ReoGrid directly, outside the command.
            var grid = new unvell.ReoGrid.ReoGridControl();
            var sheet = grid.CurrentWorksheet;
            sheet["A1"] = "构件"; sheet["B1"] = "数量"; sheet["A2"] = "墙"; sheet["B2"] = "2"; sheet["C2"] = "段";
            // RangePosition takes row, column, row count and column count, so the cells B1:C1 are
            // merged: the cells of 数量.
            sheet.MergeRange(new unvell.ReoGrid.RangePosition(0, 1, 1, 2));
            grid.Save(source);
            var copy = Path.Combine(dir, "b.xlsx");
            // The editor window appears twice: first to open the source, then to save it as the
            // copy.
            using var ui = new Ui()
                .On("表格编辑", f => Ui.Click(f, "打开"))
                .On("Open", f => Ui.File(f, source))
                .On("表格编辑", f => Ui.Click(f, "另存"))
                .On("Save As", f => Ui.File(f, copy));
            Job.Run("BGBJ");
            // The test polls for the copy, for up to 50 pumps of 100, before closing the editor.
            for (int i = 0; i < 50 && !File.Exists(copy); i++) Job.Pump(100);
            Job.Window("表格编辑").Close();
            var back = new unvell.ReoGrid.ReoGridControl();
            back.Load(copy);
            var s = back.CurrentWorksheet;
            // Values are compared as strings, and a missing cell gives null instead of throwing.
            Assert.Equal(new object[] { "构件", "数量", "墙", "2", "段" }, new[] { "A1", "B1", "A2", "B2", "C2" }.Select(a => s[a]?.ToString()));
            Assert.True(s.Cells[0, 1].IsMergedCell);
            // The merged range still starts at B1 and spans two columns in the saved copy.
            Assert.Equal(2, s.Cells[0, 1].GetColspan());
        }

        [Fact]
        public void TextCentringPutsEachTextInTheMiddleOfItsCell()
        {
            // a table of lines with two cells of 1000 × 400, a text in each, and a text outside it
            var doc = Support.Cad.Open("LINE start=0,0,0 end=2000,0,0\nLINE start=0,400,0 end=2000,400,0\nLINE start=0,0,0 end=0,400,0\n" +
                "LINE start=1000,0,0 end=1000,400,0\nLINE start=2000,0,0 end=2000,400,0\nTEXT handle=310 position=100,150,0 height=100 text=墙\n" +
                "TEXT handle=311 position=1100,150,0 height=100 text=2\nTEXT handle=312 position=100,-500,0 height=100 text=注\n");
            Job.Run("BGWZJZ", "all");
            var texts = new[] { "310", "311", "312" }.Select(h => (DBText)Job.Get(doc, h)).ToArray();
            // Each 1000 × 400 cell has its middle 500 in from its left edge at y 200, which gives
            // (500,200) and (1500,200).
            Assert.Equal(new[] { "500,200", "1500,200" }, texts.Take(2).Select(t => $"{t.AlignmentPoint.X},{t.AlignmentPoint.Y}"));
            Assert.Equal(AttachmentPoint.MiddleCenter, texts[0].Justify);
            // Text 312 lies below the table and keeps its base-left justification.
            Assert.Equal(AttachmentPoint.BaseLeft, texts[2].Justify);
        }

        [Fact]
        public void LineJoiningMergesCollinearTouchingLinesIntoOne()
        {
            var doc = Job.OpenSample();
            // 209 and 20A answer the selection and 0.01 answers the next prompt.
            var output = Job.Run("ZXPJ", "209 20A", "0.01");
            Assert.Contains("合并 1 组（2 段 → 1 根长线）", output);
            var lines = ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).OfType<Line>().Where(l => l.StartPoint.X >= 5000).ToList();
            Assert.Equal("5000,0,0 7000,0,0", string.Join(" ", lines.Select(l => $"{l.StartPoint.X},{l.StartPoint.Y},{l.StartPoint.Z} {l.EndPoint.X},{l.EndPoint.Y},{l.EndPoint.Z}")));
        }
    }
}
