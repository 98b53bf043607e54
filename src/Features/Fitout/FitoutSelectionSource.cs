/*
 * Reads the drawing side of the fitout takeoff (ZS_XZ / ZS_QT) through the caller's transaction:
 * each closed polyline or circle on a layer that a layer rule names becomes a FitoutShape with its
 * plan area and perimeter in metres (INSUNITS), of the rule's kind, with the rule's own bill item
 * when it has one. Excluded layers are skipped first; closed outlines on layers without a rule and
 * open polylines on rule layers are reported in Errors.
 */
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>从 AutoCAD 选择集收集装饰轮廓（楼地面/天棚/墙面/踢脚）。</summary>
public static class FitoutSelectionSource
{
    public sealed class Result
    {
        public List<FitoutShape> Shapes { get; } = new();
        public List<string> Errors { get; } = new();
        public int ExcludedCount { get; set; }
        public List<string> ExcludedLayers { get; } = new();
        public List<string> ErrorSummary(int maxDetail = 20) => TakeoffErrorSummary.Summarize(Errors, maxDetail);
    }

    public static Result FromSelection(Database database, Transaction tr, IEnumerable<ObjectId> ids, FitoutRuleSet rules)
    {
        var res = new Result();
        if (ids is null || rules is null) return res;
        var mPerUnit = TakeoffUnits.MetersPerUnit((int)database.Insunits);
        res.Errors.Add(TakeoffUnits.Describe((int)database.Insunits));
        foreach (var id in ids)
        {
            Entity ent;
            try { ent = tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch (Exception ex) { res.Errors.Add($"读图元失败（{id}）：{ex.Message}"); continue; }
            if (ent is null || ent is DBText || ent is MText || ent is BlockReference) continue;
            if (rules.IsExcluded(ent.Layer))
            {
                res.ExcludedCount++;
                if (!res.ExcludedLayers.Contains(ent.Layer)) res.ExcludedLayers.Add(ent.Layer);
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
                if (rule != null && ent is Polyline)
                    res.Errors.Add($"跳过 {ent.GetType().Name}（{handle}，图层 {ent.Layer}）：轮廓没闭合（PEDIT 闭合后再算）");
                continue;
            }
            if (rule == null)
            {
                res.Errors.Add($"跳过闭合轮廓（{handle}）：图层「{ent.Layer}」没有装饰规则（在 rules.json 的 layers 里加 layerContains）");
                continue;
            }
            res.Shapes.Add(new FitoutShape
            {
                Code = handle, Layer = ent.Layer, Kind = rule.Kind, Area = area, Perimeter = perimeter, Quantity = 1,
                ItemOverride = rule.HasOwnItem
                    ? new FitoutItemRule { Kind = rule.Kind, ItemCode = rule.ItemCode, ItemName = rule.ItemName, Unit = rule.Unit }
                    : null,
            });
        }
        return res;
    }
}
