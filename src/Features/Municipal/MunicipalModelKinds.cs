/*
 * Declares the catalogue of 3D modelling kinds for municipal and landscape work, and a default set
 * of bill-item rules keyed to those kinds. Specs is one fixed list of kind specs. Each spec gives
 * a geometry family, an area basis, a billing unit, a CAD layer, its input field names and formula
 * text. Find looks a kind up in that list through Model3DTakeoff. Describe hands the schema id,
 * AppId, Marker, Specs, a fresh DefaultItems list and a set of modelling notes to Model3DSchema.
 * Item codes beginning 04 belong to road, pipe, bridge, culvert and tunnel kinds, and codes
 * beginning 05 to planting, paving, fence, wall, rockery and pool kinds.
 */
using System.Collections.Generic;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>市政 + 园林建模种类（同一个包注册两个建模面板）。</summary>
public static class MunicipalModelKinds
{
    /// <summary>
    /// Application identifier passed into the descriptor built by Describe; being a const, reading
    /// it does not run the static initializer that builds Specs.
    /// </summary>
    public const string AppId = "CADQTO_MUNICIPAL";
    /// <summary>
    /// Short marker passed alongside AppId into the descriptor built by Describe, so changing it
    /// changes that descriptor.
    /// </summary>
    public const string Marker = "Q1";

    /// <summary>
    /// Searches only this class's Specs list, so a kind that appears in DefaultItems but not in
    /// Specs cannot be found here; what comes back for an unknown or null kind is decided by
    /// Model3DTakeoff.Find.
    /// </summary>
    public static Model3DKindSpec Find(string kind)
        => Model3DTakeoff.Find(Specs, kind);

    /// <summary>
    /// Builds a new list on every call, so a caller may edit or reorder its copy without affecting
    /// the list that Describe or another caller gets. road_layer has three rules filtered by the
    /// course names 面层, 基层 and 垫层, followed by one unfiltered rule that reuses the surface code
    /// 040203001. pipe has a DN300 rule followed by an unfiltered rule. Each rule's Unit equals its
    /// kind's Unit in Specs. Only the first twenty kinds in Specs appear here; the kinds from
    /// bridge_pile onward have no default rule.
    /// </summary>
    public static List<Model3DItemRule> DefaultItems()
        => new()
        {
            new Model3DItemRule { Kind = "road_layer", SpecificationContains = "面层", ItemCode = "040203001", ItemName = "道路面层", Unit = "m2" },
            new Model3DItemRule { Kind = "road_layer", SpecificationContains = "基层", ItemCode = "040202001", ItemName = "道路基层", Unit = "m2" },
            new Model3DItemRule { Kind = "road_layer", SpecificationContains = "垫层", ItemCode = "040202002", ItemName = "道路垫层", Unit = "m2" },
            new Model3DItemRule { Kind = "road_layer", ItemCode = "040203001", ItemName = "道路结构层（未分层）", Unit = "m2" },
            new Model3DItemRule { Kind = "pipe", SpecificationContains = "DN300|300", ItemCode = "040501001", ItemName = "混凝土管 DN300", Unit = "m" },
            new Model3DItemRule { Kind = "pipe", ItemCode = "040501002", ItemName = "混凝土管（未分规格）", Unit = "m" },
            new Model3DItemRule { Kind = "manhole", ItemCode = "040504001", ItemName = "砌筑井", Unit = "座" },
            new Model3DItemRule { Kind = "catch_basin", ItemCode = "040504002", ItemName = "混凝土雨水井", Unit = "座" },
            new Model3DItemRule { Kind = "curb", ItemCode = "040204004", ItemName = "安砌侧（平、缘）石", Unit = "m" },
            new Model3DItemRule { Kind = "gutter", ItemCode = "040204005", ItemName = "排水沟", Unit = "m" },
            new Model3DItemRule { Kind = "sidewalk", ItemCode = "040204001", ItemName = "人行道块料铺设", Unit = "m2" },
            new Model3DItemRule { Kind = "tree", ItemCode = "050102001", ItemName = "栽植乔木", Unit = "株" },
            new Model3DItemRule { Kind = "shrub", ItemCode = "050102002", ItemName = "栽植灌木", Unit = "株" },
            new Model3DItemRule { Kind = "lawn", ItemCode = "050102006", ItemName = "铺种草坪", Unit = "m2" },
            new Model3DItemRule { Kind = "paving", ItemCode = "050201001", ItemName = "园路", Unit = "m2" },
            new Model3DItemRule { Kind = "fence", ItemCode = "050307001", ItemName = "栏杆", Unit = "m" },
            new Model3DItemRule { Kind = "landscape_wall", ItemCode = "050307003", ItemName = "景墙", Unit = "m3" },
            new Model3DItemRule { Kind = "pipe_culvert", ItemCode = "040302001", ItemName = "混凝土管涵", Unit = "m" },
            new Model3DItemRule { Kind = "box_culvert", ItemCode = "040302002", ItemName = "箱涵", Unit = "m" },
            new Model3DItemRule { Kind = "tunnel", ItemCode = "040401001", ItemName = "隧道衬砌", Unit = "m3" },
            new Model3DItemRule { Kind = "bridge_deck", ItemCode = "040301004", ItemName = "桥面铺装", Unit = "m2" },
            new Model3DItemRule { Kind = "rockery", ItemCode = "050301001", ItemName = "堆塑假山", Unit = "m3" },
            new Model3DItemRule { Kind = "pool_wall", ItemCode = "050201002", ItemName = "水池池壁", Unit = "m3" },
            new Model3DItemRule { Kind = "pool_floor", ItemCode = "050201003", ItemName = "水池池底", Unit = "m2" }
        };

    /// <summary>
    /// Produces the descriptor "qto.municipal.model/1" from the identifiers, the full Specs list
    /// and a freshly built rule list. It adds six notes for modellers: landscape uses 05xx codes;
    /// each road course is its own road_layer named in specification; tree and shrub diameters have
    /// different meanings; arched tunnels and hollow box culverts depend on section_shape and
    /// wall_thickness; rockery shape is set by top_scale and repeated by random_seed; manholes are
    /// plain cylinders. These notes repeat points from the spec Note texts, so keep both in step.
    /// </summary>
    public static object Describe()
        => Model3DSchema.Describe("qto.municipal.model/1", AppId, Marker, Specs, DefaultItems(),
            new[]
            {
                "园林并入市政：同一个包、两个建模面板，清单编码按 05xx 园林口径",
                "道路结构层**一层一个构件**（road_layer），specification 写 面层/基层/垫层，规则据此分项",
                "乔木用 height + diameter（胸径）+ crown_diameter（冠幅）；灌木用 diameter 当冠幅",
                "桥涵/隧道：section_shape=arch 的隧道按拱形截面（宽×总高）；箱涵靠 wall_thickness 空心",
                "假山用放样族：top_scale 收顶、random_seed 保证同参数同形状（可复现交付）",
                "检查井是圆柱井筒（diameter + height），井盖/流槽不建模"
            });

    /// <summary>
    /// Built once when the class is first initialised and exposed read-only. Entries are grouped as
    /// general municipal and landscape kinds, then bridge, tunnel and culvert kinds. Fields is one
    /// comma-separated string, and some names carry a gloss in full-width brackets, as in
    /// diameter（胸径）. Every SupportsPath kind lists start_point and end_point, and every Plate kind
    /// lists outline_points; the remaining kinds list origin_x and origin_y. Unit can differ from
    /// what VolumeFormula yields. For example, pipe is billed in m, while its text gives
    /// π/4×(0.4²−0.3²) ≈ 0.055 m³ per metre.
    /// </summary>
    public static readonly IReadOnlyList<Model3DKindSpec> Specs = new List<Model3DKindSpec>
    {
        new Model3DKindSpec { Kind = "road_layer", Title = "道路结构层", Family = Model3DFamily.Plate, AreaBasis = Model3DAreaBasis.Outline, Unit = "m2", Layer = "市政-道路",
            Fields = "outline_points,top_elevation,thickness,specification,quantity", VolumeFormula = "路面面积 × 层厚", AreaFormula = "路面面积（清单按 m²）",
            Note = "**一层一个构件**：面层/基层/垫层分别建，specification 写层名；多条路用 code 区分" },
        new Model3DKindSpec { Kind = "pipe", Title = "市政管道", Family = Model3DFamily.AxisRing, AreaBasis = Model3DAreaBasis.Surface, Unit = "m", Layer = "市政-管道", SupportsPath = true,
            Fields = "start_point,end_point,diameter,wall_thickness,specification,quantity", VolumeFormula = "π/4×(外径²−内径²)×管长（管壁）", AreaFormula = "外表面 π×外径×管长",
            Note = "z 是**管中心标高**；规格写 DN300/De400，规则用 specificationContains 分项" },
        new Model3DKindSpec { Kind = "manhole", Title = "检查井", Family = Model3DFamily.Section, AreaBasis = Model3DAreaBasis.Lateral, Unit = "座", Layer = "市政-检查井",
            Fields = "origin_x,origin_y,top_elevation,diameter,height,specification", VolumeFormula = "πd²/4 × 井深（圆柱井筒）", AreaFormula = "侧面积 πd×井深",
            Note = "井盖/井圈/流槽不建模（对清单量影响在定额里）；清单按座" },
        new Model3DKindSpec { Kind = "catch_basin", Title = "雨水口", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline, Unit = "座", Layer = "市政-雨水口",
            Fields = "origin_x,origin_y,base_elevation,width,length,height,quantity,specification", VolumeFormula = "外包盒（占位）", AreaFormula = "底面积",
            Note = "清单按座；这里是占位体，不是雨水口真模型" },
        new Model3DKindSpec { Kind = "curb", Title = "路缘石", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "市政-路缘石", SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "宽×高×长", AreaFormula = "单面 长×高",
            Note = "清单按 m；规格写 750×300×150" },
        new Model3DKindSpec { Kind = "gutter", Title = "排水沟", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "市政-排水沟", SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "宽×高×长（按净空外形，不含盖板）", AreaFormula = "单面 长×高",
            Note = "清单按 m；盖板/篦子另计（用 support 或 equipment 建模并改清单项）" },
        new Model3DKindSpec { Kind = "sidewalk", Title = "人行道", Family = Model3DFamily.Plate, AreaBasis = Model3DAreaBasis.Outline, Unit = "m2", Layer = "市政-人行道",
            Fields = "outline_points,top_elevation,thickness,specification", VolumeFormula = "面积 × 厚度", AreaFormula = "面积（清单按 m²）",
            Note = "清单按 m²；厚度用于 3D 与垫层量核对" },
        new Model3DKindSpec { Kind = "tree", Title = "乔木", Family = Model3DFamily.Tree, AreaBasis = Model3DAreaBasis.Outline, Unit = "株", Layer = "园林-乔木",
            Fields = "origin_x,origin_y,base_elevation,height,diameter（胸径）,crown_diameter（冠幅）,quantity,specification", VolumeFormula = "树干圆柱 + 树冠球（布尔并）", AreaFormula = "冠幅投影面积",
            Note = "清单按株；规格写树种 + 胸径（如 香樟 φ15）" },
        new Model3DKindSpec { Kind = "shrub", Title = "灌木", Family = Model3DFamily.Sphere, AreaBasis = Model3DAreaBasis.Surface, Unit = "株", Layer = "园林-灌木",
            Fields = "origin_x,origin_y,base_elevation,diameter（冠幅）,quantity,specification", VolumeFormula = "球体 πd³/6", AreaFormula = "球面 πd²",
            Note = "清单按株；色块/地被按 m² 的请用 lawn（草坪）改清单项" },
        new Model3DKindSpec { Kind = "lawn", Title = "草坪/地被", Family = Model3DFamily.Plate, AreaBasis = Model3DAreaBasis.Outline, Unit = "m2", Layer = "园林-草坪",
            Fields = "outline_points,top_elevation,thickness,specification", VolumeFormula = "面积 × 种植土厚", AreaFormula = "面积（清单按 m²）",
            Note = "清单按 m²；厚度只影响 3D 与土方核对" },
        new Model3DKindSpec { Kind = "paving", Title = "园路铺装", Family = Model3DFamily.Plate, AreaBasis = Model3DAreaBasis.Outline, Unit = "m2", Layer = "园林-铺装",
            Fields = "outline_points,top_elevation,thickness,specification", VolumeFormula = "面积 × 厚度", AreaFormula = "面积（清单按 m²）",
            Note = "清单按 m²；广场/汀步同理" },
        new Model3DKindSpec { Kind = "fence", Title = "围栏/栏杆", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "园林-围栏", SupportsPath = true, AxisAnchor = Model3DAxisAnchor.Bottom,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "宽×高×长（按整体外包）", AreaFormula = "单面 长×高",
            Note = "清单按 m；立柱/扶手不单独建模" },
        new Model3DKindSpec { Kind = "landscape_wall", Title = "景墙/挡墙", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m3", Layer = "园林-景墙", SupportsPath = true, AxisAnchor = Model3DAxisAnchor.Bottom,
            Fields = "start_point,end_point,width（墙厚）,height,specification", VolumeFormula = "长×厚×高（清单按 m³）", AreaFormula = "单面 长×高",
            Note = "清单按 m³；贴面/压顶另计" },
        new Model3DKindSpec { Kind = "pipe_culvert", Title = "管涵", Family = Model3DFamily.AxisRing, AreaBasis = Model3DAreaBasis.Surface, Unit = "m", Layer = "市政-管涵", SupportsPath = true,
            Fields = "start_point,end_point,path_points,diameter,wall_thickness,specification", VolumeFormula = "π/4×(外径²−内径²)×涵长（管壁体积）", AreaFormula = "外表面 π×外径×涵长",
            Note = "清单按 m（延长米）；孔径写 diameter，规格写 1-φ1000" },
        new Model3DKindSpec { Kind = "box_culvert", Title = "箱涵", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "市政-箱涵", SupportsPath = true,
            Fields = "start_point,end_point,path_points,width,height,wall_thickness,specification", VolumeFormula = "(外宽×外高 − 内宽×内高)×涵长（壁厚 >0 时空心）",
            AreaFormula = "单面 涵长×外高", Note = "清单按 m；壁厚 wall_thickness 决定空心，0 = 实心（不推荐）" },
        new Model3DKindSpec { Kind = "tunnel", Title = "隧道", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Lateral, Unit = "m3", Layer = "市政-隧道",
            SupportsPath = true, Fields = "start_point,end_point,path_points,width,height,section_shape(=arch),specification", VolumeFormula = "拱形截面面积 × 洞长：宽×直墙高 + π(宽/2)²/2", AreaFormula = "侧面积 = 外轮廓周长 × 洞长",
            Note = "section_shape 固定写 arch；height 是**总高**（含拱），width 是跨度" },
        new Model3DKindSpec { Kind = "bridge_deck", Title = "桥面铺装", Family = Model3DFamily.Plate, AreaBasis = Model3DAreaBasis.Outline, Unit = "m2", Layer = "市政-桥梁",
            Fields = "outline_points,top_elevation,thickness,specification", VolumeFormula = "桥面面积 × 铺装厚", AreaFormula = "桥面面积（清单按 m²）",
            Note = "梁体/墩台请用土建构件（梁/柱）建模，这里只做桥面铺装；清单按 m²" },
        new Model3DKindSpec { Kind = "rockery", Title = "假山", Family = Model3DFamily.Loft, AreaBasis = Model3DAreaBasis.Outline, Unit = "m3", Layer = "园林-假山",
            Fields = "outline_points,origin_x,origin_y,base_elevation,height,top_scale,random_seed,specification", VolumeFormula = "棱台近似 h/6×(A底+4A中+A顶)；不规则体以 MassProperties 交叉校验",
            AreaFormula = "底面轮廓面积", Note = "清单按 m³（或按座，改规则单位）；top_scale 控制收顶，random_seed 保证同参数同形状" },
        new Model3DKindSpec { Kind = "pool_wall", Title = "水池池壁", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m3", Layer = "园林-水景", AxisAnchor = Model3DAxisAnchor.Bottom, SupportsPath = true,
            Fields = "start_point,end_point,path_points,width（壁厚）,height,specification", VolumeFormula = "长×壁厚×高（清单按 m³）", AreaFormula = "单面 长×高（抹灰/防水按此）",
            Note = "沿池壁中线画一圈（折线闭合即可）；池底用 pool_floor" },
        new Model3DKindSpec { Kind = "pool_floor", Title = "水池池底", Family = Model3DFamily.Plate, AreaBasis = Model3DAreaBasis.Outline, Unit = "m2", Layer = "园林-水景",
            Fields = "outline_points,top_elevation,thickness,specification", VolumeFormula = "池底面积 × 底板厚", AreaFormula = "池底面积（清单按 m²）",
            Note = "池底按 m² 计；防水层不单列（地区定额差异大）" },

        // ===== 桥梁专用 =====
        new Model3DKindSpec { Kind = "bridge_pile", Title = "桥梁桩基", Family = Model3DFamily.Section, AreaBasis = Model3DAreaBasis.Lateral, Unit = "根", Layer = "市政-桥梁-桩基", AxisAnchor = Model3DAxisAnchor.Center,
            SupportsPath = false, Fields = "origin_x,origin_y,base_elevation,diameter,height,quantity,specification",
            VolumeFormula = "πd²/4 × 桩长 × 根数", AreaFormula = "侧面积 πd×桩长",
            Note = "清单按 m³ 或根；桩长含超灌时在 specification 注明" },
        new Model3DKindSpec { Kind = "pier", Title = "桥墩", Family = Model3DFamily.Section, AreaBasis = Model3DAreaBasis.Lateral, Unit = "m3", Layer = "市政-桥梁-墩身", AxisAnchor = Model3DAxisAnchor.Center,
            SupportsPath = false, Fields = "origin_x,origin_y,base_elevation,width,length,height,specification",
            VolumeFormula = "宽×长×高（实心墩）", AreaFormula = "侧面积 周长×高",
            Note = "空心墩/薄壁墩用 width/length 表外轮廓，壁厚另记" },
        new Model3DKindSpec { Kind = "pier_cap", Title = "盖梁", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m3", Layer = "市政-桥梁-盖梁", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "宽×高×长", AreaFormula = "单面 长×高",
            Note = "沿桥横向布置；与墩身分开计（清单分项不同）" },
        new Model3DKindSpec { Kind = "girder", Title = "梁体", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m3", Layer = "市政-桥梁-梁体", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "宽×高×长（按外包）", AreaFormula = "单面 长×高",
            Note = "预制小箱梁/ T 梁用 specification 区分；湿接缝另计" },
        new Model3DKindSpec { Kind = "bearing", Title = "支座", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline, Unit = "个", Layer = "市政-桥梁-支座", SupportsPath = false, AxisAnchor = Model3DAxisAnchor.Bottom,
            Fields = "origin_x,origin_y,base_elevation,width,length,height,quantity,specification", VolumeFormula = "外包盒（占位）", AreaFormula = "底面积",
            Note = "按个计量；这里是占位体，不做真模型" },
        new Model3DKindSpec { Kind = "expansion_joint", Title = "伸缩缝", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "市政-桥梁-伸缩缝", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "缝宽×安装深度×长", AreaFormula = "单面 长×缝宽",
            Note = "清单按延米；型号写 80 型/160 型" },
        new Model3DKindSpec { Kind = "bridge_parapet", Title = "桥梁护栏", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "市政-桥梁-护栏", AxisAnchor = Model3DAxisAnchor.Bottom, SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "厚×高×长", AreaFormula = "单面 长×高",
            Note = "清单按 m；钢护栏可用 support 近似" },

        // ===== 隧道专用 =====
        new Model3DKindSpec { Kind = "tunnel_portal", Title = "洞门", Family = Model3DFamily.Section, AreaBasis = Model3DAreaBasis.Face, Unit = "m3", Layer = "市政-隧道-洞门", AxisAnchor = Model3DAxisAnchor.Bottom,
            SupportsPath = false, Fields = "origin_x,origin_y,base_elevation,width,height,thickness,specification", VolumeFormula = "宽×高×厚（端墙）", AreaFormula = "单面 宽×高",
            Note = "端墙式/翼墙式/削竹式写在 specification" },
        new Model3DKindSpec { Kind = "tunnel_support", Title = "初支", Family = Model3DFamily.AxisRing, AreaBasis = Model3DAreaBasis.Surface, Unit = "m3", Layer = "市政-隧道-初支", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,diameter,wall_thickness,specification", VolumeFormula = "π/4×(D²−d²)×长", AreaFormula = "外表面 πD×长",
            Note = "喷射混凝土 + 锚杆；锚杆按根另计" },
        new Model3DKindSpec { Kind = "tunnel_lining", Title = "二衬", Family = Model3DFamily.AxisRing, AreaBasis = Model3DAreaBasis.Surface, Unit = "m3", Layer = "市政-隧道-二衬", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,diameter,wall_thickness,specification", VolumeFormula = "π/4×(D²−d²)×长", AreaFormula = "外表面 πD×长",
            Note = "与初支同轴心叠加；厚度不同即可分开核量" },
        new Model3DKindSpec { Kind = "tunnel_invert", Title = "仰拱", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m3", Layer = "市政-隧道-仰拱", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,width,height,specification", VolumeFormula = "宽×厚×长", AreaFormula = "单面 长×厚",
            Note = "仰拱 + 回填分开建，清单分项不同" },

        // ===== 涵洞 =====
        new Model3DKindSpec { Kind = "arch_culvert", Title = "拱涵", Family = Model3DFamily.AxisRect, AreaBasis = Model3DAreaBasis.Face, Unit = "m", Layer = "市政-涵洞-拱涵", AxisAnchor = Model3DAxisAnchor.Center, SupportsPath = true,
            Fields = "start_point,end_point,width,height,wall_thickness,specification", VolumeFormula = "截面周长×壁厚×长", AreaFormula = "单面 长×净高",
            Note = "清单按延米；净跨×净高写 specification" },
        new Model3DKindSpec { Kind = "culvert_headwall", Title = "涵洞洞口", Family = Model3DFamily.Count, AreaBasis = Model3DAreaBasis.Outline, Unit = "座", Layer = "市政-涵洞-洞口", AxisAnchor = Model3DAxisAnchor.Bottom, SupportsPath = false,
            Fields = "origin_x,origin_y,base_elevation,width,height,thickness,quantity,specification", VolumeFormula = "外包盒（占位）", AreaFormula = "底面积",
            Note = "端墙/翼墙/锥坡合并按座计；土方另算" }
    };
}
