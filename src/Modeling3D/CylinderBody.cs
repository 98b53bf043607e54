/*
 * Holds one cylinder as a centre line from Start to End with a radius, plus its box and flags;
 * Length is recomputed from the two end points on every read.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>一个圆柱（中心线 + 半径）。</summary>
    internal sealed class CylinderBody
    {
        public Point3d Start { get; set; }

        public Point3d End { get; set; }

        public Vector3d Axis { get; set; }

        public double Radius { get; set; }

        public Extents3d Box { get; set; }

        public double Length => Start.DistanceTo(End);

        public bool IsHollow { get; set; }

        public bool IsAxisAligned { get; set; }

        public override string ToString()
        {
            // Shows the diameter, twice the radius, and the length, each to at most one decimal
            // place.
            return $"φ{Radius * 2:0.#} × {Length:0.#}（轴 {Axis}）";
        }
    }
}
