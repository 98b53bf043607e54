/*
 * 市政算量自检：在独立数据库里画一组算例（道路闭合轮廓 4×3 m、给水管 10 m、检查井块 2 个，另放文字、
 * 排除图层上的线和道路图层上没闭合的线作干扰），用当前规则库走一遍图元识别与计算，核对各结构层、管长、
 * 块数，以及干扰项不进清单；报告写进数据目录的 selfcheck.txt。
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// Static entry point: Run builds a separate drawing database, passes the fixture entities through
/// MunicipalSelectionSource and MunicipalCalculator with the given rules, and turns each check into
/// a PASS or FAIL report line.
/// </summary>
public static class MunicipalSelfCheck
{
    /// <summary>自检报告落盘名。</summary>
    public const string FileName = "selfcheck.txt";

    /// <summary>跑算例并写报告；<paramref name="ok"/> 为全部核对项是否通过。</summary>
    public static string Run(MunicipalRuleSet rules, string dataDir, out bool ok)
    {
        // Report lines build up in order, and each Expect call appends its own line here, so the
        // report lists the checks in the order they run.
        var lines = new List<string>();
        // ok starts true and each check ANDs into it, so one failed check or any exception leaves
        // it false.
        ok = true;

        lines.Add("市政算量自检（独立数据库，不改动当前图纸）");
        lines.Add("算例：图层「道路」闭合轮廓 4000×3000 mm；图层「给水-DN100」直线 10000 mm；块「检查井」×2");
        lines.Add("干扰：道路图层上的文字、图层「标注」上的线、道路图层上没闭合的线");
        lines.Add(string.Empty);

        try
        {
            // The fixture is drawn into a new database rather than the open drawing, and the using
            // statement disposes it even when a step throws.
            using var database = new Database(true, true);
            // Fixture coordinates are millimetres, and the checks below expect the 4000 × 3000
            // outline as 12 m² and the 10000 line as 10 m.
            database.Insunits = UnitsValue.Millimeters;
            var ids = BuildFixture(database);

            MunicipalSelectionSource.Result sel;
            // Selection runs in its own transaction, which is committed right away, and sel is
            // read only after it closes.
            using (var tr = database.TransactionManager.StartTransaction())
            {
                sel = MunicipalSelectionSource.FromSelection(database, tr, ids, rules);
                tr.Commit();
            }
            lines.Add($"识别：道路 {sel.Roads.Count} 块 / 管道 {sel.Pipes.Count} 段 / 构筑物 {sel.Blocks.Count} 个；排除 {sel.ExcludedCount} 个图元");
            foreach (var error in sel.ErrorSummary(5)) lines.Add("  ! " + error);

            // Only recognised roads, pipes and blocks reach the calculator, so excluded entities
            // and entities without a rule cannot produce bill lines.
            var result = MunicipalCalculator.Calculate(rules, sel.Roads, sel.Pipes, sel.Blocks);
            foreach (var line in result.Lines)
                lines.Add($"  清单：{line.ItemCode} {line.ItemName} {line.Quantity} {line.Unit}");
            foreach (var error in result.Errors)
                lines.Add("  ! " + error);
            lines.Add(string.Empty);

            // Rule lookups use the same layer and block names as the fixture, so a failed lookup
            // points at the rules rather than at recognition.
            var roadRule = rules.RoadFor("道路");
            ok &= Expect(lines, "「道路」有道路规则且配了结构层", roadRule is not null && roadRule.Structure.Count > 0,
                "rules.json 的 roads 里没有能命中「道路」的 layerContains，或它没有 structure");
            ok &= Expect(lines, "道路轮廓识别为 12 m²", sel.Roads.Count == 1 && Math.Abs(sel.Roads[0].Area - 12) < 1e-6,
                "实际 " + string.Join("、", sel.Roads.Select(r => r.Area.ToString("0.###"))));
            if (roadRule is not null)
            {
                // 同一编码的几层合成一条清单行，按编码对账
                foreach (var group in roadRule.Structure.Where(l => l is not null && !string.IsNullOrWhiteSpace(l.ItemCode)).GroupBy(l => l.ItemCode))
                {
                    // An area-based layer adds 12 and a thickness-based layer adds 12 × thickness;
                    // e.g. two layers sharing a code, one by area and one 0.2 thick, expect 12 +
                    // 2.4 = 14.4.
                    double expected = group.Sum(l => l.ByArea ? 12 : 12 * l.Thickness);
                    // Only the first bill line with the code is compared, so a passing check
                    // requires the calculator to put same-code layers on one line.
                    var line = result.Lines.FirstOrDefault(l => l.ItemCode == group.Key);
                    ok &= Expect(lines, $"道路结构层 {group.Key} = {expected:0.###}",
                        line is not null && Math.Abs(line.Quantity - expected) < 1e-6,
                        "实际 " + (line?.Quantity.ToString() ?? "无此清单行"));
                }
            }

            var pipeRule = rules.PipeFor("给水-DN100");
            ok &= Expect(lines, "「给水-DN100」有管道规则", pipeRule is not null, "rules.json 的 pipes 里没有能命中「给水」的 layerContains");
            if (pipeRule is not null)
            {
                var water = result.Lines.FirstOrDefault(l => l.ItemCode == pipeRule.ItemCode);
                ok &= Expect(lines, "给水 = 10 m", water is not null && Math.Abs(water.Quantity - 10) < 1e-6,
                    "实际 " + (water?.Quantity.ToString() ?? "无此清单行"));
            }

            // The block rule is looked up by both block name and layer, matching how the two
            // references were placed.
            var wellRule = rules.BlockFor("检查井", "市政-检查井");
            ok &= Expect(lines, "「检查井」块有计数规则", wellRule is not null, "rules.json 的 blocks 里没有能命中「检查井」的 blockContains");
            if (wellRule is not null)
            {
                var wells = result.Lines.FirstOrDefault(l => l.ItemCode == wellRule.ItemCode);
                // A count uses a tighter tolerance than measured lengths and areas because it
                // should come out as a whole number.
                ok &= Expect(lines, "检查井 = 2 座", wells is not null && Math.Abs(wells.Quantity - 2) < 1e-9,
                    "实际 " + (wells?.Quantity.ToString() ?? "无此清单行"));
            }

            // 干扰项：排除图层只计数、不进清单；没闭合的道路线不当道路，也不静默丢
            ok &= Expect(lines, "「标注」图层的线被排除", sel.ExcludedCount == 1 && sel.ExcludedLayers.Contains("标注"),
                "实际排除 " + sel.ExcludedCount + " 个");
            // Exactly one entry is expected because the fixture places one open polyline on that
            // layer; the second TryGetValue only builds the failure text.
            ok &= Expect(lines, "道路图层上没闭合的线不当道路、列入未配规则", sel.NoRuleOpenLayers.TryGetValue("道路", out var open) && open == 1,
                "实际 " + (sel.NoRuleOpenLayers.TryGetValue("道路", out var n) ? n + " 条" : "未列出"));
        }
        catch (Exception ex)
        {
            // An exception from building the fixture or from the rule code fails the whole check
            // and is reported by type and message instead of reaching the caller.
            ok = false;
            lines.Add("自检异常：" + ex.GetType().Name + ": " + ex.Message);
        }

        lines.Add(string.Empty);
        lines.Add(ok ? "结论：通过 —— 道路结构层、管道延长米、构筑物计数、排除与缺规则提示全通" : "结论：**未通过** —— 见上面的失败项");

        // The report is joined once, so the returned string and the file hold the same text.
        var report = string.Join(Environment.NewLine, lines);
        try
        {
            // A blank data directory skips writing the file, but the report is still returned.
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                System.IO.Directory.CreateDirectory(dataDir);
                // UTF8Encoding(false) writes the file without a byte-order mark.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dataDir, FileName), report, new System.Text.UTF8Encoding(false));
            }
        }
        catch
        {
            // 写不出也不影响判定
        }
        // The caller gets the report text whether or not it reached disk.
        return report;
    }

    /// <summary>算例图元（mm），返回全部图元 id。</summary>
    private static List<ObjectId> BuildFixture(Database database)
    {
        // Only model-space entities are collected, not the block definition or its circle, so the
        // selection sees seven entities.
        var ids = new List<ObjectId>();
        using var tr = database.TransactionManager.StartTransaction();
        var blocks = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite);
        // The block definition holds one circle of radius 500, so the references have geometry.
        var well = new BlockTableRecord { Name = "检查井" };
        blocks.Add(well);
        tr.AddNewlyCreatedDBObject(well, true);
        var ring = new Circle(Point3d.Origin, Vector3d.ZAxis, 500);
        well.AppendEntity(ring);
        tr.AddNewlyCreatedDBObject(ring, true);

        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
        // The layer is created before it is assigned so Entity.Layer never names a missing layer;
        // the entity is then appended to model space and its id recorded.
        void Add(Entity entity, string layer)
        {
            EnsureLayer(tr, database, layer);
            entity.Layer = layer;
            ids.Add(space.AppendEntity(entity));
            tr.AddNewlyCreatedDBObject(entity, true);
        }

        var road = new Polyline();
        road.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
        road.AddVertexAt(1, new Point2d(4000, 0), 0, 0, 0);
        road.AddVertexAt(2, new Point2d(4000, 3000), 0, 0, 0);
        road.AddVertexAt(3, new Point2d(0, 3000), 0, 0, 0);
        road.Closed = true;
        Add(road, "道路");
        // 10000 mm water line from (0, 5000) to (10000, 5000); the two well references sit at its
        // two ends.
        Add(new Line(new Point3d(0, 5000, 0), new Point3d(10000, 5000, 0)), "给水-DN100");
        Add(new BlockReference(new Point3d(0, 5000, 0), well.ObjectId), "市政-检查井");
        Add(new BlockReference(new Point3d(10000, 5000, 0), well.ObjectId), "市政-检查井");
        // Text on the road layer shares the layer with the outline but is not a closed boundary.
        Add(new DBText { Position = new Point3d(500, 500, 0), TextString = "道路", Height = 250 }, "道路");
        Add(new Line(new Point3d(0, -1000, 0), new Point3d(4000, -1000, 0)), "标注");
        // Three-vertex polyline with Closed left false, running 3000 then 2000 mm along the road
        // layer.
        var unclosed = new Polyline();
        unclosed.AddVertexAt(0, new Point2d(6000, 0), 0, 0, 0);
        unclosed.AddVertexAt(1, new Point2d(9000, 0), 0, 0, 0);
        unclosed.AddVertexAt(2, new Point2d(9000, 2000), 0, 0, 0);
        Add(unclosed, "道路");

        // The transaction is committed before returning so the ids point to entities the selection
        // transaction can open.
        tr.Commit();
        return ids;
    }

    /// <summary>
    /// The layer table is upgraded to write only when the name is new, so a repeated name adds no
    /// second record.
    /// </summary>
    private static void EnsureLayer(Transaction tr, Database database, string name)
    {
        var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layers.Has(name)) return;
        layers.UpgradeOpen();
        var record = new LayerTableRecord { Name = name };
        layers.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Appends one PASS/FAIL line, with the reason only on failure, and returns pass so the caller
    /// can AND it into ok.
    /// </summary>
    private static bool Expect(List<string> lines, string what, bool pass, string why)
    {
        lines.Add((pass ? "  [PASS] " : "  [FAIL] ") + what + (pass ? string.Empty : " —— " + why));
        return pass;
    }
}
