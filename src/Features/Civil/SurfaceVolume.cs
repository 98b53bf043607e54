/*
 * Cut and fill of a TIN surface against a level plane (ToPlane) or against a second surface
 * (Between). Each triangle is integrated exactly as a prism of the height difference, split along
 * the zero line where the difference changes sign; the zero-line pieces are kept as segments. Two
 * surfaces with the same triangulation are compared triangle by triangle; otherwise both are
 * sampled on a common grid of SurfaceVolumeOptions.GridStep and the grid cells are integrated the
 * same way. Sign convention of the callers: the compared surface (or the design surface) above the
 * reference counts as fill, below it as cut.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>土方计算选项。</summary>
public sealed class SurfaceVolumeOptions
{
    /// <summary>挖方系数（乘在挖方体积上，如松散系数）。</summary>
    public double CutFactor { get; set; } = 1.0;

    /// <summary>填方系数（乘在填方体积上，如压实系数）。</summary>
    public double FillFactor { get; set; } = 1.0;

    /// <summary>两期曲面三角网不一致时的兜底网格步长（m）。</summary>
    public double GridStep { get; set; } = 1.0;
}

/// <summary>挖填零线的一段。</summary>
public struct SurfaceZeroLine
{
    /// <summary>
    /// Plan endpoints of one zero-line piece. Accumulator finds them by interpolating along the two
    /// triangle edges that run from the vertex alone on its side.
    /// </summary>
    public double X1, Y1, X2, Y2;

    public SurfaceZeroLine(double x1, double y1, double x2, double y2)
    {
        X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
    }

    /// <summary>
    /// Plan length only. For example, (0,0) to (3,4) gives 5.
    /// </summary>
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}

/// <summary>土方结果（m³ / m²）。</summary>
public sealed class SurfaceVolumeResult
{
    /// <summary>
    /// This is "tin-prism" or "grid". It stays empty when Between returns early on an empty
    /// surface, because the method is set only after that check.
    /// </summary>
    public string Method { get; set; } = string.Empty;
    /// <summary>
    /// Cut and Fill hold positive magnitudes, because Accumulator negates the signed cut volume.
    /// CutArea and FillArea are plan areas. A triangle whose differences are all zero adds to Area
    /// but to neither side area, so the two side areas can sum to less than Area.
    /// </summary>
    public double Cut { get; set; }
    public double Fill { get; set; }
    public double CutArea { get; set; }
    public double FillArea { get; set; }

    /// <summary>参与计算的投影面积。</summary>
    public double Area { get; set; }

    /// <summary>网格法的步长；三角网法为 0。</summary>
    public double GridStep { get; set; }

    /// <summary>净方 = 挖 − 填（正为余方，负为缺方）。</summary>
    public double Net => Cut - Fill;

    /// <summary>
    /// Gets one segment for each triangle or grid half-cell where the height difference changes
    /// sign.
    /// </summary>
    public List<SurfaceZeroLine> ZeroLines { get; } = new();

    public double ZeroLineLength => ZeroLines.Sum(z => z.Length);

    public List<string> Notes { get; } = new();

    /// <summary>
    /// The volumes and Net shown are the values after Finish has applied the factors. The step is
    /// shown only for the grid method, whose GridStep is above zero.
    /// </summary>
    public string Describe()
        => $"挖方 {Cut:F3} m³（{CutArea:F2} m²）｜填方 {Fill:F3} m³（{FillArea:F2} m²）｜净方 {Net:F3} m³" +
           $"｜投影 {Area:F2} m²｜方法 {Method}" + (GridStep > 0 ? $"（步长 {GridStep:F2} m）" : "");
}

public static class SurfaceVolume
{
    /// <summary>曲面相对水平面 z=<paramref name="baseZ"/>：曲面高于它计填方，低于它计挖方。</summary>
    public static SurfaceVolumeResult ToPlane(TinSurface surface, double baseZ, SurfaceVolumeOptions? options = null)
    {
        // The defaults are factors of 1, which leave volumes unchanged, and a step of 1.
        options ??= new SurfaceVolumeOptions();
        var result = new SurfaceVolumeResult { Method = "tin-prism" };
        // An empty surface returns a zero result with a note, and Finish is not applied.
        if (surface == null || surface.Triangles.Count == 0)
        {
            result.Notes.Add("曲面为空");
            return result;
        }
        var acc = new Accumulator(result);
        foreach (var t in surface.Triangles)
        {
            var a = surface.Vertices[t.A]; var b = surface.Vertices[t.B]; var c = surface.Vertices[t.C];
            // Heights are measured from the plane, so a positive d means the surface is above it
            // and counts as fill. For example, z 12 against baseZ 10 gives d = 2.
            acc.Add(a.X, a.Y, a.Z - baseZ, b.X, b.Y, b.Z - baseZ, c.X, c.Y, c.Z - baseZ);
        }
        return Finish(result, options);
    }

    /// <summary>
    /// 两期曲面：设计面 <paramref name="design"/> 高于现状 <paramref name="existing"/> 计填方，低于计挖方。
    /// 三角网一致时逐三角形精确积分，否则在两者重叠范围内按网格积分。
    /// </summary>
    public static SurfaceVolumeResult Between(TinSurface existing, TinSurface design, SurfaceVolumeOptions? options = null)
    {
        options ??= new SurfaceVolumeOptions();
        var result = new SurfaceVolumeResult();
        if (existing == null || design == null || existing.Triangles.Count == 0 || design.Triangles.Count == 0)
        {
            result.Notes.Add("曲面为空");
            return result;
        }
        var acc = new Accumulator(result);
        // When plan positions and vertex indices match, the height difference is linear across
        // each shared triangle. The prism integral is then exact, not sampled.
        if (SameTriangulation(existing, design))
        {
            result.Method = "tin-prism";
            for (var i = 0; i < design.Triangles.Count; i++)
            {
                var t = design.Triangles[i];
                var a = design.Vertices[t.A]; var b = design.Vertices[t.B]; var c = design.Vertices[t.C];
                // The design coordinates are used for the plan because SameTriangulation has
                // already checked that both surfaces agree within 1e-6.
                acc.Add(a.X, a.Y, a.Z - existing.Vertices[t.A].Z,
                        b.X, b.Y, b.Z - existing.Vertices[t.B].Z,
                        c.X, c.Y, c.Z - existing.Vertices[t.C].Z);
            }
            return Finish(result, options);
        }

        result.Method = "grid";
        var e = existing.Stats; var d = design.Stats;
        // The work area is the intersection of the two bounding boxes. Nodes inside it but outside
        // either surface's triangles still come back as NaN.
        double minX = Math.Max(e.MinX, d.MinX), maxX = Math.Min(e.MaxX, d.MaxX);
        double minY = Math.Max(e.MinY, d.MinY), maxY = Math.Min(e.MaxY, d.MaxY);
        if (maxX - minX <= 1e-9 || maxY - minY <= 1e-9)
        {
            result.Notes.Add("两期曲面平面上不重叠");
            return result;
        }
        // A non-positive step falls back to 1.
        var step = options.GridStep > 0 ? options.GridStep : 1.0;
        // 格子数上限 400 万
        if ((maxX - minX) / step * ((maxY - minY) / step) > 4_000_000)
        {
            // The step is chosen so that the cell count lands near the limit. For example, a 4000
            // × 4000 m overlap at step 1 gives 16 million cells, so step becomes √(16e6/4e6) = 2,
            // which gives 2000 × 2000 cells.
            step = Math.Sqrt((maxX - minX) * (maxY - minY) / 4_000_000);
            result.Notes.Add($"网格步长自动放大到 {step:F2} m（格子数上限）");
        }
        result.GridStep = step;
        // Ceiling lets the last column and row be narrower. Node positions are clamped to the
        // maximum, so no node falls outside the overlap.
        var columns = (int)Math.Ceiling((maxX - minX) / step);
        var rows = (int)Math.Ceiling((maxY - minY) / step);
        var dz = new double[rows + 1, columns + 1];
        var holes = 0;
        for (var r = 0; r <= rows; r++)
        {
            for (var col = 0; col <= columns; col++)
            {
                var x = Math.Min(minX + col * step, maxX);
                var y = Math.Min(minY + r * step, maxY);
                // ZAt returns NaN where a surface has no triangle, and NaN carries through the
                // subtraction. This marks nodes missing from either surface.
                dz[r, col] = design.ZAt(x, y) - existing.ZAt(x, y);
                // This counts nodes, not cells.
                if (double.IsNaN(dz[r, col])) holes++;
            }
        }
        for (var r = 0; r < rows; r++)
        {
            for (var col = 0; col < columns; col++)
            {
                // The same clamp as the node sampling keeps the edges of the last cell on the
                // sampled nodes.
                double x0 = minX + col * step, x1 = Math.Min(x0 + step, maxX);
                double y0 = minY + r * step, y1 = Math.Min(y0 + step, maxY);
                // The corners are named by offset: d00 is lower-left, d10 lower-right, d11
                // upper-right and d01 upper-left.
                double d00 = dz[r, col], d10 = dz[r, col + 1], d11 = dz[r + 1, col + 1], d01 = dz[r + 1, col];
                // Each cell is split along its (x0,y0)–(x1,y1) diagonal. Each half is integrated
                // only if its own three corners are defined, so a cell with one NaN corner can
                // still contribute half.
                if (!double.IsNaN(d00) && !double.IsNaN(d10) && !double.IsNaN(d11))
                    acc.Add(x0, y0, d00, x1, y0, d10, x1, y1, d11);
                if (!double.IsNaN(d00) && !double.IsNaN(d11) && !double.IsNaN(d01))
                    acc.Add(x0, y0, d00, x1, y1, d11, x0, y1, d01);
            }
        }
        if (holes > 0)
            result.Notes.Add($"{holes} 个格点不在两期曲面共同范围内（已跳过）");
        return Finish(result, options);
    }

    /// <summary>
    /// Counts and plan positions are compared by index, then triangle index triples in list order;
    /// Z is ignored. The same mesh listed in another order, or with rotated indices, returns false
    /// and goes to the grid.
    /// </summary>
    private static bool SameTriangulation(TinSurface a, TinSurface b)
    {
        if (a.Vertices.Count != b.Vertices.Count || a.Triangles.Count != b.Triangles.Count) return false;
        for (var i = 0; i < a.Vertices.Count; i++)
        {
            if (Math.Abs(a.Vertices[i].X - b.Vertices[i].X) > 1e-6 || Math.Abs(a.Vertices[i].Y - b.Vertices[i].Y) > 1e-6) return false;
        }
        for (var i = 0; i < a.Triangles.Count; i++)
        {
            var p = a.Triangles[i]; var q = b.Triangles[i];
            if (p.A != q.A || p.B != q.B || p.C != q.C) return false;
        }
        return true;
    }

    private static SurfaceVolumeResult Finish(SurfaceVolumeResult result, SurfaceVolumeOptions options)
    {
        // Factors within 1e-12 of 1 are skipped, so no note is added. Only the volumes are scaled;
        // the areas are not.
        if (Math.Abs(options.CutFactor - 1.0) > 1e-12 || Math.Abs(options.FillFactor - 1.0) > 1e-12)
        {
            result.Notes.Add($"已乘系数：挖方 ×{options.CutFactor:0.###}，填方 ×{options.FillFactor:0.###}");
            result.Cut *= options.CutFactor;
            result.Fill *= options.FillFactor;
        }
        return result;
    }

    /// <summary>逐三角形棱柱积分：高差 d 在三角形内线性，变号处沿零线切开。</summary>
    private sealed class Accumulator
    {
        /// <summary>
        /// The accumulator adds into the result it was given, so several Add calls build one total.
        /// </summary>
        private readonly SurfaceVolumeResult _result;

        public Accumulator(SurfaceVolumeResult result) => _result = result;

        public void Add(double x1, double y1, double d1, double x2, double y2, double d2, double x3, double y3, double d3)
        {
            // Plan area is half the absolute cross product. For example, (0,0), (2,0), (0,2) gives
            // |2·2 − 0|/2 = 2.
            var area = Math.Abs((x2 - x1) * (y3 - y1) - (x3 - x1) * (y2 - y1)) / 2.0;
            // A degenerate triangle adds nothing at all, not even to Area.
            if (area < 1e-12) return;
            _result.Area += area;
            // Signed prism volume of the whole triangle; the split below only apportions it.
            var total = area * (d1 + d2 + d3) / 3.0;
            var positives = (d1 > 0 ? 1 : 0) + (d2 > 0 ? 1 : 0) + (d3 > 0 ? 1 : 0);
            var negatives = (d1 < 0 ? 1 : 0) + (d2 < 0 ? 1 : 0) + (d3 < 0 ? 1 : 0);
            // Every vertex is at or above the reference, so the whole prism is fill. FillArea
            // grows only if some vertex is strictly above.
            if (negatives == 0)
            {
                _result.Fill += total;
                if (positives > 0) _result.FillArea += area;
                return;
            }
            // Here every vertex is at or below the reference and at least one is below, so -total
            // is the positive cut.
            if (positives == 0)
            {
                _result.Cut += -total;
                _result.CutArea += area;
                return;
            }
            // One vertex is alone on its side (with one positive, one negative and one zero
            // vertex the positive one is taken): the small triangle cut off at that vertex has
            // area A·d²/((d−dj)(d−dk)) and volume area·d/3; the rest of the triangle is the other
            // side.
            double lx, ly, ld, px, py, pd, qx, qy, qd;
            // The lone vertex is negative only in the two-positives, one-negative case. Every
            // other mixed case, including positive, negative and zero, takes the positive vertex.
            var loneIsPositive = !(negatives == 1 && positives == 2);
            // The other two vertices keep cyclic order after the lone one. This order only affects
            // which end of the zero line comes first.
            if (loneIsPositive ? d1 > 0 : d1 < 0) { lx = x1; ly = y1; ld = d1; px = x2; py = y2; pd = d2; qx = x3; qy = y3; qd = d3; }
            else if (loneIsPositive ? d2 > 0 : d2 < 0) { lx = x2; ly = y2; ld = d2; px = x3; py = y3; pd = d3; qx = x1; qy = y1; qd = d1; }
            else { lx = x3; ly = y3; ld = d3; px = x1; py = y1; pd = d1; qx = x2; qy = y2; qd = d2; }
            // Worked example: d = (2, −1, −1) and area 3 give loneArea = 3·4/(3·3) = 4/3 and
            // loneVolume = 4/3 · 2/3 = 8/9. Since total = 0, restVolume = −8/9, and 8/9 goes to
            // cut.
            var loneArea = area * ld * ld / ((ld - pd) * (ld - qd));
            var loneVolume = loneArea * ld / 3.0;
            // Both total and the lone piece are exact signed integrals, so the difference is
            // exactly the opposite side's volume.
            var restVolume = total - loneVolume;
            if (loneIsPositive)
            {
                _result.Fill += loneVolume; _result.FillArea += loneArea;
                // When the lone vertex is positive, restVolume is negative, and negating it gives
                // the positive cut.
                _result.Cut += -restVolume; _result.CutArea += area - loneArea;
            }
            else
            {
                _result.Cut += -loneVolume; _result.CutArea += loneArea;
                _result.Fill += restVolume; _result.FillArea += area - loneArea;
            }
            // These are the fractions along the edges from the lone vertex where d reaches zero,
            // each in (0,1]; the example above gives 2/3. A zero vertex gives 1, so the zero line
            // ends exactly at that vertex.
            var tp = ld / (ld - pd);
            var tq = ld / (ld - qd);
            _result.ZeroLines.Add(new SurfaceZeroLine(lx + (px - lx) * tp, ly + (py - ly) * tp, lx + (qx - lx) * tq, ly + (qy - ly) * tq));
        }
    }
}
