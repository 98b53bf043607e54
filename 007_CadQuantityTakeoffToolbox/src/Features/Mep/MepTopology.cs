/*
 * Holds the result of topology building: merged nodes, pipe edges, fittings attached to nodes,
 * plus text notes and messages for components whose system could not be detected. Edges and nodes
 * refer to each other only by list index, so StartNode, EndNode and a node's Edges entries are
 * meaningful only against this object's own lists. Systems, BranchCount and DeadEndCount are
 * recomputed from those lists on every access.
 */
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Mep
{
    /// <summary>
    /// 一条系统线的节点和管段。节点是管端头或者图元的端点；管段是管道 / 风管 / 桥架段本身
    ///
    /// 图纸上两段管之间并不一定挨着，"挨着"得靠容差判。这里把端点按容差凝成节点，再按节点连成管段，
    /// 弯头、三通这类配件才能挂在正确的节点上计算
    /// </summary>
    public sealed class MepTopology
    {
        public List<MepTopologyNode> Nodes { get; } = new List<MepTopologyNode>();

        public List<MepTopologyEdge> Edges { get; } = new List<MepTopologyEdge>();

        public List<MepTopologyFitting> Fittings { get; } = new List<MepTopologyFitting>();

        public List<string> Notes { get; } = new List<string>();

        public List<string> Unrecognized { get; } = new List<string>();

        /// <summary>
        /// Distinct non-empty edge systems in first-seen order; the builder gives undetected edges
        /// "未识别", so that name can appear here.
        /// </summary>
        public IEnumerable<string> Systems => (from e in Edges
            select e.System into s
            where !string.IsNullOrEmpty(s)
            select s).Distinct();

        /// <summary>
        /// Degree counts edge references of every system, so a node where a line of one system
        /// meets a line of another can count as a branch.
        /// </summary>
        public int BranchCount => Nodes.Count((MepTopologyNode n) => n.Degree >= 3);

        public int DeadEndCount => Nodes.Count((MepTopologyNode n) => n.Degree == 1);
    }

    /// <summary>
    /// 合并后的节点。节点上挂着该节点相连的管段索引（<see cref="P:CadQuantityTakeoffToolbox.Features.Mep.MepTopologyNode.Edges" /> 是管段的下标）
    /// </summary>
    public sealed class MepTopologyNode
    {
        /// <summary>
        /// Equals the node's position in Nodes, as assigned by the builder's node index.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Scaled coordinates of the first endpoint that created the node; later endpoints merged
        /// into it do not move it.
        /// </summary>
        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        /// <summary>该节点上管道的系统（由相连管段推出，可空）</summary>
        public string System { get; set; }

        /// <summary>
        /// Indexes into MepTopology.Edges, one per edge end that snapped to this node.
        /// </summary>
        public List<int> Edges { get; } = new List<int>();

        public int Degree => Edges.Count;

        public int PipeCount { get; set; }
    }

    /// <summary>
    /// 管线拓扑里的管段：一段管道、风管或桥架
    /// </summary>
    public sealed class MepTopologyEdge
    {
        public int Index { get; set; }

        /// <summary>
        /// Index into Nodes for the earlier point of the segment along the component's path.
        /// </summary>
        public int StartNode { get; set; }

        public int EndNode { get; set; }

        /// <summary>
        /// Code of the source component; a component with a multi-point path yields several edges
        /// sharing this code.
        /// </summary>
        public string Code { get; set; }

        public string Kind { get; set; }

        public string Specification { get; set; }

        /// <summary>
        /// Detected system name, or "未识别" when detection failed; trunk marking and levels are
        /// computed per distinct value.
        /// </summary>
        public string System { get; set; }

        public string Layer { get; set; }

        /// <summary>圆管直径 m</summary>
        public double Diameter { get; set; }

        /// <summary>
        /// Width and Height are scaled like Diameter and are used for trunk sizing only when
        /// Diameter is not positive.
        /// </summary>
        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>管段长度 m</summary>
        public double Length { get; set; }

        /// <summary>是否主干（同系统下面尺寸较大的那些——干管 / 支管就按这个分）</summary>
        public bool IsTrunk { get; set; }

        /// <summary>垂直管（端点落在不同标高）</summary>
        public bool IsRiser { get; set; }

        /// <summary>
        /// 管线从起始节点出来的层数（BFS）
        /// </summary>
        public int Level { get; set; }
    }

    /// <summary>
    /// 管线上的接头（弯头、三通、阀门、设备接口）；挂在拓扑节点上
    /// </summary>
    public sealed class MepTopologyFitting
    {
        public string Code { get; set; }

        public string Kind { get; set; }

        public string Specification { get; set; }

        /// <summary>
        /// For an undetected fitting the builder replaces "未识别" with the attached node's system
        /// when that node has one.
        /// </summary>
        public string System { get; set; }

        /// <summary>挂到的拓扑节点下标</summary>
        public int Node { get; set; } = -1;

        /// <summary>到挂接节点的距离 m</summary>
        public double DistanceToNode { get; set; }

        /// <summary>构件原点坐标，供前端在管线图里定位接线点</summary>
        public double X { get; set; }

        public double Y { get; set; }

        /// <summary>
        /// Scaled base elevation of the component, or 0 when it has none.
        /// </summary>
        public double Z { get; set; }
    }
}
