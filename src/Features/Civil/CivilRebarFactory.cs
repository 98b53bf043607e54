/*
 * Turns one derived bar into a drawing entity: a bar with a centre line becomes a 3D polyline
 * through it (stirrups, bent bars), a straight bar a line from its start to its end point, a
 * circular hoop a circle at its elevation, a stirrup without a centre line a closed rectangle inset
 * by the cover. A bar without usable geometry gives null. The caller owns the entity (it is not
 * added to any database here).
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>钢筋 → 图元（钢筋图与临时预览共用）。</summary>
public static class CivilRebarFactory
{
    public static Entity? Build(CivilRebarBar bar)
    {
        if (bar == null) return null;
        if (bar.CenterlinePoints is { Count: >= 2 } line)
        {
            var points = new Point3dCollection();
            foreach (var p in line)
            {
                if (p == null || p.Length < 2) continue;
                points.Add(new Point3d(p[0], p[1], p.Length > 2 ? p[2] : bar.Elevation));
            }
            return points.Count >= 2 ? new Polyline3d(Poly3dType.SimplePoly, points, false) : null;
        }

        var shape = (bar.BarShape ?? "straight").Trim().ToLowerInvariant();
        var cover = Math.Max(0, bar.ConcreteCover);
        switch (shape)
        {
            case "circular":
            case "circle":
            {
                var radius = (bar.OuterWidth - 2 * cover) / 2.0;
                return radius > 0 ? new Circle(new Point3d(bar.CenterX, bar.CenterY, bar.Elevation), Vector3d.ZAxis, radius) : null;
            }
            case "stirrup":
            {
                double a = bar.OuterWidth / 2.0 - cover, b = bar.OuterHeight / 2.0 - cover;
                if (a <= 0 || b <= 0) return null;
                var polyline = new Polyline();
                polyline.AddVertexAt(0, new Point2d(bar.CenterX - a, bar.CenterY - b), 0, 0, 0);
                polyline.AddVertexAt(1, new Point2d(bar.CenterX + a, bar.CenterY - b), 0, 0, 0);
                polyline.AddVertexAt(2, new Point2d(bar.CenterX + a, bar.CenterY + b), 0, 0, 0);
                polyline.AddVertexAt(3, new Point2d(bar.CenterX - a, bar.CenterY + b), 0, 0, 0);
                polyline.Closed = true;
                polyline.Elevation = bar.Elevation;
                return polyline;
            }
            default:
            {
                if (bar.StartPoint is not { Length: >= 2 } s || bar.EndPoint is not { Length: >= 2 } e) return null;
                var start = new Point3d(s[0], s[1], s.Length > 2 ? s[2] : bar.Elevation);
                var end = new Point3d(e[0], e[1], e.Length > 2 ? e[2] : bar.Elevation);
                return start.DistanceTo(end) > 1e-9 ? new Line(start, end) : null;
            }
        }
    }
}
