/*
 * Computes derived takeoff quantities for axis components: paint area, insulation volume and
 * jacket area. Dimensions are multiplied by the component Scale, and insulation thickness is
 * divided by 1000. Value picks the formula from the spec's family and the requested kind. Applies
 * decides whether a derived spec should be used at all. Model3DDerivedSpec carries the per-item
 * metadata, and its Kind selects the Value branch.
 */
using System;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>构件建模标准 TC3D-S：派生清单项（油漆 / 保温 / 保护层），驱动清单工程量</summary>
    public sealed class Model3DDerivedSpec
    {
        public Model3DDerivedKind Kind { get; set; }
        public string Key { get; set; }
        public string Title { get; set; }
        public string Unit { get; set; } = "m2";
        public string Formula { get; set; }
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        /// <summary>只有绝热厚度 > 0 时才出保温/保护层项（油漆只看尺寸）</summary>
        public bool RequiresInsulation { get; set; } = false;
    }

    /// <summary>
    /// 派生清单的计算（油漆 / 保温 / 保护层）。
    /// 圆管（长度 L、外径 d、绝热厚 t，f = 1.033 t）：
    ///   油漆    = π d L
    ///   保温    = π (d + f) f L
    ///   保护层  = π (d + 2.1 t + 0.0082) L
    /// </summary>
    public static class Model3DDerived
    {
        /// <summary>保温层厚度系数</summary>
        public const double InsulationFactor = 1.033;

        /// <summary>保护层厚度系数</summary>
        public const double JacketFactor = 2.1;

        /// <summary>保护层的附加余量（m）</summary>
        public const double BindingWireMeter = 0.0082;

        public const double LayeredThresholdMillimeter = 100d;

        /// <summary>
        /// 按族计算派生工程量：单位长度的量 × 轴线长度 × 数量；轴线矩形与轴线圆管之外的族返回 0。
        /// </summary>
        public static double Value(Model3DComponent? component, Model3DKindSpec spec, Model3DDerivedKind kind)
        {
            // Missing component or spec yields zero rather than an exception.
            if (component is null || spec is null) return 0.0;

            // Length below 1e-9 after scaling counts as no length, so nothing is produced.
            var length = component.AxisLength * component.Scale;
            if (length <= 1e-9) return 0.0;
            // Quantity 0 or negative is treated as 1.
            var qty = Math.Max(1, component.Quantity);
            // Negative thickness is clamped to 0. The divide by 1000 is fixed and does not use
            // Scale, unlike width, height and diameter.
            var thickness = Math.Max(0, component.InsulationThickness) / 1000.0;

            // 保温/保护只在有厚度时出。油漆不看厚度。
            if ((kind == Model3DDerivedKind.InsulationVolume || kind == Model3DDerivedKind.JacketArea)
                && thickness <= 1e-9)
            {
                return 0.0;
            }

            switch (spec.Family)
            {
                case Model3DFamily.AxisRect:
                {
                    var width = component.Width * component.Scale;
                    var height = component.Height * component.Scale;
                    if (width <= 1e-9 || height <= 1e-9) return 0.0;
                    switch (kind)
                    {
                        case Model3DDerivedKind.PaintArea:
                            // 截面周长 × 长度
                            return 2.0 * (width + height) * length * qty;
                        case Model3DDerivedKind.InsulationVolume:
                        {
                            // Example: width 0.5, height 0.3, t 0.05 gives outer 0.05165 and area
                            // 2·0.8·0.05165 + 4·0.05165² ≈ 0.0933 per unit length.
                            var outer = InsulationFactor * thickness;
                            // 四面 + 四角
                            var area = 2.0 * (width + height) * outer + 4.0 * outer * outer;
                            return area * length * qty;
                        }
                        case Model3DDerivedKind.JacketArea:
                        {
                            // Example with the same section: outer = 2.1·0.05 + 0.0082 = 0.1132,
                            // so area = 2·(0.5+0.1132+0.3+0.1132) ≈ 2.053 per unit length.
                            var outer = JacketFactor * thickness + BindingWireMeter;
                            // 周长沿外皮走一圈
                            var area = 2.0 * (width + outer + (height + outer));
                            return area * length * qty;
                        }
                    }
                    // A derived kind not handled above falls out of the switch and returns 0.
                    break;
                }

                case Model3DFamily.AxisRing:
                {
                    var outer0 = component.Diameter * component.Scale;
                    if (outer0 <= 1e-9) return 0.0;
                    switch (kind)
                    {
                        case Model3DDerivedKind.PaintArea:
                            return Math.PI * outer0 * length * qty;
                        case Model3DDerivedKind.InsulationVolume:
                        {
                            // Example: d 0.1, t 0.04 gives f 0.04132 and π·0.14132·0.04132 ≈
                            // 0.01835 per unit length.
                            var oDiam = InsulationFactor * thickness;
                            var area = Math.PI * (outer0 + oDiam) * oDiam;
                            return area * length * qty;
                        }
                        case Model3DDerivedKind.JacketArea:
                        {
                            // Example: d 0.1, t 0.04 gives jDiam 0.1 + 0.084 + 0.0082 = 0.1922, so
                            // about 0.604 per unit length.
                            var jDiam = outer0 + JacketFactor * thickness + BindingWireMeter;
                            return Math.PI * jDiam * length * qty;
                        }
                    }
                    break;
                }
            }
            // Every family other than AxisRect and AxisRing yields 0.
            return 0.0;
        }

        /// <summary>适用性：没有厚度却派出保温/保护项 = 参数缺失</summary>
        public static bool Applies(Model3DDerivedSpec? derived, Model3DComponent? component)
        {
            // Only the insulation flag is checked here. Zero dimensions still pass, and Value
            // returns 0 for them.
            if (derived is null || component is null) return false;
            if (derived.RequiresInsulation && component.InsulationThickness <= 0) return false;
            return true;
        }
    }
}
