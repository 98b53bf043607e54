// Stand-in for the CAD host's surface entities (Autodesk.AutoCAD.DatabaseServices.Surface and the
// other 3D entity kinds the plug-in recognises by type: Body, SubDMesh, PolyFaceMesh, Face, MLeader).
// They carry no geometry in the stand-in beyond what is stated here.
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Surface : Entity { }

    /// <summary>An ACIS body that is neither a solid nor a region.</summary>
    public partial class Body : Entity { }

    public partial class PolyFaceMesh : Entity { }

    public partial class MLeader : Entity { }

    /// <summary>A 3D face: three or four corners.</summary>
    public partial class Face : Entity
    {
        private readonly Point3d[] _v = new Point3d[4];
        public Face() { }
        public Face(Point3d p0, Point3d p1, Point3d p2, Point3d p3, bool e0, bool e1, bool e2, bool e3) { _v[0] = p0; _v[1] = p1; _v[2] = p2; _v[3] = p3; }
        public Point3d GetVertexAt(short index) => _v[index];
        public override Extents3d GeometricExtents => ExtentsOf(_v);
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("vertices", _v); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); var p = f.Pts("vertices"); for (int i = 0; i < 4 && i < p.Count; i++) _v[i] = p[i]; }
    }

    /// <summary>How finely an entity is turned into a mesh.</summary>
    public partial class MeshFaceterData
    {
        public int FaceterMeshType { get; set; }
        public double FaceterDevSurface { get; set; }
        public double FaceterDevNormal { get; set; }
        public double FaceterGridRatio { get; set; }
        public double FaceterMaxEdgeLength { get; set; }
        public int FaceterMaxGrid { get; set; }
        public int FaceterMinUGrid { get; set; }
        public int FaceterMinVGrid { get; set; }
    }

    /// <summary>A mesh: vertices and faces (each face is its vertex count followed by its vertex indices).</summary>
    public partial class MeshDataCollection
    {
        public Point3dCollection VertexArray { get; internal set; }
        public Int32Collection FaceArray { get; internal set; }
    }

    public partial class Int32Collection : System.Collections.ObjectModel.Collection<int> { }

    public partial class SubDMesh : Entity
    {
        /// <summary>The mesh of a solid's or region's faces (their convex pieces).</summary>
        public static MeshDataCollection GetObjectMesh(Entity entity, MeshFaceterData faceterData)
        {
            System.Collections.Generic.List<FaceDef> faces;
            switch (entity)
            {
                case Solid3d s: faces = s.FaceList(); break;
                case Region r: faces = RegionFaces(r); break;
                default: throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable: no mesh for " + entity?.GetType().Name);
            }
            var verts = new Point3dCollection(); var idx = new Int32Collection();
            foreach (var f in faces)
                foreach (var (poly, _) in f.Facets)
                {
                    idx.Add(poly.Count);
                    foreach (var p in poly) { idx.Add(verts.Count); verts.Add(p); }
                }
            return new MeshDataCollection { VertexArray = verts, FaceArray = idx };
        }

        private static System.Collections.Generic.List<FaceDef> RegionFaces(Region r)
            => PrismShape.GroupLoops(r.Prof.Polygons.Select(pl => pl.Select(r.World).ToList()).ToList(), r.Prof.Polygons).Select(g => Shape.PlanarFace(g, r.Normal)).ToList();
    }
}
