/*
 * Exposes the quantity-takeoff plugin running inside the CAD process to MCP tool calls. It reaches
 * the plugin only by reflection, using assembly and type names. Each public entry point finds the
 * bootstrap type in the current AppDomain and reads its static Current runtime. From there it
 * walks the runtime's Features, Host and Store properties through Prop and Invoke, which turn any
 * reflection error into null. Results are plain dictionaries with ok/data or ok/error/hint keys so
 * they serialize straight to JSON, except that ApiCallByToolName returns null for an unknown tool.
 * ApiSearch and ApiSchema rebuild the catalogue from ApiList on every request, and ApiBatch chains
 * ApiCall steps that can reference earlier results with $-paths.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CadQuantityTakeoffToolbox.McpServer;

public static class ToolboxBridge
{
    /// <summary>
    /// Compared case-insensitively against each loaded assembly's simple name in FindBootstrap.
    /// </summary>
    private const string PluginAssemblyName = "CadQuantityTakeoffToolbox";
    private const string HostBootstrapTypeName = "CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap";
    /// <summary>
    /// Looked up in every loaded assembly, not only the plugin assembly, by LicenseSummary.
    /// </summary>
    private const string LicenseGateTypeName = "CadQuantityTakeoffToolbox.PluginKit.LicenseGate";

    /// <summary>
    /// Reports plugin version and path, host identity, feature and menu counts, and a license
    /// summary. It separates "assembly not loaded" from "loaded but runtime not yet created",
    /// because each case needs a different user action.
    /// </summary>
    public static object Status()
    {
        // FindBootstrap returns both values null or both set, so testing the assembly here is
        // equivalent to testing the type.
        var (asm, bootstrapType) = FindBootstrap();
        if (asm is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll（或由安装包自动加载）");
        }

        var data = new Dictionary<string, object?>
        {
            ["pluginVersion"] = asm.GetName().Version?.ToString() ?? "",
            ["pluginPath"] = SafeGet(() => asm.Location, ""),
        };

        // Null when the Current property is missing, throws, or has not been assigned yet.
        var bootstrap = Current(bootstrapType);
        if (bootstrap is null)
        {
            return Fail("算量插件已加载，但宿主运行时尚未建立", "执行任意需要插件的命令后再试（或重启 CAD）");
        }

        // Any of these may be null; Prop on a null target returns null, so the reads below fall
        // back to "" or 0 instead of throwing.
        var features = Prop(bootstrap, "Features");
        var adapter = Prop(bootstrap, "Host");
        var store = Prop(bootstrap, "Store");

        data["featuresRoot"] = SafeGet(() => Prop(store, "Root")?.ToString(), "");
        data["hostYear"] = SafeGet(() => Prop(adapter, "HostYear")?.ToString(), "");
        data["hostName"] = SafeGet(() => Prop(adapter, "HostName")?.ToString(), "");
        // Counts whatever LoadedIds enumerates; a missing or non-enumerable property gives 0.
        data["featureCount"] = SafeGet(() =>
            Prop(features, "LoadedIds") is System.Collections.IEnumerable ids ? ids.Cast<object>().Count() : 0, 0);
        // Counts menu items rather than registered commands, mirroring the source Routes reads its
        // rows from.
        data["routeCount"] = SafeGet(() =>
        {
            var menuObj = Prop(adapter, "Menu");
            return menuObj is not null && Prop(menuObj, "Items") is System.Collections.IEnumerable items
                ? items.Cast<object>().Count()
                : 0;
        }, 0);
        // Null when no license gate type is found or reflection on it fails.
        data["license"] = LicenseSummary();
        return Ok(data);
    }

    /// <summary>
    /// Lists each loaded feature id with its loaded version and active flag.
    /// </summary>
    public static object Features()
    {
        var (asm, bootstrapType) = FindBootstrap();
        if (bootstrapType is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        var current = Current(bootstrapType);
        if (current is null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var manager = Prop(current, "Features");
        var list = new List<object?>();
        // A missing LoadedIds yields an Ok result with an empty list, not a failure.
        var ids = Prop(manager, "LoadedIds") as System.Collections.IEnumerable;
        if (ids is not null)
        {
            foreach (var id in ids)
            {
                var featureId = id?.ToString();
                if (string.IsNullOrEmpty(featureId))
                {
                    continue;
                }

                list.Add(new Dictionary<string, object?>
                {
                    ["id"] = featureId,
                    ["version"] = SafeGet(() => Invoke(manager, "GetLoadedVersion", featureId)?.ToString(), ""),
                    ["active"] = SafeGet(() => Invoke(manager, "IsActive", featureId) is bool b && b, false),
                });
            }
        }

        return Ok(list);
    }

    /// <summary>
    /// Lists every menu item with its command route and registration state. It also marks the items
    /// that an API operation declares it replaces, so the model can take the headless API instead
    /// of an interactive command.
    /// </summary>
    public static object Routes()
    {
        var (asm, bootstrapType) = FindBootstrap();
        if (bootstrapType is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        var current = Current(bootstrapType);
        if (current is null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var adapter = Prop(current, "Host");
        // Without a host adapter both stay null, and the result is an empty Ok list.
        var menu = adapter is null ? null : Prop(adapter, "Menu");
        var commands = adapter is null ? null : Prop(adapter, "Commands");
        var items = new List<object?>();

        // 这些路由没有对话框可弹、绑的是 IFeatureApi 的方法；暴露给模型就要给一个无头入口
        var apiRouteToFeature = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // First pass builds a case-insensitive map from replaced menu route to API route. For
        // example, an operation with Route "civil.calculate" and ReplacesRoutes ["CIVIL_CALC"]
        // makes a menu item whose command is "civil_calc" report headless with headlessApi
        // "civil.calculate".
        foreach (var (featureId, _, instance) in FeatureApiInstances(Prop(current, "Features")))
        {
            if (Prop(instance, "ApiOperations") is not System.Collections.IEnumerable ops)
            {
                continue;
            }

            foreach (var op in ops)
            {
                if (op is null)
                {
                    continue;
                }

                if (Prop(op, "ReplacesRoutes") is not System.Collections.IEnumerable replaced)
                {
                    continue;
                }

                var apiRoute = Prop(op, "Route")?.ToString() ?? "";
                foreach (var old in replaced)
                {
                    var oldRoute = old?.ToString();
                    // The first operation to claim a route keeps it; later claims for the same
                    // route are ignored.
                    if (string.IsNullOrEmpty(oldRoute) || apiRouteToFeature.ContainsKey(oldRoute))
                    {
                        continue;
                    }

                    // An operation without a Route maps to "", which the second pass treats as
                    // interactive because IsNullOrEmpty("") is true.
                    apiRouteToFeature[oldRoute] = apiRoute;
                }
            }
        }

        if (menu is not null && Prop(menu, "Items") is System.Collections.IEnumerable menuItems)
        {
            foreach (var item in menuItems)
            {
                if (item is null)
                {
                    continue;
                }

                var route = Prop(item, "Command")?.ToString() ?? "";
                // true only when the host's Commands.Contains returns boolean true; missing
                // Commands or a reflection failure gives false.
                var registered = SafeGet(() =>
                    commands is not null && Invoke(commands, "Contains", route) is bool b && b, false);
                // apiFor stays null when the route is unmapped, so interactive and headless are
                // always opposite values.
                apiRouteToFeature.TryGetValue(route, out var apiFor);
                items.Add(new Dictionary<string, object?>
                {
                    ["tab"] = Prop(item, "Tab")?.ToString() ?? "",
                    ["panel"] = Prop(item, "Panel")?.ToString() ?? "",
                    ["item"] = Prop(item, "Item")?.ToString() ?? "",
                    ["route"] = route,
                    ["registered"] = registered,
                    ["interactive"] = string.IsNullOrEmpty(apiFor),
                    ["headless"] = !string.IsNullOrEmpty(apiFor),
                    ["headlessApi"] = apiFor ?? "",
                });
            }
        }

        return Ok(items);
    }

    /// <summary>
    /// Flattens the ApiOperations of every IFeatureApi feature into one row per operation. These
    /// rows are also the catalogue that ApiEntries feeds to ApiSearch and ApiSchema.
    /// </summary>
    public static object ApiList()
    {
        var (asm, bootstrapType) = FindBootstrap();
        if (bootstrapType is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        var current = Current(bootstrapType);
        if (current is null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var features = Prop(current, "Features");
        var list = new List<object?>();
        foreach (var (featureId, _, instance) in FeatureApiInstances(features))
        {
            if (Prop(instance, "ApiOperations") is not System.Collections.IEnumerable ops)
            {
                continue;
            }

            foreach (var op in ops)
            {
                if (op is null)
                {
                    continue;
                }

                // An operation may name its own feature; when it does not, the row is attributed
                // to the feature that exposed it.
                var apiFeatureId = Prop(op, "FeatureId")?.ToString();
                if (string.IsNullOrEmpty(apiFeatureId))
                {
                    apiFeatureId = featureId;
                }

                list.Add(new Dictionary<string, object?>
                {
                    ["api"] = Prop(op, "Route")?.ToString() ?? "",
                    ["featureId"] = apiFeatureId,
                    ["title"] = Prop(op, "Title")?.ToString() ?? "",
                    ["description"] = Prop(op, "Description")?.ToString() ?? "",
                    ["argsSchema"] = Prop(op, "ArgsSchema")?.ToString() ?? "",
                    ["readOnly"] = SafeGet(() => Prop(op, "ReadOnly") is bool b && b, true),
                    ["headless"] = true,
                });
            }
        }

        return Ok(list);
    }

    /// <summary>
    /// 算量能力按需检索：默认只暴露少量固定入口，
    /// 模型想算/出量时先 cadqto_api_search 搜、再 cadqto_api_schema 精确拿参数，最后 cadqto_api_call 执行。
    /// </summary>
    public static object ApiSearch(string? query, int limit)
    {
        // Any failure of ApiList, including a runtime that is not created yet, surfaces here as
        // the not-loaded message.
        var entries = ApiEntries();
        if (entries is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        // Zero or negative limits fall back to 8 results.
        if (limit <= 0)
        {
            limit = 8;
        }

        var tokens = Tokenize(query);
        // The whole lower-cased query is kept so the alias boosts can match phrases that
        // tokenizing would split.
        var queryLower = (query ?? string.Empty).ToLowerInvariant();
        var scored = new List<(int Score, Dictionary<string, object?> Entry)>();
        foreach (var entry in entries)
        {
            var api = entry.TryGetValue("api", out var a) ? a as string ?? "" : "";
            var title = entry.TryGetValue("title", out var t) ? t as string ?? "" : "";
            var description = entry.TryGetValue("description", out var d) ? d as string ?? "" : "";

            var score = 0;
            // No tokens (null, blank, or separators only) gives every entry score 1, so the result
            // is the catalogue sorted by api name and cut to limit.
            if (tokens.Length == 0)
            {
                score = 1; // 列出全部
            }
            else
            {
                var apiLower = api.ToLowerInvariant();
                var titleLower = title.ToLowerInvariant();
                var descLower = description.ToLowerInvariant();
                // Worked example: query "civil 计算" against api "civil.calculate" whose title
                // contains "计算" once gives 5 for "civil" in the api, plus 2 for the title hit,
                // plus 5 from ActionBoost ("calculate" with alias "计算"), for a total of 12.
                foreach (var token in tokens)
                {
                    // 路由名是最强信号（`calculate` / `civil` 这种片段），其次标题，最后描述。
                    if (apiLower.Contains(token))
                    {
                        score += 5;
                    }
                    // Title hits count at most twice (at most 4 points per token) and description
                    // hits at most three times, so long text cannot swamp a route-name match.
                    score += 2 * Math.Min(CountOccurrences(titleLower, token), 2);
                    score += Math.Min(CountOccurrences(descLower, token), 3);
                }
                // Both boosts are added once per entry, not once per token.
                score += DomainBoost(apiLower, queryLower);
                score += ActionBoost(apiLower, queryLower);
            }

            // Entries with no signal at all are dropped rather than listed with score 0.
            if (score == 0)
            {
                continue;
            }

            scored.Add((score, Slim(entry)));
        }

        // Ties are broken by api name, case-insensitively, so equal scores come back in a stable
        // order across calls.
        var matches = scored
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Entry.TryGetValue("api", out var a) ? a as string : "", StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(x =>
            {
                var slim = new Dictionary<string, object?>(x.Entry) { ["score"] = x.Score };
                return slim;
            })
            .ToList();

        // total is the full catalogue size, which lets the model see how much its query filtered
        // out.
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

    /// <summary>详情懒加载：只有选中的这一条才带完整 argsSchema。</summary>
    public static object ApiSchema(string? api)
    {
        // Rebuilds the catalogue through ApiList, so the schema reflects the features loaded at
        // the moment of the call.
        var entries = ApiEntries();
        if (entries is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        if (string.IsNullOrWhiteSpace(api))
        {
            return Fail("缺少参数 api", "先 cadqto_api_search 找路由名，例如 'civil.calculate'");
        }

        // Exact match on the trimmed name, ignoring case; the full row goes back, including
        // description and argsSchema.
        var entry = entries.FirstOrDefault(e =>
            string.Equals(e.TryGetValue("api", out var a) ? a as string : null, api.Trim(), StringComparison.OrdinalIgnoreCase));
        if (entry is not null)
        {
            return Ok(entry);
        }

        // 没精确命中（通常是小模型把 civil/fitout/mep 搞混了）：给最接近的候选名，而不是只说一句「没找到」。
        var tokens = Tokenize(api);
        var nearest = entries
            .Where(e =>
            {
                var candidate = (e.TryGetValue("api", out var a) ? a as string ?? "" : "").ToLowerInvariant();
                return tokens.Any(t => candidate.Contains(t));
            })
            .Select(e => e.TryGetValue("api", out var a) ? a as string : "")
            .Where(s => !string.IsNullOrEmpty(s))
            .Take(3)
            .ToList();
        return Fail(
            $"未知 API：{api}",
            nearest.Count > 0
                ? "最接近的候选：" + string.Join(" / ", nearest) + "（用 cadqto_api_schema 逐个确认）"
                : "用 cadqto_api_search 搜索，或 cadqto_api_list 列出全部路由。");
    }

    /// <summary>读 ApiList 的结果（结构化数组）；返回 null 表示插件没加载。</summary>
    private static List<Dictionary<string, object?>>? ApiEntries()
    {
        // Unwraps the Ok envelope produced by ApiList; any Fail result, or a missing or
        // non-enumerable data value, gives null.
        if (ApiList() is not Dictionary<string, object?> wrapped)
        {
            return null;
        }

        if (!wrapped.TryGetValue("ok", out var ok) || ok is not true)
        {
            return null;
        }

        if (!wrapped.TryGetValue("data", out var data) || data is not System.Collections.IEnumerable enumerable)
        {
            return null;
        }

        // OfType keeps only dictionary rows, which is the shape ApiList produces.
        return enumerable.OfType<Dictionary<string, object?>>().ToList();
    }

    /// <summary>search 命中的返回体只留给模型决策需要的字段；参数细节留给 schema。</summary>
    private static Dictionary<string, object?> Slim(Dictionary<string, object?> entry)
    {
        // Keys missing from the entry are left out rather than set to null.
        var slim = new Dictionary<string, object?>();
        foreach (var key in new[] { "api", "title", "featureId", "readOnly" })
        {
            if (entry.TryGetValue(key, out var value))
            {
                slim[key] = value;
            }
        }

        return slim;
    }

    /// <summary>
    /// Splits on whitespace and the listed ASCII and CJK punctuation. For example, "帮我算量" has no
    /// separator, so the tokens are the whole word plus the pairs "帮我", "我算" and "算量".
    /// </summary>
    private static string[] Tokenize(string? query)
    {
        // 既按空白/下划线切开，也把其中的 CJK 连续段再拆成 2 字块，满足「求量」「计算」这种短中文 query。
        var raw = (query ?? string.Empty)
            .ToLowerInvariant()
            .Split(new[] { ' ', '\t', '\r', '\n', '_', '.', '/', ',', '，', '、', '-', ':' }, StringSplitOptions.RemoveEmptyEntries);

        var tokens = new List<string>(raw);
        foreach (var word in raw)
        {
            if (word.Length < 2)
            {
                continue;
            }

            for (var i = 0; i + 2 <= word.Length; i++)
            {
                var pair = word.Substring(i, 2);
                // Only the first character of the pair is tested against the CJK Unified
                // Ideographs range, so in "ab中文" only "中文" is added, because "b中" starts with a
                // Latin letter.
                if (pair[0] >= '\u4e00' && pair[0] <= '\u9fff')
                {
                    tokens.Add(pair);
                }
            }
        }

        // Distinct removes repeats, such as a two-character word that is both a raw token and its
        // own pair.
        return tokens.Distinct().ToArray();
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches and stops at 32; for example, "aaaa" with needle "aa"
    /// gives 2. Callers cap the count further.
    /// </summary>
    private static int CountOccurrences(string haystack, string needle)
    {
        if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle))
        {
            return 0;
        }

        var count = 0;
        var index = 0;
        while ((index = haystack.IndexOf(needle, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += needle.Length;
            if (count >= 32)
            {
                break;
            }
        }

        return count;
    }

    // 默认名里英文居多（calculate/convert/current…）。小模型拿中文 query「帮我算量」打进来时，回退的黑话表要补一层：
    //   query → 黑话 → 真实 API 名，否则只剩「未知 API」一个死胡同。
    // 只在 query 里含有某个同义词、且 api 真有那一段时才加分。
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
    /// Unlike the domain table, which is matched against the segment before the first dot, these
    /// keys are matched as substrings anywhere in the api name.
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
    /// A domain hit weighs more than a single token hit in the route name (5); an action hit weighs
    /// the same as one.
    /// </summary>
    private const int DomainBoostScore = 8;
    private const int ActionBoostScore = 5;

    /// <summary>
    /// Adds the boost when the api's prefix before the first dot is a known domain and the query
    /// contains one of its aliases. For example, "mep.stats" with a query containing "给排水" gains 8.
    /// </summary>
    private static int DomainBoost(string apiLower, string queryLower)
    {
        var dot = apiLower.IndexOf('.');
        // No dot, or a dot at position 0, means there is no domain prefix to match.
        if (dot <= 0)
        {
            return 0;
        }

        var head = apiLower.Substring(0, dot);
        if (!DomainAliases.TryGetValue(head, out var aliases))
        {
            return 0;
        }

        foreach (var alias in aliases)
        {
            if (queryLower.Contains(alias))
            {
                return DomainBoostScore;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns on the first action that is both in the api name and has an alias in the query, so
    /// several matching actions still give a single boost of 5.
    /// </summary>
    private static int ActionBoost(string apiLower, string queryLower)
    {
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
    /// Finds the first feature, in LoadedIds order, whose ApiOperations include a Route equal to
    /// api ignoring case, and invokes it. The caller's spelling of api, not the declared casing, is
    /// what is passed on.
    /// </summary>
    public static object ApiCall(string? api, string? argsJson)
    {
        if (string.IsNullOrWhiteSpace(api))
        {
            return Fail("缺少参数 api", "先用 cadqto_api_list 查可调用的 API");
        }

        var (asm, bootstrapType) = FindBootstrap();
        if (bootstrapType is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        var current = Current(bootstrapType);
        if (current is null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var features = Prop(current, "Features");
        foreach (var (featureId, _, instance) in FeatureApiInstances(features))
        {
            if (Prop(instance, "ApiOperations") is not System.Collections.IEnumerable ops)
            {
                continue;
            }

            // Prop returns null for a null operation, so such entries simply never match.
            if (!ops.Cast<object>().Any(op => string.Equals(Prop(op, "Route")?.ToString(), api, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            return CallApi(instance, api, argsJson);
        }

        return Fail("没有找到 API: " + api, "先用 cadqto_api_list 看当前功能包暴露了哪些 API");
    }

    // -----------------------------------------------------------------
    // MCP 是无状态工具调用：小模型每调一次 cadqto_api_call，动辄几百 KB 的返回值（清单主表/工程量）会进它的上下文。
    // cadqto_api_batch 把「查→算→查」做成一次往返：中间步骤的大结果不回传，默认只给计数和几行预览，模型要哪段再精读。
    // -----------------------------------------------------------------

    private const int MaxBatchOps = 20;
    /// <summary>
    /// Previews keep the first 400 characters of a step's serialized result plus an ellipsis.
    /// </summary>
    private const int PreviewChars = 400;

    /// <summary>
    /// 一次顺序执行多个 API。args 里的 $名 / $名.字段 是对前面步骤的引用（引用到的是原始返回体，不是 preview）；
    /// 前一步失败就停，不把错请求硬推到写表之类的后续步骤上。
    /// </summary>
    public static object ApiBatch(string? opsJson)
    {
        // Runs up to 20 operations in order. Steps are stored by index and optional alias so later
        // args can reference them, and the batch stops at the first failing step.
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
            return Fail("ops 不是合法 JSON：" + ex.Message);
        }

        // The payload must be a JSON object whose "ops" member is a non-empty array.
        if ((parsed as JsonObject)?["ops"] is not JsonArray ops || ops.Count == 0)
        {
            return Fail("ops 必须是非空数组", "每个元素形如 {\"api\":\"<路由>\",\"args\":{...},\"as\":\"<变量名，可选>\"}");
        }

        if (ops.Count > MaxBatchOps)
        {
            return Fail($"一次最多 {MaxBatchOps} 条 op（当前 {ops.Count} 条）", "拆成几次调用；批量是为了省往返，不是用来跑一整个 ETL");
        }

        // Keys are matched case-insensitively; each step is stored under its index as a string
        // and, when "as" is given, under that alias too.
        var vars = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        var steps = new List<object?>();
        var stopwatch = Stopwatch.StartNew();
        JsonNode? lastResult = null;

        for (var i = 0; i < ops.Count; i++)
        {
            // A non-object entry is recorded as a failed step but does not stop the batch, and
            // nothing is stored under its index.
            if (ops[i] is not JsonObject op)
            {
                steps.Add(new Dictionary<string, object?> { ["index"] = i, ["ok"] = false, ["error"] = "op 必须是对象" });
                continue;
            }

            var api = op["api"]?.GetValue<string>() ?? "";
            var alias = op["as"]?.GetValue<string>() ?? "";
            // Args are cloned so resolving references builds a new tree and leaves the request
            // nodes untouched; missing args become {}.
            var argsNode = op["args"]?.DeepClone() ?? new JsonObject();
            var resolveWarnings = new List<string>();
            // References can only see steps that have already run; a name that is not stored yet
            // stays a literal string and adds a warning.
            argsNode = (JsonNode)ResolveRefs(argsNode, vars, resolveWarnings)!;

            var stepStart = stopwatch.ElapsedMilliseconds;
            object? outcome;
            try
            {
                // Each step goes through the same lookup as cadqto_api_call, and an exception
                // becomes a Fail envelope so timing and reporting still happen.
                outcome = ApiCall(api, argsNode.ToJsonString());
            }
            catch (Exception ex)
            {
                outcome = Fail("调用异常：" + ex.Message);
            }
            var stepMs = stopwatch.ElapsedMilliseconds - stepStart;

            // The stored value is the whole envelope, so references usually go through data. For
            // example, if step "q" returned data {items:[{qty:3}]}, then "$q.data.items.0.qty"
            // resolves to 3.
            var resultNode = JsonSerializer.SerializeToNode(outcome);
            // A step counts as successful only when its envelope is a dictionary with ok set to
            // boolean true.
            var ok = outcome is Dictionary<string, object?> dict && dict.TryGetValue("ok", out var okVal) && okVal is true;

            if (!string.IsNullOrWhiteSpace(alias))
            {
                vars[alias] = resultNode;
            }
            vars[i.ToString()] = resultNode;

            // "bytes" holds the character length of the JSON text.
            var resultText = resultNode?.ToJsonString() ?? "";
            var step = new Dictionary<string, object?>
            {
                ["index"] = i,
                ["api"] = api,
                ["ok"] = ok,
                ["ms"] = stepMs,
                ["bytes"] = resultText.Length,
                ["preview"] = resultText.Length > PreviewChars ? resultText[..PreviewChars] + "…" : resultText,
            };
            if (resolveWarnings.Count > 0)
            {
                step["warnings"] = resolveWarnings;
            }
            if (!ok && outcome is Dictionary<string, object?> failDict)
            {
                step["error"] = failDict.TryGetValue("error", out var e) ? e : "unknown";
                step["hint"] = failDict.TryGetValue("hint", out var h) ? h : "";
            }
            steps.Add(step);
            lastResult = resultNode;

            // After a failure, count is lower than requested, which tells the model where the
            // chain stopped.
            if (!ok)
            {
                break;
            }
        }

        // The batch itself is Ok even when a step failed; per-step ok flags and the last step's
        // full result carry the outcome.
        return Ok(new Dictionary<string, object?>
        {
            ["count"] = steps.Count,
            ["requested"] = ops.Count,
            ["elapsedMs"] = stopwatch.ElapsedMilliseconds,
            ["steps"] = steps,
            ["vars"] = vars.Keys.Where(k => !int.TryParse(k, out _)).ToList(),
            ["result"] = lastResult?.DeepClone(),
            ["hint"] = "中间步骤只给 preview；要拿某一步的完整结果，把它放到最后，或在 args 里用 $name.path 引用。",
        });
    }

    /// <summary>把 args 里的 "$名.字段.0" 引用替换成已有步骤的真实结果。</summary>
    private static object? ResolveRefs(object? node, Dictionary<string, JsonNode?> vars, List<string> warnings)
    {
        // Rebuilds the node tree recursively. A string value that starts with "$" is replaced by
        // the referenced node; a "$" in the middle of a longer string is left as text.
        switch (node)
        {
            case JsonObject obj:
            {
                var copy = new JsonObject();
                foreach (var kv in obj)
                {
                    copy[kv.Key] = (JsonNode)ResolveRefs(kv.Value, vars, warnings)!;
                }
                return copy;
            }
            case JsonArray arr:
            {
                var copy = new JsonArray();
                foreach (var item in arr)
                {
                    copy.Add((JsonNode)ResolveRefs(item, vars, warnings)!);
                }
                return copy;
            }
            // TryGetValue<string> succeeds only for JSON string values, so numbers and booleans
            // are never treated as references.
            case JsonValue value when value.TryGetValue<string>(out var text) && text.StartsWith("$", StringComparison.Ordinal):
            {
                var resolved = ResolvePath(text, vars);
                if (resolved is null)
                {
                    warnings.Add("无法解析引用 " + text);
                    return value.DeepClone();
                }
                return resolved.DeepClone();
            }
            default:
            {
                // Values that are not JsonNode are turned into JSON strings via ToString; null
                // stays null.
                if (node is not JsonNode n)
                {
                    return node is null ? null : JsonValue.Create(node.ToString() ?? "");
                }

                return n.DeepClone();
            }
        }
    }

    /// <summary>支持 `$name`、`$name.a.b`、`$name.items.0.qty`。</summary>
    private static JsonNode? ResolvePath(string reference, Dictionary<string, JsonNode?> vars)
    {
        // Strips the leading "$"; a bare "$" has no name and fails to resolve.
        var path = reference[1..];
        if (path.Length == 0)
        {
            return null;
        }

        // The first segment names a stored step; each later segment is an object key or an
        // in-range array index.
        var parts = path.Split('.');
        if (!vars.TryGetValue(parts[0], out var current))
        {
            return null;
        }

        for (var i = 1; i < parts.Length && current is not null; i++)
        {
            var seg = parts[i];
            // A missing object key yields null, which ends the loop and returns null.
            if (current is JsonObject obj)
            {
                current = obj[seg];
                continue;
            }

            if (current is JsonArray arr && int.TryParse(seg, out var idx) && idx >= 0 && idx < arr.Count)
            {
                current = arr[idx];
                continue;
            }

            // Any segment applied to a scalar, or a non-numeric or out-of-range array index, fails
            // the whole path.
            return null;
        }

        return current;
    }

    /// <summary>工具名里不能有点，这里把「.」和「-」都换成「_」。</summary>
    public static string ToolNameFor(string apiRoute)
    {
        // For example, "civil.calculate" becomes "cadqto_civil_calculate". Routes such as "a.b"
        // and "a-b" map to the same name, which ApiCallByToolName reports as ambiguous.
        if (string.IsNullOrWhiteSpace(apiRoute))
        {
            return "";
        }

        return "cadqto_" + apiRoute.Replace('.', '_').Replace('-', '_');
    }

    /// <summary>
    /// Returns null when the name is blank, the plugin or runtime is missing, or no route maps to
    /// the name, so the caller can treat the tool as unknown. It returns Fail only when two
    /// different routes map to the name.
    /// </summary>
    public static object? ApiCallByToolName(string toolName, string? argsJson)
    {
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return null;
        }

        var (asm, bootstrapType) = FindBootstrap();
        if (bootstrapType is null)
        {
            return null;
        }

        var current = Current(bootstrapType);
        if (current is null)
        {
            return null;
        }

        object? instance = null;
        string? resolvedRoute = null;
        var features = Prop(current, "Features");
        foreach (var (_, _, featureInstance) in FeatureApiInstances(features))
        {
            if (Prop(featureInstance, "ApiOperations") is not System.Collections.IEnumerable ops)
            {
                continue;
            }

            foreach (var op in ops)
            {
                if (op is null)
                {
                    continue;
                }

                var route = Prop(op, "Route")?.ToString();
                if (string.IsNullOrEmpty(route))
                {
                    continue;
                }

                if (!string.Equals(ToolNameFor(route), toolName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The same route appearing in several features is not treated as ambiguous; the
                // last one scanned is used.
                if (resolvedRoute is not null && !string.Equals(resolvedRoute, route, StringComparison.OrdinalIgnoreCase))
                {
                    return Fail($"工具名 {toolName} 对应多条 API（{resolvedRoute} / {route}）", "改用 cadqto_api_call 显式指定 api 路由");
                }

                instance = featureInstance;
                resolvedRoute = route;
            }
        }

        if (resolvedRoute is not null)
        {
            return CallApi(instance!, resolvedRoute, argsJson);
        }

        return null;
    }

    /// <summary>
    /// Invokes the feature's ApiInvoke(route, args) by reflection and maps its Ok/Data/Error
    /// properties onto the envelope; blank args are sent as "{}".
    /// </summary>
    private static object CallApi(object apiObject, string route, string? argsJson)
    {
        var result = Invoke(apiObject, "ApiInvoke", route, string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson);
        // Invoke also returns null when the method is missing or throws, so all of those cases
        // land here.
        if (result is null)
        {
            return Fail("API 没有返回结果: " + route);
        }

        var success = SafeGet(() => Prop(result, "Ok") is bool b && b, false);
        var data = Prop(result, "Data");
        var error = Prop(result, "Error")?.ToString() ?? "";
        if (!success)
        {
            return new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["error"] = error,
                ["hint"] = "看 cadqto_api_list 里 " + route + " 的 argsSchema",
            };
        }

        return Ok(data);
    }

    /// <summary>
    /// Lazily yields each loaded feature whose instance implements IFeatureApi. The interface is
    /// matched by full name because its type is only known by name here. The same object fills both
    /// the second and third slots, and callers read the third.
    /// </summary>
    private static IEnumerable<(string FeatureId, object Instance, object Plugin)> FeatureApiInstances(object? manager)
    {
        if (Prop(manager, "LoadedIds") is not System.Collections.IEnumerable ids)
        {
            yield break;
        }

        foreach (var id in ids)
        {
            var featureId = id?.ToString();
            if (string.IsNullOrEmpty(featureId))
            {
                continue;
            }

            var instance = Invoke(manager, "GetInstance", featureId);
            if (instance is null)
            {
                continue;
            }

            var isApiPlugin = instance.GetType().GetInterfaces()
                .Any(i => string.Equals(i.FullName, "CadQuantityTakeoffToolbox.PluginKit.IFeatureApi", StringComparison.Ordinal));
            if (!isApiPlugin)
            {
                continue;
            }

            yield return (featureId, instance, instance);
        }
    }

    /// <summary>
    /// Fires a menu route through the runtime's GatewayInvoke. Success means it returned boolean
    /// true; no business result comes back.
    /// </summary>
    public static object RouteRun(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return Fail("缺少参数 route", "先用 cadqto_routes 查可用路由");
        }

        var (asm, bootstrapType) = FindBootstrap();
        if (bootstrapType is null)
        {
            return Fail("算量插件未加载", "先在 CAD 里 NETLOAD CadQuantityTakeoffToolbox.dll");
        }

        var current = Current(bootstrapType);
        if (current is null)
        {
            return Fail("宿主运行时尚未建立", "重启 CAD 或执行一次带插件的命令");
        }

        var success = SafeGet(() => Invoke(current, "GatewayInvoke", route) is bool b && b, false);
        if (!success)
        {
            return Fail("路由未执行：" + route + " 不存在，或对应功能包未安装/未启用", "用 cadqto_features 看已装载包；用 cadqto_routes 看注册了哪些路由");
        }

        // 路由/命令是交互式（可能打开面板、等待选图元、或触发命令输入）：
        // 本工具只保证“已触发执行”，不返回业务结果——结果一般需要通过 UI 或上层工具再读。
        return Ok(new Dictionary<string, object?>
        {
            ["route"] = route,
            ["executed"] = true,
            ["mode"] = "interactive",
            ["note"] = "该路由是交互式命令（可能已打开面板/等待选择图元）；本工具不返回业务结果。",
        });
    }

    /// <summary>
    /// Returns the first assembly with the plugin's name that actually contains the bootstrap type;
    /// same-named assemblies without it are skipped.
    /// </summary>
    private static (Assembly? Asm, Type? BootstrapType) FindBootstrap()
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!string.Equals(asm.GetName().Name, PluginAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var type = asm.GetType(HostBootstrapTypeName, throwOnError: false);
            if (type is not null)
            {
                return (asm, type);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Reads the public static Current property; a missing property or a throwing getter gives
    /// null.
    /// </summary>
    private static object? Current(Type bootstrapType)
    {
        return SafeGetObject(() => bootstrapType.GetProperty("Current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null), null);
    }

    /// <summary>
    /// Looks up a public instance property on the object's runtime type; a null target, a missing
    /// property or any reflection exception gives null.
    /// </summary>
    private static object? Prop(object? target, string name)
    {
        if (target is null)
        {
            return null;
        }

        return SafeGet(() => target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target), (object?)null);
    }

    /// <summary>
    /// Picks the first public instance method with the given name and argument count, without
    /// checking argument types. Exceptions, including those thrown by the target, become null, so a
    /// failure looks the same as a null return.
    /// </summary>
    private static object? Invoke(object? target, string name, params object?[] args)
    {
        if (target is null)
        {
            return null;
        }

        return SafeGet(() =>
        {
            var method = target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
            return method?.Invoke(target, args);
        }, (object?)null);
    }

    /// <summary>
    /// The first assembly that contains the gate type decides the result; a null from Inspect ends
    /// the search with null.
    /// </summary>
    private static object? LicenseSummary()
    {
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = asm.GetType(LicenseGateTypeName, throwOnError: false);
                if (type is null)
                {
                    continue;
                }

                var status = type.GetMethod("Inspect", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
                if (status is null)
                {
                    return null;
                }

                // User, edition and expiry come from the nested State object and default to ""
                // when it is absent.
                var state = Prop(status, "State");
                return new Dictionary<string, object?>
                {
                    ["kind"] = Prop(status, "Kind")?.ToString() ?? "",
                    ["message"] = Prop(status, "Message")?.ToString() ?? "",
                    ["username"] = state is not null ? Prop(state, "Username")?.ToString() ?? "" : "",
                    ["edition"] = state is not null ? Prop(state, "Edition")?.ToString() ?? "" : "",
                    ["expiresAt"] = state is not null ? Prop(state, "ExpiresAt")?.ToString() ?? "" : "",
                };
            }
        }
        catch
        {
            // 授权摘要只是辅助线索，任何反射失败都不应让 cadqto_status 整体报错。
        }

        return null;
    }

    /// <summary>
    /// Catches every exception and returns the fallback; most reflection reads in this class go
    /// through it.
    /// </summary>
    private static T SafeGet<T>(Func<T> get, T fallback)
    {
        try
        {
            return get();
        }
        catch
        {
            return fallback;
        }
    }

    private static object? SafeGetObject(Func<object?> get, object? fallback)
    {
        try
        {
            return get();
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Success envelope; every caller reads ok and data from these exact keys.
    /// </summary>
    private static Dictionary<string, object?> Ok(object? data)
    {
        return new Dictionary<string, object?> { ["ok"] = true, ["data"] = data };
    }

    /// <summary>
    /// A null hint is stored as "" so the hint key is always present in the serialized failure.
    /// </summary>
    private static Dictionary<string, object?> Fail(string error, string? hint = null)
    {
        return new Dictionary<string, object?> { ["ok"] = false, ["error"] = error, ["hint"] = hint ?? "" };
    }
}
