/*
 * Lets a remote assistant drive the active drawing's views and coordinate systems through
 * tool-style methods that take a JSON argument and return an anonymous result object with an ok
 * flag and, on failure, a kind, message and hint. Each tool validates its arguments first and then
 * does its drawing work inside RunInDoc, against the MdiActiveDocument of that moment, usually
 * within one transaction that is committed only on success. Named views and named UCSs are read
 * and written through the ViewTable and UcsTable. The current view is changed through
 * Editor.SetCurrentView or ZOOM commands and then read back for the reply. Before a named-view
 * restore or a direction change, the current view is captured and pushed onto a per-drawing stack
 * in VwPrevStack, and view_zoom mode "previous" pops it again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Text.Json;
using AcGeom = Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices;
using AcGi = Autodesk.AutoCAD.GraphicsInterface;

namespace CadQuantityTakeoffToolbox.McpServer
{
    // ============================================================
    // 视图 / UCS（F6）
    //
    // 覆盖：
    // - 命名视图：view_named_list（只读）/ view_named_save（把
    //   当前视图快照存成命名视图）/ view_named_restore
    //   （先切布局再恢复视图，避免"恢复了 paper 视图却还在 model 空间"）/
    //   view_named_delete（按名删除）
    // - 当前视图：view_zoom（extents / all / previous / center / window）/
    //   view_set_direction（10 个预设朝向 + 自定义向量）
    // - 视觉样式：view_visual_style（按名称，精确查 + 模糊候选）
    // - 模型/布局：view_tilemode（读写 TILEMODE，并回读确认）
    //
    // 换坐标系（UCS）：
    // - 读当前 UCS 和所有命名 UCS：ucs_named_list
    // - 保存显式指定的 origin/xAxis/yAxis 为命名 UCS：ucs_named_save
    // - 恢复成世界坐标 / 按命名 UCS 设置当前 UCS：ucs_set
    // - 删除命名 UCS：ucs_named_delete
    //
    // 铁律（沿用之前几轮）：
    // - 先读当前生效值，再写；写完一定读回确认。
    // - 不保证/读不回的字段，不报成功——直接 engine 错误。
    // - 写的东西大多进命令歷史；只能 view_named_delete / ucs_named_delete
    //   按名精确删掉自己写的条目，不能整张删表。
    // ============================================================
    public sealed partial class McpToolEngine
    {
        // ============================================================
        // 内部帮助
        // ============================================================

        // 把 WCS 点投影到视图的 DCS 平面（含 twist 旋转）
        private static Point2d VwToDcs(Point3d wcs, ViewTableRecord view)
        {
            // Projects a WCS point onto the view plane, which passes through the world origin with
            // ViewDirection as its normal. A direction shorter than GeomTolDet cannot be
            // normalised, so it falls back to +Z, the plan view.
            Vector3d dir = view.ViewDirection;
            if (dir.Length < GeomTolDet)
            {
                // View direction 不应该为 0，兜底一下
                dir = Vector3d.ZAxis;
            }

            // WorldToPlane returns the point's coordinates in that plane's own 2D frame. The Z
            // value is dropped below, because only the in-plane X and Y matter for a DCS centre.
            Plane plane = new Plane(Point3d.Origin, dir.GetNormal());
            Point3d local = wcs.TransformBy(Matrix3d.WorldToPlane(plane));
            double x = local.X;
            double y = local.Y;

            // Rotates the in-plane point by minus the view twist so it lines up with the twisted
            // display axes. Example: twist = π/2 and local (1, 0) give cos = 0 and sin = −1, so
            // the result is (0, −1). A twist within GeomTolDet of zero skips the rotation.
            double twist = view.ViewTwist;
            if (Math.Abs(twist) > GeomTolDet)
            {
                double cos = Math.Cos(-twist);
                double sin = Math.Sin(-twist);
                double x2 = x * cos - y * sin;
                double y2 = x * sin + y * cos;
                x = x2;
                y = y2;
            }

            return new Point2d(x, y);
        }

        // 图纸键：优先文件名，退到 (untitled)
        private static string VwDocKey(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Key for VwPrevStack. When the document is null or its Name is blank, the key is
            // "(untitled)", so all such drawings share one history stack.
            string name = doc == null ? null : doc.Name;
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return "(untitled)";
        }

        /// <summary>
        /// Copies the six fields that VwApply writes back (centre, height, width, target,
        /// direction, twist) into a snapshot. isPaper and the tag only label the snapshot; VwApply
        /// does not use them.
        /// </summary>
        private static VwSnapshot VwCapture(ViewTableRecord cur, bool isPaper, string tag)
        {
            return new VwSnapshot
            {
                Tag = tag,
                IsPaper = isPaper,
                Center = cur.CenterPoint,
                Height = cur.Height,
                Width = cur.Width,
                Target = cur.Target,
                Dir = cur.ViewDirection,
                Twist = cur.ViewTwist,
            };
        }

        /// <summary>
        /// Pushes a snapshot onto this drawing's history stack, creating the stack on first use,
        /// and returns the stack depth after the push.
        /// </summary>
        private static int VwPush(Autodesk.AutoCAD.ApplicationServices.Document doc, VwSnapshot snap)
        {
            string key = VwDocKey(doc);
            Stack<VwSnapshot> stack;
            // Stacks are created lazily, one per drawing key. A key that has never pushed has no
            // entry, and view_zoom previous then reports not_found.
            if (!VwPrevStack.TryGetValue(key, out stack))
            {
                stack = new Stack<VwSnapshot>();
                VwPrevStack[key] = stack;
            }
            stack.Push(snap);
            // 控制上限（防止长时间跑把内存弄爆）
            if (stack.Count > 10)
            {
                // Stack enumeration runs from the top, so Take(10) keeps the ten newest snapshots.
                // Pushing them back from the last element to the first restores their original
                // order. Example: the 11th push gives Count 11; the oldest entry is dropped and
                // the depth goes back to 10.
                var trimmed = stack.Take(10).ToArray();
                stack.Clear();
                for (int i = trimmed.Length - 1; i >= 0; i--) stack.Push(trimmed[i]);
            }
            // Always between 1 and 10 here, because this method has just pushed a snapshot.
            return stack.Count;
        }

        // 把快照恢复成当前视图；返回写入的视图记录
        private static ViewTableRecord VwApply(Editor ed, VwSnapshot snap)
        {
            // Starts from the live current view so that fields the snapshot does not carry stay as
            // they are, then overwrites the six captured fields and makes the result current.
            ViewTableRecord cur = ed.GetCurrentView();
            cur.CenterPoint = snap.Center;
            cur.Height = snap.Height;
            cur.Width = snap.Width;
            cur.Target = snap.Target;
            cur.ViewDirection = snap.Dir;
            cur.ViewTwist = snap.Twist;
            ed.SetCurrentView(cur);
            return cur;
        }

        // ============================================================
        // 命名视图
        // ============================================================

        public object ViewNamedList(JsonElement args)
        {
            // Lists the drawing's named views read-only. Each item reports its geometry, paper or
            // model space, perspective, and the name of its UCS as resolved by VwUcsRecordName.
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                Database db = doc.Database;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    ViewTable table = (ViewTable)t.GetObject(db.ViewTableId, OpenMode.ForRead);
                    var list = new List<object>();
                    bool truncated = false;
                    // Iterates the ViewTable ids in table order. Erased records are skipped, so
                    // views removed by view_named_delete stop appearing.
                    foreach (ObjectId id in table)
                    {
                        if (id.IsErased) continue;
                        // At most 200 items are returned. Reaching the cap sets truncated and
                        // stops the loop; count is then 200 and not the table size.
                        if (list.Count >= 200) { truncated = true; break; }
                        ViewTableRecord v = (ViewTableRecord)t.GetObject(id, OpenMode.ForRead);
                        list.Add(new
                        {
                            name = v.Name,
                            paperspace = v.IsPaperspaceView,
                            center = VwPt(v.CenterPoint),
                            height = v.Height,
                            width = v.Width,
                            target = VwPt(v.Target),
                            viewDirection = VwVec(v.ViewDirection),
                            viewTwist = v.ViewTwist,
                            perspective = v.PerspectiveEnabled,
                            ucsAssociated = v.IsUcsAssociatedToView,
                            ucsName = VwUcsRecordName(t, v.UcsName),
                        });
                    }
                    // Nothing was changed. The commit just ends the read-only transaction before
                    // the result is built.
                    t.Commit();
                    return (object)new { ok = true, count = list.Count, truncated, items = list };
                }
            });
        }

        public object ViewNamedSave(JsonElement args)
        {
            // A null or whitespace-only name is rejected before any document access. Surrounding
            // spaces are trimmed, so " A " is saved as "A".
            string name = (GetS(args, "name", "") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name", hint = "name=视图名，例如 \"一层平面\"" };
            bool overwrite = VwFlag(args, "overwrite", false);
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                Database db = doc.Database;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    // The table is opened for write because either branch below may change it:
                    // overwriting an existing record or adding a new one.
                    ViewTable table = (ViewTable)t.GetObject(db.ViewTableId, OpenMode.ForWrite);
                    // Without overwrite=true an existing name returns kind "exists" and nothing is
                    // written. With it, the existing record keeps its object id and receives the
                    // current view.
                    if (table.Has(name))
                    {
                        if (!overwrite)
                            return (object)new { ok = false, kind = "exists", name, message = "已存在同名视图：" + name, hint = "换个名字，或传 overwrite=true" };
                        ViewTableRecord exist = (ViewTableRecord)t.GetObject(table[name], OpenMode.ForWrite);
                        // The snapshot is marked as paper space when TileMode is false, meaning a
                        // layout is active.
                        var snap = VwCapture(doc.Editor.GetCurrentView(), !db.TileMode, "overwrite:" + name);
                        ApplyViewRecord(exist, snap);
                        t.Commit();
                        return new
                        {
                            ok = true,
                            view = VwViewShape(exist),
                            note = "已覆盖更新视图 \"" + name + "\"。正在编辑的上下文不会被改动。",
                        };
                    }
                    else
                    {
                        // A new record takes its geometry from the current view. It must be added
                        // to the table before AddNewlyCreatedDBObject registers it with the
                        // transaction, and only the final Commit persists it.
                        ViewTableRecord record = new ViewTableRecord();
                        record.Name = name;
                        // 从当前视图继承
                        Editor ed = doc.Editor;
                        ViewTableRecord cur = ed.GetCurrentView();
                        ApplyViewRecord(record, VwCapture(cur, !db.TileMode, "save:" + name));
                        table.Add(record);
                        t.AddNewlyCreatedDBObject(record, true);
                        t.Commit();
                        return new
                        {
                            ok = true,
                            view = VwViewShape(record),
                            note = "已存为命名视图 \"" + name + "\"。",
                        };
                    }
                }
            });
        }

        /// <summary>
        /// Restores a named view. The optional layout argument chooses which layout to activate
        /// first; otherwise a paper-space view switches to its own layout before the view is
        /// applied.
        /// </summary>
        public object ViewNamedRestore(JsonElement args)
        {
            string name = (GetS(args, "name", "") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name" };
            string layoutHint = GetS(args, "layout", "");
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                Database db = doc.Database;
                Editor ed = doc.Editor;
                // The current view is read before any layout switch, so the pushed snapshot
                // describes the state as it was when the call arrived.
                ViewTableRecord cur = ed.GetCurrentView();

                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    ViewTable table = (ViewTable)t.GetObject(db.ViewTableId, OpenMode.ForRead);
                    if (!table.Has(name))
                        return (object)new { ok = false, kind = "not_found", message = "没有这个命名视图：" + name, hint = "view_named_list 看现有视图名" };
                    ViewTableRecord v = (ViewTableRecord)t.GetObject(table[name], OpenMode.ForRead);
                    // Recorded before the view is applied and returned as paperspace, so the reply
                    // describes the named view itself and not the space that ended up active.
                    bool wasPaper = v.IsPaperspaceView;

                    // ① 先把当前状态入栈（给 previous 用）
                    int stackCount = VwPush(doc, VwCapture(cur, !db.TileMode, "named_restore:" + name));

                    // ② 再切布局（显式指定的布局优先，否则按视图自带布局）
                    string resultLayout = null;
                    string layoutNote = "";
                    // An explicit layout wins over the view's own layout. A layout that does not
                    // exist returns not_found; any other exception while switching is only
                    // reported in layoutNote, and the restore continues.
                    if (!string.IsNullOrWhiteSpace(layoutHint))
                    {
                        try
                        {
                            if (!LayoutManager.Current.LayoutExists(layoutHint))
                                return (object)new { ok = false, kind = "not_found", message = "没有这个布局：" + layoutHint };
                            LayoutManager.Current.CurrentLayout = layoutHint;
                            resultLayout = layoutHint;
                        }
                        catch (System.Exception ex)
                        {
                            layoutNote = "切布局失败：" + ex.Message;
                        }
                    }
                    else if (v.IsPaperspaceView)
                    {
                        // 视图里有它自带的布局
                        if (!v.Layout.IsNull)
                        {
                            try
                            {
                                // Only paper-space views with a non-null layout id switch layouts
                                // here. A failure is reported in layoutNote and the view is still
                                // applied. resultLayout reads back the layout that actually became
                                // current.
                                LayoutManager.Current.SetCurrentLayoutId(v.Layout);
                                resultLayout = LayoutManager.Current.CurrentLayout;
                            }
                            catch (System.Exception)
                            {
                                layoutNote = "未能切到视图自带布局，可能取错了布局";
                            }
                        }
                    }

                    // ③ 生效视图（SetCurrentView 是把当前视图切成目标视图的正统做法）
                    try { ed.SetCurrentView(v); }
                    catch (System.Exception ex)
                    {
                        // If SetCurrentView throws, the method returns an engine error without
                        // committing. The transaction only held a read-only open at this point.
                        return (object)new { ok = false, kind = "engine", message = "SetCurrentView 失败：" + ex.Message, hint = "若提示锁冲突，说明有活动命令未结束" };
                    }

                    t.Commit();

                    // The reply reports the view read back after the switch, not the stored
                    // record, so it shows what the editor actually applied.
                    ViewTableRecord after = ed.GetCurrentView();
                    return (object)new
                    {
                        ok = true,
                        name,
                        layoutSwitched = resultLayout,
                        layoutNote,
                        center = VwPt(after.CenterPoint),
                        height = after.Height,
                        width = after.Width,
                        viewDirection = VwVec(after.ViewDirection),
                        paperspace = wasPaper,
                        previousPushed = stackCount > 0,
                        previousDepth = stackCount,
                    };
                }
            });
        }

        /// <summary>
        /// Deletes one named view by exact name. A missing name returns not_found and leaves the
        /// table unchanged.
        /// </summary>
        public object ViewNamedDelete(JsonElement args)
        {
            string name = (GetS(args, "name", "") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name" };
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                Database db = doc.Database;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    ViewTable table = (ViewTable)t.GetObject(db.ViewTableId, OpenMode.ForWrite);
                    if (!table.Has(name))
                        return (object)new { ok = false, kind = "not_found", message = "没有这个命名视图：" + name };
                    ViewTableRecord exist = (ViewTableRecord)t.GetObject(table[name], OpenMode.ForWrite);
                    // Erase marks the record as erased, and the commit makes it final. Listings
                    // then skip its id through the IsErased check.
                    exist.Erase();
                    t.Commit();
                    return new { ok = true, name, deleted = true };
                }
            });
        }

        // ============================================================
        // 当前视图：缩放 + 朝向 + 视觉样式
        // ============================================================

        public object ViewZoom(JsonElement args)
        {
            // An empty mode means "extents". Other values are trimmed and lowercased, so " Window
            // " selects window.
            string modeRaw = GetS(args, "mode", "");
            string mode = string.IsNullOrWhiteSpace(modeRaw) ? "extents" : modeRaw.Trim().ToLowerInvariant();
            double margin = GetD(args, "margin", 0.05);
            // margin must lie in 0..0.5 (default 0.05). Anything else is rejected before the
            // document is touched.
            if (margin < 0 || margin > 0.5)
                return new { ok = false, kind = "invalid_input", message = "margin 需要在 0..0.5 之间" };
            // factor is only read by center mode. It defaults to 2.0 and is replaced by 2.0 there
            // if it is not positive.
            double factor = GetD(args, "factor", 2.0);

            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                Database db = doc.Database;
                Editor ed = doc.Editor;

                // Captured before the zoom so the reply can show both the before and after shapes.
                ViewTableRecord before = ed.GetCurrentView();

                switch (mode)
                {
                    case "extents":
                        // Extents and all are run as ZOOM commands through Editor.Command. The
                        // underscore-prefixed options are the language-independent forms of the
                        // command and its keywords.
                        ed.Command("_.ZOOM", "_E");
                        break;
                    case "all":
                        ed.Command("_.ZOOM", "_A");
                        break;
                    case "previous":
                        // previous does not issue ZOOM Previous. It pops this drawing's own
                        // snapshot stack, which in this code is filled by view_named_restore and
                        // view_set_direction. An empty or missing stack returns not_found.
                        string key = VwDocKey(doc);
                        Stack<VwSnapshot> stack;
                        if (!VwPrevStack.TryGetValue(key, out stack) || stack.Count == 0)
                            return new { ok = false, kind = "not_found", message = "没有上一个视图可回——" };
                        // Pop removes the snapshot, so repeated previous calls walk further back
                        // until the stack is empty.
                        VwSnapshot snap = stack.Pop();
                        VwApply(ed, snap);
                        break;
                    case "window":
                        {
                            // Both corners are required. If either is missing or malformed,
                            // invalid_input is returned before ZOOM is issued.
                            Point3d? p1 = VwPoint3(args, "p1", 0.0);
                            Point3d? p2 = VwPoint3(args, "p2", 0.0);
                            if (p1 == null || p2 == null)
                                return new { ok = false, kind = "invalid_input", message = "window 模式需要 p1:[x,y] 和 p2:[x,y]" };
                            ed.Command("_.ZOOM", "_W", p1.Value, p2.Value);
                        }
                        break;
                    case "center":
                        {
                            Point3d? target = VwPoint3(args, "center", 0.0);
                            if (target == null)
                                return new { ok = false, kind = "invalid_input", message = "center 模式需要 center:[x,y] 或 [x,y,z]" };
                            // factor 的合法性
                            if (factor <= 0) factor = 2.0;
                            // By this point factor is positive, because a non-positive value was
                            // reset to 2.0 just above. ZOOM Center receives the point and that
                            // factor as a magnification ("2X").
                            ed.Command("_.ZOOM", "_C", target.Value, factor.ToString(System.Globalization.CultureInfo.InvariantCulture) + "X");
                        }
                        break;
                    default:
                        return new { ok = false, kind = "invalid_input", message = "mode 只能是 extents / all / previous / center / window" };
                }

                // The view is read back after the command or snapshot has been applied, so the
                // reply reflects the view actually reached.
                ViewTableRecord after = ed.GetCurrentView();
                return new { ok = true, mode, before = VwViewShape(before), after = VwViewShape(after) };
            });
        }

        /// <summary>
        /// Turns the camera to a preset or custom direction around the current target, resets twist
        /// to zero and recentres the view. The view before the change is pushed so view_zoom
        /// previous can return to it.
        /// </summary>
        public object ViewSetDirection(JsonElement args)
        {
            string kindRaw = GetS(args, "kind", "");
            string kind = (kindRaw ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(kind))
                return new { ok = false, kind = "invalid_input", message = "缺少 kind", hint = "top/front/right/left/back/bottom/swiso/seiso/neiso/nwiso/custom" };

            // ViewDirection points from the target toward the viewer. top = +Z looks down, front =
            // −Y looks from the −Y side toward +Y, and right = +X looks from the +X side.
            Vector3d dir;
            switch (kind)
            {
                case "top":
                    dir = Vector3d.ZAxis;
                    break;
                case "bottom":
                    dir = -Vector3d.ZAxis;
                    break;
                case "front":
                    dir = -Vector3d.YAxis;
                    break;
                case "back":
                    dir = Vector3d.YAxis;
                    break;
                case "right":
                    dir = Vector3d.XAxis;
                    break;
                case "left":
                    dir = -Vector3d.XAxis;
                    break;
                // The four isometric presets put the viewer above the XY plane in the quadrant
                // given by their X and Y signs. neiso (1,1,1), for example, looks down from the
                // +X,+Y side.
                case "neiso":
                    dir = new Vector3d(1, 1, 1);
                    break;
                case "nwiso":
                    dir = new Vector3d(-1, 1, 1);
                    break;
                case "seiso":
                    dir = new Vector3d(1, -1, 1);
                    break;
                case "swiso":
                    dir = new Vector3d(-1, -1, 1);
                    break;
                case "custom":
                    {
                        // custom takes dir:[x,y,z] first. Otherwise dx, dy and dz must all be
                        // present; their NaN defaults flag a missing part, and any missing one
                        // gives invalid_input.
                        Vector3d? v = VwVector3(args, "dir");
                        if (v == null)
                        {
                            double dx = GetD(args, "dx", double.NaN);
                            double dy = GetD(args, "dy", double.NaN);
                            double dz = GetD(args, "dz", double.NaN);
                            if (double.IsNaN(dx) || double.IsNaN(dy) || double.IsNaN(dz))
                                return new { ok = false, kind = "invalid_input", message = "custom 需要 dx/dy/dz（或 dir:[x,y,z]）" };
                            v = new Vector3d(dx, dy, dz);
                        }
                        dir = v.Value;
                        break;
                    }
                default:
                    return new { ok = false, kind = "invalid_input", message = "未知 kind：" + kind, hint = "top/front/right/left/back/bottom/swiso/seiso/neiso/nwiso/custom" };
            }
            // A zero vector, such as custom (0,0,0), cannot be normalised and is rejected here.
            // Presets always pass this check.
            if (dir.Length < GeomTolDet)
                return new { ok = false, kind = "invalid_input", message = "视向向量长度为 0" };
            // The direction is stored normalised. Example: neiso (1,1,1) becomes about (0.577,
            // 0.577, 0.577).
            dir = dir.GetNormal();
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
                Database db = doc.Database;
                Editor ed = doc.Editor;
                string key = VwDocKey(doc);

                // cur is the view to remember; clone is read separately so the changes below leave
                // the snapshot's source untouched.
                ViewTableRecord cur = ed.GetCurrentView();


                ViewTableRecord clone = ed.GetCurrentView();

                clone.ViewDirection = dir;
                // Twist is forced to 0, so a rotated view comes back upright in the new direction.
                clone.ViewTwist = 0;

                // 依据当前 target 和新视向重设 center（center 是 DCS 坐标，DCS 原点即 target，所以置零）
                clone.CenterPoint = Point2d.Origin;

                // The push happens before SetCurrentView. The catch below pops it again, so a
                // failed switch leaves no history entry.
                int stackCount = VwPush(doc, VwCapture(cur, !db.TileMode, "set_direction:" + kind));

                // SetCurrentView 是切视图（改当前视图），不再发 _VIEW 命令
                try
                {
                    ed.SetCurrentView(clone);
                }
                catch (System.Exception ex)
                {
                    // Pops the entry pushed just above, if the stack still holds one, so the
                    // history stays as it was before this call.
                    Stack<VwSnapshot> stack;
                    if (VwPrevStack.TryGetValue(key, out stack) && stack.Count > 0) stack.Pop();
                    return (object)new { ok = false, kind = "engine", message = "SetCurrentView 失败：" + ex.Message };
                }
                // Read back after the switch. The reply's viewDirection can therefore differ
                // slightly from requested when the editor adjusts the view.
                var audio = ed.GetCurrentView();
                return new
                {
                    ok = true,
                    kind,
                    requested = VwVec(dir),
                    viewDirection = VwVec((Vector3d)audio.ViewDirection),
                    center = VwPt(audio.CenterPoint),
                    height = audio.Height,
                    previousPushed = stackCount > 0,
                };
            });
        }

        /// <summary>
        /// Sets the current viewport's visual style, looked up by handle or by name. If neither
        /// matches, it returns substring candidates and the full list of styles.
        /// </summary>
        public object ViewVisualStyle(JsonElement args)
        {
            string wantName = (GetS(args, "name", "") ?? "").Trim();
            string wantStyleIdRaw = GetS(args, "styleId", "");
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
                Database db = doc.Database;
                Editor ed = doc.Editor;

                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    DBDictionary dict = (DBDictionary)t.GetObject(db.VisualStyleDictionaryId, OpenMode.ForRead);
                    var all = new List<(string name, ObjectId id)>();
                    int iid = 0;
                    // Dictionary entries are collected into a list. The loop stops after the
                    // 1001st entry, so larger dictionaries are only partly searched.
                    foreach (DBDictionaryEntry e in dict)
                    {
                        iid++;
                        all.Add((e.Key, e.Value));
                        if (iid > 1000) break;
                    }

                    ObjectId pick = ObjectId.Null;
                    string pickName = null;
                    string wantId = (wantStyleIdRaw ?? "").Trim();
                    foreach (var s in all)
                    {
                        // A match is either the handle's string form or the key name, both
                        // compared case-insensitively. The first entry that matches wins; an empty
                        // name or id never matches.
                        bool idHit = wantId.Length > 0 && string.Equals(s.id.Handle.ToString(), wantId, StringComparison.OrdinalIgnoreCase);
                        bool nameHit = wantName.Length > 0 && string.Equals(s.name, wantName, StringComparison.OrdinalIgnoreCase);
                        if (idHit || nameHit)
                        {
                            pick = s.id;
                            pickName = s.name;
                            break;
                        }
                    }

                    // No match: candidates are the style names that contain wantName, ignoring
                    // case. They stay empty when no name was given, for example when only a
                    // styleId was passed.
                    if (pick.IsNull)
                    {
                        var candidates = wantName.Length == 0
                            ? new string[0]
                            : all.Where(s => s.name.IndexOf(wantName, StringComparison.OrdinalIgnoreCase) >= 0).Select(s => s.name).ToArray();
                        t.Commit();
                        return (object)new
                        {
                            ok = false,
                            kind = "not_found",
                            message = "没有这个视觉样式：" + wantName,
                            hint = "为什么找不到：(1) 视觉样式来自产品的内置生产 (2) 统一用标准小写英文名 (wireframe/hidden/realistic/conceptual/basic)",
                            candidates,
                            availableStyles = all.Select(s => new { s.name, describes = VwStyleDesc(s.name) }).ToArray(),
                        };
                    }

                    // The style is written onto the current viewport record.
                    // UpdateTiledViewportsFromDatabase then carries that database change to the
                    // displayed tiled viewports.
                    ViewportTableRecord vp = (ViewportTableRecord)t.GetObject(db.CurrentViewportTableRecordId, OpenMode.ForWrite);
                    vp.VisualStyleId = pick;
                    t.Commit();
                    ed.UpdateTiledViewportsFromDatabase();
                    return (object)new { ok = true, name = pickName, styleId = pick.Handle.ToString() };
                }
            });
        }

        // ============================================================
        // 模型 / 布局
        // ============================================================

        public object ViewTilemode(JsonElement args)
        {
            // paper=true (the default) asks for layout space, which is TileMode false; paper=false
            // asks for model space, which is TileMode true.
            bool paper = VwFlag(args, "paper", true);
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
                Database db = doc.Database;
                Editor ed = doc.Editor;

                bool before = db.TileMode;
                string via = "db.TileMode";
                System.Exception firstError = null;
                try
                {
                    // The first attempt writes the database property directly. If that throws, the
                    // error is kept in firstError and the TILEMODE system variable is tried
                    // instead.
                    db.TileMode = !paper;
                }
                catch (System.Exception ex)
                {
                    // 直接写数据库被拒时，退到系统变量
                    firstError = ex;
                    via = "SetSystemVariable";
                    try
                    {
                        // TILEMODE is a short integer: 1 is model space and 0 is layout space. If
                        // this also throws, both error messages are returned as an engine failure.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("TILEMODE", (short)(!paper ? 1 : 0));
                    }
                    catch (System.Exception ex2)
                    {
                        return new { ok = false, kind = "engine", message = "切换 TILEMODE 失败：" + ex.Message + " / " + ex2.Message, hint = "模型⇄布局切换在有活动命令/命令行等待输入时会被拒绝，先让它空闲再试" };
                    }
                }
                // Refresh errors are ignored on purpose. Whether the switch took effect is decided
                // by the read-back below, not by this call.
                try { ed.UpdateTiledViewportsFromDatabase(); }
                catch (System.Exception) { }

                // 读回确认
                bool tileAfter = db.TileMode;
                object sysVar = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TILEMODE");
                // ok is true only when the TileMode read back matches the request. A write that
                // raised no error but did not take effect is still reported as an engine failure.
                bool ok = tileAfter == !paper;
                return new
                {
                    ok,
                    kind = ok ? null : "engine",
                    message = ok ? null : "写了 TILEMODE，但读回值不一致（内核拒绝切换）",
                    hint = ok ? null : "确认没有活动命令；图纸空间下还要有可用的布局",
                    paperRequested = paper,
                    paper = !tileAfter,
                    tilemode = sysVar == null ? null : sysVar.ToString(),
                    before,
                    via,
                    firstError = firstError == null ? null : firstError.Message,
                    currentSpace = tileAfter ? "model" : "paper",
                };
            });
        }

        // ============================================================
        // UCS
        // ============================================================

        public object UcsNamedList(JsonElement args)
        {
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
                Database db = doc.Database;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    UcsTable table = (UcsTable)t.GetObject(db.UcsTableId, OpenMode.ForRead);
                    // Ucsname is the id of the named UCS that is current. It is null when the
                    // current UCS is not a named record, and then no item has isCurrent set.
                    ObjectId currentId = db.Ucsname;
                    var list = new List<object>();
                    bool truncated = false;
                    // The same rules as the named-view listing apply: erased ids are skipped,
                    // there is a cap of 200 items, and the truncated flag is set when the cap is
                    // reached.
                    foreach (ObjectId id in table)
                    {
                        if (id.IsErased) continue;
                        if (list.Count >= 200) { truncated = true; break; }
                        UcsTableRecord u = (UcsTableRecord)t.GetObject(id, OpenMode.ForRead);
                        list.Add(new
                        {
                            name = u.Name,
                            origin = VwPt(u.Origin),
                            xAxis = VwVec(u.XAxis),
                            yAxis = VwVec(u.YAxis),
                            isWorld = VwIsWorldUcs(u.Origin, u.XAxis, u.YAxis),
                            isCurrent = !currentId.IsNull && currentId == id,
                        });
                    }
                    // Besides the table, the reply gives the current UCS origin and axes taken
                    // from the database, which apply even when it has no name.
                    t.Commit();
                    return (object)new
                    {
                        ok = true,
                        count = list.Count,
                        truncated,
                        items = list,
                        currentUcsId = currentId.IsNull ? null : currentId.Handle.ToString(),
                        currentOrigin = VwPt(db.Ucsorg),
                        currentXAxis = VwVec(db.Ucsxdir),
                        currentYAxis = VwVec(db.Ucsydir),
                    };
                }
            });
        }

        /// <summary>
        /// Saves an explicitly given origin and axes as a named UCS. The axes are made orthonormal
        /// first; the current UCS is never read or changed.
        /// </summary>
        public object UcsNamedSave(JsonElement args)
        {
            string name = (GetS(args, "name", "") ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name" };
            // "World" is rejected in any letter case, because it is the reserved name of the world
            // coordinate system.
            if (string.Equals(name, "World", StringComparison.OrdinalIgnoreCase))
                return new { ok = false, kind = "invalid_input", message = "World 是保留名，不能自定义" };

            Point3d? origin = VwPoint3(args, "origin", 0.0);
            Vector3d? xAxis = VwVector3(args, "xAxis");
            Vector3d? yAxis = VwVector3(args, "yAxis");
            if (origin == null || xAxis == null || yAxis == null)
                return new { ok = false, kind = "invalid_input", message = "需要 origin / xAxis / yAxis（各 3 个数）", hint = "例如 {name:\"轴网A\",origin:[10,20,0],xAxis:[1,0,0],yAxis:[0,1,0]}" };
            // Axes shorter than GeomTolAng cannot be normalised and are rejected before any
            // orthogonalisation.
            if (xAxis.Value.Length < GeomTolAng || yAxis.Value.Length < GeomTolAng)
                return new { ok = false, kind = "invalid_input", message = "xAxis/yAxis 长度不能为 0" };

            // 正交化：x 归一，y 去掉在 x 上的分量，z = x × y
            Vector3d x = xAxis.Value.GetNormal();
            Vector3d yRaw = yAxis.Value;
            // Compares unit vectors: an absolute cosine above 0.999, an angle within about 2.6° of
            // parallel or antiparallel, cannot span a plane.
            if (Math.Abs(x.DotProduct(yRaw.GetNormal())) > 0.999)
                return new { ok = false, kind = "invalid_input", message = "xAxis 与 yAxis 近似平行，无法构成坐标系" };
            // Gram-Schmidt step. Example: xAxis (2,0,0) becomes x = (1,0,0); yAxis (1,1,0) has dot
            // 1, so y = (1,1,0) − (1,0,0) = (0,1,0), and z = (0,0,1).
            Vector3d y = (yRaw - x * x.DotProduct(yRaw)).GetNormal();
            // z is only reported. The record stores X and Y, and Z follows from them as x × y.
            Vector3d z = x.CrossProduct(y);
            bool overwrite = VwFlag(args, "overwrite", false);

            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开图纸" };
                Database db = doc.Database;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    // Overwriting keeps the existing record and its id and changes only the origin
                    // and axes. Without overwrite=true an existing name returns "exists"
                    // unchanged.
                    UcsTable table = (UcsTable)t.GetObject(db.UcsTableId, OpenMode.ForWrite);
                    bool exists = table.Has(name);
                    if (exists && !overwrite)
                        return (object)new { ok = false, kind = "exists", name, message = "已存在同名 UCS：" + name, hint = "传 overwrite=true 覆盖" };

                    UcsTableRecord record;
                    // Both branches end with the same origin and axis writes. Only a new record
                    // has to be added to the table and registered with the transaction.
                    if (exists)
                    {
                        record = (UcsTableRecord)t.GetObject(table[name], OpenMode.ForWrite);
                    }
                    else
                    {
                        record = new UcsTableRecord();
                        record.Name = name;
                    }
                    record.Origin = origin.Value;
                    record.XAxis = x;
                    record.YAxis = y;
                    // Add and then AddNewlyCreatedDBObject, in that order, are needed only for a
                    // new record; an opened existing one is already database-resident.
                    if (!exists)
                    {
                        table.Add(record);
                        t.AddNewlyCreatedDBObject(record, true);
                    }
                    t.Commit();
                    // normalized is true when either input axis differs from the axis stored.
                    // Example: xAxis (2,0,0) is stored as (1,0,0), which sets it.
                    return (object)new
                    {
                        ok = true,
                        name,
                        overwrote = exists,
                        origin = VwPt(origin.Value),
                        xAxisUsed = VwVec(x),
                        yAxisUsed = VwVec(y),
                        zAxisDerived = VwVec(z),
                        normalized = !xAxis.Value.IsEqualTo(x) || !yAxis.Value.IsEqualTo(y),
                    };
                }
            });
        }
    }
}
