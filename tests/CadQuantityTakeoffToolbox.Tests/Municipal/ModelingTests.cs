// Municipal 3D modelling through the parameter dialogs (SZ_M_ROAD, SZ_M_PIER) and the model
// takeoff that totals them (SZ_M_SL).
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    /// <summary>
    /// Drives the modelling commands through their parameter dialogs and checks what the model
    /// takeoff (SZ_M_SL) writes to 模型算量.csv. Each dialog answer is queued with AnswerPanels before
    /// the command that opens it runs. The first test builds a road and a pier, then reads
    /// quantities back by item code. The second accepts the defaults of three dialogs and checks
    /// both the creation messages and the billed quantities.
    /// </summary>
    public class ModelingTests
    {
        [Fact]
        public void RoadAndPierModelledThroughTheirDialogsAreTakenOff()
        {
            MunicipalRig.Open("HEADER insunits=4\n");
            // The answers are queued before Invoke because the command blocks on its modal dialog.
            // Surface 100 mm and base 300 mm are built; cushion and sub-base are 0, which means
            // not built.
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("道路编号", "DL9", "面层厚（0=不做）（mm）", "100", "基层厚（0=不做）（mm）", "300",
                "垫层厚（0=不做）（mm）", "0", "底基层厚（0=不做）（mm）", "0"));
            // With insunits=4 the picked corners are in mm: 20000 × 8000 gives 20 m × 8 m = 160
            // m², the area both layer lines expect.
            MunicipalRig.Invoke("CADQTO_SZ_M_ROAD", "Rect", "0,0", "20000,8000");
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("横向宽（mm）", "2000", "顺桥向长（mm）", "1500", "墩高（mm）", "6000", "构件编号", "QD9"));
            // The pier needs no prompt answers: 2000 × 1500 × 6000 mm gives 2 × 1.5 × 6 = 18 m³ of
            // pier body.
            MunicipalRig.Invoke("CADQTO_SZ_M_PIER");

            var log = MunicipalRig.Invoke("CADQTO_SZ_M_SL");

            var read = TakeoffCsv.Read(Path.Combine(MunicipalRig.Dir, "模型算量.csv"));
            // Single throws if a code is missing or repeated, so each asserted code must appear
            // exactly once in the CSV.
            double Q(string code) => read.Lines.Single(l => l.ItemCode == code).Quantity;
            Assert.Equal(160, Q("040203001"), 3);   // 面层 m2
            Assert.Equal(160, Q("040202001"), 3);   // 基层 m2
            Assert.Equal(2 * 1.5 * 6, Q("040303005"), 3); // 墩身 m3
            Assert.DoesNotContain(read.Lines, l => l.ItemCode == "040202002"); // 垫层 0 厚不建
            Assert.Contains("3 个构件", log);
        }

        [Fact]
        public void PortalHeadwallAndArchCulvertBuildOnTheirDefaults()
        {
            MunicipalRig.Open("HEADER insunits=4\n");
            // Three empty panels press 确定 on the portal, headwall and arch culvert dialogs in that
            // order, so each keeps its default values.
            MunicipalRig.AnswerPanels(MunicipalRig.Panel(), MunicipalRig.Panel(), MunicipalRig.Panel());
            Assert.Contains("面积 108.000 m²", MunicipalRig.Invoke("CADQTO_SZ_M_TPORTAL"));  // 单面 宽×高 = 12 × 9
            MunicipalRig.Invoke("CADQTO_SZ_M_CHEAD");
            // Arch 3000 × 3500, wall 400, 10 m: (6 + 1.125π − 4.4 − 0.605π) × 10 = 32.336 m³.
            Assert.Contains("拱涵 GH1 已创建：32.336 m³", MunicipalRig.Invoke("CADQTO_SZ_M_ACULV", "Line", "0,0", "10000,0"));
            MunicipalRig.Invoke("CADQTO_SZ_M_SL");
            var read = TakeoffCsv.Read(Path.Combine(MunicipalRig.Dir, "模型算量.csv"));
            double Q(string code) => read.Lines.Single(l => l.ItemCode == code).Quantity;
            // The portal volume is its 108 m² face times 0.8: 12 × 9 × 0.8 = 86.4 m³.
            Assert.Equal(12 * 9 * 0.8, Q("040402015"), 3);  // 洞门 m3
            Assert.Equal(2, Q("040302004"), 3);              // 涵洞洞口 座
            // The arch culvert is billed by length: the line from 0,0 to 10000,0 mm gives 10 m.
            Assert.Equal(10, Q("040302003"), 3);             // 拱涵 m
        }
    }
}
