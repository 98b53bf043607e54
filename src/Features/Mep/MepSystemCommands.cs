/*
 * Runs the drawing commands for grouping, analysing, drawing, checking and tracing pipe systems,
 * and for editing the system table. Every handler runs inside Model3DCommandHelpers.Run and scans
 * the drawing for components with the CADQTO_MEP marker. Most handlers then load the system
 * catalog and build a topology with MepTopologyBuilder.Build. From there the data goes to
 * MepSchematicBuilder, MepSystemChecker or MepCircuitBuilder, while Detect matches each component
 * against the rules directly. The static fields keep the last values entered in each parameter
 * form, so the next run reopens with them. Colours set by Check and Loop stay until
 * MepSystemHighlight.Restore and MepFlowArrows.Erase run, which Loop does on exit and
 * ClearHighlight does on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// MEP 智能化命令包（4.安装建模派生）：系统识别 / 拓扑 / 系统图 / 合法性检查 / 检查回路。
/// </summary>
public static class MepSystemCommands
{
    /// <summary>
    /// Put in front of every command-line message, so output from these commands can be told apart
    /// from other output.
    /// </summary>
    private const string Prefix = "[安装] ";

    /// <summary>
    /// Remembered defaults for the Schematic form: text height and gap between systems, in drawing
    /// millimetres as the form labels say, plus two drawing switches.
    /// </summary>
    private static double _textHeight = 250.0;
    private static double _gap = 6000.0;
    private static bool _drawFittings = true;
    private static bool _drawLegend = true;
    /// <summary>
    /// Remembered defaults for the Check form. The tolerance is used both for the topology endpoint
    /// merge and as the checker's ToleranceMm, so one value controls both.
    /// </summary>
    private static double _checkTolerance = MepTopologyBuilder.DefaultToleranceMm;
    private static double _checkGap = 500.0;
    private static bool _checkHighlight = true;
    private static bool _checkStrict = false;
    /// <summary>
    /// AutoCAD colour index for circuit highlighting, written by Loop. The default 3 is the same
    /// index the Loop mapping falls back to.
    /// </summary>
    private static int _loopColor = 3;

    // ---------------- 识别 ----------------

    public static void Detect(FeatureContext context)
    {
        // Groups components by matching rules on each component and its layer, not by the
        // topology, so a component counts toward its system even when it is not connected.
        Model3DCommandHelpers.Run(context, Prefix, "系统识别", (doc, ed) =>
        {
            var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP");
            if (items.Count == 0)
            {
                ed.WriteMessage("\n[安装] 图上没有安装三维构件（先用 4.安装建模 建管道/设备）");
                return;
            }
            // The key comparison ignores case, so system names that differ only in case end up in
            // one group.
            var groups = new Dictionary<string, List<Model3DComponent>>(StringComparer.OrdinalIgnoreCase);
            var unknown = new List<string>();
            string catError;
            // A catalog load error is only printed. Whatever catalog comes back is still passed to
            // rule matching.
            var catalog = MepFeature.LoadCatalog(out catError);
            if (!string.IsNullOrEmpty(catError)) ed.WriteMessage("\n  ⚠ " + catError);
            foreach (var it in items)
            {
                // When no rule matches, the component is only listed by code and kind. It is left
                // out of every system count and length.
                var def = MepSystemRules.Detect(it.Component, it.Layer, catalog);
                if (def == null) { unknown.Add(it.Component.Code + "（" + it.Component.Kind + "）"); continue; }
                // Creates the list for a system the first time its name appears, then adds
                // components to it.
                if (!groups.TryGetValue(def.Name, out var list)) groups[def.Name] = list = new List<Model3DComponent>();
                list.Add(it.Component);
            }

            ed.WriteMessage("\n" + Prefix + "系统识别：" + items.Count + " 个构件，" + groups.Count + " 个系统");
            // Systems are printed in name order, so repeated runs list them the same way.
            foreach (var kv in groups.OrderBy(p => p.Key))
            {
                // Components that pass IsLinear count as pipe segments; everything else in the
                // group counts as a fitting. For example, a group of 10 with 7 linear items prints
                // 7 pipes and 3 fittings.
                var lines = kv.Value.Where(c => MepTopologyBuilder.IsLinear(c, out _)).ToList();
                var fit = kv.Value.Count - lines.Count;
                // The length of each pipe is its axis length times its scale. The total is printed
                // with one decimal and labelled as metres.
                var len = lines.Sum(c => c.AxisLength * c.Scale);
                // Lists at most six distinct, non-blank specifications, so a large system does not
                // flood the command line.
                var specs = string.Join("、", lines.Select(c => c.Specification).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().Take(6));
                // Shows the system code from the rules by name, or "?" when no definition has that
                // name.
                var code = MepSystemRules.ByName(kv.Key, catalog)?.Code ?? "?";
                ed.WriteMessage("\n  " + kv.Key + "（" + code + "）：管段 " + lines.Count + " 根 / " + len.ToString("F1") + " m"
                    + (fit > 0 ? "，配件 " + fit + " 个" : "")
                    + (specs.Length > 0 ? "；规格 " + specs : ""));
            }
            // The count covers every unidentified component, but only the first ten are listed.
            if (unknown.Count > 0)
            {
                ed.WriteMessage("\n  未识别 " + unknown.Count + " 个（图层或 system 属性没写系统）：");
                foreach (var u in unknown.Take(10)) ed.WriteMessage("\n    · " + u);
                ed.WriteMessage("\n  提示：建模面板里「系统」填上（给水/排水/消防/通风…）即可");
            }
        });
    }

    // ---------------- 拓扑 ----------------

    public static void Topology(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "系统拓扑", (doc, ed) =>
        {
            var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP");
            if (items.Count == 0) { ed.WriteMessage("\n[安装] 图上没有安装三维构件"); return; }
            string catError;
            var catalog = MepFeature.LoadCatalog(out catError);
            // The merge tolerance is fixed at 50 here. Only Check uses the tolerance the user
            // enters.
            var topo = MepTopologyBuilder.Build(items, MepTopologyBuilder.DefaultToleranceMm, catalog);
            ed.WriteMessage("\n" + Prefix + "拓扑：" + topo.Nodes.Count + " 节点 / " + topo.Edges.Count + " 边"
                         + "，分支点 " + topo.BranchCount + "，端头 " + topo.DeadEndCount
                         + "，立管 " + topo.Edges.Count(e => e.IsRiser));

            // Prints one summary line per system, in name order, covering only that system's
            // edges.
            foreach (var sys in topo.Systems.OrderBy(s => s))
            {
                var edges = topo.Edges.Where(e => e.System == sys).ToList();
                // The trunk figure sums only the edges flagged IsTrunk, so it is at most the
                // system's total length.
                var trunk = edges.Where(e => e.IsTrunk).Sum(e => e.Length);
                // Levels start at zero, so the highest Level plus one is the number of levels. For
                // example, a highest level of 2 prints "3 levels".
                ed.WriteMessage("\n  " + sys + "：" + edges.Count + " 段 / " + edges.Sum(e => e.Length).ToString("F1") + " m"
                              + "（主干 " + trunk.ToString("F1") + " m，层级 " + (edges.Max(e => e.Level) + 1) + " 级）");
            }
            // Shows at most ten fittings, each with the node it was attached to and its distance
            // from that node.
            foreach (var f in topo.Fittings.Take(10))
                ed.WriteMessage("\n  · 配件 " + f.Code + "（" + f.Kind + "）→ 节点 " + f.Node + "（距 " + f.DistanceToNode.ToString("F2") + " m）");
            foreach (var n in topo.Notes.Take(10)) ed.WriteMessage("\n  ⚠ " + n);
        });
    }

    // ---------------- 系统图 ----------------

    public static void Schematic(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "系统图", (doc, ed) =>
        {
            // The form opens with the remembered static values as its defaults.
            var form = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_SCH", "系统图参数",
                ParamField.Number("text_height", "注记字高", _textHeight, "mm"),
                ParamField.Number("gap", "系统间距", _gap, "mm"),
                ParamField.Flag("draw_fittings", "画设备/阀门/井符号", _drawFittings),
                ParamField.Flag("draw_legend", "画图例（规格/回路/符号）", _drawLegend));
            using (form)
            {
                // The values are stored back before the drawing is scanned, so they are remembered
                // even if the command stops because the drawing has no components.
                _textHeight = form.Number("text_height", _textHeight);
                _gap = form.Number("gap", _gap);
                _drawFittings = form.Flag("draw_fittings", _drawFittings);
                _drawLegend = form.Flag("draw_legend", _drawLegend);

                var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP");
                if (items.Count == 0) { ed.WriteMessage("\n[安装] 图上没有安装三维构件（先建模）"); return; }
                string catError;
                var catalog = MepFeature.LoadCatalog(out catError);
                var topo = MepTopologyBuilder.Build(items, MepTopologyBuilder.DefaultToleranceMm, catalog);
                var opt = new MepSchematicBuilder.Options
                {
                    TextHeight = _textHeight,
                    SystemGap = _gap,
                    DrawFittings = _drawFittings,
                    DrawLegend = _drawLegend,
                };
                // The plan is built completely before the user is asked for a base point. If there
                // is nothing to draw, the command stops without asking.
                var plan = MepSchematicBuilder.Build(topo, opt, catalog);
                if (plan.Segments.Count == 0)
                {
                    // When no segments were produced, up to five notes from the plan explain why.
                    ed.WriteMessage("\n[安装] 没有可出图的管段（检查 system 属性）");
                    foreach (var n in plan.Notes.Take(5)) ed.WriteMessage("\n  · " + n);
                    return;
                }

                // The picked point becomes the lower-left corner. Plan coordinates are placed
                // relative to it.
                var origin = Model3DCommandHelpers.PPoint(ed, Prefix, "系统图插入基点（左下角）");
                int drawn = MepFeature.DrawSystemPlan(doc, plan, origin.X, origin.Y, _textHeight);

                // Width and height are divided by 1000 and shown as metres at 1:1. For example, a
                // width of 24000 prints 24.0.
                ed.WriteMessage("\n" + Prefix + "系统图：" + drawn + " 个图元，" + plan.Segments.Count + " 段管"
                    + "，图幅 " + (plan.Width / 1000.0).ToString("F1") + "×" + (plan.Height / 1000.0).ToString("F1") + " m（1:1）");
                // Lists the layer of each system that was drawn. Systems without a definition show
                // the general schematic layer name.
                ed.WriteMessage("\n  图层：" + string.Join("、", plan.Segments.Select(s => s.System).Distinct()
                    .Select(s => MepSystemRules.ByName(s, catalog)?.Layer ?? "安装-系统图")));
                foreach (var n in plan.Notes.Take(5)) ed.WriteMessage("\n  · " + n);
            }
        });
    }

    // ---------------- 合法性检查 ----------------

    /// <summary>合法性检查：按专业体系全量检查，列出问题（可选高亮）。</summary>
    public static void Check(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "合法性检查", (doc, ed) =>
        {
            // Same pattern as Schematic: the form opens with the remembered check settings, and
            // the entered values replace them.
            var form = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_CHK", "合法性检查",
                ParamField.Number("tolerance", "端点合并容差", _checkTolerance, "mm"),
                ParamField.Number("gap", "断口搜索半径", _checkGap, "mm"),
                ParamField.Flag("strict", "断头也算错误", _checkStrict),
                ParamField.Flag("highlight", "问题高亮（红=错误 黄=警告）", _checkHighlight));
            using (form)
            {
                _checkTolerance = form.Number("tolerance", _checkTolerance);
                _checkGap = form.Number("gap", _checkGap);
                _checkStrict = form.Flag("strict", _checkStrict);
                _checkHighlight = form.Flag("highlight", _checkHighlight);

                // The catalog is loaded and its warning printed before the scan, so the warning
                // shows even when the drawing is empty.
                string catError;
                var catalog = MepFeature.LoadCatalog(out catError);
                if (!string.IsNullOrEmpty(catError)) ed.WriteMessage("\n  ⚠ " + catError);

                var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP");
                if (items.Count == 0) { ed.WriteMessage("\n[安装] 图上没有安装三维构件（先用 4.安装建模 建管道/设备）"); return; }
                // The topology is built with the tolerance the user entered, and the same value
                // goes to the checker below.
                var topo = MepTopologyBuilder.Build(items, _checkTolerance, catalog);
                var report = MepSystemChecker.Check(topo, new MepCheckOptions
                {
                    ToleranceMm = _checkTolerance,
                    GapMaxMm = _checkGap,
                    StrictOpenEnds = _checkStrict,
                });

                var s = report.Summary;
                ed.WriteMessage("\n" + Prefix + "合法性检查：管段 " + s.Edges + " 根 / " + s.TotalLength.ToString("F1") + " m，"
                    + "配件 " + s.Fittings + " 个，回路 " + s.Circuits + " 条");
                // The pass or fail verdict comes from report.Ok. The error, warning and info
                // counts come from the summary.
                ed.WriteMessage("\n  结论：" + (report.Ok ? "通过（无错误）" : "不通过") + "  ——  错误 " + s.Errors + "，警告 " + s.Warnings + "，提示 " + s.Infos);

                // Only the first 40 issues are printed. The report itself still holds them all.
                foreach (var issue in report.Issues.Take(40))
                {
                    ed.WriteMessage("\n  [" + issue.SeverityText + "] " + issue.Title + "：" + issue.Message);
                    if (!string.IsNullOrWhiteSpace(issue.Suggestion)) ed.WriteMessage("\n        建议：" + issue.Suggestion);
                }
                if (report.Issues.Count > 40) ed.WriteMessage("\n  …… 共 " + report.Issues.Count + " 条，只打印前 40 条（API 可拿全量）");

                // Prints at most twelve circuit descriptions and five notes.
                foreach (var c in report.Circuits.Take(12)) ed.WriteMessage("\n    · " + c.Describe());
                foreach (var n in report.Notes.Take(5)) ed.WriteMessage("\n  · " + n);

                if (_checkHighlight && report.Issues.Count > 0)
                {
                    // Each set of handles has duplicates removed. Warning handles also drop any
                    // handle that already has an error, so every component is coloured only once.
                    var errHandles = report.Issues.Where(i => i.Severity == MepCheckSeverity.Error)
                        .SelectMany(i => i.Handles).Distinct().ToList();
                    var warnHandles = report.Issues.Where(i => i.Severity == MepCheckSeverity.Warning)
                        .SelectMany(i => i.Handles).Distinct().Except(errHandles).ToList();
                    // Warnings are applied with colour 2 first, then errors with colour 1. The
                    // printed count is the sum of both calls.
                    int n = MepSystemHighlight.Apply(doc, warnHandles, 2, true, true);
                    if (errHandles.Count > 0) n += MepSystemHighlight.Apply(doc, errHandles, 1, true, false);
                    ed.WriteMessage("\n  已高亮 " + n + " 个构件（红=错误，黄=警告）。清除：6.7清除高亮");
                }
                // The hint about tracing circuits appears only when there are errors.
                if (s.Errors > 0) ed.WriteMessage("\n  下一步：用 6.5检查回路 点选任意一根管，整条回路会亮显并给出工程量");
            }
        });
    }

    // ---------------- 检查回路 ----------------

    /// <summary>检查回路：点选一根管，亮显整条回路（+ 流向箭头 + 回路工程量）。</summary>
    public static void Loop(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "检查回路", (doc, ed) =>
        {
            // The colour choice always opens on green. The remembered _loopColor is not used as
            // the form's default.
            var form = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_LOOP", "检查回路",
                ParamField.Choice("color", "高亮颜色", "绿(Green)",
                    new[] { "绿(Green)", "青(Cyan)", "红(Red)", "黄(Yellow)", "品红(Magenta)" }),
                ParamField.Flag("arrows", "画水流方向箭头", true));
            using (form)
            {
                var cname = form.Choice("color", "绿(Green)/青(Cyan)/红(Red)/黄(Yellow)/品红(Magenta)", "Green");
                // Maps the chosen value by its first letter, ignoring case: C gives 4, R gives 1,
                // Y gives 2, M gives 6, and anything else, including Green, gives 3. For example,
                // "Red" gives 1.
                _loopColor = cname.StartsWith("C", StringComparison.OrdinalIgnoreCase) ? 4
                    : cname.StartsWith("R", StringComparison.OrdinalIgnoreCase) ? 1
                    : cname.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? 2
                    : cname.StartsWith("M", StringComparison.OrdinalIgnoreCase) ? 6 : 3;
                bool arrows = form.Flag("arrows", true);

                string catError;
                var catalog = MepFeature.LoadCatalog(out catError);
                var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP");
                if (items.Count == 0) { ed.WriteMessage("\n[安装] 图上没有安装三维构件"); return; }
                // Uses the fixed tolerance of 50, like Topology. Circuits are built once and
                // reused for every pick.
                var topo = MepTopologyBuilder.Build(items, MepTopologyBuilder.DefaultToleranceMm, catalog);
                var circuits = MepCircuitBuilder.Build(topo);
                if (circuits.Count == 0) { ed.WriteMessage("\n[安装] 没有识别到回路（先建模）"); return; }

                ed.WriteMessage("\n" + Prefix + "共 " + circuits.Count + " 条回路。点选一根管线，显示它所在的整条回路（空回车退出）");
                try
                {
                    // Keeps asking for picks until the prompt returns anything but OK. Because
                    // AllowNone is set, an empty Enter ends the loop.
                    while (true)
                    {
                        var opt = new PromptEntityOptions("\n" + Prefix + "选择管线 <回车退出>: ") { AllowNone = true };
                        var per = ed.GetEntity(opt);
                        if (per.Status != PromptStatus.OK) break;
                        // Circuits are looked up by the picked entity's handle as a string.
                        var handle = per.ObjectId.Handle.ToString();

                        var hit = MepCircuitBuilder.FindByHandle(circuits, handle);
                        // 点到的是配件：用它连到的管段
                        if (hit == null)
                        {
                            // If the pick is a fitting, the lookup uses the handle of the edge the
                            // fitting is attached to. A negative Edge means it has no attached
                            // edge, so it is skipped.
                            var f = topo.Fittings.FirstOrDefault(x => x.Handle == handle);
                            if (f != null && f.Edge >= 0) hit = MepCircuitBuilder.FindByHandle(circuits, topo.Edges[f.Edge].Handle);
                        }
                        // A miss prints a message and asks again instead of ending the command.
                        if (hit == null) { ed.WriteMessage("\n  ✗ 这个图元不在任何回路上（不是安装构件，或已游离）"); continue; }

                        int n = MepSystemHighlight.Apply(doc, hit.Handles, _loopColor, true, true);
                        // Arrows are drawn only when the flag is set, using the same colour index
                        // as the highlight.
                        int arrN = arrows ? MepFlowArrows.Draw(doc, topo, hit, _loopColor) : 0;
                        ed.WriteMessage("\n  ▶ " + hit.Describe());
                        if (hit.LengthBySpec.Count > 0)
                            ed.WriteMessage("\n    规格：" + string.Join("、", hit.LengthBySpec.Select(p => p.Key + " " + p.Value.ToString("F2") + " m")));
                        // Warns only when the circuit has no source and also has dead ends.
                        if (hit.SourceCount == 0 && hit.DeadEnds > 0) ed.WriteMessage("\n    ⚠ 这条回路没有设备/水表：可能只画了管，没接机房或器具");
                        ed.WriteMessage("\n    已高亮 " + n + " 个构件" + (arrN > 0 ? "，" + arrN + " 个流向箭头" : ""));
                    }
                }
                finally
                {
                    // The finally block restores colours and erases arrows whether the loop ends
                    // normally or through an exception.
                    int r = MepSystemHighlight.Restore(doc);
                    int a = MepFlowArrows.Erase(doc);
                    ed.WriteMessage("\n" + Prefix + "已恢复 " + r + " 个构件颜色" + (a > 0 ? "，删除 " + a + " 个箭头" : ""));
                }
            }
        });
    }

    // ---------------- 清除高亮 ----------------

    /// <summary>清除高亮：把系统高亮的构件、回路箭头恢复为原色并删除。</summary>
    public static void ClearHighlight(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "清除高亮", (doc, ed) =>
        {
            // Undoes highlighting and arrows left by Check or by an interrupted run, and prints
            // how many of each were cleared.
            int restored = MepSystemHighlight.Restore(doc);
            int arrows = MepFlowArrows.Erase(doc);
            ed.WriteMessage("\n" + Prefix + "已恢复 " + restored + " 个构件颜色" + (arrows > 0 ? "，删除 " + arrows + " 个箭头" : ""));
        });
    }

    // ---------------- 系统定义：系统表 CRUD ----------------

    /// <summary>系统定义：维护全专业系统表。</summary>
    public static void DefineSystems(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "系统定义", (doc, ed) =>
        {
            var form = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_SYSDEF", "系统定义",
                ParamField.Choice("action", "操作", "新增/修改(Add)",
                    new[] { "新增/修改(Add)", "改名(Rename)", "删除(Delete)", "列表(List)", "重置内置(Reset)" }),
                ParamField.Text("name", "系统名称", "").WithHint("如 生活给水 / 中水 / 压缩空气"),
                ParamField.Text("previous", "改名前的名称", "").WithHint("仅改名时填"),
                ParamField.Text("code", "代号", "").WithHint("如 JS / ZS / CA；留空用名称"),
                ParamField.Text("keywords", "识别关键词", "").WithHint("逗号分隔；图层/规格里含任一词即归该系统"),
                ParamField.Integer("color", "颜色号(1-255)", 7),
                ParamField.Flag("migrate", "把图中构件属性改成新名", false));
            using (form)
            {
                // The action is compared by its English keyword. An action that matches none of
                // List, Reset or Delete falls through to the add, update or rename path.
                var action = form.Choice("action", "新增/修改(Add)|改名(Rename)|删除(Delete)|列表(List)|重置内置(Reset)", "Add");

                string catError;
                var catalog = MepFeature.LoadCatalog(out catError);
                if (!string.IsNullOrEmpty(catError)) ed.WriteMessage("\n  ⚠ " + catError);

                if (action.Equals("List", StringComparison.OrdinalIgnoreCase))
                {
                    ed.WriteMessage("\n" + Prefix + "系统表（" + MepFeature.CatalogPath() + "）");
                    // Lists definitions in catalog order. A null Keywords array is printed as
                    // empty instead of failing.
                    foreach (var d in catalog.Sorted())
                        ed.WriteMessage("\n  " + d.Name + "（" + d.Code + "）  颜色 " + d.ColorIndex
                            + "  关键词：" + string.Join("/", d.Keywords ?? new string[0])
                            + (d.BuiltIn ? "  [内置]" : ""));
                    return;
                }
                if (action.Equals("Reset", StringComparison.OrdinalIgnoreCase))
                {
                    // Reset builds a fresh built-in table and saves it over the catalog file, so
                    // user entries are replaced. The catalog loaded above is not used.
                    var builtIn = MepSystemCatalog.CreateBuiltIn();
                    builtIn.Save(MepFeature.CatalogPath());
                    ed.WriteMessage("\n" + Prefix + "已恢复内置系统表（" + builtIn.Systems.Count + " 个）");
                    return;
                }
                if (action.Equals("Delete", StringComparison.OrdinalIgnoreCase))
                {
                    var delName = form.Text("name", "");
                    if (string.IsNullOrWhiteSpace(delName)) { ed.WriteMessage("\n[安装] 未填系统名称"); return; }
                    string errMsg;
                    // Remove returns false together with a message when it refuses. The file is
                    // saved only after a successful removal.
                    if (!catalog.Remove(delName, out errMsg)) { ed.WriteMessage("\n[安装] " + errMsg); return; }
                    catalog.Save(MepFeature.CatalogPath());
                    ed.WriteMessage("\n" + Prefix + "已删除「" + delName + "」，剩余 " + catalog.Systems.Count + " 个系统");
                    return;
                }

                // 新增/修改/改名
                var name = form.Text("name", "");
                // Every path from here needs a name. A blank name ends the command before anything
                // is changed.
                if (string.IsNullOrWhiteSpace(name)) { ed.WriteMessage("\n[安装] 未填系统名称"); return; }
                var previous = form.Text("previous", "");
                var code = form.Text("code", "");
                var kwText = form.Text("keywords", "");
                var color = form.Integer("color", 7);
                var migrate = form.Flag("migrate", false);

                // 改名前的名称（用于迁移图中已有构件的 system 属性）
                var oldName = string.IsNullOrWhiteSpace(previous) ? name : previous;
                var existing = catalog.Find(oldName);
                var migrateHandles = new List<string>();
                // Components to migrate are collected before the catalog changes. A component
                // matches when its trimmed system attribute equals the existing entry's name,
                // ignoring case. Without an existing entry nothing is collected.
                if (migrate && existing != null)
                    foreach (var it in Model3DCommandHelpers.Scan(doc, "CADQTO_MEP"))
                        if (!string.IsNullOrWhiteSpace(it.Component.System) &&
                            string.Equals(it.Component.System.Trim(), existing.Name, StringComparison.OrdinalIgnoreCase))
                            migrateHandles.Add(it.Handle);

                // Splits on ASCII and full-width commas and semicolons, the ideographic comma and
                // spaces, then drops empty pieces. For example, "a, b；c" gives a, b and c.
                var kws = kwText.Split(new[] { ',', '，', '、', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => k.Trim()).Where(k => k.Length > 0).ToArray();
                // If no code is entered, the draft takes the existing entry's code, or else the
                // name. An existing entry also keeps its Order, and a new one gets 0.
                var draft = new MepSystemDefinition
                {
                    Name = name,
                    Code = !string.IsNullOrWhiteSpace(code) ? code.Trim() : (existing?.Code ?? name),
                    Keywords = kws,
                    ColorIndex = color,
                    // 已存在的系统保留原顺序
                    Order = existing?.Order ?? 0,
                };
                string reason;
                string opWord;
                // Passes the previous name only when one was entered, so null means add or update
                // by name. Upsert returns null with a reason when it refuses, and the file is then
                // left unchanged.
                var saved = catalog.Upsert(draft, string.IsNullOrWhiteSpace(previous) ? null : previous, out reason, out opWord);
                if (saved == null) { ed.WriteMessage("\n[安装] " + reason); return; }
                // The table is saved before the attributes are rewritten. Migration uses
                // saved.Name, the name as stored in the catalog.
                catalog.Save(MepFeature.CatalogPath());

                int migrated = 0;
                if (migrateHandles.Count > 0) migrated = MepFeature.RewriteSystemNames(doc, migrateHandles, saved.Name);

                // opWord "added" and "renamed" get their own verbs. Any other value is reported as
                // an update.
                var verb = opWord == "added" ? "已新增" : (opWord == "renamed" ? "已改名" : "已更新");
                ed.WriteMessage("\n" + Prefix + verb + "：" + saved.Name + "（" + saved.Code + "）颜色 " + saved.ColorIndex
                    + "，图层「" + saved.Layer + "」");
                if (kws.Length > 0) ed.WriteMessage("\n  识别关键词：" + string.Join("/", kws));
                if (migrated > 0) ed.WriteMessage("\n  已把 " + migrated + " 个构件的系统属性改成「" + saved.Name + "」");
                else if (migrate) ed.WriteMessage("\n  图上没有 system 属性等于「" + (existing?.Name ?? name) + "」的构件，无需迁移");
                ed.WriteMessage("\n  系统表：" + MepFeature.CatalogPath());
            }
        });
    }
}
