/*
 * Provides plane geometry for a road centreline in a frame where azimuth 0 is north and angles
 * grow clockwise. Pt2 serves as both point and vector. AlignmentMath holds angle normalisation,
 * unit direction and normal vectors, bulge fitting, station text and piecewise-linear
 * interpolation. AlignmentElement is one immutable straight, circular arc or spiral, built by a
 * factory, and maps a station to an AlignmentPoint with position, heading and signed curvature. At
 * clamps any station into the element; Sample and SampleByTolerance walk the element at a fixed
 * stride or at a stride chosen from its curvature. Positive curvature turns right and raises the
 * azimuth.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 二维浮点点，不依赖 AutoCAD 的 Point3d。
    /// </summary>
    public readonly struct Pt2 : IEquatable<Pt2>
    {
        public Pt2(double x, double y)
        {
            X = x;
            Y = y;
        }

        public readonly double X;

        public readonly double Y;

        /// <summary>
        /// The operators let Pt2 act as a vector: a difference of two points, or a direction scaled
        /// by a distance.
        /// </summary>
        public static Pt2 operator +(Pt2 a, Pt2 b) => new Pt2(a.X + b.X, a.Y + b.Y);

        public static Pt2 operator -(Pt2 a, Pt2 b) => new Pt2(a.X - b.X, a.Y - b.Y);

        public static Pt2 operator *(Pt2 a, double k) => new Pt2(a.X * k, a.Y * k);

        public double DistanceTo(Pt2 other)
        {
            double dx = other.X - X;
            double dy = other.Y - Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// An exact comparison with no tolerance, so points that differ only by rounding are not
        /// equal.
        /// </summary>
        public bool Equals(Pt2 other) => X.Equals(other.X) && Y.Equals(other.Y);

        public override bool Equals(object candidate) => candidate is Pt2 other && Equals(other);

        /// <summary>
        /// Y is shifted before the XOR so that (a, b) and (b, a) usually hash differently.
        /// </summary>
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2);

        public override string ToString() => $"({X:0.###}, {Y:0.###})";
    }

    /// <summary>
    /// 中线计算用的数学工具。
    /// 
    /// 约定：
    ///   - 方位角（azimuth）代表 **正北 = 0°，顺时针为正**。与 AutoCAD 的 ANGLE 命令（0° 东向，逆时针）
    ///     默认坐标体系不一样，传进传出要看清语境。
    ///   - 曲线半径（radius）有符号：z > 0 右偏（向方位角 +90° 方向收束）、z < 0 左偏。
    /// </summary>
    public static class AlignmentMath
    {
        public const double TwoPi = Math.PI * 2;

        public static double DegToRad(double degrees) => degrees * Math.PI / 180d;

        public static double RadToDeg(double radians) => radians * 180d / Math.PI;

        /// <summary>
        /// 把方位角（任意实数，弧度）归一到 [0, 2π)。
        /// </summary>
        public static double NormalizeAzimuth(double azimuth)
        {
            // C# % keeps the sign of the dividend, so negative input needs the extra 2π: -π/2
            // becomes 3π/2.
            double result = azimuth % TwoPi;
            if (result < 0)
            {
                result += TwoPi;
            }

            return result;
        }

        /// <summary>
        /// Maps to (-π, π]: 3π/2 becomes -π/2, while exactly π stays π.
        /// </summary>
        public static double NormalizeSigned(double angle)
        {
            double v = NormalizeAzimuth(angle);
            return v > Math.PI ? v - TwoPi : v;
        }

        /// <summary>
        /// 从 from 到 to 的方位角（正北 0°，顺时针为正）。
        /// </summary>
        public static double AzimuthBetween(Pt2 from, Pt2 to)
        {
            // The arguments to Atan2 are passed as (dx, dy), which turns the math convention into
            // a north-based clockwise angle: from (0,0) to (1,0) gives π/2, east.
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12)
            {
                // Coincident points have no direction, so this returns NaN; callers must test for
                // it before using the angle.
                return double.NaN;
            }
            return NormalizeAzimuth(Math.Atan2(dx, dy));
        }

        /// <summary>
        /// 相对起点并沿 azimuth 方向偏移一段，返回新的点。
        /// </summary>
        public static Pt2 Offset(Pt2 origin, double azimuth, double distance) =>
            new Pt2(origin.X + distance * Math.Sin(azimuth), origin.Y + distance * Math.Cos(azimuth));

        /// <summary>
        /// azimuth 方向的单位向量（正北 0°，顺时针）。
        /// </summary>
        public static Pt2 Direction(double azimuth) =>
            new Pt2(Math.Sin(azimuth), Math.Cos(azimuth));

        /// <summary>
        /// azimuth 方向「左」的单位法向量（逆时针 90°）。
        /// </summary>
        public static Pt2 LeftNormal(double azimuth) =>
            new Pt2(-Math.Cos(azimuth), Math.Sin(azimuth));

        /// <summary>
        /// Clockwise quarter turn from the heading: azimuth 0 (north) gives (1, 0), east. ArcAt
        /// uses it to place the centre of a right-turning arc.
        /// </summary>
        public static Pt2 RightNormal(double azimuth) =>
            new Pt2(Math.Cos(azimuth), -Math.Sin(azimuth));

        /// <summary>
        /// 曲率 1/R 对应的半径；0 曲率返回 +∞。
        /// </summary>
        public static double RadiusOf(double curvature) =>
            Math.Abs(curvature) < 1e-15 ? double.PositiveInfinity : 1d / Math.Abs(curvature);

        /// <summary>
        /// 给三点拟合凸度（供多段线顶点的 Bulge 使用）。
        /// 返回 tan(弧心角/4)，正数表示向左弯，负数表示向右弯。
        /// </summary>
        public static double BulgeOf(Pt2 start, Pt2 mid, Pt2 end)
        {
            // Turn direction comes from the z component of the cross product of start→mid and
            // mid→end; a positive value is counterclockwise.
            double a1 = mid.X - start.X;
            double a2 = mid.Y - start.Y;
            double b1 = end.X - mid.X;
            double b2 = end.Y - mid.Y;

            double cross = a1 * b2 - a2 * b1;
            // Collinear points lie on a straight segment, so the bulge is 0.
            if (Math.Abs(cross) < 1e-12)
            {
                return 0;
            }

            double chordX = end.X - start.X;
            double chordY = end.Y - start.Y;
            double chord = Math.Sqrt(chordX * chordX + chordY * chordY);
            if (chord < 1e-12)
            {
                return 0;
            }

            double l1 = Math.Sqrt(a1 * a1 + a2 * a2);
            double l2 = Math.Sqrt(b1 * b1 + b2 * b2);
            double triangle = Math.Abs(cross) / 2d;
            if (triangle < 1e-15)
            {
                return 0;
            }

            // Circumradius R = abc / (4·area). Example: (0,0), (1,1), (2,0) give sides √2, √2, 2
            // and area 1, so R = 1. The half-chord is then 1, the arc angle π and the bulge
            // tan(π/4) = 1, negated to -1 because the cross product is -2 (a clockwise turn).
            double radius = (l1 * l2 * chord) / (4d * triangle);
            if (radius < 1e-9 || double.IsNaN(radius) || double.IsInfinity(radius))
            {
                return 0;
            }

            // 弦长 / (2R) = sin(θ/2)，凸度 = tan(θ/4)
            double half = chord / (2d * radius);
            // Rounding can push chord/(2R) slightly above 1, which would make Asin return NaN.
            if (half > 1d)
            {
                half = 1d;
            }

            double arcAngle = 2d * Math.Asin(half);
            // An obtuse turn at mid means mid lies on the arc longer than half a circle.
            if (a1 * b1 + a2 * b2 < 0)
            {
                arcAngle = TwoPi - arcAngle;
            }
            double bulge = Math.Tan(arcAngle / 4d);
            // Sign follows the turn: counterclockwise gives a positive bulge, clockwise a negative
            // one.
            return cross > 0 ? bulge : -bulge;
        }

        /// <summary>
        /// 桩号显示格式化："K0+123.456"。
        /// </summary>
        public static string FormatStation(double station)
        {
            // The sign is placed in front of the K and the parts are formatted from the absolute
            // value. Example: 1234.5 gives "K1+234.500", -12.3 gives "-K0+012.300".
            string sign = station < 0 ? "-" : string.Empty;
            double s = Math.Abs(station);
            int km = (int)Math.Floor(s / 1000d);
            double rest = Math.Round(s - km * 1000d, 3);
            if (rest >= 1000d)
            {
                km++;
                rest -= 1000d;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0}K{1}+{2:000.000}", sign, km, rest);
        }

        /// <summary>
        /// 按 Station 做分段线性插值。
        /// </summary>
        public static double Interpolate(IReadOnlyList<(double Station, double Value)> samples, double station)
        {
            // Samples must be in ascending Station order. An empty list gives 0 and a single
            // sample gives its value at every station.
            if (samples == null || samples.Count == 0)
            {
                return 0;
            }

            if (samples.Count == 1)
            {
                return samples[0].Value;
            }

            // Stations outside the sampled range are clamped to the end values, with no
            // extrapolation: (0,10),(100,20) gives 10 at -5 and 20 at 150.
            if (station <= samples[0].Station)
            {
                return samples[0].Value;
            }

            if (station >= samples[samples.Count - 1].Station)
            {
                return samples[samples.Count - 1].Value;
            }

            for (int i = 1; i < samples.Count; i++)
            {
                // Stops at the first sample whose station is not below the query. For
                // (0,10),(100,20) at station 25 that is i = 1, so t = 0.25 and the result is 12.5.
                if (!(station > samples[i].Station))
                {
                    var a = samples[i - 1];
                    var b = samples[i];
                    double span = b.Station - a.Station;
                    // Two samples at the same station would divide by zero, so the later sample's
                    // value wins.
                    if (Math.Abs(span) < 1e-12)
                    {
                        return b.Value;
                    }

                    double t = (station - a.Station) / span;
                    return a.Value + (b.Value - a.Value) * t;
                }
            }

            return samples[samples.Count - 1].Value;
        }
    }

    /// <summary>
    /// 中线上某一点的采样结果。
    /// 曲率 = 1/R，直线为 0；方位角指向前进方向（正北 0°，顺时针）。
    /// </summary>
    public readonly struct AlignmentPoint
    {
        public AlignmentPoint(Pt2 point, double azimuth, double curvature)
        {
            Point = point;
            Azimuth = azimuth;
            Curvature = curvature;
        }

        public readonly Pt2 Point;

        /// <summary>
        /// 前进方向，单位 rad，范围 [0, 2π)。
        /// </summary>
        public readonly double Azimuth;

        /// <summary>
        /// 1/R，右转为正、左转为负、直段为 0。
        /// </summary>
        public readonly double Curvature;

        /// <summary>
        /// Uses the same 1e-15 threshold as AlignmentMath.RadiusOf, so a straight reports +∞.
        /// </summary>
        public double Radius => Math.Abs(Curvature) < 1e-15 ? double.PositiveInfinity : 1d / Math.Abs(Curvature);

        public Pt2 LeftNormal => AlignmentMath.LeftNormal(Azimuth);

        public override string ToString() =>
            $"{Point} az={AlignmentMath.RadToDeg(Azimuth):0.####}° R={Radius:0.###}";
    }

    /// <summary>
    /// 一段连续线元：直线 / 圆曲线 / 缓和曲线（回旋线，曲率线性变化）。
    /// 直段/圆曲段解析求点，缓线段走 Simpson 积分。
    /// </summary>
    public sealed class AlignmentElement
    {
        /// <summary>
        /// Target length of one Simpson interval, in station units, used by SpiralAt.
        /// </summary>
        private const double IntegrationStep = 2d;

        public AlignmentElementKind Kind { get; private set; }

        public double StartStation { get; private set; }

        public double Length { get; private set; }

        public Pt2 StartPoint { get; private set; }

        public double StartAzimuth { get; private set; }

        public double StartCurvature { get; private set; }

        public double EndCurvature { get; private set; }

        /// <summary>
        /// Derived from StartStation and Length, so it can never disagree with them.
        /// </summary>
        public double EndStation => StartStation + Length;

        private AlignmentElement()
        {
        }

        /// <summary>
        /// The factories clamp a negative length to 0 and normalise the start azimuth, so elements
        /// built by them always have Length ≥ 0 and StartAzimuth in [0, 2π).
        /// </summary>
        public static AlignmentElement Line(double startStation, Pt2 startPoint, double startAzimuth, double length) =>
            new AlignmentElement
            {
                Kind = AlignmentElementKind.Line,
                StartStation = startStation,
                Length = Math.Max(0, length),
                StartPoint = startPoint,
                StartAzimuth = AlignmentMath.NormalizeAzimuth(startAzimuth),
                StartCurvature = 0,
                EndCurvature = 0,
            };

        /// <summary>
        /// 右偏为正半径。方位角约定同 AlignmentMath：正北 0°，顺时针为正。
        /// </summary>
        public static AlignmentElement Arc(double startStation, Pt2 startPoint, double startAzimuth, double signedRadius, double length)
        {
            // A zero radius would mean infinite curvature; a straight must be built with Line
            // instead.
            if (Math.Abs(signedRadius) < 1e-9)
            {
                throw new ArgumentException("圆曲线半径不能为 0", nameof(signedRadius));
            }

            // The sign of the radius carries through to the curvature, which ArcAt uses to put the
            // centre on the right (+) or the left (-).
            double curvature = 1d / signedRadius;
            return new AlignmentElement
            {
                Kind = AlignmentElementKind.Arc,
                StartStation = startStation,
                Length = Math.Max(0, length),
                StartPoint = startPoint,
                StartAzimuth = AlignmentMath.NormalizeAzimuth(startAzimuth),
                StartCurvature = curvature,
                EndCurvature = curvature,
            };
        }

        /// <summary>
        /// 回旋线（缓和曲线），曲率从 startCurvature 线性变化到 endCurvature。
        /// </summary>
        public static AlignmentElement Spiral(double startStation, Pt2 startPoint, double startAzimuth,
            double startCurvature, double endCurvature, double length) =>
            new AlignmentElement
            {
                Kind = AlignmentElementKind.Spiral,
                StartStation = startStation,
                Length = Math.Max(0, length),
                StartPoint = startPoint,
                StartAzimuth = AlignmentMath.NormalizeAzimuth(startAzimuth),
                StartCurvature = startCurvature,
                EndCurvature = endCurvature,
            };

        /// <summary>
        /// A 1e-9 tolerance at both ends means a station on a shared boundary belongs to both
        /// adjacent elements.
        /// </summary>
        public bool Contains(double station) => station >= StartStation - 1e-9 && station <= EndStation + 1e-9;

        public AlignmentPoint At(double station)
        {
            // Clamps into the element: for StartStation 100 and Length 50, station 170 returns the
            // end point and station 90 returns the start point.
            double s = Math.Max(0, Math.Min(Length, station - StartStation));
            return Kind switch
            {
                AlignmentElementKind.Line => new AlignmentPoint(
                    AlignmentMath.Offset(StartPoint, StartAzimuth, s), StartAzimuth, 0),
                AlignmentElementKind.Arc => ArcAt(s),
                _ => SpiralAt(s),
            };
        }

        /// <summary>
        /// 按固定步长采样，返回本元素内的几何点。
        /// </summary>
        public IEnumerable<AlignmentPoint> Sample(double step)
        {
            // A zero-length element yields a single point instead of a duplicate start and end.
            if (Length <= 1e-9)
            {
                yield return At(StartStation);
                yield break;
            }

            // A step of zero or less makes the stride the whole length, so only the start and end
            // are produced. Example: Length 50, step 20 gives count 3 and stations 0, 20, 40, then
            // 50.
            double stride = step <= 1e-6 ? Length : step;
            int count = (int)Math.Ceiling(Length / stride);
            yield return At(StartStation);
            for (int i = 1; i < count; i++)
            {
                yield return At(StartStation + i * stride);
            }

            yield return At(EndStation);
        }

        /// <summary>
        /// 用弦误差（米）决定分段长度，分段长度见 <see cref="SegmentLengthFor"/>。
        /// </summary>
        public IEnumerable<AlignmentPoint> SampleByTolerance(double chordTolerance, double maxSegment = 20d)
        {
            if (Length <= 1e-9)
            {
                yield return At(StartStation);
                yield break;
            }

            // The stride is the same across the whole element, taken from its tightest curvature.
            double segment = SegmentLengthFor(chordTolerance, maxSegment);
            int count = (int)Math.Ceiling(Length / segment);
            yield return At(StartStation);
            for (int i = 1; i < count; i++)
            {
                double s = StartStation + i * segment;
                // Floating error in i·segment could land just before EndStation; stopping here
                // avoids a near-duplicate point next to the end point.
                if (s >= EndStation - 1e-9)
                {
                    break; // 防止最后一段被切成极短段
                }
                yield return At(s);
            }

            yield return At(EndStation);
        }

        /// <summary>
        /// 给定弦误差阈值和最长段长，返回本元素适合的采样步长。
        /// 取 |start|/|end| 曲率里更大的那个算最严苛的精度。
        /// 该算法对缓和曲线（曲率从 0 涨到 1/Rc）会自动铺更密的点。
        /// </summary>
        public double SegmentLengthFor(double chordTolerance, double maxSegment = 20d)
        {
            // A non-positive maxSegment falls back to 20, the same as the default.
            double cap = maxSegment <= 1e-6 ? 20d : maxSegment;
            // A spiral uses the larger of its end curvatures, so the stride that suits the tight
            // end is used along its whole length.
            double maxKappa = Math.Max(Math.Abs(StartCurvature), Math.Abs(EndCurvature));
            if (maxKappa < 1e-12)
            {
                return cap; // 直线随便铺宽
            }

            double radius = 1d / maxKappa;
            if (chordTolerance <= 1e-9)
            {
                return cap;
            }

            // θ = L/R；求 L 使矢高 R * (1 - cos(θ/2)) = tolerance
            double sinHalf = 1d - chordTolerance / radius;
            // Reached only when the tolerance exceeds the diameter 2R, where no arc chord can have
            // that much error.
            if (sinHalf <= -1d)
            {
                return cap; // 容差比直径还大，用默认 cap
            }
            if (sinHalf >= 1d)
            {
                return cap;
            }

            double theta = 2d * Math.Acos(sinHalf);
            double length = radius * theta;
            if (double.IsNaN(length) || length <= 1e-9)
            {
                return cap;
            }

            return Math.Min(length, cap);
        }

        private AlignmentPoint ArcAt(double s)
        {
            // Example: start (0,0), azimuth 0, radius +100 and s = 50π give a centre at (100,0), a
            // rotation of -π/2, the point (100,100) and azimuth π/2 (east).
            double radius = 1d / Math.Abs(StartCurvature);
            int sign = Math.Sign(StartCurvature);

            // 圆心在起点右（sign=+1）或左（sign=-1）法向上 radius 处
            Pt2 center = StartPoint + AlignmentMath.RightNormal(StartAzimuth) * (sign * radius);
            // Vector from the centre to the start point; rotating it by the swept angle gives the
            // point at s.
            double dx = StartPoint.X - center.X;
            double dy = StartPoint.Y - center.Y;
            double angle = s / radius;

            // 绕圆心旋转角（数学上逆时针为正）：右转 = -angle，左转 = +angle
            double rotation = -sign * angle;
            double cos = Math.Cos(rotation);
            double sin = Math.Sin(rotation);
            Pt2 point = new Pt2(
                center.X + dx * cos - dy * sin,
                center.Y + dx * sin + dy * cos);
            // Heading grows by the swept angle for a right turn and shrinks for a left turn,
            // matching the sign convention of the curvature.
            double azimuth = AlignmentMath.NormalizeAzimuth(StartAzimuth + sign * angle);
            return new AlignmentPoint(point, azimuth, StartCurvature);
        }

        private AlignmentPoint SpiralAt(double s)
        {
            // At s ≈ 0 the integral is zero, so the start state is returned without running the
            // loop.
            if (s <= 1e-12)
            {
                return new AlignmentPoint(StartPoint, StartAzimuth, StartCurvature);
            }

            double k0 = StartCurvature;
            double k1 = EndCurvature;
            // Keeps the curvature-rate divisions finite even for a zero-length spiral.
            double length = Math.Max(Length, 1e-9);

            // Simpson：沿行进方向（azimuth）对 cos/sin(θ(x)) 积分
            int steps = (int)Math.Ceiling(s / IntegrationStep);
            if (steps < 2)
            {
                steps = 2;
            }
            if (steps % 2 != 0)
            {
                steps++; // Simpson 需要偶数段
            }
            // The cap bounds the work per call; beyond 4000 m the interval just grows longer than
            // IntegrationStep.
            if (steps > 2000)
            {
                steps = 2000;
            }

            double h = s / steps;
            double sinSum = 0;
            double cosSum = 0;
            for (int i = 0; i <= steps; i++)
            {
                double x = i * h;
                // Heading is the integral of a curvature that is linear in x: θ(x) = θ0 + k0·x +
                // (k1 - k0)·x²/(2L).
                double theta = StartAzimuth + k0 * x + (k1 - k0) * x * x / (2d * length);
                // Simpson weights 1, 4, 2, 4, …, 4, 1 across the even number of intervals.
                double coef = i == 0 || i == steps ? 1 : (i % 2 == 1 ? 4d : 2d);
                sinSum += coef * Math.Sin(theta);
                cosSum += coef * Math.Cos(theta);
            }

            // Azimuth is measured from north, so the east offset integrates sin θ and the north
            // offset integrates cos θ.
            double dx = sinSum * h / 3d;
            double dy = cosSum * h / 3d;
            // Curvature at s is the linear blend between the end curvatures, and the azimuth is
            // θ(s) from the same formula as the loop.
            double curvature = k0 + (k1 - k0) * (s / length);
            double finalAzimuth = StartAzimuth + k0 * s + (k1 - k0) * s * s / (2d * length);

            return new AlignmentPoint(
                new Pt2(StartPoint.X + dx, StartPoint.Y + dy),
                AlignmentMath.NormalizeAzimuth(finalAzimuth),
                curvature);
        }
    }
}
