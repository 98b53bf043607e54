/*
 * Describes one 3D building member as a JSON-bound object and derives from it the lengths, areas
 * and sizes used for quantity takeoff. Each stored field maps to a snake_case JSON name through
 * its own attribute, while the derived properties are marked JsonIgnore, so they are computed on
 * each read and never serialized. Model3DJson converts in both directions and also backs Clone,
 * which copies a component by a JSON round trip. Model3DHexSection builds a centered I-shaped
 * section outline and measures closed polygons with the shoelace formula, and Model3DQuantities
 * only holds computed results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// A 3D member described by its kind, material, position, dimensions, path and openings.
    /// Sparse extra fields live in Props.
    /// </summary>
    public sealed partial class Model3DComponent
    {
        // -- identity --
        [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
        [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
        [JsonPropertyName("level")] public string Level { get; set; } = string.Empty;

        // -- construction / material --
        [JsonPropertyName("material")] public string Material { get; set; } = string.Empty;
        [JsonPropertyName("system")] public string System { get; set; } = string.Empty;
        [JsonPropertyName("specification")] public string Specification { get; set; } = string.Empty;
        /// <summary>The units of the dimension fields: "millimeter" (default), "centimeter" or "meter". Scale converts them into meters.</summary>
        [JsonPropertyName("unit")] public string Unit { get; set; } = "millimeter";
        [JsonPropertyName("section_shape")] public string SectionShape { get; set; } = "rectangle";

        // -- counts / seed --
        [JsonPropertyName("quantity")] public int Quantity { get; set; } = 1;
        [JsonPropertyName("random_seed")] public int RandomSeed { get; set; } = 20261115;

        // -- topology --
        [JsonPropertyName("host_code")] public string HostCode { get; set; } = string.Empty;

        // -- position --
        [JsonPropertyName("origin_x")] public double OriginX { get; set; }
        [JsonPropertyName("origin_y")] public double OriginY { get; set; }
        /// <summary>
        /// Nullable so a missing elevation differs from zero; VerticalSize uses the elevations only
        /// when both are present.
        /// </summary>
        [JsonPropertyName("base_elevation")] public double? BaseElevation { get; set; }
        [JsonPropertyName("top_elevation")] public double? TopElevation { get; set; }
        [JsonPropertyName("rotation_angle")] public double RotationAngle { get; set; }

        // -- dimensions --
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("length")] public double Length { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("thickness")] public double Thickness { get; set; }
        [JsonPropertyName("diameter")] public double Diameter { get; set; }
        [JsonPropertyName("wall_thickness")] public double WallThickness { get; set; }
        [JsonPropertyName("crown_diameter")] public double CrownDiameter { get; set; }
        [JsonPropertyName("top_scale")] public double TopScale { get; set; }
        [JsonPropertyName("section_height")] public double SectionHeight { get; set; }
        [JsonPropertyName("flange_width")] public double FlangeWidth { get; set; }
        [JsonPropertyName("web_thickness")] public double WebThickness { get; set; }
        [JsonPropertyName("flange_thickness")] public double FlangeThickness { get; set; }
        [JsonPropertyName("length_mm")] public double LengthMillimeter { get; set; }

        // -- path --
        [JsonPropertyName("outline_points")] public List<double[]> OutlinePoints { get; set; }
        /// <summary>
        /// Points are x, y and an optional z; the derived lengths need at least two values per
        /// point and ignore anything past the third.
        /// </summary>
        [JsonPropertyName("start_point")] public double[] StartPoint { get; set; }
        [JsonPropertyName("end_point")] public double[] EndPoint { get; set; }
        [JsonPropertyName("path_points")] public List<double[]> PathPoints { get; set; }

        // -- openings --
        [JsonPropertyName("openings")] public List<Model3DOpening> Openings { get; set; }

        // -- misc --
        [JsonPropertyName("props")] public Dictionary<string, string> Props { get; set; }

        /// <summary>Derived from the unit property: "millimeter" → 0.001, "centimeter" → 0.01, "meter" → 1.</summary>
        [JsonIgnore]
        public double Scale
        {
            get
            {
                // A null unit counts as millimeter and case and surrounding spaces are ignored, so
                // " CM " gives 0.01; inch and foot spellings and Chinese unit names are accepted
                // too, and any unrecognised text falls to the millimeter factor.
                var u = (Unit ?? "millimeter").Trim().ToLowerInvariant();
                switch (u)
                {
                    case "meter": case "metre": case "m": case "米": return 1.0;
                    case "centimeter": case "cm": case "厘米": return 0.01;
                    case "inch": case "in": case "英寸": return 0.0254;
                    case "feet": case "foot": case "ft": case "英尺": return 0.3048;
                    default: return 0.001; // mm
                }
            }
        }

        /// <summary>
        /// A closed polygon needs at least three points.
        /// </summary>
        [JsonIgnore]
        public bool HasOutline => OutlinePoints != null && OutlinePoints.Count >= 3;

        /// <summary>
        /// Two points make one segment, the least a path can have.
        /// </summary>
        [JsonIgnore]
        public bool HasPath => PathPoints != null && PathPoints.Count >= 2;

        /// <summary>Path length: the sum of the segment lengths, including Z where both points carry it.</summary>
        [JsonIgnore]
        public double PathLength
        {
            get
            {
                if (!HasPath) return 0;
                double sum = 0;
                for (int i = 1; i < PathPoints.Count; i++)
                {
                    var a = PathPoints[i - 1];
                    var b = PathPoints[i];
                    // A null or too-short point drops both segments that touch it instead of
                    // bridging over it.
                    if (a == null || b == null || a.Length < 2 || b.Length < 2) continue;
                    // Z counts only when both ends carry it: (0,0,0) to (3,4,12) gives
                    // sqrt(9+16+144) = 13, but (0,0) to (3,4,12) gives 5.
                    double dz = a.Length > 2 && b.Length > 2 ? b[2] - a[2] : 0;
                    sum += Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]) + dz * dz);
                }
                // The sum is in the component's own unit; multiplying by Scale gives meters.
                return sum;
            }
        }

        [JsonIgnore]
        public double OpeningArea
        {
            get
            {
                if (Openings == null) return 0;
                double sum = 0;
                foreach (var op in Openings)
                {
                    if (op == null || op.Width <= 0 || op.Height <= 0) continue;
                    // A Count of zero or below counts as one opening: width 900, height 2100 and
                    // count 2 add 3,780,000 square units of the component's unit, not converted by
                    // Scale.
                    sum += op.Width * op.Height * Math.Max(1, op.Count);
                }
                return sum;
            }
        }

        /// <summary>The axis length: PathLength when there is a path; otherwise the start-to-end distance; Length as the fallback.</summary>
        [JsonIgnore]
        public double AxisLength
        {
            get
            {
                // A path wins over the start and end points and over Length.
                if (HasPath) return PathLength;
                // Both points need x and y, and z joins only when both carry it: (0,0) to
                // (3000,4000) gives 5000.
                if (StartPoint != null && EndPoint != null && StartPoint.Length >= 2 && EndPoint.Length >= 2)
                {
                    double dx = EndPoint[0] - StartPoint[0], dy = EndPoint[1] - StartPoint[1];
                    double dz = EndPoint.Length > 2 && StartPoint.Length > 2 ? EndPoint[2] - StartPoint[2] : 0;
                    if (Math.Sqrt(dx * dx + dy * dy) < 1e-9 && Math.Abs(dz) < 1e-9) return Length; // Collapsed line → take the declared length
                    return Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }
                return Length;
            }
        }

        /// <summary>The vertical size: height first; otherwise thickness, or the top-minus-base elevation difference.</summary>
        [JsonIgnore]
        public double VerticalSize
        {
            get
            {
                // Height wins over Thickness and the elevations even when they disagree; the
                // elevation difference is returned as computed.
                if (Height > 0) return Height;
                if (Thickness > 0) return Thickness;
                if (TopElevation.HasValue && BaseElevation.HasValue) return TopElevation.Value - BaseElevation.Value;
                return 0;
            }
        }

        /// <summary>The inner diameter: Diameter-2*WallThickness; 0 when the wall thickness or the result is non-positive.</summary>
        [JsonIgnore]
        public double InnerDiameter
        {
            get
            {
                if (WallThickness <= 0) return 0;
                // Diameter 100 with wall 5 gives 90, while wall 60 gives -20, which is reported as
                // 0.
                double d = Diameter - 2 * WallThickness;
                return d > 0 ? d : 0;
            }
        }

        public Model3DComponent Clone()
        {
            // Copying by serializing and parsing again gives the copy its own lists, point arrays,
            // openings and Props, none shared with the original.
            return Model3DJson.FromJson(Model3DJson.ToJson(this));
        }

        public override string ToString() => Kind + "/" + Code;
    }

    /// <summary>A door/window opening on a wall.</summary>
    public sealed partial class Model3DOpening
    {
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("sill_elevation")] public double SillElevation { get; set; }
        /// <summary>
        /// Stays 1 when the JSON omits count; OpeningArea also treats 0 or less as 1.
        /// </summary>
        [JsonPropertyName("count")] public int Count { get; set; } = 1;
        [JsonPropertyName("offset")] public double Offset { get; set; }
    }

    /// <summary>Snake-case JSON.</summary>
    public static class Model3DJson
    {
        /// <summary>
        /// The JsonPropertyName attributes override the CamelCase policy, so the snake_case names
        /// are what gets written and read. Case-insensitive matching also accepts "Width" for
        /// "width", null values such as unset lists and elevations are left out when writing, and
        /// relaxed escaping writes non-ASCII text unescaped. This shared instance cannot be changed
        /// once it has been used.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string ToJson(Model3DComponent component)
        {
            // A null component becomes the JSON literal "null", which FromJson turns back into
            // null.
            return component == null ? "null" : JsonSerializer.Serialize(component, Options);
        }

        public static Model3DComponent FromJson(string json)
        {
            // Empty or whitespace input gives null; only JsonException is caught, so other
            // serializer exceptions reach the caller.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonSerializer.Deserialize<Model3DComponent>(json, Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// At most three decimals, no grouping and always a dot: 1234.56789 gives "1234.568" and
        /// 2.0 gives "2".
        /// </summary>
        public static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public sealed partial class Model3DQuantities
    {
        public double Volume { get; set; }
        public double Area { get; set; }
        public double Length { get; set; }
        public double Perimeter { get; set; }
        public double SectionArea { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// I-beam section outline builder, centered at the origin.
    /// </summary>
    // Height SectionHeight, width FlangeWidth, web thickness WebThickness, flange thickness FlangeThickness
    // (y up); the 12 counterclockwise points below form the I-beam profile, and Area/Perimeter are
    // computed over these points with the shoelace formula.
    public static class Model3DHexSection
    {
        public static List<double[]> Points(double sectionHeight, double flangeWidth, double webThickness, double flangeThickness)
        {
            var pts = new List<double[]>();
            if (sectionHeight <= 0 || flangeWidth <= 0) return pts;
            // A non-positive flange thickness becomes half the height, which then fails the check
            // below; a missing web thickness becomes the full flange width and fails the same way,
            // so both thicknesses must be positive for any points to come back.
            double tf = flangeThickness > 0 ? flangeThickness : sectionHeight / 2.0;
            double tw = webThickness > 0 ? webThickness : flangeWidth;
            // The two flanges must leave room for a web, and the web must be narrower than the
            // flange; otherwise the list stays empty.
            if (tf * 2 >= sectionHeight || tw >= flangeWidth) return pts;
            double hh = sectionHeight / 2.0, hf = flangeWidth / 2.0, hw = tw / 2.0;
            // The twelve corners run counterclockwise from the bottom-left of the lower flange:
            // along its underside, up its right edge, in to the web, up the web, out along the top
            // flange and back down the left side.
            pts.Add(new[] { -hf, -hh });
            pts.Add(new[] { hf, -hh });
            pts.Add(new[] { hf, -hh + tf });
            pts.Add(new[] { hw, -hh + tf });
            pts.Add(new[] { hw, hh - tf });
            pts.Add(new[] { hf, hh - tf });
            pts.Add(new[] { hf, hh });
            pts.Add(new[] { -hf, hh });
            pts.Add(new[] { -hf, hh - tf });
            pts.Add(new[] { -hw, hh - tf });
            pts.Add(new[] { -hw, -hh + tf });
            pts.Add(new[] { -hf, -hh + tf });
            return pts;
        }

        public static double Area(IReadOnlyList<double[]> points)
        {
            // Example with height 200, flange width 100, web 6 and flange 10: the shoelace sum
            // gives 2 × 100 × 10 + 6 × 180 = 3080; the absolute value makes point order
            // irrelevant.
            if (points == null || points.Count < 3) return 0;
            double sum = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var p0 = points[i];
                var p1 = points[(i + 1) % points.Count];
                // Reads only x and y of each point; the modulo closes the polygon from the last
                // point back to the first.
                sum += p0[0] * p1[1] - p1[0] * p0[1];
            }
            return Math.Abs(sum) / 2.0;
        }

        public static double Perimeter(IReadOnlyList<double[]> points)
        {
            if (points == null || points.Count < 2) return 0;
            double sum = 0;
            // The modulo adds the closing edge; the same section gives 2 × (100 + 10 + 47 + 180 +
            // 47 + 10) = 788, and two points count their segment twice.
            for (int i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                double dx = b[0] - a[0], dy = b[1] - a[1];
                sum += Math.Sqrt(dx * dx + dy * dy);
            }
            return sum;
        }
    }
}
