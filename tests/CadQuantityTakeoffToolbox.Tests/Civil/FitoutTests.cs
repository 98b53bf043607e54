// Fitout (装饰) jobs: floor, wall and skirting taken off from room outlines by the rule library;
// rules, exclusion and self-check; the fitout members built by the recipe engine and taken off.
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using static CadQuantityTakeoffToolbox.Tests.Civil.CivilRig;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    /// <summary>
    /// Every test reads its numbers back from result.csv in FitoutDir. The ones that build members
    /// read 模型算量.csv from there instead. Rooms supplies the same 5 × 4 m outline in millimetres on
    /// three rule layers.
    /// </summary>
    public class FitoutTests
    {
        // One 5 × 4 m room drawn on the floor, wall-finish and skirting layers (millimetres), an
        // open polyline on the floor layer and an outline on a layer without a rule.
        private const string Rooms = @"HEADER insunits=4
LWPOLYLINE handle=C1 layer=装饰-地面 closed=1 vertices=0,0;5000,0;5000,4000;0,4000
LWPOLYLINE handle=C2 layer=装饰-墙面 closed=1 vertices=0,0;5000,0;5000,4000;0,4000
LWPOLYLINE handle=C3 layer=装饰-踢脚 closed=1 vertices=0,0;5000,0;5000,4000;0,4000
LWPOLYLINE handle=C4 layer=装饰-地面 vertices=0,0;100,0;100,100
LWPOLYLINE handle=C5 layer=家装 closed=1 vertices=0,0;100,0;100,100;0,100
";

        /// <summary>
        /// Adds up every result.csv line with the given item code, so a code that is missing from
        /// the file reads as 0. The tests use that 0 to show an outline was left out of the
        /// takeoff.
        /// </summary>
        private static double Quantity(string code) =>
            TakeoffCsv.Read(Path.Combine(FitoutDir, "result.csv")).Lines.Where(l => l.ItemCode == code).Sum(l => l.Quantity);

        [Fact]
        public void WholeDrawingTakeoffGivesFloorWallAndSkirting()
        {
            Cad.Open(Rooms);
            var log = Invoke("CADQTO_ZS_QT");
            // With insunits=4 the 5000 × 4000 mm outline C1 is 5 × 4 = 20 m².
            Assert.Equal(20, Quantity("011102003"), 6);   // 地面 5 × 4
            // The perimeter is 2 × (5 + 4) = 18 m. The drawing gives no height, so the 3 m comes
            // from the rule library: 18 × 3 = 54 m².
            Assert.Equal(54, Quantity("011204003"), 6);   // 墙面 周长 18 × 墙高 3
            Assert.Equal(18, Quantity("011105003"), 6);   // 踢脚 周长 18
            // The open polyline C4 sits on the floor layer, yet the floor total stays 20, so it
            // shows up only as a log message.
            Assert.Contains("轮廓没闭合", log);
            // C5 lies on a layer with no fitout rule and is reported in the log by its layer name.
            Assert.Contains("图层「家装」没有装饰规则", log);
        }

        [Fact]
        public void SelectionTakeoffCountsOnlyThePickedOutlines()
        {
            Cad.Open(Rooms);
            // Only handle C3 is picked, so only skirting is taken off and the floor code sums to
            // 0.
            Invoke("CADQTO_ZS_XZ", "C3");
            Assert.Equal(18, Quantity("011105003"), 6);
            Assert.Equal(0, Quantity("011102003"), 6);
        }

        [Fact]
        public void RulesExclusionAndSelfCheckWorkOnTheRuleLibrary()
        {
            Cad.Open(Rooms);
            Assert.Contains("011102003", Invoke("CADQTO_ZS_GZ"));
            Assert.Contains("结论：通过", Invoke("CADQTO_ZS_ZJ"));
            // The layer is excluded, and the takeoff is run again because result.csv only changes
            // when a takeoff runs. The wall code then drops to 0 while the floor stays at 20.
            Invoke("CADQTO_ZS_LH", "装饰-墙面");
            Invoke("CADQTO_ZS_QT");
            Assert.Equal(0, Quantity("011204003"), 6);
            Assert.Equal(20, Quantity("011102003"), 6);
            // The exclusion is stored in a file under FitoutDir. Deleting it keeps later takeoffs
            // in that directory from losing the wall-finish layer.
            File.Delete(TakeoffExcludeStore.PathFor(FitoutDir));
        }

        /// <summary>
        /// Each row holds the command, the inputs fed to its prompts and the member code. Rect
        /// takes two corners, Line takes two 3D points, and the door and window each take a single
        /// point.
        /// </summary>
        public static TheoryData<string, string[], string> Members => new()
        {
            { "CADQTO_ZS_M_FLOOR", new[] { "Rect", "0,0", "5000,4000" }, "DM1" },
            { "CADQTO_ZS_M_WALLF", new[] { "Line", "0,0,0", "5000,0,0" }, "QM1" },
            { "CADQTO_ZS_M_CEIL", new[] { "Rect", "0,0", "5000,4000" }, "TP1" },
            { "CADQTO_ZS_M_SKIRT", new[] { "Line", "0,0,0", "5000,0,0" }, "TJ1" },
            { "CADQTO_ZS_M_PART", new[] { "Line", "0,2000,0", "3000,2000,0" }, "GD1" },
            { "CADQTO_ZS_M_DOOR", new[] { "1000,0,0" }, "M1" },
            { "CADQTO_ZS_M_WIN", new[] { "3000,0,900" }, "C1" },
            { "CADQTO_ZS_M_CURTAIN", new[] { "Line", "0,4000,0", "5000,4000,0" }, "MQ1" },
        };

        [Theory]
        [MemberData(nameof(Members))]
        public void EachFitoutMemberIsBuiltByItsRecipe(string route, string[] picks, string code)
        {
            Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel("构件编号", code));
            var log = Invoke(route, picks);
            // The leading space stops a shorter code from matching inside a longer one; for
            // example, " M1" does not match " DM1".
            Assert.Contains($" {code} 已创建：", log);
        }

        [Fact]
        public void ModelTakeoffPricesTheFitoutMembers()
        {
            Cad.Open("HEADER insunits=4\n");
            AnswerPanels(Panel("做法", "地砖", "做法厚度", "50", "完成面标高", "0", "构件编号", "DM1"));
            Invoke("CADQTO_ZS_M_FLOOR", "Rect", "0,0", "5000,4000");
            AnswerPanels(Panel("踢脚高", "120", "厚度", "15", "构件编号", "TJ1"));
            Invoke("CADQTO_ZS_M_SKIRT", "Line", "0,0,0", "5000,0,0");
            var log = Invoke("CADQTO_ZS_M_SL");
            var csv = File.ReadAllLines(Path.Combine(FitoutDir, "模型算量.csv"));
            // The skirting is the drawn 5 m line, not a room perimeter. The floor is the 5 × 4 m
            // rectangle.
            Assert.Contains("011102003,块料楼地面,m2,20.000,1", csv);
            Assert.Contains("011105003,块料踢脚线,m,5.000,1", csv);
            Assert.Contains("2 个构件", log);
        }
    }
}
