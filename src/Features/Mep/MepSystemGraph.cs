/*
 * Defines the graph the schematic is built from: nodes are vertices that list the indices of their
 * incident pipes, edges are pipes that name their end nodes by index, and fittings attach to a
 * node or an edge by index, with -1 meaning none. Every cross-reference is a position in
 * MepTopology's lists. Index values must therefore equal list positions, and a node's Edges must
 * agree with the edges' StartNode and EndNode, or Degree, the counters and the lookups go wrong.
 * MepTopology computes its counts and queries on demand from these lists.
 */
namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>A point where pipes meet or end. This is the graph's vertex.</summary>
public sealed class MepTopologyNode
{
    /// <summary>
    /// Should equal this node's position in MepTopology.Nodes, since edges and fittings refer to
    /// nodes by that number.
    /// </summary>
    public int Index { get; set; }

    /// <summary>Model-unit position.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    /// <summary>Pipes touching this node.</summary>
    public List<int> Edges { get; } = new();

    public string System { get; set; } = string.Empty;

    /// <summary>Number of pipes meeting here; ≥3 is a branch point.</summary>
    public int Degree => Edges.Count;
}

/// <summary>A pipe: an edge between two nodes, carrying the quantitative
/// attributes the takeoff computes (length, diameter/section) and the
/// schematic needs (system).</summary>
public sealed class MepTopologyEdge
{
    /// <summary>
    /// Should equal this pipe's position in MepTopology.Edges; circuit lookups and fittings' Edge
    /// values use it.
    /// </summary>
    public int Index { get; set; }
    public int StartNode { get; set; }
    public int EndNode { get; set; }

    public double Diameter { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Summed unscaled into TotalLength and the schematic's size legend.
    /// </summary>
    public double Length { get; set; }

    public string Code { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Specification { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;

    public string Handle { get; set; } = string.Empty;

    /// <summary>
    /// Passed through unchanged to the schematic segment.
    /// </summary>
    public int Level { get; set; }

    /// <summary>True for a main / trunk line.</summary>
    public bool IsTrunk { get; set; }

    /// <summary>True if this is a vertical run.</summary>
    public bool IsRiser { get; set; }
}

/// <summary>An equipment/fitting annotation, attached to a node or pipe.</summary>
public sealed class MepTopologyFitting
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public string Code { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Specification { get; set; } = string.Empty;
    public string System { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;

    /// <summary>Index of the node this attaches to, or -1.</summary>
    public int Node { get; set; } = -1;

    /// <summary>Index of the pipe it lies on, or -1.</summary>
    public int Edge { get; set; } = -1;

    /// <summary>
    /// Defaults to double.MaxValue, so a fitting with no measured distance compares as farther than
    /// any measured one.
    /// </summary>
    public double DistanceToEdge { get; set; } = double.MaxValue;
    public double DistanceToNode { get; set; }

    /// <summary>True if the fitting sits on a pipe.</summary>
    public bool OnPipe => Edge >= 0;

    /// <summary>False when it is attached to neither a pipe nor a node.</summary>
    public bool Connected => OnPipe || Node >= 0;
}

/// <summary>
/// The connected system model: nodes, pipes, fittings and the systems they
/// belong to.
/// </summary>
public sealed class MepTopology
{
    /// <summary>
    /// The getter-only lists cannot be replaced, but their contents are filled and changed in
    /// place.
    /// </summary>
    public List<MepTopologyNode> Nodes { get; } = new();
    public List<MepTopologyEdge> Edges { get; } = new();
    public List<MepTopologyFitting> Fittings { get; } = new();

    /// <summary>Non-empty system names found on the pipes, in pipe order.</summary>
    public IEnumerable<string> Systems => Edges.Select(e => e.System).Where(s => !string.IsNullOrEmpty(s)).Distinct();

    public List<string> Notes { get; } = new();

    /// <summary>Entities seen but not recognised.</summary>
    public List<string> Unrecognized { get; } = new();

    /// <summary>
    /// Keys compare case-insensitively, so system names differing only in case share one entry.
    /// </summary>
    public Dictionary<string, string> SystemCodes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Number of nodes where more than two pipes meet.</summary>
    public int BranchCount => Nodes.Count(n => n.Degree >= 3);

    /// <summary>Number of nodes touched by a single pipe.</summary>
    public int DeadEndCount => Nodes.Count(n => n.Degree == 1);

    /// <summary>Total pipe length across all systems.</summary>
    public double TotalLength => Edges.Sum(e => e.Length);

    /// <summary>
    /// Scans all fittings on every call; matches only fittings whose Node equals the given index.
    /// </summary>
    public IEnumerable<MepTopologyFitting> FittingsAtNode(int node)
        => Fittings.Where(f => f.Node == node);

    /// <summary>
    /// Throws for an out-of-range node; a node with no pipes yields an empty sequence.
    /// </summary>
    public IEnumerable<string> SystemsAtNode(int node)
        => Nodes[node].Edges.Select(i => Edges[i].System).Distinct();
}
