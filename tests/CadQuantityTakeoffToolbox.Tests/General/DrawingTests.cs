// The General module's drawing jobs: batch PDF import, batch DWG merge, the drawing GUID (one and a
// batch of files), coordinate labels that follow their point.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    public class DrawingTests
    {
        /// <summary>
        /// Lists the current space as text with coordinates to at most two decimals and other
        /// entity types by class name, so tests can compare whole drawings as string arrays.
        /// </summary>
        private static string[] Entities(Autodesk.AutoCAD.ApplicationServices.Document doc) =>
            ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).Select(o => o switch
                {
                    Line l => $"LINE {l.StartPoint.X:0.##},{l.StartPoint.Y:0.##} {l.EndPoint.X:0.##},{l.EndPoint.Y:0.##}",
                    Polyline p => "PLINE " + string.Join(" ", Enumerable.Range(0, p.NumberOfVertices).Select(i => $"{p.GetPoint2dAt(i).X:0.##},{p.GetPoint2dAt(i).Y:0.##}")),
                    Circle c => $"CIRCLE {c.Center.X:0.##},{c.Center.Y:0.##} {c.Radius:0.##}",
                    _ => o.GetType().Name
                }).ToArray();

        /// <summary>A two-page PDF: a 2×1 inch rectangle with a diagonal, then a three-point open path.</summary>
        private static string Pdf(string dir)
        {
            // Page 1 moves its origin to 72,72 points, strokes a 144 × 72 rectangle and a
            // diagonal; page 2 strokes an open path through three points. At 1/72 unit per point
            // the rectangle runs from 1,1 to 3,2.
            var pages = new[] { "q 1 0 0 1 72 72 cm 0 0 144 72 re S 0 0 m 144 72 l S Q", "72 72 m 216 72 l 216 144 l S" };
            // Object 1 is the catalog and object 2 the page tree, whose kids are pages 4 and 6.
            var sb = new StringBuilder("%PDF-1.4\n1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n2 0 obj\n<< /Type /Pages /Kids [4 0 R 6 0 R] /Count 2 >>\nendobj\n");
            // Each pass writes a content stream (3, then 5) followed by the page that points to it
            // (4, then 6), and each stream's Length is its content string's length.
            for (int i = 0; i < 2; i++)
                sb.Append($"{3 + 2 * i} 0 obj\n<< /Length {pages[i].Length} >>\nstream\n{pages[i]}\nendstream\nendobj\n")
                  .Append($"{4 + 2 * i} 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {3 + 2 * i} 0 R >>\nendobj\n");
            // Size 7 counts objects 0 through 6.
            sb.Append("trailer\n<< /Size 7 /Root 1 0 R >>\n%%EOF\n");
            var path = Path.Combine(dir, "plan.pdf");
            File.WriteAllText(path, sb.ToString());
            return path;
        }

        [Fact]
        public void PdfImportDrawsEachPageBesideThePrevious()
        {
            var doc = Cad.Open("HEADER insunits=4\n");
            var pdf = Pdf(Job.TempDir());
            using var ui = new Ui()
                .On("批量导入 PDF 设置", f => Ui.Click(f, "浏览..."))
                .On("选择 PDF 文件", f => Ui.File(f, pdf))
                .On("批量导入 PDF 设置", f => Ui.Click(f, "开始导入"))
                .When("正在导入 PDF", f => Ui.Shows(f, "导入完成"), f => Ui.Click(f, "确定"));
            // The steps browse, pick the file, start the import, then wait until the progress
            // window shows 导入完成 before pressing 确定.
            Job.Run("PLPDF");
            // page 1 at the origin, 1/72 unit per point; page 2 after page 1's width (3) and the 10-unit gap
            Assert.Equal(new[] { "PLINE 1,1 3,1 3,2 1,2", "LINE 1,1 3,2", "PLINE 14,1 16,1 16,2" }, Entities(doc));
            // Empty means every step was taken and no modal window came up that no step expected.
            Assert.Empty(ui.Unexpected);
        }

        [Fact]
        public void PdfImportStacksThePagesDownwardWhenVerticalWithTheOptionsTheDialogShows()
        {
            var doc = Cad.Open("HEADER insunits=4\n");
            var pdf = Pdf(Job.TempDir());
            using var ui = new Ui()
                .On("批量导入 PDF 设置", f => Ui.Click(f, "浏览..."))
                .On("选择 PDF 文件", f => Ui.File(f, pdf))
                .On("批量导入 PDF 设置", f => { Ui.Click(f, "垂直排列"); Ui.Set(f, "页码范围：", "1-99999999999"); Ui.Click(f, "开始导入"); })
                .When("正在导入 PDF", f => Ui.Shows(f, "导入完成"), f => Ui.Click(f, "确定"));
            Job.Run("PLPDF");
            // page 2 below page 1: page 1's height (2) and the 10-unit gap down; the long range stops at the last page
            Assert.Equal(new[] { "PLINE 1,1 3,1 3,2 1,2", "LINE 1,1 3,2", "PLINE 1,-11 3,-11 3,-10" }, Entities(doc));
            // the defaults shown: the current layer (PDFIMPORTLAYERS 2), join line and arc segments (PDFIMPORTMODE 2)
            Assert.Equal(2, Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PDFIMPORTLAYERS")));
            Assert.Equal(2, Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PDFIMPORTMODE")));
            Assert.Empty(ui.Unexpected);
        }

        [Fact]
        public void PdfImportOffersThePagesOfThePageTreeWhenAnOutlineNumberEndsInItsNumber()
        {
            Cad.Open("HEADER insunits=4\n");
            var pdf = Pdf(Job.TempDir());
            // bookmarks (object 12, three open) written before the page tree (object 2)
            File.WriteAllText(pdf, File.ReadAllText(pdf).Replace("%PDF-1.4\n", "%PDF-1.4\n12 0 obj\n<< /Type /Outlines /Count 3 >>\nendobj\n")
                .Replace("/Pages 2 0 R >>", "/Pages 2 0 R /Outlines 12 0 R >>"));
            // Read from the settings dialog's second text box, the page-range field, before the
            // dialog is cancelled.
            string pages = null;
            using var ui = new Ui()
                .On("批量导入 PDF 设置", f => Ui.Click(f, "浏览..."))
                .On("选择 PDF 文件", f => Ui.File(f, pdf))
                .On("批量导入 PDF 设置", f => { pages = Ui.All(f).OfType<System.Windows.Forms.TextBox>().ElementAt(1).Text; Ui.Click(f, "取消"); });
            Job.Run("PLPDF");
            // 1-2 follows the page tree's two pages, not the outline object's count of 3.
            Assert.Equal("1-2", pages);
        }

        [Fact]
        public void DwgMergePlacesEachDrawingBesideThePreviousAndPurgesTheBlocks()
        {
            var dir = Job.TempDir();
            // Both drawings are written in the same text form that Cad.Open takes.
            File.WriteAllText(Path.Combine(dir, "a.dwg"), "HEADER insunits=4\nLINE start=0,0,0 end=1000,0,0\n");
            File.WriteAllText(Path.Combine(dir, "b.dwg"), "HEADER insunits=4\nCIRCLE center=0,0,0 radius=500\n");
            var doc = Cad.Open("HEADER insunits=4\n");
            using var ui = new Ui()
                .On("批量合并 DWG 设置", f => Ui.Click(f, "添加文件..."))
                .On("选择需要合并的 DWG 文件", f => Ui.File(f, $"\"{Path.Combine(dir, "a.dwg")}\" \"{Path.Combine(dir, "b.dwg")}\""))
                .On("批量合并 DWG 设置", f => Ui.Click(f, "开始合并"))
                .When("正在合并 DWG 文件", f => Ui.Shows(f, "合并完成"), f => Ui.Click(f, "确定"));
            // Job.Run returns what the command wrote, which includes the success count.
            Assert.Contains("合并完成。成功 2 张。", Job.Run("PLHBDWG"));
            // b's extents (-500..500) start at the running point: 1000 past a's end, at y 0
            Assert.Equal(new[] { "LINE 0,0 1000,0", "CIRCLE 2500,500 500" }, Entities(doc));
            // After the merge, no block record whose name starts with __Merge_ may be left in the
            // drawing.
            var blocks = ((BlockTable)doc.Database.BlockTableId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => ((BlockTableRecord)id.GetObject(OpenMode.ForRead)).Name);
            Assert.DoesNotContain(blocks, n => n.StartsWith("__Merge_"));
        }

        [Fact]
        public void DwgMergeTellsOfADrawingItCouldNotRead()
        {
            var dir = Job.TempDir();
            File.WriteAllText(Path.Combine(dir, "a.dwg"), "HEADER insunits=4\nLINE start=0,0,0 end=1000,0,0\n");
            File.WriteAllText(Path.Combine(dir, "b.dwg"), "AC1032 binary drawing\n");   // a drawing the stand-in cannot read
            Cad.Open("HEADER insunits=4\n");
            // Set inside the last step, which is the only place the progress window's text is
            // read.
            var told = false;
            using var ui = new Ui()
                .On("批量合并 DWG 设置", f => Ui.Click(f, "添加文件..."))
                .On("选择需要合并的 DWG 文件", f => Ui.File(f, $"\"{Path.Combine(dir, "a.dwg")}\" \"{Path.Combine(dir, "b.dwg")}\""))
                .On("批量合并 DWG 设置", f => Ui.Click(f, "开始合并"))
                .When("正在合并 DWG 文件", f => Ui.Shows(f, "合并完成"), f => { told = Ui.Shows(f, "1 个文件未能合并"); Ui.Click(f, "确定"); });
            // Only a.dwg counts as merged; b.dwg is reported in the progress window instead.
            Assert.Contains("合并完成。成功 1 张。", Job.Run("PLHBDWG"));
            Assert.True(told);
        }

        [Fact]
        public void DwgMergeWithNoFilesSaysSoAndKeepsItsDialogOpen()
        {
            Cad.Open("HEADER insunits=4\n");
            var stayed = false;
            // Starting with no files brings up a 提示 message; the third step can only run if the
            // settings dialog comes up again after that message closes.
            using var ui = new Ui()
                .On("批量合并 DWG 设置", f => Ui.Click(f, "开始合并"))
                .OnModal("提示", f => f.Close())
                .On("批量合并 DWG 设置", f => { stayed = true; Ui.Click(f, "取消"); });
            Job.Run("PLHBDWG");
            Assert.True(stayed);
        }

        [Fact]
        public void GuidOfTheDrawingAndOfABatchOfFiles()
        {
            Job.OpenSample();
            // The sample drawing's GUID must appear in the command's output.
            Assert.Contains("{6F1C2A52-3B7E-4D0A-9C11-2B5E8D4F7A10}", Job.Run("GUID"));
            var dir = Job.TempDir();
            var a = Path.Combine(dir, "a.dwg");
            // The header carries fingerprintguid, which is the value the batch job should extract.
            File.WriteAllText(a, "HEADER insunits=4 fingerprintguid={11111111-2222-3333-4444-555555555555}\nLINE start=0,0,0 end=1,0,0\n");
            var csv = Path.Combine(dir, "guid.csv");
            using var ui = new Ui()
                .On("选择来源", f => Ui.Click(f, "📄 选择多个文件"))
                .On("选择一个或多个 DWG 文件", f => Ui.File(f, a))
                .On("文件清单审核", f => Ui.Click(f, "✅ 开始提取"))
                .On("选择 CSV 导出位置", f => Ui.File(f, csv));
            Job.Run("BATCHGUID");
            Assert.Equal("a.dwg,{11111111-2222-3333-4444-555555555555}," + a, File.ReadAllLines(csv)[1]);
        }

        [Fact]
        public void BatchGuidKeepsAFileNameWithACommaInItsColumn()
        {
            Job.OpenSample();
            var dir = Job.TempDir();
            // The file name contains a comma, so the CSV fields that hold it must be quoted.
            var a = Path.Combine(dir, "1,2层.dwg");
            File.WriteAllText(a, "HEADER insunits=4 fingerprintguid={11111111-2222-3333-4444-555555555555}\nLINE start=0,0,0 end=1,0,0\n");
            var csv = Path.Combine(dir, "guid.csv");
            using var ui = new Ui()
                .On("选择来源", f => Ui.Click(f, "📄 选择多个文件"))
                .On("选择一个或多个 DWG 文件", f => Ui.File(f, a))
                .On("文件清单审核", f => Ui.Click(f, "✅ 开始提取"))
                .On("选择 CSV 导出位置", f => Ui.File(f, csv));
            Assert.Contains("成功 1 / 失败 0", Job.Run("BATCHGUID"));
            // The name and path are quoted and the GUID is not; 成功 1 / 失败 0 shows the file was
            // read.
            Assert.Equal("\"1,2层.dwg\",{11111111-2222-3333-4444-555555555555},\"" + a + "\"", File.ReadAllLines(csv)[1]);
        }

        [Fact]
        public void CoordinateLabelShowsItsPointAndFollowsWhenMoved()
        {
            var doc = Job.OpenSample();
            // The two answers are the point being labelled and a second point.
            Job.Run("ZBBZ", "1000,2000", "1500,2800");
            var leader = ((BlockTableRecord)doc.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>()
                .Select(id => id.GetObject(OpenMode.ForRead)).OfType<MLeader>().Single();
            // X and Y to three decimals, separated by the MText paragraph break \P.
            Assert.Equal("1000.000\\P2000.000", leader.MText.Contents);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Opening the leader for write within the transaction is what allows TransformBy
                // to change it.
                tr.GetObject(leader.ObjectId, OpenMode.ForWrite);
                // Moves the leader 500 along x, so the labelled x becomes 1500.
                leader.TransformBy(Matrix3d.Displacement(new Vector3d(500, 0, 0)));
                tr.Commit();
            }
            Cad.Run("REGEN");  // the next command ends: the label catches up
            // The leader is opened again from its id so that the contents are read as they are
            // after the regen.
            Assert.Equal("1500.000\\P2000.000", ((MLeader)leader.ObjectId.GetObject(OpenMode.ForRead)).MText.Contents);
        }
    }
}
