/*
 * Exposes agent-callable operations on the active drawing: clipping every insert of a named
 * external reference with a rectangle, pointing an xref at a new file and reloading it, attaching,
 * listing and detaching raster image definitions, and listing PDF, DWF and DGN underlay
 * definitions with reference counts. Each public method reads its arguments from a JsonElement and
 * rejects bad input before touching the drawing. It then runs its work through RunInDoc against
 * the MDI active document in its own transaction. Failures come back as anonymous objects with
 * ok=false, a kind such as invalid_input, not_found, no_document, partial or engine, a message and
 * a hint. Private helpers handle the dictionary work for clip boundaries and tally underlay
 * references across block table records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

/// <summary>
/// 错误不抛 Exception 回给调用方，这里自己捕获、自己定 kind、自己写 message/hint，
/// 让 Agent 知道下一步该做什么。
/// </summary>
public sealed partial class McpToolEngine
{
    /// <summary>
    /// Validates the name and clip rectangle, then walks the block table for xref definitions whose
    /// name matches case-insensitively. It applies or clears the clip on every direct insert and
    /// collects each handle into applied or failed.
    /// </summary>
    public object XrefClip(JsonElement args)
    {
        var name = (GetS(args, "name", "") ?? "").Trim();
        // on defaults to 1, so omitting it clips; only an explicit 0 switches to clearing the
        // existing boundary.
        var on = GetI(args, "on", 1) != 0;
        var x = GetD(args, "x"); var y = GetD(args, "y");
        var width = GetD(args, "width"); var height = GetD(args, "height");

        if (string.IsNullOrEmpty(name))
            return new { ok = false, kind = "invalid_input", message = "缺少 name（外部参照名）", hint = "xref_list 核对名字" };
        // Size is only demanded when clipping, so with on=false zero width and height are
        // accepted. The check uses absolute values, so a negative width passes here but is refused
        // inside ApplyClip, and that insert lands in failed.
        if (on && (Math.Abs(width) < GeomTolAng || Math.Abs(height) < GeomTolAng))
            return new
            {
                ok = false,
                kind = "invalid_input",
                message = "裁剪需要 width 与 height（正数）",
                hint = "on=false 时不裁剪、只清除已有边界",
                example = "{\"name\":\"A1底图\",\"x\":0,\"y\":0,\"width\":420,\"height\":297}",
            };

        return RunInDoc<object>(() =>
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;

            var applied = new List<string>();
            var failed = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // 同一外部参照图纸可能被插入多次（多张图框共用一份底图），逐个插入处理
                foreach (ObjectId btrId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    BlockTableRecord? btr;
                    // Records that cannot be opened are skipped rather than aborting the scan.
                    try { btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord; }
                    catch { continue; }
                    if (btr == null || !btr.IsFromExternalReference) continue;
                    if (!string.Equals(btr.Name, name, StringComparison.OrdinalIgnoreCase)) continue;

                    // Direct references only; each insert gets its own boundary, so two title
                    // blocks sharing one base drawing are both clipped.
                    foreach (ObjectId brId in btr.GetBlockReferenceIds(true, true))
                    {
                        if (tr.GetObject(brId, OpenMode.ForRead) is not BlockReference br) continue;
                        try
                        {
                            // Write access is needed because ApplyClip may create the extension
                            // dictionary on the insert itself.
                            br.UpgradeOpen();
                            // An exception is caught per insert and recorded as "handle:message",
                            // so the remaining inserts are still processed.
                            var ok = ApplyClip(tr, br, on, new Point2d(x, y), width, height);
                            if (ok) applied.Add(br.Handle.ToString());
                            else failed.Add(br.Handle.ToString());
                        }
                        catch (Exception ex) { failed.Add(br.Handle.ToString() + ":" + ex.Message); }
                    }
                }
                // Commit runs even when some inserts failed, so the successful clips are kept and
                // the result reports partial.
                tr.Commit();
            }

            // Both lists are empty when no xref block matched the name or the matching block has
            // no inserts; both cases are reported as not_found.
            if (applied.Count == 0 && failed.Count == 0)
                return new
                {
                    ok = false,
                    kind = "not_found",
                    message = "没有找到该外部参照的插入实例：" + name,
                    hint = "参照已解析但没有插入到任何空间时无法裁剪",
                };

            // The boundary is written but not checked against the display, so verified stays
            // false.
            return new
            {
                ok = failed.Count == 0,
                kind = failed.Count == 0 ? "" : "partial",
                name,
                clipOn = on,
                applied,
                failed,
                verified = false,
                assumption = "边界坐标按块引用的裁剪空间（块定义坐标系）解释，参照插入在原点且未旋转时与 WCS 一致",
                hint = failed.Count == 0 ? "实机请 REGEN 后确认边界生效；不生效就用命令行 XCLIP 对照" : "失败项见 failed；部分失败通常是参照被锁定图层锁住",
            };
        });
    }

    // 给外部参照插入加矩形裁剪边界。走 ACAD_FILTER/SPATIAL 这条路，和 AutoCAD 自己存
    // XCLIP 边界是同一个 spatialfilter 机制。
    private static bool ApplyClip(Transaction tr, BlockReference br, bool on, Point2d origin, double width, double height)
    {
        // Clearing walks from the extension dictionary to ACAD_FILTER to SPATIAL and removes only
        // the SPATIAL entry. Any absent level means there is nothing to clear and counts as
        // success, so clearing an unclipped insert is reported as applied.
        if (!on)
        {
            if (br.ExtensionDictionary == ObjectId.Null) return true;
            var ext = tr.GetObject(br.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            if (ext == null || !ext.Contains("ACAD_FILTER")) return true;
            ext.UpgradeOpen();
            var filters = tr.GetObject(ext.GetAt("ACAD_FILTER"), OpenMode.ForWrite) as DBDictionary;
            if (filters == null || !filters.Contains("SPATIAL")) return true;
            var spatialId = filters.GetAt("SPATIAL");
            // The dictionary entry is removed first; if erasing the filter object then throws, the
            // error is swallowed and the insert is still treated as unclipped.
            filters.Remove("SPATIAL");
            try { if (tr.GetObject(spatialId, OpenMode.ForWrite, false) is SpatialFilter sf) sf.Erase(); }
            catch { }
            return true;
        }

        // This guard applies only on the clip path: negative sizes that got through the caller's
        // absolute-value check are rejected here as a failure for this insert.
        if (width <= 0 || height <= 0) return false;

        // Existing ACAD_FILTER and SPATIAL entries are reused and only absent levels are created,
        // so a repeated clip rewrites the same filter rather than adding another.
        if (br.ExtensionDictionary == ObjectId.Null) br.CreateExtensionDictionary();
        var extDict = tr.GetObject(br.ExtensionDictionary, OpenMode.ForWrite) as DBDictionary;
        if (extDict == null) return false;

        DBDictionary? filtersDict;
        if (extDict.Contains("ACAD_FILTER"))
            filtersDict = tr.GetObject(extDict.GetAt("ACAD_FILTER"), OpenMode.ForWrite) as DBDictionary;
        else
        {
            filtersDict = new DBDictionary();
            extDict.SetAt("ACAD_FILTER", filtersDict);
            // New dictionaries and filters are registered with the transaction after SetAt so they
            // are committed together with the insert.
            tr.AddNewlyCreatedDBObject(filtersDict, true);
        }
        if (filtersDict == null) return false;

        SpatialFilter? filter;
        if (filtersDict.Contains("SPATIAL"))
            filter = tr.GetObject(filtersDict.GetAt("SPATIAL"), OpenMode.ForWrite) as SpatialFilter;
        else
        {
            filter = new SpatialFilter();
            filtersDict.SetAt("SPATIAL", filter);
            tr.AddNewlyCreatedDBObject(filter, true);
        }
        if (filter == null) return false;

        // 矩形四角
        var pts = new Point2dCollection(new[]
        {
            new Point2d(origin.X, origin.Y),
            new Point2d(origin.X + width, origin.Y),
            new Point2d(origin.X + width, origin.Y + height),
            new Point2d(origin.X, origin.Y + height),
        });
        // Assigning Definition replaces any earlier boundary. The corners run counter-clockwise
        // from the origin: origin (10,20), width 420 and height 297 give (10,20), (430,20),
        // (430,317), (10,317). The normal is the Z axis, the elevation and both clip distances are
        // 0, and the final true enables the filter.
        filter.Definition = new SpatialFilterDefinition(pts, Vector3d.ZAxis, 0, 0, 0, true);
        return true;
    }

    /// <summary>
    /// Validates name and newPath and requires the new file to exist on disk. It then writes the
    /// path in one transaction, reloads the xref, and reads back whether it resolved in a second
    /// transaction.
    /// </summary>
    public object XrefPathFix(JsonElement args)
    {
        var name = (GetS(args, "name", "") ?? "").Trim();
        var newPath = (GetS(args, "newPath", "") ?? "").Trim();

        if (string.IsNullOrEmpty(name))
            return new { ok = false, kind = "invalid_input", message = "缺少 name", hint = "xref_list 核对名字" };
        if (string.IsNullOrEmpty(newPath))
            return new { ok = false, kind = "invalid_input", message = "缺少 newPath（新的 DWG 绝对路径）", hint = "建议先 File.Exists 确认；相对路径容易随工作目录漂移" };
        // The existence check runs before any database change, so a mistyped path never reaches
        // the drawing.
        if (!File.Exists(newPath))
            return new { ok = false, kind = "not_found", message = "新路径不存在：" + newPath, hint = "UNC 路径请先确认能访问；路径写错会直接把本来能用的参照改坏" };

        return RunInDoc<object>(() =>
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;

            ObjectId btrId;
            string shownName, oldPath;
            int beforeState;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // TryFindXrefBtr supplies the record id, the display name and beforeState; an
                // unknown name returns before anything is written.
                if (!TryFindXrefBtr(tr, db, name, out btrId, out shownName, out beforeState))
                    return new { ok = false, kind = "not_found", message = "没有这个外部参照：" + name, hint = "xref_list 核对名字" };
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForWrite);
                // The old path is captured so the result can report both from and to.
                oldPath = btr.PathName ?? "";
                btr.PathName = newPath;
                // Committing before ReloadXrefs is required because the reload reads the path
                // stored in the database.
                tr.Commit();
            }

            // 先改再 Reload：Reload 要读新路径。
            var ids = new ObjectIdCollection();
            ids.Add(btrId);
            string? reloadErr = null;
            // A reload exception is kept as text instead of being thrown, because the new path is
            // already committed and stays in place.
            try { db.ReloadXrefs(ids); }
            catch (Exception ex) { reloadErr = ex.Message; }

            bool resolved;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                // resolved is true only when the record now exposes a loaded xref database.
                resolved = btr != null && btr.GetXrefDatabase(false) != null;
                tr.Commit();
            }

            if (reloadErr != null)
                // 路径已改但重载失败 —— 这个状态要明确告诉 Agent，否则它会以为已经换好了
                return new
                {
                    ok = false,
                    kind = "engine",
                    name = shownName,
                    from = oldPath,
                    to = newPath,
                    resolved,
                    message = "路径已写入，但 ReloadXrefs 失败：" + reloadErr,
                    hint = "路径保留为新值；修好文件后手动 xref_reload 即可",
                };

            // ok is true even when resolved is false; in that case the hint points at file locks.
            // references carries beforeState as returned by the lookup.
            return new
            {
                ok = true,
                name = shownName,
                from = oldPath,
                to = newPath,
                resolved,
                references = beforeState,
                hint = resolved ? "已解析" : "路径已改但未解析 —— 检查文件是否被独占锁住",
            };
        });
    }

    /// <summary>
    /// Runs ListImageDefinitions through RunInDoc.
    /// </summary>
    public object ImageList(JsonElement args)
    {
        return RunInDoc<object>(ListRasterImages);
    }

    /// <summary>
    /// Validates the path, file existence and scale, then creates a raster image definition and an
    /// image entity in the current space in one transaction. The entity is sized from the file's
    /// pixel count and resolution.
    /// </summary>
    public object ImageAttach(JsonElement args)
    {
        var path = (GetS(args, "path", "") ?? "").Trim();
        var x = GetD(args, "x"); var y = GetD(args, "y");
        // scale defaults to 1, must be positive, and multiplies both computed width and height.
        var scale = GetD(args, "scale", 1);
        var name = (GetS(args, "name", "") ?? "").Trim();

        if (string.IsNullOrEmpty(path))
            return new { ok = false, kind = "invalid_input", message = "缺少 path（图片绝对路径）", hint = "支持 CAD 认识的光栅格式：jpg/png/tif/bmp 等" };
        if (!File.Exists(path))
            return new { ok = false, kind = "not_found", message = "文件不存在：" + path, hint = "UNC 路径先确认可访问；路径里有空格不影响，但不要用相对路径" };
        if (scale <= 0)
            return new { ok = false, kind = "invalid_input", message = "scale 必须大于 0" };

        return RunInDoc<object>(() =>
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;
            // Without an explicit name, the definition is named after the file, so site.png
            // becomes site.
            if (string.IsNullOrEmpty(name)) name = Path.GetFileNameWithoutExtension(path);

            // step 记录走到哪一步，失败时告诉 Agent 是哪一层出的问题
            var step = "begin";
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    step = "createImageDictionary";
                    // An empty dictionary id stops the attach before any definition or image is
                    // created.
                    var dictId = RasterImageDef.CreateImageDictionary(db);
                    if (dictId.IsNull)
                        return new
                        {
                            ok = false,
                            kind = "engine",
                            step,
                            message = "CreateImageDictionary 返回空 id",
                            hint = "确认 db 是当前文档的 Database；不是的话改用 doc.Database",
                        };

                    step = "openDictionary";
                    var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
                    // Returning inside the using block disposes the transaction without commit, so
                    // nothing is kept. A duplicate name is refused rather than overwritten.
                    if (dict.Contains(name))
                        return new { ok = false, kind = "invalid_input", message = "已有同名图像定义：" + name, hint = "用 image_list 看现有名字，或传 name 指定另一个" };

                    step = "newDef";
                    var def = new RasterImageDef();
                    def.SourceFileName = path;
                    step = "setAt";
                    dict.SetAt(name, def);
                    step = "addNewlyCreated";
                    tr.AddNewlyCreatedDBObject(def, true);
                    step = "load";
                    // Loading reads the file so that Size and ResolutionMMPerPixel below have
                    // values.
                    def.Load();

                    step = "size";
                    double w = 0, h = 0;
                    bool sizeReliable;
                    try
                    {
                        // Size 是像素数，乘每像素毫秒数得到图纸单位尺寸
                        var px = def.Size;
                        var res = def.ResolutionMMPerPixel;
                        // For example, 1000 by 500 pixels at 0.1 mm per pixel with scale 2 gives a
                        // width of 200 and a height of 100 drawing units.
                        w = px.X * res.X * scale;
                        h = px.Y * res.Y * scale;
                        // A zero or near-zero result, or any exception while reading the size,
                        // marks the size unreliable.
                        sizeReliable = w > GeomTolAng && h > GeomTolAng;
                    }
                    catch { sizeReliable = false; }
                    if (!sizeReliable)
                    {
                        // The fallback is a square whose side equals scale, so the image is still
                        // placed, and sizeReliable=false tells the agent to resize it.
                        w = 1 * scale;
                        h = 1 * scale;
                    }

                    step = "newImage";
                    var image = new RasterImage();
                    image.ImageDefId = def.ObjectId;
                    image.ShowImage = true;
                    // The origin is at (x,y,0), with the U vector of length w along X and the V
                    // vector of length h along Y. The image's lower-left corner therefore sits at
                    // the insertion point and spans w by h.
                    image.Orientation = new CoordinateSystem3d(new Point3d(x, y, 0), new Vector3d(w, 0, 0), new Vector3d(0, h, 0));

                    step = "append";
                    ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(image);
                    tr.AddNewlyCreatedDBObject(image, true);

                    step = "associate";
                    // Association happens only after the image is in the database and the
                    // transaction, linking the entity back to its definition.
                    image.AssociateRasterDef(def);
                    // The handle is read before commit so it can be returned in the result.
                    var handle = image.Handle.ToString();

                    step = "commit";
                    tr.Commit();
                    return new
                    {
                        ok = true,
                        name,
                        path,
                        handle,
                        verified = true,
                        width = w,
                        height = h,
                        sizeReliable,
                        scale,
                        assumption = "按 1 图纸单位 = 1 mm 换算（像素 × mm/像素）；INSUNITS 不是 4 时用 scale 校正",
                        hint = "实机请确认图像尺寸与图框对得上；差一个数量级就是单位假设不成立",
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception reports the last step reached and the exception type. The
                // transaction is disposed without commit, so its changes are discarded.
                return new
                {
                    ok = false,
                    kind = "engine",
                    step,
                    message = ex.Message,
                    type = ex.GetType().Name,
                    hint = "按 step 定位：createImageDictionary/openDictionary 失败说明字典层有问题；load 失败多半是文件格式或光栅引擎；append 失败看当前空间是否被锁",
                };
            }
        });
    }

    /// <summary>
    /// Finds the image definition by case-insensitive name and erases every entity that references
    /// it. It then removes the dictionary entry and erases the definition, all in one transaction.
    /// </summary>
    public object ImageDetach(JsonElement args)
    {
        var name = (GetS(args, "name", "") ?? "").Trim();
        if (string.IsNullOrEmpty(name))
            return new { ok = false, kind = "invalid_input", message = "缺少 name（image_list 里的名字）", hint = "name 是定义名（默认取文件名去扩展名），不是文件路径" };

        return RunInDoc<object>(() =>
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var dictId = RasterImageDef.GetImageDictionary(db);
                // A drawing with no image dictionary, or an erased one, has nothing to detach.
                if (dictId.IsNull || dictId.IsErased)
                    return new { ok = false, kind = "not_found", message = "这张图里没有光栅图像字典" };
                var dict = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);

                string? key = null;
                var defId = ObjectId.Null;
                var seen = new List<string>();
                // Keys are collected as the loop runs; on a miss, seen holds every key and the
                // hint shows at most the first 20.
                foreach (DBDictionaryEntry entry in dict)
                {
                    seen.Add(entry.Key);
                    if (string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        // The stored key, not the caller's spelling, is used for removal and in
                        // the result, so a request for SITE removes and reports site.
                        key = entry.Key;
                        defId = entry.Value;
                        break;
                    }
                }
                if (key == null)
                    return new { ok = false, kind = "not_found", message = "没有这个图像定义：" + name, hint = "现有图像定义：" + string.Join(" / ", seen.Take(20)) };

                // 先删引用它的图像实体，再删定义，避免留下指向已删定义的实体
                var refs = CollectDefReferences(tr, db, defId, true);
                foreach (var refId in refs)
                {
                    // Ids that do not open as an Entity are left alone but are still counted in
                    // removedReferences.
                    if (tr.GetObject(refId, OpenMode.ForWrite, false) is Entity ent) ent.Erase();
                }
                dict.Remove(key);
                // The definition object is erased only when its id opens as a RasterImageDef; the
                // dictionary entry is gone either way.
                if (tr.GetObject(defId, OpenMode.ForWrite, false) is RasterImageDef def) def.Erase();
                tr.Commit();

                return new { ok = true, name = key, removedReferences = refs.Count, hint = "定义已删；若图面还有显示，REGEN 一次" };
            }
        });
    }

    /// <summary>
    /// Lists every PDF, DWF and DGN underlay definition with its paths, load state and the number
    /// of underlay references pointing at it. It also returns a per-kind summary.
    /// </summary>
    public object UnderlayList(JsonElement args)
    {
        return RunInDoc<object>(() =>
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            var db = doc.Database;

            var items = new List<object>();
            var kinds = new List<object>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Counts are built once before the per-kind loop, so each definition only needs a
                // dictionary lookup.
                var refCounts = CountUnderlayRefs(tr, db);
                foreach (var (kind, type) in UnderlayKinds())
                {
                    string key;
                    // If the key lookup throws, that kind is recorded with ok=false in kinds and
                    // the remaining kinds still run.
                    try { key = UnderlayDefinition.GetDictionaryKey(type); }
                    catch (Exception ex)
                    {
                        kinds.Add(new { kind, ok = false, message = "取字典键失败：" + ex.Message });
                        continue;
                    }

                    var count = 0;
                    var found = new List<object>();
                    // A null or erased id means this kind has no definitions, leaving count at 0
                    // and no items.
                    var subId = EnsureSubDictionary(tr, db, key, false);
                    if (!subId.IsNull && !subId.IsErased)
                    {
                        foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(subId, OpenMode.ForRead))
                        {
                            UnderlayDefinition? def;
                            // Entries that fail to open or are not underlay definitions are
                            // skipped and not counted.
                            try { def = tr.GetObject(entry.Value, OpenMode.ForRead) as UnderlayDefinition; }
                            catch { continue; }
                            if (def == null) continue;

                            count++;
                            // A definition absent from refCounts gets 0, which the hint treats as
                            // an orphan.
                            if (!refCounts.TryGetValue(entry.Value, out var references)) references = 0;
                            found.Add(new
                            {
                                name = entry.Key,
                                kind,
                                sourcePath = def.SourceFileName ?? "",
                                activePath = def.ActiveFileName ?? "",
                                itemName = def.ItemName ?? "",
                                loaded = def.Loaded,
                                references,
                                handle = def.Handle.ToString(),
                            });
                        }
                    }
                    // Every kind whose key was obtained appears in kinds, including those with a
                    // count of 0.
                    kinds.Add(new { kind, dictionaryKey = key, count });
                    items.AddRange(found);
                }
                tr.Commit();
            }

            return new
            {
                ok = true,
                count = items.Count,
                items,
                kinds,
                hint = "references=0 的定义是孤儿，可用 underlay_detach 清掉",
            };
        });
    }

    // 统计每个参考底图定义被多少个 UnderlayReference 引用；外部参照块里的不算
    private static Dictionary<ObjectId, int> CountUnderlayRefs(Transaction tr, Database db)
    {
        var counts = new Dictionary<ObjectId, int>();
        // Scans model space, layout spaces and ordinary block definitions. A reference inside a
        // block definition counts once however many times that block is inserted, so a PDF placed
        // twice in model space and once in a block inserted five times counts 3.
        foreach (ObjectId btrId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
        {
            BlockTableRecord btr;
            // Records or entities that cannot be opened are skipped rather than failing the tally.
            try { btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead); }
            catch { continue; }
            if (btr.IsFromExternalReference) continue;

            foreach (ObjectId entId in btr)
            {
                UnderlayReference? underlay;
                try { underlay = tr.GetObject(entId, OpenMode.ForRead) as UnderlayReference; }
                catch { continue; }
                if (underlay == null) continue;

                var defId = underlay.DefinitionId;
                // The first reference to a definition stores 1, and each later one adds 1.
                counts[defId] = counts.TryGetValue(defId, out var n) ? n + 1 : 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// Pairs each label with its definition type; this order sets the order of kinds and items in
    /// UnderlayList.
    /// </summary>
    private static IEnumerable<(string, Type)> UnderlayKinds()
    {
        yield return ("pdf", typeof(PdfDefinition));
        yield return ("dwf", typeof(DwfDefinition));
        yield return ("dgn", typeof(DgnDefinition));
    }
}
