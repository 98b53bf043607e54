// Municipal drawing takeoff (SZ_QT): road outlines, pipe lines and structure blocks of a small
// drawing become bill lines by the default rule library; the picked-selection takeoff (SZ_XZ), the
// rules listing (SZ_GZ) and the layer exclusion (SZ_LH) beside it.
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    /// <summary>
    /// Takes off one small drawing in three ways: the whole drawing (SZ_QT), a picked selection
    /// (SZ_XZ), and the whole drawing again after a layer is excluded (SZ_LH). Each run writes
    /// result.csv into the module folder, and the test reads quantities back by item code. All
    /// tests share that folder, so the excluded-layer test deletes its exclusion store afterwards.
    /// </summary>
    public class TakeoffTests
    {
        /// <summary>
        /// Coordinates are in mm. The road is 20 × 8 m = 160 m² and the sidewalk is 20 × 3 m = 60
        /// m². The rain pipe is 20 m and the water pipe 15 m. There are two manhole inserts.
        /// Handles A1 and A3 are what the selection test picks.
        /// </summary>
        private const string Drawing = @"HEADER insunits=4
LWPOLYLINE handle=A1 layer=道路 closed=1 vertices=0,0;20000,0;20000,8000;0,8000
LWPOLYLINE layer=人行道 closed=1 vertices=0,8000;20000,8000;20000,11000;0,11000
LINE handle=A3 layer=雨水-DN600 start=0,-2000,0 end=20000,-2000,0
LINE layer=给水-DN100 start=0,12000,0 end=15000,12000,0
LINE layer=标注 start=0,-5000,0 end=20000,-5000,0
LINE layer=示意线 start=0,-6000,0 end=5000,-6000,0
BLOCK name=检查井 base=0,0,0
CIRCLE center=0,0,0 radius=500
ENDBLOCK
INSERT name=检查井 layer=市政-检查井 position=0,-2000,0
INSERT name=检查井 layer=市政-检查井 position=20000,-2000,0
";

        [Fact]
        public void WholeDrawingTakeoffBillsRoadsPipesAndBlocksByTheRules()
        {
            MunicipalRig.Open(Drawing);
            var log = MunicipalRig.Invoke("CADQTO_SZ_QT");

            var read = TakeoffCsv.Read(Path.Combine(MunicipalRig.Dir, "result.csv"));
            double Q(string code) => read.Lines.Single(l => l.ItemCode == code).Quantity;
            Assert.Equal(160, Q("040203006"), 6);          // 沥青面层 m2
            // The base layer is billed on both outlines: 160 × 0.3 + 60 × 0.15 = 48 + 9 = 57 m³.
            Assert.Equal(160 * 0.3 + 60 * 0.15, Q("040202015"), 6); // 水稳基层 m3（道路 + 人行道）
            // The cushion is billed only under the road: 160 m² × 0.1 m = 16 m³.
            Assert.Equal(16, Q("040202009"), 6);           // 垫层 0.1 m
            Assert.Equal(60, Q("040204002"), 6);           // 人行道块料 m2
            Assert.Equal(20, Q("040501001"), 6);           // 雨水管 m
            Assert.Equal(15, Q("040501004"), 6);           // 给水管 m
            Assert.Equal(2, Q("040504001"), 6);            // 检查井 座
            // Only the 标注 line is excluded. 示意线 is neither billed nor excluded, so it is expected
            // in the rule suggestions file instead.
            Assert.Contains("按规则排除 1 个图元", log);
            Assert.Contains("示意线", File.ReadAllText(Path.Combine(MunicipalRig.Dir, "rules.suggest.json")));
        }

        [Fact]
        public void SelectionTakeoffBillsOnlyThePickedObjects()
        {
            MunicipalRig.Open(Drawing);
            // The prompt answer lists the picked handles separated by a space.
            var log = MunicipalRig.Invoke("CADQTO_SZ_XZ", "A1 A3");   // the road outline and the rain pipe

            var read = TakeoffCsv.Read(Path.Combine(MunicipalRig.Dir, "result.csv"));
            Assert.Equal(160, read.Lines.Single(l => l.ItemCode == "040203006").Quantity, 6);
            Assert.Equal(20, read.Lines.Single(l => l.ItemCode == "040501001").Quantity, 6);
            // The sidewalk, water pipe and manholes were not picked, so none of their lines may
            // appear.
            Assert.DoesNotContain(read.Lines, l => l.ItemCode is "040204002" or "040501004" or "040504001");
            Assert.Contains("选中 2 个图元", log);
        }

        [Fact]
        public void RulesAreListedAndAnExcludedLayerDropsOutOfTheTakeoff()
        {
            MunicipalRig.Open(Drawing);
            var rules = MunicipalRig.Invoke("CADQTO_SZ_GZ");
            Assert.Contains("040202015 水泥稳定碎石基层 m3 厚0.3m", rules);
            Assert.Contains("雨水→040501001", rules);

            // The exclusion is kept in a store file in the shared module folder. The finally block
            // deletes that file so the layer stays billed in the other tests.
            var log = MunicipalRig.Invoke("CADQTO_SZ_LH", "雨水-DN600");
            try
            {
                Assert.Contains("已把图层「雨水-DN600」加入排除清单", log);
                log = MunicipalRig.Invoke("CADQTO_SZ_QT");
                var read = TakeoffCsv.Read(Path.Combine(MunicipalRig.Dir, "result.csv"));
                Assert.DoesNotContain(read.Lines, l => l.ItemCode == "040501001");
                Assert.Equal(15, read.Lines.Single(l => l.ItemCode == "040501004").Quantity, 6);
                // The count rises from 1 to 2 because the rain pipe line now drops out beside 标注.
                Assert.Contains("按规则排除 2 个图元", log);   // 标注 + the excluded rain pipe
            }
            finally { File.Delete(TakeoffExcludeStore.PathFor(MunicipalRig.Dir)); }
        }
    }
}
