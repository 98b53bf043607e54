// Stand-in for the CAD host's hatch (Autodesk.AutoCAD.DatabaseServices.Hatch): a pattern filling
// boundary loops; its area is that of the loops (nested loops alternate between filled and open).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Hatch : Entity
    {
        private readonly List<List<Point3d>> _loops = new List<List<Point3d>>();

        /// <summary>
        /// PatternName can be set directly in this stub, unlike AutoCAD, where it is read-only and
        /// changed through SetHatchPattern.
        /// </summary>
        public string PatternName { get; set; } = "SOLID";
        public int NumberOfLoops => _loops.Count;

        public double Area
        {
            get
            {
                double area = 0;
                for (int i = 0; i < _loops.Count; i++)
                {
                    var a = StandIn.SolidGeometry.Newell(_loops[i]).Length / 2;
                    var probe = _loops[i][0];
                    int depth = _loops.Where((l, j) => j != i && Inside(l, probe)).Count();
                    area += depth % 2 == 0 ? a : -a;
                }
                return area;
            }
        }

        private static bool Inside(List<Point3d> loop, Point3d p)
        {
            bool c = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                var a = loop[i]; var b = loop[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) c = !c;
            }
            return c;
        }

        public override Extents3d GeometricExtents => ExtentsOf(_loops.SelectMany(l => l));
        public override void TransformBy(Matrix3d m)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            foreach (var l in _loops) for (int i = 0; i < l.Count; i++) l[i] = m.Apply(l[i]);
            NotifyModified();
        }
        protected internal override void SaveFields(StandIn.DwgFields f)
        {
            base.SaveFields(f);
            f.Set("pattern", PatternName);
            f.Set("loops", string.Join("|", _loops.Select(l => string.Join(" ", l.Select(StandIn.DwgFields.P)))));
        }
        protected internal override void LoadFields(StandIn.DwgFields f)
        {
            base.LoadFields(f);
            PatternName = f.Str("pattern", "SOLID");
            _loops.Clear();
            var s = f.Str("loops");
            if (!string.IsNullOrEmpty(s))
                foreach (var l in s.Split('|')) _loops.Add(l.Split(' ').Where(x => x.Length > 0).Select(StandIn.DwgFields.ParsePoint).ToList());
        }
    }
}
