/*
 * Reads the drawing side of the civil takeoff (TJ_XZ / TJ_QT) through the caller's transaction. A
 * closed polyline or a circle on a layer that a layer rule names becomes one CivilMember: its plan
 * area and perimeter in metres (from INSUNITS), and its height or thickness from the rule or from
 * the rule set's defaults; strip members (beam, wall …) take their length and width from the
 * outline's equivalent rectangle. Block references are kept for CivilBlockCounter. Excluded layers
 * are skipped first; closed outlines on layers without a rule and open polylines on rule layers
 * are counted per layer for rules.suggest.json.
 */
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>从 AutoCAD 选择集收集土建构件（闭合轮廓）与块参照。</summary>
public static class CivilSelectionSource
{
    public sealed class Result
    {
        public List<CivilMember> Members { get; } = new();
        public List<CivilBlockCounter.BlockRef> Blocks { get; } = new();
        public List<string> Errors { get; } = new();
        public int ExcludedCount { get; set; }
        public List<string> ExcludedLayers { get; } = new();
        /// <summary>有闭合轮廓却没有图层规则的图层 → 个数。</summary>
        public Dictionary<string, int> NoRuleLayers { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>有图层规则、图形却没闭合的图层 → 个数。</summary>
        public Dictionary<string, int> UnclosedLayers { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> ErrorSummary(int maxDetail = 20) => TakeoffErrorSummary.Summarize(Errors, maxDetail);
    }

    public static Result FromSelection(Database database, Transaction tr, IEnumerable<ObjectId> ids, CivilRuleSet rules)
    {
        var res = new Result();
        if (ids is null || rules is null) return res;
        var mPerUnit = TakeoffUnits.MetersPerUnit((int)database.Insunits);
        res.Errors.Add(TakeoffUnits.Describe((int)database.Insunits));
        foreach (var id in ids)
        {
            Entity? ent;
            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch (Exception ex) { res.Errors.Add($"读图元失败（{id}）：{ex.Message}"); continue; }
            if (ent is null || ent is DBText || ent is MText) continue;

            if (rules.IsExcluded(ent.Layer))
            {
                res.ExcludedCount++;
                if (!res.ExcludedLayers.Contains(ent.Layer)) res.ExcludedLayers.Add(ent.Layer);
                continue;
            }
            if (ent is BlockReference br)
            {
                res.Blocks.Add(new CivilBlockCounter.BlockRef(br.Name, br.Layer));
                continue;
            }

            var handle = id.Handle.ToString();
            var rule = rules.LayerFor(ent.Layer);
            double area, perimeter;
            if (ent is Polyline pl && (pl.Closed || pl.NumberOfVertices > 2 && pl.StartPoint.IsEqualTo(pl.EndPoint)))
            {
                area = pl.Area * mPerUnit * mPerUnit;
                perimeter = pl.Length * mPerUnit;
            }
            else if (ent is Circle circle)
            {
                area = circle.Area * mPerUnit * mPerUnit;
                perimeter = 2 * Math.PI * circle.Radius * mPerUnit;
            }
            else
            {
                // 开口的多段线落在有规则的图层上：多半是没闭合
                if (rule != null && ent is Polyline) Count(res.UnclosedLayers, ent.Layer);
                continue;
            }
            if (rule == null)
            {
                Count(res.NoRuleLayers, ent.Layer);
                continue;
            }

            var member = new CivilMember { Code = handle, Layer = ent.Layer, Kind = rule.Kind, Area = area, Perimeter = perimeter, Quantity = 1 };
            switch (rule.Kind)
            {
                case CivilKind.Column:
                case CivilKind.TieColumn:
                    member.Height = rule.Thickness > 0 ? rule.Thickness : rules.DefaultColumnHeight;
                    break;
                case CivilKind.Foundation:
                case CivilKind.PileCap:
                    member.Height = rule.Thickness > 0 ? rule.Thickness : rules.DefaultFoundationHeight;
                    break;
                case CivilKind.Pile:
                    // 桩长没有缺省：图层规则里给 thickness（桩长）
                    member.Height = rule.Thickness;
                    break;
                case CivilKind.Cushion:
                    member.Height = rule.Thickness > 0 ? rule.Thickness : rules.DefaultCushionThickness;
                    break;
                default:
                    if (CivilComponentMath.IsPlate(rule.Kind))
                    {
                        member.Height = rule.Thickness > 0 ? rule.Thickness : rules.DefaultSlabThickness;
                        break;
                    }
                    // 条形构件（梁/墙…）：按等面积等周长的矩形取 长 × 宽，高取规则厚度
                    var half = perimeter / 2.0;
                    var disc = Math.Max(0, half * half / 4.0 - area);
                    member.Length = half / 2.0 + Math.Sqrt(disc);
                    member.Width = member.Length > 0 ? area / member.Length : 0;
                    member.Height = rule.Thickness;
                    break;
            }
            var why = CivilCalculator.Validate(member);
            if (why != null)
            {
                res.Errors.Add($"跳过 {rule.Kind}（{handle}，图层 {ent.Layer}）：{why}");
                continue;
            }
            res.Members.Add(member);
        }
        return res;
    }

    private static void Count(Dictionary<string, int> counts, string layer)
        => counts[layer] = counts.TryGetValue(layer, out var n) ? n + 1 : 1;
}
