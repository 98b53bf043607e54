/*
 * Small enums for the linear feature's alignment elements, check severities, ditch shapes,
 * primitives, runoff and walls. All take implicit values from 0, except WallSide, whose Left = -1
 * and Right = 1 carry a sign and whose Both = 0.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear;

public enum AlignmentElementKind
{
    Line,
    Arc,
    Spiral,
}

public enum CheckSeverity
{
    Info,
    Warning,
    Error,
}

public enum DitchShape
{
    Trapezoid,
    Rectangle,
    Triangle,
}

public enum PrimitiveKind
{
    Line,
    Polyline,
    Text,
    Solid,
}

public enum RunoffShape
{
    Linear,
    Smooth,
}

public enum WallSide
{
    Left = -1,
    Right = 1,
    Both = 0,
}

public enum WallType
{
    Vertical,
    Raking,
    Overhanging,
}
