/*
 * Holds the output of FitoutCalculator.Calculate: takeoff lines, per-shape details and the reasons
 * shapes were skipped.
 */
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

public sealed class FitoutResult
{
    public List<TakeoffLine> Lines { get; } = [];
    public List<string> Errors { get; } = [];
    public List<TakeoffDetail> Details { get; } = [];
}
