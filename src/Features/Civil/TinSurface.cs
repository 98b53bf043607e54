/*
 * The triangulated surface that TinDelaunay builds and every terrain command reads: a name, the
 * vertex and triangle lists, an outline, and the statistics derived from them. ZAt interpolates a
 * height inside the triangles (NaN outside them or on zero-area ones), Contours cuts the triangles
 * at fixed levels, Resample turns the surface into a regular grid for display, and the static
 * helpers (FromTriangles, PointInPolygon, ConvexHull, PlanAreaOf, Area3DOf) serve the builders.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// TIN 曲面（局部坐标，米）：顶点 + 三角形 + 外轮廓。纯数据 + 纯算法，不依赖 CAD。
/// </summary>
public sealed class TinSurface
{
    /// <summary>
    /// Plan coordinates are in metres. The triangles hold indices into _vertices.
    /// </summary>
    private readonly List<TinVertex> _vertices;
    private readonly List<TinTriangle> _triangles;
    private readonly List<Point2D> _outline;
    /// <summary>
    /// The stats and the triangle index are built on first use and kept. Nothing in this class
    /// changes the lists after construction, so these caches stay valid.
    /// </summary>
    private TinSurfaceStats? _stats;
    private TriangleIndex? _index;

    /// <summary>
    /// A null outline makes the other constructor use the convex hull of the vertices.
    /// </summary>
    public TinSurface(string name, IEnumerable<TinVertex> vertices, IEnumerable<TinTriangle> triangles)
        : this(name, vertices, triangles, null)
    {
    }

    /// <summary>
    /// <paramref name="outline"/> 为 null 或少于 3 点时取顶点的凸包作外轮廓。
    /// </summary>
    public TinSurface(string name, IEnumerable<TinVertex> vertices, IEnumerable<TinTriangle> triangles, IReadOnlyList<Point2D>? outline)
    {
        // A null name becomes empty.
        Name = name ?? string.Empty;
        // ToList copies the input, so later changes to the caller's collection do not reach the
        // surface.
        _vertices = vertices?.ToList() ?? [];
        // Triangles with any index out of range are dropped without notice. Zero-area triangles
        // are kept here.
        _triangles = (triangles ?? Enumerable.Empty<TinTriangle>())
            .Where(t => t.A >= 0 && t.B >= 0 && t.C >= 0 && t.A < _vertices.Count && t.B < _vertices.Count && t.C < _vertices.Count)
            .ToList();
        // The hull can have fewer than 3 points for collinear or very few vertices, and then Stats
        // reports HasBoundary as false.
        _outline = outline is { Count: >= 3 }
            ? outline.ToList()
            : ConvexHull(_vertices.Select(v => v.ToPoint2D()).ToList());
    }

    public string Name { get; }

    public IReadOnlyList<TinVertex> Vertices => _vertices;

    public IReadOnlyList<TinTriangle> Triangles => _triangles;

    /// <summary>统计（首次读取时计算）。</summary>
    public TinSurfaceStats Stats => _stats ??= ComputeStats();

    /// <summary>
    /// 平面 (x,y) 处的高程：落在哪个三角形里就按重心坐标插值；不在任何三角形里（或只落在零面积三角形上）返回 NaN。
    /// </summary>
    public double ZAt(double x, double y)
    {
        // With no triangles this returns NaN without building the index.
        if (_triangles.Count == 0) return double.NaN;
        _index ??= new TriangleIndex(this);
        // Each triangle is stored in every bucket its bounding box touches, so a point inside a
        // triangle always finds it in its own bucket.
        foreach (var i in _index.Candidates(x, y))
        {
            var t = _triangles[i];
            var a = _vertices[t.A]; var b = _vertices[t.B]; var c = _vertices[t.C];
            // det is twice the signed plan area of the triangle.
            var det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            // Zero-area triangles have no plane to interpolate on, so they never answer.
            if (Math.Abs(det) < 1e-12) continue;
            // l1 and l2 are barycentric weights of a and b. For example, the centroid gives 1/3
            // each, and the result is the mean Z.
            var l1 = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / det;
            var l2 = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / det;
            var l3 = 1.0 - l1 - l2;
            // The small negative margin lets points on shared edges, or just outside them through
            // rounding, still get an answer. The first matching triangle in bucket order wins.
            const double eps = -1e-9;
            if (l1 < eps || l2 < eps || l3 < eps) continue;
            return l1 * a.Z + l2 * b.Z + l3 * c.Z;
        }
        return double.NaN;
    }

    /// <summary>第 i 个三角形的三维（坡面）面积。</summary>
    public double Area3DAt(int index)
    {
        // The index is a position in Triangles and is not checked here, so an out-of-range value
        // throws from the list indexer.
        var t = _triangles[index];
        return Area3DOf(_vertices[t.A], _vertices[t.B], _vertices[t.C]);
    }

    /// <summary>
    /// 等高线：从不低于最低点的第一个 interval 整倍数起，每级切一遍三角形，一个三角形出至多一段。
    /// </summary>
    public List<ContourSegment> Contours(double interval)
    {
        var output = new List<ContourSegment>();
        // Writing the test as !(interval > 0) also rejects NaN.
        if (!(interval > 0) || _triangles.Count == 0) return output;
        var stats = Stats;
        // Example: MinZ 10.2 and interval 0.5 give ceil(20.4) = 21, which is level 10.5. The 1e-9
        // keeps an extreme that sits exactly on a multiple, such as 10.0, from slipping out
        // through rounding.
        var first = Math.Ceiling(stats.MinZ / interval - 1e-9);
        var last = Math.Floor(stats.MaxZ / interval + 1e-9);
        // A surface whose range holds millions of levels is not contoured level by level.
        if (last - first > 100_000) return output;
        // The cost is levels times triangles, because every triangle is tested at every level.
        for (var k = first; k <= last; k++)
        {
            // Each level is computed from k rather than by repeated addition, so levels do not
            // drift.
            var level = k * interval;
            foreach (var t in _triangles)
            {
                var a = _vertices[t.A]; var b = _vertices[t.B]; var c = _vertices[t.C];
                if (CutAtLevel(a, b, c, level, out var x1, out var y1, out var x2, out var y2))
                {
                    output.Add(new ContourSegment(level, x1, y1, x2, y2));
                }
            }
        }
        return output;
    }

    /// <summary>
    /// 按边长 step 的规则方格重采样（展示用）：格点取 ZAt，每格两三角，三个角都在曲面内才出这个三角形。
    /// </summary>
    public TinSurface Resample(double step)
    {
        var stats = Stats;
        // An invalid step or an empty surface returns this same instance, not a copy.
        if (!(step > 0) || _triangles.Count == 0) return this;
        // At least one cell per axis, so a surface of zero width still gets a grid.
        var columns = Math.Max(1, (int)Math.Ceiling((stats.MaxX - stats.MinX) / step));
        var rows = Math.Max(1, (int)Math.Ceiling((stats.MaxY - stats.MinY) / step));
        var vertices = new List<TinVertex>();
        var indexOf = new int[rows + 1, columns + 1];
        for (var r = 0; r <= rows; r++)
        {
            for (var col = 0; col <= columns; col++)
            {
                var x = Math.Min(stats.MinX + col * step, stats.MaxX);
                var y = Math.Min(stats.MinY + r * step, stats.MaxY);
                // Nodes outside the triangles get -1 and produce no vertex.
                var z = ZAt(x, y);
                if (double.IsNaN(z))
                {
                    indexOf[r, col] = -1;
                    continue;
                }
                indexOf[r, col] = vertices.Count;
                vertices.Add(new TinVertex(x, y, z));
            }
        }
        var triangles = new List<TinTriangle>();
        for (var r = 0; r < rows; r++)
        {
            for (var col = 0; col < columns; col++)
            {
                // This uses the same diagonal split as the grid volume. Each half exists only if
                // all three of its corners were sampled.
                int p00 = indexOf[r, col], p10 = indexOf[r, col + 1], p11 = indexOf[r + 1, col + 1], p01 = indexOf[r + 1, col];
                if (p00 >= 0 && p10 >= 0 && p11 >= 0) triangles.Add(new TinTriangle(p00, p10, p11));
                if (p00 >= 0 && p11 >= 0 && p01 >= 0) triangles.Add(new TinTriangle(p00, p11, p01));
            }
        }
        // The original outline is passed on, so the resampled surface keeps its footprint. Its own
        // stats are computed fresh.
        return new TinSurface(Name, vertices, triangles, _outline);
    }

    /// <summary>一行说明：名称、规模、投影/曲面面积、高程范围。</summary>
    public string Describe()
    {
        var s = Stats;
        return $"曲面「{Name}」：顶点 {s.VertexCount}，三角面 {s.TriangleCount}，" +
               $"投影 {s.PlanArea:F2} m²，曲面 {s.SurfaceArea:F2} m²，高程 {s.MinZ:F2}~{s.MaxZ:F2} m";
    }

    // ----------------------------------------------------------------------
    // 静态工具
    // ----------------------------------------------------------------------

    /// <summary>
    /// 由散三角形（坐标三元组）建曲面：顶点按 <paramref name="tolerance"/> 网格合并，零面积三角形丢弃。
    /// </summary>
    public static TinSurface FromTriangles(string name, IEnumerable<(double X, double Y, double Z)[]> triangles, double tolerance = 1e-6)
    {
        // The floor keeps the division in the key away from zero.
        var tol = Math.Max(1e-12, tolerance);
        var vertices = new List<TinVertex>();
        var keys = new Dictionary<(long, long, long), int>();
        var tris = new List<TinTriangle>();

        int IndexOf((double X, double Y, double Z) p)
        {
            // Points merge when all three rounded multiples of tol match; the first point's
            // coordinates are kept. For example, with tol 0.001, x 1.0004 and 0.9996 both round to
            // 1000. Z is part of the key, so two points at one plan position with different
            // heights stay separate.
            var key = ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol));
            if (keys.TryGetValue(key, out var index)) return index;
            keys[key] = vertices.Count;
            vertices.Add(new TinVertex(p.X, p.Y, p.Z));
            return vertices.Count - 1;
        }

        foreach (var t in triangles ?? Enumerable.Empty<(double, double, double)[]>())
        {
            // Only the first three corners of a longer array are used.
            if (t == null || t.Length < 3) continue;
            int a = IndexOf(t[0]), b = IndexOf(t[1]), c = IndexOf(t[2]);
            // This skips triangles whose corners merged into fewer than three vertices.
            if (a == b || b == c || a == c) continue;
            // The check uses 3D area, so a vertical face with zero plan area is kept.
            if (Area3DOf(vertices[a], vertices[b], vertices[c]) < 1e-12) continue;
            tris.Add(new TinTriangle(a, b, c));
        }
        return new TinSurface(name, vertices, tris);
    }

    /// <summary>
    /// 点在多边形内（射线法）；离边 <paramref name="tolerance"/> 以内算在内。
    /// </summary>
    public static bool PointInPolygon(double x, double y, IReadOnlyList<Point2D> polygon, double tolerance = 1e-9)
    {
        if (polygon == null || polygon.Count < 3) return false;
        var inside = false;
        // j trails i, so the first pass also tests the closing edge from the last point to the
        // first.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[j];
            var b = polygon[i];
            // Any point within tolerance of an edge counts as inside at once, before parity is
            // considered.
            if (DistanceToSegment(x, y, a, b) <= tolerance) return true;
            // This half-open test counts a vertex lying exactly at height y once, not twice. It
            // also guarantees a.Y ≠ b.Y for the division below.
            if ((b.Y > y) != (a.Y > y))
            {
                var xCross = b.X + (y - b.Y) * (a.X - b.X) / (a.Y - b.Y);
                // Each edge crossed by the ray toward +x flips the parity.
                if (x < xCross) inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>凸包（Andrew 单调链），逆时针；少于 3 个不同点时原样返回去重后的点。</summary>
    public static List<Point2D> ConvexHull(List<Point2D> points)
    {
        // Distinct uses Point2D equality. The sort by X, then Y, is what the monotone chain
        // requires.
        var pts = (points ?? []).Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (pts.Count < 3) return pts;
        var hull = new Point2D[2 * pts.Count];
        var k = 0;
        foreach (var p in pts)
        {
            while (k >= 2 && Cross(hull[k - 2], hull[k - 1], p) <= 0) k--;
            hull[k++] = p;
        }
        // lower = k + 1 keeps the upper pass from popping points of the lower hull.
        for (int i = pts.Count - 2, lower = k + 1; i >= 0; i--)
        {
            var p = pts[i];
            while (k >= lower && Cross(hull[k - 2], hull[k - 1], p) <= 0) k--;
            hull[k++] = p;
        }
        // The chain ends back at the first point, and that repeat is dropped. For example, the
        // corners of a unit square plus (0.5,0.5) give the four corners counterclockwise.
        return hull.Take(k - 1).ToList();
    }

    /// <summary>三角形平面投影面积（恒为正）。</summary>
    public static double PlanAreaOf(TinVertex a, TinVertex b, TinVertex c)
        => Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0;

    /// <summary>三角形三维面积。</summary>
    public static double Area3DOf(TinVertex a, TinVertex b, TinVertex c)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
        double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
        // The area is half the length of the cross product. For example, (0,0,0), (1,0,0), (0,1,1)
        // gives n = (0,−1,1) and area √2/2.
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        return Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2.0;
    }

    // ----------------------------------------------------------------------
    // 内部
    // ----------------------------------------------------------------------

    private TinSurfaceStats ComputeStats()
    {
        var s = new TinSurfaceStats
        {
            VertexCount = _vertices.Count,
            TriangleCount = _triangles.Count,
            HasBoundary = _outline.Count >= 3,
        };
        // With no vertices, only the counts and HasBoundary are set, and the extents keep the
        // type's defaults.
        if (_vertices.Count == 0) return s;
        s.MinX = _vertices.Min(v => v.X); s.MaxX = _vertices.Max(v => v.X);
        s.MinY = _vertices.Min(v => v.Y); s.MaxY = _vertices.Max(v => v.Y);
        s.MinZ = _vertices.Min(v => v.Z); s.MaxZ = _vertices.Max(v => v.Z);
        // This mean is per vertex, not weighted by area.
        s.MeanZ = _vertices.Average(v => v.Z);

        double slopeWeighted = 0;
        foreach (var t in _triangles)
        {
            var a = _vertices[t.A]; var b = _vertices[t.B]; var c = _vertices[t.C];
            var plan = PlanAreaOf(a, b, c);
            var area3d = Area3DOf(a, b, c);
            s.PlanArea += plan;
            s.SurfaceArea += area3d;
            // The slope of a face is the tilt of its normal: cos(slope) = plan area / true area.
            var slope = area3d > 1e-12 ? Math.Acos(Math.Min(1.0, plan / area3d)) * 180.0 / Math.PI : 0.0;
            slopeWeighted += slope * plan;
            if (slope > s.MaxSlopeDegrees) s.MaxSlopeDegrees = slope;
            // The bands are <5°, 5–15°, 15–25°, 25–35° and ≥35°. Each band collects plan area.
            var band = slope < 5 ? 0 : slope < 15 ? 1 : slope < 25 ? 2 : slope < 35 ? 3 : 4;
            s.SlopeBands[band] += plan;
        }
        // This is the mean slope weighted by plan area.
        s.MeanSlopeDegrees = s.PlanArea > 1e-12 ? slopeWeighted / s.PlanArea : 0;
        return s;
    }

    /// <summary>三角形与水平面 z=level 的交线段；顶点恰在水平面上的按「在上」处理。</summary>
    private static bool CutAtLevel(TinVertex a, TinVertex b, TinVertex c, double level,
        out double x1, out double y1, out double x2, out double y2)
    {
        // The out values are zero whenever false is returned.
        x1 = y1 = x2 = y2 = 0;
        var pts = new List<(double X, double Y)>(2);
        void Edge(TinVertex p, TinVertex q)
        {
            // A vertex on the level counts as above. For example, z = 1, 2, 3 at level 2 crosses
            // a–b at t = 1, which is b itself, and also c–a. A face lying flat on the level yields
            // nothing.
            var pAbove = p.Z >= level;
            var qAbove = q.Z >= level;
            if (pAbove == qAbove) return;
            // One end is strictly below and the other at or above, so the denominator is never
            // zero and t is in (0,1].
            var t = (level - p.Z) / (q.Z - p.Z);
            pts.Add((p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t));
        }
        Edge(a, b); Edge(b, c); Edge(c, a);
        // A plane crosses a triangle on either zero or two edges.
        if (pts.Count != 2) return false;
        x1 = pts[0].X; y1 = pts[0].Y; x2 = pts[1].X; y2 = pts[1].Y;
        // A zero-length crossing, such as one at a single vertex, produces no segment.
        return Math.Abs(x2 - x1) + Math.Abs(y2 - y1) > 1e-12;
    }

    /// <summary>
    /// The result is positive when o→a→b turns counterclockwise.
    /// </summary>
    private static double Cross(Point2D o, Point2D a, Point2D b)
        => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    private static double DistanceToSegment(double x, double y, Point2D a, Point2D b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // The projection is clamped to the segment. A segment of near-zero length is treated as
        // point a.
        var t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / len2));
        double px = a.X + dx * t - x, py = a.Y + dy * t - y;
        return Math.Sqrt(px * px + py * py);
    }

    /// <summary>三角形外包框的分桶索引：ZAt 只测落在同一桶里的三角形。</summary>
    private sealed class TriangleIndex
    {
        private readonly double _minX, _minY, _cell;
        private readonly int _columns, _rows;
        private readonly List<int>[] _buckets;

        public TriangleIndex(TinSurface surface)
        {
            var s = surface.Stats;
            _minX = s.MinX; _minY = s.MinY;
            // The minimum size keeps a collinear or one-point extent from producing a zero cell.
            var w = Math.Max(s.MaxX - s.MinX, 1e-9);
            var h = Math.Max(s.MaxY - s.MinY, 1e-9);
            // About one triangle per bucket on average, at most 512 buckets a side.
            var side = Math.Max(1, Math.Min(512, (int)Math.Sqrt(surface._triangles.Count)));
            // Cells are square. For example, 10,000 triangles over 200 × 100 m give side 100 and
            // cell 2, which makes 100 columns and 50 rows.
            _cell = Math.Max(w, h) / side;
            _columns = Math.Max(1, (int)Math.Ceiling(w / _cell));
            _rows = Math.Max(1, (int)Math.Ceiling(h / _cell));
            // A bucket stays null until a triangle lands in it.
            _buckets = new List<int>[_columns * _rows];
            for (var i = 0; i < surface._triangles.Count; i++)
            {
                var t = surface._triangles[i];
                var a = surface._vertices[t.A]; var b = surface._vertices[t.B]; var c = surface._vertices[t.C];
                // The triangle's bounding box is mapped to the range of buckets it covers.
                int c0 = Column(Math.Min(a.X, Math.Min(b.X, c.X))), c1 = Column(Math.Max(a.X, Math.Max(b.X, c.X)));
                int r0 = Row(Math.Min(a.Y, Math.Min(b.Y, c.Y))), r1 = Row(Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                for (var r = r0; r <= r1; r++)
                    for (var col = c0; col <= c1; col++)
                        (_buckets[r * _columns + col] ??= new List<int>()).Add(i);
            }
        }

        /// <summary>
        /// Values are clamped into the grid, so a maximum coordinate that falls exactly on the far
        /// edge maps to the last bucket.
        /// </summary>
        private int Column(double x) => Math.Max(0, Math.Min(_columns - 1, (int)Math.Floor((x - _minX) / _cell)));

        private int Row(double y) => Math.Max(0, Math.Min(_rows - 1, (int)Math.Floor((y - _minY) / _cell)));

        public IEnumerable<int> Candidates(double x, double y)
        {
            var tolerance = _cell * 1e-9;
            // Points beyond the grid by more than a billionth of a cell get no candidates, so ZAt
            // returns NaN for them.
            if (x < _minX - tolerance || y < _minY - tolerance
                || x > _minX + _columns * _cell + tolerance || y > _minY + _rows * _cell + tolerance)
                return Array.Empty<int>();
            // An empty bucket yields no candidates.
            return _buckets[Row(y) * _columns + Column(x)] ?? (IEnumerable<int>)Array.Empty<int>();
        }
    }
}
