/*
 * Plain rule settings for municipal takeoff. A road rule pairs a layer filter with a list of
 * structure layers, each carrying its own item code, unit and thickness. Pipe and block rules each
 * hold a single item, with a default unit of m or 座.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 道路：结构层一层一个构件。各层厚度 → 各自面积 × 各自定额 → 累加，
/// 是市政量计算最常见的错误来源（只算面层就出去了，缺了基层垫层）。
/// </summary>
public sealed class MunicipalStructureLayer
{
    /// <summary>定额编码。</summary>
    public string? ItemCode { get; set; }

    /// <summary>定额名称。</summary>
    public string? ItemName { get; set; }

    /// <summary>计量单位：道路按 m²。</summary>
    public string? Unit { get; set; }

    /// <summary>这一层的设计厚度</summary>
    public double Thickness { get; set; }

    /// <summary>
    /// Case-insensitive match on "m2", so a null Unit gives false; JsonIgnore keeps this derived
    /// flag out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool ByArea => string.Equals(Unit, "m2", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// 单层规则：按层名命中 → 一组定额（面层/基层/垫层各一条）。
/// </summary>
public sealed class MunicipalRoadRule
{
    public string? LayerContains { get; set; }

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<MunicipalStructureLayer> Structure { get; set; } = new();
}

/// <summary>管道规则：按图层名命中。</summary>
public sealed class MunicipalPipeRule
{
    public string? LayerContains { get; set; }

    public string? ItemCode { get; set; }

    public string? ItemName { get; set; }

    public string Unit { get; set; } = "m";
}

/// <summary>块规则（井盖 / 护栏 / 标志 / 树）。</summary>
public sealed class MunicipalBlockRule
{
    public string? BlockContains { get; set; }

    public string? LayerContains { get; set; }

    public string? ItemCode { get; set; }

    public string? ItemName { get; set; }

    public string Unit { get; set; } = "座";
}
