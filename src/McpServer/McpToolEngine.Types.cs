/*
 * Small types of the tool engine that its files use and none declares: the kind of a flat curve
 * (GeCurve.Kind), a coordinate frame of the UCS point conversion, the state of a plot output file
 * before and after a run, and the read-back state of the layer edit.
 */
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    /// <summary>平面曲线的种类：直线、圆弧、整圆、多段线。</summary>
    private enum GeKind { Line, Arc, Circle, Polyline }

    /// <summary>坐标系：原点 + X 轴 + Y 轴（Z 轴由两者叉乘得到）。</summary>
    private struct VwSys
    {
        public Point3d? Origin;
        public Vector3d? X;
        public Vector3d? Y;
    }

    /// <summary>出图文件在某一时刻的状态：是否存在、字节数、最后写入时间。</summary>
    private sealed class PlotFileSnapshot
    {
        public bool Exists;
        public long Size;
        public DateTime WriteUtc;
    }

    /// <summary>图层回读：读到的字段，以及读失败的字段和原因。</summary>
    private struct LayerReadState
    {
        public Dictionary<string, object> fields;
        public List<object> unreadable;
    }
}
