// Municipal 3D modelling through the parameter dialogs (SZ_M_ROAD, SZ_M_PIER) and the model
// takeoff that totals them (SZ_M_SL).
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    public class ModelingTests
    {
        [Fact]
        public void RoadAndPierModelledThroughTheirDialogsAreTakenOff()
        {
            MunicipalRig.Open("HEADER insunits=4\n");
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("道路编号", "DL9", "面层厚（0=不做）（mm）", "100", "基层厚（0=不做）（mm）", "300",
                "垫层厚（0=不做）（mm）", "0", "底基层厚（0=不做）（mm）", "0"));
            MunicipalRig.Invoke("CADQTO_SZ_M_ROAD", "Rect", "0,0", "20000,8000");
            MunicipalRig.AnswerPanels(MunicipalRig.Panel("横向宽（mm）", "2000", "顺桥向长（mm）", "1500", "墩高（mm）", "6000", "构件编号", "QD9"));
            MunicipalRig.Invoke("CADQTO_SZ_M_PIER");

            var log = MunicipalRig.Invoke("CADQTO_SZ_M_SL");

            var read = TakeoffCsv.Read(Path.Combine(MunicipalRig.Dir, "模型算量.csv"));
            double Q(string code) => read.Lines.Single(l => l.ItemCode == code).Quantity;
            Assert.Equal(160, Q("040203001"), 3);   // 面层 m2
            Assert.Equal(160, Q("040202001"), 3);   // 基层 m2
            Assert.Equal(2 * 1.5 * 6, Q("040303005"), 3); // 墩身 m3
            Assert.DoesNotContain(read.Lines, l => l.ItemCode == "040202002"); // 垫层 0 厚不建
            Assert.Contains("3 个构件", log);
        }
    }
}
