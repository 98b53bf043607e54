/*
 * Small option sets for linear-feature code, each with explicit integer values so stored or
 * compared numbers stay fixed if members are reordered.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear
{
    public enum AlignmentElementKind
    {
        Line = 0,
        Arc = 1,
        Spiral = 2,
    }

    public enum CheckSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
    }

    public enum DitchShape
    {
        Trapezoid = 0,
        Rectangle = 1,
        Triangle = 2,
        // The same shapes under the names the 017 dialogs and self-checks use.
        Trapezoidal = Trapezoid,
        Rectangular = Rectangle,
        Triangular = Triangle,
    }

    public enum PrimitiveKind
    {
        Line = 0,
        Polyline = 1,
        Text = 2,
        Solid = 3,
        Circle = 4,
        Hatch = 5,
    }

    public enum RunoffShape
    {
        Linear = 0,
        Smooth = 1,
    }

    public enum WallSide
    {
        /// <summary>
        /// Left is -1 and Right is 1, which leaves 0 for Both, so default(WallSide) is Both.
        /// </summary>
        Left = -1,
        Right = 1,
        Both = 0,
    }

    public enum WallType
    {
        Vertical = 0,
        Raking = 1,
        Overhanging = 2,
        // The same wall types under the names the 017 alignment palette uses.
        RakingBackward = Raking,
        OverhangingForward = Overhanging,
    }
}
