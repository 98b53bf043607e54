/*
 * Defines the JSON shape of a quantity-takeoff catalogue file for System.Text.Json. It covers
 * catalogue items that map a code to unit, measure, grouping, factors and derivation, plus
 * deduction rules and host-grouped direction rules. Property initializers supply the defaults used
 * when a key is absent from the JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>单个因子项 = 类型 + 来源 + 系数。</summary>
    public sealed class QtoFactorTerm
    {
        [JsonPropertyName("kind")] public string Kind { get; set; }
        [JsonPropertyName("source")] public string Source { get; set; }
        /// <summary>
        /// Defaults to 1 when "value" is omitted from the JSON.
        /// </summary>
        [JsonPropertyName("value")] public double Value { get; set; } = 1;
    }

    /// <summary>映射表的一行。</summary>
    public sealed class QtoCatalogItem
    {
        [JsonPropertyName("code")] public string Code { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("unit")] public string Unit { get; set; }
        [JsonPropertyName("measure")] public string Measure { get; set; }
        [JsonPropertyName("direction")] public string Direction { get; set; }
        /// <summary>台账分组。</summary>
        [JsonPropertyName("group")] public string Group { get; set; }
        /// <summary>
        /// An absent "netness" means gross; only "net" in any letter case makes IsNet true, so
        /// unknown values and null also count as gross.
        /// </summary>
        [JsonPropertyName("netness")] public string Netness { get; set; } = "gross";
        [JsonPropertyName("geometryKind")] public string GeometryKind { get; set; } = "solid";
        /// <summary>
        /// Factor defaults to 1, while DeriveValue below defaults to 0 when omitted.
        /// </summary>
        [JsonPropertyName("factor")] public double Factor { get; set; } = 1;
        [JsonPropertyName("factorPolicy")] public string FactorPolicy { get; set; }
        /// <summary>
        /// Factors and Scope have no initializer, so they are null, not empty, when the JSON leaves
        /// them out.
        /// </summary>
        [JsonPropertyName("factors")] public List<QtoFactorTerm> Factors { get; set; }
        /// <summary>推导公式。</summary>
        [JsonPropertyName("derive")] public string Derive { get; set; }
        [JsonPropertyName("deriveParam")] public string DeriveParam { get; set; }
        /// <summary>推导系数</summary>
        [JsonPropertyName("deriveValue")] public double DeriveValue { get; set; }

        /// <summary>是否「净量」。</summary>
        public bool IsNet => string.Equals(Netness, "net", StringComparison.OrdinalIgnoreCase);
        [JsonPropertyName("material")] public string Material { get; set; }
        [JsonPropertyName("deduction")] public string Deduction { get; set; }
        [JsonPropertyName("scope")] public List<string> Scope { get; set; }
        /// <summary>
        /// With Code "A", Name "B", Unit "m3", Measure "volume" and no Direction this gives "A
        /// B（m3/volume）"; a Direction adds "/" and its text.
        /// </summary>
        public override string ToString() => $"{Code} {Name}（{Unit}/{Measure}{(Direction == null ? "" : "/" + Direction)}）";
    }

    /// <summary>扣减规则。</summary>
    public sealed class QtoDeductionRule
    {
        [JsonPropertyName("code")] public string Code { get; set; }
        [JsonPropertyName("volume")] public string Volume { get; set; }

        /// <summary>计算方式（默认 contact）</summary>
        [JsonPropertyName("measure")] public string Measure { get; set; } = "contact";
        [JsonPropertyName("minArea")] public double MinArea { get; set; }
        [JsonPropertyName("note")] public string Note { get; set; }

        /// <summary>宿主。</summary>
        [JsonPropertyName("host")] public string Host { get; set; }
    }

    /// <summary>按宿主分组的扣减规则。</summary>
    public sealed class QtoDirectionRule
    {
        [JsonPropertyName("host")] public string Host { get; set; }
        [JsonPropertyName("rule")] public string Rule { get; set; }
        /// <summary>
        /// Both lists start empty, so a direction entry without "deduct" or "scope" yields an empty
        /// list; an explicit JSON null still replaces it with null.
        /// </summary>
        [JsonPropertyName("deduct")] public List<string> Deduct { get; set; } = new List<string>();
        [JsonPropertyName("scope")] public List<string> Scope { get; set; } = new List<string>();
    }

    /// <summary>映射表文件。</summary>
    public sealed class QtoCatalogFile
    {
        [JsonPropertyName("schema")] public string Schema { get; set; }
        [JsonPropertyName("ruleSetId")] public string RuleSetId { get; set; }
        /// <summary>
        /// Missing top-level sections likewise deserialize to empty lists, so Items, Rules and
        /// Directions can be enumerated without a null check unless the JSON sets them to null.
        /// </summary>
        [JsonPropertyName("items")] public List<QtoCatalogItem> Items { get; set; } = new List<QtoCatalogItem>();
        [JsonPropertyName("rules")] public List<QtoDeductionRule> Rules { get; set; } = new List<QtoDeductionRule>();
        [JsonPropertyName("directions")] public List<QtoDirectionRule> Directions { get; set; } = new List<QtoDirectionRule>();
    }
}
