/*
 * Defines the fitout component catalogue for the 3D model. It holds its own XData app id and
 * marker, a spec per kind, and a default list of item rules. Each spec gives the family, axis
 * anchor, area basis, unit, layer, field hints and formula texts. Find and Describe pass this
 * catalogue through the shared Model3DTakeoff lookup and the Model3DSchema description, adding
 * notes specific to fitout. Floor finish and wall finish each have a specification-filtered rule
 * plus a plain rule, which MatchRule resolves by preferring a matching fragment.
 */
using System.Text.Json.Nodes;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>
/// 装饰装修 BIM 构件的规格表 + XDATA 约定。
/// 应用标识单独使用（CADQTO_FITOUT）—— 装修构件不会被土建「已建模」统计误伤。
/// </summary>
public static class FitoutModelKinds
{
    public const string AppId = "CADQTO_FITOUT";
    /// <summary>
    /// Passed with AppId into the schema's xdata section.
    /// </summary>
    public const string Marker = "Q1";

    /// <summary>
    /// Kind names pass through the shared normalisation, so "floor-finish" or "Floor Finish" also
    /// resolves.
    /// </summary>
    public static Model3DKindSpec Find(string kind) => Model3DTakeoff.Find(Specs, kind);

    /// <summary>
    /// 装修构件的默认清单映射（不依赖 rules.json）。按规格缩小范围——
    /// 同构件多种计价方式按规格文本区分。
    /// </summary>
    public static List<Model3DItemRule> DefaultItems() => new()
    {
        new(){ Kind="floor_finish", SpecificationContains="石材|花岗岩|大理石", ItemCode="011102001", ItemName="石材楼地面", Unit="m2" },
        new(){ Kind="floor_finish", ItemCode="011102003", ItemName="块料楼地面", Unit="m2" },
        new(){ Kind="wall_finish", SpecificationContains="块料|面砖|瓷砖", ItemCode="011204003", ItemName="块料墙面", Unit="m2" },
        new(){ Kind="wall_finish", ItemCode="011207001", ItemName="墙面装饰板", Unit="m2" },
        new(){ Kind="ceiling_finish", ItemCode="011302001", ItemName="吊顶天棚", Unit="m2" },
        new(){ Kind="skirting", ItemCode="011105003", ItemName="块料踢脚线", Unit="m" },
        new(){ Kind="partition", ItemCode="011210003", ItemName="成品隔断", Unit="m2" },
        new(){ Kind="door", ItemCode="010801001", ItemName="木质门", Unit="樘" },
        new(){ Kind="window", ItemCode="010807001", ItemName="金属窗", Unit="樘" },
        new(){ Kind="curtain_wall", ItemCode="011209001", ItemName="带骨架幕墙", Unit="m2" },
    };

    /// <summary>
    /// Each call builds a fresh DefaultItems list. The first note qualifies the general pitfall
    /// that axis z is the centre elevation, because the fitout axis kinds here use a bottom anchor.
    /// </summary>
    public static object Describe() => Model3DSchema.Describe(
        "qto.fitout.model/1", AppId, Marker, Specs, DefaultItems(),
        [
            "墙面/隔断/幕墙/踢脚的轴线 z 是**底标高**（不是中心）—— 与管道/风管相反，别混",
            "楼地面/天棚的 top_elevation 是完成面标高，向下取厚度",
            "门窗是占位体：清单按樘，洞口面积可用于墙面扣减核对",
            "洞口扣减（墙面扣门窗）**不做**：各地区定额口径不同（是否扣、扣多少），没有对照就是猜",
        ]);

    /// <summary>
    /// Four kinds (wall_finish, skirting, partition, curtain_wall) are AxisRect with a bottom
    /// anchor and face area, and all four accept path points. Only wall_finish and partition accept
    /// openings. Floor and ceiling finishes are Plate kinds using outline area, and door and window
    /// are Count kinds. Each Unit is the fallback used when an item rule leaves its unit blank.
    /// </summary>
    public static readonly IReadOnlyList<Model3DKindSpec> Specs = new List<Model3DKindSpec>
    {
        new()
        { Kind="floor_finish", Title="楼地面", Family=Model3DFamily.Plate, AreaBasis=Model3DAreaBasis.Outline,
          Unit="m2", Layer="装饰-楼地面",
          Fields="outline_points,top_elevation,thickness,specification",
          VolumeFormula="面积 × 做法厚度", AreaFormula="轮廓面积（清单按 m²）",
          Note="top_elevation 是**完成面**标高，向下取厚度" },
        new()
        { Kind="wall_finish", Title="墙面", Family=Model3DFamily.AxisRect, AxisAnchor=Model3DAxisAnchor.Bottom,
          AreaBasis=Model3DAreaBasis.Face, Unit="m2", Layer="装饰-墙面",
          SupportsPath=true, SupportsOpenings=true,
          Fields="start_point,end_point,height（墙高）,width（饰面厚）,specification",
          VolumeFormula="长 × 饰面厚 × 墙高", AreaFormula="单面 长×墙高（清单按 m²）",
          Note="轴线 z 是**墙底**；洞口扣减**不做**（依赖定额口径，见说明）" },
        new()
        { Kind="ceiling_finish", Title="天棚", Family=Model3DFamily.Plate, AreaBasis=Model3DAreaBasis.Outline,
          Unit="m2", Layer="装饰-天棚",
          Fields="outline_points,top_elevation,thickness,specification",
          VolumeFormula="面积 × 吊顶厚", AreaFormula="轮廓面积（清单按 m²）",
          Note="top_elevation 是**吊顶底**还是板底要统一：本工具取**吊顶完成面下沿**，向下取厚度" },
        new()
        { Kind="skirting", Title="踢脚线", Family=Model3DFamily.AxisRect, AxisAnchor=Model3DAxisAnchor.Bottom,
          AreaBasis=Model3DAreaBasis.Face, Unit="m", Layer="装饰-踢脚",
          SupportsPath=true,
          Fields="start_point,end_point,height（踢脚高）,width（厚度）,specification",
          VolumeFormula="长 × 厚 × 高", AreaFormula="单面 长×高",
          Note="清单按 m（延长米）；要按 m² 的定额在 rules.json 把单位改成 m2" },
        new()
        { Kind="partition", Title="隔断/隔墙", Family=Model3DFamily.AxisRect, AxisAnchor=Model3DAxisAnchor.Bottom,
          AreaBasis=Model3DAreaBasis.Face, Unit="m2", Layer="装饰-隔断",
          SupportsPath=true, SupportsOpenings=true,
          Fields="start_point,end_point,height,width（厚）,specification",
          VolumeFormula="长 × 厚 × 高", AreaFormula="单面 长×高（清单按 m²）",
          Note="按单面面积计（与成品隔断清单口径一致）；双面装修另算墙面" },
        new()
        { Kind="door", Title="门", Family=Model3DFamily.Count, AreaBasis=Model3DAreaBasis.Outline,
          Unit="樘", Layer="装饰-门",
          Fields="origin_x,origin_y,base_elevation,width（门宽）,height（门高）,length（墙厚）,quantity,specification",
          VolumeFormula="宽×高×墙厚（占位体）", AreaFormula="宽×高（洞口面积）",
          Note="清单按樘；洞口面积可用于墙面扣减核对（扣减本身需按定额手动处理）" },
        new()
        { Kind="window", Title="窗", Family=Model3DFamily.Count, AreaBasis=Model3DAreaBasis.Outline,
          Unit="樘", Layer="装饰-窗",
          Fields="origin_x,origin_y,base_elevation,width（窗宽）,height（窗高）,length（墙厚）,quantity,specification",
          VolumeFormula="宽×高×墙厚（占位体）", AreaFormula="宽×高（洞口面积）",
          Note="base_elevation 是**窗台标高**" },
        new()
        { Kind="curtain_wall", Title="幕墙", Family=Model3DFamily.AxisRect, AxisAnchor=Model3DAxisAnchor.Bottom,
          AreaBasis=Model3DAreaBasis.Face, Unit="m2", Layer="装饰-幕墙",
          SupportsPath=true,
          Fields="start_point,end_point,height（幕墙高）,width（含龙骨厚）,specification",
          VolumeFormula="长 × 厚 × 高", AreaFormula="单面 长×高（清单按 m²）",
          Note="按整片幕墙面积计；开启扇/龙骨不单独建模" },
    };
}
