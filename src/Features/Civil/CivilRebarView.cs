/*
 * Two static helpers for concrete components. CivilRebarView shows a component's rebar as
 * transient graphics that are never added to the drawing. Run toggles the preview: if bars are
 * showing it clears them; otherwise it picks one entity, reads the component JSON stored in its
 * XData and hands it to Show. Show derives the bars, builds an entity per bar, colours it and
 * registers it as a transient. The shared static Drawn list records each registered entity so that
 * Clear can erase and dispose it. CivilSolidFactory validates a component, builds a section region
 * for its kind, extrudes it and moves the solid into world coordinates.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    /// <summary>
    /// 配筋视图（7.6）：钢筋画成<b>临时图元</b>——构件有配筋时自动浮现、没有时消失。
    /// 原则：对象树里没有钢筋实体（纯过程化 = 规则 + 构件 JSON），永不残留“假钢筋”。
    ///  · Show(构件)：有钢筋规则→写入屏幕；否则全部抹掉
    ///  · 箍筋/圆箍=红，纵筋=蓝，其余=青
    ///  · REBARVIEW 命令：切换显示
    /// </summary>
    public static class CivilRebarView
    {
        /// <summary>
        /// Caps how many transients one Show call registers; with 2500 derived bars, 2000 are drawn
        /// and the loop stops with a message.
        /// </summary>
        private const int MaxPreviewBars = 2000;
        /// <summary>
        /// Passed as the sub-drawing mode argument of each AddTransient call in Show.
        /// </summary>
        private const int SubDrawingMode = 128;

        /// <summary>
        /// Owns every entity successfully registered as a transient; Clear erases and disposes
        /// them. Being static, it holds a single preview shared across all documents.
        /// </summary>
        private static readonly List<Entity> Drawn = new List<Entity>();
        /// <summary>
        /// Filled by Show after drawing and reset to empty by Clear, so it describes the preview
        /// currently on screen.
        /// </summary>
        private static string _lastSummary = string.Empty;

        /// <summary>
        /// True only while Drawn holds entities; Run uses it to choose between hiding and showing.
        /// </summary>
        public static bool IsVisible => Drawn.Count > 0;
        public static string LastSummary => _lastSummary;

        /// <summary>读构件、画钢筋；无配筋则清掉旧图。返回画出的根数。</summary>
        public static int Show(Document doc, CivilComponent component, Editor editor = null)
        {
            // Clearing first means each call replaces the previous preview, and a null component
            // or a bar-less one leaves nothing on screen.
            Clear();
            if (component == null)
            {
                return 0;
            }
            // When no bars are derived, the summary stays empty because Clear has just reset it.
            var bars = CivilRebarDeriver.Derive(component);
            if (bars.Count == 0)
            {
                editor?.WriteMessage("\n[土建] 该构件没有配筋规则（先用 7.1~7.4 配筋）");
                return 0;
            }
            var tm = TransientManager.CurrentTransientManager;
            int drawn = 0;
            foreach (var bar in bars)
            {
                // Only successfully added bars count toward the cap, so bars skipped because Build
                // returned null or AddTransient threw do not use it up.
                if (drawn >= MaxPreviewBars)
                {
                    editor?.WriteMessage($"\n[土建] 预览已达上限 {MaxPreviewBars} 根（出图请用「7.6生成钢筋图」）");
                    break;
                }
                // A bar the factory cannot turn into an entity is skipped without a message.
                Entity ent = CivilRebarFactory.Build(bar);
                if (ent == null)
                {
                    continue;
                }
                ent.ColorIndex = BarColor(bar);
                try
                {
                    // The entity is added to Drawn only after registration succeeds, so Clear
                    // never erases something that was not registered.
                    tm.AddTransient(ent, TransientDrawingMode.DirectTopmost, SubDrawingMode, new IntegerCollection());
                    Drawn.Add(ent);
                    drawn++;
                }
                catch
                {
                    // An entity that failed to register is not tracked, so it must be disposed
                    // here or nothing would release it.
                    ent.Dispose();
                }
            }
            doc?.Editor?.UpdateScreen();
            // The summary is given the drawn count rather than bars.Count, so a capped or partly
            // failed preview reports what is actually on screen.
            _lastSummary = CivilRebarDeriver.Describe(component, drawn);
            return drawn;
        }

        public static void Clear()
        {
            // Returning early skips the screen refresh when nothing is showing.
            if (Drawn.Count == 0)
            {
                return;
            }
            var tm = TransientManager.CurrentTransientManager;
            foreach (var ent in Drawn)
            {
                // Erase and dispose each have their own try, so a failure on one entity neither
                // stops the rest nor prevents Drawn from being emptied.
                try { tm.EraseTransient(ent, new IntegerCollection()); } catch { }
                try { ent.Dispose(); } catch { }
            }
            Drawn.Clear();
            _lastSummary = string.Empty;
            // Refreshes the active document's editor, which is not necessarily the document passed
            // to Show.
            try { Application.DocumentManager?.MdiActiveDocument?.Editor?.UpdateScreen(); } catch { }
        }

        private static int BarColor(CivilRebarBar bar)
        {
            // A null shape counts as straight; trimming and lower-casing let " Stirrup " match
            // "stirrup".
            string shape = (bar.BarShape ?? "straight").Trim().ToLowerInvariant();
            if (shape == "stirrup" || shape == "circular")
            {
                return 1; // 红 = 箍筋/圆箍
            }
            // Any other string lands here, including an empty or blank one, which trims to "" and
            // so is not "straight".
            if (shape != "straight")
            {
                return 4; // 青 = 其他
            }
            return 5; // 蓝 = 纵筋
        }

        #region 命令

        /// <summary>
        /// Returns silently when either argument is null.
        /// </summary>
        public static void Run(Editor editor, Database database)
        {
            if (editor == null || database == null)
            {
                return;
            }
            // A second invocation only hides the preview; it does not pick a new component.
            if (IsVisible)
            {
                Clear();
                editor.WriteMessage("\n[土建] 已关闭钢筋预览");
                return;
            }
            CivilComponent picked = PickComponent(editor, database);
            if (picked == null)
            {
                return;
            }
            // Shows the preview on the active document; the summary line is printed only when at
            // least one bar was drawn.
            int drawn = Show(Application.DocumentManager.MdiActiveDocument, picked, editor);
            if (drawn > 0)
            {
                editor.WriteMessage("\n[土建] 钢筋预览：" + _lastSummary + "（临时图元，执行 REBARVIEW 关闭）");
            }
        }

        private static CivilComponent PickComponent(Editor editor, Database database)
        {
            // An existing pre-selection is used only when it holds exactly one object, and that
            // path does not check the Solid3d class filter that the prompt applies.
            PromptSelectionResult implied = editor.SelectImplied();
            ObjectId id;
            if (implied.Status == PromptStatus.OK && implied.Value.Count == 1)
            {
                id = implied.Value.GetObjectIds()[0];
                // Empties the implied selection after it has been consumed.
                editor.SetImpliedSelection(new ObjectId[0]);
            }
            else
            {
                var opts = new PromptEntityOptions("\n选择已配筋的混凝土构件: ");
                opts.SetRejectMessage("\n只能选三维构件（柱/梁/板/墙）");
                // With false, classes derived from Solid3d are accepted as well as Solid3d itself.
                opts.AddAllowedClass(typeof(Solid3d), false);
                PromptEntityResult result = editor.GetEntity(opts);
                if (result.Status != PromptStatus.OK)
                {
                    return null;
                }
                id = result.ObjectId;
            }
            // The transaction only reads; on the early returns it is disposed without Commit.
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent))
                {
                    return null;
                }
                // Requires an XData record whose payload is not blank; otherwise the entity is
                // reported as not a component.
                if (!CivilXData.TryRead(ent, out CivilXDataRecord meta) || string.IsNullOrWhiteSpace(meta.Payload))
                {
                    editor.WriteMessage("\n[土建] 该图元没有构件参数（不是本插件建的构件）");
                    return null;
                }
                var comp = CivilComponentJson.FromJson(meta.Payload);
                tr.Commit();
                return comp;
            }
        }

        #endregion
    }

    /// <summary>
    /// 土建构件几何工厂：在 WCS 建出 Solid3d。
    ///   柱：截面拉伸 + 先绕 Z 再平移；梁类：沿 StartPoint→EndPoint 的矩形拉伸，顶标高向下
    ///   板类：多边形轮廓拉伸，底标高=顶面-厚度
    ///   墙类：沿 StartPoint→EndPoint 的矩形拉伸
    ///   集水坑：底面矩形 + 放坡拉伸
    /// 零体积/无有效轮廓 → Entity 为 null + Warnings
    /// </summary>
    public static class CivilSolidFactory
    {
        /// <summary>
        /// Entity is null when the shape could not be built; Warnings explains the failure, and
        /// SolidVolume stays 0 unless it is computed.
        /// </summary>
        public sealed class BuildResult
        {
            public Entity Entity { get; set; }
            public List<string> Warnings { get; } = new List<string>();
            public double SolidVolume { get; set; }
        }

        /// <summary>构件 → 实体（WCS）。Entity 为 null 并写 Warnings 表示无法建形。</summary>
        public static BuildResult Build(CivilComponent c, out CivilComponentKind kind)
        {
            var result = new BuildResult();
            // A non-null result from Validate means the component is invalid; the empty result is
            // returned without adding a warning here, though kind has already been set.
            if (CivilComponentMath.Validate(c, out kind) != null)
            {
                return result;
            }
            // Degrees to radians; for example 90 becomes π/2.
            double angle = c.RotationAngle * Math.PI / 180.0;
            double h = c.VerticalSize;

            switch (kind)
            {
                case CivilComponentKind.Column:
                case CivilComponentKind.TieColumn:
                    {
                        var solid = ExtrudeOrWarn(result, SectionRegion(c), h);
                        if (solid == null) return result;
                        // The product is applied right to left: the origin-centred section first
                        // rotates about the WCS Z axis and is then moved. Its bottom ends up at
                        // BaseElevation, or 0 when that is missing.
                        solid.TransformBy(
                            Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, c.BaseElevation ?? 0)) *
                            Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Foundation:
                case CivilComponentKind.PileCap:
                    {
                        var solid = ExtrudeOrWarn(result, SectionRegion(c), h);
                        if (solid == null) return result;
                        // An explicit TopElevation wins; otherwise top = base + h. For example,
                        // base 1.0 and h 0.5 give top 1.5, and the solid bottom goes to top − h =
                        // 1.0.
                        double top = c.TopElevation ?? (c.BaseElevation ?? 0) + h;
                        solid.TransformBy(
                            Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - h)) *
                            Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Pile:
                    {
                        // 单桩：圆截面，沿轴长向下
                        double len = c.AxisLength;
                        var solid = ExtrudeOrWarn(result, CircleRegion(c.Diameter / 2.0), len);
                        if (solid == null) return result;
                        double top = c.TopElevation ?? 0;
                        // A pile has no rotation; its top sits at TopElevation or 0, and it
                        // reaches len below that.
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - len)));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Beam:
                case CivilComponentKind.RingBeam:
                case CivilComponentKind.Lintel:
                case CivilComponentKind.PostCastStrip:
                case CivilComponentKind.StripFoundation:
                    {
                        // 沿轴向/截面/高建矩形体
                        double len = c.AxisLength;
                        double width = kind == CivilComponentKind.PostCastStrip ? c.Width : c.Width;
                        // A post-cast strip takes its extrusion height from VerticalSize (its
                        // thickness); the other kinds take it from Height.
                        double height = kind == CivilComponentKind.PostCastStrip ? h : c.Height;
                        // The local profile runs x from 0 to len and y from −width/2 to width/2,
                        // so after rotation by AxisAngle the beam follows start→end and is centred
                        // on the axis.
                        var solid = ExtrudeOrWarn(result, RectRegion(0, -width / 2.0, len, width), height);
                        if (solid == null) return result;
                        // The top face goes to top; for example, top 3.0 and height 0.6 put the
                        // bottom at 2.4. Without TopElevation, AxisZ supplies the start point's Z
                        // or an elevation.
                        double top = c.TopElevation ?? AxisZ(c);
                        solid.TransformBy(
                            Matrix3d.Displacement(new Vector3d(AxisX(c), AxisY(c), top - height)) *
                            Matrix3d.Rotation(AxisAngle(c), Vector3d.ZAxis, Point3d.Origin));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Wall: // 厚×高×长
                case CivilComponentKind.Parapet:
                    {
                        double len = c.AxisLength;
                        var solid = ExtrudeOrWarn(result, RectRegion(0, -c.Thickness / 2.0, len, c.Thickness), c.Height);
                        if (solid == null) return result;
                        // Unlike beams, walls are anchored at their bottom and extruded upward by
                        // Height.
                        double bottom = c.BaseElevation ?? AxisZ(c);
                        solid.TransformBy(
                            Matrix3d.Displacement(new Vector3d(AxisX(c), AxisY(c), bottom)) *
                            Matrix3d.Rotation(AxisAngle(c), Vector3d.ZAxis, Point3d.Origin));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Raft:
                case CivilComponentKind.Stair:
                case CivilComponentKind.Canopy:
                case CivilComponentKind.Apron:
                case CivilComponentKind.Step:
                case CivilComponentKind.SlabOpening:
                case CivilComponentKind.Earthwork:
                    {
                        // 土建板类：多边形轮廓 × 厚度（和 Slab 同）
                        var solid = ExtrudeOrWarn(result, RegionFromPoints(c.OutlinePoints), h);
                        if (solid == null) return result;
                        double top = c.TopElevation ?? (c.BaseElevation ?? 0) + h;
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - h)));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Cushion:
                    {
                        // The cushion outline lies in XY and is extruded by its thickness, so
                        // Thickness is the vertical size here. Without an outline, the rectangle
                        // is centred on the origin.
                        Region region = c.HasOutline ? RegionFromPoints(c.OutlinePoints) : RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
                        var solid = ExtrudeOrWarn(result, region, c.Thickness);
                        if (solid == null) return result;
                        // Without TopElevation, top is base + Thickness, so the bottom lands on
                        // BaseElevation or 0.
                        double top = c.TopElevation ?? (c.BaseElevation ?? 0) + c.Thickness;
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - c.Thickness)));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.Slab:
                    {
                        var solid = ExtrudeOrWarn(result, RegionFromPoints(c.OutlinePoints), h);
                        if (solid == null) return result;
                        double top = c.TopElevation ?? (c.BaseElevation ?? 0) + h;
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - h)));
                        result.Entity = solid;
                        break;
                    }
                case CivilComponentKind.SumpPit:
                    {
                        // PitGeometry supplies the bottom rectangle sizes; the rectangle is
                        // centred on the local origin.
                        CivilComponentMath.Pit pit = CivilComponentMath.PitGeometry(c);
                        Region bottom = RectRegion(-pit.BottomWidth / 2.0, -pit.BottomLength / 2.0, pit.BottomWidth, pit.BottomLength);
                        // A negative taper widens the solid as it rises, so the bottom rectangle
                        // is the small face; the taper is the slope angle's complement, so the top
                        // face is the pit mouth. Angles of 0.01° or less are treated as no slope.
                        double taper = c.SlopeAngle > 0.01 ? -(90.0 - c.SlopeAngle) * Math.PI / 180.0 : 0; // 向下扩：底小顶大
                        // For example, SlopeAngle 60 gives taper −30°, about −0.5236 rad, extruded
                        // over height h.
                        var solid = ExtrudeOrWarn(result, bottom, h, taper);
                        if (solid == null) return result;
                        // The pit top sits at TopElevation or 0, and the solid reaches h below it.
                        double top = c.TopElevation ?? 0;
                        solid.TransformBy(Matrix3d.Displacement(new Vector3d(c.OriginX, c.OriginY, top - h)));
                        result.Entity = solid;
                        break;
                    }
            }

            // 体积 × scale³
            if (result.Entity is Solid3d s3)
            {
                // The scale is cubed because volume has three dimensions; for example, scale 0.001
                // multiplies the volume by 1e-9. A failed query leaves SolidVolume at 0.
                try { result.SolidVolume = s3.MassProperties.Volume * Math.Pow(c.Scale, 3); } catch { }
            }
            return result;
        }

        #region 形体材料

        /// <summary>矩形面域（局部 x→x+width，y→y+height）。</summary>
        public static Region RectRegion(double x, double y, double width, double height)
        {
            // The corners run counter-clockwise from (x, y) and are closed by RegionFromPoints.
            var pts = new List<double[]>
            {
                new[] { x, y }, new[] { x + width, y }, new[] { x + width, y + height }, new[] { x, y + height },
            };
            return RegionFromPoints(pts);
        }

        public static Region CircleRegion(double radius)
        {
            var collection = new DBObjectCollection();
            collection.Add(new Circle(Point3d.Origin, Vector3d.ZAxis, radius));
            try
            {
                // Only the first region is returned and any extras are disposed; the input circle
                // is disposed in finally whether or not creation succeeds.
                DBObjectCollection regions = Region.CreateFromCurves(collection);
                if (regions == null || regions.Count == 0)
                {
                    return null;
                }
                var first = (Region)regions[0];
                for (int i = 1; i < regions.Count; i++)
                {
                    ((DisposableWrapper)regions[i]).Dispose();
                }
                return first;
            }
            finally
            {
                foreach (DBObject curve in collection)
                {
                    curve.Dispose();
                }
            }
        }

        /// <summary>闭合多边形 → 面域（XY，顺序点列；与规则面积公式同源）。</summary>
        public static Region RegionFromPoints(List<double[]> points)
        {
            // Fewer than three entries can never make a closed outline.
            if (points == null || points.Count < 3)
            {
                return null;
            }
            var poly = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            int i = 0;
            foreach (double[] p in points)
            {
                // Null or short point arrays are skipped, so i counts only usable vertices; for
                // example, four entries with one null still leave three.
                if (p == null || p.Length < 2) continue;
                poly.AddVertexAt(i++, new Point2d(p[0], p[1]), 0, 0, 0);
            }
            if (i < 3)
            {
                ((DisposableWrapper)poly).Dispose();
                return null;
            }
            // Closing joins the last vertex back to the first, so the points need not repeat the
            // start.
            poly.Closed = true;
            var collection = new DBObjectCollection();
            collection.Add(poly);
            try
            {
                // The closed polyline is disposed in finally whether region creation succeeds or
                // throws; only the returned region survives.
                DBObjectCollection regions = Region.CreateFromCurves(collection);
                if (regions == null || regions.Count == 0)
                {
                    return null; // 自交/点列退化
                }
                var first = (Region)regions[0];
                for (int k = 1; k < regions.Count; k++)
                {
                    ((DisposableWrapper)regions[k]).Dispose();
                }
                return first;
            }
            finally
            {
                foreach (DBObject curve in collection)
                {
                    curve.Dispose();
                }
            }
        }

        /// <summary>面域 × 高 → 实体。taper 弧度（负数=向下扩）。</summary>
        public static Solid3d Extrude(Region region, double height, double taper = 0.0)
        {
            // The region is disposed in every case, even when extrusion throws, so callers must
            // not reuse it after this call.
            if (region == null)
            {
                return null;
            }
            try
            {
                var solid = new Solid3d();
                solid.Extrude(region, height, taper);
                return solid;
            }
            finally
            {
                region.Dispose();
            }
        }

        /// <summary>
        /// Turns a missing region, a null solid or an exception into a warning on result, so Build
        /// can simply return when it gets null.
        /// </summary>
        private static Solid3d ExtrudeOrWarn(BuildResult result, Region region, double height, double taper = 0.0)
        {
            if (region == null)
            {
                result.Warnings.Add("轮廓无法生成面域：点列少于 3 点，或轮廓自交");
                return null;
            }
            try
            {
                var solid = Extrude(region, height, taper);
                if (solid == null)
                {
                    result.Warnings.Add("拉伸失败：面域为空");
                }
                return solid;
            }
            catch (System.Exception ex)
            {
                result.Warnings.Add("拉伸失败：" + ex.Message);
                return null;
            }
        }

        /// <summary>构件的横断面轮廓（多边形优先，其次圆形，否则矩形）。</summary>
        public static Region SectionRegion(CivilComponent c)
        {
            // An outline takes priority over a circle, and a circle over the default width ×
            // length rectangle centred on the origin.
            if (c.HasOutline)
            {
                return RegionFromPoints(c.OutlinePoints);
            }
            if (CivilComponentMath.IsCircle(c))
            {
                return CircleRegion(c.Diameter / 2.0);
            }
            return RectRegion(-c.Width / 2.0, -c.Length / 2.0, c.Width, c.Length);
        }

        /// <summary>轴线起点坐标（缺省=构件原点）与轴线方向角。</summary>
        public static double AxisX(CivilComponent c)
        {
            // These fall back to the component origin when StartPoint lacks the needed coordinate.
            return c.StartPoint != null && c.StartPoint.Length > 0 ? c.StartPoint[0] : c.OriginX;
        }
        public static double AxisY(CivilComponent c)
        {
            return c.StartPoint != null && c.StartPoint.Length > 1 ? c.StartPoint[1] : c.OriginY;
        }
        public static double AxisAngle(CivilComponent c)
        {
            // Without two complete points the axis lies along +X; for example, start (0,0) and end
            // (0,5) give π/2.
            if (c.StartPoint == null || c.EndPoint == null || c.StartPoint.Length < 2 || c.EndPoint.Length < 2)
            {
                return 0.0;
            }
            return Math.Atan2(c.EndPoint[1] - c.StartPoint[1], c.EndPoint[0] - c.StartPoint[0]);
        }
        public static double AxisZ(CivilComponent c)
        {
            // Uses the start point's Z first, then TopElevation, then BaseElevation, and finally
            // 0.
            if (c.StartPoint != null && c.StartPoint.Length > 2)
            {
                return c.StartPoint[2];
            }
            return c.TopElevation ?? c.BaseElevation ?? 0;
        }

        #endregion
    }
}
