// The solid geometry behind the 3D jobs, run as the program joins it: the clash check's contact
// area through the MCP clash_check tool, and the civil model takeoff's deductions between plans.
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Tests.Civil;
using Xunit;
using McpRig = CadQuantityTakeoffToolbox.Tests.Mcp.Mcp;

namespace CadQuantityTakeoffToolbox.Tests.Core
{
    public class SolidGeometryTests
    {
        /// <summary>
        /// A 3000 × 200 × 3000 wall notched 1000 wide from the top carries a slab on its two ends:
        /// both 1000 × 200 end faces touch the slab, 400000 mm² in all.
        /// </summary>
        [Fact]
        public void ClashCheckCountsBothEndsOfANotchedWallUnderASlab()
        {
            Support.Cad.Open(
                "3DSOLID handle=A1 body=\"P[0,0,3000;1,0,0;0,1,0;0,0,200;0,0,0;1,0,0;-500,0,0 3500,0,0 3500,1000,0 -500,1000,0]\"\n" +
                "3DSOLID handle=A2 body=\"P[0,400,0;1,0,0;0,0,1;0,200,0;0,0,0;1,0,0;0,0,0 3000,0,0 3000,3000,0 2000,3000,0 2000,1000,0 1000,1000,0 1000,3000,0 0,3000,0]\"\n");
            var pair = McpRig.Call("clash_check", new { tolerance = 1 }).GetProperty("pairs").EnumerateArray().Single();
            Assert.Equal("Touching", pair.GetProperty("kind").GetString());
            Assert.Equal(400000, pair.GetProperty("area").GetDouble(), 3);
        }

        /// <summary>
        /// Two boxes share a 1000 × 600 face (0.6 m²); with a minimum area of 1 m² the pair is
        /// suppressed and not listed, even when touching pairs without area are asked for.
        /// </summary>
        [Fact]
        public void ClashCheckDropsTwoBoxesTouchingBelowTheMinimumArea()
        {
            var doc = Support.Cad.Open(
                "3DSOLID handle=B1 body=\"P[0,0,0;1,0,0;0,1,0;0,0,1000;0,0,0;1,0,0;0,0,0 1000,0,0 1000,1000,0 0,1000,0]\"\n" +
                "3DSOLID handle=B2 body=\"P[1000,0,200;1,0,0;0,1,0;0,0,600;0,0,0;1,0,0;0,0,0 1000,0,0 1000,1000,0 0,1000,0]\"\n");
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                    Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var solids = ms.Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>()
                    .Select(id => tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                    .OfType<Autodesk.AutoCAD.DatabaseServices.Solid3d>().ToList();
                var result = Modeling3D.SolidContactIndex.Solve(solids,
                    new Modeling3D.ContactSolveOptions { MinArea = 1e6, IncludeEmptyTouching = true });
                Assert.Equal(1, result.FastPathPairs);
                Assert.Equal(1, result.Suppressed);
                Assert.Equal(0, result.Touching);
                Assert.Empty(result.Pairs);
            }
        }

        /// <summary>
        /// A 6 m × 0.5 m slab strip, 120 thick, runs through a 1 m × 1 m column: neither plan has a
        /// corner inside the other, yet the 0.5 m² they share is taken out of the slab (0.06 m³).
        /// </summary>
        [Fact]
        public void ModelTakeoffTakesTheColumnOutOfASlabStripRunningThroughIt()
        {
            Support.Cad.Open("HEADER insunits=4\n");
            var created = CivilRig.CivilModule.ApiInvoke("civil.model.create",
                "{\"items\":[{\"kind\":\"column\",\"code\":\"KZ1\",\"width\":1000,\"length\":1000,\"height\":3000,\"base_elevation\":0,\"origin_x\":3000,\"origin_y\":250}," +
                "{\"kind\":\"slab\",\"code\":\"B1\",\"outline_points\":[[0,0],[6000,0],[6000,500],[0,500]],\"thickness\":120,\"top_elevation\":3000}]}");
            Assert.True(created.Ok, created.Error);
            var takeoff = CivilRig.CivilModule.ApiInvoke("civil.model.takeoff", "{}");
            Assert.True(takeoff.Ok, takeoff.Error);
            Assert.Equal(0.30, ((IDictionary<string, double>)((IDictionary<string, object>)takeoff.Data)["volumeByKind"])["slab"], 6);
        }
    }
}
