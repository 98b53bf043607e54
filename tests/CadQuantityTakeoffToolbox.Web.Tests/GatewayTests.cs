// Endpoint tests of the web gateway: status page, ping, scan, batch tasks and the optional token.
// The batch test runs the console engine (stubs/AutoCAD/accoreconsole under Mono) with the built
// headless plug-in (out/plugin), as the gateway does in use.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CadQuantityTakeoffToolbox.Web.Tests;

/// <summary>
/// Hosts the web gateway in-process and checks its endpoints over HTTP. Gateway builds a host that
/// points at the repository's console engine and its headless plug-in folder, with an optional
/// bearer token. The tests cover the status page, ping, token refusal, folder scanning, and batch
/// tasks. The batch tests start a task, then poll it by id until it leaves running or two minutes
/// pass.
/// </summary>
public class GatewayTests
{
    /// <summary>
    /// The repository root is found once, by walking up from the test output folder until
    /// CadQuantityTakeoffToolbox.sln is found. If no folder has it, dir! throws.
    /// </summary>
    private static readonly string Repo = FindRepo();

    private static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "CadQuantityTakeoffToolbox.sln"))) dir = dir.Parent;
        return dir!.FullName;
    }

    /// <summary>The gateway in-process, with the settings the README gives it (and a token if asked).</summary>
    private static HttpClient Gateway(string? token = null, string? headlessDir = null)
    {
        // CreateClient builds the host inside the try while the token variable is set. The finally
        // block clears it so later gateways run without a token.
        Environment.SetEnvironmentVariable("CADQTO_GATEWAY_TOKEN", token);
        try
        {
            // The engine path always points at the repository's accoreconsole. The plug-in folder
            // is out/plugin unless headlessDir overrides it.
            var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
                .UseSetting("CADQTO_ACCORE", Path.Combine(Repo, "stubs", "AutoCAD", "accoreconsole"))
                .UseSetting("CADQTO_HEADLESS_DIR", headlessDir ?? Path.Combine(Repo, "out", "plugin")));
            return factory.CreateClient();
        }
        finally { Environment.SetEnvironmentVariable("CADQTO_GATEWAY_TOKEN", null); }
    }

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cadqto-gw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static async Task<JsonElement> Json(HttpResponseMessage r) => JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task StatusPageShowsTheEngineSettings()
    {
        var html = await Gateway().GetStringAsync("/");
        Assert.Contains("CAD 算量网关", html);
        // The status row must show the configured engine path followed by ✅.
        Assert.Contains("accoreconsole</td><td><code>" + Path.Combine(Repo, "stubs", "AutoCAD", "accoreconsole") + "</code> ✅", html);
    }

    [Fact]
    public async Task PingAnswersWithTheEngineAndPluginFound()
    {
        var ping = await Json(await Gateway().GetAsync("/api/ping"));
        Assert.True(ping.GetProperty("ok").GetBoolean());
        Assert.True(ping.GetProperty("accoreExists").GetBoolean());
        Assert.True(ping.GetProperty("headlessExists").GetBoolean());
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndPingStaysOpen()
    {
        // With a token set, a wrong bearer value gets 401 on scan, ping stays reachable, and the
        // right value gets 200.
        var client = Gateway("s3cret-token");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "wrong");
        var refused = await client.PostAsJsonAsync("/api/scan", new { dir = Path.GetTempPath() });
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/ping")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "s3cret-token");
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/scan", new { dir = Path.GetTempPath() })).StatusCode);
    }

    [Fact]
    public async Task ScanListsTheDrawingsOfAFolder()
    {
        var dir = TempDir();
        // Only a.dwg sits at the top level: notes.txt is not a drawing, and sub/b.dwg is counted
        // only when recursive is set (count 2).
        File.WriteAllText(Path.Combine(dir, "a.dwg"), "");
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "sub", "b.dwg"), "");
        var client = Gateway();

        var top = await Json(await client.PostAsJsonAsync("/api/scan", new { dir }));
        Assert.Equal(new[] { Path.Combine(dir, "a.dwg") }, top.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
        var all = await Json(await client.PostAsJsonAsync("/api/scan", new { dir, recursive = true }));
        Assert.Equal(2, all.GetProperty("count").GetInt32());
        // A missing folder is reported in the body as ok = false; the HTTP status is not checked.
        var missing = await Json(await client.PostAsJsonAsync("/api/scan", new { dir = Path.Combine(dir, "nope") }));
        Assert.False(missing.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task TaskTakesOffEachDrawingAndKeepsAFailureToItsDrawing()
    {
        var dir = TempDir();
        var good = Path.Combine(dir, "good.dwg");
        // The good drawing has two 0.4 × 0.5 m columns and one 4 × 3 m slab.
        File.WriteAllText(good, string.Join("\n",
            "HEADER insunits=4",
            "LWPOLYLINE layer=柱 closed=1 vertices=0,0;400,0;400,500;0,500",
            "LWPOLYLINE layer=柱 closed=1 vertices=6000,0;6400,0;6400,500;6000,500",
            "LWPOLYLINE layer=板 closed=1 vertices=0,0;4000,0;4000,3000;0,3000"));
        var bad = Path.Combine(dir, "bad.dwg");
        // The bad drawing holds an unknown record, so its takeoff fails and the error names the
        // missing result.json.
        File.WriteAllText(bad, "NOT_A_RECORD x=1\n");
        var client = Gateway();

        // Starting a task returns its id and file count at once; the drawings are taken off
        // afterwards, so the test polls.
        var start = await Json(await client.PostAsJsonAsync("/api/tasks", new { files = new[] { good, bad } }));
        Assert.Equal(2, start.GetProperty("total").GetInt32());
        var id = start.GetProperty("taskId").GetString();
        JsonElement task;
        // Polling runs every 500 ms while the status is running, for at most two minutes. If time
        // runs out, the status stays running and the next assert fails.
        var until = DateTime.Now.AddMinutes(2);
        do
        {
            await Task.Delay(500);
            task = await Json(await client.GetAsync("/api/tasks/" + id));
        } while (task.GetProperty("status").GetString() == "running" && DateTime.Now < until);

        Assert.Equal("done", task.GetProperty("status").GetString());
        Assert.Equal(1, task.GetProperty("failed").GetInt32());
        var drawings = task.GetProperty("drawings").EnumerateArray().ToList();
        // Drawing results come back in the order submitted, so index 1 is the bad drawing.
        Assert.Equal("done", drawings[0].GetProperty("status").GetString());
        Assert.Equal("failed", drawings[1].GetProperty("status").GetString());
        Assert.Contains("result.json", drawings[1].GetProperty("error").GetString());
        var qty = task.GetProperty("summary").EnumerateArray()
            .ToDictionary(i => i.GetProperty("itemCode").GetString()!, i => i.GetProperty("quantity").GetDouble());
        // The summary totals only the drawing that succeeded: 2 columns × 0.2 m² × 3 m = 1.2 m³.
        Assert.Equal(1.2, qty["010502001"], 3);   // 2 根柱 0.4×0.5×3
        Assert.Equal(1.44, qty["010505001"], 3);  // 板 4×3×0.12
        // An unknown task id is answered with ok = false.
        Assert.False((await Json(await client.GetAsync("/api/tasks/none"))).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task PluginFolderWithASpaceAndChineseNameLoads()
    {
        var dir = TempDir();
        var plugin = Path.Combine(dir, "插件 目录");
        // A symbolic link gives the built plug-in folder a path with a space and Chinese
        // characters, which the engine must still load from.
        Directory.CreateSymbolicLink(plugin, Path.Combine(Repo, "out", "plugin"));
        var drawing = Path.Combine(dir, "a.dwg");
        File.WriteAllText(drawing, "HEADER insunits=4\nLWPOLYLINE layer=板 closed=1 vertices=0,0;4000,0;4000,3000;0,3000\n");
        var client = Gateway(headlessDir: plugin);

        var id = (await Json(await client.PostAsJsonAsync("/api/tasks", new { files = new[] { drawing } }))).GetProperty("taskId").GetString();
        JsonElement task;
        var until = DateTime.Now.AddMinutes(2);
        do
        {
            await Task.Delay(500);
            task = await Json(await client.GetAsync("/api/tasks/" + id));
        } while (task.GetProperty("status").GetString() == "running" && DateTime.Now < until);

        // Success here means the plug-in loaded through that path and took off the slab.
        Assert.Equal("done", task.GetProperty("drawings")[0].GetProperty("status").GetString());
    }
}
