/*
 * Describes one building component as a JSON record with snake_case field names, and works out
 * lengths, areas and sizes from it on demand. Component data is written and read through
 * Model3DJson. Clone also makes its deep copy by going through those same two methods. The
 * computed properties are marked JsonIgnore, so they are recomputed from the raw fields and never
 * stored. Model3DHexSection builds a 12-vertex I-shaped outline centred on the origin. Its Area
 * and Perimeter helpers accept any closed polygon given as a list of x/y points.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed class Model3DComponent
    {
        private string kind = string.Empty;
        private string code = string.Empty;
        private string level = string.Empty;
        private string material = string.Empty;
        private string system = string.Empty;
        private string specification = string.Empty;
        /// <summary>
        /// Unit decides the factor that Scale returns. Any value Scale does not recognise is
        /// treated the same as this millimetre default.
        /// </summary>
        private string unit = "millimeter";
        private double originX;
        private double originY;
        private double? baseElevation;
        private double? topElevation;
        private double rotationAgle;
        private double width;
        private double length;
        private double height;
        private double thickness;
        private double diameter;
        private double wallThickness;
        private double crownDiameter;
        private string sectionShape = "rectangle";
        /// <summary>
        /// Quantity starts at 1, so a component read from JSON without a quantity field still
        /// counts once.
        /// </summary>
        private int quantity = 1;
        private double topScale = 1d;
        private int randomSeed = 20261115;
        private double sectionHeight;
        private double flangeWidth;
        private double webThickness;
        private double flangeThickness;
        private double lengthMillimeter;
        /// <summary>
        /// The point lists, openings and props start as null rather than empty. Every derived
        /// property below checks for null before reading them.
        /// </summary>
        private List<double[]> outlinePoints;
        private double[] startPoint;
        private double[] endPoint;
        private List<double[]> pathPoints;
        private List<Model3DOpening> openings;
        private string hostCode = string.Empty;
        private Dictionary<string, string> props;

        [JsonPropertyName("kind")] public string Kind { get => kind; set => kind = value; }
        [JsonPropertyName("code")] public string Code { get => code; set => code = value; }
        [JsonPropertyName("level")] public string Level { get => level; set => level = value; }
        [JsonPropertyName("material")] public string Material { get => material; set => material = value; }
        [JsonPropertyName("system")] public string System { get => system; set => system = value; }
        [JsonPropertyName("specification")] public string Specification { get => specification; set => specification = value; }
        [JsonPropertyName("unit")] public string Unit { get => unit; set => unit = value; }
        [JsonPropertyName("origin_x")] public double OriginX { get => originX; set => originX = value; }
        [JsonPropertyName("origin_y")] public double OriginY { get => originY; set => originY = value; }
        [JsonPropertyName("base_elevation")] public double? BaseElevation { get => baseElevation; set => baseElevation = value; }
        [JsonPropertyName("top_elevation")] public double? TopElevation { get => topElevation; set => topElevation = value; }
        [JsonPropertyName("rotation_angle")] public double RotationAngle { get => rotationAgle; set => rotationAgle = value; }
        [JsonPropertyName("width")] public double Width { get => width; set => width = value; }
        [JsonPropertyName("length")] public double Length { get => length; set => length = value; }
        [JsonPropertyName("height")] public double Height { get => height; set => height = value; }
        [JsonPropertyName("thickness")] public double Thickness { get => thickness; set => thickness = value; }
        [JsonPropertyName("diameter")] public double Diameter { get => diameter; set => diameter = value; }
        [JsonPropertyName("wall_thickness")] public double WallThickness { get => wallThickness; set => wallThickness = value; }
        [JsonPropertyName("crown_diameter")] public double CrownDiameter { get => crownDiameter; set => crownDiameter = value; }
        [JsonPropertyName("section_shape")] public string SectionShape { get => sectionShape; set => sectionShape = value; }
        [JsonPropertyName("quantity")] public int Quantity { get => quantity; set => quantity = value; }
        [JsonPropertyName("top_scale")] public double TopScale { get => topScale; set => topScale = value; }
        [JsonPropertyName("random_seed")] public int RandomSeed { get => randomSeed; set => randomSeed = value; }
        [JsonPropertyName("section_height")] public double SectionHeight { get => sectionHeight; set => sectionHeight = value; }
        [JsonPropertyName("flange_width")] public double FlangeWidth { get => flangeWidth; set => flangeWidth = value; }
        [JsonPropertyName("web_thickness")] public double WebThickness { get => webThickness; set => webThickness = value; }
        [JsonPropertyName("flange_thickness")] public double FlangeThickness { get => flangeThickness; set => flangeThickness = value; }
        [JsonPropertyName("length_mm")] public double LengthMillimeter { get => lengthMillimeter; set => lengthMillimeter = value; }
        [JsonPropertyName("outline_points")] public List<double[]> OutlinePoints { get => outlinePoints; set => outlinePoints = value; }
        [JsonPropertyName("start_point")] public double[] StartPoint { get => startPoint; set => startPoint = value; }
        [JsonPropertyName("end_point")] public double[] EndPoint { get => endPoint; set => endPoint = value; }
        [JsonPropertyName("path_points")] public List<double[]> PathPoints { get => pathPoints; set => pathPoints = value; }
        [JsonPropertyName("openings")] public List<Model3DOpening> Openings { get => openings; set => openings = value; }
        [JsonPropertyName("host_code")] public string HostCode { get => hostCode; set => hostCode = value; }
        [JsonPropertyName("props")] public Dictionary<string, string> Props { get => props; set => props = value; }

        [JsonIgnore]
        public double Scale
        {
            // Gives the factor that turns a length in Unit into metres. The unit text is trimmed
            // and lower-cased first, so " CM " becomes "cm" and gives 0.01. A null unit gives
            // 0.001, and so does an unknown one such as "inch".
            get
            {
                string normalized = (Unit ?? "millimeter").Trim().ToLowerInvariant();
                return normalized switch
                {
                    "meter" or "metre" or "m" or "米" => 1d,
                    "centimeter" or "cm" or "厘米" => 0.01d,
                    _ => 0.001d,
                };
            }
        }

        /// <summary>
        /// A polygon needs at least three vertices. Outlines with fewer points are treated as
        /// absent.
        /// </summary>
        [JsonIgnore]
        public bool HasOutline => OutlinePoints != null && OutlinePoints.Count >= 3;

        /// <summary>
        /// Two points are the least that make one path segment.
        /// </summary>
        [JsonIgnore]
        public bool HasPath => PathPoints != null && PathPoints.Count >= 2;

        [JsonIgnore]
        public double PathLength
        {
            // Adds up the straight segments between consecutive path points. A segment is skipped
            // if either point is null or has fewer than two coordinates. Z is used only when both
            // ends have a third value. For example, (0,0) to (3,4,12) gives 5, not 13, because the
            // first point has no z.
            get
            {
                if (!HasPath)
                {
                    return 0d;
                }

                double total = 0d;
                for (int index = 1; index < PathPoints.Count; index++)
                {
                    double[] previous = PathPoints[index - 1];
                    double[] current = PathPoints[index];
                    if (previous == null || current == null || previous.Length < 2 || current.Length < 2)
                    {
                        continue;
                    }

                    double dx = current[0] - previous[0];
                    double dy = current[1] - previous[1];
                    double dz = previous.Length > 2 && current.Length > 2
                        ? current[2] - previous[2]
                        : 0d;
                    total += Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                return total;
            }
        }

        [JsonIgnore]
        public double OpeningArea
        {
            get
            {
                if (Openings == null)
                {
                    return 0d;
                }

                double total = 0d;
                foreach (Model3DOpening opening in Openings)
                {
                    // Openings with no positive width or height add nothing.
                    if (opening == null || opening.Width <= 0d || opening.Height <= 0d)
                    {
                        continue;
                    }

                    // A count of zero or less still counts as one opening. For example, 900 by
                    // 2100 with count 2 adds 3,780,000 square units of Unit.
                    total += opening.Width * opening.Height * Math.Max(1, opening.Count);
                }

                return total;
            }
        }

        [JsonIgnore]
        public double AxisLength
        {
            // Picks the axis length in order of preference: the polyline path, then the straight
            // distance from start to end, then the plain Length field.
            get
            {
                if (HasPath)
                {
                    return PathLength;
                }

                if (StartPoint != null && EndPoint != null && StartPoint.Length >= 2 && EndPoint.Length >= 2)
                {
                    double dx = EndPoint[0] - StartPoint[0];
                    double dy = EndPoint[1] - StartPoint[1];
                    double dz = EndPoint.Length > 2 && StartPoint.Length > 2 ? EndPoint[2] - StartPoint[2] : 0d;
                    double planar = Math.Sqrt(dx * dx + dy * dy);
                    // When start and end coincide within 1e-9, Length is used instead of a zero
                    // distance. Start (0,0) and end (3,4) give 5.
                    return planar < 1e-9 && Math.Abs(dz) < 1e-9
                        ? Length
                        : Math.Sqrt(dx * dx + dy * dy + dz * dz);
                }

                return Length;
            }
        }

        [JsonIgnore]
        public double VerticalSize
        {
            // Height wins over Thickness, and both win over the elevation span. The span is used
            // only when both elevations are set, and it is negative if the top is below the base.
            get
            {
                if (Height > 0d)
                {
                    return Height;
                }

                if (Thickness > 0d)
                {
                    return Thickness;
                }

                return TopElevation.HasValue && BaseElevation.HasValue
                    ? TopElevation.Value - BaseElevation.Value
                    : 0d;
            }
        }

        [JsonIgnore]
        public double InnerDiameter
        {
            // A wall thickness of zero or less means a solid section, so the result is 0. For
            // example, diameter 100 with wall 10 gives 80. A wall of 60 would leave a negative
            // bore, which is clamped to 0.
            get
            {
                if (WallThickness <= 0d)
                {
                    return 0d;
                }

                double value = Diameter - 2d * WallThickness;
                return value > 0d ? value : 0d;
            }
        }

        public Model3DComponent Clone()
        {
            // Makes a deep copy by round-tripping through JSON, so the lists and dictionary are
            // new objects. Null properties are left out when writing, so they come back with their
            // field defaults. A null Kind, for example, returns as an empty string.
            return Model3DJson.FromJson(Model3DJson.ToJson(this));
        }

        public override string ToString()
        {
            return Kind + "/" + Code;
        }
    }

    public sealed class Model3DOpening
    {
        /// <summary>
        /// Count defaults to 1, so an opening without a count field is a single opening.
        /// OpeningArea also treats a count below 1 as one.
        /// </summary>
        private double width;
        private double height;
        private double sillElevation;
        private double offset;
        private int count = 1;

        [JsonPropertyName("width")] public double Width { get => width; set => width = value; }
        [JsonPropertyName("height")] public double Height { get => height; set => height = value; }
        [JsonPropertyName("sill_elevation")] public double SillElevation { get => sillElevation; set => sillElevation = value; }
        [JsonPropertyName("offset")] public double Offset { get => offset; set => offset = value; }
        [JsonPropertyName("count")] public int Count { get => count; set => count = value; }
    }

    public static class Model3DJson
    {
        /// <summary>
        /// The explicit JsonPropertyName attributes override the camel-case policy, so component
        /// fields keep their snake_case names. Reading matches names without regard to case. Null
        /// values are not written. The relaxed encoder leaves non-ASCII text, such as the Chinese
        /// unit names, unescaped.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string ToJson(Model3DComponent component)
        {
            // A null component becomes the JSON literal null. FromJson turns that text back into
            // null.
            return component == null
                ? "null"
                : JsonSerializer.Serialize(component, Options);
        }

        public static Model3DComponent FromJson(string json)
        {
            // Blank input yields null instead of a serializer error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // Malformed JSON returns null. Only JsonException is caught, so other exceptions still
            // propagate.
            try
            {
                return JsonSerializer.Deserialize<Model3DComponent>(json, Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static string FormatNumber(double value)
        {
            // Gives at most three decimals with no trailing zeros, using a dot separator whatever
            // the current culture. For example, 1.23456 becomes "1.235" and 2.0 becomes "2".
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class Model3DQuantities
    {
        public double Volume { get; set; }
        public double Area { get; set; }
        public double Length { get; set; }
        public double Perimeter { get; set; }
        public double SectionArea { get; set; }
        public int Count { get; set; }
    }

    public static class Model3DHexSection
    {
        public static List<double[]> Points(double sectionHeight, double flangeWidth, double webThickness, double flangeThickness)
        {
            var points = new List<double[]>();
            // Without a positive height and flange width there is no section, so an empty list is
            // returned.
            if (sectionHeight <= 0 || flangeWidth <= 0)
            {
                return points;
            }

            double flange = flangeThickness > 0 ? flangeThickness : sectionHeight / 2.0;
            double web = webThickness > 0 ? webThickness : flangeWidth;
            // The two flanges together must be thinner than the full height, and the web narrower
            // than the flange width. Otherwise the shape would collapse, so the list is left
            // empty.
            if (flange * 2.0 >= sectionHeight || web >= flangeWidth)
            {
                return points;
            }

            double halfHeight = sectionHeight / 2.0;
            double halfFlange = flangeWidth / 2.0;
            double halfWeb = web / 2.0;
            // Walks counter-clockwise from the bottom-left corner, around the bottom flange, up
            // the right side of the web, and around the top flange. With height 200, flange width
            // 100, web 6 and flange 10, the vertices lie at y ±100 and ±90 and at x ±50 and ±3.
            points.Add(new[] { -halfFlange, -halfHeight });
            points.Add(new[] { halfFlange, -halfHeight });
            points.Add(new[] { halfFlange, -halfHeight + flange });
            points.Add(new[] { halfWeb, -halfHeight + flange });
            points.Add(new[] { halfWeb, halfHeight - flange });
            points.Add(new[] { halfFlange, halfHeight - flange });
            points.Add(new[] { halfFlange, halfHeight });
            points.Add(new[] { -halfFlange, halfHeight });
            points.Add(new[] { -halfFlange, halfHeight - flange });
            points.Add(new[] { -halfWeb, halfHeight - flange });
            points.Add(new[] { -halfWeb, -halfHeight + flange });
            points.Add(new[] { -halfFlange, -halfHeight + flange });
            return points;
        }

        public static double Area(IReadOnlyList<double[]> points)
        {
            // Uses the shoelace formula. The modulo pairs the last vertex with the first, so the
            // polygon need not repeat its start point. Taking the absolute value makes the winding
            // direction irrelevant. The example section above gives 2·100·10 + 6·180 = 3080. Each
            // point must have at least two coordinates.
            if (points == null || points.Count < 3)
            {
                return 0;
            }

            double twice = 0;
            for (int index = 0; index < points.Count; index++)
            {
                double[] first = points[index];
                double[] second = points[(index + 1) % points.Count];
                twice += first[0] * second[1] - second[0] * first[1];
            }

            return Math.Abs(twice) / 2.0;
        }

        public static double Perimeter(IReadOnlyList<double[]> points)
        {
            // Closes the loop back to the first point, so a 10 by 20 rectangle gives 60. With only
            // two points, the single segment is counted twice, once in each direction.
            if (points == null || points.Count < 2)
            {
                return 0;
            }

            double length = 0;
            for (int index = 0; index < points.Count; index++)
            {
                double[] first = points[index];
                double[] second = points[(index + 1) % points.Count];
                double dx = second[0] - first[0];
                double dy = second[1] - first[1];
                length += Math.Sqrt(dx * dx + dy * dy);
            }

            return length;
        }
    }
}
