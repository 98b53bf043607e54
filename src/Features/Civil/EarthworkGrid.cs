/*
 * Estimates earthwork cut and fill volumes with a square grid laid over a boundary polygon, where
 * the height at a point is the first elevation field minus the second. Compute walks every grid
 * cell and tests it against the boundary. A cell lying wholly inside goes to closed-form prism
 * formulas, chosen by the sign pattern of its four corner heights. A cell the boundary cuts
 * through is clipped to the boundary and ear-triangulated, and its triangles are integrated one by
 * one. Each cell adds to the running totals and contributes zero-height crossing points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Civil;

public class EarthworkGrid
{
    /// <summary>
    /// Holds the caller's list itself rather than a copy, so changes made to that list after
    /// construction show up in later Compute calls.
    /// </summary>
    private readonly List<Point2D> _boundary;
    private readonly double _gridWidth;
    /// <summary>
    /// Each field is called with a corner's (x, y) and returns an elevation; a NaN result marks
    /// that corner as having no elevation.
    /// </summary>
    private readonly ElevationField _z1;
    private readonly ElevationField _z2;

    /// <summary>
    /// Shared tolerance: heights within ±Eps count as zero, the clipping half-planes are widened by
    /// it, and smaller clipped areas or triangles are dropped.
    /// </summary>
    private const double Eps = 1e-9;

    public EarthworkGrid(
        List<Point2D> boundary,
        double gridWidth,
        ElevationField phase1Z,
        ElevationField phase2Z)
    {
        // A boundary needs three vertices to enclose any area, and a non-positive width would give
        // no cells or an infinite count of them.
        if (boundary == null || boundary.Count < 3)
            throw new ArgumentException("边界多边形至少需要 3 个顶点");
        if (gridWidth <= 0.0)
            throw new ArgumentException("方格宽度必须为正数");
        _boundary = boundary;
        _gridWidth = gridWidth;
        _z1 = phase1Z ?? throw new ArgumentNullException(nameof(phase1Z));
        _z2 = phase2Z ?? throw new ArgumentNullException(nameof(phase2Z));
    }

    public EarthworkResult Compute()
    {
        // One result object collects every cell and all totals for this call; calling Compute
        // again builds a fresh one.
        EarthworkResult result = new EarthworkResult { GridWidth = _gridWidth };

        // The boundary's bounding box anchors the grid, so cell (0, 0) starts at its lower-left
        // corner.
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (Point2D point in _boundary)
        {
            if (point.X < minX) minX = point.X;
            if (point.X > maxX) maxX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.Y > maxY) maxY = point.Y;
        }

        // Rounding up covers the whole box. A width of 25 with cells of 10 gives 3 columns, and
        // the last one reaches 30. A box of zero width gives no columns and no cells.
        int columns = (int)Math.Ceiling((maxX - minX) / _gridWidth);
        int rows = (int)Math.Ceiling((maxY - minY) / _gridWidth);
        result.Columns = columns;
        result.Rows = rows;

        // Cells run column by column. Shared corners are sampled again for each cell that uses
        // them.
        for (int i = 0; i < columns; i++)
        {
            for (int j = 0; j < rows; j++)
            {
                double x0 = minX + i * _gridWidth;
                double y0 = minY + j * _gridWidth;
                double x1 = x0 + _gridWidth;
                double y1 = y0 + _gridWidth;

                Point2D[] corners =
                {
                    new Point2D(x0, y0),
                    new Point2D(x1, y0),
                    new Point2D(x1, y1),
                    new Point2D(x0, y1)
                };

                // Corner order is (x0,y0), (x1,y0), (x1,y1), (x0,y1), counter-clockwise. Every
                // later formula indexes heights in this order.
                double[] z1s = corners.Select(corner => _z1(corner.X, corner.Y)).ToArray();
                double[] z2s = corners.Select(corner => _z2(corner.X, corner.Y)).ToArray();
                bool extrapolated = z1s.Any(double.IsNaN) || z2s.Any(double.IsNaN);

                // A positive height (first surface above the second) is booked as cut, and a
                // negative one as fill.
                double[] heights = new double[4];
                for (int k = 0; k < 4; k++)
                    heights[k] = z1s[k] - z2s[k];

                // A cell counts as full only when all four corners test inside the boundary (a corner
                // on it counts as inside) and no notch of the boundary cuts into it between them;
                // every other cell goes through clipping.
                bool allInside = corners.All(corner => TinSurface.PointInPolygon(corner.X, corner.Y, _boundary, 1e-6)) &&
                    PolygonArea(ClipBoundaryByCell(_boundary, x0, y0, x1, y1)) >= (1.0 - 1e-6) * _gridWidth * _gridWidth;

                // The averages come from the four corners alone, so one NaN corner makes the
                // matching average NaN.
                EarthworkCell cell = new EarthworkCell
                {
                    I = i,
                    J = j,
                    CenterX = (x0 + x1) / 2.0,
                    CenterY = (y0 + y1) / 2.0,
                    Z1Avg = z1s.Average(),
                    Z2Avg = z2s.Average(),
                    ConstructionAvg = heights.Average(),
                    Extrapolated = extrapolated
                };

                // Full cells take the exact area w² and the prism formulas; their zero crossings
                // come from the four square edges.
                if (allInside)
                {
                    cell.Area = _gridWidth * _gridWidth;
                    cell.IsPartial = false;
                    ComputeFullCell(cell, heights);
                    result.FullCellCount++;
                    result.Cells.Add(cell);
                    result.TotalCut += cell.Cut;
                    result.TotalFill += cell.Fill;
                    result.TotalArea += cell.Area;
                    CollectZeroLines(result, corners, heights);
                }
                else
                {
                    // Touching edges count as intersecting, because the test uses strict
                    // inequalities.
                    bool cellBBoxIn = BBoxIntersect(x0, y0, x1, y1, minX, minY, maxX, maxY);
                    if (!cellBBoxIn)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    List<Point2D> clipped = ClipBoundaryByCell(_boundary, x0, y0, x1, y1);
                    double clippedArea = PolygonArea(clipped);
                    // A sliver below Eps, or a clip that collapses to a line, is counted as
                    // skipped and adds nothing.
                    if (clippedArea < Eps || clipped.Count < 3)
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    cell.Area = clippedArea;
                    cell.IsPartial = true;
                    // The clipped polygon, not the full square, carries the volume, and Area holds
                    // its true area.
                    ComputePartialCell(cell, clipped, x0, y0, x1, y1, heights, corners);
                    result.PartialCellCount++;
                    result.Cells.Add(cell);
                    result.TotalCut += cell.Cut;
                    result.TotalFill += cell.Fill;
                    result.TotalArea += cell.Area;
                    CollectZeroLinesPartial(result, clipped, corners, heights);
                }
            }
        }

        // A positive net value means more cut than fill.
        result.NetVolume = result.TotalCut - result.TotalFill;
        return result;
    }

    /// <summary>
    /// Picks a formula by how many corners are clearly positive or negative. All zero adds nothing.
    /// All one sign uses the four-corner average. A lone corner uses the pyramid split, and two
    /// adjacent pairs use the two-two split. Every other pattern falls back to two triangles.
    /// </summary>
    private void ComputeFullCell(EarthworkCell cell, double[] heights)
    {
        double area = _gridWidth * _gridWidth;
        int[] sign = new int[4];
        int posCount = 0, negCount = 0;
        for (int i = 0; i < 4; i++)
        {
            // A NaN height fails both comparisons, so it is classed as zero here.
            if (heights[i] > Eps) { sign[i] = 1; posCount++; }
            else if (heights[i] < -Eps) { sign[i] = -1; negCount++; }
            else sign[i] = 0;
        }

        double[] H = heights.Select(Math.Abs).ToArray();
        if (posCount == 0 && negCount == 0)
        {
            cell.Cut = cell.Fill = 0.0;
            return;
        }
        // With w = 10 and heights 1, 2, 3, 4, this gives 100/4 · 10 = 250 of cut.
        if (posCount == 4 || negCount == 4)
        {
            double vol = area / 4.0 * (H[0] + H[1] + H[2] + H[3]);
            if (posCount == 4) cell.Cut = vol;
            else cell.Fill = vol;
            return;
        }
        // A corner without elevation (NaN) sends the cell to the triangle path, which leaves out
        // the triangles it touches; the formulas below would turn the totals into NaN.
        if ((posCount == 1 || negCount == 1) && !heights.Any(double.IsNaN))
        {
            // The lone corner is the one that carries the sign only one corner has.
            int loneIdx = Array.FindIndex(sign, s => s == (posCount == 1 ? 1 : -1));
            // If no corner carries that sign, this falls back to the first non-zero corner.
            if (loneIdx < 0) loneIdx = Array.FindIndex(sign, s => s != 0);
            // After rotation the lone corner sits at index 3, its two neighbours at 0 and 2, and
            // the opposite corner at 1.
            double[] rotHeights = RotateLoneToEnd(heights, loneIdx);
            double[] H2 = rotHeights.Select(Math.Abs).ToArray();
            // v1 is the volume of the pyramid over the lone corner, whose base ends where its two
            // edges reach zero height.
            double v1 = area * Math.Pow(H2[3], 3) / (6.0 * (H2[0] + H2[3]) * (H2[2] + H2[3]));
            // For w = 10 and rotated heights 1, 1, 1, −1: v1 = 100/24 ≈ 4.17 and v2 = 100/6 · 4 +
            // 4.17 ≈ 70.83, so 70.83 goes to cut and 4.17 to fill.
            double v2 = area / 6.0 * (2.0 * H2[0] + H2[1] + 2.0 * H2[2] - H2[3]) + v1;
            // The other corners are of the lone corner's opposite sign or zero.
            int majoritySign = -Math.Sign(rotHeights[3]);
            int loneSign = Math.Sign(rotHeights[3]);
            if (majoritySign > 0) cell.Cut += v2; else if (majoritySign < 0) cell.Fill += v2;
            if (loneSign > 0) cell.Cut += v1; else if (loneSign < 0) cell.Fill += v1;
            return;
        }

        // A non-null order exists only when two adjacent corners are positive and the other two
        // are negative, with no zeros.
        int[] twoTwoOrder = BuildTwoTwoOrder(sign);
        if (twoTwoOrder == null)
        {
            // Diagonal sign patterns, and patterns with zero corners, end up here.
            TriangulateAndAccumulate(cell, new List<Point2D> { PlaceholderPoint(heights) }, heights);
            return;
        }

        // In this order, corners 0–1 share one sign and 2–3 the other, and 3 neighbours 0. So the
        // pairs (0,3) and (1,2) are the two edges the zero line crosses.
        double[] h2 = twoTwoOrder.Select(index => H[index]).ToArray();
        double[] signedHeights = twoTwoOrder.Select(index => heights[index]).ToArray();
        // With w = 10 and ordered heights 2, 2, −2, −2: partA = 25 · (4/4 + 4/4) = 50, and partB =
        // 50 in the same way.
        double partA = area / 4.0 * (h2[0] * h2[0] / (h2[0] + h2[3]) + h2[1] * h2[1] / (h2[1] + h2[2]));
        double partB = area / 4.0 * (h2[2] * h2[2] / (h2[1] + h2[2]) + h2[3] * h2[3] / (h2[0] + h2[3]));
        int sign0 = Math.Sign(signedHeights[0]);
        int sign2 = Math.Sign(signedHeights[2]);
        if (sign0 > 0) cell.Cut += partA;
        else if (sign0 < 0) cell.Fill += partA;
        if (sign2 > 0) cell.Cut += partB;
        else if (sign2 < 0) cell.Fill += partB;
    }

    /// <summary>
    /// Returns a rotation of the corner indices 0–3, or null when the two-two formula does not
    /// apply.
    /// </summary>
    private int[] BuildTwoTwoOrder(int[] sign)
    {
        int[] positives = Enumerable.Range(0, 4).Where(k => sign[k] > 0).ToArray();
        if (positives.Length != 2) return null;
        int p1 = positives[0];
        int p2 = positives[1];
        // A difference of 3 is the wrap-around pair (0, 3), which also shares an edge; pairs (0,
        // 2) and (1, 3) are diagonals.
        bool isAdjacent = Math.Abs(p1 - p2) == 1 || Math.Abs(p1 - p2) == 3;
        if (!isAdjacent) return null;

        int[][] rotations = new[]
        {
            new[] { 0, 1, 2, 3 },
            new[] { 1, 2, 3, 0 },
            new[] { 2, 3, 0, 1 },
            new[] { 3, 0, 1, 2 }
        };
        // Only a rotation with both leading corners on one side and both trailing corners on the
        // other is accepted.
        foreach (int[] order in rotations)
        {
            if (sign[order[0]] != 0 && sign[order[1]] != 0 && sign[order[0]] == sign[order[1]] &&
                sign[order[2]] != 0 && sign[order[3]] != 0 && sign[order[2]] == sign[order[3]] &&
                sign[order[0]] != sign[order[2]])
                return order;
        }
        return null;
    }

    /// <summary>
    /// Walks counter-clockwise starting after the lone corner and puts it last. For lone = 1 the
    /// output is heights[2], heights[3], heights[0], heights[1].
    /// </summary>
    private double[] RotateLoneToEnd(double[] heights, int lone)
    {
        double[] result = new double[4];
        int w = 0;
        for (int k = 0; k < 4; k++)
        {
            int idx = (lone + 1 + k) % 4;
            if (k == 3) idx = lone;
            result[w++] = heights[idx];
        }
        return result;
    }

    private Point2D PlaceholderPoint(double[] heights)
    {
        return new Point2D(0.0, 0.0);
    }

    /// <summary>
    /// Gives each clipped vertex a height, ear-triangulates the polygon, and adds each triangle's
    /// cut and fill to the cell.
    /// </summary>
    private void ComputePartialCell(
        EarthworkCell cell,
        List<Point2D> clipped,
        double x0, double y0, double x1, double y1,
        double[] heights,
        Point2D[] corners)
    {
        // Heights come only from the four corner values, so no more elevation samples are taken
        // for the clipped shape.
        double[] vertexHeights = clipped.Select(point => HeightAtClippedVertex(point, x0, y0, x1, y1, heights, corners)).ToArray();
        // The triangles are index triples into clipped, so they line up with vertexHeights.
        var triangles = EarTriangulate(clipped);
        foreach ((int a, int b, int c) in triangles)
        {
            double ha = vertexHeights[a];
            double hb = vertexHeights[b];
            double hc = vertexHeights[c];
            double triArea = TriangleArea(clipped[a], clipped[b], clipped[c]);
            // Near-degenerate triangles from collinear clipped vertices add nothing.
            if (triArea < Eps) continue;
            AccumulateTriangle(cell, ha, hb, hc, triArea);
        }
    }

    /// <summary>
    /// A vertex on the cell edge takes a height interpolated along that edge. Each edge runs in the
    /// counter-clockwise corner order, so the top and left edges measure from x1 and y1.
    /// </summary>
    private double HeightAtClippedVertex(Point2D point, double x0, double y0, double x1, double y1, double[] heights, Point2D[] corners)
    {
        for (int c = 0; c < 4; c++)
        {
            if (Math.Abs(point.X - corners[c].X) < 1e-6 && Math.Abs(point.Y - corners[c].Y) < 1e-6)
                return heights[c];
        }
        // With w = 10, point (x0+4, y0), heights[0] = 2 and heights[1] = −3, the result is 2 − 5 ·
        // 0.4 = 0.
        if (Math.Abs(point.Y - y0) < 1e-6 && point.X >= x0 - 1e-6 && point.X <= x1 + 1e-6)
            return Lerp(heights[0], heights[1], (point.X - x0) / (_gridWidth > 0.0 ? _gridWidth : 1.0));
        if (Math.Abs(point.X - x1) < 1e-6 && point.Y >= y0 - 1e-6 && point.Y <= y1 + 1e-6)
            return Lerp(heights[1], heights[2], (point.Y - y0) / (_gridWidth > 0.0 ? _gridWidth : 1.0));
        if (Math.Abs(point.Y - y1) < 1e-6 && point.X >= x0 - 1e-6 && point.X <= x1 + 1e-6)
            return Lerp(heights[2], heights[3], (x1 - point.X) / (_gridWidth > 0.0 ? _gridWidth : 1.0));
        if (Math.Abs(point.X - x0) < 1e-6 && point.Y >= y0 - 1e-6 && point.Y <= y1 + 1e-6)
            return Lerp(heights[3], heights[0], (y1 - point.Y) / (_gridWidth > 0.0 ? _gridWidth : 1.0));
        // A boundary vertex strictly inside the cell gets the plain average of the four corner
        // heights.
        return heights.Average();
    }

    /// <summary>
    /// Adds the volume of a triangular prism with base area and vertex heights ha, hb and hc to the
    /// cell, split into cut and fill where the signs differ.
    /// </summary>
    private void AccumulateTriangle(EarthworkCell cell, double ha, double hb, double hc, double area)
    {
        // A vertex without elevation (NaN, which flags the cell as extrapolated) leaves the
        // triangle out, so the rest of the grid is still computed.
        if (double.IsNaN(ha + hb + hc)) return;
        int sa = Math.Sign(ha);
        int sb = Math.Sign(hb);
        int sc = Math.Sign(hc);
        int posCount = (sa > 0 ? 1 : 0) + (sb > 0 ? 1 : 0) + (sc > 0 ? 1 : 0);
        int negCount = (sa < 0 ? 1 : 0) + (sb < 0 ? 1 : 0) + (sc < 0 ? 1 : 0);

        // With area 6 and heights 1, 2, 3, this gives 6/3 · 6 = 12 of cut.
        if (posCount == 3)
        {
            double vol = area / 3.0 * (Math.Abs(ha) + Math.Abs(hb) + Math.Abs(hc));
            cell.Cut += vol;
            return;
        }
        if (negCount == 3)
        {
            double vol = area / 3.0 * (Math.Abs(ha) + Math.Abs(hb) + Math.Abs(hc));
            cell.Fill += vol;
            return;
        }

        int loneIdx = -1;
        for (int i = 0; i < 3; i++)
        {
            int s1 = (i == 0 ? sa : (i == 1 ? sb : sc));
            int s2 = (i == 0 ? sb : (i == 1 ? sc : sa));
            int s3 = (i == 0 ? sc : (i == 1 ? sa : sb));
            // A lone vertex is non-zero and neither other vertex shares its sign, so a zero vertex
            // between cut and fill still splits the triangle. Only same-sign and zero heights fall
            // through to the signed-average branch.
            if (s1 != 0 && s1 != s2 && s1 != s3)
            {
                loneIdx = i;
                break;
            }
        }

        if (loneIdx < 0)
        {
            // 点或平面情形
            double signedVolume = area / 3.0 * (ha + hb + hc);
            if (signedVolume > 0) cell.Cut += signedVolume;
            else cell.Fill += -signedVolume;
            return;
        }

        // hL is the lone vertex, and hR and hT follow it in cyclic order.
        double hL = loneIdx == 0 ? ha : (loneIdx == 1 ? hb : hc);
        double hR = loneIdx == 0 ? hb : (loneIdx == 1 ? hc : ha);
        double hT = loneIdx == 0 ? hc : (loneIdx == 1 ? ha : hb);
        // The denominators cannot be zero, because the lone vertex is non-zero and each other one
        // is zero or of the opposite sign. t1 and t2 are the fractions along the lone vertex's two
        // edges where the height reaches zero.
        double t1 = hL / (hL - hR);
        double t2 = hL / (hL - hT);

        // The lone corner's sub-triangle is similar to the whole, so its area scales by t1·t2. For
        // hL = 1, hR = −1, hT = −3: t1 = 0.5, t2 = 0.25, giving area/8. The other part is the
        // whole triangle's signed volume less the lone corner's.
        double loneArea = area * t1 * t2;
        // Continuing the example in the comment above: loneVol = A/24, and the signed total A/3 ·
        // (−3) = −A, so otherVol = |−A − A/24| = 25A/24.
        double loneVol = loneArea / 3.0 * Math.Abs(hL);
        double otherVol = Math.Abs(area / 3.0 * (hL + hR + hT) - loneArea / 3.0 * hL);
        int signL = Math.Sign(hL);
        int signOther = -signL;
        if (signL > 0) cell.Cut += loneVol; else cell.Fill += loneVol;
        if (signOther > 0) cell.Cut += otherVol; else cell.Fill += otherVol;
    }

    /// <summary>
    /// For each square edge whose end heights clearly differ in sign, this interpolates where the
    /// height reaches zero.
    /// </summary>
    private void CollectZeroLines(EarthworkResult result, Point2D[] corners, double[] heights)
    {
        int[] a = { 0, 1, 2, 3 };
        int[] b = { 1, 2, 3, 0 };
        for (int i = 0; i < 4; i++)
        {
            double ha = heights[a[i]];
            double hb = heights[b[i]];
            // An edge with a near-zero end is not counted as a crossing.
            if (ha > Eps && hb < -Eps || ha < -Eps && hb > Eps)
            {
                // For ha = 2 and hb = −3, t = 0.4 of the way from pa to pb.
                double t = ha / (ha - hb);
                Point2D pa = corners[a[i]];
                Point2D pb = corners[b[i]];
                Point2D p = new Point2D(pa.X + t * (pb.X - pa.X), pa.Y + t * (pb.Y - pa.Y));
                // Both ends of the recorded segment are the same crossing point.
                result.ZeroLines.Add(new ZeroLineSegment { A = p, B = p });
            }
        }
    }

    /// <summary>
    /// Does the same as CollectZeroLines over the clipped polygon's edges, with vertex heights from
    /// HeightAtClippedVertex.
    /// </summary>
    private void CollectZeroLinesPartial(EarthworkResult result, List<Point2D> clipped, Point2D[] corners, double[] heights)
    {
        for (int i = 0; i < clipped.Count; i++)
        {
            Point2D pa = clipped[i];
            Point2D pb = clipped[(i + 1) % clipped.Count];
            // corners[0] and corners[2] are the cell's minimum and maximum corners, so they stand
            // in for x0, y0, x1 and y1.
            double ha = HeightAtClippedVertex(pa, corners[0].X, corners[0].Y, corners[2].X, corners[2].Y, heights, corners);
            double hb = HeightAtClippedVertex(pb, corners[0].X, corners[0].Y, corners[2].X, corners[2].Y, heights, corners);
            if (ha > Eps && hb < -Eps || ha < -Eps && hb > Eps)
            {
                double t = ha / (ha - hb);
                Point2D p = new Point2D(pa.X + t * (pb.X - pa.X), pa.Y + t * (pb.Y - pa.Y));
                result.ZeroLines.Add(new ZeroLineSegment { A = p, B = p });
            }
        }
    }

    /// <summary>
    /// Axis-aligned box overlap, closed on all sides.
    /// </summary>
    private static bool BBoxIntersect(double cx0, double cy0, double cx1, double cy1, double bx0, double by0, double bx1, double by1)
    {
        return !(cx1 < bx0 || cx0 > bx1 || cy1 < by0 || cy0 > by1);
    }

    /// <summary>
    /// Shoelace formula. The absolute value makes it independent of orientation, and fewer than
    /// three points give 0.
    /// </summary>
    private static double PolygonArea(List<Point2D> poly)
    {
        double area = 0.0;
        int j = poly.Count - 1;
        for (int i = 0; i < poly.Count; i++)
        {
            area += (poly[j].X + poly[i].X) * (poly[j].Y - poly[i].Y);
            j = i;
        }
        return Math.Abs(area) / 2.0;
    }

    /// <summary>
    /// Half the absolute cross product of two edge vectors.
    /// </summary>
    private static double TriangleArea(Point2D a, Point2D b, Point2D c)
    {
        return Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2.0;
    }

    /// <summary>
    /// The ratio is clamped to [0, 1], so points slightly past an edge end take that end's value.
    /// </summary>
    private static double Lerp(double a, double b, double ratio)
    {
        return a + (b - a) * Math.Max(0.0, Math.Min(1.0, ratio));
    }

    private static Point2D Lerp2(Point2D a, Point2D b, double ratio)
    {
        return new Point2D(a.X + (b.X - a.X) * ratio, a.Y + (b.Y - a.Y) * ratio);
    }

    // ========================================================================
    // 多边形与方格的 Sutherland-Hodgman 裁剪
    // ========================================================================
    private static List<Point2D> ClipBoundaryByCell(List<Point2D> subject, double x0, double y0, double x1, double y1)
    {
        // Clips in turn against the half-planes x ≥ x0, x ≤ x1, y ≥ y0 and y ≤ y1, each widened by
        // Eps. Each pass feeds the next one.
        List<Point2D> clipped = new List<Point2D>(subject);
        clipped = ClipHalfPlane(clipped, p => p.X >= x0 - Eps, (a, b) => { double t = (x0 - a.X) / (b.X - a.X); return new Point2D(x0, a.Y + t * (b.Y - a.Y)); });
        clipped = ClipHalfPlane(clipped, p => p.X <= x1 + Eps, (a, b) => { double t = (x1 - a.X) / (b.X - a.X); return new Point2D(x1, a.Y + t * (b.Y - a.Y)); });
        clipped = ClipHalfPlane(clipped, p => p.Y >= y0 - Eps, (a, b) => { double t = (y0 - a.Y) / (b.Y - a.Y); return new Point2D(a.X + t * (b.X - a.X), y0); });
        clipped = ClipHalfPlane(clipped, p => p.Y <= y1 + Eps, (a, b) => { double t = (y1 - a.Y) / (b.Y - a.Y); return new Point2D(a.X + t * (b.X - a.X), y1); });
        // A boundary through a cell corner or along an edge gives that point twice in a row; it counts once.
        return clipped.Where((p, k) => Math.Abs(p.X - clipped[(k + 1) % clipped.Count].X) > Eps || Math.Abs(p.Y - clipped[(k + 1) % clipped.Count].Y) > Eps).ToList();
    }

    /// <summary>
    /// One Sutherland–Hodgman pass. For each edge prev→cur it keeps cur when inside, and adds the
    /// crossing point when the edge enters or leaves the half-plane.
    /// </summary>
    private static List<Point2D> ClipHalfPlane(
        List<Point2D> poly,
        Func<Point2D, bool> inside,
        Func<Point2D, Point2D, Point2D> intersect)
    {
        List<Point2D> output = new List<Point2D>();
        if (poly.Count == 0) return output;
        // The previous index wraps, so the closing edge from the last vertex to the first is also
        // handled.
        for (int i = 0; i < poly.Count; i++)
        {
            Point2D cur = poly[i];
            Point2D prev = poly[(i + poly.Count - 1) % poly.Count];
            bool curIn = inside(cur);
            bool prevIn = inside(prev);
            if (curIn)
            {
                if (!prevIn) output.Add(intersect(prev, cur));
                output.Add(cur);
            }
            else if (prevIn)
            {
                output.Add(intersect(prev, cur));
            }
        }
        return output;
    }

    // ========================================================================
    // 三角剖分：耳切（ear clipping）法，支持任意简单多边形
    // ========================================================================
    private static List<(int, int, int)> EarTriangulate(List<Point2D> poly)
    {
        var triangles = new List<(int, int, int)>();
        // Works on a list of original indices, so the triangles it returns refer to positions in
        // poly.
        var indices = Enumerable.Range(0, poly.Count).ToList();
        if (indices.Count < 3) return triangles;
        // A clockwise polygon is walked backwards, so its convex vertices turn left as IsConvex expects.
        if (poly.Select((p, k) => (poly[(k + 1) % poly.Count].X - p.X) * (poly[(k + 1) % poly.Count].Y + p.Y)).Sum() > 0.0) indices.Reverse();

        // Caps the outer loop at n² + 10 rounds, so polygons without an ear cannot loop forever.
        int guard = 0;
        int maxGuard = poly.Count * poly.Count + 10;
        while (indices.Count > 3 && guard++ < maxGuard)
        {
            bool earFound = false;
            for (int i = 0; i < indices.Count; i++)
            {
                int ia = indices[(i + indices.Count - 1) % indices.Count];
                int ib = indices[i];
                int ic = indices[(i + 1) % indices.Count];

                // Only vertices with a positive cross product (left turns in the walking order) qualify as ears.
                if (!IsConvex(poly[ia], poly[ib], poly[ic])) continue;

                // A vertex on the candidate's edges also counts as contained, because
                // PointInTriangle includes its boundary.
                bool containsOther = false;
                for (int k = 0; k < indices.Count; k++)
                {
                    int ik = indices[k];
                    if (ik == ia || ik == ib || ik == ic) continue;
                    if (PointInTriangle(poly[ik], poly[ia], poly[ib], poly[ic]))
                    {
                        containsOther = true;
                        break;
                    }
                }
                if (containsOther) continue;

                // Clipping the ear removes its middle vertex; the scan then restarts from the
                // start of the shrunken list.
                triangles.Add((ia, ib, ic));
                indices.RemoveAt(i);
                earFound = true;
                break;
            }
            // With no ear left, the triangles found so far are returned, and the final triangle is
            // only added when exactly three vertices remain.
            if (!earFound) break;
        }
        if (indices.Count == 3)
            triangles.Add((indices[0], indices[1], indices[2]));
        return triangles;
    }

    /// <summary>
    /// Strictly positive, so collinear vertices are never ears.
    /// </summary>
    private static bool IsConvex(Point2D a, Point2D b, Point2D c)
    {
        return ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) > 0.0;
    }

    /// <summary>
    /// Inside when the point is on the same side of all three edges; a zero side value is accepted
    /// with either sign.
    /// </summary>
    private static bool PointInTriangle(Point2D point, Point2D a, Point2D b, Point2D c)
    {
        double d1 = Sign(point, a, b);
        double d2 = Sign(point, b, c);
        double d3 = Sign(point, c, a);
        bool hasNeg = d1 < 0.0 || d2 < 0.0 || d3 < 0.0;
        bool hasPos = d1 > 0.0 || d2 > 0.0 || d3 > 0.0;
        return !(hasNeg && hasPos);
    }

    /// <summary>
    /// Cross product showing which side of line p3→p2 the point p1 lies on.
    /// </summary>
    private static double Sign(Point2D p1, Point2D p2, Point2D p3)
    {
        return (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
    }

    private void TriangulateAndAccumulate(EarthworkCell cell, List<Point2D> poly, double[] heights)
    {
        (int, int, int)[] tris = { (0, 1, 2), (0, 2, 3) };
        // Splits the full square along the diagonal from corner 0 to corner 2 into two triangles
        // of area w²/2, each using the corner heights.
        double area = _gridWidth * _gridWidth;
        foreach ((int a, int b, int c) in tris)
        {
            double ha = heights[a];
            double hb = heights[b];
            double hc = heights[c];
            AccumulateTriangle(cell, ha, hb, hc, area / 2.0);
        }
    }
}
