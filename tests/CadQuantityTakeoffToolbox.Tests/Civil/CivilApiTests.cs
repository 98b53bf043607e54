// The Civil and Fitout API routes (what the MCP server and the gateway call) and the modules'
// self-tests: priced from arguments, members created, listed and taken off in the drawing.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;
using static CadQuantityTakeoffToolbox.Tests.Civil.CivilRig;

namespace CadQuantityTakeoffToolbox.Tests.Civil
{
    public class CivilApiTests
    {
        /// <summary>
        /// The helper fails the test if the route returned an error. Otherwise it adds up the
        /// quantity of every "lines" entry whose itemCode matches, counting a line without a
        /// numeric quantity as 0, so a missing code gives 0 rather than an exception.
        /// </summary>
        private static double Line(FeatureApiResult r, string code)
        {
            Assert.True(r.Ok, r.Error);
            return FeatureApiArgs.ListOf(r.Data, "lines")
                .Where(l => ((IDictionary<string, object>)l)["itemCode"]?.ToString() == code)
                .Sum(l => FeatureApiArgs.TryNumber(l, "quantity", out var q) ? q : 0);
        }

        [Fact]
        public void CalculateRoutesPriceArgumentsAndRejectIncompleteOnes()
        {
            // The first member is two columns of 0.4 × 0.5 × 3 = 0.6 m³ each, so 1.2 m³ is
            // expected on 010502001. The three doors from the block count give 3 on 010801001. The
            // slab, with only an area, is expected in the errors as members[1], while the priced
            // lines still come back.
            var civil = CivilModule.ApiInvoke("civil.calculate",
                "{\"members\":[{\"kind\":\"柱\",\"length\":0.4,\"width\":0.5,\"height\":3,\"quantity\":2},{\"kind\":\"slab\",\"area\":12}]," +
                "\"blocks\":[{\"blockName\":\"M1021-DOOR\",\"count\":3}]}");
            Assert.Equal(1.2, Line(civil, "010502001"), 6);
            Assert.Equal(3, Line(civil, "010801001"), 6);
            Assert.Contains(FeatureApiArgs.ListOf(civil.Data, "errors"), e => e.ToString().Contains("members[1]"));

            // The wall, given only a perimeter of 18, is expected to price 54 on 011204003. The
            // door, given only an area, must show up in the errors list.
            var fitout = FitoutModule.ApiInvoke("fitout.calculate",
                "{\"shapes\":[{\"kind\":\"wall\",\"perimeter\":18},{\"kind\":\"door\",\"area\":2}]}");
            Assert.Equal(54, Line(fitout, "011204003"), 6);
            Assert.Contains(FeatureApiArgs.ListOf(fitout.Data, "errors"), e => e.ToString().Contains("door"));
        }

        [Fact]
        public void ModelRoutesCreateListAndTakeOffMembers()
        {
            // Under the DXF insunits header, 4 means millimetres. The column's 500 × 500 × 3000 is
            // therefore 0.5 × 0.5 × 3 = 0.75 m³, the volume the list and the takeoff both check.
            Cad.Open("HEADER insunits=4\n");
            var created = CivilModule.ApiInvoke("civil.model.create",
                "{\"items\":[{\"kind\":\"column\",\"code\":\"KZ9\",\"width\":500,\"length\":500,\"height\":3000,\"base_elevation\":0}," +
                "{\"kind\":\"beam\",\"code\":\"KL9\",\"width\":300,\"height\":600}]}");
            Assert.True(created.Ok, created.Error);
            Assert.Single(FeatureApiArgs.ListOf(created.Data, "created"));     // the beam has no axis
            // Filtering by kind must return exactly the one column, since the beam was never
            // created.
            var listed = CivilModule.ApiInvoke("civil.model.list", "{\"kind\":\"column\"}");
            var item = (IDictionary<string, object>)FeatureApiArgs.ListOf(listed.Data, "items").Single();
            Assert.Equal("KZ9", item["code"]);
            Assert.Equal(0.75, (double)item["volume"], 6);
            Assert.Equal(0.75, Line(CivilModule.ApiInvoke("civil.model.takeoff", "{}"), "010502001"), 6);

            // The floor outline is 5000 × 4000 mm, so 20 m² is expected on 011102003. writeBack
            // false asks the takeoff not to write back into the drawing.
            var floor = FitoutModule.ApiInvoke("fitout.model.create",
                "{\"kind\":\"floor_finish\",\"code\":\"DM9\",\"outline_points\":[[0,0],[5000,0],[5000,4000],[0,4000]],\"top_elevation\":0,\"thickness\":50}");
            Assert.True(floor.Ok, floor.Error);
            Assert.Single(FeatureApiArgs.ListOf(FitoutModule.ApiInvoke("fitout.model.list", "{}").Data, "items"));
            Assert.Equal(20, Line(FitoutModule.ApiInvoke("fitout.model.takeoff", "{\"writeBack\":false}"), "011102003"), 6);
        }

        [Fact]
        public void SumpPitInMetresKeepsABottomNarrowerThanOneMetre()
        {
            // Under insunits 6 the drawing is in metres, and the item states unit m. The 1.2 m pit
            // mouth and its 0.6 m bottom must be taken as metres and not rescaled.
            Cad.Open("HEADER insunits=6\n");
            Assert.True(CivilModule.ApiInvoke("civil.model.create", "{\"kind\":\"sump_pit\",\"code\":\"JSK9\",\"unit\":\"m\"," +
                "\"width\":1.2,\"length\":1.2,\"height\":0.3,\"slope_angle\":45,\"top_elevation\":0}").Ok);
            var item = (IDictionary<string, object>)FeatureApiArgs.ListOf(CivilModule.ApiInvoke("civil.model.list", "{\"kind\":\"sump_pit\"}").Data, "items").Single();
            // 坑口 1.2×1.2，深 0.3，45°：坑底 0.6×0.6，四棱台 0.3/6 × (1.44 + 4×0.81 + 0.36)
            Assert.Equal(0.252, (double)item["volume"], 6);
        }

        /// <summary>
        /// The raft is a 10 × 10 m outline, 0.1 m thick, giving 10 m³ before any deduction.
        /// </summary>
        private const string Raft = "{\"kind\":\"raft\",\"code\":\"FB9\",\"unit\":\"m\",\"outline_points\":[[0,0],[10,0],[10,10],[0,10]],\"thickness\":0.1,\"top_elevation\":0}";

        [Fact]
        public void PitsWithAQuantityAreCountedAndDeductedOnce()
        {
            Cad.Open("HEADER insunits=6\n");
            // A single pit entry with quantity 2 stands for two pits of 2 × 2 × 1 = 4 m³ each.
            // Both the count and the 8 m³ deduction must reflect the quantity exactly once.
            Assert.True(CivilModule.ApiInvoke("civil.model.create", "{\"items\":[" + Raft + ",{\"kind\":\"sump_pit\",\"code\":\"JSK9\",\"unit\":\"m\"," +
                "\"width\":2,\"length\":2,\"height\":1,\"quantity\":2,\"top_elevation\":0}]}").Ok);
            var takeoff = CivilModule.ApiInvoke("civil.model.takeoff", "{}");
            Assert.Equal(2, Line(takeoff, "010501004"), 6);   // 筏板 10 m³ − 两个 2×2×1 的坑 8 m³
            var json = FeatureApiArgs.ToJson(takeoff.Data);
            // The JSON is matched as exact text, so the key order raft then sump_pit and the
            // integer rendering of 10 and 8 are part of what is checked.
            Assert.Contains("\"countByKind\":{\"raft\":1,\"sump_pit\":2}", json);
            Assert.Contains("\"volumeByKind\":{\"raft\":10,\"sump_pit\":8}", json);
        }

        [Fact]
        public void OpeningsLeftOverKeepTheRaftsTenPercentFloor()
        {
            Cad.Open("HEADER insunits=6\n");
            Assert.True(CivilModule.ApiInvoke("civil.model.create", "{\"items\":[" + Raft + ",{\"kind\":\"sump_pit\",\"code\":\"JSK9\",\"unit\":\"m\"," +
                "\"width\":3,\"length\":3,\"height\":1,\"top_elevation\":0},{\"kind\":\"slab_opening\",\"code\":\"DK9\",\"unit\":\"m\"," +
                "\"outline_points\":[[0,0],[3,0],[3,3],[0,3]],\"thickness\":0.1,\"top_elevation\":0}]}").Ok);
            // 坑 9 m³ 扣到筏板只剩 10%（1 m³），板洞 0.9 m³ 不再往下扣
            Assert.Equal(1, Line(CivilModule.ApiInvoke("civil.model.takeoff", "{}"), "010501004"), 6);
        }

        [Fact]
        public void SelfTestsPassOnActivatedModules()
        {
            // Each module's SelfTest returns a text report, and the test expects it to begin with
            // the pass marker 通过.
            Assert.StartsWith("通过", CivilModule.SelfTest());
            Assert.StartsWith("通过", FitoutModule.SelfTest());
        }
    }
}
