// MEP module, API routes (MepFeature.ApiInvoke): calculate, default rules, model, system and gap routes.
using System.Linq;
using System.Text.Json;
using CadQuantityTakeoffToolbox.PluginKit;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Mep
{
    /// <summary>
    /// Some tests call routes with their own rules and input in the JSON args and need no drawing.
    /// Others call MepSession.Open first, which opens a fresh drawing and points CADQTO_MEP_DIR at
    /// a new temp folder, so each test starts from known contents.
    /// </summary>
    public class MepApiTests
    {
        /// <summary>
        /// Fails the test with the route's own error text when Ok is false. It then round-trips
        /// result.Data through FeatureApiArgs.ToJson, so assertions work on a JsonElement whatever
        /// type Data has.
        /// </summary>
        private static JsonElement Call(string route, string args = "{}")
        {
            var result = MepSession.Feature.ApiInvoke(route, args);
            Assert.True(result.Ok, result.Error);
            return JsonDocument.Parse(FeatureApiArgs.ToJson(result.Data)).RootElement;
        }

        /// <summary>
        /// Single throws when the item code is absent or repeated in "lines", so each lookup also
        /// asserts that the code has exactly one line.
        /// </summary>
        private static double Quantity(JsonElement data, string code) =>
            data.GetProperty("lines").EnumerateArray().Single(l => l.GetProperty("itemCode").GetString() == code).GetProperty("quantity").GetDouble();

        /// <summary>
        /// Two DN100 pipes in millimetres: 6000 along x and 4000 along y, joined at 6000,0,3000.
        /// They give 10 m in takeoff, and three distinct end points give 3 nodes and 2 edges in
        /// topology.
        /// </summary>
        private const string TwoPipes = @"{""items"":[
            {""kind"":""pipe"",""code"":""G1"",""system"":""给水"",""specification"":""DN100"",""diameter"":114,""start_point"":[0,0,3000],""end_point"":[6000,0,3000]},
            {""kind"":""pipe"",""code"":""G2"",""system"":""给水"",""specification"":""DN100"",""diameter"":114,""start_point"":[6000,0,3000],""end_point"":[6000,4000,3000]}]}";

        [Fact]
        public void CalculateSumsPipesCountsBlocksAndListsWhatHasNoRule()
        {
            // Two pipes share a spec, so 6 + 4 sum to 10 on one line. The third spec matches no
            // default rule and comes back in unmatchedPipes with its 3 m. Two blocks with the same
            // name count as 2.
            var data = Call("mep.calculate", @"{""pipes"":[{""spec"":""给水-DN50"",""length"":6},{""spec"":""给水-DN50"",""length"":4},{""spec"":""未知层"",""length"":3}],
                ""blocks"":[{""name"":""风机""},{""name"":""风机""}],""detail"":false}");
            Assert.Equal(10, Quantity(data, "031001006"));
            Assert.Equal(2, Quantity(data, "030108001"));
            var unmatched = data.GetProperty("unmatchedPipes").EnumerateArray().Single();
            Assert.Equal("未知层", unmatched.GetProperty("spec").GetString());
            Assert.Equal(3, unmatched.GetProperty("meters").GetDouble());
        }

        [Fact]
        public void OwnRulesGateBlocksByLayerAndRejectEntriesWithoutItemCode()
        {
            // A block must match both blockContains and layerContains. The block on 给水 fails the
            // layer test and lands in unmatchedBlocks, while 暖通设备 contains 设备 and counts 1 under
            // X1.
            var data = Call("mep.calculate", @"{""rules"":{""pipes"":[],""blocks"":[{""blockContains"":""风机盘管"",""layerContains"":""设备"",""itemCode"":""X1"",""unit"":""台""}]},
                ""blocks"":[{""name"":""风机盘管"",""layer"":""给水""},{""name"":""风机盘管"",""layer"":""暖通设备""}]}");
            Assert.Equal(1, Quantity(data, "X1"));
            Assert.Equal("给水", data.GetProperty("unmatchedBlocks")[0].GetProperty("layer").GetString());

            // ApiInvoke is called directly because Call would assert Ok. A rule lacking itemCode
            // and unit fails the whole call instead of being skipped.
            var broken = MepSession.Feature.ApiInvoke("mep.calculate", @"{""rules"":{""pipes"":[{""layerContains"":""给水""}]},""pipes"":[]}");
            Assert.False(broken.Ok);
            Assert.Contains("缺少 itemCode/unit", broken.Error);
        }

        [Fact]
        public void DefaultRulesHoldPipeAndBlockRules()
        {
            var data = Call("mep.rules.default");
            Assert.Contains(data.GetProperty("pipes").EnumerateArray(), r => r.GetProperty("layerContains").GetString() == "给水");
            Assert.Contains(data.GetProperty("blocks").EnumerateArray(), r => r.GetProperty("blockContains").GetString() == "风机");
        }

        [Fact]
        public void ModelRoutesCreateListAndTakeOff()
        {
            // After a fresh open the list count equals the two pipes created here.
            MepSession.Open();
            Assert.Equal(8, Call("mep.model.schema").GetProperty("kinds").GetArrayLength());
            Assert.Equal(2, Call("mep.model.create", TwoPipes).GetProperty("count").GetInt32());
            Assert.Equal(2, Call("mep.model.list").GetProperty("count").GetInt32());
            Assert.Equal(10, Quantity(Call("mep.model.takeoff"), "031001002"));
        }

        [Fact]
        public void SystemRoutesDescribeDetectAndPlan()
        {
            MepSession.Open();
            Call("mep.model.create", TwoPipes);
            Assert.Equal(12, Call("mep.system.schema").GetProperty("systems").GetArrayLength());
            var water = Call("mep.system.detect").GetProperty("systems").EnumerateArray().Single();
            Assert.Equal("给水", water.GetProperty("system").GetString());
            Assert.Equal(2, water.GetProperty("pipeCount").GetInt32());
            // The shared end point merges, so three points give 3 nodes and two pipes give 2
            // edges.
            var topology = Call("mep.system.topology");
            Assert.Equal(3, topology.GetProperty("nodes").GetInt32());
            Assert.Equal(2, topology.GetProperty("edges").GetInt32());
            // With draw false the route still counts both segments but draws nothing.
            var plan = Call("mep.system.schematic", @"{""draw"":false}");
            Assert.Equal(2, plan.GetProperty("segments").GetInt32());
            Assert.Equal(0, plan.GetProperty("drawn").GetInt32());
        }

        [Fact]
        public void TopologyJoinsAnEndToTheNodeItSitsOnThoughAnotherNodeSharesItsCell()
        {
            // The ends at 1,1 and 49,49 lie 68 mm apart in one 50 mm cell; the third pipe starts at 0,0.
            MepSession.Open();
            Call("mep.model.create", @"{""items"":[
                {""kind"":""pipe"",""code"":""G1"",""system"":""给水"",""specification"":""DN50"",""diameter"":60,""start_point"":[1,1,3000],""end_point"":[-3999,1,3000]},
                {""kind"":""pipe"",""code"":""G2"",""system"":""给水"",""specification"":""DN50"",""diameter"":60,""start_point"":[49,49,3000],""end_point"":[49,4049,3000]},
                {""kind"":""pipe"",""code"":""G3"",""system"":""给水"",""specification"":""DN50"",""diameter"":60,""start_point"":[0,0,3000],""end_point"":[0,-4000,3000]}]}");
            // Five nodes means the three far ends plus two near the origin. The ends at 0,0 and
            // 1,1 merge, while 49,49 stays its own node.
            Assert.Equal(5, Call("mep.system.topology").GetProperty("nodes").GetInt32());
        }

        [Fact]
        public void UnmatchedBlockKeepsAnAtSignInItsName()
        {
            // With empty rule lists every block is unmatched, and its name comes back whole, @
            // included.
            var data = Call("mep.calculate", @"{""rules"":{""pipes"":[],""blocks"":[]},""blocks"":[{""name"":""阀门@DN50""}]}");
            Assert.Equal("阀门@DN50", data.GetProperty("unmatchedBlocks")[0].GetProperty("name").GetString());
        }

        [Fact]
        public void SelfTestPassesOnTheActivatedModule()
        {
            MepSession.Open();
            Assert.StartsWith("通过：给水 10 m / 风机 2 台", MepSession.Feature.SelfTest());
        }

        [Fact]
        public void GapRoutesDetectThenBridgeOnce()
        {
            MepSession.Open();
            // Both gaps come from MepSession.Drawing: 排水 4000→4300 and 给水 2000→2450.
            var gaps = Call("mep.gap.detect");
            Assert.Equal(2, gaps.GetProperty("count").GetInt32());            // 排水 300 and 给水 450
            // 300 + 450 = 750 mm, compared as 0.75 to six decimals.
            Assert.Equal(0.75, gaps.GetProperty("totalGap").GetDouble() / 1000, 6);
            // Fill bridges both gaps, so a second detect finds none.
            Assert.Equal(2, Call("mep.gap.fill").GetProperty("created").GetInt32());
            Assert.Equal(0, Call("mep.gap.detect").GetProperty("count").GetInt32());
        }

        [Fact]
        public void ParallelPipesSideBySideAreNoGap()
        {
            // One run ends 300 before the other starts, 200 to the side, with a label between.
            MepSession.Open("HEADER insunits=4\nLINE layer=排水-DN100 start=0,0,0 end=4000,0,0\n" +
                "LINE layer=排水-DN100 start=4300,200,0 end=8000,200,0\nTEXT layer=标注 position=4120,60,0 height=80 text=W\n");
            // The runs are 200 apart sideways, so the 300 end-to-start distance is not reported as
            // a gap. The scan, answered 550, also finds no text gap.
            Assert.Equal(0, Call("mep.gap.detect").GetProperty("count").GetInt32());
            Assert.Contains("未发现「文字造成的断口」", MepSession.Click("CADQTO_AZ_SMZDK", "550"));
        }
    }
}
