/*
 * Holds one intersection point of a road alignment, together with the curve radius and spiral
 * length set at that point.
 */
namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>一个交点：坐标 + 该点曲线（半径 + 缓和曲线长）。</summary>
    public sealed class AlignmentPi
    {
        /// <summary>平面坐标（米）。</summary>
        public Pt2 Point { get; set; }
        /// <summary>圆曲线半径（米）。</summary>
        public double Radius { get; set; }
        /// <summary>缓和曲线长（米）。</summary>
        public double Spiral { get; set; }

        public AlignmentPi()
        {
        }

        /// <summary>
        /// Spiral is 0 when it is not given.
        /// </summary>
        public AlignmentPi(Pt2 point, double radius, double spiral = 0d)
        {
            Point = point;
            Radius = radius;
            Spiral = spiral;
        }
    }
}
