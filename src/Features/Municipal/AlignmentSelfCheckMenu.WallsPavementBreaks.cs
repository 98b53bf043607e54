/*
 * Self-checks for the road earthwork engine, run as static methods on a partial class. Each check
 * builds a small case from the shared template, the straight alignment and the level profile, and
 * compares results against hand-computed numbers. It samples cross sections with
 * RoadSectionSampler or runs whole volumes with RoadEarthwork.Run. Each result goes to Ok as a
 * name, a condition and a detail string. Exact comparisons use BitEqual where an extra must change
 * nothing, and Near with a tolerance where a value is derived.
 */
using System.Globalization;
using CadQuantityTakeoffToolbox.Features.Linear;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

internal static partial class AlignmentSelfCheckMenu
{
    /// <summary>
    /// With ground at 105 over a 100 design level, the edge is in 5 m of cut. A left wall of top
    /// width 1.5 should then stop the slope at 5 + 1 + 1.5 = 7.5 m. That leaves a 7.5 × 5 = 37.5 m²
    /// rectangle instead of a sloped cut.
    /// </summary>
    private static void CheckRetainingWalls()
    {
        // 第 4 期：挡墙
        var template = ExtrasTemplate();
        // Height 0 asks the sampler to take the wall height from the edge cut or fill depth
        // instead of a typed value.
        var wallLeft = new RetainingWallRecord
        {
            FromStation = 0, ToStation = 200, Side = WallSide.Left, TopWidth = 1.5, Height = 0,
        };
        // The same extras object is reused for the in-zone and out-of-zone samples, so only the
        // station differs.
        var extras = new RoadExtras { RetainingWalls = new List<RetainingWallRecord> { wallLeft } };

        // This baseline has no extras and is needed by the right-side check below.
        var baselineL = RoadSectionSampler.Sample(template, 100, 100, _ => 105);
        // Normal(0) is passed explicitly because the extras parameter follows the cross-section
        // state in Sample.
        var withWallL = RoadSectionSampler.Sample(template, 100, 100, _ => 105, CrossSectionState.Normal(0), extras);
        Ok("rw.zone.inside",
            withWallL.Left.HasWall && Near(withWallL.Left.Width, 7.5, 1e-12) && Near(withWallL.Left.WallWidth, 1.5, 1e-12)
            && Near(withWallL.Left.Area, 37.5, 0.3) && !withWallL.Left.Truncated,
            $"挡墙侧宽 {withWallL.Left.Width:0.###} m（期望 7.5）、面积 {withWallL.Left.Area:0.###} m²（期望 37.5）");

        // 挡墙区间外（桩号 300）空操作：面积同无挡墙基线
        var baselineOutside = RoadSectionSampler.Sample(template, 300, 100, _ => 105);
        // Station 300 lies past ToStation 200, so the result must match the baseline bit for bit,
        // including point count.
        var withWallOutside = RoadSectionSampler.Sample(template, 300, 100, _ => 105, CrossSectionState.Normal(0), extras);
        Ok("rw.zone.outside",
            BitEqual(withWallOutside.FillArea, baselineOutside.FillArea)
            && BitEqual(withWallOutside.CutArea, baselineOutside.CutArea)
            && BitEqual(withWallOutside.Left.Width, baselineOutside.Left.Width)
            && withWallOutside.Points.Count == baselineOutside.Points.Count && !withWallOutside.Left.HasWall,
            $"区间外：挖 {withWallOutside.CutArea:0.############} vs 基线 {baselineOutside.CutArea:0.############}");

        // 左侧挡墙不动右半幅
        Ok("rw.side.left.only",
            BitEqual(withWallL.Right.Width, baselineL.Right.Width) && BitEqual(withWallL.Right.Area, baselineL.Right.Area)
            && !withWallL.Right.HasWall,
            $"右侧宽 {withWallL.Right.Width:0.###}（无墙 {baselineL.Right.Width:0.###}）、" +
            $"面积 {withWallL.Right.Area:0.############} vs {baselineL.Right.Area:0.############}");

        // 墙高：手填值优先，0 = 按边缘填挖高度自动判
        var wallTall = new RetainingWallRecord
        {
            FromStation = 0, ToStation = 200, Side = WallSide.Left, TopWidth = 1.5, Height = 8,
        };
        // A typed height of 8 must be reported as the wall height but leave the area identical to
        // the auto case.
        var tall = RoadSectionSampler.Sample(template, 100, 100, _ => 105, CrossSectionState.Normal(0),
            new RoadExtras { RetainingWalls = new List<RetainingWallRecord> { wallTall } });
        Ok("rw.height.auto",
            Near(withWallL.Left.WallHeight, 5, 1e-12) && Near(tall.Left.WallHeight, 8, 1e-12) && BitEqual(tall.Left.Area, withWallL.Left.Area),
            $"自动墙高 {withWallL.Left.WallHeight:0.###}（期望 5 = 边缘填挖高度）、" +
            $"手填 8 → {tall.Left.WallHeight:0.###}；墙高不改面积（{tall.Left.Area:0.###} m² 同自动）");

        // ── 填方侧（路堤）：双侧挡墙收回坡脚 → 填方变少 ──────────
        var baselineFill = RoadSectionSampler.Sample(template, 100, 100, _ => 95);
        // Ground at 95 puts the edge in 5 m of fill; Side.Both walls replace both 1:1.5 fill
        // slopes.
        var withWallFill = RoadSectionSampler.Sample(template, 100, 100, _ => 95,
            CrossSectionState.Normal(0),
            new RoadExtras { RetainingWalls = new List<RetainingWallRecord>
                { new() { FromStation = 0, ToStation = 200, Side = WallSide.Both, TopWidth = 1.5 } } });
        // The expected 75 is 12 × 5 for the full 2 × (5 + 1) formation plus two 1.5 m wall strips
        // × 5. Without walls, 97.5 is expected, since the two slope triangles add 1.5 × 25.
        Ok("rw.fill.less",
            Near(withWallFill.FillArea, 75.0, 0.5) && withWallFill.FillArea < baselineFill.FillArea,
            $"填方 有墙 {withWallFill.FillArea:0.###} m²（期望 75 = 12×5 + 2×1.5×5）" +
            $" < 无墙 {baselineFill.FillArea:0.###} m²");

        // 双侧 + 单侧 + 区间裁切
        var bothSides = new RetainingWallRecord { FromStation = 100, ToStation = 200, Side = WallSide.Both, TopWidth = 1.0 };
        // A Both wall over 100 m counts 200 m of length, once per side. Coverage clips leftOnly to
        // 0–150, leaving 100–150 = 50 m. In Covers, −1 is the left side and 1 the right; both ends
        // 100 and 200 count as inside.
        var leftOnly = new RetainingWallRecord { FromStation = 100, ToStation = 200, Side = WallSide.Left, TopWidth = 1.0 };
        Ok("rw.length.exact",
            Near(RetainingWalls.TotalLength([bothSides]), 200, 1e-12) && Near(RetainingWalls.TotalLength([leftOnly]), 100, 1e-12)
            && Near(RetainingWalls.Coverage([leftOnly], 0, 150), 50, 1e-12)
            && bothSides.Covers(100, -1) && bothSides.Covers(200, 1) && leftOnly.Covers(150, -1) && !leftOnly.Covers(150, 1)
            && !leftOnly.Covers(250, -1),
            $"双侧 {RetainingWalls.TotalLength([bothSides]):0.###} m、" +
            $"单侧 {RetainingWalls.TotalLength([leftOnly]):0.###} m、" +
            $"区间裁切 {RetainingWalls.Coverage([leftOnly], 0, 150):0.###} m");

        // 墙起终点强制加桩：桩距 20 m 与 5 m 的墙长都应 40
        var alignment = StraightAlignment();
        var profile = SimpleProfile();
        // Without a valid alignment or profile the remaining checks have no input, so the check
        // fails and returns early.
        if (alignment == null || profile == null) { Fail("rw.station.forced", "构造直线失败"); return; }
        var shortWall = new RetainingWallRecord { FromStation = 90, ToStation = 130, Side = WallSide.Left, TopWidth = 1.5 };
        // At a 20 m spacing, 90 and 130 are not regular stations, so they only appear if the wall
        // ends are inserted.
        var forced = RoadEarthwork.Run(template, alignment, profile, (_, _) => 105, 20,
            sectionExtras: new RoadExtras { RetainingWalls = new List<RetainingWallRecord> { shortWall } });
        bool hit90 = forced.Rows.Exists(r => Near(r.Station, 90, 1e-6));         // 起点强制
        bool hit130 = forced.Rows.Exists(r => Near(r.Station, 130, 1e-6));        // 终点强制
        // At a 5 m spacing the wall length must still be exactly 130 − 90 = 40, so length cannot
        // depend on sampling density.
        var dense = RoadEarthwork.Run(template, alignment, profile, (_, _) => 105, 5,
            sectionExtras: new RoadExtras { RetainingWalls = new List<RetainingWallRecord> { shortWall } });
        Ok("rw.station.forced",
            hit90 && hit130 && Near(forced.TotalWallLength, 40, 1e-9) && Near(dense.TotalWallLength, 40, 1e-9),
            $"桩距 20 m：墙长 {forced.TotalWallLength:0.###} m、桩距 5 m：{dense.TotalWallLength:0.###} m（都应 40）" +
            $"、起终点断面 {(hit90 ? "有" : "缺")}/{(hit130 ? "有" : "缺")}");
    }

    /// <summary>
    /// Pavement layers lower the formation by their total depth. Fill is then measured from 4.3 m
    /// instead of 5 m, while the reported center level stays at the pavement top.
    /// </summary>
    private static void CheckPavement()
    {
        // 第 5 期：路面结构层
        var template = ExtrasTemplate();                       // 半幅 5 + 路肩 1@0%、无路拱、填 1:1.5 / 挖 1:1
        // The three layers add to 0.30 + 0.25 + 0.15 = 0.70.
        var pavement = new PavementStructure
        {
            SurfaceThickness = 0.30, BaseThickness = 0.25, SubbaseThickness = 0.15,   // 总厚 0.70
        };
        // Cloning keeps template free of pavement so it can serve as the no-layer baseline
        // throughout.
        var withPavement = template.Clone();
        withPavement.PavementLayers = pavement;

        // ── ① 路面取样点（非边坡点）的设计高程整体下移结构层总厚 ─────────────────
        var baseline = RoadSectionSampler.Sample(template, 0, 100, _ => 95);
        var withLayers = RoadSectionSampler.Sample(withPavement, 0, 100, _ => 95);
        // Only non-slope points are compared. Slope points move when the formation drops, so their
        // offsets would not line up.
        var slopeBaseline = baseline.Points.FindAll(p => !p.OnSlope);
        var slopePaved = withLayers.Points.FindAll(p => !p.OnSlope);
        const double pavingDepth = 0.7;
        double maxError = 0;
        // Points are paired by index, so both lists must have the same count; more than 10 ensures
        // the loop really tests something.
        bool ptsOk = slopeBaseline.Count == slopePaved.Count && slopeBaseline.Count > 10;
        for (int i = 0; ptsOk && i < slopeBaseline.Count; i++)
        {
            // A changed offset means points no longer pair up, so the comparison stops rather than
            // measuring unrelated points.
            if (Math.Abs(slopeBaseline[i].Offset - slopePaved[i].Offset) > 1e-9) { ptsOk = false; break; }
            maxError = Math.Max(maxError, Math.Abs((slopeBaseline[i].Design - pavingDepth) - slopePaved[i].Design));
        }
        Ok("pv.thickness.deduct",
            Near(pavement.TotalThickness, pavingDepth, 1e-12) && ptsOk && maxError < 1e-12
            && Near(withLayers.PavementThickness, pavingDepth, 1e-12),
            $"总厚 {pavement.TotalThickness:0.###} m，{slopeBaseline.Count} 个路面取样点的设计高程" +
            $"均下移 0.7（最大偏差 {maxError.ToString("0.########E+0", CultureInfo.InvariantCulture)}）");

        // ── ② 路面面积：有结构层时填方面积变小 ────────────
        Ok("pv.area.reduce",
            Near(withLayers.FillArea, 79.3, 1) && withLayers.FillArea < baseline.FillArea
            && Near(withLayers.CenterElevation, 100, 1e-12),       // 仍报路面顶中心标高
            $"有结构层 {withLayers.FillArea:0.###} m²（手算 79.3）< 无 {baseline.FillArea:0.###} m²；" +
            $"中心高程仍报路面顶 {withLayers.CenterElevation:0.###}");

        // ── ③ 路面结构层体积单列 ─────────────────────────────
        var alignment = StraightAlignment();
        var profile = SimpleProfile();
        if (alignment == null || profile == null)
        {
            Fail("pv.volume.report", "构造直线失败");
            return;
        }
        // Ground at 95 gives 5 m of fill; this run without extras is the reference for the ratio
        // and zero-thickness checks.
        var withoutExtras = RoadEarthwork.Run(template, alignment, profile, (_, _) => 95, 20);
        var withPave = RoadEarthwork.Run(withPavement, alignment, profile, (_, _) => 95, 20);
        // 1400 is the pavement width of 10 m × 0.7 m depth × 200 m.
        Ok("pv.volume.report",
            Near(withPave.PavementVolume, 1400, 1e-6) && withoutExtras.PavementVolume == 0,
            $"结构层体积 {withPave.PavementVolume:0.###} m³（期望 1400 = 10 m 宽 × 0.7 m × 200 m）");

        // ── ④ 填方场景对比：16 m 填方下有结构层的填方约为无结构层的 0.93 ──
        var paved = RoadEarthwork.Run(withPavement.Clone(), alignment, profile, (_, _) => 84, 20);
        // With ground at 84 the fill is 16 m. Plain fill is 12 × 16 + 1.5 × 16² = 576, and paved
        // fill is 12 × 15.3 + 1.5 × 15.3² ≈ 534.7, a ratio of about 0.928.
        var plain = RoadEarthwork.Run(template, alignment, profile, (_, _) => 84, 20);
        // If the plain fill is effectively zero the ratio becomes 0, which falls outside the
        // 0.90–0.96 band and fails.
        double cut = plain.TotalFill <= 1e-9 ? 0 : paved.TotalFill / plain.TotalFill;
        Ok("pv.volume.ratio",
            cut is > 0.90 and < 0.96 && withPave.TotalFill < withoutExtras.TotalFill,
            $"16 m 填方：有结构层 {paved.TotalFill:0.##} m³ / 无 {plain.TotalFill:0.##} m³ " +
            $"= {cut:0.####}（接近 0.93）；5 m 填方比值 {withPave.TotalFill / withoutExtras.TotalFill:0.####}");

        // ── ⑤ 厚度 0 = 旧行为（兼容）─
        var zeroPave = template.Clone();
        // A default PavementStructure is expected to have zero thickness, giving totals
        // bit-identical to no pavement. Total fill should be 97.5 m² × 200 m = 19500.
        zeroPave.PavementLayers = new PavementStructure();
        var zero = RoadEarthwork.Run(zeroPave, alignment, profile, (_, _) => 95, 20);
        Ok("pv.zero.compat",
            BitEqual(zero.TotalFill, withoutExtras.TotalFill) && BitEqual(zero.TotalCut, withoutExtras.TotalCut)
            && zero.PavementVolume == 0 && Near(zero.TotalFill, 19500, 1),
            $"0 厚：填 {zero.TotalFill:0.############} vs 基线 {withoutExtras.TotalFill:0.############}、" +
            $"结构层体积 {zero.PavementVolume:0.###}");

        // Run 不改写调用方传入的模板
        var callerTemplate = template.Clone();
        // Pavement is passed through extras here, so the check confirms Run does not copy it back
        // into the caller's template.
        RoadEarthwork.Run(callerTemplate, alignment, profile, (_, _) => 95, 20,
            sectionExtras: new RoadExtras { Pavement = pavement });
        Ok("pv.template.not.mutated", Near(callerTemplate.PavementThickness, 0.0, 1e-12),
            $"调用后调用方模板的结构层厚仍为 {callerTemplate.PavementThickness:0.###}（不应被 Run 改写）");
    }

    // ────────────────────────── 辅助 ──

    private static RoadSectionTemplate ExtrasTemplate()
        => new()
        {
            HalfWidth = 5.0, CrownSlope = 0, ShoulderWidth = 1.0, ShoulderSlope = 0,
            FillSlope = 1.5, CutSlope = 1.0,
        };

    /// <summary>
    /// The horizontal alignment is a straight line up the y axis through PIs at 100, 200 and 300,
    /// each with zero radius.
    /// </summary>
    private static HorizontalAlignment? StraightAlignment() => HorizontalAlignment.FromPi(0, new Pt2(0, 0), 0,
        [new AlignmentPi(new Pt2(0, 100), 0, 0), new AlignmentPi(new Pt2(0, 200), 0, 0),
         new AlignmentPi(new Pt2(0, 300), 0, 0)], 0, out _);

    /// <summary>
    /// The profile starts at station 0 and elevation 100 and has one PI at 300 with the same
    /// elevation, keeping the design level at 100.
    /// </summary>
    private static VerticalAlignment? SimpleProfile() => VerticalAlignment.FromPi(0, 100,
        [new VerticalPi(300, 100, 0)], 0, out _);

    /// <summary>
    /// The comparison is exact, so any rounding drift introduced by a no-op extra fails the check;
    /// NaN is treated as equal to NaN.
    /// </summary>
    private static bool BitEqual(double left, double right) => left.Equals(right) || (double.IsNaN(left) && double.IsNaN(right));

    /// <summary>
    /// A break maps a continuous station to a display station. Values at or before OldStation keep
    /// their value, and values after it shift by NewStation − OldStation.
    /// </summary>
    private static void CheckStationBreaks()
    {
        // 第 6 期：桩号断链
        // 长链：断前 0+980.5、断后 K1+000，桩号多出 19.5
        var longChain = StationConverter.Create(0, [new StationBreakRecord { NewStation = 1000, OldStation = 980.5 }]);
        // The sign format shows the delta as +19.5 or −50 in the detail text.
        Ok("br.long.kind", longChain.Count == 1 && Near(longChain.TotalDelta, 19.5, 1e-9), longChain.TotalDelta.ToString("+0.###;-0.###;0", CultureInfo.InvariantCulture));
        Ok("br.long.before", Near(longChain.ToDisplay(980.5), 980.5, 1e-9), AlignmentMath.FormatStation(longChain.ToDisplay(980.5)));
        // 1 mm past 980.5 jumps by 19.5 to 1000.001.
        Ok("br.long.after(+1mm)", Near(longChain.ToDisplay(980.501), 1000.001, 1e-6), AlignmentMath.FormatStation(longChain.ToDisplay(980.501)));
        // Display 1000 maps back to the continuous break point 980.5.
        Ok("br.long.back(K1+000)", Near(longChain.ToContinuous(1000), 980.5, 1e-9), longChain.ToContinuous(1000).ToString("0.####", CultureInfo.InvariantCulture));
        Ok("br.long.roundtrip", Near(longChain.ToContinuous(longChain.ToDisplay(1500)), 1500, 1e-9), null);

        // 短链：断前 K2+050、断后 K2+000，桩号少 50
        var shortChain = StationConverter.Create(0, [new StationBreakRecord { NewStation = 2000, OldStation = 2050 }]);
        Ok("br.short.kind", Near(shortChain.TotalDelta, -50, 1e-9), shortChain.TotalDelta.ToString("+0.###;-0.###;0", CultureInfo.InvariantCulture));
        Ok("br.short.before", Near(shortChain.ToDisplay(2049.999), 2049.999, 1e-6), null);
        // The break point itself still shows the old numbering; only stations after it drop by 50.
        Ok("br.short.at.break", Near(shortChain.ToDisplay(2050), 2050, 1e-6), AlignmentMath.FormatStation(shortChain.ToDisplay(2050)));
        Ok("br.short.after(+1mm)", Near(shortChain.ToDisplay(2050.001), 2000.001, 1e-6), AlignmentMath.FormatStation(shortChain.ToDisplay(2050.001)));
        // After this short chain, display stations 2000–2050 repeat, and 2025 is expected to be
        // flagged as falling in that range.
        Ok("br.short.gap.detected", shortChain.IsInGap(2025), null);   // 2025 ∈ (2000, 2050)

        // 起点桩号 5000 + 两处断链累计
        var offset = StationConverter.Create(5000, [new StationBreakRecord { NewStation = 6000, OldStation = 5980.5 }]);
        // With start 5000, continuous 980.5 shows as 5980.5 and 1000 shows as 5000 + 1000 + 19.5 =
        // 6019.5. The break is therefore written in display terms.
        Ok("br.start5000", Near(offset.ToDisplay(980.5), 5980.5, 1e-9) && Near(offset.ToDisplay(1000), 6019.5, 1e-9), AlignmentMath.FormatStation(offset.ToDisplay(1000)));
        var two = StationConverter.Create(0, [
            new StationBreakRecord { NewStation = 1000, OldStation = 980.5 },      // +19.5
            new StationBreakRecord { NewStation = 2000, OldStation = 2050 },       // −50
        ]);
        // Deltas add up: +19.5 − 50 = −30.5.
        Ok("br.total.formula", Near(two.TotalDelta, -30.5, 1e-9), two.TotalDelta.ToString("+0.###;-0.###;0", CultureInfo.InvariantCulture));

        // 无断链：恒等换算
        Ok("br.no.break.identity", Near(StationConverter.Identity.ToDisplay(123.456), 123.456, 1e-12), null);
    }
}
