/*
 * details.csv of a trade: one row per takeoff detail, with the trade label first so that the files
 * of several trades can be put together, and the entity handle last so a row leads back to the
 * drawing. Written as UTF-8 without BOM, quantities at each detail's decimals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>出量明细 CSV。列固定：专业,清单编码,清单名称,单位,工程量,来源,图层,类型,说明,句柄。</summary>
public static class TakeoffDetailCsv
{
    public const string Header = "专业,清单编码,清单名称,单位,工程量,来源,图层,类型,说明,句柄";

    public static void Write(string path, string trade, IEnumerable<TakeoffDetail> details)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Header);
        foreach (var d in details ?? Enumerable.Empty<TakeoffDetail>())
        {
            if (d == null) continue;
            sb.AppendLine(string.Join(",",
                TakeoffCsv.Esc(trade), TakeoffCsv.Esc(d.ItemCode), TakeoffCsv.Esc(d.ItemName), TakeoffCsv.Esc(d.Unit),
                d.Quantity.ToString("F" + Math.Max(0, d.Decimals), CultureInfo.InvariantCulture),
                TakeoffCsv.Esc(d.Source), TakeoffCsv.Esc(d.Layer), TakeoffCsv.Esc(d.Kind), TakeoffCsv.Esc(d.Note),
                TakeoffCsv.Esc(d.Handle)));
        }
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }
}
