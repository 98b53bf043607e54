/*
 * Defines a civil building component record that is read from and written to JSON, along with
 * helpers for it. Deserialization goes through CivilComponentJson.FromJson, which passes the
 * result to Normalize so that short legacy keys captured in LegacyFields are folded into the
 * standard properties. Computed properties derive a metre scale factor, total opening area, axis
 * length and vertical size from the stored dimensions. Kind text is mapped to CivilComponentKind
 * by TryParseKind, back to a canonical name by KindName and to a Chinese title by KindTitle, and
 * ToModel3D copies a component into the generic 3D model type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    /// <summary>统一土建构件：柱墙梁板/基础/桩等。Kind 区分构件类别。</summary>
    public sealed class CivilComponent
    {
        /// <summary>
        /// Kind is free text rather than the enum, so any spelling accepted by
        /// CivilComponentJson.TryParseKind can be stored; Quantity defaults to 1 and Unit to
        /// millimetres.
        /// </summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "column";
        [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
        [JsonPropertyName("level")] public string Level { get; set; } = string.Empty;
        [JsonPropertyName("material")] public string Material { get; set; } = string.Empty;
        [JsonPropertyName("unit")] public string Unit { get; set; } = "millimeter";

        [JsonPropertyName("section_shape")] public string SectionShape { get; set; } = "rectangle";
        [JsonPropertyName("origin_x")] public double OriginX { get; set; }
        [JsonPropertyName("origin_y")] public double OriginY { get; set; }
        /// <summary>
        /// Elevations are nullable so that an absent value can be told apart from zero; Normalize
        /// only fills them from legacy keys while they are null, and VerticalSize uses them only
        /// when both are present.
        /// </summary>
        [JsonPropertyName("base_elevation")] public double? BaseElevation { get; set; }
        [JsonPropertyName("top_elevation")] public double? TopElevation { get; set; }
        [JsonPropertyName("rotation_angle")] public double RotationAngle { get; set; }

        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("length")] public double Length { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("thickness")] public double Thickness { get; set; }
        [JsonPropertyName("diameter")] public double Diameter { get; set; }
        [JsonPropertyName("slope_angle")] public double SlopeAngle { get; set; }

        /// <summary>
        /// Each point is an array of coordinates; HasOutline requires at least three points before
        /// the outline is treated as usable.
        /// </summary>
        [JsonPropertyName("outline_points")] public List<double[]>? OutlinePoints { get; set; }
        [JsonPropertyName("start_point")] public double[]? StartPoint { get; set; }
        [JsonPropertyName("end_point")] public double[]? EndPoint { get; set; }

        [JsonPropertyName("quantity")] public int Quantity { get; set; } = 1;
        [JsonPropertyName("props")] public Dictionary<string, string>? Props { get; set; }
        [JsonPropertyName("rebar_rule")] public CivilRebarRule? RebarRule { get; set; }
        /// <summary>墙上的门窗洞口（扣墙体积与模板）。</summary>
        [JsonPropertyName("openings")] public List<Modeling3D.Model3DOpening>? Openings { get; set; }

        /// <summary>兼容旧版短键 JSON（x/y/b/h/d/...）。</summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? LegacyFields { get; set; }

        /// <summary>
        /// Gives the factor that converts the component's unit to metres; a null or unrecognised
        /// unit falls back to millimetres (0.001). For example, Unit "cm" gives 0.01, so a 250 cm
        /// width is 2.5 m.
        /// </summary>
        [JsonIgnore]
        public double Scale => (Unit ?? "millimeter").Trim().ToLowerInvariant() switch
        {
            "meter" or "metre" or "m" or "米" => 1.0,
            "centimeter" or "cm" or "厘米" => 0.01,
            _ => 0.001
        };


        /// <summary>洞口总面积（构件自身单位²）；宽或高不为正的洞口不计，个数不足 1 按 1。</summary>
        [JsonIgnore]
        public double OpeningArea
        {
            // The result stays in the component's own unit squared, with no scaling applied. For
            // example, one opening of 1000 by 2100 with Count 0 adds 1000 × 2100 × 1 = 2,100,000.
            get
            {
                if (Openings == null) return 0;
                double sum = 0;
                foreach (var op in Openings)
                {
                    if (op == null || op.Width <= 0 || op.Height <= 0) continue;
                    sum += op.Width * op.Height * Math.Max(1, op.Count);
                }
                return sum;
            }
        }

        [JsonIgnore] public bool HasOutline => OutlinePoints != null && OutlinePoints.Count >= 3;

        /// <summary>
        /// Uses the 3D distance between StartPoint and EndPoint when both have at least two
        /// coordinates. Z is included only if both points have a third value, so start (0,0) and
        /// end (3000,4000) give 5000. Otherwise it falls back to Length.
        /// </summary>
        [JsonIgnore] public double AxisLength
        {
            get
            {
                if (StartPoint != null && EndPoint != null && StartPoint.Length >= 2 && EndPoint.Length >= 2)
                {
                    var dx = EndPoint[0] - StartPoint[0];
                    var dy = EndPoint[1] - StartPoint[1];
                    var dz = EndPoint.Length > 2 && StartPoint.Length > 2 ? EndPoint[2] - StartPoint[2] : 0;
                    return Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
                return Length;
            }
        }

        /// <summary>
        /// Picks the first available measure in priority order: Thickness, then Height, then
        /// TopElevation minus BaseElevation. It returns 0 when none of these is set.
        /// </summary>
        [JsonIgnore] public double VerticalSize
        {
            get
            {
                if (Thickness > 0) return Thickness;
                if (Height > 0) return Height;
                if (TopElevation.HasValue && BaseElevation.HasValue)
                    return TopElevation.Value - BaseElevation.Value;
                return 0;
            }
        }

        /// <summary>将旧短键字段合并进标准属性并清空 LegacyFields。</summary>
        public CivilComponent Normalize()
        {
            // Normalize returns the same instance so it can be chained. Clearing LegacyFields at
            // the end makes a second call a no-op.
            if (LegacyFields == null || LegacyFields.Count == 0) return this;

            // Reads a legacy value given either as a JSON number or as a numeric string parsed
            // with the invariant culture. It returns the fallback when the key is missing or the
            // value cannot be parsed.
            double Read(string name, double fallback)
            {
                if (!LegacyFields.TryGetValue(name, out var el)) return fallback;
                if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d)) return d;
                if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) return p;
                return fallback;
            }

            // Each standard property is filled only while it is still unset (zero, non-positive or
            // null), so values given under the full keys always win over the short keys.
            if (Width <= 0) Width = Read("b", Width);
            if (Diameter <= 0) Diameter = Read("d", Diameter);
            // The short key "h" is routed by kind. For example, {"b":200,"h":500} on kind "beam"
            // sets Width 200 and Height 500, while on kind "column" it sets Length 500.
            if (Read("h", 0) > 0)
            {
                // 梁/圈梁/过梁：h 表示高度；其他构件：h 表示长度
                if (CivilComponentJson.TryParseKind(Kind, out var k) &&
                    k is CivilComponentKind.Beam or CivilComponentKind.RingBeam or CivilComponentKind.Lintel)
                {
                    if (Height <= 0) Height = Read("h", Height);
                }
                else if (Length <= 0) Length = Read("h", Length);
            }
            if (OriginX == 0) OriginX = Read("x", OriginX);
            if (OriginY == 0) OriginY = Read("y", OriginY);
            if (RotationAngle == 0) RotationAngle = Read("rot", RotationAngle);
            if (SlopeAngle == 0) SlopeAngle = Read("slope", SlopeAngle);
            // ContainsKey is checked first so that a legacy "base" or "top" key sets the elevation
            // even when its value cannot be read; in that case the elevation becomes 0.
            if (BaseElevation == null && LegacyFields.ContainsKey("base")) BaseElevation = Read("base", 0);
            if (TopElevation == null && LegacyFields.ContainsKey("top")) TopElevation = Read("top", 0);

            if (OutlinePoints == null && LegacyFields.TryGetValue("pts", out var pts) && pts.ValueKind == JsonValueKind.Array)
                OutlinePoints = ParsePoints(pts.GetRawText());

            if (StartPoint == null && LegacyFields.TryGetValue("start", out var s) && s.ValueKind == JsonValueKind.Array)
                StartPoint = ParseArray(s.GetRawText());
            if (EndPoint == null && LegacyFields.TryGetValue("end", out var e) && e.ValueKind == JsonValueKind.Array)
                EndPoint = ParseArray(e.GetRawText());

            // The legacy "shape" is applied only while SectionShape still holds its default
            // "rectangle", and an empty string leaves it unchanged.
            if (string.Equals(SectionShape, "rectangle", StringComparison.OrdinalIgnoreCase) && LegacyFields.TryGetValue("shape", out var shape) && shape.ValueKind == JsonValueKind.String)
            {
                var sh = shape.GetString() ?? "";
                if (sh.Length > 0) SectionShape = sh;
            }

            LegacyFields = null;
            return this;
        }

        /// <summary>
        /// Malformed point data, such as non-numeric elements, yields null instead of an exception,
        /// so the property simply stays unset.
        /// </summary>
        private static List<double[]>? ParsePoints(string json)
        {
            try { return JsonSerializer.Deserialize<List<double[]>>(json); } catch (JsonException) { return null; }
        }

        private static double[]? ParseArray(string json)
        {
            try { return JsonSerializer.Deserialize<double[]>(json); } catch (JsonException) { return null; }
        }

        /// <summary>
        /// Copies the component by serialising and re-reading it, so the copy also passes through
        /// Normalize.
        /// </summary>
        public CivilComponent Clone() => CivilComponentJson.FromJson(CivilComponentJson.ToJson(this))!;

        public override string ToString() => $"{Kind}/{Code}";
    }

    public static class CivilComponentJson
    {
        /// <summary>
        /// The explicit JsonPropertyName attributes override the camel-case policy for
        /// CivilComponent. Reading ignores case, null properties are left out when writing, and
        /// relaxed escaping writes non-ASCII text such as Chinese names unescaped.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>
        /// A null component is written as the JSON literal "null", which FromJson turns back into
        /// null.
        /// </summary>
        public static string ToJson(CivilComponent? component) =>
            component == null ? "null" : JsonSerializer.Serialize(component, Options);

        /// <summary>
        /// Returns null for blank input, malformed JSON or a literal null; otherwise it returns the
        /// deserialised component already normalised.
        /// </summary>
        public static CivilComponent? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var c = JsonSerializer.Deserialize<CivilComponent>(json, Options);
                return c?.Normalize();
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// The out value is preset to Column so that it has a defined value whenever the method
        /// returns false early.
        /// </summary>
        public static bool TryParseKind(string? text, out CivilComponentKind kind)
        {
            kind = CivilComponentKind.Column;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Lower-casing and turning hyphens and spaces into underscores lets "Pile-Cap" or
            // "pile cap" match "pile_cap".
            var t = text.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
            switch (t)
            {
                case "sump":
                case "sump_pit":
                case "集水坑": kind = CivilComponentKind.SumpPit; return true;
                case "postcast":
                case "后浇带":
                case "post_cast_strip": kind = CivilComponentKind.PostCastStrip; return true;
                case "earth":
                case "excavation":
                case "earthwork":
                case "土方":
                case "基坑": kind = CivilComponentKind.Earthwork; return true;
                case "base":
                case "独立基础":
                case "基础":
                case "footing":
                case "independent_foundation": kind = CivilComponentKind.Foundation; return true;
                case "条形基础":
                case "strip_footing":
                case "strip_foundation": kind = CivilComponentKind.StripFoundation; return true;
                case "pile_cap":
                case "桩承台":
                case "承台": kind = CivilComponentKind.PileCap; return true;
                case "垫层":
                case "cushion": kind = CivilComponentKind.Cushion; return true;
                case "构造柱":
                case "tie_column": kind = CivilComponentKind.TieColumn; return true;
                case "ring_beam":
                case "圈梁": kind = CivilComponentKind.RingBeam; return true;
                case "过梁":
                case "lintel": kind = CivilComponentKind.Lintel; return true;
                case "stair":
                case "staircase":
                case "楼梯": kind = CivilComponentKind.Stair; return true;
                case "女儿墙":
                case "parapet": kind = CivilComponentKind.Parapet; return true;
                case "雨篷":
                case "雨棚":
                case "挑檐":
                case "canopy": kind = CivilComponentKind.Canopy; return true;
                case "apron":
                case "散水": kind = CivilComponentKind.Apron; return true;
                case "step":
                case "steps":
                case "台阶": kind = CivilComponentKind.Step; return true;
                case "洞口":
                case "板洞":
                case "opening":
                case "slab_opening": kind = CivilComponentKind.SlabOpening; return true;
                case "raft":
                case "筏形基础":
                case "满堂基础":
                case "筏板": kind = CivilComponentKind.Raft; return true;
                case "wall":
                case "墙": kind = CivilComponentKind.Wall; return true;
                case "beam":
                case "梁": kind = CivilComponentKind.Beam; return true;
                case "slab":
                case "板": kind = CivilComponentKind.Slab; return true;
                case "pile":
                case "桩": kind = CivilComponentKind.Pile; return true;
                case "column":
                case "柱": kind = CivilComponentKind.Column; return true;
                default:
                    // Text not matched by any alias is tried as an enum member name, ignoring
                    // case, using the trimmed original text rather than the normalised form.
                    return Enum.TryParse<CivilComponentKind>(text.Trim(), true, out kind);
            }
        }

        /// <summary>
        /// Multi-word kinds get snake_case names, which TryParseKind accepts back; the other kinds
        /// use the lower-cased enum name.
        /// </summary>
        public static string KindName(CivilComponentKind kind) => kind switch
        {
            CivilComponentKind.TieColumn => "tie_column",
            CivilComponentKind.RingBeam => "ring_beam",
            CivilComponentKind.StripFoundation => "strip_foundation",
            CivilComponentKind.PileCap => "pile_cap",
            CivilComponentKind.SumpPit => "sump_pit",
            CivilComponentKind.PostCastStrip => "post_cast_strip",
            CivilComponentKind.SlabOpening => "slab_opening",
            _ => kind.ToString().ToLowerInvariant()
        };

        /// <summary>
        /// Matches a canonical kind name, ignoring case, to its display title. Unknown names are
        /// returned unchanged, and null gives an empty string.
        /// </summary>
        public static string KindTitle(string? kindName) => (kindName ?? "").ToLowerInvariant() switch
        {
            "column" => "柱",
            "tie_column" => "构造柱",
            "beam" => "梁",
            "ring_beam" => "圈梁",
            "lintel" => "过梁",
            "slab" => "板",
            "raft" => "筏板",
            "wall" => "墙",
            "parapet" => "女儿墙",
            "stair" => "楼梯",
            "canopy" => "雨篷",
            "post_cast_strip" => "后浇带",
            "foundation" => "独立基础",
            "strip_foundation" => "条形基础",
            "pile_cap" => "桩承台",
            "pile" => "桩",
            "cushion" => "垫层",
            "earthwork" => "土方",
            "sump_pit" => "集水坑",
            "slab_opening" => "板洞",
            "apron" => "散水",
            "step" => "台阶",
            "rebar" => "钢筋",
            _ => kindName ?? ""
        };

        /// <summary>土建构件 → 通用三维构件（同名字段逐一照搬，kind 取规范名），供三维构件关系求解。</summary>
        public static Modeling3D.Model3DComponent ToModel3D(CivilComponent c, CivilComponentKind kind) => new()
        {
            Kind = KindName(kind), Code = c.Code, Level = c.Level, Material = c.Material, Unit = c.Unit,
            SectionShape = c.SectionShape, Quantity = c.Quantity,
            OriginX = c.OriginX, OriginY = c.OriginY, BaseElevation = c.BaseElevation, TopElevation = c.TopElevation,
            RotationAngle = c.RotationAngle, SlopeAngle = c.SlopeAngle,
            Width = c.Width, Length = c.Length, Height = c.Height, Thickness = c.Thickness, Diameter = c.Diameter,
            OutlinePoints = c.OutlinePoints, StartPoint = c.StartPoint, EndPoint = c.EndPoint,
            Openings = c.Openings, Props = c.Props,
        };

        /// <summary>
        /// Formats a number with at most three decimals and no trailing zeros, using the invariant
        /// culture: 2.50 gives "2.5" and 1.23456 gives "1.235".
        /// </summary>
        public static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
