/*
 * Derives concrete volume and formwork area for civil members and rolls them into takeoff lines.
 * CalculateWithDetail validates each member and asks the rule set for a concrete rule and a
 * formwork rule by kind. It adds each resulting value, with a detail for that member, into a
 * TakeoffAccumulator. In both quantity methods a precomputed Volume or Formwork takes priority
 * over the per-kind formulas, and Validate likewise skips its dimension checks when Volume is set.
 */
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Civil;

public static class CivilCalculator
{
    public static double ConcreteVolume(CivilMember member)
    {
        if (member == null) return 0;
        // A positive Volume bypasses the kind formulas entirely, and only Quantity is applied on
        // top of it.
        if (member.Volume > 0) return member.Volume * member.Quantity;   // 几何实算 × 规则 volumeScalePct
        switch (member.Kind)
        {
            case CivilKind.Slab:
            case CivilKind.Raft:
            case CivilKind.Stair:           // 整体楼梯板：水平投影面积 × 厚度
            case CivilKind.Canopy:          // 整体式雨篷板：投影面积 × 板厚
            case CivilKind.Apron:           // 现浇混凝土散水按面积
            case CivilKind.Step:            // 台阶按水平投影面积
                // Height serves as the thickness here. Example: a 20 m² slab 0.12 thick gives 2.4
                // per piece.
                return member.Area * member.Height * member.Quantity;
            case CivilKind.Column:
            case CivilKind.TieColumn:       // 构造柱按柱算
            case CivilKind.Foundation:
            case CivilKind.PileCap:         // 承台按实体
            case CivilKind.Pile:            // 桩按长度×截面积
            case CivilKind.Cushion:         // 垫层按面积×厚度
                // Example: a column with Area 0, 0.4 × 0.4, Height 3 and Quantity 2 gives 0.4 ×
                // 0.4 × 3 × 2 = 0.96.
                return (member.Area > 0 ? member.Area : member.Length * member.Width) * member.Height * member.Quantity;
            case CivilKind.SumpPit:         // 集水井按砌体
            case CivilKind.SlabOpening:     // 板上孔洞本身不计混凝土（模板另算）
                return 0;
            case CivilKind.Earthwork:       // 土方按面积（或长×宽）× 深度
                return (member.Area > 0 ? member.Area : member.Length * member.Width) * member.Height * member.Quantity;
            default:
                // Any kind not listed above, such as a beam or a wall, falls back to a box of
                // Length × Width × Height.
                return member.Length * member.Width * member.Height * member.Quantity;
        }
    }

    public static double FormworkArea(CivilMember member)
    {
        if (member == null) return 0;
        // A positive Formwork likewise bypasses the per-kind rules.
        if (member.Formwork > 0) return member.Formwork * member.Quantity;     // 几何实算 × 规则 formworkScalePct
        switch (member.Kind)
        {
            case CivilKind.Column:
            case CivilKind.TieColumn:
            case CivilKind.Raft:
            case CivilKind.Foundation:
            case CivilKind.PileCap:
                // Example: a 0.4 × 0.4 column 3 high with no Perimeter gives 2 × 0.8 × 3 = 4.8 per
                // piece.
                return (member.Perimeter > 0 ? member.Perimeter : 2.0 * (member.Length + member.Width)) * member.Height * member.Quantity;
            case CivilKind.Cushion:
                return 0;                      // 垫层不计模板
            case CivilKind.Pile:
                return 0;                      // 桩不计模板
            case CivilKind.SumpPit:
                return 0;                      // 集水井砌体不计模板
            case CivilKind.SlabOpening:
                return 0;                      // 板上孔洞按孔洞模板另算（不在此扣减板模）
            case CivilKind.PostCastStrip:
                return 0;                      // 后浇带不计模板（需注明单独报）
            case CivilKind.Earthwork:
                return 0;                      // 土方不计模板
            case CivilKind.Apron:
                return 0;                      // 散水不计模板
            case CivilKind.Step:
                return 0;                      // 台阶同上（踏步侧面也不另计）
            case CivilKind.Beam:
            case CivilKind.RingBeam:
            case CivilKind.Lintel:
                // 梁类按侧模 + 梁底：(2×高 + 宽) × 长
                return (2.0 * member.Height + member.Width) * member.Length * member.Quantity;
            case CivilKind.Wall:
            case CivilKind.Parapet:
            case CivilKind.StripFoundation:
                // 墙 / 女儿墙 / 条形基础按双面模板（长×高×2）
                return 2.0 * member.Length * member.Height * member.Quantity;
            case CivilKind.Slab:
            case CivilKind.Stair:          // 楼梯板按水平投影面积算模板
            case CivilKind.Canopy:         // 雨篷板按板底面积计模板
                return member.Area * member.Quantity;
            // Kinds not listed here get no formwork.
            default:
                return 0;
        }
    }

    /// <summary>
    /// Returns null when the member is valid, otherwise a message. Quantity is checked before the
    /// Volume shortcut, so a member with a Volume still needs a Quantity above 0.
    /// </summary>
    public static string Validate(CivilMember member)
    {
        if (member == null) return "构件为空";
        if (member.Quantity <= 0) return "数量必须 > 0";
        // 几何实算体积自带尺寸：不再强制要求矩形 长>0
        if (member.Volume > 0) return null;
        switch (member.Kind)
        {
            case CivilKind.Slab:
            case CivilKind.Raft:
            case CivilKind.Stair:
            case CivilKind.Canopy:
            case CivilKind.Apron:
            case CivilKind.Step:
                return (member.Area <= 0 || member.Height <= 0) ? "板/筏板/楼梯/雨篷/散水/台阶 需要 面积>0 且 厚度>0" : null;
            case CivilKind.Column:
            case CivilKind.TieColumn:
            case CivilKind.Foundation:
            case CivilKind.PileCap:
            case CivilKind.Pile:
            case CivilKind.Cushion:
                // Area alone is enough. Only when Area is not positive must both Length and Width
                // be positive, and Height is required either way.
                return (member.Area <= 0 && (member.Length <= 0 || member.Width <= 0)) || member.Height <= 0
                    ? $"{member.Kind} 需要 截面面积（或长×宽）>0 且 高>0" : null;
            case CivilKind.Earthwork:
                // Earthwork only requires a depth. If Area and Length × Width are both zero, the
                // volume simply comes out as 0.
                return member.Height <= 0 ? "土方需要 深度>0" : null;
            default:
                return (member.Length <= 0 || member.Width <= 0 || member.Height <= 0)
                    ? "长/宽/高必须都 > 0" : null;
        }
    }

    public static IReadOnlyList<TakeoffLine> Calculate(CivilRuleSet rules, IEnumerable<CivilMember> members)
        => CalculateWithDetail(rules, members).Lines;

    /// <summary>
    /// 同时返回清单行与逐构件体量（算量报表第 1 节用）。每行汇总的构件会保留源头编号/层/类型/单件体量，
    /// 报表可把「C30 混凝土 1.536 m3」追溯到具体哪几根柱——这是审核时最先被问到的事。
    /// </summary>
    public static CivilResult CalculateWithDetail(CivilRuleSet rules, IEnumerable<CivilMember> members)
    {
        // Null rules throw, while a null member sequence or a null member is skipped.
        if (rules == null) throw new ArgumentNullException(nameof(rules));

        var result = new CivilResult();
        var acc = new TakeoffAccumulator();

        foreach (var member in members ?? Enumerable.Empty<CivilMember>())
        {
            if (member == null) continue;
            // Invalid members are dropped without any entry in the result.
            if (Validate(member) != null) continue;

            // A member can feed two lines, concrete and formwork, and each gets its own detail
            // object. A kind with no rule for one of them adds nothing to that line.
            var concrete = rules.ConcreteFor(member.Kind);
            if (concrete != null)
            {
                acc.Add(concrete.ItemCode, concrete.ItemName, concrete.Unit,
                    ConcreteVolume(member), decimals: 3, DetailOf(member));
            }

            var formwork = rules.FormworkFor(member.Kind);
            if (formwork != null)
            {
                // A kind whose formwork formula gives 0 still adds a zero value whenever the rule
                // set has a formwork rule for that kind.
                acc.Add(formwork.ItemCode, formwork.ItemName, formwork.Unit,
                    FormworkArea(member), decimals: 3, DetailOf(member));
            }
        }

        result.Lines.AddRange(acc.Build());
        result.Details.AddRange(acc.Details);
        return result;
    }

    private static TakeoffDetail DetailOf(CivilMember member)
    {
        string geom;
        // The description follows the same priority as the quantities. Precomputed values come
        // first, then slab or raft area with thickness, then section area with perimeter, and
        // otherwise the box dimensions.
        if (member.Volume > 0)
        {
            geom = $"几何实算量 {member.Volume:F3}（按规则单位），模板 {member.Formwork:F3} m²";
        }
        else if (member.Kind == CivilKind.Slab || member.Kind == CivilKind.Raft)
        {
            geom = $"面积 {member.Area:F3} m²，厚 {member.Height:F3} m";
        }
        else if (member.Area > 0 && member.Perimeter > 0)
        {
            geom = $"截面 {member.Area:F3} m²，周长 {member.Perimeter:F3} m，高 {member.Height:F3} m";
        }
        else
        {
            geom = $"{member.Length:F3}×{member.Width:F3}×{member.Height:F3} m";
        }
        // The multiplier is shown only when Quantity is above 1.
        if (member.Quantity > 1) geom += $"，×{member.Quantity}";
        return new TakeoffDetail { Source = member.Code, Layer = member.Layer, Kind = member.Kind.ToString(), Note = geom };
    }

    /// <summary>
    /// Rounds to three decimals, the precision passed for every concrete and formwork line above.
    /// </summary>
    public static double Round(double value) => TakeoffAccumulator.Round(value, 3);
}

/// <summary>土建计算的双视图结果：合计行（报价依据）+ 逐构件体量（算量报表第 1 节）。</summary>
public sealed class CivilResult
{
    public List<TakeoffLine> Lines { get; } = new();
    public List<TakeoffDetail> Details { get; } = new();
}
