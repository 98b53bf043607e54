/*
 * Bridges MCP tools to the takeoff plugin loaded in the same AutoCAD process, and reaches it only
 * through reflection by assembly and type name. Every public entry point first finds the plugin's
 * bootstrap type and reads its static Current host. It then walks properties and methods with Prop
 * and Invoke, which swallow errors into null, so a missing link becomes a Fail envelope rather
 * than an exception. All results are dictionaries holding ok and data, or ok, error and hint.
 * Search and schema reuse ApiList's flat entries, calls go through CallApi, and both batch runners
 * wrap ApiCall with OpJournal records so a resent request replays finished steps.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Metadata;
using System.Text.Json;
using System.Text.Json.Nodes;
using CadQuantityTakeoffToolbox.Core.Orchestration;

namespace CadQuantityTakeoffToolbox.McpServer;

/// <summary>
/// 通过同进程反射接进 CadQuantityTakeoffToolbox。MCP 工具走这个入口
/// 执行路由，算量 API 也从这条路进来。
///
/// 插件未加载 / 宿主运行时未建立时返回失败结果。
/// </summary>
public static class ToolboxBridge
{
    /// <summary>
    /// FindBootstrap compares this against each loaded assembly's simple name, ignoring case.
    /// </summary>
    private const string PluginAssemblyName = "CadQuantityTakeoffToolbox";
    /// <summary>
    /// An assembly with the right name counts only if it also defines this type, looked up
    /// case-sensitively. The type's static Current property is the host runtime that every entry
    /// point starts from.
    /// </summary>
    private const string HostBootstrapTypeName = "CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime";
    /// <summary>
    /// LicenseSummary looks for this type in every loaded assembly, not only the plugin's. The
    /// first assembly that defines it decides the licence report.
    /// </summary>
    private const string LicenseGateTypeName = "CadQuantityTakeoffToolbox.PluginKit.LicenseGate";

    /// <summary>Agent 说出来的词往往比 API 描述里的词更口语，这里补几条同义映射，
    /// 否则"算土建工程量"检索不到 civil.calculate。</summary>
    private static readonly Dictionary<string, string[]> DomainAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["civil"] = new[] { "土建", "土木", "结构", "混凝土", "钢筋", "模板", "砌体", "抹灰" },
        ["fitout"] = new[] { "装饰", "装修", "精装", "房间" },
        ["mep"] = new[] { "安装", "机电", "给排水", "暖通", "电气", "消防", "管道", "设备" },
        ["municipal"] = new[] { "市政", "道路", "桥梁", "构筑物", "管廊" },
        ["bim"] = new[] { "bim", "模型", "土方", "构件", "断口", "碰撞" },
        ["general"] = new[] { "通用", "单位", "换算", "统计", "求值" },
        ["tools"] = new[] { "工具", "坐标", "标注", "清单库" },
        ["ocr"] = new[] { "ocr", "识别", "表格", "图片" },
    };
    /// <summary>
    /// Keys are matched as substrings anywhere in the lower-cased route, not as whole segments.
    /// ActionBoost gives ActionBoostScore once, for the first key that is in the route and has an
    /// alias in the query.
    /// </summary>
    private static readonly Dictionary<string, string[]> ActionAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["convert"] = new[] { "换算", "转换" },
        ["current"] = new[] { "当前", "设置", "现状" },
        ["calculate"] = new[] { "算量", "计算", "出量" },
        ["stats"] = new[] { "统计", "汇总" },
        ["recognize"] = new[] { "识别", "ocr" },
        ["detect"] = new[] { "检测", "检查" },
        ["default"] = new[] { "规则", "默认" },
        ["library"] = new[] { "库", "清单" },
    };
    /// <summary>
    /// A domain hit outweighs an action hit, 8 against 5. Each is added at most once per API entry,
    /// so aliases can lift one entry by at most 13.
    /// </summary>
    private const int DomainBoostScore = 8;
    private const int ActionBoostScore = 5;
    /// <summary>
    /// Both caps are checked before any item runs or is journaled. ApiBatch rejects plans over 20
    /// ops, and ApiBatchItems rejects requests over 200 items, with no partial records left behind.
    /// </summary>
    private const int MaxBatchOps = 20;
    private const int MaxBatchItems = 200;
    /// <summary>
    /// ApiBatch cuts each step's serialized result to this many characters plus an ellipsis. The
    /// step's "bytes" field still reports the full string length.
    /// </summary>
    private const int PreviewChars = 400;

    /// <summary>
    /// The host check comes after the version, path, build time and drawing units are gathered.
    /// When the host is missing, Fail is returned without any of that data.
    /// </summary>
    public static object Status()
    {
        var (asm, bootstrap) = FindBootstrap();
        if (asm == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll（或由安装包自动加载）");
        }

        // AssemblyVersion 为全零形态时记作 unversioned。
        var version = asm.GetName().Version?.ToString() ?? "";
        if (string.IsNullOrEmpty(version) || version.StartsWith("0.0.0.0"))
        {
            version = "unversioned";
        }

        var data = new Dictionary<string, object?>
        {
            ["pluginVersion"] = version,
            ["pluginPath"] = SafeGet(() => asm.Location, ""),
            ["pluginBuiltUtc"] = SafeGet(() => File.GetLastWriteTimeUtc(asm.Location).ToString("o"), ""),
        };

        // 当前图纸的插入单位；没有活动文档时不报。
        SafeGetObject(() =>
        {
            // Any exception from the AutoCAD API here is caught by SafeGetObject. A failed read,
            // like a missing active document, just leaves "drawing" out of the payload.
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            if (db == null)
            {
                return null;
            }
            // The enum's integer value is reported as-is and is also the key for the unit name.
            var insunits = (int)db.Insunits;
            // Only five codes get a name. Every other value, including 0, is reported as "mm" with
            // unitKnown false and unitSource "assumed_mm", so callers can tell a guess from a real
            // setting. For example, insunits 6 gives "m" with unitKnown true, and insunits 0 gives
            // "mm" with unitKnown false.
            var known = new Dictionary<int, string>
            {
                [1] = "inch",
                [2] = "feet",
                [4] = "mm",
                [5] = "cm",
                [6] = "m",
            }.TryGetValue(insunits, out var unit);
            data["drawing"] = new Dictionary<string, object?>
            {
                ["insunits"] = insunits,
                ["unit"] = known ? unit : "mm",
                ["unitKnown"] = known,
                ["unitSource"] = known ? "insunits" : "assumed_mm",
            };
            // The lambda runs only for its side effect on data, and SafeGetObject's return value
            // is ignored.
            return null;
        }, null);

        var host = Current(bootstrap);
        if (host == null)
        {
            return Fail("算量插件已加载，但宿主运行时尚未建立", "执行任意需要插件的命令后再试（或重启 CAD）");
        }

        // Features is the feature manager and Host is the host adapter. Either may be null; Prop
        // then returns null, and the SafeGet reads below give empty strings or zero.
        var features = Prop(host, "Features");
        var adapter = Prop(host, "Host");
        data["featuresRoot"] = SafeGet(() => Prop(host, "FeaturesRoot")?.ToString(), "");
        data["hostYear"] = SafeGet(() => Prop(adapter, "HostYear")?.ToString(), "");
        data["hostName"] = SafeGet(() => Prop(adapter, "HostName")?.ToString(), "");
        // Counts by enumerating LoadedIds. A missing or non-enumerable value reports 0.
        data["featureCount"] = SafeGet(() => (Prop(features, "LoadedIds") as IEnumerable)?.Cast<object>().Count() ?? 0, 0);
        // This counts menu items, not registered commands, so it can differ from what the command
        // table holds.
        data["routeCount"] = SafeGet(() => (Prop(Prop(adapter, "Menu"), "Items") as IEnumerable)?.Cast<object>().Count() ?? 0, 0);

        // LicenseSummary can return null, and null is stored as-is under "license".
        data["license"] = LicenseSummary();
        data["build"] = BuildInfo(asm);

        return Ok(data);
    }

    /// <summary>插件构建与当前磁盘 DLL 是否一致。
    /// 答案：不一致 ⇒ 当前进程并没有运行磁盘上的代码，改动不会生效。</summary>
    private static Dictionary<string, object?> BuildInfo(Assembly asm)
    {
        var info = new Dictionary<string, object?>();
        var path = SafeGet(() => asm.Location, "");
        info["path"] = path;
        info["loadedMvid"] = SafeGet(() => asm.ManifestModule.ModuleVersionId.ToString(), "");
        // With no readable file on disk there is nothing to compare against. "same" is therefore
        // forced false and a hint is added.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            info["diskExists"] = false;
            info["same"] = false;
            info["hint"] = "取不到磁盘上的 DLL（可能已删除或路径不可读）";
            return info;
        }

        info["diskExists"] = true;
        info["diskMtimeUtc"] = SafeGet(() => File.GetLastWriteTimeUtc(path).ToString("o"), "");
        // The hash is only informational; whether the builds match rests on the MVID alone.
        info["diskSha256"] = SafeGet(() => Sha256OfFile(path), "");
        var diskMvid = SafeGet(() => ReadMvid(path), "");
        info["diskMvid"] = diskMvid;

        // MVID 是编译器每次生成的唯一标识：与当前进程加载的 DLL 相同 ⇔ 磁盘没被覆盖过。
        var same = !string.IsNullOrEmpty(diskMvid) &&
                   string.Equals(diskMvid, info["loadedMvid"]?.ToString(), StringComparison.OrdinalIgnoreCase);
        // same stays false whenever ReadMvid failed and gave an empty string, so an unreadable
        // disk file also produces the restart hint.
        info["same"] = same;
        if (!same)
        {
            info["hint"] = "磁盘上的 DLL 与正在运行的版本不一致：改动不会生效，重启 CAD 后才会加载新代码";
        }
        return info;
    }

    /// <summary>
    /// Hashes the whole file stream and returns lowercase hex. Exceptions such as a locked file
    /// propagate to BuildInfo's SafeGet, which records an empty string.
    /// </summary>
    private static string? Sha256OfFile(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>从 CLR 元数据里读出 MVID，不用差分别的构建产物。</summary>
    private static string? ReadMvid(string path)
    {
        // Opens the file on its own, apart from the loaded assembly, and reads only the module
        // definition's MVID GUID from the metadata tables. A file that is not a PE image throws,
        // and BuildInfo turns that into an empty string.
        using var stream = File.OpenRead(path);
        using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
        var md = pe.GetMetadataReader();
        var def = md.GetModuleDefinition();
        var mvid = md.GetGuid(def.Mvid);
        return mvid.ToString();
    }

    /// <summary>已装载的功能包；每包的版本与是否激活。</summary>
    public static object Features()
    {
        // Uses the same two-stage guard as the other entry points: first the assembly and
        // bootstrap type, then the live host from Current.
        var (_, bootstrap) = FindBootstrap();
        if (bootstrap == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        var host = Current(bootstrap);
        if (host == null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var manager = Prop(host, "Features");
        var list = new List<object?>();
        var ids = Prop(manager, "LoadedIds") as IEnumerable;
        if (ids != null)
        {
            foreach (var idObj in ids)
            {
                var id = idObj?.ToString();
                // Null or empty ids are skipped, so every listed entry has a usable id.
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }

                // Version and active state are asked of the manager per id, by method name. A
                // missing method or a throw gives "" and false for that entry rather than failing
                // the list. active is true only when IsActive returns a boxed true.
                list.Add(new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["version"] = SafeGet(() => Invoke(manager, "GetLoadedVersion", id)?.ToString(), ""),
                    ["active"] = SafeGet(() => Invoke(manager, "IsActive", id) is true, false),
                });
            }
        }
        return Ok(list);
    }

    /// <summary>宿主上报的菜单路由与命令注册；被 headless API 替代的路由会同时给出 API 名字。</summary>
    public static object Routes()
    {
        var (_, bootstrap) = FindBootstrap();
        if (bootstrap == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        var host = Current(bootstrap);
        if (host == null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        // A null adapter leaves menu and commands null. The result is then an ok response with an
        // empty route list.
        var adapter = Prop(host, "Host");
        var menu = adapter == null ? null : Prop(adapter, "Menu");
        var commands = adapter == null ? null : Prop(adapter, "Commands");
        var list = new List<object?>();

        // 路由 → 替代它的 headless API
        var replacedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The first pass builds a reverse index from each replaced menu route to the API route
        // that supersedes it. When two operations claim the same menu route, the first one seen
        // wins, because existing keys are never overwritten.
        foreach (var (_, _, api) in FeatureApiInstances(Prop(host, "Features")))
        {
            if (Prop(api, "ApiOperations") is not IEnumerable ops)
            {
                continue;
            }
            foreach (var op in ops)
            {
                if (op == null)
                {
                    continue;
                }
                if (Prop(op, "ReplacesRoutes") is not IEnumerable replaces)
                {
                    continue;
                }
                // An operation without a Route maps its replaced routes to an empty string.
                // Because headlessApi is judged by emptiness, those routes still read as
                // interactive.
                var apiRoute = Prop(op, "Route")?.ToString() ?? "";
                foreach (var replaced in replaces)
                {
                    var replacedRoute = replaced?.ToString();
                    if (!string.IsNullOrEmpty(replacedRoute) && !replacedBy.ContainsKey(replacedRoute))
                    {
                        replacedBy[replacedRoute] = apiRoute;
                    }
                }
            }
        }

        // The second pass emits one entry per menu item, in the adapter's order. Items without a
        // Command get an empty route.
        if (menu != null && Prop(menu, "Items") is IEnumerable items)
        {
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }
                var route = Prop(item, "Command")?.ToString() ?? "";
                // Uses the command table's single-argument Contains method. A null commands
                // object, a missing method or a throw all report false.
                var registered = SafeGet(() => commands != null && Invoke(commands, "Contains", route) is true, false);
                // interactive and headless are always opposites, both decided by whether a
                // replacing API was found for this exact route, ignoring case.
                replacedBy.TryGetValue(route, out var headlessApi);
                list.Add(new Dictionary<string, object?>
                {
                    ["tab"] = Prop(item, "Tab")?.ToString() ?? "",
                    ["panel"] = Prop(item, "Panel")?.ToString() ?? "",
                    ["item"] = Prop(item, "Item")?.ToString() ?? "",
                    ["route"] = route,
                    ["registered"] = registered,
                    ["interactive"] = string.IsNullOrEmpty(headlessApi),
                    ["headless"] = !string.IsNullOrEmpty(headlessApi),
                    ["headlessApi"] = headlessApi ?? "",
                });
            }
        }
        return Ok(list);
    }

    /// <summary>所有已安装 API 操作的扁平清单（每条带路由名、功能包和参数 schema）。
    /// 这是 agent 的"发现"入口：先看有什么可调用，再决定调哪个。</summary>
    public static object ApiList()
    {
        var (_, bootstrap) = FindBootstrap();
        if (bootstrap == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        var host = Current(bootstrap);
        if (host == null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var manager = Prop(host, "Features");
        var list = new List<object?>();
        // The slot id from LoadedIds is kept only as a fallback owner for operations that do not
        // report their own FeatureId.
        foreach (var (featureId, _, api) in FeatureApiInstances(manager))
        {
            if (Prop(api, "ApiOperations") is not IEnumerable ops)
            {
                continue;
            }
            foreach (var op in ops)
            {
                if (op == null)
                {
                    continue;
                }
                // 功能包自报的 id 为空时用槽位 id 兜底，保证返回总有一个可用的归属。
                var fid = Prop(op, "FeatureId")?.ToString();
                if (string.IsNullOrEmpty(fid))
                {
                    fid = featureId;
                }
                // argsSchema is passed on as the string form of whatever the operation exposes.
                // readOnly is true only when the ReadOnly property holds a boxed true. headless is
                // always true, because every entry here is an API operation rather than a menu
                // route.
                list.Add(new Dictionary<string, object?>
                {
                    ["api"] = Prop(op, "Route")?.ToString() ?? "",
                    ["featureId"] = fid,
                    ["title"] = Prop(op, "Title")?.ToString() ?? "",
                    ["description"] = Prop(op, "Description")?.ToString() ?? "",
                    ["argsSchema"] = Prop(op, "ArgsSchema")?.ToString() ?? "",
                    ["readOnly"] = SafeGet(() => Prop(op, "ReadOnly") is true, true),
                    ["headless"] = true,
                });
            }
        }
        return Ok(list);
    }

    /// <summary>语义检索已安装 API：按词面+领域词+动作词打分，返回最接近的几条。
    /// Agent 不该先 list 再自己挑——列表本身就是靠名字猜用途。</summary>
    public static object ApiSearch(string? query, int limit)
    {
        // Entries come from ApiList, so a missing host runtime also lands in this "not loaded"
        // failure.
        var entries = ApiEntries();
        if (entries == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        // A zero or negative limit becomes 8.
        if (limit <= 0)
        {
            limit = 8;
        }
        // Tokens drive the lexical score. The whole lower-cased query is kept separately for the
        // alias boosts, which look for alias substrings in the full text rather than per token.
        var tokens = Tokenize(query);
        var queryLower = (query ?? string.Empty).ToLowerInvariant();

        var scored = new List<(int Score, Dictionary<string, object?> Entry)>();
        foreach (var entry in entries)
        {
            var title = entry.TryGetValue("title", out var t) ? t as string ?? "" : "";
            var description = entry.TryGetValue("description", out var d) ? d as string ?? "" : "";
            var api = entry.TryGetValue("api", out var r) ? r as string ?? "" : "";

            var score = 0;
            // With no tokens every entry scores 1. The result is then simply the first limit
            // entries in route-name order.
            if (tokens.Length == 0)
            {
                // 空查询不拿"全部命中"当答案；交给 limit 分页去 list。
                score = 1;
            }
            else
            {
                var apiL = api.ToLowerInvariant();
                var titleL = title.ToLowerInvariant();
                var descL = description.ToLowerInvariant();
                // Each token adds 5 once if it appears in the route, 2 per title hit up to two
                // hits, and 1 per description hit up to three, so one token adds at most 12. For
                // example, token "civil" against route "civil.calculate", a title without it and a
                // description that mentions it twice gives 5 + 0 + 2 = 7.
                foreach (var token in tokens)
                {
                    if (apiL.Contains(token))
                    {
                        score += 5;
                    }
                    score += 2 * Math.Min(CountOccurrences(titleL, token), 2);
                    score += Math.Min(CountOccurrences(descL, token), 3);
                }

                // 领域加成：词落在同义表里，且命中该 API 的领域前缀。
                score += DomainBoost(apiL, queryLower);
                // Both boosts are added once per entry, not per token. For example, query "土建算量"
                // against "civil.calculate" gains 8 from the domain alias "土建" and 5 from the
                // action alias "算量", on top of the lexical score.
                score += ActionBoost(apiL, queryLower);
            }

            // Only positive scores are kept. A non-empty query that matches an entry neither
            // lexically nor by alias drops that entry entirely.
            if (score > 0)
            {
                // Slim runs before sorting, so matches never carry description or argsSchema.
                scored.Add((score, Slim(entry)));
            }
        }

        // Ties on score are broken by route name, ignoring case, so equal scores come back in a
        // stable order.
        var matches = scored
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Entry.TryGetValue("api", out var api) ? api as string : "", StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(x =>
            {
                // The slim entry is copied before score is added, so the dictionaries in the
                // scored list are left unchanged.
                var hit = new Dictionary<string, object?>(x.Entry);
                hit["score"] = x.Score;
                return hit;
            })
            .ToList();

        // total counts every installed entry, not just the scored ones, so a caller can see how
        // much the query narrowed the list.
        return Ok(new Dictionary<string, object?>
        {
            ["query"] = query ?? "",
            ["count"] = matches.Count,
            ["total"] = entries.Count,
            ["matches"] = matches,
            ["hint"] = matches.Count == 0
                ? "没有命中。用空 query 列全部，或换更短的关键词（例如 'civil'、'土建'、'单位'）。"
                : "下一步：cadqto_api_schema 取某条 API 的完整参数，再 cadqto_api_call 执行。",
        });
    }

    /// <summary>单条 API 的完整契约：参数 schema、归属功能包、是否只读。
    /// search/list 为省 token 只返回摘要，这里才给全套。</summary>
    public static object ApiSchema(string? api)
    {
        var entries = ApiEntries();
        if (entries == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        if (string.IsNullOrWhiteSpace(api))
        {
            return Fail("缺少参数 api", "先 cadqto_api_search 找路由名，例如 'civil.calculate'");
        }

        // The route is trimmed, then matched exactly while ignoring case. A hit returns the full
        // ApiList entry, including description and argsSchema, which search leaves out.
        var entry = entries.FirstOrDefault(e =>
            string.Equals(e.TryGetValue("api", out var a) ? a as string : null, api.Trim(), StringComparison.OrdinalIgnoreCase));
        if (entry != null)
        {
            return Ok(entry);
        }

        // 路由打错常见（大小写、多写前缀空格），给最接近的候选，省一轮盲试。
        var tokens = Tokenize(api);
        // Suggestions are the first three routes, in ApiList order, that contain any token of the
        // given name; they are not ranked. For example, "Civil.Calculat" splits into "civil" and
        // "calculat", so any route containing "civil" qualifies.
        var suggestions = entries
            .Where(e =>
            {
                var candidate = (e.TryGetValue("api", out var a) ? a as string : "")?.ToLowerInvariant() ?? "";
                return tokens.Any(t => candidate.Contains(t));
            })
            .Select(e => e.TryGetValue("api", out var a) ? a as string : "")
            .Where(s => !string.IsNullOrEmpty(s))
            .Take(3)
            .ToList();

        return Fail(
            "未知 API：" + api,
            suggestions.Count > 0
                ? "最接近的候选：" + string.Join(" / ", suggestions!) + "（用 cadqto_api_schema 逐个确认）"
                : "用 cadqto_api_search 搜索，或 cadqto_api_list 列出全部路由。");
    }

    /// <summary>
    /// Returns null whenever ApiList did not succeed. Callers report this as the plugin not being
    /// loaded, even when it is the host runtime that is missing.
    /// </summary>
    private static List<Dictionary<string, object?>>? ApiEntries()
    {
        // 复用 api_list 的扁平结果，免得两处各维护一份契约读取。
        if (ApiList() is not Dictionary<string, object?> payload ||
            !(payload.TryGetValue("ok", out var ok) && ok is true) ||
            !payload.TryGetValue("data", out var data) || data is not IEnumerable items)
        {
            return null;
        }

        // OfType drops any element that is not an entry dictionary.
        return items.OfType<Dictionary<string, object?>>().ToList();
    }

    /// <summary>搜索结果只留决策所需字段；完整 schema 走 cadqto_api_schema。</summary>
    private static Dictionary<string, object?> Slim(Dictionary<string, object?> entry)
    {
        // At most these four keys are kept. A key absent from the entry is left out rather than
        // set to null.
        var keep = new[] { "api", "title", "featureId", "readOnly" };
        var slim = new Dictionary<string, object?>();
        foreach (var key in keep)
        {
            if (entry.TryGetValue(key, out var value))
            {
                slim[key] = value;
            }
        }
        return slim;
    }

    /// <summary>词切分：去掉标点，并补出 CJK 二字片段（"土方工程量" 也能匹配到"土方"）。</summary>
    private static string[] Tokenize(string? query)
    {
        // Lower-casing happens before splitting. The separators include the full-width comma and
        // the enumeration comma, so mixed Chinese and Latin queries split at them.
        var parts = (query ?? string.Empty)
            .ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\r', '\n', '_', '.', '/', ',', '，', '、', '-', ':' }, StringSplitOptions.RemoveEmptyEntries);
        // Whole parts stay in the token list; the loop below only adds two-character slices.
        var tokens = new List<string>(parts);
        foreach (var part in parts)
        {
            if (part.Length < 2)
            {
                continue;
            }
            // Every adjacent pair is tried, but a pair is kept only if its first character is a
            // CJK unified ideograph (U+4E00 to U+9FFF), so Latin words produce no bigrams. For
            // example, "土方工程量" yields the whole part plus "土方", "方工", "工程" and "程量".
            for (var i = 0; i + 2 <= part.Length; i++)
            {
                var chunk = part.Substring(i, 2);
                if (chunk[0] >= 0x4E00 && chunk[0] <= 0x9FFF)
                {
                    tokens.Add(chunk);
                }
            }
        }
        // Distinct removes repeats, such as a two-character part that is also its own bigram, so
        // no token is scored twice.
        return tokens.Distinct().ToArray();
    }

    private static int CountOccurrences(string haystack, string needle)
    {
        // Counts non-overlapping ordinal matches and stops at 32. An empty haystack or needle
        // gives 0.
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle))
        {
            return 0;
        }
        var count = 0;
        var index = 0;
        while ((index = haystack.IndexOf(needle, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            // Jumping past the whole match means "aa" in "aaa" counts once, not twice.
            index += needle.Length;
            if (count >= 32)
            {
                break;
            }
        }
        return count;
    }

    /// <summary>查询里带领域词、API 路由以该领域开头时加分（civil.* 对"土建工程量"）。</summary>
    private static int DomainBoost(string apiLower, string queryLower)
    {
        // The domain is the text before the first dot. A route without a dot, or one that starts
        // with a dot, gets no domain boost.
        var dot = apiLower.IndexOf('.');
        if (dot <= 0)
        {
            return 0;
        }
        var domain = apiLower[..dot];
        // Only routes whose prefix is one of the eight keys in DomainAliases can earn the boost.
        if (!DomainAliases.TryGetValue(domain, out var aliases))
        {
            return 0;
        }
        // Returns at the first alias found in the query, so several matching aliases still add
        // DomainBoostScore only once. For example, route "civil.calculate" with query "混凝土算量" gets
        // 8 from "混凝土".
        foreach (var alias in aliases)
        {
            if (queryLower.Contains(alias))
            {
                return DomainBoostScore;
            }
        }
        return 0;
    }

    private static int ActionBoost(string apiLower, string queryLower)
    {
        // Iterates the action keys in dictionary order. A route that contains several actions
        // still earns at most one ActionBoostScore.
        foreach (var (action, aliases) in ActionAliases)
        {
            if (!apiLower.Contains(action))
            {
                continue;
            }
            foreach (var alias in aliases)
            {
                if (queryLower.Contains(alias))
                {
                    return ActionBoostScore;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// 调用一个已安装的算量 API（命令桥之外的数据接口）。
    /// </summary>
    public static object ApiCall(string? api, string? argsJson)
    {
        // The route is checked first, so a blank call fails before any reflection.
        if (string.IsNullOrWhiteSpace(api))
        {
            return Fail("缺少参数 api", "先用 cadqto_api_list 查可调用的 API");
        }
        var (_, bootstrap) = FindBootstrap();
        if (bootstrap == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        var host = Current(bootstrap);
        if (host == null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        // Scans every feature API object and hands the call to the first one whose ApiOperations
        // lists this route, ignoring case. The route passed on to CallApi is the caller's
        // spelling, not the declared one.
        foreach (var (_, _, api2) in FeatureApiInstances(Prop(host, "Features")))
        {
            if (Prop(api2, "ApiOperations") is not IEnumerable ops)
            {
                continue;
            }
            if (!ops.Cast<object?>().Any(op => string.Equals(Prop(op, "Route")?.ToString(), api, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            return CallApi(api2, api, argsJson);
        }
        // Reaching here means no loaded feature API declares the route.
        return Fail("没有找到 API: " + api, "先用 cadqto_api_list 看当前功能包暴露了哪些 API");
    }

    /// <summary>
    /// 把同一个 API 跑在很多 item 上（构件/构件组/房间/交点…）。
    ///
    /// 契约遵循 op_journal：<paramref name="opIdBase"/> 下的每个 item 都有自己的身份。
    /// 用同一个 base 重发会跳过已完成的、重跑失败的；成功记录里带着完整结果，
    /// 所以断点续做也能合上检查输入（每件构件、每个房间都被算过）。
    /// </summary>
    public static object ApiBatchItems(string? api, string? itemsJson, string? opIdBase, bool retryFailed = false)
    {
        if (string.IsNullOrWhiteSpace(api))
        {
            return Fail("缺少参数 api", "形如 civil.model.create");
        }
        JsonArray? items;
        try
        {
            // Blank itemsJson parses as an empty array, which the next check rejects. Valid JSON
            // that is not an array becomes null and is rejected there too.
            items = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(itemsJson) ? "[]" : itemsJson!) as JsonArray;
        }
        catch (Exception ex)
        {
            return Fail("items 不是合法 JSON 数组：" + ex.Message);
        }
        if (items == null || items.Count == 0)
        {
            return Fail("items 必须是非空数组", "每个元素是该 API 的一份 args");
        }
        // This is checked before anything is journaled, so an oversized request leaves no records.
        if (items.Count > MaxBatchItems)
        {
            return Fail($"一次最多 {MaxBatchItems} 个 item（当前 {items.Count} 个）",
                "拆成几批；断点续做靠 opIdBase，不靠一次塞完");
        }

        // Without a base, a fresh random one is generated. The run is still journaled, and it can
        // be resumed only by resending with the opIdBase returned in the response.
        var @base = string.IsNullOrWhiteSpace(opIdBase) ? "batch-" + Guid.NewGuid().ToString("N") : opIdBase!.Trim();
        var steps = new List<object?>();
        var succeeded = 0;
        var failed = 0;
        var replayed = 0;

        for (var i = 0; i < items.Count; i++)
        {
            // A null element becomes "{}" args. The key is the base, "#" and the index, so an
            // item's identity is its position, and reordering items on resend changes which record
            // each one meets.
            var argsText = items[i]?.ToJsonString() ?? "{}";
            var stepKey = @base + "#" + i;

            // OpJournal.Begin reports a state for the key. The branches below handle done or
            // failed, in_progress and conflict; every other state falls through to a real call.
            var state = OpJournal.Begin(stepKey, api!, argsText, out var cached, retryFailed);
            // Finished records are replayed without calling the API. They count toward replayed
            // and toward succeeded or failed, and the stored payload is parsed back into JSON, or
            // returned as the raw string if it does not parse.
            if (state is "done" or "failed")
            {
                replayed++;
                if (state == "done") succeeded++; else failed++;
                steps.Add(new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["state"] = state,
                    ["replayed"] = true,
                    ["result"] = cached != null ? TryParse(cached) : null,
                    ["resultAvailable"] = cached != null,
                });
                continue;
            }
            // in_progress and conflict count as failures but are neither journaled again nor
            // counted as replayed.
            if (state == "in_progress")
            {
                failed++;
                steps.Add(new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["state"] = "in_progress",
                    ["replayed"] = false,
                    ["error"] = "这条 item 正在执行中（同一个 opIdBase 被并发使用？）",
                });
                continue;
            }
            // A conflict is shown to the caller with state "failed" and an error asking for a new
            // base.
            if (state == "conflict")
            {
                failed++;
                steps.Add(new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["state"] = "failed",
                    ["replayed"] = false,
                    ["error"] = $"同一个 opIdBase 下第 {i} 条的参数变过；换一个 base 再试",
                });
                continue;
            }

            // state == missing：真正执行。无论成败都把结果落账，续做时才是幂等的。
            object? result;
            try
            {
                // Exceptions become a Fail envelope, so one bad item never aborts the rest of the
                // batch.
                result = ApiCall(api, argsText);
            }
            catch (Exception ex)
            {
                result = Fail(ex.Message, "该 item 抛异常，已记为失败；其余 item 继续");
            }

            // Success needs the envelope's ok and no inner failure, as judged by ItemSucceeded.
            // For example, ok true with dictionary data {ok: true, errors: ["x"]} is journaled as
            // failed.
            var ok = SafeBool(result, "ok") && ItemSucceeded(result);
            // The whole envelope is stored as the record, so a later replay returns the same
            // result shape as this live run.
            var payload = System.Text.Json.JsonSerializer.Serialize(result);
            if (ok)
            {
                OpJournal.Complete(stepKey, payload);
                succeeded++;
            }
            else
            {
                OpJournal.Fail(stepKey, payload);
                failed++;
            }

            var stepView = new Dictionary<string, object?>
            {
                ["index"] = i,
                ["state"] = ok ? "done" : "failed",
                ["replayed"] = false,
                ["result"] = result,
            };
            if (!ok)
            {
                // Only failed items get an error summary; successful ones carry just the result.
                stepView["error"] = ItemErrors(result);
            }
            steps.Add(stepView);
        }

        // The outer call is ok even when items failed, so callers must read succeeded and failed.
        // The hint is set only when at least one item failed.
        return Ok(new Dictionary<string, object?>
        {
            ["api"] = api,
            ["opIdBase"] = @base,
            ["count"] = items.Count,
            ["succeeded"] = succeeded,
            ["failed"] = failed,
            ["replayed"] = replayed,
            ["items"] = steps,
            ["hint"] = failed > 0
                ? "用同一个 opIdBase 重发：已完成的会回放，只重跑失败的。"
                : null,
        });
    }

    /// <summary>单次调用的 ok 只表示调用本身成功；批量另外看载荷里有没有报错，
    /// 否则"残留造型导致失败"的记录在落账时会被当成完成。</summary>
    private static bool ItemSucceeded(object? result)
    {
        try
        {
            // Anything that cannot be inspected counts as success: a result that is not a
            // dictionary, data that is not a dictionary, or an exception while reading.
            if (result is not Dictionary<string, object?> envelope)
            {
                return true;
            }

            if (!envelope.TryGetValue("data", out var data) || data is not Dictionary<string, object?> payload)
            {
                return true;
            }

            // An explicit inner ok of false fails the item; a missing inner ok does not.
            if (payload.TryGetValue("ok", out var inner) && inner is bool innerOk && !innerOk)
            {
                return false;
            }
            if (payload.TryGetValue("errors", out var errors))
            {
                // Strings are excluded because they are enumerable too. Any errors collection with
                // at least one element fails the item, whatever the elements are.
                if (errors is IEnumerable and not string)
                {
                    foreach (var _ in (System.Collections.IEnumerable)errors)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        catch
        {
            return true;
        }
    }

    private static string ItemErrors(object? result)
    {
        if (result is not Dictionary<string, object?> envelope)
        {
            return "该 item 失败";
        }

        try
        {
            // Prefers the first three entries of data.errors joined with "；", and otherwise falls
            // back to the envelope's own error text.
            if (envelope.TryGetValue("data", out var data) &&
                data is Dictionary<string, object?> payload &&
                payload.TryGetValue("errors", out var errors) &&
                errors is IEnumerable listOfErrors and not string)
            {
                var texts = new List<string>();
                foreach (var e in listOfErrors)
                {
                    texts.Add(e?.ToString() ?? "");
                    if (texts.Count >= 3)
                    {
                        break;
                    }
                }
                if (texts.Count > 0)
                {
                    return string.Join("；", texts);
                }
            }

            // Fail envelopes carry error at the top level, which covers exceptions turned into
            // Fail and failures returned by CallApi.
            if (envelope.TryGetValue("error", out var carried))
            {
                return carried?.ToString() ?? "";
            }
        }
        catch
        {
        }

        return "该 item 失败";
    }

    private static object? TryParse(string json)
    {
        try
        {
            // Turns a stored payload back into a JSON node for the response. Text that is not
            // valid JSON is returned as the string itself.
            return System.Text.Json.Nodes.JsonNode.Parse(json);
        }
        catch
        {
            return json;
        }
    }

    private static bool SafeBool(object? obj, string name)
    {
        try
        {
            // Returns true only when the dictionary key holds a real bool true. Missing keys and
            // non-bool values give false.
            if (obj is Dictionary<string, object?> dict && dict.TryGetValue(name, out var value) && value is bool b)
            {
                return b;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// 多步 API 编排：把 agent 的串行往返合成一次调用。
    ///
    /// 每步 args 允许用 "$下标" 或 "$下标.路径" 引用前序结果，例如：
    ///   {"api":"civil.calculate","args":{"x":"$0"}}              -> 第 0 步的整个结果
    ///   {"api":"civil.calculate","args":{"x":"$0.data.total"}}
    /// 同时维护命名变量：带 "as":"name" 的步骤，可在后续用 "$name" / "$name.path" 引用。
    ///
    /// 失败即停：前序结果错了，后续算量就是基于错误前提的高置信错误值。
    /// </summary>
    public static object ApiBatch(string? opsJson, string? opIdBase = null, bool retryFailed = false)
    {
        if (string.IsNullOrWhiteSpace(opsJson))
        {
            return Fail("缺少参数 ops", "形如 {\"ops\":[{\"api\":\"civil.calculate\",\"args\":{...}}]}");
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(opsJson);
        }
        catch (Exception ex)
        {
            return Fail($"ops 不是合法 JSON：{ex.Message}");
        }

        // The plan must be an "ops" array on the root object, and an empty array is rejected like
        // a missing one.
        if ((parsed as JsonObject)?["ops"] is not JsonArray plan || plan.Count == 0)
        {
            return Fail("ops 必须是非空数组", "每个元素形如 {\"api\":\"<路由>\",\"args\":{...},\"as\":\"<变量名，可选>\"}");
        }
        if (plan.Count > MaxBatchOps)
        {
            return Fail($"一次最多 {MaxBatchOps} 条 op（当前 {plan.Count} 条）", "拆成几次调用；批量是为了省往返，不是用来跑一整个 ETL");
        }

        // 带 opIdBase：每一步都是账本条目（见 op_journal.cs 的契约）。
        // 用同一个 base 重发 = 幂等的"从断点继续"。
        var base_ = string.IsNullOrWhiteSpace(opIdBase) ? null : opIdBase!.Trim();

        // vars holds each step's result under its index as text and, when the op sets "as", under
        // that name too. Lookups ignore case, and a later step reusing a name overwrites the
        // earlier value.
        var vars = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
        var steps = new List<object?>();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Tracks the last step that produced a node, failed steps included, and becomes
        // data.result.
        JsonNode? lastNode = null;
        string? stoppedBecause = null;

        for (var i = 0; i < plan.Count; i++)
        {
            if (plan[i] is not JsonObject planItem)
            {
                steps.Add(new Dictionary<string, object?> { ["index"] = i, ["ok"] = false, ["error"] = "op 必须是对象" });
                stoppedBecause = "bad-op";
                break;
            }

            // Missing "api" or "as" values become empty strings.
            var api = planItem["api"]?.GetValue<string>() ?? "";
            var asName = planItem["as"]?.GetValue<string>() ?? "";

            var warnings = new List<string>();
            // Args are cloned, and every string starting with "$" is replaced by an earlier result
            // before the call, so references can only point backwards. An unresolved reference
            // stays as literal text and adds a warning; it does not stop the plan.
            var resolvedArgs = (JsonNode)ResolveRefs(planItem["args"]?.DeepClone() ?? new JsonObject(), vars, warnings)!;
            // This resolved text is what is called and journaled, so upstream results feed into
            // the journal record.
            var argsText = resolvedArgs.ToJsonString();

            var stepMs = sw.ElapsedMilliseconds;
            object? result = null;
            JsonNode? node = null;
            bool ok = false;
            string? journalKey = null;
            var replayed = false;

            if (base_ != null)
            {
                // The key joins the base, the step index and OpJournal.HashArgs of the route plus
                // resolved args. A different upstream result therefore gives this step a different
                // key.
                journalKey = base_ + "#" + i + ":" + OpJournal.HashArgs(api + "|" + argsText);
                var state = OpJournal.Begin(journalKey, api, argsText, out var cached, retryFailed);
                switch (state)
                {
                    // in_progress and conflict only set stoppedBecause here. The break leaves the
                    // switch, and the check after it ends the plan.
                    case "in_progress":
                        steps.Add(new Dictionary<string, object?>
                        {
                            ["index"] = i,
                            ["api"] = api,
                            ["ok"] = false,
                            ["state"] = "in_progress",
                            ["error"] = "该步正在执行中（同一个 opIdBase 被并发使用？）",
                        });
                        stoppedBecause = "in_progress";
                        break;
                    case "conflict":
                        steps.Add(new Dictionary<string, object?>
                        {
                            ["index"] = i,
                            ["api"] = api,
                            ["ok"] = false,
                            ["state"] = "conflict",
                            ["error"] = "该步上次成功，但解析后的参数变了（上游结果不同）；换一个 opIdBase 重跑整条链",
                        });
                        stoppedBecause = "conflict";
                        break;
                    // A replayed step takes its ok from the recorded state. A replayed failure
                    // still stops the plan further down.
                    case "done" or "failed":
                        replayed = true;
                        ok = state == "done";
                        if (cached == null)
                        {
                            // 已结束但正文没留；下游的 $ref 就拿不到结果。
                            // 按"账本有点说不出所以然"处理：停在这里，别硬往下算。
                            steps.Add(new Dictionary<string, object?>
                            {
                                ["index"] = i,
                                ["api"] = api,
                                ["ok"] = ok,
                                ["replayed"] = true,
                                ["state"] = state,
                                ["resultAvailable"] = false,
                                ["error"] = "该步上次已结束，但结果正文没保留（账本落盘只存状态），下游无法继续",
                                ["hint"] = "换一个 opIdBase 重跑整条链",
                            });
                            stoppedBecause = "no-cached-result";
                            break;
                        }
                        // The cached text is the envelope stored by the live branch, so
                        // "$N.data.x" paths read the same as they would on a live run.
                        node = JsonNode.Parse(cached);
                        break;
                    // Unlike ApiBatchItems, success here depends on the envelope's ok alone. An
                    // inner errors list in data does not fail the step.
                    default:
                    {
                        // missing → 真正执行，并把输入和输出都落盘
                        try
                        {
                            result = ApiCall(api, argsText);
                        }
                        catch (Exception ex)
                        {
                            result = Fail($"调用异常：{ex.Message}");
                        }
                        // The result is converted to a JsonNode once. That same node is journaled,
                        // previewed and exposed to later references.
                        node = JsonSerializer.SerializeToNode(result);
                        var ok2 = result is Dictionary<string, object?> d &&
                                  d.TryGetValue("ok", out var rok) && rok is bool b && b;
                        ok = ok2;
                        var payload = node?.ToJsonString() ?? "";
                        if (ok)
                        {
                            OpJournal.Complete(journalKey!, payload);
                        }
                        else
                        {
                            OpJournal.Fail(journalKey!, payload);
                        }
                        break;
                    }
                }

                if (stoppedBecause != null)
                {
                    break;
                }
            }
            else
            {
                // Without a base nothing is journaled, and replayed stays false.
                try
                {
                    result = ApiCall(api, argsText);
                }
                catch (Exception ex)
                {
                    result = Fail($"调用异常：{ex.Message}");
                }

                node = JsonSerializer.SerializeToNode(result);
                ok = result is Dictionary<string, object?> d2 && d2.TryGetValue("ok", out var rok) && rok is bool b2 && b2;
            }

            // Step time is measured from the shared stopwatch, so it covers journal checks as well
            // as the call.
            var elapsed = sw.ElapsedMilliseconds - stepMs;

            // A result that serializes to JSON null stops the plan, because later references would
            // have nothing to read.
            if (node == null)
            {
                steps.Add(new Dictionary<string, object?> { ["index"] = i, ["api"] = api, ["ok"] = false, ["error"] = "该步没有返回可用的结果" });
                stoppedBecause = "empty-result";
                break;
            }

            if (!string.IsNullOrWhiteSpace(asName))
            {
                vars[asName] = node;
            }
            // Index keys are plain numbers as text, so an "as" name of "0" would share a slot with
            // step 0. The final vars listing hides every numeric key.
            vars[i.ToString()] = node;

            var serialized = node.ToJsonString();
            // For example, a 1000-character result shows its first 400 characters plus "…", and
            // bytes reports 1000.
            var preview = serialized.Length > PreviewChars ? serialized[..PreviewChars] + "…" : serialized;

            var stepSummary = new Dictionary<string, object?>
            {
                ["index"] = i,
                ["api"] = api,
                ["ok"] = ok,
                ["ms"] = elapsed,
                ["bytes"] = serialized.Length,
                ["preview"] = preview,
                ["replayed"] = replayed,
            };
            if (replayed)
            {
                stepSummary["state"] = ok ? "done" : "failed";
                if (!ok)
                {
                    stepSummary["error"] = "该步上次失败（回放，未重跑）";
                }
            }
            if (warnings.Count > 0)
            {
                stepSummary["warnings"] = warnings;
            }
            // Live failures copy error and hint from the Fail envelope. Replayed failures keep the
            // fixed replay message set above.
            if (!ok && !replayed && result is Dictionary<string, object?> failObj)
            {
                stepSummary["error"] = failObj.TryGetValue("error", out var err) ? err : "unknown";
                stepSummary["hint"] = failObj.TryGetValue("hint", out var hint) ? hint : "";
            }
            steps.Add(stepSummary);

            // This is assigned before the failure check, so a failed final step's result is still
            // returned as data.result.
            lastNode = node;

            // Fail fast: any failed step, live or replayed, ends the plan with stoppedBecause
            // "step-failed".
            if (!ok)
            {
                stoppedBecause = "step-failed";
                break;
            }
        }

        // The outer envelope is ok even when the plan stopped early. stoppedBecause, together with
        // count against requested, tells the caller how far it got.
        var data = new Dictionary<string, object?>
        {
            ["count"] = steps.Count,
            ["requested"] = plan.Count,
            ["elapsedMs"] = sw.ElapsedMilliseconds,
            ["steps"] = steps,
            ["vars"] = vars.Keys.Where(k => !int.TryParse(k, out _)).ToList(),
            // 结果节点已经有调用方自己的 JsonNode 树，同节点嵌进响应前必须 DeepClone。
            ["result"] = lastNode?.DeepClone(),
            ["hint"] = base_ == null
                ? "中间步骤只给 preview；要拿某一步的完整结果，把它放到最后，或在 args 里用 $name.path 引用。"
                : "带 opIdBase：已完成且参数没变的步骤会回放；用同一个 base 重发即可从断点继续。",
        };
        if (base_ != null)
        {
            data["opIdBase"] = base_;
        }
        if (stoppedBecause != null)
        {
            data["stoppedBecause"] = stoppedBecause;
        }
        return Ok(data);
    }

    private static object? ResolveRefs(object? node, Dictionary<string, JsonNode> vars, List<string> warnings)
    {
        // Builds a new tree instead of editing the old one, because a JsonNode can have only one
        // parent. Resolved values are deep-cloned for the same reason, so one earlier result can
        // be referenced several times.
        switch (node)
        {
            case JsonObject obj:
            {
                var clone = new JsonObject();
                foreach (var kvp in obj)
                {
                    clone[kvp.Key] = (JsonNode?)ResolveRefs(kvp.Value, vars, warnings);
                }
                return clone;
            }
            case JsonArray arr:
            {
                var clone = new JsonArray();
                foreach (var item in arr)
                {
                    clone.Add((JsonNode?)ResolveRefs(item, vars, warnings));
                }
                return clone;
            }
            // Only whole string values that start with "$" are references. A "$" in the middle of
            // text, and numbers or booleans, pass through unchanged.
            case JsonValue val when val.TryGetValue<string>(out var text) && text.StartsWith("$", StringComparison.Ordinal):
            {
                var resolved = ResolvePath(text, vars);
                if (resolved == null)
                {
                    warnings.Add($"无法解析引用 {text}");
                    return val.DeepClone();
                }
                return resolved.DeepClone();
            }
            case JsonValue val:
                return val.DeepClone();
            case JsonNode jn:
                return jn.DeepClone();
            default:
                // Any other input becomes a string value of its ToString text; null stays a JSON
                // null.
                return node == null ? null : JsonValue.Create(node.ToString() ?? "");
        }
    }

    private static JsonNode? ResolvePath(string reference, Dictionary<string, JsonNode> vars)
    {
        var path = reference[1..]; // 去掉 $
        if (path.Length == 0)
        {
            return null;
        }

        // The first segment names the root variable, either a step index or an "as" name. Later
        // segments walk object properties or in-range array indices. For example,
        // "$calc.data.items.0" reads vars["calc"], then data, then items, then element 0.
        var segments = path.Split('.');
        var root = segments[0];
        if (!vars.TryGetValue(root, out var current))
        {
            return null;
        }

        for (var si = 1; si < segments.Length && current != null; si++)
        {
            var seg = segments[si];
            switch (current)
            {
                case JsonObject obj:
                    // A missing property gives null, which ends the loop and makes the whole
                    // reference unresolved.
                    current = obj[seg];
                    break;
                case JsonArray arr when int.TryParse(seg, out var idx) && idx >= 0 && idx < arr.Count:
                    current = arr[idx];
                    break;
                // Indexing into a scalar, or using a non-numeric or out-of-range array index,
                // fails the whole reference.
                default:
                    return null;
            }
        }

        return current;
    }

    /// <summary>工具名编码：路由名里的点号换成下划线（"civil.calculate" → "cadqto_civil_calculate"）。</summary>
    public static string ToolNameFor(string? apiRoute)
        => string.IsNullOrWhiteSpace(apiRoute) ? "" : "cadqto_" + apiRoute!.Replace('.', '_').Replace('-', '_');

    /// <summary>
    /// 工具直达入口：把工具名译成路由名后走 ApiCall。
    /// 目的只有一个——让 cadqto_civil_calculate 这类名字和 cadqto_api_call 一样把参数带过去，
    /// 否则模型拿 primitives 的工具却没有参数槽，只能靠纯语言把几何描述出来。
    /// 工具名大小写不敏感；查不到返回 null，由上层回落到旧的无参执行。
    /// </summary>
    public static object? ApiCallByToolName(string? toolName, string? argsJson)
    {
        // Every not-found case returns null rather than Fail, leaving the fallback to the caller.
        // Only an ambiguous tool name produces Fail.
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return null;
        }
        var (_, bootstrap) = FindBootstrap();
        if (bootstrap == null)
        {
            return null;
        }
        // host 仅用于判断运行时是否已建立；API 实例统一从功能装载器取，
        // 两条取法（宿主菜单 vs 装载器）会不一致。
        var host = Current(bootstrap);
        if (host == null)
        {
            return null;
        }

        object? manager = null;
        object? apiObject = null;
        string? route = null;
        manager = Prop(host, "Features");
        // Scans every route instead of decoding the tool name, because dots and hyphens both turn
        // into underscores and the mapping cannot be reversed. For example, "civil.calc-x" and
        // "civil_calc.x" both become "cadqto_civil_calc_x", and two such distinct routes make the
        // call fail.
        foreach (var (_, _, api2) in FeatureApiInstances(manager))
        {
            if (Prop(api2, "ApiOperations") is not IEnumerable scanOps)
            {
                continue;
            }
            foreach (var op in scanOps)
            {
                if (op == null)
                {
                    continue;
                }
                var candidateRoute = Prop(op, "Route")?.ToString();
                if (string.IsNullOrEmpty(candidateRoute))
                {
                    continue;
                }
                if (!string.Equals(ToolNameFor(candidateRoute), toolName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The same route declared by two API objects is not treated as ambiguous; the last
                // object seen handles the call.
                if (route != null && !string.Equals(route, candidateRoute, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail($"工具名 {toolName} 对应多条 API（{route} / {candidateRoute}）",
                        "改用 cadqto_api_call 显式指定 api 路由");
                }
                route = candidateRoute;
                apiObject = api2;
            }
        }

        if (route == null)
        {
            return null;
        }

        return CallApi(apiObject, route, argsJson);
    }

    private static object? CallApi(object? apiObject, string route, string? argsJson)
    {
        // Invoke picks the public ApiInvoke method with exactly two parameters, and blank args
        // become "{}". A null result covers a missing method, a swallowed exception and a genuine
        // null alike.
        var result = Invoke(apiObject, "ApiInvoke", route, string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson!);
        if (result == null)
        {
            return Fail("API 没有返回结果: " + route);
        }

        // The plugin's result object is read by property name. Ok must be a boxed true, Data is
        // passed through untouched, and Error becomes text.
        var ok = SafeGet(() => Prop(result, "Ok") is true, false);
        var data = Prop(result, "Data");
        var error = Prop(result, "Error")?.ToString() ?? "";

        // 按工具约定：单位别名（如 m2）这类"可预期输入问题"作为结构化结果返回，
        // 而不是抛成传输层异常；真正的程序错误才走异常路径。
        if (!ok)
        {
            // Plugin-reported failures drop Data and add a hint pointing at the route's
            // argsSchema.
            return new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["error"] = error,
                ["hint"] = "看 cadqto_api_list 里 " + route + " 的 argsSchema",
            };
        }

        return Ok(data);
    }

    /// <summary>已装载功能包里实现了 IFeatureApi 的实例：（功能包 id，实例，API 对象）。</summary>
    private static IEnumerable<(string FeatureId, object Instance, object Api)> FeatureApiInstances(object? manager)
    {
        // Yields lazily, so each enumeration reads LoadedIds and asks GetInstance afresh.
        if (Prop(manager, "LoadedIds") is not IEnumerable ids)
        {
            yield break;
        }

        foreach (var idObj in ids)
        {
            var id = idObj?.ToString();
            if (string.IsNullOrEmpty(id))
            {
                continue;
            }
            // Instances are fetched through the manager's single-argument GetInstance; a null
            // instance skips the id.
            var instance = Invoke(manager, "GetInstance", id);
            if (instance == null)
            {
                continue;
            }
            // The interface is matched by its full-name string, because no compile-time type is
            // available. The match therefore succeeds whichever loaded assembly defines the
            // interface.
            if (instance.GetType().GetInterfaces().Any(i =>
                    string.Equals(i.FullName, "CadQuantityTakeoffToolbox.PluginKit.IFeatureApi", StringComparison.Ordinal)))
            {
                // Instance and Api are the same object, carried twice in the tuple.
                yield return (id, instance, instance);
            }
        }
    }

    public static object RouteRun(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return Fail("缺少参数 route", "先用 cadqto_routes 查可用路由");
        }
        var (_, bootstrap) = FindBootstrap();
        if (bootstrap == null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }
        var host = Current(bootstrap);
        if (host == null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        // Success means GatewayInvoke returned a boxed true. false, null, a missing method or an
        // exception all read as not executed.
        var posted = SafeGet(() => Invoke(host, "GatewayInvoke", route) is true, false);
        if (!posted)
        {
            return Fail("路由未执行：" + route + " 不存在，或对应功能包未安装/未启用",
                "用 cadqto_features 看已装载包；用 cadqto_routes 看注册了哪些路由");
        }

        // Nothing produced by the command itself comes back; executed only says the host accepted
        // the route.
        return Ok(new Dictionary<string, object?>
        {
            ["route"] = route,
            ["executed"] = true,
            ["mode"] = "interactive",
            ["note"] = "该路由是交互式命令（可能已打开面板/等待选择图元）；本工具不返回业务结果。",
        });
    }

    // ------------------------------------------------------------
    // 反射工具
    // ------------------------------------------------------------

    private static (Assembly? Assembly, Type? Type) FindBootstrap()
    {
        // Returns the first loaded assembly with the plugin's name that also defines the bootstrap
        // type. An assembly with that name but without the type is skipped, and if none qualifies
        // the result is (null, null).
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!string.Equals(asm.GetName().Name, PluginAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var ty = asm.GetType(HostBootstrapTypeName, throwOnError: false);
            if (ty != null)
            {
                return (asm, ty);
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Reads the public static Current property. A null bootstrap, a missing property or a throwing
    /// getter all give null.
    /// </summary>
    private static object? Current(Type? bootstrap)
        => SafeGetObject(() => bootstrap?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null), null);

    /// <summary>
    /// Reads public instance properties only. A missing property or any exception gives null, so
    /// callers can chain Prop calls without null checks.
    /// </summary>
    private static object? Prop(object? target, string name)
        => target == null ? null
            : SafeGet(() => target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target), null);

    /// <summary>
    /// Takes the first public instance method with the given name and argument count, without
    /// checking parameter types. Any exception, including one thrown by the target method, becomes
    /// null.
    /// </summary>
    private static object? Invoke(object? target, string name, params object?[] args)
        => target == null ? null
            : SafeGet(() => target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)?.Invoke(target, args), null);

    /// <summary>许可状态摘要：种类、消息、用户名、版本与到期时间。</summary>
    private static object? LicenseSummary()
    {
        // Calls the static, parameterless Inspect on the first assembly that defines the gate
        // type. A null result returns null without looking at any further assemblies.
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var gate = asm.GetType(LicenseGateTypeName, throwOnError: false);
                if (gate == null)
                {
                    continue;
                }
                var frozen = gate.GetMethod("Inspect", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
                if (frozen == null)
                {
                    return null;
                }
                // State may be absent; username, edition and expiresAt are then empty strings.
                var state = Prop(frozen, "State");
                return new Dictionary<string, object?>
                {
                    ["kind"] = Prop(frozen, "Kind")?.ToString() ?? "",
                    ["message"] = Prop(frozen, "Message")?.ToString() ?? "",
                    ["username"] = state != null ? Prop(state, "Username")?.ToString() ?? "" : "",
                    ["edition"] = state != null ? Prop(state, "Edition")?.ToString() ?? "" : "",
                    ["expiresAt"] = state != null ? Prop(state, "ExpiresAt")?.ToString() ?? "" : "",
                };
            }
        }
        catch
        {
        }
        // Reached when no assembly defines the gate type, or when reflection threw.
        return null;
    }

    /// <summary>
    /// Catches every exception, so each reflective read in this class falls back to its default
    /// instead of throwing into the MCP tool layer.
    /// </summary>
    private static T SafeGet<T>(Func<T> get, T fallback)
    {
        try { return get(); }
        catch { return fallback; }
    }

    private static object? SafeGetObject(Func<object?> get, object? fallback)
    {
        try { return get(); }
        catch { return fallback; }
    }

    /// <summary>
    /// Ok and Fail define the envelope that every public entry point returns. Fail always carries a
    /// hint string, empty when none is given.
    /// </summary>
    private static Dictionary<string, object?> Ok(object? data) => new() { ["ok"] = true, ["data"] = data };

    private static Dictionary<string, object?> Fail(string error, string? hint = null) => new()
    {
        ["ok"] = false,
        ["error"] = error,
        ["hint"] = hint ?? "",
    };
}
