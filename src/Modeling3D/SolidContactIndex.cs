/*
 * Finds which solids in a batch touch or overlap and measures their contact area, without creating
 * or deleting entities. Solve drives the process. Prepare reads one box per solid, using a
 * caller-declared box when it is usable and the measured extents otherwise. It can spot-check the
 * declared boxes, then sorts entries by their box minimum on the axis where box centres spread
 * widest. A sweep over the sorted list, plus a box test on the two cross axes, yields candidate
 * pairs. ResolvePair classifies each pair from its boxes and then scores it either arithmetically
 * for box-shaped solids or face by face from parsed BREP faces. Every count and timing goes into
 * the shared ContactBatchResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 给一批实体求两两接触面积。只读，不建不删实体。
    /// </summary>
    public static class SolidContactIndex
    {
        // ================================================================
        // 第一步：建索引并排序
        // ================================================================

        /// <summary>
        /// 读每个实体的包围盒（有可用的声明盒就用声明盒，否则实测），选出扫掠轴并按它排序。
        /// <para>
        /// 扫掠轴取包围盒中心跨度最大的一轴，写进 <paramref name="axis"/>。
        /// </para>
        /// </summary>
        internal static List<ContactEntry> Prepare(
            IEnumerable<Solid3d> solids, ContactBatchResult result, out int axis, ContactSolveOptions options = null)
        {
            // A null options object falls back to defaults, so the two dictionaries below may
            // still be null and are checked before each use.
            ContactSolveOptions opt = options ?? new ContactSolveOptions();
            Dictionary<ObjectId, ShapeHint> shapeHints = opt.ShapeHints;
            Dictionary<ObjectId, Extents3d> declaredBoxes = opt.DeclaredBoxes;

            var entries = new List<ContactEntry>();
            // Holds one source flag per entry at the same index and is never sorted, which is why
            // declared-box verification must run before the entries are sorted.
            var sources = new List<byte>();              // 0=实测，1=声明
            if (solids != null)
            {
                foreach (Solid3d solid in solids)
                {
                    // Null solids are counted as skipped rather than failing the batch.
                    if (solid == null)
                    {
                        result.SkippedSolids++;
                        continue;
                    }

                    Extents3d box;
                    byte source;
                    // A declared box is used only when the map is non-empty, the solid has a
                    // database id, and the box is finite with positive size on all three axes;
                    // anything else falls through to reading the measured extents.
                    if (declaredBoxes != null && declaredBoxes.Count > 0
                        && !solid.ObjectId.IsNull
                        && declaredBoxes.TryGetValue(solid.ObjectId, out Extents3d declared)
                        && IsUsableBox(declared))
                    {
                        box = declared;
                        source = 1;
                        result.BoxesDeclared++;
                    }
                    else
                    {
                        try
                        {
                            // 取不到包围盒的实体跳过。
                            box = solid.GeometricExtents;
                        }
                        catch
                        {
                            result.SkippedSolids++;
                            continue;
                        }

                        result.BoxExtentsRead++;
                        source = 0;
                    }

                    var entry = new ContactEntry {Solid = solid, Box = box};
                    // Unknown 相当于什么都没给，留给后面实测判断。
                    if (shapeHints != null && shapeHints.TryGetValue(solid.ObjectId, out ShapeHint hint)
                        && hint != ShapeHint.Unknown)
                    {
                        // A hint other than Unknown is cached on the entry so IsBoxShape can
                        // answer without a volume query; AxisAlignedBox marks the entry
                        // box-shaped, and any other known hint marks it not.
                        entry.BoxShapeKnown = true;
                        entry.IsBoxShape = hint == ShapeHint.AxisAlignedBox;
                    }

                    entries.Add(entry);
                    sources.Add(source);
                }
            }

            result.Solids = entries.Count;
            // Counts every unordered pair, n(n−1)/2, so 5 solids give 10; this is the baseline
            // that the summary compares tested pairs against.
            result.NaivePairs = entries.Count * (entries.Count - 1) / 2;

            // 声明盒在排序之前核对，对不上的退回实测。
            // 只在 Verify 下做 —— Trust 的时候声明盒的 GeometricExtents 一次都不读。
            if (result.BoxesDeclared > 0
                && opt.BoxPolicy == DeclaredBoxPolicy.Verify)
            {
                VerifyDeclaredBoxes(entries, sources, opt, result,
                    fromDeclared: 1, fromMeasured: 0);
            }

            // With zero or one entry there is nothing to sweep, so axis is fixed to 0 and the list
            // is returned unsorted.
            if (entries.Count < 2)
            {
                axis = 0;
                return entries;
            }

            int sweep = PickSweepAxis(entries);
            // Sorting by the lower bound on the sweep axis lets Solve stop scanning a row as soon
            // as a later box starts beyond the current box's upper bound.
            entries.Sort((a, b) => MinOf(a.Box, sweep).CompareTo(MinOf(b.Box, sweep)));
            axis = sweep;
            return entries;
        }

        /// <summary>抽样核对声明盒；有一个对不上就把全部声明盒换成实测。</summary>
        private static void VerifyDeclaredBoxes(
            List<ContactEntry> entries, List<byte> sources, ContactSolveOptions opt,
            ContactBatchResult result, byte fromDeclared, byte fromMeasured)
        {
            // Indices refer to entries and sources together, both still in input order.
            List<int> samples = PickVerifyIndices(sources, opt, fromDeclared);
            foreach (int i in samples)
            {
                result.BoxVerifySamples++;
                Extents3d actual;
                try
                {
                    actual = entries[i].Solid.GeometricExtents;
                    result.BoxExtentsRead++;
                }
                catch
                {
                    // 读不到实测就当不一致。
                    result.BoxVerifyMismatches++;
                    continue;
                }

                // A sample mismatches when any of its six box coordinates differs from the
                // measured extents by more than the tolerance.
                if (!WithinTolerance(entries[i].Box, actual, opt.Tolerance))
                {
                    result.BoxVerifyMismatches++;
                }
            }

            // When all samples agree, every declared box is kept, including the ones that were
            // never sampled.
            if (result.BoxVerifyMismatches == 0)
            {
                return;
            }

            // 一个对不上就全量回退 —— 正确性优先于省那几次扫描。
            result.BoxHintsRejected = true;
            // Only entries still marked as declared are re-measured; each replaced box is
            // relabelled as measured.
            for (int i = 0; i < entries.Count; i++)
            {
                if (sources[i] != fromDeclared)
                {
                    continue;
                }

                try
                {
                    entries[i].Box = entries[i].Solid.GeometricExtents;
                    result.BoxExtentsRead++;
                    sources[i] = fromMeasured;
                }
                catch
                {
                    result.SkippedSolids++;
                }
            }
        }

        /// <summary>
        /// 决定多少个声明盒要核对：至少 <see cref="ContactSolveOptions.BoxVerifyMinSamples"/>，
        /// 不超过全体，至多 <see cref="ContactSolveOptions.BoxVerifyMaxSamples"/>。
        /// 确定性抽样（均匀步进），同一张图复跑结果一致。
        /// </summary>
        private static List<int> PickVerifyIndices(List<byte> sources, ContactSolveOptions opt, byte fromDeclared)
        {
            // Collects the entry indices whose source is declared, in input order, so sampling is
            // spread over those entries rather than over all entries.
            var declared = new List<int>();
            for (int i = 0; i < sources.Count; i++)
            {
                if (sources[i] == fromDeclared)
                {
                    declared.Add(i);
                }
            }

            var picked = new List<int>();
            int total = declared.Count;
            if (total == 0)
            {
                return picked;
            }

            // The floor is at least 1 and the ceiling is never below the floor, so out-of-range
            // option values cannot produce zero samples.
            int lo = Math.Max(1, opt.BoxVerifyMinSamples);
            int hi = Math.Max(lo, opt.BoxVerifyMaxSamples);
            int byFraction = (int)Math.Ceiling(total * Math.Max(0.0, opt.BoxVerifyFraction));
            // want is the fraction-based count clamped into [lo, hi] and then capped at the number
            // of declared boxes; for example, 10 declared boxes with min 3, max 20 and fraction
            // 0.1 give byFraction 1, which is raised to 3.
            int want = Math.Min(total, Math.Min(hi, Math.Max(lo, byFraction)));
            if (want >= total)
            {
                picked.AddRange(declared);
                return picked;
            }

            if (want == 1)
            {
                picked.Add(declared[0]);
                return picked;
            }

            // Spreads the picks evenly from the first declared index to the last; with total 10
            // and want 3 the positions are 0, then Math.Round(4.5), which rounds to even and gives
            // 4, then 9.
            for (int k = 0; k < want; k++)
            {
                int at = (int)Math.Round((double)k * (total - 1) / (want - 1));
                if (at < 0) at = 0;
                if (at >= total) at = total - 1;
                int idx = declared[at];
                // A position equal to the previous pick is not added twice.
                if (picked.Count == 0 || picked[picked.Count - 1] != idx)
                {
                    picked.Add(idx);
                }
            }

            return picked;
        }

        /// <summary>
        /// Rejects declared boxes that have NaN or infinite coordinates or any side of 1e-9 or
        /// less, so flat or inverted boxes are never used.
        /// </summary>
        private static bool IsUsableBox(Extents3d box)
        {
            if (!Finite(box.MinPoint.X) || !Finite(box.MinPoint.Y) || !Finite(box.MinPoint.Z)
                || !Finite(box.MaxPoint.X) || !Finite(box.MaxPoint.Y) || !Finite(box.MaxPoint.Z))
            {
                return false;
            }

            return box.MaxPoint.X - box.MinPoint.X > 1e-9
                && box.MaxPoint.Y - box.MinPoint.Y > 1e-9
                && box.MaxPoint.Z - box.MinPoint.Z > 1e-9;
        }

        private static bool Finite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }

        private static bool WithinTolerance(Extents3d decl, Extents3d actual, double tolerance)
        {
            // A negative tolerance is treated as 0, and the result never drops below 1e-6, so tiny
            // floating-point differences do not count as mismatches.
            double tol = Math.Max(Math.Max(0, tolerance), 1e-6);
            return Math.Abs(actual.MinPoint.X - decl.MinPoint.X) <= tol
                && Math.Abs(actual.MinPoint.Y - decl.MinPoint.Y) <= tol
                && Math.Abs(actual.MinPoint.Z - decl.MinPoint.Z) <= tol
                && Math.Abs(actual.MaxPoint.X - decl.MaxPoint.X) <= tol
                && Math.Abs(actual.MaxPoint.Y - decl.MaxPoint.Y) <= tol
                && Math.Abs(actual.MaxPoint.Z - decl.MaxPoint.Z) <= tol;
        }

        // ================================================================
        // 对外入口
        // ================================================================

        /// <summary>两两接触的批量入口。只读，不建不删实体。向后兼容的重载。</summary>
        /// <remarks>
        /// 面积是贴面的交集面积，不是整个面的面积：一块被另一块压住一半的板
        /// 的接触面积就是压住的那一半。
        /// <para>
        /// <paramref name="tolerance"/> 只在缺省 <see cref="ContactSolveOptions"/>
        /// 时作为接触容差；需要声明盒 / 验证请走
        /// <see cref="Solve(IEnumerable{Solid3d}, ContactSolveOptions)"/>。
        /// </para>
        /// </remarks>
        public static ContactBatchResult Solve(
            IEnumerable<Solid3d> solids, double tolerance = 1.0, bool includeEmptyTouching = false)
        {
            // Wraps the two arguments into fresh options, so declared boxes, shape hints and
            // verification all stay at their defaults here.
            return Solve(solids, new ContactSolveOptions
            {
                Tolerance = tolerance,
                IncludeEmptyTouching = includeEmptyTouching
            });
        }

        /// <summary>两两接触的批量入口。只读，不建不删实体。</summary>
        public static ContactBatchResult Solve(
            IEnumerable<Solid3d> solids, ContactSolveOptions options)
        {
            var result = new ContactBatchResult();
            // A null sequence returns an empty result carrying only a note; Prepare is never
            // called.
            if (solids == null)
            {
                result.Note = "没有实体";
                return result;
            }

            // tol both widens the sweep window and decides touching versus apart, so a larger
            // value admits more candidate pairs.
            ContactSolveOptions opt = options ?? new ContactSolveOptions();
            double tol = opt.Tolerance;

            var timer = Stopwatch.StartNew();
            // Prepare fills the box-related counters in result and reports the axis it sorted on.
            List<ContactEntry> entries = Prepare(solids, result, out int axis, opt);
            result.IndexMs = timer.ElapsedMilliseconds;

            if (entries.Count < 2)
            {
                result.Note = "实体不足两个";
                return result;
            }

            var solveTimer = Stopwatch.StartNew();
            int kernelCalls = 0;

            for (int i = 0; i < entries.Count; i++)
            {
                ContactEntry ea = entries[i];
                // limit is ea's upper bound on the sweep axis; a later entry that starts more than
                // tol beyond it, and every entry after that one, cannot touch ea.
                double limit = MaxOf(ea.Box, axis);

                for (int j = i + 1; j < entries.Count; j++)
                {
                    ContactEntry eb = entries[j];
                    // 按扫掠轴排序，后面不会再碰 ea 了。
                    if (MinOf(eb.Box, axis) > limit + tol) break;

                    // 留给横轴的包围盒先筛一遍（不是窗口本身的责任）。
                    if (Apart(ea.Box, eb.Box, NextAxis(axis, 1), tol) || Apart(ea.Box, eb.Box, NextAxis(axis, 2), tol)) continue;

                    // Only pairs that pass the sweep window and both cross-axis tests are counted
                    // as tested and resolved; when sweeping on X, NextAxis gives Y and Z as the
                    // cross axes.
                    result.TestedPairs++;
                    ResolvePair(ea, eb, opt, result, ref kernelCalls);
                }
            }

            result.SolveMs = solveTimer.ElapsedMilliseconds;
            result.KernelCalls = kernelCalls;
            // The outer timer ran through both phases, so subtracting the solve time leaves the
            // time spent before the loop; this overwrites the provisional value recorded after
            // Prepare.
            result.IndexMs = timer.ElapsedMilliseconds - result.SolveMs;
            result.Note = Describe(result);
            return result;
        }

        /// <summary>判一对包围盒已经贴上的实体。</summary>
        internal static void ResolvePair(
            ContactEntry ea, ContactEntry eb, ContactSolveOptions opt,
            ContactBatchResult result, ref int kernelCalls)
        {
            double tol = opt.Tolerance;
            ContactKind kind = Classify(
                ea.Box, eb.Box, tol, out double ox, out double oy, out double oz);
            // Boxes separated by more than tol on any axis end here with nothing recorded.
            if (kind == ContactKind.Disjoint) return;

            // The initial penetration depth is the smallest of the three box overlaps; for
            // example, overlaps of 10, 10 and 2 give 2.
            var hit = new ContactPairHit
            {
                A = ea.Solid.ObjectId,
                B = eb.Solid.ObjectId,
                Kind = kind,
                OverlapX = ox,
                OverlapY = oy,
                OverlapZ = oz,
                PenetrationDepth = Math.Min(ox, Math.Min(oy, oz))
            };

            // Interpenetrating pairs are recorded with a depth but no area; the area rule for them
            // is left to the caller.
            if (kind == ContactKind.Interpenetrating)
            {
                if (opt.VerifyInterpenetration)
                {
                    // 可选复核：AABB 交了，实体不一定交。
                    SolidRelationResult v = SolidRelation.Between(ea.Solid, eb.Solid, tol, true);
                    result.VerifiedPairs++;
                    // If the relation check finds the solids apart, the pair is dropped entirely
                    // and only counted as refuted.
                    if (v.Kind == RelationKind.Separated)
                    {
                        result.Refuted++;
                        return;
                    }

                    // The box-derived depth is replaced only when the check reports an exact
                    // depth.
                    if (v.Exact)
                    {
                        hit.PenetrationDepth = v.Depth;
                        hit.Verified = true;
                    }

                    // A touching verdict reclassifies the pair as touching with zero area and
                    // bypasses both the MinPenetration and MinArea thresholds.
                    if (v.Kind == RelationKind.Touching)
                    {
                        hit.Kind = ContactKind.Touching;
                        hit.Area = 0;
                        hit.Note = "AABB 说穿了，SAT 判只是相切（" + v.Note + "）";
                        result.Touching++;
                        result.Pairs.Add(hit);
                        return;
                    }
                }

                // Overlaps shallower than MinPenetration are counted as suppressed and not
                // recorded.
                if (hit.PenetrationDepth < opt.MinPenetration)
                {
                    result.Suppressed++;
                    return;
                }

                hit.Note = "体积交叠：接触面积要按口径（洞口面积 / 穿入段外壁）由应用层算";
                result.Interpenetrating++;
                result.Pairs.Add(hit);
                return;
            }

            // ---------- 两个都是箱体：贴面 = 盒子的截面 ----------
            // 两个轴向对齐盒子交的就是那三道区间，不用摸内核。
            // 贴在面上的两个盒子交出来就是一块平板，不是重合体。
            if (!opt.DisableFastPath && IsBoxShape(ea, opt, ref kernelCalls)
                && IsBoxShape(eb, opt, ref kernelCalls))
            {
                // Example: boxes [0,10]³ and [10,20]×[0,10]×[2,8] give overlaps of 0, 10 and 6;
                // only X is within tol, so the area is 10×6 = 60.
                double area = BoxContactArea(ox, oy, oz, tol);
                result.FastPathPairs++;

                // A zero area counts as empty even when MinArea is 0; only an area below MinArea
                // is counted as suppressed.
                if (area < opt.MinArea || area <= 1e-9)
                {
                    // 面积等于 0（清成一条线 / 一个点）不构成接触，除非应用层要原始记录。
                    if (area < opt.MinArea)
                    {
                        result.Suppressed++;
                        return;
                    }

                    if (!opt.IncludeEmptyTouching)
                    {
                        return;
                    }
                }

                var boxHit = hit;
                boxHit.Area = area;
                boxHit.Detail = new ContactAreaResult
                {
                    Area = area,
                    Pairs = area > 1e-9 ? 1 : 0,
                    Note = "轴对齐盒：区间交的乘积（未解析 BREP）"
                };
                if (area > 1e-9)
                {
                    // 面积为零就没有贴面，别硬塞一个退化补丁。
                    ContactPatch fastPatch = BoxPatch(ea.Box, eb.Box, ox, oy, oz);
                    if (fastPatch != null)
                    {
                        boxHit.Detail.Patches.Add(fastPatch);
                    }
                }

                // The note is set only on zero-area records, and those are kept only when
                // IncludeEmptyTouching is on.
                boxHit.Note = area <= 1e-9 ? "包围盒贴上但面没真的重合（斜角/凹口）" : null;
                if (area > 1e-9 || opt.IncludeEmptyTouching)
                {
                    result.Touching++;
                    result.Pairs.Add(boxHit);
                }
                return;
            }

            // ---------- 精算 ----------
            List<ContactFacePoly> facesA = GetFaces(ea, result);
            // Faces of both solids are needed only on this exact path, so pairs of box-shaped
            // solids never trigger a BREP parse.
            List<ContactFacePoly> facesB = GetFaces(eb, result);

            var detail = new ContactAreaResult();
            double faceArea = 0;
            int facePairs = 0;

            // 两个面在法线方向上要贴近，否则是两个各管各的面在交叉。
            // 平行容差 2°。
            double parallel = Math.Cos(2.0 * Math.PI / 180.0);

            // 记下已经量进去的贴面（另一个面的位置 + 算出来的面积）。
            // 一块薄板的两张面可能都命中同一张对面，同一张贴面只量一次。
            var counted = new List<SolidContact.AcceptedFacePair>();

            foreach (ContactFacePoly fa in facesA)
            {
                foreach (ContactFacePoly fb in facesB)
                {
                    // Abs lets opposite normals pass as parallel, which is the usual case for two
                    // faces pressed together; cos 2° is about 0.99939.
                    if (Math.Abs(fa.Normal.DotProduct(fb.Normal)) < parallel) continue;

                    // ---------- 法向间隙超过容差的不算贴面 ----------
                    double gap = (fb.Center - fa.Center).DotProduct(fa.Normal);
                    // gap is the distance from fa's plane to fb's centre, measured along fa's
                    // normal; with normal +Z and centres at z 100 and 100.4, gap is 0.4 and passes
                    // a tolerance of 1.
                    if (Math.Abs(gap) > tol) continue;

                    detail.Candidates++;
                    double overlapArea = SolidContact.OverlapOf(fa, fb, tol, out ContactPatch patch);

                    // NaN marks an overlap that could not be computed; it is counted as two
                    // skipped non-convex faces, one for each side.
                    if (double.IsNaN(overlapArea))
                    {
                        detail.Skipped += 2;
                        detail.SkippedNonConvex += 2;
                        continue;
                    }

                    // Parallel, nearby faces whose outlines do not overlap add nothing.
                    if (overlapArea <= 1e-9) continue;

                    // ---------- 同一张贴面，只量一次 ----------
                    if (SolidContact.AlreadyCounted(counted, fa.Center, fb.Normal, fb.Center, overlapArea, parallel, tol))
                    {
                        detail.ThinDoubleCounted++;
                        continue;
                    }

                    // Both faces' centres and the other face's normal and area are remembered, so
                    // a later face that hits the same patch is counted as a thin double instead of
                    // adding area again.
                    counted.Add(new SolidContact.AcceptedFacePair { Center = fa.Center, OtherNormal = fb.Normal, OtherCenter = fb.Center, Area = overlapArea });
                    if (patch != null)
                    {
                        detail.Patches.Add(patch);
                    }

                    faceArea += overlapArea;
                    facePairs++;
                }
            }

            // Per-solid skip counts come from each entry's cached stats, so every pair's detail
            // includes all unparsed faces on either solid.
            detail.Skipped += ea.FaceStats.Skipped + eb.FaceStats.Skipped;
            detail.SkippedNotPlanar += ea.FaceStats.SkippedNotPlanar + eb.FaceStats.SkippedNotPlanar;
            detail.SkippedCurvedOrBroken += ea.FaceStats.SkippedCurvedOrBroken + eb.FaceStats.SkippedCurvedOrBroken;
            detail.SkippedMultiLoop += ea.FaceStats.SkippedMultiLoop + eb.FaceStats.SkippedMultiLoop;
            detail.Area = faceArea;
            detail.Pairs = facePairs;
            detail.Note = detail.Skipped == 0
                ? (detail.HolesSeen > 0
                    ? $"贴面面积可信（全部平面/直线边；{detail.HolesSeen} 个内环已按洞扣减）"
                    : "贴面面积可信（全部平面/直线边/无洞）")
                : $"有 {detail.Skipped} 个面没计入（曲面 {detail.SkippedNotPlanar} / 曲边或断链 {detail.SkippedCurvedOrBroken} / 带洞 {detail.SkippedMultiLoop}）—— 面积只会偏小";
            if (detail.ThinDoubleCounted > 0)
            {
                detail.Note += $"；{detail.ThinDoubleCounted} 个薄片双面已去重";
            }

            hit.Area = faceArea;
            hit.Detail = detail;

            // 包围盒贴上但没有面能对上，而且有面算不出来 → 不知道，不是 0。
            if (facePairs == 0 && detail.Skipped > 0)
            {
                hit.Note = $"面积**未定**（{detail.Skipped} 个面算不了：曲面 {detail.SkippedNotPlanar} / "
                    + $"曲边 {detail.SkippedCurvedOrBroken} / 带洞 {detail.SkippedMultiLoop}）—— "
                    + "不能当成 0 接触";
                // Such a pair is recorded as touching and counted as undetermined without passing
                // the MinArea filter, so an unknown area is never dropped as too small.
                result.AreaUndetermined++;
                result.Touching++;
                result.Pairs.Add(hit);
                return;
            }

            if (facePairs == 0)
            {
                hit.Note = "包围盒贴上但面没真的重合（斜角/凹口）";
            }

            // A pair with no matched faces has area 0, so any positive MinArea suppresses it here,
            // before the empty-touching check.
            if (faceArea < opt.MinArea)
            {
                result.Suppressed++;
                return;
            }

            // When MinArea is 0, empty pairs are kept only if IncludeEmptyTouching is set.
            if (facePairs == 0 && !opt.IncludeEmptyTouching)
            {
                return;
            }

            result.Touching++;
            result.Pairs.Add(hit);
        }

        // ================================================================
        // 轴向对齐盒串的快路径
        // ================================================================

        /// <summary>
        /// 两个轴对齐盒子的贴面：在重叠最小的轴上相切，贴面是另外两轴区间交出来的矩形。
        /// </summary>
        private static ContactPatch BoxPatch(
            Extents3d a, Extents3d b, double ox, double oy, double oz)
        {
            // The overlap intervals on each axis bound the rectangle; the axis with the smallest
            // overlap is taken as the contact direction, and ties go to X, then Y.
            double xMin = Math.Max(a.MinPoint.X, b.MinPoint.X);
            double xMax = Math.Min(a.MaxPoint.X, b.MaxPoint.X);
            double yMin = Math.Max(a.MinPoint.Y, b.MinPoint.Y);
            double yMax = Math.Min(a.MaxPoint.Y, b.MaxPoint.Y);
            double zMin = Math.Max(a.MinPoint.Z, b.MinPoint.Z);
            double zMax = Math.Min(a.MaxPoint.Z, b.MaxPoint.Z);

            if (ox <= oy && ox <= oz)
            {
                // 在 X 上相切 → 立在 YZ 平面上的小矩形。
                double x = (xMin + xMax) * 0.5;
                // The normal points +X when a lies wholly at or below b on X, and -X otherwise;
                // for example, a ending at 10 and b starting at 10 gives +X.
                return new ContactPatch
                {
                    Loop = new[]
                    {
                        new Point3d(x, yMin, zMin), new Point3d(x, yMax, zMin),
                        new Point3d(x, yMax, zMax), new Point3d(x, yMin, zMax)
                    },
                    Normal = new Vector3d(a.MaxPoint.X <= b.MinPoint.X ? 1 : -1, 0, 0),
                    GrossArea = (yMax - yMin) * (zMax - zMin)
                };
            }

            if (oy <= ox && oy <= oz)
            {
                double y = (yMin + yMax) * 0.5;
                return new ContactPatch
                {
                    Loop = new[]
                    {
                        new Point3d(xMin, y, zMin), new Point3d(xMax, y, zMin),
                        new Point3d(xMax, y, zMax), new Point3d(xMin, y, zMax)
                    },
                    Normal = new Vector3d(0, a.MaxPoint.Y <= b.MinPoint.Y ? 1 : -1, 0),
                    GrossArea = (xMax - xMin) * (zMax - zMin)
                };
            }

            // Reaching this point means Z had the smallest overlap, so the patch lies in a plane
            // of constant Z at the middle of the Z overlap.
            double z0 = (zMin + zMax) * 0.5;
            return new ContactPatch
            {
                Loop = new[]
                {
                    new Point3d(xMin, yMin, z0), new Point3d(xMax, yMin, z0),
                    new Point3d(xMax, yMax, z0), new Point3d(xMin, yMax, z0)
                },
                Normal = new Vector3d(0, 0, a.MaxPoint.Z <= b.MinPoint.Z ? 1 : -1),
                GrossArea = (xMax - xMin) * (yMax - yMin)
            };
        }

        /// <summary>调用方给了形状标记就信它；否则只在"体积等于包围盒"时认可。</summary>
        private static bool IsBoxShape(ContactEntry entry, ContactSolveOptions opt, ref int kernelCalls)
        {
            // AssumeAxisAlignedBoxes overrides both the cached hint and the volume measurement.
            if (opt.AssumeAxisAlignedBoxes)
            {
                return true;
            }

            if (entry.BoxShapeKnown)
            {
                return entry.IsBoxShape;
            }

            // The entry is marked known and non-box before the volume query, so a solid whose
            // query throws is cached as non-box and is not queried again.
            entry.BoxShapeKnown = true;
            entry.IsBoxShape = false;

            try
            {
                double dx = entry.Box.MaxPoint.X - entry.Box.MinPoint.X;
                double dy = entry.Box.MaxPoint.Y - entry.Box.MinPoint.Y;
                double dz = entry.Box.MaxPoint.Z - entry.Box.MinPoint.Z;
                if (dx <= 1e-9 || dy <= 1e-9 || dz <= 1e-9)
                {
                    return false;
                }

                // This is the only path that reaches the kernel, and it runs at most once per
                // solid because the answer is cached.
                kernelCalls++;
                double v = entry.Solid.MassProperties.Volume;
                double box = dx * dy * dz;
                // Box-shaped means the volume equals the box volume within a relative 1e-6, with
                // 1e-6 as the floor; a 100×200×300 box allows a difference of 6. A box rotated off
                // the axes fails, because its axis-aligned box is larger than the solid.
                entry.IsBoxShape = Math.Abs(v - box) <= Math.Max(1e-6, box * 1e-6);
            }
            catch
            {
                entry.IsBoxShape = false;
            }

            return entry.IsBoxShape;
        }

        /// <summary>两个盒子贴上了：面积只可能是某个轴向上那块平板。</summary>
        private static double BoxContactArea(double ox, double oy, double oz, double tolerance)
        {
            // 只有恰好一个轴贴上（重叠不超过容差）才是面接触；
            // 两个或三个轴贴上是棱或点接触，面积记 0。
            bool zx = ox <= tolerance;
            bool zy = oy <= tolerance;
            bool zz = oz <= tolerance;
            // Example with tol 1: overlaps of 0, 10 and 6 mark only X, so the area is 10×6 = 60;
            // overlaps of 0, 0.5 and 6 mark both X and Y, an edge contact, so the area is 0.
            if ((zx ? 1 : 0) + (zy ? 1 : 0) + (zz ? 1 : 0) != 1)
            {
                return 0;
            }

            if (zx)
            {
                return Math.Max(0, oy) * Math.Max(0, oz);
            }

            if (zy)
            {
                return Math.Max(0, ox) * Math.Max(0, oz);
            }

            return Math.Max(0, ox) * Math.Max(0, oy);
        }

        // ================================================================
        // 轴向包围盒串：选扫掠轴 + 窗口排序
        // ================================================================

        /// <summary>
        /// 以包围盒中心为特征点选扫掠轴（跨度最大的一轴能最大限度缩小窗口）。
        /// 平局偏向 X，其次 Y。
        /// </summary>
        internal static int PickSweepAxis(List<ContactEntry> entries)
        {
            // The extremes start at opposite limits so that the first centre sets them; Prepare
            // calls this only with at least two entries.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;

            foreach (ContactEntry e in entries)
            {
                Point3d center = CenterOf(e.Box);
                minX = Math.Min(minX, center.X);
                maxX = Math.Max(maxX, center.X);
                minY = Math.Min(minY, center.Y);
                maxY = Math.Max(maxY, center.Y);
                minZ = Math.Min(minZ, center.Z);
                maxZ = Math.Max(maxZ, center.Z);
            }

            // Example: centres spanning 50 in X, 200 in Y and 200 in Z pick Y, because a tie
            // between Y and Z goes to Y; the codes are 0 for X, 1 for Y and 2 for Z.
            double spanX = maxX - minX, spanY = maxY - minY, spanZ = maxZ - minZ;
            if (spanX >= spanY && spanX >= spanZ)
            {
                return 0;
            }

            return spanY >= spanZ ? 1 : 2;
        }

        private static Point3d CenterOf(Extents3d box)
        {
            return new Point3d(
                (box.MinPoint.X + box.MaxPoint.X) / 2.0,
                (box.MinPoint.Y + box.MaxPoint.Y) / 2.0,
                (box.MinPoint.Z + box.MaxPoint.Z) / 2.0);
        }

        /// <summary>
        /// Axis codes are 0 for X, 1 for Y and anything else for Z, matching PickSweepAxis.
        /// </summary>
        internal static double MinOf(Extents3d box, int axis)
        {
            switch (axis)
            {
                case 0: return box.MinPoint.X;
                case 1: return box.MinPoint.Y;
                default: return box.MinPoint.Z;
            }
        }

        internal static double MaxOf(Extents3d box, int axis)
        {
            switch (axis)
            {
                case 0: return box.MaxPoint.X;
                case 1: return box.MaxPoint.Y;
                default: return box.MaxPoint.Z;
            }
        }

        /// <summary>
        /// Wraps around so that steps 1 and 2 from any axis give the other two; from Z (2), step 1
        /// gives 0 and step 2 gives 1.
        /// </summary>
        internal static int NextAxis(int axis, int step)
        {
            return (axis + step) % 3;
        }

        /// <summary>收紧的包围盒串：贴着的（间隙在容差内）不排除。</summary>
        internal static bool Apart(Extents3d a, Extents3d b, int axis, double tolerance)
        {
            // Boxes count as apart only when the gap exceeds the tolerance; a ending at 10 and b
            // starting at 10.5 with tolerance 1 are not apart.
            return MaxOf(a, axis) + tolerance < MinOf(b, axis)
                || MaxOf(b, axis) + tolerance < MinOf(a, axis);
        }

        /// <summary>轴向包围盒的三维关系。见 <see cref="ContactKind"/>。</summary>
        private static ContactKind Classify(
            Extents3d a, Extents3d b, double tolerance,
            out double ox, out double oy, out double oz)
        {
            // Each overlap is the intersection length of the two intervals and is negative when
            // they are separated; for example, [0,10] and [12,20] give -2.
            ox = Math.Min(a.MaxPoint.X, b.MaxPoint.X) - Math.Max(a.MinPoint.X, b.MinPoint.X);
            oy = Math.Min(a.MaxPoint.Y, b.MaxPoint.Y) - Math.Max(a.MinPoint.Y, b.MinPoint.Y);
            oz = Math.Min(a.MaxPoint.Z, b.MaxPoint.Z) - Math.Max(a.MinPoint.Z, b.MinPoint.Z);

            if (ox < -tolerance || oy < -tolerance || oz < -tolerance)
            {
                return ContactKind.Disjoint;
            }

            // Touching means no axis is separated by more than the tolerance and at least one
            // overlap is within it; all three overlaps above the tolerance means interpenetrating.
            int strict = 0;
            if (ox > tolerance) strict++;
            if (oy > tolerance) strict++;
            if (oz > tolerance) strict++;

            return strict == 3 ? ContactKind.Interpenetrating : ContactKind.Touching;
        }

        // ================================================================
        // 贴面
        // ================================================================

        internal static List<ContactFacePoly> GetFaces(ContactEntry entry, ContactBatchResult result)
        {
            // Faces are cached on the entry after the first call, so BrepsParsed and SkippedFaces
            // grow once per solid rather than once per pair.
            if (entry.Faces != null)
            {
                return entry.Faces;
            }

            // 说清楚"算不了"，才能区分"不贴面"和"没算出来"。
            entry.FaceStats = new ContactAreaResult();
            entry.Faces = SolidContact.PlanarFaces(entry.Solid, entry.FaceStats);
            result.BrepsParsed++;
            result.SkippedFaces += entry.FaceStats.Skipped;
            return entry.Faces;
        }

        internal static string Describe(ContactBatchResult r)
        {
            // Zero solids return a fixed short message. Otherwise a headline of pair counts, the
            // tested-to-naive ratio and cost counters is followed by sections that appear only
            // when their counters are non-zero, all joined with a full-width semicolon.
            if (r.Solids == 0) return "没有可用实体";

            var parts = new List<string>
            {
                $"{r.Solids} 实体：贴面 {r.Touching} 对、穿体 {r.Interpenetrating} 对",
                $"精判 {r.TestedPairs}/{r.NaivePairs} 对（{r.CandidateRatio:P1}）",
                $"算术 {r.FastPathPairs} 对 / BREP {r.BrepsParsed} 次 / 内核 {r.KernelCalls} 次"
            };
            if (r.VerifiedPairs > 0)
            {
                parts.Add($"SAT 复核 {r.VerifiedPairs} 对（推翻 {r.Refuted} 个假穿体）");
            }

            if (r.AreaUndetermined > 0)
            {
                parts.Add($"**{r.AreaUndetermined} 对贴上但面积未定**（曲面/带洞，不能当 0 接触）");
            }

            if (r.Suppressed > 0) parts.Add($"按阈值滤掉 {r.Suppressed} 对");
            if (r.SkippedSolids > 0) parts.Add($"{r.SkippedSolids} 个实体包围盒取不到");
            if (r.BoxesDeclared > 0)
            {
                // Declared-box status has three cases: rejected after mismatches, all samples
                // passed, or no samples taken, which happens under the Trust policy.
                string hintState = r.BoxHintsRejected
                    ? $"！抽样 {r.BoxVerifySamples} 个对不上 {r.BoxVerifyMismatches} 个 → 已全量回退实测"
                    : r.BoxVerifySamples > 0 ? $"抽样核对 {r.BoxVerifySamples} 个全过" : "未核对（Trust）";
                parts.Add($"声明盒 {r.BoxesDeclared} 个（实测包围盒仅 {r.BoxExtentsRead} 次；{hintState}）");
            }

            if (r.Interpenetrating > 0) parts.Add("穿体的接触面积未定（要口径）");

            return string.Join("；", parts);
        }
    }
}
