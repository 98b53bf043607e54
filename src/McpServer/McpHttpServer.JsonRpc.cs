/*
 * Turns one parsed JSON-RPC message into a reply dictionary, or into null when the message has no
 * id and so gets no reply. Process answers the handshake and ping, and lists tools in a lean or
 * full form. It serves two discovery calls that search the tool list and fetch one schema. It
 * handles cadqto_read/cadqto_write by rebuilding them as a plain tools/call and calling itself
 * again. Plain tool calls with an opId pass through OpJournal: a finished or running opId is
 * answered without running the tool, and otherwise the result text is recorded as done or failed
 * afterwards. Tool exceptions become an isError content block, and Resp attaches the caller's id.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CadQuantityTakeoffToolbox.Core;
using CadQuantityTakeoffToolbox.Core.Orchestration;

namespace CadQuantityTakeoffToolbox.McpServer;

/// <summary>Localhost HTTP MCP endpoint for LLM agents.</summary>
public sealed partial class McpHttpServer
{
    /// <summary>
    /// fullTools is the caller's default for tools/list; the gate branch passes it on unchanged
    /// when it recurses.
    /// </summary>
    private Dictionary<string, object?>? Process(JsonElement msg, bool fullTools = false)
    {
        // A method property is required; JsonElement.GetProperty throws when it is missing.
        var method = msg.GetProperty("method").GetString();
        // An id of JSON null counts as no id, so that request is treated like a notification and
        // every Resp call below returns null for it.
        var hasId = msg.TryGetProperty("id", out var idPropEl) && idPropEl.ValueKind != JsonValueKind.Null;
        // When id is absent this is a default JsonElement; it is only read through IdVal after
        // hasId has been checked inside Resp.
        var idEl = idPropEl;
        // params is optional and stays null when the property is missing.
        var @params = msg.TryGetProperty("params", out var pEl) ? pEl : (JsonElement?)null;

        // The client's initialized notification never gets a reply, even if it carries an id.
        if (method == "notifications/initialized") return null;

        // Ping is answered with an empty result object.
        if (method == "ping")
            return Resp(idEl, hasId, new Dictionary<string, object?>());

        if (method == "initialize")
        {
            // Only the tools capability is advertised; the server name and version come from this
            // assembly, and the version falls back to "0.0" when none is set.
            var result = new Dictionary<string, object?>
            {
                ["protocolVersion"] = "2024-11-05",
                ["capabilities"] = new Dictionary<string, object?> { ["tools"] = new Dictionary<string, object?>() },
                ["serverInfo"] = new Dictionary<string, object?>
                {
                    ["name"] = Assembly.GetExecutingAssembly().GetName().Name,
                    ["version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0"
                }
            };
            return Resp(idEl, hasId, result);
        }

        // The full list is used when the caller passed fullTools, or when params._meta.full is the
        // literal JSON true; a string "true" keeps the lean default.
        if (method == "tools/list")
        {
            // 上下文经济：默认只吐核心工具；agent 传 _meta.full=true 才给完整清单
            if (@params != null && @params.Value.ValueKind == JsonValueKind.Object
                && @params.Value.TryGetProperty("_meta", out var metaEl)
                && metaEl.ValueKind == JsonValueKind.Object
                && metaEl.TryGetProperty("full", out var fullEl)
                && fullEl.ValueKind == JsonValueKind.True)
                fullTools = true;
            // total always counts the full list, so a lean reply still tells the agent how many
            // tools exist; hint is null in full mode.
            var tools = ToolList(fullTools);
            return Resp(idEl, hasId, new Dictionary<string, object?>
            {
                ["tools"] = tools,
                ["_meta"] = new Dictionary<string, object?>
                {
                    ["exposed"] = fullTools ? "full" : "lean",
                    ["total"] = ToolList(true).Count,
                    ["hint"] = fullTools ? null : "传 ?tools=full 可取完整清单；执行用 cadqto_read / cadqto_write"
                }
            });
        }

        if (method == "tools/call")
        {
            // tools/call needs params with a string name; arguments are used only when they are a
            // JSON object, and any other kind is ignored.
            var name = @params!.Value.GetProperty("name").GetString();
            JsonElement? args = null;
            if (@params.Value.TryGetProperty("arguments", out var argsEl) && argsEl.ValueKind == JsonValueKind.Object)
                args = argsEl;

            // lean 模式入口：发现工具名
            if (name == "cadqto_tools")
            {
                string? queryFilter = null;
                var readOnlyOnly = false;
                // Defaults: no query, read-only filter off, and at most 30 results.
                var discLimit = 30;
                if (args != null)
                {
                    if (args.Value.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String) queryFilter = q.GetString();
                    if (args.Value.TryGetProperty("readOnlyOnly", out var rq) && rq.ValueKind == JsonValueKind.True) readOnlyOnly = true;
                    // Any JSON number is accepted; 12.6 rounds to 13, and a limit of zero or below
                    // turns the cap off (see the break further down).
                    if (args.Value.TryGetProperty("limit", out var ql) && ql.ValueKind == JsonValueKind.Number)
                        discLimit = ql.TryGetInt32(out var qlv) ? qlv : (int)Math.Round(ql.GetDouble());
                }

                var all = ToolList(true);
                // The query is split into terms once, and ToolMatches checks every tool against
                // them and also yields the relevance score used for sorting.
                var qts = SplitQuery(queryFilter);
                var hits = new List<KeyValuePair<int, Dictionary<string, object?>>>();
                foreach (var raw in all)
                {
                    // Entries that are not string-keyed dictionaries are skipped without notice.
                    if (raw is not Dictionary<string, object?> t) continue;
                    var tn = t.TryGetValue("name", out var tnv) ? tnv as string : "";
                    var td = t.TryGetValue("description", out var tdv) ? tdv as string : "";
                    // A tool counts as read-only only when annotations.readOnlyHint is the boolean
                    // true; a tool without annotations is dropped when readOnlyOnly is set.
                    var ro = t.TryGetValue("annotations", out var anv) && anv is Dictionary<string, object?> a
                             && a.TryGetValue("readOnlyHint", out var rv) && rv is bool b && b;
                    if (readOnlyOnly && !ro) continue;
                    if (!ToolMatches(tn, td, qts, out var score)) continue;
                    hits.Add(new KeyValuePair<int, Dictionary<string, object?>>(score, t));
                }
                // 相关度优先；同分保持工具清单原始顺序
                var ordered = new List<Dictionary<string, object?>>();
                // OrderByDescending is a stable sort, so tools with equal scores keep their list
                // order: tools A, B, C scored 2, 5, 2 come out as B, A, C.
                foreach (var h in System.Linq.Enumerable.OrderByDescending(hits, x => x.Key)) ordered.Add(h.Value);

                var items = new List<object?>();
                foreach (var t in ordered)
                {
                    var tn = t.TryGetValue("name", out var tnv) ? tnv as string : "";
                    var td = t.TryGetValue("description", out var tdv) ? tdv as string : "";
                    var ann = t.TryGetValue("annotations", out var anv) ? anv as Dictionary<string, object?> : null;
                    var ro = ann != null && ann.TryGetValue("readOnlyHint", out var rv) && rv is bool b1 && b1;
                    var dest = ann != null && ann.TryGetValue("destructiveHint", out var dv) && dv is bool b2 && b2;
                    items.Add(new Dictionary<string, object?>
                    {
                        ["name"] = tn,
                        ["title"] = t.TryGetValue("title", out var tt) ? tt : tn,
                        ["readOnly"] = ro,
                        ["destructive"] = dest,
                        ["experimental"] = IsExperimentalTool(tn),
                        ["summary"] = td != null && td.Length > 160 ? td.Substring(0, 160) + "…" : td
                    });
                    // The cap is applied after sorting, so the highest-scoring matches are the
                    // ones kept.
                    if (discLimit > 0 && items.Count >= discLimit) break;
                }
                // count is how many tools were returned and total is the size of the whole list;
                // the payload goes back as JSON text in a single content block.
                var disc = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["count"] = items.Count,
                    ["total"] = all.Count,
                    ["query"] = queryFilter,
                    ["readOnlyOnly"] = readOnlyOnly,
                    ["tools"] = items,
                    ["hint"] = items.Count == 0
                        ? "换个关键词；空 query + limit 可列出前 N 个"
                        : "下一步：cadqto_tool_schema 取完整 inputSchema，再用 cadqto_read/write 执行"
                });
                return Resp(idEl, hasId, new Dictionary<string, object?>
                {
                    ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = disc } }
                });
            }

            // lean 模式：按需拉某个工具的完整 schema
            if (name == "cadqto_tool_schema")
            {
                // The tool argument must be a string. The lookup ignores case and takes the first
                // match in list order.
                var targetName = args != null && args.Value.TryGetProperty("tool", out var tgt) && tgt.ValueKind == JsonValueKind.String
                    ? tgt.GetString() : null;
                Dictionary<string, object?>? target = null;
                foreach (var raw in ToolList(true))
                {
                    if (raw is Dictionary<string, object?> t && string.Equals((t.TryGetValue("name", out var tnv) ? tnv as string : null), targetName, StringComparison.OrdinalIgnoreCase))
                    {
                        target = t;
                        break;
                    }
                }
                // A hit returns the tool's full dictionary serialised as it is. A miss returns an
                // ok:false not_found payload with isError set.
                var text = target == null
                    ? JsonSerializer.Serialize(new Dictionary<string, object?> { ["ok"] = false, ["kind"] = "not_found", ["message"] = "没有这个工具：" + targetName, ["hint"] = "cadqto_tools 搜索名字" })
                    : JsonSerializer.Serialize(target);
                return Resp(idEl, hasId, new Dictionary<string, object?>
                {
                    ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = text } },
                    ["isError"] = target == null
                });
            }

            // 读/写门：读门只放只读工具；实验性界面工具需显式放行；再转成普通 tools/call 处理
            if (name == "cadqto_read" || name == "cadqto_write")
            {
                // The gate name decides only the read-only check; both gates share the rest of the
                // path.
                var isRead = name == "cadqto_read";
                string? inner = null;
                JsonElement? innerArgs = null;
                {
                    if (args != null)
                    {
                        if (args.Value.TryGetProperty("tool", out var itEl) && itEl.ValueKind == JsonValueKind.String)
                            inner = itEl.GetString();
                        if (args.Value.TryGetProperty("args", out var iaEl) && iaEl.ValueKind == JsonValueKind.Object)
                            innerArgs = iaEl;
                    }
                    string? innerOpId = null;
                    if (args != null && args.Value.TryGetProperty("opId", out var ioEl) && ioEl.ValueKind == JsonValueKind.String)
                        innerOpId = ioEl.GetString();
                    var innerAllow = false;
                    if (args != null && args.Value.TryGetProperty("allowExperimental", out var axEl) && axEl.ValueKind == JsonValueKind.True)
                        innerAllow = true;
                    // A missing tool name, or a gate naming itself, is refused before recursing,
                    // so a gate call never wraps another gate call.
                    if (string.IsNullOrWhiteSpace(inner) || inner == "cadqto_read" || inner == "cadqto_write")
                        return Resp(idEl, hasId, ToolError("invalid_input",
                            "cadqto_read/write 需要 tool 参数，且不能嵌套自身", "先用 cadqto_tools 查工具名（例如 entity_create）"));
                    // The read gate admits only tools that IsReadOnlyTool accepts, and the write
                    // gate admits every tool.
                    if (isRead && !IsReadOnlyTool(inner))
                        return Resp(idEl, hasId, ToolError("invalid_input",
                            inner + " 会改图，不能走读门", "改用 cadqto_write（宿主要求确认的正是这一类）"));
                    // Experimental tools are refused on either gate unless allowExperimental is
                    // the literal JSON true.
                    if (IsExperimentalTool(inner) && !innerAllow)
                        return Resp(idEl, hasId, ToolError("experimental_gated",
                            inner + " 是界面自动化工具，默认关闭",
                            "它依赖界面语言/布局，ui_click 的 mouse 模式还会按坐标误点。确需使用时在 cadqto_read|cadqto_write 参数里加 allowExperimental:true。优先找托管替代：画图/改图/查图都有对应的 entity_* / layer_* / block_* 等工具"));
                    // 包装成普通 tools/call 递归处理（opId/journal 走同一条路）
                    var wrapped = new Dictionary<string, object?>
                    {
                        ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call",
                        ["params"] = new Dictionary<string, object?>
                        {
                            ["name"] = inner,
                            ["arguments"] = innerArgs.HasValue ? (object)innerArgs.Value : new Dictionary<string, object?>(),
                            ["_meta"] = !string.IsNullOrWhiteSpace(innerOpId) ? (object)new Dictionary<string, object?> { ["opId"] = innerOpId } : new Dictionary<string, object?>()
                        }
                    };
                    // The wrapper is serialised and parsed again so the inner pass receives an
                    // ordinary JsonElement message. The gate's opId moves into params._meta, so
                    // the inner call goes through the same journal path. The fixed id 1 makes the
                    // inner pass return a reply rather than null.
                    JsonElement innerEl;
                    using (var innerDoc = JsonDocument.Parse(JsonSerializer.Serialize(wrapped)))
                        innerEl = innerDoc.RootElement.Clone();
                    // The recursion handles the inner name exactly like a direct tools/call,
                    // including the journal and the choice of thread.
                    var inner2 = Process(innerEl, fullTools);
                    // 解包：内层响应 { jsonrpc, id, result:{...} }
                    Dictionary<string, object?>? innerResult = null;
                    // Only the inner result object is kept; its fixed id is dropped and the outer
                    // request's id is used instead.
                    if (inner2 != null && inner2.TryGetValue("result", out var rv))
                        innerResult = rv as Dictionary<string, object?>;
                    // If the inner pass produced no result object, the caller gets an engine-kind
                    // error.
                    return Resp(idEl, hasId, innerResult ?? ToolError("engine", "内层调用没有返回", null));
                }
            }

            // With no opId the journal is skipped entirely and the tool simply runs.
            var callOpId = OpJournal.ReadOpId(@params!.Value);
            if (callOpId != null)
            {
                // The journal gets the tool name and raw argument text, with "{}" when there are
                // no arguments. Begin's reported state decides whether the tool runs at all.
                var argsRaw = args.HasValue ? args.Value.GetRawText() : "{}";
                var state = OpJournal.Begin(callOpId, name!, argsRaw, out var resultText);
                // A finished opId, whether done or failed, is answered from the journal and the
                // tool is not run again.
                if (state == "done" || state == "failed")
                    return Resp(idEl, hasId, CachedOpResult(callOpId, state, resultText));
                // An opId that is still running is refused as busy and not retryable, so a resent
                // request cannot run the same write twice.
                if (state == "in_progress")
                    return Resp(idEl, hasId, OpRefusal(callOpId, "busy",
                        "这个 opId 正在执行中", "别重发；用 cadqto_op_status 查它的结局。"));
                // Reusing an opId with different arguments is refused outright rather than run.
                if (state == "conflict")
                    return Resp(idEl, hasId, OpRefusal(callOpId, "invalid_input",
                        "同一个 opId 配了不同的参数", "opId 必须标识一次具体调用；换参数请换 opId。"));
                // 其余状态：照常执行
            }
            Dictionary<string, object?> result;
            try
            {
                // The special cases below need an arguments object; without one, these names fall
                // through to the generic main-thread branch. A jobId that is not a string makes
                // GetString throw, which the catch turns into an error envelope.
                if (name == "command_status" && args != null
                    && args.Value.TryGetProperty("jobId", out var jidEl))
                {
                    var r = _engine.CommandStatus(jidEl.GetString() ?? "");
                    result = new Dictionary<string, object?>
                    {
                        ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = r ?? JsonSerializer.Serialize(r) } }
                    };
                }
                else if (name == "cadqto_op_status" && args != null)
                {
                    // A missing or non-string opId makes the status query use an empty string.
                    var st = OpJournal.Status(
                        args.Value.TryGetProperty("opId", out var soid) && soid.ValueKind == JsonValueKind.String ? soid.GetString()! : "");
                    var ctx = JsonSerializer.Serialize(st);
                    result = new Dictionary<string, object?>
                    {
                        ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = ctx } }
                    };
                }
                else if (name == "cadqto_op_list" && args != null)
                {
                    string? since = args.Value.TryGetProperty("since", out var sEl) && sEl.ValueKind == JsonValueKind.String
                        ? sEl.GetString() : null;
                    string? sFilter = args.Value.TryGetProperty("state", out var fEl) && fEl.ValueKind == JsonValueKind.String
                        ? fEl.GetString() : null;
                    // Defaults to 50 items; a fractional limit is rounded the same way as in
                    // discovery.
                    var lim = 50;
                    if (args.Value.TryGetProperty("limit", out var lEl) && lEl.ValueKind == JsonValueKind.Number)
                        lim = lEl.TryGetInt32(out var lv) ? lv : (int)Math.Round(lEl.GetDouble());
                    // The since text goes through OpJournal.ParseSince before filtering, and since
                    // is null when it is absent.
                    var items = OpJournal.List(OpJournal.ParseSince(since), sFilter, lim);
                    var payload = JsonSerializer.Serialize(new Dictionary<string, object?>
                    {
                        ["ok"] = true, ["count"] = items.Count, ["since"] = since, ["state"] = sFilter, ["items"] = items
                    });
                    result = new Dictionary<string, object?>
                    {
                        ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = payload } }
                    };
                }
                else if (name == "entity_get_active_command")
                {
                    // This tool runs on the request thread through _engine directly, not through
                    // _bridge.
                    var raw = _engine.ExecuteTool(name!, args);
                    // String results are passed through as they are, and any other object is
                    // serialised to JSON.
                    var text = raw is string s ? s : JsonSerializer.Serialize(raw);
                    result = new Dictionary<string, object?>
                    {
                        ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = text } }
                    };
                }
                else if (name != null && (name.StartsWith("ui_", StringComparison.Ordinal) || name is ("route_and_wait" or "command_script" or "entity_chamfer" or "entity_fillet" or "entity_join" or "quality_overkill" or "plot_layout" or "plot_publish" or "change_begin" or "change_commit" or "change_rollback")))
                {
                    // 界面自动化/长任务/change_*：不进主线程队列，直接在请求线程执行。
                    var raw = _engine.ExecuteTool(name, args);
                    // Same treatment as above: string output is kept verbatim and anything else is
                    // serialised.
                    var text = raw is string s ? s : JsonSerializer.Serialize(raw);
                    result = new Dictionary<string, object?>
                    {
                        ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = text } },
                    };
                }
                else
                {
                    // Every other tool is marshalled through _bridge.RunOnMainThread with 20000 as
                    // its limit; anything it throws lands in the catch below.
                    var toolText = _bridge.RunOnMainThread(() => _engine.ExecuteTool(name!, args), 20000);
                    var text = toolText is string s ? s : JsonSerializer.Serialize(toolText);
                    result = new Dictionary<string, object?>
                    {
                        ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = text } }
                    };
                }
            }
            catch (Exception ex)
            {
                // 工具级异常也给稳定封套 ok:false/message/kind/hint，agent 能分支判断
                var env = ErrorEnvelope(ex);
                // The classified envelope is sent as text with isError true, so agents can branch
                // on kind and retryable instead of parsing the message.
                result = new Dictionary<string, object?>
                {
                    ["content"] = new List<object?>
                    {
                        new Dictionary<string, object?>
                        {
                            ["type"] = "text",
                            ["text"] = JsonSerializer.Serialize(env)
                        }
                    },
                    ["isError"] = true
                };
            }
            if (callOpId != null)
            {
                // isError:true 或正文读起来失败（ok:false / ERROR 前缀）都记成 failed，否则记成完成。
                var text = ExtractContentText(result);
                // Failure is judged either by isError or by the text itself, so a tool that
                // returns "ERROR: ..." is journaled as failed even though its reply has no isError
                // flag.
                if ((result.TryGetValue("isError", out var ie) && ie is bool b && b) || LooksFailed(text))
                    OpJournal.Fail(callOpId!, text);
                else
                    OpJournal.Complete(callOpId!, text);
                // _meta is added only to journaled calls; replayed false marks a fresh run, as
                // opposed to the replies from CachedOpResult.
                result["_meta"] = new Dictionary<string, object?> { ["opId"] = callOpId, ["replayed"] = false };
            }
            return Resp(idEl, hasId, result);
        }

        // Unknown methods get JSON-RPC error -32601 when they carry an id; id-less unknown
        // messages are dropped silently.
        if (hasId) return new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["id"] = IdVal(idEl), ["error"] = new Dictionary<string, object?> { ["code"] = -32601, ["message"] = "Method not found: " + method } };
        return null;
    }

    /// <summary>
    /// Numeric ids are read as Int64 and every other kind through GetString, so ids are echoed back
    /// as integers or strings.
    /// </summary>
    private object? IdVal(JsonElement idEl)
        => idEl.ValueKind == JsonValueKind.Number ? (object)idEl.GetInt64() : idEl.GetString();

    private static Dictionary<string, object?> CachedOpResult(string opId, string state, string? text)
    {
        // If the journal kept result text, it is replayed verbatim. Otherwise a synthetic payload
        // reports the earlier state and says the body was not kept.
        var payload = string.IsNullOrEmpty(text)
            ? JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = true, ["replayed"] = true, ["resultAvailable"] = false, ["state"] = state,
                ["message"] = "该 opId 上次已结束（" + state + "），本次未重复执行；结果正文没有保留（账本落盘只存状态）",
                ["hint"] = "需要结果请直接查图纸；不要换新 opId 重发同一个写操作。"
            })
            : text!;
        // isError follows the recorded state: only "done" replays as a success.
        return new Dictionary<string, object?>
        {
            ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = payload } },
            ["isError"] = state != "done",
            ["_meta"] = new Dictionary<string, object?> { ["opId"] = opId, ["replayed"] = true, ["state"] = state }
        };
    }

    private static Dictionary<string, object?> OpRefusal(string opId, string kind, string message, string hint)
    {
        // The refusal is always non-retryable and echoes the opId, so the agent can look it up
        // with cadqto_op_status.
        var payload = new Dictionary<string, object?>
        {
            ["ok"] = false, ["kind"] = kind, ["retryable"] = false, ["message"] = message,
            ["hint"] = hint, ["opId"] = opId
        };
        return new Dictionary<string, object?>
        {
            ["content"] = new List<object?> { new Dictionary<string, object?> { ["type"] = "text", ["text"] = JsonSerializer.Serialize(payload) } },
            ["isError"] = true,
            ["_meta"] = new Dictionary<string, object?> { ["opId"] = opId, ["replayed"] = false }
        };
    }

    /// 从工具返回正文判断"失败"：ERROR 前缀、JSON 里 ok:false，
    /// 或者没有 ok 但带非 null 的 error。
    private static bool LooksFailed(string? text)
    {
        // Empty or whitespace-only text never counts as a failure.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.TrimStart();
        // Leading whitespace is trimmed and case is ignored, so "  error: x" counts as failed.
        if (t.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) return true;
        try
        {
            using var doc = JsonDocument.Parse(t);
            // JSON arrays and scalars parse but are never treated as failures.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            var r = doc.RootElement;
            // ok:false 是最直接的判据
            if (r.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.False) return true;
            // 没有 ok 时，error 非 null 即失败
            if (!r.TryGetProperty("ok", out _) && r.TryGetProperty("error", out var errEl))
                return errEl.ValueKind != JsonValueKind.Null;
        }
        catch { /* 非 JSON：不算失败 */ }
        // Examples: {"error":null} passes, {"error":"x"} fails, and {"ok":true,"error":"x"} passes
        // because an ok property is present.
        return false;
    }

    /// <summary>
    /// The text of every content entry is joined with no separator, and entries without text are
    /// skipped.
    /// </summary>
    private static string? ExtractContentText(Dictionary<string, object?> result)
    {
        try
        {
            if (result.TryGetValue("content", out var c) && c is List<object?> list)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var x in list)
                    if (x is Dictionary<string, object?> d && d.TryGetValue("text", out var t))
                        sb.Append(t);
                return sb.ToString();
            }
        }
        catch { }
        // Returns null when content is missing or is not a list; LooksFailed then treats the
        // result as not failed.
        return null;
    }

    /// 稳定错误封套：按异常类型和消息归类出 kind/retryable/hint，供 agent 分支判断。
    internal static Dictionary<string, object?> ErrorEnvelope(Exception ex)
    {
        // A null exception gives an empty message and type, which falls to the unknown kind.
        var message = ex?.Message ?? "";
        var exType = ex?.GetType().Name ?? "";
        // Matching runs on "type:message" in lower case, so the type name counts as well:
        // KeyNotFoundException becomes "keynotfoundexception:…", which contains "notfound".
        var ctx = (exType + ":" + message).ToLowerInvariant();
        // Defaults to the unknown kind with retryable false.
        string kind = "unknown", hint = "先 cadqto doctor 看插件状态；确认输入后再重试。";
        var retryable = false;
        // The branches are tried in order and the first match wins. An ArgumentException has
        // "argument" in its lower-cased type name and so becomes invalid_input, unless its message
        // already matched not_found or busy.
        if (ctx.Contains("unknownhandle") || ctx.Contains("nullobjectid") || ctx.Contains("notfound"))
        { kind = "not_found"; hint = "句柄不存在：先用 entity query / layer list 取到有效句柄再试。"; }
        else if (ctx.Contains("lockviolation") || ctx.Contains("documentlock") || ctx.Contains("busy"))
        { kind = "busy"; retryable = true; hint = "图纸被占用（可能有命令正在跑）：稍后重试，或先用 command active 看现场。"; }
        else if (ctx.Contains("invalidinput") || ctx.Contains("illegalentitytype") || ctx.Contains("outofrange")
                 || ctx.Contains("argument") || ctx.Contains("nonplanar") || ctx.Contains("notclosed")
                 || ctx.Contains("selfintersect") || ctx.Contains("degenerate") || ctx.Contains("eoutofrange"))
        { kind = "invalid_input"; hint = "参数或对象类型不对：对照 cadqto <noun> <verb> --help 的 schema 检查。"; }
        else if (ctx.Contains("notopenforwrite") || ctx.Contains("waserased") || ctx.Contains("wasopened"))
        { kind = "bad_state"; retryable = true; hint = "对象状态不允许该操作：重新读取对象后再试。"; }
        else if (ctx.Contains("outofmemory") || ctx.Contains("modelfailure") || ctx.Contains("assert"))
        { kind = "engine"; hint = "AutoCAD 内部失败：换等价做法或重启 CAD；上报时附工具名与参数。"; }
        // Only busy and bad_state are marked retryable.
        return new Dictionary<string, object?>
        {
            ["ok"] = false,
            ["kind"] = kind,
            ["retryable"] = retryable,
            ["message"] = message,
            ["exception"] = exType,
            ["hint"] = hint
        };
    }

    private Dictionary<string, object?>? Resp(JsonElement idEl, bool hasId, Dictionary<string, object?> result)
    {
        // Without an id no reply is built, even when the tool has already run and been journaled.
        if (!hasId) return null;
        return new Dictionary<string, object?> { ["jsonrpc"] = "2.0", ["id"] = IdVal(idEl), ["result"] = result };
    }
}
