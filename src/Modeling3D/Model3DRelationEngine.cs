/*
 * Evaluates pairwise relation rules between overlapping 3D components and records how much each
 * guest component must give up. Deduct builds a plan footprint for every subject and visits each
 * unordered pair once. It looks the rule up in both host/guest directions and applies length
 * trims, height trims, merge notes and report-only notes straight away. Volume subtractions are
 * queued and run last, because they read the height trim already stored for the guest. All
 * outcomes land in one Model3DRelationResult: adjustments keyed by guest handle, plus applied,
 * reported and skipped messages for the report.
 */
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 一条构件联动规则：HostKind 为宿主，GuestKind 为被扣件，Citation 为依据条文。
/// </summary>
public sealed class Model3DRelationRule
{
    public string HostKind { get; init; } = string.Empty;
    public string GuestKind { get; init; } = string.Empty;
    public Model3DRelationEffect Effect { get; init; }
    public string Citation { get; init; } = string.Empty;
    /// <summary>最小重叠面积门槛，单位平方米；只作用于体积扣减，0 = 不设门槛。</summary>
    public double MinOverlapAreaSquareMeter { get; init; }
}

public sealed class Model3DRelationRules
{
    private readonly List<Model3DRelationRule> _rules = [];

    public IReadOnlyList<Model3DRelationRule> All => _rules;

    /// <param name="minOverlapAreaSquareMeter">最小重叠面积门槛，单位平方米（默认 0 = 不设门槛）；只作用于体积扣减。</param>
    public Model3DRelationRules Add(string hostKind, string guestKind,
        Model3DRelationEffect effect, string citation, double minOverlapAreaSquareMeter = 0)
    {
        // Rules with a blank kind are dropped silently. Kinds are stored trimmed, but Find does
        // not trim its arguments.
        if (!string.IsNullOrWhiteSpace(hostKind) && !string.IsNullOrWhiteSpace(guestKind))
            _rules.Add(new Model3DRelationRule
            {
                HostKind = hostKind.Trim(),
                GuestKind = guestKind.Trim(),
                Effect = effect,
                Citation = citation ?? string.Empty,
                MinOverlapAreaSquareMeter = minOverlapAreaSquareMeter,
            });
        return this;
    }

    /// <summary>查哪件压哪件（宿主，被扣件）的方向上的规则；没有返回 null。</summary>
    public Model3DRelationRule? Find(string hostKind, string guestKind)
    {
        // Matching is case-insensitive and the earliest added rule wins, so a duplicate host/guest
        // pair never takes effect.
        if (string.IsNullOrWhiteSpace(hostKind) || string.IsNullOrWhiteSpace(guestKind)) return null;
        foreach (var r in _rules)
            if (string.Equals(r.HostKind, hostKind, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.GuestKind, guestKind, StringComparison.OrdinalIgnoreCase))
                return r;
        return null;
    }
}

/// <summary>参与联动判定的一件构件 —— 构件 + 它的种类卡 + 句柄。</summary>
public sealed class Model3DRelationSubject
{
    public Model3DComponent Component { get; init; } = null!;
    public Model3DKindSpec? Spec { get; init; }
    public string Handle { get; init; } = string.Empty;
}

public sealed class Model3DDeduction
{
    public string Effect { get; init; } = string.Empty;
    public string HostKind { get; init; } = string.Empty;
    public string HostCode { get; init; } = string.Empty;
    public string Citation { get; init; } = string.Empty;
    public double Volume { get; init; }
    public double Formwork { get; init; }
}

/// <summary>一件被扣件要在基础量上减掉的量。</summary>
public sealed class Model3DRelationAdjustment
{
    /// <summary>起点削减（m）。</summary>
    public double StartTrim { get; set; }
    /// <summary>终点削减（m）。</summary>
    public double EndTrim { get; set; }
    /// <summary>高度削减（m）。</summary>
    public double HeightTrim { get; set; }
    /// <summary>体积削减（m³）。</summary>
    public double VolumeCut { get; set; }
    /// <summary>模板面积削减（m²）。</summary>
    public double FormworkCut { get; set; }

    /// <summary>
    /// Entries do not count here: an adjustment is empty when every numeric cut is zero or
    /// negative.
    /// </summary>
    public bool IsEmpty => StartTrim <= 0 && EndTrim <= 0 && HeightTrim <= 0 && VolumeCut <= 0 && FormworkCut <= 0;
    /// <summary>
    /// Only volume subtraction writes entries, one per host, holding the unscaled volume and
    /// formwork.
    /// </summary>
    public List<Model3DDeduction> Entries { get; } = [];
}

public sealed class Model3DRelationResult
{
    /// <summary>被扣件句柄 → 调整量。</summary>
    public Dictionary<string, Model3DRelationAdjustment> Adjustments { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>已应用的联动说明。</summary>
    public List<string> Applied { get; } = [];
    /// <summary>报告区的「核查项」（未扣减的重叠，附规则依据）。</summary>
    public List<string> Reported { get; } = [];
    /// <summary>规则定了、但算不成的（没有轴线/整根落在宿主内）。</summary>
    public List<string> Skipped { get; } = [];
}

/// <summary>
/// 三维建模构件的规则联动判定。
/// </summary>
public static class Model3DRelationEngine
{
    /// <summary>对一批构件判定联动。subjects 里需要有 Component/Spec，被扣件的结果回写在 Adjustments。</summary>
    public static Model3DRelationResult Deduct(
        IReadOnlyList<Model3DRelationSubject> subjects, Model3DRelationRules rules)
    {
        var result = new Model3DRelationResult();
        // Fewer than two subjects, or no rules, means no pair to test, so an empty result is
        // returned.
        if (subjects == null || subjects.Count < 2 || rules == null) return result;

        // 每件的足迹
        var plots = new Footprint?[subjects.Count];
        for (var i = 0; i < subjects.Count; i++)
            plots[i] = Footprint.Of(subjects[i].Component, subjects[i].Spec);

        // 体积扣减先收集，等其他联动（如削高）都套完再算
        var volumeSubs = new List<(Model3DRelationRule Rule, Model3DRelationSubject Host, Model3DRelationSubject Guest, Footprint HostPlot, Footprint GuestPlot)>();
        // Starting j at i + 1 visits each unordered pair exactly once. Subjects without a
        // footprint are skipped on both sides.
        for (var i = 0; i < subjects.Count; i++)
        {
            var sa = subjects[i];
            var pa = plots[i];
            if (pa == null) continue;
            for (var j = i + 1; j < subjects.Count; j++)
            {
                var sb = subjects[j];
                var pb = plots[j];
                // The bounds check is a cheap pre-filter; the stricter Overlaps test is applied
                // per effect.
                if (pb == null || !pa.BoundsOverlaps(pb)) continue;

                // 先按 a→b 查规则，再按 b→a；规则的 HostKind 决定谁是宿主、谁是被扣件
                var rule = rules.Find(sa.Component.Kind, sb.Component.Kind) ?? rules.Find(sb.Component.Kind, sa.Component.Kind);
                // If only the rule for (Y, X) exists and a has kind X, the second lookup finds it
                // and b becomes host. With both directions defined, the a→b rule wins. For
                // same-kind pairs, a is always host.
                var bHostsA = rule is not null && !string.Equals(rule.HostKind, sa.Component.Kind, StringComparison.OrdinalIgnoreCase);
                var host = bHostsA ? sb : sa;
                var guest = bHostsA ? sa : sb;
                var hostPlot = bHostsA ? pb! : pa!;
                var guestPlot = bHostsA ? pa! : pb!;
                // Pairs of different kinds with no rule are ignored. Only same-kind solids that
                // truly overlap are reported.
                if (rule is null)
                {
                    // 规范未定义的重叠（两件同种构件压在一起）：不扣，报进「核查项」
                    if (string.Equals(sa.Component.Kind, sb.Component.Kind, StringComparison.OrdinalIgnoreCase)
                        && pa.Overlaps(pb) && pa.IsSolid && pb.IsSolid)
                        result.Reported.Add($"{sa.Component.Kind} {CodeOf(sa)} 与 {CodeOf(sb)} 重叠 —— " +
                            "规范未定义扣减，请核对是否重复建模（本项**未扣减**）");
                    continue;
                }

                // Queued because ApplyVolume subtracts the guest's recorded HeightTrim, which a
                // later pair may still raise.
                if (rule.Effect == Model3DRelationEffect.SubtractVolume)
                {
                    volumeSubs.Add((rule, host, guest, hostPlot, guestPlot));
                    continue;
                }
                Apply(rule, host, guest, hostPlot, guestPlot, result);
            }
        }

        // Queued subtractions run in pair-visit order, each adding to its guest's totals.
        foreach (var sd in volumeSubs)
        {
            ApplyVolume(sd.Rule, sd.Host, sd.Guest, sd.HostPlot, sd.GuestPlot, result);
        }

        return result;
    }

    // ── 套规则 ──

    private static void Apply(Model3DRelationRule rule, Model3DRelationSubject host, Model3DRelationSubject guest,
        Footprint hostPlot, Footprint guestPlot, Model3DRelationResult result)
    {
        // Created lazily so merge and report-only effects never leave an empty adjustment behind.
        Model3DRelationAdjustment Adj() => GetOrAdd(result, guest.Handle);
        switch (rule.Effect)
        {
            // 合配算量：两件按中心线/全长计算，不扣减
            case Model3DRelationEffect.MergeMeasure:
                // No overlap test is made here: passing the bounds check is enough to record the
                // note.
                result.Applied.Add($"{host.Component.Kind} {CodeOf(host)} 与 {guest.Component.Kind} {CodeOf(guest)}：" +
                    $"按中心线/全长计算，不扣减（{rule.Citation}）");
                break;

            // 只报核查项，不扣减
            case Model3DRelationEffect.ReportOnly:
                if (!hostPlot.Overlaps(guestPlot)) return;          // 只是贴着，不构成重叠
                result.Reported.Add($"{host.Component.Kind} {CodeOf(host)} 与 {guest.Component.Kind} {CodeOf(guest)} 重叠 —— " +
                    $"规范未定义扣减，**未扣减**（{rule.Citation}）");
                break;

            // 按宿主足迹缩被扣件两端的长度
            case Model3DRelationEffect.TrimLength:
                // Returns how far each end of the guest axis lies inside the host, or null when
                // the guest has no axis.
                var ends = guestPlot.TrimEndsInside(hostPlot);
                if (ends is null) { result.Skipped.Add($"{guest.Component.Kind} {CodeOf(guest)}：没有轴线，无法按 {host.Component.Kind} 缩长度"); break; }
                var along = guestPlot.AxisLength;
                // If the two trims would consume the whole axis (within 1e-6), the guest is
                // skipped instead of trimmed to zero.
                if (ends.Value.Start + ends.Value.End >= along - 1e-6)
                { result.Skipped.Add($"{guest.Component.Kind} {CodeOf(guest)} 整根落在 {host.Component.Kind} {CodeOf(host)} 内，未缩长度 —— 请核对建模"); break; }
                var adj = Adj();
                // Trims from several hosts take the maximum per end rather than the sum. With
                // starts of 0.3 and 0.2 on a 6 m axis, StartTrim stays 0.3 and the note shows 6 →
                // 5.7 if the end trim is zero.
                adj.StartTrim = Math.Max(adj.StartTrim, ends.Value.Start);
                adj.EndTrim = Math.Max(adj.EndTrim, ends.Value.End);
                result.Applied.Add($"{guest.Component.Kind} {CodeOf(guest)} 长 {N(along)} → {N(along - adj.StartTrim - adj.EndTrim)}（让 {host.Component.Kind} {CodeOf(host)}，{rule.Citation}）");
                break;

            // 宿主压在被扣件顶上：被扣件高度削到宿主底面
            case Model3DRelationEffect.TrimHeight:
                // The guest is passed as the first pair of arguments and the host as the second,
                // whatever the parameter names suggest.
                var cut = TrimHeightOf(guest.Component, guest.Spec, host.Component, host.Spec);
                if (cut <= 0) break;
                var hadj = Adj();
                // As with length, the largest height cut from any host is kept.
                hadj.HeightTrim = Math.Max(hadj.HeightTrim, cut);
                result.Applied.Add($"{guest.Component.Kind} {CodeOf(guest)} 高 {N(guest.Component.Height)} → {N(guest.Component.Height - hadj.HeightTrim)}（让 {host.Component.Kind} {CodeOf(host)}，{rule.Citation}）");
                break;
        }
    }

    /// <summary>体积扣减：两件重叠的部分从被扣件的工程量里扣掉。</summary>
    private static void ApplyVolume(Model3DRelationRule rule, Model3DRelationSubject host, Model3DRelationSubject guest,
        Footprint hostPlot, Footprint guestPlot, Model3DRelationResult result)
    {
        // Touching footprints pass the bounds check but not this test, so they deduct nothing.
        if (!hostPlot.Overlaps(guestPlot)) return;

        // 足迹相交面积（水平投影）× 两件的 Z 交叠厚度
        var (guestAlong, guestAcross) = guestPlot.OverlapExtents(hostPlot);
        // Extents are measured along and across the guest's own axes.
        var overlapArea = guestAlong * guestAcross;
        if (overlapArea <= 0) return;

        // The footprint area is multiplied by Scale squared before the threshold test, and an area
        // within 1e-12 of the threshold counts as too small. Messages scale volume by Scale cubed
        // and formwork by Scale squared.
        var guestScale = guest.Component.Scale;
        var guestAreaScale = guestScale * guestScale;
        var guestVolumeScale = guestScale * guestScale * guestScale;

        // 重叠面积门槛：太小的重叠不扣
        if (rule.MinOverlapAreaSquareMeter > 0 && overlapArea * guestAreaScale <= rule.MinOverlapAreaSquareMeter + 1e-12) return;

        // Z 交叠厚度：两件的 Z 区间求交，被扣件顶面先减去已削掉的高度
        var guestSpan = Span(guest.Component, guest.Spec);
        var hostSpan = Span(host.Component, host.Spec);
        // Guest spanning 0–3 with a prior trim of 0.4 has an effective top of 2.6. Against a host
        // spanning 2.0–3.2, zOverlap is min(3.2, 2.6) − max(2.0, 0) = 0.6.
        var trimZ = result.Adjustments.TryGetValue(guest.Handle ?? string.Empty, out var prior) ? prior.HeightTrim : 0;
        var zCut = guestSpan.Top - trimZ;
        var zOverlap = Math.Min(hostSpan.Top, zCut) - Math.Max(hostSpan.Bottom, guestSpan.Bottom);
        if (zOverlap <= 0) return;

        var volCut = overlapArea * zOverlap;
        // Without a spec the basis is None, giving zero formwork. With along 0.5, across 0.3 and
        // height 0.6, two sides give 0.6, plate area gives 0.15, and either perimeter basis gives
        // 2 × 0.8 × 0.6 = 0.96.
        var fwCut = FormworkCut(guest.Spec?.FormworkBasis ?? Model3DFormworkBasis.None, guestAlong, guestAcross, zOverlap);
        var adj = GetOrAdd(result, guest.Handle);
        // Unlike trims, volume and formwork cuts add up over every host that overlaps the guest.
        adj.VolumeCut += volCut;
        adj.FormworkCut += fwCut;
        adj.Entries.Add(new Model3DDeduction
        {
            Effect = "SubtractVolume", HostKind = host.Component.Kind, HostCode = CodeOf(host), Citation = rule.Citation,
            Volume = volCut, Formwork = fwCut,
        });

        // The formwork part of the note appears only when a cut was computed, and shows the scaled
        // figure.
        var fwNote = fwCut > 0 ? "，模板 " + N(fwCut * guestAreaScale) + " m²" : string.Empty;
        result.Applied.Add($"{guest.Component.Kind} {CodeOf(guest)} 扣 {N(volCut * guestVolumeScale)} m³{fwNote}（与 {host.Component.Kind} {CodeOf(host)} 重叠，{rule.Citation}）");
    }

    /// <summary>按重叠段的长、宽、高推算要扣的模板面积。</summary>
    private static double FormworkCut(Model3DFormworkBasis basis, double along, double across, double height) => basis switch
    {
        // 两侧面：2 × 长 × 高
        Model3DFormworkBasis.TwoSidesMinusOpenings => 2 * along * height,
        // 板面：长 × 宽
        Model3DFormworkBasis.PlateArea => along * across,
        // 周长 × 高：2(长+宽) × 高
        Model3DFormworkBasis.PerimeterTimesHeight or Model3DFormworkBasis.PerimeterTimesThickness => 2 * (along + across) * height,
        _ => 0,
    };

    // ── 几何 ──

    /// <summary>宿主底面落在被扣件高度范围内、且宿主顶面不低于被扣件顶面时，被扣件要削掉的高度。</summary>
    private static double TrimHeightOf(Model3DComponent wall, Model3DKindSpec? wallSpec,
        Model3DComponent beam, Model3DKindSpec? beamSpec)
    {
        // The first component is the one cut, the second the one pressing down. First spanning 0–3
        // and second 2.6–3.2 gives 3 − 2.6 = 0.4. If the second only reaches 2.9, it does not
        // cover the first's top and the result is 0.
        var (wMin, wMax) = Span(wall, wallSpec);
        var (bMin, bMax) = Span(beam, beamSpec);
        if (bMin >= wMax - 1e-9) return 0;       // 梁在墙顶之上
        if (bMin <= wMin + 1e-9) return 0;       // 梁底不高于墙底，不处理
        if (bMax < wMax - 1e-6) return 0;        // 梁没跨到墙顶 —— 没压住，不动
        return wMax - bMin;
    }

    /// <summary>构件在 Z 方向的区间（底, 顶）；有种类卡时按种类卡解出的拉伸高度和锚点计算。</summary>
    internal static (double Bottom, double Top) Span(Model3DComponent? c, Model3DKindSpec? spec)
    {
        // A null component gets a zero-height span at elevation 0.
        if (c is null) return (0, 0);
        // With a spec, height comes from the spec's extrusion rule rather than the raw Height
        // property.
        var height = spec is not null ? Model3DMath.ResolveExtrudeHeight(c, spec) : c.Height;
        if (spec?.Family is { } fam)
            switch (fam)
            {
                case Model3DFamily.AxisRect or Model3DFamily.AxisRing:
                    // 轴线标高取起点 Z，没有就取底标高；再按 AxisAnchor 定上下
                    var centerZ = c.StartPoint is { Length: > 2 } ? c.StartPoint[2] : c.BaseElevation ?? 0;
                    // The axis Z is read only when the start point has at least three coordinates.
                    // Height 0.6 at Z 3.0 gives 2.7–3.3 when centred, 3.0–3.6 when anchored at the
                    // bottom, and 2.4–3.0 when anchored at the top.
                    var (zMin, zMax) = spec.AxisAnchor switch
                    {
                        Model3DAxisAnchor.Bottom => (centerZ, centerZ + height),
                        Model3DAxisAnchor.Top => (centerZ - height, centerZ),
                        _ => (centerZ - height / 2, centerZ + height / 2),
                    };
                    return (zMin, zMax);
                case Model3DFamily.Plate:
                    // 板构件：有顶标高用顶标高，否则取底标高 + 高度
                    var topZ = c.TopElevation ?? ((c.BaseElevation ?? 0) + height);
                    // TopElevation takes precedence, and the plate then hangs downward from it by
                    // the resolved height.
                    return (topZ - height, topZ);
                case Model3DFamily.Section:
                    {
                        // 断面件：按 VerticalAnchor 落位
                        var botSec = c.BaseElevation ?? 0;
                        // A top anchor treats BaseElevation as the top face and places the body
                        // below it.
                        return spec.VerticalAnchor == Model3DVerticalAnchor.Top
                            ? (botSec - height, botSec)
                            : (botSec, botSec + height);
                    }
            }
        // Families not handled above, and components without a spec, stand on BaseElevation (or 0)
        // and extend upward.
        var botZ = c.BaseElevation ?? 0;
        return (botZ, botZ + height);
    }

    private static Model3DRelationAdjustment GetOrAdd(Model3DRelationResult result, string handle)
    {
        // Handles are compared case-insensitively, so handles differing only in case share one
        // adjustment.
        if (!result.Adjustments.TryGetValue(handle, out var adj))
        {
            adj = new Model3DRelationAdjustment();
            result.Adjustments[handle] = adj;
        }
        return adj;
    }

    /// <summary>
    /// A blank or missing code is shown with a placeholder so messages stay readable.
    /// </summary>
    private static string CodeOf(Model3DRelationSubject subject) =>
        !string.IsNullOrWhiteSpace(subject.Component?.Code) ? subject.Component!.Code! : "（无编号）";

    /// <summary>
    /// Keeps at most three decimals and drops trailing zeros, so 1.23456 prints as 1.235 and 2.5 as
    /// 2.5, using the current culture's separator.
    /// </summary>
    private static string N(double value) => value.ToString("0.###");
}
