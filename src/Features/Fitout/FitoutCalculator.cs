/*
 * Turns fit-out shapes into bill lines. Each shape is checked, matched to a bill item (its own
 * override first, otherwise the rule set's item for its kind), measured, multiplied by its count
 * and fed to a TakeoffAccumulator, which builds the summed lines and the detail records. Floors
 * and ceilings count area, walls count perimeter times the rule set's single wall height, and
 * skirting counts perimeter. Invalid or unconfigured shapes are reported in Errors and skipped
 * instead of stopping the run.
 */
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>
/// 装饰装修算量核心：构件 → 清单工程量。
/// </summary>
public sealed class FitoutResult
{
    public List<TakeoffLine> Lines { get; } = new();

    /// <summary>
    /// Holds one message per skipped shape, covering both failed checks and missing bill items.
    /// </summary>
    public List<string> Errors { get; } = new();

    public List<TakeoffDetail> Details { get; } = new();
}

public static class FitoutCalculator
{
    public static FitoutResult Calculate(FitoutRuleSet rules, IEnumerable<FitoutShape> shapes)
    {
        var result = new FitoutResult();
        // With no rules the result is empty and carries no error message.
        if (rules == null)
        {
            return result;
        }

        var acc = new TakeoffAccumulator();

        foreach (var shape in shapes ?? Enumerable.Empty<FitoutShape>())
        {
            // Shapes with a count of zero or less are dropped silently here, so Validate's count
            // message never shows up in Errors.
            if (shape == null || shape.Quantity <= 0)
            {
                continue;
            }

            var error = Validate(shape, rules.WallHeight);
            if (error != null)
            {
                result.Errors.Add($"跳过 {shape.Kind}（{shape.Code}）：{error}");
                continue;
            }

            var item = shape.ItemOverride ?? rules.ItemFor(shape.Kind);
            if (item == null)
            {
                result.Errors.Add($"{shape.Kind} 没有配置清单项（在 rules.json 的 items 里加一条）");
                continue;
            }

            // For example, a wall with a 20 m perimeter, a 3 m wall height and a count of 2 gives
            // 120 m²; the detail note shows the single-shape figures, not this product.
            var quantity = QuantityOf(shape, rules.WallHeight) * shape.Quantity;
            acc.Add(item.ItemCode, item.ItemName, item.Unit, quantity, 3, new TakeoffDetail
            {
                Source = shape.Code,
                Layer = shape.Layer,
                Kind = shape.Kind.ToString(),
                Note = shape.Kind == FitoutKind.Skirting
                    ? $"周长 {shape.Perimeter:F3} m"
                    : shape.Kind == FitoutKind.Wall
                        ? $"周长 {shape.Perimeter:F3} m × 墙高 {rules.WallHeight:F3} m"
                        : $"面积 {shape.Area:F3} m²，周长 {shape.Perimeter:F3} m"
            });
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    public static double QuantityOf(FitoutShape s, double wallHeight)
    {
        if (s == null)
        {
            return 0.0;
        }

        // Unknown kinds measure 0, but Validate rejects them before this is reached.
        return s.Kind switch
        {
            FitoutKind.Floor => s.Area,
            FitoutKind.Ceiling => s.Area,
            FitoutKind.Wall => s.Perimeter * wallHeight,
            FitoutKind.Skirting => s.Perimeter,
            _ => 0.0
        };
    }

    public static string? Validate(FitoutShape s, double wallHeight)
    {
        if (s == null)
        {
            return "构件为空";
        }

        if (s.Quantity <= 0)
        {
            return "数量必须 > 0";
        }

        // Walls are checked for perimeter before wall height, so a wall missing both reports only
        // the perimeter.
        return s.Kind switch
        {
            FitoutKind.Floor => s.Area > 0 ? null : "楼地面/天棚需要 面积>0（轮廓应为闭合多段线）",
            FitoutKind.Ceiling => s.Area > 0 ? null : "楼地面/天棚需要 面积>0（轮廓应为闭合多段线）",
            FitoutKind.Wall => s.Perimeter > 0
                ? wallHeight > 0 ? null : "墙面需要 墙高>0（在 rules.json 的 wallHeight 里设置）"
                : "墙面需要 周长>0",
            FitoutKind.Skirting => s.Perimeter > 0 ? null : "踢脚线需要 周长>0",
            _ => "未知构件类型"
        };
    }

    public static double Round(double value, int decimals) => TakeoffAccumulator.Round(value, decimals);
}

/// <summary>一个装饰工程量构件（面积 + 周长）。</summary>
public sealed class FitoutShape
{
    public string Code { get; set; } = string.Empty;

    public string Layer { get; set; } = string.Empty;

    public FitoutKind Kind { get; set; }

    public double Area { get; set; }

    public double Perimeter { get; set; }

    /// <summary>
    /// A count of 1 by default, used as a multiplier on the measured quantity.
    /// </summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// When set, this item is used in place of the rule set's item for the shape's kind.
    /// </summary>
    public FitoutItemRule? ItemOverride { get; set; }

    public override string ToString() => $"{Kind}/{Code} A={Area:F3} P={Perimeter:F3} ×{Quantity}";
}
