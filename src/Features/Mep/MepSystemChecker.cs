/*
 * Runs a fixed series of static checks over a built pipe network topology and returns findings
 * that point back to drawing entities by handle, without changing the drawing. Check builds
 * circuits from the whole topology first, then narrows edges, nodes and fittings to one system
 * when options.System is set. It then runs the orphan-pipe, open-end, floating-fitting, gap,
 * cross-system, diameter-jump, zero-length, duplicate, unclassified and empty-circuit rules in
 * that order. Coordinates and lengths are in metres and options are in millimetres, converted at
 * the start. Severity totals are counted before sorting and capping, so they cover every finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Mep;

// Static MEP model check (MEP 系统图与静态检查).
// It checks a built topology and reports problems: a pipe that is not connected to
// anything, a fitting hanging in the air, a gap between two pipe ends, a diameter that
// jumps by several steps, a duplicated segment.
// It never writes the drawing; it only returns findings with entity handles.
public static class MepSystemChecker
{
    /// <summary>
    /// A null options argument falls back to default options; a null topology returns a report that
    /// holds only a note, with empty circuits and a zeroed summary.
    /// </summary>
    public static MepCheckReport Check(MepTopology topology, MepCheckOptions? options = null)
    {
        options ??= new MepCheckOptions();
        var report = new MepCheckReport();
        if (topology == null)
        {
            report.Notes.Add("没有拓扑数据（图上没有安装构件？）");
            return report;
        }

        // Circuits are built from the whole topology before the system filter, so Summary.Circuits
        // counts every circuit. The empty-circuit loop at the end applies the system filter
        // itself.
        var circuits = MepCircuitBuilder.Build(topology);
        report.Circuits.AddRange(circuits);

        // One system at a time when options.System is given; otherwise the whole model.
        var edges = topology.Edges
            .Where(e => string.IsNullOrWhiteSpace(options.System) || e.System == options.System)
            .ToList();
        // A node is kept when any of its edges survives the filter. Its Degree still counts edges
        // from other systems, so every degree test below sees the whole network, not just the
        // filtered system.
        var edgeIndexes = new HashSet<int>(edges.Select(e => e.Index));
        var nodes = topology.Nodes.Where(n => n.Edges.Any(edgeIndexes.Contains)).ToList();
        var fittings = topology.Fittings
            .Where(f => string.IsNullOrWhiteSpace(options.System) || f.System == options.System)
            .ToList();

        // Millimetre options become metres. For example, ToleranceMm 5 gives 0.005 and
        // EndCoverRadiusMm 300 gives 0.3.
        var toleranceM = options.ToleranceMm / 1000.0;
        var coverRadiusM = options.EndCoverRadiusMm / 1000.0;
        report.Summary.Edges = edges.Count;
        report.Summary.Fittings = fittings.Count;
        report.Summary.Circuits = circuits.Count;
        report.Summary.TotalLength = Math.Round(edges.Sum(e => e.Length), 3);

        // Fittings with a negative Node or Edge are not attached there and are left out. A key in
        // byNode marks that node as covered by a fitting; the orphan, open-end and gap rules all
        // depend on this.
        var byNode = fittings
            .Where(f => f.Node >= 0)
            .GroupBy(f => f.Node)
            .ToDictionary(g => g.Key, g => g.ToList());
        var byEdge = fittings
            .Where(f => f.Edge >= 0)
            .GroupBy(f => f.Edge)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Edges already reported as orphan pipes. Their ends are skipped by the open-end rule, so
        // one loose pipe gives one finding instead of three.
        var consumedOrphans = new HashSet<int>();

        // Orphan pipes: both ends dangle and no fitting is at either end.
        foreach (var edge in edges)
        {
            // Nodes are looked up by StartNode and EndNode as list positions, so a node's position
            // in topology.Nodes must equal its Index.
            var start = topology.Nodes[edge.StartNode];
            var end = topology.Nodes[edge.EndNode];
            // Degree 0 is also accepted as dangling. A fitting at either end node, or any fitting
            // attached to the edge itself, is enough to keep the pipe from being an orphan.
            if (start.Degree <= 1 && end.Degree <= 1
                && !byNode.ContainsKey(edge.StartNode) && !byNode.ContainsKey(edge.EndNode)
                && !byEdge.ContainsKey(edge.Index))
            {
                consumedOrphans.Add(edge.Index);
                report.Summary.OrphanPipes++;
                Add(report, options, new MepCheckIssue
                {
                    RuleId = "ORPHAN-PIPE",
                    Title = "孤儿管段",
                    Severity = MepCheckSeverity.Error,
                    System = edge.System,
                    Code = edge.Code,
                    Message = $"{edge.Code}（{MepSpecText.Describe(edge)}，{edge.Length:F2} m）两端都没有接到任何管线或设备",
                    Suggestion = "把它接到系统中，或删除（这段管仍会计入清单量）",
                }, edge);
            }
        }

        // Open ends: a dangling end that no fitting covers. Risers and horizontal ends get
        // their own rule; the severity follows StrictOpenEnds.
        foreach (var node in nodes)
        {
            // Only degree-1 nodes are pipe ends, so Edges[0] is their single attached edge.
            if (node.Degree != 1) continue;
            var edgeIndex = node.Edges[0];
            if (consumedOrphans.Contains(edgeIndex)) continue;
            if (byNode.ContainsKey(node.Index)) continue;
            // A fitting on the attached edge counts as covering the end when it lies within the
            // cover radius. For example, with a 0.3 m radius, a valve 0.2 m from the end
            // suppresses the finding.
            if (HasFittingNearNode(topology, byEdge, node, coverRadiusM)) continue;

            var edge = topology.Edges[edgeIndex];
            var riser = edge.IsRiser;
            // Risers and horizontal ends both add to OpenEnds; only the rule id, title and message
            // differ between them.
            report.Summary.OpenEnds++;
            Add(report, options, new MepCheckIssue
            {
                RuleId = riser ? "RISER-OPEN" : "OPEN-END",
                Title = riser ? "立管悬空" : "管端未连接",
                Severity = options.StrictOpenEnds ? MepCheckSeverity.Error : MepCheckSeverity.Warning,
                System = edge.System,
                Code = edge.Code,
                Message = riser
                    ? $"{edge.Code} 的立管端头（{PositionMm(node)}）没有接水平管或设备"
                    : $"{edge.Code} 的端头（{PositionMm(node)}）{options.EndCoverRadiusMm:0} mm 内没有阀门/设备/洁具",
                Suggestion = "确认是预留口还是漏画；预留口可忽略（或把检查改成非严格）",
                X = node.X * 1000, Y = node.Y * 1000, Z = node.Z * 1000,
            }, edge);
        }

        // Floating fittings: fittings that are not connected to the network or lie too far
        // from the nearest pipe end.
        foreach (var fitting in fittings)
        {
            // Kinds are matched as case-insensitive substrings. The valve test comes first, so a
            // kind that contains both "valve" and "pump" gets the valve title.
            var isValve = Contains(fitting.Kind, "valve");
            var isSource = ContainsAny(fitting.Kind, SourceKinds);
            var isTerminal = ContainsAny(fitting.Kind, TerminalKinds);
            var title = isValve ? "阀门未串接" : isSource ? "设备未连接" : isTerminal ? "洁具未连接" : "配件未连接";
            // A valve that is not on a pipe is fully decided in this branch. The continue below
            // skips the connected and far checks even when the valve passes here.
            if (isValve && !fitting.OnPipe)
            {
                // A valve that is not on a pipe is floating unless it sits on a pipe end
                // within the fitting tolerance.
                if (fitting.Node < 0 || fitting.DistanceToNode * 1000 > options.FittingToleranceMm)
                {
                    report.Summary.OrphanFittings++;
                    Add(report, options, new MepCheckIssue
                    {
                        RuleId = "VALVE-FLOATING",
                        Title = title,
                        Severity = MepCheckSeverity.Error,
                        System = fitting.System,
                        Code = fitting.Code,
                        Message = fitting.Node >= 0
                            ? $"{fitting.Code}（{fitting.Specification}）离管道中心线 {fitting.DistanceToNode * 1000:F0} mm，没串在管上"
                            : $"{fitting.Code}（{fitting.Specification}）附近没有管道",
                        Suggestion = "把阀门移到管中心线上（清单照计，但系统图会画成悬空）",
                        X = fitting.X * 1000, Y = fitting.Y * 1000, Z = fitting.Z * 1000,
                    }, fitting);
                }
                continue;
            }
            // This branch handles every non-valve fitting and every valve that lies on a pipe. A
            // fitting that is not connected is an orphan; a connected fitting that is off the pipe
            // can still be too far from the pipe end.
            if (!fitting.Connected)
            {
                report.Summary.OrphanFittings++;
                Add(report, options, new MepCheckIssue
                {
                    RuleId = "ORPHAN-FITTING",
                    Title = title,
                    Severity = MepCheckSeverity.Error,
                    System = fitting.System,
                    Code = fitting.Code,
                    Message = $"{fitting.Code}（{fitting.Kind}）没有连接到任何管线（Revit 里叫 not connected to any network）",
                    Suggestion = "把设备接到管口（或补一段立管），否则系统图里它是孤立的",
                    X = fitting.X * 1000, Y = fitting.Y * 1000, Z = fitting.Z * 1000,
                }, fitting);
            }
            else if (!fitting.OnPipe && fitting.DistanceToNode * 1000 > options.FittingToleranceMm)
            {
                report.Summary.OrphanFittings++;
                Add(report, options, new MepCheckIssue
                {
                    RuleId = "FITTING-FAR",
                    Title = title,
                    Severity = MepCheckSeverity.Error,
                    System = fitting.System,
                    Code = fitting.Code,
                    Message = $"{fitting.Code} 离最近的管端 {fitting.DistanceToNode:F2} m，超过 {options.FittingToleranceMm:0} mm",
                    Suggestion = "补一段连接管，或确认设备位置是否放错",
                    X = fitting.X * 1000, Y = fitting.Y * 1000, Z = fitting.Z * 1000,
                }, fitting);
            }
        }

        // Gaps: open ends of two different segments lying beyond tolerance but within the
        // gap limit. They are checked by grid hashing instead of an O(n^2) sweep, and a pair
        // is only reported once. The cell size is the gap limit, so a candidate pair never
        // has to look more than one cell away.
        var ends = nodes.Where(n => n.Degree == 1 && !byNode.ContainsKey(n.Index)).ToList();
        // The search radius is never smaller than 1.5 times the join tolerance, so the window
        // between "joined" and "gap" always has width. For example, GapMaxMm 50 with ToleranceMm
        // 50 gives 0.075 m. The ends list is filtered only by byNode, so ends of orphan pipes and
        // ends covered by a fitting on their edge can still form gaps.
        var gapMax = Math.Max(options.GapMaxMm / 1000.0, toleranceM * 1.5);
        var reported = new HashSet<string>(StringComparer.Ordinal);
        var cellIndex = new Dictionary<string, List<MepTopologyNode>>(StringComparer.Ordinal);
        // A cell key is the floored multiple of gapMax along one axis, so every end lands in
        // exactly one cube that is gapMax on each side.
        string Cell(double value) => Math.Floor(value / gapMax).ToString("0");
        foreach (var end in ends)
        {
            var key = Cell(end.X) + "," + Cell(end.Y) + "," + Cell(end.Z);
            if (!cellIndex.TryGetValue(key, out var list)) cellIndex[key] = list = new List<MepTopologyNode>();
            list.Add(end);
        }
        foreach (var end in ends)
        {
            // The same cell coordinates as the string keys above, kept as integers so that
            // neighbouring cells can be reached by offset.
            var cx = (int)Math.Floor(end.X / gapMax);
            var cy = (int)Math.Floor(end.Y / gapMax);
            var cz = (int)Math.Floor(end.Z / gapMax);
            // Because the cell side equals gapMax, any end within gapMax of this one lies in this
            // cell or one of the 26 around it.
            for (var dx = -1; dx <= 1; dx++)
            for (var dy = -1; dy <= 1; dy++)
            for (var dz = -1; dz <= 1; dz++)
            {
                var keyOther = (cx + dx) + "," + (cy + dy) + "," + (cz + dz);
                if (!cellIndex.TryGetValue(keyOther, out var other)) continue;
                foreach (var candidate in other)
                {
                    // Only partners with a higher index are taken. This skips the end itself and
                    // makes each unordered pair come up from its lower-index end only.
                    if (candidate.Index <= end.Index) continue;
                    var distance = Distance(end, candidate);
                    // Ends at or within tolerance are treated as joined, and ends farther than
                    // gapMax are not a gap. Only distances strictly between the two are reported.
                    if (distance <= toleranceM || distance > gapMax) continue;
                    var pairKey = end.Index + "-" + candidate.Index;
                    // The pair key also stops the same pair from being counted twice in
                    // Summary.Gaps.
                    if (!reported.Add(pairKey)) continue;
                    var first = topology.Edges[end.Edges[0]];
                    var second = topology.Edges[candidate.Edges[0]];
                    // Systems are compared by exact, case-sensitive match. A cross-system gap
                    // stores both system names joined by "|" and keeps the Warning severity.
                    var crossSystem = !string.Equals(first.System, second.System, StringComparison.Ordinal);
                    report.Summary.Gaps++;
                    Add(report, options, new MepCheckIssue
                    {
                        RuleId = "GAP",
                        Title = crossSystem ? "跨系统断口" : "管口没接上",
                        Severity = MepCheckSeverity.Warning,
                        System = crossSystem ? first.System + "|" + second.System : first.System,
                        Code = first.Code,
                        Message = $"{first.Code} 与 {second.Code} 的端头相距 {distance * 1000:F0} mm 未连接"
                            + (crossSystem ? $"（跨系统：{first.System} / {second.System}）" : ""),
                        Suggestion = "端点对齐或补一段短管（容差内的差几毫米是施工图最常见的建模疏漏）",
                        X = (end.X + candidate.X) / 2 * 1000, Y = (end.Y + candidate.Y) / 2 * 1000, Z = (end.Z + candidate.Z) / 2 * 1000,
                    }, first, second);
                }
            }
        }

        // Nodes where two or more systems meet.
        if (options.CheckCrossSystem)
        {
            // Only junctions are checked here. Blank system names are dropped before counting, so
            // a named system meeting an unnamed edge is not flagged. The issue carries handles for
            // every edge at the node, including edges outside the filtered system.
            foreach (var node in nodes.Where(n => n.Degree >= 2))
            {
                var systems = topology.SystemsAtNode(node.Index).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
                if (systems.Count < 2) continue;
                Add(report, options, new MepCheckIssue
                {
                    RuleId = "CROSS-SYSTEM",
                    Title = "跨系统相连",
                    Severity = MepCheckSeverity.Warning,
                    System = string.Join("|", systems),
                    Message = $"{PositionMm(node)} 处 {string.Join(" 与 ", systems)} 接在一起",
                    Suggestion = "给水/消防同源属正常；给水接排水一定是误连 —— 请确认",
                    X = node.X * 1000, Y = node.Y * 1000, Z = node.Z * 1000,
                }, topology.Nodes[node.Index].Edges.Select(i => topology.Edges[i]).ToArray());
            }
        }

        // Diameter jumps at one node.
        foreach (var node in nodes.Where(n => n.Degree >= 2))
        {
            // Edges without a positive nominal size are ignored, so a junction with only one sized
            // edge cannot produce a jump.
            var attached = topology.Nodes[node.Index].Edges
                .Select(i => topology.Edges[i])
                .Where(e => MepSpecText.Nominal(e) > 0)
                .ToList();
            if (attached.Count < 2) continue;
            // When several edges share the extreme size, the first in node order is taken.
            var smallest = attached.OrderBy(MepSpecText.Nominal).First();
            var largest = attached.OrderByDescending(MepSpecText.Nominal).First();
            // Sizes are compared as steps in the series, not by ratio. For example, DN100 is level
            // 11 and DN25 is level 5, a gap of 6. A DiameterJumpLevels value below 1 is treated as
            // 1.
            var levelGap = LevelOf(MepSpecText.Nominal(largest)) - LevelOf(MepSpecText.Nominal(smallest));
            if (levelGap >= Math.Max(1, options.DiameterJumpLevels))
            {
                Add(report, options, new MepCheckIssue
                {
                    RuleId = "DIAMETER-JUMP",
                    Title = "管径跳档",
                    Severity = MepCheckSeverity.Info,
                    System = largest.System,
                    Code = largest.Code,
                    Message = $"{PositionMm(node)} 处 {MepSpecText.Describe(largest)} 直接接 {MepSpecText.Describe(smallest)}（跨 {levelGap} 档）",
                    Suggestion = "确认是否漏了变径管（清单里变径按管件计，不算长度）",
                    X = node.X * 1000, Y = node.Y * 1000, Z = node.Z * 1000,
                }, largest, smallest);
            }
        }

        // Zero-length segments.
        foreach (var edge in edges.Where(e => e.Length <= 0.001))
        {
            // Lengths of 1 mm or less are caught, as are negative lengths.
            Add(report, options, new MepCheckIssue
            {
                RuleId = "ZERO-LENGTH",
                Title = "零长度管段",
                Severity = MepCheckSeverity.Error,
                System = edge.System,
                Code = edge.Code,
                Message = $"{edge.Code} 长度为 {edge.Length:F4} m",
                Suggestion = "删除重建（零长度管会让系统图的注记叠在一起）",
            }, edge);
        }

        // Duplicated segments: same system + kind + spec over the same two end points.
        var tolerance = Math.Max(0.001, options.DuplicateToleranceMm / 1000.0);
        // Keys hold system, kind, spec text and both end points rounded to multiples of the
        // tolerance, which is at least 1 mm.
        var seen = new Dictionary<string, MepTopologyEdge>(StringComparer.Ordinal);
        foreach (var edge in edges)
        {
            var a = topology.Nodes[edge.StartNode];
            var b = topology.Nodes[edge.EndNode];
            var forward = edge.System + "|" + edge.Kind + "|" + MepSpecText.Describe(edge) + "|"
                + Math.Round(a.X / tolerance) + "," + Math.Round(a.Y / tolerance) + "," + Math.Round(a.Z / tolerance) + "|"
                + Math.Round(b.X / tolerance) + "," + Math.Round(b.Y / tolerance) + "," + Math.Round(b.Z / tolerance);
            var backward = edge.System + "|" + edge.Kind + "|" + MepSpecText.Describe(edge) + "|"
                + Math.Round(b.X / tolerance) + "," + Math.Round(b.Y / tolerance) + "," + Math.Round(b.Z / tolerance) + "|"
                + Math.Round(a.X / tolerance) + "," + Math.Round(a.Y / tolerance) + "," + Math.Round(a.Z / tolerance);
            // Both orientations are looked up, so a segment drawn in reverse still matches. Only
            // the forward key is ever stored.
            if (seen.TryGetValue(forward, out var earlier) || seen.TryGetValue(backward, out earlier))
            {
                Add(report, options, new MepCheckIssue
                {
                    RuleId = "DUPLICATE",
                    Title = "重复管段",
                    Severity = MepCheckSeverity.Warning,
                    System = edge.System,
                    Code = edge.Code,
                    Message = $"{edge.Code} 与 {earlier.Code} 完全重合（同系统、同规格、同端点），清单量会翻倍",
                    Suggestion = "删掉其中一个（复制粘贴是最常见的翻倍原因）",
                }, edge, earlier);
            }
            else
            {
                // Only the first copy is stored, so a third or later copy is reported against that
                // first one.
                seen[forward] = edge;
            }
        }

        // Unclassified systems and empty circuits.
        var unclassified = edges.Where(e => string.Equals(e.System, "未识别", StringComparison.Ordinal)).ToList();
        // All unclassified edges go into one issue carrying all their handles, instead of one
        // issue per edge. Add is called without edges because the handles are already attached.
        if (unclassified.Count > 0)
        {
            var issue = new MepCheckIssue
            {
                RuleId = "NO-SYSTEM",
                Title = "系统未识别",
                Severity = MepCheckSeverity.Warning,
                System = "未识别",
                Message = $"{unclassified.Count} 根管段找不到所属系统（系统图里会被归到「未识别」）",
                Suggestion = "在建模面板填系统名，或用 6.6系统定义 增加自定义系统 + 关键词",
            };
            foreach (var edge in unclassified) AddHandle(issue, edge);
            Add(report, options, issue);
        }

        foreach (var circuit in circuits)
        {
            // This applies the system filter that circuit building skipped.
            if (!string.IsNullOrWhiteSpace(options.System) && !string.Equals(circuit.System, options.System, StringComparison.Ordinal))
                continue;
            // Circuits with any source or terminal give no finding. A closed loop with neither
            // gets LOOP-NO-DEVICE, and any other circuit with neither gets CIRCUIT-NO-DEVICE.
            if (circuit.IsLoop && circuit.SourceCount == 0 && circuit.TerminalCount == 0)
            {
                var issue = new MepCheckIssue
                {
                    RuleId = "LOOP-NO-DEVICE",
                    Title = "环状回路无设备",
                    Severity = MepCheckSeverity.Info,
                    System = circuit.System,
                    Message = $"{circuit.Key} 是闭合环（{circuit.Length:F1} m），但没有任何设备/洁具",
                    Suggestion = "环状管网本身合法；若图上不该有环，检查是不是首尾误连",
                };
                foreach (var handle in circuit.Handles) issue.Handles.Add(handle);
                Add(report, options, issue);
            }
            else if (circuit.SourceCount == 0 && circuit.TerminalCount == 0)
            {
                var issue = new MepCheckIssue
                {
                    RuleId = "CIRCUIT-NO-DEVICE",
                    Title = "回路无设备",
                    Severity = MepCheckSeverity.Info,
                    System = circuit.System,
                    Message = $"{circuit.Key}（{circuit.Length:F1} m，{circuit.DeadEnds} 个端头）没有设备/水表/洁具",
                    Suggestion = "可能是一段单独画的管，或多画的支管",
                };
                foreach (var handle in circuit.Handles) issue.Handles.Add(handle);
                Add(report, options, issue);
            }
        }

        // Severity counts are taken before the cap below, so they describe every finding,
        // including ones that are cut.
        report.Summary.Errors = report.Issues.Count(i => i.Severity == MepCheckSeverity.Error);
        report.Summary.Warnings = report.Issues.Count(i => i.Severity == MepCheckSeverity.Warning);
        report.Summary.Infos = report.Issues.Count(i => i.Severity == MepCheckSeverity.Info);
        report.Summary.Total = report.Issues.Count;

        // Higher enum values of Severity come first. LINQ ordering is stable, so issues with the
        // same severity and rule keep the order the rules added them.
        var sorted = report.Issues
            .OrderByDescending(i => i.Severity)
            .ThenBy(i => i.RuleId, StringComparer.Ordinal)
            .ToList();
        report.Issues.Clear();
        // A MaxIssues value below 1 is raised to 1, so at least one issue is returned whenever any
        // exist.
        var maxIssues = Math.Max(1, options.MaxIssues);
        report.Issues.AddRange(sorted.Take(maxIssues));
        if (sorted.Count > maxIssues)
            report.Notes.Add($"共 {sorted.Count} 条问题，只返回前 {maxIssues} 条（可用 maxIssues 调整）");
        // This looks at the filtered edges, so a system filter that matches nothing also gives
        // this note.
        if (edges.Count == 0)
            report.Notes.Add("没有可检查的管段（先建管道/风管/桥架模型）");
        return report;
    }

    /// <summary>
    /// Edge handles go through AddHandle, so null edges and blank handles are skipped and repeated
    /// handles are added only once.
    /// </summary>
    private static void Add(MepCheckReport report, MepCheckOptions options, MepCheckIssue issue, params MepTopologyEdge[] edges)
    {
        foreach (var edge in edges) AddHandle(issue, edge);
        report.Issues.Add(issue);
    }

    /// <summary>
    /// A fitting handle is added only when it is not blank. There is no duplicate check, because
    /// the issue is new at this point.
    /// </summary>
    private static void Add(MepCheckReport report, MepCheckOptions options, MepCheckIssue issue, MepTopologyFitting fitting)
    {
        if (!string.IsNullOrWhiteSpace(fitting.Handle)) issue.Handles.Add(fitting.Handle);
        report.Issues.Add(issue);
    }

    /// <summary>
    /// Keeps the handle list free of blanks and duplicates, which matters for rules that pass
    /// several edges sharing one handle.
    /// </summary>
    private static void AddHandle(MepCheckIssue issue, MepTopologyEdge? edge)
    {
        if (edge == null || string.IsNullOrWhiteSpace(edge.Handle)) return;
        if (!issue.Handles.Contains(edge.Handle)) issue.Handles.Add(edge.Handle);
    }

    /// <summary>
    /// Looks only at fittings attached to the edges at this node. Fittings attached to the node
    /// itself are handled through byNode before this is called.
    /// </summary>
    private static bool HasFittingNearNode(MepTopology topology, Dictionary<int, List<MepTopologyFitting>> byEdge, MepTopologyNode node, double radius)
    {
        foreach (var edgeIndex in node.Edges)
        {
            if (!byEdge.TryGetValue(edgeIndex, out var list)) continue;
            foreach (var fitting in list)
            {
                var distance = Math.Sqrt(
                    Math.Pow(fitting.X - node.X, 2) + Math.Pow(fitting.Y - node.Y, 2) + Math.Pow(fitting.Z - node.Z, 2));
                if (distance <= radius) return true;
            }
        }
        return false;
    }

    private static double Distance(MepTopologyNode a, MepTopologyNode b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        var dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // Nominal-diameter series; a diameter's level is the index of the first size not below it.
    private static readonly double[] DnSeries = { 6, 8, 10, 15, 20, 25, 32, 40, 50, 65, 80, 100, 125, 150, 200, 250, 300, 350, 400, 450, 500, 600, 700, 800, 900, 1000, 1200 };

    /// <summary>
    /// A size's level is the index of the first series value at or above it. For example, 90 maps
    /// to the index of 100, which is 11. A size above 1200 maps to 27, one past the end. A
    /// non-positive size maps to -1.
    /// </summary>
    private static int LevelOf(double dn)
    {
        if (dn <= 0) return -1;
        for (var i = 0; i < DnSeries.Length; i++)
        {
            if (dn <= DnSeries[i]) return i;
        }
        return DnSeries.Length;
    }

    /// <summary>
    /// Blank kinds never match, and the match is a case-insensitive substring test.
    /// </summary>
    private static bool Contains(string kind, string token)
        => !string.IsNullOrWhiteSpace(kind) && kind.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// These are substring tokens, so "fixture" also matches "sanitary_fixture" and any other kind
    /// containing it.
    /// </summary>
    private static readonly string[] SourceKinds = { "equipment", "water_meter", "well", "pump", "tank" };
    private static readonly string[] TerminalKinds = { "sanitary_fixture", "fixture", "terminal" };

    private static bool ContainsAny(string kind, IEnumerable<string> tokens)
    {
        if (string.IsNullOrWhiteSpace(kind)) return false;
        foreach (var token in tokens)
        {
            if (kind.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Formats a node position in whole millimetres for messages. For example, (1.2, 0.5, 3)
    /// becomes "1200,500,Z3000".
    /// </summary>
    private static string PositionMm(MepTopologyNode node)
        => $"{node.X * 1000:F0},{node.Y * 1000:F0},Z{node.Z * 1000:F0}";
}
