/*
 * Plain 2D value types for plan geometry: Point2D does vector arithmetic, plan distance and
 * exact-coordinate equality, and BoundingBox2D holds min/max extents with width, height, center
 * and in-place growth.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

public struct Point2D : IEquatable<Point2D>
{
    public double X;
    public double Y;

    public Point2D(double x, double y)
    {
        X = x;
        Y = y;
    }

    public static Point2D operator +(Point2D a, Point2D b) => new(a.X + b.X, a.Y + b.Y);

    public static Point2D operator -(Point2D a, Point2D b) => new(a.X - b.X, a.Y - b.Y);

    public static Point2D operator *(Point2D a, double s) => new(a.X * s, a.Y * s);

    public double DistanceTo(Point2D o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));

    /// <summary>
    /// Equality compares both doubles exactly, with no tolerance, so points that differ only by
    /// rounding are unequal; GetHashCode hashes the same pair, so hashing agrees with Equals.
    /// </summary>
    public bool Equals(Point2D o) => X == o.X && Y == o.Y;

    public override bool Equals(object? o) => o is Point2D p && Equals(p);

    public override int GetHashCode() => (X, Y).GetHashCode();

    public override string ToString() => $"({X:F3},{Y:F3})";
}

public struct BoundingBox2D
{
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
    public Point2D Center => new((MinX + MaxX) / 2.0, (MinY + MaxY) / 2.0);

    /// <summary>
    /// Each bound moves only when the point lies outside it, so the box must start from real
    /// extents; a default box has all bounds at zero and would always include the origin.
    /// </summary>
    public void Expand(Point2D point)
    {
        if (point.X < MinX)
        {
            MinX = point.X;
        }
        if (point.X > MaxX)
        {
            MaxX = point.X;
        }
        if (point.Y < MinY)
        {
            MinY = point.Y;
        }
        if (point.Y > MaxY)
        {
            MaxY = point.Y;
        }
    }
}
