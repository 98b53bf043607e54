// The General module's bill-of-quantities jobs: merging the trades' result.csv files, showing them,
// and the bill tree palette's CSV import (under the picked node) and export.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.General
{
    public class BillTests
    {
        [Fact]
        public void MergeSumsEachTradesResultAndShowListsThem()
        {
            // Each trade folder holds a result.csv in the five-column layout with a header row.
            var root = Job.TempDir();
            Directory.CreateDirectory(Path.Combine(root, "Civil"));
            Directory.CreateDirectory(Path.Combine(root, "Mep"));
            // Civil lists 010502001 twice: merged, it gives 1.5 + 0.72 = 2.22 with 2 + 1 = 3
            // members.
            File.WriteAllText(Path.Combine(root, "Civil", "result.csv"),
                "清单编码,清单名称,单位,工程量,项数\n010502001,矩形柱,m3,1.5,2\n010502001,矩形柱,m3,0.72,1\n010401003,实心砖墙,m3,12.25,3\n");
            File.WriteAllText(Path.Combine(root, "Mep", "result.csv"), "清单编码,清单名称,单位,工程量,项数\n030108001,通风机,台,2,2\n");
            var output = Path.Combine(root, "Boq");
            // The variables point HBZB at the folder to scan and the folder to write; they are
            // cleared in finally so later tests get the defaults.
            Environment.SetEnvironmentVariable("CADQTO_BOQ_ROOT", root);
            Environment.SetEnvironmentVariable("CADQTO_BOQ_DIR", output);
            try
            {
                Job.OpenSample();
                Job.Run("HBZB");
                // The merged file puts a trade column first, with Civil shown as 土建 and Mep as 安装;
                // in the Civil rows 010401003 comes before 010502001.
                Assert.Equal(new[] { "专业,清单编码,清单名称,单位,工程量,项数", "土建,010401003,实心砖墙,m3,12.25,3", "土建,010502001,矩形柱,m3,2.22,3", "安装,030108001,通风机,台,2,2" },
                    File.ReadAllLines(Path.Combine(output, "boq.csv")));
                // Log only grows, so the text after this length is what CKZB wrote.
                var before = Job.Log.Length;
                Job.Run("CKZB");
                var shown = Job.Log.Substring(before);
                Assert.Contains("[总表] 土建：3 条", shown);
                Assert.Contains("[总表] 安装：1 条", shown);
            }
            finally
            {
                Environment.SetEnvironmentVariable("CADQTO_BOQ_ROOT", null);
                Environment.SetEnvironmentVariable("CADQTO_BOQ_DIR", null);
            }
        }

        [Fact]
        public void BillTreeImportsRowsUnderThePickedNodeAndExportsTheTree()
        {
            // The sample drawing's bill tree has node 1 (01 土建工程) with child 1.1 (010502001 矩形柱),
            // as the expected export shows.
            Job.OpenSample();
            var dir = Job.TempDir();
            var import = Path.Combine(dir, "in.csv");
            File.WriteAllText(import, "名称,编码\n混凝土,01050200101\n模板,01050200102\n");
            var export = Path.Combine(dir, "out.csv");
            Job.Run("GCLQDGL");
            var palette = Job.Window("工程量清单管理");
            var list = Ui.All(palette).OfType<ListView>().Single();
            // Selecting 1.1 makes it the node to import under, so the imported rows become 1.1.1
            // and 1.1.2.
            list.Items.Cast<ListViewItem>().Single(i => i.Text == "1.1").Selected = true;
            // The steps are taken in order: the import file dialog, its completion message, the
            // export file dialog, then its message.
            using var ui = new Ui()
                .On("导入清单", f => Ui.File(f, import))
                .OnModal("导入完成", f => f.Close())
                .On("导出工程量清单", f => Ui.File(f, export))
                .OnModal("导出完成", f => f.Close());
            Ui.Click(palette, "导入Excel");
            Ui.Click(palette, "导出Excel");
            // Skip(1) drops the header row, and only the number, code and name columns are
            // compared.
            var rows = File.ReadAllLines(export).Skip(1).Select(l => string.Join(",", l.Split(',').Take(3))).ToArray();
            Assert.Equal(new[] { "1,01,土建工程", "1.1,010502001,矩形柱", "1.1.1,01050200101,混凝土", "1.1.2,01050200102,模板" }, rows);
            // Hidden so that later Job.Window lookups, which match visible forms only, do not find
            // this palette.
            palette.Hide();
        }

        [Fact]
        public void BillTreeImportUnderANodeWithChildrenAddsAfterThem()
        {
            Job.OpenSample();
            var dir = Job.TempDir();
            var first = Path.Combine(dir, "a.csv");
            File.WriteAllText(first, "名称,编码\n混凝土,01050200101\n");
            var second = Path.Combine(dir, "b.csv");
            File.WriteAllText(second, "名称,编码\n模板,01050200102\n");
            var export = Path.Combine(dir, "out.csv");
            Job.Run("GCLQDGL");
            var palette = Job.Window("工程量清单管理");
            var list = Ui.All(palette).OfType<ListView>().Single();
            // The two 导入清单 steps are identical in title and are used in queue order: the first
            // file, then the second.
            using var ui = new Ui()
                .On("导入清单", f => Ui.File(f, first)).OnModal("导入完成", f => f.Close())
                .On("导入清单", f => Ui.File(f, second)).OnModal("导入完成", f => f.Close())
                .On("导出工程量清单", f => Ui.File(f, export)).OnModal("导出完成", f => f.Close());
            foreach (var _ in new[] { first, second })
            {
                // 1.1 is selected again before each import so that both files go under the same
                // node.
                list.Items.Cast<ListViewItem>().Single(i => i.Text == "1.1").Selected = true;
                Ui.Click(palette, "导入Excel");
            }
            Ui.Click(palette, "导出Excel");
            var rows = File.ReadAllLines(export).Skip(1).Select(l => string.Join(",", l.Split(',').Take(3))).ToArray();
            Assert.Equal(new[] { "1,01,土建工程", "1.1,010502001,矩形柱", "1.1.1,01050200101,混凝土", "1.1.2,01050200102,模板" }, rows);
            palette.Hide();
        }

        [Fact]
        public void BillTreeAssignmentWritesTheChosenTypeAndFactorThatTheExportMeasures()
        {
            Job.OpenSample();
            var export = Path.Combine(Job.TempDir(), "out.csv");
            Job.Run("GCLQDGL");
            var palette = Job.Window("工程量清单管理");
            Ui.All(palette).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text == "1.1").Selected = true;
            // The When predicate needs the exact title because 构件赋值确认 also contains 构件赋值; without
            // it, the close step could land on the confirm dialog.
            using var ui = new Ui()
                .On("构件赋值确认", f => { Ui.Set(f, "工程量类型", "CountSum"); Ui.Set(f, "转换系数", "2"); Ui.Click(f, "确定"); })
                .When("构件赋值", f => f.Text == "构件赋值", f => f.Close())
                .On("导出工程量清单", f => Ui.File(f, export)).OnModal("导出完成", f => f.Close());
            // Queued as the answer to the member pick that 构件赋值 prompts for.
            Autodesk.AutoCAD.StandIn.CadSession.Input.PushFront(new[] { "20B" });
            Ui.Click(palette, "构件赋值");
            Ui.Click(palette, "导出Excel");
            // The exported 1.1 row must hold 2, 520 and 1040 in sequence, where 1040 is 2 × 520.
            Assert.Contains(File.ReadAllLines(export), l => l.StartsWith("1.1,010502001,矩形柱,") && l.Contains(",2,520,1040,"));
            palette.Hide();
        }

        [Theory]
        [InlineData("m")]
        [InlineData("km")]
        public void BillTreeExportMeasuresTheLengthOfALengthItem(string unit)
        {
            // The xdata ties a line to item 010401001 砖墙.
            const string wall = " xdata:ProjectCode=\"1002:{;1000:010401001;1002:}\" xdata:ComponentName=\"1002:{;1000:砖墙;1002:}\"\n";
            // The two lines are 6000 and 3000 mm long, 9000 mm in all; the XRECORD adds node 2
            // with the unit from the theory, price 100 and an empty quantity.
            Job.OpenSample("LINE start=0,5000,0 end=6000,5000,0" + wall + "LINE start=0,6000,0 end=3000,6000,0" + wall +
                "XRECORD dict=CadQuantityTakeoffToolbox.BillOfQuantities key=2 data=\"1000:Name;1000:砖墙;1000:Code;1000:010401001;1000:Conv;1000:;1000:Params;1000:;1000:Feature;1000:;1000:Unit;1000:" + unit + ";1000:Price;1000:100;1000:Qty;1000:\"");
            var export = Path.Combine(Job.TempDir(), "out.csv");
            Job.Run("GCLQDGL");
            var palette = Job.Window("工程量清单管理");
            using var ui = new Ui().On("导出工程量清单", f => Ui.File(f, export)).OnModal("导出完成", f => f.Close());
            Ui.Click(palette, "导出Excel");
            // For either unit, the row shows 9 at price 100 and a total of 900 = 9 × 100.
            Assert.Contains("2,010401001,砖墙,," + unit + ",,9,100,900,", File.ReadAllLines(export));
            palette.Hide();
        }

        [Fact]
        public void BillTreeExportKeepsTheQuantityOfAFactorThatIsNoExpression()
        {
            // The line is 2000 mm long, and its conversion factor is text with a unit and a × sign
            // rather than a plain number.
            Job.OpenSample("LINE start=0,7000,0 end=2000,7000,0 xdata:ProjectCode=\"1002:{;1000:010515001;1002:}\" xdata:ComponentName=\"1002:{;1000:钢筋;1002:}\" xdata:ConversionFactor=\"1002:{;1000:0.617kg/m×1.05;1002:}\"\n" +
                "XRECORD dict=CadQuantityTakeoffToolbox.BillOfQuantities key=2 data=\"1000:Name;1000:钢筋;1000:Code;1000:010515001;1000:Conv;1000:;1000:Params;1000:;1000:Feature;1000:;1000:Unit;1000:m;1000:Price;1000:10;1000:Qty;1000:\"");
            var export = Path.Combine(Job.TempDir(), "out.csv");
            Job.Run("GCLQDGL");
            var palette = Job.Window("工程量清单管理");
            using var ui = new Ui().On("导出工程量清单", f => Ui.File(f, export)).OnModal("导出完成", f => f.Close());
            Ui.Click(palette, "导出Excel");
            // The quantity stays 2 (the 2 m length), and 20 = 2 × 10, so the factor text has not
            // been applied.
            Assert.Contains("2,010515001,钢筋,,m,,2,10,20,", File.ReadAllLines(export));
            palette.Hide();
        }
    }
}
