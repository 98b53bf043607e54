/*
 * Holds a list of survey points with a cached plan bounding box, and offers file parsing, a
 * coordinate-swap check and two elevation outlier tests. Every path that replaces the points
 * (SetPoints, ParseDat) ends by recomputing the box, so BoundingBox matches Points.
 * DetectOutliersByLocalResidual needs a PointSpatialIndex built over these same points in the same
 * order, because it compares hit indices with its own loop index.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// Global data cleansing support: coordinate order suggestion / elevation outlier detection, both on plain data.
/// </summary>
public class SurveyPoint
{
    public double X, Y, Z;
    public string PointNumber = "", Code = "";
    public SurveyPoint() { }
    public SurveyPoint(double x, double y, double z, string pointNumber = "", string code = "")
    {
        X = x; Y = y; Z = z; PointNumber = pointNumber; Code = code;
    }

    public Point2D ToPoint2D() => new(X, Y);
}

public class SurveyPointCloud
{
    private readonly List<SurveyPoint> _points = [];

    public IReadOnlyList<SurveyPoint> Points => _points;
    public BoundingBox2D BoundingBox { get; private set; }

    public SurveyPointCloud()
    {
    }

    public SurveyPointCloud(IEnumerable<SurveyPoint> pts)
    {
        SetPoints(pts);
    }

    public void SetPoints(IEnumerable<SurveyPoint> pts)
    {
        _points.Clear();
        _points.AddRange(pts);
        RecomputeBBox();
    }

    private void RecomputeBBox()
    {
        // Bounds start at the opposite extremes so the first point sets all four. An empty list
        // would leave them inverted, which is why it is reset to a zero box below.
        var bb = new BoundingBox2D { MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue };
        foreach (var p in _points)
        {
            if (p.X < bb.MinX)
            {
                bb.MinX = p.X;
            }
            if (p.X > bb.MaxX)
            {
                bb.MaxX = p.X;
            }
            if (p.Y < bb.MinY)
            {
                bb.MinY = p.Y;
            }
            if (p.Y > bb.MaxY)
            {
                bb.MaxY = p.Y;
            }
        }
        if (_points.Count == 0)
        {
            bb = new BoundingBox2D { MinX = 0, MinY = 0, MaxX = 0, MaxY = 0 };
        }
        BoundingBox = bb;
    }

    /// <summary>
    /// Parse content of PNEZD format .dat: point number, code, X, Y, Z (yFirst controls which two numeric columns map to (E,N)).
    /// Returns the cloud; caller may find coordinate order ambiguity by BoundingBox and call SuggestSwap.
    /// </summary>
    public static SurveyPointCloud ParseDat(string content, bool yFirst = true)
    {
        var result = new SurveyPointCloud();
        if (string.IsNullOrWhiteSpace(content))
        {
            return result;
        }
        var lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var line in lines)
        {
            var l = line.Trim();
            if (l.Length == 0)
            {
                continue;
            }
            // Rows with fewer than four comma fields are skipped silently, as are rows where any
            // of the three numeric fields fails to parse with invariant culture.
            var cells = l.Split(',');
            // Common: pointNo,[code],val1,val2,Z
            if (cells.Length < 4)
            {
                continue;
            }
            var no = cells[0].Trim();
            // Five or more fields mean number, code, then three numbers from index 2, and any
            // fields after Z are ignored. Exactly four fields mean number, then numbers from index
            // 1, with an empty code.
            var code = cells.Length >= 5 ? cells[1].Trim() : "";
            var offset = cells.Length >= 5 ? 2 : 1;
            if (!double.TryParse(cells[offset], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var a))
            {
                continue;
            }
            if (!double.TryParse(cells[offset + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b))
            {
                continue;
            }
            if (!double.TryParse(cells[offset + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z))
            {
                continue;
            }
            double x, y;
            // With yFirst the first numeric column is taken as Y (northing) and the second as X.
            // For example, "7,TP,3500.2,1200.5,12.3" gives X=1200.5, Y=3500.2, Z=12.3.
            if (yFirst)
            {
                x = b; y = a;
            }
            else
            {
                x = a; y = b;
            }
            result._points.Add(new SurveyPoint(x, y, z, no, code));
        }
        result.RecomputeBBox();
        return result;
    }

    /// <summary>
    /// Whether swapping point XY (and then re-projecting) would give a bounding box closer to boundary BBox (tolerance in boundary units). Swap often appears on (DWG char) import when code did Y first.
    /// </summary>
    public static (bool IsAlreadyInside, bool CanFixBySwap) SuggestCoordinateSwap(BoundingBox2D pointBBox, BoundingBox2D boundaryBBox, double tolerance = 1.0)
    {
        // Each margin is the inner box's size times tolerance divided by the outer box's size, so
        // the slack grows with the point extent. Sizes are floored at 1e-6 so flat boxes never
        // divide by zero.
        bool Inside(BoundingBox2D inner, BoundingBox2D outer)
        {
            var wf = Math.Max(inner.Width, 1e-6) * (tolerance / Math.Max(outer.Width, 1e-6));
            var hf = Math.Max(inner.Height, 1e-6) * (tolerance / Math.Max(outer.Height, 1e-6));
            return inner.MinX >= outer.MinX - wf && inner.MaxX <= outer.MaxX + wf && inner.MinY >= outer.MinY - hf && inner.MaxY <= outer.MaxY + hf;
        }
        // The swapped box exchanges the X and Y extents of the point box, which is the box that
        // swapping every point's X and Y would produce.
        var swapped = new BoundingBox2D { MinX = pointBBox.MinY, MinY = pointBBox.MinX, MaxX = pointBBox.MaxY, MaxY = pointBBox.MaxX };
        return (Inside(pointBBox, boundaryBBox), Inside(swapped, boundaryBBox));
    }

    /// <summary>Detect Z outliers with modified Z-score (median/MAD); returns indices (zero-based) of points beyond threshold.</summary>
    public List<int> DetectOutliersByElevationZ(double sigma = 3.0)
    {
        var indices = new List<int>();
        if (_points.Count < 4)
        {
            return indices;
        }
        var zs = _points.Select(p => p.Z).OrderBy(v => v).ToArray();
        // Example: Z values 10, 11, 12, 50 give median 11.5 and deviations 0.5, 0.5, 1.5, 38.5.
        // MAD is read at sorted position 2, giving 1.5 and a robust sigma of 2.2239. With sigma 3
        // the threshold is 6.67, so only the 50 is flagged.
        var median = zs.Length % 2 == 0 ? (zs[zs.Length / 2 - 1] + zs[zs.Length / 2]) / 2 : zs[zs.Length / 2];
        var mad = _points.Select(p => Math.Abs(p.Z - median)).OrderBy(v => v).ElementAt(zs.Length / 2);
        var sigmaRobust = 1.4826 * mad;
        // When more than half the deviations are zero, MAD is zero and no point is flagged, rather
        // than every point that differs from the median.
        if (sigmaRobust < 1e-9)
        {
            return indices;
        }
        var threshold = sigma * sigmaRobust;
        for (var i = 0; i < _points.Count; i++)
        {
            if (Math.Abs(_points[i].Z - median) > threshold)
            {
                indices.Add(i);
            }
        }
        return indices;
    }

    /// <summary>Local KNN residual: use spatial index to detect points far from neighbor mean.</summary>
    public List<int> DetectOutliersByLocalResidual(PointSpatialIndex index, int k = 8, double maxResidual = 2.0)
    {
        var outliers = new List<int>();
        for (var i = 0; i < _points.Count; i++)
        {
            var p = _points[i];
            // This asks for k+1 hits because the point itself is normally among them and is
            // skipped by index below; coincident points still count as neighbors.
            var hits = index.FindKNearest(p.X, p.Y, k + 1);
            if (hits.Count <= 1)
            {
                continue;
            }

            double sum = 0;
            var cnt = 0;
            foreach (var h in hits)
            {
                if (h.Index == i)
                {
                    continue;
                }
                sum += h.Point.Z;
                cnt++;
            }
            if (cnt == 0)
            {
                continue;
            }
            var av = sum / cnt;
            // Example: neighbors averaging Z 100.4 and a point at 103.0 give a residual of 2.6,
            // which is above the default 2.0, so the point is listed.
            if (Math.Abs(p.Z - av) > maxResidual)
            {
                outliers.Add(i);
            }
        }
        return outliers;
    }
}
