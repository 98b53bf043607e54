/*
 * Turns flat fitout shapes into bill-of-quantities lines. Calculate skips empty shapes and asks
 * Validate for a rejection reason. It then picks an item rule, trying the shape's override before
 * the rule set's entry for its kind, and adds QuantityOf times the shape count to a
 * TakeoffAccumulator at 3 decimals. Rejected shapes become messages in Errors, so one bad shape
 * does not stop the rest. The rule set's single WallHeight is used both for validating walls and
 * for computing them.
 */
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>
/// 装饰装修构件的量计算（纯逻辑，离线可测）。
///
/// 每种构件只有两个量会被取走：
///   面积 Area（来自闭合轮廓）→ 楼地面 / 天棚清单的「计量单位」
///   周长 Perimeter（来自线） → 墙面（× 墙高）/ 踢脚线 的「计量单位」
///
/// 装饰端没有体积清单，所以不区分体积/面积/长度三路，
/// 但区分「轮廓量」和「线量」——否则墙面会拿闭合轮廓去求周长。
/// </summary>
public static class FitoutCalculator
{
    public static FitoutResult Calculate(FitoutRuleSet rules, IEnumerable<FitoutShape> shapes)
    {
        var result = new FitoutResult();
        // A null rule set returns an empty result with no error message, because wall height and
        // item lookup both come from it.
        if (rules is null) return result;

        var acc = new TakeoffAccumulator();
        foreach (var s in shapes ?? Enumerable.Empty<FitoutShape>())
        {
            // Shapes with a count of 0 or less are dropped silently here, so Validate's count
            // message is never produced through Calculate.
            if (s is null || s.Quantity <= 0) continue;
            var problem = Validate(s, rules.WallHeight);
            if (problem != null)
            {
                result.Errors.Add($"跳过 {s.Kind}（{s.Code}）：{problem}");
                continue;
            }

            // A per-shape override wins even when the kind also has a configured rule.
            var rule = s.ItemOverride ?? rules.ItemFor(s.Kind);
            if (rule is null)
            {
                result.Errors.Add($"{s.Kind} 没有配置清单项（在 rules.json 的 items 里加一条）");
                continue;
            }

            // Example: a Wall with Perimeter 12.5, WallHeight 2.8 and Quantity 2 gives 12.5 × 2.8
            // × 2 = 70.
            var qty = QuantityOf(s, rules.WallHeight) * s.Quantity;
            // The detail note records the inputs behind the quantity, following QuantityOf's
            // branches: perimeter for skirting, perimeter × wall height for walls, and area plus
            // perimeter otherwise.
            acc.Add(rule.ItemCode, rule.ItemName, rule.Unit, qty, 3,
                new TakeoffDetail
                {
                    Source = s.Code,
                    Layer = s.Layer,
                    Kind = s.Kind.ToString(),
                    Note = s.Kind == FitoutKind.Skirting ? $"周长 {s.Perimeter:F3} m"
                         : s.Kind == FitoutKind.Wall ? $"周长 {s.Perimeter:F3} m × 墙高 {rules.WallHeight:F3} m"
                         : $"面积 {s.Area:F3} m²，周长 {s.Perimeter:F3} m",
                });
        }
        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    /// <summary>
    /// 每种构件的量取哪一个。
    /// — 楼地面 / 天棚     → 轮廓面积
    /// — 墙面              → 周长 × 墙高（不扣洞口）
    /// — 踢脚线            → 周长
    /// </summary>
    public static double QuantityOf(FitoutShape s, double wallHeight)
    {
        if (s is null) return 0;
        // Returns the quantity for one shape, before it is multiplied by Quantity; kinds other
        // than the four listed give 0.
        switch (s.Kind)
        {
            case FitoutKind.Floor:
            case FitoutKind.Ceiling:
                return s.Area;
            case FitoutKind.Wall:
                return s.Perimeter * wallHeight;
            case FitoutKind.Skirting:
                return s.Perimeter;
            default:
                return 0;
        }
    }

    /// <returns>构件不可算量时返回原因，否则 null。</returns>
    public static string Validate(FitoutShape s, double wallHeight)
    {
        if (s is null) return "构件为空";
        if (s.Quantity <= 0) return "数量必须 > 0";
        // Checks run in order and the first failure is returned, so a wall with zero perimeter
        // reports that before any wall-height problem.
        switch (s.Kind)
        {
            case FitoutKind.Floor:
            case FitoutKind.Ceiling:
                return s.Area > 0 ? null : "楼地面/天棚需要 面积>0（轮廓应为闭合多段线）";
            case FitoutKind.Wall:
                if (s.Perimeter <= 0) return "墙面需要 周长>0";
                return wallHeight > 0 ? null : "墙面需要 墙高>0（在 rules.json 的 wallHeight 里设置）";
            case FitoutKind.Skirting:
                return s.Perimeter > 0 ? null : "踢脚线需要 周长>0";
            default:
                return "未知构件类型";
        }
    }

    public static double Round(double value, int decimals) => TakeoffAccumulator.Round(value, decimals);
}

/// <summary>一个构件的几何：装饰清单里能被取走的量只有这两个（面积、周长）。</summary>
public sealed class FitoutShape
{
    public string Code { get; set; } = string.Empty;
    public string Layer { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, so a shape with no explicit count is taken once.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public FitoutKind Kind { get; set; }
    public double Area { get; set; }
    public double Perimeter { get; set; }
    /// <summary>这一条单独指定了清单项时，覆盖按构件种类规则查到的结果。</summary>
    public FitoutItemRule ItemOverride { get; set; }
    public override string ToString() => $"{Kind}/{Code} A={Area:F3} P={Perimeter:F3} ×{Quantity}";
}
