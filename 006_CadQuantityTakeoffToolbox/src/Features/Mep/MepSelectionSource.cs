/*
 * Converts selected drawing entities into MEP takeoff input: lines and polylines become pipe
 * records in meters, and block references become block records. FromSelection opens each id in the
 * caller's transaction, drops text and images, counts entities on excluded layers, and reports
 * anything else it cannot use, gathering everything into one Result.
 */
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>圈选来源：把选中的直线 / 多段线（管道）与块参照（设备）转换为算量数据。</summary>
public static class MepSelectionSource
{
    public sealed class Result
    {
        public int ExcludedCount { get; set; }
        /// <summary>
        /// Errors mixes the drawing-unit description, which is added first, with per-entity
        /// messages, and ErrorSummary hands them to TakeoffErrorSummary with a default limit of 20
        /// details.
        /// </summary>
        public List<string> ErrorSummary(int maxDetail = 20) => TakeoffErrorSummary.Summarize(Errors, maxDetail);
        public List<MepPipe> Pipes { get; } = new();
        public List<MepBlockRef> Blocks { get; } = new();
        public List<string> BlockNames { get; } = new();
        public List<string> Errors { get; } = new();
        /// <summary>
        /// Each excluded layer name appears here once, while ExcludedCount counts every excluded
        /// entity.
        /// </summary>
        public List<string> ExcludedLayers { get; } = new();
    }

    public static Result FromSelection(Database database, Transaction tr, IEnumerable<ObjectId> ids, MepRuleSet rules)
    {
        var result = new Result();
        // Null ids or null rules return an empty Result, without even the unit line.
        if (ids is null || rules is null) return result;
        var units = (int)database.Insunits;
        // Lengths are scaled by this factor; if MetersPerUnit returns 0.001, a 2500-unit line is
        // recorded as 2.5.
        var metersPerUnit = TakeoffUnits.MetersPerUnit(units);
        result.Errors.Add(TakeoffUnits.Describe(units));
        foreach (var id in ids)
        {
            Entity? entity;
            try { entity = tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch (Exception ex) { result.Errors.Add($"读图元失败（{id}）：{ex.Message}"); continue; }
            if (entity is null) continue;
            var handle = id.Handle.ToString();
            // Wipeouts, raster images and text are dropped silently before the layer check, so
            // they count neither as excluded nor as errors.
            if (entity is Wipeout or RasterImage or DBText or MText) continue;
            if (rules.IsExcluded(entity.Layer))
            {
                result.ExcludedCount++;
                if (!result.ExcludedLayers.Contains(entity.Layer)) result.ExcludedLayers.Add(entity.Layer);
                continue;
            }

            if (entity is BlockReference brSel)
            {
                // BlockNames gets one entry per reference, so repeated names are included.
                result.BlockNames.Add(brSel.Name);
                result.Blocks.Add(new MepBlockRef(brSel.Name, brSel.Layer));
            }
            else
            {
                double length;
                if (entity is Line s) length = s.Length;
                else if (entity is Polyline pl) length = pl.Length;
                else { result.Errors.Add($"跳过 {entity.GetType().Name}（{handle}）：只识别**直线/多段线**（管道）与**块参照**（设备）"); continue; }
                var meters = length * metersPerUnit;
                // Zero-length entities are reported and skipped rather than added as pipes.
                if (meters <= 0) { result.Errors.Add($"跳过（{handle}）：长度为 0"); continue; }
                // The layer name serves as the specification and the handle as the code, with one
                // pipe record per entity.
                result.Pipes.Add(new MepPipe { Spec = entity.Layer, Code = handle, Length = meters, Quantity = 1 });
            }
        }
        return result;
    }
}
