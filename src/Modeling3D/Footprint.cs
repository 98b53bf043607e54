/*
 * Builds a flat plan outline for one modeled component and answers geometric questions between two
 * outlines: whether their bounds or shapes touch, how much of a linear member lies inside a host
 * box, and what rectangle of overlap they share. Of picks the shape from the spec's family. Axis
 * members and placed sections become oriented boxes, each held as a center, a unit axis, a
 * half-length and a half-width. Plates become polygons. Every path through Of calls RebuildBounds
 * before returning, so the cached bounds used by BoundsOverlaps and the fallback overlap always
 * match the shape, and nothing changes a footprint afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    internal sealed class Footprint
    {
        /// <summary>
        /// Tags the shape held in _kind. BoxKind uses the center, axis and half-size fields;
        /// PolyKind uses only _poly.
        /// </summary>
        private const int BoxKind = 0;
        private const int PolyKind = 1;

        private int _kind;
        /// <summary>
        /// Box geometry. For a beam 4 long and 0.3 wide running from (0,0) to (4,0), the center is
        /// (2,0), the unit axis is (1,0), _hu is 2 and _hv is 0.15.
        /// </summary>
        private double _cx, _cy, _ux, _uy, _hu, _hv;
        private List<double[]> _poly;
        /// <summary>
        /// Axis-aligned bounds cached by RebuildBounds. They are a coarse test and enclose a
        /// rotated box loosely.
        /// </summary>
        private double _minX, _minY, _maxX, _maxY;

        /// <summary>
        /// Distance between the start and end points for axis members; it stays 0 for sections and
        /// plates.
        /// </summary>
        public double AxisLength { get; private set; }

        public bool IsSolid { get; private set; }

        /// <summary>
        /// Returns null in these cases, so callers must check for null: either argument is null,
        /// the family is not handled, or the shape is degenerate (coincident ends, a non-positive
        /// size, fewer than three usable points, or near-zero area).
        /// </summary>
        public static Footprint Of(Model3DComponent c, Model3DKindSpec spec)
        {
            if (c == null || spec == null) { return null; }
            switch (spec.Family)
            {
                case Model3DFamily.AxisRect:
                case Model3DFamily.AxisRing:
                {
                    var s = Point(c.StartPoint);
                    var e = Point(c.EndPoint);
                    if (s == null || e == null) { return null; }
                    double dx = e[0] - s[0], dy = e[1] - s[1];
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // Ends closer than 1e-9 would make the unit axis a division by almost zero, so
                    // such members get no footprint.
                    if (len <= 1e-9) { return null; }
                    // Rings take their diameter and fall back to width when the diameter is not
                    // positive. Rectangles take the width that Model3DMath.SectionWidthOf returns.
                    double wide = spec.Family == Model3DFamily.AxisRing
                        ? (c.Diameter > 0 ? c.Diameter : c.Width)
                        : Model3DMath.SectionWidthOf(c, spec);
                    // The box is centered on the midpoint, with its axis running from start to
                    // end. A negative width is clamped to 0, which gives a box with length but no
                    // thickness.
                    var fp = new Footprint
                    {
                        _kind = BoxKind,
                        _cx = (s[0] + e[0]) / 2,
                        _cy = (s[1] + e[1]) / 2,
                        _ux = dx / len,
                        _uy = dy / len,
                        _hu = len / 2,
                        _hv = Math.Max(wide, 0) / 2,
                        AxisLength = len,
                        IsSolid = true
                    };
                    fp.RebuildBounds();
                    return fp;
                }
                case Model3DFamily.Section:
                {
                    // Width falls back to diameter, and depth falls back to width. A column given
                    // only a diameter of 0.5 therefore becomes a 0.5 by 0.5 square.
                    double w = c.Width > 0 ? c.Width : c.Diameter;
                    double d = c.Length > 0 ? c.Length : w;
                    if (w <= 0 || d <= 0) { return null; }
                    // Rotation is in degrees. Width lies along the rotated axis and depth lies
                    // across it.
                    double r = c.RotationAngle * Math.PI / 180;
                    var fp = new Footprint
                    {
                        _kind = BoxKind,
                        _cx = c.OriginX,
                        _cy = c.OriginY,
                        _ux = Math.Cos(r),
                        _uy = Math.Sin(r),
                        _hu = w / 2,
                        _hv = d / 2,
                        IsSolid = true
                    };
                    fp.RebuildBounds();
                    return fp;
                }
                case Model3DFamily.Plate:
                {
                    if (c.OutlinePoints == null || c.OutlinePoints.Count < 3) { return null; }
                    // Keeps only X and Y from each point and drops malformed points, which is why
                    // the count is checked again afterwards.
                    var poly = c.OutlinePoints
                        .Where(p => p != null && p.Length >= 2)
                        .Select(p => new[] { p[0], p[1] })
                        .ToList();
                    if (poly.Count < 3) { return null; }
                    // Rejects collinear or repeated points, which give zero area. Either winding
                    // direction is accepted because only the magnitude is tested.
                    if (Math.Abs(SignedArea(poly)) <= 1e-9) { return null; }
                    var fp = new Footprint { _kind = PolyKind, _poly = poly, IsSolid = true };
                    fp.RebuildBounds();
                    return fp;
                }
                default:
                    return null;
            }
        }

        /// <summary>
        /// For a box, each half-extent is the sum of both half-axes projected onto that world axis.
        /// Example: with axis (0.866, 0.5), _hu 2 and _hv 0.5, ex = 0.866·2 + 0.5·0.5 ≈ 1.98 and ey
        /// = 0.5·2 + 0.866·0.5 ≈ 1.43.
        /// </summary>
        private void RebuildBounds()
        {
            if (_kind == PolyKind)
            {
                _minX = _poly.Min(p => p[0]);
                _maxX = _poly.Max(p => p[0]);
                _minY = _poly.Min(p => p[1]);
                _maxY = _poly.Max(p => p[1]);
                return;
            }

            double ex = Math.Abs(_ux) * _hu + Math.Abs(_uy) * _hv;
            double ey = Math.Abs(_uy) * _hu + Math.Abs(_ux) * _hv;
            _minX = _cx - ex;
            _maxX = _cx + ex;
            _minY = _cy - ey;
            _maxY = _cy + ey;
        }

        /// <summary>
        /// Cheap pre-filter with 1e-6 slack, so boxes that only touch edge to edge pass. A true
        /// result does not mean the shapes intersect.
        /// </summary>
        public bool BoundsOverlaps(Footprint other)
        {
            if (other == null) { return false; }
            const double tol = 1e-6;
            return _minX <= other._maxX + tol && other._minX <= _maxX + tol
                && _minY <= other._maxY + tol && other._minY <= _maxY + tol;
        }

        /// <summary>
        /// Two boxes get the exact separating-axis test. Any pairing that involves a polygon uses
        /// the vertex-containment and edge-crossing test.
        /// </summary>
        public bool Overlaps(Footprint other)
        {
            if (other == null) { return false; }
            if (_kind == BoxKind && other._kind == BoxKind) { return BoxesOverlap(other); }
            return PolygonsOverlap(other);
        }

        /// <summary>
        /// Returns how much of this member's length at each end lies inside the host box. The
        /// member is reduced to its center line, so its width is ignored. The result is null unless
        /// both footprints are boxes, and (0,0) when the line misses the host.
        /// </summary>
        public (double Start, double End)? TrimEndsInside(Footprint host)
        {
            if (_kind != BoxKind || host == null) { return null; }
            if (host._kind != BoxKind) { return null; }

            var p0 = new[] { _cx - _ux * _hu, _cy - _uy * _hu };
            var p1 = new[] { _cx + _ux * _hu, _cy + _uy * _hu };
            double span = _hu * 2;
            if (span <= 1e-9) { return (0, 0); }

            // Puts both ends in the host's frame, where a runs along the host axis and b across
            // it. In that frame the host becomes the rectangle |a| ≤ _hu, |b| ≤ _hv.
            var local0 = new[] { p0[0] - host._cx, p0[1] - host._cy };
            var local1 = new[] { p1[0] - host._cx, p1[1] - host._cy };

            double a0 = local0[0] * host._ux + local0[1] * host._uy;
            double b0 = -local0[0] * host._uy + local0[1] * host._ux;
            double a1 = local1[0] * host._ux + local1[1] * host._uy;
            double b1 = -local1[0] * host._uy + local1[1] * host._ux;

            // Clip returns the range of t within which p0 + t·(p1 − p0) stays inside each slab.
            // Intersecting the two ranges gives the part of the segment that lies inside the host.
            if (!Clip(out double ct0, out double ct1, a0, a1, host._hu)
                || !Clip(out double cu0, out double cu1, b0, b1, host._hv))
            {
                return (0, 0);
            }

            ct0 = Math.Max(ct0, cu0);
            ct1 = Math.Min(ct1, cu1);
            if (ct1 <= ct0) { return (0, 0); }

            // An end is trimmed only when that end point itself lies inside the host. A member
            // that passes right through the host gets (0,0).
            bool start = Math.Abs(a0) <= host._hu + 1e-9 && Math.Abs(b0) <= host._hv + 1e-9;
            bool end = Math.Abs(a1) <= host._hu + 1e-9 && Math.Abs(b1) <= host._hv + 1e-9;

            // Example: a member with span 4 whose start is inside the host and which leaves it at
            // t = 0.25 gets fromStart = 0.25 · 4 = 1. Clamping keeps each trim between 0 and the
            // span.
            double fromStart = start ? Math.Min(1, Math.Max(0, ct1)) * span : 0;
            double fromEnd = end ? (1 - Math.Min(1, Math.Max(0, ct0))) * span : 0;
            return (fromStart, fromEnd);
        }

        /// <summary>
        /// Two boxes that are parallel or antiparallel (|dot| within 1e-6 of 1) are measured in
        /// this box's frame. A 4×0.3 beam centered at (2,0) and a parallel 2×0.3 box at (4.5,0)
        /// give (0.5, 0.3). Every other pairing returns the overlap of the cached bounds.
        /// </summary>
        public (double length, double width) OverlapExtents(Footprint other)
        {
            if (other == null) { return (0, 0); }

            if (_kind == BoxKind && other._kind == BoxKind
                && Math.Abs(Math.Abs(_ux * other._ux + _uy * other._uy) - 1) < 1e-6)
            {
                double ox = other._cx - _cx, oy = other._cy - _cy;
                double centerX = ox * _ux + oy * _uy;
                double centerY = -ox * _uy + oy * _ux;
                double overlapX = Interval(-_hu, _hu, centerX - other._hu, centerX + other._hu);
                double overlapY = Interval(-_hv, _hv, centerY - other._hv, centerY + other._hv);
                return (overlapX, overlapY);
            }

            double x = Math.Max(0, Math.Min(_maxX, other._maxX) - Math.Max(_minX, other._minX));
            double y = Math.Max(0, Math.Min(_maxY, other._maxY) - Math.Max(_minY, other._minY));
            return (x, y);
        }

        /// <summary>
        /// Returns the length shared by [a0,a1] and [b0,b1], or 0 when they are disjoint.
        /// </summary>
        private static double Interval(double a0, double a1, double b0, double b1)
        {
            return Math.Max(0, Math.Min(a1, b1) - Math.Max(a0, b0));
        }

        /// <summary>
        /// Exact only for parallel boxes; in every other case this is the area where the two sets
        /// of bounds overlap.
        /// </summary>
        public double OverlapAreaWith(Footprint other)
        {
            var (a, b) = OverlapExtents(other);
            return a * b;
        }

        /// <summary>
        /// The candidate axes are each box's long axis and its perpendicular. A gap of more than
        /// 1e-9 on any one of them separates the boxes, so boxes that touch count as overlapping.
        /// </summary>
        private bool BoxesOverlap(Footprint other)
        {
            foreach (var axis in new[]
            {
                (_ux, _uy), (other._ux, other._uy), (-_uy, _ux), (-other._uy, other._ux)
            })
            {
                double ax = axis.Item1, ay = axis.Item2;
                if (!Project(ax, ay, out double min0, out double max0)) { continue; }
                if (!other.Project(ax, ay, out double min1, out double max1)) { continue; }
                if (max0 < min1 - 1e-9 || max1 < min0 - 1e-9) { return false; }
            }
            return true;
        }

        private bool Project(double ax, double ay, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (var p in Corners())
            {
                double v = p[0] * ax + p[1] * ay;
                if (v < min) { min = v; }
                if (v > max) { max = v; }
            }
            return true;
        }

        /// <summary>
        /// Box corners are the center ± the half-length along the axis ± the half-width across it,
        /// listed in order around the rectangle. Polygons return their own points.
        /// </summary>
        private IEnumerable<double[]> Corners()
        {
            if (_kind == PolyKind) { return _poly; }
            double px = -_uy * _hv, py = _ux * _hv;
            double ux = _ux * _hu, uy = _uy * _hu;
            return new[]
            {
                new[] { _cx + ux + px, _cy + uy + py },
                new[] { _cx + ux - px, _cy + uy - py },
                new[] { _cx - ux - px, _cy - uy - py },
                new[] { _cx - ux + px, _cy - uy + py },
            };
        }

        /// <summary>
        /// Reports overlap as soon as any vertex of either shape lies inside the other, or any
        /// edge of one shape crosses an edge of the other.
        /// </summary>
        private bool PolygonsOverlap(Footprint other)
        {
            foreach (var p in Corners())
            {
                if (other.Contains(p[0], p[1])) { return true; }
            }
            foreach (var p in other.Corners())
            {
                if (Contains(p[0], p[1])) { return true; }
            }
            var mine = Corners().ToList();
            var theirs = other.Corners().ToList();
            for (int i = 0, j = mine.Count - 1; i < mine.Count; j = i++)
            {
                for (int k = 0, m = theirs.Count - 1; k < theirs.Count; m = k++)
                {
                    if (SegmentsCross(mine[j], mine[i], theirs[m], theirs[k])) { return true; }
                }
            }
            return false;
        }

        private static bool SegmentsCross(double[] a, double[] b, double[] c, double[] d)
        {
            return Side(c, d, a) * Side(c, d, b) < 0 && Side(a, b, c) * Side(a, b, d) < 0;
        }

        private static double Side(double[] a, double[] b, double[] p)
        {
            return (b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]);
        }

        /// <summary>
        /// A box tests the point in its own frame with 1e-9 slack, so points on the boundary count
        /// as inside. A polygon uses the even-odd crossing rule and toggles once for each edge that
        /// straddles y to the right of x.
        /// </summary>
        private bool Contains(double x, double y)
        {
            if (_kind == BoxKind)
            {
                double dx = x - _cx, dy = y - _cy;
                double u = dx * _ux + dy * _uy;
                double v = -dx * _uy + dy * _ux;
                return Math.Abs(u) <= _hu + 1e-9 && Math.Abs(v) <= _hv + 1e-9;
            }

            bool inside = false;
            for (int i = 0, j = _poly.Count - 1; i < _poly.Count; j = i++)
            {
                var pi = _poly[i];
                var pj = _poly[j];
                if (pi[1] > y != pj[1] > y
                    && x < (pj[0] - pi[0]) * (y - pi[1]) / (pj[1] - pi[1] + double.Epsilon) + pi[0])
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Clips the segment p0→p1 against the slab |p| ≤ half. A segment parallel to the slab
        /// keeps infinite limits, so the other axis decides. Example: p0 = −3, p1 = 1, half = 2
        /// gives t from 0.25 to 1.25.
        /// </summary>
        private static bool Clip(out double lo, out double hi, double p0, double p1, double half)
        {
            lo = double.NegativeInfinity;
            hi = double.PositiveInfinity;
            double dp = p1 - p0;
            if (Math.Abs(dp) < 1e-12) { return Math.Abs(p0) <= half + 1e-9; }
            double t0 = (-half - p0) / dp;
            double t1 = (half - p0) / dp;
            if (t0 > t1) { double w = t0; t0 = t1; t1 = w; }
            lo = Math.Max(lo, t0);
            hi = Math.Min(hi, t1);
            return hi > lo;
        }

        /// <summary>
        /// Shoelace formula. Only the magnitude is used, to reject outlines that enclose no area.
        /// </summary>
        private static double SignedArea(List<double[]> poly)
        {
            double sum = 0;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                sum += poly[j][0] * poly[i][1] - poly[i][0] * poly[j][1];
            }
            return sum / 2;
        }

        private static double[] Point(double[] p)
        {
            return p == null || p.Length < 2 ? null : new[] { p[0], p[1] };
        }
    }
}
