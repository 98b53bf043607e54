/*
 * Serves an MCP endpoint over HttpListener on localhost. It offers two transports side by side:
 * the older HTTP+SSE pair (/sse opens a stream, /messages posts requests whose replies are pushed
 * onto that stream) and a single /mcp endpoint that answers each POST directly as JSON or as one
 * SSE event. It also offers a plain /rpc tool listing. All of these paths require a bearer token.
 * Start must run before requests arrive, because it creates the cancellation source that GetMcp
 * and Stop rely on. Session maps are shared across request tasks under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CadQuantityTakeoffToolbox.McpServer;

/// <summary>
/// HTTP MCP 服务。
/// 开源稳定版继续保留旧版 HTTP+SSE；
/// 同时以并行 Streamable HTTP POST endpoint 支持新版客户端。
/// </summary>
public sealed partial class McpHttpServer
{
    private readonly McpToolEngine _engine;
    private readonly MainThreadBridge _bridge;
    private readonly HttpListener _listener = new HttpListener();
    /// <summary>
    /// Legacy SSE session id to the writer of that client's open event stream; Post looks up
    /// writers here to deliver replies.
    /// </summary>
    private readonly Dictionary<string, StreamWriter> _sse = new Dictionary<string, StreamWriter>();
    /// <summary>
    /// Session ids issued by /mcp initialize; only the keys matter, the value is always true.
    /// </summary>
    private readonly Dictionary<string, bool> _sessions = new Dictionary<string, bool>();
    /// <summary>
    /// Guards both session maps, since each request runs on its own task.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Created in Start and cancelled in Stop; GetMcp reads it to end its keep-alive loops.
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// Overwrites protocolVersion in every /mcp initialize result, whatever Process returned.
    /// </summary>
    private const string ModernProtocolVersion = "2025-03-26";

    public McpHttpServer(McpToolEngine engine, MainThreadBridge bridge)
    {
        _engine = engine;
        _bridge = bridge;
    }

    public void Start(int port)
    {
        // The prefix is added once, before the retry loop, so each retry restarts the same
        // listener.
        _listener.Prefixes.Add("http://localhost:" + port + "/");
        // Counts failed starts: the sixth failure logs and rethrows, after five 2-second waits
        // (about 10 seconds in all).
        int tries = 0;
        while (true)
        {
            try
            {
                _listener.Start();
                break;
            }
            catch (Exception exception)
            {
                tries++;
                if (tries >= 6)
                {
                    try
                    {
                        // Overwrites the error file with only the start failure, then the original
                        // exception propagates to the caller.
                        File.WriteAllText(Path.Combine(McpExtensionApplication.IpcDir(), "http_err.txt"), "start: " + exception.Message);
                    }
                    catch
                    {
                    }
                    throw;
                }
                Thread.Sleep(2000);
            }
        }

        _cts = new CancellationTokenSource();
        // The accept loop runs on a pool thread so Start returns once the listener is up.
        Task.Run(() => AcceptLoop(_cts.Token));
        try
        {
            File.WriteAllText(Path.Combine(McpExtensionApplication.IpcDir(), "http_ok.txt"), "listening on " + port);
        }
        catch
        {
        }
    }

    public void Stop()
    {
        try
        {
            _cts?.Cancel();
            // Stopping the listener makes the pending GetContextAsync throw, which ends
            // AcceptLoop.
            _listener.Stop();
            _listener.Close();
        }
        catch
        {
        }
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                // Throws once the listener is stopped or closed; the loop then exits instead of
                // spinning.
                ctx = await _listener.GetContextAsync();
            }
            catch
            {
                break;
            }

            // Each request gets its own task, so long-lived SSE streams never block accepting new
            // connections.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            string method = ctx.Request.HttpMethod;

            // Preflight is answered before the token check, so browsers can send OPTIONS without
            // credentials.
            if (method == "OPTIONS")
            {
                OptionsMcp(ctx);
                return;
            }

            // Only these paths need a token; any other path falls through to 404 without one.
            if ((path == "/mcp" || path == "/sse" || path == "/messages" ||
                 path == "/rpc" || path == "/rpc/tools") &&
                !McpTokenStore.IsAuthorized(ctx.Request.Headers["Authorization"]))
            {
                WriteUnauthorized(ctx);
                return;
            }

            if (method == "GET" && path == "/sse")
            {
                await Sse(ctx);
                return;
            }

            if (method == "POST" && path == "/messages")
            {
                await Post(ctx);
                return;
            }

            // Other methods on /mcp fall through to the 404 below.
            if (path == "/mcp")
            {
                if (method == "POST")
                {
                    await PostMcp(ctx);
                    return;
                }
                if (method == "GET")
                {
                    await GetMcp(ctx);
                    return;
                }
                if (method == "DELETE")
                {
                    await DeleteMcp(ctx);
                    return;
                }
            }

            if (path == "/rpc/tools" && method == "GET")
            {
                await GetRpcTools(ctx);
                return;
            }

            if (path == "/rpc" && method == "POST")
            {
                await HandleOneAsync(ctx);
                return;
            }

            ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
        catch
        {
            try
            {
                ctx.Response.Close();
            }
            catch
            {
            }
        }
    }

    private void WriteUnauthorized(HttpListenerContext ctx)
    {
        // CORS headers go on the 401 as well, so browser clients can read the rejection.
        AddCors(ctx);
        ctx.Response.StatusCode = 401;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        try
        {
            ctx.Response.Headers.Add("WWW-Authenticate", "Bearer error=\"invalid_token\"");
        }
        catch
        {
        }

        // The body tells the caller where the token file lives and how to form the header.
        var body = new Dictionary<string, object>
        {
            ["error"] = "invalid_token",
            ["message"] = "MCP 需要 Bearer 令牌。令牌文件："
                + McpTokenStore.TokenPath
                + "；请求头：Authorization: Bearer <token>"
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        try
        {
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        catch
        {
        }

        try
        {
            ctx.Response.Close();
        }
        catch
        {
        }
    }

    private async Task Sse(HttpListenerContext ctx)
    {
        HttpListenerResponse response = ctx.Response;
        response.ContentType = "text/event-stream";
        response.Headers.Add("Cache-Control", "no-cache");
        response.Headers.Add("Connection", "keep-alive");
        // A 32-hex-digit id with no dashes (format "N"), which the client must echo in the
        // sessionId query of later /messages posts.
        string session = Guid.NewGuid().ToString("N");
        var writer = new StreamWriter(response.OutputStream);
        lock (_gate)
        {
            _sse[session] = writer;
        }

        // The first event announces the POST URL for this session, as the legacy transport
        // expects.
        lock (writer)
        {
            writer.Write("event: endpoint\ndata: /messages?sessionId=" + session + "\n\n");
            writer.Flush();
        }

        try
        {
            while (true)
            {
                // The stream stays open, sending a comment line every 15 seconds; the first failed
                // write means the client has left, and the writer is then removed.
                await Task.Delay(15000);
                lock (writer)
                {
                    writer.Write(": keep-alive\n\n");
                    writer.Flush();
                }
            }
        }
        catch
        {
            lock (_gate)
            {
                _sse.Remove(session);
            }
            lock (writer)
            {
                try
                {
                    writer.Dispose();
                }
                catch
                {
                }
            }
            try
            {
                response.Close();
            }
            catch
            {
            }
        }
    }

    private async Task Post(HttpListenerContext ctx)
    {
        string body;
        // The whole body is read before parsing; a parse failure returns 400 without a JSON-RPC
        // error body.
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
        {
            body = await reader.ReadToEndAsync();
        }

        JsonElement request;
        try
        {
            request = JsonSerializer.Deserialize<JsonElement>(body);
        }
        catch (Exception exception)
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            AppendErr("parse: " + exception.Message);
            return;
        }

        string session = ctx.Request.QueryString["sessionId"];
        // A null result means there is nothing to send back, such as for a notification.
        Dictionary<string, object> response = Process(request, false);
        if (response != null)
        {
            StreamWriter writer = null;
            lock (_gate)
            {
                // The reply travels on the session's SSE stream, not in this POST's response; with
                // no open stream for the session it is dropped.
                _sse.TryGetValue(session, out writer);
            }

            if (writer != null)
            {
                try
                {
                    lock (writer)
                    {
                        writer.Write("event: message\ndata: " + JsonSerializer.Serialize(response) + "\n\n");
                        writer.Flush();
                    }
                }
                catch (Exception exception)
                {
                    AppendErr("push: " + exception.Message);
                }
            }
        }

        // The POST is always acknowledged with 202 once handled, whether or not a reply was
        // pushed.
        ctx.Response.StatusCode = 202;
        ctx.Response.Close();
    }

    private async Task PostMcp(HttpListenerContext ctx)
    {
        AddCors(ctx);
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
        {
            body = await reader.ReadToEndAsync();
        }

        JsonElement request;
        try
        {
            request = JsonSerializer.Deserialize<JsonElement>(body);
        }
        catch (Exception exception)
        {
            AppendErr("mcp parse: " + exception.Message);
            // Malformed JSON yields JSON-RPC -32700 with a null id, since no id could be read.
            WriteJsonRpcError(ctx, null, -32700, "Parse error");
            return;
        }

        string method;
        bool hasId;
        try
        {
            // GetProperty throws when "method" is missing and GetString throws when it is not a
            // string; both lead to -32600 below.
            method = request.GetProperty("method").GetString();
            hasId = request.TryGetProperty("id", out JsonElement idElement)
                    && idElement.ValueKind != JsonValueKind.Null;
        }
        catch (Exception exception)
        {
            AppendErr("mcp envelope: " + exception.Message);
            WriteJsonRpcError(ctx, null, -32600, "Invalid Request");
            return;
        }

        string session = ctx.Request.Headers["Mcp-Session-Id"];
        // initialize always mints a fresh session and ignores any Mcp-Session-Id sent. ping is
        // allowed without a session. Every other method needs a known session id.
        if (method == "initialize")
        {
            session = Guid.NewGuid().ToString("N");
            lock (_gate)
            {
                _sessions[session] = true;
            }
        }
        else if (method != "ping")
        {
            bool known;
            lock (_gate)
            {
                known = !string.IsNullOrEmpty(session) && _sessions.ContainsKey(session);
            }
            if (!known)
            {
                // Unknown or missing sessions get -32001 with HTTP 400, and the request is not
                // processed.
                WriteJsonRpcError(ctx, null, -32001, "Session not found");
                return;
            }
        }

        Dictionary<string, object> response = Process(request, false);
        if (method == "initialize" && response != null && response.TryGetValue("result", out object resultObj))
        {
            var resultMap = resultObj as Dictionary<string, object>;
            if (resultMap != null)
            {
                resultMap["protocolVersion"] = ModernProtocolVersion;
            }
        }
        // With no reply to send, the client still receives the session id in a 202 header.
        if (response == null)
        {
            ctx.Response.StatusCode = 202;
            ctx.Response.Headers.Add("Mcp-Session-Id", session);
            ctx.Response.Close();
            return;
        }

        string accept = ctx.Request.Headers["Accept"] ?? "";
        string json = JsonSerializer.Serialize(response);
        ctx.Response.Headers.Add("Mcp-Session-Id", session);
        // A client that accepts event streams gets the reply framed as a single SSE message event,
        // and the response closes right after; otherwise it gets bare JSON.
        if (accept.Contains("text/event-stream"))
        {
            ctx.Response.ContentType = "text/event-stream; charset=utf-8";
            ctx.Response.Headers.Add("Cache-Control", "no-cache");
            await WriteAsync(ctx, "event: message\ndata: " + json + "\n\n");
        }
        else
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await WriteAsync(ctx, json);
        }

        ctx.Response.Close();
    }

    private async Task GetRpcTools(HttpListenerContext ctx)
    {
        AddCors(ctx);
        // Replies with {ok, transport:"rpc", count, tools}, where count equals the number of
        // listed tools.
        var tools = ToolList(true);
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await WriteAsync(ctx, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["ok"] = true,
            ["transport"] = "rpc",
            ["count"] = tools.Count,
            ["tools"] = tools,
        }));
        ctx.Response.Close();
    }

    private async Task GetMcp(HttpListenerContext ctx)
    {
        AddCors(ctx);
        string session = ctx.Request.Headers["Mcp-Session-Id"];
        // A GET without a session that initialize issued gets 400.
        bool known;
        lock (_gate)
        {
            known = !string.IsNullOrEmpty(session) && _sessions.ContainsKey(session);
        }
        if (!known)
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.Add("Cache-Control", "no-cache");
        ctx.Response.Headers.Add("Mcp-Session-Id", session);
        var writer = new StreamWriter(ctx.Response.OutputStream);
        try
        {
            // Only keep-alive comments are ever written on this stream. Cancelling _cts makes
            // Task.Delay throw, which ends the loop through the empty catch.
            await writer.WriteAsync(": keep-alive\n\n");
            await writer.FlushAsync();
            while (!_cts.IsCancellationRequested)
            {
                await Task.Delay(15000, _cts.Token);
                await writer.WriteAsync(": keep-alive\n\n");
                await writer.FlushAsync();
            }
        }
        catch
        {
        }
        finally
        {
            try
            {
                writer.Dispose();
            }
            catch
            {
            }
            try
            {
                ctx.Response.Close();
            }
            catch
            {
            }
        }
    }

    private async Task DeleteMcp(HttpListenerContext ctx)
    {
        AddCors(ctx);
        string session = ctx.Request.Headers["Mcp-Session-Id"];
        // Removing an absent or unknown session is not an error; the reply is always 200.
        if (!string.IsNullOrEmpty(session))
        {
            lock (_gate)
            {
                _sessions.Remove(session);
            }
        }
        ctx.Response.StatusCode = 200;
        ctx.Response.Close();
    }

    private void OptionsMcp(HttpListenerContext ctx)
    {
        AddCors(ctx);
        ctx.Response.StatusCode = 200;
        ctx.Response.Close();
    }

    /// <summary>
    /// Header errors are swallowed so CORS trouble never stops the reply itself.
    /// </summary>
    private void AddCors(HttpListenerContext ctx)
    {
        try
        {
            ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
            ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
            ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept, Mcp-Session-Id, Authorization");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes UTF-8 bytes without closing; callers close the response after their last write.
    /// </summary>
    private async Task WriteAsync(HttpListenerContext ctx, string s)
    {
        var buf = Encoding.UTF8.GetBytes(s);
        await ctx.Response.OutputStream.WriteAsync(buf, 0, buf.Length);
    }

    /// <summary>
    /// Every JSON-RPC error here goes out with HTTP 400, and write or close failures are ignored,
    /// so a vanished client cannot raise an error out of an error path.
    /// </summary>
    private void WriteJsonRpcError(HttpListenerContext ctx, object id, int code, string message)
    {
        ctx.Response.StatusCode = 400;
        ctx.Response.ContentType = "application/json";
        var error = new Dictionary<string, object>
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message }
        };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(error));
        try
        {
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        catch { }
        try
        {
            ctx.Response.Close();
        }
        catch { }
    }

    /// <summary>
    /// Appends one line per error to the same http_err.txt file that a failed Start overwrites;
    /// logging failures are ignored.
    /// </summary>
    private void AppendErr(string s)
    {
        try
        {
            File.AppendAllText(Path.Combine(McpExtensionApplication.IpcDir(), "http_err.txt"), s + "\n");
        }
        catch
        {
        }
    }
}
