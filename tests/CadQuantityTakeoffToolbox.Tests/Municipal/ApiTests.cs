// The Municipal module's API routes (ApiInvoke): the pure takeoff calculation and the trench
// earthwork, which read only their arguments; and the self-check job (SZ_ZJ) that runs the rule
// library over its own sample drawing.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.PluginKit;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Municipal
{
    public class ApiTests
    {
        private static double Number(object data, string key) => System.Convert.ToDouble(((Dictionary<string, object>)data)[key]);

        [Fact]
        public void CalculateRouteBillsRecordsAndRejectsLayersWithoutRules()
        {
            MunicipalRig.Open("HEADER insunits=4\n");
            var r = MunicipalRig.Feature.ApiInvoke("municipal.calculate",
                "{\"roads\":[{\"layer\":\"道路\",\"area\":100},{\"layer\":\"绿化\",\"area\":5}]," +
                "\"pipes\":[{\"layer\":\"雨水-DN600\",\"length\":50,\"quantity\":2}],\"blocks\":[{\"blockName\":\"检查井\",\"count\":3}],\"detail\":false}");

            Assert.True(r.Ok, r.Error);
            var lines = FeatureApiArgs.ListOf(r.Data, "lines");
            double Q(string code) => Number(lines.Single(l => (string)((Dictionary<string, object>)l)["itemCode"] == code), "quantity");
            Assert.Equal(100, Q("040203006"), 6);   // 面层按面积
            Assert.Equal(30, Q("040202015"), 6);    // 基层 100 × 0.3
            Assert.Equal(100, Q("040501001"), 6);   // 雨水管 50 m × 2
            Assert.Equal(3, Q("040504001"), 6);
            Assert.Contains(FeatureApiArgs.ListOf(r.Data, "errors"), e => e.ToString().Contains("绿化"));
        }

        [Fact]
        public void TrenchRouteGivesCutBackfillAndTheManholeStretch()
        {
            // DN600 at centre −2 m under flat ground 0: bottom −2.3, B = 0.6 + 2 × 0.3, sloped 1:0.33 past 1.5 m,
            // A = (1.2 + 0.33 × 2.3) × 2.3 = 4.5057 m²; the manhole at 25 m cuts 0.6 + 2 × 0.3 = 1.2 m out of the 50 m trench.
            var r = MunicipalRig.Feature.ApiInvoke("sz.trench.run",
                "{\"path\":[[0,0,-2],[50,0,-2]],\"diameter\":0.6,\"groundZ\":0,\"manholes\":[{\"code\":\"J1\",\"x\":25,\"y\":0}]}");

            Assert.True(r.Ok, r.Error);
            Assert.Equal(48.8, Number(r.Data, "totalLength"), 3);
            Assert.Equal(48.8 * 4.5057, Number(r.Data, "cut") - Number(r.Data, "manholeCut"), 2);
            Assert.Equal(48.8 * System.Math.PI * 0.09, Number(r.Data, "pipe"), 2);
            Assert.Equal(Number(r.Data, "cut") - Number(r.Data, "backfill"), Number(r.Data, "surplus"), 3);
            Assert.Equal(2, ((List<object>)((Dictionary<string, object>)r.Data)["segments"]).Count);
        }

        [Fact]
        public void TrenchRouteInMillimetresGivesTheSameBackfillLayers()
        {
            // The same trench, once in metres and once in millimetres: 0.5 m of sand over the pipe, soil up to the ground.
            MunicipalRig.Open("HEADER insunits=4\n");
            List<object> Layers(string json) => (List<object>)((Dictionary<string, object>)MunicipalRig.Feature.ApiInvoke("sz.trench.run", json).Data)["layers"];
            var m = Layers("{\"path\":[[0,0,-2],[50,0,-2]],\"diameter\":0.6,\"groundZ\":0,\"layers\":[{\"name\":\"砂\",\"thickness\":0.5},{\"name\":\"素土\",\"thickness\":0}]}");
            var mm = Layers("{\"path\":[[0,0,-2000],[50000,0,-2000]],\"diameter\":600,\"groundZ\":0,\"unit\":\"mm\",\"layers\":[{\"name\":\"砂\",\"thickness\":500},{\"name\":\"素土\",\"thickness\":0}]}");

            Assert.True(Number(m[1], "volume") > 0);
            for (var i = 0; i < 2; i++) Assert.Equal(Number(m[i], "volume"), Number(mm[i], "volume"), 3);
        }

        [Fact]
        public void SelfCheckPassesWithTheDefaultRules()
        {
            var log = MunicipalRig.Invoke("CADQTO_SZ_ZJ");
            Assert.Contains("结论：通过", log);
            Assert.Contains("结论：通过", File.ReadAllText(Path.Combine(MunicipalRig.Dir, "selfcheck.txt")));
        }
    }
}
