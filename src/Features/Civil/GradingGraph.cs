/*
 * Settings and result containers for stepped slope excavation. GradingBench gives the height,
 * slope run and bench width of each level, and GradingOptions bounds radial sampling, level count
 * and ring size. GradingResult gathers the fixed-elevation rings, daylight line, counts, notes and
 * optional volume. Nothing here computes grading; the Describe methods only format one-line
 * summaries with two-decimal numbers.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// Single-grade section: height/ratio/bench width. e.g. h=4, 1.5:1, bench 2 →
/// Each level goes out by h*ratio, and adds 2m between levels.
/// </summary>
public sealed class GradingBench
{
    /// <summary>Height of one level in meters.</summary>
    public double Height { get; set; } = 3;

    /// <summary>Slope ratio 1:n (horizontal run per unit height).</summary>
    public double Slope { get; set; } = 1.5;

    /// <summary>Width of bench between levels (meters).</summary>
    public double BenchWidth { get; set; } = 1.5;

    /// <summary>
    /// With the defaults the text shows h=3.00 and 1:1.50, followed by a bench width of 1.50.
    /// </summary>
    public string Describe() => $"h={Height:F2} 1:{Slope:F2} 台宽 {BenchWidth:F2}";
}

public sealed class GradingOptions
{
    /// <summary>Radial sampling step (m): smaller, contour boundary closer to actual slope.</summary>
    public double Step { get; set; } = 0.5;

    /// <summary>Maximum radial run (m): enough to intersect ground; over this distance, terminate.</summary>
    public double MaxDistance { get; set; } = 80;

    /// <summary>Maximum grade levels: prevents runaway loop where ground always lower.</summary>
    public int MaxLevels { get; set; } = 8;

    /// <summary>Miter limit multiplier for sharp corners when offsetting.</summary>
    public double MiterLimit { get; set; } = 4;

    /// <summary>Maximum vertices per ring (auto-decimation).</summary>
    public int MaxVertices { get; set; } = 2000;
}

/// <summary>
/// One graded ring at a fixed elevation z, offset outward from the source crest.
/// </summary>
public sealed class GradingRing
{
    public string Kind { get; set; } = "Slope"; // "Slope" | "Bench"
    public double Z { get; set; }
    public double Offset { get; set; }  // meters outward from source crest
    public List<Point2D> Points { get; set; } = new();

    /// <summary>
    /// Reports Kind, Z and Offset to two decimals, plus the number of vertices in Points.
    /// </summary>
    public string Describe() => $"{Kind} z={Z:F2} 外扩 {Offset:F2} m，{Points.Count} 点";
}

public sealed class GradingResult
{
    public TinSurface? Surface { get; set; }
    /// <summary>
    /// Rings, DayLight and Notes are get-only lists created with the result, so callers fill them
    /// in place rather than assigning new lists.
    /// </summary>
    public List<GradingRing> Rings { get; } = new();

    /// <summary>True: graded until meets ground (open pit); False: reached max level or max radial run without touching ground.</summary>
    public bool ReachedGround { get; set; }

    /// <summary>Number of levels graded.</summary>
    public int Levels { get; set; }

    /// <summary>Pit bottom area (m²).</summary>
    public double BottomArea { get; set; }

    /// <summary>Maximum horizontal offset outward from the seed ring.</summary>
    public double MaxOffset { get; set; }

    /// <summary>Day-light line where the grading meets the ground.</summary>
    public List<Point2D> DayLight { get; } = new();

    /// <summary>Cut/fill volume against the ground surface; null when not computed.</summary>
    public SurfaceVolumeResult? Volume { get; set; }
    public List<string> Notes { get; } = new();

    /// <summary>
    /// The summary always gives bottom area, level count and maximum offset, then a marker for
    /// whether ground was reached. Cut and fill volumes are appended only when Volume is set.
    /// </summary>
    public string Describe()
    {
        var s = $"坑底 {BottomArea:F2} m²，放坡 {Levels} 级，外扩 {MaxOffset:F2} m";
        if (ReachedGround)
        {
            s += "，已放至地面";
        }
        else
        {
            s += "，**未与地面相交**";
        }
        if (Volume != null)
        {
            s += $"；挖 {Volume.Cut:F2} m³ / 填 {Volume.Fill:F2} m³";
        }
        return s;
    }
}
