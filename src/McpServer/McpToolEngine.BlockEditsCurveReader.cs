/*
 * Exposes block-definition edits and a flat 2D curve reader to the tool engine's JSON handlers.
 * Each public handler checks its JSON arguments first, then runs inside RunInDoc on the active
 * document. There it opens a transaction on the drawing database and returns either an anonymous
 * success object or an EditFail result carrying a kind, a message and a hint. Every early return
 * comes before Commit, so the disposed transaction leaves the drawing unchanged. The geometry
 * helpers turn a Line, Arc, Circle or straight-segment Polyline into a GeCurve flattened to XY
 * with one stored Z. They then split it into GePiece segments whose local fraction maps back to a
 * position along the whole curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    // ================= 块定义：重定义 / 写出 / 改名 / 删除 =================

    // block_redefine：用给定实体的克隆替换块定义内容（按 base 点平移），并刷新所有引用
    public object BlockRedefine(JsonElement args)
    {
        string name = GetS(args, "name", "");
        List<string> handles = ParseNameArray(args, "handles");
        double baseX = GetD(args, "baseX", 0d);
        double baseY = GetD(args, "baseY", 0d);
        double baseZ = GetD(args, "baseZ", 0d);
        // Argument checks run before RunInDoc, so bad input never opens the document or a
        // transaction.
        if (string.IsNullOrWhiteSpace(name))
            return EditFail("invalid_input", "缺少 name", null);
        if (handles.Count == 0)
            return EditFail("invalid_input", "需要 handles（至少一个实体，作为新的块内容）", "先把要放进块的图元画好，再用 entity_query 取句柄");

        return RunInDoc<object>(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return EditFail("no_document", "没有打开的图纸", null);
            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // When OpenUserBlock returns null, fail already holds the error result to return
                // unchanged.
                BlockTableRecord btr = OpenUserBlock(tr, bt, name, OpenMode.ForWrite, out var fail);
                if (btr == null) return fail;
                // The id is kept because it is needed after the first commit, for the second
                // transaction, and for the self-reference test below.
                ObjectId btrId = btr.ObjectId;

                var missing = new List<string>();
                // Handles that do not resolve are collected in missing; ids that open as
                // non-entities are added further down, and the list is returned with the result.
                List<ObjectId> ids = ResolveHandleIds(db, handles, missing);
                if (ids.Count == 0)
                    return EditFail("not_found", "没有一个句柄可用", "missing: " + string.Join(",", missing));

                var clones = new List<Entity>();
                foreach (ObjectId id in ids)
                {
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) { missing.Add(id.Handle.ToString()); continue; }
                    // This check runs before anything is erased, so returning here discards the
                    // uncommitted transaction and the block keeps its old content.
                    if (ent is BlockReference blockRef && blockRef.BlockTableRecord == btrId)
                    {
                        foreach (Entity made in clones) made.Dispose();
                        return EditFail("invalid_input", "来源里有引用本块自身的块参照，重定义会形成自引用（CAD 会直接拒）", null);
                    }
                    // Only the copies go into the block; the source entities stay where they are
                    // in the drawing.
                    var clone = (Entity)ent.Clone();
                    // The shift is skipped when every base component is within GeomTolDet. With
                    // base (100,50,0), a clone point at (110,60,0) ends up at (10,10,0) in block
                    // coordinates.
                    if (Math.Abs(baseX) > GeomTolDet || Math.Abs(baseY) > GeomTolDet || Math.Abs(baseZ) > GeomTolDet)
                        clone.TransformBy(Matrix3d.Displacement(new Vector3d(-baseX, -baseY, -baseZ)));
                    clones.Add(clone);
                }
                if (clones.Count == 0)
                    return EditFail("not_found", "给定句柄里没有一个能作为块内容的实体", "missing: " + string.Join(",", missing));

                // The origin is read before any change and returned with the result; this method
                // never alters it.
                Point3d origin = btr.Origin;
                var oldIds = new List<ObjectId>();
                // Ids are copied out first so that erasing does not happen while the record itself
                // is being enumerated.
                foreach (ObjectId oid in btr) oldIds.Add(oid);
                foreach (ObjectId oid in oldIds)
                {
                    // Already-erased ids are not opened, and non-entities are skipped. The
                    // reported removed count is still oldIds.Count.
                    var old = tr.GetObject(oid, OpenMode.ForWrite, false) as Entity;
                    if (old != null) old.Erase();
                }

                var added = new List<string>();
                foreach (Entity newEnt in clones)
                {
                    // The entity must be appended and then registered with the transaction, and
                    // its handle is read only after the append.
                    btr.AppendEntity(newEnt);
                    tr.AddNewlyCreatedDBObject(newEnt, true);
                    added.Add(newEnt.Handle.ToString());
                }
                // The new content is committed before references are refreshed in a separate
                // transaction, so the refresh sees the new definition.
                tr.Commit();

                int refreshed = 0;
                using (var tr2 = db.TransactionManager.StartTransaction())
                {
                    var def = (BlockTableRecord)tr2.GetObject(btrId, OpenMode.ForRead);
                    // With directOnly true, only references placed directly from this definition
                    // are touched; references nested in other blocks are not visited.
                    foreach (ObjectId refId in def.GetBlockReferenceIds(true, false))
                    {
                        var refEnt = tr2.GetObject(refId, OpenMode.ForWrite, false) as Entity;
                        if (refEnt == null) continue;
                        try
                        {
                            // Each reference is marked for redraw on its own. A failure is
                            // swallowed and not counted, so referencesRefreshed can be lower than
                            // the number of references.
                            refEnt.RecordGraphicsModified(true);
                            refreshed++;
                        }
                        catch { }
                    }
                    tr2.Commit();
                }
                // A failed regen is ignored because the edit is already committed.
                try { doc.Editor.Regen(); } catch { }

                return new
                {
                    ok = true,
                    name,
                    added,
                    addedCount = added.Count,
                    removed = oldIds.Count,
                    referencesRefreshed = refreshed,
                    missing,
                    basePoint = new[] { baseX, baseY, baseZ },
                    blockOrigin = new[] { origin.X, origin.Y, origin.Z }
                };
            }
        });
    }

    // block_wblock：把块定义写出为独立 DWG
    public object BlockWblock(JsonElement args)
    {
        string name = GetS(args, "name", "");
        string path = GetS(args, "path", "");
        // Any nonzero number counts as overwrite.
        bool overwrite = GetI(args, "overwrite", 0) != 0;
        if (string.IsNullOrWhiteSpace(name))
            return EditFail("invalid_input", "缺少 name", null);
        if (string.IsNullOrWhiteSpace(path))
            return EditFail("invalid_input", "缺少 path（目标 DWG 全路径）", "例如 E:\\out\\KZ1.dwg");

        return RunInDoc<object>(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return EditFail("no_document", "没有打开的图纸", null);
            Database db = doc.Database;

            string fullPath;
            // A relative path is resolved against the process's current directory.
            try { fullPath = Path.GetFullPath(path); }
            catch (Exception ex) { return EditFail("invalid_input", "path 不是合法路径：" + ex.Message, null); }
            if (File.Exists(fullPath) && !overwrite)
                return EditFail("file_exists", "目标文件已存在：" + fullPath, "确认要覆盖请传 overwrite:true");
            string dir = Path.GetDirectoryName(fullPath);
            // An empty directory part, as for a bare root, skips the existence test.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                return EditFail("invalid_input", "目标目录不存在：" + dir, null);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = OpenUserBlock(tr, bt, name, OpenMode.ForRead, out var fail);
                if (btr == null) return fail;
                ObjectId btrId = btr.ObjectId;
                // Only direct references are counted, and only for the report.
                int refCount = btr.GetBlockReferenceIds(true, false).Count;
                // The read transaction ends here; Wblock builds a separate database from the
                // definition id alone.
                tr.Commit();

                Database outDb = null;
                try
                {
                    outDb = db.Wblock(btrId);
                    // The file is always saved in the AC1032 DWG format, whatever format the
                    // source drawing uses.
                    outDb.SaveAs(fullPath, DwgVersion.AC1032);
                }
                catch (Exception ex)
                {
                    return EditFail("engine", "写出 DWG 失败：" + ex.Message, "确认文件没被 AutoCAD 或其它进程占用，且当前账号对该目录有写权限");
                }
                finally
                {
                    // The temporary database is disposed on both the success and failure paths,
                    // and a dispose error cannot replace the result already chosen.
                    if (outDb != null)
                    {
                        try { outDb.Dispose(); } catch { }
                    }
                }

                // bytes comes back as null if the file is not found after the save.
                var fi = new FileInfo(fullPath);
                return new
                {
                    ok = true,
                    name,
                    path = fullPath,
                    bytes = fi.Exists ? fi.Length : (long?)null,
                    referencesInDrawing = refCount,
                    hint = "WBLOCK 出来的文件把块内容放在模型空间，块定义名不随之带出"
                };
            }
        });
    }

    // block_rename：块定义改名
    public object BlockRename(JsonElement args)
    {
        string from = GetS(args, "from", "");
        string to = GetS(args, "to", "");
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
            return EditFail("invalid_input", "需要 from 与 to", null);

        return RunInDoc<object>(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return EditFail("no_document", "没有打开的图纸", null);
            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                // The checks run in a fixed order, so a missing source is reported before
                // identical or colliding names.
                if (!bt.Has(from))
                    return EditFail("not_found", "没有这个块定义：" + from, "先用 block_list 看现有块名");
                if (string.Equals(from, to, StringComparison.Ordinal))
                    return EditFail("invalid_input", "新旧名字相同", null);
                if (bt.Has(to))
                    return EditFail("duplicate_name", "已有同名块定义：" + to, "换一个名字，或先 block_delete + PURGE 掉旧记录");
                // OpenUserBlock can still refuse a name that passed the checks above, and then its
                // own fail result is returned.
                BlockTableRecord btr = OpenUserBlock(tr, bt, from, OpenMode.ForWrite, out var fail);
                if (btr == null) return fail;
                try
                {
                    // An invalid new name throws on assignment, which skips Commit, so the rename
                    // is discarded and reported as an engine failure.
                    btr.Name = to;
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    return EditFail("engine", "改名失败：" + ex.Message, "块名不能含 < > / \\ \" : ; ? * | , = ` 等字符，且不能与已有块重名");
                }
                return new { ok = true, from = from, to = to };
            }
        });
    }

    // block_delete：删除没有引用的块定义
    public object BlockDelete(JsonElement args)
    {
        string name = GetS(args, "name", "");
        if (string.IsNullOrWhiteSpace(name))
            return EditFail("invalid_input", "缺少 name", null);

        return RunInDoc<object>(() =>
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return EditFail("no_document", "没有打开的图纸", null);
            Database db = doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (!bt.Has(name))
                    return EditFail("not_found", "没有这个块定义：" + name, null);
                BlockTableRecord btr = OpenUserBlock(tr, bt, name, OpenMode.ForWrite, out var fail);
                if (btr == null) return fail;

                // With directOnly false and forceValidity true, references nested inside other
                // block definitions also count, so any live use blocks the delete.
                ObjectIdCollection refs = btr.GetBlockReferenceIds(false, true);
                if (refs.Count > 0)
                    return EditFail("in_use", "块 " + name + " 还有 " + refs.Count.ToString() + " 处引用，拒绝删除",
                        "先删/炸开这些引用（entity_query 按块名过滤），或改用 block_redefine");
                // References that are erased but still tracked also block the delete, so the
                // record is erased only when both counts are zero.
                ObjectIdCollection erasedRefs = btr.GetErasedBlockReferenceIds();
                if (erasedRefs.Count > 0)
                    return EditFail("in_use",
                        "块 " + name + " 有 " + erasedRefs.Count.ToString() + " 处**已删除但未清理**的引用（引用实体已经 erase 过，但 AutoCAD 还留着记录）",
                        "这几处引用已经删过了，**不需要**再删；purge 也清不掉（实测 purged=0）。这类残留记录通常在图纸保存并重新打开后消失 —— 若你确认引用都已删除，保存后重开再试；仍不行就说明还有隐藏引用（比如块在块定义内部被嵌套）");
                try
                {
                    // Erase marks the record as deleted inside this transaction, and the mark
                    // becomes permanent only through the following Commit.
                    btr.Erase();
                    tr.Commit();
                }
                catch (Exception ex)
                {
                    return EditFail("engine", "删除块定义失败：" + ex.Message, null);
                }
                return new { ok = true, name, erased = true, hint = "记录已标记删除；同名的记录名仍占用，要立刻重建同名块请先执行 purge" };
            }
        });
    }

    // ================= geom_edit：二维曲线参数化切割 =================

    private static Point3d GeP3(GeP2 p, double z) => new Point3d(p.X, p.Y, z);
    /// <summary>
    /// Z is dropped here; GeCurve keeps a single Z for the whole curve instead.
    /// </summary>
    private static GeP2 GeP2Of(Point3d p) => new GeP2(p.X, p.Y);
    private static double GeNorm2Pi(double a)
    {
        // The C# remainder keeps the sign of the dividend, so negatives are shifted up: -π/2
        // becomes 3π/2, and 5π becomes π.
        a %= GeomTwoPi;
        if (a < 0) a += GeomTwoPi;
        return a;
    }
    private static double GeDeg(double rad) { return rad * 180.0 / Math.PI; }

    private static Dictionary<string, object?> GeUnsupported(string message)
        => EditFail("unsupported", message,
            "几何编辑不经过命令行，只支持 Line/Arc/Circle/Polyline（纯直线段）；其它类型请先 EXPLODE，或改用命令通道工具");

    private static bool GeNormalIsPlusZ(Vector3d n, out string why)
    {
        why = null;
        // The normal counts as ±Z only when both X and Y are within GeomTolLen; the sign of Z is
        // tested next.
        if (Math.Abs(n.X) > GeomTolLen || Math.Abs(n.Y) > GeomTolLen)
        {
            why = "曲线平面法向不是 ±Z（" + n.X.ToString("F6", CultureInfo.InvariantCulture) + "," +
                  n.Y.ToString("F6", CultureInfo.InvariantCulture) + "," + n.Z.ToString("F6", CultureInfo.InvariantCulture) +
                  "），本实现只做 XY 平面内的几何";
            return false;
        }
        if (n.Z < 0)
        {
            why = "曲线法向为 -Z（镜像圆弧）：StartAngle/EndAngle 的旋向与 +Z 相反，本实现不支持";
            return false;
        }
        return true;
    }

    /// <summary>
    /// On failure this returns null and sets errKind and errMsg; on success both stay null.
    /// </summary>
    private static GeCurve GeReadCurve(Transaction tr, ObjectId id, out string errKind, out string errMsg)
    {
        errKind = null;
        errMsg = null;
        Entity e;
        try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
        catch (Exception ex) { errKind = "engine"; errMsg = "打开实体失败：" + ex.Message; return null; }
        if (e == null) { errKind = "not_found"; errMsg = "该句柄不是实体"; return null; }
        // Handle, layer and colour are copied before the type test so that every kind carries
        // them.
        var c = new GeCurve { Id = id, Handle = e.Handle.ToString(), Layer = e.Layer, ColorIndex = e.ColorIndex };
        try
        {
            if (e is Line ln)
            {
                var p1 = ln.StartPoint; var p2 = ln.EndPoint;
                // Both ends must share Z within GeomTolLen, and the start point's Z becomes the
                // curve's Z.
                if (Math.Abs(p1.Z - p2.Z) > GeomTolLen)
                {
                    errKind = "unsupported";
                    errMsg = "Line 两端标高不同（Z=" + p1.Z.ToString("F6", CultureInfo.InvariantCulture) + " / " +
                             p2.Z.ToString("F6", CultureInfo.InvariantCulture) + "），是三维斜线，本实现按 XY 平面几何处理";
                    return null;
                }
                c.Kind = GeKind.Line; c.Z = p1.Z;
                c.Verts.Add(GeP2Of(p1)); c.Verts.Add(GeP2Of(p2));
            }
            else if (e is Arc ar)
            {
                if (!GeNormalIsPlusZ(ar.Normal, out errMsg)) { errKind = "unsupported"; return null; }
                if (ar.Radius <= GeomTolLen) { errKind = "invalid_geometry"; errMsg = "圆弧半径接近 0"; return null; }
                // The sweep runs counter-clockwise from start to end. Start 3π/2 and end π/2 give
                // -π, which normalizes to π.
                double sw = GeNorm2Pi(ar.EndAngle - ar.StartAngle);
                // Equal start and end angles normalize to 0, not a full turn, so they are rejected
                // rather than read as a circle.
                if (sw < GeomTolAng) { errKind = "invalid_geometry"; errMsg = "圆弧起止角相同（退化），无法参数化"; return null; }
                c.Kind = GeKind.Arc; c.Z = ar.Center.Z;
                c.Center = GeP2Of(ar.Center); c.R = ar.Radius; c.A0 = ar.StartAngle; c.Sweep = sw;
            }
            else if (e is Circle ci)
            {
                if (!GeNormalIsPlusZ(ci.Normal, out errMsg)) { errKind = "unsupported"; return null; }
                if (ci.Radius <= GeomTolLen) { errKind = "invalid_geometry"; errMsg = "圆半径接近 0"; return null; }
                c.Kind = GeKind.Circle; c.Z = ci.Center.Z;
                // A circle is stored as a full 2π sweep starting at angle 0.
                c.Center = GeP2Of(ci.Center); c.R = ci.Radius; c.A0 = 0; c.Sweep = GeomTwoPi;
            }
            else if (e is Polyline pl)
            {
                if (!GeNormalIsPlusZ(pl.Normal, out errMsg)) { errKind = "unsupported"; return null; }
                int n = pl.NumberOfVertices;
                if (n < 2) { errKind = "invalid_geometry"; errMsg = "多段线顶点数 < 2"; return null; }
                for (int i = 0; i < n; i++)
                {
                    // A single bulge beyond GeomTolDet rejects the whole polyline, not just that
                    // segment.
                    double b = pl.GetBulgeAt(i);
                    if (Math.Abs(b) > GeomTolDet)
                    {
                        errKind = "unsupported";
                        errMsg = "Polyline 第 " + i + " 个顶点带 bulge=" + b.ToString("R", CultureInfo.InvariantCulture) +
                                 "（圆弧段），本实现只支持纯直线段多段线";
                        return null;
                    }
                    // Only X and Y of each vertex are kept; the polyline's Z comes from Elevation
                    // below.
                    c.Verts.Add(GeP2Of(pl.GetPoint3dAt(i)));
                }
                // Closed makes GePieces add the wrap-around segment from the last vertex to the
                // first.
                c.Kind = GeKind.Polyline; c.Z = pl.Elevation; c.Closed = pl.Closed;
            }
            else
            {
                errKind = "unsupported";
                errMsg = e.GetType().Name + " 不支持几何编辑，支持 Line/Arc/Circle/Polyline";
                return null;
            }
        }
        catch (Exception ex) { errKind = "engine"; errMsg = "读取几何失败：" + ex.Message; return null; }
        // The length check applies to every kind, so a polyline whose vertices all coincide is
        // rejected here.
        c.RecalcLength();
        if (c.Length <= GeomTolLen) { errKind = "invalid_geometry"; errMsg = "曲线长度接近 0，无法参数化"; return null; }
        return c;
    }

    // 把片段内 [0,1] 的「参数比」换算为沿整条曲线的参数（Line/弧即 frac 本身；Polyline 为按总长归一化的行程）
    private static double GeMapS(GePiece p, double frac) { return p.S0 + frac * (p.S1 - p.S0); }

    // frac 落在片段可用范围内（允许容差；无限延长段限于 GeomMaxExtend 内）
    private static bool GeInRange(GePiece p, double frac)
    {
        // Infinite pieces accept any fraction below GeomMaxExtend in size, on either side.
        if (p.Infinite) return Math.Abs(frac) < GeomMaxExtend;
        double psym, parc;
        if (p.IsArc)
        {
            // The angular tolerance is turned into a fraction of the sweep, and Math.Max keeps a
            // tiny sweep from dividing by near zero.
            double sArc = GeomTolAng / Math.Max(p.Sweep, GeomTolAng);
            return frac >= -sArc && frac <= 1.0 + sArc;
        }
        psym = (p.B - p.A).Len;
        // For a straight piece the length tolerance is likewise divided by the piece length, so a
        // longer piece gets a narrower slack in fraction terms.
        parc = GeomTolLen / Math.Max(psym, GeomTolLen);
        return frac >= -parc && frac <= 1.0 + parc;
    }

    // 点相对弧起始角的角度（规范化到 [0,2π)）映射到 frac
    private static double GeArcFrac(GePiece p, GeP2 pt)
    {
        // A degenerate sweep maps every point to 0.
        if (p.Sweep < GeomTolAng) return 0.0;
        // The angle is measured counter-clockwise from A0 and normalized. With A0 = π/2 and sweep
        // π, a point at angle π gives frac 0.5.
        double d = GeNorm2Pi(Math.Atan2(pt.Y - p.C.Y, pt.X - p.C.X) - p.A0);
        return d / p.Sweep;
    }

    // 源曲线的几何片段（Polyline 拆成线段；均为相对顶点的参数化几何）
    private static List<GePiece> GePieces(GeCurve c, bool infinite)
    {
        var pieces = new List<GePiece>();
        if (c.Kind == GeKind.Line)
        {
            // A line becomes one piece whose fraction 0→1 is also its whole-curve parameter.
            pieces.Add(new GePiece { A = c.Verts[0], B = c.Verts[1], S0 = 0, S1 = 1.0, Infinite = infinite });
        }
        else if (c.Kind == GeKind.Circle || c.Kind == GeKind.Arc)
        {
            // Arcs and circles become one arc piece carrying centre, radius, start angle and
            // sweep.
            pieces.Add(new GePiece { IsArc = true, C = c.Center, R = c.R, A0 = c.A0, Sweep = c.Sweep, S0 = 0, S1 = 1.0, Infinite = infinite });
        }
        else
        {
            int n = c.Verts.Count;
            // A closed polyline gets n segments, and the modulo wraps the last one back to vertex
            // 0.
            int segs = c.Closed ? n : n - 1;
            double acc = 0;
            for (int i = 0; i < segs; i++)
            {
                GeP2 a = c.Verts[i], b = c.Verts[(i + 1) % n];
                double ll = (b - a).Len;
                // 行程 s 沿顶点顺序，按总长归一化
                pieces.Add(new GePiece { A = a, B = b, S0 = acc / c.Length, S1 = (acc + ll) / c.Length, Infinite = infinite && !c.Closed && (i == 0 || i == segs - 1) });
                acc += ll;
            }
        }
        return pieces;
    }

    // 双线求交（a0-a1 ×（b0-b1） 得到 t,u）。平行或退化返回 false。
    private static bool GeLineLineX(GeP2 a0, GeP2 a1, GeP2 b0, GeP2 b1, out GeP2 p, out double t, out double u)
    {
        p = new GeP2(0, 0); t = 0; u = 0;
        GeP2 d1 = a1 - a0, d2 = b1 - b0;
        double L1 = d1.Len, L2 = d2.Len;
        // A segment shorter than GeomTolLen has no usable direction, so it yields no intersection.
        if (L1 < GeomTolLen || L2 < GeomTolLen) return false;
        double det = GeP2.Cross(d1, d2);
        // The determinant is scaled by both lengths, which makes the parallel test depend only on
        // the angle between the lines, not on their size.
        if (Math.Abs(det) < GeomTolDet * L1 * L2) return false;   // 平行
        GeP2 w = b0 - a0;
        // t and u are fractions along each segment and are not range-checked here. A from (0,0) to
        // (2,0) and b from (1,-1) to (1,1) give t = 0.5, u = 0.5 and p = (1,0).
        t = GeP2.Cross(w, d2) / det;
        u = GeP2.Cross(w, d1) / det;
        p = a0 + d1 * t;
        return true;
    }
}
