/*
 * Turns recognised drawing components into a graph: linear components become edges between merged
 * nodes, and point components become fittings attached to the closest edge or node. Build works in
 * a fixed order. First it creates nodes through NodeIndex and an edge for every consecutive pair
 * of path vertices. SplitTaps then breaks edges where an open end touches their middle, a second
 * pass attaches the non-linear items, and MarkTrunkAndLevels flags trunks and numbers levels per
 * system. Coordinates are multiplied by each component's Scale, and millimetre tolerances are
 * divided by 1000, so scaled coordinates are treated as metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// 建筑设备安装计量模型：管段（管道 / 风管 / 桥架 / 线缆）是边，管件（阀门 / 风口 /
/// 灯具 / 开关插座 / 设备 / 机组）挂在边上某一点。建安计价的“安装”工作量按
/// 规格 × 米 / 按件入清单，全部从这张图读出来。
/// </summary>
public static class MepTopologyBuilder
{
    /// <summary>节点接合公差（毫米）。</summary>
    public const double DefaultToleranceMm = 50.0;

    /// <summary>管件到管段中心线的附加吸附距离（毫米），加在管件半径之上。</summary>
    public const double FittingSnapMarginMm = 150.0;

    /// <summary>挂不上管段时，设备离最近管线节点不超过这么多米就算接到这个节点上。</summary>
    public const double FittingNodeTolerance = 2.0;

    /// <summary>
    /// 建模识别结果 → 管网。管段按两端顶点连线（管道/风管/桥架/线缆取定位线），
    /// 管件按位置挂到最近的管段上。
    /// </summary>
    public static MepTopology Build(IEnumerable<Model3DComponent> components, double toleranceMm = DefaultToleranceMm, MepSystemCatalog? catalog = null)
    {
        // Null components are dropped, and each remaining one is wrapped as an item with only
        // Component set, so detection and handles rely on the component alone.
        return Build((components ?? Enumerable.Empty<Model3DComponent>())
            .Where(c => c != null)
            .Select(c => new Model3DItem { Component = c }), toleranceMm, catalog);
    }

    /// <inheritdoc cref="Build(IEnumerable{Model3DComponent}, double, MepSystemCatalog?)"/>
    public static MepTopology Build(IEnumerable<Model3DItem> items, double toleranceMm = DefaultToleranceMm, MepSystemCatalog? catalog = null)
    {
        var topology = new MepTopology();
        // An empty list returns an empty topology straight away, so the final note about no
        // segments is never added in that case.
        var list = (items ?? Enumerable.Empty<Model3DItem>()).Where(i => i?.Component != null).ToList();
        if (list.Count == 0)
        {
            return topology;
        }

        catalog ??= MepSystemCatalog.Default;
        // A non-positive tolerance falls back to 50 mm, and the same fallback is repeated for
        // SplitTaps so that merging and tap detection use one distance.
        var index = new NodeIndex(toleranceMm <= 0 ? DefaultToleranceMm : toleranceMm);

        foreach (var item in list)
        {
            var c = item.Component!;
            Model3DKindSpec? spec;
            // Non-linear items are handled only in the second loop, after every edge exists, so
            // each fitting is matched against the whole network.
            if (!IsLinear(c, out spec))
            {
                continue;
            }

            // An undetected system is reported, but the component still becomes edges under the
            // unrecognised label; for a repeated system name the last code written wins.
            var system = MepSystemRules.Detect(c, item.Layer, catalog);
            if (system == null)
            {
                topology.Unrecognized.Add($"管段 {c.Code}（{c.Kind}）：判定不出系统");
            }
            else if (!string.IsNullOrWhiteSpace(system.Code))
            {
                topology.SystemCodes[system.Name] = system.Code;
            }

            var path = PathOf(c);
            // A linear component with a start point but no end point passes IsLinear yet yields an
            // empty path, so it is skipped here.
            if (path.Count < 2)
            {
                continue;
            }

            for (var step = 1; step < path.Count; step++)
            {
                var a = path[step - 1];
                var b = path[step];
                // Distance ignores Z unless both points carry it, so a step between a 2D point and
                // a 3D point is measured in plan only.
                var length = Distance(a, b) * c.Scale;
                if (length <= 1e-6)
                {
                    continue;
                }

                var from = index.GetOrAdd(ScalePoint(a, c.Scale));
                var to = index.GetOrAdd(ScalePoint(b, c.Scale));
                // Both ends resolve to one node when the step is within the merge tolerance, for
                // example a 30 mm step with a 50 mm tolerance; skipping it avoids a self-loop.
                if (from == to)
                {
                    continue;
                }

                // Each path step becomes its own edge, so a run with four vertices gives three
                // edges that share the component's Code and Handle; a rise of more than 0.5 after
                // scaling marks a riser.
                var edge = new MepTopologyEdge
                {
                    Index = topology.Edges.Count,
                    StartNode = from,
                    EndNode = to,
                    Code = c.Code,
                    Kind = c.Kind,
                    Specification = c.Specification,
                    Handle = item.Handle ?? string.Empty,
                    System = system?.Name ?? "未识别",
                    Diameter = c.Diameter * c.Scale,
                    Width = c.Width * c.Scale,
                    Height = c.Height * c.Scale,
                    Length = Math.Round(length, 4),
                    IsRiser = Math.Abs((b.Length > 2 ? b[2] : 0.0) - (a.Length > 2 ? a[2] : 0.0)) * c.Scale > 0.5
                };
                topology.Edges.Add(edge);
                index.Nodes[from].Edges.Add(edge.Index);
                index.Nodes[to].Edges.Add(edge.Index);
                // A node's System is overwritten by every edge that touches it, so a node shared
                // by two systems keeps the one added last.
                index.Nodes[from].System = edge.System;
                index.Nodes[to].System = edge.System;
            }
        }

        // Node indexes in topology.Nodes match NodeIndex numbering because nodes are appended in
        // index order, and SplitTaps adds none, so later lookups by index stay aligned.
        topology.Nodes.AddRange(index.Nodes);
        SplitTaps(topology, toleranceMm <= 0 ? DefaultToleranceMm : toleranceMm);

        foreach (var item in list)
        {
            var c = item.Component!;
            Model3DKindSpec? spec;
            // Linear components are never turned into fittings, even when their path produced no
            // edge.
            if (IsLinear(c, out spec))
            {
                continue;
            }

            var system = MepSystemRules.Detect(c, item.Layer, catalog);
            var fitting = new MepTopologyFitting
            {
                Code = c.Code,
                Kind = c.Kind,
                Specification = c.Specification,
                Handle = item.Handle ?? string.Empty,
                System = system?.Name ?? "未识别",
                X = c.OriginX * c.Scale,
                Y = c.OriginY * c.Scale,
                Z = c.BaseElevation.GetValueOrDefault() * c.Scale
            };

            var radius = FittingRadius(c);
            // Attachment to an edge is tried first; the node fallback runs only when no edge lies
            // within the fitting radius plus the 150 mm margin.
            if (topology.Edges.Count > 0 && TryAttachToEdge(topology, fitting, radius, out var edgeIndex, out var nodeIndex, out var distance))
            {
                fitting.Edge = edgeIndex;
                fitting.Node = nodeIndex;
                fitting.DistanceToEdge = Math.Round(distance, 3);
                // DistanceToNode is measured to the chosen end of the edge, not to the foot of the
                // perpendicular on it.
                fitting.DistanceToNode = Math.Round(Distance3(fitting, topology.Nodes[nodeIndex]), 3);
                // A fitting keeps its own detected system; only an unrecognised one inherits the
                // edge's system.
                if (string.Equals(fitting.System, "未识别", StringComparison.Ordinal))
                {
                    fitting.System = topology.Edges[edgeIndex].System;
                }
            }
            else
            {
                // The fallback tolerance of 2.0 is compared directly with scaled distances: a
                // fitting 1.5 m from the nearest node attaches, while one 2.5 m away only gets a
                // note.
                var near = index.NearestNode(fitting.X, fitting.Y, fitting.Z, out var d);
                if (near >= 0 && d <= FittingNodeTolerance)
                {
                    fitting.Node = near;
                    fitting.DistanceToNode = Math.Round(d, 3);
                    if (string.Equals(fitting.System, "未识别", StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(topology.Nodes[near].System))
                    {
                        fitting.System = topology.Nodes[near].System;
                    }
                }
                else if (near >= 0)
                {
                    topology.Notes.Add($"{c.Code} 距最近管线节点 {d:F2} m，没接上");
                }
                else
                {
                    // A negative result means the node list is empty.
                    topology.Notes.Add($"{c.Code} 没有可挂接的管线（图上只有设备？）");
                }
            }

            // Fittings are recorded whether or not they were attached.
            topology.Fittings.Add(fitting);
        }

        // Trunks and levels are marked after SplitTaps, so each split piece gets its own level.
        MarkTrunkAndLevels(topology);

        if (topology.Edges.Count == 0)
        {
            topology.Notes.Add("没有识别到任何管段（管道/风管/桥架/线缆）");
        }

        return topology;
    }

    /// <summary>这一条是不是“管”（长度 = 沿顶点链的总长，中间的弯折节点都要留）。</summary>
    public static bool IsLinear(Model3DComponent? c, out Model3DKindSpec? spec)
    {
        spec = null;
        if (c == null || c.Kind == null)
        {
            return false;
        }

        var kind = c.Kind;
        // The match is a case-insensitive substring test on Kind, so kinds such as "WaterPipe" or
        // "CableTray" count as linear.
        return (kind.IndexOf("pipe", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("duct", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("tray", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("cable", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("culvert", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("gutter", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("tunnel", StringComparison.OrdinalIgnoreCase) >= 0)
               && (c.StartPoint != null || c.HasPath);
    }

    /// <summary>实体按“先定位线，其次起止二顶点”取出沿线的点序列。</summary>
    public static List<double[]> PathOf(Model3DComponent c)
    {
        // A path takes priority over start and end points; points with fewer than two coordinates
        // are dropped, which can leave fewer than two points.
        if (c.HasPath)
        {
            return c.PathPoints.Where(p => p != null && p.Length >= 2).ToList();
        }

        if (c.StartPoint != null && c.EndPoint != null && c.StartPoint.Length >= 2 && c.EndPoint.Length >= 2)
        {
            return new List<double[]> { c.StartPoint, c.EndPoint };
        }

        return new List<double[]>();
    }

    private static double[] ScalePoint(double[] point, double scale)
    {
        // A point without Z is placed at height 0 before scaling.
        var z = point.Length > 2 ? point[2] : 0.0;
        return new[] { point[0] * scale, point[1] * scale, z * scale };
    }

    private static double Distance(double[] a, double[] b)
    {
        var dz = a.Length > 2 && b.Length > 2 ? b[2] - a[2] : 0.0;
        var dx = b[0] - a[0];
        var dy = b[1] - a[1];
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static double Distance3(MepTopologyFitting fitting, MepTopologyNode node)
    {
        var ax = node.X - fitting.X;
        var ay = node.Y - fitting.Y;
        var az = node.Z - fitting.Z;
        return Math.Sqrt(ax * ax + ay * ay + az * az);
    }

    private static double FittingRadius(Model3DComponent component)
    {
        // The radius is half the largest of width, length and diameter after scaling, with a floor
        // of 0.05; for example, width 0.4, length 0.6 and scale 1 give 0.3 and an attach margin of
        // 0.45.
        return Math.Max(Math.Max(Math.Max(component.Width, component.Length), component.Diameter) * 0.5 * component.Scale, 0.05);
    }

    /// <summary>接点挂在管段中段（不是两端）就断开这条管段，补一个三通/四通。</summary>
    private static void SplitTaps(MepTopology topology, double toleranceMm)
    {
        // Taps use the merge tolerance in metres, with at most three passes; each pass stops early
        // when there are no open ends or no hits.
        var margin = Math.Max(1e-6, toleranceMm / 1000.0);
        for (var pass = 0; pass < 3; pass++)
        {
            // Nodes of degree one are the open ends that may sit on another edge's middle.
            var danglers = topology.Nodes.Where(n => n.Degree == 1).ToList();
            if (danglers.Count == 0)
            {
                return;
            }

            // dangler → (edge index, t)
            var hits = new Dictionary<int, (int EdgeIndex, double T, double Distance)>();
            foreach (var node in danglers)
            {
                var best = double.MaxValue;
                var bestEdge = -1;
                var bestT = 0.0;
                foreach (var edge in topology.Edges)
                {
                    if (edge.StartNode == node.Index || edge.EndNode == node.Index)
                    {
                        continue;
                    }

                    var u = topology.Nodes[edge.StartNode];
                    var v = topology.Nodes[edge.EndNode];
                    var d = PointToSegment(node.X, node.Y, node.Z, u, v, out var t);
                    if (d > margin || d >= best)
                    {
                        continue;
                    }

                    // Hits within 2% of either end are ignored; on a 10 m edge a tap 0.15 m from
                    // the start gives t = 0.015 and is left alone.
                    if (t <= 0.02 || t >= 0.98)
                    {
                        continue;
                    }

                    best = d;
                    bestEdge = edge.Index;
                    bestT = t;
                }

                if (bestEdge >= 0)
                {
                    // Each open end taps at most its nearest edge, but several ends may tap the
                    // same edge.
                    hits[node.Index] = (bestEdge, bestT, best);
                }
            }

            if (hits.Count == 0)
            {
                return;
            }

            // 对每条被分接的边：按 t 排序，切成若干段，端点换成接点
            var rebuilt = new List<MepTopologyEdge>();
            foreach (var edge in topology.Edges)
            {
                // Taps are cut in t order: taps at 0.3 and 0.7 turn one edge into pieces 0–0.3,
                // 0.3–0.7 and 0.7–1.
                var taps = hits.Where(p => p.Value.EdgeIndex == edge.Index).OrderBy(p => p.Value.T).ToList();
                if (taps.Count == 0)
                {
                    rebuilt.Add(edge);
                    continue;
                }

                var from = edge.StartNode;
                var t0 = 0.0;
                foreach (var tap in taps)
                {
                    // The open-end node itself becomes the shared end, so the junction sits at
                    // that node's position rather than at the projected point.
                    rebuilt.Add(CloneSegment(topology, edge, from, tap.Key, t0, tap.Value.T));
                    from = tap.Key;
                    t0 = tap.Value.T;
                }

                rebuilt.Add(CloneSegment(topology, edge, from, edge.EndNode, t0, 1.0));
            }

            // Edges are renumbered and every node's adjacency is rebuilt from scratch, because old
            // edge indexes no longer match the new list.
            topology.Edges.Clear();
            for (var i = 0; i < rebuilt.Count; i++)
            {
                rebuilt[i].Index = i;
                topology.Edges.Add(rebuilt[i]);
            }

            foreach (var node in topology.Nodes)
            {
                node.Edges.Clear();
            }

            foreach (var edge in topology.Edges)
            {
                topology.Nodes[edge.StartNode].Edges.Add(edge.Index);
                topology.Nodes[edge.EndNode].Edges.Add(edge.Index);
            }
        }
    }

    private static MepTopologyEdge CloneSegment(MepTopology topology, MepTopologyEdge source, int startNode, int endNode, double t0, double t1)
    {
        var start = topology.Nodes[startNode];
        var end = topology.Nodes[endNode];
        // The piece's length is its share of the source length rather than the distance between
        // its nodes; for example, a 10 m edge cut between t 0.3 and 0.7 gives 4 m. Index is left
        // for the caller to assign.
        var length = source.Length * Math.Max(0.0, t1 - t0);
        var dz = Math.Abs(end.Z - start.Z);
        return new MepTopologyEdge
        {
            StartNode = startNode,
            EndNode = endNode,
            Code = source.Code,
            Kind = source.Kind,
            Specification = source.Specification,
            Handle = source.Handle,
            System = source.System,
            Diameter = source.Diameter,
            Width = source.Width,
            Height = source.Height,
            Length = Math.Round(length, 4),
            IsTrunk = source.IsTrunk,
            Level = source.Level,
            IsRiser = dz > 0.5
        };
    }

    private static bool TryAttachToEdge(MepTopology topology, MepTopologyFitting fitting, double radius, out int edgeIndex, out int nodeIndex, out double distance)
    {
        edgeIndex = -1;
        nodeIndex = -1;
        distance = double.MaxValue;
        // The margin adds 0.15 to the fitting radius; on equal distances the strict comparison
        // keeps the earlier edge, and the reported node is whichever end the projection is nearer
        // to.
        var margin = radius + FittingSnapMarginMm / 1000.0;
        foreach (var edge in topology.Edges)
        {
            var a = topology.Nodes[edge.StartNode];
            var b = topology.Nodes[edge.EndNode];
            var d = PointToSegment(fitting.X, fitting.Y, fitting.Z, a, b, out var t);
            if (d < distance && d <= margin)
            {
                distance = d;
                edgeIndex = edge.Index;
                nodeIndex = t <= 0.5 ? edge.StartNode : edge.EndNode;
            }
        }

        return edgeIndex >= 0;
    }

    /// <summary>
    /// Projects the point onto segment a–b with t clamped to [0,1]; for example, a(0,0,0),
    /// b(10,0,0) and p(4,3,0) give t 0.4 and distance 3. A zero-length segment is treated as a
    /// point with t 0.
    /// </summary>
    private static double PointToSegment(double px, double py, double pz, MepTopologyNode a, MepTopologyNode b, out double t)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var vz = b.Z - a.Z;
        var wx = px - a.X;
        var wy = py - a.Y;
        var wz = pz - a.Z;
        var length2 = vx * vx + vy * vy + vz * vz;
        if (length2 < 1e-12)
        {
            t = 0;
            return Math.Sqrt(wx * wx + wy * wy + wz * wz);
        }

        t = (wx * vx + wy * vy + wz * vz) / length2;
        if (t < 0)
        {
            t = 0;
        }
        else if (t > 1)
        {
            t = 1;
        }

        var dx = px - (a.X + vx * t);
        var dy = py - (a.Y + vy * t);
        var dz = pz - (a.Z + vz * t);
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>每个系统里尺寸不小于最大尺寸 70% 的管段是主干；连接最多（同数取最高处）的节点定为该系统的第 0 层，逐层向外编号。</summary>
    private static void MarkTrunkAndLevels(MepTopology topology)
    {
        if (topology.Edges.Count == 0)
        {
            return;
        }

        foreach (var group in topology.Edges.GroupBy(e => e.System))
        {
            var sizes = group.Select(SizeOf).Where(s => s > 0).ToList();
            // With a largest size of 200 in a system, edges of 140 and above are trunks; a system
            // without any positive size gets no trunks.
            var threshold = sizes.Count > 0 ? sizes.Max() : 0.0;
            foreach (var edge in group)
            {
                edge.IsTrunk = threshold > 0 && SizeOf(edge) >= threshold * 0.7;
            }

            // The root is the node with the most edges, counting edges of other systems too, with
            // ties going to the highest Z.
            var startNode = new HashSet<int>(group.SelectMany(e => new[] { e.StartNode, e.EndNode }))
                .OrderByDescending(n => topology.Nodes[n].Degree)
                .ThenByDescending(n => topology.Nodes[n].Z)
                .First();

            var levels = new Dictionary<int, int> { [startNode] = 0 };
            var queue = new Queue<int>();
            queue.Enqueue(startNode);
            // The breadth-first walk follows only edges of the current system, so each level is
            // the hop count from the root within that system.
            while (queue.Count > 0)
            {
                var n = queue.Dequeue();
                foreach (var e in topology.Nodes[n].Edges)
                {
                    var edge = topology.Edges[e];
                    if (!string.Equals(edge.System, group.Key, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var other = edge.StartNode == n ? edge.EndNode : edge.StartNode;
                    if (!levels.ContainsKey(other))
                    {
                        levels[other] = levels[n] + 1;
                        queue.Enqueue(other);
                    }
                }
            }

            foreach (var edge in group)
            {
                // Nodes the walk never reached count as level 0, so disconnected parts of a system
                // share the root's level; an edge takes the smaller of its two node levels.
                var s = levels.TryGetValue(edge.StartNode, out var a) ? a : 0;
                var en = levels.TryGetValue(edge.EndNode, out var b) ? b : 0;
                edge.Level = Math.Min(s, en);
            }
        }
    }

    private static double SizeOf(MepTopologyEdge e)
    {
        // Diameter takes priority, and the larger of width and height is used only for rectangular
        // sections.
        return e.Diameter > 0 ? e.Diameter : Math.Max(e.Width, e.Height);
    }

    /// <summary>
    /// Merges nearby points with a grid whose cells are one tolerance wide; a lookup scans the 27
    /// surrounding cells and returns the first node within tolerance, not necessarily the nearest.
    /// </summary>
    private sealed class NodeIndex
    {
        private readonly double _tolerance;
        private readonly Dictionary<string, List<int>> _cells = new();

        public NodeIndex(double toleranceMm)
        {
            // For example, 50 mm becomes 0.05, so the point (1.23, 0.04, 0) falls in cell (24, 0,
            // 0).
            _tolerance = Math.Max(1e-6, toleranceMm / 1000.0);
        }

        public List<MepTopologyNode> Nodes { get; } = new();

        public int GetOrAdd(double[] point)
        {
            var x = point[0];
            var y = point[1];
            var z = point.Length > 2 ? point[2] : 0.0;
            var cx = (int)Math.Floor(x / _tolerance);
            var cy = (int)Math.Floor(y / _tolerance);
            var cz = (int)Math.Floor(z / _tolerance);
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dy = -1; dy <= 1; dy++)
                {
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        var key = (cx + dx) + "," + (cy + dy) + "," + (cz + dz);
                        if (!_cells.TryGetValue(key, out var existing))
                        {
                            continue;
                        }

                        foreach (var candidate in existing)
                        {
                            var node = Nodes[candidate];
                            var nx = node.X - x;
                            var ny = node.Y - y;
                            var nz = node.Z - z;
                            if (Math.Sqrt(nx * nx + ny * ny + nz * nz) <= _tolerance)
                            {
                                return candidate;
                            }
                        }
                    }
                }
            }

            var index = Nodes.Count;
            Nodes.Add(new MepTopologyNode { Index = index, X = x, Y = y, Z = z });
            var cellKey = cx + "," + cy + "," + cz;
            if (!_cells.TryGetValue(cellKey, out var bucket))
            {
                bucket = new List<int>();
                _cells[cellKey] = bucket;
            }

            bucket.Add(index);
            return index;
        }

        /// <summary>
        /// A linear scan over all nodes; on an empty list it returns -1 with distance 0.
        /// </summary>
        public int NearestNode(double x, double y, double z, out double distance)
        {
            distance = double.MaxValue;
            var best = -1;
            foreach (var node in Nodes)
            {
                var dx = node.X - x;
                var dy = node.Y - y;
                var dz = node.Z - z;
                var d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (d < distance)
                {
                    distance = d;
                    best = node.Index;
                }
            }

            if (best < 0)
            {
                distance = 0;
            }

            return best;
        }
    }
}
