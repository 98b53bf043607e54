/*
 * Turns validated civil elements into a bill of quantities in one pass through Build. Items are
 * validated first, then handed together to CivilRelations.Measure, which returns per-item net
 * quantities. Those quantities feed the per-kind totals and become CivilMembers, except sump pits
 * and slab openings, which only add to deduction totals. The deductions then lower slab and raft
 * member volumes in place before CivilCalculator.CalculateWithDetail prices the members, so the
 * order validate, measure, collect, deduct, price must be kept.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

using CadQuantityTakeoffToolbox.Takeoff;

/// <summary>
/// 参与算量的一个构件：载荷 + 所在图层 + 实体句柄。
/// </summary>
public sealed class CivilModelItem
{
    /// <summary>构件载荷（三维/平面构件）。</summary>
    public CivilComponent? Component { get; set; }

    /// <summary>构件所在图层名。</summary>
    public string Layer { get; set; } = "";

    /// <summary>构件实体句柄。</summary>
    public string Handle { get; set; } = "";
}

/// <summary>
/// 三维构件估算结果：扣减 / 计价 / 汇总类结果。
/// </summary>
public sealed class CivilModelTakeoffResult
{
    public List<TakeoffLine> Lines { get; } = new();
    public List<TakeoffDetail> Details { get; } = new();
    /// <summary>
    /// Chinese remarks: each pit's or opening's own deduction, what was taken from slabs and rafts,
    /// and any volume left undeducted.
    /// </summary>
    public List<string> Notes { get; } = new();
    /// <summary>
    /// One entry per item dropped before measuring, either for an empty payload or for a validation
    /// message.
    /// </summary>
    public List<string> Skipped { get; } = new();

    /// <summary>
    /// m³ actually taken from rafts for pits, rounded to three decimals. It is less than the pits'
    /// total when the rafts cannot absorb it all.
    /// </summary>
    public double SumpDeduction { get; set; }
    /// <summary>
    /// m³ taken for openings: slabs first, then rafts, each step rounded to three decimals.
    /// </summary>
    public double OpeningDeduction { get; set; }
    public double RebarWeightKg { get; set; }

    /// <summary>
    /// Filled while items are measured, before any deduction runs. Slab and raft volumes here are
    /// therefore gross of openings and pits.
    /// </summary>
    public Dictionary<string, double> VolumeByKind { get; } = new();
    public Dictionary<string, double> FormworkByKind { get; } = new();
    public Dictionary<string, double> AreaByKind { get; } = new();
    public Dictionary<string, int> CountByKind { get; } = new();

    // 构件关系（wall_base / beam_intersection / column_intersection / lintel_clear）：
    // applied 为已计入的关系；reported 只写备注；skipped 标出模型未提供的参与物。
    public List<string> RelationApplied { get; } = new();
    public List<string> RelationReported { get; } = new();
    public List<string> RelationSkipped { get; } = new();
}

/// <summary>
/// 三维构件 → 工程量 的入口。
///
/// 职责拆开理解：
///   1. **扣减管线**：板洞 → 先扣板、剩余再扣筏板；集水坑 → 扣筏板。
///   2. **清单计价**：把扣减后的构件送进 CivilCalculator 按规则集计算。
///   3. **分项汇总**：按 kind 累加体积/模板/面积/个数，附 notes/skipped。
/// </summary>
public static class CivilModelTakeoff
{
    /// <summary>
    /// A null sequence gives an empty result. rules is used only by the final pricing call.
    /// </summary>
    public static CivilModelTakeoffResult Build(IEnumerable<CivilModelItem> items, CivilRuleSet rules)
    {
        var r = new CivilModelTakeoffResult();
        var members = new List<CivilMember>();
        var rafts = new List<CivilMember>();
        var slabs = new List<CivilMember>();
        double sump = 0, opening = 0;

        // 扣减要等所有构件收齐：板洞扣板、集水坑扣筏板都依赖被扣的构件已经在手。
        var valid = new List<(CivilModelItem Item, CivilKind Kind)>();
        foreach (var item in items ?? Enumerable.Empty<CivilModelItem>())
        {
            // A null item and an item without a payload are skipped with the same message.
            var component = item?.Component;
            if (component is null)
            {
                r.Skipped.Add("构件载荷为空");
                continue;
            }

            // Validate also resolves the CivilKind. An item with an issue never reaches relations,
            // totals or pricing.
            var issue = CivilComponentMath.Validate(component, out var kind);
            if (issue is not null)
            {
                r.Skipped.Add($"{component.Code}（{component.Kind}）：{issue}");
                continue;
            }
            // item cannot be null here, because a null item yields a null component above.
            valid.Add((item!, kind));
        }

        // 构件关系是跨构件事实；能同时看全这些构件的只有这里。
        var measured = CivilRelations.Measure(valid.Select(v => v.Item));
        r.RelationApplied.AddRange(measured.Relations.Applied);
        r.RelationReported.AddRange(measured.Relations.Reported);
        r.RelationSkipped.AddRange(measured.Relations.Skipped);

        foreach (var m in measured.Items)
        {
            var item = m.Item;
            var kind = m.Kind;
            var component = m.Component;
            var net = m.Net;

            // A quantity of zero or less counts as one. Net volume and formwork already include
            // the quantity; area is per unit. Example: a pit with net 5 m³ and quantity 2 adds 5
            // m³ to sump.
            var count = Math.Max(1, component.Quantity);
            var key = CivilComponentJson.KindName(kind);
            r.CountByKind[key] = r.CountByKind.TryGetValue(key, out var c) ? c + count : count;
            r.VolumeByKind[key] = (r.VolumeByKind.TryGetValue(key, out var v) ? v : 0) + net.Volume;
            r.FormworkByKind[key] = (r.FormworkByKind.TryGetValue(key, out var f) ? f : 0) + net.Formwork;
            r.AreaByKind[key] = (r.AreaByKind.TryGetValue(key, out var a) ? a : 0) + net.Area * count;

            // An item for which ToMember returns null still counts in the per-kind totals but is
            // neither priced nor deducted from.
            var member = CivilComponentMath.ToMember(component, item.Layer, net);
            if (member is null) continue;

            // 集水坑/板洞不单独计价，只累加扣减量。
            if (kind == CivilKind.SumpPit)
            {
                sump += net.Volume;
                r.Notes.Add($"集水坑 {component.Code}：扣减混凝土 {CivilComponentJson.N(net.Volume)} m³，坑壁模板 {CivilComponentJson.N(net.Formwork)} m²");
                continue;
            }
            if (kind == CivilKind.SlabOpening)
            {
                opening += net.Volume;
                r.Notes.Add($"板洞 {component.Code}：扣减混凝土 {CivilComponentJson.N(net.Volume)} m³（先扣板，再扣筏板）");
                continue;
            }

            // The slab and raft lists hold the same objects as members, so when Deduct lowers
            // Volume there, pricing sees the change.
            if (kind == CivilKind.Raft) rafts.Add(member);
            if (kind == CivilKind.Slab) slabs.Add(member);
            members.Add(member);
        }

        // 板洞：先扣板。
        var remainingOpening = opening;
        if (opening > 0)
        {
            Deduct(slabs, ref remainingOpening);
            // Example: 0.5 m³ of openings and one 3 m³ slab leave remainingOpening at 0 and record
            // 0.5.
            var deducted = Math.Round(opening - remainingOpening, 3);
            if (deducted > 0)
            {
                r.OpeningDeduction = deducted;
                r.Notes.Add("板洞已从板混凝土中扣减 " + CivilComponentJson.N(deducted) + " m³");
            }
        }

        // 集水坑 & 剩余板洞：扣筏板
        if (sump > 0 || remainingOpening > 0)
        {
            // Pits are deducted from rafts before leftover openings, so when raft volume runs
            // short the pits get priority.
            if (rafts.Count > 0)
            {
                var floors = rafts.Select(m => CivilCalculator.ConcreteVolume(m) * 0.1).ToList();
                var remainingSump = sump;
                Deduct(rafts, ref remainingSump);
                r.SumpDeduction = Math.Round(sump - remainingSump, 3);
                if (r.SumpDeduction > 0) r.Notes.Add("集水坑已从筏板混凝土中扣减 " + CivilComponentJson.N(r.SumpDeduction) + " m³");

                if (remainingOpening > 0)
                {
                    var before = remainingOpening;
                    for (var i = 0; i < rafts.Count && remainingOpening > 0; i++)
                    {
                        var netRaft = CivilCalculator.ConcreteVolume(rafts[i]);
                        var cut = Math.Min(netRaft - floors[i], remainingOpening);
                        if (cut <= 0) continue;
                        rafts[i].Volume = netRaft - cut;
                        remainingOpening -= cut;
                    }
                    var more = Math.Round(before - remainingOpening, 3);
                    if (more > 0)
                    {
                        r.OpeningDeduction = Math.Round(r.OpeningDeduction + more, 3);
                        r.Notes.Add("板洞已从筏板混凝土中再扣减 " + CivilComponentJson.N(more) + " m³");
                    }
                }
                // Whatever neither pass absorbed is only noted, never moved to other kinds.
                var unmatched = Math.Round(remainingSump + remainingOpening, 3);
                if (unmatched > 0) r.Notes.Add("仍有 " + CivilComponentJson.N(unmatched) + " m³ 扣减量没有落到筏板上（筏板量不足，请核对构件尺寸）");
            }
            else if (sump > 0 || remainingOpening > 0)
            {
                r.Notes.Add($"有 {CivilComponentJson.N(sump)} m³ 集水坑 / {CivilComponentJson.N(remainingOpening)} m³ 板洞，但图中没有筏板 —— 未扣减，请核对");
            }
        }
        // Pricing runs last so it sees the reduced slab and raft volumes.
        var result = CivilCalculator.CalculateWithDetail(rules, members);
        r.Lines.AddRange(result.Lines);
        r.Details.AddRange(result.Details);
        return r;
    }

    /// <summary>从一串构件上依次扣一笔量，每个构件最多扣掉 90%，至少保留原体积的 10%。</summary>
    private static void Deduct(List<CivilMember> members, ref double remaining)
    {
        // Members are used in list order, so earlier ones absorb the deduction first.
        foreach (var m in members)
        {
            if (remaining <= 0) return;
            var net = CivilCalculator.ConcreteVolume(m);
            if (net <= 0) continue;
            // Example: a 10 m³ slab with 12 m³ remaining gives cut 9, leaving the slab at 1 m³ and
            // 3 m³ for the next member.
            var cut = Math.Min(net * 0.9, remaining);
            if (cut <= 0) continue;
            // Volume is overwritten.
            m.Volume = net - cut;
            remaining -= cut;
        }
    }
}
