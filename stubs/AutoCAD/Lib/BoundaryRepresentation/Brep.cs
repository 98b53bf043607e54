// Stand-in for the CAD host's boundary representation (Autodesk.AutoCAD.BoundaryRepresentation):
// the faces of a solid or region with their loops, edges and vertices, read from the stand-in's
// body (planar faces are planes through the face, cylindrical faces cylinders; arcs of a loop are
// followed by short straight edges).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum LoopType { LoopUnclassified = 0, LoopExterior = 1, LoopInterior = 2, LoopWinding = 3 }

    public partial class Brep : IDisposable
    {
        private readonly List<Face> _faces = new List<Face>();

        public Brep(FullSubentityPath path)
        {
            var ids = path?.GetObjectIds() ?? new ObjectId[0];
            if (ids.Length == 0 || ids[0].IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId, "eNullObjectId");
            Load(ids[ids.Length - 1].Target as Entity, ids[ids.Length - 1]);
        }

        public Brep(Entity entity) { Load(entity, entity?.ObjectId ?? ObjectId.Null); }

        private void Load(Entity entity, ObjectId id)
        {
            List<FaceDef> faces;
            switch (entity)
            {
                case Solid3d s: faces = s.FaceList(); break;
                case Region r:
                    faces = r.IsEmpty ? new List<FaceDef>()
                        : PrismShape.GroupLoops(r.Prof.Polygons.Select(pl => pl.Select(r.World).ToList()).ToList(), r.Prof.Polygons)
                            .Select(g => Shape.PlanarFace(g, r.Normal)).ToList();
                    break;
                // Only solids and regions are read here; AutoCAD also builds a boundary
                // representation from surfaces and bodies.
                default: throw new Runtime.Exception(ErrorStatus.NotApplicable, "eNotApplicable: no boundary representation");
            }
            for (int i = 0; i < faces.Count; i++) _faces.Add(new Face(faces[i], new FullSubentityPath(new[] { id }, new SubentityId(SubentityType.Face, i + 1))));
        }

        public BrepFaceCollection Faces => new BrepFaceCollection(_faces);
        public BrepEdgeCollection Edges => new BrepEdgeCollection(_faces.SelectMany(f => f.Loops.SelectMany(l => l.Edges)).ToList());
        /// <summary>
        /// Dispose does nothing here; in AutoCAD it releases the native boundary representation.
        /// </summary>
        public void Dispose() { }
    }

    public partial class BrepFaceCollection : IEnumerable<Face>
    {
        private readonly List<Face> _faces;
        internal BrepFaceCollection(List<Face> faces) { _faces = faces; }
        public IEnumerator<Face> GetEnumerator() => _faces.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class BrepEdgeCollection : IEnumerable<Edge>
    {
        private readonly List<Edge> _edges;
        internal BrepEdgeCollection(List<Edge> edges) { _edges = edges; }
        public IEnumerator<Edge> GetEnumerator() => _edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Face : IDisposable
    {
        private readonly FaceDef _def;
        internal Face(FaceDef def, FullSubentityPath path)
        {
            _def = def; SubentityPath = path;
            // Only planar and cylindrical faces get loops here, the first exterior and the rest
            // interior, and other faces have none; AutoCAD gives every bounded face its loops.
            Loops = def.Planar || def.IsCylinder
                ? def.Loops.Select((l, i) => new BoundaryLoop(l, i == 0 ? LoopType.LoopExterior : LoopType.LoopInterior)).ToList()
                : new List<BoundaryLoop>();
        }

        public FullSubentityPath SubentityPath { get; }
        /// <summary>The surface: a plane through a vertex of the face with its outward normal, or a cylinder, or a general surface.</summary>
        public Geometry.Surface Surface
        {
            get
            {
                // the plane passes through the first vertex of the face (a point of the plane, not its centre)
                if (_def.Planar) return new ExternalBoundedSurface(new Plane(_def.Loops[0][0], _def.Normal), _def);
                if (_def.IsCylinder) return new ExternalBoundedSurface(new Cylinder(_def), _def);
                return new ExternalBoundedSurface(new FacetedSurface(_def), _def);
            }
        }
        /// <summary>The stand-in's surfaces face outwards.</summary>
        public bool IsOrientToSurface => true;
        public double GetArea() => _def.Area;
        public IEnumerable<BoundaryLoop> Loops { get; }
        public void Dispose() { }
    }

    public partial class BoundaryLoop : IDisposable
    {
        internal BoundaryLoop(List<Point3d> pts, LoopType type)
        {
            LoopType = type;
            var verts = pts.Select(p => new Vertex(p)).ToList();
            Edges = verts.Select((v, i) => new Edge(v, verts[(i + 1) % verts.Count])).ToList();
            Vertices = verts;
        }
        public LoopType LoopType { get; }
        public IEnumerable<Edge> Edges { get; }
        public IEnumerable<Vertex> Vertices { get; }
        public void Dispose() { }
    }

    public partial class Edge : IDisposable
    {
        internal Edge(Vertex a, Vertex b) { Vertex1 = a; Vertex2 = b; }
        public Vertex Vertex1 { get; }
        public Vertex Vertex2 { get; }
        /// <summary>
        /// This is always a straight segment between the two vertices; in AutoCAD an arc edge gives
        /// a curve that follows the arc.
        /// </summary>
        public Curve3d Curve => new LineSegment3d(Vertex1.Point, Vertex2.Point);
        public void Dispose() { }
    }

    public partial class Vertex : IDisposable
    {
        internal Vertex(Point3d p) { Point = p; }
        public Point3d Point { get; }
        public void Dispose() { }
    }
}
