/*
 * Splits a topology's edges into circuits. For each system, taken in ordinal order, a
 * breadth-first walk starts from every edge not yet visited and collects all edges of that system
 * reachable through shared nodes. Each circuit then gets its totals: length, length per size label
 * from MepSpecText, codes, handles, dead ends, a loop flag and the fittings on its edges or nodes.
 * It also gets a key made of a system code plus a running number per code. MepFlow later walks one
 * built circuit from a chosen source node to orient its edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Mep;

public static class MepSpecText
{
    /// <summary>
    /// Matches a DN size tag anywhere in the text, case-insensitive, and group 1 holds the digits,
    /// so "dn 100" yields 100.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex DnPattern =
        new(@"DN\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Builds a size label by the first rule that applies: a DN tag, then a W×H pair in the text,
    /// then the diameter, then width×height, then width alone, else the trimmed text. Dimensions
    /// are multiplied by 1000, so a diameter of 0.11 gives "Ø110".
    /// </summary>
    public static string Describe(MepTopologyEdge edge)
    {
        if (edge == null) return string.Empty;
        string spec = edge.Specification ?? string.Empty;
        var dn = DnPattern.Match(spec);
        if (dn.Success) return "DN" + dn.Groups[1].Value;
        var size = SizePattern.Match(spec);
        // Any of ×, x, X or * may separate the pair, so "300x200" becomes "300×200".
        if (size.Success) return size.Groups[1].Value + "×" + size.Groups[2].Value;
        if (edge.Diameter > 0) return "Ø" + Math.Round(edge.Diameter * 1000).ToString("0");
        if (edge.Width > 0 && edge.Height > 0)
            return Math.Round(edge.Width * 1000) + "×" + Math.Round(edge.Height * 1000);
        if (edge.Width > 0) return Math.Round(edge.Width * 1000).ToString("0");
        return spec.Trim();
    }

    /// <summary>
    /// Returns a comparable size number: the DN digits, else diameter×1000 rounded, else the larger
    /// of width and height times 1000 unrounded, which is 0 when neither is set.
    /// </summary>
    public static double Nominal(MepTopologyEdge edge)
    {
        if (edge == null) return 0;
        var dn = DnPattern.Match(edge.Specification ?? string.Empty);
        if (dn.Success && double.TryParse(dn.Groups[1].Value, out var nominal)) return nominal;
        if (edge.Diameter > 0) return Math.Round(edge.Diameter * 1000);
        return Math.Max(edge.Width, edge.Height) * 1000;
    }
    /// <summary>
    /// Groups 1 and 2 hold the two numbers of a W×H size.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SizePattern =
        new(@"(\d+)\s*[×xX*]\s*(\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);
}

/// <summary>
/// One connected group of same-system edges; Edges, Nodes and Fittings hold indices into the
/// topology's lists.
/// </summary>
public sealed class MepCircuit
{
    public int Index { get; set; }
    public double Length { get; set; }
    /// <summary>
    /// Count of circuit nodes whose Degree in the topology is 1.
    /// </summary>
    public int DeadEnds { get; set; }
    public int SourceCount { get; set; }
    public int TerminalCount { get; set; }
    public int ValveCount { get; set; }
    /// <summary>
    /// True only when every node of the circuit has Degree 2.
    /// </summary>
    public bool IsLoop { get; set; }

    /// <summary>
    /// Joins the parts with a full-width semicolon. The parts are key, system, segment count and
    /// length; per-size lengths, longest first; fitting and valve counts; either the loop marker or
    /// the dead-end count; and a marker when no source or terminal was found.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string> { $"{Key}（{System}）：{Edges.Count} 段 / {Length:F2} m" };
        if (LengthBySpec.Count > 0)
            parts.Add(string.Join("、", LengthBySpec.OrderByDescending(p => p.Value)
                .Select(p => $"{p.Key} {p.Value:F1}m")));
        if (Fittings.Count > 0) parts.Add($"配件 {Fittings.Count} 个（阀 {ValveCount}）");
        parts.Add(IsLoop ? "闭环" : $"端头 {DeadEnds}");
        if (SourceCount == 0 && TerminalCount == 0) parts.Add("无设备/洁具");
        return string.Join("；", parts);
    }
    /// <summary>
    /// Set by Build as code, hyphen and number, so the second circuit under code C gets "C-2".
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    public List<int> Edges { get; } = new();
    public List<int> Nodes { get; } = new();
    public List<int> Fittings { get; } = new();
    public int RootNode { get; set; } = -1;
    /// <summary>
    /// Keys are MepSpecText.Describe labels compared case-insensitively; values are metres rounded
    /// to three decimals at each addition.
    /// </summary>
    public Dictionary<string, double> LengthBySpec { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Distinct non-blank codes, edges first and then fittings, in first-seen order.
    /// </summary>
    public List<string> Codes { get; } = new();
    public List<string> Handles { get; } = new();
}

public static class MepCircuitBuilder
{
    static readonly string[] SourceKinds = { "equipment", "water_meter", "well", "pump", "tank" };
    static readonly string[] TerminalKinds = { "sanitary_fixture", "fixture", "terminal" };

    /// <summary>
    /// Returns an empty list for a null topology or one with no edges. Systems go in ordinal order
    /// and seeds in edge order, so circuit indices and key numbers come out the same for the same
    /// input.
    /// </summary>
    public static List<MepCircuit> Build(MepTopology topology)
    {
        var circuits = new List<MepCircuit>();
        if (topology == null || topology.Edges.Count == 0) return circuits;

        // Shared across all systems, so an edge claimed by one circuit is never seeded or walked
        // again.
        var visited = new HashSet<int>();
        // Running count per key code, case-insensitive, so codes that differ only in case share
        // one number sequence.
        var keyIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (string system in topology.Systems.OrderBy(s => s, StringComparer.Ordinal))
        {
            var seeds = topology.Edges.Where(e => e.System == system).Select(e => e.Index).ToList();
            // The filter is evaluated lazily, so seeds already reached by an earlier circuit of
            // this system are skipped.
            foreach (int seed in seeds.Where(i => !visited.Contains(i)))
            {
                var circuit = new MepCircuit { Index = circuits.Count, System = system };
                var edgeSet = new HashSet<int>();
                var nodeSet = new HashSet<int>();
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                visited.Add(seed);
                edgeSet.Add(seed);
                while (queue.Count > 0)
                {
                    int edgeIndex = queue.Dequeue();
                    var edge = topology.Edges[edgeIndex];
                    nodeSet.Add(edge.StartNode);
                    nodeSet.Add(edge.EndNode);
                    // Expands from both endpoints, but only edges whose system name is
                    // ordinal-equal join, so another system meeting at a node stays separate.
                    foreach (int node in new[] { edge.StartNode, edge.EndNode })
                    {
                        foreach (int next in topology.Nodes[node].Edges)
                        {
                            if (!string.Equals(topology.Edges[next].System, system, StringComparison.Ordinal)) continue;
                            // HashSet.Add returns false for an edge already seen, which stops
                            // loops from re-queueing edges.
                            if (!visited.Add(next)) continue;
                            edgeSet.Add(next);
                            queue.Enqueue(next);
                        }
                    }
                }

                // Sorted so index lists do not depend on walk order.
                circuit.Edges.AddRange(edgeSet.OrderBy(i => i));
                circuit.Nodes.AddRange(nodeSet.OrderBy(i => i));
                foreach (int edgeIndex in edgeSet)
                {
                    var edge = topology.Edges[edgeIndex];
                    circuit.Length += edge.Length;
                    AddSpecLength(circuit, edge);
                    if (!string.IsNullOrWhiteSpace(edge.Code)
                        && !circuit.Codes.Contains(edge.Code)) circuit.Codes.Add(edge.Code);
                    if (!string.IsNullOrWhiteSpace(edge.Handle)
                        && !circuit.Handles.Contains(edge.Handle)) circuit.Handles.Add(edge.Handle);
                }
                circuit.DeadEnds = circuit.Nodes.Count(n => topology.Nodes[n].Degree == 1);
                // An empty node list gives false here, because All on an empty sequence would
                // return true.
                circuit.IsLoop = circuit.Nodes.Count > 0
                    && circuit.Nodes.All(n => topology.Nodes[n].Degree == 2);

                // Attach fittings whose edge or node belongs to this circuit.
                for (int fi = 0; fi < topology.Fittings.Count; fi++)
                {
                    var fitting = topology.Fittings[fi];
                    // A fitting joins when its edge or its node is in the circuit, so a fitting on
                    // a node shared with another system's circuit is counted in both.
                    if (!edgeSet.Contains(fitting.Edge) && !nodeSet.Contains(fitting.Node)) continue;
                    circuit.Fittings.Add(fi);
                    // Kinds are substring matches checked as source, then terminal, then valve, so
                    // a kind that fits several lists is counted once under the first.
                    if (IsKind(fitting.Kind, SourceKinds)) circuit.SourceCount++;
                    else if (IsKind(fitting.Kind, TerminalKinds)) circuit.TerminalCount++;
                    else if (IsKind(fitting.Kind, new[] { "valve" })) circuit.ValveCount++;
                    if (!string.IsNullOrWhiteSpace(fitting.Code)
                        && !circuit.Codes.Contains(fitting.Code)) circuit.Codes.Add(fitting.Code);
                    if (!string.IsNullOrWhiteSpace(fitting.Handle)
                        && !circuit.Handles.Contains(fitting.Handle)) circuit.Handles.Add(fitting.Handle);
                }
                // Rounded once after all edges are summed.
                circuit.Length = Math.Round(circuit.Length, 3);

                // The code comes from the topology's tag for the system unless that tag is blank
                // or "?", then from the catalog by name, and finally from the system name itself.
                // With no tag and no catalog entry for system "S", the first circuit is keyed
                // "S-1".
                string code = topology.SystemCodes.TryGetValue(system, out var tagged)
                    && !string.IsNullOrWhiteSpace(tagged) && tagged != "?"
                    ? tagged
                    : MepSystemRules.ByName(system)?.Code;
                if (string.IsNullOrWhiteSpace(code) || code == "?") code = system;
                // A missing code leaves n at 0, so the first circuit for a code is numbered 1.
                keyIndex.TryGetValue(code, out int n);
                keyIndex[code] = ++n;
                circuit.Key = code + "-" + n;
                circuits.Add(circuit);
            }
        }

        return circuits;
    }

    /// <summary>
    /// Returns the first circuit whose handle list holds the handle exactly, case-sensitive, or
    /// null for null circuits or a blank handle.
    /// </summary>
    public static MepCircuit FindByHandle(IEnumerable<MepCircuit> circuits, string handle)
    {
        if (circuits == null || string.IsNullOrWhiteSpace(handle)) return null;
        return circuits.FirstOrDefault(c => c.Handles.Contains(handle));
    }

    /// <summary>
    /// Key comparison ignores case, so "c-1" finds "C-1".
    /// </summary>
    public static MepCircuit FindByKey(IEnumerable<MepCircuit> circuits, string key)
    {
        if (circuits == null) return null;
        return circuits.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Blank labels are not tallied, so an edge without size data adds to Length but not to
    /// LengthBySpec.
    /// </summary>
    static void AddSpecLength(MepCircuit circuit, MepTopologyEdge edge)
    {
        string key = MepSpecText.Describe(edge);
        if (string.IsNullOrWhiteSpace(key)) return;
        circuit.LengthBySpec.TryGetValue(key, out double cur);
        circuit.LengthBySpec[key] = Math.Round(cur + edge.Length, 3);
    }

    /// <summary>
    /// Case-insensitive substring test, so "gate_valve" matches "valve".
    /// </summary>
    static bool IsKind(string kind, IEnumerable<string> candidates)
    {
        if (string.IsNullOrWhiteSpace(kind)) return false;
        foreach (string c in candidates)
            if (kind.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }
}

/// <summary>Heuristic flow directions: BFS outward from source-like endpoints.</summary>
public static class MepFlow
{
    /// <summary>
    /// Maps each circuit edge to 1 when flow runs start to end and to -1 for end to start. A
    /// breadth-first walk from the source node orients each edge away from the node it was first
    /// reached from. sourceNode stays -1 when nothing is computed.
    /// </summary>
    public static Dictionary<int, int> Directions(MepTopology topology, MepCircuit circuit, out int sourceNode)
    {
        var result = new Dictionary<int, int>();
        sourceNode = -1;
        if (topology == null || circuit == null || circuit.Edges.Count == 0) return result;
        sourceNode = PickSource(topology, circuit);

        var dist = new Dictionary<int, int>();
        var queue = new Queue<int>();
        queue.Enqueue(sourceNode);
        dist[sourceNode] = 0;
        while (queue.Count > 0)
        {
            int node = queue.Dequeue();
            foreach (int ei in topology.Nodes[node].Edges)
            {
                // Skips edges already oriented and edges of other circuits that meet at this node.
                if (result.ContainsKey(ei) || !circuit.Edges.Contains(ei)) continue;
                var edge = topology.Edges[ei];
                if (edge.StartNode == node)
                {
                    result[ei] = 1;
                    // TryAdd keeps the first, shortest distance; on a loop the closing edge is
                    // oriented, but its far node is not queued again.
                    if (dist.TryAdd(edge.EndNode, dist[node] + 1)) queue.Enqueue(edge.EndNode);
                }
                else if (edge.EndNode == node)
                {
                    result[ei] = -1;
                    if (dist.TryAdd(edge.StartNode, dist[node] + 1)) queue.Enqueue(edge.StartNode);
                }
            }
        }

        // Fallback so every circuit edge has a direction.
        foreach (int ei in circuit.Edges)
            if (!result.ContainsKey(ei)) result[ei] = 1;
        return result;
    }

    /// <summary>
    /// Prefers the node of the first fitting whose kind contains equipment, water_meter or well, a
    /// narrower list than SourceKinds because it leaves out pump and tank. Otherwise takes the node
    /// with the highest Degree, ties going to the highest Z, or -1 when there are no nodes.
    /// </summary>
    static int PickSource(MepTopology topology, MepCircuit circuit)
    {
        foreach (int fi in circuit.Fittings)
        {
            var f = topology.Fittings[fi];
            if (f.Node < 0) continue;
            string kind = f.Kind ?? string.Empty;
            if (kind.IndexOf("equipment", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("water_meter", StringComparison.OrdinalIgnoreCase) >= 0
                || kind.IndexOf("well", StringComparison.OrdinalIgnoreCase) >= 0)
                return f.Node;
        }
        return circuit.Nodes.OrderByDescending(n => topology.Nodes[n].Degree)
            .ThenByDescending(n => topology.Nodes[n].Z).FirstOrDefault(-1);
    }
}
