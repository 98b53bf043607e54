// The MCP tools that drive the CAD application's command line and its solid modeller, each through
// HTTP as a client uses it: FILLET, CHAMFER and JOIN of lines, revolved bodies, and the cancel of a
// command that waits at a prompt.
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.StandIn;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Mcp
{
    /// <summary>
    /// Each test reopens one small drawing with Cad.Open, so no test sees another's edits. It then
    /// calls a single editing tool over HTTP through Mcp.Call and reads the changed geometry back
    /// by handle with entity_get or entity_query. The cancel test differs: a second HTTP client
    /// sends the cancel from a pool thread while the test thread is held inside a command_script
    /// call.
    /// </summary>
    public class McpCommandLineTests
    {
        /// <summary>
        /// 2A and 2B meet at a right angle at (10,0) for fillet and chamfer. 2C and 2D touch end to
        /// end at (5,100) for join. 30 is a closed 1×2 rectangle from x=3 to 4 used as a revolve
        /// profile.
        /// </summary>
        private const string Drawing = "HEADER insunits=4\nLINE handle=2A start=0,0,0 end=10,0,0\nLINE handle=2B start=10,0,0 end=10,10,0\n"
            + "LINE handle=2C start=0,100,0 end=5,100,0\nLINE handle=2D start=5,100,0 end=10,100,0\nLWPOLYLINE handle=30 closed=1 vertices=3,0;4,0;4,2;3,2\n";

        /// <summary>
        /// Rounding to 9 places lets exact array equality pass despite the small floating error
        /// left by the geometry.
        /// </summary>
        private static double[] Point(JsonElement e, string key) => e.GetProperty(key).EnumerateArray().Select(v => Math.Round(v.GetDouble(), 9)).ToArray();

        /// <summary>
        /// Fails the test unless exactly one entity of the type exists, then returns that entity's
        /// full record fetched by its handle.
        /// </summary>
        private static JsonElement Only(string type)
        {
            var found = Mcp.Call("entity_query", new { type }).GetProperty("entities");
            Assert.Equal(1, found.GetArrayLength());
            return Mcp.Call("entity_get", new { handle = found[0].GetProperty("handle").GetString() });
        }

        [Fact]
        public void FilletCutsBothLinesBackToTheArc()
        {
            Cad.Open(Drawing);
            // The picks land on 2A at (5,0) and on 2B at (10,5). A radius-1 arc tangent to both
            // lines has centre (9,1), so 2A must end at x=9 and 2B must start at y=1.
            Assert.True(Mcp.Call("entity_fillet", new { radius = 1, p1x = 5, p1y = 0, p2x = 10, p2y = 5 }).GetProperty("ok").GetBoolean());
            Assert.Equal(new[] { 9.0, 0, 0 }, Point(Mcp.Call("entity_get", new { handle = "2A" }), "end"));
            Assert.Equal(new[] { 10.0, 1, 0 }, Point(Mcp.Call("entity_get", new { handle = "2B" }), "start"));
            var arc = Only("Arc");
            Assert.Equal(new[] { 9.0, 1, 0 }, Point(arc, "center"));
            Assert.Equal(1, arc.GetProperty("radius").GetDouble(), 9);
        }

        [Fact]
        public void ChamferJoinsTheLinesAtTheirDistances()
        {
            Cad.Open(Drawing);
            // Measuring d1=2 back from the corner along 2A gives its new end (8,0), and d2=3 along
            // 2B gives the new start (10,3). The five lines are the four originals plus the
            // chamfer line.
            Assert.True(Mcp.Call("entity_chamfer", new { d1 = 2, d2 = 3, p1x = 5, p1y = 0, p2x = 10, p2y = 5 }).GetProperty("ok").GetBoolean());
            Assert.Equal(new[] { 8.0, 0, 0 }, Point(Mcp.Call("entity_get", new { handle = "2A" }), "end"));
            Assert.Equal(new[] { 10.0, 3, 0 }, Point(Mcp.Call("entity_get", new { handle = "2B" }), "start"));
            Assert.Equal(5, Mcp.Call("entity_query", new { type = "Line" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void JoinMakesOneLineOfTwoThatTouch()
        {
            Cad.Open(Drawing);
            // 2D is merged into 2C, so 2C spans 0..10 and the line count drops from 4 to 3.
            Assert.True(Mcp.Call("entity_join", new { handles = new[] { "2C", "2D" } }).GetProperty("ok").GetBoolean());
            var line = Mcp.Call("entity_get", new { handle = "2C" });
            Assert.Equal(new[] { 0.0, 100, 0 }, Point(line, "start"));
            Assert.Equal(new[] { 10.0, 100, 0 }, Point(line, "end"));
            Assert.Equal(3, Mcp.Call("entity_query", new { type = "Line" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void RectangleRevolvedHalfATurn()
        {
            Cad.Open(Drawing);
            var r = Mcp.Call("solid_revolve", new { profile = "30", axis_point = new { x = 0, y = 0, z = 0 }, axis_dir = new { x = 0, y = 1, z = 0 }, angle = 180 });
            // The x=3..4 strip turned about the y axis sweeps an annulus of area π(4²−3²)=7π over
            // a height of 2, so a full turn gives 14π and half a turn 7π.
            Assert.Equal(Math.PI * (16 - 9) * 2 / 2, r.GetProperty("volume").GetDouble(), 9);
        }

        [Fact]
        public void CancelEndsTheCommandThatWaitsAtAPrompt()
        {
            Cad.Open(Drawing);
            // command_script leaves ZOOM at its centre prompt on this (the CAD's) thread; the cancel comes from another client meanwhile
            var cancel = Mcp.Post("rpc", "{\"tool\":\"entity_cancel_command\",\"args\":{}}");
            // The cancel waits 4 s on a pool thread while the test thread is busy inside the
            // Mcp.Call below, so ZOOM is already waiting at its prompt when the cancel arrives.
            var cancelled = Task.Run(async () =>
            {
                await Task.Delay(4000);
                var reply = JsonDocument.Parse(await (await new HttpClient().SendAsync(cancel)).Content.ReadAsStringAsync()).RootElement.GetProperty("content")[0].GetProperty("text").GetString();
                if (!reply.Contains("\"cancelled\":true")) CadSession.Input.PushFront(new[] { "^C", "^C" }); // a failed cancel leaves ZOOM's two prompts to sent ones
                return reply;
            });
            // The script must report failure, and cancelled.Result is read only after this call
            // has returned.
            Assert.False(Mcp.Call("command_script", new { lines = new[] { "_.ZOOM", "C" }, timeoutMs = 3000 }).GetProperty("ok").GetBoolean());
            Assert.Contains("\"cancelled\":true", cancelled.Result);
            // After the cancel no command may remain active.
            Assert.False(Mcp.Call("entity_get_active_command").GetProperty("has_active_command").GetBoolean());
        }
    }
}
