using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    /// <summary>
    /// 量纲计算器 — 将 单位+换算率 → 量纲内核 的映射逻辑独立为智能模块。
    /// 核心闭环: 单位 + 换算率 → 预期量纲 ⇔ 实体原生量纲 = 匹配成功
    /// </summary>
    public static class QuantityDimensionCalculator
    {
        /// <summary>
        /// Mass has no entity that can measure it directly. See ExpectedDim and CanMeasure.
        /// </summary>
        public enum DimKind { Count, Length, Area, Volume, Mass }

        /// <summary>
        /// 从工料量单位字符串推导量纲内核。
        /// "m3"→Volume, "m2"→Area, "m"/"延米"→Length, "kg"/"t"→Mass, "个件套只"→Count
        /// </summary>
        public static DimKind ParseUnitDim(string unit)
        {
            if (string.IsNullOrEmpty(unit)) return DimKind.Count;
            var u = unit.Trim().ToLowerInvariant();
            // The order of these checks matters. "m3" and "m2" must be tested before the
            // StartsWith("m") length rule, because "m3" also starts with "m".
            if (u.Contains("m3") || u.Contains("m³") || u.Contains("立方")) return DimKind.Volume;
            if (u.Contains("m2") || u.Contains("m²") || u.Contains("平方")) return DimKind.Area;
            // Any unit starting with "m" counts as length here, including "mm", and so do "cm", "dm",
            // "km" and "公里".
            if (u.StartsWith("m") || u == "cm" || u == "dm" || u == "km" || u.Contains("米") || u.Contains("公里")) return DimKind.Length;
            // The mass check comes after the length checks, and it matches the letter "t" only as
            // the whole unit.
            if (u.Contains("kg") || u.Contains("千克") || u == "t" || u.Contains("吨")) return DimKind.Mass;
            return DimKind.Count;
        }

        /// <summary>
        /// 从换算率的基础单位推导量纲。
        /// 格式: "{数值}{原始量测单位}/{基础单位}"
        ///   ".../m3" → Volume
        ///   ".../m2" → Area
        ///   ".../m" → Length
        ///   其他 → Count，空值 → Length
        /// </summary>
        public static DimKind ParseConvDim(string conv)
        {
            // An empty rate defaults to Length, whereas an empty unit defaults to Count in
            // ParseUnitDim.
            if (string.IsNullOrEmpty(conv)) return DimKind.Length;
            var c = conv.ToLowerInvariant();
            // "/m3" and "/m2" must be checked before "/m", which also matches them.
            if (c.Contains("/m3") || c.Contains("/m³")) return DimKind.Volume;
            if (c.Contains("/m2") || c.Contains("/m²")) return DimKind.Area;
            if (c.Contains("/m")) return DimKind.Length;
            return DimKind.Count;
        }

        /// <summary>
        /// 从换算率解析原始量测单位 — "1kg/m" → "kg", "1t/m2" → "t"
        /// 格式: ({数值}{原始量测单位}/{计价单位})
        /// </summary>
        public static string ParseConvUnit(string conv)
        {
            if (string.IsNullOrEmpty(conv)) return "";
            // Takes the letters between the leading number and the first "/". For example, "7.85
            // kg/m" gives "kg". Returns an empty string if there is no match.
            var m = Regex.Match(conv, @"[\d.]+\s*([a-zA-Zµμ]+)\s*/");
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// 合成预期量纲 — 单位为质量(kg/t)时回退从换算率分析
        /// </summary>
        public static DimKind ExpectedDim(string unit, string conv)
        {
            // A mass unit cannot be measured from geometry, so the rate's base unit decides
            // instead. For example, unit "t" with rate "1t/m3" gives Volume. Every other unit is
            // used as it stands.
            var dim = ParseUnitDim(unit);
            if (dim != DimKind.Mass)
                return dim;
            return ParseConvDim(conv);
        }

        /// <summary>
        /// 从量纲推导 QuantityType 名称
        /// </summary>
        public static string DimToQuantityType(DimKind dim)
        {
            return dim switch
            {
                DimKind.Length => "LengthSum",
                DimKind.Area => "AreaSum",
                DimKind.Volume => "VolumeSum",
                _ => "CountSum"
            };
        }

        /// <summary>
        /// 从 AutoCAD 实体推导其原生量纲内核
        /// </summary>
        public static DimKind EntityDim(Entity entity)
        {
            // Solid3d — 任何3D实体都是体积量纲
            if (entity is Solid3d) return DimKind.Volume;
            // Region — 闭合面域，面积量纲
            if (entity is Region) return DimKind.Area;
            // 闭合 Polyline / Circle / Ellipse — 面积量纲
            if (entity is Polyline pl) return pl.Closed ? DimKind.Area : DimKind.Length;
            // Circles and ellipses are always treated as closed shapes.
            if (entity is Circle || entity is Ellipse) return DimKind.Area;
            // Line / Arc / Spline — 长度量纲
            if (entity is Line || entity is Arc || entity is Spline) return DimKind.Length;
            return DimKind.Count;
        }

        /// <summary>
        /// 判断实体是否能提供目标量纲的测量值
        /// </summary>
        public static bool CanMeasure(DimKind expect, Entity entity)
        {
            // The Count check must stay first, because any entity can be counted.
            if (expect == DimKind.Count) return true; // 计数类不依赖实体量纲
            if (expect == DimKind.Volume) return entity is Solid3d;
            if (expect == DimKind.Area)
                return entity is Region || entity is Circle || entity is Ellipse
                    || (entity is Polyline p && p.Closed);
            // Any polyline, open or closed, can supply a length, and so can circles and ellipses,
            // even though EntityDim reports closed shapes as Area.
            if (expect == DimKind.Length)
                return entity is Line || entity is Arc || entity is Spline
                    || entity is Polyline || entity is Circle || entity is Ellipse;
            // Mass, and any other remaining kind, accepts every entity.
            return true;
        }

        /// <summary>
        /// Mass has no name of its own here and falls through to the count label.
        /// </summary>
        public static string DimName(DimKind dim) => dim switch
        {
            DimKind.Length => "长度",
            DimKind.Area => "面积",
            DimKind.Volume => "体积",
            _ => "计数"
        };

        /// <summary>将 DimKind 枚举映射到 DimensionalCalculator.DimVector，供通用量纲计算器使用</summary>
        public static DimensionalCalculator.DimVector ToVector(DimKind kind) => kind switch
        {
            DimKind.Mass => new DimensionalCalculator.DimVector(1, 0, 0),
            DimKind.Length => new DimensionalCalculator.DimVector(0, 1, 0),
            DimKind.Area => new DimensionalCalculator.DimVector(0, 2, 0),
            DimKind.Volume => new DimensionalCalculator.DimVector(0, 3, 0),
            _ => new DimensionalCalculator.DimVector(0, 0, 0),
        };

        /// <summary>将 DimensionalCalculator.DimVector 还原为 DimKind（向后兼容）</summary>
        public static DimKind FromVector(DimensionalCalculator.DimVector dimension) =>
            dimension.Mass == 0 && dimension.Length == 0 && dimension.Time == 0 ? DimKind.Count :
            dimension.Mass == 1 && dimension.Length == 0 && dimension.Time == 0 ? DimKind.Mass :
            dimension.Mass == 0 && dimension.Length == 1 && dimension.Time == 0 ? DimKind.Length :
            dimension.Mass == 0 && dimension.Length == 2 && dimension.Time == 0 ? DimKind.Area :
            dimension.Mass == 0 && dimension.Length == 3 && dimension.Time == 0 ? DimKind.Volume :
            DimKind.Count;
    }
}
