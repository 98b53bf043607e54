// Building takeoff from a drawing (menu 1.x): closed outlines and blocks read by the rule library,
// priced by the calculator and written to result.csv; the member table, rules, exclusion and
// self-check jobs beside it.
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    public class CivilTakeoffTests
    {
        // A 400 × 500 column, a 4 × 3 m slab, a door block, an outline on a layer without a rule,
        // an open polyline on the column layer and a dimension text (excluded layer); millimetres.
        private const string Drawing = @"HEADER insunits=4
LAYER name=S-柱
LAYER name=S-板
LWPOLYLINE handle=A1 layer=S-柱 closed=1 vertices=0,0;400,0;400,500;0,500
LWPOLYLINE handle=A2 layer=S-板 closed=1 vertices=0,0;4000,0;4000,3000;0,3000
LWPOLYLINE handle=A3 layer=装饰线 closed=1 vertices=0,0;100,0;100,100;0,100
LWPOLYLINE handle=A4 layer=S-柱 vertices=0,0;100,0;100,100
TEXT layer=DIM position=0,0,0 height=250 text=""3000""
BLOCK name=M1021-DOOR base=0,0,0
LINE start=0,0,0 end=900,0,0
ENDBLOCK
INSERT handle=A5 name=M1021-DOOR layer=A-门 position=500,0,0
";

        private static double Quantity(string csv, string code) =>
            TakeoffCsv.Read(csv).Lines.Where(l => l.ItemCode == code).Sum(l => l.Quantity);

        [Fact]
        public void WholeDrawingTakeoffWritesResultCsvByTheRules()
        {
            Cad.Open(Drawing);
            var log = CivilRig.Invoke("CADQTO_TJ_QT");
            var csv = Path.Combine(CivilRig.Dir, "result.csv");
            Assert.True(File.Exists(csv), log);
            Assert.Equal(0.6, Quantity(csv, "010502001"), 6);   // 柱 0.4×0.5×3.0（缺省柱高）
            Assert.Equal(5.4, Quantity(csv, "011702002"), 6);   // 柱模板 周长 1.8 × 3.0
            Assert.Equal(1.44, Quantity(csv, "010505001"), 6);  // 板 12 m² × 0.12
            Assert.Equal(12, Quantity(csv, "011702014"), 6);    // 板模板 = 板底面积
            Assert.Equal(1, Quantity(csv, "010801001"), 6);     // 门 1 樘
            var suggest = File.ReadAllText(Path.Combine(CivilRig.Dir, "rules.suggest.json"));
            Assert.Contains("装饰线", suggest);                 // 有闭合轮廓却没规则
            Assert.Contains("\"unclosed\"", suggest);
            Assert.Contains("S-柱", suggest.Substring(suggest.IndexOf("\"unclosed\"")));
        }

        [Fact]
        public void SelectionTakeoffCountsOnlyThePickedMembers()
        {
            Cad.Open(Drawing);
            var log = CivilRig.Invoke("CADQTO_TJ_XZ", "A1");
            var csv = Path.Combine(CivilRig.Dir, "result.csv");
            Assert.Equal(0.6, Quantity(csv, "010502001"), 6);
            Assert.Equal(0, Quantity(csv, "010505001"), 6);
            Assert.Contains("构件 1 个", log);
        }

        [Fact]
        public void MemberTableTakeoffMakesATemplateThenPricesTheTable()
        {
            var dir = CivilRig.Dir;
            Cad.Start();
            File.Delete(Path.Combine(dir, "members.csv"));
            var first = CivilRig.Invoke("CADQTO_TJ_GJT");
            Assert.Contains("已生成构件表模板", first);
            File.WriteAllText(Path.Combine(dir, "members.csv"),
                "类型,编号,长,宽,高,面积,数量\ncolumn,KZ1,0.4,0.5,3,0,2\nbeam,KL1,6,0.3,0.6,0,1\n");
            var second = CivilRig.Invoke("CADQTO_TJ_GJT");
            var csv = Path.Combine(dir, "result.csv");
            Assert.Equal(1.2, Quantity(csv, "010502001"), 6);   // 两根柱
            Assert.Equal(1.08, Quantity(csv, "010503002"), 6);  // 梁 6×0.3×0.6
        }

        [Fact]
        public void RulesExclusionAndSelfCheckWorkOnTheRuleLibrary()
        {
            Cad.Open(Drawing);
            Assert.Contains("010502001", CivilRig.Invoke("CADQTO_TJ_GZ"));
            Assert.Contains("通过", CivilRig.Invoke("CADQTO_TJ_ZJ"));
            Assert.Contains("土建自检通过", File.ReadAllText(Path.Combine(CivilRig.Dir, "selfcheck.txt")));

            // Excluding the slab layer (picked object) takes the slab out of the next takeoff.
            CivilRig.Invoke("CADQTO_TJ_LH", "S-板");
            CivilRig.Invoke("CADQTO_TJ_QT");
            var csv = Path.Combine(CivilRig.Dir, "result.csv");
            Assert.Equal(0, Quantity(csv, "010505001"), 6);
            Assert.Equal(0.6, Quantity(csv, "010502001"), 6);
            File.Delete(TakeoffExcludeStore.PathFor(CivilRig.Dir));
        }
    }
}
