/*
 * Runs the general feature module: on activation it binds the menu table, hooks coordinate-label
 * follow-up for each active or newly created drawing, syncs the component-library template and
 * registers palette cleanups. Host callers reach eight read-only API operations through ApiInvoke,
 * which parses the JSON arguments once and dispatches by route to helpers for expression
 * evaluation, unit conversion, coordinate text, industry library listing, the Excel component
 * library, clash checking and drawing quantity statistics. SelfTest depends on the context and
 * binding result stored by Activate, and also drives the API through its own dispatcher to confirm
 * the routes answer correctly. The static Instance lets the menu command reach the activated
 * object.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Core = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.General;

// 通用功能模块：宿主 API（算式、单位、坐标标注、行业清单库、构件库、工程量统计）与模块自检。
//
// 自检把“路由名 ↔ 菜单表”比对到人直接看得见（缺一条就列出来），
// 比单读一个数字明确。
public sealed class GeneralFeature : IFeature, IFeatureApi, IFeatureSelfTest
{
    // 自检读的是激活时记住的那份。
    private static GeneralFeature? Instance;

    /// <summary>
    /// Set only by Activate; SelfTest treats a null value as "not activated" and stops there.
    /// </summary>
    private FeatureContext? _ctx;
    /// <summary>
    /// The binding result is kept so SelfTest can report a binding failure again after activation
    /// has carried on past it.
    /// </summary>
    private FeatureMenuBinder.Result? _bind;

    // 激活：绑定菜单（一张 MenuData），挂坐标标注随动与启动时的构件库模板同步，退出时清理属性面板。
    public void Activate(FeatureContext context)
    {
        // Instance is stored before anything else, so a later menu self-check reaches this object
        // even if a following step throws.
        Instance = this;
        _ctx = context;
        _bind = FeatureMenuBinder.Bind(context, MenuData.Entries, GetType().Assembly);
        // A binding problem is logged but does not stop activation; SelfTest reports it again.
        if (!_bind.Ok) context.Services.Log("[通用] 菜单绑定异常：" + _bind.Describe());
        // The coordinate-label hook runs before the library sync and palette setup, so drawings
        // already open are covered first.
        HookCoordinateLabelReactor(context);
        ComponentLibraryExcel.SyncOnStartup();
        PropertyPaletteHost.Init();
        // Each cleanup is handed to context.Effect, so it runs when the module is torn down rather
        // than now.
        context.Effect(PropertyPaletteHost.Terminate);
        context.Effect(ComponentPropsHost.Terminate);
        context.Services.Log($"[{context.FeatureId}] 已激活（{_bind.Registered} 个菜单项）");
    }

    // 菜单入口：一键自检。本模块只读自检，不改图纸。
    [CadCommand("MKZJ")]
    public static void RunSelfCheckFromMenu(FeatureContext context)
    {
        // When the module was never activated, Instance is null and the self-check reports a
        // failure string instead of throwing.
        var self = Instance?.SelfTest() ?? "**未通过**：通用模块未激活";
        // The result is split on '\n' and each line has a trailing '\r' trimmed, so CRLF text
        // produces one clean log entry per line.
        foreach (var line in self.Split('\n'))
            context.Services.Log("[通用·自检] " + line.TrimEnd('\r'));
        // The whole file write is wrapped so that a missing folder or a locked file never turns a
        // self-check into a command failure.
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
            Directory.CreateDirectory(root);
            // Newlines are flattened to spaces so each run appends exactly one timestamped line to
            // the log.
            File.AppendAllText(Path.Combine(root, "general_selfcheck.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {self.Replace("\r", " ").Replace("\n", " ")}{Environment.NewLine}");
        }
        catch { /* 日志不是关键路径 */ }
    }

    // ═══ 宿主 API（IFeatureApi）═══════════════════════════════════════════

    private static readonly FeatureApiOperation[] ApiOps =
    {
        new()
        {
            // Each route declared here must also have a matching arm in the ApiInvoke switch;
            // SelfTest reports the length of this array as the number of working operations.
            Route = "general.expression.evaluate",
            Title = "复合计算求值",
            Description =
                "按「复合计算」面板的同一套规则计算四则算式（支持 + - * / 与括号，运算数用数字字面量）。"
                + "纯函数，不写图纸。注意：这是面板的计算引擎（DataTable.Compute），不是通用脚本语言。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"expr\":{\"type\":\"string\",\"description\":\"算式，如 (3.2*4.5+1.2)*2\"}},\"required\":[\"expr\"]}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_FHJS" }
        },
        new()
        {
            Route = "general.units.convert",
            Title = "工程量单位换算（SI → 当前显示单位）",
            Description =
                "把 SI 值（m / m² / m³ / kg）换算成用户当前设置的单位。dim 可选 length / area / volume / mass。"
                + "返回换算值与单位标签。只读。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"value\":{\"type\":\"number\",\"description\":\"SI 值\"},\"dim\":{\"type\":\"string\",\"description\":\"length / area / volume / mass，默认 length\"}},\"required\":[\"value\"]}",
            ReadOnly = true
        },
        new()
        {
            Route = "general.units.current",
            Title = "当前工程量单位设置",
            Description = "返回用户当前的工程量单位偏好（长度/面积/体积/质量）与可选值清单。只读。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_UnitSettings" }
        },
        new()
        {
            Route = "general.quantity.stats",
            Title = "图纸工程量统计（按句柄 / 全图）",
            Description =
                "按句柄列表（或全模型空间）统计长度/面积/体积/数量，按图元类型分组。只读，不改图纸。\n"
                + "handles 省略 ⇒ 扫整个模型空间（受 limit 限制，默认 5000）。\n"
                + "返回值里 `measured.length/area/volume` 是**真正支持该维度的图元数** —— 面积 0 但 measured.area 也是 0 时，"
                + "含义是「这批图元没有面积」，不是「面积为 0」。\n"
                + "单位换算与面板一致（`UnitScale()`，图纸单位→m），`unitScale` 字段给出当前倍率。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{"
                + "\"handles\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"实体句柄（entity_create/entity_query 返回的 handle）\"},"
                + "\"layer\":{\"type\":\"string\",\"description\":\"只统计图层名包含该串的图元\"},"
                + "\"limit\":{\"type\":\"integer\",\"description\":\"最多扫描图元数，默认 5000\"},"
                + "\"detail\":{\"type\":\"boolean\",\"description\":\"是否返回逐图元明细（最多 200 条），默认 false\"}}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_JSTJ", "CADQTO_CDTJ", "CADQTO_MJTJ", "CADQTO_TJTJ" }
        },
        new()
        {
            Route = "tools.coordinate.format",
            Title = "坐标标注文本",
            Description = "把世界坐标格式化成坐标标注的两行文本（天正样式，\\P 分隔）。纯函数，不写图纸。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"x\":{\"type\":\"number\"},\"y\":{\"type\":\"number\"},\"decimals\":{\"type\":\"integer\",\"description\":\"小数位，默认 3\"},\"swapXY\":{\"type\":\"boolean\",\"description\":\"按测量坐标系显示（X=北）\"}}}",
            ReadOnly = true
        },
        new()
        {
            Route = "tools.industry.libraries",
            Title = "行业清单库列表",
            Description = "返回本机可用的行业清单库（id/名称/地区/专业/条目数/是否已下载）；可按关键字过滤并限制条数。只读。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\",\"description\":\"按名称/地区/专业模糊过滤\"},\"limit\":{\"type\":\"integer\",\"description\":\"最多返回条数，默认 50；0 = 全部\"}}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_QDJC" }
        },
        new()
        {
            Route = "general.component.library",
            Title = "构件库清单（Excel）",
            Description =
                "读取 `构件库.xlsx` 的「项目构件库」/「行业构件库」（名称 + 转换系数 + 派生单位）。只读，不碰图纸。\n"
                + "文件缺失时返回 exists=false + 空列表（出厂模板属部署资产，代码不内置数据）。\n"
                + "读取失败（最常见：xlsx 正被 Excel 独占打开）会写进 errors，不静默当空库。\n"
                + "（旧路由名 `bim.component.library` 仍可用。）",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{"
                + "\"scope\":{\"type\":\"string\",\"description\":\"project / industry / both，默认 both\"},"
                + "\"query\":{\"type\":\"string\",\"description\":\"按构件名模糊过滤\"},"
                + "\"limit\":{\"type\":\"integer\",\"description\":\"最多返回条数，默认 200\"}}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_GJK" }
        },
        GeneralClashApi.Operation
    };

    /// <summary>
    /// Returns the same static array, so every instance exposes one shared operation list.
    /// </summary>
    public IReadOnlyList<FeatureApiOperation> ApiOperations => ApiOps;

    /// <summary>
    /// Parsing happens inside the try, so malformed JSON, like any exception from a handler, comes
    /// back as a Fail result carrying the exception type name rather than escaping to the host.
    /// </summary>
    public FeatureApiResult ApiInvoke(string route, string? argsJson)
    {
        try
        {
            var args = FeatureApiArgs.Parse(argsJson);
            // Both "bim.component.library" and "general.component.library" map to the same
            // handler; any other route yields an "unknown API" failure.
            return route switch
            {
                "general.expression.evaluate" => ApiEvaluate(args),
                "general.units.convert"       => ApiConvert(args),
                "general.units.current"       => ApiCurrentUnits(),
                "general.quantity.stats"      => ApiQuantityStats(args),
                "tools.coordinate.format"     => ApiCoordinateFormat(args),
                "tools.industry.libraries"    => ApiIndustryLibraries(args),
                "bim.component.library" or "general.component.library" => ApiComponentLibrary(args),
                "general.clash.check"         => GeneralClashApi.Invoke(args),
                _ => FeatureApiResult.Fail($"未知 API: {route}")
            };
        }
        catch (Exception ex)
        {
            return FeatureApiResult.Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A blank or missing expr fails before the panel engine is called; evaluation errors are
    /// caught here so the message names the expression problem.
    /// </summary>
    private static FeatureApiResult ApiEvaluate(System.Text.Json.JsonElement args)
    {
        var expr = FeatureApiArgs.String(args, "expr", "");
        if (string.IsNullOrWhiteSpace(expr)) return FeatureApiResult.Fail("缺少参数 expr");
        try
        {
            // The value comes from the same Evaluate that the composite-calculation panel uses, so
            // API and panel results agree.
            return FeatureApiResult.Success(new Dictionary<string, object?>
            {
                ["expr"] = expr,
                ["value"] = CompositeCalculationPanel.Evaluate(expr)
            });
        }
        catch (Exception ex)
        {
            return FeatureApiResult.Fail("算式无法计算：" + ex.Message);
        }
    }

    /// <summary>
    /// A missing value converts as 0, and dim is trimmed and lower-cased, so " Area " selects the
    /// area branch.
    /// </summary>
    private static FeatureApiResult ApiConvert(System.Text.Json.JsonElement args)
    {
        var value = FeatureApiArgs.Double(args, "value", 0);
        var dim = FeatureApiArgs.String(args, "dim", "length").Trim().ToLowerInvariant();
        var u = UnitSettings.Current;
        double display; string unit;
        // The integer passed to SiToDisplay and DisplayLabel is the dimension power: 1 for length,
        // 2 for area, 3 for volume; mass uses its own converter.
        switch (dim)
        {
            case "length": display = u.SiToDisplay(value, 1); unit = u.DisplayLabel(1); break;
            case "area":   display = u.SiToDisplay(value, 2); unit = u.DisplayLabel(2); break;
            case "volume": display = u.SiToDisplay(value, 3); unit = u.DisplayLabel(3); break;
            case "mass":   display = u.MassToDisplay(value);  unit = u.MassLabel();     break;
            default:       return FeatureApiResult.Fail("dim 不支持「" + dim + "」（可选 length / area / volume / mass）");
        }
        return FeatureApiResult.Success(new Dictionary<string, object?>
        {
            ["si"] = value, ["dim"] = dim, ["value"] = display, ["unit"] = unit
        });
    }

    /// <summary>
    /// Reads UnitSettings.Current at call time, so a change the user made in settings shows up on
    /// the next call without any caching here.
    /// </summary>
    private static FeatureApiResult ApiCurrentUnits()
    {
        var u = UnitSettings.Current;
        return FeatureApiResult.Success(new Dictionary<string, object?>
        {
            ["length"] = u.LengthUnit,
            ["area"]   = u.AreaUnit,
            ["volume"] = u.VolumeUnit,
            ["mass"]   = u.MassUnit,
            ["options"] = new Dictionary<string, object?>
            {
                ["length"] = UnitSettings.LengthOptions,
                ["area"]   = UnitSettings.AreaOptions,
                ["volume"] = UnitSettings.VolumeOptions,
                ["mass"]   = UnitSettings.MassOptions
            }
        });
    }

    private static FeatureApiResult ApiCoordinateFormat(System.Text.Json.JsonElement args)
    {
        // decimals is clamped to the range 0..8: a request of 12 becomes 8 and -1 becomes 0.
        var s = new CoordinateLabelSettings
        {
            Decimals = Math.Max(0, Math.Min(8, FeatureApiArgs.Int(args, "decimals", 3))),
            SwapXY = FeatureApiArgs.Bool(args, "swapXY", false)
        };
        // Only x and y come from the arguments; z is fixed at 0, and missing coordinates default
        // to 0.
        var text = CoordinateLabelService.FormatContents(new Point3d(
            FeatureApiArgs.Double(args, "x", 0), FeatureApiArgs.Double(args, "y", 0), 0), s);
        return FeatureApiResult.Success(new Dictionary<string, object?> { ["text"] = text });
    }

    private static FeatureApiResult ApiIndustryLibraries(System.Text.Json.JsonElement args)
    {
        var query = FeatureApiArgs.String(args, "query", "");
        var limit = FeatureApiArgs.Int(args, "limit", 50);
        var all = IndustryLibraryDb.LoadIndex();
        // A blank query returns the whole index; otherwise a library matches when its name,
        // province, industry or book name contains the query, ignoring case.
        var filtered = string.IsNullOrWhiteSpace(query)
            ? all
            : all.Where(l => ContainsText(l.Name, query) || ContainsText(l.Province, query)
                             || ContainsText(l.Industry, query) || ContainsText(l.BookName, query)).ToList();
        // limit of 0 or less returns every match; otherwise the smaller count wins, so limit 50
        // with 12 matches returns 12.
        var take = limit <= 0 ? filtered.Count : Math.Min(limit, filtered.Count);
        var libs = filtered.Take(take).Select(l => new Dictionary<string, object?>
        {
            ["id"] = l.Id, ["name"] = l.Name, ["province"] = l.Province, ["industry"] = l.Industry,
            ["itemCount"] = l.ItemCount,
            ["downloaded"] = l.IsDownloaded
        }).ToList();
        // total is the filtered count, not the size of the whole index, so total minus returned
        // tells how many limit cut off.
        return FeatureApiResult.Success(new Dictionary<string, object?>
        {
            ["total"] = filtered.Count, ["returned"] = libs.Count, ["libraries"] = libs
        });
    }

    /// <summary>
    /// Null or empty fields never match, even for an empty query.
    /// </summary>
    private static bool ContainsText(string? value, string query) =>
        !string.IsNullOrEmpty(value) && value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;

    // ── 构件库（Excel）：数据资产走 Excel 部署文件，代码不内置任何数据 ──
    private static FeatureApiResult ApiComponentLibrary(System.Text.Json.JsonElement args)
    {
        // Unlike the industry list, a limit of 0 or less here falls back to 200 rather than
        // meaning "all".
        var scope = FeatureApiArgs.String(args, "scope", "both").Trim().ToLowerInvariant();
        var query = FeatureApiArgs.String(args, "query", "");
        var limit = FeatureApiArgs.Int(args, "limit", 200);
        if (limit <= 0) limit = 200;

        string path;
        bool exists;
        // Locating the path and checking existence are guarded separately, so a failure here is a
        // hard Fail while a later read failure still returns a result.
        try
        {
            path = ComponentLibraryExcel.ExcelPath;
            exists = ComponentLibraryExcel.Exists();
        }
        catch (Exception ex)
        {
            return FeatureApiResult.Fail("定位构件库失败：" + ex.GetType().Name + ": " + ex.Message);
        }

        var all = new List<ProjectParameterManager.ComponentData>();
        var errors = new List<string>();
        // Reading only happens for a file that exists and a known scope; a missing file with a
        // valid scope goes on to return exists=false and an empty list.
        if (exists && scope is ("project" or "industry" or "both"))
        {
            try
            {
                // With scope "both", project rows come first and industry rows after them, which
                // is the order the limit cuts in.
                if (scope is "project" or "both") all.AddRange(ComponentLibraryExcel.ReadProject());
                if (scope is "industry" or "both") all.AddRange(ComponentLibraryExcel.ReadIndustry());
            }
            catch (Exception ex)
            {
                // 读失败 ≠ 空库：把原因带回去（典型就是 Excel 开着 xlsx 独占锁）
                errors.Add("读取构件库失败：" + ex.GetType().Name + ": " + ex.Message);
            }
        }
        else if (scope is not ("project" or "industry" or "both"))
        {
            return FeatureApiResult.Fail("scope 不支持「" + scope + "」（可选 project / industry / both）");
        }

        // Null entries are dropped, the query is matched against the name ignoring case, and the
        // loop stops as soon as limit rows are kept.
        var filtered = new List<ProjectParameterManager.ComponentData>();
        foreach (var c in all)
        {
            if (c == null) continue;
            if (!string.IsNullOrWhiteSpace(query)
                && (c.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            filtered.Add(c);
            if (filtered.Count >= limit) break;
        }

        var rows = new List<Dictionary<string, object?>>();
        foreach (var c in filtered)
        {
            // Values are copied into a fresh string dictionary, and a null Values gives an empty
            // object rather than null in the output.
            var values = new Dictionary<string, string>();
            if (c.Values != null)
                foreach (var kv in c.Values) values[kv.Key] = kv.Value;
            rows.Add(new Dictionary<string, object?> { ["name"] = c.Name ?? "", ["values"] = values });
        }

        // total is the count of rows read before filtering, and errors carries any read failure,
        // so a locked workbook never looks like an empty library.
        return FeatureApiResult.Success(new Dictionary<string, object?>
        {
            ["exists"] = exists,
            ["excelPath"] = path,
            ["scope"] = scope,
            ["total"] = all.Count,
            ["returned"] = rows.Count,
            ["components"] = rows,
            ["errors"] = errors
        });
    }

    // 自检：逐条路由访问，返回第一处失败；全部正常返回 null。
    private string? SelfTestApi()
    {
        // 1+2*3 must give 7, not 9, which checks operator precedence in the panel engine.
        var evalRes = ((IFeatureApi)this).ApiInvoke("general.expression.evaluate", "{\"expr\":\"1+2*3\"}");
        if (!evalRes.Ok) return "算式 API 调用失败：" + evalRes.Error;
        if (!FeatureApiArgs.TryNumber(evalRes.Data, "value", out var evalNum) || Math.Abs(evalNum - 7) > 1e-9)
            return $"算式 API 算错：1+2*3 = {evalNum}（应为 7）";

        // Only success is checked for unit conversion, since the expected number depends on the
        // user's current unit settings.
        var unitRes = ((IFeatureApi)this).ApiInvoke("general.units.convert", "{\"value\":1,\"dim\":\"volume\"}");
        if (!unitRes.Ok) return "单位换算 API 调用失败：" + unitRes.Error;

        // With decimals 3, x=1.5 must format as "1.500"; the check looks for that text in the
        // serialized result.
        var fmtRes = ((IFeatureApi)this).ApiInvoke("tools.coordinate.format", "{\"x\":1.5,\"y\":2.25,\"decimals\":3}");
        if (!fmtRes.Ok) return "坐标标注 API 调用失败：" + fmtRes.Error;
        if (!FeatureApiArgs.ToJson(fmtRes.Data).Contains("1.500"))
            return "坐标文本格式不符（应为 1.500\\P2.250）";

        // The API's exists flag is compared with a direct disk check made right afterwards, so
        // both must see the same file state.
        var gjRes = ((IFeatureApi)this).ApiInvoke("general.component.library", "{}");
        if (!gjRes.Ok) return "构件库 API 调用失败：" + gjRes.Error;
        var gjExists = ComponentLibraryExcel.Exists();
        if (!FeatureApiArgs.TryBool(gjRes.Data, "exists", out var apiExists) || apiExists != gjExists)
            return $"构件库 API 的 exists 与磁盘不一致（磁盘 {gjExists}）";

        return null;
    }

    // ═══ IFeatureSelfTest ════════════════════════════════════════════════════
    // 模块只报自己的贡献：菜单绑定、路由齐全、总表自检与 API 自检。
    public string SelfTest()
    {
        if (_ctx == null)
            return "**未通过**：未激活（自检必须在已激活的实例上跑）";
        if (_bind == null)
            return "**未通过**：菜单未绑定";
        if (!_bind.Ok)
            return "**未通过**：菜单绑定异常 —— " + _bind.Describe();

        var routes = MenuData.Entries.Select(e => e.Route).ToArray();
        var missing = routes.Where(r => !_ctx.Commands.Contains(r)).ToArray();
        if (missing.Length != 0)
            return "**未通过**：路由缺失（" + string.Join(", ", missing) + "）";

        // The list check counts as passing only when its text starts with "通过"; it and the API
        // check both always run, and overall success needs both.
        var library = BoqCommand.SelfTest();
        var libraryOk = library.StartsWith("通过", StringComparison.Ordinal);

        var api = SelfTestApi();

        var ok = libraryOk && api == null;
        var sb = new System.Text.StringBuilder();
        sb.Append(ok ? "通过" : "**未通过**").Append("：");
        // The list check's text is included in full whether it passed or failed.
        sb.Append($"{routes.Length} 条路由；总表 {library}");
        if (api != null) sb.Append("；API " + api);
        else sb.Append($"；API {ApiOps.Length} 条正常");
        return sb.ToString();
    }

    // 坐标标注随动：当前文档立即挂一次，之后随文档激活/新建再挂。
    private static void HookCoordinateLabelReactor(FeatureContext context)
    {
        var dm = Core.DocumentManager;
        if (dm == null) return;
        // The drawing that is already active gets hooked immediately, since no activation event
        // fires for it.
        OnActivated(null, null);

        void OnActivated(object? sender, DocumentCollectionEventArgs? args)
        {
            try
            {
                // EnsureHooked is called on every activation and creation event, so repeated calls
                // for the same document go through it.
                CoordinateLabelReactor.EnsureHooked(dm.MdiActiveDocument);
            }
            catch (Exception ex)
            {
                // A hook failure only reaches the debug log, so one bad document never stops the
                // module from activating.
                GeneralLog.Debug("[坐标标注] 挂随动失败 " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        dm.DocumentActivated += OnActivated;
        dm.DocumentCreated += OnActivated;
        // Unsubscribing is registered as a cleanup effect, so document events stop reaching this
        // module once it is torn down.
        context.Effect(() =>
        {
            dm.DocumentActivated -= OnActivated;
            dm.DocumentCreated -= OnActivated;
        });
    }

    // ═══ 工程量统计 ═══════════════════════════════════════════════════════

    /// <summary>按句柄列表（或全模型空间）统计长度/面积/体积/数量，按图元类型分组。</summary>
    private static FeatureApiResult ApiQuantityStats(System.Text.Json.JsonElement args)
    {
        // Works on the active document only; with no document open it fails before reading any
        // arguments.
        var doc = Core.DocumentManager.MdiActiveDocument;
        if (doc == null) return FeatureApiResult.Fail("没有活动图纸（AutoCAD 里没有打开的 DWG）");
        var db = doc.Database;

        var handles = new List<string>();
        // Non-string items and blank handles are skipped; if none remain, the code falls back to
        // scanning all of model space.
        foreach (var h in FeatureApiArgs.Array(args, "handles"))
        {
            if (h.ValueKind != System.Text.Json.JsonValueKind.String) continue;
            var s = (h.GetString() ?? "").Trim();
            if (s.Length > 0) handles.Add(s);
        }

        var layerFilter = FeatureApiArgs.String(args, "layer", "");
        // A limit of 0 or less resets to 5000; the limit applies only to model-space enumeration,
        // not to an explicit handle list.
        var limit = FeatureApiArgs.Int(args, "limit", 5000);
        if (limit <= 0) limit = 5000;
        var withDetail = FeatureApiArgs.Bool(args, "detail", false);

        var errors = new List<string>();
        // Type buckets are keyed without regard to case, so type names differing only in case
        // share one bucket.
        var byType = new Dictionary<string, TypeBucket>(StringComparer.OrdinalIgnoreCase);
        var details = new List<Dictionary<string, object?>>();
        int scanned = 0, unsupported = 0;
        double totalLen = 0, totalArea = 0, totalVol = 0;
        int lenCount = 0, areaCount = 0, volCount = 0;

        try
        {
            // A single read transaction covers resolving, opening and measuring, and is committed
            // once after the loop.
            using var tr = db.TransactionManager.StartTransaction();
            var btr = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);

            IEnumerable<ObjectId> ids;
            if (handles.Count > 0)
            {
                var list = new List<ObjectId>();
                foreach (var h in handles)
                {
                    var oid = XDataManager.ResolveHandle(db, h);
                    // Unresolved handles are reported in errors and skipped instead of failing the
                    // whole request.
                    if (oid.IsNull) { errors.Add($"句柄无效或已删除：{h}"); continue; }
                    list.Add(oid);
                }
                ids = list;
            }
            else
            {
                // 全模型空间枚举 —— limit 防止误点打爆图纸
                var list = new List<ObjectId>();
                foreach (ObjectId id in btr)
                {
                    // The check runs before adding, so the overflow message appears only when more
                    // than limit entities exist: exactly 5000 entities with limit 5000 produces no
                    // error.
                    if (list.Count >= limit)
                    {
                        errors.Add($"超过 limit={limit}，只统计了前 {limit} 个图元（可提高 limit 或改用 handles）");
                        break;
                    }
                    list.Add(id);
                }
                ids = list;
            }

            foreach (var oid in ids)
            {
                Entity? e = null;
                // An object that cannot be opened is reported and skipped; a non-entity object is
                // skipped silently and never counted.
                try { e = tr.GetObject(oid, OpenMode.ForRead) as Entity; }
                catch { errors.Add($"无法读取图元 {oid.Handle}"); continue; }
                if (e == null) continue;
                // The layer filter matches a substring of the layer name ignoring case, and it is
                // applied before counting, so scanned counts only entities that pass it.
                if (!string.IsNullOrWhiteSpace(layerFilter) &&
                    (e.Layer ?? "").IndexOf(layerFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                scanned++;
                // A null measurement means the entity does not support that dimension, which is
                // different from a measured zero.
                var len = QuantityMeasure.Measure(e, 1);
                var area = QuantityMeasure.Measure(e, 2);
                var vol = QuantityMeasure.Measure(e, 3);
                // An entity with no length, area or volume is still counted in scanned and in its
                // type bucket, and is also tallied as unsupported.
                if (len == null && area == null && vol == null) unsupported++;

                var type = TypeNameOf(e);
                if (!byType.TryGetValue(type, out var b)) { b = new TypeBucket { Type = type }; byType[type] = b; }
                b.Count++;
                // Each supported dimension adds to both the type bucket and the overall total, and
                // raises the measured count that the description tells callers to read.
                if (len != null) { b.Length += len.Value; totalLen += len.Value; lenCount++; b.LengthCount++; }
                if (area != null) { b.Area += area.Value; totalArea += area.Value; areaCount++; b.AreaCount++; }
                if (vol != null) { b.Volume += vol.Value; totalVol += vol.Value; volCount++; b.VolumeCount++; }

                // Details stop at 200 entries, but scanning and totals continue over every entity.
                if (withDetail && details.Count < 200)
                    details.Add(new Dictionary<string, object?>
                    {
                        ["handle"] = SafeHandle(e), ["type"] = type, ["layer"] = e.Layer ?? "",
                        ["length"] = len ?? 0, ["area"] = area ?? 0, ["volume"] = vol ?? 0
                    });
            }

            tr.Commit();
        }
        catch (Exception ex)
        {
            return FeatureApiResult.Fail("读取图纸失败：" + ex.GetType().Name + ": " + ex.Message);
        }

        var rows = new List<Dictionary<string, object?>>();
        // Sums are accumulated at full precision and rounded only here when output.
        foreach (var b in SortedBuckets(byType))
            rows.Add(new Dictionary<string, object?>
            {
                ["type"] = b.Type, ["count"] = b.Count,
                ["length"] = Round(b.Length), ["area"] = Round(b.Area), ["volume"] = Round(b.Volume)
            });

        // scanned and count carry the same number.
        var data = new Dictionary<string, object?>
        {
            ["scanned"] = scanned, ["count"] = scanned,
            ["length"] = Round(totalLen), ["area"] = Round(totalArea), ["volume"] = Round(totalVol),
            ["measured"] = new Dictionary<string, object?>
            {
                ["length"] = lenCount, ["area"] = areaCount, ["volume"] = volCount
            },
            ["unsupported"] = unsupported,
            ["unitScale"] = SafeUnitScale(),
            ["byType"] = rows,
            ["errors"] = errors
        };
        // The entities key is present only when detail was requested.
        if (withDetail) data["entities"] = details;
        return FeatureApiResult.Success(data);
    }

    /// <summary>
    /// Per-type accumulators for the entity count and the sums of length, area and volume, plus how
    /// many entities supported each dimension.
    /// </summary>
    private sealed class TypeBucket
    {
        public string Type = "";
        public int Count;
        public double Length, Area, Volume;
        public int LengthCount, AreaCount, VolumeCount;
    }

    private static List<TypeBucket> SortedBuckets(Dictionary<string, TypeBucket> map)
    {
        var list = new List<TypeBucket>(map.Values);
        list.Sort((a, b) => b.Count != a.Count
            ? b.Count.CompareTo(a.Count)
            : string.CompareOrdinal(a.Type, b.Type));
        return list;
    }

    private static string TypeNameOf(Entity entity)
    {
        // 托管类名 / ARX 类名 → 中文，取不到时退回托管类名。
        try
        {
            // When the lookup throws or returns a blank name, the managed class name is used
            // instead, and "未知" only if even that fails.
            var name = Features.Sdk.EntityTypeNames.Get(entity);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch { }
        try { return entity.GetType().Name; } catch { return "未知"; }
    }

    private static string SafeHandle(Entity entity)
    {
        // An entity whose handle cannot be read yields an empty string in the detail row instead
        // of aborting the scan.
        try { return entity.Handle.ToString(); }
        catch { return ""; }
    }

    private static double SafeUnitScale()
    {
        try
        {
            var scale = QuantityPanelBase.UnitScale();
            // NaN needs its own test because NaN <= 0 is false; NaN, zero, a negative value or an
            // exception all report a scale of 1.0.
            return double.IsNaN(scale) || scale <= 0 ? 1.0 : scale;
        }
        catch { return 1.0; }
    }

    /// <summary>
    /// Midpoints round away from zero instead of to even: 0.0625 becomes 0.063, not 0.062.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);

}
