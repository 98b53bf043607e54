// MEP module, 3D modelling jobs: the eight component commands through their parameter dialogs,
// model takeoff (AZ_M_SL) and batch risers (PLG).
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Mep
{
    /// <summary>
    /// Every component is created in a freshly opened drawing, and each answer to its prompts is
    /// queued through MepSession.Click.
    /// </summary>
    public class MepModelTests
    {
        /// <summary>
        /// Linear components answer "Line" and then a start and an end point; equipment, valves,
        /// fixtures and supports answer a single point.
        /// </summary>
        [Theory]
        [InlineData("CADQTO_AZ_M_PIPE", "管道 T1 已创建", "Line", "0,0,3000", "6000,0,3000")]
        [InlineData("CADQTO_AZ_M_DUCT", "风管 T1 已创建", "Line", "0,2000,3500", "4000,2000,3500")]
        [InlineData("CADQTO_AZ_M_TRAY", "桥架 T1 已创建", "Line", "0,4000,3500", "3000,4000,3500")]
        [InlineData("CADQTO_AZ_M_CABLE", "线缆 T1 已创建", "Line", "0,5000,3500", "2000,5000,3500")]
        [InlineData("CADQTO_AZ_M_EQUIP", "设备 T1 已创建", "8000,0,0")]
        [InlineData("CADQTO_AZ_M_VALVE", "阀门 T1 已创建", "3000,0,3000")]
        [InlineData("CADQTO_AZ_M_FIXTURE", "卫生器具 T1 已创建", "9000,2000,0")]
        [InlineData("CADQTO_AZ_M_SUPPORT", "支吊架 T1 已创建", "1500,0,2400")]
        public void ComponentIsModelledThroughItsParameterDialog(string route, string created, params string[] picks)
        {
            MepSession.Open();
            MepSession.AcceptDialogLater(("构件编号", "T1"));   // the dialog opens with the last values used
            Assert.Contains(created, MepSession.Click(route, picks));
        }

        [Fact]
        public void ModelTakeoffReportsTheModelledPipeAndDuct()
        {
            MepSession.Open();
            MepSession.AcceptDialogLater(("规格（DN）", "DN100"));
            // A 6000 mm pipe gives the 6.000 m on the DN100 line.
            MepSession.Click("CADQTO_AZ_M_PIPE", "Line", "0,0,3000", "6000,0,3000");
            MepSession.AcceptDialogLater(("风管宽", "800"), ("风管高", "320"));
            MepSession.Click("CADQTO_AZ_M_DUCT", "Line", "0,2000,3500", "4000,2000,3500");
            // The model takeoff writes 模型算量.csv into the data folder.
            MepSession.Click("CADQTO_AZ_M_SL");
            var csv = MepSession.Read("模型算量.csv");
            Assert.Contains("031001002,镀锌钢管 DN100,m,6.000,1", csv);
            Assert.Contains("030702001,碳钢通风管道,m2,8.960,1", csv);   // 2 × (0.8 + 0.32) × 4 m
        }

        [Fact]
        public void BatchRisersStandOnEachPickedPoint()
        {
            MepSession.Open();
            // Two points, then "" to end picking. The -500 and 2500 answers span 3000 mm, which
            // matches 3 m per riser and 6.000 m for two.
            var output = MepSession.Click("CADQTO_PLG", "0,0,0", "5000,0,0", "", "-500", "2500", "114", "DN100", "给水");
            Assert.Contains("批量立管：2 根（JL1…JL2），合计 6.000 m", output);
            // The system summary counts both risers under 给水.
            Assert.Contains("给水（J）：管段 2 根 / 6.0 m", MepSession.Click("CADQTO_AZ_M_SYS"));
        }
    }
}
