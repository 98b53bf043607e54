/*
 * Holds one contour as an ordered list of 2D points at a single elevation, plus a flag for whether
 * it closes on itself. ToPolyline returns a copy with the start point appended when a closed
 * contour does not already end there. Length and ToString both build on ToPolyline, so a closed
 * contour's length includes the closing segment.
 */
using System.Globalization;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox.Features.Linear;

/// <summary>世界坐标系下的一条等高线。</summary>
public sealed class GroundContour
{
    public List<Point2D> Points { get; } = new();

    public double Elevation { get; set; }

    public bool Closed { get; set; }

    /// <summary>来源说明。</summary>
    public string Source { get; set; } = string.Empty;

    /// <summary>返回点列的副本；闭合等高线首尾不重合时在末尾补回起点。</summary>
    public List<Point2D> ToPolyline()
    {
        // Working on a copy means adding the closing point never changes Points. A contour with
        // fewer than two points is returned as it is.
        var result = new List<Point2D>(Points);
        if (Closed && result.Count >= 2)
        {
            var first = result[0];
            var last = result[^1];
            if (first.DistanceTo(last) > 1e-9)
            {
                result.Add(first);
            }
        }

        return result;
    }

    /// <summary>
    /// Recomputed from ToPolyline on every read, and zero when there are fewer than two points. For
    /// example, a closed 10 m square stored as four corners gives 40.
    /// </summary>
    public double Length
    {
        get
        {
            var polyline = ToPolyline();
            var total = 0.0;
            for (var i = 1; i < polyline.Count; i++)
            {
                total += polyline[i - 1].DistanceTo(polyline[i]);
            }

            return total;
        }
    }

    public override string ToString() =>
        $"等高线 {Elevation.ToString("0.###", CultureInfo.InvariantCulture)} m"
        + $"（{Points.Count} 点 / {Length.ToString("0.#", CultureInfo.InvariantCulture)} m）";
}
