/*
 * Sums quantities into bill lines. Add puts one contribution under its item code and unit (codes
 * and units compare trimmed and ignoring case), keeps the detail with the item fields filled in,
 * and Build returns one line per code and unit, ordered by code, each summed unrounded and then
 * rounded once to the largest decimals seen for it, with the number of contributions as Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>清单量累加器：按清单编码（+单位）汇总，最后统一舍入。</summary>
public sealed class TakeoffAccumulator
{
    private sealed class Sum
    {
        public TakeoffLine Line = new TakeoffLine();
        public double Raw;
    }

    private readonly Dictionary<string, Sum> _sums = new Dictionary<string, Sum>(StringComparer.OrdinalIgnoreCase);
    private readonly List<TakeoffDetail> _details = new List<TakeoffDetail>();

    /// <summary>加进来的明细，按加入顺序。</summary>
    public List<TakeoffDetail> Details => _details;

    /// <summary>
    /// Adds one contribution. The quantity is summed unrounded; the detail (when given) gets the
    /// item code, name, unit, decimals and its own quantity rounded to those decimals.
    /// </summary>
    public void Add(string itemCode, string itemName, string unit, double quantity, int decimals, TakeoffDetail detail = null)
    {
        var code = (itemCode ?? string.Empty).Trim();
        var u = (unit ?? string.Empty).Trim();
        var key = code + "\u0001" + u;
        if (!_sums.TryGetValue(key, out var sum))
        {
            sum = new Sum();
            sum.Line.ItemCode = code;
            sum.Line.ItemName = itemName ?? string.Empty;
            sum.Line.Unit = u;
            sum.Line.Decimals = decimals;
            _sums[key] = sum;
        }
        sum.Raw += quantity;
        sum.Line.Count++;
        // 同一项里位数取最大，免得 3 位的量被 0 位的舍掉
        if (decimals > sum.Line.Decimals) sum.Line.Decimals = decimals;
        if (string.IsNullOrEmpty(sum.Line.ItemName) && !string.IsNullOrEmpty(itemName)) sum.Line.ItemName = itemName;

        if (detail == null) return;
        detail.ItemCode = code;
        detail.ItemName = itemName ?? string.Empty;
        detail.Unit = u;
        detail.Decimals = decimals;
        detail.Quantity = Round(quantity, decimals);
        _details.Add(detail);
    }

    /// <summary>汇总行：按清单编码排序，工程量在汇总后舍入一次。</summary>
    public List<TakeoffLine> Build()
    {
        var lines = new List<TakeoffLine>();
        foreach (var sum in _sums.Values
                     .OrderBy(s => s.Line.ItemCode, StringComparer.Ordinal)
                     .ThenBy(s => s.Line.Unit, StringComparer.OrdinalIgnoreCase))
        {
            lines.Add(new TakeoffLine
            {
                ItemCode = sum.Line.ItemCode,
                ItemName = sum.Line.ItemName,
                Unit = sum.Line.Unit,
                Decimals = sum.Line.Decimals,
                Quantity = Round(sum.Raw, sum.Line.Decimals),
                Count = sum.Line.Count,
            });
        }
        return lines;
    }

    /// <summary>四舍五入（0.5 进位，不用银行家舍入），位数限定在 0~15。</summary>
    public static double Round(double value, int decimals)
        => Math.Round(value, Math.Max(0, Math.Min(15, decimals)), MidpointRounding.AwayFromZero);
}
