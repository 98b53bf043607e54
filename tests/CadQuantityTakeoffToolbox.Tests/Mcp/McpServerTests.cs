// The MCP server's jobs, each through HTTP as a client uses it: the transports and the bearer
// token, the tool list, the op journal, and one tool of every group on a drawing made here.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Tests.Support;
using Xunit;

namespace CadQuantityTakeoffToolbox.Tests.Mcp
{
    /// <summary>
    /// These tests share one server and one CAD session through Mcp, and most of them reopen a
    /// drawing from text with Cad.Open first. Tool calls go to /rpc through Mcp.Call, JSON-RPC
    /// calls go to /mcp through Rpc, and the full tool catalogue comes from a GET on rpc/tools with
    /// the bearer token. Each result is checked by reading it back through another tool. Where the
    /// tools cannot show it, the test reads the written file, the database object or the document
    /// manager instead. Tests that change session-wide state, such as the quit test and the window
    /// test, restore it in finally blocks.
    /// </summary>
    public class McpServerTests
    {
        /// <summary>
        /// 2A runs from the origin to (3000,4000), a length of 5000. 2B has equal start and end
        /// points, so its length is zero. Circle 2C sits far out at (9000,9000) with radius 100,
        /// which keeps it outside the selection window used below and gives it a plain area for
        /// extrusion.
        /// </summary>
        private const string Drawing = "HEADER insunits=4\nLINE handle=2A start=0,0,0 end=3000,4000,0\nLINE handle=2B start=500,500,0 end=500,500,0\nCIRCLE handle=2C center=9000,9000,0 radius=100\n";

        /// <summary>
        /// Wraps the method and params in a JSON-RPC 2.0 envelope with the fixed id 7 and adds
        /// Mcp-Session-Id only when a session is given. It returns the whole parsed reply, so
        /// callers pick result or error themselves. Clone detaches the element from the parsed
        /// document.
        /// </summary>
        private static JsonElement Rpc(string method, object @params, string session = null)
        {
            var req = Mcp.Post("mcp", JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 7, method, @params }));
            if (session != null) req.Headers.Add("Mcp-Session-Id", session);
            var resp = Mcp.Send(req);
            return JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result).RootElement.Clone();
        }

        [Fact]
        public void InitializeNeedsTheTokenAndOpensASession()
        {
            Mcp.Start();
            // A wrong bearer token is refused with 401 even for initialize, before any session
            // exists.
            var refused = Mcp.Send(Mcp.Post("mcp", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}", "wrong-token"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            var ok = Mcp.Send(Mcp.Post("mcp", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}"));
            // Single also asserts that the server sent exactly one session id header.
            var session = ok.Headers.GetValues("Mcp-Session-Id").Single();
            Assert.Equal("2025-03-26", JsonDocument.Parse(ok.Content.ReadAsStringAsync().Result).RootElement.GetProperty("result").GetProperty("protocolVersion").GetString());
            // without the session a tools/call is refused; with it the lean list has the two doors
            Assert.Equal(-32001, Rpc("tools/list", new { }).GetProperty("error").GetProperty("code").GetInt32());
            // With the session header the same call succeeds, and the names are pulled out of
            // result.tools.
            var lean = Rpc("tools/list", new { }, session).GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.Contains("cadqto_read", lean);
            Assert.Contains("cadqto_write", lean);
        }

        [Fact]
        public void EveryListedToolReachesAHandler()
        {
            Cad.Open(Drawing);
            // The catalogue comes from a GET on rpc/tools with the bearer token set directly, so
            // this lists every tool rather than the lean MCP list.
            var all = JsonDocument.Parse(Mcp.Send(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, Mcp.BaseUrl + "rpc/tools") { Headers = { { "Authorization", "Bearer " + Mcp.Token } } })
                .Content.ReadAsStringAsync().Result).RootElement.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            // The lower bound guards against an empty or truncated catalogue making the check
            // below pass trivially.
            Assert.True(all.Count > 200);
            // system_quit and drawing_close are left out. Every other tool is called with no
            // arguments, and only a reply containing the marker text counts as unreached, so a
            // tool that merely rejects its missing arguments still passes.
            var unreached = all.Except(new[] { "system_quit", "drawing_close" })
                .Where(n => Mcp.Call(n).ToString().Contains("没有这个工具")).ToList();
            Assert.Empty(unreached);
        }

        [Fact]
        public void AnOpIdRunsAWriteOnceAndReplaysIt()
        {
            Cad.Open(Drawing);
            // A fresh GUID keeps this opId apart from any other call made in the same session.
            var opId = "t-" + Guid.NewGuid().ToString("N");
            var args = new { tool = "entity_create", args = new { type = "Circle", @params = new { center = new { x = 1, y = 1 }, radius = 5 } }, opId };
            // The second call repeats the same tool, args and opId through a raw Send, so its body
            // can be searched as text for the replayed flag.
            var first = Mcp.Call("cadqto_write", args);
            var again = Mcp.Send(Mcp.Post("rpc", JsonSerializer.Serialize(new { tool = "cadqto_write", args })));
            Assert.True(first.GetProperty("ok").GetBoolean());
            Assert.Contains("\"replayed\":true", again.Content.ReadAsStringAsync().Result);
            // Two circles, 2C and one new one, prove that the replay created nothing.
            Assert.Equal(2, Mcp.Call("select_count", new { type = "Circle" }).GetProperty("count").GetInt32());
            Assert.Equal("done", Mcp.Call("cadqto_op_status", new { opId }).GetProperty("state").GetString());
        }

        [Fact]
        public void EntityCreatedIsQueriedAndMeasured()
        {
            Cad.Open(Drawing);
            // The line from (0,0) to (30,40) is a 3-4-5 triangle scaled by 10, so its length is
            // 50. It joins 2A and 2B as the third line.
            var created = Mcp.Call("entity_create", new { type = "Line", @params = new { start = new { x = 0, y = 0 }, end = new { x = 30, y = 40 } } });
            var handle = created.GetProperty("created")[0].GetProperty("handle").GetString();
            Assert.Equal(3, Mcp.Call("entity_query", new { type = "Line" }).GetProperty("count").GetInt32());
            Assert.Equal(50, Mcp.Call("entity_measure", new { handle }).GetProperty("length").GetDouble(), 6);
        }

        [Fact]
        public void FourCornerSolidMeasuresItsOutlineArea()
        {
            // The corners are listed in the SOLID entity's zigzag order. Walking them as 1,2,4,3
            // traces the 2×2 square, whose area is 4.
            Cad.Open(Drawing + "SOLID handle=2E corners=0,0,0;2,0,0;0,2,0;2,2,0\n");
            Assert.Equal(4, Mcp.Call("entity_measure", new { handle = "2E" }).GetProperty("area").GetDouble(), 6);
        }

        [Fact]
        public void XdataPointIsStoredAsOnePoint()
        {
            Cad.Open(Drawing);
            // A point value is sent as one three-number array.
            Assert.True(Mcp.Call("entity_xdata_set", new { handle = "2A", values = new[] { new { type = "point", value = new[] { 1.0, 2, 3 } } } }).GetProperty("ok").GetBoolean());
            var values = Mcp.Call("entity_xdata_get", new { handle = "2A" }).GetProperty("values");
            // The read-back holds the application name (1001) and a single 1011 point, not three
            // separate reals.
            Assert.Equal(new[] { "1001", "1011" }, values.EnumerateArray().Select(v => v.GetProperty("type").GetString()));
        }

        [Fact]
        public void LayerCreatedIsListed()
        {
            Cad.Open(Drawing);
            // The colour is given as a string index.
            Assert.True(Mcp.Call("layer_create", new { name = "梁", color = "3" }).GetProperty("created").GetBoolean());
            Assert.Contains("梁", Mcp.Call("layer_list").GetProperty("layers").EnumerateArray().Select(l => l.GetString()));
        }

        [Fact]
        public void BlockMadeFromEntitiesIsInsertedAndCounted()
        {
            Cad.Open(Drawing);
            // The block is made from 2A alone, and one insert is placed at (100,0), so block_count
            // must find exactly one reference.
            Assert.True(Mcp.Call("block_create", new { name = "DOOR", handles = new[] { "2A" } }).GetProperty("ok").GetBoolean());
            Mcp.Call("block_insert", new { name = "DOOR", position = new { x = 100, y = 0 } });
            Assert.Equal(1, Mcp.Call("block_count", new { name = "DOOR" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void DrawingIsSavedUnderANewName()
        {
            Cad.Open(Drawing);
            // The GUID in the file name keeps runs from overwriting each other's output in the
            // shared temp folder.
            var path = Path.Combine(Path.GetTempPath(), "mcp-saveas-" + Guid.NewGuid().ToString("N") + ".dwg");
            Assert.True(Mcp.Call("drawing_saveas", new { path }).GetProperty("ok").GetBoolean());
            // The saved file is in the same line-based text format the drawing was opened from, so
            // it can be checked as text.
            Assert.Contains("LINE handle=2A", File.ReadAllText(path));
        }

        [Fact]
        public void OpenedDrawingIsSavedInPlaceWhateverItsFolderIsCalled()
        {
            Cad.Open(Drawing);
            // The folder name is random, so nothing in the save path may depend on a known folder.
            var dir = Path.Combine(Path.GetTempPath(), "mcp-facade-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "plan.dwg");
            // The drawing text is written as a .dwg and opened with drawing_open, which makes that
            // file the one drawing_save writes to without a path.
            File.WriteAllText(path, Drawing);
            Assert.True(Mcp.Call("drawing_open", new { path }).GetProperty("ok").GetBoolean());
            var handle = Mcp.Call("entity_create", new { type = "Circle", @params = new { center = new { x = 1, y = 1 }, radius = 5 } }).GetProperty("created")[0].GetProperty("handle").GetString();
            Assert.True(Mcp.Call("drawing_save").GetProperty("ok").GetBoolean());
            // The circle created after opening must appear in the file under its returned handle.
            Assert.Contains("CIRCLE handle=" + handle, File.ReadAllText(path));
        }

        [Fact]
        public void DrawingPropertiesAreWrittenAndReadBack()
        {
            Cad.Open(Drawing);
            Mcp.Call("drawing_properties_set", new { title = "演示图", author = "mcp" });
            var props = Mcp.Call("drawing_properties_get");
            Assert.Equal("演示图", props.GetProperty("title").GetString());
            Assert.Equal("mcp", props.GetProperty("author").GetString());
        }

        [Fact]
        public void NamedViewIsSavedAndListed()
        {
            Cad.Open(Drawing);
            // The window is 3000 wide and 4000 tall.
            Mcp.Call("entity_zoom_window", new { minx = 0, miny = 0, maxx = 3000, maxy = 4000 });
            Mcp.Call("view_named_save", new { name = "一层" });
            // items[0] is the one named view saved in this drawing.
            var item = Mcp.Call("view_named_list").GetProperty("items")[0];
            Assert.Equal("一层", item.GetProperty("name").GetString());
            // The saved view's height is the window's 4000.
            Assert.Equal(4000, item.GetProperty("height").GetDouble(), 6);
        }

        [Fact]
        public void ZoomWindowIsTheViewReadBack()
        {
            Cad.Open(Drawing);
            // The view centre after a window zoom is the midpoint of the corners, (1500,2000), and
            // the height is the window's 4000.
            var after = Mcp.Call("view_zoom", new { mode = "window", p1 = new[] { 0, 0 }, p2 = new[] { 3000, 4000 } }).GetProperty("after");
            Assert.Equal(new[] { 1500.0, 2000.0 }, new[] { "x", "y" }.Select(k => after.GetProperty("center").GetProperty(k).GetDouble()));
            Assert.Equal(4000, after.GetProperty("height").GetDouble(), 6);
        }

        [Fact]
        public void ViewZoomListsTheArgumentsItsHandlerReads()
        {
            Mcp.Start();
            // The full catalogue is fetched the same way as in EveryListedToolReachesAHandler.
            var tools = JsonDocument.Parse(Mcp.Send(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, Mcp.BaseUrl + "rpc/tools") { Headers = { { "Authorization", "Bearer " + Mcp.Token } } })
                .Content.ReadAsStringAsync().Result).RootElement.GetProperty("tools");
            var zoom = tools.EnumerateArray().Single(t => t.GetProperty("name").GetString() == "view_zoom");
            // Assert.Equal compares sequences in order, so the schema must list exactly these
            // properties in exactly this order.
            Assert.Equal(new[] { "mode", "p1", "p2", "center", "factor", "margin" }, zoom.GetProperty("inputSchema").GetProperty("properties").EnumerateObject().Select(p => p.Name));
        }

        [Fact]
        public void ZoomCenterMagnifiesTheViewByTheFactor()
        {
            Cad.Open(Drawing);
            // The window zoom sets a known starting height of 4000.
            Mcp.Call("view_zoom", new { mode = "window", p1 = new[] { 0, 0 }, p2 = new[] { 3000, 4000 } });
            // Centre mode with factor 2 halves that height to 2000 and moves the centre to the
            // given (1000,1000).
            var after = Mcp.Call("view_zoom", new { mode = "center", center = new[] { 1000, 1000 }, factor = 2 }).GetProperty("after");
            Assert.Equal(new[] { 1000.0, 1000.0 }, new[] { "x", "y" }.Select(k => after.GetProperty("center").GetProperty(k).GetDouble()));
            Assert.Equal(2000, after.GetProperty("height").GetDouble(), 6);
        }

        [Fact]
        public void ViewDirectionKeepsTheTargetInTheMiddle()
        {
            var doc = Cad.Open(Drawing);
            // The current view is set with its target at (3000,4000) and a 1000×1000 size before
            // the direction changes.
            doc.Editor.SetCurrentView(new Autodesk.AutoCAD.DatabaseServices.ViewTableRecord { Target = new Autodesk.AutoCAD.Geometry.Point3d(3000, 4000, 0), Height = 1000, Width = 1000 });
            var center = Mcp.Call("view_set_direction", new { kind = "top" }).GetProperty("center");
            // the centre is in display coordinates, whose origin is the target
            Assert.Equal(new[] { 0.0, 0.0 }, new[] { "x", "y" }.Select(k => center.GetProperty(k).GetDouble()));
        }

        [Fact]
        public void QuitWithSaveKeepsADrawingItCannotSave()
        {
            Cad.Start();
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            // A new untitled document from acad.dwt has never been saved. Setting DBMOD to 1 marks
            // it modified, so quitting with save=1 has to save a drawing that has no file.
            var untitled = dm.Add("acad.dwt");
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("DBMOD", (short)1);
            try
            {
                var r = Mcp.Call("system_quit", new { save = 1 });
                // The whole reply is passed as the assertion message so a failure shows what the
                // tool answered.
                Assert.False(r.GetProperty("ok").GetBoolean(), r.ToString());
                Assert.Contains(untitled, dm.Cast<Autodesk.AutoCAD.ApplicationServices.Document>());
                // The untitled document must still be open, and no quit may have been requested.
                Assert.False(Autodesk.AutoCAD.StandIn.CadSession.QuitRequested);
            }
            finally
            {
                // Resetting DBMOD and QuitRequested and discarding the untitled document keeps
                // this test's session state from reaching later tests.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("DBMOD", (short)0);
                Autodesk.AutoCAD.StandIn.CadSession.QuitRequested = false;
                if (dm.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().Contains(untitled)) untitled.CloseAndDiscard();
            }
        }

        /// <summary>
        /// 3A lies on y=0 from x=0 to 10. 3B is vertical at x=5 from y=-5 to 5. They cross at
        /// (5,0).
        /// </summary>
        private const string Cross = "LINE handle=3A start=0,0,0 end=10,0,0\nLINE handle=3B start=5,-5,0 end=5,5,0\n";

        /// <summary>
        /// Returns the start x, start y, end x and end y, each rounded to 6 places. The z values
        /// are dropped.
        /// </summary>
        private static double[] Ends(string handle)
        {
            var e = Mcp.Call("entity_get", new { handle });
            return new[] { "start", "end" }.SelectMany(k => e.GetProperty(k).EnumerateArray().Take(2).Select(v => Math.Round(v.GetDouble(), 6))).ToArray();
        }

        [Fact]
        public void TrimCutsOffThePickedSide()
        {
            Cad.Open(Cross);
            // With 3B as the edge and the pick at (8,0), the part of 3A right of the crossing
            // goes, leaving 0..5.
            var r = Mcp.Call("entity_trim", new { handles = new[] { "3B" }, pointX = 8, pointY = 0 });
            Assert.True(r.GetProperty("results")[0].GetProperty("success").GetBoolean(), r.ToString());
            Assert.Equal(new[] { 0.0, 0, 5, 0 }, Ends("3A"));
            // picked between two edges: the two outer spans replace the line
            Cad.Open(Cross + "LINE handle=3C start=8,-5,0 end=8,5,0\n");
            // Edges at x=5 and x=8 with the pick at 6 remove the middle span. Each result's
            // producedHandle is one kept span, 0..5 and 8..10.
            var kept = Mcp.Call("entity_trim", new { handles = new[] { "3B", "3C" }, targets = new[] { "3A" }, pointX = 6, pointY = 0 }).GetProperty("results");
            Assert.Equal(new[] { 0.0, 0, 5, 0, 8, 0, 10, 0 }, kept.EnumerateArray().SelectMany(k => Ends(k.GetProperty("producedHandle").GetString())));
            // Four lines means 3B, 3C and the two spans, so 3A itself no longer exists alongside
            // them.
            Assert.Equal(4, Mcp.Call("select_count", new { type = "Line" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void TrimReplacesAPolylineByItsKeptSpan()
        {
            // The open polyline runs (0,0)→(10,0)→(10,10) and is cut by the line at x=5.
            Cad.Open("LWPOLYLINE handle=5A vertices=0,0;10,0;10,10\nLINE handle=5B start=5,-5,0 end=5,5,0\n");
            // The pick at (2,0) drops the part before the edge.
            var r = Mcp.Call("entity_trim", new { handles = new[] { "5B" }, targets = new[] { "5A" }, pointX = 2, pointY = 0 });
            var produced = r.GetProperty("results")[0].GetProperty("producedHandle").GetString();
            var polylines = Mcp.Call("entity_list").GetProperty("entities").EnumerateArray().Where(e => e.GetProperty("type").GetString() == "Polyline").ToList();
            // The original polyline is gone, and the produced one is the only polyline left.
            Assert.Equal(new[] { produced }, polylines.Select(e => e.GetProperty("handle").GetString()));
            // The kept span therefore starts at x=5.
            Assert.Equal(5, polylines[0].GetProperty("vertices")[0][0].GetDouble(), 6);
        }

        [Fact]
        public void TrimCutsAnArcAtTheEdge()
        {
            // The arc is centred at (30,0) with radius 5 and runs from 0 to π, the upper half from
            // (35,0) to (25,0). The edge at x=30 meets it at (30,5), which is 90°.
            Cad.Open("ARC handle=4A center=30,0,0 radius=5 start=0 end=3.141592653589793\nLINE handle=4B start=30,-10,0 end=30,10,0\n");
            // The pick lies at about 135° on the arc, so the left quarter goes and the end angle
            // becomes 90.
            var r = Mcp.Call("entity_trim", new { handles = new[] { "4B" }, pointX = 26.4645, pointY = 3.5355 });
            Assert.True(r.GetProperty("results")[0].GetProperty("success").GetBoolean(), r.ToString());
            Assert.Equal(90, Mcp.Call("entity_get", new { handle = "4A" }).GetProperty("end_angle_deg").GetDouble(), 6);
        }

        [Fact]
        public void ExtendReachesTheBoundary()
        {
            Cad.Open("LINE handle=3A start=0,0,0 end=3,0,0\nLINE handle=3B start=5,-5,0 end=5,5,0\n");
            // 3A ends at x=3 and the boundary is at x=5. The pick is at 3A's end, so that end is
            // the one moved to the boundary.
            Mcp.Call("entity_extend", new { handles = new[] { "3B" }, pointX = 3, pointY = 0 });
            Assert.Equal(new[] { 0.0, 0, 5, 0 }, Ends("3A"));
        }

        [Fact]
        public void BreakLeavesTheGapBetweenThePoints()
        {
            Cad.Open(Cross);
            // The gap from x=3 to 4 splits 3A. 3A keeps 0..3, and the new entity holds 4..10.
            var created = Mcp.Call("entity_break", new { handle = "3A", p1x = 3, p1y = 0, p2x = 4, p2y = 0 }).GetProperty("created")[0].GetProperty("handle").GetString();
            Assert.Equal(new[] { 0.0, 0, 3, 0 }, Ends("3A"));
            Assert.Equal(new[] { 4.0, 0, 10, 0 }, Ends(created));
        }

        [Fact]
        public void BreakWithoutItsSecondPointLeavesTheLine()
        {
            Cad.Open(Cross);
            // Without p2 the tool answers needs_point and must leave 3A unchanged.
            Assert.Equal("needs_point", Mcp.Call("entity_break", new { handle = "3A", p1x = 3, p1y = 0 }).GetProperty("kind").GetString());
            Assert.Equal(new[] { 0.0, 0, 10, 0 }, Ends("3A"));
        }

        [Fact]
        public void ArrayCopiesAlongTheGridAndAroundTheCentre()
        {
            Cad.Open(Cross);
            // 2 rows by 3 columns make 6 cells. The original fills one of them, so 5 entities are
            // created.
            var rect = Mcp.Call("entity_array", new { kind = "rect", handles = new[] { "3B" }, rows = 2, cols = 3, rowSpacing = 20, colSpacing = 30 }).GetProperty("created");
            Assert.Equal(5, rect.GetArrayLength());
            // rect[4] is row 1, column 2. That cell is offset by 20 in y and 60 in x, moving 3B's
            // (5,-5)-(5,5) to (65,15)-(65,25).
            Assert.Equal(new[] { 65.0, 15, 65, 25 }, Ends(rect[4].GetString()));
            // Four items around the origin include the original, so 3 copies are made at 90°, 180°
            // and 270°. The first copy turns (10,0) to (0,10).
            var polar = Mcp.Call("entity_array", new { kind = "polar", handles = new[] { "3A" }, count = 4, centerX = 0, centerY = 0 }).GetProperty("created");
            Assert.Equal(new[] { 0.0, 0, 0, 10 }, Ends(polar[0].GetString()));
            Assert.Equal(3, polar.GetArrayLength());
        }

        [Fact]
        public void PolarArrayBelowAFullTurnEndsAtTheFillAngle()
        {
            Cad.Open(Cross);
            // With 3 items over 180°, the step is 180/(3−1)=90°. The copies land at 90° and 180°,
            // giving ends (0,10) and (-10,0). The last item sits at the fill angle, not at 120°.
            var polar = Mcp.Call("entity_array", new { kind = "polar", handles = new[] { "3A" }, count = 3, fillAngle = 180, centerX = 0, centerY = 0 }).GetProperty("created");
            Assert.Equal(new[] { 0.0, 0, 0, 10, 0, 0, -10, 0 }, polar.EnumerateArray().SelectMany(h => Ends(h.GetString())));
        }

        [Fact]
        public void LayoutIsPlottedToAPdf()
        {
            Cad.Open(Drawing);
            var path = Path.Combine(Path.GetTempPath(), "mcp-plot-" + Guid.NewGuid().ToString("N") + ".pdf");
            // An empty lines array is passed.
            var r = Mcp.Call("plot_layout", new { path, lines = new string[0] });
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            // The written file must begin with the PDF header.
            Assert.StartsWith("%PDF", File.ReadAllText(path));
        }

        [Fact]
        public void AttachedImageIsListedWithItsPixels()
        {
            Cad.Open(Drawing);
            var png = Path.Combine(Path.GetTempPath(), "mcp-image-" + Guid.NewGuid().ToString("N") + ".png");
            // A blank 20×10 bitmap saved as PNG gives known pixel dimensions to compare against.
            using (var bmp = new System.Drawing.Bitmap(20, 10)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            Assert.True(Mcp.Call("image_attach", new { path = png, x = 0, y = 0 }).GetProperty("ok").GetBoolean());
            var item = Mcp.Call("image_list").GetProperty("items")[0];
            Assert.Equal(new[] { 20.0, 10.0 }, item.GetProperty("pixels").EnumerateArray().Select(p => p.GetDouble()));
            // One attach gives one reference to the image.
            Assert.Equal(1, item.GetProperty("references").GetInt32());
        }

        [Fact]
        public void WindowSelectsOnlyWhatLiesInside()
        {
            Cad.Open(Drawing);
            // The window spans from -1 to 3001 and from -1 to 4001. That holds 2A and the
            // zero-length 2B, while circle 2C at (9000,9000) lies outside it.
            var handles = Mcp.Call("select_window", new { minx = -1, miny = -1, maxx = 3001, maxy = 4001 }).GetProperty("handles").EnumerateArray().Select(h => h.GetString()).ToList();
            Assert.Contains("2A", handles);
            Assert.DoesNotContain("2C", handles);
        }

        [Fact]
        public void BoxVolumeComesFromMassProperties()
        {
            Cad.Open(Drawing);
            var h = Mcp.Call("entity_create", new { type = "Box", @params = new { length = 10, width = 20, height = 30 } }).GetProperty("created")[0].GetProperty("handle").GetString();
            // The box is 10×20×30, so its volume is 6000.
            Assert.Equal(6000, Mcp.Call("mass_properties", new { handles = new[] { h } }).GetProperty("totalVolume").GetDouble(), 6);
        }

        [Fact]
        public void ClashCheckFindsTheInterpenetratingBoxesOnly()
        {
            Cad.Open(Drawing);
            // Box(x) creates a 10-unit cube centred at (x,0,0) and returns its handle.
            string Box(double x) => Mcp.Call("entity_create", new { type = "Box", @params = new { length = 10, width = 10, height = 10, center = new { x, y = 0, z = 0 } } })
                .GetProperty("created")[0].GetProperty("handle").GetString();
            // Box a spans x -5..5 and box b spans 1..11, so they overlap by 4 units. Box c at
            // x=100 touches neither.
            var a = Box(0); var b = Box(6); var c = Box(100);
            var r = Mcp.Call("clash_check", new { tolerance = 0.01 });
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal(3, r.GetProperty("solids").GetInt32());
            var pair = r.GetProperty("pairs").EnumerateArray().Single();
            // OrderBy(h == b) puts a first whichever order the pair is reported in.
            Assert.Equal(new[] { a, b }, new[] { pair.GetProperty("a").GetString(), pair.GetProperty("b").GetString() }.OrderBy(h => h == b));
            Assert.Equal("Interpenetrating", pair.GetProperty("kind").GetString());
            // Restricting the check to a and c leaves no clash.
            Assert.Equal(0, Mcp.Call("clash_check", new { handles = new[] { a, c } }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void ZeroLengthLineIsFound()
        {
            Cad.Open(Drawing);
            var r = Mcp.Call("quality_zero_length", new { space = "model" });
            Assert.Equal("2B", r.GetProperty("items")[0].GetProperty("handle").GetString());
        }

        [Fact]
        public void DuplicatesAcrossACellEdgeAreFound()
        {
            // The two centres are 0.2 apart, well within tolerance 1, but lie on either side of
            // x=2.
            Cad.Open("CIRCLE handle=4A center=1.9,0,0 radius=1\nCIRCLE handle=4B center=2.1,0,0 radius=1\n");
            var group = Mcp.Call("quality_duplicate", new { tolerance = 1 }).GetProperty("groups").EnumerateArray().Single();
            // Sorting the handles makes the check independent of the order within the group.
            Assert.Equal(new[] { "4A", "4B" }, group.GetProperty("probes").EnumerateArray().Select(p => p.GetProperty("handle").GetString()).OrderBy(h => h));
        }

        [Fact]
        public void DimensionStyleIsMadeCurrent()
        {
            Cad.Open(Drawing);
            // Creating the style with dimstyle_set must also make it the current dimension style.
            Mcp.Call("dimstyle_set", new { name = "算量", text_height = 3.5 });
            var list = Mcp.Call("dim_style_list");
            Assert.Equal("算量", list.GetProperty("current").GetString());
        }

        [Fact]
        public void RollbackTakesTheDrawingBackToTheBegin()
        {
            Cad.Open(Drawing);
            // The begin call marks the state that the rollback returns to.
            Assert.True(Mcp.Call("change_begin").GetProperty("ok").GetBoolean());
            Mcp.Call("entity_create", new { type = "Line", @params = new { start = new { x = 0, y = 0 }, end = new { x = 1, y = 1 } } });
            Assert.True(Mcp.Call("change_rollback").GetProperty("ok").GetBoolean());
            Assert.Equal(2, Mcp.Call("select_count", new { type = "Line" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void AttributeOfAnInsertIsWrittenAndRead()
        {
            Cad.Open(Drawing);
            // The block is built from circle 2C, and an attribute definition is added before any
            // insert exists.
            Mcp.Call("block_create", new { name = "房号", handles = new[] { "2C" } });
            Mcp.Call("block_attdef_create", new { block = "房号", tag = "NO", prompt = "编号", x = 0, y = 0, height = 100 });
            var insert = Mcp.Call("block_insert", new { name = "房号", position = new { x = 0, y = 0 } }).GetProperty("handle").GetString();
            // The insert existed before the definition took effect, so the sync adds the attribute
            // to that one insert.
            Assert.Equal(1, Mcp.Call("attribute_sync", new { block = "房号" }).GetProperty("added").GetInt32());
            Assert.Equal(1, Mcp.Call("attribute_set", new { handle = insert, tag = "NO", text = "B7" }).GetProperty("matched").GetInt32());
            Assert.Equal("B7", Mcp.Call("attribute_get", new { handle = insert }).GetProperty("attributes")[0].GetProperty("text").GetString());
        }

        [Fact]
        public void ExplodedInsertLeavesItsEntities()
        {
            Cad.Open(Drawing);
            Mcp.Call("block_create", new { name = "WIN", handles = new[] { "2A", "2C" } });
            var insert = Mcp.Call("block_insert", new { name = "WIN", position = new { x = 0, y = 0 } }).GetProperty("handle").GetString();
            // The block holds 2A and 2C, so exploding one insert of it yields two entities.
            Assert.Equal(2, Mcp.Call("explode", new { handle = insert }).GetProperty("created").GetArrayLength());
        }

        [Fact]
        public void TextIsReplacedAcrossTheDrawing()
        {
            Cad.Open(Drawing + "TEXT handle=2D position=0,0,0 height=250 text=一层平面\n");
            // Only the matching prefix of the one text is replaced, leaving the rest of the
            // string.
            Assert.Equal(1, Mcp.Call("find_replace_text", new { find = "一层", replace = "二层" }).GetProperty("count").GetInt32());
            Assert.Equal("二层平面", Mcp.Call("entity_query", new { type = "DBText" }).GetProperty("entities")[0].GetProperty("text").GetString());
        }

        [Fact]
        public void FormattedMultilineTextKeepsItsFormattingWhenReplaced()
        {
            // The doubled backslashes in the drawing text are read as one, so the contents hold a
            // font code around the first two characters.
            var doc = Cad.Open(Drawing + "MTEXT handle=2D location=0,0,0 height=250 contents=\"{\\\\fArial|b1;一层}平面\"\n");
            Assert.Equal(1, Mcp.Call("find_replace_text", new { find = "一层", replace = "二层" }).GetProperty("count").GetInt32());
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The MText is read straight from the database by handle 0x2D rather than through
                // a tool, so the raw contents with the font code are compared.
                var id = doc.Database.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(0x2D), 0);
                Assert.Equal("{\\fArial|b1;二层}平面", ((Autodesk.AutoCAD.DatabaseServices.MText)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).Contents);
            }
        }

        [Fact]
        public void CommandScriptAnswersThePrompts()
        {
            Cad.Open(Drawing);
            // ERASE is answered with handle 2A, so one line, 2B, must remain.
            Assert.True(Mcp.Call("command_script", new { lines = new[] { "_.ERASE", "2A" } }).GetProperty("ok").GetBoolean());
            Assert.Equal(1, Mcp.Call("select_count", new { type = "Line" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void EntitiesGoToExcelAndComeBack()
        {
            Cad.Open(Drawing);
            var path = Path.Combine(Path.GetTempPath(), "mcp-data-" + Guid.NewGuid().ToString("N") + ".xlsx");
            // The export writes one row per entity in the drawing: 2A, 2B and 2C.
            Assert.Equal(3, Mcp.Call("data_excel_roundtrip", new { action = "export", path }).GetProperty("rows").GetInt32());
            var read = Mcp.Call("data_excel_roundtrip", new { action = "read", path });
            // The first preview row starts with handle 2A.
            Assert.Equal("2A", read.GetProperty("preview")[0][0].GetString());
        }

        [Fact]
        public void ExcelKeepsTextOutsideTheBasicPlaneAndImportsItAsXData()
        {
            // The text includes a character outside the basic plane, stored as a UTF-16 surrogate
            // pair.
            Cad.Open(Drawing + "TEXT handle=2D position=0,0,0 height=250 text=柱😀\n");
            var path = Path.Combine(Path.GetTempPath(), "mcp-xdata-" + Guid.NewGuid().ToString("N") + ".xlsx");
            Mcp.Call("data_excel_roundtrip", new { action = "export", path });
            // preview[3][3] is the fourth column of the text entity's row, the fourth after 2A, 2B
            // and 2C.
            Assert.Equal("柱😀", Mcp.Call("data_excel_roundtrip", new { action = "read", path }).GetProperty("preview")[3][3].GetString());
            // All four rows are written, and the text column goes into extended data.
            Assert.Equal(4, Mcp.Call("data_excel_roundtrip", new { action = "import", path, valueColumn = "text", target = "xdata" }).GetProperty("written").GetInt32());
            // values[1] is the entry after the first one.
            Assert.Equal("柱😀", Mcp.Call("entity_xdata_get", new { handle = "2D" }).GetProperty("values")[1].GetProperty("value").GetString());
        }

        [Fact]
        public void ViewportIsAddedToALayout()
        {
            Cad.Open(Drawing);
            // The viewport is centred at x=100 with width 150, so its left edge is 100−75=25.
            Assert.True(Mcp.Call("layout_viewport_create", new { layout = "Layout1", centerX = 100, centerY = 100, width = 150, height = 100, scale = "1:100" }).GetProperty("ok").GetBoolean());
            // The created viewport is the second one listed for Layout1.
            var vp = Mcp.Call("layout_viewport_list", new { layout = "Layout1" }).GetProperty("viewports")[1];
            Assert.Equal(25, vp.GetProperty("left").GetDouble(), 6);
        }

        [Fact]
        public void StylesAreCreatedAndListed()
        {
            Cad.Open(Drawing);
            Mcp.Call("table_style_create", new { name = "算量表" });
            Assert.Contains("算量表", Mcp.Call("table_style_list").GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
            Mcp.Call("mleader_style_create", new { name = "引线", textHeight = 300 });
            var ml = Mcp.Call("mleader_style_list").GetProperty("items").EnumerateArray().Single(i => i.GetProperty("name").GetString() == "引线");
            Assert.Equal(300, ml.GetProperty("textHeight").GetDouble(), 6);
            // The text style list must report Standard as the current style.
            Assert.Equal("Standard", Mcp.Call("text_style_list").GetProperty("current").GetString());
        }

        [Fact]
        public void UnusedLayerIsPurged()
        {
            // The EMPTY layer is declared but nothing in the drawing is on it.
            Cad.Open("LAYER name=EMPTY color=3\n" + Drawing);
            // The count is only required to be at least 1, since other unused items may be purged
            // too.
            Assert.True(Mcp.Call("purge").GetProperty("purged").GetInt32() >= 1);
            Assert.DoesNotContain("EMPTY", Mcp.Call("layer_list").GetProperty("layers").EnumerateArray().Select(l => l.GetString()));
        }

        [Fact]
        public void HealthReportCountsTheZeroLengthLine()
        {
            Cad.Open(Drawing);
            var item = Mcp.Call("qa_health_report").GetProperty("items").EnumerateArray().First(i => i.GetProperty("metric").GetString() == "零长度曲线");
            Assert.Equal(1, item.GetProperty("value").GetInt32());
        }

        [Fact]
        public void RegionLosesTheHoleSubtracted()
        {
            Cad.Open(Drawing);
            // Region(a, b) builds a square region from corner (a,a) to (b,b) and returns its
            // handle.
            string Region(double a, double b) => Mcp.Call("entity_create", new { type = "region", @params = new { points = new[] { new { x = a, y = a }, new { x = b, y = a }, new { x = b, y = b }, new { x = a, y = b } } } })
                .GetProperty("created")[0].GetProperty("handle").GetString();
            var outer = Region(0, 100);
            var hole = Region(40, 60);
            Assert.True(Mcp.Call("region_boolean", new { operation = "subtract", handles = new[] { outer, hole } }).GetProperty("ok").GetBoolean());
            // The outer square has area 100²=10000 and the hole 20²=400. The subtract keeps the
            // outer handle with 9600.
            Assert.Equal(9600, Mcp.Call("entity_measure", new { handle = outer }).GetProperty("area").GetDouble(), 6);
        }

        [Fact]
        public void SceneDiffShowsWhatWasAdded()
        {
            Cad.Open(Drawing);
            // The snapshot id marks the scene state that the diff compares against.
            var snap = Mcp.Call("scene_snapshot").GetProperty("data").GetProperty("snapshotId").GetString();
            Mcp.Call("entity_create", new { type = "Circle", @params = new { center = new { x = 0, y = 0 }, radius = 5 } });
            var diff = Mcp.Call("scene_diff", new { since = snap }).GetProperty("data");
            Assert.Equal(1, diff.GetProperty("addedCount").GetInt32());
            // After one circle is added, the diff must show one addition and no removals.
            Assert.Equal(0, diff.GetProperty("removedCount").GetInt32());
        }

        [Fact]
        public void CircleExtrudesToACylinder()
        {
            Cad.Open(Drawing);
            var r = Mcp.Call("solid_extrude", new { profile = "2C", height = 10 });
            // A radius-100 circle extruded 10 high gives π·100²·10, about 314159.27, checked to 3
            // places.
            Assert.Equal(Math.PI * 100 * 100 * 10, r.GetProperty("volume").GetDouble(), 3);
        }

        [Fact]
        public void UcsSetIsReadBack()
        {
            Cad.Open(Drawing);
            // Only x and y are given for the origin, and z reads back as 0.
            Mcp.Call("ucs_set", new { origin = new { x = 100, y = 200 } });
            var ucs = Mcp.Call("ucs_get");
            Assert.False(ucs.GetProperty("world").GetBoolean());
            Assert.Equal(new[] { 100.0, 200.0, 0.0 }, ucs.GetProperty("origin").EnumerateArray().Select(v => v.GetDouble()));
        }

        [Fact]
        public void XrefAndUnderlayAreAttachedAndListed()
        {
            Cad.Open(Drawing);
            var dwg = Path.Combine(Path.GetTempPath(), "mcp-xref-" + Guid.NewGuid().ToString("N") + ".dwg");
            // The xref file uses the same text drawing format, and its existing path lets the xref
            // resolve.
            File.WriteAllText(dwg, "LINE start=0,0,0 end=10,0,0\n");
            Mcp.Call("xref_attach", new { path = dwg, name = "底图" });
            Assert.True(Mcp.Call("xref_list").GetProperty("items")[0].GetProperty("resolved").GetBoolean());
            var pdf = Path.Combine(Path.GetTempPath(), "mcp-underlay-" + Guid.NewGuid().ToString("N") + ".pdf");
            // plot_layout writes a real PDF that then serves as the underlay source.
            Mcp.Call("plot_layout", new { path = pdf, lines = new string[0] });
            Assert.True(Mcp.Call("underlay_attach", new { kind = "pdf", path = pdf }).GetProperty("ok").GetBoolean());
            Assert.Equal(1, Mcp.Call("underlay_list").GetProperty("count").GetInt32());
        }

        [Fact]
        public void GroupIsMadeListedAndDissolved()
        {
            Cad.Open(Drawing);
            Assert.Equal(2, Mcp.Call("group_create", new { name = "G1", handles = new[] { "2A", "2C" } }).GetProperty("count").GetInt32());
            // The group lists its members in the order they were given.
            Assert.Equal(new[] { "2A", "2C" }, Mcp.Call("group_list").GetProperty("items")[0].GetProperty("handles").EnumerateArray().Select(h => h.GetString()));
            Mcp.Call("group_dissolve", new { name = "G1" });
            Assert.Equal(0, Mcp.Call("group_list").GetProperty("count").GetInt32());
            // Dissolving the group keeps its members. The two lines, 2A and 2B, are still there.
            Assert.Equal(2, Mcp.Call("select_count", new { type = "Line" }).GetProperty("count").GetInt32());
        }

        [Fact]
        public void SystemVariableSetIsReadBack()
        {
            Cad.Open(Drawing);
            Assert.True(Mcp.Call("sysvar_set", new { name = "LTSCALE", value = 2 }).GetProperty("ok").GetBoolean());
            // The value is sent as the number 2 and read back as the string "2".
            Assert.Equal("2", Mcp.Call("sysvar_get", new { name = "LTSCALE" }).GetProperty("value").GetString());
        }

        /// <summary>
        /// The alignment starts at (0,0), station 0, heading 90°, elevation 10. Its first point is
        /// (300,0) with radius 200 and 40-unit spirals, and it ends at (500,200). The profile rises
        /// to 14 at station 200, where a radius-3000 vertical curve sits, and ends at 12 at station
        /// 400.
        /// </summary>
        private static readonly object Road = new
        {
            id = "A1", name = "主线", start_station = 0, start_x = 0, start_y = 0, start_azimuth_deg = 90, profile_start_elevation = 10,
            curves = new[] { new { x = 300, y = 0, radius = 200, spiral = 40 }, new { x = 500, y = 200, radius = 0, spiral = 0 } },
            profile = new[] { new { station = 200, elevation = 14, radius = 3000 }, new { station = 400, elevation = 12, radius = 0 } },
        };

        [Fact]
        public void AlignmentPutIsReadBackAndWalked()
        {
            Cad.Open(Drawing);
            Assert.True(Mcp.Call("alignment_put", Road).GetProperty("ok").GetBoolean());
            Assert.Equal(200, Mcp.Call("alignment_get", new { id = "A1" }).GetProperty("curves")[0].GetProperty("radius").GetDouble());
            // Station 100 is still on the straight toward (300,0), so x=100. The grade is
            // (14−10)/200 = 2% and the next is −1%. The vertical curve is 3%×3000 = 90 long,
            // covering 155..245, so station 100 is on the grade at 10+2 = 12.
            var p = Mcp.Call("alignment_forward", new { id = "A1", station = 100 });
            Assert.Equal(100, p.GetProperty("x").GetDouble(), 6);
            Assert.Equal(12, p.GetProperty("z").GetDouble(), 6);
        }

        [Fact]
        public void AlignmentStartStationIsCountedOnce()
        {
            Cad.Open(Drawing);
            // The start station is 1000, and the first leg runs from the default origin to
            // (200,0).
            Mcp.Call("alignment_put", new { id = "K1", start_station = 1000, start_azimuth_deg = 90, curves = new[] { new { x = 200, y = 0 }, new { x = 500, y = 0 } } });
            // The point (150,20) projects 150 along that leg, so its station is 1000+150=1150, not
            // 150 and not 1150 plus another 1000.
            Assert.Equal(1150, Mcp.Call("alignment_inverse", new { id = "K1", x = 150, y = 20 }).GetProperty("station").GetDouble(), 6);
        }

        [Fact]
        public void TerrainPutCarriesTheRoadEarthwork()
        {
            Cad.Open(Drawing);
            // Four corners and one interior point are triangulated as the interior point joined to
            // each side, making 4 triangles. They cover x from -50 to 600 and y from -50 to 300.
            var tin = Mcp.Call("terrain_put", new { id = "T1", points = new[] { new[] { -50.0, -50, 8 }, new[] { 600.0, -50, 9 }, new[] { 600.0, 300, 11 }, new[] { -50.0, 300, 10 }, new[] { 250.0, 100, 9.5 } } });
            Assert.Equal(4, tin.GetProperty("triangle_count").GetInt32());
            Mcp.Call("alignment_put", Road);
            var earth = Mcp.Call("alignment_earthwork", new { id = "A1", ground_mode = "tin", terrain_id = "T1" });
            // The whole road lies inside that area, so every section finds ground.
            Assert.Equal(0, earth.GetProperty("missing_ground_sections").GetInt32());
            Assert.True(earth.GetProperty("total_fill").GetDouble() > 0);
        }

        [Fact]
        public void TerrainGetOutsideTheModelIsNotCovered()
        {
            Cad.Open(Drawing);
            Mcp.Call("terrain_put", new { id = "T2", points = new[] { new[] { 0.0, 0, 8 }, new[] { 10.0, 0, 9 }, new[] { 0.0, 10, 10 } } });
            // (50,50) lies outside the triangle spanning 0..10, so the result reports uncovered
            // and carries no z.
            var r = Mcp.Call("terrain_get", new { id = "T2", x = 50, y = 50 });
            Assert.False(r.GetProperty("covered").GetBoolean(), r.ToString());
            Assert.False(r.TryGetProperty("z", out _));
        }

        [Fact]
        public void TerrainPutWithoutIdAfterADeletionKeepsTheStoredTerrains()
        {
            Cad.Open(Drawing);
            var points = new[] { new[] { 0.0, 0, 8 }, new[] { 10.0, 0, 9 }, new[] { 0.0, 10, 10 } };
            // The first two puts without an id are named T1 and T2.
            Mcp.Call("terrain_put", new { points });
            Mcp.Call("terrain_put", new { points });
            Mcp.Call("terrain_delete", new { id = "T1" });
            // One terrain stored, T2: the next default id is T3, not T2 again.
            Assert.Equal("T3", Mcp.Call("terrain_put", new { points }).GetProperty("id").GetString());
            // The list holds T2 and T3.
            Assert.Equal(2, Mcp.Call("terrain_list").GetProperty("count").GetInt32());
        }

        [Fact]
        public void FeatureRouteOpensItsPanel()
        {
            Cad.Open(Drawing);
            // The route must report that it executed before its window is looked for.
            var run = Mcp.Call("cadqto_route_run", new { route = "CADQTO_CDTJ" });
            Assert.True(run.GetProperty("data").GetProperty("executed").GetBoolean(), run.ToString());
            var windows = Mcp.Call("ui_windows").GetProperty("data").GetProperty("windows").EnumerateArray().Select(w => w.GetProperty("Title").GetString());
            Assert.Contains("长度统计 (CDTJ)", windows);
            // The panel is closed so later window tests do not find it.
            Mcp.Call("ui_close_window", new { window = "长度统计" });
        }

        [Fact]
        public void ModelCheckReportsTheMissingComponent()
        {
            Cad.Open(Drawing);
            // The drawing has no column, so expecting one fails with reason missing.
            var r = Mcp.Call("model_check_spec", new { expect = new[] { new { kind = "column", count = 1 } } });
            Assert.Equal("fail", r.GetProperty("status").GetString());
            Assert.Equal("missing", r.GetProperty("failures")[0].GetProperty("reason").GetString());
        }

        [Fact]
        public void ModelCheckPassesAKindExpectedToBeAbsent()
        {
            Cad.Open(Drawing);
            // Expecting zero of an absent kind passes.
            var r = Mcp.Call("model_check_spec", new { expect = new[] { new { kind = "column", count = 0 } } });
            Assert.Equal("pass", r.GetProperty("status").GetString());
        }

        [Fact]
        public void BatchStepGetsItsNullArgumentAsNull()
        {
            Mcp.Start();
            // The null dim must reach the handler as null. The handler then reports dim as length.
            var r = Mcp.Call("cadqto_api_batch", new { ops = new[] { new { api = "general.units.convert", args = new { value = 3, dim = (string)null } } } });
            Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
            Assert.Equal("length", r.GetProperty("data").GetProperty("result").GetProperty("data").GetProperty("dim").GetString());
        }

        [Fact]
        public void OpenWindowIsListedAndClosed()
        {
            Mcp.Start();
            // The form is shown on the test thread. Mcp.Send pumps DoEvents, so tool calls that
            // Invoke onto this form get answered.
            var form = new Form { Text = "测试对话框", ShowInTaskbar = false };
            form.Show();
            try
            {
                var windows = Mcp.Call("ui_windows").GetProperty("data").GetProperty("windows").EnumerateArray().Select(w => w.GetProperty("Title").GetString());
                Assert.Contains("测试对话框", windows);
                // Closing through the tool must report ok. The finally block closes the form only
                // if the tool left it open.
                Assert.True(Mcp.Call("ui_close_window", new { window = "测试对话框" }).GetProperty("ok").GetBoolean());
            }
            finally { if (!form.IsDisposed) form.Close(); }
        }
    }
}
