// Stand-in for the CAD host's polyline vertices (Autodesk.AutoCAD.DatabaseServices.Vertex,
// PolylineVertex3d, Vertex2d): sub-entities that an old-style polyline hands out when it is
// enumerated; each reads and writes its point in the owning polyline.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Vertex : Entity
    {
        internal Func<Point3d> ReadPoint;
        internal Action<Point3d> WritePoint;

        public Point3d Position
        {
            get => ReadPoint?.Invoke() ?? Point3d.Origin;
            set => WritePoint?.Invoke(value);
        }

        public override Extents3d GeometricExtents => new Extents3d(Position, Position);
    }

    public partial class PolylineVertex3d : Vertex
    {
        public PolylineVertex3d() { }
    }

    public partial class Vertex2d : Vertex
    {
        public Vertex2d() { }
        public double Bulge { get; set; }
    }
}
