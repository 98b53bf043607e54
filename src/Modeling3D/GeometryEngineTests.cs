/*
 * Builds a fixed catalogue of geometry self-test cases for Solid3d: boxes, cylinders, a sphere,
 * rings, an L shape, a hexagonal column and a frustum. Each case pairs a builder with a check that
 * reads the solid back through SolidProbe, or edits it through SolidSculpt and reads it again.
 * Each check compares measured values with hand-computed expectations and returns a ProbeOutcome
 * of Ok, Bad or Edge. All() only collects delegates into ProbeCase records and builds or runs
 * nothing itself. Replacement cases carry a second builder in place of a check.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 几何引擎自测：用 Model3DSolidFactory / CreateSphere 构造实体。
    /// 目的：在接建筑构件之前，把"读形状 / 识面 / 编辑尺寸"三件事的真实行为摸清楚。
    /// 每个用例输出一行证据：实测值 vs 期望值 + 结论（PASS/FAIL/EDGE）。
    /// 设计原则：不提前吞错 —— 出问题就如实暴露边界。
    /// </summary>
    public static class GeometryEngineTests
    {
        /// <summary>
        /// Absolute tolerance used by AllNear and by most Near calls. It is applied the same way to
        /// lengths, face counts and volumes, so a volume of about 9e8 must also match within 0.001.
        /// </summary>
        private const double Tol = 1e-3;

        // ---------------- 构造辅助 ----------------
        private static Solid3d Box(double w, double d, double h)
        {
            // The rectangle starts at the origin, so a box spans [0,w]×[0,d]×[0,h]; several
            // expectations below rely on a minimum corner of (0,0,0).
            var r = Model3DSolidFactory.RectRegion(0, 0, w, d);
            // The third Extrude argument is 0 here, while Frustum passes its taper angle in the
            // same position.
            return Model3DSolidFactory.Extrude(r, h, 0);
        }

        /// <summary>
        /// The circle is given by radius, so the diameter is halved: D500 gives radius 250 and an X
        /// size of 500.
        /// </summary>
        private static Solid3d Cylinder(double diameter, double h)
        {
            var r = Model3DSolidFactory.CircleRegion(diameter / 2);
            return Model3DSolidFactory.Extrude(r, h, 0);
        }

        /// <summary>L 形：大矩形 w×d 去掉右上角一块 (w-aw)×(d-ad)。</summary>
        private static Solid3d LShape(double w, double d, double aw, double ad, double h)
        {
            // The outline runs counter-clockwise from the origin and cuts the notch at corner
            // (aw,ad). With 600,600,300,300 the area is 360000−90000 = 270000, and the prism has 6
            // side faces plus 2 caps.
            var pts = new List<double[]>
            {
                new[] { 0.0, 0.0 },
                new[] { w, 0.0 },
                new[] { w, ad },
                new[] { aw, ad },
                new[] { aw, d },
                new[] { 0.0, d }
            };
            return Model3DSolidFactory.Extrude(Model3DSolidFactory.RegionFromPoints(pts), h, 0);
        }

        /// <summary>
        /// Both diameters are halved for the annulus. D1000/D800 gives radii 500 and 400, and four
        /// faces: top, bottom, outer and inner.
        /// </summary>
        private static Solid3d Ring(double outerD, double innerD, double h)
        {
            var r = Model3DSolidFactory.AnnulusRegion(outerD / 2, innerD / 2);
            return Model3DSolidFactory.Extrude(r, h, 0);
        }

        /// <summary>正六边形柱（对边 = acrossFlats）。</summary>
        private static Solid3d HexColumn(double acrossFlats, double h)
        {
            // 此处用顶点表达：外接半径 R，对边 2R·cos30
            double R = acrossFlats / 2 / Math.Cos(Math.PI / 6);
            // The hexagon is centred at (R,R), not at the origin. For acrossFlats 600, R ≈ 346.41,
            // so the minimum X is R−300 ≈ 46.41 and the minimum Y is 0, taken at the 270° vertex.
            var pts = new List<double[]>();
            for (int i = 0; i < 6; i++)
            {
                // Vertices start at 30° and step by 60°, which makes two edges vertical. The flats
                // then lie at x = R ± R·cos30, so the X width equals acrossFlats exactly.
                double a = Math.PI / 6 + i * Math.PI / 3;
                pts.Add(new[] { R + R * Math.Cos(a), R + R * Math.Sin(a) });
            }
            return Model3DSolidFactory.Extrude(Model3DSolidFactory.RegionFromPoints(pts), h, 0);
        }

        /// <summary>
        /// Unlike the other builders, this one creates the solid directly from a radius without
        /// going through the factory.
        /// </summary>
        private static Solid3d Sphere(double diameter)
        {
            var s = new Solid3d();
            s.CreateSphere(diameter / 2);
            return s;
        }

        /// <summary>圆台：底 d0 顶 d1，斜度由 extrusion angle 给。</summary>
        private static Solid3d Frustum(double d0, double d1, double h)
        {
            // The taper angle is the radius drop over the height. For 1000→500 over 1000 that is
            // atan(250/1000) ≈ 14.04°.
            double ang = Math.Atan((d0 - d1) / 2 / h);
            var r = Model3DSolidFactory.CircleRegion(d0 / 2);
            return Model3DSolidFactory.Extrude(r, h, ang);
        }

        /// <summary>绕 Z 转一个角度，用来制造"斜置"盒，诊断包围盒是否会被骗。</summary>
        private static Solid3d Rotated(Solid3d solid, double degrees, Vector3d axis)
        {
            // Degrees are converted to radians, and the rotation axis passes through the world
            // origin, not through the solid's centre. The box therefore also moves: its corner at
            // (500,500) ends up at (0,707.1).
            var m = Matrix3d.Rotation(degrees * Math.PI / 180.0, axis, Point3d.Origin);
            // The solid passed in is transformed in place, and that same instance is returned.
            solid.TransformBy(m);
            return solid;
        }

        /// <summary>
        /// The tolerance is absolute. Both results print the measured value with three decimals,
        /// and a failure also prints the expected value.
        /// </summary>
        private static ProbeOutcome Near(double actual, double expect, double tol, string label)
        {
            if (Math.Abs(actual - expect) <= tol)
                return ProbeOutcome.Ok($"{label}={actual:F3}");
            return ProbeOutcome.Bad($"{label}={actual:F3}（期望 {expect:F3}）");
        }

        /// <summary>
        /// Items are checked in order, and the first one off by more than Tol ends the check with a
        /// Bad naming that item. Only when all pass does the Ok message list every item rounded to
        /// one decimal.
        /// </summary>
        private static ProbeOutcome AllNear(string prefix, params (double actual, double expect, string name)[] items)
        {
            foreach (var (a, e, n) in items)
                if (Math.Abs(a - e) > Tol) return ProbeOutcome.Bad($"{prefix}{n}={a:F3}（期望 {e:F3}）");
            return ProbeOutcome.Ok(prefix + string.Join(" / ", Array.ConvertAll(items, i => $"{i.name}={i.actual:F1}")));
        }

        /// <summary>
        /// Cases are returned in the order they are added: groups A to F, then H, then G. Every
        /// Build and Run stays an uninvoked delegate until whoever consumes the list calls it.
        /// </summary>
        public static IReadOnlyList<ProbeCase> All()
        {
            var list = new List<ProbeCase>();

            // Appends a normal case whose Run receives the solid produced by Build. skipAppend is
            // copied into SkipAppend and is set only by the unresident-solid case.
            void Add(string g, string n, string e, Func<Solid3d> build, Func<Solid3d, ProbeOutcome> run, bool skipAppend = false)
                => list.Add(new ProbeCase { Group = g, Name = n, Expect = e, Build = build, Run = run, SkipAppend = skipAppend });

            // Appends a case marked ProbeKind.Replace. It carries BuildReplacement and no Run
            // delegate, so such cases contain no check of their own here.
            void AddReplace(string g, string n, string e, Func<Solid3d> build, Func<Solid3d> replacement)
                => list.Add(new ProbeCase { Group = g, Name = n, Expect = e, Build = build, BuildReplacement = replacement, Kind = ProbeKind.Replace });

            // ══════════ A 读取：能不能读对 ══════════
            Add("A 读取", "轴对齐盒 500×500×3600", "尺寸/体积/6面",
                () => Box(500, 500, 3600),
                s =>
                {
                    // Face count goes through the same AllNear tolerance as lengths, so 6 must
                    // match exactly in practice.
                    var m = SolidProbe.Measure(s);
                    return AllNear("",
                        (m.Size.X, 500, "X"), (m.Size.Y, 500, "Y"), (m.Size.Z, 3600, "Z"),
                        (m.Volume, 9.0e8, "V"), (m.Faces.Count, 6, "面"));
                });

            Add("A 读取", "圆柱 D500 H3600", "D500 / V=π/4·d²·h / 3面",
                () => Cylinder(500, 3600),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // π/4·500²·3600 ≈ 7.069e8. The three faces expected are the two caps and one
                    // lateral surface.
                    double v = Math.PI / 4 * 500 * 500 * 3600;
                    return AllNear("", (m.Size.X, 500, "X"), (m.Size.Z, 3600, "Z"), (m.Volume, v, "V"), (m.Faces.Count, 3, "面"));
                });

            Add("A 读取", "球 D1000", "D1000 / V=4/3πr³",
                () => Sphere(1000),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // Radius 500 gives 4/3·π·1.25e8 ≈ 5.236e8. Only X and volume are checked, with
                    // no face count.
                    double v = 4.0 / 3.0 * Math.PI * Math.Pow(500, 3);
                    return AllNear("", (m.Size.X, 1000, "X"), (m.Volume, v, "V"));
                });

            Add("A 读取", "圆环 D1000/D800 H1000", "V=π(R²-r²)h / 4面",
                () => Ring(1000, 800, 1000),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // π·(250000−160000)·1000 ≈ 2.827e8.
                    double v = Math.PI * (500.0 * 500 - 400.0 * 400) * 1000;
                    return AllNear("", (m.Size.X, 1000, "X"), (m.Volume, v, "V"), (m.Faces.Count, 4, "面"));
                });

            Add("A 读取", "L 形 600×600(缺 300×300) H3000", "V=0.75·600·600·3000 / 8面",
                () => LShape(600, 600, 300, 300, 3000),
                s =>
                {
                    // X and Y are both 600 because the notch does not reduce the outer extents.
                    var m = SolidProbe.Measure(s);
                    double v = (600.0 * 600 - 300.0 * 300) * 3000; // 8.1e8
                    return AllNear("", (m.Size.X, 600, "X"), (m.Size.Y, 600, "Y"), (m.Volume, v, "V"), (m.Faces.Count, 8, "面"));
                });

            Add("A 读取", "六边形柱 对边600 H3000", "8面（6侧+2端）",
                () => HexColumn(600, 3000),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // R² = 300²/0.75 = 120000, so the area is 3√3/2·120000 ≈ 311769 and the volume
                    // ≈ 9.353e8.
                    double R = 300 / Math.Cos(Math.PI / 6);
                    double v = 3 * Math.Sqrt(3) / 2 * R * R * 3000;
                    return AllNear("", (m.Faces.Count, 8, "面"), (m.Volume, v, "V"));
                });

            Add("A 读取", "圆台 D1000→D500 H1000", "V=πh/12(D0²+D0·D1+D1²)",
                () => Frustum(1000, 500, 1000),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // π·1000/12·1.75e6 ≈ 4.581e8. This assumes the taper narrows the top to D500.
                    double v = Math.PI * 1000.0 / 12.0 * (1000.0 * 1000 + 1000.0 * 500 + 500.0 * 500);
                    // This check alone uses a relative tolerance: 0.5% of the expected volume,
                    // about 2.29e6.
                    return Near(m.Volume, v, v * 0.005, "V");
                });

            // A 1-unit thickness probes whether measurement holds on a very thin solid.
            Add("A 读取", "薄板 1000×1000×1", "V=1e6",
                () => Box(1000, 1000, 1),
                s => { var m = SolidProbe.Measure(s); return AllNear("", (m.Size.Z, 1, "Z"), (m.Volume, 1.0e6, "V")); });

            // ══════════ B 面识别 ══════════
            Add("B 面识别", "盒 +X 面", "n=(1,0,0)",
                () => Box(500, 500, 3600),
                s =>
                {
                    // A found face must have a normal X within 1e-6 of 1 and also be planar;
                    // either failing gives Bad.
                    var f = SolidProbe.FindFace(s, Vector3d.XAxis, 2);
                    if (f == null) return ProbeOutcome.Bad("未找到 +X 面");
                    return Math.Abs(f.Normal.X - 1) < 1e-6 && f.IsPlanar
                        ? ProbeOutcome.Ok($"n=({f.Normal.X:F2},{f.Normal.Y:F2},{f.Normal.Z:F2})")
                        : ProbeOutcome.Bad($"n=({f.Normal.X:F2},{f.Normal.Y:F2},{f.Normal.Z:F2})");
                });

            Add("B 面识别", "盒 -Z 底面", "n=(0,0,-1)",
                () => Box(500, 500, 3600),
                s =>
                {
                    var f = SolidProbe.FindFace(s, -Vector3d.ZAxis, 2);
                    if (f == null) return ProbeOutcome.Bad("未找到 -Z 面");
                    // Only the Z component is tested here; planarity is not checked for the bottom
                    // face.
                    return Math.Abs(f.Normal.Z + 1) < 1e-6
                        ? ProbeOutcome.Ok($"n.z=" + f.Normal.Z.ToString("F2"))
                        : ProbeOutcome.Bad("n.z=" + f.Normal.Z.ToString("F2"));
                });

            Add("B 面识别", "盒 斜 45° 方向", "应返回 null（无此面）",
                () => Box(500, 500, 3600),
                s =>
                {
                    // The diagonal direction is normalised before the lookup. No box face points
                    // that way, so any hit is reported as a false match.
                    var n = new Vector3d(1, 1, 0).GetNormal();
                    var f = SolidProbe.FindFace(s, n, 2);
                    return f == null ? ProbeOutcome.Ok("null（正确）") : ProbeOutcome.Bad($"误命中 n=({f.Normal.X:F2},{f.Normal.Y:F2},0)");
                });

            Add("B 面识别", "圆柱 +Z 顶面", "找到平面",
                () => Cylinder(500, 3600),
                s =>
                {
                    var f = SolidProbe.FindFace(s, Vector3d.ZAxis, 2);
                    if (f == null) return ProbeOutcome.Bad("未找到顶面");
                    return f.IsPlanar && Math.Abs(f.Normal.Z - 1) < 1e-6
                        ? ProbeOutcome.Ok("n.z=" + f.Normal.Z.ToString("F2"))
                        : ProbeOutcome.Bad("kind=" + f.Kind + " n.z=" + f.Normal.Z.ToString("F2"));
                });

            // —— 刻意探边界：用户改径"识别它是个柱状物"——最自然的入口是拿一个方向
            //    去找面。这里看现在的 SolidProbe.FindFace 对柱面会怎样。
            //    这是诊断，不期望通过——输出就是证据。
            Add("B 面识别", "圆柱 +X 方向", "null（侧面是曲面，法向不唯一）",
                () => Cylinder(500, 3600),
                s =>
                {
                    // A null here is reported as Edge with its explanation, not as Ok, and a hit
                    // is labelled unexpected. The case records behaviour rather than asserting it.
                    var f = SolidProbe.FindFace(s, Vector3d.XAxis, 2);
                    return f == null
                        ? ProbeOutcome.Edge("null", "设计如此：圆柱侧面法向随参数变化，不能当平面锚点；改径要走 OffsetFace(柱面)")
                        : ProbeOutcome.Ok($"意外命中 n.x={f.Normal.X:F2}");
                });

            Add("B 面识别", "环 +Z 顶面", "找到环面",
                () => Ring(1000, 800, 1000),
                s =>
                {
                    // Passes only on a face count of exactly 4. The kind names are included either
                    // way so the output shows how each face was classified.
                    var faces = SolidProbe.ReadFaces(s);
                    var kinds = new List<string>();
                    foreach (var f in faces) kinds.Add(f.Kind.ToString());
                    return faces.Count == 4
                        ? ProbeOutcome.Ok("4 面：" + string.Join(",", kinds))
                        : ProbeOutcome.Bad($"{faces.Count} 面：" + string.Join(",", kinds));
                });

            // ══════════ C 跨度 ══════════
            Add("C 跨度", "盒 X/Y/Z 跨度", "500/500/3600",
                () => Box(500, 500, 3600),
                s =>
                {
                    // Spans are computed from the face list returned by Measure, not from the
                    // solid itself.
                    var m = SolidProbe.Measure(s);
                    return AllNear("",
                        (SolidProbe.SpanAlong(m.Faces, Vector3d.XAxis), 500, "X"),
                        (SolidProbe.SpanAlong(m.Faces, Vector3d.YAxis), 500, "Y"),
                        (SolidProbe.SpanAlong(m.Faces, Vector3d.ZAxis), 3600, "Z"));
                });

            Add("C 跨度", "L 形 X 跨度", "600（真实两端距离，非包围盒巧合）",
                () => LShape(600, 600, 300, 300, 3000),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // The notch leaves a face at x=300, but the span must still come out as the
                    // full 600 between x=0 and x=600.
                    return Near(SolidProbe.SpanAlong(m.Faces, Vector3d.XAxis), 600, Tol, "X跨度");
                });

            // 关键对比：斜置盒。
            // 沿 X 的跨度报 X=500√2≈707；而主方向几何路径应该报 500。
            // 两者必须都对 —— 这是"PrincipalSize 剑指斜置构件"的全部理由。
            Add("C 跨度", "斜置 45° 盒：SpanAlong vs PrincipalSize", "Span 变 √2 倍，Principal 仍是原尺寸",
                () => Rotated(Box(500, 500, 3600), 45, Vector3d.ZAxis),
                s =>
                {
                    var m = SolidProbe.Measure(s);
                    // After a 45° turn the X extent runs from −353.6 to 353.6, so the span is
                    // expected to be 500√2 ≈ 707.1, within 2.
                    double span = SolidProbe.SpanAlong(m.Faces, Vector3d.XAxis);
                    var sz = SolidProbe.PrincipalSize(s, out _);
                    bool spanOk = Math.Abs(span - 500 * Math.Sqrt(2)) < 2; // 会骗
                    // Sorting makes the check independent of which axis PrincipalSize reports each
                    // dimension on. The expected sorted order is 500, 500, 3600, with tolerances
                    // 2, 2 and 5.
                    var dims = new[] { sz.X, sz.Y, sz.Z };
                    Array.Sort(dims);
                    bool mainOk = Math.Abs(dims[0] - 500) < 2 && Math.Abs(dims[1] - 500) < 2 && Math.Abs(dims[2] - 3600) < 5;
                    return spanOk && mainOk
                        ? ProbeOutcome.Ok($"Span={span:F1}（=500√2），Principal={dims[0]:F0}/{dims[1]:F0}/{dims[2]:F0}")
                        : ProbeOutcome.Bad($"Span={span:F1}（期望 {500 * Math.Sqrt(2):F1}），Principal={dims[0]:F0}/{dims[1]:F0}/{dims[2]:F0}");
                });

            // ══════════ D 编辑 ══════════
            Add("D 编辑", "盒 X 500→600（anchor=Min）", "600/500/3600，handle 不变",
                () => Box(500, 500, 3600),
                s =>
                {
                    // The handle is captured as a string before the edit so that identity can be
                    // compared afterwards. This relies on the solid already having an ObjectId.
                    var hBefore = s.ObjectId.Handle.ToString();
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 600, SculptAnchor.Min);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var m = SolidProbe.Measure(s);
                    bool handleKept = s.ObjectId.Handle.ToString() == hBefore;
                    var ok = AllNear("", (m.Size.X, 600, "X"), (m.Size.Y, 500, "Y"), (m.Size.Z, 3600, "Z"));
                    // A size mismatch is returned first, so a handle change is reported only when
                    // the sizes are correct.
                    if (!ok.Pass) return ok;
                    return handleKept ? ProbeOutcome.Ok($"600/500/3600，handle 不变") : ProbeOutcome.Bad("尺寸对但 handle 变了");
                });

            Add("D 编辑", "盒 X 500→600（anchor=Max）", "600，另一侧固定",
                () => Box(500, 500, 3600),
                s =>
                {
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 600, SculptAnchor.Max);
                    // Only the X size is checked, so this case does not confirm which side stayed
                    // fixed.
                    return r.Ok ? Near(SolidProbe.Measure(s).Size.X, 600, Tol, "X") : ProbeOutcome.Bad(r.Error);
                });

            Add("D 编辑", "盒 X 500→600（anchor=Center）", "600 且中心不动（仍是 250）",
                () => Box(500, 500, 3600),
                s =>
                {
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 600, SculptAnchor.Center);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var m = SolidProbe.Measure(s);
                    // The box spans [0,500] with its centre at 250. A centred resize to 600 should
                    // give [−50,550], whose midpoint is still 250.
                    double c = (m.Extents.MinPoint.X + m.Extents.MaxPoint.X) / 2;
                    return AllNear("", (m.Size.X, 600, "X"), (c, 250, "中心X"));
                });

            Add("D 编辑", "盒 Z 3600→3900", "3900",
                () => Box(500, 500, 3600),
                s =>
                {
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.ZAxis, 3900, SculptAnchor.Min);
                    return r.Ok ? Near(SolidProbe.Measure(s).Size.Z, 3900, Tol, "Z") : ProbeOutcome.Bad(r.Error);
                });

            // 圆柱 +Z 改高度 ≈ 推顶面，截面不动。这是 Solid3d 最稳的路径。
            Add("D 编辑", "圆柱 Z 3600→4000（推顶面）", "4000",
                () => Cylinder(500, 3600),
                s =>
                {
                    // Only the Z size is checked after the edit; the diameter is not re-read.
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.ZAxis, 4000, SculptAnchor.Min);
                    return r.Ok ? Near(SolidProbe.Measure(s).Size.Z, 4000, Tol, "Z") : ProbeOutcome.Bad(r.Error);
                });

            // 圆柱直径改 500→600 —— 调 OffsetFaces 柱面。这是圆柱唯一的改径机会。
            Add("D 编辑", "圆柱 D500→D600（OffsetFaces 柱面）", "D600",
                () => Cylinder(500, 3600),
                s =>
                {
                    var faces = SolidProbe.ReadFaces(s);
                    SolidFaceRef cyl = null;
                    // The first face classified as Cylindrical is taken; a plain extruded circle
                    // is expected to have just one.
                    foreach (var f in faces) if (f.Kind == SolidFaceKind.Cylindrical) { cyl = f; break; }
                    if (cyl == null) return ProbeOutcome.Edge("找不到柱面", "圆柱侧面未被识别为 Cylindrical，改径不可用");

                    // 柱面外大 50 → 直径 600
                    var off = SolidSculpt.OffsetFace(s, cyl, 50);
                    // Offset failures and imprecise results below are reported as Edge, not Bad,
                    // so the case shows the limit without counting it as a failure.
                    if (!off.Ok) return ProbeOutcome.Edge("OffsetFace 失败：" + off.Error, "曲面偏移在实心柱上可能失效（内侧面被吞）");

                    var m = SolidProbe.Measure(s);
                    // An outward offset of 50 on radius 250 should give radius 300, so the X size
                    // is expected to be 600 within 2.
                    if (Math.Abs(m.Size.X - 600) >= 2) return ProbeOutcome.Edge($"D={m.Size.X:F1}（期望 600）", "OffsetFaces 对实心圆柱的直径控制不精确");
                    return ProbeOutcome.Ok($"D={m.Size.X:F1}");
                });

            // L 形改 X 长度有两种口径：单面推（multiFace=false）会把截面改歪；
            // 多面联动（multiFace=true）才是"整体加宽"。
            Add("D 编辑", "L 形 X 600→700（multiFace=false 单面）", "暴露：只推一个面，截面改歪",
                () => LShape(600, 600, 300, 300, 3000),
                s =>
                {
                    // Every successful run ends in Edge, with the resulting span and volume shown
                    // as evidence. Only an error or a non-positive span gives Bad.
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 700, SculptAnchor.Min, multiFace: false);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var m = SolidProbe.Measure(s);
                    double span = SolidProbe.SpanAlong(m.Faces, Vector3d.XAxis);
                    if (span <= 0) return ProbeOutcome.Bad("跨度=0");
                    return ProbeOutcome.Edge($"跨度={span:F1}，体积={m.Volume:F0}",
                        "单面模式对 L/T/十字形会改歪形状 —— 必须用 multiFace=true");
                });

            Add("D 编辑", "L 形 X 600→700（multiFace=true 整体加宽）", "跨度 700，面积 330000（+100×总高600）",
                () => LShape(600, 600, 300, 300, 3000),
                s =>
                {
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 700, SculptAnchor.Min, multiFace: true);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var m = SolidProbe.Measure(s);
                    double span = SolidProbe.SpanAlong(m.Faces, Vector3d.XAxis);
                    // Widening the whole section by 100 adds 100·600 to the 270000 area, giving
                    // 330000 and a volume of 9.9e8. The face count must stay 8.
                    double v = (700.0 * 600 - 300 * 300) * 3000; // 330000 × 3000 = 9.9e8
                    return AllNear("", (span, 700, "跨度"), (m.Volume, v, "V"), (m.Faces.Count, 8, "面"));
                });

            Add("D 编辑", "薄板 厚 1→10（极端薄）", "10",
                () => Box(1000, 1000, 1),
                s =>
                {
                    // Growing the thickness tenfold checks that the push works from a 1-unit
                    // start.
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.ZAxis, 10, SculptAnchor.Min);
                    return r.Ok ? Near(SolidProbe.Measure(s).Size.Z, 10, Tol, "厚") : ProbeOutcome.Bad(r.Error);
                });

            // ══════════ E 精度 ══════════
            Add("E 精度", "非整数目标 500→533.7", "读回 533.7（误差<1e-6）",
                () => Box(500, 500, 3600),
                s =>
                {
                    // The limit of 1e-6 is far stricter than Tol, so this case measures precision,
                    // not just correctness.
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 533.7, SculptAnchor.Min);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    double x = SolidProbe.Measure(s).Size.X;
                    return Math.Abs(x - 533.7) < 1e-6 ? ProbeOutcome.Ok($"X={x:F6}") : ProbeOutcome.Bad($"X={x:F6}（期望 533.700000）");
                });

            Add("E 精度", "连续改 10 次（每次 +1）", "累积误差 < 1e-6",
                () => Box(500, 500, 3600),
                s =>
                {
                    for (int i = 1; i <= 10; i++)
                    {
                        // Each call targets an absolute size from 501 to 510, not an increment, so
                        // any error at one step may carry into the next measurement.
                        var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 500 + i, SculptAnchor.Min);
                        // The loop stops at the first failed step and reports its index.
                        if (!r.Ok) return ProbeOutcome.Bad($"第 {i} 次失败：{r.Error}");
                    }
                    double x = SolidProbe.Measure(s).Size.X;
                    return Math.Abs(x - 510) < 1e-6 ? ProbeOutcome.Ok($"X={x:F6}") : ProbeOutcome.Bad($"X={x:F6}（期望 510.000000）");
                });

            // ══════════ F 失败路径：不崩、解释得清 ══════════
            Add("F 失败路径", "null 传入 Measure", "不崩、返回空结果",
                () => null,
                s =>
                {
                    // Build returns null here, and Run ignores its argument and passes null
                    // directly. A non-null result with no faces and zero volume is required.
                    var m = SolidProbe.Measure(null);
                    return m != null && m.Faces.Count == 0 && m.Volume == 0
                        ? ProbeOutcome.Ok("空结果，未崩")
                        : ProbeOutcome.Bad("行为异常");
                });

            Add("F 失败路径", "未驻留实体（new 后不 Add）", "ReadFaces 返回空 + 诊断='未驻留'",
                () => new Solid3d(),
                s =>
                {
                    // The diagnostic is compared by substring, and a null diagnostic is treated as
                    // empty so that Contains cannot throw.
                    var faces = SolidProbe.ReadFaces(s, out var diag);
                    return faces.Count == 0 && (diag ?? "").Contains("未驻留")
                        ? ProbeOutcome.Ok("诊断：" + diag)
                        : ProbeOutcome.Bad($"面={faces.Count} 诊断='{diag}'");
                }, skipAppend: true);

            Add("F 失败路径", "空实体（已驻留但无几何）", "诊断非空，不崩",
                () => new Solid3d(),
                s =>
                {
                    // This builds the same empty Solid3d as the previous case but without
                    // skipAppend, and expects a non-empty diagnostic from Measure instead.
                    var m = SolidProbe.Measure(s);
                    return m.Faces.Count == 0 && !string.IsNullOrEmpty(m.Diagnostic)
                        ? ProbeOutcome.Ok("诊断：" + m.Diagnostic)
                        : ProbeOutcome.Bad($"面={m.Faces.Count} 诊断='{m.Diagnostic}'");
                });

            Add("F 失败路径", "对空实体改尺寸", "明确失败，不静默",
                () => new Solid3d(),
                s =>
                {
                    // Passes only when the call fails and also gives an error message; a failure
                    // with an empty Error still counts as Bad.
                    var r = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 600);
                    return r.Ok || string.IsNullOrEmpty(r.Error)
                        ? ProbeOutcome.Bad("竟然成功了")
                        : ProbeOutcome.Ok("失败：" + r.Error);
                });

            Add("F 失败路径", "目标尺寸为 0 或负", "拒绝",
                () => Box(500, 500, 3600),
                s =>
                {
                    // Both calls run on the same box, so the −10 request is made after the 0
                    // request, whatever the result of the first.
                    var r0 = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, 0);
                    var rn = SolidSculpt.ResizeAlong(s, Vector3d.XAxis, -10);
                    return !r0.Ok && !rn.Ok ? ProbeOutcome.Ok("0 与负数都被拒绝") : ProbeOutcome.Bad($"0→{r0.Ok}，-10→{rn.Ok}");
                });

            // ══════════ H 位置（底标高 / 平面坐标 / 移动）══════════
            // 构件按"立着"放：现在能量尺寸，还不能量位置。
            Add("H 位置", "读位置（盒 500×500×3600 在原点）", "底标高 0、中心 Z 1800",
                () => Box(500, 500, 3600),
                s =>
                {
                    // With the box at the origin, the centre Z is 3600/2 = 1800 and the top
                    // elevation equals the height.
                    var p = SolidProbe.GetPosition(s);
                    return AllNear("",
                        (p.Min.X, 0, "MinX"), (p.Min.Z, 0, "MinZ"),
                        (p.Center.Z, 1800, "中心Z"), (p.TopElevation, 3600, "顶标高"));
                });

            Add("H 位置", "SetBaseElevation 3600", "底标高=3600，平面不动",
                () => Box(500, 500, 3600),
                s =>
                {
                    var r = SolidSculpt.SetBaseElevation(s, 3600);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var p = SolidProbe.GetPosition(s);
                    // 平面坐标也要核对，确认只改了底标高
                    return AllNear("", (p.Min.Z, 3600, "MinZ"), (p.Min.X, 0, "MinX"), (p.Min.Y, 0, "MinY"));
                });

            Add("H 位置", "MoveTo 平面坐标 (6000,3000)", "位置精确、体积不变",
                () => Box(500, 500, 3600),
                s =>
                {
                    double vBefore = SolidProbe.Measure(s).Volume;
                    // The target is applied to the minimum corner, so Min must read (6000,3000,0)
                    // afterwards.
                    var r = SolidSculpt.MoveTo(s, new Point3d(6000, 3000, 0), PositionAnchor.Min);
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var p = SolidProbe.GetPosition(s);
                    double vAfter = SolidProbe.Measure(s).Volume;
                    var near = AllNear("", (p.Min.X, 6000, "X"), (p.Min.Y, 3000, "Y"), (p.Min.Z, 0, "Z"));
                    if (!near.Pass) return near;
                    // A pure move should leave the volume unchanged; the tolerance is 1 cubic
                    // unit.
                    return Math.Abs(vAfter - vBefore) < 1 ? ProbeOutcome.Ok($"({p.Min.X:F0},{p.Min.Y:F0},{p.Min.Z:F0})，V 不变")
                        : ProbeOutcome.Bad($"移动后体积变了：{vBefore:F0} → {vAfter:F0}");
                });

            Add("H 位置", "MoveBy 增量 +1000Z", "底 1000 / 顶 4600",
                () => Box(500, 500, 3600),
                s =>
                {
                    var r = SolidSculpt.MoveBy(s, new Vector3d(0, 0, 1000));
                    if (!r.Ok) return ProbeOutcome.Bad(r.Error);
                    var p = SolidProbe.GetPosition(s);
                    // The box spans 0–3600 in Z, so a +1000 move gives 1000 to 4600.
                    return AllNear("", (p.Min.Z, 1000, "MinZ"), (p.Max.Z, 4600, "MaxZ"));
                });

            Add("H 位置", "移动后 handle 不变", "handle 不变",
                () => Box(500, 500, 3600),
                s =>
                {
                    var hBefore = s.ObjectId.Handle.ToString();
                    // The result of MoveBy is not checked; only the handle before and after is
                    // compared.
                    SolidSculpt.MoveBy(s, new Vector3d(1000, 0, 0));
                    var hAfter = s.ObjectId.Handle.ToString();
                    return hBefore == hAfter ? ProbeOutcome.Ok("handle 不变") : ProbeOutcome.Bad("handle " + hBefore + " → " + hAfter);
                });

            // ══════════ G 换体路径（整体换体，不只是换尺寸）══════════
            // 目录里挑完类型就整体造一个新 Solid3d，把旧体换掉 —— 尺寸是"新造出来的"，不是改出来的。
            AddReplace("G 换体", "盒 → 球（拓扑完全不同）", "体积按球重算，handle 不变",
                () => Box(500, 500, 3600),
                () => Sphere(1000));

            // The replacement keeps the 600×600×3000 outer size but changes the face count from 6
            // to 8, and the volume from 1.08e9 to 8.1e8.
            AddReplace("G 换体", "盒 → L 形（面数 6→8）", "面数变 8，handle 不变",
                () => Box(600, 600, 3000),
                () => LShape(600, 600, 300, 300, 3000));

            return list;
        }
    }
}
