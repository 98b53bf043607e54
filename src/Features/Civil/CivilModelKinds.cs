/*
 * Builds a fixed catalogue of 22 civil element kinds as Model3DKindSpec records, and lets callers
 * list them or look one up by kind name. Each entry is made by the Spec helper, whose optional
 * parameters have defaults, so an entry passes only its leading values. A case-insensitive
 * dictionary is then built from the same array for lookups. Find normalizes the requested name
 * before using that dictionary, and TitleOf falls back to the name itself when nothing matches.
 * All state is set up once by the static initializers, and no member here changes it afterwards.
 */
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>建筑/土建 22 种构件：现浇构件（柱→雨篷）与基础/桩/土方构件（后浇带→台阶）。</summary>
public static class CivilModelKinds
{
    /// <summary>
    /// Public identifier string for this catalogue; no member of this class reads it.
    /// </summary>
    public const string AppId = "CADQTO_CIVIL";

    // ---- 构件词汇别名，仅用于简化下方定义（不新增类型）-----------------------
    private const Model3DFamily Section = Model3DFamily.Section;
    /// <summary>
    /// Short aliases for the geometry family, so that the long rows below stay readable; they add
    /// no new types or values.
    /// </summary>
    private const Model3DFamily AxisRect = Model3DFamily.AxisRect;
    private const Model3DFamily Plate = Model3DFamily.Plate;
    /// <summary>
    /// Chooses which input drives the extrusion depth. Pile is the only kind that uses AxisLength,
    /// and post_cast_strip and earthwork are the only ones that use VerticalSize.
    /// </summary>
    private const Model3DExtrudeHeight ByHeight = Model3DExtrudeHeight.Height;
    private const Model3DExtrudeHeight ByThickness = Model3DExtrudeHeight.Thickness;
    private const Model3DExtrudeHeight ByVertical = Model3DExtrudeHeight.VerticalSize;
    private const Model3DExtrudeHeight ByAxisLength = Model3DExtrudeHeight.AxisLength;
    /// <summary>
    /// Says whether the solid grows up from its elevation or hangs down from it. Foundation,
    /// pile_cap, pile, cushion and sump_pit use Top, and every other kind uses Bottom.
    /// </summary>
    private const Model3DVerticalAnchor FromBottom = Model3DVerticalAnchor.Bottom;
    private const Model3DVerticalAnchor FromTop = Model3DVerticalAnchor.Top;
    /// <summary>
    /// Vertical anchor for axis-based elements. Wall and parapet sit on their axis from the bottom,
    /// while the beam kinds, post_cast_strip and strip_foundation use the top.
    /// </summary>
    private const Model3DAxisAnchor AxisBottom = Model3DAxisAnchor.Bottom;
    private const Model3DAxisAnchor AxisTop = Model3DAxisAnchor.Top;

    /// <summary>全部土建构件定义，按下方 <c>_all</c> 的顺序排列。</summary>
    public static IReadOnlyList<Model3DKindSpec> All => _all;

    /// <summary>
    /// Entries are positional and follow Spec's parameter order, so a value moved by one slot can
    /// land in a slot of the same type and still compile. The two adjacent bools are the main case:
    /// only sump_pit sets taper, and only wall sets openings. Only apron and step pass a unit,
    /// "m2", so every other kind gets the default "m3". Tie_column, parapet, ring_beam and lintel
    /// describe their fields by referring to another kind instead of listing them.
    /// </summary>
    private static readonly Model3DKindSpec[] _all =
    [
        Spec("column",        "柱",     Model3DFamily.Section, "土建-柱",        "origin_x,origin_y,base_elevation,width,length,height,section_shape,diameter,outline_points,rotation_angle", "截面面积 × 高度", "截面周长 × 高度", ByHeight, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Lateral, false, false, Model3DFormworkBasis.PerimeterTimesHeight),
        Spec("tie_column",    "构造柱", Model3DFamily.Section, "土建-构造柱",    "同 column",                                                                                       "截面面积 × 高度", "截面周长 × 高度", ByHeight, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Lateral, false, false, Model3DFormworkBasis.PerimeterTimesHeight),
        Spec("wall",          "墙",     Model3DFamily.AxisRect,"土建-墙",        "start_point,end_point,thickness,base_elevation,height",                                           "中线长 × 墙厚 × 墙高（扣门窗洞口）", "2 × 中线长 × 墙高（扣洞口两面）", ByHeight, FromBottom, AxisBottom, Model3DSectionWidth.Thickness, Model3DAreaBasis.Face, false, true, Model3DFormworkBasis.TwoSidesMinusOpenings),
        Spec("parapet",       "女儿墙", Model3DFamily.AxisRect,"土建-女儿墙",    "同 wall",                                                                                         "中线长 × 墙厚 × 墙高", "2 × 中线长 × 墙高", ByHeight, FromBottom, AxisBottom, Model3DSectionWidth.Thickness, Model3DAreaBasis.Face, false, false, Model3DFormworkBasis.TwoSidesMinusOpenings),
        Spec("beam",          "梁",     Model3DFamily.AxisRect,"土建-梁",        "start_point,end_point,width,height",                                                              "梁宽 × 梁高 × 轴线长", "(2×梁高 + 梁宽) × 轴线长", ByHeight, FromBottom, AxisTop, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.TwoHeightPlusWidthTimesLength),
        Spec("ring_beam",     "圈梁",   Model3DFamily.AxisRect,"土建-圈梁",      "同 beam",                                                                                         "梁宽 × 梁高 × 轴线长", "(2×梁高 + 梁宽) × 轴线长", ByHeight, FromBottom, AxisTop, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.TwoHeightPlusWidthTimesLength),
        Spec("lintel",        "过梁",   Model3DFamily.AxisRect,"土建-过梁",      "同 beam + quantity（根数）",                                                                      "梁宽 × 梁高 × 轴线长 × 根数", "(2×梁高 + 梁宽) × 轴线长 × 根数", ByHeight, FromBottom, AxisTop, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.TwoHeightPlusWidthTimesLength),
        Spec("slab",          "板",   Model3DFamily.Plate,    "土建-板",         "outline_points,top_elevation,thickness",                                                          "轮廓面积 × 板厚",     "轮廓面积（板底模）",   ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.PlateArea),
        Spec("raft",          "筏板", Model3DFamily.Plate,    "土建-筏板",       "outline_points,top_elevation,thickness",                                                          "轮廓面积 × 板厚",     "轮廓周长 × 板厚（侧模）", ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.PerimeterTimesThickness),
        Spec("stair",         "楼梯", Model3DFamily.Plate,    "土建-楼梯",       "outline_points,top_elevation,thickness(折算厚度)",                                              "水平投影面积 × 折算厚度", "水平投影面积",        ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.PlateArea),
        Spec("canopy",        "雨篷", Model3DFamily.Plate,    "土建-雨篷",       "outline_points,top_elevation,thickness",                                                          "投影面积 × 板厚",     "投影面积（底模）",     ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.PlateArea),
        Spec("post_cast_strip","后浇带", Model3DFamily.AxisRect,"土建-后浇带",    "start_point,end_point,width,thickness,top_elevation",                                             "带长 × 带宽 × 带厚", "不计",                ByVertical, FromBottom, AxisTop, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None),
        Spec("foundation",    "独立基础", Model3DFamily.Section, "土建-独立基础", "origin_x,origin_y,top_elevation,width,length,height,outline_points", "底面面积 × 高度", "底面周长 × 高度", ByHeight, FromTop, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Lateral, false, false, Model3DFormworkBasis.PerimeterTimesHeight),
        Spec("strip_foundation","条形基础", Model3DFamily.AxisRect,"土建-条形基础", "start_point,end_point,width,height,top_elevation",                                               "轴线长 × 宽 × 高",   "2 × 轴线长 × 高（两侧）", ByHeight, FromBottom, AxisTop, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.TwoHeightTimesLength),
        Spec("pile_cap",      "桩承台", Model3DFamily.Section, "土建-桩承台",    "origin_x,origin_y,top_elevation,width,length,height,outline_points",                              "底面面积 × 高度", "底面周长 × 高度", ByHeight, FromTop, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Lateral, false, false, Model3DFormworkBasis.PerimeterTimesHeight),
        Spec("pile",          "桩",   Model3DFamily.Section,  "土建-桩",        "origin_x,origin_y,top_elevation,diameter,length",                                         "πd²/4 × 桩长", "不计", ByAxisLength, FromTop, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None),
        Spec("cushion",       "垫层", Model3DFamily.Section,  "土建-垫层",      "width,length,thickness 或 outline_points,top_elevation",                                                          "面积 × 厚度", "不计", ByThickness, FromTop, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None),
        Spec("earthwork",     "土方", Model3DFamily.Plate,    "土建-土方",      "outline_points,top_elevation,base_elevation 或 height",                                                              "开挖面积 × 深度", "不计", ByVertical, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None),
        Spec("sump_pit",      "集水坑", Model3DFamily.Section, "土建-集水坑", "origin_x,origin_y,top_elevation,width,length,height,slope_angle",                                  "棱台 h/6×(A上+4A中+A下)", "坑壁斜面积", ByHeight, FromTop, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, true, false, Model3DFormworkBasis.LateralArea),
        Spec("slab_opening",  "板洞", Model3DFamily.Plate,    "土建-板洞",      "outline_points,thickness,top_elevation",                                                          "洞口面积 × 板厚（扣减量）", "不计", ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None),
        Spec("apron",         "散水", Model3DFamily.Plate,    "土建-散水",      "outline_points,top_elevation,thickness",                                                          "投影面积 × 厚度（清单按 m²：取投影面积）", "不计", ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None, "m2"),
        Spec("step",          "台阶", Model3DFamily.Plate,    "土建-台阶",      "outline_points,top_elevation,thickness(折算厚度)",                                               "水平投影面积 × 折算厚度（清单按 m²：取投影面积）", "不计", ByThickness, FromBottom, Model3DAxisAnchor.Center, Model3DSectionWidth.Width, Model3DAreaBasis.Outline, false, false, Model3DFormworkBasis.None, "m2")
    ];

    /// <summary>
    /// Maps its arguments one-to-one onto a new Model3DKindSpec and does no checking. Null or
    /// duplicate kinds are caught only later, when _byKind is built. Defaults make a
    /// bottom-anchored, centred, width-based, outline-area solid with no formwork, measured in
    /// cubic metres. An entry that passes only kind through formwork gets exactly these values.
    /// </summary>
    private static Model3DKindSpec Spec(
        string kind, string title, Model3DFamily family, string layer, string fields,
        string volume, string formwork,
        Model3DExtrudeHeight height = Model3DExtrudeHeight.Height,
        Model3DVerticalAnchor vAnchor = Model3DVerticalAnchor.Bottom,
        Model3DAxisAnchor anchor = Model3DAxisAnchor.Center,
        Model3DSectionWidth sectionWidth = Model3DSectionWidth.Width,
        Model3DAreaBasis area = Model3DAreaBasis.Outline,
        bool taper = false,
        bool openings = false,
        Model3DFormworkBasis fwk = Model3DFormworkBasis.None,
        string unit = "m3")
        => new()
        {
            Kind = kind, Title = title, Family = family, AreaBasis = area, Unit = unit,
            Layer = layer, Fields = fields, VolumeFormula = volume, FormworkFormula = formwork,
            ExtrudeHeight = height, VerticalAnchor = vAnchor, AxisAnchor = anchor, SectionWidth = sectionWidth,
            TaperFromSlope = taper, SupportsOpenings = openings, FormworkBasis = fwk
        };

    /// <summary>
    /// Static fields are initialized in textual order, so this field must stay below _all; placed
    /// above it, it would read a null array and fail when the class is first used. ToDictionary
    /// throws if two kinds differ only by letter case, for example "Beam" and "beam", and that
    /// throw would make the whole class unusable.
    /// </summary>
    private static readonly Dictionary<string, Model3DKindSpec> _byKind =
        _all.ToDictionary(s => s.Kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for null, empty or whitespace-only input without touching the dictionary. Any
    /// other input is trimmed and matched ignoring case, so "  Column " finds the column spec,
    /// while an unknown name such as "roof" returns null.
    /// </summary>
    public static Model3DKindSpec? Find(string? kind)
        => string.IsNullOrWhiteSpace(kind)
            ? null
            : (_byKind.TryGetValue(kind.Trim(), out var spec) ? spec : null);

    /// <summary>
    /// Gives the title of a known kind. For an unknown kind it returns the input exactly as passed,
    /// untrimmed; for example, "roof " comes back as "roof ". For null it returns an empty string,
    /// so callers never get null.
    /// </summary>
    public static string TitleOf(string? kind) => Find(kind)?.Title ?? kind ?? string.Empty;
}
