/*
 * Exposes municipal and landscape quantity takeoff both as AutoCAD commands and as JSON routes
 * dispatched through ApiInvoke. Commands load a rule library from a data folder, turn selected or
 * model-space objects into road, pipe and block records, run MunicipalCalculator and write CSV
 * results. The calculate route builds the same records from JSON arguments instead of the drawing
 * and sends them through the same calculator. Model routes create, list and total 3D members
 * tagged with CADQTO_MUNICIPAL XData while holding a document lock, and the trench route computes
 * earthwork from arguments alone. Activate must run before SelfTest, because the self-test reads
 * the menu binding kept in _bind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Features.Civil;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Municipal
{
    /// <summary>市政算量：外部 API 由调用方把道路/管道/构筑物作为参数传进来，<b>不读图纸</b>。
    ///
    ///   兼用：同时注册 CAD 命令；菜单由 <see cref="MenuData"/> 声明。</summary>
    public sealed class MunicipalFeature : IFeatureApi, IFeature, IFeatureSelfTest
    {
        /// <summary>
        /// Menu binding result saved by Activate; SelfTest treats a null value as a failure, so the
        /// self-test can only pass on an instance that has been activated.
        /// </summary>
        private FeatureMenuBinder.Result _bind;

        // ---------- 命令入口 ----------
        [CadCommand("SZ_XZ")]
        public static void RunTakeoff(FeatureContext context) => Takeoff(context, DataDir());

        /// <summary>
        /// Same takeoff as SZ_XZ but with scanAll set, so candidates come from the whole model
        /// space instead of the user's selection, and the candidate count is logged.
        /// </summary>
        [CadCommand("SZ_QT")]
        public static void RunTakeoffAll(FeatureContext context) => Takeoff(context, DataDir(), scanAll: true);

        /// <summary>
        /// Prints the road, pipe and block rules from rules.json in the data folder returned by
        /// DataDir.
        /// </summary>
        [CadCommand("SZ_GZ")]
        public static void RunShowRules(FeatureContext context) => ShowRules(context, DataDir());

        /// <summary>
        /// Writes the layer of the current object into the rule library's exclusions through
        /// TakeoffShell, so later takeoffs skip that layer.
        /// </summary>
        [CadCommand("SZ_LH")]
        public static void RunExcludeLayer(FeatureContext context) => ExcludeLayer(context, DataDir());

        /// <summary>
        /// Overload resolution sends this one-argument command to the private two-argument
        /// RunSelfCheck with the data folder; it does not call itself.
        /// </summary>
        [CadCommand("SZ_ZJ")]
        public static void RunSelfCheck(FeatureContext context) => RunSelfCheck(context, DataDir());

        // ---------- 参数化命令：纯几何建模，不依赖图纸 ----------
        [CadCommand("SZ_M_SL")] public static void RunModelTakeoff(FeatureContext context) => MunicipalModelingCommands.Takeoff(context);
        /// <summary>
        /// The grid and TIN earthwork commands go to MunicipalEarthworkCommands; the trench command
        /// below is the one whose calculation is also exposed as the sz.trench.run route.
        /// </summary>
        [CadCommand("SZFGW")]  public static void RunGridEarthwork(FeatureContext context) => MunicipalEarthworkCommands.GridMethod(context);
        [CadCommand("GWTWF")]  public static void RunTrenchEarthwork(FeatureContext context) => MunicipalTrenchCommands.Run(context);
        [CadCommand("SZTIN")] public static void RunTinEarthwork(FeatureContext context) => MunicipalEarthworkCommands.TinMethod(context);
        /// <summary>
        /// Each modeling command passes the context through unchanged; prompts, geometry and XData
        /// writing all happen in MunicipalModelingCommands.
        /// </summary>
        [CadCommand("SZ_M_PIPE")]   public static void RunPipe(FeatureContext context)   => MunicipalModelingCommands.Pipe(context);
        [CadCommand("SZ_M_ROAD")]   public static void RunRoad(FeatureContext context)   => MunicipalModelingCommands.Road(context);
        [CadCommand("SZ_M_CURB")]   public static void RunCurb(FeatureContext context)   => MunicipalModelingCommands.Curb(context);
        [CadCommand("SZ_M_WALK")]   public static void RunSidewalk(FeatureContext context) => MunicipalModelingCommands.Sidewalk(context);
        [CadCommand("SZ_M_GUTTER")] public static void RunGutter(FeatureContext context)  => MunicipalModelingCommands.Gutter(context);
        [CadCommand("SZ_M_WELL")]   public static void RunManhole(FeatureContext context) => MunicipalModelingCommands.Manhole(context);
        [CadCommand("SZ_M_INLET")]  public static void RunCatchBasin(FeatureContext context) => MunicipalModelingCommands.CatchBasin(context);

        /// <summary>
        /// Landscape members (trees, shrubs, lawns, paving, fences, walls) follow the same pattern
        /// as the civil members above.
        /// </summary>
        [CadCommand("SZ_M_TREE")]       public static void RunTree(FeatureContext context)      => MunicipalModelingCommands.Tree(context);
        [CadCommand("SZ_M_SHRUB")]      public static void RunShrub(FeatureContext context)     => MunicipalModelingCommands.Shrub(context);
        [CadCommand("SZ_M_LAWN")]       public static void RunLawn(FeatureContext context)      => MunicipalModelingCommands.Lawn(context);
        [CadCommand("SZ_M_PAVE")]       public static void RunPaving(FeatureContext context)    => MunicipalModelingCommands.Paving(context);
        [CadCommand("SZ_M_FENCE")]      public static void RunFence(FeatureContext context)     => MunicipalModelingCommands.Fence(context);
        [CadCommand("SZ_M_WALL")]       public static void RunLandscapeWall(FeatureContext context) => MunicipalModelingCommands.LandscapeWall(context);

        /// <summary>
        /// Rockery and pool members are also created by MunicipalModelingCommands.
        /// </summary>
        [CadCommand("SZ_M_ROCK")]  public static void RunRockery(FeatureContext context)   => MunicipalModelingCommands.Rockery(context);
        [CadCommand("SZ_M_POOLW")] public static void RunPoolWall(FeatureContext context)  => MunicipalModelingCommands.PoolWall(context);
        [CadCommand("SZ_M_POOLF")] public static void RunPoolFloor(FeatureContext context) => MunicipalModelingCommands.PoolFloor(context);

        // ---------- 市政构筑物：隧道 + 明渠箱涵 + 桥梁 ----------
        [CadCommand("SZ_M_TSUP")]    public static void RunTunnelSupport(FeatureContext context)  => MunicipalBridgeModeling.TunnelSupport(context);
        /// <summary>
        /// Tunnel lining, invert, support and portal commands go to MunicipalBridgeModeling,
        /// whereas the whole-tunnel command further down goes to MunicipalModelingCommands.
        /// </summary>
        [CadCommand("SZ_M_TLINING")] public static void RunTunnelLining(FeatureContext context)   => MunicipalBridgeModeling.TunnelLining(context);
        [CadCommand("SZ_M_TINVERT")] public static void RunTunnelInvert(FeatureContext context)   => MunicipalBridgeModeling.TunnelInvert(context);
        [CadCommand("SZ_M_ACULV")]   public static void RunArchCulvert(FeatureContext context)   => MunicipalBridgeModeling.ArchCulvert(context);
        [CadCommand("SZ_M_CHEAD")]   public static void RunCulvertHeadwall(FeatureContext context) => MunicipalBridgeModeling.CulvertHeadwall(context);
        [CadCommand("SZ_M_PCULV")]   public static void RunPipeCulvert(FeatureContext context)   => MunicipalModelingCommands.PipeCulvert(context);
        [CadCommand("SZ_M_BCULV")]   public static void RunBoxCulvert(FeatureContext context)    => MunicipalModelingCommands.BoxCulvert(context);
        /// <summary>
        /// Bridge deck, pipe culvert and box culvert use MunicipalModelingCommands; the other
        /// bridge parts use MunicipalBridgeModeling.
        /// </summary>
        [CadCommand("SZ_M_DECK")]    public static void RunBridgeDeck(FeatureContext context)    => MunicipalModelingCommands.BridgeDeck(context);
        [CadCommand("SZ_M_QPILE")]   public static void RunBridgePile(FeatureContext context)    => MunicipalBridgeModeling.BridgePile(context);
        [CadCommand("SZ_M_PIER")]    public static void RunPier(FeatureContext context)          => MunicipalBridgeModeling.Pier(context);
        [CadCommand("SZ_M_PCAP")]    public static void RunPierCap(FeatureContext context)       => MunicipalBridgeModeling.PierCap(context);
        [CadCommand("SZ_M_GIRDER")]  public static void RunGirder(FeatureContext context)        => MunicipalBridgeModeling.Girder(context);
        [CadCommand("SZ_M_BEARING")] public static void RunBearing(FeatureContext context)       => MunicipalBridgeModeling.Bearing(context);
        [CadCommand("SZ_M_EJOINT")]  public static void RunExpansionJoint(FeatureContext context) => MunicipalBridgeModeling.ExpansionJoint(context);
        [CadCommand("SZ_M_BPARA")]   public static void RunBridgeParapet(FeatureContext context) => MunicipalBridgeModeling.BridgeParapet(context);
        /// <summary>
        /// The whole-tunnel command uses the modeling commands class, not the bridge modeling class
        /// used by its sub-parts.
        /// </summary>
        [CadCommand("SZ_M_TUNNEL")]  public static void RunTunnel(FeatureContext context)         => MunicipalModelingCommands.Tunnel(context);
        [CadCommand("SZ_M_TPORTAL")] public static void RunTunnelPortal(FeatureContext context)   => MunicipalBridgeModeling.TunnelPortal(context);

        // ========================================================================
        // 外部 API
        // ========================================================================

        private static readonly FeatureApiOperation[] ApiOps =
        {
            new FeatureApiOperation
            {
                // Pure calculation route: roads expand into one line per structure layer, pipes
                // are measured by length and blocks by count. Records whose layer or block matches
                // no rule are reported in errors rather than guessed. ReplacesRoutes lists the
                // command-style routes this operation stands for.
                Route = "municipal.calculate",
                Title = "市政算量（道路/管道/构筑物参数 → 清单量）",
                Description = "道路按图层匹配规则后**展开成每个结构层一条量**（面积×层厚，或按面积计量）；管道按延长米；构筑物按座。纯函数，不读图纸。\n" +
                              "roads[].layer / pipes[].layer 是匹配键（如「道路」「雨水-DN600」），blocks[].blockName 是块名、blocks[].layer 可选。\n" +
                              "图层没有规则时**不猜**：该条进 errors，不出量。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{" +
                    "\"roads\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"layer\":{\"type\":\"string\"},\"area\":{\"type\":\"number\"},\"quantity\":{\"type\":\"integer\"},\"code\":{\"type\":\"string\"}},\"required\":[\"layer\",\"area\"]}}," +
                    "\"pipes\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"layer\":{\"type\":\"string\"},\"length\":{\"type\":\"number\"},\"quantity\":{\"type\":\"integer\"},\"code\":{\"type\":\"string\"}},\"required\":[\"layer\",\"length\"]}}," +
                    "\"blocks\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"blockName\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"},\"count\":{\"type\":\"integer\"}},\"required\":[\"blockName\"]}}," +
                    "\"rules\":{\"type\":\"object\",\"description\":\"自定义规则库；省略则用内置默认规则\"}," +
                    "\"detail\":{\"type\":\"boolean\",\"description\":\"是否返回逐条明细，默认 true\"}" +
                    "}}",
                ReadOnly = true,
                ReplacesRoutes = new[] { "CADQTO_SZ_XZ", "CADQTO_SZ_QT" },
            },
            new FeatureApiOperation
            {
                Route = "municipal.rules.default",
                Title = "市政默认规则库",
                Description = "返回内置默认规则库（道路结构层/管道/构筑物清单项与匹配关键字）。只读。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
                ReadOnly = true,
                ReplacesRoutes = new[] { "CADQTO_SZ_GZ" },
            },
        };

        /// <summary>
        /// Model routes. Create and takeoff are marked not read-only because create adds entities
        /// and takeoff, by default, writes bill-of-quantities XData back onto entities.
        /// </summary>
        private static readonly FeatureApiOperation[] ModelOps = new[]
        {
            new FeatureApiOperation
            {
                // Describes the member kinds and their fields. Geometry follows the unit argument,
                // while returned quantities are always in SI.
                Route = "municipal.model.schema",
                Title = "市政/园林三维构件规范（13 类）",
                Description = "市政：road_layer（道路结构层）/ pipe（管道）/ manhole（检查井）/ catch_basin（雨水口）/\n" +
                              "curb（路缘石）/ gutter（排水沟）/ sidewalk（人行道）；\n" +
                              "园林：tree（乔木）/ shrub（灌木）/ lawn（草坪）/ paving（园路铺装）/ fence（围栏）/ landscape_wall（景墙）。\n" +
                              "字段全部英文全称，几何单位由 unit 决定（默认 mm），返回的量恒为 SI。**建模前先读它**。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{}}",
                ReadOnly = true,
            },
            new FeatureApiOperation
            {
                Route = "municipal.model.create",
                Title = "创建市政/园林三维构件（写图）",
                Description = "按参数生成三维实体并写 XData（APPID=CADQTO_MUNICIPAL）。\n" +
                              "道路结构层**一层一个构件**（specification 写 面层/基层/垫层，代码用 DL1-面层 区分）；\n" +
                              "轴线族（pipe/curb/gutter/fence/landscape_wall）用 start_point/end_point，z 是中心标高；\n" +
                              "乔木给 height（树高）+ diameter（胸径）+ crown_diameter（冠幅），规格写树种。\n" +
                              "**会修改当前图形**。批量：items 数组；失败逐条返回。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{\"items\":{\"type\":\"array\",\"items\":{\"type\":\"object\"}},\"layer\":{\"type\":\"string\",\"description\":\"统一图层；省略则按类型放 市政-道路/园林-乔木…\"}},\"required\":[\"items\"]}",
                ReadOnly = false,
            },
            new FeatureApiOperation
            {
                Route = "municipal.model.list",
                Title = "列出图中的市政/园林三维构件（只读）",
                Description = "扫描模型空间，按 XData 找出所有市政/园林三维构件并返回参数与量。\nkind/code/layer 为包含匹配过滤；limit 默认 200。只读。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{\"kind\":{\"type\":\"string\"},\"code\":{\"type\":\"string\"},\"layer\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"}},\"required\":[]}",
                ReadOnly = true,
            },
            new FeatureApiOperation
            {
                Route = "municipal.model.takeoff",
                Title = "市政/园林三维模型算量（默认回写清单编码）",
                Description = "把图中所有市政/园林三维构件汇总成清单量（复用市政规则库的 model 段）。\n" +
                              "道路层按 m²（规格 面层/基层/垫层 分项）、管道按 m、检查井/雨水口按座、\n" +
                              "乔木/灌木按株、草坪/铺装按 m²、围栏按 m、景墙按 m³。不做构件间扣减。**副作用**：默认把清单编码/名称/量回写到图元 XData（summary.writtenBack 给条数）；只要读数就传 writeBack:false。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{\"rules\":{\"type\":\"object\",\"description\":\"自定义规则库；省略用内置\"},\"detail\":{\"type\":\"boolean\"}},\"required\":[]}",
                ReadOnly = false,
            },
        };

        /// <summary>
        /// Trench earthwork route list, kept separate so ApiInvoke can send every sz.trench.* route
        /// to InvokeTrenchApi.
        /// </summary>
        private static readonly FeatureApiOperation[] TrenchOps = new[]
        {
            new FeatureApiOperation
            {
                // Only coordinates, diameter, sand and foundation sizes, bottom width, manhole
                // sizes, backfill layer thicknesses and terrain points are scaled by unit in
                // ApiTrenchRun. Rule values such as workingSpace, slopeRatio, slopeStartDepth and
                // sampleStep are used exactly as given, in metres.
                Route = "sz.trench.run",
                Title = "管道沟槽土方（断面法，纯函数）",
                Description =
                    "中心线 + 管径 + 地面 → 逐桩断面 → 平均断面法算挖方/砂垫层/回填/余土。\n" +
                    "口径：底宽 = 显式 > 垫层宽 > (有垫层 ? D+2×sandWidthExtra : D+2×workingSpace)；\n" +
                    "面积 = (B + m·h)·h；体积 = (Aᵢ+Aᵢ₊₁)/2 × L。检查井按实：井段从沟槽剔除，井身按基坑棱台单算。\n" +
                    "★ 沟槽是线状扫掠体，**不要用两个曲面相减** —— 规范/审计都按断面积×长度。\n" +
                    "**不读图纸**。",
                ArgsSchema = "{\"type\":\"object\",\"properties\":{" +
                    "\"path\":{\"type\":\"array\",\"items\":{\"type\":\"array\"},\"description\":\"[[x,y,z],…]，z 为管中心（或管内底，见 baseline）\"}," +
                    "\"diameter\":{\"type\":\"number\",\"description\":\"管外径\"}," +
                    "\"baseline\":{\"type\":\"string\",\"description\":\"center（默认）/ invert\"}," +
                    "\"sandThickness\":{\"type\":\"number\"},\"sandWidth\":{\"type\":\"number\"}," +
                    "\"sandWidthExtra\":{\"type\":\"number\",\"description\":\"垫层每边放宽，默认 0.2\"}," +
                    "\"foundationThickness\":{\"type\":\"number\"},\"bottomWidth\":{\"type\":\"number\"}," +
                    "\"workingSpace\":{\"type\":\"number\",\"description\":\"无垫层单侧工作面，默认 0.3\"}," +
                    "\"slopeRatio\":{\"type\":\"number\",\"description\":\"放坡系数 m，默认 0.33\"}," +
                    "\"slopeStartDepth\":{\"type\":\"number\",\"description\":\"放坡起点深，默认 1.5\"}," +
                    "\"deductPipeDiameter\":{\"type\":\"number\",\"description\":\"回填扣管阈值，默认 0.2\"}," +
                    "\"coexistFactor\":{\"type\":\"number\",\"description\":\"同槽系数（2管0.9/3管0.8），默认 1\"}," +
                    "\"manholeWorkingSpace\":{\"type\":\"number\",\"description\":\"井位单侧工作面，默认 0.3；同时决定井段剔除长度\"}," +
                    "\"layers\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":" +
                        "{\"name\":{\"type\":\"string\"},\"thickness\":{\"type\":\"number\"},\"itemCode\":{\"type\":\"string\"},\"surroundsPipe\":{\"type\":\"boolean\"}}," +
                        "\"description\":\"分层回填，从管顶往上；最后一层 thickness=0 表示到地面\"}}," +
                    "\"sampleStep\":{\"type\":\"number\",\"description\":\"断面间距，默认 2\"}," +
                    "\"groundZ\":{\"type\":\"number\",\"description\":\"水平地面标高（与 terrainPoints 二选一）\"}," +
                    "\"terrainPoints\":{\"type\":\"array\",\"items\":{\"type\":\"object\"},\"description\":\"[{x,y,z}] 现状地形散点\"}," +
                    "\"manholes\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":" +
                        "{\"code\":{\"type\":\"string\"},\"x\":{\"type\":\"number\"},\"y\":{\"type\":\"number\"},\"along\":{\"type\":\"number\"}," +
                        "\"across\":{\"type\":\"number\"},\"bottomZ\":{\"type\":\"number\"}},\"required\":[\"x\",\"y\"]}}," +
                    "\"unit\":{\"type\":\"string\",\"description\":\"m（默认）/ mm\"}" +
                    "},\"required\":[\"path\",\"diameter\"]}",
                ReadOnly = true,
            },
        };

        /// <summary>
        /// Built once on first access. The true flag makes the initialisation thread-safe, and
        /// callers see the operations in the order ApiOps, ModelOps, TrenchOps.
        /// </summary>
        private static readonly Lazy<FeatureApiOperation[]> AllOps =
            new Lazy<FeatureApiOperation[]>(() => ApiOps.Concat(ModelOps).Concat(TrenchOps).ToArray(), true);
        /// <summary>
        /// Every route listed here is dispatched by ApiInvoke.
        /// </summary>
        public IReadOnlyList<FeatureApiOperation> ApiOperations => AllOps.Value;

        /// <summary>
        /// Single entry point for every route. It parses argsJson once, picks a handler by route
        /// and turns any exception into a failure result.
        /// </summary>
        public FeatureApiResult ApiInvoke(string route, string argsJson)
        {
            // Parsing sits inside the try as well, so malformed argsJson returns a failure result
            // instead of throwing to the host.
            try
            {
                var args = FeatureApiArgs.Parse(argsJson);

                // These are exact, case-sensitive matches; the prefix checks after the switch
                // catch other municipal.model and sz.trench spellings.
                switch (route)
                {
                    case "municipal.calculate":     return ApiCalculate(args);
                    // The default rule set goes through ToJson and back into a plain object, so
                    // the caller receives the same JSON shape that a custom rules argument uses.
                    case "municipal.rules.default":
                        return FeatureApiResult.Success(
                            FeatureApiArgs.JsonToObject(MunicipalRuleSet.CreateDefault().ToJson()));
                    case "municipal.model.schema":
                    case "municipal.model.create":
                    case "municipal.model.list":
                    case "municipal.model.takeoff":
                        return InvokeModelApi(route, args);
                }
                // Any other municipal.model.* route also goes to InvokeModelApi, whose exact
                // switch returns the unknown-API failure for names it does not list, including
                // ones that differ only in case. A null route matches no case and throws here; the
                // catch returns that as a failure.
                if (route.StartsWith("municipal.model.", StringComparison.OrdinalIgnoreCase))
                    return InvokeModelApi(route, args);
                // InvokeTrenchApi trims and lower-cases the route, so trench routes still resolve
                // with different casing or surrounding spaces.
                if (route.StartsWith("sz.trench.", StringComparison.OrdinalIgnoreCase))
                    return InvokeTrenchApi(route, args);
                // Only routes outside both prefixes reach this failure.
                return FeatureApiResult.Fail("未知 API: " + route);
            }
            catch (Exception ex)
            {
                // The exception type name is prefixed so that, for example, a JSON parse error can
                // be told apart from a validation message.
                return FeatureApiResult.Fail(ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Validates each road, pipe and block entry into a typed record that carries its matched
        /// rule. It then runs MunicipalCalculator once over all accepted records and merges parse
        /// rejections with calculator errors.
        /// </summary>
        private static FeatureApiResult ApiCalculate(System.Text.Json.JsonElement args)
        {
            // 规则库：缺省用内置默认（库为权威，见 MunicipalRuleSet.CreateDefault）
            var rules = RulesFrom(args);
            // When detail is true, the per-object details table is added to the result next to the
            // bill lines.
            bool detail = FeatureApiArgs.Bool(args, "detail", true);

            // 不读图纸、不猜图层：图层没有规则（或没给）就报出来，不出量
            var roads = new List<MunicipalRoad>();
            var pipes = new List<MunicipalPipe>();
            var blocks = new List<MunicipalBlock>();
            var rejected = new List<string>();

            // Counters start at -1 and are incremented first inside the loop, so every continue
            // still leaves them on the current zero-based index quoted in the messages.
            int ri = -1;
            foreach (var r in FeatureApiArgs.Array(args, "roads"))
            {
                ri++;
                // Non-object entries such as numbers or strings are rejected by index and do not
                // stop the other entries.
                if (r.ValueKind != System.Text.Json.JsonValueKind.Object) { rejected.Add($"roads[{ri}]：不是对象"); continue; }
                string layer = FeatureApiArgs.String(r, "layer", "");
                double area = FeatureApiArgs.Double(r, "area", 0);
                // Quantity defaults to 1 when omitted and multiplies one outline; for example,
                // area 12 with quantity 3 describes three identical 12 m² outlines.
                int qty = FeatureApiArgs.Int(r, "quantity", 1);
                if (string.IsNullOrWhiteSpace(layer)) { rejected.Add($"roads[{ri}]：缺少 layer（匹配键）"); continue; }
                // A missing area reads as 0 and is rejected here, as is any negative value.
                if (area <= 0) { rejected.Add($"roads[{ri}]（{layer}）：area 必须 > 0（轮廓应为闭合多段线）"); continue; }
                if (qty <= 0) { rejected.Add($"roads[{ri}]（{layer}）：quantity 必须 > 0"); continue; }
                // RoadFor resolves the rule from the layer text, and the matched rule travels with
                // the record into the calculator; a layer with no rule is rejected by name.
                var rule = rules.RoadFor(layer);
                if (rule == null) { rejected.Add($"roads[{ri}]：图层「{layer}」没有道路规则（在 rules.roads 里加 layerContains）"); continue; }
                roads.Add(new MunicipalRoad { Layer = layer, Code = FeatureApiArgs.String(r, "code", ""), Area = area, Quantity = qty, Rule = rule });
            }

            int pi = -1;
            foreach (var p in FeatureApiArgs.Array(args, "pipes"))
            {
                pi++;
                if (p.ValueKind != System.Text.Json.JsonValueKind.Object) { rejected.Add($"pipes[{pi}]：不是对象"); continue; }
                string layer = FeatureApiArgs.String(p, "layer", "");
                // A missing length reads as 0 and is rejected by the check below.
                double len = FeatureApiArgs.Double(p, "length", 0);
                int qty = FeatureApiArgs.Int(p, "quantity", 1);
                if (string.IsNullOrWhiteSpace(layer)) { rejected.Add($"pipes[{pi}]：缺少 layer（匹配键）"); continue; }
                if (len <= 0) { rejected.Add($"pipes[{pi}]（{layer}）：length 必须 > 0"); continue; }
                if (qty <= 0) { rejected.Add($"pipes[{pi}]（{layer}）：quantity 必须 > 0"); continue; }
                // Pipe rules are looked up by layer text the same way as road rules.
                var rule = rules.PipeFor(layer);
                if (rule == null) { rejected.Add($"pipes[{pi}]：图层「{layer}」没有管道规则（在 rules.pipes 里加 layerContains）"); continue; }
                pipes.Add(new MunicipalPipe { Layer = layer, Code = FeatureApiArgs.String(p, "code", ""), Length = len, Quantity = qty, Rule = rule });
            }

            int bi = -1;
            foreach (var b in FeatureApiArgs.Array(args, "blocks"))
            {
                bi++;
                if (b.ValueKind != System.Text.Json.JsonValueKind.Object) { rejected.Add($"blocks[{bi}]：不是对象"); continue; }
                string name = FeatureApiArgs.String(b, "blockName", "");
                string layer = FeatureApiArgs.String(b, "layer", "");
                // Count defaults to 1; an explicit 0 or a negative count is rejected.
                int cnt = FeatureApiArgs.Int(b, "count", 1);
                if (string.IsNullOrWhiteSpace(name)) { rejected.Add($"blocks[{bi}]：缺少 blockName"); continue; }
                if (cnt <= 0) { rejected.Add($"blocks[{bi}]（{name}）：count 必须 > 0"); continue; }
                // 有层就按层匹配（带回退）；两者对不上时块名规则仍然生效
                var rule = rules.BlockFor(name, string.IsNullOrWhiteSpace(layer) ? null : layer);
                // Block rules are chosen from the block name, with the layer used only when given;
                // a blank layer is passed as null.
                if (rule == null) { rejected.Add($"blocks[{bi}]：块「{name}」没有规则（在 rules.blocks 里加 blockContains）"); continue; }
                blocks.Add(new MunicipalBlock { BlockName = name, Layer = layer, Count = cnt, Rule = rule });
            }

            // Only accepted records reach the calculator. Its errors are appended after the parse
            // rejections, so errors lists road, pipe and block entry problems first and
            // calculation problems last.
            var res = MunicipalCalculator.Calculate(rules, roads, pipes, blocks);
            var errors = new List<string>(rejected);
            errors.AddRange(res.Errors);

            // Summary counts are of accepted records only; rejected entries appear only in errors.
            var data = new Dictionary<string, object>
            {
                ["lines"] = TakeoffApiJson.Lines(res.Lines),
                ["errors"] = errors,
                ["summary"] = new Dictionary<string, object>
                {
                    ["roads"] = roads.Count, ["pipes"] = pipes.Count, ["blocks"] = blocks.Count, ["lines"] = res.Lines.Count,
                },
            };
            // Details are attached only on request, which keeps responses small when detail is
            // false.
            if (detail) data["details"] = TakeoffApiJson.Details(res.Details);
            return FeatureApiResult.Success(data);
        }

        /// <summary>规则库：默认取内置（权威，见 MunicipalRuleSet.CreateDefault）。</summary>
        internal static MunicipalRuleSet RulesFrom(System.Text.Json.JsonElement args)
        {
            // Default value only satisfies the ref parameter; it is read only when TryGet
            // succeeds.
            System.Text.Json.JsonElement rules = default;
            // A missing rules property falls back to the built-in library.
            if (!FeatureApiArgs.TryGet(args, "rules", ref rules))
                return MunicipalRuleSet.CreateDefault();
            // An explicit JSON null also means the built-in library.
            if (rules.ValueKind == System.Text.Json.JsonValueKind.Null)
                return MunicipalRuleSet.CreateDefault();
            // A string value is treated as JSON text and parsed; any other kind is passed as its
            // raw JSON, so both an embedded object and a JSON-encoded string are accepted.
            return MunicipalRuleSet.FromJson(rules.ValueKind == System.Text.Json.JsonValueKind.String
                ? rules.GetString()
                : rules.GetRawText());
        }

        /// <summary>
        /// Runs a real municipal.calculate call for a 12 m² road on layer 道路 with detail off. It
        /// checks that the first bill line's quantity is 1.2 within 1e-9 and returns null on
        /// success or a reason on failure.
        /// </summary>
        private string SelfTestApi()
        {
            // This goes through ApiInvoke itself, so argument parsing, route dispatch and result
            // building are all exercised.
            var r = ApiInvoke("municipal.calculate", "{\"roads\":[{\"layer\":\"道路\",\"area\":12}],\"detail\":false}");
            if (!r.Ok) return "API 调用失败：" + r.Error;
            // Reads the lines list back out of the result object the way an external caller would.
            var lines = FeatureApiArgs.ListOf(r.Data, "lines");
            if (lines.Count == 0) return "API 没有算出道路结构层量（道路 12 m²）";
            // If quantity is missing, TryNumber fails and this mismatch message is returned, with
            // qty left at its default.
            if (!FeatureApiArgs.TryNumber(lines[0], "quantity", out var qty) || Math.Abs(qty - 1.2) > 1e-9)
                return $"API 算错：道路 12 m² 首层应为 1.2（实际 {qty}）";
            // 自检只证明 API 通路
            return null;
        }

        // ========================================================================
        // 生命周期
        // ========================================================================

        public void Activate(FeatureContext context)
        {
            // Binds the menu entries declared in MenuData against this assembly's command methods;
            // the result is kept for SelfTest.
            _bind = FeatureMenuBinder.Bind(context, MenuData.Entries, GetType().Assembly);
            // A binding problem is logged but does not stop activation; SelfTest reports it again
            // later.
            if (!_bind.Ok) context.Services.Log("[市政] 菜单绑定异常：" + _bind.Describe());
            context.Services.Log($"[{context.FeatureId}] 已激活（{_bind.Registered} 个菜单项）");
        }

        public string SelfTest()
        {
            // Checked in order: binding present, binding valid, file-based sample check, API
            // sample check. The first failure wins.
            if (_bind == null) return "**未通过**：菜单未绑定（自检必须在已激活的实例上跑）";
            if (!_bind.Ok) return "**未通过**：菜单绑定异常 —— " + _bind.Describe();

            string dir = DataDir();
            // Loads rules.json from the same data folder the commands use, so the self-test checks
            // the rules currently installed there.
            var rules = MunicipalRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"), null);
            // MunicipalSelfCheck writes its report to selfcheck.txt in dir, which the failure
            // messages point to.
            MunicipalSelfCheck.Run(rules, dir, out bool selfOk);
            if (!selfOk) return "**未通过**：算例不符（详见 selfcheck.txt）";

            // The API check runs only after the file-based sample check passes.
            string api = SelfTestApi();
            if (api != null) return "**未通过**：" + api + "（详见 selfcheck.txt）";
            // The reported API count is the length of ApiOps only, not of the model or trench
            // routes.
            return $"通过：道路 12 m² / 给水 10 m / 检查井 2 座；API {ApiOps.Length} 条正常";
        }

        // ========================================================================
        // 市政自检 / 算量 / 规则 / 排除（TakeoffShell 壳体）
        // ========================================================================

        private static void RunSelfCheck(FeatureContext context, string dir)
        {
            // TakeoffShell supplies the common self-check flow. The rule loader and a runner
            // returning the report, the pass flag and the report path are plugged in as lambdas.
            TakeoffShell.SelfCheck(context, dir, "市政",
                () => MunicipalRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json")),
                rules => { bool ok; return (MunicipalSelfCheck.Run(rules, dir, out ok), ok, Path.Combine(dir, "selfcheck.txt")); });
        }

        /// <summary>
        /// Returns the folder holding rules.json, result.csv, details.csv and selfcheck.txt.
        /// </summary>
        public static string DataDir()
        {
            string env = Environment.GetEnvironmentVariable("CADQTO_MUNICIPAL_DIR");
            // A non-blank CADQTO_MUNICIPAL_DIR overrides the default; a variable set to only
            // spaces is ignored.
            if (!string.IsNullOrWhiteSpace(env)) return env;
            // Default is CadQto\Municipal under the user's roaming application data folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "Municipal");
        }

        /// <summary>
        /// Command-side takeoff. It collects ids, converts them into records inside one
        /// transaction, calculates, writes result.csv and details.csv, then logs suggestions for
        /// unmatched layers and blocks. Every failure is logged; nothing is thrown to AutoCAD.
        /// </summary>
        private static void Takeoff(FeatureContext context, string dir, bool scanAll = false)
        {
            // Uses whichever drawing is active when the command runs; with no document it logs and
            // returns.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { context.Services.Log("[市政] 没有活动文档"); return; }
            try
            {
                // The data folder is created before rules.json is loaded and before the CSV files
                // are written.
                Directory.CreateDirectory(dir);
                var rules = MunicipalRuleSet.LoadOrCreate(Path.Combine(dir, "rules.json"));

                // With scanAll the candidates are model-space polylines, lines and block
                // references; otherwise the implied or prompted selection is used.
                ObjectId[] ids = scanAll ? CollectModelSpace(doc) : PickSelection(doc);
                if (ids == null || ids.Length == 0) { context.Services.Log("[市政] 未选择图元"); return; }
                // Logged only for full scans, where the candidate count is not obvious to the
                // user.
                if (scanAll) context.Services.Log($"[市政] 全图扫描：{ids.Length} 个候选图元（多段线/直线/块参照）");

                MunicipalSelectionSource.Result sel;
                // The transaction gives read access to the entities; it is committed once
                // FromSelection returns, and only sel is used afterwards.
                using (var trans = doc.TransactionManager.StartTransaction())
                {
                    sel = MunicipalSelectionSource.FromSelection(doc.Database, trans, ids, rules);
                    trans.Commit();
                }
                // Excluded objects are those filtered out by the rule library's exclusions; the
                // count and layer names are listed so the user can verify them.
                if (sel.ExcludedCount > 0)
                    context.Services.Log($"[市政] 按规则排除 {sel.ExcludedCount} 个图元"
                        + $"（{sel.ExcludedLayers.Count} 个图层：{string.Join("、", sel.ExcludedLayers)}）");
                // Per-object problems are summarised before the "nothing recognised" check, so
                // that message can refer back to them.
                foreach (var e in sel.ErrorSummary())
                    context.Services.Log("[市政] " + e);

                // Stops before calculating when no road, pipe or block was recognised, leaving any
                // earlier result.csv in place.
                if (sel.Roads.Count == 0 && sel.Pipes.Count == 0 && sel.Blocks.Count == 0)
                {
                    context.Services.Log($"[市政] 没有识别出可算的对象（共 {ids.Length} 个图元，见上面的原因）");
                    return;
                }

                // Same calculator as the API route, fed from the drawing instead of JSON.
                var r = MunicipalCalculator.Calculate(rules, sel.Roads, sel.Pipes, sel.Blocks);
                foreach (string e in r.Errors) context.Services.Log("[市政] " + e);
                // Records can exist yet produce no line when no bill item can be attached; this
                // ends the command without writing CSV files.
                if (r.Lines.Count == 0)
                {
                    context.Services.Log("[市政] 识别到对象，但没有一条能挂到清单项（见上面的原因）");
                    return;
                }

                // result.csv and details.csv are overwritten on every successful run.
                string csv = Path.Combine(dir, "result.csv");
                TakeoffCsv.Write(csv, r.Lines);
                string details = Path.Combine(dir, "details.csv");
                TakeoffDetailCsv.Write(details, "市政", r.Details);

                context.Services.Log($"[市政] 识别 道路 {sel.Roads.Count} 块 / 管道 {sel.Pipes.Count} 段 / "
                    + $"构筑物 {sel.Blocks.Count} 个（选中 {ids.Length} 个图元）"
                    + $" → 清单量 {r.Lines.Count} 条；结果：{csv}");
                context.Services.Log($"[市政] 明细 {r.Details.Count} 行 → {details}");

                // Writes a suggestion file only for closed layers, open layers and blocks that
                // matched no rule; an empty path with an error text means the write failed.
                string suggPath = MunicipalRuleSuggestions.Write(
                    sel.NoRuleClosedLayers, sel.NoRuleOpenLayers, sel.NoRuleBlocks, dir, out string suggError);
                if (!string.IsNullOrEmpty(suggPath))
                    context.Services.Log("[市政] 有图层/块没算进去 → 建议规则片段：" + suggPath
                        + "（是道路/管道/构筑物就填编码；不是就 CADQTO_SZ_LH 拉黑）");
                else if (!string.IsNullOrEmpty(suggError))
                    context.Services.Log("[市政] 建议片段写入失败：" + suggError);

                // Each bill line is echoed to the log after the file paths.
                foreach (var l in r.Lines) context.Services.Log("    " + l);
                // The log reminds the user that trench earthwork is not part of this takeoff and
                // that road layer quantities come from rule-library thicknesses.
                context.Services.Log("[市政] 注意：**未计算土方与沟槽开挖**（需要原地面/设计标高与放坡系数）；"
                    + "道路结构层按规则库给定层厚计算，请核对实际设计厚度。");
                // The rule library's note is shown only when it is set.
                if (!string.IsNullOrEmpty(rules.Note)) context.Services.Log("[市政] 规则说明：" + rules.Note);
            }
            catch (Exception ex)
            {
                context.Services.Log("[市政] 算量失败：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>没有预选就在命令行里选。</summary>
        private static ObjectId[] PickSelection(Document doc)
        {
            // Uses the implied selection when objects were already selected before the command
            // started.
            Editor ed = doc.Editor;
            PromptSelectionResult prev = ed.SelectImplied();
            if (prev.Status == PromptStatus.OK && prev.Value != null && prev.Value.Count > 0)
                return prev.Value.GetObjectIds();
            // Otherwise prompts on the command line; the result may be null or empty, which
            // Takeoff treats as nothing selected.
            return CadPrompt.SelectIds(ed, "要算量的市政图元", null);
        }

        /// <summary>
        /// 全图扫描：遍历模型空间。
        /// 图层/块名的过滤由 <see cref="MunicipalSelectionSource"/> 按规则执行。
        /// </summary>
        private static ObjectId[] CollectModelSpace(Document doc)
            => TakeoffShell.CollectModelSpace(doc, TakeoffShell.Collect.LinearAndBlock);

        /// <summary>排除当前图层（写进规则库）</summary>
        private static void ExcludeLayer(FeatureContext context, string dir)
            => TakeoffShell.ExcludeLayer(context, dir, "市政");

        /// <summary>
        /// Returns whatever TakeoffShell.LayerFromImpliedSelection reports for the given document.
        /// </summary>
        private static string LayerFromImpliedSelection(Document doc)
            => TakeoffShell.LayerFromImpliedSelection(doc);

        /// <summary>
        /// Lists every road rule with its structure layers, then pipe and block rules, each on one
        /// log line.
        /// </summary>
        private static void ShowRules(FeatureContext context, string dir)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "rules.json");
            var rules = MunicipalRuleSet.LoadOrCreate(path);
            context.Services.Log("[市政] 规则库：" + path);
            // By-area structure layers print without a thickness; other layers show their
            // thickness in metres. For example, a layer with thickness 0.2 prints as 厚0.2m.
            foreach (var rd in rules.Roads)
                context.Services.Log("[市政] 道路「" + rd.LayerContains + "」："
                    + string.Join("；", rd.Structure.Select(l => $"{l.ItemCode} {l.ItemName} {l.Unit}" + (l.ByArea ? "" : $" 厚{l.Thickness}m"))));
            context.Services.Log("[市政] 管道：" + string.Join("；", rules.Pipes.Select(r => $"{r.LayerContains}→{r.ItemCode} {r.ItemName}")));
            context.Services.Log("[市政] 构筑物：" + string.Join("；", rules.Blocks.Select(r => $"{r.BlockContains}→{r.ItemCode} {r.ItemName}")));
        }

        // 参数化：纯几何建模，不依赖图纸
        // ========================================================================

        private FeatureApiResult InvokeModelApi(string route, System.Text.Json.JsonElement args)
        {
            // Exact route names only; mixed-case routes forwarded by ApiInvoke end up in the
            // default failure branch.
            switch (route)
            {
                case "municipal.model.schema": return FeatureApiResult.Success(MunicipalModelKinds.Describe());
                case "municipal.model.create": return ApiModelCreate(args);
                case "municipal.model.list":   return ApiModelList(args);
                case "municipal.model.takeoff":return ApiModelTakeoff(args);
                default: return FeatureApiResult.Fail("未知 API: " + route);
            }
        }

        // ---------- 构件 JSON → 写图（必须 LockDocument） ----------

        private static FeatureApiResult ApiModelCreate(System.Text.Json.JsonElement args)
        {
            // Items are gathered before the document is touched, so an empty request fails without
            // locking anything.
            var items = JsonItems(args);
            if (items.Count == 0) return FeatureApiResult.Fail("items 不能为空");

            // All writing happens inside WithDocument, which holds the document lock for the
            // duration.
            return WithDocument(doc =>
            {
                var db = doc.Database;
                var created = new List<object>();
                var errors = new List<string>();
                var warnings = new List<string>();
                // Batch-wide layer, used only for items without their own non-blank layer string.
                string layerDefault = FeatureApiArgs.String(args, "layer", "");

                using (var trans = db.TransactionManager.StartTransaction())
                {
                    // Entities go into the current space, opened for write once for the whole
                    // batch.
                    var space = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    foreach (var entry in items)
                    {
                        // Declared outside the try so the catch can still name the component when
                        // an error happens after parsing.
                        Model3DComponent component = null;
                        try
                        {
                            // Each entry is parsed separately from its raw text, so one bad entry
                            // does not affect the others.
                            component = Model3DJson.FromJson(entry.GetRawText());
                            if (component == null) { errors.Add("构件不是对象"); continue; }

                            // Kinds outside the municipal and landscape table are rejected per
                            // item.
                            var spec = MunicipalModelKinds.Find(component.Kind);
                            if (spec == null) { errors.Add($"{component.Kind}：不是市政/园林三维构件类型"); continue; }

                            // section_shape 省略时按类型给缺省截面（显式写了一律不动）
                            if (!entry.TryGetProperty("section_shape", out _)
                                && !entry.TryGetProperty("sectionShape", out _)
                                && !string.IsNullOrWhiteSpace(spec.DefaultSectionShape))
                                component.SectionShape = spec.DefaultSectionShape;

                            // Validation runs after the default section shape is filled in, so
                            // checks that depend on the shape see the final value.
                            string validError = Model3DMath.Validate(component, spec);
                            if (validError != null) { errors.Add($"{component.Code}：{validError}"); continue; }

                            // 圆井类型允许直径优先：圆与矩形同给时明确算法并警告
                            if (component.Kind == "manhole" && component.Diameter > 0
                                && (component.Width > 0 || component.Length > 0))
                                warnings.Add($"{component.Code}：同时给了 diameter 与 width/length，按圆形井算（矩形尺寸被忽略）");
                            // 箱涵未给壁厚时提示（按实心算）
                            if (component.Kind == "box_culvert" && component.WallThickness <= 0)
                                warnings.Add($"{component.Code}：箱涵未给 wall_thickness，按实心算（体积按全断面，通常偏大）");

                            // Only a string layer property counts; a layer given as any other JSON
                            // type is ignored.
                            string rawLayer = entry.TryGetProperty("layer", out var layerEl) && layerEl.ValueKind == System.Text.Json.JsonValueKind.String
                                ? layerEl.GetString() : null;
                            // Precedence is item layer, then batch layer, then null, which leaves
                            // the layer choice to Model3DWriter.
                            string layer = !string.IsNullOrWhiteSpace(rawLayer) ? rawLayer : (string.IsNullOrWhiteSpace(layerDefault) ? null : layerDefault);

                            // Writer warnings are prefixed with the component code so batch
                            // results can be traced back to items.
                            var result = Model3DWriter.Append(trans, db, space, component, spec, "CADQTO_MUNICIPAL", layer);
                            foreach (string w in result.Warnings) warnings.Add(component.Code + "：" + w);
                            // Quantities reported here are the analytic ones from the writer's
                            // result; the solid's own volume is compared with them below.
                            var q = result.Quantities;
                            var one = new Dictionary<string, object>
                            {
                                ["handle"] = result.Handle, ["kind"] = component.Kind, ["code"] = component.Code,
                                ["layer"] = result.Layer,
                                ["volume"] = Round(q.Volume), ["area"] = Round(q.Area), ["length"] = Round(q.Length), ["count"] = q.Count,
                            };
                            // 实体体积与解析体积偏差超 2% 给提示
                            if (result.SolidVolume > 0)
                            {
                                // For example, an analytic volume of 10.0 with a solid of 10.3
                                // deviates by 3% and gets a warning, while 10.1 (1%) does not. The
                                // q.Volume > 0 test keeps the ratio from dividing by zero.
                                one["solidVolume"] = Round(result.SolidVolume);
                                if (q.Volume > 0 && Math.Abs(result.SolidVolume - q.Volume) / q.Volume > 0.02)
                                    one["warning"] = $"实体体积 {Round(result.SolidVolume)} 与解析体积 {Round(q.Volume)} 偏差超过 2%";
                            }
                            // Only successfully written items are added; failures go to errors and
                            // the loop moves on.
                            created.Add(one);
                        }
                        catch (Exception ex) { errors.Add($"{component?.Code ?? "?"}：{ex.GetType().Name} {ex.Message}"); }
                    }
                    // A single commit covers every successful item, so items that failed do not
                    // roll back the ones that were written.
                    trans.Commit();
                }
                // The call succeeds even when every item failed; callers must read count and
                // errors.
                return FeatureApiResult.Success(new Dictionary<string, object>
                {
                    ["created"] = created, ["count"] = created.Count, ["errors"] = errors, ["warnings"] = warnings,
                });
            });
        }

        private static FeatureApiResult ApiModelList(System.Text.Json.JsonElement args)
        {
            // All three filters are case-insensitive substring matches, and a blank filter is
            // skipped.
            string kindFilter = FeatureApiArgs.String(args, "kind", "");
            string codeFilter = FeatureApiArgs.String(args, "code", "");
            string layerFilter = FeatureApiArgs.String(args, "layer", "");
            // Limit defaults to 200; a limit of 0 or less returns an empty list because the check
            // runs before the first entity.
            int limit = FeatureApiArgs.Int(args, "limit", 200);

            return WithDocument(doc =>
            {
                var found = new List<object>();
                var errors = new List<string>();
                // Read-only pass: objects are opened for read and the transaction is aborted at
                // the end.
                using (var trans = doc.Database.TransactionManager.StartTransaction())
                {
                    // Scans the current space, the same space that create writes into.
                    var space = (BlockTableRecord)trans.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        // Stops as soon as limit matches have been collected, so later members are
                        // not examined.
                        if (found.Count >= limit) break;
                        if (id.IsErased) continue;
                        Entity entity;
                        // Objects that cannot be opened are skipped silently instead of failing
                        // the listing.
                        try { entity = trans.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                        if (entity == null) continue;

                        // Only entities carrying CADQTO_MUNICIPAL XData are members; everything
                        // else is skipped.
                        if (!Model3DXData.TryRead(entity, "CADQTO_MUNICIPAL", out var record)) continue;
                        if (!string.IsNullOrWhiteSpace(kindFilter) && record.Kind.IndexOf(kindFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!string.IsNullOrWhiteSpace(codeFilter) && (record.Code ?? "").IndexOf(codeFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        if (!string.IsNullOrWhiteSpace(layerFilter) && (entity.Layer ?? "").IndexOf(layerFilter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                        // The member's parameters are rebuilt from the JSON payload stored in
                        // XData, not read back from the solid.
                        var component = Model3DJson.FromJson(record.Payload);
                        if (component == null) { errors.Add($"handle {entity.Handle}: XData 载荷解析失败"); continue; }
                        var spec = MunicipalModelKinds.Find(component.Kind);
                        // A kind with no spec still gets listed, with zero quantities.
                        var q = spec == null ? new Model3DQuantities() : Model3DMath.Compute(component, spec);
                        found.Add(new Dictionary<string, object>
                        {
                            ["handle"] = entity.Handle.ToString(), ["kind"] = record.Kind, ["code"] = record.Code,
                            ["layer"] = entity.Layer, ["volume"] = Round(q.Volume), ["area"] = Round(q.Area),
                            ["length"] = Round(q.Length), ["count"] = q.Count, ["component"] = component,
                        });
                    }
                    // Nothing was changed, so aborting gives up the read transaction without
                    // committing.
                    trans.Abort();
                }
                return FeatureApiResult.Success(new Dictionary<string, object> { ["items"] = found, ["count"] = found.Count, ["errors"] = errors });
            });
        }

        private static FeatureApiResult ApiModelTakeoff(System.Text.Json.JsonElement args)
        {
            // Uses the same rules argument handling as calculate, so a custom library's model
            // section applies here too.
            var rules = RulesFrom(args);
            bool detail = FeatureApiArgs.Bool(args, "detail", true);
            // Write-back is on unless writeBack:false is passed, which turns this route into a
            // read-only call.
            bool writeBack = FeatureApiArgs.Bool(args, "writeBack", true);

            return WithDocument(doc =>
            {
                var errors = new List<string>();
                var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MUNICIPAL", errors);
                var result = Model3DTakeoff.Build(items, MunicipalModelKinds.Specs, rules.ModelItemFor);
                // Writes back only when at least one bill line exists; with no lines, writtenBack
                // is 0 and no entity is touched.
                int writtenBack = writeBack && result.Lines.Count > 0
                    ? Model3DCommandHelpers.WriteBackQuantityRecords(doc, result.Details) : 0;
                // Per-kind totals are rounded for reporting; counts and the unmatched list are
                // returned as built.
                var data = new Dictionary<string, object>
                {
                    ["lines"] = TakeoffApiJson.Lines(result.Lines),
                    ["volumeByKind"] = result.VolumeByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                    ["areaByKind"] = result.AreaByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                    ["lengthByKind"] = result.LengthByKind.ToDictionary(kv => kv.Key, kv => Round(kv.Value)),
                    ["countByKind"] = result.CountByKind, ["unmatched"] = result.Unmatched, ["errors"] = errors,
                    ["summary"] = new Dictionary<string, object> { ["members"] = items.Count, ["lines"] = result.Lines.Count, ["writtenBack"] = writtenBack },
                };
                if (detail) data["details"] = TakeoffApiJson.Details(result.Details);
                return FeatureApiResult.Success(data);
            });
        }

        // ---------- 共用原语 ----------

        private static FeatureApiResult WithDocument(Func<Document, FeatureApiResult> work)
        {
            // Runs work on the active document while holding a document lock, which an API call
            // from outside a command needs before touching the database.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return FeatureApiResult.Fail("没有打开的图形");
            DocumentLock lockDeclaration = null;
            // If locking throws, work still runs without a lock; the null check in finally copes
            // with that case.
            try { lockDeclaration = doc.LockDocument(); } catch { }
            // Exceptions from work become failure results, and the lock is released in every case.
            try { return work(doc); }
            catch (Exception ex) { return FeatureApiResult.Fail(ex.GetType().Name + ": " + ex.Message); }
            finally { lockDeclaration?.Dispose(); }
        }

        /// <summary>
        /// Accepts either an items array or a single member object with a kind property, which is
        /// treated as a one-item batch; anything else yields an empty list.
        /// </summary>
        private static List<System.Text.Json.JsonElement> JsonItems(System.Text.Json.JsonElement args)
        {
            var result = new List<System.Text.Json.JsonElement>();
            System.Text.Json.JsonElement items = default;
            if (FeatureApiArgs.TryGet(args, "items", ref items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var e in items.EnumerateArray()) result.Add(e);
            }
            else if (args.ValueKind == System.Text.Json.JsonValueKind.Object && args.TryGetProperty("kind", out _))
            {
                // The whole args object is the single item, so its own layer property also serves
                // as that item's layer.
                result.Add(args);
            }
            return result;
        }

        private static double Round(double value, int digits = 3)
        {
            // Every call in this file uses the default of 3 digits, which goes through
            // Model3DMath.RoundForReport; other digit counts round half away from zero.
            return digits == 3 ? Model3DMath.RoundForReport(value) : Math.Round(value, digits, MidpointRounding.AwayFromZero);
        }

        // ---------- 管道沟槽土方：断面法 ----------

        private static FeatureApiResult InvokeTrenchApi(string route, System.Text.Json.JsonElement args)
        {
            // Trimmed and lower-cased, so " SZ.Trench.Run " resolves to the run handler.
            switch ((route ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "sz.trench.run": return ApiTrenchRun(args);
                default: return FeatureApiResult.Fail("未知 API: " + route);
            }
        }

        /// <summary>
        /// Converts the arguments into a TrenchPipe, a TrenchRule, a TrenchOptions and a
        /// ground-height function, then runs TrenchEarthwork once and rounds every total to 3
        /// decimals.
        /// </summary>
        private static FeatureApiResult ApiTrenchRun(System.Text.Json.JsonElement args)
        {
            string unit = FeatureApiArgs.String(args, "unit", "m");
            // Any unit other than mm, including a misspelled one, is treated as metres.
            double unitScale = string.Equals(unit, "mm", StringComparison.OrdinalIgnoreCase) ? 0.001 : 1;

            // path：[[x,y,z]…]，坐标单位跟着 unit 走
            var path = new List<(double, double, double)>();
            // Points that are not arrays, or that have fewer than three numbers, are dropped;
            // extra numbers after z are ignored. A non-numeric element makes GetDouble throw,
            // which ApiInvoke turns into a failure.
            foreach (var point in FeatureApiArgs.Array(args, "path"))
            {
                if (point.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
                var nums = point.EnumerateArray().Select(item => item.GetDouble() * unitScale).ToList();
                if (nums.Count >= 3) path.Add((nums[0], nums[1], nums[2]));
            }
            // At least two usable points are needed to form one segment; dropped points do not
            // count.
            if (path.Count < 2) return FeatureApiResult.Fail("path 至少 2 个点");

            // For example, with unit mm a diameter of 600 becomes 0.6 m.
            double d = FeatureApiArgs.Double(args, "diameter") * unitScale;
            if (d <= 0) return FeatureApiResult.Fail("diameter 必须 > 0");

            // 基线：默认管中心；invert 时 z 加半个管径换算成管中心
            string baseline = FeatureApiArgs.String(args, "baseline", "center");
            // Shifting by half the diameter turns an invert path into a centre path; with d = 0.6
            // a point at z = -1.5 becomes -1.2.
            if (string.Equals(baseline, "invert", StringComparison.OrdinalIgnoreCase))
                for (int i = 0; i < path.Count; i++) path[i] = (path[i].Item1, path[i].Item2, path[i].Item3 + d * 0.5);

            // Sand, foundation and bottom-width values are scaled like coordinates; a missing
            // value passed as 0 leaves that option to TrenchEarthwork's defaults.
            var pipe = new TrenchPipe
            {
                OuterDiameter = d,
                Path = path,
                SandThickness = FeatureApiArgs.Double(args, "sandThickness") * unitScale,
                SandWidth = FeatureApiArgs.Double(args, "sandWidth") * unitScale,
                FoundationThickness = FeatureApiArgs.Double(args, "foundationThickness") * unitScale,
                BottomWidth = FeatureApiArgs.Double(args, "bottomWidth") * unitScale,
            };
            // Scratch element reused for each manhole's bottomZ lookup.
            System.Text.Json.JsonElement bz = default;
            foreach (var mh in FeatureApiArgs.Array(args, "manholes"))
                pipe.Manholes.Add(new TrenchManhole
                {
                    Code = FeatureApiArgs.String(mh, "code", "J"),
                    X = FeatureApiArgs.Double(mh, "x") * unitScale,
                    Y = FeatureApiArgs.Double(mh, "y") * unitScale,
                    AlongSize = Math.Max(0.3, FeatureApiArgs.Double(mh, "along", d / unitScale) * unitScale),
                    AcrossSize = Math.Max(0.3, FeatureApiArgs.Double(mh, "across", d / unitScale) * unitScale),
                    BottomZ = FeatureApiArgs.TryGet(mh, "bottomZ", ref bz) && bz.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? bz.GetDouble() * unitScale : (double?)null,
                });

            // Defaults match the schema; these values are not multiplied by unitScale and are
            // always in metres.
            var rule = new TrenchRule
            {
                WorkingSpace = FeatureApiArgs.Double(args, "workingSpace", 0.3),
                SandWidthExtra = FeatureApiArgs.Double(args, "sandWidthExtra", 0.2),
                SlopeRatio = FeatureApiArgs.Double(args, "slopeRatio", 0.33),
                SlopeStartDepth = FeatureApiArgs.Double(args, "slopeStartDepth", 1.5),
                DeductPipeDiameter = FeatureApiArgs.Double(args, "deductPipeDiameter", 0.2),
                CoexistFactor = FeatureApiArgs.Double(args, "coexistFactor", 1),
                ManholeWorkingSpace = FeatureApiArgs.Double(args, "manholeWorkingSpace", 0.3),
            };

            // 分层回填：每层 {name,thickness,itemCode?,surroundsPipe?}
            // 分层规范：层序从**管顶**往上（管顶 thickness₀ 算起），最后一层 thickness=0 表示**到地表**。
            // 只有最底一层默认包管；要多层包管的请显式给 surroundsPipe=true。
            int layerIdx = 0;
            // Scratch element reused for each layer's surroundsPipe lookup.
            System.Text.Json.JsonElement sp = default;
            // Layers are taken in input order, starting at the pipe top; the last layer with
            // thickness 0 means up to the ground.
            foreach (var layer in FeatureApiArgs.Array(args, "layers"))
            {
                string name = FeatureApiArgs.String(layer, "name", $"层{layerIdx + 1}");
                // A blank name skips the layer but still advances the index, so a skipped first
                // layer means no later layer gets the default pipe surround.
                if (string.IsNullOrWhiteSpace(name)) { layerIdx++; continue; }
                // Only index 0 surrounds the pipe by default. With layers 砂 (0.5) and 素土 (0), the
                // sand layer surrounds the pipe and the soil layer fills to ground level.
                bool surrounds = layerIdx == 0;
                // An explicit boolean overrides the default; a non-boolean surroundsPipe is
                // ignored.
                if (FeatureApiArgs.TryGet(layer, "surroundsPipe", ref sp))
                    if (sp.ValueKind == System.Text.Json.JsonValueKind.True || sp.ValueKind == System.Text.Json.JsonValueKind.False)
                        surrounds = sp.ValueKind == System.Text.Json.JsonValueKind.True;
                pipe.Layers.Add(new TrenchLayer
                {
                    Name = name,
                    Thickness = Math.Max(0, FeatureApiArgs.Double(layer, "thickness") * unitScale),
                    ItemCode = FeatureApiArgs.String(layer, "itemCode"),
                    SurroundsPipe = surrounds,
                    Basis = "从管顶往上按层厚叠加",
                });
                layerIdx++;
            }

            // Cross-sections are taken every sampleStep metres, 2 by default.
            var options = new TrenchOptions { SampleStep = FeatureApiArgs.Double(args, "sampleStep", 2.0) };

            // 地面：平坦值 或 现状地形网
            TinSurface terrain = null;
            Func<double, double, double> groundZ;
            System.Text.Json.JsonElement tp = default;
            System.Text.Json.JsonElement gz = default;
            // Terrain points take precedence: when both terrainPoints and groundZ are given,
            // groundZ is ignored.
            if (FeatureApiArgs.TryGet(args, "terrainPoints", ref tp) && tp.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var pts = new List<SurveyPoint>();
                foreach (var item in tp.EnumerateArray())
                    pts.Add(new SurveyPoint(FeatureApiArgs.Double(item, "x") * unitScale, FeatureApiArgs.Double(item, "y") * unitScale,
                        FeatureApiArgs.Double(item, "z") * unitScale));
                // Three points are the minimum for one triangle.
                if (pts.Count < 3) return FeatureApiResult.Fail("terrainPoints 至少 3 个点");
                // The TIN is built from the points alone, with no break lines and default build
                // options.
                terrain = TinDelaunay.Build("现状地形", pts, null, new TinBuildOptions()).Surface;
                if (terrain == null) return FeatureApiResult.Fail("地形构网失败");
                // Captured surface is sampled at each section position the earthwork routine asks
                // for.
                groundZ = (x, y) => terrain.ZAt(x, y);
            }
            else if (FeatureApiArgs.TryGet(args, "groundZ", ref gz) && gz.ValueKind == System.Text.Json.JsonValueKind.Number)
            {
                // The flat level is scaled once here, and the lambda returns it for every x and y.
                double flat = gz.GetDouble() * unitScale;
                groundZ = (x, y) => flat;
            }
            else
            {
                // Without either ground source there is nothing to measure depth from, so the call
                // fails before any calculation.
                return FeatureApiResult.Fail("必须给 groundZ（水平地面）或 terrainPoints（现状地形散点）");
            }

            // Sections, segments, layer volumes and manhole pits are all computed inside
            // TrenchEarthwork from these four inputs.
            var result = TrenchEarthwork.Run(groundZ, pipe, rule, options);
            // No sections means nothing could be measured; the routine's notes explain why and are
            // returned as the failure text.
            if (result.Sections.Count == 0) return FeatureApiResult.Fail("算不出来：" + string.Join("；", result.Notes));

            // Totals are reported in metres and cubic metres whatever the input unit, because all
            // inputs were scaled to metres above.
            return FeatureApiResult.Success(new Dictionary<string, object>
            {
                ["cut"] = Math.Round(result.Cut, 3),
                ["sand"] = Math.Round(result.Sand, 3),
                ["foundation"] = Math.Round(result.Foundation, 3),
                ["pipe"] = Math.Round(result.Pipe, 3),
                ["backfill"] = Math.Round(result.Backfill, 3),
                ["surplus"] = Math.Round(result.Surplus, 3),
                ["manholeCut"] = Math.Round(result.ManholeCut, 3),
                ["totalLength"] = Math.Round(result.TotalLength, 3),
                ["maxDepth"] = Math.Round(result.MaxDepth, 3),
                ["sections"] = result.Sections.Count,
                ["segments"] = result.Segments.Select(segment => new Dictionary<string, object>
                {
                    ["from"] = segment.From, ["to"] = segment.To,
                    ["length"] = Math.Round(segment.Length, 3), ["cut"] = Math.Round(segment.Cut, 3),
                    ["backfill"] = Math.Round(segment.Backfill, 3),
                    ["minDepth"] = Math.Round(segment.MinDepth, 3), ["maxDepth"] = Math.Round(segment.MaxDepth, 3),
                }).ToList<object>(),
                ["layers"] = result.Layers.Select(layer => new Dictionary<string, object>
                {
                    ["name"] = layer.Name, ["itemCode"] = layer.ItemCode, ["volume"] = Math.Round(layer.Volume, 3),
                }).ToList<object>(),
                ["rule"] = rule.Describe(),
                ["notes"] = result.Notes,
            });
        }
    }
}
