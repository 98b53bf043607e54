/*
 * Maps the measure enum to its display words and parses typed text back into the enum.
 * MeasureWords gives the words by stored value, MeasureName converts enum to word, and
 * TryParseMeasure accepts a word, a unit symbol, an English name or a digit.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>量的中文名（面板 / 明细表用）与反解。</summary>
public static class QtyTagNames
{
    /// <summary>定义表可填写的量口语 —— 「自动」在最前，按顺序 = 存储值 0~4。</summary>
    public static readonly string[] MeasureWords = { "自动", "体积", "面积", "长度", "计数" };

    /// <summary>量的中文名。</summary>
    public static string MeasureName(QtyMeasure mode) => mode switch
    {
        QtyMeasure.Volume => "体积",
        QtyMeasure.Area => "面积",
        QtyMeasure.Length => "长度",
        QtyMeasure.Count => "计数",
        _ => "自动",
    };

    /// <summary>按书面语句尝试还原枚举 —— 定义表里写「体积」「m³」「1」都认，
    /// 不认识的返回 false（调用方落到 Auto），绝不抛。</summary>
    public static bool TryParseMeasure(string text, out QtyMeasure mode)
    {
        mode = QtyMeasure.Auto;
        // Blank input counts as a successful parse to Auto, so false is returned only for
        // non-blank text that is not recognised.
        if (string.IsNullOrWhiteSpace(text)) return true;
        // Matching is exact after trimming, so "Volume" or "M3" is not recognised and returns
        // false; a bare "m" means Length.
        switch (text.Trim())
        {
            case "0":
            case "自动":
            case "auto": return true;
            case "1":
            case "体积":
            case "m³":
            case "m3":
            case "volume": mode = QtyMeasure.Volume; return true;
            case "2":
            case "面积":
            case "m²":
            case "m2":
            case "area": mode = QtyMeasure.Area; return true;
            case "3":
            case "长度":
            case "m":
            case "length": mode = QtyMeasure.Length; return true;
            case "4":
            case "计数":
            case "个":
            case "count": mode = QtyMeasure.Count; return true;
            default: return false;
        }
    }
}
