/*
 * Hooks a grip overrule onto every Solid3d so that solids tagged with one of the AppIds XData
 * names show custom grips. Their drags become queued edits that run later on the Windows Forms
 * idle event. A solid whose XData payload parses as a shape gets shape grips, planned by
 * Model3DGripEdit and applied either by moving the solid in place or by rebuilding it from a
 * section. Other tagged solids get six face grips and a centre grip, applied through SolidSculpt.
 * The two static pending lists are the only link between drag callbacks and the idle drain, and
 * each drained edit is followed by an opening resync.
 */
#nullable disable
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
using ADocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// Used as a single shared instance and holds all its state in static fields, so the drag
    /// callbacks and the idle handler see the same queues.
    /// </summary>
    public sealed class Model3DGripOverrule : GripOverrule
    {
        /// <summary>
        /// Created on first access to Instance; the same object is passed to both AddOverrule and
        /// RemoveOverrule.
        /// </summary>
        private static Model3DGripOverrule _instance;
        private static bool _registered;
        /// <summary>
        /// Tracked apart from _registered so the idle handler is subscribed at most once.
        /// </summary>
        private static bool _idleHooked;

        public static Model3DGripOverrule Instance => _instance ?? (_instance = new Model3DGripOverrule());

        // ---------------------------------------------------------------
        // 注册
        // ---------------------------------------------------------------
        public static bool IsRegistered => _registered;

        /// <summary>
        /// Idempotent: returns true at once when already registered. On an exception it stores the
        /// type and message in LastError and returns false, leaving _registered false so a later
        /// call tries again.
        /// </summary>
        public static bool EnsureRegistered()
        {
            if (_registered) return true;
            try
            {
                Overrule.AddOverrule(RXObject.GetClass(typeof(Solid3d)), Instance, true);
                // The global overruling switch must be on or no overrule is consulted at all.
                Overrule.Overruling = true;
                if (!_idleHooked)
                {
                    System.Windows.Forms.Application.Idle += OnIdle;
                    _idleHooked = true;
                }
                _registered = true;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Errors from removing the overrule or unhooking are swallowed so the flags still reset;
        /// any queued edits are discarded, not applied.
        /// </summary>
        public static void Unregister()
        {
            if (!_registered) return;
            try { Overrule.RemoveOverrule(RXObject.GetClass(typeof(Solid3d)), Instance); } catch { }
            if (_idleHooked)
            {
                try { System.Windows.Forms.Application.Idle -= OnIdle; } catch { }
                _idleHooked = false;
            }
            Pending.Clear();
            PendingGeneric.Clear();
            _registered = false;
        }

        /// <summary>
        /// Order matters: TryReadRecord takes the first name here whose record has a non-blank
        /// payload.
        /// </summary>
        public static readonly string[] AppIds =
        {
            "CADQTO_STEEL", "CADQTO_MEP", "CADQTO_FITOUT", "CADQTO_MUNICIPAL", "CADQTO_CIVIL"
        };

        /// <summary>
        /// Both are overwritten by each queue or apply step; SimulateDrag clears them and builds
        /// its return text from them.
        /// </summary>
        public static string LastError { get; private set; } = string.Empty;
        public static string LastSummary { get; private set; } = string.Empty;

        // ---------------------------------------------------------------
        // 显示夹点
        // ---------------------------------------------------------------
        public override void GetGripPoints(Entity entity, GripDataCollection grips,
            double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            string json;
            Model3DGripShape shape;
            // A record whose JSON fails to parse is treated the same as having no record.
            if (!TryReadJson(entity, out json) || !Model3DGripEdit.TryParse(json, out shape))
            {
                // 没有我们的平行体定义（洞口板 / 异形柱 / 任何长方体）：尝试走通用夹点
                if (!AddGenericGrips(entity, grips)) base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
                return;
            }

            // Lowest extent Z is passed as the base height for shape grips, or 0 when the extents
            // can't be read.
            double bottomZ = BottomZ(entity);
            // Grips of these kinds already in the collection are skipped, so repeated calls don't
            // add duplicates.
            var existing = new HashSet<Model3DGripKind>();
            foreach (var g in grips)
            {
                var own = g as Model3DGrip;
                if (own != null) existing.Add(own.Kind);
            }

            foreach (var point in Model3DGripEdit.Grips(shape, bottomZ))
            {
                if (existing.Contains(point.Kind)) continue;
                // The JSON is captured at grip creation, so a later drag plans from the shape as
                // it was when the grips were shown.
                grips.Add(new Model3DGrip
                {
                    Kind = point.Kind,
                    GripPoint = new Point3d(point.X, point.Y, point.Z),
                    OriginalJson = json
                });
            }
        }

        /// <summary>
        /// 对任意 Solid3d 生成一组六面夹点 + 中心夹点。
        /// </summary>
        public static List<Model3DGrip> BuildGenericGrips(Entity entity)
        {
            // Yields nothing for non-solids or for solids where SolidProbe finds no faces. For
            // each signed world axis it asks PickFace for a face with the tolerance 2.0, skips
            // missing or non-planar faces, and places the grip at the face centre with its axis
            // and span along it. A box with six planar faces gives six face grips plus the centre
            // grip, seven in all.
            var result = new List<Model3DGrip>();
            var sol = entity as Solid3d;
            if (sol == null) return result;
            var metrics = SolidProbe.Measure(sol);
            if (metrics.Faces.Count == 0) return result;

            foreach (var (axis, kind) in new[]
            {
                (Vector3d.XAxis, SolidGripKind.PosX), (-Vector3d.XAxis, SolidGripKind.NegX),
                (Vector3d.YAxis, SolidGripKind.PosY), (-Vector3d.YAxis, SolidGripKind.NegY),
                (Vector3d.ZAxis, SolidGripKind.PosZ), (-Vector3d.ZAxis, SolidGripKind.NegZ)
            })
            {
                var face = SolidProbe.PickFace(metrics.Faces, axis, 2.0);
                if (face == null || !face.IsPlanar) continue;
                result.Add(new Model3DGrip
                {
                    GenericKind = kind,
                    GenericAxis = axis,
                    GenericSpan = SolidProbe.SpanAlong(metrics.Faces, axis),
                    GripPoint = face.Center
                });
            }

            var pos = SolidProbe.GetPosition(sol);
            result.Add(new Model3DGrip { GenericKind = SolidGripKind.Center, GripPoint = pos.Center });
            return result;
        }

        /// <summary>
        /// Returns false for non-solids, untagged solids or solids with no grips, which lets
        /// GetGripPoints fall back to the base grips. Returns true even when every generic grip was
        /// already present.
        /// </summary>
        private static bool AddGenericGrips(Entity entity, GripDataCollection grips)
        {
            var sol = entity as Solid3d;
            if (sol == null) return false;
            // 只挂在我们自己写过 CadQTO XData 的实体上。
            if (!HasOurXData(sol)) return false;
            var list = BuildGenericGrips(sol);
            if (list.Count == 0) return false;

            var existing = new HashSet<SolidGripKind>();
            foreach (var g in grips)
            {
                var own = g as Model3DGrip;
                if (own != null && own.GenericKind.HasValue) existing.Add(own.GenericKind.Value);
            }
            foreach (var g in list)
            {
                if (g.GenericKind.HasValue && existing.Contains(g.GenericKind.Value)) continue;
                grips.Add(g);
            }
            return true;
        }

        public static bool IsClaimed(Entity entity)
        {
            return HasOurXData(entity);
        }

        /// <summary>
        /// Looks for any registered-application entry in the XData matching AppIds
        /// case-insensitively; any exception while reading counts as not ours.
        /// </summary>
        private static bool HasOurXData(Entity entity)
        {
            try
            {
                using (var buffer = entity.XData)
                {
                    if (buffer == null) return false;
                    foreach (TypedValue value in buffer)
                    {
                        if (value.TypeCode != (int)DxfCode.ExtendedDataRegAppName) continue;
                        var appId = value.Value?.ToString() ?? "";
                        foreach (var known in AppIds)
                        {
                            if (string.Equals(appId, known, StringComparison.OrdinalIgnoreCase)) return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        // ---------------------------------------------------------------
        // 拖动夹点
        // ---------------------------------------------------------------
        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips,
            Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            // Only grips of our type are handled; if there are none, the whole drag goes to the
            // base overrule.
            var own = new List<Model3DGrip>();
            foreach (var grip in grips)
            {
                var g = grip as Model3DGrip;
                if (g != null) own.Add(g);
            }
            if (own.Count == 0)
            {
                base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                return;
            }

            // 预览阶段的实体不在数据库里，只画预览，不改几何
            bool resident = IsResident(entity);
            // Resident entities get their edits queued for the idle drain. Non-resident ones only
            // draw a preview for shape grips, and generic grips on them are ignored in
            // QueueGeneric.
            foreach (var grip in own)
            {
                if (grip.GenericKind.HasValue)
                {
                    QueueGeneric(entity, grip, offset, resident);
                    continue;
                }
                var json = grip.OriginalJson;
                // Grips built without captured JSON fall back to reading the current record from
                // the entity.
                if (string.IsNullOrEmpty(json))
                {
                    if (!TryReadJson(entity, out json)) continue;
                }
                Model3DGripShape shape;
                if (!Model3DGripEdit.TryParse(json, out shape)) continue;

                // The plan comes from the parsed shape, the grip kind and the raw offset
                // components; plans reporting no change queue nothing.
                var plan = Model3DGripEdit.Plan(shape, grip.Kind, offset.X, offset.Y, offset.Z);
                if (!plan.Changed) continue;

                if (resident)
                {
                    LastSummary = plan.Summary;
                    lock (Pending)
                    {
                        Pending.Add(new PendingEdit
                        {
                            Id = entity.ObjectId,
                            Plan = plan,
                            Summary = plan.Summary
                        });
                    }
                }
                else
                {
                    // Only draws a vector on screen; the drawing database is not touched.
                    DrawPreview(entity, plan);
                }
            }
        }

        /// <summary>
        /// Offsets shorter than 1e-9 are ignored. The centre grip queues a move by the full offset,
        /// while a face grip projects the offset onto its own axis and resizes to base span plus
        /// that amount. Example: a PosX grip on a 100-long span dragged by (15, 4, 0) gives along =
        /// 15, target 115, with the negative end anchored.
        /// </summary>
        private static void QueueGeneric(Entity entity, Model3DGrip grip, Vector3d offset, bool resident)
        {
            if (!resident) return;
            if (offset.Length < 1e-9) return;
            var kind = grip.GenericKind.Value;

            if (kind == SolidGripKind.Center)
            {
                lock (PendingGeneric) PendingGeneric.Add(new PendingGenericEdit { Id = entity.ObjectId, IsMove = true, Move = offset });
                LastSummary = $"平移 ({offset.X:F1}, {offset.Y:F1}, {offset.Z:F1})";
                return;
            }

            var along = offset.DotProduct(grip.GenericAxis);
            if (Math.Abs(along) < 1e-9) return;
            // The end opposite the dragged face stays fixed. The grip's axis already points out of
            // the dragged face (-X for NegX), so that end is the axis' Min side for every grip.
            var anchor = SculptAnchor.Min;

            // 同一实体同一根轴已经排过队的话，沿用那一次的基准尺寸
            double baseSpan = grip.GenericSpan;
            // If a resize for this entity on the same axis (either sign) is already queued, its
            // base span is reused. Several entries queued before one drain then all measure their
            // targets from the same starting size.
            lock (PendingGeneric)
            {
                for (int i = 0; i < PendingGeneric.Count; i++)
                {
                    var p = PendingGeneric[i];
                    if (p.IsMove || p.Id != entity.ObjectId) continue;
                    if (!IsSameAxis(p.Axis, grip.GenericAxis)) continue;
                    baseSpan = p.BaseSpan;
                    break;
                }
            }
            double target = baseSpan + along;
            // Targets at or below 1e-6 are dropped. Example: a NegX grip (axis -X) on a 100 span
            // dragged +120 in X gives along = -120 and target -20, which is rejected.
            if (target <= 1e-6) return;

            lock (PendingGeneric)
            {
                PendingGeneric.Add(new PendingGenericEdit
                {
                    Id = entity.ObjectId,
                    Axis = grip.GenericAxis,
                    BaseSpan = baseSpan,
                    Target = target,
                    Anchor = anchor
                });
            }
            LastSummary = $"改尺寸 → {target:F1}";
        }

        /// <summary>
        /// Treats a unit axis and its negation as one axis, so PosX and NegX edits share a base
        /// span.
        /// </summary>
        private static bool IsSameAxis(Vector3d a, Vector3d b)
        {
            // + 和 - 都是我们认的同一根轴
            return (a - b).Length < 1e-9 || (a + b).Length < 1e-9;
        }

        /// <summary>
        /// Exits cheaply when both queues are empty. With no active document both queues are
        /// discarded. When CMDACTIVE is non-zero or can't be read, it returns with the queue intact
        /// for a later idle pass.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            if (Pending.Count == 0 && PendingGeneric.Count == 0) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                lock (Pending) Pending.Clear();
                lock (PendingGeneric) PendingGeneric.Clear();
                return;
            }

            // 有命令在跑就先不动，避免和别人挤在同一次事务里
            try
            {
                short active = Convert.ToInt16(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE"));
                if (active != 0) return;
            }
            catch { return; }

            Drain(doc);
        }

        /// <summary>
        /// Each queue is copied and cleared under its own lock, so drags arriving during the drain
        /// go into the next batch. Shape edits run before generic ones. A failing item only sets
        /// LastError and the loop continues, and each item still gets an opening resync.
        /// </summary>
        private static void Drain(ADocument doc)
        {
            PendingEdit[] items;
            PendingGenericEdit[] genItems;
            lock (Pending)
            {
                items = Pending.ToArray();
                Pending.Clear();
            }
            lock (PendingGeneric)
            {
                genItems = PendingGeneric.ToArray();
                PendingGeneric.Clear();
            }
            foreach (var item in items)
            {
                ObjectId newId = ObjectId.Null;
                try { newId = Apply(doc, item.Id, item.Plan, item.Summary); }
                catch (Exception ex) { LastError = "重建失败：" + ex.Message; }
                // Uses the id returned by Apply because a rebuild replaces the solid with a new
                // ObjectId; a failed apply returns Null, which ResyncOpening skips.
                ResyncOpening(doc, newId);
            }
            foreach (var item in genItems)
            {
                try { ApplyGeneric(doc, item); }
                catch (Exception ex) { LastError = "几何编辑失败：" + ex.Message; }
                // 洞口板改尺寸 / 移动时，贴着它墙上的门窗宽高也要跟着变
                ResyncOpening(doc, item.Id);
            }
        }

        /// <summary>
        /// Null ids are skipped. Each line Resync returns is traced, and its exceptions are traced
        /// instead of rethrown so the drain keeps going.
        /// </summary>
        private static void ResyncOpening(ADocument doc, ObjectId id)
        {
            if (id.IsNull) return;
            try
            {
                foreach (var line in Model3DOpeningBinder.Resync(doc, id, true, true))
                    Model3DOpeningBinder.Trace("  [洞口] " + line);
            }
            catch (Exception ex) { Model3DOpeningBinder.Trace("  洞口重算异常：" + ex.Message); }
        }

        /// <summary>
        /// 给自动化测试用的入口：按指定偏移把拖动流程跑一遍，并立即执行排队的修改，不等空闲事件。
        /// </summary>
        public static string SimulateDrag(ADocument doc, Entity entity, Model3DGrip grip, Vector3d offset)
        {
            // Runs MoveGripPointsAt and then Drain at once, without waiting for idle and without
            // the CMDACTIVE check. The drain also applies anything else already queued. Returns
            // the summary, or the error text behind a failure prefix.
            if (doc == null || entity == null || grip == null) return "参数为空";
            LastSummary = string.Empty;
            LastError = string.Empty;
            var grips = new GripDataCollection();
            grips.Add(grip);
            try { Instance.MoveGripPointsAt(entity, grips, offset, default(MoveGripPointsFlags)); }
            catch (Exception ex) { return "MoveGripPointsAt: " + ex.Message; }
            Drain(doc);
            return string.IsNullOrEmpty(LastError) ? LastSummary : "失败：" + LastError;
        }

        /// <summary>
        /// Opens the entity read-only in its own transaction and commits before draining, because
        /// queued edits hold only the ObjectId and Drain reopens it for write.
        /// </summary>
        public static string SimulateDrag(ADocument doc, ObjectId id, Model3DGrip grip, Vector3d offset)
        {
            if (doc == null || grip == null) return "参数为空";
            if (id.IsNull) return "ObjectId 为空";
            LastSummary = string.Empty;
            LastError = string.Empty;
            var grips = new GripDataCollection();
            grips.Add(grip);
            try
            {
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) return "不是图元";
                    Instance.MoveGripPointsAt(e, grips, offset, default(MoveGripPointsFlags));
                    tr.Commit();
                }
            }
            catch (Exception ex) { return "MoveGripPointsAt: " + ex.Message; }
            Drain(doc);
            return string.IsNullOrEmpty(LastError) ? LastSummary : "失败：" + LastError;
        }

        /// <summary>
        /// Locks the document because it runs from the idle event outside any command. Erased
        /// objects aren't opened, and a missing or erased solid returns without commit. The
        /// transaction commits only when SolidSculpt reports success; otherwise it aborts so a
        /// partial edit is rolled back.
        /// </summary>
        private static void ApplyGeneric(ADocument doc, PendingGenericEdit item)
        {
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var sol = tr.GetObject(item.Id, OpenMode.ForWrite, false) as Solid3d;
                if (sol == null || sol.IsErased) return;
                var result = item.IsMove
                    ? SolidSculpt.MoveBy(sol, item.Move)
                    : SolidSculpt.ResizeAlong(sol, item.Axis, item.Target, item.Anchor, false, false);
                if (result.Ok) tr.Commit(); else tr.Abort();
                LastSummary = result.ToString();
                if (!result.Ok) LastError = result.Error ?? "几何编辑失败";
            }
        }

        // ---------------------------------------------------------------
        // 落到 DWG 上
        // 纯平移原地改，其余情况删旧建新。
        // ---------------------------------------------------------------
        public static ObjectId Apply(ADocument doc, ObjectId id, Model3DGripPlan plan, string summary)
        {
            // Returns the id that now holds the edit. That is the same id for a pure move, a new
            // id after a rebuild, or Null when the solid is missing, erased or can't be rebuilt;
            // in the Null cases the transaction is disposed uncommitted.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var old = tr.GetObject(id, OpenMode.ForWrite, false) as Solid3d;
                if (old == null || old.IsErased) return ObjectId.Null;

                if (plan.TranslateOnly)
                {
                    // The move uses the three components of plan.Translation, and the record is
                    // rewritten with the plan's JSON while keeping its app name, kind and code.
                    var d = plan.Translation;
                    old.TransformBy(Matrix3d.Displacement(new Vector3d(d[0], d[1], d[2])));
                    string appId, kind, code;
                    if (TryReadRecord(old, out appId, out kind, out code))
                        Model3DXData.Rewrite(old, appId, kind, code, plan.Json);
                    tr.Commit();
                    LastSummary = summary;
                    return old.ObjectId;
                }

                var replacement = Rebuild(old, plan);
                if (replacement == null)
                {
                    LastError = "重建失败";
                    return ObjectId.Null;
                }

                // 图层颜色这些被过滤掉的原样拷过去，XData 随着对象原样带过去，后面重写进去覆盖掉就是新的尺寸
                replacement.Layer = old.Layer;
                replacement.Color = old.Color;
                replacement.Linetype = old.Linetype;
                replacement.LineWeight = old.LineWeight;
                replacement.Visible = old.Visible;
                try
                {
                    // Copies the old XData across; a failure here is ignored, and the Rewrite
                    // below still replaces the payload with the new dimensions.
                    using (var xd = old.XData)
                    {
                        if (xd != null) replacement.XData = xd;
                    }
                }
                catch { }

                string appIdText, kindText, codeText;
                // Read from the old solid, which still carries the original record.
                if (TryReadRecord(old, out appIdText, out kindText, out codeText))
                    Model3DXData.Rewrite(replacement, appIdText, kindText, codeText, plan.Json);

                // The replacement goes into the same owner block as the old solid. The old one is
                // erased in the same transaction, so the swap commits as a whole or not at all.
                var space = (BlockTableRecord)tr.GetObject(old.OwnerId, OpenMode.ForWrite);
                space.AppendEntity(replacement);
                tr.AddNewlyCreatedDBObject(replacement, true);
                old.Erase();
                tr.Commit();
                LastSummary = summary;
                return replacement.ObjectId;
            }
        }

        /// <summary>
        /// Cuts the old solid with a plane through plan.Anchor normal to plan.Axis, extrudes that
        /// section by NewLength, and returns null if there is no section or any step throws. The
        /// section is always disposed.
        /// </summary>
        private static Solid3d Rebuild(Solid3d old, Model3DGripPlan plan)
        {
            Region section = null;
            try
            {
                var anchor = new Point3d(plan.Anchor[0], plan.Anchor[1], plan.Anchor[2]);
                var axis = new Vector3d(plan.Axis[0], plan.Axis[1], plan.Axis[2]).GetNormal();
                var plane = new Plane(anchor, axis);

                section = old.GetSection(plane);
                if (section == null) return null;

                // 截面挪到 XY 平面上按新长度拉伸，拉完再挪回原位置。
                section.TransformBy(Matrix3d.WorldToPlane(plane));

                // The section was moved into plane coordinates first, so the extrusion's Z
                // direction runs along the edit axis once mapped back.
                var rebuild = new Solid3d();
                // A taper of 0 gives a straight prism with the section's outline.
                rebuild.Extrude(section, plan.NewLength, 0);

                // 拉伸是从 Z=0 往上默认挂在截面坐标系上的。
                rebuild.TransformBy(Matrix3d.PlaneToWorld(plane));

                // 新体中心若落在锚点沿轴向的反方向，整体沿轴向推过去。
                try
                {
                    var ext = rebuild.GeometricExtents;
                    var rc = new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2,
                                         (ext.MinPoint.Y + ext.MaxPoint.Y) / 2,
                                         (ext.MinPoint.Z + ext.MaxPoint.Z) / 2);
                    // Keeps the new body on the axis-positive side of the anchor. Example: anchor
                    // at x = 0, axis +X, length 500; a body spanning -500..0 has centre -250, the
                    // dot is negative, and a 500 shift gives 0..500. If the extents can't be read,
                    // the body stays unshifted.
                    if ((rc - anchor).DotProduct(axis) < 0.0)
                        rebuild.TransformBy(Matrix3d.Displacement(axis * plan.NewLength));
                }
                catch { }
                return rebuild;
            }
            catch { return null; }
            finally { section?.Dispose(); }
        }

        private static void DrawPreview(Entity entity, Model3DGripPlan plan)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var anchor = new Point3d(plan.Anchor[0], plan.Anchor[1], plan.Anchor[2]);
                var axis = new Vector3d(plan.Axis[0], plan.Axis[1], plan.Axis[2]).GetNormal();
                doc.Editor.DrawVector(anchor, anchor + axis * plan.NewLength, 3, false);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // 小工具
        // ---------------------------------------------------------------
        private static double BottomZ(Entity entity)
        {
            // Any failure reading the extents yields 0, so grips still get a base height.
            try
            {
                var ext = entity.GeometricExtents;
                return ext.MinPoint.Z;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// An entity counts as resident only when it is non-null, not erased, has an ObjectId and
        /// belongs to a database; any exception means not resident.
        /// </summary>
        private static bool IsResident(Entity entity)
        {
            try
            {
                return entity != null
                    && !entity.IsErased
                    && entity.ObjectId != ObjectId.Null
                    && entity.Database != null;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryReadJson(Entity entity, out string json)
        {
            json = null;
            string appId, kind, code;
            return TryReadRecord(entity, out appId, out kind, out code, out json);
        }

        private static bool TryReadRecord(Entity entity, out string appId, out string kind, out string code)
        {
            string json;
            return TryReadRecord(entity, out appId, out kind, out code, out json);
        }

        /// <summary>
        /// All outputs are nulled first. Records with blank payloads are skipped, and the first app
        /// name in AppIds order with a payload wins.
        /// </summary>
        public static bool TryReadRecord(Entity entity, out string appId, out string kind, out string code, out string json)
        {
            appId = null;
            kind = null;
            code = null;
            json = null;
            if (entity == null) return false;

            foreach (var candidate in AppIds)
            {
                Model3DXDataRecord record;
                if (!Model3DXData.TryRead(entity, candidate, out record)) continue;
                if (string.IsNullOrWhiteSpace(record.Payload)) continue;
                appId = candidate;
                kind = record.Kind;
                code = record.Code;
                json = record.Payload;
                return true;
            }
            return false;
        }

        /// <summary>
        /// One queued shape edit; Summary is copied from the plan when queued.
        /// </summary>
        private sealed class PendingEdit
        {
            public ObjectId Id;
            public Model3DGripPlan Plan;
            public string Summary;
        }

        /// <summary>
        /// A move uses only Move; a resize uses Axis, Target and Anchor. BaseSpan is kept only so
        /// later drags in QueueGeneric can reuse the starting size.
        /// </summary>
        private sealed class PendingGenericEdit
        {
            public ObjectId Id;
            public bool IsMove;
            public Vector3d Move;
            public Vector3d Axis;
            public double Target;
            public SculptAnchor Anchor;
            public double BaseSpan;
        }

        /// <summary>
        /// Each list is also the lock object for its own contents.
        /// </summary>
        private static readonly List<PendingEdit> Pending = new List<PendingEdit>();
        private static readonly List<PendingGenericEdit> PendingGeneric = new List<PendingGenericEdit>();
    }
}
