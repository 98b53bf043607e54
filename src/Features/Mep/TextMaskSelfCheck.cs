/*
 * Builds a small drawing in a private in-memory database and runs the text-mask steps over it,
 * reporting each expectation as a PASS or FAIL line. Run measures pipes, detects text gaps,
 * applies bridges and masks, re-reads model space, then measures pipes again. Each step uses its
 * own committed transaction, so the next step reads what the previous one wrote. Every Expect
 * result is AND-ed into ok, so one failure fails the whole check while the remaining checks still
 * run and get reported.
 */
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>文字遮罩功能自检：在独立数据库里造夹具，核对断口检测、补线、遮罩与算量。</summary>
public static class TextMaskSelfCheck
{
    /// <summary>自检报告落盘名。</summary>
    public const string FileName = "textmask-selfcheck.txt";

    /// <summary>
    /// <para>在独立数据库里造一幅「漏画 DN100 管线」的图<b>主动验证</b>：</para>
    /// <para>① <b>找断口</b>——两根管被一段缺口隔开、缺口里放着文字；</para>
    /// <para>② <b>补线</b>——只补带文字的那一处，不补未带文字的断口；</para>
    /// <para>③ <b>遮罩</b>——落在自建图层、不混进管线；</para>
    /// <para>④ <b>算量</b>——只多计缺口长度，遮罩与文字不计。</para>
    /// <para>夹具也放了干扰项：无文字的同尺寸缺口、连续长线上的文字，都不得补。</para>
    /// </summary>
    public static string Run(MepRuleSet rules, string dataDir, out bool ok)
    {
        var lines = new System.Collections.Generic.List<string>();
        // ok starts true and is only ever lowered by the &= checks below or by the catch block.
        ok = true;

        lines.Add("文字遮罩自检（独立数据库，不改动当前图纸）");
        lines.Add("夹具：给水-DN100 管 4000 + 缺口 450 + 管 4550，缺口内单行文字 \"W\"（mm）");
        lines.Add("干扰：同尺寸缺口但无文字；连续长线上放 \"W\"");
        lines.Add(string.Empty);

        try
        {
            // A database built with default tables and no document is separate from the open
            // drawing, and disposing it at the end discards everything the check created.
            using (var database = new Database(true, true))
            {
                // The fixture coordinates are in millimetres, so the 450 gap means 450 mm.
                database.Insunits = UnitsValue.Millimeters;
                var ids = BuildFixture(database);

                decimal beforeLength;
                int beforeCount;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // The baseline is measured only from the fixture ids, before any bridge
                    // exists.
                    var before = MepSelectionSource.FromSelection(database, tr, ids, rules);
                    // The double sum is cast to decimal so the later difference can be compared
                    // against a decimal tolerance of 0.001.
                    beforeLength = (decimal)before.Pipes.Sum(pipe => pipe.Length);
                    beforeCount = before.Pipes.Count;
                    lines.Add("补线前：管道 " + beforeCount + " 段，合计 " + beforeLength.ToString("F3") + " m");
                    tr.Commit();
                }

                lines.Add(string.Empty);

                System.Collections.Generic.List<TextMaskCommand.TextGap> gaps;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // Detection scans the whole model space rather than the fixture ids, so the
                    // distractor cases are candidates too.
                    var candidates = TextMaskCommand.AllModelSpaceIds(database);
                    gaps = TextMaskCommand.Detect(database, tr, candidates, 550);
                    tr.Commit();
                }

                lines.Add("检测：文字断口 " + gaps.Count + " 处");
                foreach (var gap in gaps)
                {
                    lines.Add("  · 图层=" + gap.Layer + " 文字=\"" + gap.TextValue
                              + "\" 缺口=" + gap.Length.ToString("F1"));
                }

                lines.Add(string.Empty);

                // Exactly one gap is expected: case A has text in its gap, case B has a gap
                // without text, and case C has text on a line with no gap.
                ok &= Expect(lines, "检出 1 处文字断口（干扰项未被误判）", gaps.Count == 1,
                    "实际 " + gaps.Count);

                // The detail checks index gaps[0], so they run only when exactly one gap was
                // found; otherwise only the count failure is reported.
                if (gaps.Count == 1)
                {
                    var gap = gaps[0];
                    ok &= Expect(lines, "缺口长度 ≈ 450", System.Math.Abs(gap.Length - 450) < 1,
                        "实际 " + gap.Length.ToString("F1"));
                    ok &= Expect(lines, "关联到文字 \"W\"", gap.TextValue == "W", "实际 \"" + gap.TextValue + "\"");
                    ok &= Expect(lines, "断口图层 = 给水-DN100", gap.Layer == "给水-DN100", "实际 " + gap.Layer);
                }

                TextMaskCommand.ApplyResult applied;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // Apply receives the gaps detected in the already committed transaction; its
                    // returned counts are checked here and then cross-checked against the database
                    // below.
                    applied = TextMaskCommand.Apply(database, tr, gaps);
                    tr.Commit();
                }

                lines.Add("生成：补线 " + applied.Bridges + " 条 / 遮罩 " + applied.Masks
                          + " 个 / 层次失败 " + applied.OrderFailures + " 处");
                ok &= Expect(lines, "补线 1 条", applied.Bridges == 1, "实际 " + applied.Bridges);
                ok &= Expect(lines, "遮罩 1 个", applied.Masks == 1, "实际 " + applied.Masks);
                ok &= Expect(lines, "层次调整无异常", applied.OrderFailures == 0,
                    "失败 " + applied.OrderFailures + " 处");

                lines.Add(string.Empty);

                // 过程事实亲自核对，不能只信返回值
                int maskCount = 0, bridgeOk = 0, wipeoutCount = 0;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    // A fresh transaction re-reads model space so the counts reflect entities
                    // actually saved, not what Apply reported.
                    var modelspace = (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
                    foreach (ObjectId id in modelspace)
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null)
                        {
                            continue;
                        }

                        // Wipeouts are counted on any layer, separately from the layer count
                        // below, so one entity can add to both counters.
                        if (entity is Wipeout)
                        {
                            wipeoutCount++;
                        }

                        // The layer match ignores case, so any entity on that layer counts as a
                        // mask.
                        if (string.Equals(entity.Layer, "CADQTO-TextMask", System.StringComparison.OrdinalIgnoreCase))
                        {
                            maskCount++;
                        }

                        // 补线继承原管线图层（业务还是同一条线，算量口径不变）
                        if (TextMaskCommand.ReadTag(entity, "CADQTO-TextMask") == "Bridge"
                            && entity.Layer == "给水-DN100")
                        {
                            // A bridge counts only if it carries the Bridge tag and also sits on
                            // the original pipe layer, where the pipe takeoff will pick it up.
                            bridgeOk++;
                        }
                    }
                    tr.Commit();
                }

                lines.Add("图层：Wipeout " + wipeoutCount + " 个 / 遮罩层 " + maskCount
                          + " 个 / 继承原图层的补线 " + bridgeOk + " 条");
                ok &= Expect(lines, "遮罩落在 QTO_TextMask 图层", maskCount == 1, "实际 " + maskCount);
                ok &= Expect(lines, "补线继承原管线图层（算量自动计入）", bridgeOk == 1, "实际 " + bridgeOk);

                lines.Add(string.Empty);

                // 算量：补线后应多 450，而不是被遮罩或文字污染
                decimal afterLength;
                int afterCount;
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var candidates = TextMaskCommand.AllModelSpaceIds(database);
                    // The after measurement uses all model-space ids, so the new bridge and the
                    // mask are both offered to the takeoff.
                    var after = MepSelectionSource.FromSelection(database, tr, candidates, rules);
                    afterLength = (decimal)after.Pipes.Sum(pipe => pipe.Length);
                    afterCount = after.Pipes.Count;
                    lines.Add("补线后：管道 " + afterCount + " 段，合计 "
                              + afterLength.ToString("F3") + " m（排除图层 " + after.ExcludedCount + " 个图元）");
                    // At most five takeoff errors are listed to keep the report short.
                    foreach (var error in after.Errors.Take(5))
                    {
                        lines.Add("  ! " + error);
                    }
                    tr.Commit();
                }

                lines.Add(string.Empty);

                // With lengths read as metres, the 450 mm gap should add exactly 0.450, within
                // 0.001.
                ok &= Expect(lines, "补线后比补线前多 0.450 m（= 缺口长度）",
                    System.Math.Abs(afterLength - beforeLength - 0.45M) < 0.001M,
                    "实际增加 " + (afterLength - beforeLength).ToString("F3"));
                // If the rules count every fixture line as a pipe, the baseline is 5 segments (two
                // in case A, two in case B, one in case C) and the result should be 6.
                ok &= Expect(lines, "管道段数 +1（只补带文字的那处，无文字的断口未动）",
                    afterCount == beforeCount + 1, "补前 " + beforeCount + " → 补后 " + afterCount);
                ok &= Expect(lines, "遮罩不贡献长度（未混进管道）", wipeoutCount > 0, "没有 Wipeout 可验");

            }
        }
        catch (System.Exception ex)
        {
            // Any exception fails the check, but its type, message and stack trace still go into
            // the report, which is still returned.
            ok = false;
            lines.Add("自检异常：" + ex.GetType().Name + ": " + ex.Message);
            lines.Add(ex.StackTrace ?? string.Empty);
        }

        lines.Add(string.Empty);
        lines.Add(ok ? "结论：通过 —— 断口检测、文字关联、补线、遮罩、算量口径全通" : "结论：**未通过** —— 见上面的失败项");

        var report = string.Join(System.Environment.NewLine, lines);
        // A missing or blank dataDir skips saving; the report is written as UTF-8 without a
        // byte-order mark and replaces an earlier file of the same name.
        try
        {
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                System.IO.Directory.CreateDirectory(dataDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dataDir, FileName), report,
                    new System.Text.UTF8Encoding(false));
            }
        }
        catch
        {
            // 写不出也不影响判定
        }

        return report;
    }

    private static bool Expect(System.Collections.Generic.List<string> lines, string what, bool pass, string why)
    {
        // A passing line shows only the description; a failing line adds the reason after a dash.
        lines.Add((pass ? "  [PASS] " : "  [FAIL] ") + what + (pass ? string.Empty : " —— " + why));
        return pass;
    }

    /// <summary>
    /// Creates three test cases on the 给水-DN100 layer in one committed transaction and returns the
    /// ids of the five lines and two texts it adds, in creation order.
    /// </summary>
    private static ObjectId[] BuildFixture(Database database)
    {
        var ids = new System.Collections.Generic.List<ObjectId>();
        using (var tr = database.TransactionManager.StartTransaction())
        {
            var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelspace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            // The layer is set after the line joins the database, and AddLine is first called only
            // after the layer has been ensured below.
            ObjectId AddLine(double x1, double y1, double x2, double y2)
            {
                var line = new Line(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0));
                var id = modelspace.AppendEntity(line);
                tr.AddNewlyCreatedDBObject(line, true);
                line.Layer = "给水-DN100";
                ids.Add(id);
                return id;
            }

            // 确保给水-DN100 图层存在
            var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
            // A fresh database may lack this layer; the Has check avoids adding it twice.
            if (!layers.Has("给水-DN100"))
            {
                layers.UpgradeOpen();
                var layer = new LayerTableRecord { Name = "给水-DN100" };
                layers.Add(layer);
                tr.AddNewlyCreatedDBObject(layer, true);
            }

            // Model space was opened for read and must be upgraded before entities can be
            // appended.
            modelspace.UpgradeOpen();

            // 案例 A：两段管之间留 450 缺口，文字就放在缺口里
            AddLine(0, 0, 4000, 0);
            // Case A: the first pipe ends at x=4000 and this one starts at x=4450, leaving a 450
            // gap on y=0.
            AddLine(4450, 0, 9000, 0);
            // The text's insertion point is at x=4030, inside the 4000–4450 gap and just below the
            // pipe line.
            var tagA = new DBText { TextString = "W", Position = new Point3d(4030, -120, 0), Height = 300 };
            ids.Add(modelspace.AppendEntity(tagA));
            tr.AddNewlyCreatedDBObject(tagA, true);
            tagA.Layer = "给水-DN100";

            // 案例 B（干扰）：同尺寸缺口但没有文字，不得补
            AddLine(0, -3000, 4000, -3000);
            // Case B repeats case A's 4000–4450 gap at y=-3000 with no text, so a correct detector
            // must skip it.
            AddLine(4450, -3000, 9000, -3000);

            // 案例 C（干扰）：一条连续长线上放文字，没有缺口，不得补
            AddLine(0, 3000, 9000, 3000);
            // The text sits at x=4400, 150 above the continuous line at y=3000, which has no gap
            // to bridge.
            var tagC = new DBText { TextString = "W", Position = new Point3d(4400, 3150, 0), Height = 300 };
            ids.Add(modelspace.AppendEntity(tagC));
            tr.AddNewlyCreatedDBObject(tagC, true);
            tagC.Layer = "给水-DN100";

            tr.Commit();
        }

        return ids.ToArray();
    }
}
