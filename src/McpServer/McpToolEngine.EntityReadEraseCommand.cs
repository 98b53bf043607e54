/*
 * Reads entities of the active drawing by hexadecimal handle and turns them into dictionaries or
 * JSON for the assistant. It also erases entities one at a time, in bulk or by a model-space
 * filter, queues native command lines, reports command-line state and cancels commands. Each read
 * or erase opens its own transaction on the active document's database. Bulk erase commits once
 * for all handles, and the filtered clear commits only when it is not a dry run. RunNativeCommand
 * records each queued command as a job in the pending map, and GetActiveCommand reports the first
 * job it finds there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    /// <summary>
    /// Builds a short summary keyed on the runtime class name, so only exact classes match. A
    /// Polyline2d or Polyline3d falls through with just handle, type and layer. The handle string
    /// is stored as the caller passed it, not re-read from the entity.
    /// </summary>
    private Dictionary<string, object?> CompactEntity(Entity ent, string handle)
    {
        var item = new Dictionary<string, object?> { ["handle"] = handle, ["type"] = ent.GetType().Name, ["layer"] = ent.Layer };
        switch (ent.GetType().Name)
        {
            case "Line": var ln = (Line)ent; item["start"] = P3(ln.StartPoint); item["end"] = P3(ln.EndPoint); break;
            case "Circle": var cc = (Circle)ent; item["center"] = P3(cc.Center); item["radius"] = cc.Radius; break;
            // Arc angles are radians in the API and are converted to degrees, e.g. an end angle of
            // π/2 becomes 90.
            case "Arc": var ar = (Arc)ent; item["center"] = P3(ar.Center); item["radius"] = ar.Radius; item["start_angle_deg"] = ar.StartAngle * 180 / Math.PI; item["end_angle_deg"] = ar.EndAngle * 180 / Math.PI; break;
            case "Polyline":
                {
                    var pl = (Polyline)ent; var verts = new List<object?>();
                    // GetPoint2dAt gives each vertex in the polyline's own plane, so elevation and
                    // bulge values are not part of the output.
                    for (int i = 0; i < pl.NumberOfVertices; i++) verts.Add(P2(pl.GetPoint2dAt(i)));
                    item["vertices"] = verts; item["closed"] = pl.Closed; item["number_of_vertices"] = pl.NumberOfVertices; break;
                }
            case "DBText": { var t = (DBText)ent; item["position"] = P3(t.Position); item["text"] = t.TextString; break; }
            // MText.Text is the displayed string without the formatting codes that Contents
            // carries.
            case "MText": { var mt = (MText)ent; item["position"] = P3(mt.Location); item["text"] = mt.Text; break; }
            // Volume is left out when MassProperties throws, so one unreadable solid doesn't fail
            // the whole listing.
            case "Solid3d":
                { var s = (Solid3d)ent; try { item["volume"] = s.MassProperties.Volume; } catch { } break; }
        }
        return item;
    }

    /// <summary>
    /// Resolves a hexadecimal handle string (e.g. "2A" parses to 42) to an entity and returns its
    /// common properties, a type-specific set and any extended data. Nothing here catches a bad hex
    /// string, an unknown handle or a non-entity object, so those failures reach the caller. Like
    /// CompactEntity, it matches exact class names, so unlisted types get only the common keys.
    /// </summary>
    public Dictionary<string, object?> GetEntity(string handle)
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        var raw = new Dictionary<string, object?>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            raw["handle"] = handle; raw["type"] = ent.GetType().Name; raw["layer"] = ent.Layer;
            // The raw index is kept next to the name because indexes such as 256 (ByLayer) and 0
            // (ByBlock) carry meaning of their own.
            raw["color_index"] = (int)ent.Color.ColorIndex; raw["color_name"] = ColorName(ent.Color.ColorIndex);
            // The LineWeight enum cast gives hundredths of a millimetre, or a negative value for
            // ByLayer, ByBlock and Default.
            raw["linetype"] = ent.Linetype; raw["lineweight"] = (int)ent.LineWeight;
            switch (ent.GetType().Name)
            {
                case "Line": { var l = (Line)ent; raw["start"] = P3(l.StartPoint); raw["end"] = P3(l.EndPoint); break; }
                case "Circle": { var c = (Circle)ent; raw["center"] = P3(c.Center); raw["radius"] = c.Radius; break; }
                case "Arc": { var a = (Arc)ent; raw["center"] = P3(a.Center); raw["radius"] = a.Radius; raw["start_angle_deg"] = a.StartAngle * 180 / Math.PI; raw["end_angle_deg"] = a.EndAngle * 180 / Math.PI; break; }
                case "Polyline": { var pl = (Polyline)ent; var verts = new List<object?>(); for (int i = 0; i < pl.NumberOfVertices; i++) verts.Add(P2(pl.GetPoint2dAt(i))); raw["vertices"] = verts; raw["closed"] = pl.Closed; raw["number_of_vertices"] = pl.NumberOfVertices; break; }
                case "DBText": { var t = (DBText)ent; raw["position"] = P3(t.Position); raw["text"] = t.TextString; break; }
                case "MText": { var t = (MText)ent; raw["position"] = P3(t.Location); raw["text"] = t.Text; break; }
                // Only the exact AlignedDimension class matches, so a RotatedDimension gets just
                // the common properties.
                case "AlignedDimension": { var d = (AlignedDimension)ent; raw["xline1"] = P3(d.XLine1Point); raw["xline2"] = P3(d.XLine2Point); raw["dim_line_point"] = P3(d.DimLinePoint); raw["measurement"] = d.Measurement; break; }
                // Each hatch property has its own try, so one failing property doesn't hide the
                // others. Pattern falls back to "" and area to 0.0, while associative is simply
                // omitted.
                case "Hatch": { var h = (Hatch)ent; try { raw["pattern"] = h.PatternName; } catch { raw["pattern"] = ""; } try { raw["area"] = h.Area; } catch { raw["area"] = 0.0; } try { raw["associative"] = h.Associative; } catch { } break; }
                case "Ellipse":
                    {
                        // radius_x is the major semi-axis, radius_y the minor one
                        // (major length * RadiusRatio).
                        var e = (Autodesk.AutoCAD.DatabaseServices.Ellipse)ent;
                        raw["center"] = P3(e.Center);
                        raw["major_axis"] = new Dictionary<string, object?> { ["x"] = e.MajorAxis.X, ["y"] = e.MajorAxis.Y, ["z"] = e.MajorAxis.Z };
                        // MajorAxis runs from the center to the end of the major axis, so its
                        // length is the semi-axis, e.g. MajorAxis (4,0,0) with RadiusRatio 0.5
                        // gives radius_x 4 and radius_y 2.
                        raw["radius_x"] = e.MajorAxis.Length;
                        raw["radius_y"] = e.MajorAxis.Length * e.RadiusRatio;
                        raw["minor_ratio"] = e.RadiusRatio;
                        // A closed ellipse has start 0 and end 2π, which come out as 0 and 360.
                        raw["start_angle_deg"] = e.StartAngle * 180 / Math.PI;
                        raw["end_angle_deg"] = e.EndAngle * 180 / Math.PI;
                        break;
                    }
                case "Spline":
                    {
                        // Fit points when the spline has any, otherwise its control points.
                        var sp = (Spline)ent;
                        var fps = new List<object?>();
                        if (sp.NumFitPoints > 0)
                            for (int fi = 0; fi < sp.NumFitPoints; fi++) fps.Add(P3(sp.GetFitPointAt(fi)));
                        else
                            for (int ci = 0; ci < sp.NumControlPoints; ci++) fps.Add(P3(sp.GetControlPointAt(ci)));
                        // The key is fit_points even when control points were used; num_fit_points
                        // of 0 tells the reader which set the list holds.
                        raw["fit_points"] = fps;
                        raw["degree"] = sp.Degree;
                        raw["num_fit_points"] = sp.NumFitPoints;
                        break;
                    }
                case "DBPoint":
                    {
                        var dp = (DBPoint)ent;
                        raw["position"] = P3(dp.Position);
                        break;
                    }
                case "Solid":
                    {
                        // 2D filled SOLID: its 4 corner points.
                        var so = (Autodesk.AutoCAD.DatabaseServices.Solid)ent;
                        // Corners are reported in stored index order 0 to 3 as p1 to p4.
                        raw["p1"] = P3(so.GetPointAt(0)); raw["p2"] = P3(so.GetPointAt(1));
                        raw["p3"] = P3(so.GetPointAt(2)); raw["p4"] = P3(so.GetPointAt(3));
                        break;
                    }
                case "Region":
                    {
                        // Area, perimeter and bounding box; a degenerate region
                        // must not fail the whole call.
                        var rg = (Region)ent;
                        try
                        {
                            // Keys are written one by one, so a failure part-way leaves the
                            // earlier ones, e.g. area present but no perimeter or bounds.
                            raw["area"] = rg.Area;
                            raw["perimeter"] = rg.Perimeter;
                            var ext = rg.GeometricExtents;
                            raw["min_point"] = P3(ext.MinPoint);
                            raw["max_point"] = P3(ext.MaxPoint);
                        }
                        catch { }
                        break;
                    }
                case "Leader":
                    {
                        var ld = (Leader)ent;
                        var vertices = new List<object?>();
                        for (int i = 0; i < ld.NumVertices; i++)
                            vertices.Add(P3(ld.VertexAt(i)));
                        raw["vertices"] = vertices;
                        raw["num_vertices"] = ld.NumVertices;
                        break;
                    }
                // MLeader: vertices of the first leader line plus its text.
                case "MLeader":
                    {
                        var ml = (MLeader)ent;
                        var mVerts = new List<object?>();
                        try { if (ml.LeaderLineCount > 0) { var vc = ml.VerticesCount(0); for (int i = 0; i < vc; i++) mVerts.Add(P3(ml.GetVertex(0, i))); } } catch { /* degenerate mleader */ }
                        raw["vertices"] = mVerts;
                        // Text falls back to an empty string when MText returns null.
                        raw["text"] = ml.MText != null ? ml.MText.Text : "";
                        break;
                    }
                case "Table":
                    {
                        var tbl = (Table)ent;
                        raw["position"] = P3(tbl.Position);
                        raw["rows"] = tbl.Rows.Count;
                        raw["columns"] = tbl.Columns.Count;
                        raw["width"] = tbl.Width;
                        raw["height"] = tbl.Height;
                        break;
                    }
                // Solid3d: volume and centroid from MassProperties, bounding box
                // from GeometricExtents.
                case "Solid3d":
                    {
                        var s3 = (Solid3d)ent;
                        try
                        {
                            var mp = s3.MassProperties;
                            raw["volume"] = mp.Volume;
                            raw["centroid"] = P3(mp.Centroid);
                        }
                        catch { /* degenerate/no-ACIS solid: MassProperties not accessible */ }
                        // Kept in its own try so the bounding box is still reported when
                        // MassProperties failed, and the other way round.
                        try
                        {
                            var ext = s3.GeometricExtents; // Entity.GeometricExtents
                            // Extents are axis-aligned, e.g. min (0,0,0) and max (10,5,3) give
                            // width 10, height 5 and depth 3.
                            raw["bbox"] = new Dictionary<string, object?>
                            {
                                ["min"] = P3(ext.MinPoint),
                                ["max"] = P3(ext.MaxPoint),
                                ["width"] = ext.MaxPoint.X - ext.MinPoint.X,
                                ["height"] = ext.MaxPoint.Y - ext.MinPoint.Y,
                                ["depth"] = ext.MaxPoint.Z - ext.MinPoint.Z
                            };
                        }
                        catch { /* degenerate/no-ACIS solid */ }
                        break;
                    }
            }
            try
            {
                // A null application name asks for extended data of every registered application.
                // The ResultBuffer is disposed by the using declaration.
                using var xdata = ent.GetXDataForApplication(null);
                if (xdata != null)
                {
                    var items = new List<string>();
                    // Each pair is flattened to "code:value", e.g. a string entry becomes
                    // "1000:abc", so the list is plain text however the values are typed.
                    foreach (TypedValue item in xdata) items.Add($"{item.TypeCode}:{item.Value}");
                    raw["xdata"] = items;
                }
            }
            catch { /* no XDATA is normal */ }
            // Nothing was modified, so committing only ends the read transaction.
            tr.Commit();
            return raw;
        }
    }

    /// <summary>
    /// Erases one entity by hexadecimal handle and echoes the handle as given. A bad handle, a
    /// non-entity or a failed open throws to the caller, and nothing is erased then.
    /// </summary>
    public string Erase(string handle)
    {
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
            ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
            tr.Commit();
            return "erased:" + handle;
        }
    }

    // ---- entity_erase: bulk erase of any number of entities in a single committed
    // transaction. {args: {handle?, handles?:[...]}}. A missing/bad handle is
    // reported per-handle, not thrown.
    public string EntityErase(JsonElement args)
    {
        // The single handle is put first unless the list already holds it. Contains compares
        // exactly, so "2A" next to "2a" stays as two entries.
        var handles = ParseHandles(args);
        var single = GetS(args, "handle");
        if (!string.IsNullOrWhiteSpace(single) && !handles.Contains(single)) handles.Insert(0, single);
        // Returns before any transaction is opened when no handle was given.
        if (handles.Count == 0) return JsonSerializer.Serialize(new { ok = false, error = "no handle/handles given" });
        var erased = new List<string>();
        var failed = new List<object?>();
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var h in handles)
            {
                try
                {
                    var id = HandleToId(db, h);
                    // A null or already-erased id is recorded as a failure and the loop moves on
                    // without throwing.
                    if (id.IsNull || id.IsErased) { failed.Add(new { handle = h, error = "bad or already-erased handle" }); continue; }
                    tr.GetObject(id, OpenMode.ForWrite).Erase();
                    // Erased handles are lowercased, while failures keep the caller's spelling.
                    erased.Add(h.ToLowerInvariant());
                }
                catch (Exception ex) { failed.Add(new { handle = h, error = ex.Message }); }
            }
            // The commit runs even when some handles failed, so the successful erases are kept and
            // one bad handle doesn't undo the rest.
            tr.Commit();
        }
        // ok is true only with no failures, e.g. three handles with one unknown give ok false,
        // count 2 and one entry in errors.
        return JsonSerializer.Serialize(new { ok = failed.Count == 0, erased, count = erased.Count, errors = failed });
    }

    // ---- entity_clear: erases model-space entities matching a filter, or all of them
    // when the filter is empty. With dry_run=1 nothing is erased and the matching
    // handles are only reported. filter: "" = all; "type:<TypeName>" = one entity type;
    // "layer:<LayerName>" = one layer; a bare string is taken as a type name.
    // Only model space is touched.
    public string EntityClear(JsonElement args)
    {
        // Examples: "type:Line" sets the type filter to "Line", "LAYER: Walls" sets the layer
        // filter to "Walls", and a bare "Circle" is a type. Matches ignore case but compare .NET
        // class names, so "polyline" matches Polyline entities.
        var filter = GetS(args, "filter").Trim();
        var dryRun = GetI(args, "dry_run") != 0;
        // Parse the filter spec once. "type:" restricts by entity type
        // name; "layer:" by layer name; empty = all entities.
        string? typeFilter = null, layerFilter = null;
        if (filter.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
            typeFilter = filter.Substring(5).Trim();
        else if (filter.StartsWith("layer:", StringComparison.OrdinalIgnoreCase))
            layerFilter = filter.Substring(6).Trim();
        else if (filter.Length > 0)
            typeFilter = filter; // bare string = type filter, the common case
        var matched = new List<string>(); var errors = new List<object?>();
        int totalScanned = 0;
        int skippedFilter = 0;
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Only model space is opened, so paper-space layouts and block definitions are never
            // scanned.
            var msBtr = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in msBtr)
            {
                // Erased ids are skipped before counting, so scanned counts live ids only.
                if (id.IsNull || id.IsErased) continue;
                totalScanned++;
                try
                {
                    var entRead = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // Objects that are not entities are skipped without adding to remaining.
                    if (entRead == null) continue;
                    var typeName = entRead.GetType().Name;
                    // Apply the filter before opening the entity for write.
                    if (typeFilter != null && !typeName.Equals(typeFilter, StringComparison.OrdinalIgnoreCase)) { skippedFilter++; continue; }
                    if (layerFilter != null && !entRead.Layer.Equals(layerFilter, StringComparison.OrdinalIgnoreCase)) { skippedFilter++; continue; }
                    if (dryRun)
                    {
                        // DRY RUN: report what WOULD be erased WITHOUT actually erasing,
                        // using the same filter as the real path below.
                        matched.Add(((DBObject)entRead).Handle.ToString().ToLowerInvariant());
                    }
                    else
                    {
                        var entW = tr.GetObject(id, OpenMode.ForWrite);
                        // The handle string is taken before Erase so it can still be recorded.
                        var hs = ((DBObject)entRead).Handle.ToString().ToLowerInvariant();
                        entW.Erase();
                        matched.Add(hs);
                    }
                }
                catch (Exception ex) { errors.Add(new { error = ex.Message }); skippedFilter++; }
            }
            // Without a commit, disposing the transaction aborts it; a dry run opened nothing for
            // write anyway.
            if (!dryRun)
            {
                tr.Commit();
            }
        }
        // Handles are listed only when there are at most 60, so a busy drawing
        // doesn't blow out the response; erased_count is always the full count.
        var matchedSample = matched.Count <= 60 ? matched : null;
        // remaining is skippedFilter, e.g. 100 scanned with 30 lines under "type:Line" gives
        // erased_count 30 and remaining 70, in a dry run as well. An empty filter is reported as
        // null.
        return JsonSerializer.Serialize(new
        {
            ok = true,
            dry_run = dryRun,
            scanned = totalScanned,
            erased_count = matched.Count,
            remaining = skippedFilter,
            filter = filter.Length > 0 ? filter : null,
            erased = matchedSample,
            errors
        });
    }


    public string RunNativeCommand(string command, bool suppressLeadingEsc = false)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var parts = command.Trim().Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        var job = new CommandJob
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Command = parts.Length > 0 ? parts[0] : command,
            Started = DateTime.Now,
            BeforeHandles = SnapshotHandles()
        };
        // The job is registered before sending, so it is already in the pending map when the
        // command starts running.
        _pendingCommands[job.Id] = job;

        try
        {
            // double Esc BEFORE every command line
            var prefix = suppressLeadingEsc ? "" : "\x1B\x1B";
            // TrimEnd plus one "\n" ends the line with exactly one Enter; inner spaces stay and
            // act as Enter on the command line.
            var sendText = prefix + command.TrimEnd() + "\n";
            // Arguments: don't activate the document, don't wrap up an inactive document, don't
            // echo the command.
            doc.SendStringToExecute(sendText, false, false, false);
        }
        catch (Exception ex)
        {
            CommandJob? tmp;
            // When the send throws, the job moves from pending to finished with status failed, the
            // message and a finish time.
            _pendingCommands.TryRemove(job.Id, out tmp);
            job.Status = "failed";
            job.Detail = ex.Message;
            job.Finished = DateTime.Now;
            _finishedCommands[job.Id] = job;
            return JsonSerializer.Serialize(new { jobId = job.Id, status = "failed", command = job.Command, error = ex.Message });
        }

        return JsonSerializer.Serialize(new { jobId = job.Id, status = "queued", command = job.Command });
    }



    // ---- get_active_command ----------------------------------------------
    /// Synchronous state query: CMDACTIVE (raw and decoded), the command in
    /// progress (falling back to CMDNAMES), the command prompt text, the first
    /// job still in the pending-command queue, and the OSMODE, TILEMODE,
    /// UCSNAME, FILEDIA/ATTDIA and BNAME system variables. Any value that
    /// cannot be read falls back to its default.
    public string GetActiveCommand()
    {
        // With no document open, fixed idle defaults are returned and no system variable is read.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
            return JsonSerializer.Serialize(new
            {
                status = "active_command",
                has_active_command = false,
                command = "",
                prompt_text = "",
                is_interactive_waiting = false,
                pending_job_id = (string?)null,
                cmdactive_raw = 0,
                is_quiescent = true,
                has_modal_dialog = false,
                transparent_active = false,
                osmode = 0,
                tilemode = 1,
                ucs_active = false,
                edit_context = "none",
                file_dialog_enabled = true
            });

        var editor = doc.Editor;
        int cmdActiveRaw = 0;
        try { cmdActiveRaw = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")); }
        catch { /* CMDACTIVE unreadable: fall back to 0 -> active=false */ }
        // Bit 1 of CMDACTIVE marks an ordinary command, e.g. a raw value of 3 sets both cmdActive
        // and transparentActive below.
        bool cmdActive = (cmdActiveRaw & 1) != 0;

        string commandInProgress = "";
        try { commandInProgress = doc.CommandInProgress ?? ""; }
        catch { /* document busy / command state unreadable */ }

        bool isQuiescent = true;
        try { isQuiescent = editor.IsQuiescent; }
        catch { /* editor state unreadable */ }

        string editorPrompt = "";
        try { editorPrompt = Autodesk.AutoCAD.Internal.Utils.GetCommandPromptString() ?? ""; }
        catch { /* prompt string unreadable */ }

        string cmdNames = "";
        try { cmdNames = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES") as string ?? ""; }
        catch { /* CMDNAMES unreadable */ }

        string? pendingHandle = null;
        // One array snapshot is taken, so the count and the reported key come from the same view
        // of the map.
        var pendings = _pendingCommands.ToArray();
        if (pendings.Length > 0) pendingHandle = pendings[0].Key;

        // Bit 8 (dialog box) is read into isLisp, reported as has_modal_dialog and counted as
        // blocking, e.g. a raw value of 8 alone gives has_active_command true.
        bool isLisp = (cmdActiveRaw & 8) != 0;
        bool transparentActive = (cmdActiveRaw & 2) != 0;

        int cmdActiveBits = 0;
        // cmdActiveBits holds OSMODE and is reported as osmode.
        try { cmdActiveBits = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("OSMODE")); }
        catch { /* unreadable */ }

        string tilemode = "1";
        // TILEMODE stays a string, "1" by default, so the reply carries "1" or "0" rather than a
        // number.
        try { tilemode = (Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("TILEMODE") ?? "1").ToString(); }
        catch { /* unreadable */ }

        bool hasUcs = false;
        try
        {
            var ucsName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("UCSNAME");
            hasUcs = ucsName != null && ucsName.ToString().Trim() != "";
        }
        catch { /* unreadable */ }

        string fileDia = "1";
        string attDia = "1";
        try { fileDia = (Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("FILEDIA") ?? "1").ToString(); }
        catch { /* unreadable */ }
        try { attDia = (Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ATTDIA") ?? "1").ToString(); }
        catch { /* unreadable */ }

        // A non-empty BNAME means a block is being edited (BEDIT).
        string cmdlManagerState = "none";
        try
        {
            bool bname = false;
            try
            {
                var b = (Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("BNAME") ?? "").ToString();
                bname = b.Trim() != "";
            }
            catch { /* unreadable */ }
            // edit_context is only ever "bedit" or "none".
            cmdlManagerState = bname ? "bedit" : "none";
        }
        catch { /* unreadable */ }

        // file_dialog_enabled is true unless FILEDIA and ATTDIA are both "0", e.g. FILEDIA 0 with
        // ATTDIA 1 still gives true.
        bool clipboardPending = (fileDia != "0" || attDia != "0");
        // Any one of the command bit, a non-quiescent editor or bit 8 marks the command line as
        // busy.
        bool blocked = cmdActive || !isQuiescent || isLisp;
        // is_interactive_waiting needs both the command bit and at least one pending job.
        bool hasPendingCommand = cmdActive && pendings.Length > 0;

        return JsonSerializer.Serialize(new
        {
            status = "active_command",
            has_active_command = blocked,
            command = commandInProgress != "" ? commandInProgress : cmdNames,
            command_in_progress = commandInProgress,
            prompt_text = editorPrompt,
            is_interactive_waiting = hasPendingCommand,
            pending_job_id = pendingHandle,
            cmdactive_raw = cmdActiveRaw,
            is_quiescent = isQuiescent,
            has_modal_dialog = isLisp,
            transparent_active = transparentActive,
            osmode = cmdActiveBits,
            tilemode,
            ucs_active = hasUcs,
            edit_context = cmdlManagerState,
            file_dialog_enabled = clipboardPending
        });
    }


    /// Native command cancel: sends Enter plus double-Esc through
    /// Document.SendStringToExecute, the same mechanism RunNativeCommand uses.
    public string CancelActiveCommand()
    {
        // Returns through RunInDoc whatever JSON the delegate builds.
        return RunInDoc(() =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return JsonSerializer.Serialize(new { status = "cancel_command", cancelled = false, reason = "no active document" });

            // The Enter finishes any pending input and the two Esc characters cancel what remains.
            // cancelled true means only that the string was queued, which is why the note asks the
            // caller to poll CMDACTIVE.
            doc.SendStringToExecute("\n\x1B\x1B", false, false, false);
            return JsonSerializer.Serialize(new { status = "cancel_command", cancelled = true, note = "sent Enter+double-Esc; poll entity_get_active_command (CMDACTIVE) to confirm idle" });
        });
    }

}
