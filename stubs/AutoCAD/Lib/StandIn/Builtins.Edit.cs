// Part of the CAD host stand-in: the host's FILLET and CHAMFER of two lines picked by point (after
// the radius or distances option) and JOIN of collinear lines that touch or overlap.
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class Builtins
    {
        /// <summary>
        /// Each line is cut back (or extended) from the corner where the two lines meet to the point at the radius's
        /// tangent distance (the chamfer distance) from it, on the side picked; the arc or line between those points is added.
        /// </summary>
        private static void Corner(bool fillet)
        {
            string answer;
            while ((answer = (CadSession.ReadAnswer(fillet ? "\n选择第一个对象或 [放弃(U)/多段线(P)/半径(R)/修剪(T)/多个(M)]: " : "\n选择第一条直线或 [放弃(U)/多段线(P)/距离(D)/角度(A)/修剪(T)/方式(E)/多个(M)]: ") ?? "").Trim()).TrimStart('_').ToUpperInvariant() == (fillet ? "R" : "D"))
            {
                if (fillet) SetDistance("FILLETRAD", "\n指定圆角半径");
                else { SetDistance("CHAMFERA", "\n指定第一个倒角距离"); SetDistance("CHAMFERB", "\n指定第二个倒角距离"); }
            }
            var l1 = LineAt(answer, out var p1); if (l1 == null) return;
            var l2 = LineAt(CadSession.ReadAnswer(fillet ? "\n选择第二个对象，或按住 Shift 键选择对象以应用角点或 [半径(R)]: " : "\n选择第二条直线，或按住 Shift 键选择直线以应用角点或 [距离(D)/角度(A)/方式(M)]: "), out var p2); if (l2 == null) return;
            Vector3d u1 = l1.Delta.GetNormal(), u2 = l2.Delta.GetNormal(), w = l2.StartPoint - l1.StartPoint;
            double den = u1.X * u2.Y - u1.Y * u2.X;
            if (Math.Abs(den) < 1e-12) { CadSession.WriteMessage("\n直线平行。\n"); return; }
            var c = l1.StartPoint + u1 * ((w.X * u2.Y - w.Y * u2.X) / den);
            // each line keeps the side of the corner it was picked on
            Vector3d d1 = (p1 - c).DotProduct(u1) >= 0 ? u1 : -u1, d2 = (p2 - c).DotProduct(u2) >= 0 ? u2 : -u2;
            double half = d1.GetAngleTo(d2) / 2, r = Convert.ToDouble(CadSession.GetVariable("FILLETRAD"));
            double t1 = fillet ? r / Math.Tan(half) : Convert.ToDouble(CadSession.GetVariable("CHAMFERA")), t2 = fillet ? t1 : Convert.ToDouble(CadSession.GetVariable("CHAMFERB"));
            Point3d e1 = c + d1 * t1, e2 = c + d2 * t2, o = c + (d1 + d2).GetNormal() * (r / Math.Sin(half));
            double a1 = Math.Atan2(e1.Y - o.Y, e1.X - o.X), a2 = Math.Atan2(e2.Y - o.Y, e2.X - o.X);
            Entity between = !fillet ? (t1 > 0 || t2 > 0 ? new Line(e1, e2) : null) : r <= 0 ? null : Math.Sin(a2 - a1) > 0 ? new Arc(o, r, a1, a2) : new Arc(o, r, a2, a1);
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var (line, d, end) in new[] { (l1, d1, e1), (l2, d2, e2) })
                {
                    // the end nearer the corner (or beyond it) moves
                    var l = (Line)tr.GetObject(line.ObjectId, OpenMode.ForWrite);
                    if ((l.StartPoint - c).DotProduct(d) < (l.EndPoint - c).DotProduct(d)) l.StartPoint = end; else l.EndPoint = end;
                }
                if (between != null)
                {
                    between.SetPropertiesFrom(l1);
                    ((BlockTableRecord)tr.GetObject(Doc.Database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(between);
                    tr.AddNewlyCreatedDBObject(between, true);
                }
                tr.Commit();
            }
        }

        private static void SetDistance(string variable, string prompt)
        {
            var r = Doc.Editor.GetDistance(new PromptDistanceOptions(prompt) { UseDefaultValue = true, DefaultValue = Convert.ToDouble(CadSession.GetVariable(variable)), AllowNegative = false });
            if (r.Status == PromptStatus.OK) CadSession.SetVariable(variable, r.Value);
        }

        /// <summary>The line nearest the point picked, within the pick box of the current view; null when none.</summary>
        private static Line LineAt(string answer, out Point3d p)
        {
            p = default;
            try { if (answer != null) p = DwgFields.ParsePoint(answer.Trim()); }
            catch (FormatException) { answer = null; }
            var at = p; var box = Doc.Editor.GetCurrentView().Height / 100;
            var line = answer == null ? null : ((BlockTableRecord)Doc.Database.CurrentSpaceId.Target).Entities.OfType<Line>()
                .Where(l => !l.IsErased && l.GetClosestPointTo(at, false).DistanceTo(at) <= box).OrderBy(l => l.GetClosestPointTo(at, false).DistanceTo(at)).FirstOrDefault();
            if (line == null) CadSession.WriteMessage("\n未选择对象。\n");
            return line;
        }

        /// <summary>The implied selection (else a selection): lines on one line that touch or overlap become one line.</summary>
        private static void Join()
        {
            var r = Doc.Editor.SelectImplied();
            if (r.Status != PromptStatus.OK) r = Doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\n选择源对象或要一次合并的多个对象" });
            if (r.Status != PromptStatus.OK) return;
            int joined = 0;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                var lines = r.Value.GetObjectIds().Select(id => tr.GetObject(id, OpenMode.ForWrite)).OfType<Line>().ToList();
                for (int i = 0; i < lines.Count; i++)
                    for (int j = lines.Count - 1; j > i; j--)
                    {
                        Line a = lines[i], b = lines[j]; var s = a.StartPoint; var u = a.Delta.GetNormal();
                        double b0 = (b.StartPoint - s).DotProduct(u), b1 = (b.EndPoint - s).DotProduct(u), tol = 1e-9 * Math.Max(1, a.Length + b.Length);
                        if ((b.StartPoint - s - u * b0).Length > tol || (b.EndPoint - s - u * b1).Length > tol || Math.Min(b0, b1) > a.Length + tol || Math.Max(b0, b1) < -tol) continue;
                        a.EndPoint = s + u * Math.Max(a.Length, Math.Max(b0, b1));
                        a.StartPoint = s + u * Math.Min(0, Math.Min(b0, b1));
                        b.Erase(); lines.RemoveAt(j); joined++;
                        j = lines.Count; // a grew: look at the others again
                    }
                tr.Commit();
            }
            CadSession.WriteMessage("\n" + joined + " 条直线已合并到源\n");
        }
    }
}
