/*
 * Three editor commands read the 3D MEP components tagged "CADQTO_MEP" from the drawing and report
 * on or draw their piping systems. Detect groups components by the system that MepSystemRules
 * resolves from each component and its layer, then prints per-system pipe counts, lengths and
 * specifications, and lists the items it could not resolve. Topology and Schematic both build a
 * connection graph with MepTopologyBuilder.Build, using the same argument 50. Topology prints
 * node, edge and per-system trunk statistics, while Schematic lays the graph out with
 * MepSchematicBuilder and draws it at a point the user picks. Text height and system gap are kept
 * in static fields, so they carry over between Schematic runs in the same session.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// 安装专业图前端：系统识别 / 拓扑 / 系统图。
/// </summary>
public static class MepSystemCommands
{
    private const string Prefix = "[安装] ";

    /// <summary>
    /// These are the schematic defaults in mm. Schematic overwrites them with each run's input, so
    /// the next run offers the last values used.
    /// </summary>
    private static double _textHeight = 250;
    private static double _gap = 6000;

    public static void Detect(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "系统识别", (doc, ed) =>
    {
        var items = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP");
        if (items.Count == 0)
        {
            ed.WriteMessage("\n[安装] 图上没有安装三维构件（先用 4.安装建模 建管道/设备）");
            return;
        }

        // Keys compare case-insensitively, so system names that differ only in letter case fall
        // into one group.
        var groups = new Dictionary<string, List<Model3DComponent>>(StringComparer.OrdinalIgnoreCase);
        var unknown = new List<string>();
        foreach (var item in items)
        {
            var def = MepSystemRules.Detect(item.Component, item.Layer);
            // A null result means no rule matched. The component is then kept only as a "code
            // (kind)" label in the unknown list.
            if (def is null)
            {
                unknown.Add($"{item.Component.Code}（{item.Component.Kind}）");
                continue;
            }

            if (!groups.TryGetValue(def.Name, out var list))
            {
                // The collection expression creates an empty list, which is stored in the
                // dictionary and in the local at the same time.
                groups[def.Name] = list = [];
            }

            list.Add(item.Component);
        }

        ed.WriteMessage($"\n{Prefix}系统识别：{items.Count} 个构件，{groups.Count} 个系统");
        foreach (var pair in groups.OrderBy(p => p.Key))
        {
            // Members for which IsLinear is true count as pipes, and every other member counts as
            // a fitting. For example, a group of 8 with 5 linear members reports 5 pipes and 3
            // fittings.
            var pipes = pair.Value.Where(static c => MepTopologyBuilder.IsLinear(c, out _)).ToList();
            var fittings = pair.Value.Count - pipes.Count;
            // Each pipe's AxisLength is multiplied by its Scale before summing, and the total is
            // printed in m.
            var pipeLength = pipes.Sum(static c => c.AxisLength * c.Scale);
            // At most six distinct, non-blank specifications are listed. An empty result leaves
            // the specification clause out of the line entirely.
            var specs = string.Join("、", pipes.Select(static c => c.Specification)
                .Where(static s => !string.IsNullOrWhiteSpace(s)).Distinct().Take(6));
            // "?" is shown when ByName finds no rule for the group key.
            var code = MepSystemRules.ByName(pair.Key)?.Code ?? "?";
            ed.WriteMessage($"\n  {pair.Key}（{code}）：管段 {pipes.Count} 根 / {pipeLength:F1} m" +
                            (fittings > 0 ? $"，配件 {fittings} 个" : "") +
                            (specs.Length > 0 ? $"；规格 {specs}" : ""));
        }

        if (unknown.Count > 0)
        {
            ed.WriteMessage($"\n  未识别 {unknown.Count} 个（图层或 system 属性没写系统）：");
            // Only the first ten unknown items are printed, although the count above includes all
            // of them.
            foreach (var line in unknown.Take(10))
            {
                ed.WriteMessage($"\n    · {line}");
            }

            ed.WriteMessage("\n  提示：建模面板里「系统」填上（给水/排水/消防/通风…）即可");
        }
    });

    public static void Topology(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "系统拓扑", (doc, ed) =>
    {
        var components = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP").Select(static i => i.Component).ToList();
        if (components.Count == 0)
        {
            ed.WriteMessage("\n[安装] 图上没有安装三维构件");
            return;
        }

        var topology = MepTopologyBuilder.Build(components, 50);
        ed.WriteMessage($"\n{Prefix}拓扑：{topology.Nodes.Count} 节点 / {topology.Edges.Count} 边" +
                        $"，分支点 {topology.BranchCount}，端头 {topology.DeadEndCount}，立管 {topology.Edges.Count(static e => e.IsRiser)}");

        foreach (var system in topology.Systems.OrderBy(static s => s))
        {
            var edges = topology.Edges.Where(e => e.System == system).ToList();
            var trunk = edges.Where(static e => e.IsTrunk).Sum(static e => e.Length);
            ed.WriteMessage($"\n  {system}：{edges.Count} 段 / {edges.Sum(static e => e.Length):F1} m" +
                            $"（主干 {trunk:F1} m，层级 {edges.Max(static e => e.Level) + 1} 级）");
        }

        foreach (var fitting in topology.Fittings.Take(10))
        {
            ed.WriteMessage($"\n  · 配件 {fitting.Code}（{fitting.Kind}）→ 节点 {fitting.Node}（距 {fitting.DistanceToNode:F2} m）");
        }

        foreach (var note in topology.Notes.Take(10))
        {
            ed.WriteMessage($"\n  ⚠ {note}");
        }
    });

    public static void Schematic(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "系统图", (doc, ed) =>
    {
        var input = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_SCH", "系统图参数",
            ParamField.Number("text_height", "注记字高", _textHeight, "mm"),
            ParamField.Number("gap", "系统间距", _gap, "mm"));
        // The input scope is disposed when the lambda ends, including on the early returns below.
        using var scope = input;
        // Each value read back falls back to the current static value, which then becomes the
        // stored value.
        _textHeight = input.Number("text_height", _textHeight);
        _gap = input.Number("gap", _gap);

        var components = Model3DCommandHelpers.Scan(doc, "CADQTO_MEP").Select(static i => i.Component).ToList();
        if (components.Count == 0)
        {
            ed.WriteMessage("\n[安装] 图上没有安装三维构件（先建模）");
            return;
        }

        var topology = MepTopologyBuilder.Build(components, 50);
        var plan = MepSchematicBuilder.Build(topology, new MepSchematicBuilder.Options { TextHeight = _textHeight, SystemGap = _gap });
        // When the plan has no segments, its notes are printed to explain why nothing was drawn.
        if (plan.Segments.Count == 0)
        {
            ed.WriteMessage("\n[安装] 没有可出图的管段（检查 system 属性）");
            foreach (var note in plan.Notes.Take(5))
            {
                ed.WriteMessage($"\n  · {note}");
            }

            return;
        }

        // The base point is requested only after the plan is known to contain segments, so the
        // user is never prompted when there is nothing to draw.
        var origin = Model3DCommandHelpers.PPoint(ed, Prefix, "系统图插入基点（左下角）");
        var drawn = MepFeature.DrawSystemPlan(doc, plan, origin.X, origin.Y, _textHeight);
        ed.WriteMessage($"\n{Prefix}系统图：{drawn} 个图元，{plan.Segments.Count} 段管" +
                        $"，图幅 {plan.Width / 1000:F1}×{plan.Height / 1000:F1} m（1:1）");
        // One layer name is printed per distinct system, using "安装-系统图" when no rule is found. Two
        // systems that share a layer therefore list that layer twice.
        ed.WriteMessage($"\n  图层：{string.Join("、", plan.Segments.Select(static s => s.System).Distinct().Select(static s => MepSystemRules.ByName(s)?.Layer ?? "安装-系统图"))}");
        foreach (var note in plan.Notes.Take(5))
        {
            ed.WriteMessage($"\n  · {note}");
        }
    });
}
