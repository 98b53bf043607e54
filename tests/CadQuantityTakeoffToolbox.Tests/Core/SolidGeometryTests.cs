// The solid geometry behind the 3D jobs, run as the program joins it: the clash check's contact
// area through the MCP clash_check tool.
using System.Linq;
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
    }
}
