// Reinforcement (menu 6) on modelled members: a rule set through each member's rebar dialog, bars
// derived and previewed, drawn, and counted by the model takeoff; steel members (menu 7) built by
// the recipe engine and weighed by their H sections.
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using static CadQuantityTakeoffToolbox.Tests.Civil.CivilRig;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    public class CivilRebarSteelTests
    {
        /// <summary>
        /// The column is modelled with 柱纵筋根数 0, so its bars come only from the rebar dialog
        /// answered in each test.
        /// </summary>
        private static void Column()
        {
            Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel("截面形式", "Rect", "截面宽", "400", "截面长", "600", "柱高", "3000", "柱底标高", "0", "柱纵筋根数", "0"));
            Invoke("CADQTO_TJ_M_ZHU", "0,0,0");
        }

        [Fact]
        public void ColumnRebarIsDerivedDrawnAndTakenOff()
        {
            Column();
            AnswerPanels(Panel("纵筋直径", "20", "纵筋根数", "8", "箍筋直径", "8", "箍筋间距", "200", "箍筋加密间距", "100", "保护层", "25"));
            // "Select" then "last" picks the column that was just modelled.
            var rule = Invoke("CADQTO_TJ_G_ZHU", "Select", "last");
            // 8 bars of φ20 the column's height: 24 m at 0.00617 × 20² kg/m.
            Assert.Contains("HRB400 φ20 ×8 总长 24.000 m 重 59.232 kg", rule);
            // Only the stirrups' grade and diameter are checked, because their count depends on
            // the two spacings.
            Assert.Contains("HRB400 φ8 ×", rule);

            var drawn = Invoke("CADQTO_TJ_G_DRAW", "Select", "last");
            Assert.Contains("生成钢筋图：", drawn);
            var db = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                var bars = space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead))
                    .Where(e => CivilXData.TryRead(e, out var r) && r.Kind == "rebar").ToList();
                // Only Line entities are counted here, and these are the eight longitudinal bars.
                // The layer check covers every entity tagged "rebar".
                Assert.Equal(8, bars.OfType<Line>().Count());
                Assert.All(bars, b => Assert.Equal("土建-钢筋", b.Layer));
            }

            // Drawn bars are counted once: the member's rule is not derived again.
            var drawnWeight = System.Text.RegularExpressions.Regex.Match(drawn, @"总重 ([0-9.]+) kg").Groups[1].Value;
            Invoke("CADQTO_TJ_M_SL");
            // Assert.Contains compares whole lines here, so the steel row must be exactly this
            // text, with an empty second field and an empty last field.
            Assert.Contains($"钢筋,,kg,{drawnWeight},", File.ReadAllLines(Path.Combine(Dir, "模型算量.csv")));
        }

        [Fact]
        public void RebarOnAnUnknownHandleSaysItIsNotFound()
        {
            Cad.Open("HEADER insunits=4\n");
            // "Handle" switches to selection by handle, and FFFF is absent from the empty drawing.
            var log = Invoke("CADQTO_TJ_G_ZHU", "Handle", "FFFF");
            Assert.Contains("柱钢筋 失败：找不到句柄为 FFFF 的图元", log);
            // The command line, ahead of the module log's own copy, shows no stack trace.
            Assert.DoesNotContain(" at ", log.Substring(0, log.LastIndexOf("[土建] 建模命令 柱钢筋 开始", System.StringComparison.Ordinal)));
        }

        [Fact]
        public void PreviewShowsAndHidesTheBarsOfAPickedMember()
        {
            Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel("梁宽", "300", "梁高", "600", "上部通长筋根数", "2", "上部筋直径(mm)", "20", "下部纵筋根数", "3", "下部筋直径(mm)", "22"));
            Invoke("CADQTO_TJ_M_LIANG", "0,0,3000", "6000,0,3000");
            CivilRebarView.Clear();   // bars another job previewed are not this test's
            // "last" previews the bars of the beam just modelled.
            Assert.Contains("钢筋预览：", Invoke("CADQTO_TJ_G_PREVIEW", "last"));
            Assert.True(CivilRebarView.IsVisible);
            // Run again with no answers, the route closes the open preview.
            Assert.Contains("已关闭钢筋预览", Invoke("CADQTO_TJ_G_PREVIEW"));
            Assert.False(CivilRebarView.IsVisible);
        }

        [Fact]
        public void BeamSlabAndWallRulesGiveTheirBars()
        {
            Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel("梁宽", "300", "梁高", "600"));
            Invoke("CADQTO_TJ_M_LIANG", "0,0,3000", "6000,0,3000");
            AnswerPanels(Panel("上部通长筋根数", "2", "上部通长筋直径", "20", "下部纵筋根数", "3", "下部纵筋直径", "22"));
            var beam = Invoke("CADQTO_TJ_G_LIANG", "Select", "last");
            // Each through bar runs the full 6 m beam: 2 × 6 = 12 m and 3 × 6 = 18 m.
            Assert.Contains("φ20 ×2 总长 12.000 m", beam);
            Assert.Contains("φ22 ×3 总长 18.000 m", beam);

            AnswerPanels(Panel("板顶标高", "3000", "板厚", "120"));
            Invoke("CADQTO_TJ_M_BAN", "Rect", "0,0", "6000,4000");
            AnswerPanels(Panel("底筋直径", "10", "底筋间距", "150", "保护层", "15"));
            // φ10@150 both ways from s/2: 27 bars along x, 40 along y.
            Assert.Contains("φ10 ×67", Invoke("CADQTO_TJ_G_BAN", "Select", "last"));

            AnswerPanels(Panel("墙厚", "200", "墙高", "3000"));
            Invoke("CADQTO_TJ_M_QIANG", "0,5000,0", "6000,5000,0");
            AnswerPanels(Panel("竖向筋直径", "12", "竖向筋间距", "200", "水平筋直径", "12", "水平筋间距", "200"));
            // Two faces: 30 verticals each along 6 m, 15 horizontals each up 3 m.
            Assert.Contains("φ12 ×90", Invoke("CADQTO_TJ_G_QIANG", "Select", "last"));
        }

        [Fact]
        public void SteelMembersAreBuiltAndWeighed()
        {
            Cad.Open("HEADER insunits=4\n");
            // The same section answers all four steel dialogs, and only the column's dialog also
            // gets 柱高.
            var section = new[] { "规格型号", "HW300×200", "截面高 h", "300", "翼缘宽 b", "200", "腹板厚 tw", "8", "翼缘厚 tf", "12" };
            AnswerPanels(Panel(section.Concat(new[] { "柱高", "3000" }).ToArray()));
            Invoke("CADQTO_TJ_M_GZ", "0,0,0");
            AnswerPanels(Panel(section));
            Invoke("CADQTO_TJ_M_GLIANG", "Line", "0,0,3000", "6000,0,3000");
            AnswerPanels(Panel(section));
            // The brace runs from (0,0,0) to (6000,0,3000), so its length is √(6² + 3²) = 6.708 m.
            Invoke("CADQTO_TJ_M_GZC", "Line", "0,0,0", "6000,0,3000");
            AnswerPanels(Panel(section));
            Invoke("CADQTO_TJ_M_LT", "Line", "0,2000,3000", "6000,2000,3000");

            var log = Invoke("CADQTO_TJ_G_SL");
            // H 300×200×8×12: 7008 mm², 7850 kg/m³ → 55.013 kg/m.
            Assert.Contains("钢柱 HW300×200 ×1 长 3.000 m 重 165.038 kg", log);
            Assert.Contains("钢梁 HW300×200 ×1 长 6.000 m 重 330.077 kg", log);
            Assert.Contains("钢支撑 HW300×200 ×1 长 6.708 m", log);
            Assert.Contains("檩条 HW300×200 ×1 长 6.000 m", log);
            // The steel takeoff writes its rows to this file in the civil data folder.
            Assert.True(File.Exists(Path.Combine(Dir, "钢构件算量.csv")));
        }
    }
}
