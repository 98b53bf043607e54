/*
 * Serves MCP JSON-RPC over a localhost HttpListener for the CAD plugin. It speaks two transports:
 * the older pair of a GET /sse event stream with POST /messages, and the single /mcp endpoint that
 * routes by the Mcp-Session-Id header. Start opens the listener and an accept loop hands every
 * request to Handle, which checks the bearer token on the MCP paths and dispatches by HTTP method
 * and path. Both transports parse the body and pass it to Process, which answers ping, initialize,
 * tools/list and tools/call. Tool calls run on the request thread or through the main-thread
 * bridge, and the shared session maps sit behind one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>
    /// The instance has a single listener and a single cancellation source. _cts stays null until
    /// Start has brought the listener up, and Stop tolerates that through its null-conditional
    /// cancel. Every request is handled on its own thread-pool task, so all members reached from
    /// Handle can run concurrently.
    /// </summary>
    public sealed class McpHttpServer
    {
        /// <summary>
        /// Executes tools by name for every request. Process calls it either directly on the
        /// request task or wrapped in a delegate run by the bridge, so the same engine is entered
        /// from more than one thread.
        /// </summary>
        private readonly McpToolEngine _engine;
        /// <summary>
        /// Carries tool calls onto the host's main thread. Every tools/call that Process does not
        /// explicitly keep on the request task goes through it.
        /// </summary>
        private readonly MainThreadBridge _bridge;
        /// <summary>
        /// One listener serves both transports. Start adds its only prefix, and Stop stops and
        /// closes it.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Open legacy SSE streams, keyed by the 32-hex-digit id that Sse announces in its endpoint
        /// event. Post looks the writer up here to push a reply, and Sse removes its own entry once
        /// a write fails.
        /// </summary>
        private readonly Dictionary<string, StreamWriter> _sse = new Dictionary<string, StreamWriter>();
        // Streamable HTTP (2025-03-26): track per-session state so the
        // transport can route Mcp-Session-Id and reject unknown ids.
        private readonly Dictionary<string, bool> _sessions = new Dictionary<string, bool>();
        /// <summary>
        /// Written into initialize replies sent over /mcp only. The legacy /messages path keeps
        /// whatever protocolVersion Process builds.
        /// </summary>
        private const string ModernProtocolVersion = "2025-03-26";
        /// <summary>
        /// Guards both _sse and _sessions. Each legacy StreamWriter is also locked on its own, so a
        /// pushed reply and a keep-alive never interleave on one stream.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Its token ends the accept loop and the GET /mcp keep-alive loops. The legacy /sse loops
        /// do not watch it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Only stores the collaborators; nothing listens until Start is called.
        /// </summary>
        public McpHttpServer(McpToolEngine engine, MainThreadBridge bridge) { _engine = engine; _bridge = bridge; }

        /// <summary>
        /// Binds to localhost on the given port and tries to start up to six times. A port that is
        /// briefly busy gets five 2000 ms pauses, about 10 seconds in all, before the last
        /// exception is rethrown to the caller.
        /// </summary>
        public void Start(int port)
        {
            _listener.Prefixes.Add($"http://localhost:{port}/");
            // Holds the most recent start failure and is reset to null on success. The check after
            // the loop can then tell a good start from six failed attempts.
            Exception last = null;
            for (int i = 0; i < 6; i++)
            {
                try { _listener.Start(); last = null; break; }
                catch (Exception ex) { last = ex; if (i < 5) System.Threading.Thread.Sleep(2000); }
            }
            // After six failures the message overwrites http_err.txt in the IPC directory;
            // AppendErr appends to the same file instead. The original exception is then rethrown.
            // A failure to write the file is ignored so it cannot replace the start error.
            if (last != null) { try { File.WriteAllText(Path.Combine(McpExtensionApplication.IpcDir(), "http_err.txt"), "start: " + last.Message); } catch { } throw last; }
            // The cancellation source is created only here, after the listener is running. The
            // accept loop then runs on the thread pool, and Start returns without waiting for it.
            _cts = new CancellationTokenSource();
            Task.Run(() => AcceptLoop(_cts.Token));
            // http_ok.txt is written only after a successful start and records the port. Outside
            // tools can read it as a marker; a failure to write it is ignored.
            try { File.WriteAllText(Path.Combine(McpExtensionApplication.IpcDir(), "http_ok.txt"), $"listening on {port}"); } catch { }
        }
        /// <summary>
        /// Cancels first, so loops waiting on the token wake up. Stopping and closing the listener
        /// then makes the pending GetContextAsync throw, and the accept loop exits. Every exception
        /// raised here is swallowed.
        /// </summary>
        public void Stop() { try { _cts?.Cancel(); _listener.Stop(); _listener.Close(); } catch { } }

        /// <summary>
        /// Each accepted context gets its own thread-pool task and is not awaited. A request that
        /// holds its connection open, such as an SSE stream, therefore never delays the next
        /// accept. The loop ends on cancellation or on the first GetContextAsync failure, which is
        /// how Stop ends it.
        /// </summary>
        private async Task AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                // Any exception here, including the one raised once the listener is closed, breaks
                // out of the loop rather than retrying, so the server accepts nothing afterwards.
                try { ctx = await _listener.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        /// <summary>
        /// Routing order matters. OPTIONS is answered before the token check, so browser preflight
        /// requests, which carry no Authorization header, still receive the CORS headers. Requests
        /// to /mcp, /sse and /messages then need a valid bearer token. Any other path or method
        /// pair, such as PUT /mcp or GET /messages, falls through to 404.
        /// </summary>
        private async Task Handle(HttpListenerContext ctx)
        {
            // Any exception escaping a handler ends in closing the response so the connection is
            // not left hanging. Nothing is logged here; the handlers record their own parse
            // failures through AppendErr.
            try
            {
                // AbsolutePath excludes the query string, so /messages?sessionId=abc still matches
                // the legacy route below.
                var path = ctx.Request.Url.AbsolutePath;
                var method = ctx.Request.HttpMethod;
                if (method == "OPTIONS") { OptionsMcp(ctx); return; }
                // The token check applies to these three paths only. Other paths reach the 404 at
                // the end without being checked.
                if (path == "/mcp" || path == "/sse" || path == "/messages")
                {
                    // The raw Authorization header value, including any Bearer prefix, goes to the
                    // token store. It is null when the client sent no such header.
                    if (!McpTokenStore.IsAuthorized(ctx.Request.Headers["Authorization"]))
                    { WriteUnauthorized(ctx); return; }
                }
                // The legacy routes match exact method and path pairs only. GET /sse holds the
                // connection for the life of the stream, while POST /messages replies at once.
                if (method == "GET" && path == "/sse") { await Sse(ctx); return; }
                if (method == "POST" && path == "/messages") { await Post(ctx); return; }
                if (path == "/mcp")
                {
                    if (method == "POST") { await PostMcp(ctx); return; }
                    if (method == "GET") { await GetMcp(ctx); return; }
                    if (method == "DELETE") { await DeleteMcp(ctx); return; }
                }
                // Reached for unknown paths and for /mcp with a method other than POST, GET or
                // DELETE. The response is a bare 404 with no body and no CORS headers.
                ctx.Response.StatusCode = 404; ctx.Response.Close();
            }
            catch { try { ctx.Response.Close(); } catch { } }
        }

        // RFC 7235：401 须带 WWW-Authenticate 头。
        private void WriteUnauthorized(HttpListenerContext ctx)
        {
            // CORS headers are added so a browser client can read the 401 body cross-origin.
            AddCors(ctx);
            ctx.Response.StatusCode = 401;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // The header, the body write and the close are each wrapped separately. A failure in
            // one step, for example a client that has already gone, does not skip the steps after
            // it.
            try { ctx.Response.Headers.Add("WWW-Authenticate", "Bearer error=\"invalid_token\""); } catch { }
            // The JSON body names the token file path, read from the token store at this moment,
            // and the header format the client must send.
            var body = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["error"] = "invalid_token",
                ["message"] = "MCP 需要 Bearer 令牌。令牌文件：" + McpTokenStore.TokenPath
                              + "；请求头：Authorization: Bearer <token>"
            });
            var bytes = Encoding.UTF8.GetBytes(body);
            try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); } catch { }
            try { ctx.Response.Close(); } catch { }
        }

        /// <summary>
        /// Opens a legacy SSE stream. The first event, named endpoint, carries the relative URL the
        /// client must POST to, with a fresh session id in its query string. The method then stays
        /// in a keep-alive loop for as long as the connection lasts.
        /// </summary>
        private async Task Sse(HttpListenerContext ctx)
        {
            var rsp = ctx.Response;
            rsp.ContentType = "text/event-stream";
            rsp.Headers.Add("Cache-Control", "no-cache");
            rsp.Headers.Add("Connection", "keep-alive");
            // The N format gives 32 hex digits without hyphens, so the id can go into the query
            // string without escaping.
            var session = Guid.NewGuid().ToString("N");
            var writer = new StreamWriter(rsp.OutputStream);
            // Registered before the endpoint event is sent, so a client that posts as soon as it
            // reads the event already finds the writer. The catch below removes this entry,
            // disposes the writer and closes the response.
            lock (_gate) _sse[session] = writer;
            // Each SSE event is an event line and a data line ended by a blank line. The double
            // newline is what makes the client dispatch it.
            await writer.WriteAsync("event: endpoint\ndata: /messages?sessionId=" + session + "\n\n");
            await writer.FlushAsync();
            // Every 15000 ms a line starting with a colon, which SSE clients ignore, is written
            // under the writer's own lock. Post takes the same lock, so a keep-alive cannot split
            // a pushed message. The loop has no exit condition and ends only when a write or flush
            // throws, for example when the client has disconnected.
            try { while (true) { await Task.Delay(15000); lock (writer) { writer.Write(": keep-alive\n\n"); writer.Flush(); } } }
            catch { lock (_gate) _sse.Remove(session); try { writer.Dispose(); } catch { } try { rsp.Close(); } catch { } }
        }

        /// <summary>
        /// Legacy message endpoint. The JSON-RPC reply, if any, is not returned in this HTTP
        /// response but pushed as a message event onto the SSE stream named by the sessionId query
        /// parameter. The POST itself ends with 202 once Process has returned.
        /// </summary>
        private async Task Post(HttpListenerContext ctx)
        {
            string body;
            // The body is read fully as UTF-8, whatever charset the Content-Type declares.
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = await r.ReadToEndAsync();
            JsonElement msg;
            // A body that is not JSON gets a bare 400 with no JSON-RPC error object, and the
            // parser message is appended to http_err.txt.
            try { msg = JsonSerializer.Deserialize<JsonElement>(body); }
            catch (Exception ex) { ctx.Response.StatusCode = 400; ctx.Response.Close(); AppendErr("parse: " + ex.Message); return; }
            var session = ctx.Request.QueryString["sessionId"];
            // Process runs before the stream is looked up. A tool call therefore executes even
            // when its reply later finds no open stream.
            var reply = Process(msg);
            // Notifications and other id-less messages yield null, so nothing is pushed for them.
            if (reply != null)
            {
                // The writer is fetched under _gate but written outside it, so a slow push does
                // not hold up other requests that need the maps. When no stream has that id, the
                // reply is dropped and the client still gets 202.
                StreamWriter w = null; lock (_gate) _sse.TryGetValue(session, out w);
                if (w != null)
                {
                    // Locking the writer keeps this event and the Sse keep-alive from
                    // interleaving. A failed push is logged, and the POST still completes with
                    // 202.
                    try { lock (w) { w.Write("event: message\ndata: " + JsonSerializer.Serialize(reply) + "\n\n"); w.Flush(); } }
                    catch (Exception ex) { AppendErr("push: " + ex.Message); }
                }
            }
            ctx.Response.StatusCode = 202; ctx.Response.Close();
        }

        /// <summary>
        /// Streamable-HTTP POST. It parses one JSON-RPC message, enforces the session rule, runs
        /// Process and answers in the same response. The answer is plain JSON or a single SSE
        /// message event, depending on the Accept header.
        /// </summary>
        private async Task PostMcp(HttpListenerContext ctx)
        {
            // CORS headers go on first so they are present on every exit, including the JSON-RPC
            // errors below.
            AddCors(ctx);

            string body;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                body = await r.ReadToEndAsync();

            JsonElement msg;
            // Malformed JSON gets -32700 with HTTP 400 and a null id, since no id can be read from
            // an unparsable body.
            try { msg = JsonSerializer.Deserialize<JsonElement>(body); }
            catch (Exception ex) { AppendErr("mcp parse: " + ex.Message); WriteJsonRpcError(ctx, null, -32700, "Parse error"); return; }

            string method, sessionId;
            bool hasId;
            try
            {
                // GetProperty throws when method is missing, and GetString throws when it is not a
                // string or null; both cases become -32600 below. A top-level JSON array, as in a
                // JSON-RPC batch, also fails here, because GetProperty needs an object.
                method = msg.GetProperty("method").GetString();
                hasId = msg.TryGetProperty("id", out var idEnv) && idEnv.ValueKind != JsonValueKind.Null;
            }
            catch (Exception ex)
            {
                AppendErr("mcp envelope: " + ex.Message);
                // JSON-RPC 2.0：信封无效须返回 -32600 而不是静默丢弃
                WriteJsonRpcError(ctx, null, -32600, "Invalid Request");
                return;
            }

            // The header is read as sent and may be null. The branches below decide whether it
            // must name a registered session.
            sessionId = ctx.Request.Headers["Mcp-Session-Id"];
            // initialize 创建 session；其后可用。ping 在没有 session 时也允许（客户端可能先 ping）。
            if (method == "initialize")
            {
                // initialize always mints a new id and ignores any Mcp-Session-Id the client sent.
                // The id is registered before Process runs and goes back to the client in the
                // response header.
                sessionId = Guid.NewGuid().ToString("N");
                lock (_gate) _sessions[sessionId] = true;
            }
            else if (method != "ping")
            {
                // Every method other than initialize and ping needs a registered id. Example:
                // tools/list without the header, or with an id already removed by DELETE, is
                // refused with -32001 and HTTP 400, while ping without the header goes on to
                // Process.
                if (string.IsNullOrEmpty(sessionId) || !HasSession(sessionId))
                {
                    WriteJsonRpcError(ctx, null, -32001, "Session not found"); return;
                }
            }

            // The session check happens before Process, so an unauthorized-session request never
            // reaches the tool engine.
            var reply = Process(msg);

            // initialize 的响应在此传输上改报 2025-03-26 版本号。
            if (method == "initialize" && reply != null && reply.TryGetValue("result", out var initRes)
                && initRes is Dictionary<string, object> initDict)
            {
                // The result dictionary built by Process is changed in place, so only this
                // transport reports ModernProtocolVersion. The type check makes this a no-op if
                // the result has any other shape.
                initDict["protocolVersion"] = ModernProtocolVersion;
            }

            // A null reply comes from a notification or an id-less request. It gets 202 with no
            // body but still echoes the session header.
            if (reply == null)
            {
                ctx.Response.StatusCode = 202;
                ctx.Response.Headers.Add("Mcp-Session-Id", sessionId);
                ctx.Response.Close();
                return;
            }

            // A missing Accept header becomes empty and selects plain JSON. The test is a
            // substring match, so a value such as application/json, text/event-stream selects the
            // SSE form.
            var accept = ctx.Request.Headers["Accept"] ?? "";
            var json = JsonSerializer.Serialize(reply);
            // Set before any body bytes are written, because HttpListener no longer accepts header
            // changes once output has started.
            ctx.Response.Headers.Add("Mcp-Session-Id", sessionId);
            if (accept.Contains("text/event-stream"))
            {
                ctx.Response.ContentType = "text/event-stream; charset=utf-8";
                ctx.Response.Headers.Add("Cache-Control", "no-cache");
                // Sends the whole reply as one SSE event. The response is then closed right after,
                // so this stream carries no keep-alives.
                await WriteAsync(ctx, "event: message\ndata: " + json + "\n\n");
            }
            else
            {
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await WriteAsync(ctx, json);
            }
            ctx.Response.Close();
        }

        /// <summary>
        /// Opens a server-to-client SSE stream for a registered session; a missing or unknown id
        /// gets a bare 400. The stream carries only keep-alive comments, one at once and then one
        /// every 15000 ms. It runs until Stop cancels _cts or a write fails, and then the writer
        /// and response are closed.
        /// </summary>
        private async Task GetMcp(HttpListenerContext ctx)  // SSE stream for server-initiated messages
        {
            AddCors(ctx);
            var sessionId = ctx.Request.Headers["Mcp-Session-Id"];
            if (string.IsNullOrEmpty(sessionId) || !HasSession(sessionId))
            { ctx.Response.StatusCode = 400; ctx.Response.Close(); return; }

            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.Add("Cache-Control", "no-cache");
            ctx.Response.Headers.Add("Mcp-Session-Id", sessionId);
            var writer = new StreamWriter(ctx.Response.OutputStream);
            try
            {
                await writer.WriteAsync(": keep-alive\n\n");
                await writer.FlushAsync();
                // Task.Delay receives the server token, so Stop ends the wait at once. The
                // cancellation exception is absorbed by the empty catch, and the finally then
                // closes the stream.
                while (!_cts.IsCancellationRequested)
                { await Task.Delay(15000, _cts.Token); await writer.WriteAsync(": keep-alive\n\n"); await writer.FlushAsync(); }
            }
            catch { }
            finally
            {
                try { writer.Dispose(); } catch { }
                try { ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Ends a session by removing its id, so later POSTs carrying it fail the session check. It
        /// answers 200 whether or not the id existed, and without the header it changes nothing. It
        /// neither closes a GET /mcp stream already open for the id nor touches the legacy _sse
        /// map.
        /// </summary>
        private async Task DeleteMcp(HttpListenerContext ctx)
        {
            AddCors(ctx);
            var sessionId = ctx.Request.Headers["Mcp-Session-Id"];
            if (!string.IsNullOrEmpty(sessionId)) lock (_gate) _sessions.Remove(sessionId);
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
        }

        /// <summary>
        /// Takes _gate for the lookup, because _sessions is also written by initialize and DELETE
        /// on other request tasks.
        /// </summary>
        private bool HasSession(string sessionId)
        {
            lock (_gate) return _sessions.ContainsKey(sessionId);
        }

        /// <summary>
        /// Answers preflight for any path with 200 and the CORS headers. Handle calls it before the
        /// token check.
        /// </summary>
        private void OptionsMcp(HttpListenerContext ctx)
        {
            AddCors(ctx);
            ctx.Response.StatusCode = 200;
            ctx.Response.Close();
        }

        /// <summary>
        /// Allows any origin and lists Authorization among the allowed headers, so a browser page
        /// on another origin may send the bearer token. A failure while adding the headers is
        /// swallowed so the response still goes out.
        /// </summary>
        private void AddCors(HttpListenerContext ctx)
        {
            try
            {
                ctx.Response.Headers.Add("Access-Control-Allow-Origin", "*");
                ctx.Response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
                ctx.Response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Accept, Mcp-Session-Id, Authorization");
            }
            catch { }
        }

        /// <summary>
        /// Writes the string as raw UTF-8 bytes and leaves the response open; the callers close it
        /// themselves after the last write.
        /// </summary>
        private async Task WriteAsync(HttpListenerContext ctx, string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Every JSON-RPC error from this helper is sent with HTTP 400 and the id the caller
        /// passes, which is null at each call in this class. Failures while writing or closing are
        /// swallowed.
        /// </summary>
        private void WriteJsonRpcError(HttpListenerContext ctx, object id, int code, string message)
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.ContentType = "application/json";
            var err = new Dictionary<string, object>
            {
                ["jsonrpc"] = "2.0", ["id"] = id,
                ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message }
            };
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(err));
            try { ctx.Response.OutputStream.Write(bytes, 0, bytes.Length); } catch { }
            try { ctx.Response.Close(); } catch { }
        }

        /// <summary>
        /// Appends one line per call to http_err.txt, the same file Start overwrites after a failed
        /// start. File errors are ignored, so logging never interrupts a request.
        /// </summary>
        private void AppendErr(string s) { try { File.AppendAllText(Path.Combine(McpExtensionApplication.IpcDir(), "http_err.txt"), s + "\n"); } catch { } }

        /// <summary>
        /// Turns one parsed JSON-RPC message into a reply dictionary ready to serialize, or null
        /// when nothing should be sent. Both transports call it, so it knows nothing of sessions or
        /// HTTP. The id is echoed through Resp, which returns null for id-less messages. A ping or
        /// tools/call sent as a notification is therefore still executed but gets no answer.
        /// </summary>
        private Dictionary<string, object> Process(JsonElement msg)
        {
            // Throws when method is missing or not a string. PostMcp has checked this already, but
            // on the legacy path the exception reaches Handle, which closes the response.
            var method = msg.GetProperty("method").GetString();
            // An explicit null id counts as no id, so such a message is treated like a
            // notification. When id is absent, idEl stays the default JsonElement, which Resp
            // never reads because hasId is false.
            var hasId = msg.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null;
            var id = msg.TryGetProperty("params", out var pEl) ? pEl : default;
            var hasParams = msg.TryGetProperty("params", out _) && pEl.ValueKind == JsonValueKind.Object;
            // Returns null even when this message carries an id, so it never gets a reply.
            if (method == "notifications/initialized") return null;
            // An empty object is a complete ping result; it is only returned when the ping has an
            // id.
            if (method == "ping") return Resp(idEl, hasId, new Dictionary<string, object>());
            if (method == "initialize")
            {
                // Advertises a tools capability with no options. The server name and version come
                // from the executing assembly, with 0.0 when the assembly has no version. PostMcp
                // later overwrites protocolVersion for /mcp clients.
                var init = new Dictionary<string, object>
                {
                    ["protocolVersion"] = "2024-11-05",
                    ["capabilities"] = new Dictionary<string, object> { ["tools"] = new Dictionary<string, object>() },
                    ["serverInfo"] = new Dictionary<string, object> { ["name"] = Assembly.GetExecutingAssembly().GetName().Name, ["version"] = (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0") }
                };
                return Resp(idEl, hasId, init);
            }
            // The tool list is rebuilt on every tools/list request, so the toolset environment
            // variable is read again each time.
            if (method == "tools/list") return Resp(idEl, hasId, new Dictionary<string, object> { ["tools"] = ToolList() });
            if (method == "tools/call")
            {
                // params and params.name are required. A missing one throws here, outside the try
                // below, and the exception leaves Process instead of becoming an isError result.
                var name = msg.GetProperty("params").GetProperty("name").GetString();
                JsonElement? args = null;
                // arguments is used only when it is a JSON object. An array, a string or a missing
                // value leaves args null, and the engine receives null.
                if (msg.GetProperty("params").TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object) args = a;
                try
                {
                    // command_status is the cloud's POLLING primitive — it must NOT wait on the
                    // main thread, or every poll queues behind the very command it is checking.
                    if (name == "command_status" && args.HasValue &&
                        args.Value.TryGetProperty("jobId", out var jid))
                    {
                        // The jobId string goes straight to the engine's status lookup on the
                        // request task, with null turned into empty. This branch needs jobId to be
                        // present: command_status called without it falls through to the general
                        // path and runs on the main thread.
                        var body = _engine.CommandStatus(jid.GetString() ?? "");
                        return Resp(idEl, hasId, new Dictionary<string, object> {
                            ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = body ?? JsonSerializer.Serialize(body) } } });
                    }
                    // entity_get_active_command only reads command-line state, so it also stays
                    // off the main thread, where it would queue behind the command it inspects.
                    if (name == "entity_get_active_command")
                    {
                        // Runs on the request task. A string result becomes the text as it is;
                        // anything else is serialized to JSON first.
                        var body = _engine.ExecuteTool(name, args);
                        var json = body is string bs ? bs : JsonSerializer.Serialize(body);
                        return Resp(idEl, hasId, new Dictionary<string, object> {
                            ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = json } } });
                    }
                    // UI tools (ui_windows/ui_tree/ui_find/...) must run OFF the main
                    // thread: they call SendMessage + UI Automation, and while the main
                    // thread is inside a modal dialog's loop those calls would deadlock.
                    // Everything else still goes through the main-thread dispatcher.
                    object result;
                    // The name is coalesced to empty only for the routing test below. The
                    // main-thread branch still passes the original name, null included.
                    var toolName = name ?? "";
                    // The prefix test is ordinal and case-sensitive. For example, ui_tree stays on
                    // the request task, while UI_tree goes through the main-thread bridge.
                    if (toolName.StartsWith("ui_", StringComparison.Ordinal)
                        || toolName == "route_and_wait" || toolName == "command_script")
                    {
                        result = _engine.ExecuteTool(toolName, args);
                    }
                    else
                    {
                        // Blocks this request task until the bridge returns, passing 20000 as the
                        // bridge's second argument. Anything the bridge throws is turned into an
                        // isError result below.
                        result = _bridge.RunOnMainThread(() => _engine.ExecuteTool(name, args), 20000);
                    }
                    // A tool returning a string has it sent as the text unchanged, while other
                    // results are serialized, so a result that is already JSON text is not quoted
                    // a second time.
                    var text = result is string s ? s : JsonSerializer.Serialize(result);
                    // Every successful tool call is wrapped as a single text content item. The
                    // structure of the tool's output lives only inside that text.
                    return Resp(idEl, hasId, new Dictionary<string, object> {
                        ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = text } } });
                }
                catch (Exception ex)
                {
                    // Tool failures are reported as a normal JSON-RPC result with isError true and
                    // the exception message after ERROR:. The client therefore sees a tool error
                    // rather than a protocol error.
                    return Resp(idEl, hasId, new Dictionary<string, object> {
                        ["content"] = new List<object> { new Dictionary<string, object> { ["type"] = "text", ["text"] = "ERROR: " + ex.Message } }, ["isError"] = true });
                }
            }
            // Any other method with an id gets -32601 inside an ordinary reply dictionary, which
            // PostMcp sends with the default HTTP 200 rather than the 400 used by
            // WriteJsonRpcError. Without an id the message is ignored.
            if (hasId) return new Dictionary<string, object>
            {
                ["jsonrpc"] = "2.0", ["id"] = IdVal(idEl),
                ["error"] = new Dictionary<string, object> { ["code"] = -32601, ["message"] = "Method not found: " + (method ?? "") }
            };
            return null;
        }
        /// <summary>
        /// Numeric ids come back as long and other ids through GetString. The id is therefore
        /// echoed in the JSON type it arrived in, for example 7 stays a number and "a1" stays a
        /// string.
        /// </summary>
        private object IdVal(JsonElement idEl) => idEl.ValueKind == JsonValueKind.Number ? (object)idEl.GetInt64() : (object)idEl.GetString();
        /// <summary>
        /// Only this helper and the -32601 branch set the id. Resp returns null when hasId is
        /// false, which is how notifications end without a reply.
        /// </summary>
        private Dictionary<string, object> Resp(JsonElement idEl, bool hasId, Dictionary<string, object> result) =>
            hasId ? new Dictionary<string, object> { ["jsonrpc"] = "2.0", ["id"] = IdVal(idEl), ["result"] = result } : null;

        // ---------- headless API catalog → MCP tools ----------
        // Every route of the headless API catalog (ToolboxBridge.ApiList) becomes an MCP tool.
        private void AppendHeadlessApiTools(List<object> tools)
        {
            // Reads the catalog's data list and appends one tool per usable entry. Whatever fails,
            // from a catalog of the wrong shape to an exception inside the loop, the tools
            // collected so far are kept: early returns add nothing, and the outer catch swallows
            // every exception.
            try
            {
                // ApiList must return a dictionary whose data value is enumerable; any other shape
                // makes this method add nothing.
                var root = ToolboxBridge.ApiList() as Dictionary<string, object>;
                if (root == null) return;
                if (!root.TryGetValue("data", out var entriesObj)) return;
                if (!(entriesObj is System.Collections.IEnumerable entries)) return;

                // MCP tool names must stay unique; never clobber a hand-curated tool.
                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Seeds the set with the names already in the list and compares
                // case-insensitively. A catalog route whose derived name differs from a built-in
                // tool only by letter case is therefore skipped.
                foreach (var t in tools)
                {
                    if (t is Dictionary<string, object> td && td.TryGetValue("name", out var nn) && nn is string s)
                        taken.Add(s);
                }

                foreach (var e in entries)
                {
                    // Entries that are not dictionaries, or that have no non-blank api string, are
                    // skipped without affecting the rest.
                    if (!(e is Dictionary<string, object> entry)) continue;
                    string api = null;
                    if (entry.TryGetValue("api", out var apiO)) api = apiO as string;
                    if (string.IsNullOrWhiteSpace(api)) continue;

                    var name = ToolboxBridge.ToolNameFor(api);
                    // taken.Add both tests and reserves the name in one step. When two routes map
                    // to the same tool name, the first one wins and later ones are dropped.
                    if (string.IsNullOrEmpty(name) || !taken.Add(name)) continue;

                    // argsSchema is expected as a JSON string. A missing or blank one becomes an
                    // empty object schema, and invalid JSON falls back to the same schema. A
                    // literal null parses to null and gets a type of object only. A schema lacking
                    // type gets type object added. Nested values stay JsonElement and serialize
                    // back as they were.
                    Dictionary<string, object> schema;
                    string argsSchemaJson = null;
                    if (entry.TryGetValue("argsSchema", out var asObj)) argsSchemaJson = asObj as string;
                    try
                    {
                        schema = !string.IsNullOrWhiteSpace(argsSchemaJson)
                            ? JsonSerializer.Deserialize<Dictionary<string, object>>(argsSchemaJson)
                            : new Dictionary<string, object> { ["type"] = "object", ["properties"] = new Dictionary<string, object>() };
                    }
                    catch { schema = new Dictionary<string, object> { ["type"] = "object", ["properties"] = new Dictionary<string, object>() }; }
                    if (schema == null) schema = new Dictionary<string, object> { ["type"] = "object" };
                    if (!schema.ContainsKey("type")) schema["type"] = "object";

                    // A title key whose value is not a string yields null rather than the api
                    // name. The api name is used only when the key is missing, and description and
                    // featureId become empty only in that case too.
                    var title = entry.TryGetValue("title", out var tO) ? tO as string : api;
                    var desc = entry.TryGetValue("description", out var dO) ? dO as string : "";
                    var feature = entry.TryGetValue("featureId", out var fO) ? fO as string : "";
                    // Counts as read-only only when the value is a boxed bool true; a string such
                    // as true counts as false.
                    bool ro = entry.TryGetValue("readOnly", out var rO) && rO is bool && (bool)rO;

                    // The description starts with the feature id, or a default label when it is
                    // empty, then the title, the route and a read-only or side-effect tag,
                    // followed by the catalog description on its own line.
                    tools.Add(new Dictionary<string, object>
                    {
                        ["name"] = name,
                        ["description"] = $"【{(string.IsNullOrEmpty(feature) ? "算量" : feature)}】{title}（API {api}；{(ro ? "只读" : "有副作用")}）\n{desc}",
                        ["inputSchema"] = schema
                    });
                }
            }
            catch { }
        }

        // Lean by default: the headless API catalog is reached through api_search → api_schema
        // → api_call instead of being expanded into tools/list.
        // CADQTO_MCP_TOOLSET=full appends the whole catalog as tools.
        private static bool LeanToolset() =>
            !string.Equals((Environment.GetEnvironmentVariable("CADQTO_MCP_TOOLSET") ?? "lean").Trim(),
                           "full", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the hand-written tool list, each entry a dictionary with a name, a description
        /// and an object-typed inputSchema. Only in the full toolset are the catalog-derived tools
        /// appended, and they never take a built-in name.
        /// </summary>
        private List<object> ToolList()
        {
            // each tool: name, description, inputSchema (JSON schema)
            Dictionary<string, object> P(string type, string desc) => new Dictionary<string, object> { ["type"] = type, ["description"] = desc };
            // The required key is emitted only for a non-empty list. Tools passing null or an
            // empty list get schemas without it.
            Dictionary<string, object> Tool(string name, string desc, Dictionary<string, object> props, List<string> req)
            {
                var schema = new Dictionary<string, object> { ["type"] = "object", ["properties"] = props };
                if (req != null && req.Count > 0) schema["required"] = req;
                return new Dictionary<string, object> { ["name"] = name, ["description"] = desc, ["inputSchema"] = schema };
            }
            // These names are the strings Process routes on. command_status,
            // entity_get_active_command, route_and_wait, command_script and every ui_ name take
            // the paths that bypass the main-thread bridge, so a renamed entry goes through the
            // bridge unless Process is changed to match. The descriptions and schemas are sent to
            // clients exactly as written here.
            var tools = new List<object>
            {
                Tool("cadqto_status", "QUANTITY PLUGIN STATUS: version, host year, features root, loaded feature packages, and license state. Call this FIRST to know whether the takeoff plugin is present in this CAD session.", new Dictionary<string, object>(), null),
                Tool("cadqto_features", "LIST loaded takeoff feature packages (id / version / active). Empty list usually means the quantity plugin is not loaded or no package is installed.", new Dictionary<string, object>(), null),
                Tool("cadqto_routes", "LIST the takeoff plugin's routable capabilities: tab / panel / button / route. `registered` says whether the route is wired in the command gateway; `headless` says whether it can run without UI (currently false = interactive).", new Dictionary<string, object>(), null),
                Tool("cadqto_route_run", "RUN one takeoff route by name (from cadqto_routes). Routes are INTERACTIVE today: the call may open a panel or wait for entity selection, and returns only {executed:true} — no business result. Use for driving the plugin, not for unattended computation.",
                    new Dictionary<string, object> { ["route"] = P("string", "Route name from cadqto_routes, e.g. 'CADQTO_ZBBZ'.") }, new List<string> { "route" }),
                Tool("cadqto_api_list", "LIST the FULL headless API catalog (every route + its argsSchema — EXPENSIVE, ~1k tokens per call). Prefer cadqto_api_search (cheap, keyword) then cadqto_api_schema (one entry) for normal work; use this only when you genuinely need the whole catalog at once.", new Dictionary<string, object>(), null),
                Tool("cadqto_api_search", "SEARCH the headless takeoff API catalog — Layer 1 (Catalog) of progressive discovery. Returns matching {api, title, featureId, readOnly, score} WITHOUT argsSchema, so it is cheap (safe to call repeatedly). Use this instead of paging the whole catalog when you roughly know what you want: e.g. 'civil 混凝土', '单位', '坐标', '坐标标注'. An empty query lists every API in slim form. Flow: cadqto_api_search → cadqto_api_schema → cadqto_api_call.",
                    new Dictionary<string, object> { ["query"] = P("string", "Keywords: route fragment or Chinese/English words, e.g. 'civil calculate' or '土建 混凝土'."), ["limit"] = P("integer", "Max matches (default 8).") }, null),
                Tool("cadqto_api_schema", "INSPECT one headless API — Layer 2 (Inspect): returns the full {api, title, description, argsSchema, readOnly} for ONE route. Call after cadqto_api_search, then execute with cadqto_api_call using args that match argsSchema. Unknown route returns the closest candidates instead of a bare error.",
                    new Dictionary<string, object> { ["api"] = P("string", "API route exactly as returned by cadqto_api_search, e.g. 'civil.calculate'.") }, new List<string> { "api" }),
                Tool("cadqto_api_batch", "RUN several headless APIs in ONE round-trip, chaining results via `$name.path` references. This is the 'CLI pipeline' equivalent: N API calls cost 1 LLM round-trip instead of N. ONLY the LAST step returns its full `data`; earlier steps return {ok, ms, bytes, preview} (400 chars) — reference their full result with `$name.path` in a later step's args. Args: {ops:[{api, args, as?}]} (max 20, stops at the first failure). Example: [{api:'entity.query', args:{type:'Circle'}, as:'c'}, {api:'civil.calculate', args:{members:'$c.data.entities'}}].",
                    new Dictionary<string, object> { ["ops"] = P("array", "Ordered steps: [{api:'<route from cadqto_api_search>', args:{...}, as:'<optional variable name>'}]") }, new List<string> { "ops" }),
                Tool("cadqto_api_call", "CALL one headless API (see cadqto_api_list). Pass `args` as an object matching the API's argsSchema. Runs without UI; safe for unattended automation when readOnly=true.",
                    new Dictionary<string, object> { ["api"] = P("string", "API route from cadqto_api_list, e.g. 'tools.coordinate.format'."), ["args"] = P("object", "Arguments object (see argsSchema).") }, new List<string> { "api" }),
                Tool("entity_list", "List ALL model-space entities (use entity_query for scoped/token-saving retrieval). Optional filter: 'circle', 'type:Line', 'color:1'.", new Dictionary<string, object> { ["filter"] = P("string", "Optional filter token, e.g. 'circle', 'type:Line', 'color:1'.") }, null),
                Tool("entity_create", "GENERATE entities via the C# EntityFactory -- the ENGINE'S PRIMARY PURPOSE: the LLM states the entity TYPE + params, the engine constructs it DIRECTLY through the low-level AutoCAD .NET API with zero coordinate ambiguity -- NEVER via the command line. FULL TYPE LIST (30+): Line{start,end} | Circle{center,radius} | Arc{center,radius,start_angle,end_angle} | Polyline{points,closed} | Rectangle{corner,width,height} | Ellipse{center,major_axis_x/y,minor_ratio} | Spline{points,closed} | Text{position,text,height,rotation} | MText{position,text,height,width} | Dimension/AlignedDimension{p1,p2,dim_point} | RotatedDimension{xline1,xline2,dim_point,rotation} | RadialDimension{center,chord_point,leader_length} | DiametricDimension{chord_point,far_chord_point,leader_length} | OrdinateDimension{origin,leader_end,is_x_datum} | Point/DBPoint{position} | Ray{base,dir_x/y/z} | Xline{base,dir_x/y/z} | Solid{p1..p4} | Helix{axis_base,start,axis_x/y/z,height,turns} | Hatch{points,pattern} | Region{points} | BlockReference{block,position} | Box/Solid3d{length,width,height,center} | Sphere{radius,center} | Cylinder{height,radius,center} | Cone{height,radius,center} | Wedge{length,width,height,center} | Torus{major_radius,minor_radius,center} | Leader{points} | MLeader{points,text} | Table{position,rows,cols,row_height,col_width} | Layer{name}. Pass a single {type,params} OR {items:[...]} for batch. Returns {ok, created:[{handle,type}], errors, count}. ALWAYS verify by reading back with entity_get.",
                    new Dictionary<string, object> { ["type"] = P("string", "Entity type (see full list in description)."), ["params"] = P("object", "Type-specific parameters (see description)."), ["items"] = P("array", "Optional batch: array of {type, params}.") }, null),
                Tool("entity_get", "Get full geometry + XData of ONE entity by handle. Use to read EXACT coordinates/geometry CAD already computed (never recompute in the LLM).", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle (hex string).") }, new List<string> { "handle" }),
                Tool("entity_query", "SCOPED retrieval / FILTER -- returns only the minimal entities the LLM needs (token-saving). Filter by type/layer/bounding-box/near-point, capped by limit. Never returns the whole DWG. Returns {ok, count, limit, truncated, hint, entities:[{handle,type,layer,...compact geometry}]}. ALWAYS check 'truncated': when true MORE entities matched than were returned -- treating the list as complete will silently corrupt any count/statistics you derive from it.", new Dictionary<string, object> { ["type"] = P("string", "Entity type, e.g. 'Circle', 'Polyline', 'Line' (optional)."), ["layer"] = P("string", "Layer name (optional)."), ["bounds"] = P("object", "Optional {minx,miny,maxx,maxy} -- only entities intersecting this box."), ["near"] = P("object", "Optional {x,y,radius} -- only entities within radius of the point."), ["limit"] = P("integer", "Max results (default 50).") }, null),
                Tool("entity_erase", "ERASE one OR MANY entities in ONE transaction. Args: {handle} OR {handles:[h1,h2,...]} (both may be combined). Pure .NET DBObject.Erase -- NEVER the native _ERASE command (which stalls on the 'Select objects:' prompt). A bad handle does NOT abort the batch. Returns {ok, erased:[...], count, errors:[{handle,error}]}. To wipe the whole canvas use entity_clear instead.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle (hex string)."), ["handles"] = P("array", "Optional batch of entity handles (hex strings).") }, null),
                Tool("entity_clear", "CLEAR the canvas: erase ALL user entities in MODEL SPACE in one transaction. PRESERVES drawing structure -- layer table, block DEFINITIONS, layouts, dim/text styles, UCS are untouched (only model-space entities go). This is the SAFE reset for autonomous test runs, replacing '_ERASE _ALL' which hangs on the command line. Args: {filter?:'type:Line'|'layer:AXIS', dry_run?:true}. dry_run reports what WOULD be erased without touching anything. Returns {ok, scanned, erased_count, remaining, erased:[...] (<=60), errors}.", new Dictionary<string, object> { ["filter"] = P("string", "Optional 'type:<EntityType>' or 'layer:<LayerName>' to limit the wipe."), ["dry_run"] = P("boolean", "If true, only report what would be erased.") }, null),
                Tool("entity_native_command", "Send ONE raw AutoCAD command string (queued, async). This is the NARROW fallback entry -- use entity_create / entity_zoom_* / entity_erase for all normal operations; reserve this for session-level or LISP commands that have no C# equivalent (e.g. NETLOAD, QUIT, FILEDIA, SETVAR). CAD executes & solves geometry.", new Dictionary<string, object> { ["command"] = P("string", "Raw AutoCAD command, e.g. '._CIRCLE 500,400 100 '") }, new List<string> { "command" }),
                Tool("entity_zoom_center", "Center the viewport on (cx,cy) showing a span (height in drawing units). Follows the active drawing location in real time.", new Dictionary<string, object> { ["cx"] = P("number", "center x"), ["cy"] = P("number", "center y"), ["span"] = P("number", "view height in drawing units") }, new List<string> { "cx", "cy", "span" }),
                Tool("entity_zoom_window", "Zoom to a window bounding box (minx,miny)-(maxx,maxy).", new Dictionary<string, object> { ["minx"] = P("number", "min x"), ["miny"] = P("number", "min y"), ["maxx"] = P("number", "max x"), ["maxy"] = P("number", "max y") }, new List<string> { "minx", "miny", "maxx", "maxy" }),
                Tool("entity_set_follow", "Toggle auto viewport-follow after each draw (default ON) so the user sees every step. Pass on:0 to disable, on:1 to enable.", new Dictionary<string, object> { ["on"] = P("integer", "1=enable, 0=disable auto-follow") }, new List<string> { "on" }),
                Tool("entity_get_selection", "PERCEIVE the user's CURRENT selection set (PICKFIRST). Returns has_selection/count and a minimal geometry summary (handle/type/layer/compact geometry) per selected entity. Use this to act on 'the entity the user just clicked' instead of guessing a handle.", new Dictionary<string, object>(), null),
                Tool("entity_select", "SET the PICKFIRST implied selection to the given handles (bidirectional selection). Lets the LLM highlight entities for the user and make subsequent native commands act on them.", new Dictionary<string, object> { ["handles"] = P("array", "Entity handles (hex strings) to select.") }, new List<string> { "handles" }),
                Tool("entity_undo", "Undo the last CAD action (single UNDO step). Safety net for autonomous editing; returns a jobId -- poll command_status.", new Dictionary<string, object>(), null),
                Tool("command_status", "Poll the result of a native command (entity_native_command / entity_undo).", new Dictionary<string, object> { ["jobId"] = P("string", "Job id returned by the initiating command.") }, new List<string> { "jobId" }),
                Tool("entity_get_active_command", "PERCEIVE AutoCAD's CURRENT command-line AND UI/editor state -- the missing half of the closed loop. Returns command-line fields: has_active_command (CMDACTIVE bit0 / !IsQuiescent / modal), command_in_progress (real-time command name, no lag), prompt_text (the EXACT command-line prompt e.g. 'LINE 指定第一个点：' -- this is what you want for diagnosing a stuck command), is_quiescent (AutoCAD's own fully-idle flag), is_interactive_waiting (one of OUR jobs blocked on input), pending_job_id, cmdactive_raw. PLUS extended UI/editor-state fields that silently break SendStringToExecute or corrupt geometry: has_modal_dialog (a BLOCKING modal dialog is up -- commands get swallowed, REFUSE to send; this was previously invisible), transparent_active (CMDACTIVE bit1, a transparent 'ZOOM/'PAN nested in another command), osmode (running object-snap mask; non-zero bends typed points to snap locations), tilemode (1=MODEL, 0=PAPER/LAYOUT -- commands in layout draw outside viewports), ucs_active (a non-world UCS is in effect -- entered coords are UCS not WCS), edit_context (none/bedit/readonly -- drawing lands in the wrong database or is rejected), file_dialog_enabled (FILEDIA/ATTDIA non-zero -- a native command needing a file/attribute pick will pop a blocking dialog). Call this ONLY when command_status reports outcome=stuck (local self-heal failed) -- NOT on the happy path. If has_modal_dialog=true, do NOT send commands; wait or cancel the dialog first. Each native command already self-heals locally (sends Esc to break out of stuck prompts) so the cloud rarely needs this.", new Dictionary<string, object>(), null),
                Tool("entity_cancel_command", "Cancel the CURRENT active command (counterpart to entity_get_active_command). Sends DOUBLE Esc to break out of any nested command prompt and return the doc to idle. Normally UNNEEDED -- native commands self-heal locally. Call this only when command_status reports outcome=stuck and you need to force-clear before replanning. Poll entity_get_active_command to confirm idle.", new Dictionary<string, object>(), null),
                Tool("constraint_apply", "APPLY parametric GEOMETRIC CONSTRAINTS via the ConstraintEngine (LLM states RELATIONSHIPS ONLY -- zero coordinates, zero trig; CAD kernel solves with full precision). Input 'statements': array of {type, tag?, entities:[{handle, role?}]}. type ∈ EXACTLY these 12: Fixed|Tangent|Coincident|Collinear|Concentric|Parallel|Perpendicular|EqualLength|EqualRadius|Symmetric|Horizontal|Vertical (PointCoincidence=Coincident). NOT SUPPORTED (will error): Midpoint, EqualCurvature -- AutoCAD models these as dedicated constraint node classes outside GeometricalConstraint.ConstraintType, so do NOT request them. role ∈ Whole|StartPoint|EndPoint|Center (default Whole); role 'MidPoint' is accepted but SILENTLY DEGRADES to the whole edge -- do not rely on it for true midpoint semantics. Returns {ok, applied:[...], errors:[...], measured:{...}} per statement. Use AFTER entities exist (draw via entity_native_* first, read handles via entity_list/entity_get). For Coincident: entities[0] is the MOVED entity, entities[1] is the FIXED anchor -- fix the anchor with Fixed constraint so the solver moves the right one. The engine runs the Assoc2dConstraintGroup + native ARX bridge (2027 Coincident via same-group handle) and triggers kernel evaluation immediately.",
                    new Dictionary<string, object> {
                        ["statements"] = P("array", "List of constraint statements. Each: {type: string, tag?: string, entities: [{handle: string, role?: string}]}."),
                        ["anchor_first"] = P("boolean", "Optional. For Coincident, order entities[0]=moved, entities[1]=anchor. Default false (use exactly as listed).")
                    }, new List<string> { "statements" }),
                Tool("entity_set_props", "EDIT entity properties (the EDIT-LAYER foundation): set layer/color/linetype/lineweight on an existing entity by handle. Args: {handle, layer?, color? (name or ACI index), linetype?, lineweight?}. Color names: red/yellow/green/cyan/blue/magenta/white/black. Returns {ok, results, errors}. THIS is the tool that makes axis lines dashed (linetype=CENTER), recolors entities, moves them to layers. Use AFTER entity_create/entity_list to get handles.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle (hex string)."), ["handles"] = P("array", "Batch of handles (alternative to single 'handle'); layer/color/linetype/lineweight apply to ALL of them."), ["layer"] = P("string", "Optional target layer name."), ["color"] = P("string", "Optional color name or ACI index (e.g. 'red' or 1)."), ["linetype"] = P("string", "Optional linetype name (e.g. 'CENTER', 'DASHED')."), ["lineweight"] = P("integer", "Optional lineweight (0-211).") }, null),
                Tool("entity_move", "MOVE an entity (or handles[]) by delta. Args: {handle|handles:[...], dx, dy, dz?}. Uses TransformBy -- zero coordinate error, NEVER the command line. Returns {op:'move', results:[{handle}], errors}.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle."), ["handles"] = P("array", "Optional batch of handles."), ["dx"] = P("number", "X delta."), ["dy"] = P("number", "Y delta.") }, null),
                Tool("entity_copy", "COPY an entity (or handles[]) to a new location. Args: {handle|handles, dx, dy}. Returns new handles. Uses GetTransformedCopy.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle."), ["handles"] = P("array", "Optional batch."), ["dx"] = P("number", "X delta."), ["dy"] = P("number", "Y delta.") }, null),
                Tool("entity_rotate", "ROTATE an entity (or handles[]) around a pivot. Args: {handle|handles, angle (degrees), pivot:{x,y}}. Returns {op:'rotate', results}.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle."), ["angle"] = P("number", "Rotation angle in DEGREES."), ["pivot"] = P("object", "{x,y} pivot point.") }, null),
                Tool("entity_scale", "SCALE an entity (or handles[]) from a pivot. Args: {handle|handles, factor, pivot:{x,y}}.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle."), ["factor"] = P("number", "Scale factor."), ["pivot"] = P("object", "{x,y} pivot point.") }, null),
                Tool("entity_mirror", "MIRROR an entity (or handles[]) across a line. Args: {handle|handles, p1:{x,y}, p2:{x,y}}.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle."), ["p1"] = P("object", "{x,y} first mirror axis point."), ["p2"] = P("object", "{x,y} second mirror axis point.") }, null),
                Tool("entity_measure", "MEASURE without drawing: distance between two points, OR entity length/area/bbox by handle. Args: {from:{x,y}, to:{x,y}} for distance, OR {handle} for entity metrics. Returns {distance?, length?, area?, bbox:{min,max,width,height}, type}.", new Dictionary<string, object> { ["handle"] = P("string", "Optional entity handle to measure."), ["from"] = P("object", "Optional start point {x,y}."), ["to"] = P("object", "Optional end point {x,y}.") }, null),
                Tool("entity_replace", "REPLACE an entity: erase old + create new of a given type at its position. Args: {handle, type, params} (params same schema as entity_create). Returns {ok, handle(new)}.", new Dictionary<string, object> { ["handle"] = P("string", "Old entity handle."), ["type"] = P("string", "New entity type (see entity_create types)."), ["params"] = P("object", "New entity params.") }, null),
                Tool("find_replace_text", "FIND & REPLACE text across ALL model-space DBText/MText. Args: {find, replace}. Returns {ok, replaced:[handles], count}.", new Dictionary<string, object> { ["find"] = P("string", "Text to find."), ["replace"] = P("string", "Replacement text.") }, null),
                Tool("layer_list", "LIST all layers with properties (color/frozen/locked/off). Returns {ok, layers:[{name,color,frozen,locked,off}]}.", new Dictionary<string, object>(), null),
                Tool("layer_create", "CREATE a layer. Args: {name, color?, linetype?, lineweight?, description?}. color = ACI integer (1-255) or hex string (e.g. \"#FF0000\"); linetype = name from acad.lin (loaded on demand); lineweight = mm integer (e.g. 0.3mm -> 30) or 0; description = free text. Idempotent (returns existing layer if name exists, reporting created:false). Returns {ok, layer, created, color, linetype, lineweight, warning?}.", new Dictionary<string, object> { ["name"] = P("string", "Layer name."), ["color"] = P("string", "ACI integer 1-255 (as string) OR hex '#RRGGBB'. Optional."), ["linetype"] = P("string", "Linetype name (e.g. \"DASHED\"). Loaded from acad.lin on demand. Optional."), ["lineweight"] = P("string", "Lineweight in 1/100mm integer (e.g. \"30\" = 0.30mm) or \"0\". Optional."), ["description"] = P("string", "Free-text layer description. Optional.") }, new List<string> { "name" }),
                Tool("layer_set_current", "SET the current layer (CLAYER system variable). Args: {name}. New entities land on this layer.", new Dictionary<string, object> { ["name"] = P("string", "Layer name to make current.") }, null),
                Tool("layer_freeze", "FREEZE a layer. Args: {name}. Returns {ok, frozen:true}.", new Dictionary<string, object> { ["name"] = P("string", "Layer name.") }, null),
                Tool("layer_thaw", "THAW a frozen layer. Args: {name}.", new Dictionary<string, object> { ["name"] = P("string", "Layer name.") }, null),
                Tool("layer_lock", "LOCK a layer (visible but not editable). Args: {name}.", new Dictionary<string, object> { ["name"] = P("string", "Layer name.") }, null),
                Tool("layer_unlock", "UNLOCK a layer. Args: {name}.", new Dictionary<string, object> { ["name"] = P("string", "Layer name.") }, null),
                Tool("block_list", "LIST block definitions in the drawing. Returns {ok, blocks:[names]}.", new Dictionary<string, object>(), null),
                Tool("entity_validate", "QC CHECK the drawing: find zero-length lines and duplicate entities (same type+extents). Returns {ok, counts:{zero_length,duplicates}, issues:[...]}.", new Dictionary<string, object>(), null),
                Tool("entity_render", "RENDER entities to a PNG image -- the PERCEPTION upgrade: draw any region (bbox) or any selection (handles) of the drawing to a pixel image the LLM can SEE. v2 covers ALL 2D types (Line/Circle/Arc/Polyline/Ellipse/Spline/Text/MText/Dimension/Hatch/Region/Solid/Leader/MLeader/Table/Point/BlockReference) plus color/linetype/lineweight fidelity; 3D solids (Box/Sphere/Cylinder/Cone/Wedge/Torus) render as footprint outlines. Args: {bbox?:{minx,miny,maxx,maxy}, handles?:[...], width?, height?, path?}. Pure managed GDI+ redraw (zero command line). Returns {ok, path, width, height, bbox}.", new Dictionary<string, object> { ["bbox"] = P("object", "Optional {minx,miny,maxx,maxy} region to render."), ["handles"] = P("array", "Optional handles to render (only these)."), ["width"] = P("integer", "Image width (default 1024)."), ["height"] = P("integer", "Image height (default 768)."), ["path"] = P("string", "Optional output PNG path.") }, null),
                Tool("drawing_open", "Open a DWG file (Application.DocumentManager.Open) and make it active. Args: {path}. Returns {ok, handle}.", new Dictionary<string, object> { ["path"] = P("string", "DWG/DXF file path to open.") }, new List<string> { "path" }),
                Tool("drawing_save", "Save the active drawing (Database.Save). No args. Returns {ok}.", new Dictionary<string, object>(), null),
                Tool("drawing_saveas", "Save the active drawing to a NEW path (Database.SaveAs). Args: {path}. Returns {ok, path}.", new Dictionary<string, object> { ["path"] = P("string", "Target DWG path.") }, new List<string> { "path" }),
                Tool("drawing_export", "Export active drawing to DXF (Database.DxfOut). Args: {path, format?='DXF'}. Returns {ok, path}.", new Dictionary<string, object> { ["path"] = P("string", "Target DXF path."), ["format"] = P("string", "Only 'DXF' supported via API.") }, new List<string> { "path" }),
                Tool("system_quit", "GRACEFUL shutdown used by deploy_plugin.ps1: optionally save modified drawings, close ALL documents (CloseAndDiscard), then Application.Quit() -- NO force-kill, NO save-prompt. Releases the DLL lock cleanly so new binaries can be copied. Args: {save?=true}. When save:false, discards ALL docs WITHOUT saving (use for redeploy where unsaved changes need not persist). Returns {ok, saved:[paths], errors, quitting:true}.", new Dictionary<string, object> { ["save"] = P("boolean", "Save modified drawings before quit (default true). Set false to discard without saving.") }, null),
                Tool("drawing_close", "Close the active drawing (or ALL drawings when all:true) WITHOUT saving by default -- programmatic CloseAndDiscard, never shows a save-prompt, never force-kills. Equivalent to manually closing the drawing window and choosing 'No' to save. Args: {all?=false, save?=false}. CAD process stays running (only the document is closed). Returns {ok, closed, quit:false}.", new Dictionary<string, object> { ["all"] = P("boolean", "Close all open documents instead of just the active one (default false)."), ["save"] = P("boolean", "Save before closing (default false = discard, no save).") }, null),
                Tool("block_create", "Create a BLOCK definition from existing entities (clone them into a new BlockTableRecord). Args: {name, handles:[...]}. Returns {ok, name, blockId}.", new Dictionary<string, object> { ["name"] = P("string", "Block name."), ["handles"] = P("array", "Source entity handles to include.") }, new List<string> { "name", "handles" }),
                Tool("block_insert", "Insert a BLOCK reference at a position with scale/rotation. Args: {name, position:{x,y}, scale?, angle?}. Returns {ok, handle}.", new Dictionary<string, object> { ["name"] = P("string", "Existing block name."), ["position"] = P("object", "{x,y} insert point."), ["scale"] = P("number", "Uniform scale (default 1)."), ["angle"] = P("number", "Rotation in degrees.") }, new List<string> { "name", "position" }),
                Tool("attribute_get", "Read ATTUTE values of a BlockReference. Args: {handle}. Returns {ok, attributes:[{tag,text}]}.", new Dictionary<string, object> { ["handle"] = P("string", "BlockReference handle.") }, new List<string> { "handle" }),
                Tool("attribute_set", "Write ATTUTE values of a BlockReference. Args: {handle, tag?, text?} OR {handle, values:{tag:text,...}}. Returns {ok, updated}.", new Dictionary<string, object> { ["handle"] = P("string", "BlockReference handle."), ["tag"] = P("string", "Single attribute tag."), ["text"] = P("string", "Single attribute value."), ["values"] = P("object", "Map of tag->text.") }, new List<string> { "handle" }),
                Tool("constraint_list", "List parametric CONSTRAINT GROUPS in the drawing (AssocNetwork). Returns {ok, groups:[{handle}]}.", new Dictionary<string, object>(), null),
                Tool("constraint_delete", "DELETE all constraints from the given entity (native _DELCONSTRAINT on the selected entity). Args: {handle | handles:[...]}. Returns {ok, job}.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle."), ["handles"] = P("array", "Entity handles.") }, null),
                Tool("ucs_get", "Read the CURRENT UCS (origin + xaxis + yaxis). Returns {ok, origin[], xaxis[], yaxis[]}.", new Dictionary<string, object>(), null),
                Tool("ucs_set", "Set a CUSTOM UCS. Args: {origin:{x,y}, xaxis?:{x,y}, yaxis?:{x,y}}. Defaults xaxis=XAxis, yaxis=YAxis. Returns {ok}.", new Dictionary<string, object> { ["origin"] = P("object", "{x,y} UCS origin."), ["xaxis"] = P("object", "{x,y} X axis dir."), ["yaxis"] = P("object", "{x,y} Y axis dir.") }, new List<string> { "origin" }),
                Tool("ucs_world", "Reset to WORLD UCS. Returns {ok}.", new Dictionary<string, object>(), null),
                Tool("dimstyle_set", "Create/set a DIMENSION STYLE and make it current. Args: {name, text_height?, precision?, suffix?, scale?}. Returns {ok, name}.", new Dictionary<string, object> { ["name"] = P("string", "DimStyle name."), ["text_height"] = P("number", "Dim text height."), ["precision"] = P("integer", "Decimal places."), ["suffix"] = P("string", "Text suffix (e.g. ' mm')."), ["scale"] = P("number", "Dim scale.") }, new List<string> { "name" }),
                Tool("textstyle_set", "Create/set a TEXT STYLE and make it current. Args: {name, font?, height?, width_factor?}. Returns {ok, name}.", new Dictionary<string, object> { ["name"] = P("string", "TextStyle name."), ["font"] = P("string", "Font/shape file (e.g. 'txt' -> txt.shx)."), ["height"] = P("number", "Text height (0=by style)."), ["width_factor"] = P("number", "Width factor.") }, new List<string> { "name" }),
                Tool("region_boolean", "Boolean operation on REGIONS (union/subtract/intersect). Args: {operation:'union'|'subtract'|'intersect', handles:[...]}. Returns {ok}.", new Dictionary<string, object> { ["operation"] = P("string", "union|subtract|intersect."), ["handles"] = P("array", "Region handles (>=2).") }, new List<string> { "operation", "handles" }),
                Tool("solid_boolean", "Boolean operation on 3D SOLIDS (union/subtract/intersect). Args: {operation:'union'|'subtract'|'intersect', handles:[...]}. Returns {ok}.", new Dictionary<string, object> { ["operation"] = P("string", "union|subtract|intersect."), ["handles"] = P("array", "Solid3d handles (>=2).") }, new List<string> { "operation", "handles" }),
                Tool("view_save", "Save the CURRENT view as a named VIEW. Args: {name}. Returns {ok, name}.", new Dictionary<string, object> { ["name"] = P("string", "View name.") }, new List<string> { "name" }),
                Tool("view_restore", "Restore a named VIEW. Args: {name}. Returns {ok}.", new Dictionary<string, object> { ["name"] = P("string", "View name.") }, new List<string> { "name" }),
                Tool("explode", "EXPLODE a block/insert/dimension into its component entities (appended to model space). Args: {handle}. Returns {ok, created:[handles]}.", new Dictionary<string, object> { ["handle"] = P("string", "Entity handle to explode.") }, new List<string> { "handle" }),
                Tool("purge", "PURGE unused layers/blocks/styles/linetypes from the drawing. Returns {ok, purged}.", new Dictionary<string, object>(), null),
                Tool("scene_snapshot", "TAKE a snapshot of model space (handle/type/layer/color/bbox per entity). Use it as the 'before' of an assertion: scene_snapshot → do something → scene_diff. Returns {ok, data:{snapshotId, count, byType, byLayer, handles, bbox}}. Snapshots live in memory (same CAD session only, last 20 kept).", new Dictionary<string, object>(), null),
                Tool("scene_diff", "DIFF the drawing against an earlier scene_snapshot: what was added / removed / changed (handle, type, layer) plus addedByType / addedByLayer. This is how you ASSERT that clicking a button actually did something — no screenshots needed. Args: {since: <snapshotId>}. Returns {ok, data:{addedCount, removedCount, changedCount, added:[...], removed:[...], addedByType, addedByLayer}}.", new Dictionary<string, object> { ["since"] = P("string", "snapshotId returned by scene_snapshot.") }, new List<string> { "since" }),
                Tool("scene_fixture", "BUILD a deterministic test scene (no dependency on the user's DWG). name='network' creates 6 circles on layer CADQTO_TEST plus 2 texts carrying LinkedHandles XData (3 circles each) — exactly what 7.1/7.2/2.7 need. Args: {name?='network', wipe?=true (erase only CADQTO_TEST layer first)}. Returns {ok, data:{fixture, layer, wiped, created:[{handle,type}]}}.", new Dictionary<string, object> { ["name"] = P("string", "Fixture name (currently only 'network')."), ["wipe"] = P("boolean", "Erase existing CADQTO_TEST entities first (default true). Never touches other layers.") }, null),
                Tool("route_and_wait", "RUN a menu route and WAIT for its UI to appear (dialog / palette). Handles the two hard parts for you: the route is dispatched in a real command context (otherwise ShowModalDialog silently fails), and the waiting happens off the main thread (otherwise it deadlocks with the modal loop). Args: {route (e.g. CADQTO_WLGXT), expect? (window title substring), timeoutMs?=8000}. Returns {ok, data:{route, elapsedMs, appeared:[{title,className,isModal,handle}]}}.", new Dictionary<string, object> { ["route"] = P("string", "Route name, e.g. CADQTO_WLGXT or WLGXT (prefix added automatically)."), ["expect"] = P("string", "Optional window-title substring to wait for."), ["timeoutMs"] = P("integer", "Timeout in ms (default 8000).") }, new List<string> { "route" }),
                Tool("command_script", "RUN one command plus its prompt INPUTS (selection / points / strings), then wait until AutoCAD is idle again. This is how you automate flows that prompt on the command line (GetSelection / GetPoint / GetString) — e.g. {lines:['_.LINE','0,0','1000,1000','']}. Tips: an empty string means a bare Enter; to feed a selection either pre-set it with entity_select (pickfirst) or pass 'all'. Runs off the main thread (it must poll while sending). Returns {ok, data:{lines, elapsedMs, quiescent, activeCommand, lastPrompt}}; ok=false when the command is still waiting for input at timeout.", new Dictionary<string, object> { ["lines"] = P("array", "First item = command (e.g. '_.LINE'), the rest are the answers to its prompts ('0,0', 'all', '' for Enter)."), ["timeoutMs"] = P("integer", "How long to wait for idle (default 15000)."), ["esc"] = P("boolean", "Send ESC ESC before starting (default false)."), ["gapMs"] = P("integer", "Delay between lines in ms (default 250)."), ["force"] = P("boolean", "Skip the 'must be idle first' guard. Use when the command is ALREADY waiting for input (e.g. a panel button just started GetSelection).") }, new List<string> { "lines" }),
                Tool("ui_windows", "LIST top-level windows of THIS AutoCAD process (title/class/rect/visible/modal). Call it when you need to know whether a dialog is open and what it is called. Returns {ok, data:{pid,count,windows:[...]}}.", new Dictionary<string, object>(), null),
                Tool("ui_tree", "DUMP the control tree (UI Automation) of a window: name, control type, class, automationId, rect, enabled/offscreen, supported patterns, current value, and a stable PATH. This is the replacement for screenshots when a modal dialog is in the way. Args: {window?: 'title substring' (empty = main window), depth?=6, max?=400}. Returns {ok, data:<node tree>}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring (e.g. '网络关系图'). Empty = main AutoCAD window."), ["depth"] = P("integer", "Max tree depth (default 6)."), ["max"] = P("integer", "Max nodes (default 400).") }, null),
                Tool("ui_find", "FIND controls by name/type/regex inside a window; returns flat list with PATH + supported patterns (use the path with ui_click/ui_set_text for exact targeting). Args: {window?, name?, type?, regex?, includeOffscreen?=false, max?=40}. Returns {ok, data:{count,matches:[...]}}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring."), ["name"] = P("string", "Name substring (case-insensitive)."), ["type"] = P("string", "ControlType: Button/RadioButton/Edit/CheckBox/ComboBox/ListItem/MenuItem/Text/Window..."), ["regex"] = P("string", "Regex on Name (alternative to name)."), ["includeOffscreen"] = P("boolean", "Include offscreen elements (default false)."), ["max"] = P("integer", "Max matches (default 40).") }, null),
                Tool("ui_click", "CLICK a control. mode=auto (default): tries Invoke / Select / Toggle / Expand, falls back to a mouse click at the control's own rect centre. mode=mouse: skip UIA patterns and click by coordinate at once -- USE THIS when the button is expected to BLOCK (e.g. a panel button that starts GetSelection: UIA Invoke waits for the main thread and times out). Args: {window?, name?, path?, type?, mode?}. Returns {ok, action}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring."), ["name"] = P("string", "Control name (substring)."), ["path"] = P("string", "Exact path from ui_tree/ui_find, e.g. '0/0' (preferred, unambiguous)."), ["type"] = P("string", "Optional ControlType filter to disambiguate same-named elements."), ["mode"] = P("string", "auto (default) = UIA patterns first; mouse = click by coordinate immediately (for buttons that block the main thread).") }, null),
                Tool("ui_set_text", "TYPE INTO an edit box: ValuePattern.SetValue, else focus + select-all + SendKeys. Args: {window?, name?, path?, type?, value}. Returns {ok, action}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring."), ["name"] = P("string", "Control name (substring)."), ["path"] = P("string", "Exact path from ui_tree/ui_find."), ["type"] = P("string", "Optional ControlType filter."), ["value"] = P("string", "Text to set.") }, new List<string> { "value" }),
                Tool("ui_send_keys", "SEND raw keys to a window (fallback for controls without UIA patterns). Keys use SendKeys syntax: '{ENTER}', '{ESC}', '^a', '%{F4}'. Args: {window?, keys}. Returns {ok, action}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring (empty = main window)."), ["keys"] = P("string", "SendKeys string, e.g. '{ENTER}'.") }, new List<string> { "keys" }),
                Tool("ui_close_window", "CLOSE a window by posting WM_CLOSE (same as clicking the X; for a modal dialog = Cancel). Refuses to close the main frame when no title is given. Args: {window}. Returns {ok, action}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring.") }, new List<string> { "window" }),
                Tool("ui_cleanup_dialogs", "CLOSE every modal dialog of this AutoCAD process (owned windows / class #32770); the main frame and docked palettes are left alone. Use it as test teardown, or to rescue a session stuck on an unknown dialog. ok=false means something is still open (the message lists what was closed and how many remain).", new Dictionary<string, object>(), null),
                Tool("ui_close_all_windows", "CLOSE every visible top-level window of this AutoCAD process EXCEPT the main frame: dialogs, docked/floating palettes, text window. Use it as per-test teardown so repeated runs do not pile up panels on screen (ok=false means something is still open and lists it).", new Dictionary<string, object>(), null),
                Tool("ui_wait", "WAIT until a window (and optionally a named control) appears. Use right after clicking a Ribbon button that opens a dialog. Args: {window?, name?, timeoutMs?=10000}. Returns {ok:true/false, action}.", new Dictionary<string, object> { ["window"] = P("string", "Window title substring."), ["name"] = P("string", "Optional control name to wait for inside that window."), ["timeoutMs"] = P("integer", "Timeout in ms (default 10000).") }, null)
            };
            // LeanToolset is true unless CADQTO_MCP_TOOLSET reads full, trimmed and in any case,
            // so by default the list holds the built-in tools only. The catalog tools are appended
            // last, which lets the taken set see every built-in name first.
            if (!LeanToolset()) AppendHeadlessApiTools(tools);
            return tools;
        }
    }
}
