/*
 * Buckets survey points into a uniform square grid anchored at the lowest X and Y, so plan queries
 * scan only nearby cells. The constructor copies the points, picks a cell size and fills a
 * dictionary that maps packed cell coordinates to point indices. Both queries walk the square
 * block of cells around the query cell through CandidatesInRing, measure plan distance and sort
 * the hits ascending. Returned indices are positions in the constructor's input order.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>Uniform grid bucket index over survey points for nearest-neighbor and radius queries.</summary>
public class PointSpatialIndex
{
    /// <summary>
    /// This caps the search half-width in cells; FindKNearest stops doubling there and returns
    /// whatever candidates it has.
    /// </summary>
    private const int MaxRing = 1 << 20;

    private readonly double _cell;
    private readonly double _minX;
    private readonly double _minY;
    private readonly List<SurveyPoint> _pts;
    private readonly Dictionary<long, List<int>> _buckets = [];

    public PointSpatialIndex(IEnumerable<SurveyPoint> points, double cellSize = 0)
    {
        _pts = points.ToList();
        if (_pts.Count == 0)
        {
            _cell = 1.0;
            return;
        }
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in _pts)
        {
            if (p.X < minX)
            {
                minX = p.X;
            }
            if (p.X > maxX)
            {
                maxX = p.X;
            }
            if (p.Y < minY)
            {
                minY = p.Y;
            }
            if (p.Y > maxY)
            {
                maxY = p.Y;
            }
        }
        _minX = minX;
        _minY = minY;
        // Example: 100 points spread over a 200 x 50 extent give span 200 and cell 200 / 10 = 20.
        // The 1e-6 floor keeps the cell positive when all points coincide.
        var span = Math.Max(maxX - minX, maxY - minY);
        // Default cell: about one point per cell on average
        _cell = cellSize > 1e-9 ? cellSize : Math.Max(span / Math.Sqrt(Math.Max(_pts.Count, 1)), 1e-6);
        for (var i = 0; i < _pts.Count; i++)
        {
            var key = BucketKey(_pts[i].X, _pts[i].Y);
            if (!_buckets.TryGetValue(key, out var list))
            {
                _buckets[key] = list = [];
            }
            list.Add(i);
        }
    }

    /// <summary>
    /// Cell X goes into the high 32 bits and the low 32 bits of cell Y fill the rest. The mask
    /// keeps a negative cy from sign-extending over cx, so cells left of or below the origin still
    /// get distinct keys.
    /// </summary>
    private static long CellKey(long cx, long cy) => (cx << 32) ^ (cy & 0xFFFFFFFFL);

    private long BucketKey(double x, double y)
    {
        var cx = (long)Math.Floor((x - _minX) / _cell);
        var cy = (long)Math.Floor((y - _minY) / _cell);
        return CellKey(cx, cy);
    }

    /// <summary>
    /// Yields every indexed point in the (2*ringMax+1)² cells centered on the query's cell. A query
    /// outside the indexed extent gets negative or large cell numbers and simply finds fewer
    /// buckets.
    /// </summary>
    private IEnumerable<int> CandidatesInRing(double x, double y, int ringMax)
    {
        var cx = (long)Math.Floor((x - _minX) / _cell);
        var cy = (long)Math.Floor((y - _minY) / _cell);
        var side = 2L * ringMax + 1;
        if (side * side > _pts.Count)
        {
            for (var i = 0; i < _pts.Count; i++)
            {
                var px = (long)Math.Floor((_pts[i].X - _minX) / _cell);
                var py = (long)Math.Floor((_pts[i].Y - _minY) / _cell);
                if (Math.Abs(px - cx) <= ringMax && Math.Abs(py - cy) <= ringMax)
                {
                    yield return i;
                }
            }
            yield break;
        }
        for (long dx = -ringMax; dx <= ringMax; dx++)
        {
            for (long dy = -ringMax; dy <= ringMax; dy++)
            {
                if (_buckets.TryGetValue(CellKey(cx + dx, cy + dy), out var list))
                {
                    foreach (var idx in list)
                    {
                        yield return idx;
                    }
                }
            }
        }
    }

    /// <summary>Up to k nearest points, sorted by distance; the search square doubles until the k nearest are covered.</summary>
    public List<NeighborHit> FindKNearest(double x, double y, int k)
    {
        var result = new List<NeighborHit>();
        if (_pts.Count == 0)
        {
            return result;
        }
        k = Math.Min(Math.Max(1, k), _pts.Count);
        var ring = 1;
        while (ring < MaxRing)
        {
            var hits = new List<NeighborHit>();
            foreach (var idx in CandidatesInRing(x, y, ring))
            {
                var p = _pts[idx];
                var dist = Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
                hits.Add(new NeighborHit { Index = idx, Point = p, Distance = dist });
            }
            hits.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            // Starting at ring 1 (a 3 x 3 block), the half-width doubles to 2, 4, 8 cells until the
            // k-th candidate lies within the square's guaranteed reach or every point is found. The
            // full candidate list is then sorted and cut down to k.
            if (hits.Count == _pts.Count || (hits.Count >= k && hits[k - 1].Distance <= ring * _cell) || ring * _cell * 2.0 >= double.MaxValue)
            {
                result = hits;
                break;
            }
            ring *= 2;
            if (ring >= MaxRing)
            {
                result = hits;
                break;
            }
        }
        if (result.Count > k)
        {
            result = result.GetRange(0, k);
        }
        return result;
    }

    /// <summary>All points within radius, sorted by distance.</summary>
    public List<NeighborHit> FindWithinRadius(double x, double y, double radius)
    {
        var result = new List<NeighborHit>();
        if (_pts.Count == 0 || radius <= 0)
        {
            return result;
        }
        // The extra ring covers the query's offset inside its own cell: radius 25 with cell 10
        // scans ceil(2.5)+1 = 4 cells each way. Candidates in the square's corners beyond the
        // radius are dropped by the distance test.
        var ring = (int)Math.Ceiling(radius / _cell) + 1;
        foreach (var idx in CandidatesInRing(x, y, ring))
        {
            var p = _pts[idx];
            var dist = Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
            if (dist <= radius)
            {
                result.Add(new NeighborHit { Index = idx, Point = p, Distance = dist });
            }
        }
        result.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return result;
    }
}
