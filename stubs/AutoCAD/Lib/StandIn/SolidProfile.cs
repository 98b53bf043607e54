// Stand-in for the CAD host's solid modeller (profiles): a planar profile is a set of closed loops
// of straight and circular-arc segments (a polyline's vertices with bulges; a circle is two half
// arcs). Area and moments are integrated exactly over the boundary (Green's theorem, Gauss
// quadrature on the arcs); loops are oriented so that material lies to their left (outer loops
// counter-clockwise, holes clockwise).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Autodesk.AutoCAD.StandIn
{
    internal struct V2
    {
        public double X, Y;
        public V2(double x, double y) { X = x; Y = y; }
        public static V2 operator +(V2 a, V2 b) => new V2(a.X + b.X, a.Y + b.Y);
        public static V2 operator -(V2 a, V2 b) => new V2(a.X - b.X, a.Y - b.Y);
        public static V2 operator *(V2 a, double s) => new V2(a.X * s, a.Y * s);
        public double Dot(V2 b) => X * b.X + Y * b.Y;
        public double Cross(V2 b) => X * b.Y - Y * b.X;
        public double Length => Math.Sqrt(X * X + Y * Y);
        public V2 Perp => new V2(-Y, X);
        public V2 Unit { get { var l = Length; return l == 0 ? this : new V2(X / l, Y / l); } }
    }

    /// <summary>One closed loop: vertex i to vertex i+1 is a line (bulge 0) or an arc (bulge = tan(sweep/4)).</summary>
    internal sealed class PLoop
    {
        public V2[] P;
        public double[] B;

        public PLoop(V2[] p, double[] b) { P = p; B = b; }
        public int Count => P.Length;
        public PLoop Clone() => new PLoop((V2[])P.Clone(), (double[])B.Clone());

        public static PLoop Circle(V2 c, double r) => new PLoop(new[] { new V2(c.X + r, c.Y), new V2(c.X - r, c.Y) }, new[] { 1.0, 1.0 });

        /// <summary>Arc of segment i: centre, radius, start angle and signed sweep.</summary>
        public void Arc(int i, out V2 c, out double r, out double a0, out double sweep)
        {
            var p = P[i]; var q = P[(i + 1) % P.Length]; var b = B[i];
            sweep = 4 * Math.Atan(b);
            var chord = q - p; var l = chord.Length;
            r = l / (2 * Math.Abs(Math.Sin(sweep / 2)));
            var mid = (p + q) * 0.5;
            // distance from the chord's midpoint to the centre, to the left for a ccw arc
            var h = r * Math.Cos(sweep / 2);
            var left = chord.Perp.Unit;
            c = mid + left * (Math.Sign(b) * h);
            a0 = Math.Atan2(p.Y - c.Y, p.X - c.X);
        }

        /// <summary>Points along segment i at parameter t in [0,1].</summary>
        public V2 At(int i, double t)
        {
            if (B[i] == 0) { var p = P[i]; var q = P[(i + 1) % P.Length]; return p + (q - p) * t; }
            Arc(i, out var c, out var r, out var a0, out var sw);
            var a = a0 + sw * t;
            return new V2(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }

        /// <summary>Derivative of At with respect to t.</summary>
        public V2 Tangent(int i, double t)
        {
            if (B[i] == 0) return P[(i + 1) % P.Length] - P[i];
            Arc(i, out var c, out var r, out var a0, out var sw);
            var a = a0 + sw * t;
            return new V2(-r * Math.Sin(a) * sw, r * Math.Cos(a) * sw);
        }

        /// <summary>The loop as a polygon; arcs get points every 2π/perCircle of their sweep.</summary>
        public List<V2> Polygon(int perCircle = 256)
        {
            var list = new List<V2>();
            for (int i = 0; i < P.Length; i++)
            {
                list.Add(P[i]);
                if (B[i] == 0) continue;
                var n = Math.Max(2, (int)Math.Ceiling(Math.Abs(4 * Math.Atan(B[i])) / (2 * Math.PI) * perCircle));
                for (int k = 1; k < n; k++) list.Add(At(i, (double)k / n));
            }
            return list;
        }

        /// <summary>Signed area (positive counter-clockwise).</summary>
        public double SignedArea()
        {
            double a = 0;
            for (int i = 0; i < P.Length; i++)
            {
                var p = P[i]; var q = P[(i + 1) % P.Length];
                a += p.Cross(q) / 2;
                if (B[i] != 0)
                {
                    // circular segment between chord and arc, signed with the sweep
                    Arc(i, out _, out var r, out _, out var sw);
                    a += r * r / 2 * (sw - Math.Sin(sw));
                }
            }
            return a;
        }

        public void Reverse()
        {
            int n = P.Length;
            var p = new V2[n]; var b = new double[n];
            for (int i = 0; i < n; i++)
            {
                p[i] = P[(n - i) % n];
                // segment from new i to new i+1 is old segment (n-i-1) reversed
                b[i] = -B[(2 * n - i - 1) % n];
            }
            P = p; B = b;
        }
    }

    /// <summary>A planar profile: loops oriented so that the material is on their left.</summary>
    internal sealed class Profile2
    {
        public readonly List<PLoop> Loops = new List<PLoop>();
        private List<List<V2>> _poly;

        public Profile2() { }
        public Profile2(IEnumerable<PLoop> loops) { Loops.AddRange(loops); }
        public Profile2 Clone() => new Profile2(Loops.Select(l => l.Clone()));

        /// <summary>Makes loops at even nesting depth counter-clockwise and the others clockwise.</summary>
        public Profile2 Orient()
        {
            for (int i = 0; i < Loops.Count; i++)
            {
                var probe = Loops[i].At(0, 0.5);
                int depth = 0;
                for (int j = 0; j < Loops.Count; j++)
                    if (j != i && PointInPolygon(Loops[j].Polygon(), probe)) depth++;
                var ccw = Loops[i].SignedArea() > 0;
                if (ccw != (depth % 2 == 0)) Loops[i].Reverse();
            }
            _poly = null;
            return this;
        }

        public List<List<V2>> Polygons
        {
            get { return _poly ??= Loops.Select(l => l.Polygon()).ToList(); }
        }

        public double Area() => Loops.Sum(l => l.SignedArea());

        /// <summary>∫∫ u^a v^b du dv for a+b ≤ 2: [1, u, v, uu, uv, vv], by Green's theorem (∮ u^(a+1) v^b/(a+1) dv).</summary>
        public double[] Moments()
        {
            var m = new double[6];
            m[0] = Area();
            foreach (var loop in Loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    int pieces = loop.B[i] == 0 ? 1 : 16;
                    for (int k = 0; k < pieces; k++)
                    {
                        double t0 = (double)k / pieces, t1 = (double)(k + 1) / pieces;
                        for (int g = 0; g < Gauss.X.Length; g++)
                        {
                            var t = t0 + (t1 - t0) * (Gauss.X[g] + 1) / 2;
                            var w = Gauss.W[g] * (t1 - t0) / 2;
                            var p = loop.At(i, t); var d = loop.Tangent(i, t);
                            double u = p.X, v = p.Y, dv = d.Y * w;
                            m[1] += u * u / 2 * dv;
                            m[2] += u * v * dv;
                            m[3] += u * u * u / 3 * dv;
                            m[4] += u * u / 2 * v * dv;
                            m[5] += u * v * v * dv;
                        }
                    }
                }
            }
            return m;
        }

        public bool Contains(double u, double v)
        {
            var p = new V2(u, v); bool inside = false;
            foreach (var poly in Polygons) if (PointInPolygon(poly, p)) inside = !inside;
            return inside;
        }

        public static bool PointInPolygon(List<V2> poly, V2 p)
        {
            bool c = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var a = poly[i]; var b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) c = !c;
            }
            return c;
        }

        /// <summary>Parameters along the line p + s·d where it crosses the boundary, sorted.</summary>
        public List<double> Crossings(V2 p, V2 d)
        {
            var list = new List<double>();
            foreach (var poly in Polygons)
            {
                for (int i = 0; i < poly.Count; i++)
                {
                    var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                    var e = b - a; var den = d.Cross(e);
                    if (Math.Abs(den) < 1e-300) continue;
                    var ap = a - p;
                    var s = ap.Cross(e) / den;
                    var t = ap.Cross(d) / den;
                    // half-open on the edge so that a vertex is crossed once
                    if (t >= 0 && t < 1) list.Add(s);
                }
            }
            list.Sort();
            return list;
        }

        public bool IsConvexSingle()
        {
            if (Loops.Count != 1) return false;
            var l = Loops[0];
            if (l.B.Any(b => b < -1e-12)) return false;
            var poly = l.Polygon(64);
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % n]; var c = poly[(i + 2) % n];
                if ((b - a).Cross(c - b) < -1e-9 * Math.Max(1, (b - a).Length * (c - b).Length)) return false;
            }
            return true;
        }

        public bool HasArcs => Loops.Any(l => l.B.Any(b => b != 0));

        /// <summary>The profile moved by <paramref name="delta"/> to the left of every loop (into the material).</summary>
        public Profile2 Offset(double delta)
        {
            var result = new Profile2();
            foreach (var l in Loops)
            {
                int n = l.Count; var p = new V2[n];
                for (int i = 0; i < n; i++)
                {
                    int prev = (i - 1 + n) % n;
                    var n1 = l.Tangent(prev, 1).Unit.Perp;   // left normal of the incoming segment
                    var n2 = l.Tangent(i, 0).Unit.Perp;      // left normal of the outgoing segment
                    var s = n1 + n2; var k = 1 + n1.Dot(n2);
                    p[i] = k < 1e-9 ? l.P[i] + n2 * delta : l.P[i] + s * (delta / k);
                }
                result.Loops.Add(new PLoop(p, (double[])l.B.Clone()));
            }
            return result;
        }

        /// <summary>Vertex-by-vertex interpolation with another profile of the same structure.</summary>
        public Profile2 Lerp(Profile2 other, double w)
        {
            var r = new Profile2();
            for (int k = 0; k < Loops.Count; k++)
            {
                var a = Loops[k]; var b = other.Loops[k]; var p = new V2[a.Count];
                for (int i = 0; i < a.Count; i++) p[i] = a.P[i] + (b.P[i] - a.P[i]) * w;
                r.Loops.Add(new PLoop(p, (double[])a.B.Clone()));
            }
            return r;
        }

        public bool SameStructure(Profile2 other)
            => other.Loops.Count == Loops.Count && Loops.Zip(other.Loops, (a, b) => a.Count == b.Count).All(x => x);

        public void Bounds(out V2 min, out V2 max)
        {
            min = new V2(double.MaxValue, double.MaxValue); max = new V2(double.MinValue, double.MinValue);
            foreach (var poly in Polygons)
                foreach (var p in poly)
                {
                    min = new V2(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
                    max = new V2(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
                }
        }

        public string Encode()
        {
            var sb = new StringBuilder();
            foreach (var l in Loops)
            {
                if (sb.Length > 0) sb.Append('|');
                for (int i = 0; i < l.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    sb.Append(D(l.P[i].X)).Append(',').Append(D(l.P[i].Y)).Append(',').Append(D(l.B[i]));
                }
            }
            return sb.ToString();
        }

        public static Profile2 Decode(string s)
        {
            var p = new Profile2();
            foreach (var loop in s.Split('|'))
            {
                var items = loop.Split(' ').Select(x => x.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
                p.Loops.Add(new PLoop(items.Select(a => new V2(a[0], a[1])).ToArray(), items.Select(a => a[2]).ToArray()));
            }
            return p;
        }

        internal static string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>8-point Gauss–Legendre nodes and weights on [-1, 1].</summary>
    internal static class Gauss
    {
        public static readonly double[] X =
        {
            -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498,
            0.1834346424956498, 0.5255324099163290, 0.7966664774136267, 0.9602898564975363,
        };
        public static readonly double[] W =
        {
            0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620,
            0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763,
        };
    }
}
