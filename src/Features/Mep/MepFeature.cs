/*
 * Provides the installation (MEP) feature: Activate binds its menus and registers two text-mask
 * commands, the CadCommand methods hand each command to helper classes, and ApiInvoke sends JSON
 * calls to handlers by route name. Pipe and block takeoff runs from a selection or JSON input,
 * through a MepRuleSet, into MepCalculator; the resulting lines go to CSV files in the data folder
 * or into a JSON payload. The mep.model.* handlers write, list and total 3D components tagged with
 * CADQTO_MEP XData. The mep.system.* handlers build a topology and a 45° oblique schematic from
 * those same components, and the gap handlers find and bridge broken curve ends. Most handlers
 * that touch the drawing run inside WithDocument, while the gap handlers collect their curves
 * through PrepareGapScan. SelfTest depends on the menu binding that Activate stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;
using IoPath = System.IO.Path;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// 安装算量（MEP）：按规则库把管道（延长米）与设备块（台）汇总成清单量。
/// </summary>
public sealed class MepFeature : IFeature, IFeatureApi, IFeatureSelfTest
{
    /// <summary>
    /// Null until Activate runs. SelfTest reads it to tell an instance that was never activated
    /// from one whose menu binding failed.
    /// </summary>
    private FeatureMenuBinder.Result? _bind;

    private const string RouteGapExtend = "CADQTO_GKBC";

    /// <summary>
    /// The data folder is resolved once here and captured by the self-check command, so a later
    /// change to CADQTO_MEP_DIR does not reach that command. The CadCommand methods call DataDir on
    /// every run instead.
    /// </summary>
    public void Activate(FeatureContext context)
    {
        // Activate binds the menus and registers the two text-mask commands that have no
        // CadCommand attribute.
        var dir = DataDir();
        // Binding uses the shared MenuData entries and this assembly. The result is kept in _bind
        // both for SelfTest and for the item count logged at the end of Activate.
        _bind = FeatureMenuBinder.Bind(context, MenuData.Entries, typeof(MepFeature).Assembly);
        // A binding failure is only logged; activation continues, and SelfTest reports it later.
        if (!_bind.Ok)
            context.Services.Log("[安装] 菜单绑定异常：" + _bind.Describe());

        // This all-text variant passes true to TextMaskCommand.Run, whereas the AZ_WZZZ command
        // below passes false; what the flag selects is decided inside TextMaskCommand.
        context.Command("CADQTO_AZ_WZZZ_ALL", "CADQTO_AZ_WZZZ_ALL", () => TextMaskCommand.Run(context, true));
        // Uses the dir captured above rather than calling DataDir again when the command runs.
        context.Command("CADQTO_AZ_WZZZ_ZJ", "CADQTO_AZ_WZZZ_ZJ", () => RunTextMaskSelfCheck(context, dir));

        // _bind is non-null here because it was assigned above, even when binding reported a
        // problem.
        context.Services.Log($"[{context.FeatureId}] 已激活（{_bind.Registered} 个菜单项）");
    }

    // ---------- Feature API ----------

    [CadCommand("AZ_XZ")]
    public static void RunTakeoff(FeatureContext context) => Takeoff(context, DataDir());

    /// <summary>
    /// Runs the same takeoff as AZ_XZ but with scanAll set, so the whole model space is collected
    /// instead of a user selection.
    /// </summary>
    [CadCommand("AZ_QT")]
    public static void RunTakeoffAll(FeatureContext context) => Takeoff(context, DataDir(), true);

    /// <summary>
    /// Passes false to the shared text-mask runner; the CADQTO_AZ_WZZZ_ALL command registered in
    /// Activate passes true.
    /// </summary>
    [CadCommand("AZ_WZZZ")]
    public static void RunTextMask(FeatureContext context) => TextMaskCommand.Run(context, false);

    [CadCommand("AZ_SMZDK")]
    public static void RunTextMaskScan(FeatureContext context) => TextMaskCommand.Scan(context);

    [CadCommand("AZ_QCMZ")]
    public static void RunTextMaskClear(FeatureContext context) => TextMaskCommand.Clear(context);

    /// <summary>
    /// Unlike most commands here, this runner takes no FeatureContext and so cannot write to the
    /// feature log.
    /// </summary>
    [CadCommand("GKBC")]
    public static void RunGapExtend(FeatureContext context) => GapExtendCommand.Run();

    /// <summary>
    /// Shows the rule file from the current data folder, creating that folder first if it does not
    /// exist.
    /// </summary>
    [CadCommand("AZ_GZ")]
    public static void RunShowRules(FeatureContext context) => ShowRules(context, DataDir());

    /// <summary>
    /// Layer exclusions are added to the store kept by TakeoffExcludeStore under the data folder,
    /// not to rules.json.
    /// </summary>
    [CadCommand("AZ_LH")]
    public static void RunExcludeLayer(FeatureContext context) => ExcludeLayer(context, DataDir());

    /// <summary>
    /// Resolves to the private two-argument overload RunSelfCheck(context, dir), not to itself,
    /// because the argument count differs.
    /// </summary>
    [CadCommand("AZ_ZJ")]
    public static void RunSelfCheck(FeatureContext context) => RunSelfCheck(context, DataDir());

    // ---------- 安装三维 ----------

    [CadCommand("AZ_M_PIPE")]
    public static void RunPipe(FeatureContext context) => MepModelingCommands.Pipe(context);

    [CadCommand("AZ_M_DUCT")]
    public static void RunDuct(FeatureContext context) => MepModelingCommands.Duct(context);

    [CadCommand("AZ_M_TRAY")]
    public static void RunCableTray(FeatureContext context) => MepModelingCommands.CableTray(context);

    [CadCommand("AZ_M_CABLE")]
    public static void RunCable(FeatureContext context) => MepModelingCommands.Cable(context);

    [CadCommand("AZ_M_EQUIP")]
    public static void RunEquipment(FeatureContext context) => MepModelingCommands.Equipment(context);

    [CadCommand("AZ_M_VALVE")]
    public static void RunValve(FeatureContext context) => MepModelingCommands.Valve(context);

    [CadCommand("AZ_M_FIXTURE")]
    public static void RunSanitaryFixture(FeatureContext context) => MepModelingCommands.SanitaryFixture(context);

    [CadCommand("AZ_M_SUPPORT")]
    public static void RunSupport(FeatureContext context) => MepModelingCommands.Support(context);

    [CadCommand("PLG")]
    public static void RunStandpipeGenerate(FeatureContext context) => StandpipeGenerateCommand.Run();

    /// <summary>
    /// The command-line model takeoff goes through MepModelingCommands, while the API route
    /// mep.model.takeoff builds its result in ApiModelTakeoff below.
    /// </summary>
    [CadCommand("AZ_M_SL")]
    public static void RunModelTakeoff(FeatureContext context) => MepModelingCommands.Takeoff(context);

    // ---------- 系统 / 拓扑 / 系统图 ----------

    [CadCommand("AZ_M_SYS")]
    public static void RunSystemDetect(FeatureContext context) => MepSystemCommands.Detect(context);

    /// <summary>
    /// The system commands delegate to MepSystemCommands. The API equivalents in this class rebuild
    /// the topology from freshly scanned components on each call.
    /// </summary>
    [CadCommand("AZ_M_TOPO")]
    public static void RunSystemTopology(FeatureContext context) => MepSystemCommands.Topology(context);

    [CadCommand("AZ_M_SCH")]
    public static void RunSystemSchematic(FeatureContext context) => MepSystemCommands.Schematic(context);

    [CadCommand("AZ_M_CHK")]
    public static void RunSystemCheck(FeatureContext context) => MepSystemCommands.Check(context);

    [CadCommand("AZ_M_LOOP")]
    public static void RunSystemLoop(FeatureContext context) => MepSystemCommands.Loop(context);

    [CadCommand("AZ_M_SYSDEF")]
    public static void RunDefineSystems(FeatureContext context) => MepSystemCommands.DefineSystems(context);

    [CadCommand("AZ_M_HLCLR")]
    public static void RunClearHighlight(FeatureContext context) => MepSystemCommands.ClearHighlight(context);

    /// <summary>
    /// Returns the combined list from AllOps: the two calculate and rules operations, then four
    /// model, four system and two gap operations, twelve in all.
    /// </summary>
    public IReadOnlyList<FeatureApiOperation> ApiOperations => AllOps.Value;

    /// <summary>
    /// These two routes are the ones ApiInvoke matches exactly in its switch. ApiCalculate reads
    /// the arguments itself and applies its own defaults, such as quantity 1 and detail true.
    /// </summary>
    private static readonly FeatureApiOperation[] ApiOps =
    [
        new()
        {
            // Routes in this array are compared with a case-sensitive switch, so a differently
            // cased route reaches neither handler.
            Route = "mep.calculate",
            Title = "安装算量（管道/设备参数 → 清单量）",
            Description = """
                          管道按延长米、设备按台汇总成清单量。纯函数，不读图纸。
                          pipes[].spec 是**匹配键**（一般就是图层名，如「给水-DN100」），按规则库的 layerContains 最长匹配；
                          blocks[].name 是块名，blocks[].layer 可选（同名校不同专业图层挂不同清单项）。
                          认不出规则的管道/块不会静默丢掉，会进 unmatched 列表。
                          """,
            ArgsSchema = """{"type":"object","properties":{"pipes":{"type":"array","items":{"type":"object","properties":{"spec":{"type":"string"},"length":{"type":"number"},"quantity":{"type":"integer"},"code":{"type":"string"}},"required":["spec","length"]}},"blocks":{"type":"array","items":{"type":"object","properties":{"name":{"type":"string"},"layer":{"type":"string"}},"required":["name"]}},"rules":{"type":"object","description":"自定义规则库；省略则用内置默认规则"},"detail":{"type":"boolean","description":"是否返回逐段明细，默认 true"}}}""",
            ReadOnly = true,
            ReplacesRoutes = ["CADQTO_AZ_XZ", "CADQTO_AZ_QT"],
        },
        new()
        {
            Route = "mep.rules.default",
            Title = "安装默认规则库",
            Description = "返回内置默认规则库（管道/设备清单项、匹配关键字、排除图层）。只读。",
            ArgsSchema = """{"type":"object","properties":{}}""",
            ReadOnly = true,
            ReplacesRoutes = ["CADQTO_AZ_GZ"],
        },
    ];

    /// <summary>
    /// Lazy so that the ModelOps, SystemOps and GapOps arrays, declared after this field, have been
    /// initialised before they are concatenated.
    /// </summary>
    private static readonly System.Lazy<FeatureApiOperation[]> AllOps = new(() => [.. ApiOps, .. ModelOps, .. SystemOps, .. GapOps]);

    // ---------- 断口补长（mep.gap.*；旧名 bim.gap.* 仍可调）----------

    private static readonly FeatureApiOperation[] GapOps =
    [
        new()
        {
            // The old bim.gap.* names in the description still work because both ApiInvoke and
            // InvokeGapApi test for them alongside mep.gap.*.
            Route = "mep.gap.detect",
            Title = "断口检测（只读）",
            Description = """
                          检测管线断口：端点距 ≤ tolerance 且两切线夹角 < 15°、且两管呈相向形态（被截断的样子）。只读，不改图纸。
                          handles 省略 ⇒ 扫整个模型空间的曲线（受 limit 限制，默认 5000）。
                          返回每个断口的两端坐标与缺口长度；`totalGap` 是补长总量（图纸单位）。
                          容差默认 550（对标广联达连续线误差值），图纸单位是 mm 时即 0.55 m。
                          （旧路由名 `bim.gap.detect` 仍可用。）
                          """,
            ArgsSchema = """{"type":"object","properties":{"handles":{"type":"array","items":{"type":"string"},"description":"只看这些曲线；省略则全图"},"tolerance":{"type":"number","description":"断口容差（图纸单位），默认 550"},"limit":{"type":"integer","description":"最多扫描曲线数，默认 5000"}}}""",
            ReadOnly = true,
        },
        new()
        {
            Route = "mep.gap.fill",
            Title = "断口补线（写图纸）",
            Description = """
                          检测断口并**生成补接线**：图层 CADQTO-GapBridge（青色），XData CADQTO_SOURCE=GapExtend；原图元不改，补线可被后续「构件赋值 → 一键汇总」计入补长。
                          先想看清会补哪些？传 `dryRun:true`（只返回清单，不落笔）。
                          ★ 有副作用：会在当前图纸新增图元。重复调用不会重复补（补完再检测即为 0 个断口）。
                          （旧路由名 `bim.gap.fill` 仍可用。）
                          """,
            ArgsSchema = """{"type":"object","properties":{"handles":{"type":"array","items":{"type":"string"},"description":"只看这些曲线；省略则全图"},"tolerance":{"type":"number","description":"断口容差（图纸单位），默认 550"},"limit":{"type":"integer","description":"最多扫描曲线数，默认 5000"},"dryRun":{"type":"boolean","description":"true = 只返回将补的清单，不写图纸"}}}""",
            ReadOnly = false,
            ReplacesRoutes = ["CADQTO_GKBC"],
        },
    ];

    /// <summary>
    /// These routes reach InvokeModelApi through the mep.model. prefix. Defaults mentioned in the
    /// descriptions, such as limit 200, are applied in ApiModelList rather than here.
    /// </summary>
    private static readonly FeatureApiOperation[] ModelOps =
    [
        new()
        {
            Route = "mep.model.schema",
            Title = "安装三维构件规范（8 类）",
            Description = """
                          返回安装三维构件的完整规范：pipe（管道）/ duct（风管）/ cable_tray（桥架）/ cable（线缆）/
                          equipment（设备）/ valve（阀门）/ sanitary_fixture（卫生器具）/ support（支吊架）。
                          字段全部英文全称，几何单位由 unit 决定（默认 mm），返回的量恒为 SI。**建模前先读它**。
                          """,
            ArgsSchema = """{"type":"object","properties":{}}""",
            ReadOnly = true,
        },
        new()
        {
            Route = "mep.model.create",
            Title = "创建安装三维构件（写图）",
            Description = """
                          按参数生成三维实体并写 XData（APPID=CADQTO_MEP）。
                          轴线族（pipe/duct/cable_tray/cable）用 start_point/end_point，**z 是中心标高**；
                          管道给 diameter + wall_thickness（空心管）；风管给 width/height（清单按 m² 展开面积）。
                          设备类（Count 族）用 origin_x/origin_y/base_elevation + width/length/height。
                          **会修改当前图形**。批量：items 数组；失败逐条返回，不影响其它构件。
                          """,
            ArgsSchema = """{"type":"object","properties":{"items":{"type":"array","items":{"type":"object"}},"layer":{"type":"string","description":"统一图层；省略则按类型放 安装-管道/安装-风管…"}},"required":["items"]}""",
            ReadOnly = false,
        },
        new()
        {
            Route = "mep.model.list",
            Title = "列出图中的安装三维构件（只读）",
            Description = """
                          扫描模型空间，按 XData 找出所有安装三维构件并返回参数与量（长 m / 面积 m² / 体积 m³）。
                          kind/code 为包含匹配过滤；limit 默认 200。只读，不改图。
                          """,
            ArgsSchema = """{"type":"object","properties":{"kind":{"type":"string"},"code":{"type":"string"},"layer":{"type":"string"},"limit":{"type":"integer"}},"required":[]}""",
            ReadOnly = true,
        },
        new()
        {
            Route = "mep.model.takeoff",
            Title = "安装三维模型算量（只读）",
            Description = """
                          把图中所有安装三维构件汇总成清单量（复用安装规则库的 model 段）。
                          管道按 m（规格 DN 决定挂哪条清单项）、风管按 m² 展开面积、桥架/线缆按 m、设备/阀门按台/个。
                          只做汇总，**不做构件间扣减**（管道扣阀门长度等依赖定额，没有对照就是猜）。只读。
                          """,
            ArgsSchema = """{"type":"object","properties":{"rules":{"type":"object","description":"自定义规则库；省略用内置"},"detail":{"type":"boolean"}},"required":[]}""",
            ReadOnly = true,
        },
    ];

    /// <summary>
    /// These routes reach InvokeSystemApi through the mep.system. prefix. The defaults named in
    /// these texts, maxEdges 500 and text_height 250, are the ones read in ApiSystemTopology and
    /// ApiSystemSchematic.
    /// </summary>
    private static readonly FeatureApiOperation[] SystemOps =
    [
        new()
        {
            Route = "mep.system.schema",
            Title = "安装系统图规范（系统划分 + 拓扑 + 出图规则）",
            Description = """
                          返回系统代号表（给水 J / 排水 W / 雨水 Y / 消火栓 XH / 喷淋 ZP / 采暖 N / 通风 P / 空调 K /
                          动力 DL / 照明 ZM / 弱电 RD / 燃气 RQ）、判定顺序（构件 system 属性 → 图层/规格关键词）、
                          拓扑口径（端点容差 50mm 合并、折线拆边但编号不变、主干按管径 70%）与系统图投影规则（45° 斜轴测）。
                          """,
            ArgsSchema = """{"type":"object","properties":{}}""",
            ReadOnly = true,
        },
        new()
        {
            Route = "mep.system.detect",
            Title = "识别管线与配件所属系统（只读）",
            Description = """
                          扫描图中安装三维构件，按 system 属性（优先）→ 图层/规格/编号关键词判定系统。
                          返回每个系统的管段数、配件数、总长与规格清单；**判定不出的如实列在 unrecognized**（不猜）。
                          """,
            ArgsSchema = """{"type":"object","properties":{}}""",
            ReadOnly = true,
        },
        new()
        {
            Route = "mep.system.topology",
            Title = "生成管线拓扑（只读）",
            Description = """
                          把管段按端点（容差 50mm）合并成节点，折线拆成多条边（构件编号不变），
                          阀门/设备/洁具挂到最近节点；输出节点、边（含主干/立管/层级）、配件与质量提示。
                          maxEdges 默认 500；超过部分只统计不返回明细。
                          """,
            ArgsSchema = """{"type":"object","properties":{"tolerance":{"type":"number","description":"端点合并容差（mm），默认 50"},"maxEdges":{"type":"integer"}},"required":[]}""",
            ReadOnly = true,
        },
        new()
        {
            Route = "mep.system.schematic",
            Title = "生成安装系统图（45° 斜轴测，可只算不画）",
            Description = """
                          按系统分块生成 45° 正面斜轴测系统图：投影 x'=x+y·cos45、y'=z+y·cos45，
                          标注管径/规格、立管编号（L1…）与系统标题。draw=false 只返回图元计划（用于预览/校验）。
                          **draw=true 会写图**：system 里的每个系统一个图层（安装-系统图-给水…）。
                          """,
            ArgsSchema = """{"type":"object","properties":{"base_x":{"type":"number"},"base_y":{"type":"number"},"text_height":{"type":"number","description":"注记字高 mm，默认 250"},"gap":{"type":"number","description":"系统之间横向间距 mm"},"draw":{"type":"boolean"}},"required":[]}""",
            ReadOnly = false,
        },
    ];

    /// <summary>
    /// Exact routes are matched first, then prefixes; any exception from parsing or a handler
    /// becomes a failed result instead of propagating to the caller.
    /// </summary>
    public FeatureApiResult ApiInvoke(string route, string argsJson)
    {
        try
        {
            // The parsed element is passed on to each handler that takes arguments; each handler
            // reads its own keys and supplies its own defaults.
            var args = FeatureApiArgs.Parse(argsJson);
            // The exact matches are case-sensitive, while the prefix tests below ignore case. The
            // model and system handlers then switch case-sensitively again, so among the prefixed
            // routes only the gap routes accept any letter case.
            switch (route)
            {
                case "mep.calculate":
                    return ApiCalculate(args);
                case "mep.rules.default":
                    // The default rules go through ToJson and then JsonToObject, so the payload
                    // carries the rule set's JSON form rather than the MepRuleSet object.
                    return FeatureApiResult.Success(FeatureApiArgs.JsonToObject(MepRuleSet.CreateDefault().ToJson()));
            }

            if (route.StartsWith("mep.model.", StringComparison.OrdinalIgnoreCase))
                return InvokeModelApi(route, args);

            if (route.StartsWith("mep.system.", StringComparison.OrdinalIgnoreCase))
                return InvokeSystemApi(route, args);

            // Both prefix families lead to the same handler, which maps each bim.gap name onto the
            // same operation as its mep.gap counterpart.
            if (route.StartsWith("mep.gap.", StringComparison.OrdinalIgnoreCase) ||
                route.StartsWith("bim.gap.", StringComparison.OrdinalIgnoreCase))
                return InvokeGapApi(route, args);

            // Routes that match no exact name and no prefix end here, carrying the route text in
            // the message.
            return FeatureApiResult.Fail($"未知 API: {route}");
        }
        catch (Exception ex)
        {
            // Only the exception type name and message are returned; the stack trace is not part
            // of the result.
            return FeatureApiResult.Fail($"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds the pipe and block inputs from JSON, collecting per-entry problems instead of
    /// failing, then runs the calculator; input errors come first in errors, followed by calculator
    /// errors.
    /// </summary>
    private static FeatureApiResult ApiCalculate(System.Text.Json.JsonElement args)
    {
        // If reading the rules throws, ApiInvoke turns that into a failed result before any pipe
        // or block has been examined.
        var rules = RulesFrom(args);
        // Details are included when detail is absent; a caller must send false to leave them out.
        var detail = FeatureApiArgs.Bool(args, "detail", true);

        var pipes = new List<MepPipe>();
        var blocks = new List<MepBlockRef>();
        var inputErrors = new List<string>();
        // The indices start at -1 and are incremented first, so messages use the zero-based
        // position even for skipped entries.
        var pipeIndex = -1;
        var blockIndex = -1;
        // Each pipe entry is checked on its own. A bad entry adds an error and is skipped, while
        // the other entries are still calculated.
        foreach (var p in FeatureApiArgs.Array(args, "pipes"))
        {
            pipeIndex++;
            if (p.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                inputErrors.Add($"pipes[{pipeIndex}]：不是对象");
                continue;
            }
            // A missing length reads as 0 and so fails the length check, whereas a missing
            // quantity reads as 1. For example, {"spec":"A","length":10} becomes one pipe of
            // length 10 with quantity 1.
            var spec = FeatureApiArgs.String(p, "spec", "");
            var len = FeatureApiArgs.Double(p, "length", 0);
            var qty = FeatureApiArgs.Int(p, "quantity", 1);
            // Only the first problem with an entry is reported, in the order spec, length,
            // quantity; an entry with a problem is left out of the calculation.
            if (string.IsNullOrWhiteSpace(spec))
                inputErrors.Add($"pipes[{pipeIndex}]：缺少 spec（匹配键，一般填图层名）");
            else if (len <= 0)
                inputErrors.Add($"pipes[{pipeIndex}]（{spec}）：length 必须 > 0");
            else if (qty <= 0)
                inputErrors.Add($"pipes[{pipeIndex}]（{spec}）：quantity 必须 > 0");
            else
                pipes.Add(new MepPipe
                {
                    Spec = spec,
                    Code = FeatureApiArgs.String(p, "code", ""),
                    Length = len,
                    Quantity = qty,
                });
        }

        // Blocks only need a name. The layer defaults to an empty string and is handed to
        // MepBlockRef as it is.
        foreach (var b in FeatureApiArgs.Array(args, "blocks"))
        {
            blockIndex++;
            if (b.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                inputErrors.Add($"blocks[{blockIndex}]：不是对象");
                continue;
            }
            var name = FeatureApiArgs.String(b, "name", "");
            if (string.IsNullOrWhiteSpace(name))
                inputErrors.Add($"blocks[{blockIndex}]：缺少 name（块名）");
            else
                blocks.Add(new MepBlockRef(name, FeatureApiArgs.String(b, "layer", "")));
        }

        // Only accepted entries reach the calculator. With no valid entries, it is still called
        // with two empty lists.
        var result = MepCalculator.Calculate(rules, pipes, blocks);

        var unmatchedPipes = new List<Dictionary<string, object?>>();
        // Unmatched pipes are keyed by the spec used as the match key, which the calculator
        // reports under Layer.
        foreach (var u in result.UnmatchedPipeLayers)
            unmatchedPipes.Add(new Dictionary<string, object?> { ["spec"] = u.Layer, ["segments"] = u.Segments, ["meters"] = u.Meters });
        var unmatchedBlocks = new List<Dictionary<string, object?>>();
        foreach (var u in result.UnmatchedBlocks)
            unmatchedBlocks.Add(new Dictionary<string, object?> { ["name"] = u.Name, ["layer"] = u.Layer ?? "", ["count"] = u.Count });

        var resultErrors = new List<string>(inputErrors);
        resultErrors.AddRange(result.Errors);

        // summary counts the accepted pipes and blocks, not the raw array lengths. Three pipes
        // with one missing spec report pipes = 2.
        var payload = new Dictionary<string, object?>
        {
            ["lines"] = TakeoffApiJson.Lines(result.Lines),
            ["errors"] = resultErrors,
            ["unmatchedPipes"] = unmatchedPipes,
            ["unmatchedBlocks"] = unmatchedBlocks,
            ["summary"] = new Dictionary<string, object?> { ["pipes"] = pipes.Count, ["blocks"] = blocks.Count, ["lines"] = result.Lines.Count },
        };
        // When detail is false, the details key is absent from the payload rather than present and
        // empty.
        if (detail)
            payload["details"] = TakeoffApiJson.Details(result.Details);

        return FeatureApiResult.Success(payload);
    }

    /// <summary>
    /// Missing or null rules fall back to the built-in defaults; rules may arrive as a JSON string
    /// or an inline object.
    /// </summary>
    internal static MepRuleSet RulesFrom(System.Text.Json.JsonElement args)
    {
        // default(JsonElement) is an undefined element that TryGet fills through the ref parameter
        // when rules is present.
        var el = default(System.Text.Json.JsonElement);
        if (!FeatureApiArgs.TryGet(args, "rules", ref el) || el.ValueKind == System.Text.Json.JsonValueKind.Null)
            return MepRuleSet.CreateDefault();
        // A string value is treated as JSON text, so "rules":"{...}" and "rules":{...} hand the
        // same text to FromJson. Any other kind is passed on through GetRawText.
        return MepRuleSet.FromJson(el.ValueKind == System.Text.Json.JsonValueKind.String ? el.GetString()! : el.GetRawText());
    }

    private string? SelfTestApi()
    {
        // Calls through the interface with a single water pipe of 10 m and expects exactly one
        // line with quantity 10, within 1e-9.
        var result = ((IFeatureApi)this).ApiInvoke("mep.calculate", "{\"pipes\":[{\"spec\":\"给水-DN50\",\"length\":10}],\"detail\":false}");
        // A failed call, an empty line list and a wrong quantity each return their own message; a
        // null return means all three checks passed.
        if (!result.Ok)
            return $"API 调用失败：{result.Error}";
        var lines = FeatureApiArgs.ListOf(result.Data, "lines");
        if (lines.Count == 0)
            return "API 没有算出清单量（给水-DN50 10 m）";
        // Only the first line is checked, so extra lines in the result would not make this test
        // fail.
        if (!FeatureApiArgs.TryNumber(lines[0], "quantity", out var q) || Math.Abs(q - 10) > 1e-9)
            return $"API 算错：给水-DN50 10 m 数量应为 10（实际 {q}）";
        return null;
    }

    /// <summary>
    /// Requires an activated instance because the menu binding result is set only in Activate.
    /// </summary>
    public string? SelfTest()
    {
        // Running on an instance that was never activated fails here, before any rule file is
        // read.
        if (_bind is null)
            return "**未通过**：菜单未绑定（自检必须在已激活的实例上跑）";
        if (!_bind.Ok)
            return "**未通过**：菜单绑定异常 —— " + _bind.Describe();
        var dir = DataDir();
        // The rule file comes from the current DataDir, which can differ from the folder Activate
        // captured if CADQTO_MEP_DIR changed since then.
        var rules = MepRuleSet.LoadOrCreate(IoPath.Combine(dir, "rules.json"));
        // Only the ok flag matters here; the report is written to selfcheck.txt.
        _ = MepSelfCheck.Run(rules, dir, out var ok);
        // A mismatch in the worked examples stops the test here, so the API check below runs only
        // after the calculator examples pass.
        if (!ok)
            return "**未通过**：算例不符（详见 selfcheck.txt）";

        // The API check is a second, independent path: it goes through ApiInvoke with built-in
        // default rules rather than the loaded rules.json.
        var apiProblem = SelfTestApi();
        if (apiProblem is not null)
            return "**未通过**：" + apiProblem + "（详见 selfcheck.txt）";

        // The count reports only the calculate and rules routes, not the model, system and gap
        // routes.
        return $"通过：给水 10 m / 风机 2 台；API {ApiOps.Length} 条正常";
    }

    /// <summary>自检：用算例验算逻辑，报告写进 selfcheck.txt。</summary>
    private static void RunSelfCheck(FeatureContext context, string dir)
    {
        // A rule file that cannot be read is logged and the check is skipped, because MepSelfCheck
        // needs a rule set to run its examples.
        MepRuleSet rules;
        try { rules = MepRuleSet.LoadOrCreate(IoPath.Combine(dir, "rules.json")); }
        catch (Exception ex)
        {
            context.Services.Log("[安装·自检] 规则库读取失败：" + ex.Message);
            return;
        }

        var report = MepSelfCheck.Run(rules, dir, out var ok);
        // The report is logged line by line. Trimming the trailing carriage return keeps reports
        // with CRLF line ends from logging a stray character.
        foreach (var line in report.Split('\n'))
            context.Services.Log("[安装·自检] " + line.TrimEnd('\r'));
        // The conclusion is logged last together with the report path, so it follows the full
        // report in the log.
        context.Services.Log("[安装·自检] 结论：" + (ok ? "通过" : "未通过") + "；报告：" + IoPath.Combine(dir, "selfcheck.txt"));
    }

    /// <summary>文字遮罩自检：报告写进 textmask-selfcheck.txt。</summary>
    private static void RunTextMaskSelfCheck(FeatureContext context, string dir)
    {
        // Follows the same flow as RunSelfCheck, but with TextMaskSelfCheck, its own log prefix
        // and its own report file.
        MepRuleSet rules;
        try { rules = MepRuleSet.LoadOrCreate(IoPath.Combine(dir, "rules.json")); }
        catch (Exception ex)
        {
            context.Services.Log("[文字遮罩·自检] 规则库读取失败：" + ex.Message);
            return;
        }

        // The same rule file feeds the text-mask check, so a rules.json that works for takeoff is
        // also what this check reads.
        var report = TextMaskSelfCheck.Run(rules, dir, out var ok);
        foreach (var line in report.Split('\n'))
            context.Services.Log("[文字遮罩·自检] " + line.TrimEnd('\r'));
        context.Services.Log("[文字遮罩·自检] 结论：" + (ok ? "通过" : "未通过") + "；报告："
            + IoPath.Combine(dir, "textmask-selfcheck.txt"));
    }

    /// <summary>
    /// The CADQTO_MEP_DIR environment variable overrides the per-user application data folder.
    /// </summary>
    public static string DataDir()
    {
        // A value made only of whitespace counts as unset. A non-blank value is returned
        // untrimmed, and the folder is not created here.
        var dir = Environment.GetEnvironmentVariable("CADQTO_MEP_DIR");
        if (!string.IsNullOrWhiteSpace(dir))
            return dir;
        // With the variable unset, this is the per-user roaming application data folder plus
        // CadQto and Mep. Callers that write files, such as Takeoff and ShowRules, create the
        // folder themselves.
        return IoPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "Mep");
    }

    /// <summary>系统表文件（系统定义 AZ_M_SYSDEF 维护）：数据目录下的 systems.json。</summary>
    public static string CatalogPath() => IoPath.Combine(DataDir(), "systems.json");

    /// <summary>读系统表；没有文件用内置表，文件坏了也退回内置表并把原因放进 error。</summary>
    public static MepSystemCatalog LoadCatalog(out string error) => MepSystemCatalog.Load(CatalogPath(), out error);

    /// <summary>把这些构件 XData 载荷里的 system 改成新名（系统改名时迁移），返回改写的个数。</summary>
    public static int RewriteSystemNames(Autodesk.AutoCAD.ApplicationServices.Document doc, IEnumerable<string> handles, string name)
    {
        // Counts only components whose payload was actually rewritten. Unresolved, erased,
        // non-entity or untagged handles and payloads that cannot be parsed are skipped without a
        // note.
        var count = 0;
        // The document lock is taken before the transaction, since entities are opened for write
        // and the call can come from outside a command.
        using (doc.LockDocument())
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var handle in handles)
            {
                var id = XDataManager.ResolveHandle(doc.Database, handle);
                // Each entity is opened for write before its XData is checked, so a handle without
                // MEP data is opened but left unchanged.
                if (id.IsNull || id.IsErased || tr.GetObject(id, OpenMode.ForWrite) is not Entity entity) continue;
                if (!Model3DXData.TryRead(entity, MepModelKinds.AppId, out var record) || record is null) continue;
                var component = Model3DJson.FromJson(record.Payload);
                if (component is null) continue;
                // Only System changes. Kind and code are written back from the existing record, so
                // the component keeps its identity.
                component.System = name;
                Model3DXData.Rewrite(entity, MepModelKinds.AppId, record.Kind, record.Code, Model3DJson.ToJson(component));
                count++;
            }
            // All rewrites commit together; an exception before this point means the transaction
            // is disposed uncommitted and no entity changes.
            tr.Commit();
        }
        return count;
    }

    // ---------- 命令 ----------

    private static void Takeoff(FeatureContext context, string dir, bool scanAll = false)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            context.Services.Log("[安装] 没有活动文档");
            return;
        }

        // Everything after the document check sits in one try, so rule, file or calculator
        // failures end as a single logged message instead of an exception inside AutoCAD.
        try
        {
            // The data folder must exist before LoadOrCreate and the CSV writers run.
            Directory.CreateDirectory(dir);
            var rules = MepRuleSet.LoadOrCreate(IoPath.Combine(dir, "rules.json"));
            // A full scan collects only lines, polylines and block references; a manual pick
            // passes any entities on.
            var ids = scanAll ? CollectModelSpace(doc) : PickSelection(doc);
            // A cancelled prompt returns null, and an empty model space returns an empty array;
            // both end the takeoff here.
            if (ids is null || ids.Length == 0)
            {
                context.Services.Log("[安装] 未选择图元");
                return;
            }
            if (scanAll)
                context.Services.Log($"[安装] 全图扫描：{ids.Length} 个候选图元（直线/多段线/块参照）");

            // Classification only reads entities. Committing ends the transaction normally without
            // changing the drawing.
            MepSelectionSource.Result src;
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                // FromSelection applies the rule exclusions and separates pipes from block
                // references. Its counts and errors feed the log lines below.
                src = MepSelectionSource.FromSelection(doc.Database, tr, ids, rules);
                tr.Commit();
            }

            if (src.ExcludedCount > 0)
                context.Services.Log($"[安装] 按规则排除 {src.ExcludedCount} 个图元" +
                                    $"（{src.ExcludedLayers.Count} 个图层：{string.Join("、", src.ExcludedLayers)}）");
            foreach (var error in src.ErrorSummary(20))
                context.Services.Log("[安装] " + error);

            // Stops early when no pipes or blocks were recognised, so no result file is written.
            if (src.Pipes.Count == 0 && src.BlockNames.Count == 0)
            {
                context.Services.Log($"[安装] 没有识别出可算的管道/设备（共 {ids.Length} 个图元，见上面的原因）");
                return;
            }

            // Pipes and blocks go to the same calculator the mep.calculate route uses, so matching
            // inputs from a drawing and from an API call follow the same rules.
            var result = MepCalculator.Calculate(rules, src.Pipes, src.Blocks);
            foreach (var error in result.Errors)
                context.Services.Log("[安装] " + error);
            // Result files are written only when at least one line was matched, so an earlier
            // result.csv is left as it was otherwise.
            if (result.Lines.Count == 0)
            {
                context.Services.Log("[安装] 识别到图元，但没有一条能挂到清单项（见上面的原因）");
                return;
            }

            // Both result files are written to the data folder next to rules.json, and their paths
            // are logged below.
            var outPath = IoPath.Combine(dir, "result.csv");
            TakeoffCsv.Write(outPath, result.Lines);
            var detailPath = IoPath.Combine(dir, "details.csv");
            TakeoffDetailCsv.Write(detailPath, "安装", result.Details);

            // The block count comes from BlockNames while the calculation used Blocks; the counts
            // logged are the recognised inputs, not the selection size.
            context.Services.Log($"[安装] 识别 {src.Pipes.Count} 段管道 + {src.BlockNames.Count} 个设备块" +
                                 $"（选中 {ids.Length} 个图元） → 清单量 {result.Lines.Count} 条；结果：{outPath}");
            context.Services.Log($"[安装] 明细 {result.Details.Count} 行 → {detailPath}");

            // Suggestions are written after the result, and a failure to write them is only
            // logged.
            var suggest = MepRuleSuggestions.Write(result, dir, out var suggestError);
            // An empty suggestion path means either that nothing was left unmatched or that
            // writing failed; the error text tells the two apart.
            if (!string.IsNullOrEmpty(suggest))
                context.Services.Log("[安装] 有图层/块没算进去 → 建议规则片段：" + suggest +
                                     "（确实是管道/设备就填编码；不是就 CADQTO_AZ_LH 拉黑）");
            else if (!string.IsNullOrEmpty(suggestError))
                context.Services.Log("[安装] 建议片段写入失败：" + suggestError);

            // Each line is logged through its string form, indented under the summary.
            foreach (var line in result.Lines)
                context.Services.Log("    " + line);
            // The rule set's note is logged only when it is non-empty.
            if (!string.IsNullOrEmpty(rules.Note))
                context.Services.Log("[安装] 规则说明：" + rules.Note);
        }
        catch (Exception ex)
        {
            // Only the exception type and message are logged; the takeoff stops, and files written
            // earlier in this run remain.
            context.Services.Log("[安装] 算量失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the pickfirst selection when it is non-empty; otherwise prompts, and returns null on
    /// cancel.
    /// </summary>
    private static ObjectId[]? PickSelection(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var ed = doc.Editor;
        var implied = ed.SelectImplied();
        if (implied.Status == PromptStatus.OK && implied.Value is not null && implied.Value.Count > 0)
            return implied.Value.GetObjectIds();
        var sel = ed.GetSelection();
        // Any status other than OK, such as a cancel, returns null, which Takeoff reports as no
        // selection.
        if (sel.Status != PromptStatus.OK)
            return null;
        return sel.Value.GetObjectIds();
    }

    // 全图扫描：收集模型空间的直线/多段线/块参照
    private static ObjectId[] CollectModelSpace(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var ids = new System.Collections.Generic.List<ObjectId>();
        using (var tr = doc.TransactionManager.StartTransaction())
        {
            // Always reads model space through the block table, whichever space is current, unlike
            // the API handlers that use CurrentSpaceId.
            var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                doc.Database.BlockTableId, OpenMode.ForRead);
            var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(
                bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (var id in ms)
            {
                Entity? ent;
                try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }   // 擦除/代理对象无法打开 → 跳过
                // Polyline is the lightweight polyline class here, so 2D and 3D polylines, arcs
                // and circles are not collected by a full scan.
                if (ent is Line or Polyline or BlockReference)
                    ids.Add(id);
            }
            // The transaction only read entities; committing ends it without changes.
            tr.Commit();
        }
        return ids.ToArray();
    }

    private static void ExcludeLayer(FeatureContext context, string dir)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            context.Services.Log("[安装] 没有活动文档");
            return;
        }

        // A layer taken from the preselection is used as it is, without trimming and without a
        // confirmation prompt.
        var layer = LayerFromImpliedSelection(doc);
        if (string.IsNullOrWhiteSpace(layer))
        {
            var prompt = doc.Editor.GetString("\n要排除的图层名（该层图元不再参与算量）: ");
            if (prompt.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(prompt.StringResult))
            {
                context.Services.Log("[安装] 已取消");
                return;
            }
            // Typed names are trimmed. An empty or cancelled answer stops before the exclusion
            // store is touched.
            layer = prompt.StringResult.Trim();
        }

        // The store path is derived from the data folder, so the same folder that holds rules.json
        // also holds the exclusion list.
        var path = TakeoffExcludeStore.PathFor(dir);
        // added is false when the layer is already listed; the error is checked first so a write
        // failure is not reported as a duplicate.
        var added = TakeoffExcludeStore.Append(path, layer, out var error);
        if (!string.IsNullOrEmpty(error))
        {
            context.Services.Log($"[安装] 写入失败：{error}（文件：{path}）");
            return;
        }

        // Both outcomes log the store path; a duplicate is reported as already present rather than
        // as an error.
        context.Services.Log(added
            ? $"[安装] 已把图层「{layer}」加入排除清单：{path}\n" +
              $"        重新算量即生效（rules.json 里的排除项仍然有效）"
            : $"[安装] 图层「{layer}」本来就在排除清单里，未重复添加：{path}");
    }

    // 先选中（PICKFIRST）恰好一个图元时，直接用它的图层名，跳过提问。
    private static string? LayerFromImpliedSelection(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        // Any exception while reading the preselection, for example an entity that cannot be
        // opened, makes this return null, and the caller then prompts.
        try
        {
            var sel = doc.Editor.SelectImplied();
            // Only exactly one preselected entity is used; zero or several fall back to the
            // prompt.
            if (sel.Status != PromptStatus.OK || sel.Value is null || sel.Value.Count != 1)
                return null;
            using var tr = doc.TransactionManager.StartTransaction();
            // The transaction is disposed without a commit, since only the layer name is read.
            return tr.GetObject(sel.Value.GetObjectIds()[0], OpenMode.ForRead) is Entity ent ? ent.Layer : null;
        }
        catch
        {
            return null;
        }
    }

    private static void ShowRules(FeatureContext context, string dir)
    {
        // As in Takeoff, the folder is created before LoadOrCreate runs, so the rule path has an
        // existing parent.
        Directory.CreateDirectory(dir);
        var path = IoPath.Combine(dir, "rules.json");
        var rules = MepRuleSet.LoadOrCreate(path);
        context.Services.Log("[安装] 规则库：" + path);
        // Each pipe rule is shown as its layer keyword, an arrow, then its code, name and unit,
        // with rules joined by a full-width semicolon.
        context.Services.Log("[安装] 管道：" + string.Join("；", rules.Pipes.Select(r => $"{r.LayerContains}→{r.ItemCode} {r.ItemName} {r.Unit}")));
        // Block rules use BlockContains as the keyword. Model rules are not listed by this
        // command.
        context.Services.Log("[安装] 设备：" + string.Join("；", rules.Blocks.Select(r => $"{r.BlockContains}→{r.ItemCode} {r.ItemName} {r.Unit}")));
    }

    // ---------- 安装三维 Feature API（mep.model.*）----------

    private FeatureApiResult InvokeModelApi(string route, System.Text.Json.JsonElement args) => route switch
    {
        "mep.model.schema" => FeatureApiResult.Success(MepModelKinds.Describe()),
        "mep.model.create" => ApiModelCreate(args),
        "mep.model.list" => ApiModelList(args),
        "mep.model.takeoff" => ApiModelTakeoff(args),
        _ => FeatureApiResult.Fail($"未知 API: {route}"),
    };

    /// <summary>
    /// Writes every valid item in one transaction; each item fails on its own with an error entry
    /// and the rest are still created and committed.
    /// </summary>
    private static FeatureApiResult ApiModelCreate(System.Text.Json.JsonElement args)
    {
        // Items are read before any document access, so an empty request fails without locking the
        // drawing.
        var items = JsonItems(args);
        if (items.Count == 0)
            return FeatureApiResult.Fail("items 不能为空");

        return WithDocument(doc =>
        {
            var db = doc.Database;
            var created = new List<object?>();
            var errors = new List<string>();
            var warnings = new List<string>();
            // The request-wide layer is read once and applies to each item that has no layer of
            // its own.
            var layerDefault = FeatureApiArgs.String(args, "layer", "");

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Components go into the current space, which is paper space when a layout is
                // active rather than model space.
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var entry in items)
                {
                    Model3DComponent? component = null;
                    try
                    {
                        // Each entry is parsed from its raw JSON text, so every item is read
                        // independently of the others.
                        component = Model3DJson.FromJson(entry.GetRawText());
                        // A null component means the entry was not an object; it is reported and
                        // skipped.
                        if (component is null)
                        {
                            errors.Add("构件不是对象");
                            continue;
                        }
                        // The kind is looked up in MepModelKinds; an unknown kind is reported by
                        // name and the item is skipped before validation.
                        var spec = MepModelKinds.Find(component.Kind);
                        if (spec is null)
                        {
                            errors.Add(component.Kind + "：不是安装三维构件类型");
                            continue;
                        }
                        // Validate returns null for a valid component. Any other value is the
                        // reason, and it is reported with the component code.
                        var invalid = Model3DMath.Validate(component, spec);
                        if (invalid is not null)
                        {
                            errors.Add(component.Code + "：" + invalid);
                            continue;
                        }

                        // Only a string counts as a layer; a layer given as a number or an object
                        // is ignored.
                        string? layer = entry.TryGetProperty("layer", out var l) && l.ValueKind == System.Text.Json.JsonValueKind.String
                            ? l.GetString()
                            : null;
                        // Layer precedence is the item's own layer, then the request-wide layer,
                        // then null, which leaves the choice to the writer.
                        layer = string.IsNullOrWhiteSpace(layer) ? (string.IsNullOrWhiteSpace(layerDefault) ? null : layerDefault) : layer;

                        // The writer returns the handle, the layer it used, warnings, the analytic
                        // quantities and a measured solid volume, all of which are used below.
                        var result = Model3DWriter.Append(tr, db, ms, component, spec, "CADQTO_MEP", layer);
                        foreach (var warning in result.Warnings)
                            warnings.Add($"{component.Code}：{warning}");
                        var quantities = result.Quantities;
                        // Volume, area and length are rounded to three decimals, half away from
                        // zero, before they go into the row; count is passed through unrounded.
                        var row = new Dictionary<string, object?>
                        {
                            ["handle"] = result.Handle,
                            ["kind"] = component.Kind,
                            ["code"] = component.Code,
                            ["layer"] = result.Layer,
                            ["volume"] = Round(quantities.Volume),
                            ["area"] = Round(quantities.Area),
                            ["length"] = Round(quantities.Length),
                            ["count"] = quantities.Count,
                        };
                        // A solid volume is reported only when one was measured; a gap of more
                        // than 2% from the analytic volume adds a warning, for example 1.03
                        // against 1.00.
                        if (result.SolidVolume > 0)
                        {
                            row["solidVolume"] = Round(result.SolidVolume);
                            // The quantities.Volume > 0 guard avoids dividing by zero for
                            // components with no analytic volume.
                            if (quantities.Volume > 0 && Math.Abs(result.SolidVolume - quantities.Volume) / quantities.Volume > 0.02)
                                row["warning"] = $"实体体积 {Round(result.SolidVolume)} 与解析体积 {Round(quantities.Volume)} 偏差超过 2%";
                        }
                        // A row is added only after the writer succeeded, so created never lists
                        // an item that also appears in errors.
                        created.Add(row);
                    }
                    catch (Exception ex)
                    {
                        // If FromJson itself throws, component is still null, so the error is
                        // labelled with a question mark instead of a code.
                        errors.Add($"{component?.Code ?? "?"}：{ex.GetType().Name} {ex.Message}");
                    }
                }
                // The commit happens even when some items failed, so successful items persist.
                tr.Commit();
            }
            return FeatureApiResult.Success(new Dictionary<string, object?>
            {
                ["created"] = created,
                ["count"] = created.Count,
                ["errors"] = errors,
                ["warnings"] = warnings,
            });
        });
    }

    private static FeatureApiResult ApiModelList(System.Text.Json.JsonElement args)
    {
        var kindFilter = FeatureApiArgs.String(args, "kind", "");
        var codeFilter = FeatureApiArgs.String(args, "code", "");
        var layerFilter = FeatureApiArgs.String(args, "layer", "");
        // A limit of 0 or below makes the first loop check true at once, so no items are returned.
        var limit = FeatureApiArgs.Int(args, "limit", 200);

        return WithDocument(doc =>
        {
            var db = doc.Database;
            var items = new List<object?>();
            var errors = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Reads the current space, so components placed in another space are not listed.
                var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // The limit counts matches that pass the filters, not entities scanned.
                    if (items.Count >= limit)
                        break;
                    if (id.IsErased) continue;
                    Entity? ent;
                    try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    if (ent is null) continue;
                    // Only entities that carry CADQTO_MEP XData are considered; all others are
                    // skipped before any filter is applied.
                    if (!Model3DXData.TryRead(ent, "CADQTO_MEP", out var rec)) continue;
                    // The kind, code and layer filters are case-insensitive substring matches, and
                    // empty filters are ignored.
                    if (!string.IsNullOrWhiteSpace(kindFilter) &&
                        rec.Kind.IndexOf(kindFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A missing code is treated as empty, so such a component passes only when no
                    // code filter is given.
                    if (!string.IsNullOrWhiteSpace(codeFilter) &&
                        (rec.Code ?? "").IndexOf(codeFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    if (!string.IsNullOrWhiteSpace(layerFilter) &&
                        (ent.Layer ?? "").IndexOf(layerFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    // A payload that cannot be parsed is reported by handle and does not count
                    // toward the limit.
                    var component = Model3DJson.FromJson(rec.Payload);
                    if (component is null)
                    {
                        errors.Add($"handle {ent.Handle}: XData 载荷解析失败");
                        continue;
                    }
                    var spec = MepModelKinds.Find(component.Kind);
                    // An unknown kind still lists the item, with zero quantities.
                    var q = spec is null ? new Model3DQuantities() : Model3DMath.Compute(component, spec);
                    items.Add(new Dictionary<string, object?>
                    {
                        ["handle"] = ent.Handle.ToString(),
                        ["kind"] = rec.Kind,
                        ["code"] = rec.Code,
                        ["layer"] = ent.Layer,
                        ["volume"] = Round(q.Volume),
                        ["area"] = Round(q.Area),
                        ["length"] = Round(q.Length),
                        ["count"] = q.Count,
                        ["component"] = component,
                    });
                }
                // The list is read-only, so the transaction is aborted rather than committed.
                tr.Abort();
            }
            // errors holds only payload parse failures; entities that could not be opened are
            // skipped without a note.
            return FeatureApiResult.Success(new Dictionary<string, object?>
            {
                ["items"] = items,
                ["count"] = items.Count,
                ["errors"] = errors,
            });
        });
    }

    private static FeatureApiResult ApiModelTakeoff(System.Text.Json.JsonElement args)
    {
        // Rules are read before the document is touched, so unreadable rules fail the call without
        // locking the drawing.
        var rules = RulesFrom(args);
        var detail = FeatureApiArgs.Bool(args, "detail", true);
        return WithDocument(doc =>
        {
            var errors = new List<string>();
            // Scan collects the tagged components and appends its problems to errors, which the
            // payload returns as is.
            var scanned = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP", errors);
            // rules.ModelItemFor is passed as the lookup that Build uses to find each component's
            // bill item, together with the kind specs.
            var result = Model3DTakeoff.Build(scanned, MepModelKinds.Specs, rules.ModelItemFor);
            var payload = new Dictionary<string, object?>
            {
                ["lines"] = TakeoffApiJson.Lines(result.Lines),
                ["volumeByKind"] = result.VolumeByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["areaByKind"] = result.AreaByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["lengthByKind"] = result.LengthByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                ["countByKind"] = result.CountByKind,
                ["unmatched"] = result.Unmatched,
                ["errors"] = errors,
                ["summary"] = new Dictionary<string, object?>
                {
                    ["elements"] = scanned.Count,
                    ["lines"] = result.Lines.Count,
                },
            };
            // As in ApiCalculate, details are added only when detail is not false.
            if (detail)
                payload["details"] = TakeoffApiJson.Details(result.Details);
            return FeatureApiResult.Success(payload);
        });
    }

    // ---------- 共享：文档访问 / JSON 辅助 ----------

    private static FeatureApiResult WithDocument(Func<Autodesk.AutoCAD.ApplicationServices.Document, FeatureApiResult> work)
    {
        // Shared wrapper for API calls that touch the drawing: it locks the active document, runs
        // work, and turns any exception into a failed result.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return FeatureApiResult.Fail("没有打开的图形");
        Autodesk.AutoCAD.ApplicationServices.DocumentLock? docLock = null;
        // A lock failure is swallowed and work still runs without a lock; docLock stays null and
        // the finally block then disposes nothing.
        try { docLock = doc.LockDocument(); }
        catch { /* 锁不到也继续 */ }
        // work runs under the lock when one was taken, and the lock is released in finally whether
        // work returns or throws.
        try { return work(doc); }
        catch (Exception ex) { return FeatureApiResult.Fail($"{ex.GetType().Name}: {ex.Message}"); }
        finally { docLock?.Dispose(); }
    }

    /// <summary>
    /// Accepts either an items array or a single component object carrying a kind property;
    /// anything else yields an empty list, which the caller rejects.
    /// </summary>
    private static List<System.Text.Json.JsonElement> JsonItems(System.Text.Json.JsonElement args)
    {
        var list = new List<System.Text.Json.JsonElement>();
        var el = default(System.Text.Json.JsonElement);
        // An items array wins even when args also has a kind. A non-array items value falls
        // through to the single-object check.
        if (FeatureApiArgs.TryGet(args, "items", ref el) && el.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
                list.Add(item);
        }
        else if (args.ValueKind == System.Text.Json.JsonValueKind.Object && args.TryGetProperty("kind", out _))
        {
            // args itself becomes the one component, so its layer key also serves as the item's
            // own layer in ApiModelCreate.
            list.Add(args);
        }
        return list;
    }

    /// <summary>
    /// Rounds half away from zero to 3 digits, so 0.0005 becomes 0.001 instead of the banker's
    /// 0.000.
    /// </summary>
    private static double Round(double value, int digits = 3) => Math.Round(value, digits, MidpointRounding.AwayFromZero);

    // ---------- 系统 / 拓扑 / 系统图（mep.system.*）----------

    private FeatureApiResult InvokeSystemApi(string route, System.Text.Json.JsonElement args) => route switch
    {
        "mep.system.schema" => FeatureApiResult.Success(DescribeSystemSchema()),
        "mep.system.detect" => ApiSystemDetect(),
        "mep.system.topology" => ApiSystemTopology(args),
        "mep.system.schematic" => ApiSystemSchematic(args),
        _ => FeatureApiResult.Fail($"未知 API: {route}"),
    };

    /// <summary>
    /// Builds fixed descriptive data on each call. Only the systems list comes from
    /// MepSystemRules.Systems; the other sections are text, and no code in this class reads them
    /// back as settings.
    /// </summary>
    private static object DescribeSystemSchema() => new Dictionary<string, object?>
    {
        ["schema"] = "qto.mep.system/1",
        ["systems"] = MepSystemRules.Systems.Select(s => new Dictionary<string, object?>
        {
            ["code"] = s.Code,
            ["name"] = s.Name,
            ["keywords"] = s.Keywords,
            ["layer"] = s.Layer,
        }).ToList(),
        ["detection"] = new[]
        {
            "① 构件 system 属性（建模面板/API 里填的，最可靠）",
            "② props.system（老数据兼容）",
            "③ 图层名 / 规格 / 编号 / 材质里的关键词（给水、XH、喷淋、K-…）",
            "④ 都判定不出 → 列入 unrecognized，不猜",
        },
        ["topology"] = new Dictionary<string, object?>
        {
            ["nodeMergeTolerance"] = "50mm（端点差几毫米在施工图里是同一个点）",
            ["polyline"] = "折线构件拆成 N-1 条边，但 code 不变（算量仍是一个构件）",
            ["trunk"] = "同系统内按管径（无管径按宽）排序，≥最大值 70% 为主干",
            ["riser"] = "两端 z 差 > 500mm 视为立管，按平面位置编号 L1、L2…",
            ["fitting"] = "阀门/设备/洁具挂到最近节点；距离 > 2m 提示可能没接上",
        },
        ["schematic"] = new Dictionary<string, object?>
        {
            ["projection"] = "45° 正面斜轴测：x' = x + y·cos45°，y' = z + y·cos45°（GB/T 50106 系统图）",
            ["perSystem"] = "按系统横向分块，块间距默认 6000mm，各带标题",
            ["labels"] = "横管标管径（DN/宽×高）+ 编号；立管标 L1…；字高默认 250mm",
            ["notToScale"] = "局部可不等比（国标允许）；本实现按真实尺寸投影，不改比例",
        },
        ["pitfall"] = new[]
        {
            "系统判定错比判定不出更糟：给水和消防画在一张系统图上，审图时几乎发现不了",
            "z 必须是**管中心标高**（压力管按中心，重力流按管内底 —— 我们统一按中心，规则里注明）",
            "配件不在节点上没有关系：会画成悬空设备，并在 topology.notes 里提示",
        },
    };

    /// <summary>
    /// The whole detection runs inside WithDocument, so it fails with a plain message when no
    /// drawing is open.
    /// </summary>
    private static FeatureApiResult ApiSystemDetect() => WithDocument(doc =>
    {
        // Scan receives no error list, so scan problems are not reported by this route.
        var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP", null)
            .Select(i => (Item: i, Component: i.Component)).ToList();
        var bySystem = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        var unrecognized = new List<string>();
        var customSystems = new List<string>();
        foreach (var entry in items)
        {
            var component = entry.Component;
            // Detection receives the component and the layer of its entity; a null result means no
            // system could be determined.
            var def = MepSystemRules.Detect(component, entry.Item.Layer);
            if (def is null)
            {
                unrecognized.Add($"{component.Code}（{component.Kind}）：判定不出系统");
                continue;
            }
            // Rows are keyed by system name without regard to case, so names differing only in
            // case merge into one row.
            if (!bySystem.TryGetValue(def.Name, out var row))
            {
                // Counters start as a boxed int and a boxed double, and the unboxing casts below
                // depend on exactly these types.
                row = new Dictionary<string, object?>
                {
                    ["system"] = def.Name,
                    ["code"] = def.Code,
                    ["pipeCount"] = 0,
                    ["fittingCount"] = 0,
                    ["length"] = 0.0,
                    ["specifications"] = new List<string>(),
                };
                bySystem[def.Name] = row;
            }
            // Linear components add to pipe count and length; anything else counts as a fitting.
            // Length is the axis length times the component scale.
            if (MepTopologyBuilder.IsLinear(component, out _))
            {
                row["pipeCount"] = (int)row["pipeCount"]! + 1;
                // Length is rounded after every addition, so rounding is applied per component.
                // For example, an axis of 2.0 at scale 0.5 adds 1.0.
                row["length"] = Math.Round((double)row["length"]! + component.AxisLength * component.Scale, 3);
            }
            else
            {
                row["fittingCount"] = (int)row["fittingCount"]! + 1;
            }
            var specs = (List<string>)row["specifications"]!;
            // Specifications are kept once per system using ordinal, case-sensitive comparison.
            if (!string.IsNullOrWhiteSpace(component.Specification) && !specs.Contains(component.Specification!))
                specs.Add(component.Specification!);
            // A system code of "?" is listed as custom, and the component is still counted under
            // that system.
            if (string.Equals(def.Code, "?", StringComparison.Ordinal))
                customSystems.Add($"{component.Code}：自定系统「{def.Name}」");
        }
        // total counts every scanned component, whether recognised or not, so total can exceed the
        // sum of the system rows.
        return FeatureApiResult.Success(new Dictionary<string, object?>
        {
            ["total"] = items.Count,
            ["systems"] = bySystem.Values.ToList(),
            ["systemCount"] = bySystem.Count,
            ["unrecognized"] = unrecognized,
            ["customSystems"] = customSystems,
        });
    });

    private static FeatureApiResult ApiSystemTopology(System.Text.Json.JsonElement args)
    {
        // The default tolerance is MepTopologyBuilder.DefaultToleranceMm, the same value the
        // schematic route always uses.
        var tolerance = FeatureApiArgs.Double(args, "tolerance", MepTopologyBuilder.DefaultToleranceMm);
        // A maxEdges of 0 or less returns no edge details, since Take with such a count yields
        // nothing, while all the totals stay complete.
        var maxEdges = FeatureApiArgs.Int(args, "maxEdges", 500);

        return WithDocument(doc =>
        {
            var components = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP", null)
                .Select(i => i.Component).ToList();
            // With no tagged components, the call fails instead of returning an empty topology.
            if (components.Count == 0)
                return FeatureApiResult.Fail("图上没有安装三维构件");
            var topology = MepTopologyBuilder.Build(components, tolerance);

            // Only the first maxEdges edges are returned in detail, while the counts and lengths
            // below are computed over all edges.
            var edgesOut = topology.Edges.Take(maxEdges).Select(e => new Dictionary<string, object?>
            {
                ["index"] = e.Index,
                ["start"] = e.StartNode,
                ["end"] = e.EndNode,
                ["code"] = e.Code,
                ["system"] = e.System,
                ["specification"] = e.Specification,
                ["length"] = e.Length,
                ["diameter"] = e.Diameter,
                ["isTrunk"] = e.IsTrunk,
                ["isRiser"] = e.IsRiser,
                ["level"] = e.Level,
            }).ToList();
            // nodes and edges are counts; the node list itself is not part of the payload.
            return FeatureApiResult.Success(new Dictionary<string, object?>
            {
                ["nodes"] = topology.Nodes.Count,
                ["edges"] = topology.Edges.Count,
                ["returnedEdges"] = edgesOut.Count,
                ["branches"] = topology.BranchCount,
                ["deadEnds"] = topology.DeadEndCount,
                ["systems"] = topology.Systems.ToList(),
                ["trunkLength"] = Math.Round(topology.Edges.Where(e => e.IsTrunk).Sum(e => e.Length), 3),
                ["totalLength"] = Math.Round(topology.Edges.Sum(e => e.Length), 3),
                ["risers"] = topology.Edges.Count(e => e.IsRiser),
                ["fittings"] = topology.Fittings.Select(f => new Dictionary<string, object?>
                {
                    ["code"] = f.Code,
                    ["kind"] = f.Kind,
                    ["system"] = f.System,
                    ["node"] = f.Node,
                    ["distanceToNode"] = f.DistanceToNode,
                }).ToList(),
                ["edgeDetails"] = edgesOut,
                ["notes"] = topology.Notes,
                ["unrecognized"] = topology.Unrecognized,
            });
        });
    }

    private static FeatureApiResult ApiSystemSchematic(System.Text.Json.JsonElement args)
    {
        // base_x and base_y are used only when drawing. The returned bounds, width and height are
        // in the plan's own coordinates, without this offset.
        var baseX = FeatureApiArgs.Double(args, "base_x", 0);
        var baseY = FeatureApiArgs.Double(args, "base_y", 0);
        // text_height is given both to the plan builder and to DrawSystemPlan, and titles are
        // drawn at a multiple of it.
        var textHeight = FeatureApiArgs.Double(args, "text_height", 250);
        // gap is the horizontal spacing between system blocks in the plan, 6000 by default.
        var gap = FeatureApiArgs.Double(args, "gap", 6000);
        // draw defaults to true, so a call that omits draw writes to the drawing.
        var draw = FeatureApiArgs.Bool(args, "draw", true);

        return WithDocument(doc =>
        {
            var components = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP", null)
                .Select(i => i.Component).ToList();
            if (components.Count == 0)
                return FeatureApiResult.Fail("图上没有安装三维构件");
            // The schematic always merges nodes at 50, ignoring any tolerance the caller gave to
            // the topology route.
            var topology = MepTopologyBuilder.Build(components, MepTopologyBuilder.DefaultToleranceMm);
            var plan = MepSchematicBuilder.Build(topology, new MepSchematicBuilder.Options
            {
                TextHeight = textHeight,
                SystemGap = gap,
            });
            // With draw=false the plan is still computed and returned, and drawn is 0.
            var drawn = draw ? DrawSystemPlan(doc, plan, baseX, baseY, textHeight) : 0;
            // systems lists the distinct system names of the segments, compared case-sensitively;
            // a system with only texts or symbols would not appear.
            return FeatureApiResult.Success(new Dictionary<string, object?>
            {
                ["segments"] = plan.Segments.Count,
                ["texts"] = plan.Texts.Count,
                ["drawn"] = drawn,
                ["width"] = Math.Round(plan.Width, 1),
                ["height"] = Math.Round(plan.Height, 1),
                ["bounds"] = new Dictionary<string, object?>
                {
                    ["minX"] = Math.Round(plan.MinX, 1),
                    ["minY"] = Math.Round(plan.MinY, 1),
                    ["maxX"] = Math.Round(plan.MaxX, 1),
                    ["maxY"] = Math.Round(plan.MaxY, 1),
                },
                ["systems"] = plan.Segments.Select(s => s.System).Distinct().ToList(),
                ["notes"] = plan.Notes,
            });
        });
    }

    /// <summary>写图：线段 = Line（按系统各占一层），文字 = DBText，符号 = 图例轮廓 + 标注。</summary>
    internal static int DrawSystemPlan(
        Autodesk.AutoCAD.ApplicationServices.Document doc,
        MepSchematicPlan plan,
        double baseX,
        double baseY,
        double textHeight)
    {
        // An empty plan writes nothing and returns 0 without opening a transaction.
        if (plan is null || plan.Segments.Count == 0)
            return 0;

        var count = 0;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var db = doc.Database;
            // Drawing goes into the current space, and every entity is placed at z = 0.
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            foreach (var seg in plan.Segments)
            {
                // Each segment goes on the layer the plan gives it (its system's layer in the catalog
                // the plan was built with, or the shared fallback layer); EnsureLayer creates the
                // layer on first use inside the same transaction.
                var layer = EnsureLayer(tr, db, seg.Layer);
                // Plan coordinates are offset by baseX and baseY; a segment from (0,0) to (1000,0)
                // with base (5000,2000) lands at (5000,2000) to (6000,2000). Trunk segments get a
                // 0.50 mm line weight and all others 0.25 mm.
                var line = new Line(
                    new Autodesk.AutoCAD.Geometry.Point3d(baseX + seg.X1, baseY + seg.Y1, 0),
                    new Autodesk.AutoCAD.Geometry.Point3d(baseX + seg.X2, baseY + seg.Y2, 0))
                {
                    Layer = layer,
                    LineWeight = seg.IsTrunk ? LineWeight.LineWeight050 : LineWeight.LineWeight025,
                };
                ms.AppendEntity(line);
                // Each new entity is both appended to the space and registered with the
                // transaction, so it is saved when the transaction commits.
                tr.AddNewlyCreatedDBObject(line, true);
                count++;
            }
            // Each text uses the layer from its own plan entry, which can differ from the segment
            // layers.
            foreach (var txt in plan.Texts)
            {
                // Titles are drawn at 1.6 times the body text height; with the default 250 that is
                // 400.
                var height = txt.Kind == "Title" ? textHeight * 1.6 : textHeight;
                // With the default alignment, Position is the text's left baseline point.
                var text = new Autodesk.AutoCAD.DatabaseServices.DBText
                {
                    Position = new Autodesk.AutoCAD.Geometry.Point3d(baseX + txt.X, baseY + txt.Y, 0),
                    Height = height,
                    TextString = txt.Text,
                    Layer = EnsureLayer(tr, db, txt.Layer),
                };
                ms.AppendEntity(text);
                tr.AddNewlyCreatedDBObject(text, true);
                count++;
            }
            foreach (var sym in plan.Symbols)
            {
                // The outline the legend gives the symbol's kind, Size across, round its point
                // (◇ valve, ○ well, ◎ water meter, ▭ fixture, □ equipment), and its label to the right.
                double r = sym.Size / 2, h = sym.Kind == "sanitary_fixture" ? r / 2 : r;
                // This local helper turns an offset from the symbol point into an absolute point
                // that includes the base offset.
                Autodesk.AutoCAD.Geometry.Point3d At(double dx, double dy) => new(baseX + sym.X + dx, baseY + sym.Y + dy, 0);
                // A valve gets the four diamond tips on the axes at distance r. Every other kind
                // gets the four rectangle corners in order, which the line outline below joins.
                var c = sym.Kind == "valve" ? new[] { At(r, 0), At(0, r), At(-r, 0), At(0, -r) } : new[] { At(r, h), At(-r, h), At(-r, -h), At(r, -h) };
                // A well is one circle of radius r and a water meter two concentric circles of r
                // and r/2. Any other kind becomes four lines from each corner to the next, with (i
                // + 1) % 4 closing the last side back to the first.
                IEnumerable<Entity> outline = sym.Kind is "well" or "water_meter"
                    ? new[] { r, r / 2 }.Take(sym.Kind == "well" ? 1 : 2).Select(d => new Circle(At(0, 0), Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, d))
                    : c.Select((p, i) => new Line(p, c[(i + 1) % 4]));
                // The label starts 1.2 r to the right of the symbol point and half a text height
                // below it, at the body text height rather than the title height.
                foreach (var e in outline.Append(new DBText { Position = At(r * 1.2, -textHeight / 2), Height = textHeight, TextString = sym.Label }))
                {
                    // The outline and its label share the symbol's layer, and each entity adds one
                    // to the returned count.
                    e.Layer = EnsureLayer(tr, db, sym.Layer);
                    ms.AppendEntity(e);
                    tr.AddNewlyCreatedDBObject(e, true);
                    count++;
                }
            }
            // The count covers lines, texts and symbols together, and everything is committed at
            // once, so an exception leaves no partial drawing.
            tr.Commit();
        }
        return count;
    }

    /// <summary>不存在时新建图层（默认颜色）。</summary>
    private static string EnsureLayer(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Database db, string name)
    {
        var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // Has also sees a layer added earlier in the same transaction, so later entities on that
        // layer do not add it a second time.
        if (layerTable.Has(name))
            return name;
        // The table is opened for read and upgraded only when a layer has to be added, so existing
        // layers never need a write open.
        layerTable.UpgradeOpen();
        // The new record keeps default layer properties; only the name is set.
        var record = new LayerTableRecord { Name = name };
        layerTable.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return name;
    }

    // ---------- 断口补长 API ----------

    private static FeatureApiResult InvokeGapApi(string route, System.Text.Json.JsonElement args) => (route ?? "").Trim().ToLowerInvariant() switch
    {
        "mep.gap.detect" or "bim.gap.detect" => ApiGapDetect(args),
        "mep.gap.fill" or "bim.gap.fill" => ApiGapFill(args),
        _ => FeatureApiResult.Fail($"未知 API: {route}"),
    };

    private static FeatureApiResult ApiGapDetect(System.Text.Json.JsonElement args)
    {
        // PrepareGapScan returns null on any fatal problem, with the reason in error.
        var scan = PrepareGapScan(args, out var error);
        if (scan is null)
            return FeatureApiResult.Fail(error);
        var (ids, db, tolerance, errors) = scan.Value;
        // Detection only reads the drawing; the non-fatal notes from the scan go out as errors in
        // the payload.
        return FeatureApiResult.Success(GapPayload(GapExtendCommand.DetectGaps(ids, db, tolerance), tolerance, errors));
    }

    private static FeatureApiResult ApiGapFill(System.Text.Json.JsonElement args)
    {
        var scan = PrepareGapScan(args, out var error);
        if (scan is null)
            return FeatureApiResult.Fail(error);
        var (ids, db, tolerance, errors) = scan.Value;
        // Detection runs before the dryRun flag is read, so a dry run returns exactly the gaps a
        // real fill would bridge.
        var gaps = GapExtendCommand.DetectGaps(ids, db, tolerance);
        // dryRun defaults to false, so a call that omits it writes bridges.
        var dryRun = FeatureApiArgs.Bool(args, "dryRun", false);
        var payload = GapPayload(gaps, tolerance, errors);
        payload["dryRun"] = dryRun;
        // created is the count returned by CreateBridges only when bridges were written; a dry run
        // or a scan with no gaps reports 0, and the layer key is present only in the write case.
        if (!dryRun && gaps.Count > 0)
        {
            // Bridges are created in the same database the scan used, from the gap list that the
            // payload already describes.
            payload["created"] = GapExtendCommand.CreateBridges(db, gaps);
            payload["layer"] = "CADQTO-GapBridge";
        }
        else
        {
            // created is always present, so callers can read it without checking for dryRun.
            payload["created"] = 0;
        }
        return FeatureApiResult.Success(payload);
    }

    /// <summary>
    /// Collects the curves a gap scan runs on. Returns null with error set when there is no
    /// document, tolerance is not above zero, collection throws, or no curve is found; otherwise
    /// errors holds non-fatal notes such as bad handles or a hit limit.
    /// </summary>
    private static (ObjectId[] Ids, Database Db, double Tolerance, List<string> Errors)? PrepareGapScan(
        System.Text.Json.JsonElement args, out string error)
    {
        error = "";
        // Unlike WithDocument, this takes no document lock and reads the active document directly.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            error = "没有活动图纸（AutoCAD 里没有打开的 DWG）";
            return null;
        }

        var db = doc.Database;
        // The default 550 applies when tolerance is absent; an explicit 0 or negative value is
        // rejected below.
        var tolerance = FeatureApiArgs.Double(args, "tolerance", 550);
        // Tolerance is in drawing units, so 550 means 0.55 m in a millimetre drawing but 550 m in
        // a metre drawing.
        if (tolerance <= 0)
        {
            error = "tolerance 必须 > 0（图纸单位，默认 550）";
            return null;
        }
        var limit = FeatureApiArgs.Int(args, "limit", 5000);
        // A zero or negative limit falls back to the default instead of failing, unlike tolerance,
        // which is rejected.
        if (limit <= 0)
            limit = 5000;

        var errors = new List<string>();
        var handles = new List<string>();
        // Handles that are not strings, or that are blank after trimming, are ignored without a
        // note.
        foreach (var h in FeatureApiArgs.Array(args, "handles"))
        {
            if (h.ValueKind != System.Text.Json.JsonValueKind.String)
                continue;
            var text = (h.GetString() ?? "").Trim();
            if (text.Length > 0)
                handles.Add(text);
        }

        var ids = new List<ObjectId>();
        try
        {
            // Explicit handles take precedence and are not limited by limit or filtered to curves;
            // only the whole-space scan applies both.
            if (handles.Count > 0)
            {
                foreach (var handle in handles)
                {
                    // A handle that resolves to a null id is noted in errors and skipped; other
                    // ids are kept as given.
                    var id = XDataManager.ResolveHandle(db, handle);
                    if (id.IsNull)
                        errors.Add("句柄无效或已删除：" + handle);
                    else
                        ids.Add(id);
                }
            }
            else
            {
                // The scan reads the current space, not the model space entry of the block table.
                using var tr = db.TransactionManager.StartTransaction();
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    // The check runs before the next entity is read, so at most limit curves are
                    // kept; non-curve entities do not count toward the limit, and the note is
                    // added only when a further entity exists past the limit.
                    if (ids.Count >= limit)
                    {
                        errors.Add($"超过 limit={limit}，只扫描了前 {limit} 个图元");
                        break;
                    }
                    // Curve is the common base of lines, arcs, circles, polylines and splines, so
                    // any of them can take part in gap detection.
                    if (tr.GetObject(id, OpenMode.ForRead) is Curve)
                        ids.Add(id);
                }
                tr.Commit();
            }
        }
        catch (Exception ex)
        {
            error = "收集图元失败：" + ex.GetType().Name + ": " + ex.Message;
            return null;
        }

        // When every handle was invalid, only this message is returned; the per-handle notes
        // gathered in errors are not.
        if (ids.Count == 0)
        {
            error = "没有可检测的曲线（handles 为空且模型空间没有曲线）";
            return null;
        }
        return (ids.ToArray(), db, tolerance, errors);
    }

    private static Dictionary<string, object?> GapPayload(List<GapExtendCommand.GapBridge> gaps, double tolerance, List<string> errors)
    {
        // Each gap becomes a from/to pair of endpoints with its length, listed in the order
        // DetectGaps returned them.
        var list = new List<Dictionary<string, object?>>();
        var total = 0.0;
        foreach (var gap in gaps)
        {
            // totalGap sums the unrounded lengths and rounds once, so it can differ from the sum
            // of the rounded per-gap lengths; for example gaps of 0.0004 and 0.0004 give totalGap
            // 0.001 while each listed length is 0.
            total += gap.Length;
            // Endpoint coordinates are left unrounded, unlike the length.
            list.Add(new Dictionary<string, object?>
            {
                ["from"] = new Dictionary<string, object?> { ["x"] = gap.P1.X, ["y"] = gap.P1.Y, ["z"] = gap.P1.Z },
                ["to"] = new Dictionary<string, object?> { ["x"] = gap.P2.X, ["y"] = gap.P2.Y, ["z"] = gap.P2.Z },
                ["length"] = Math.Round(gap.Length, 3),
            });
        }
        // tolerance echoes the value actually used, including the default 550 when none was given.
        return new Dictionary<string, object?>
        {
            ["tolerance"] = tolerance,
            ["count"] = list.Count,
            ["totalGap"] = Math.Round(total, 3),
            ["gaps"] = list,
            ["errors"] = errors,
        };
    }
}
