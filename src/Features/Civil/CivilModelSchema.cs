/*
 * Builds the field dictionary that goes out with capabilities, so an assistant can write element
 * JSON without seeing the C# types. Describe builds a new tree of dictionaries, lists and arrays
 * on every call. Most sections are fixed text: XData layout, units, field meanings, positioning,
 * rebar, deductions, examples and pitfalls. The kinds list is projected from CivilModelKinds.All
 * through Kind and FamilyLabel. The rebar cutLength entries restate the formulas in
 * CivilRebarMath.HookAddMm and CutLengthMm, and the deductions entries describe the order
 * CivilModelTakeoff.Build applies, so a change to either must be mirrored here by hand.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

using CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 构件布置/创建工具的字段字典和分组说明。
///
/// 为什么单独一个类：
/// - AI 必须从这里学会字段名，而不是去翻 CivilComponent 的属性 —— 接口会随版本变，字典不会；
/// - 工具说明（description）只讲"做什么"，字段含义是共性知识，集中放这里避免每个工具重复。
///
/// 硬性约定：
/// - 单位：CAD 图形单位，缺省 <c>millimeter</c> = 毫米。**写 3 不等于 3 米**；要写米就传 <c>unit:"meter"</c> 或写 3000。
/// - 角度：度。轴线：<c>start_point</c>/<c>end_point</c>，**都带 z** —— 梁/墙放在某标高上必须把 z 写成该标高，否则画成底平面。
/// - 坐标：平面基点用 <c>origin_x/origin_y</c>，不用 <c>point/x/y/z</c>、<c>position</c>，也没有 <c>origins</c> 数组。
/// - <c>outline_points</c> 是**相对 origin 的局部坐标**，闭合自动处理（首尾不必重复）。
/// - <c>base_elevation</c> = 底标高，<c>top_elevation</c> = 顶标高 —— 不是高度。
/// - <c>origin_x/origin_y</c> 语义按 kind 不同：柱/基础/承台/坑 = 底面中心；板类 = 轮廓原点。
///
/// 定位：AI 给 <c>origin_x/y, base_elevation, top_elevation</c>（+ 各向尺寸） →
/// 插件自己换算平面坐标与 SegmentAngle。slab 类用 <c>outline_points</c> 表示。
/// </summary>
public static class CivilModelSchema
{
    /// <summary>XData 的 AppId —— 服务端的权威常量。</summary>
    public const string AppId = "CADQTO_CIVIL";

    /// <summary>构件标记。</summary>
    public const string Marker = "Q1";

    /// <summary>
    /// 字典的全部内容：词表 / 单位 / 定位规则 / 类型清单 / 查错表。
    /// 随 <c>capabilities</c> 一起下发，AI 在 host 未提供工具的 schema 前几乎无法写对 JSON 形状。
    /// </summary>
    public static object Describe() => new Dictionary<string, object?>
    {
        ["schema"] = "qto.civil/1",
        ["xdata"] = new Dictionary<string, object?>
        {
            ["appid"] = AppId,
            ["marker"] = Marker,
            ["layout"] = "1001=APPID, 1000=Q1(标记), 1000=kind, 1000=code, 1000…=载荷JSON（按≤200字节分块，顺序拼接）",
            ["why"] = "XData 纯图元、任何软件可打开、entity_get 直接可见；代价是单块 255 字节 → 按 UTF-8 字节分块",
        },
        ["units"] = new Dictionary<string, object?>
        {
            ["geometry"] = "由 unit 决定：millimeter（默认，CAD 图形单位）/ meter / centimeter；也接受 mm/m/cm",
            ["quantities"] = "返回的量恒为 SI：体积 m³、面积 m²、长度 m、钢筋重量 kg",
            ["rebar"] = "钢筋参数固定 millimeter（直径 8/25、保护层 25、下料长度 mm）",
        },
        // 字段只有一套：width/length/height/thickness/diameter。
        ["field_dictionary"] = new Dictionary<string, object?>
        {
            ["origin_x / origin_y"] = "平面定位基点：柱/基础/承台/坑为截面中心，板类为轮廓原点",
            ["base_elevation"] = "**底标高**（不是高度）",
            ["top_elevation"] = "**顶标高**（不是高度）",
            ["width"] = "X 向尺寸：截面宽 / 梁宽 / 基础宽 / 坑口宽 / 后浇带宽",
            ["length"] = "Y 向尺寸：矩形截面另一边 / 基础长 / 坑口长；轴线长度请用 start_point/end_point",
            ["height"] = "竖向尺寸：柱高 / 梁高 / 墙高 / 基础高",
            ["thickness"] = "竖向**厚度**：板厚 / 墙厚 / 带厚 / 垫层厚 / 楼梯折算厚度",
            ["diameter"] = "直径（桩、圆柱）",
            ["outline_points"] = "轮廓/截面点列 [[x,y],…]，**相对 origin_x/origin_y**",
            ["start_point / end_point"] = "轴线端点 [x,y,z]（梁/墙/圈梁/过梁/条形基础/后浇带/女儿墙）",
            ["rotation_angle"] = "绕 Z 轴旋转（度）",
            ["slope_angle"] = "放坡角度（度，0=直壁）",
            ["section_shape"] = "rectangle（默认）/ circle / polygon",
            ["quantity"] = "同规格数量（过梁根数等），默认 1",
        },
        // 定位规则：AI 只声明尺寸与参照标高，坐标换算交给插件 —— 不要让模型自己算几何量。
        ["positioning"] = new Dictionary<string, object?>
        {
            ["column / tie_column"] = "origin 为截面中心；从 base_elevation 往上 height",
            ["beam / ring_beam / lintel / strip_foundation"] = "start_point→end_point 轴线，点上的 z 取**顶**；从 顶−height 往上",
            ["wall / parapet"] = "start_point→end_point 中线；从 base_elevation 往上 height",
            ["slab / raft / stair / canopy / apron / step / slab_opening"] = "outline_points 轮廓（相对 origin）；从 top_elevation−thickness 往上",
            ["cushion"] = "轮廓或 width×length；从 top_elevation−thickness 往上",
            ["foundation / pile_cap"] = "origin 为底面中心（或 outline 轮廓）；从 top_elevation−height 往上",
            ["pile"] = "origin 为桩心；从 top_elevation 往下 length",
            ["sump_pit"] = "origin 为坑口中心；从 顶−深 往上，放坡朝上张开",
            ["post_cast_strip"] = "start_point→end_point 带中线；从 顶−thickness 往上",
            ["earthwork"] = "outline 开挖轮廓；从 base_elevation（或 顶−深）往上",
        },
        // 类型清单直接取自规范表（<see cref="CivilModelKinds"/>），随 capabilities 下发。
        ["kinds"] = CivilModelKinds.All.Select(k => Kind(k.Kind, k.Title, FamilyLabel(k), k.Fields, k.VolumeFormula, k.FormworkFormula)).ToList(),
        ["rebar"] = new Dictionary<string, object?>
        {
            ["shapes"] = new[] { "straight", "stirrup", "circular", "bent", "path" },
            ["fields"] = "member_code,bar_code,bar_shape,diameter,steel_grade,outer_width,outer_height,straight_length,concrete_cover,bar_count,bar_spacing,start_hook,end_hook,centerline_points,start_point,end_point,center_x,center_y,elevation",
            ["cutLength"] = new Dictionary<string, object?>
            {
                ["180°弯钩"] = "6.25d",
                ["135°弯钩"] = "1.9d + max(10d, 75)",
                ["90°弯钩"] = "12d",
                ["箍筋"] = "2(outer_width+outer_height) − 8×concrete_cover + 2×弯钩",
                ["单位重量"] = "0.00617 × d² kg/m",
                ["依据"] = "22G101-1；**未做弯曲量度差值**，算量够用，翻样需另算",
            },
            ["layout"] = "civil.rebar.layout 支持 type=column/beam/slab/wall（几何布置，不做配筋设计）",
        },
        ["deductions"] = new Dictionary<string, object?>
        {
            ["集水坑"] = "扣筏板（sumpDeduction）",
            ["板洞"] = "先扣板，再扣筏板（openingDeduction）",
            ["其它"] = "梁柱交接、板扣柱、墙扣梁 **不做**（依赖地区定额，无法自检）",
        },
        ["examples"] = new List<object?>
        {
            Example("column", """{"kind":"column","code":"KZ1","origin_x":0,"origin_y":0,"base_elevation":0,"width":500,"length":500,"height":3000}"""),
            Example("beam", """{"kind":"beam","code":"KL1","start_point":[0,0,3000],"end_point":[6000,0,3000],"width":300,"height":600}"""),
            Example("slab", """{"kind":"slab","code":"B1","outline_points":[[0,0],[6000,0],[6000,4000],[0,4000]],"top_elevation":3000,"thickness":120}"""),
            Example("ring_beam", """{"kind":"ring_beam","code":"QL1","start_point":[0,0,3000],"end_point":[6000,0,3000],"width":240,"height":180}"""),
            Example("pile_cap", """{"kind":"pile_cap","code":"CT1","origin_x":0,"origin_y":0,"top_elevation":-1000,"width":2400,"length":2400,"height":800}"""),
            Example("stair", """{"kind":"stair","code":"LT1","outline_points":[[0,0],[3000,0],[3000,2500],[0,2500]],"top_elevation":1500,"thickness":150}"""),
            Example("sump_pit", """{"kind":"sump_pit","code":"JSK1","origin_x":3000,"origin_y":2000,"top_elevation":-500,"width":3000,"length":3000,"height":1000,"slope_angle":45}"""),
            Example("rebar", """{"bar_shape":"stirrup","member_code":"KZ1","diameter":8,"outer_width":440,"outer_height":440,"concrete_cover":30,"center_x":0,"center_y":0,"elevation":100,"start_hook":"135","end_hook":"135"}"""),
        },
        ["pitfall"] = new[]
        {
            "outline_points 是**相对 origin_x/origin_y 的平面坐标**；想用绝对坐标就把 origin 留 0",
            "top_elevation / base_elevation 是**标高**，height / thickness 是**尺寸**，两者别混",
            "单位缺省是 millimeter：写 length=3 会被当成 3mm，不是 3m",
            "22 类构件全部字段英文全称（width/length/height/thickness/diameter），没有 b/h/d 缩写",
        },
    };

    /// <summary>
    /// 族名的短标签（AI 可读）。<see cref="Model3DKindSpec.TaperFromSlope"/> 为真时一律是棱台族，
    /// 其余按 <paramref name="spec"/>.Family 取标签。
    /// </summary>
    private static string FamilyLabel(Model3DKindSpec spec)
    {
        // The slope-taper flag is checked before Family. A spec with Family Section but
        // TaperFromSlope true is still labelled 棱台族. Moving the switch ahead of this test would
        // change the label the assistant reads for every tapered kind.
        if (spec.TaperFromSlope)
        {
            return "棱台族";
        }
        // Each listed Model3DFamily value maps to a short Chinese label. Any value not listed
        // falls back to the enum's own name instead of throwing, so every kinds row gets a
        // non-empty family string.
        return spec.Family switch
        {
            Model3DFamily.Section => "截面族",
            Model3DFamily.AxisRect => "轴线族",
            Model3DFamily.AxisRing => "轴线圆环族",
            Model3DFamily.Plate => "板族",
            Model3DFamily.Sphere => "球族",
            Model3DFamily.Tree => "乔木族",
            Model3DFamily.Count => "计数族",
            Model3DFamily.Loft => "放样族",
            _ => spec.Family.ToString(),
        };
    }

    /// <summary>
    /// Packs one kinds row. The six keys are the wire names the assistant reads, so renaming a key
    /// changes the published schema. The values pass through unchanged from each CivilModelKinds
    /// entry, except family, which FamilyLabel has already turned into a label.
    /// </summary>
    private static object Kind(string kind, string title, string family, string fields, string volume, string formwork)
        => new Dictionary<string, object?>
        {
            ["kind"] = kind, ["title"] = title, ["family"] = family,
            ["fields"] = fields, ["volume"] = volume, ["formwork"] = formwork,
        };

    /// <summary>
    /// Keeps the example JSON as a raw string rather than a parsed object, so the assistant
    /// receives the exact text and key order. Nothing here checks the string against the field
    /// dictionary. Worked case: the column example gives origin 0,0, base_elevation 0, width and
    /// length 500 and height 3000 in millimetres, which is a 0.5 × 0.5 × 3 m column standing from
    /// elevation 0.
    /// </summary>
    private static object Example(string kind, string json)
        => new Dictionary<string, object?> { ["kind"] = kind, ["json"] = json };
}
