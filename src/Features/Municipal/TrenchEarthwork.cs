/*
 * Pipe-trench earthwork by the average-end-area method. Sections are taken along the pipe's plan
 * centreline every SampleStep (plus its vertices and the manhole stretch ends): trench bottom =
 * pipe centre − D/2 − sand − foundation, bottom width = explicit > sand width > (sand ? D + 2 ×
 * bed widening : D + 2 × working space), area = (B + m·h)·h with m only once the depth passes the
 * slope start depth. Neighbouring sections give the volumes of cut, sand, foundation, pipe,
 * backfill and each backfill band. The stretch around each manhole is cut out of the trench and the
 * manhole pit is taken as a prismoid of its own; ground missing at a section leaves that interval
 * out and is noted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>管道沟槽土方（断面法）。</summary>
public static class TrenchEarthwork
{
    /// <summary>
    /// Returns a result carrying only a note, instead of throwing, when there is no ground source,
    /// fewer than two centreline points or a non-positive diameter; groundZ reports missing ground
    /// as NaN.
    /// </summary>
    public static TrenchResult Run(Func<double, double, double> groundZ, TrenchPipe pipe, TrenchRule rule, TrenchOptions options)
    {
        var result = new TrenchResult();
        // A null rule or null options fall back to defaults, so later code reads them without null
        // checks.
        rule ??= new TrenchRule();
        options ??= new TrenchOptions();
        if (groundZ == null) { result.Notes.Add("没有地面标高来源"); return result; }
        if (pipe == null || pipe.Path == null || pipe.Path.Count < 2) { result.Notes.Add("管道中心线不足 2 个点"); return result; }
        double d = pipe.OuterDiameter;
        // !(d > 0) also rejects a NaN diameter.
        if (!(d > 0)) { result.Notes.Add("管外径必须大于 0"); return result; }

        var path = pipe.Path;
        var cumulative = Cumulative(path);
        double total = cumulative[cumulative.Count - 1];
        if (total < 1e-6) { result.Notes.Add("管道中心线平面长度为 0"); return result; }
        // A step of 0.05 m or less, including zero or a negative value, falls back to 2 m, which
        // keeps the sampling loop finite.
        double step = options.SampleStep > 0.05 ? options.SampleStep : 2.0;

        // —— 井段：井边（含井位工作面）到井边从沟槽里剔除 ——
        var manholes = new List<(TrenchManhole Manhole, double Station, double From, double To)>();
        foreach (var manhole in pipe.Manholes ?? new List<TrenchManhole>())
        {
            if (manhole == null) continue;
            double distance = 0;
            // Each manhole takes the station of its nearest point on the plan centreline, even
            // when it lies off the pipe.
            double station = ProjectStation(pipe, manhole.X, manhole.Y, ref distance);
            // Half the cut-out is half the along size plus the working space; e.g. a 1.0 m manhole
            // with 0.3 m space removes 0.8 m on each side (1.6 m in all), clamped to the pipe
            // ends.
            double half = Math.Max(0, manhole.AlongSize) / 2 + Math.Max(0, rule.ManholeWorkingSpace);
            manholes.Add((manhole, station, Math.Max(0, station - half), Math.Min(total, station + half)));
        }
        // Sorting by station lets the segment loop below walk the manholes in order along the
        // pipe.
        manholes.Sort((a, b) => a.Station.CompareTo(b.Station));

        // —— 取样桩号 ——
        var stations = new List<double>();
        // Stations run every step from 0, and total is added separately so the last interval can
        // be shorter; e.g. 7 m with a 2 m step gives 0, 2, 4, 6, 7.
        for (double s = 0; s < total - 1e-9; s += step) stations.Add(s);
        stations.Add(total);
        // Vertex stations put sections on the bends, and cut-out ends make volumes stop exactly at
        // the manhole edges.
        stations.AddRange(cumulative);
        foreach (var m in manholes) { stations.Add(m.From); stations.Add(m.To); }
        stations = stations.Where(s => s >= -1e-9 && s <= total + 1e-9).Select(s => Math.Max(0, Math.Min(total, s))).OrderBy(s => s).ToList();
        var kept = new List<double>();
        // A station within 1e-6 of the previous kept station is dropped, so a vertex that falls on
        // a regular station yields one section.
        foreach (double s in stations) if (kept.Count == 0 || s - kept[kept.Count - 1] > 1e-6) kept.Add(s);

        // The test is strict, so a station exactly on a cut-out edge still gets a section.
        bool InManhole(double s) => manholes.Any(m => s > m.From + 1e-6 && s < m.To - 1e-6);

        // —— 分段（井与井之间）——
        var bounds = new List<(double From, double To, string FromCode, string ToCode)>();
        double segStart = 0;
        string segCode = "起点";
        foreach (var m in manholes)
        {
            // A stretch is added only when it has positive length, so touching or overlapping
            // cut-outs create no empty segment.
            if (m.From > segStart + 1e-6) bounds.Add((segStart, m.From, segCode, m.Manhole.Code));
            // Max keeps segStart from moving backwards when a cut-out ends before the previous one
            // does.
            segStart = Math.Max(segStart, m.To);
            segCode = m.Manhole.Code;
        }
        if (total > segStart + 1e-6) bounds.Add((segStart, total, segCode, "终点"));
        // Segments line up with bounds index by index, so a SegmentOf result indexes both lists.
        var segments = bounds.Select(b => new TrenchSegment { From = b.FromCode, To = b.ToCode }).ToList();
        int SegmentOf(double s)
        {
            // The first match wins, so a station on a shared boundary goes to the earlier segment.
            for (int i = 0; i < bounds.Count; i++) if (s >= bounds[i].From - 1e-9 && s <= bounds[i].To + 1e-9) return i;
            return -1;
        }

        // —— 断面 ——
        int missing = 0, aboveGround = 0, stretch = 0;
        TrenchSection previous = null;
        foreach (double s in kept)
        {
            // A station inside a cut-out produces no section and breaks continuity.
            if (InManhole(s)) { previous = null; stretch++; continue; }
            var section = Section(groundZ, pipe, rule, path, cumulative, s);
            // Missing ground also breaks continuity, so the intervals on both sides of that
            // station are not counted.
            if (section == null) { missing++; previous = null; stretch++; continue; }
            if (section.Depth <= 0) aboveGround++;
            // When the previous section sits on a cut-out start and this one on its end with no
            // station in between, neither is inside; the midpoint test catches that gap so it is
            // not summed as trench.
            if (previous != null && InManhole((previous.Station + s) / 2)) stretch++;
            section.Stretch = stretch;
            result.Sections.Add(section);
            result.MaxDepth = Math.Max(result.MaxDepth, section.Depth);
            int seg = SegmentOf(s);
            if (seg >= 0)
            {
                segments[seg].MinDepth = Math.Min(segments[seg].MinDepth, section.Depth);
                segments[seg].MaxDepth = Math.Max(segments[seg].MaxDepth, section.Depth);
            }

            // Average end area: each quantity is (A1 + A2) / 2 × distance; e.g. cut areas of 2.0
            // and 3.0 m² that are 2 m apart give 5.0 m³.
            if (previous != null && previous.Stretch == stretch)
            {
                double length = s - previous.Station;
                double cut = Average(previous.CutArea, section.CutArea) * length;
                double backfill = Average(previous.BackfillArea, section.BackfillArea) * length;
                result.TotalLength += length;
                result.Cut += cut;
                result.Sand += Average(previous.SandArea, section.SandArea) * length;
                result.Foundation += Average(previous.FoundationArea, section.FoundationArea) * length;
                result.Pipe += Average(previous.PipeArea, section.PipeArea) * length;
                result.Backfill += backfill;
                for (int i = 0; i < section.LayerAreas.Count; i++)
                {
                    // Index i relies on LayerAreas being built in the order of pipe.Layers; layers
                    // with the same name, ignoring case, add into one total.
                    var layer = pipe.Layers[i];
                    var totalLayer = result.Layers.FirstOrDefault(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase));
                    if (totalLayer == null)
                    {
                        totalLayer = new TrenchLayerTotal { Name = layer.Name, ItemCode = layer.ItemCode, Basis = layer.Basis };
                        result.Layers.Add(totalLayer);
                    }
                    totalLayer.Volume += Average(previous.LayerAreas[i], section.LayerAreas[i]) * length;
                }
                // The interval goes to the segment that holds its midpoint, so an interval ending
                // on a boundary is credited to the correct side.
                int mid = SegmentOf((previous.Station + s) / 2);
                if (mid >= 0)
                {
                    segments[mid].Length += length;
                    segments[mid].Cut += cut;
                    segments[mid].Backfill += backfill;
                }
            }
            previous = section;
        }
        // Segments that summed no length, e.g. where all ground was missing, are left out.
        result.Segments.AddRange(segments.Where(seg => seg.Length > 1e-9));

        // —— 井身：基坑棱台 ——
        foreach (var m in manholes)
        {
            // Pit depth uses the ground at the manhole itself; the bottom is BottomZ when set,
            // otherwise the trench bottom at the manhole station.
            double ground = groundZ(m.Manhole.X, m.Manhole.Y);
            if (double.IsNaN(ground)) { result.Notes.Add($"井 {m.Manhole.Code} 处没有地面标高，井身未计"); continue; }
            var (_, _, centre) = PointAt(path, cumulative, m.Station);
            double bottom = m.Manhole.BottomZ ?? centre - d / 2 - Math.Max(0, pipe.SandThickness) - Math.Max(0, pipe.FoundationThickness);
            double h = ground - bottom;
            // A pit whose bottom is at or above ground adds nothing.
            if (h <= 0) continue;
            double a = Math.Max(0, m.Manhole.AlongSize) + 2 * Math.Max(0, rule.ManholeWorkingSpace);
            double b = Math.Max(0, m.Manhole.AcrossSize) + 2 * Math.Max(0, rule.ManholeWorkingSpace);
            double k = rule.SlopeRatio > 0 && h > rule.SlopeStartDepth ? rule.SlopeRatio : 0;
            // Prismoid V = h/6 × (bottom + 4 × middle + top), with the plan widening k·h per side
            // at the top; e.g. a = b = 1.6, h = 2, k = 0.33 gives 2/6 × (2.56 + 4 × 5.1076 +
            // 8.5264) ≈ 10.51 m³.
            double volume = h / 6 * (a * b + 4 * (a + k * h) * (b + k * h) + (a + 2 * k * h) * (b + 2 * k * h));
            result.ManholeCut += volume;
        }
        // Pit volume goes into Cut but not Backfill, so all of it ends up in Surplus.
        result.Cut += result.ManholeCut;
        result.Surplus = result.Cut - result.Backfill;

        if (missing > 0) result.Notes.Add($"{missing} 个断面处没有地面标高（地形没覆盖到），这些区间未计");
        if (aboveGround > 0) result.Notes.Add($"{aboveGround} 个断面槽底高于地面（管道埋深不够或标高基准选错），按不挖计");
        if (result.Sections.Count == 0 && missing > 0) result.Notes.Add("全线都没有地面标高");
        return result;
    }

    /// <summary>里程 s 处的断面；该处没有地面标高时返回 null。</summary>
    private static TrenchSection Section(Func<double, double, double> groundZ, TrenchPipe pipe, TrenchRule rule,
        List<(double X, double Y, double Z)> path, List<double> cumulative, double s)
    {
        var (x, y, centre) = PointAt(path, cumulative, s);
        double ground = groundZ(x, y);
        // NaN ground returns null, and Run counts that station as missing.
        if (double.IsNaN(ground)) return null;

        double d = pipe.OuterDiameter;
        double sand = Math.Max(0, pipe.SandThickness);
        double foundation = Math.Max(0, pipe.FoundationThickness);
        // Sand width is non-zero only when there is sand; an explicit width wins, otherwise it is
        // the diameter plus the widening on each side.
        double sandWidth = sand > 0 ? (pipe.SandWidth > 0 ? pipe.SandWidth : d + 2 * rule.SandWidthExtra) : 0;
        // E.g. D = 0.3 with no sand and no explicit widths gives 0.3 + 2 × 0.3 = 0.9 m at the
        // default working space.
        double width = pipe.BottomWidth > 0 ? pipe.BottomWidth
            : pipe.SandWidth > 0 ? pipe.SandWidth
            : sand > 0 ? d + 2 * rule.SandWidthExtra
            : d + 2 * rule.WorkingSpace;
        double bottom = centre - d / 2 - sand - foundation;
        // Depth is clamped at zero, so a bottom above ground gives zero cut area rather than a
        // negative one.
        double depth = Math.Max(0, ground - bottom);
        double k = rule.SlopeRatio > 0 && depth > rule.SlopeStartDepth ? rule.SlopeRatio : 0;
        // A coexist factor of zero or less is treated as 1.
        double factor = rule.CoexistFactor > 0 ? rule.CoexistFactor : 1.0;
        double pipeArea = Math.PI * d * d / 4;

        var section = new TrenchSection
        {
            Station = s, X = x, Y = y, GroundZ = ground, BottomZ = bottom, Depth = depth,
            BottomWidth = width, TopWidth = width + 2 * k * depth,
            CutArea = (width + k * depth) * depth * factor,
            SandArea = sandWidth * sand,
            FoundationArea = width * foundation,
            PipeArea = pipeArea,
        };
        // The full pipe circle is deducted only when D reaches DeductPipeDiameter, and backfill
        // area never drops below zero.
        double deduct = d >= rule.DeductPipeDiameter ? pipeArea : 0;
        section.BackfillArea = Math.Max(0, section.CutArea - section.SandArea - section.FoundationArea - deduct);

        // 分层回填：自管顶往上按层厚叠加，包管层从管底起算并扣管，最后一层到地面
        double Width(double z) => width + 2 * k * (z - bottom);
        double level = centre + d / 2;
        bool pipeTaken = false;
        var layers = pipe.Layers ?? new List<TrenchLayer>();
        for (int i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            double from = level;
            // Only the first pipe-surrounding layer starts at the pipe invert; later layers stack
            // from the running level.
            if (layer.SurroundsPipe && !pipeTaken) { from = centre - d / 2; pipeTaken = true; }
            // The last layer, and any layer with zero thickness, runs up to the ground.
            double to = i == layers.Count - 1 || layer.Thickness <= 0 ? ground : level + layer.Thickness;
            // Both ends are clamped between the bottom and the ground, so a layer above ground
            // gets zero area and to never falls below from.
            from = Math.Max(bottom, Math.Min(ground, from));
            to = Math.Max(from, Math.Min(ground, to));
            // Trapezoid area is mean width × height; e.g. width 0.9 with k = 0 over a 0.5 m band
            // gives 0.45 m² before the factor.
            double area = (Width(from) + Width(to)) / 2 * (to - from) * factor;
            if (layer.SurroundsPipe && d >= rule.DeductPipeDiameter)
                area = Math.Max(0, area - (CircleBelow(d / 2, to - centre) - CircleBelow(d / 2, from - centre)));
            section.LayerAreas.Add(area);
            // level only rises, so the next layer starts at the top of this one or at the pipe
            // crown, whichever is higher.
            level = Math.Max(level, to);
        }

        // 两腰点（m）：左 = 前进方向左侧
        var (nx, ny) = LeftNormal(path, cumulative, s);
        // Where the terrain has no value at a slope top, the ground at the centreline is used
        // instead.
        double Ground(double px, double py) { double z = groundZ(px, py); return double.IsNaN(z) ? ground : z; }
        // Left points lie along the left normal at half the bottom or top width, and right points
        // lie the same distance the other way.
        double hb = width / 2, ht = section.TopWidth / 2;
        section.LeftBottom = (x + nx * hb, y + ny * hb, bottom);
        section.RightBottom = (x - nx * hb, y - ny * hb, bottom);
        section.LeftTop = (x + nx * ht, y + ny * ht, Ground(x + nx * ht, y + ny * ht));
        section.RightTop = (x - nx * ht, y - ny * ht, Ground(x - nx * ht, y - ny * ht));
        return section;
    }

    /// <summary>
    /// 分层回填写法「层名:厚」（用 ; ， 或换行分隔，可再跟 :清单编码），末层 0 厚表示到地面；最底一层包管。
    /// </summary>
    public static List<TrenchLayer> ParseLayers(string spec)
    {
        var layers = new List<TrenchLayer>();
        if (string.IsNullOrWhiteSpace(spec)) return layers;
        // Entries split on ASCII and full-width semicolons and commas and on line breaks, then on
        // ASCII or full-width colons; e.g. "sand:0.3:X;soil:0" gives a 0.3 m pipe-surrounding
        // layer coded X and a layer up to the ground.
        foreach (var entry in spec.Split(new[] { ';', '；', ',', '，', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(new[] { ':', '：' });
            string name = parts[0].Trim();
            if (name.Length == 0) continue;
            double thickness = 0;
            // An unparsable thickness stays 0 because TryParse sets it to 0 on failure, and a
            // negative one is clamped to 0.
            if (parts.Length > 1) double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out thickness);
            layers.Add(new TrenchLayer
            {
                Name = name,
                Thickness = Math.Max(0, thickness),
                ItemCode = parts.Length > 2 && parts[2].Trim().Length > 0 ? parts[2].Trim() : null,
                SurroundsPipe = layers.Count == 0,
                Basis = "从管顶往上按层厚叠加",
            });
        }
        return layers;
    }

    /// <summary>点在管线平面投影上的里程；<paramref name="distance"/> 给点到管线的平面距离。</summary>
    public static double ProjectStation(TrenchPipe pipe, double x, double y, ref double distance)
    {
        // distance stays at MaxValue and the station at 0 when the path has fewer than two points.
        distance = double.MaxValue;
        if (pipe?.Path == null || pipe.Path.Count < 2) return 0;
        var path = pipe.Path;
        double best = 0, run = 0;
        for (int i = 1; i < path.Count; i++)
        {
            double ax = path[i - 1].X, ay = path[i - 1].Y;
            double dx = path[i].X - ax, dy = path[i].Y - ay;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // t is the projection onto the segment, clamped to the segment; a zero-length segment
            // projects to its start point.
            double t = len < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / (len * len)));
            double px = ax + dx * t, py = ay + dy * t;
            double dist = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
            // Strict less-than keeps the earlier span on a tie, e.g. for a point level with a
            // shared vertex.
            if (dist < distance) { distance = dist; best = run + t * len; }
            run += len;
        }
        return best;
    }

    /// <summary>三维沟槽面（左坡、槽底、右坡），按连续沟槽段把相邻断面连成三角形（m）。</summary>
    public static List<(double, double, double)[]> BuildSurfaceTriangles(TrenchResult result)
    {
        var triangles = new List<(double, double, double)[]>();
        if (result == null) return triangles;
        // Each quad a-b-c-e is split along its a–c diagonal into two triangles.
        void Quad((double, double, double) a, (double, double, double) b, (double, double, double) c, (double, double, double) e)
        {
            triangles.Add(new[] { a, b, c });
            triangles.Add(new[] { a, c, e });
        }
        for (int i = 1; i < result.Sections.Count; i++)
        {
            var p = result.Sections[i - 1];
            var q = result.Sections[i];
            // Pairs across a stretch break or with a zero-depth section are skipped, so cut-outs
            // and gaps stay open.
            if (p.Stretch != q.Stretch || p.Depth <= 0 || q.Depth <= 0) continue;
            // Three strips per interval: left slope, floor, right slope.
            Quad(p.LeftTop, p.LeftBottom, q.LeftBottom, q.LeftTop);
            Quad(p.LeftBottom, p.RightBottom, q.RightBottom, q.LeftBottom);
            Quad(p.RightBottom, p.RightTop, q.RightTop, q.RightBottom);
        }
        return triangles;
    }

    private static List<double> Cumulative(List<(double X, double Y, double Z)> path)
    {
        // cumulative[i] is the plan length up to vertex i; Z is ignored, so stations are
        // horizontal distances.
        var cumulative = new List<double> { 0 };
        for (int i = 1; i < path.Count; i++)
        {
            double dx = path[i].X - path[i - 1].X, dy = path[i].Y - path[i - 1].Y;
            cumulative.Add(cumulative[i - 1] + Math.Sqrt(dx * dx + dy * dy));
        }
        return cumulative;
    }

    private static int SpanOf(List<double> cumulative, double s)
    {
        // Returns the first non-zero-length span that ends at or after s, which skips duplicate
        // vertices; past the end it falls back to the last span.
        for (int i = 1; i < cumulative.Count; i++) if (s <= cumulative[i] + 1e-9 && cumulative[i] - cumulative[i - 1] > 1e-12) return i;
        return cumulative.Count - 1;
    }

    /// <summary>里程处的平面位置与管中心标高（顶点间线性内插）。</summary>
    private static (double X, double Y, double Z) PointAt(List<(double X, double Y, double Z)> path, List<double> cumulative, double s)
    {
        int i = SpanOf(cumulative, s);
        double len = cumulative[i] - cumulative[i - 1];
        // t is clamped, so a station slightly outside the span still interpolates within it.
        double t = len < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (s - cumulative[i - 1]) / len));
        var a = path[i - 1];
        var b = path[i];
        return (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    }

    private static (double X, double Y) LeftNormal(List<(double X, double Y, double Z)> path, List<double> cumulative, double s)
    {
        int i = SpanOf(cumulative, s);
        double dx = path[i].X - path[i - 1].X, dy = path[i].Y - path[i - 1].Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // The direction is turned 90° counter-clockwise; a degenerate span returns (0, 1).
        return len < 1e-12 ? (0, 1) : (-dy / len, dx / len);
    }

    /// <summary>半径 r 的圆在距圆心高 y 以下的面积。</summary>
    private static double CircleBelow(double r, double y)
    {
        // r²(t√(1−t²) + asin t + π/2) with t = y/r gives 0 at t = −1, half the circle at t = 0 and
        // πr² at t = 1.
        if (r <= 0) return 0;
        double t = Math.Max(-1, Math.Min(1, y / r));
        return r * r * (t * Math.Sqrt(1 - t * t) + Math.Asin(t) + Math.PI / 2);
    }

    private static double Average(double a, double b) => (a + b) / 2;
}
