/*
 * Stores the precomputed curve elements at one alignment intersection point: the geometry values,
 * the stations of the five main points and their plan coordinates. Both derived properties read
 * only these fields.
 */
using System;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>交点处的曲线要素：主点桩号与主点坐标。</summary>
    public sealed class AlignmentCurve
    {
        // 预计算要素
        public int Index;
        public Pt2 Pi;           // 输入顶点
        public double PiStation; // PI 处的桩号
        public double TurnAngle; // 转角（弧度），正为右转
        public double Radius;
        public double SpiralLength;
        public double P, Q;
        public double SpiralAngle; // 缓和曲线角
        public double Tangent;
        public double CurveLength;
        public double External;
        public double Shortfall;

        // 主点桩号
        public double StationZh;  // ZH
        public double StationHy;  // HY
        public double StationQz;  // QZ
        public double StationYh;  // YH
        public double StationHz;  // HZ

        // 主点坐标（世界）
        public Pt2 Zh;  // 直缓点
        public Pt2 Hy;  // 缓圆点
        public Pt2 Qz;  // 曲线中点
        public Pt2 Yh;  // 圆缓点
        public Pt2 Hz;  // 缓直点

        /// <summary>
        /// A curve length of 1e-9 m or less counts as no curve.
        /// </summary>
        public bool HasCurve => CurveLength > 1e-9;
        /// <summary>
        /// A turn under 1e-12 rad in size reads as straight; otherwise the sign picks right or
        /// left, and the size is converted to degrees and shown with at most four decimals.
        /// </summary>
        public string TurnDescription => Math.Abs(TurnAngle) < 1e-12 ? "直行" : (TurnAngle > 0 ? "右转 " : "左转 ") + AlignmentMath.RadToDeg(Math.Abs(TurnAngle)).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "°";
    }
}
