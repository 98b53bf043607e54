// MEP module, system jobs on two connected water pipes and a pump: detect, topology, schematic (its
// symbols; a system of the user's own), check, loop, system definition and clearing the highlight.
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Mep
{
    /// <summary>
    /// Most tests start a session through ConnectedSystem or MepSession.Open, queue dialog answers
    /// with AcceptDialogLater before the Click that shows the dialog, and then assert on the
    /// returned text or on entities left in the drawing; the catalog test works on an in-memory
    /// MepSystemCatalog instead.
    /// </summary>
    public class MepSystemTests
    {
        /// <summary>Pipes G1 (6 m) and G2 (4 m) meeting at 6000,0 and a pump at G1's start, made
        /// through mep.model.create; returns G1's handle.</summary>
        private static string ConnectedSystem()
        {
            MepSession.Open();
            // G1 runs from 0,0 to 6000,0 and G2 continues from 6000,0 to 6000,4000, all at 3000,
            // so the pipes share one end; 6000 + 4000 gives the 10.0 m totals, and the pump at 0,0
            // is the third component.
            var result = MepSession.Feature.ApiInvoke("mep.model.create", @"{""items"":[
                {""kind"":""pipe"",""code"":""G1"",""system"":""给水"",""specification"":""DN100"",""diameter"":114,""start_point"":[0,0,3000],""end_point"":[6000,0,3000]},
                {""kind"":""pipe"",""code"":""G2"",""system"":""给水"",""specification"":""DN50"",""diameter"":60,""start_point"":[6000,0,3000],""end_point"":[6000,4000,3000]},
                {""kind"":""equipment"",""code"":""B1"",""system"":""给水"",""specification"":""水泵"",""origin_x"":0,""origin_y"":0,""base_elevation"":3000,""width"":300,""length"":300,""height"":300}]}");
            Assert.True(result.Ok, result.Error);
            // Data is serialised back to JSON so the created list can be indexed; its first entry
            // is G1, the pipe the loop test picks.
            var json = JsonDocument.Parse(PluginKit.FeatureApiArgs.ToJson(result.Data)).RootElement;
            return json.GetProperty("created")[0].GetProperty("handle").GetString();
        }

        [Fact]
        public void DetectReportsTheWaterSystem()
        {
            ConnectedSystem();
            Assert.Contains("给水（J）：管段 2 根 / 10.0 m，配件 1 个；规格 DN100、DN50", MepSession.Click("CADQTO_AZ_M_SYS"));
        }

        [Fact]
        public void TopologyJoinsThePipesAtTheirCommonEnd()
        {
            ConnectedSystem();
            var output = MepSession.Click("CADQTO_AZ_M_TOPO");
            // Two pipes meeting at one shared point have three distinct ends, which gives 3 nodes
            // and 2 edges.
            Assert.Contains("拓扑：3 节点 / 2 边", output);
            Assert.Contains("给水：2 段 / 10.0 m", output);
        }

        [Fact]
        public void SchematicIsDrawnOnTheSystemLayer()
        {
            ConnectedSystem();
            // Answers are queued before Click because the dialog opens while the command runs;
            // with no pairs given, no field is changed.
            MepSession.AcceptDialogLater();
            Assert.Contains("系统图：", MepSession.Click("CADQTO_AZ_M_SCH", "20000,0,0"));
            // A length above 1000 counts only the two pipe runs and leaves out any shorter lines
            // on the layer.
            Assert.Equal(2, MepSession.Entities().OfType<Line>().Count(l => l.Layer == "安装-系统图-给水" && l.Length > 1000));
        }

        [Fact]
        public void SchematicDrawsTheSymbolsItsLegendNames()
        {
            ConnectedSystem();
            MepSession.Feature.ApiInvoke("mep.model.create", @"{""items"":[{""kind"":""valve"",""code"":""F1"",""system"":""给水"",""specification"":""DN50"",""origin_x"":6000,""origin_y"":2000,""base_elevation"":3000,""width"":240,""length"":240,""height"":240}]}");
            MepSession.AcceptDialogLater(("画设备/阀门/井符号", "1"));
            MepSession.Click("CADQTO_AZ_M_SCH", "20000,0,0");
            var lines = MepSession.Entities().OfType<Line>().Where(l => l.Layer == "安装-系统图-给水").ToList();
            Assert.Equal(4, lines.Count(l => System.Math.Abs(l.Length - 300) < 1e-6));                      // □ the pump
            // Sides of 150·√2 ≈ 212.13 join points 150 apart on both axes, so the diamond's four
            // lines can't be mistaken for the pump's 300 sides.
            Assert.Equal(4, lines.Count(l => System.Math.Abs(l.Length - 150 * System.Math.Sqrt(2)) < 1e-6)); // ◇ the valve
        }

        [Fact]
        public void ACustomSystemIsFoundByNameAndDrawnOnItsLayer()
        {
            MepSession.Open();
            // Labels pick the dialog fields, and an empty former name adds 中水 as a new system with
            // code ZS and colour 6.
            MepSession.AcceptDialogLater(("系统名称", "中水"), ("改名前的名称", ""), ("代号", "ZS"), ("识别关键词", "中水"), ("颜色号", "6"));
            MepSession.Click("CADQTO_AZ_M_SYSDEF");
            MepSession.Feature.ApiInvoke("mep.model.create", @"{""items"":[{""kind"":""pipe"",""code"":""Z1"",""system"":""中水"",""specification"":""DN50"",""diameter"":60,""start_point"":[0,0,0],""end_point"":[4000,0,0]}]}");
            Assert.Contains("中水（ZS）：管段 1 根 / 4.0 m", MepSession.Click("CADQTO_AZ_M_SYS"));
            MepSession.AcceptDialogLater();
            // The schematic layer name follows the system name, as 安装-系统图-给水 does for the water
            // system.
            Assert.Contains("图层：安装-系统图-中水", MepSession.Click("CADQTO_AZ_M_SCH", "20000,0,0"));
            Assert.Contains(MepSession.Entities(), e => e is Line && e.Layer == "安装-系统图-中水");
        }

        [Fact]
        public void CheckReportsTheConnectedCircuit()
        {
            ConnectedSystem();
            // G1 and G2 meet exactly at 6000,0, so a tolerance of 50 joins them into the single
            // circuit J-1.
            MepSession.AcceptDialogLater(("端点合并容差", "50"));
            var output = MepSession.Click("CADQTO_AZ_M_CHK");
            Assert.Contains("合法性检查：管段 2 根 / 10.0 m，配件 1 个，回路 1 条", output);
            Assert.Contains("J-1（给水）：2 段 / 10.00 m", output);
        }

        [Fact]
        public void ClearHighlightRestoresTheColoursTheCheckChanged()
        {
            ConnectedSystem();
            // Even with dead ends not counted as errors, highlighting still recolours one
            // component on the pipe layer to colour 2.
            MepSession.AcceptDialogLater(("断头也算错误", "0"), ("问题高亮", "1"));
            MepSession.Click("CADQTO_AZ_M_CHK");
            Assert.Contains(MepSession.Entities(), e => e.Layer == "安装-管道" && e.ColorIndex == 2);
            // Clearing undoes exactly the one colour change the check made.
            Assert.Contains("已恢复 1 个构件颜色", MepSession.Click("CADQTO_AZ_M_HLCLR"));
            Assert.DoesNotContain(MepSession.Entities(), e => e.Layer == "安装-管道" && e.ColorIndex == 2);
        }

        [Fact]
        public void LoopHighlightsThePickedCircuitWithFlowArrowsAndRestoresOnExit()
        {
            var g1 = ConnectedSystem();
            MepSession.AcceptDialogLater(("画水流方向箭头", "1"));
            // g1 answers the pick prompt and the empty string ends the command, so highlighting
            // and restoring both happen within this one Click.
            var output = MepSession.Click("CADQTO_AZ_M_LOOP", g1, "");
            // The 3 components are all three created items, and the 2 arrows match the number of
            // pipes.
            Assert.Contains("已高亮 3 个构件，2 个流向箭头", output);
            Assert.Contains("已恢复 3 个构件颜色，删除 2 个箭头", output);
            Assert.DoesNotContain(MepSession.Entities(), e => e.Layer == "CADQTO-FlowArrow");
        }

        [Fact]
        public void DefineSystemsAddsACustomSystem()
        {
            ConnectedSystem();
            MepSession.AcceptDialogLater(("系统名称", "中水"), ("改名前的名称", ""), ("代号", "ZS"), ("识别关键词", "中水,ZS-"), ("颜色号", "6"));
            Assert.Contains("已新增：中水（ZS）", MepSession.Click("CADQTO_AZ_M_SYSDEF"));
            Assert.Contains("\"name\": \"中水\"", MepSession.Read("systems.json"));
        }

        [Fact]
        public void ASystemRefusedForATakenCodeLeavesTheOtherSystemsKeywords()
        {
            var catalog = Features.Mep.MepSystemCatalog.CreateBuiltIn();
            var saved = catalog.Upsert(new Features.Mep.MepSystemDefinition { Name = "中水", Code = "J", Keywords = new[] { "热水" } },
                null, out var error, out _);
            // Code J is held by 给水, so Upsert returns null and reports the clash through error.
            Assert.Null(saved);
            Assert.Equal("代号「J」已被「给水」占用", error);
            // A refused upsert must not strip the keyword 热水 from 采暖, even though the refused
            // definition asked for it.
            Assert.Contains("热水", catalog.Find("采暖").Keywords);
        }

        [Fact]
        public void RenamingASystemMigratesTheComponentsOnTheDrawing()
        {
            ConnectedSystem();
            // The former name 给水 selects the system to rename, the empty code keeps J, and the
            // last field rewrites the components in the drawing.
            MepSession.AcceptDialogLater(("系统名称", "生活给水"), ("改名前的名称", "给水"), ("代号", ""), ("识别关键词", ""),
                ("颜色号", "4"), ("把图中构件属性改成新名", "1"));
            Assert.Contains("已把 3 个构件的系统属性改成「生活给水」", MepSession.Click("CADQTO_AZ_M_SYSDEF"));
            Assert.Contains("生活给水（J）：管段 2 根 / 10.0 m", MepSession.Click("CADQTO_AZ_M_SYS"));
        }
    }
}
