/*
 * Lists the constraint kinds a plan can name; ConstraintTranslator.MapType throws for Unknown,
 * Midpoint and EqualCurvature.
 */
namespace CadQuantityTakeoffToolbox.ConstraintEngine.IR;

/// <summary>
/// CAD Assoc 几何约束类型
/// </summary>
public enum ConstraintType
{
    Unknown = 0,

    PointCoincidence,
    Tangent,
    Concentric,
    Perpendicular,

    Parallel,
    EqualLength,
    EqualRadius,
    Midpoint,
    Symmetric,
    Fixed,
    Collinear,
    Horizontal,
    Vertical,
    EqualCurvature,
}
