// Stand-in for the CAD host's hatch (Autodesk.AutoCAD.DatabaseServices.Hatch), the members the MCP
// tools call: the pattern, appending a boundary loop (bulge vertices, arcs sampled into the loop, or
// the closed curves of the given ids), evaluating (the stand-in's loops are the hatch already) and
// the associative flag.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Hatch
    {
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public bool Associative { get; set; }
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            PatternType = patType;
            PatternName = string.IsNullOrEmpty(patName) ? "SOLID" : patName;
        }

        public void AppendLoop(HatchLoop loop)
        {
            if (loop == null || loop.Polyline.Count < 3) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: loop needs three vertices");
            var pl = new Polyline();
            var vs = loop.Polyline.ToList();
            if (vs.Count > 3 && vs[0].Vertex.GetDistanceTo(vs[vs.Count - 1].Vertex) < 1e-12) vs.RemoveAt(vs.Count - 1);
            for (int i = 0; i < vs.Count; i++) pl.AddVertexAt(i, vs[i].Vertex, vs[i].Bulge, 0, 0);
            pl.Closed = true;
            Add(pl);
        }

        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            foreach (ObjectId id in dbObjIds)
            {
                if (!(id.Target is Curve c) || !c.Closed) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: boundary must be a closed curve");
                Add(c);
            }
        }

        private void Add(Curve c)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var pts = c.Sample().ToList();
            if (pts.Count > 3 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-12) pts.RemoveAt(pts.Count - 1);
            _loops.Add(pts);
        }

        public void EvaluateHatch(bool underEstimateNumLines) { }
    }
}
