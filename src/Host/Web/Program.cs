/*
 * Runs a local web gateway over one TakeoffService. Every request first passes a middleware that
 * checks the Origin header when no token is set and checks a bearer token when one is. A status
 * page and /api/ping report the accoreconsole path, the plug-in folder and the parallelism.
 * /api/scan lists the .dwg files in a folder, POST /api/tasks starts a task for a file list and
 * returns its id, and GET /api/tasks/{id} is polled for progress, per-drawing results and a
 * summary. Logging goes only to a file, with writes serialized by one lock.
 */
using System.Text;
using System.Text.Json;
using CadQuantityTakeoffToolbox.Host.Web;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:19527");

// The default providers are removed, so the file logger is the only log sink.
builder.Logging.ClearProviders();
builder.Logging.AddProvider(new FileLoggerProvider(LogPath()));
// CORS accepts every origin, and the origin restriction is enforced by the middleware below
// instead.
builder.Services.AddCors(o => o.AddDefaultPolicy(p =>
    p.SetIsOriginAllowed(_ => true).AllowAnyHeader().AllowAnyMethod()));
// As a singleton, the instance that Start stores a task in is the same one a later GET reads it
// back from.
builder.Services.AddSingleton<TakeoffService>();

var app = builder.Build();
app.UseCors();

// 共享 token（可选）：环境变量 CADQTO_GATEWAY_TOKEN 若设了且请求头不匹配则 401。
// 不设则不校验。
var token = Environment.GetEnvironmentVariable("CADQTO_GATEWAY_TOKEN");
if (string.IsNullOrWhiteSpace(token))
    app.Logger.LogWarning("未设置 CADQTO_GATEWAY_TOKEN —— 本机任意进程都能调这个网关（仅开发态可接受）");

app.Use(async (ctx, next) =>
{
    // Without a token, a browser page is served only from this machine's own (loopback) origin.
    var origin = ctx.Request.Headers.Origin.ToString();
    if (string.IsNullOrWhiteSpace(token) && origin.Length > 0 && !IsLoopbackOrigin(origin))
    {
        ctx.Response.StatusCode = 403;
        return;
    }
    // With no token every request passes. With a token, the ping and the root page stay open.
    if (string.IsNullOrWhiteSpace(token)
        || ctx.Request.Path.StartsWithSegments("/api/ping")
        || ctx.Request.Path == "/")
    {
        await next();
        return;
    }
    var auth = ctx.Request.Headers.Authorization.ToString();
    // The comparison is exact and case-sensitive, so "bearer <token>" or an extra space fails.
    if (auth != "Bearer " + token)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { ok = false, error = "缺少或错误的 token" });
        return;
    }
    await next();
});

// The existence checks run on every request, so the page reflects the current disk state.
app.MapGet("/", (TakeoffService svc) => Results.Content(
    "<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>CAD算量网关</title>\r\n" +
    "<style>body{font:14px/1.6 system-ui,\"Microsoft YaHei\";margin:40px;color:#222}\r\n" +
    "code{background:#f4f4f4;padding:2px 6px;border-radius:3px}\r\n" +
    "td{padding:2px 10px 2px 0}</style></head><body>\r\n" +
    "<h2>CAD 算量网关 · 运行中</h2>\r\n" +
    "<table>\r\n" +
    "<tr><td>版本</td><td><code>0.1.0</code></td></tr>\r\n" +
    $"<tr><td>accoreconsole</td><td><code>{svc.AccorePath}</code> {(File.Exists(svc.AccorePath) ? "✅" : "❌ 不存在")}</td></tr>\r\n" +
    $"<tr><td>headless 插件</td><td><code>{svc.HeadlessDir}</code> {(Directory.Exists(svc.HeadlessDir) ? "✅" : "❌ 不存在")}</td></tr>\r\n" +
    $"<tr><td>并行度</td><td>{svc.MaxParallel}</td></tr>\r\n" +
    $"<tr><td>token</td><td>{(string.IsNullOrWhiteSpace(token) ? "未启用（开发态）" : "已启用")}</td></tr>\r\n" +
    "</table>\r\n" +
    "<p>接口：<code>GET /api/ping</code> · <code>POST /api/scan</code> · <code>POST /api/tasks</code> · <code>GET /api/tasks/{id}</code></p>\r\n" +
    "</body></html>",
    "text/html; charset=utf-8"));

app.MapGet("/api/ping", (TakeoffService svc) => Results.Json(new
{
    ok = true,
    version = "0.1.0",
    accore = svc.AccorePath,
    accoreExists = File.Exists(svc.AccorePath),
    headless = svc.HeadlessDir,
    headlessExists = Directory.Exists(svc.HeadlessDir),
    maxParallel = svc.MaxParallel,
    time = DateTime.Now
}));

app.MapPost("/api/scan", async (HttpRequest http) =>
{
    ScanRequest? req;
    try
    {
        // A malformed body is answered with HTTP 200 and ok:false rather than an error status.
        req = await JsonSerializer.DeserializeAsync<ScanRequest>(http.Body, GatewayJson.Opts);
    }
    catch (Exception ex)
    {
        return Results.Json(new { ok = false, error = "请求体解析失败：" + ex.Message });
    }
    // This covers a null body, a blank Dir and a folder that does not exist. req?.Dir keeps the
    // message building when req is null.
    if (req == null || string.IsNullOrWhiteSpace(req.Dir) || !Directory.Exists(req.Dir))
        return Results.Json(new { ok = false, error = "目录不存在：" + req?.Dir });
    try
    {
        // Sorting ignoring case gives a stable order. A GetFiles failure, such as an unreadable
        // subfolder during a recursive search, is returned as ok:false below.
        var files = Directory.GetFiles(req.Dir, "*.dwg",
                req.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Results.Json(new { ok = true, count = files.Count, files });
    }
    catch (Exception ex)
    {
        return Results.Json(new { ok = false, error = ex.Message });
    }
});

app.MapPost("/api/tasks", async (HttpRequest http, TakeoffService svc) =>
{
    StartRequest? req;
    try
    {
        req = await JsonSerializer.DeserializeAsync<StartRequest>(http.Body, GatewayJson.Opts);
    }
    catch (Exception ex)
    {
        return Results.Json(new { ok = false, error = "请求体解析失败：" + ex.Message });
    }
    // A missing or JSON-null files list becomes empty and is refused.
    var files = req?.Files ?? new List<string>();
    if (files.Count == 0)
        return Results.Json(new { ok = false, error = "files 为空" });
    var task = svc.Start(files);
    // The reply comes back at once with the task id. Results are fetched by polling GET
    // /api/tasks/{id}.
    return Results.Json(new { ok = true, taskId = task.Id, total = task.Total });
});

app.MapGet("/api/tasks/{id}", (string id, TakeoffService svc) =>
{
    var task = svc.Get(id);
    if (task == null)
        return Results.Json(new { ok = false, error = "任务不存在：" + id });
    // elapsedMs is rounded to whole milliseconds, e.g. 1234.6 becomes 1235.
    return Results.Json(new
    {
        ok = true,
        task.Id,
        task.Status,
        task.Total,
        task.Done,
        task.Failed,
        startedAt = task.StartedAt,
        finishedAt = task.FinishedAt,
        drawings = task.Drawings.Select(d => new
        {
            d.Source,
            d.Status,
            d.Error,
            d.SelectedCount,
            d.MemberCount,
            elapsedMs = Math.Round(d.ElapsedMs),
            d.Items
        }),
        summary = task.Summary()
    });
});

// An origin that does not parse as an absolute URI, such as the literal "null", counts as not
// loopback.
static bool IsLoopbackOrigin(string origin) =>
    Uri.TryCreate(origin, UriKind.Absolute, out var u) && u.IsLoopback;

// This is called while the builder is set up, so the log folder exists before the first write.
string LogPath()
{
    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
    Directory.CreateDirectory(dir);
    return Path.Combine(dir, "gateway.log");
}

app.Logger.LogInformation("网关已启动 http://127.0.0.1:19527");
app.Run();

// ---------------- JSON 样板 ----------------
internal static class GatewayJson
{
    /// <summary>
    /// Matching ignores case, so "dir" and "Dir" both bind.
    /// </summary>
    internal static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };
}
public sealed class ScanRequest
{
    public string Dir { get; set; } = null!;
    public bool Recursive { get; set; }
}
public sealed class StartRequest
{
    /// <summary>
    /// A JSON null still sets this to null, which the ?? in /api/tasks covers.
    /// </summary>
    public List<string> Files { get; set; } = new();
}

// 网关自己的一份文件日志 —— 写到 %LOCALAPPDATA%\CadQto\gateway.log（无轮转，看着玩）
public sealed class FileLoggerProvider(string path)
    : Microsoft.Extensions.Logging.ILoggerProvider
{
    /// <summary>
    /// One lock is shared by every logger from this provider, so lines from different categories
    /// never interleave in the file.
    /// </summary>
    private readonly object _gate = new();
    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName) => new FileLogger(path, _gate, categoryName);
    public void Dispose() { }

    private sealed class FileLogger(string filePath, object gate, string categoryName) : Microsoft.Extensions.Logging.ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// Only Information and higher are written, and Debug and Trace are dropped.
        /// </summary>
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) =>
            logLevel >= Microsoft.Extensions.Logging.LogLevel.Information;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel,
                                 Microsoft.Extensions.Logging.EventId eventId,
                                 TState state, Exception? exception,
                                 Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // A line looks like "[14:03:07.125] Information Microsoft.Hosting.Lifetime | message".
            // The width of 5 only pads shorter level names.
            var msg = $"[{DateTime.Now:HH:mm:ss.fff}] {logLevel,-5} {categoryName} | {formatter(state, exception)}";
            if (exception != null) msg += Environment.NewLine + exception;
            // Each call opens, appends and closes the file, without a BOM. Write errors are
            // swallowed so logging never fails a request.
            try { lock (gate) File.AppendAllText(filePath, msg + Environment.NewLine, new UTF8Encoding(false)); }
            catch { }
        }
    }
}
