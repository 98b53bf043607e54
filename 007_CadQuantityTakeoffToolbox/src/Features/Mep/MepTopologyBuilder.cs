/*
 * Turns 3D components into an MepTopology in two passes, first over linear components and then
 * over everything else. Each linear component is split into segments along its path; segment
 * endpoints are scaled and snapped through a grid index so ends within the tolerance share one
 * node, and each segment becomes an edge tagged with its detected system. Non-linear components
 * become fittings attached to the nearest node, which needs every node from the first pass, so the
 * two loops cannot swap. MarkTrunkAndLevels then ranks edges per system and assigns breadth-first
 * levels, and a last pass notes systems with many dead ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// 从 3D 构件构建管线拓扑。
    ///
    /// 线性构件（管道 / 风管 / 桥架 / 线缆等）的起终点被认成节点——相连的端点落进同一个
    /// 容差格子就是同一个节点。这样弯头、三通这类"接线件"可以按它挂到的那个节点计算，
    /// 不用再有一份单独的件
    /// </summary>
    public static class MepTopologyBuilder
    {
        /// <summary>
        /// In millimetres; NodeIndex divides by 1000, so 50 gives a cell and tolerance of 0.05 in
        /// scaled units.
        /// </summary>
        public const double DefaultToleranceMm = 50.0;

        public static MepTopology Build(IEnumerable<Model3DComponent> components, double toleranceMm = DefaultToleranceMm)
        {
            MepTopology topology = new();
            // Null input and null items are dropped; if nothing is left an empty topology with no
            // notes is returned.
            List<Model3DComponent> list = (components ?? Enumerable.Empty<Model3DComponent>()).Where((Model3DComponent c) => c != null)
                .ToList();
            if (list.Count == 0)
            {
                return topology;
            }
            // A zero or negative tolerance falls back to the default.
            NodeIndex index = new(toleranceMm <= 0.0 ? DefaultToleranceMm : toleranceMm);
            foreach (Model3DComponent component in list)
            {
                // Linear means a kind keyword plus a start point or a path; everything else is
                // handled in the fitting pass.
                if (!IsLinear(component, out _))
                {
                    continue;
                }
                MepSystemDefinition definition = MepSystemRules.Detect(component, null);
                if (definition == null)
                {
                    // The component is still turned into edges below, with system "未识别".
                    topology.Unrecognized.Add($"管段 {component.Code}（{component.Kind}）：判定不出系统");
                }
                List<double[]> path = PathOf(component);
                // Fewer than two usable points gives no edges and creates no nodes.
                if (path.Count < 2)
                {
                    continue;
                }
                for (int i = 1; i < path.Count; i++)
                {
                    double[] raw = path[i - 1];
                    double[] raw2 = path[i];
                    // Segment length after scaling; segments of length 1e-6 or less are skipped
                    // before any node lookup.
                    double num = Distance(raw, raw2) * component.Scale;
                    if (num <= 1E-06)
                    {
                        continue;
                    }
                    int num2 = index.GetOrAdd(ScalePoint(raw, component.Scale));
                    int num3 = index.GetOrAdd(ScalePoint(raw2, component.Scale));
                    // Ends that snap to the same node, as for a segment shorter than about the
                    // tolerance, make no edge.
                    if (num2 == num3)
                    {
                        continue;
                    }
                    // Length is rounded to four decimals, sizes are scaled, and a segment is a
                    // riser only when both points carry z and the scaled rise exceeds 0.5; a 2D
                    // point never makes a riser.
                    MepTopologyEdge mepTopologyEdge = new()
                    {
                        Index = topology.Edges.Count,
                        StartNode = num2,
                        EndNode = num3,
                        Code = component.Code,
                        Kind = component.Kind,
                        Specification = component.Specification,
                        System = definition?.Name ?? "未识别",
                        Diameter = component.Diameter * component.Scale,
                        Width = component.Width * component.Scale,
                        Height = component.Height * component.Scale,
                        Length = Math.Round(num, 4),
                        IsRiser = raw.Length > 2 && raw2.Length > 2 && Math.Abs(raw2[2] - raw[2]) * component.Scale > 0.5
                    };
                    topology.Edges.Add(mepTopologyEdge);
                    index.Nodes[num2].Edges.Add(mepTopologyEdge.Index);
                    index.Nodes[num3].Edges.Add(mepTopologyEdge.Index);
                    // Each new edge overwrites the node's system, so a node shared by two systems
                    // keeps whichever edge came last.
                    index.Nodes[num2].System = mepTopologyEdge.System;
                    index.Nodes[num3].System = mepTopologyEdge.System;
                }
            }
            foreach (Model3DComponent component2 in list)
            {
                if (IsLinear(component2, out _))
                {
                    continue;
                }
                MepSystemDefinition definition2 = MepSystemRules.Detect(component2, null);
                // Position comes from the component origin and base elevation, scaled; a missing
                // elevation is treated as 0.
                MepTopologyFitting item = new()
                {
                    Code = component2.Code,
                    Kind = component2.Kind,
                    Specification = component2.Specification,
                    System = definition2?.Name ?? "未识别",
                    X = component2.OriginX * component2.Scale,
                    Y = component2.OriginY * component2.Scale,
                    Z = component2.BaseElevation.GetValueOrDefault() * component2.Scale
                };
                // Searches all nodes regardless of system, so a fitting can attach to a node of
                // another system.
                int num4 = index.NearestNode(item.X, item.Y, item.Z, out var num5);
                if (num4 >= 0)
                {
                    item.Node = num4;
                    item.DistanceToNode = Math.Round(num5, 3);
                    // Only an undetected fitting inherits the node's system; a detected one keeps
                    // its own even if the node's differs.
                    if (string.Equals(item.System, "未识别", StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(index.Nodes[num4].System))
                    {
                        item.System = index.Nodes[num4].System;
                    }
                    // A distance over 2.0 adds a note, but the fitting stays attached to that
                    // node.
                    if (num5 > 2.0)
                    {
                        topology.Notes.Add($"{component2.Code} 距最近管线节点 {num5:F2} m，可能没接上");
                    }
                }
                else
                {
                    // With no nodes at all, Node stays -1 and DistanceToNode stays 0.
                    topology.Notes.Add(component2.Code + " 没有可挂接的管线（图上只有设备？）");
                }
                topology.Fittings.Add(item);
            }
            // Nodes are copied in only here, and MarkTrunkAndLevels reads topology.Nodes, so this
            // step must come first.
            topology.Nodes.AddRange(index.Nodes);
            MarkTrunkAndLevels(topology);
            if (topology.Edges.Count == 0)
            {
                topology.Notes.Add("没有识别到任何管段（管道/风管/桥架/线缆）");
            }
            // A node counts as an end only when its degree across all systems is 1. A system with
            // three such nodes gets a note; a simple run with two ends does not.
            foreach (IGrouping<string, MepTopologyEdge> group in topology.Edges.GroupBy((MepTopologyEdge e) => e.System))
            {
                List<int> list2 = new HashSet<int>(from e in @group
                                                     from n in new int[2]
                                                     {
                                                         e.StartNode,
                                                         e.EndNode
                                                     }
                                                     select n).Where((int n) => topology.Nodes[n].Degree == 1).ToList();
                if (list2.Count > 2)
                {
                    topology.Notes.Add($"{@group.Key}：有 {list2.Count} 个端头（可能是断管或未连接）");
                }
            }
            return topology;
        }

        /// <summary>
        /// Kind is matched by case-insensitive substring, so "cable_tray" counts as linear; spec is
        /// always returned as null.
        /// </summary>
        public static bool IsLinear(Model3DComponent c, out Model3DKindSpec spec)
        {
            spec = null;
            if (c == null)
            {
                return false;
            }
            if (c.Kind != null)
            {
                if (c.Kind.IndexOf("pipe", StringComparison.OrdinalIgnoreCase) >= 0 || c.Kind.IndexOf("duct", StringComparison.OrdinalIgnoreCase) >= 0 || c.Kind.IndexOf("tray", StringComparison.OrdinalIgnoreCase) >= 0 || c.Kind.IndexOf("cable", StringComparison.OrdinalIgnoreCase) >= 0 || c.Kind.IndexOf("culvert", StringComparison.OrdinalIgnoreCase) >= 0 || c.Kind.IndexOf("gutter", StringComparison.OrdinalIgnoreCase) >= 0 || c.Kind.IndexOf("tunnel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A start point alone passes this test, but PathOf also needs an end point, so
                    // such a component produces no edges.
                    return c.StartPoint != null || c.HasPath;
                }
            }
            return false;
        }

        public static List<double[]> PathOf(Model3DComponent c)
        {
            if (c.HasPath)
            {
                // Null points and points with fewer than two coordinates are dropped without a
                // note.
                return c.PathPoints.Where((double[] p) => p != null && p.Length >= 2).ToList();
            }
            if (c.StartPoint != null && c.EndPoint != null && c.StartPoint.Length >= 2 && c.EndPoint.Length >= 2)
            {
                return new List<double[]>
                {
                    c.StartPoint,
                    c.EndPoint
                };
            }
            return new List<double[]>();
        }

        private static double[] ScalePoint(double[] point, double scale)
        {
            // A 2D point gets z = 0 so every node has three coordinates.
            double num = ((point.Length > 2) ? point[2] : 0.0);
            return new double[3]
            {
                point[0] * scale,
                point[1] * scale,
                num * scale
            };
        }

        private static double Distance(double[] a, double[] b)
        {
            // The z difference is used only when both points carry z; otherwise the distance is
            // planar.
            double num = ((a.Length > 2 && b.Length > 2) ? (b[2] - a[2]) : 0.0);
            double num2 = b[0] - a[0];
            double num3 = b[1] - a[1];
            return Math.Sqrt(num2 * num2 + num3 * num3 + num * num);
        }

        /// <summary>
        /// 同一系统里尺寸不小于最大尺寸 70% 的管段是干管，其余是支管。
        /// 再从连接最多（同数取最高）的节点出发按广度优先给每段管定层数
        /// </summary>
        private static void MarkTrunkAndLevels(MepTopology topology)
        {
            if (topology.Edges.Count == 0)
            {
                return;
            }
            const double TrunkShare = 0.7;
            foreach (IGrouping<string, MepTopologyEdge> group in topology.Edges.GroupBy((MepTopologyEdge e) => e.System))
            {
                // Sizes of zero or less are ignored; if no edge in the system has a size, none is
                // marked trunk.
                double[] array = group.Select(SizeOf).Where((double s) => s > 0.0).ToArray();
                double num = ((array.Length > 0) ? array.Max() : 0.0);
                foreach (MepTopologyEdge item in group)
                {
                    // For example, diameters 0.2, 0.15 and 0.1 give a threshold of 0.14, so the
                    // first two are trunk and the last is a branch.
                    item.IsTrunk = num > 0.0 && SizeOf(item) >= num * TrunkShare;
                }
                // The start node has the highest degree, with ties broken by higher Z; First
                // cannot fail because every group has at least one edge.
                int value = new HashSet<int>(from e in @group
                                               from n in new int[2]
                                               {
                                                   e.StartNode,
                                                   e.EndNode
                                               }
                                               select n).OrderByDescending((int n) => topology.Nodes[n].Degree)
                    .ThenByDescending((int n) => topology.Nodes[n].Z)
                    .First();
                Dictionary<int, int> dictionary = new Dictionary<int, int>
                {
                    [value] = 0
                };
                Queue<int> queue = new Queue<int>();
                queue.Enqueue(value);
                while (queue.Count > 0)
                {
                    int num2 = queue.Dequeue();
                    foreach (int item2 in topology.Nodes[num2].Edges)
                    {
                        MepTopologyEdge mepTopologyEdge = topology.Edges[item2];
                        // Only edges of the current system are followed, so levels never cross
                        // into another system at a shared node.
                        if (string.Equals(mepTopologyEdge.System, group.Key, StringComparison.Ordinal))
                        {
                            int num3 = ((mepTopologyEdge.StartNode == num2) ? mepTopologyEdge.EndNode : mepTopologyEdge.StartNode);
                            if (!dictionary.ContainsKey(num3))
                            {
                                dictionary[num3] = dictionary[num2] + 1;
                                queue.Enqueue(num3);
                            }
                        }
                    }
                }
                foreach (MepTopologyEdge item3 in group)
                {
                    // Nodes the search never reached, such as those in a separate run of the same
                    // system, count as level 0. An edge from level 2 to level 3 gets level 2.
                    int num4 = (dictionary.TryGetValue(item3.StartNode, out var value2) ? value2 : 0);
                    int num5 = (dictionary.TryGetValue(item3.EndNode, out var value3) ? value3 : 0);
                    item3.Level = Math.Min(num4, num5);
                }
            }
        }

        private static double SizeOf(MepTopologyEdge e)
        {
            // The negated test also sends NaN diameters to the width and height branch.
            if (!(e.Diameter > 0.0))
            {
                return Math.Max(e.Width, e.Height);
            }
            return e.Diameter;
        }

        /// <summary>
        /// 把端点挂成节点。按格子 + 邻格查找的办法找"已有的、在容差里的那个节点"
        /// </summary>
        private sealed class NodeIndex
        {
            private readonly double _tolerance;
            private readonly Dictionary<string, int> _cells = new Dictionary<string, int>();

            public List<MepTopologyNode> Nodes { get; } = new List<MepTopologyNode>();

            public NodeIndex(double toleranceMm)
            {
                // Converts the tolerance to scaled units, with a floor of 1e-6 so the cell
                // division never divides by zero.
                _tolerance = Math.Max(1E-06, toleranceMm / 1000.0);
            }

            public int GetOrAdd(double[] point)
            {
                double x = point[0];
                double y = point[1];
                double z = ((point.Length > 2) ? point[2] : 0.0);
                // Cell indexes come from flooring each coordinate over the tolerance; with a
                // tolerance of 0.05, x = 0.12 falls in cell 2.
                int num = (int)Math.Floor(x / _tolerance);
                int num2 = (int)Math.Floor(y / _tolerance);
                int num3 = (int)Math.Floor(z / _tolerance);
                // Any node within the tolerance on every axis lies in this cell or a neighbour, so
                // all 27 cells are checked. The first match in loop order is returned, not the
                // nearest.
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = -1; j <= 1; j++)
                    {
                        for (int k = -1; k <= 1; k++)
                        {
                            string key = (num + i).ToString() + "," + (num2 + j).ToString() + "," + (num3 + k).ToString();
                            if (_cells.TryGetValue(key, out var value))
                            {
                                MepTopologyNode mepTopologyNode = Nodes[value];
                                if (Math.Abs(mepTopologyNode.X - x) <= _tolerance && Math.Abs(mepTopologyNode.Y - y) <= _tolerance && Math.Abs(mepTopologyNode.Z - z) <= _tolerance)
                                {
                                    return value;
                                }
                            }
                        }
                    }
                }
                int count = Nodes.Count;
                Nodes.Add(new MepTopologyNode
                {
                    Index = count,
                    X = x,
                    Y = y,
                    Z = z
                });
                // Two nodes never share a key, because a node already in this cell would be within
                // the tolerance on every axis and would have been returned above.
                _cells[num.ToString() + "," + num2.ToString() + "," + num3.ToString()] = count;
                return count;
            }

            /// <summary>
            /// Linear scan over all nodes; the strict comparison keeps the lowest index when
            /// distances tie.
            /// </summary>
            public int NearestNode(double x, double y, double z, out double distance)
            {
                distance = double.MaxValue;
                int result = -1;
                foreach (MepTopologyNode node in Nodes)
                {
                    double num = node.X - x;
                    double num2 = node.Y - y;
                    double num3 = node.Z - z;
                    double num4 = Math.Sqrt(num * num + num2 * num2 + num3 * num3);
                    if (num4 < distance)
                    {
                        distance = num4;
                        result = node.Index;
                    }
                }
                if (result < 0)
                {
                    // With no nodes the distance is reset from MaxValue to 0 and the result is -1.
                    distance = 0.0;
                }
                return result;
            }
        }
    }
}
