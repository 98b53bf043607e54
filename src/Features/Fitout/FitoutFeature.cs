/*
 * The fitout (装饰) module: binds the fitout menu to its commands and exposes the fitout takeoff as
 * JSON routes. Drawing takeoff turns closed outlines on rule layers into floor, ceiling, wall and
 * skirting shapes (FitoutSelectionSource → FitoutCalculator) and writes result.csv and
 * details.csv in the data folder. The modelling commands and the model takeoff run the fitout
 * recipes through Model3DRecipeEngine. The calculate route prices shapes given as arguments; the
 * model routes create, list and total the 3D members tagged CADQTO_FITOUT under a document lock.
 * Activate must run before SelfTest, which reads the menu binding.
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

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>装饰算量：图纸提量 + 装饰构件建模；外部 API 按参数算量，不读图纸。</summary>
public sealed class FitoutFeature : IFeatureApi, IFeature, IFeatureSelfTest
{
    /// <summary>
    /// Result of the menu binding made in Activate. It stays null until Activate has run, and
    /// SelfTest treats null as a failure, so SelfTest only passes on an activated instance.
    /// </summary>
    private FeatureMenuBinder.Result _bind;

    // ---------- 命令入口 ----------
    [CadCommand("ZS_XZ")] public static void RunTakeoff(FeatureContext context) => Takeoff(context, DataDir());
    /// <summary>
    /// Same takeoff as ZS_XZ, but the candidates come from a scan of model space for linear
    /// entities and blocks instead of a user selection. Block references are then dropped by
    /// FitoutSelectionSource.FromSelection.
    /// </summary>
    [CadCommand("ZS_QT")] public static void RunTakeoffAll(FeatureContext context) => Takeoff(context, DataDir(), scanAll: true);
    [CadCommand("ZS_GZ")] public static void RunShowRules(FeatureContext context) => ShowRules(context, DataDir());
    [CadCommand("ZS_LH")] public static void RunExcludeLayer(FeatureContext context) => TakeoffShell.ExcludeLayer(context, DataDir(), "装饰");
    /// <summary>
    /// Calls the private two-argument overload further down, which does the actual check in the
    /// data folder.
    /// </summary>
    [CadCommand("ZS_ZJ")] public static void RunSelfCheck(FeatureContext context) => RunSelfCheck(context, DataDir());

    // ---------- 装饰构件（配方引擎） ----------
    [CadCommand("ZS_M_SL")]      public static void RunModelTakeoff(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.Takeoff);
    /// <summary>
    /// Each modelling command only hands its recipe to the shared Model3DRecipeEngine; this class
    /// adds no geometry or quantity logic of its own.
    /// </summary>
    [CadCommand("ZS_M_FLOOR")]   public static void RunFloor(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.FloorFinish);
    [CadCommand("ZS_M_WALLF")]   public static void RunWallFinish(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.WallFinish);
    [CadCommand("ZS_M_CEIL")]    public static void RunCeiling(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.CeilingFinish);
    [CadCommand("ZS_M_SKIRT")]   public static void RunSkirting(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.Skirting);
    [CadCommand("ZS_M_PART")]    public static void RunPartition(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.Partition);
    [CadCommand("ZS_M_DOOR")]    public static void RunDoor(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.Door);
    [CadCommand("ZS_M_WIN")]     public static void RunWindow(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.Window);
    [CadCommand("ZS_M_CURTAIN")] public static void RunCurtainWall(FeatureContext context) => Model3DRecipeEngine.Run(context, FitoutModelRecipes.CurtainWall);

    // ========================================================================
    // 外部 API
    // ========================================================================

    private static readonly FeatureApiOperation[] ApiOps =
    {
        new FeatureApiOperation
        {
            // Route strings must match the case labels in ApiInvoke exactly; renaming one without
            // the other makes the route answer "unknown API".
            Route = "fitout.calculate",
            Title = "装饰算量（轮廓面积/周长 → 清单量）",
            Description = "shapes[] 每项 kind（floor/ceiling/wall/skirting）+ area（m²）/ perimeter（m）：楼地面、天棚按面积；" +
                          "墙面 = 周长 × 规则库墙高；踢脚按周长。纯函数，不读图纸；尺寸不全的进 errors。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{" +
                "\"shapes\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"kind\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"}," +
                "\"area\":{\"type\":\"number\"},\"perimeter\":{\"type\":\"number\"},\"quantity\":{\"type\":\"integer\"}},\"required\":[\"kind\"]}}," +
                "\"rules\":{\"type\":\"object\",\"description\":\"自定义规则库；省略则用内置默认规则\"}," +
                "\"detail\":{\"type\":\"boolean\",\"description\":\"是否返回逐条明细，默认 true\"}}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_ZS_XZ", "CADQTO_ZS_QT" },
        },
        new FeatureApiOperation
        {
            Route = "fitout.rules.default",
            Title = "装饰默认规则库",
            Description = "返回内置默认规则库（图层特征、清单项、墙高、排除图层）。只读。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
            ReadOnly = true,
            ReplacesRoutes = new[] { "CADQTO_ZS_GZ" },
        },
    };

    /// <summary>
    /// The four model routes are kept apart from the two ApiOps routes. SelfTest reports
    /// ApiOps.Length, so its count covers only the calculate and rules routes.
    /// </summary>
    private static readonly FeatureApiOperation[] ModelOps =
    {
        new FeatureApiOperation
        {
            Route = "fitout.model.schema",
            Title = "装饰三维构件规范（8 类）",
            Description = "楼地面/墙面/天棚/踢脚线/隔断/门/窗/幕墙的字段与口径。**建模前先读它**。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
            ReadOnly = true,
        },
        new FeatureApiOperation
        {
            Route = "fitout.model.create",
            Title = "创建装饰三维构件（写图）",
            Description = "按参数生成实体并写 XData（APPID=CADQTO_FITOUT）；items[] 或单个构件对象。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\",\"items\":{\"type\":\"object\"}},\"layer\":{\"type\":\"string\"}}}",
            ReadOnly = false,
        },
        new FeatureApiOperation
        {
            Route = "fitout.model.list",
            Title = "列出图上的装饰三维构件",
            Description = "按 kind / code / layer 过滤（包含匹配）。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"kind\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}}}",
            ReadOnly = true,
        },
        new FeatureApiOperation
        {
            Route = "fitout.model.takeoff",
            Title = "装饰三维构件算量",
            Description = "图上全部装饰构件按规则库 model 段（缺省内置映射）出清单量；默认把工程量记录回写到构件。",
            ArgsSchema = "{\"type\":\"object\",\"properties\":{\"rules\":{\"type\":\"object\"},\"detail\":{\"type\":\"boolean\"},\"writeBack\":{\"type\":\"boolean\"}}}",
            ReadOnly = false,
            ReplacesRoutes = new[] { "CADQTO_ZS_M_SL" },
        },
    };

    /// <summary>
    /// Built once, thread-safely, on first access. ApiOps come first, then ModelOps, so the
    /// published order is calculate, rules.default, then the four model routes.
    /// </summary>
    private static readonly Lazy<FeatureApiOperation[]> AllOps =
        new Lazy<FeatureApiOperation[]>(() => ApiOps.Concat(ModelOps).ToArray(), true);

    public IReadOnlyList<FeatureApiOperation> ApiOperations => AllOps.Value;

    /// <summary>
    /// Single entry point for every route. The args JSON is parsed first, so malformed JSON is
    /// reported like any other failure. Any exception from parsing or a handler becomes a Fail
    /// result carrying the exception type name and message instead of escaping to the caller.
    /// </summary>
    public FeatureApiResult ApiInvoke(string route, string argsJson)
    {
        try
        {
            var args = FeatureApiArgs.Parse(argsJson);
            switch (route)
            {
                case "fitout.calculate": return ApiCalculate(args);
                case "fitout.rules.default":
                    // The default rule set is serialised to JSON and parsed back, so the result
                    // data is a plain JSON-shaped object rather than the FitoutRuleSet instance.
                    return FeatureApiResult.Success(FeatureApiArgs.JsonToObject(FitoutRuleSet.CreateDefault().ToJson()));
                case "fitout.model.schema": return FeatureApiResult.Success(FitoutModelKinds.Describe());
                case "fitout.model.create": return ApiModelCreate(args);
                case "fitout.model.list": return ApiModelList(args);
                case "fitout.model.takeoff": return ApiModelTakeoff(args);
                default: return FeatureApiResult.Fail("未知 API: " + route);
            }
        }
        catch (Exception ex)
        {
            return FeatureApiResult.Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Pure calculation: no document is touched. Bad entries are collected instead of stopping the
    /// call, and the valid shapes are still priced.
    /// </summary>
    private static FeatureApiResult ApiCalculate(JsonElement args)
    {
        var rules = RulesFrom(args);
        var detail = FeatureApiArgs.Bool(args, "detail", true);
        var shapes = new List<FitoutShape>();
        var rejected = new List<string>();
        // The index starts at -1 and is incremented before any check, so rejected entries still
        // count. For shapes [1, {"kind":"x"}] the messages name shapes[0] (not an object) and
        // shapes[1] (unknown kind).
        var i = -1;
        foreach (var s in FeatureApiArgs.Array(args, "shapes"))
        {
            i++;
            if (s.ValueKind != JsonValueKind.Object) { rejected.Add($"shapes[{i}]：不是对象"); continue; }
            var kindText = FeatureApiArgs.String(s, "kind", "");
            // TryParse is case-insensitive and also accepts numeric text such as "7", which yields
            // an undefined enum value; IsDefined rejects that case. An empty or missing kind fails
            // TryParse.
            if (!Enum.TryParse<FitoutKind>(kindText, true, out var kind) || !Enum.IsDefined(typeof(FitoutKind), kind))
            {
                rejected.Add($"shapes[{i}]：未知构件类型「{kindText}」（floor/ceiling/wall/skirting）");
                continue;
            }
            // Missing area or perimeter default to 0 and quantity to 1. Whether a zero dimension
            // is an error is left to FitoutCalculator.
            shapes.Add(new FitoutShape
            {
                Kind = kind,
                Code = FeatureApiArgs.String(s, "code", ""),
                Layer = FeatureApiArgs.String(s, "layer", ""),
                Area = FeatureApiArgs.Double(s, "area", 0),
                Perimeter = FeatureApiArgs.Double(s, "perimeter", 0),
                Quantity = FeatureApiArgs.Int(s, "quantity", 1),
            });
        }
        var res = FitoutCalculator.Calculate(rules, shapes);
        // Argument rejections come before calculator errors in "errors". summary.shapes counts
        // only the accepted shapes, not the array length.
        var data = new Dictionary<string, object>
        {
            ["lines"] = TakeoffApiJson.Lines(res.Lines),
            ["errors"] = rejected.Concat(res.Errors).ToList(),
            ["summary"] = new Dictionary<string, object> { ["shapes"] = shapes.Count, ["lines"] = res.Lines.Count },
        };
        // Details are included unless "detail" is explicitly false.
        if (detail) data["details"] = TakeoffApiJson.Details(res.Details);
        return FeatureApiResult.Success(data);
    }

    /// <summary>
    /// Shared by calculate and model takeoff. A missing or null "rules" gives the built-in
    /// defaults. A string value is taken as JSON text; any other value is passed as its raw JSON.
    /// </summary>
    internal static FitoutRuleSet RulesFrom(JsonElement args)
    {
        JsonElement rules = default;
        if (!FeatureApiArgs.TryGet(args, "rules", ref rules) || rules.ValueKind == JsonValueKind.Null)
            return FitoutRuleSet.CreateDefault();
        return FitoutRuleSet.FromJson(rules.ValueKind == JsonValueKind.String ? rules.GetString() : rules.GetRawText());
    }

    /// <summary>经 ApiInvoke 算一段周长 10 m 的踢脚线：应为 10 m。通过返回 null。</summary>
    private string SelfTestApi()
    {
        // Goes through ApiInvoke rather than ApiCalculate, so argument parsing and dispatch are
        // exercised too. One skirting of perimeter 10 m must yield quantity 10 on the first line.
        var r = ApiInvoke("fitout.calculate", "{\"shapes\":[{\"kind\":\"skirting\",\"perimeter\":10}],\"detail\":false}");
        if (!r.Ok) return "API 调用失败：" + r.Error;
        var lines = FeatureApiArgs.ListOf(r.Data, "lines");
        if (lines.Count == 0) return "API 没有算出踢脚线（周长 10 m）";
        // If the quantity field is missing, TryNumber fails and the check reports a failure with
        // whatever value qty holds.
        if (!FeatureApiArgs.TryNumber(lines[0], "quantity", out var qty) || Math.Abs(qty - 10) > 1e-9)
            return $"API 算错：踢脚线周长 10 m 应为 10（实际 {qty}）";
        return null;
    }

    // ========================================================================
    // 生命周期
    // ========================================================================

    public void Activate(FeatureContext context)
    {
        // The binding is kept for SelfTest. A failed binding is only logged, so activation still
        // completes and reports how many menu items did register.
        _bind = FeatureMenuBinder.Bind(context, MenuData.Entries, GetType().Assembly);
        if (!_bind.Ok) context.Services.Log("[装饰] 菜单绑定异常：" + _bind.Describe());
        context.Services.Log($"[{context.FeatureId}] 已激活（{_bind.Registered} 个菜单项）");
    }

    public string SelfTest()
    {
        if (_bind == null) return "**未通过**：菜单未绑定（自检必须在已激活的实例上跑）";
        if (!_bind.Ok) return "**未通过**：菜单绑定异常 —— " + _bind.Describe();
        var dir = DataDir();
        // Rules come from rules.json in the data folder, so the expected wall quantity follows the
        // wall height currently configured there.
        var rules = FitoutRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null);
        // Only the ok flag is used here; the report text goes to selfcheck.txt, which the failure
        // message points to.
        FitoutSelfCheck(rules, dir, out var ok);
        if (!ok) return "**未通过**：算例不符（详见 selfcheck.txt）";
        var api = SelfTestApi();
        if (api != null) return "**未通过**：" + api;
        // The count printed is ApiOps.Length (2); the model routes are not included.
        return $"通过：地面 20 m² / 墙面 18×墙高 / 踢脚 18 m；API {ApiOps.Length} 条正常";
    }

    /// <summary>rules.json、result.csv、details.csv、模型算量.csv、selfcheck.txt 所在目录。</summary>
    public static string DataDir()
    {
        // A non-blank CADQTO_FITOUT_DIR overrides the default. Blank or whitespace falls back to
        // <AppData>\CadQto\Fitout.
        var env = Environment.GetEnvironmentVariable("CADQTO_FITOUT_DIR");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "Fitout");
    }

    // ========================================================================
    // 装饰自检 / 算量 / 规则
    // ========================================================================

    private static void RunSelfCheck(FeatureContext context, string dir)
    {
        // Returns the report text, the pass flag and the report path as a tuple for the shared
        // shell.
        TakeoffShell.SelfCheck(context, dir, "装饰",
            () => FitoutRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null),
            rules => { bool ok; return (FitoutSelfCheck(rules, dir, out ok), ok, Path.Combine(dir, "selfcheck.txt")); });
    }

    /// <summary>5×4 m 房间：地面 20 m²、墙面 18 m × 墙高、踢脚 18 m，按当前规则库逐条对照写进 selfcheck.txt。</summary>
    private static string FitoutSelfCheck(FitoutRuleSet rules, string dir, out bool ok)
    {
        // One 5×4 m room is fed in as three shapes, each with area 20 and perimeter 18. Expected
        // values are floor 20, wall 18 × WallHeight (54 at a 3 m height) and skirting 18.
        var report = new StringBuilder();
        var passed = true;
        var shapes = new[]
        {
            new FitoutShape { Code = "R1", Kind = FitoutKind.Floor, Area = 20, Perimeter = 18 },
            new FitoutShape { Code = "R1", Kind = FitoutKind.Wall, Area = 20, Perimeter = 18 },
            new FitoutShape { Code = "R1", Kind = FitoutKind.Skirting, Area = 20, Perimeter = 18 },
        };
        var result = FitoutCalculator.Calculate(rules, shapes);
        foreach (var (kind, expected) in new[] { (FitoutKind.Floor, 20.0), (FitoutKind.Wall, 18 * rules.WallHeight), (FitoutKind.Skirting, 18.0) })
        {
            // A kind with no item rule gets the literal "(无规则)", which matches no line. Its actual
            // quantity is then 0, so the check fails unless the expected value is also 0.
            var code = rules.ItemFor(kind)?.ItemCode ?? "(无规则)";
            // Lines are matched by item code and summed. If two kinds map to the same item code,
            // their quantities add together and both checks see the combined total.
            var actual = result.Lines.Where(l => l.ItemCode == code).Sum(l => l.Quantity);
            var good = Math.Abs(actual - expected) < 1e-6;
            passed &= good;
            report.AppendLine($"{(good ? "✓" : "✗")} {kind}：应 {expected:0.###}，算得 {actual:0.###}（{code}）");
        }
        foreach (var e in result.Errors) report.AppendLine("· " + e);
        ok = passed;
        var text = (passed ? "装饰自检通过" : "装饰自检**未通过**") + Environment.NewLine + report;
        // A write failure is appended to the returned text rather than thrown, and ok still
        // reflects only the calculation.
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "selfcheck.txt"), text, new UTF8Encoding(false));
        }
        catch (Exception ex) { text += "selfcheck.txt 写入失败：" + ex.Message; }
        return text;
    }

    /// <summary>
    /// Order of steps: load rules, collect ids, read shapes in a transaction, calculate, then write
    /// result.csv and details.csv. Every failure is logged, never thrown to the command.
    /// </summary>
    private static void Takeoff(FeatureContext context, string dir, bool scanAll = false)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { context.Services.Log("[装饰] 没有活动文档"); return; }
        try
        {
            Directory.CreateDirectory(dir);
            var rules = FitoutRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null);
            var ids = scanAll ? TakeoffShell.CollectModelSpace(doc, TakeoffShell.Collect.LinearAndBlock) : PickSelection(doc);
            // Covers both an empty model-space scan and a selection that returned nothing.
            if (ids == null || ids.Length == 0) { context.Services.Log("[装饰] 未选择图元"); return; }
            if (scanAll) context.Services.Log($"[装饰] 全图扫描：{ids.Length} 个候选图元");

            FitoutSelectionSource.Result sel;
            // The transaction is used only for reading. The shapes hold copied numbers and
            // strings, so they stay usable after the commit.
            using (var trans = doc.TransactionManager.StartTransaction())
            {
                sel = FitoutSelectionSource.FromSelection(doc.Database, trans, ids, rules);
                trans.Commit();
            }
            if (sel.ExcludedCount > 0)
                context.Services.Log($"[装饰] 按规则排除 {sel.ExcludedCount} 个图元（{string.Join("、", sel.ExcludedLayers)}）");
            // Errors are summarised with the default limit of 20 details. The list always starts
            // with the units description that FromSelection adds.
            foreach (var e in sel.ErrorSummary()) context.Services.Log("[装饰] " + e);

            var r = FitoutCalculator.Calculate(rules, sel.Shapes);
            foreach (var e in r.Errors) context.Services.Log("[装饰] " + e);
            // Nothing is written when no lines come out, so any earlier result.csv and details.csv
            // are left as they were.
            if (r.Lines.Count == 0)
            {
                context.Services.Log($"[装饰] 没有识别出可算的轮廓（共 {ids.Length} 个图元，见上面的原因）");
                return;
            }
            var csv = Path.Combine(dir, "result.csv");
            TakeoffCsv.Write(csv, r.Lines);
            var details = Path.Combine(dir, "details.csv");
            TakeoffDetailCsv.Write(details, "装饰", r.Details);
            context.Services.Log($"[装饰] 识别 轮廓 {sel.Shapes.Count} 个（选中 {ids.Length} 个图元）→ 清单量 {r.Lines.Count} 条；结果：{csv}");
            foreach (var l in r.Lines) context.Services.Log("    " + l);
            // The wall quantity is perimeter × wall height with no deduction for openings, which
            // the log states explicitly.
            context.Services.Log($"[装饰] 墙面按 周长 × 墙高 {rules.WallHeight:0.###} m 计（rules.json 的 wallHeight）；门窗洞口未扣。");
            if (!string.IsNullOrEmpty(rules.Note)) context.Services.Log("[装饰] 规则说明：" + rules.Note);
        }
        catch (Exception ex)
        {
            context.Services.Log("[装饰] 算量失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// An existing pickfirst selection is used when it is non-empty; otherwise the user is
    /// prompted.
    /// </summary>
    private static ObjectId[] PickSelection(Document doc)
    {
        var ed = doc.Editor;
        var prev = ed.SelectImplied();
        if (prev.Status == PromptStatus.OK && prev.Value != null && prev.Value.Count > 0)
            return prev.Value.GetObjectIds();
        return CadPrompt.SelectIds(ed, "要算量的装饰轮廓", null);
    }

    private static void ShowRules(FeatureContext context, string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "rules.json");
        var rules = FitoutRuleSet.LoadOrCreate(path, null);
        context.Services.Log("[装饰] 规则库：" + path);
        // Each layer rule is shown as its layer pattern → kind, plus its own bill item when it has
        // one.
        context.Services.Log("[装饰] 图层：" + string.Join("；", rules.Layers.Select(r => $"{r.LayerContains}→{r.Kind}" + (r.HasOwnItem ? $"（{r.ItemCode} {r.ItemName}）" : ""))));
        context.Services.Log("[装饰] 清单项：" + string.Join("；", rules.Items.Select(r => $"{r.Kind}→{r.ItemCode} {r.ItemName} {r.Unit}")));
        context.Services.Log($"[装饰] 墙高 {rules.WallHeight:0.###} m；排除图层：{string.Join("、", rules.ExcludeLayers)}");
    }

    // ========================================================================
    // 三维构件 API
    // ========================================================================

    private static FeatureApiResult ApiModelCreate(JsonElement args)
    {
        // Empty input fails before the document is locked or opened.
        var items = JsonItems(args);
        if (items.Count == 0) return FeatureApiResult.Fail("items 不能为空");
        return WithDocument(doc =>
        {
            var db = doc.Database;
            var created = new List<object>();
            var errors = new List<string>();
            var warnings = new List<string>();
            var layerDefault = FeatureApiArgs.String(args, "layer", "");
            // One transaction covers every item. A failing item is recorded and skipped, and the
            // transaction is still committed, so the items that succeeded are kept even when
            // others fail.
            using (var trans = db.TransactionManager.StartTransaction())
            {
                // Members go into the current space (model or paper), not always into model space.
                var space = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var entry in items)
                {
                    // Declared outside the try so the catch can name the member's code when it is
                    // known, or "?" otherwise.
                    Model3DComponent component = null;
                    try
                    {
                        component = Model3DJson.FromJson(entry.GetRawText());
                        if (component == null) { errors.Add("构件不是对象"); continue; }
                        var spec = FitoutModelKinds.Find(component.Kind);
                        if (spec == null) { errors.Add($"{component.Kind}：不是装饰三维构件类型"); continue; }
                        var validError = Model3DMath.Validate(component, spec);
                        if (validError != null) { errors.Add($"{component.Code}：{validError}"); continue; }
                        // A per-item "layer" overrides the top-level one. A blank result passes
                        // null, leaving the choice of layer to Model3DWriter.
                        var layer = FeatureApiArgs.String(entry, "layer", layerDefault);
                        var result = Model3DWriter.Append(trans, db, space, component, spec, FitoutModelKinds.AppId,
                            string.IsNullOrWhiteSpace(layer) ? null : layer);
                        foreach (var w in result.Warnings) warnings.Add(component.Code + "：" + w);
                        var q = result.Quantities;
                        created.Add(new Dictionary<string, object>
                        {
                            ["handle"] = result.Handle, ["kind"] = component.Kind, ["code"] = component.Code, ["layer"] = result.Layer,
                            ["volume"] = Round(q.Volume), ["area"] = Round(q.Area), ["length"] = Round(q.Length), ["count"] = q.Count,
                        });
                    }
                    catch (Exception ex) { errors.Add($"{component?.Code ?? "?"}：{ex.GetType().Name} {ex.Message}"); }
                }
                trans.Commit();
            }
            return FeatureApiResult.Success(new Dictionary<string, object>
            {
                ["created"] = created, ["count"] = created.Count, ["errors"] = errors, ["warnings"] = warnings,
            });
        });
    }

    /// <summary>
    /// Substring filters are applied to every scanned member, and at most "limit" matches (default
    /// 200) are returned.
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
            foreach (var item in Model3DCommandHelpers.Scan(doc, FitoutModelKinds.AppId, errors))
            {
                // The limit is checked before filtering, so the loop stops as soon as enough
                // matches are collected. A limit of 0 or less returns no items.
                if (found.Count >= limit) break;
                var c = item.Component;
                if (!Contains(c.Kind, kindFilter) || !Contains(c.Code, codeFilter) || !Contains(item.Layer, layerFilter)) continue;
                var spec = FitoutModelKinds.Find(c.Kind);
                // A member whose kind has no spec is still listed, with zero quantities instead of
                // an error.
                var q = spec == null ? new Model3DQuantities() : Model3DMath.Compute(c, spec);
                found.Add(new Dictionary<string, object>
                {
                    ["handle"] = item.Handle, ["kind"] = c.Kind, ["code"] = c.Code, ["layer"] = item.Layer,
                    ["volume"] = Round(q.Volume), ["area"] = Round(q.Area), ["length"] = Round(q.Length), ["count"] = q.Count, ["component"] = c,
                });
            }
            return FeatureApiResult.Success(new Dictionary<string, object> { ["items"] = found, ["count"] = found.Count, ["errors"] = errors });
        });
    }

    /// <summary>
    /// Rules are parsed before the document lock is taken. rules.ModelItemFor supplies the item
    /// mapping for each member.
    /// </summary>
    private static FeatureApiResult ApiModelTakeoff(JsonElement args)
    {
        var rules = RulesFrom(args);
        var detail = FeatureApiArgs.Bool(args, "detail", true);
        var writeBack = FeatureApiArgs.Bool(args, "writeBack", true);
        return WithDocument(doc =>
        {
            var errors = new List<string>();
            var items = Model3DCommandHelpers.Scan(doc, FitoutModelKinds.AppId, errors);
            var result = Model3DTakeoff.Build(items, FitoutModelKinds.Specs, rules.ModelItemFor);
            // Quantity records are written back only when writeBack is on (the default) and at
            // least one line was produced. The number written is reported in the summary.
            var writtenBack = writeBack && result.Lines.Count > 0
                ? Model3DCommandHelpers.WriteBackQuantityRecords(doc, result.Details) : 0;
            var data = new Dictionary<string, object>
            {
                ["lines"] = TakeoffApiJson.Lines(result.Lines),
                ["areaByKind"] = result.AreaByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["lengthByKind"] = result.LengthByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["countByKind"] = result.CountByKind, ["unmatched"] = result.Unmatched, ["errors"] = errors,
                ["summary"] = new Dictionary<string, object> { ["members"] = items.Count, ["lines"] = result.Lines.Count, ["writtenBack"] = writtenBack },
            };
            if (detail) data["details"] = TakeoffApiJson.Details(result.Details);
            return FeatureApiResult.Success(data);
        });
    }

    /// <summary>
    /// An empty or whitespace filter matches everything; otherwise the match is a case-insensitive
    /// substring test, and null text is treated as "".
    /// </summary>
    private static bool Contains(string text, string filter)
        => string.IsNullOrWhiteSpace(filter) || (text ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Runs work with the active document locked. The lock is released in finally even when work
    /// throws, and exceptions become a Fail result.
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

    /// <summary>
    /// Takes the "items" array when present. Otherwise the args object itself counts as a single
    /// member if it has "kind". If neither applies, the list is empty and create fails.
    /// </summary>
    private static List<JsonElement> JsonItems(JsonElement args)
    {
        var result = new List<JsonElement>();
        JsonElement items = default;
        if (FeatureApiArgs.TryGet(args, "items", ref items) && items.ValueKind == JsonValueKind.Array)
            result.AddRange(items.EnumerateArray());
        else if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("kind", out _))
            result.Add(args);
        return result;
    }

    /// <summary>
    /// All reported volumes, areas and lengths go through the same rounding as the 3D model code.
    /// </summary>
    private static double Round(double value) => Model3DMath.RoundForReport(value);
}
