/*
 * The civil (土建) module: binds every entry of the civil menu to its command and exposes the civil
 * takeoff as JSON routes. Drawing takeoff reads closed outlines and blocks by the rule library
 * (CivilSelectionSource → CivilCalculator + CivilBlockCounter) and writes result.csv, details.csv
 * and rules.suggest.json in the data folder; the member table job runs CivilTakeoff on
 * members.csv. Terrain, member modelling, rebar and steel commands go to CivilSurfaceCommands,
 * CivilModelingCommands, EarthworkGridCommand, CivilRebarView and the steel recipes. The calculate
 * route prices members given as arguments; the model routes create, list and total the 3D members
 * tagged CADQTO_CIVIL under a document lock. Activate must run before SelfTest, which reads the
 * menu binding.
 */
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using JsonElement = System.Text.Json.JsonElement;
using JsonValueKind = System.Text.Json.JsonValueKind;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>土建算量：图纸提量 + 地形土方 + 构件建模/钢筋/钢结构；外部 API 按参数算量，不读图纸。</summary>
public sealed class CivilFeature : IFeatureApi, IFeature, IFeatureSelfTest
{
    private const string Prefix = "[土建] ";

    /// <summary>Activate 的菜单绑定结果；SelfTest 以它判断是否已激活。</summary>
    private FeatureMenuBinder.Result _bind;

    // ---------- 1. 建筑算量 ----------
    [CadCommand("TJ_XZ")]  public static void RunTakeoff(FeatureContext context) => Takeoff(context, DataDir());
    /// <summary>
    /// Same takeoff as TJ_XZ, but scanAll makes Takeoff collect candidates from the whole model
    /// space instead of asking the user to pick.
    /// </summary>
    [CadCommand("TJ_QT")]  public static void RunTakeoffAll(FeatureContext context) => Takeoff(context, DataDir(), scanAll: true);
    /// <summary>
    /// Runs the member-table job in the data folder; it reads members rather than drawing geometry.
    /// </summary>
    [CadCommand("TJ_GJT")] public static void RunMemberTable(FeatureContext context) => MemberTable(context, DataDir());
    [CadCommand("TJ_GZ")]  public static void RunShowRules(FeatureContext context) => ShowRules(context, DataDir());
    /// <summary>
    /// Passes the civil tag so the layer exclusion lands in this module's rule library in the
    /// shared data folder.
    /// </summary>
    [CadCommand("TJ_LH")]  public static void RunExcludeLayer(FeatureContext context) => TakeoffShell.ExcludeLayer(context, DataDir(), "土建");
    /// <summary>
    /// Calls the private two-argument overload below, which wraps CivilSelfCheck in the shared
    /// self-check shell.
    /// </summary>
    [CadCommand("TJ_ZJ")]  public static void RunSelfCheck(FeatureContext context) => RunSelfCheck(context, DataDir());
    [CadCommand("TJ_M_SL")] public static void RunModelTakeoff(FeatureContext context) => CivilModelingCommands.TakeoffModel(context);

    // ---------- 2. 场地地形与土方 ----------
    [CadCommand("QM_JL")]   public static void RunSurfaceCreate(FeatureContext context) => CivilSurfaceCommands.Create(context);
    /// <summary>
    /// The surface commands only forward the context; all prompting and drawing happens in
    /// CivilSurfaceCommands.
    /// </summary>
    [CadCommand("QM_FX")]   public static void RunSurfaceAnalyze(FeatureContext context) => CivilSurfaceCommands.Analyze(context);
    [CadCommand("QM_TF")]   public static void RunSurfaceEarthwork(FeatureContext context) => CivilSurfaceCommands.Earthwork(context);
    [CadCommand("QM_ZS")]   public static void RunSurfaceColorize(FeatureContext context) => CivilSurfaceCommands.Colorize(context);
    [CadCommand("QM_DGX")]  public static void RunSurfaceContours(FeatureContext context) => CivilSurfaceCommands.Contours(context);
    [CadCommand("QM_JS")]   public static void RunMeshVolume(FeatureContext context) => CivilSurfaceCommands.MeshVolume(context);
    [CadCommand("QM_FP")]   public static void RunGrading(FeatureContext context) => CivilSurfaceCommands.Grading(context);
    [CadCommand("TJ_M_TF")] public static void RunEarthwork(FeatureContext context) => CivilModelingCommands.Earthwork(context);
    /// <summary>
    /// This is the one command here that takes no FeatureContext, because the grid earthwork
    /// command does not need one.
    /// </summary>
    [CadCommand("FGWTF")]   public static void RunGridEarthwork() => EarthworkGridCommand.Run();

    // ---------- 3. 建筑建模 / 4. 建筑基础 ----------
    [CadCommand("TJ_M_ZHU")]   public static void RunColumn(FeatureContext context) => CivilModelingCommands.Column(context);
    [CadCommand("TJ_M_LIANG")] public static void RunBeam(FeatureContext context) => CivilModelingCommands.Beam(context);
    [CadCommand("TJ_M_BAN")]   public static void RunSlab(FeatureContext context) => CivilModelingCommands.Slab(context);
    [CadCommand("TJ_M_QIANG")] public static void RunWall(FeatureContext context) => CivilModelingCommands.Wall(context);
    [CadCommand("TJ_M_LOUTI")] public static void RunStair(FeatureContext context) => CivilModelingCommands.Stair(context);
    [CadCommand("TJ_M_GZZ")]   public static void RunTieColumn(FeatureContext context) => CivilModelingCommands.TieColumn(context);
    [CadCommand("TJ_M_QL")]    public static void RunRingBeam(FeatureContext context) => CivilModelingCommands.RingBeam(context);
    [CadCommand("TJ_M_GL")]    public static void RunLintel(FeatureContext context) => CivilModelingCommands.Lintel(context);
    [CadCommand("TJ_M_NEQ")]   public static void RunParapet(FeatureContext context) => CivilModelingCommands.Parapet(context);
    [CadCommand("TJ_M_YP")]    public static void RunCanopy(FeatureContext context) => CivilModelingCommands.Canopy(context);
    [CadCommand("TJ_M_SS")]    public static void RunApron(FeatureContext context) => CivilModelingCommands.Apron(context);
    [CadCommand("TJ_M_TJ")]    public static void RunStep(FeatureContext context) => CivilModelingCommands.Step(context);
    [CadCommand("TJ_M_DK")]    public static void RunSlabOpening(FeatureContext context) => CivilModelingCommands.SlabOpening(context);
    [CadCommand("TJ_M_JSK")]   public static void RunSumpPit(FeatureContext context) => CivilModelingCommands.SumpPit(context);
    [CadCommand("TJ_M_HJD")]   public static void RunPostCastStrip(FeatureContext context) => CivilModelingCommands.PostCastStrip(context);
    [CadCommand("TJ_M")]       public static void RunGeneric(FeatureContext context) => CivilModelingCommands.Generic(context);
    [CadCommand("TJ_M_DJJC")]  public static void RunFoundation(FeatureContext context) => CivilModelingCommands.Foundation(context);
    [CadCommand("TJ_M_TXJC")]  public static void RunStripFoundation(FeatureContext context) => CivilModelingCommands.StripFoundation(context);
    [CadCommand("TJ_M_CT")]    public static void RunPileCap(FeatureContext context) => CivilModelingCommands.PileCap(context);
    [CadCommand("TJ_M_ZH")]    public static void RunPile(FeatureContext context) => CivilModelingCommands.Pile(context);
    [CadCommand("TJ_M_FB")]    public static void RunRaft(FeatureContext context) => CivilModelingCommands.Raft(context);
    [CadCommand("TJ_M_DC")]    public static void RunCushion(FeatureContext context) => CivilModelingCommands.Cushion(context);

    // ---------- 6. 结构钢筋 ----------
    [CadCommand("TJ_G_ZHU")]     public static void RunRebarColumn(FeatureContext context) => CivilModelingCommands.RebarColumn(context);
    [CadCommand("TJ_G_LIANG")]   public static void RunRebarBeam(FeatureContext context) => CivilModelingCommands.RebarBeam(context);
    [CadCommand("TJ_G_BAN")]     public static void RunRebarSlab(FeatureContext context) => CivilModelingCommands.RebarSlab(context);
    [CadCommand("TJ_G_QIANG")]   public static void RunRebarWall(FeatureContext context) => CivilModelingCommands.RebarWall(context);
    [CadCommand("TJ_G_PREVIEW")] public static void RunRebarPreview(FeatureContext context) => CivilModelingCommands.RebarPreview(context);
    [CadCommand("TJ_G_DRAW")]    public static void RunRebarDraw(FeatureContext context) => CivilModelingCommands.RebarDraw(context);

    // ---------- 7. 结构钢构（配方引擎） ----------
    [CadCommand("TJ_M_GZ")]     public static void RunSteelColumn(FeatureContext context) => Model3DRecipeEngine.Run(context, CivilSteelRecipes.SteelColumn);
    [CadCommand("TJ_M_GLIANG")] public static void RunSteelBeam(FeatureContext context) => Model3DRecipeEngine.Run(context, CivilSteelRecipes.SteelBeam);
    [CadCommand("TJ_M_GZC")]    public static void RunSteelBrace(FeatureContext context) => Model3DRecipeEngine.Run(context, CivilSteelRecipes.SteelBrace);
    [CadCommand("TJ_M_LT")]     public static void RunSteelPurlin(FeatureContext context) => Model3DRecipeEngine.Run(context, CivilSteelRecipes.SteelPurlin);
    [CadCommand("TJ_G_SL")]     public static void RunSteelTakeoff(FeatureContext context) => Model3DRecipeEngine.Run(context, CivilSteelRecipes.Takeoff);

    // ========================================================================
    // 外部 API
    // ========================================================================

    private static readonly FeatureApiOperation[] ApiOps =
    {
        new FeatureApiOperation
        {
            // A pure calculation route: it reads only its arguments. The replaced routes are the
            // drawing-based takeoff commands it supersedes for API callers.
            Route = "civil.calculate",
            Title = "土建算量（构件参数 → 混凝土/模板/门窗清单量）",
            Description = "members[] 每项 kind（column/beam/slab/wall/foundation/cushion/pile/…）+ 尺寸（米）：" +
                          "柱/基础 length×width 或 area + height；梁/墙 length×width×height；板类 area + height（厚）。\n" +
                          "blocks[] 为门窗等图块（blockName + layer 可选 + count），按块计数。纯函数，不读图纸；尺寸不全的构件进 errors。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{" +
                "\"members\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"kind\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"}," +
                "\"length\":{\"type\":\"number\"},\"width\":{\"type\":\"number\"},\"height\":{\"type\":\"number\"},\"area\":{\"type\":\"number\"},\"perimeter\":{\"type\":\"number\"},\"quantity\":{\"type\":\"integer\"}},\"required\":[\"kind\"]}}," +
                "\"blocks\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"blockName\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"},\"count\":{\"type\":\"integer\"}},\"required\":[\"blockName\"]}}," +
                "\"rules\":{\"type\":\"object\",\"description\":\"自定义规则库；省略则用内置默认规则\"}," +
                "\"detail\":{\"type\":\"boolean\",\"description\":\"是否返回逐构件明细，默认 true\"}}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_TJ_XZ", "CADQTO_TJ_QT", "CADQTO_TJ_GJT" },
        },
        new FeatureApiOperation
        {
            Route = "civil.rules.default",
            Title = "土建默认规则库",
            Description = "返回内置默认规则库（混凝土/模板清单项、图层特征、图块归类、排除图层、缺省尺寸）。只读。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_TJ_GZ" },
        },
    };

    /// <summary>
    /// The model routes are kept apart from ApiOps, so SelfTest's "API n 条正常" count reports only
    /// ApiOps.Length, which is 2, even though ApiOperations exposes all 6.
    /// </summary>
    private static readonly FeatureApiOperation[] ModelOps =
    {
        new FeatureApiOperation
        {
            Route = "civil.model.schema",
            Title = "土建三维构件规范（22 类）",
            Description = "构件字段字典、定位规则、钢筋字段与示例。**建模前先读它**。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
            ReadOnly = true,
        },
        new FeatureApiOperation
        {
            Route = "civil.model.create",
            Title = "创建土建三维构件（写图）",
            Description = "按 civil.model.schema 的字段生成实体并写 XData（APPID=CADQTO_CIVIL）；items[] 或单个构件对象。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\",\"items\":{\"type\":\"object\"}},\"layer\":{\"type\":\"string\"}}}",
            ReadOnly = false,
            ReplacesRoutes = new[] { "CADQTO_TJ_M_ZHU", "CADQTO_TJ_M_LIANG", "CADQTO_TJ_M_BAN", "CADQTO_TJ_M_QIANG" },
        },
        new FeatureApiOperation
        {
            Route = "civil.model.list",
            Title = "列出图上的土建三维构件",
            Description = "按 kind / code / layer 过滤（包含匹配），返回句柄、类型、编号、体积、模板与构件参数。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"kind\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}}}",
            ReadOnly = true,
        },
        new FeatureApiOperation
        {
            Route = "civil.model.takeoff",
            Title = "土建三维构件算量",
            Description = "图上全部土建构件按规则库出清单量（板洞扣板、集水坑扣筏板），附分类汇总与扣减说明。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"rules\":{\"type\":\"object\"},\"detail\":{\"type\":\"boolean\"}}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_TJ_M_SL" },
        },
    };

    /// <summary>
    /// Built once on first use with thread-safe initialisation; the order is the calculation routes
    /// first, then the model routes.
    /// </summary>
    private static readonly Lazy<FeatureApiOperation[]> AllOps =
        new Lazy<FeatureApiOperation[]>(() => ApiOps.Concat(ModelOps).ToArray(), true);

    /// <summary>
    /// Every call returns the same cached array from AllOps.
    /// </summary>
    public IReadOnlyList<FeatureApiOperation> ApiOperations => AllOps.Value;

    public FeatureApiResult ApiInvoke(string route, string argsJson)
    {
        try
        {
            // Arguments are parsed before the route switch, so routes that take no arguments also
            // go through parsing, and anything it throws ends in the catch below.
            var args = FeatureApiArgs.Parse(argsJson);
            switch (route)
            {
                case "civil.calculate": return ApiCalculate(args);
                case "civil.rules.default":
                    // The default rule set is turned into JSON text and parsed back, so the result
                    // carries plain JSON-shaped data rather than the rule objects.
                    return FeatureApiResult.Success(FeatureApiArgs.JsonToObject(CivilRuleSet.CreateDefault().ToJson()));
                case "civil.model.schema": return FeatureApiResult.Success(CivilModelSchema.Describe());
                case "civil.model.create": return ApiModelCreate(args);
                case "civil.model.list": return ApiModelList(args);
                case "civil.model.takeoff": return ApiModelTakeoff(args);
                // Unknown routes return a failure result instead of throwing, matching how
                // exceptions are reported below.
                default: return FeatureApiResult.Fail("未知 API: " + route);
            }
        }
        catch (Exception ex)
        {
            // Every exception becomes a failed result prefixed with its type name, so no exception
            // from a route escapes to the caller.
            return FeatureApiResult.Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Members are parsed, validated and priced one by one; invalid ones go into errors with their
    /// array index instead of stopping the call. Blocks are expanded into one reference per counted
    /// copy and priced separately, and the two line lists are merged.
    /// </summary>
    private static FeatureApiResult ApiCalculate(JsonElement args)
    {
        var rules = RulesFrom(args);
        var detail = FeatureApiArgs.Bool(args, "detail", true);
        var members = new List<CivilMember>();
        var rejected = new List<string>();
        // Starts at -1 and is incremented first in the loop, so every continue still leaves i
        // equal to the element's position; the third element is reported as members[2].
        var i = -1;
        foreach (var m in FeatureApiArgs.Array(args, "members"))
        {
            i++;
            // Non-object entries such as numbers or strings are rejected here, before any property
            // is read.
            if (m.ValueKind != JsonValueKind.Object) { rejected.Add($"members[{i}]：不是对象"); continue; }
            var kindText = FeatureApiArgs.String(m, "kind", "");
            // The unparsed kind text is echoed in the error so the caller sees exactly which value
            // failed.
            if (!CivilComponentJson.TryParseKind(kindText, out var kind)) { rejected.Add($"members[{i}]：未知构件类型「{kindText}」"); continue; }
            var member = new CivilMember
            {
                Kind = kind,
                Code = FeatureApiArgs.String(m, "code", ""),
                Layer = FeatureApiArgs.String(m, "layer", ""),
                Length = FeatureApiArgs.Double(m, "length", 0),
                Width = FeatureApiArgs.Double(m, "width", 0),
                Height = FeatureApiArgs.Double(m, "height", 0),
                Area = FeatureApiArgs.Double(m, "area", 0),
                Perimeter = FeatureApiArgs.Double(m, "perimeter", 0),
                Quantity = FeatureApiArgs.Int(m, "quantity", 1),
            };
            // Validate returns null for an acceptable member and a reason otherwise; only
            // validated members reach the calculator.
            var why = CivilCalculator.Validate(member);
            if (why != null) { rejected.Add($"members[{i}]（{kindText}）：{why}"); continue; }
            members.Add(member);
        }
        var blocks = new List<CivilBlockCounter.BlockRef>();
        foreach (var b in FeatureApiArgs.Array(args, "blocks"))
        {
            var name = FeatureApiArgs.String(b, "blockName", "");
            var layer = FeatureApiArgs.String(b, "layer", "");
            // The count is clamped at zero, so a negative count adds nothing, a missing count adds
            // one and a count of 3 adds three identical references. A blank layer becomes null,
            // meaning no layer.
            for (var n = Math.Max(0, FeatureApiArgs.Int(b, "count", 1)); n > 0; n--)
                blocks.Add(new CivilBlockCounter.BlockRef(name, string.IsNullOrWhiteSpace(layer) ? null : layer));
        }

        // Member lines come first in the merged list, then block lines; the self-test below reads
        // lines[0] and depends on this order.
        var calc = CivilCalculator.CalculateWithDetail(rules, members);
        var counted = CivilBlockCounter.Count(rules, blocks);
        var lines = calc.Lines.Concat(counted.Lines).ToList();
        // Rejected members are listed ahead of block-counting errors.
        var errors = rejected.Concat(counted.Errors).ToList();
        var data = new Dictionary<string, object>
        {
            ["lines"] = TakeoffApiJson.Lines(lines),
            ["errors"] = errors,
            ["summary"] = new Dictionary<string, object> { ["members"] = members.Count, ["blocks"] = blocks.Count, ["lines"] = lines.Count },
        };
        // Details are included only when detail is true, which is the default; the self-test turns
        // it off.
        if (detail) data["details"] = TakeoffApiJson.Details(calc.Details.Concat(counted.Details).ToList());
        return FeatureApiResult.Success(data);
    }

    /// <summary>规则库：缺省取内置示例（CivilRuleSet.CreateDefault）。</summary>
    internal static CivilRuleSet RulesFrom(JsonElement args)
    {
        // A missing or JSON-null rules argument falls back to the built-in defaults.
        JsonElement rules = default;
        if (!FeatureApiArgs.TryGet(args, "rules", ref rules) || rules.ValueKind == JsonValueKind.Null)
            return CivilRuleSet.CreateDefault();
        // A string value is treated as JSON text already; an object is passed on as its raw JSON,
        // so both forms reach FromJson as text.
        return CivilRuleSet.FromJson(rules.ValueKind == JsonValueKind.String ? rules.GetString() : rules.GetRawText());
    }

    /// <summary>经 ApiInvoke 跑一次 0.4×0.5×3 m 矩形柱：混凝土应为 0.6 m³。通过返回 null。</summary>
    private string SelfTestApi()
    {
        // A single 0.4×0.5×3 m column should give 0.4×0.5×3 = 0.6 m³ of concrete, checked as the
        // first line.
        var r = ApiInvoke("civil.calculate", "{\"members\":[{\"kind\":\"column\",\"length\":0.4,\"width\":0.5,\"height\":3}],\"detail\":false}");
        if (!r.Ok) return "API 调用失败：" + r.Error;
        var lines = FeatureApiArgs.ListOf(r.Data, "lines");
        if (lines.Count == 0) return "API 没有算出柱的量（0.4×0.5×3 m）";
        // The tolerance is 1e-9, so any rounding of the quantity along the route would fail this
        // check.
        if (!FeatureApiArgs.TryNumber(lines[0], "quantity", out var qty) || Math.Abs(qty - 0.6) > 1e-9)
            return $"API 算错：柱 0.4×0.5×3 m 混凝土应为 0.6（实际 {qty}）";
        // Null means the API check passed; SelfTest treats any string as the failure reason.
        return null;
    }

    // ========================================================================
    // 生命周期
    // ========================================================================

    public void Activate(FeatureContext context)
    {
        // The binding result is kept because SelfTest reads it to tell whether this instance was
        // activated.
        _bind = FeatureMenuBinder.Bind(context, MenuData.Entries, GetType().Assembly);
        // A binding problem is only logged; activation goes on and still reports how many menu
        // items were registered.
        if (!_bind.Ok) context.Services.Log("[土建] 菜单绑定异常：" + _bind.Describe());
        context.Services.Log($"[{context.FeatureId}] 已激活（{_bind.Registered} 个菜单项）");
    }

    public string SelfTest()
    {
        // A null binding means Activate never ran on this instance, so the check refuses to run
        // instead of testing an unbound feature.
        if (_bind == null) return "**未通过**：菜单未绑定（自检必须在已激活的实例上跑）";
        if (!_bind.Ok) return "**未通过**：菜单绑定异常 —— " + _bind.Describe();
        var dir = DataDir();
        // Loads rules.json from the data folder, creating it if it is absent, so the self-test
        // uses the same rules as the commands.
        var rules = CivilRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null);
        // The report text is discarded here; CivilSelfCheck has already written it to
        // selfcheck.txt, which the failure message points to.
        CivilSelfCheck(rules, dir, out var ok);
        if (!ok) return "**未通过**：算例不符（详见 selfcheck.txt）";
        var api = SelfTestApi();
        if (api != null) return "**未通过**：" + api;
        // The success text lists the fixed sample answers; the API count covers ApiOps only.
        return $"通过：柱 0.6 m³ / 板 1.44 m³ / 梁 1.08 m³ / 门 1 樘；API {ApiOps.Length} 条正常";
    }

    /// <summary>rules.json、members.csv、result.csv、details.csv、selfcheck.txt 所在目录。</summary>
    public static string DataDir()
    {
        // A non-blank CADQTO_CIVIL_DIR overrides the folder; an empty or whitespace value is
        // ignored.
        var env = Environment.GetEnvironmentVariable("CADQTO_CIVIL_DIR");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        // Otherwise the folder is CadQto\Civil under the user's roaming application data folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "Civil");
    }

    // ========================================================================
    // 土建自检 / 算量 / 规则 / 构件表
    // ========================================================================

    private static void RunSelfCheck(FeatureContext context, string dir)
    {
        // The shell receives a rule loader and a check function returning the report, the pass
        // flag and the path of selfcheck.txt; the local ok exists only to carry the out value into
        // the tuple.
        TakeoffShell.SelfCheck(context, dir, "土建",
            () => CivilRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null),
            rules => { bool ok; return (CivilSelfCheck(rules, dir, out ok), ok, Path.Combine(dir, "selfcheck.txt")); });
    }

    /// <summary>
    /// 用当前规则库算几个手算得出的算例（柱、板、梁、门），逐条对照写进 selfcheck.txt，返回报告文本。
    /// </summary>
    private static string CivilSelfCheck(CivilRuleSet rules, string dir, out bool ok)
    {
        var report = new StringBuilder();
        var passed = true;
        // Sums every line with the given item code, so several lines sharing a code are checked as
        // one total, with a 1e-6 tolerance.
        void Expect(string name, IEnumerable<TakeoffLine> lines, string code, double expected)
        {
            var actual = lines.Where(l => l.ItemCode == code).Sum(l => l.Quantity);
            var good = Math.Abs(actual - expected) < 1e-6;
            // Failures are accumulated with &=, so one miss fails the whole check while every
            // later case still runs and is reported.
            passed &= good;
            report.AppendLine($"{(good ? "✓" : "✗")} {name}：应 {expected:0.###}，算得 {actual:0.###}（{code}）");
        }
        // A kind with no rule yields the placeholder code, and the check then compares against
        // lines carrying that placeholder.
        string Code(CivilItemRule rule) => rule?.ItemCode ?? "(无规则)";

        // Hand-computed answers for these members: column 0.4×0.5×3 = 0.6 m³ with formwork
        // 2×(0.4+0.5)=1.8 × 3 = 5.4; slab 12×0.12 = 1.44; beam 6×0.3×0.6 = 1.08 with formwork
        // (2×0.6+0.3)×6 = 9.0.
        var column = new CivilMember { Kind = CivilKind.Column, Code = "KZ1", Length = 0.4, Width = 0.5, Height = 3 };
        var slab = new CivilMember { Kind = CivilKind.Slab, Code = "B1", Area = 12, Height = 0.12 };
        var beam = new CivilMember { Kind = CivilKind.Beam, Code = "KL1", Length = 6, Width = 0.3, Height = 0.6 };
        // Only the lines are needed here, so the detail-free Calculate is used.
        var lines = CivilCalculator.Calculate(rules, new[] { column, slab, beam });
        Expect("柱 0.4×0.5×3 混凝土", lines, Code(rules.ConcreteFor(CivilKind.Column)), 0.6);
        Expect("柱模板 周长1.8×高3", lines, Code(rules.FormworkFor(CivilKind.Column)), 5.4);
        Expect("板 12 m²×0.12 混凝土", lines, Code(rules.ConcreteFor(CivilKind.Slab)), 1.44);
        Expect("梁 6×0.3×0.6 混凝土", lines, Code(rules.ConcreteFor(CivilKind.Beam)), 1.08);
        Expect("梁模板 (2×0.6+0.3)×6", lines, Code(rules.FormworkFor(CivilKind.Beam)), 9.0);
        // The door block goes through the block counter, not the member calculator, and should
        // produce a count of 1.
        var door = CivilBlockCounter.Count(rules, new[] { new CivilBlockCounter.BlockRef("M1021-DOOR", "A-门") });
        Expect("门块 1 个", door.Lines, rules.BlockFor("M1021-DOOR", "A-门")?.ItemCode ?? "(无规则)", 1);

        ok = passed;
        // The pass or fail header is put above the per-case report.
        var text = (passed ? "土建自检通过" : "土建自检**未通过**") + Environment.NewLine + report;
        // Writes UTF-8 without a byte-order mark and creates the folder first; a write failure is
        // appended to the returned text but does not change ok.
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "selfcheck.txt"), text, new UTF8Encoding(false));
        }
        catch (Exception ex) { text += "selfcheck.txt 写入失败：" + ex.Message; }
        return text;
    }

    /// <summary>
    /// 图纸提量：选中（或全图）图元 → 构件 + 块 → 清单量 → result.csv / details.csv；
    /// 没规则的图层写建议片段。失败只记日志，不抛给 CAD。
    /// </summary>
    private static void Takeoff(FeatureContext context, string dir, bool scanAll = false)
    {
        // Without an active document the command only logs and returns.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { context.Services.Log("[土建] 没有活动文档"); return; }
        try
        {
            // The folder is created before loading rules so that LoadOrCreate has somewhere to
            // write a new rules.json.
            Directory.CreateDirectory(dir);
            var rules = CivilRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null);
            // A full-drawing scan collects linear entities and block references from model space;
            // otherwise the pre-selection or a prompt supplies the ids.
            var ids = scanAll ? TakeoffShell.CollectModelSpace(doc, TakeoffShell.Collect.LinearAndBlock) : PickSelection(doc);
            if (ids == null || ids.Length == 0) { context.Services.Log("[土建] 未选择图元"); return; }
            if (scanAll) context.Services.Log($"[土建] 全图扫描：{ids.Length} 个候选图元（多段线/圆/块参照）");

            CivilSelectionSource.Result sel;
            // Entities are only read inside this transaction; the resulting members and blocks are
            // plain data used after it ends.
            using (var trans = doc.TransactionManager.StartTransaction())
            {
                sel = CivilSelectionSource.FromSelection(doc.Database, trans, ids, rules);
                trans.Commit();
            }
            // Excluded entities are reported with their layer names so the user can see what the
            // rule library removed.
            if (sel.ExcludedCount > 0)
                context.Services.Log($"[土建] 按规则排除 {sel.ExcludedCount} 个图元（{sel.ExcludedLayers.Count} 个图层：{string.Join("、", sel.ExcludedLayers)}）");
            foreach (var e in sel.ErrorSummary()) context.Services.Log("[土建] " + e);

            // Members are priced with details and blocks are counted separately; only block errors
            // are logged here, because member errors came from ErrorSummary above.
            var calc = CivilCalculator.CalculateWithDetail(rules, sel.Members);
            var blocks = CivilBlockCounter.Count(rules, sel.Blocks);
            foreach (var e in blocks.Errors) context.Services.Log("[土建] " + e);
            var lines = calc.Lines.Concat(blocks.Lines).ToList();

            // Layers with no rule, and layers whose outlines were not closed, are turned into a
            // suggested rule fragment; either a path comes back or an error text is set.
            var suggestion = CivilRuleSuggestions.Write(sel.NoRuleLayers, sel.UnclosedLayers, dir, out var suggestionError);
            if (!string.IsNullOrEmpty(suggestion))
                context.Services.Log("[土建] 有图层没算进去 → 建议规则片段：" + suggestion + "（是构件就填 kind；不是就 CADQTO_TJ_LH 拉黑）");
            else if (!string.IsNullOrEmpty(suggestionError))
                context.Services.Log("[土建] 建议片段写入失败：" + suggestionError);

            // When nothing is priced, no CSV is written, so an earlier result.csv stays unchanged.
            if (lines.Count == 0)
            {
                context.Services.Log($"[土建] 没有识别出可算的构件（共 {ids.Length} 个图元，见上面的原因）");
                return;
            }
            // result.csv holds the merged lines; details.csv holds the member and block details.
            var csv = Path.Combine(dir, "result.csv");
            TakeoffCsv.Write(csv, lines);
            var details = Path.Combine(dir, "details.csv");
            TakeoffDetailCsv.Write(details, "土建", calc.Details.Concat(blocks.Details).ToList());
            context.Services.Log($"[土建] 识别 构件 {sel.Members.Count} 个 / 图块 {sel.Blocks.Count} 个（选中 {ids.Length} 个图元）→ 清单量 {lines.Count} 条；结果：{csv}");
            foreach (var d in blocks.Detail) context.Services.Log("    " + d);
            foreach (var l in lines) context.Services.Log("    " + l);
            if (!string.IsNullOrEmpty(rules.Note)) context.Services.Log("[土建] 规则说明：" + rules.Note);
        }
        catch (Exception ex)
        {
            context.Services.Log("[土建] 算量失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// An existing pick-first selection is used as is; the prompt appears only when nothing is
    /// pre-selected.
    /// </summary>
    private static ObjectId[] PickSelection(Document doc)
    {
        var ed = doc.Editor;
        var prev = ed.SelectImplied();
        if (prev.Status == PromptStatus.OK && prev.Value != null && prev.Value.Count > 0)
            return prev.Value.GetObjectIds();
        return CadPrompt.SelectIds(ed, "要算量的土建图元", null);
    }

    /// <summary>构件表算量：members.csv 不存在时只生成模板。</summary>
    private static void MemberTable(FeatureContext context, string dir)
    {
        // CivilTakeoff.Run does the whole job on the folder; the result path is logged only when
        // lines were produced.
        var result = CivilTakeoff.Run(dir);
        context.Services.Log("[土建] 构件表：" + result.Summary);
        foreach (var e in result.Errors) context.Services.Log("[土建] " + e);
        foreach (var l in result.Lines) context.Services.Log("    " + l);
        if (result.Lines.Count > 0) context.Services.Log("[土建] 结果：" + result.ResultPath);
    }

    private static void ShowRules(FeatureContext context, string dir)
    {
        // The folder is created so LoadOrCreate can write a default rules.json the first time.
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "rules.json");
        var rules = CivilRuleSet.LoadOrCreate(path, null);
        context.Services.Log("[土建] 规则库：" + path);
        context.Services.Log("[土建] 混凝土：" + string.Join("；", rules.Concrete.Select(r => $"{r.Kind}→{r.ItemCode} {r.ItemName} {r.Unit}")));
        context.Services.Log("[土建] 模板：" + string.Join("；", rules.Formwork.Select(r => $"{r.Kind}→{r.ItemCode} {r.ItemName} {r.Unit}")));
        // A layer's thickness is shown only when it is positive.
        context.Services.Log("[土建] 图层：" + string.Join("；", rules.Layers.Select(r => $"{r.Layer}→{r.Kind}" + (r.Thickness > 0 ? $" {r.Thickness}m" : ""))));
        context.Services.Log("[土建] 图块：" + string.Join("；", rules.Blocks.Select(r => $"{r.BlockContains}→{r.ItemCode} {r.ItemName}")));
        context.Services.Log("[土建] 排除图层：" + string.Join("、", rules.ExcludeLayers));
    }

    // ========================================================================
    // 三维构件 API
    // ========================================================================

    private static FeatureApiResult ApiModelCreate(JsonElement args)
    {
        // An empty item list fails before the document is locked or touched.
        var items = JsonItems(args);
        if (items.Count == 0) return FeatureApiResult.Fail("items 不能为空");
        return WithDocument(doc =>
        {
            var db = doc.Database;
            var created = new List<object>();
            var errors = new List<string>();
            var layerDefault = FeatureApiArgs.String(args, "layer", "");
            // All items share one transaction and one write-opened current space; each item's
            // errors are caught inside the loop, so one bad item does not stop the others.
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var space = CivilEntityWriter.CurrentSpace(trans, db);
                foreach (var entry in items)
                {
                    // Declared outside the try so the catch can report the component code, or "?"
                    // when parsing failed.
                    CivilComponent component = null;
                    try
                    {
                        component = CivilComponentJson.FromJson(entry.GetRawText());
                        if (component == null) { errors.Add("构件不是对象"); continue; }
                        // An item's own layer wins over the top-level layer; blank becomes null so
                        // Append falls back to the kind's default layer.
                        var layer = FeatureApiArgs.String(entry, "layer", layerDefault);
                        var result = CivilEntityWriter.Append(trans, db, space, component, string.IsNullOrWhiteSpace(layer) ? null : layer);
                        // Quantities is nullable, so missing values are reported as zero.
                        var q = result.Quantities;
                        created.Add(new Dictionary<string, object>
                        {
                            ["handle"] = result.Handle, ["kind"] = component.Kind, ["code"] = component.Code, ["layer"] = result.Layer,
                            ["volume"] = Round(q?.Volume ?? 0), ["formwork"] = Round(q?.Formwork ?? 0), ["area"] = Round(q?.Area ?? 0),
                            ["solidVolume"] = Round(result.SolidVolume),
                        });
                    }
                    catch (Exception ex) { errors.Add($"{component?.Code ?? "?"}：{ex.GetType().Name} {ex.Message}"); }
                }
                // Committed once after the loop, keeping every item that was appended without an
                // error.
                trans.Commit();
            }
            return FeatureApiResult.Success(new Dictionary<string, object> { ["created"] = created, ["count"] = created.Count, ["errors"] = errors });
        });
    }

    /// <summary>
    /// Filters are case-insensitive substring matches, and a blank filter matches everything; limit
    /// defaults to 200.
    /// </summary>
    private static FeatureApiResult ApiModelList(JsonElement args)
    {
        var kindFilter = FeatureApiArgs.String(args, "kind", "");
        var codeFilter = FeatureApiArgs.String(args, "code", "");
        var layerFilter = FeatureApiArgs.String(args, "layer", "");
        var limit = FeatureApiArgs.Int(args, "limit", 200);
        return WithDocument(doc =>
        {
            var found = new List<object>();
            var errors = new List<string>();
            foreach (var (entity, record) in ScanCivil(doc))
            {
                // The limit is checked before filtering, so a limit of 0 or below returns no
                // items.
                if (found.Count >= limit) break;
                // Rebar records share the XData app id but are not members, so they are left out
                // of the list.
                if (string.Equals(record.Kind, "rebar", StringComparison.OrdinalIgnoreCase)) continue;
                if (!Contains(record.Kind, kindFilter) || !Contains(record.Code, codeFilter) || !Contains(entity.Layer, layerFilter)) continue;
                var component = CivilComponentJson.FromJson(record.Payload);
                // A payload that cannot be parsed is reported by handle and is not counted.
                if (component == null) { errors.Add($"handle {entity.Handle}: XData 载荷解析失败"); continue; }
                // Quantities are recomputed from the stored payload, not measured from the solid
                // in the drawing.
                var q = CivilComponentMath.Compute(component);
                found.Add(new Dictionary<string, object>
                {
                    ["handle"] = entity.Handle.ToString(), ["kind"] = record.Kind, ["code"] = record.Code, ["layer"] = entity.Layer,
                    ["volume"] = Round(q.Volume), ["formwork"] = Round(q.Formwork), ["area"] = Round(q.Area), ["length"] = Round(q.Length),
                    ["component"] = component,
                });
            }
            return FeatureApiResult.Success(new Dictionary<string, object> { ["items"] = found, ["count"] = found.Count, ["errors"] = errors });
        });
    }

    private static FeatureApiResult ApiModelTakeoff(JsonElement args)
    {
        var rules = RulesFrom(args);
        var detail = FeatureApiArgs.Bool(args, "detail", true);
        return WithDocument(doc =>
        {
            var items = new List<CivilModelItem>();
            foreach (var (entity, record) in ScanCivil(doc))
            {
                // As in the list route, rebar is skipped; a payload that fails to parse is dropped
                // without an error entry here.
                if (string.Equals(record.Kind, "rebar", StringComparison.OrdinalIgnoreCase)) continue;
                var component = CivilComponentJson.FromJson(record.Payload);
                if (component != null) items.Add(new CivilModelItem { Component = component, Layer = entity.Layer, Handle = entity.Handle.ToString() });
            }
            // CivilModelTakeoff.Build turns the items into lines, per-kind totals, notes and a
            // skipped list under the chosen rules.
            var result = CivilModelTakeoff.Build(items, rules);
            var data = new Dictionary<string, object>
            {
                ["lines"] = TakeoffApiJson.Lines(result.Lines),
                ["volumeByKind"] = result.VolumeByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["formworkByKind"] = result.FormworkByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["countByKind"] = result.CountByKind,
                ["notes"] = result.Notes, ["skipped"] = result.Skipped,
                ["summary"] = new Dictionary<string, object> { ["members"] = items.Count, ["lines"] = result.Lines.Count },
            };
            if (detail) data["details"] = TakeoffApiJson.Details(result.Details);
            return FeatureApiResult.Success(data);
        });
    }

    /// <summary>当前空间里带 CADQTO_CIVIL 数据的图元（只读）。</summary>
    private static List<(Entity Entity, CivilXDataRecord Record)> ScanCivil(Document doc)
    {
        // Only the current space is scanned, and erased ids are skipped.
        var list = new List<(Entity, CivilXDataRecord)>();
        using var trans = doc.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)trans.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (id.IsErased) continue;
            if (trans.GetObject(id, OpenMode.ForRead) is Entity entity && CivilXData.TryRead(entity, out var record))
                list.Add((entity, record));
        }
        // The transaction is aborted because nothing was changed.
        trans.Abort();
        return list;
    }

    /// <summary>
    /// Null text is treated as empty; for example, filter "bea" matches kind "Beam", and a blank
    /// filter matches everything.
    /// </summary>
    private static bool Contains(string text, string filter)
        => string.IsNullOrWhiteSpace(filter) || (text ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Runs work under a document lock when one can be taken; if LockDocument throws, work still
    /// runs. Exceptions become failed results, and the lock is released in finally.
    /// </summary>
    private static FeatureApiResult WithDocument(Func<Document, FeatureApiResult> work)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return FeatureApiResult.Fail("没有打开的图形");
        DocumentLock documentLock = null;
        try { documentLock = doc.LockDocument(); } catch { }
        try { return work(doc); }
        catch (Exception ex) { return FeatureApiResult.Fail(ex.GetType().Name + ": " + ex.Message); }
        finally { documentLock?.Dispose(); }
    }

    /// <summary>items 数组，或带 kind 的单个构件对象。</summary>
    private static List<JsonElement> JsonItems(JsonElement args)
    {
        var result = new List<JsonElement>();
        JsonElement items = default;
        // An items array wins; otherwise the arguments themselves count as one component when they
        // are an object with a kind property.
        if (FeatureApiArgs.TryGet(args, "items", ref items) && items.ValueKind == JsonValueKind.Array)
            result.AddRange(items.EnumerateArray());
        else if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("kind", out _))
            result.Add(args);
        // Anything else yields an empty list, which the create route rejects.
        return result;
    }

    /// <summary>
    /// All reported numbers go through the shared report rounding.
    /// </summary>
    private static double Round(double value) => Model3DMath.RoundForReport(value);
}
