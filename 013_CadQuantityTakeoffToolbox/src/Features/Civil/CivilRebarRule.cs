/*
 * Holds the reinforcement settings of one member as flat properties with fixed snake_case JSON
 * names, plus two derived values that are kept out of JSON. Copies are made by serializing and
 * deserializing through CivilRebarJson, so only the serialized properties carry over.
 */
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    /// <summary>
    /// 单构件的配筋规则，可整体序列化为 JSON。
    /// </summary>
    public sealed class CivilRebarRule
    {
        /// <summary>
        /// These defaults apply to a new instance and also to any of these four keys that
        /// deserialized JSON leaves out. The values are used as given and are not checked.
        /// </summary>
        [JsonPropertyName("rule_version")] public string RuleVersion { get; set; } = "22G101-1";
        [JsonPropertyName("seismic_level")] public string SeismicLevel { get; set; } = "二级";
        [JsonPropertyName("concrete_cover")] public double ConcreteCover { get; set; } = 25;
        [JsonPropertyName("steel_grade")] public string SteelGrade { get; set; } = "HRB400";

        [JsonPropertyName("vertical_diameter")] public int VerticalDiameter { get; set; }
        [JsonPropertyName("vertical_count")] public int VerticalCount { get; set; }
        [JsonPropertyName("vertical_spacing")] public double VerticalSpacing { get; set; }

        [JsonPropertyName("top_count")] public int TopCount { get; set; }
        [JsonPropertyName("top_diameter")] public int TopDiameter { get; set; }
        [JsonPropertyName("bottom_count")] public int BottomCount { get; set; }
        [JsonPropertyName("bottom_diameter")] public int BottomDiameter { get; set; }

        [JsonPropertyName("slab_bottom_diameter")] public int SlabBottomDiameter { get; set; }
        [JsonPropertyName("slab_bottom_spacing")] public double SlabBottomSpacing { get; set; }
        [JsonPropertyName("slab_with_top")] public bool SlabWithTop { get; set; }
        [JsonPropertyName("slab_top_diameter")] public int SlabTopDiameter { get; set; }
        [JsonPropertyName("slab_top_spacing")] public double SlabTopSpacing { get; set; }

        [JsonPropertyName("stirrup_diameter")] public int StirrupDiameter { get; set; }
        [JsonPropertyName("stirrup_spacing")] public double StirrupSpacing { get; set; }
        [JsonPropertyName("stirrup_spacing_dense")] public double StirrupSpacingDense { get; set; }
        [JsonPropertyName("horizontal_spacing")] public double HorizontalSpacing { get; set; }

        /// <summary>
        /// True only when all six checked values are zero or negative. TopCount, BottomCount and
        /// the spacing fields are not consulted, so a rule holding only those still counts as
        /// empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => VerticalDiameter <= 0 && VerticalCount <= 0
            && TopDiameter <= 0 && BottomDiameter <= 0 && SlabBottomDiameter <= 0 && StirrupDiameter <= 0;

        /// <summary>有效保护层，缺省按 25mm 估算。</summary>
        [JsonIgnore]
        public double EffectiveCover => ConcreteCover > 0 ? ConcreteCover : 25.0;

        /// <summary>
        /// Round-trips through JSON. IsEmpty and EffectiveCover are not copied; they are recomputed
        /// from the copied fields.
        /// </summary>
        public CivilRebarRule Clone() => CivilRebarJson.FromJson(CivilRebarJson.ToJson(this))!;

        public override string ToString() => $"配筋({RuleVersion}/抗震{SeismicLevel}) 纵筋{VerticalCount}φ{VerticalDiameter} 箍φ{StirrupDiameter}@{StirrupSpacing}";
    }
}
