/*
 * These handlers serve MCP tool requests against the active AutoCAD drawing and answer each one
 * with a JSON string. Each public handler passes its body to RunInDoc and then does all of its
 * database work inside one transaction. That work covers measuring, replacing and validating
 * entities, replacing text, managing layers, listing blocks and drawing an SVG view. The layer
 * handlers share one rule: an unknown name is refused and reported rather than quietly ignored.
 * The private helpers at the end turn JSON arguments into AutoCAD values, meaning points from
 * nested, dotted or flat keys and layer properties with notes on what failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Globalization;

namespace CadQuantityTakeoffToolbox.McpServer
{
    /// <summary>
    /// The single home of every MCP tool's AutoCAD work.
    ///
    /// Every handler runs its whole body on the document through RunInDoc and
    /// returns a string JSON envelope.
    /// </summary>
    public sealed partial class McpToolEngine
    {
        // M7-D01: measure WITHOUT creating anything.
        public string EntityMeasure(JsonElement args)
        {
            // The handler works in two modes. If the arguments contain both "from" and "to", it
            // returns only the distance between the two points, so from (0,0) to (3,4) gives 5.
            // Otherwise it looks up "handle" and reports length, area, bounding box and type for
            // that entity.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                var sp = new Dictionary<string, object>();
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        JsonElement cd, cd2;
                        // Both properties must be present for the distance mode to run. If only
                        // one is given, the handler falls through to the handle lookup and ignores
                        // the point.
                        if (args.TryGetProperty("from", out cd) && args.TryGetProperty("to", out cd2))
                        {
                            // GetP3 accepts "from" as an object or as dotted or flat keys, so
                            // "from" may also hold a scalar while "x1"/"y1" supply the values.
                            Autodesk.AutoCAD.Geometry.Point3d p1 = GetP3(args, "from", "x1", "y1");
                            Autodesk.AutoCAD.Geometry.Point3d p2 = GetP3(args, "to", "x2", "y2");
                            // The transaction is committed even though nothing was opened in it.
                            sp["ok"] = true; sp["distance"] = p1.DistanceTo(p2);
                            tr.Commit();
                            return JsonSerializer.Serialize(sp);
                        }
                        // If the handle is missing or does not resolve, HandleToId yields a null
                        // id and the response is ok=false with "bad handle".
                        Autodesk.AutoCAD.DatabaseServices.ObjectId mid = HandleToId(db, GetS(args, "handle", ""));
                        if (!mid.IsNull)
                        {
                            Autodesk.AutoCAD.DatabaseServices.Entity me = (Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(mid, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            Autodesk.AutoCAD.DatabaseServices.Curve mc = me as Autodesk.AutoCAD.DatabaseServices.Curve;
                            // Length is the curve distance from its start up to EndParam. Reading
                            // Area can throw for some curves, and in that case the area is
                            // reported as 0 rather than failing the whole measurement.
                            if (mc != null) { sp["length"] = mc.GetDistanceAtParameter(mc.EndParam); try { sp["area"] = mc.Area; } catch { sp["area"] = 0; } }
                            Autodesk.AutoCAD.DatabaseServices.Hatch mh = me as Autodesk.AutoCAD.DatabaseServices.Hatch;
                            // Hatch and Region are not Curve types, so these checks give the area
                            // for entities the curve branch skipped.
                            if (mh != null) sp["area"] = mh.Area;
                            Autodesk.AutoCAD.DatabaseServices.Region mrg = me as Autodesk.AutoCAD.DatabaseServices.Region;
                            if (mrg != null) sp["area"] = mrg.Area;
                            Autodesk.AutoCAD.DatabaseServices.Solid msd = me as Autodesk.AutoCAD.DatabaseServices.Solid;
                            // A 2D Solid has no Area property, so its area is computed from its
                            // four corner points.
                            if (msd != null)
                            {
                                try
                                {
                                    // The points are fetched in the order 0,1,3,2 because the
                                    // shoelace sum needs them in order around the outline. If any
                                    // fetch throws, the catch reports the area as 0.
                                    Autodesk.AutoCAD.Geometry.Point3d[] pts = new Autodesk.AutoCAD.Geometry.Point3d[] { msd.GetPointAt(0), msd.GetPointAt(1), msd.GetPointAt(3), msd.GetPointAt(2) };
                                    double ssum = 0;
                                    // This is the shoelace sum over the four corners taken in
                                    // outline order (0,1,3,2); the square (0,0),(2,0),(2,2),(0,2) sums to 8
                                    // and gives area 4.
                                    for (int si = 0; si < 4; si++) { Autodesk.AutoCAD.Geometry.Point3d a = pts[si]; Autodesk.AutoCAD.Geometry.Point3d b = pts[(si + 1) % 4]; ssum += (a.X * b.Y) - (b.X * a.Y); }
                                    // The absolute value makes a clockwise outline, whose sum is
                                    // negative, give the same area as a counter-clockwise one.
                                    sp["area"] = Math.Abs(ssum) / 2.0;
                                }
                                catch { sp["area"] = 0; }
                            }
                            Autodesk.AutoCAD.DatabaseServices.Solid3d ms3 = me as Autodesk.AutoCAD.DatabaseServices.Solid3d;
                            // Width and height use only X and Y, so min (1,2) and max (4,6) give
                            // width 3 and height 4. If the extents cannot be read, the catch
                            // leaves "bbox" out of the response and raises no error.
                            try { var ext = ms3 != null ? ((Autodesk.AutoCAD.DatabaseServices.Entity)ms3).GeometricExtents : me.GeometricExtents; var e3 = ext; sp["bbox"] = new Dictionary<string, object> { { "min", P3(e3.MinPoint) }, { "max", P3(e3.MaxPoint) }, { "width", e3.MaxPoint.X - e3.MinPoint.X }, { "height", e3.MaxPoint.Y - e3.MinPoint.Y } }; } catch { }
                            // The handle is echoed back in lower case, and "type" is the .NET
                            // class name of the entity that was opened.
                            sp["handle"] = GetS(args, "handle", "").ToLowerInvariant(); sp["type"] = me.GetType().Name; sp["ok"] = true;
                        }
                        else { sp["ok"] = false; sp["error"] = "bad handle"; }
                        tr.Commit();
                    }
                    catch (Exception exMeasure) { sp["ok"] = false; sp["error"] = exMeasure.Message; }
                    // Every path ends here. If an exception was caught, the response carries
                    // ok=false and the exception message, and the transaction is disposed without
                    // a commit.
                    return JsonSerializer.Serialize(sp);
                }
            });
        }

        // M7-D02: atomic edit in one transaction (commit-only-if-clean).
        public string EntityReplace(JsonElement args)
        {
            // The handler replaces one entity with a newly built one inside one transaction. The
            // old entity is erased and the new one is built and appended to model space, and the
            // transaction commits only if every step succeeds.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                var errs = new System.Collections.Generic.List<string>();
                var newHandle = "";
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        Autodesk.AutoCAD.DatabaseServices.ObjectId id = HandleToId(db, GetS(args, "handle", ""));
                        // This returns early before anything is modified. The uncommitted
                        // transaction is discarded when the using block ends.
                        if (id.IsNull) return JsonSerializer.Serialize(new { ok = false, errors = new[] { "bad handle" } });
                        Autodesk.AutoCAD.DatabaseServices.Entity old = (Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        // Reading the extents forces an exception for an entity whose extents
                        // cannot be computed. The catch then aborts before anything has been
                        // erased.
                        _ = old.GeometricExtents.MinPoint;
                        { Autodesk.AutoCAD.DatabaseServices.Entity eW = old; eW.UpgradeOpen(); eW.Erase(); }
                        // If "type" is absent, a Line is built.
                        string t = GetS(args, "type", "Line");
                        // M7-CRIT-4: honour the "params"-wrapper form
                        // ({handle, type, params: {...}}) in addition to the FLAT form.
                        JsonElement replacementParams;
                        // When a "params" object is present, only its contents feed BuildEntity.
                        // Any top-level geometry keys are then ignored.
                        JsonElement buildFrom = args.TryGetProperty("params", out replacementParams) ? replacementParams : args;
                        // If BuildEntity throws, the catch aborts the transaction, and this also
                        // rolls back the erase above. The old entity therefore survives a failed
                        // build.
                        Autodesk.AutoCAD.DatabaseServices.Entity ne = BuildEntity(t, buildFrom, tr, db);
                        Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                        // The new entity is added to model space whatever space the old one lived
                        // in. It needs both AppendEntity and AddNewlyCreatedDBObject before the
                        // commit can persist it.
                        ms.AppendEntity(ne); tr.AddNewlyCreatedDBObject(ne, true);
                        // The handle is read only after AppendEntity, once the entity belongs to
                        // the database.
                        newHandle = ne.Handle.ToString();
                        tr.Commit();
                    }
                    catch (Exception ex) { errs.Add(ex.Message); tr.Abort(); }
                    // ok is true only when no exception was recorded. On failure new_handle stays
                    // an empty string and "errors" holds the message.
                    return JsonSerializer.Serialize(new { ok = errs.Count == 0, new_handle = newHandle, errors = errs });
                }
            });
        }

        // M7-D03: find/replace across TEXT & MTEXT without touching dimensions.
        public string FindReplaceText(JsonElement args)
        {
            // The handler scans model space for DBText and MText and replaces every occurrence of
            // "find" with "replace". It returns the handles of changed entities. Other entity
            // types, dimensions included, are never opened for write.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // An empty "find" matches nothing, so the call commits without changing anything.
                // An empty "replace" deletes the matched text.
                string find = GetS(args, "find", ""); string repl = GetS(args, "replace", "");
                var changed = new System.Collections.Generic.List<string>();
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                    {
                        // Erased objects are not opened, because openErased is false.
                        var o = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead, false, false);
                        Autodesk.AutoCAD.DatabaseServices.DBText t = o as Autodesk.AutoCAD.DatabaseServices.DBText;
                        // Matching is ordinal and case-sensitive, and Replace changes every
                        // occurrence, so "A-1 A-1" with find "A-1" and replace "B-2" becomes "B-2
                        // B-2". Each entity is recorded once, however many replacements it
                        // received.
                        if (t != null) { if (find.Length > 0 && t.TextString.Contains(find)) { { Autodesk.AutoCAD.DatabaseServices.DBObject tW = t; tW.UpgradeOpen(); } t.TextString = t.TextString.Replace(find, repl); changed.Add(id.Handle.ToString()); } o.Dispose(); continue; }
                        Autodesk.AutoCAD.DatabaseServices.MText mtx = o as Autodesk.AutoCAD.DatabaseServices.MText;
                        // The search runs on the plain Text; the replacement is made inside Contents
                        // when the string appears there literally, keeping its formatting.
                        if (mtx != null && find.Length > 0 && mtx.Text.Contains(find)) { { Autodesk.AutoCAD.DatabaseServices.DBObject mW = mtx; mW.UpgradeOpen(); } mtx.Contents = mtx.Contents.Contains(find) ? mtx.Contents.Replace(find, repl) : mtx.Text.Replace(find, repl); changed.Add(id.Handle.ToString()); }
                        // The opened object is disposed on every path through the loop. The DBText
                        // branch does the same before it continues.
                        o.Dispose();
                    }
                    // All edits commit together. There is no catch here, so an exception in the
                    // loop leaves before Commit and none of the edits are kept.
                    tr.Commit();
                    return JsonSerializer.Serialize(new { ok = true, changed, count = changed.Count });
                }
            });
        }

        // M7-D04: layer management (5 tools).
        public string LayerList(JsonElement args)
        {
            // The handler returns every layer name in the order the layer table enumerates them,
            // with nothing filtered out.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                var names = new System.Collections.Generic.List<string>();
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.LayerTable lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in lt) { Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead); names.Add(ltr.Name); }
                    tr.Commit();
                }
                return JsonSerializer.Serialize(new { ok = true, layers = names });
            });
        }

        /// <summary>
        /// The handler creates the named layer, or updates it if it already exists, by calling
        /// CreateLayer. "created" is false when an existing layer was only updated. "notes" appears
        /// in the response only when some property could not be applied.
        /// </summary>
        public string LayerCreate(JsonElement args)
        {
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var (created, notes) = CreateLayer(tr, db, args);
                    tr.Commit();
                    // Even when notes are present the call reports ok=true, because name and any
                    // valid properties were still committed.
                    return notes == null
                        ? JsonSerializer.Serialize(new { ok = true, created })
                        : JsonSerializer.Serialize(new { ok = true, created, notes });
                }
            });
        }

        /// <summary>
        /// The handler makes a layer current through CLAYER. If "name" is absent it targets layer
        /// "0". It refuses layers that are missing or frozen.
        /// </summary>
        public string LayerSetCurrent(JsonElement args)
        {
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                string name = GetS(args, "name", "0");
                bool frozen;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // HONEST: an unknown layer is refused instead of leaving CLAYER silently unchanged.
                    Autodesk.AutoCAD.DatabaseServices.LayerTable lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    if (!lt.Has(name)) { tr.Commit(); return JsonSerializer.Serialize(new { ok = false, error = "layer not found: " + name, note = "create it first with layer_create" }); }
                    Autodesk.AutoCAD.DatabaseServices.LayerTableRecord cur = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)tr.GetObject(lt[name], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // The frozen state is captured and the transaction is closed before CLAYER is
                    // changed. The system variable is then set outside any open transaction.
                    frozen = cur.IsFrozen;
                    tr.Commit();
                }
                // A frozen layer is reported as an error and left as it is. The caller must thaw
                // it first.
                if (frozen) return JsonSerializer.Serialize(new { ok = false, error = "cannot make a FROZEN layer current: " + name, note = "layer_thaw it first" });
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CLAYER", name);
                return JsonSerializer.Serialize(new { ok = true, current = name });
            });
        }

        /// <summary>
        /// "freeze" chooses the direction: true freezes the layer and false thaws it.
        /// </summary>
        public string LayerFreeze(JsonElement args, bool freeze)
        {
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.LayerTable lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // A missing "name" becomes an empty string, which fails the Has check and
                    // returns "layer not found".
                    string name = GetS(args, "name", "");
                    if (!lt.Has(name)) { tr.Commit(); return JsonSerializer.Serialize(new { ok = false, error = "layer not found: " + name }); }
                    // HONEST: the CURRENT layer cannot be frozen, so CLAYER is switched to "0" first and the switch is reported.
                    string switchedTo = null;
                    string cl = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER");
                    // Only freezing forces the switch, and only when the target is the current
                    // layer. The comparison ignores case, so "WALLS" matches current "Walls".
                    // Thawing never changes CLAYER.
                    if (freeze && string.Equals(cl, name, StringComparison.OrdinalIgnoreCase)) { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CLAYER", "0"); switchedTo = "0"; }
                    Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)tr.GetObject(lt[name], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    ltr.IsFrozen = freeze;
                    tr.Commit();
                    // clayer_switched_to and note are null unless CLAYER was switched to "0".
                    return JsonSerializer.Serialize(new { ok = true, layer = name, frozen = freeze, clayer_switched_to = switchedTo, note = switchedTo != null ? "target was the CURRENT layer; CLAYER was switched to \"0\" so it could be frozen -- new entities now land on layer 0" : null });
                }
            });
        }

        /// <summary>
        /// "lockIt" chooses the direction: true locks the layer and false unlocks it. Unlike
        /// freezing, locking the current layer is allowed and only produces a warning.
        /// </summary>
        public string LayerLock(JsonElement args, bool lockIt)
        {
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.LayerTable lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    string name = GetS(args, "name", "");
                    if (!lt.Has(name)) { tr.Commit(); return JsonSerializer.Serialize(new { ok = false, error = "layer not found: " + name }); }
                    Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)tr.GetObject(lt[name], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
                    ltr.IsLocked = lockIt;
                    // HONEST: locking the CURRENT layer makes every subsequent create land on a locked layer -> eOnLockedLayer on modify. Report it, don't hide it.
                    string cl = ""; try { cl = (string)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CLAYER"); } catch { }
                    bool warn = lockIt && string.Equals(cl, name, StringComparison.OrdinalIgnoreCase);
                    tr.Commit();
                    // is_current is reported for both lock and unlock, but the warning appears
                    // only when locking.
                    return JsonSerializer.Serialize(new { ok = true, layer = name, locked = lockIt, is_current = string.Equals(cl, name, StringComparison.OrdinalIgnoreCase), warning = warn ? "you locked the CURRENT layer: new entities are still created there but CANNOT be selected/moved/modified (eOnLockedLayer) until layer_unlock" : null });
                }
            });
        }

        // M7-D05: block inventory.
        public string BlockList(JsonElement args)
        {
            // The handler lists the block table's records by name and skips layout records, such
            // as model and paper space. No other filter is applied.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                var blocks = new System.Collections.Generic.List<string>();
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in bt)
                    { Autodesk.AutoCAD.DatabaseServices.BlockTableRecord b = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead); if (!b.IsLayout) blocks.Add(b.Name); }
                    tr.Commit();
                }
                return JsonSerializer.Serialize(new { ok = true, blocks });
            });
        }

        // M7-D06: entity validation (zero-length lines, duplicate geometry).
        public string EntityValidate(JsonElement args)
        {
            // The handler scans model space and reports two kinds of issue: lines shorter than
            // 1e-9 and entities whose type and bounding box repeat an earlier one. The summary
            // counts cover every issue, while the issue list is capped.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                var issues = new System.Collections.Generic.List<Dictionary<string, object>>();
                var summary = new Dictionary<string, int> { { "zero_length", 0 }, { "duplicates", 0 } };
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    // seen holds one key per type-and-extents combination. total counts every
                    // model-space entity visited, including those whose extents fail.
                    var seen = new System.Collections.Generic.HashSet<string>(); int total = 0;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        total++;
                        Autodesk.AutoCAD.DatabaseServices.Entity e = (Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        Autodesk.AutoCAD.DatabaseServices.Line ln = e as Autodesk.AutoCAD.DatabaseServices.Line;
                        // The length check covers only Line entities. Other curve types are never
                        // tested for zero length.
                        if (ln != null) { if (ln.StartPoint.DistanceTo(ln.EndPoint) < 1e-9) { summary["zero_length"]++; issues.Add(new Dictionary<string, object> { { "handle", id.Handle.ToString() }, { "type", "Line" }, { "issue", "zero_length" } }); } }
                        // Duplicates are entities of the same type with identical bounding boxes.
                        string geoKey = null;
                        // If the extents cannot be read, geoKey stays null and that entity is left
                        // out of the duplicate check.
                        try { geoKey = e.GetType().Name + "|" + e.GeometricExtents.MinPoint.ToString() + "|" + e.GeometricExtents.MaxPoint.ToString(); } catch { }
                        // The first entity with a key is kept as the original, and only later
                        // matches count. Three identical circles therefore give duplicates=2. A
                        // zero-length line can also be counted as a duplicate, which adds a second
                        // issue for the same handle.
                        if (geoKey != null && !seen.Add(geoKey)) { summary["duplicates"]++; issues.Add(new Dictionary<string, object> { { "handle", id.Handle.ToString() }, { "type", e.GetType().Name }, { "issue", "duplicate" } }); }
                    }
                    tr.Commit();
                    // Only the first 50 issues are returned, but the summary counts and
                    // checked_entities include all of them.
                    return JsonSerializer.Serialize(new { ok = true, summary, checked_entities = total, issues = issues.Take(50) });
                }
            });
        }

        // M7-D07: orthographic SVG view render.
        public string EntityRender(JsonElement args)
        {
            // The handler draws model space as an SVG top view from X and Y alone. It handles
            // lines, circles, ellipses and lightweight polylines, and writes a placeholder comment
            // for each hatch. Other entity types add nothing.
            return RunInDoc(delegate()
            {
                Autodesk.AutoCAD.DatabaseServices.Database db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTable bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(bt[Autodesk.AutoCAD.DatabaseServices.BlockTableRecord.ModelSpace], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var shapes = new System.Collections.Generic.List<string>();
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Entity e = (Autodesk.AutoCAD.DatabaseServices.Entity)tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                        Autodesk.AutoCAD.DatabaseServices.Line ln = e as Autodesk.AutoCAD.DatabaseServices.Line;
                        // Y is negated because SVG's y axis points down. A line from (0,5) to
                        // (3,5) becomes y1="-5" and y2="-5".
                        if (ln != null) shapes.Add("<line x1=\"" + SvgNum(ln.StartPoint.X) + "\" y1=\"" + SvgNum(-ln.StartPoint.Y) + "\" x2=\"" + SvgNum(ln.EndPoint.X) + "\" y2=\"" + SvgNum(-ln.EndPoint.Y) + "\" stroke=\"black\"/>");
                        Autodesk.AutoCAD.DatabaseServices.Circle c = e as Autodesk.AutoCAD.DatabaseServices.Circle;
                        if (c != null) shapes.Add("<circle cx=\"" + SvgNum(c.Center.X) + "\" cy=\"" + SvgNum(-c.Center.Y) + "\" r=\"" + SvgNum(c.Radius) + "\" stroke=\"black\" fill=\"none\"/>");
                        Autodesk.AutoCAD.DatabaseServices.Ellipse el = e as Autodesk.AutoCAD.DatabaseServices.Ellipse;
                        // An ellipse is drawn as a circle of its minor radius, RadiusRatio times
                        // MajorRadius. Major radius 10 with ratio 0.5 gives r=5, and its rotation
                        // is not used.
                        if (el != null) shapes.Add("<circle cx=\"" + SvgNum(el.Center.X) + "\" cy=\"" + SvgNum(-el.Center.Y) + "\" r=\"" + SvgNum(el.RadiusRatio * el.MajorRadius) + "\" stroke=\"black\" fill=\"none\"/>");
                        Autodesk.AutoCAD.DatabaseServices.Hatch h = e as Autodesk.AutoCAD.DatabaseServices.Hatch;
                        // A hatch adds an SVG comment instead of a shape, but it still counts
                        // toward shape_count.
                        if (h != null) shapes.Add("<!-- hatch -->");
                        Autodesk.AutoCAD.DatabaseServices.Polyline pl = e as Autodesk.AutoCAD.DatabaseServices.Polyline;
                        // Only vertex positions are emitted. Arc bulges and the Closed flag are
                        // not read, so each segment is drawn as a straight line between listed
                        // vertices.
                        if (pl != null) { var pts = new System.Collections.Generic.List<string>(); for (int i = 0; i < pl.NumberOfVertices; i++) { var pt = pl.GetPoint2dAt(i); pts.Add(SvgNum(pt.X) + "," + SvgNum(-pt.Y)); } shapes.Add("<polyline points=\"" + string.Join(" ", pts) + "\" stroke=\"black\" fill=\"none\"/>"); }
                    }
                    // The viewBox is fixed at -10..10 on both axes whatever the drawing's extents
                    // are. Geometry outside that square, such as a line at x=50, falls outside the
                    // visible area.
                    string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"800\" height=\"800\" viewBox=\"-10 -10 20 20\">\r\n" + string.Join("\r\n", shapes) + "\r\n</svg>";
                    tr.Commit();
                    // "view" is only echoed back. The SVG is always the top view built above.
                    return JsonSerializer.Serialize(new { ok = true, view = GetS(args, "view", "top"), svg, shape_count = shapes.Count, note = "orthographic top view; z ignored" });
                }
            });
        }

        // -- Shared helpers ------------

        private static System.ValueTuple<bool, string> CreateLayer(Autodesk.AutoCAD.DatabaseServices.Transaction tr, Autodesk.AutoCAD.DatabaseServices.Database db, JsonElement prm)
        {
            // The layer table is opened for write up front because a new record may be added. An
            // existing layer with the same name is reused, and its properties are overwritten by
            // whatever arguments are present.
            Autodesk.AutoCAD.DatabaseServices.LayerTable lt = (Autodesk.AutoCAD.DatabaseServices.LayerTable)tr.GetObject(db.LayerTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            // Without a "name" the layer is called "L".
            string name = GetS(prm, "name", "L");
            Autodesk.AutoCAD.DatabaseServices.LayerTableRecord ltr;
            bool created = false;
            if (lt.Has(name)) ltr = (Autodesk.AutoCAD.DatabaseServices.LayerTableRecord)tr.GetObject(lt[name], Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);
            else { ltr = new Autodesk.AutoCAD.DatabaseServices.LayerTableRecord(); ltr.Name = name; lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true); created = true; }
            // HONEST: colors must be ACI, a linetype may need its .lin file loaded and
            // lineweights must be valid. Each caveat is reported in the response, never swallowed.
            var notes = new System.Collections.Generic.List<string>();
            JsonElement color;
            if (prm.TryGetProperty("color", out color))
            {
                int? aci = null;
                // A numeric color is truncated toward zero, so 1.7 becomes 1.
                if (color.ValueKind == JsonValueKind.Number) aci = (int)color.GetDouble();
                else if (color.ValueKind == JsonValueKind.String)
                { string cs = color.GetString().Trim(); int ci_; aci = int.TryParse(cs, out ci_) ? (int?)ci_ : ColorNameToIndex(cs); }
                // A numeric string is parsed as an index. Otherwise ColorNameToIndex resolves a
                // name, and a null or out-of-range result adds a note and leaves the color
                // unchanged.
                if (aci != null && aci.Value >= 0 && aci.Value <= 255) ltr.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, (short)aci.Value);
                else notes.Add("color must be ACI 0-255 or a name (red/yellow/green/cyan/blue/magenta/white) -- NOT applied");
            }
            // An empty or non-string linetype is ignored. If the name is missing from the drawing,
            // the code tries acad.lin and then acadiso.lin, and ignores load errors. It reopens
            // the linetype table after each attempt and re-checks the name. If the linetype is
            // still missing, a note is added and the layer's linetype is left unchanged.
            JsonElement lt_; if (prm.TryGetProperty("linetype", out lt_) && lt_.ValueKind == JsonValueKind.String && lt_.GetString().Length > 0)
            { string ln = lt_.GetString(); Autodesk.AutoCAD.DatabaseServices.LinetypeTable ltt = (Autodesk.AutoCAD.DatabaseServices.LinetypeTable)tr.GetObject(db.LinetypeTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite); if (!ltt.Has(ln)) { try { db.LoadLineTypeFile(ln, "acad.lin"); } catch { } ltt = (Autodesk.AutoCAD.DatabaseServices.LinetypeTable)tr.GetObject(db.LinetypeTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite); if (!ltt.Has(ln)) { try { db.LoadLineTypeFile(ln, "acadiso.lin"); } catch { } ltt = (Autodesk.AutoCAD.DatabaseServices.LinetypeTable)tr.GetObject(db.LinetypeTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite); } } if (ltt.Has(ln)) ltr.LinetypeObjectId = ltt[ln]; else notes.Add("linetype '" + ln + "' is neither in the drawing nor loadable from acad.lin/acadiso.lin -- NOT applied"); }
            // A lineweight may be a number or a numeric string. It is applied only if it is a
            // defined LineWeight value, so 25 is accepted and 24 produces a note. GetInt32 throws
            // on a non-integral number such as 0.25, and nothing here catches that.
            JsonElement lw; if (prm.TryGetProperty("lineweight", out lw)) { int? lw_ = null; if (lw.ValueKind == JsonValueKind.Number) lw_ = lw.GetInt32(); else { int ii; if (lw.ValueKind == JsonValueKind.String && int.TryParse(lw.GetString(), out ii)) lw_ = ii; } if (lw_ != null) { int iv = lw_.Value; if (Enum.IsDefined(typeof(Autodesk.AutoCAD.DatabaseServices.LineWeight), iv)) ltr.LineWeight = (Autodesk.AutoCAD.DatabaseServices.LineWeight)iv; else notes.Add("lineweight " + iv + " is not a valid ACAD lineweight -- NOT applied. Valid (1/100 mm): 0,5,9,13,15,18,20,25,30,35,40,50,53,60,70,80,90,100,106,120,140,158,200,211; -3=Default"); } }
            // The description is set only when given as a JSON string. Any other kind is ignored
            // without a note.
            JsonElement desc; if (prm.TryGetProperty("description", out desc) && desc.ValueKind == JsonValueKind.String) ltr.Description = desc.GetString();
            // Notes are joined with "; ". The result is null when every requested property
            // applied.
            return (created, notes.Count == 0 ? null : string.Join("; ", notes));
        }

        /// <summary>
        /// The conversion multiplies by pi/180, so 180 becomes pi and 90 becomes pi/2.
        /// </summary>
        private static double DegToRad(double d) { return d * Math.PI / 180.0; }

        /// <summary>
        /// Invariant culture keeps the decimal point as "." in SVG output on any locale, so 1.5 is
        /// written "1.5" and never "1,5".
        /// </summary>
        private static string SvgNum(double v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// The nested object wins if present. Otherwise a dotted key such as "from.x" beats the
        /// flat key such as "x1". Every missing coordinate is 0, so "from":{"x":1,"y":2} gives
        /// (1,2,0) and "x1":3,"y1":4 gives (3,4,0).
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point3d GetP3(JsonElement prm, string key, string xKey, string yKey)
        {
            // accept dotted keys like "center.x", nested {"center":{"x","y","z"}}, or flat "x"/"y"
            double x, y, z;
            JsonElement pt;
            if (prm.TryGetProperty(key, out pt) && pt.ValueKind == JsonValueKind.Object)
            {
                x = GetD(pt, "x", 0); y = GetD(pt, "y", 0); z = GetD(pt, "z", 0);
            }
            else
            {
                x = GetD(prm, key + ".x", GetD(prm, xKey, 0));
                y = GetD(prm, key + ".y", GetD(prm, yKey, 0));
                // Without a nested object, the flat fallback for Z is the shared "z" key. All
                // points read this way share one default Z unless dotted keys are used.
                z = GetD(prm, key + ".z", GetD(prm, "z", 0));
            }
            return new Autodesk.AutoCAD.Geometry.Point3d(x, y, z);
        }

        /// <summary>
        /// This follows the same lookup order as GetP3, without Z. A nested object beats dotted
        /// keys, dotted keys beat flat ones, and any missing coordinate is 0.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point2d GetP2(JsonElement prm, string key, string xKey, string yKey)
        {
            double x, y;
            JsonElement pt;
            if (prm.TryGetProperty(key, out pt) && pt.ValueKind == JsonValueKind.Object)
            {
                x = GetD(pt, "x", 0); y = GetD(pt, "y", 0);
            }
            else
            {
                x = GetD(prm, key + ".x", GetD(prm, xKey, 0));
                y = GetD(prm, key + ".y", GetD(prm, yKey, 0));
            }
            return new Autodesk.AutoCAD.Geometry.Point2d(x, y);
        }

        // params.points:[{x,y},...] -> List<Point2d>
        private static System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d> GetPointList(JsonElement prm, string key)
        {
            // Each array element gives one point from its "x" and "y", each defaulting to 0. An
            // element with neither key still adds (0,0).
            var list = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point2d>();
            JsonElement arr;
            if (prm.TryGetProperty(key, out arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement pt in arr.EnumerateArray())
                    list.Add(new Autodesk.AutoCAD.Geometry.Point2d(GetD(pt, "x", 0), GetD(pt, "y", 0)));
            }
            // A missing key, a non-array value and an empty array all end here. The caller
            // receives an ArgumentException naming the key instead of an empty list.
            if (list.Count == 0) throw new System.ArgumentException("'" + key + "' needs at least one point");
            return list;
        }
    }
}
