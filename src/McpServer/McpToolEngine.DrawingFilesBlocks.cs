/*
 * Implements the drawing-file, block, attribute and constraint tools, plus helpers that read point
 * lists and draw entities with System.Drawing. Most handlers run their work through RunInDoc, open
 * the active document's database, and return a JSON string with an ok flag. Validation failures
 * return early, before any commit. DrawingSave, DrawingSaveAs and SystemQuit share _lastSavePath,
 * which maps a document's unmanaged pointer to the last path it was saved to; ResolveSaveTarget
 * uses that map when a drawing's own file name looks untitled. For drawing, the helpers work out
 * an entity's colour, dash pattern and pen width, and DrawBlockContent passes each block member
 * back into DrawEntity through a point mapper that applies the block transform first.
 */
namespace CadQuantityTakeoffToolbox.McpServer
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.Json;
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Colors;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using Autodesk.AutoCAD.Geometry;
    using CadQuantityTakeoffToolbox.ConstraintEngine;

    public sealed partial class McpToolEngine
    {
        // ----- internal helpers -----
        private static List<Point3d> GetPoint3List(System.Text.Json.JsonElement prm, string key) {
            // Each array item gives x, y and z members. A missing coordinate reads as 0, so
            // {"x":5} becomes (5,0,0).
            var l=new List<Point3d>();
            System.Text.Json.JsonElement a; if (prm.TryGetProperty(key,out a)&&a.ValueKind==System.Text.Json.JsonValueKind.Array)foreach (var i in a.EnumerateArray()) l.Add(new Point3d(GetD(i,"x",0),GetD(i,"y",0),GetD(i,"z",0)));
            // A key that is missing, is not an array, or is an empty array all end in the same
            // ArgumentException. Callers therefore always get at least one point.
            if (l.Count==0) throw new ArgumentException("'"+key+"' needs at least one point"); return l; }
        /// <summary>
        /// Reads the fixed key "points" with the same zero defaults, but reports an empty result
        /// through its return value instead of throwing.
        /// </summary>
        private static bool TryPoints3(System.Text.Json.JsonElement prm, out List<Point3d> list) { list=new List<Point3d>(); System.Text.Json.JsonElement a; if (prm.TryGetProperty("points",out a)&&a.ValueKind==System.Text.Json.JsonValueKind.Array)foreach (var h in a.EnumerateArray()) list.Add(new Point3d(GetD(h,"x",0),GetD(h,"y",0),GetD(h,"z",0))); return list.Count>0; }
        // effective draw colour: ByLayer resolves through the layer table; ByBlock/0 and near-white draw black.
        private static System.Drawing.Color ResolveDrawColor(Transaction tr, Entity ent, Database db) {
            Autodesk.AutoCAD.Colors.Color ec=ent.Color;
            // Index 256 is ByLayer. The layer's own colour replaces it only when the layer table
            // has the entity's layer name; otherwise the entity colour is kept as it is.
            if (ec.ColorIndex==256) { var lt=(LayerTable)tr.GetObject(db.LayerTableId,OpenMode.ForRead); if (lt.Has(ent.Layer)) ec=((LayerTableRecord)tr.GetObject(lt[ent.Layer],OpenMode.ForRead)).Color; }
            if (ec.ColorIndex==0 || ec.IsByBlock) return System.Drawing.Color.Black;
            var c=ec.ColorValue; var dc=System.Drawing.Color.FromArgb(255,c.R,c.G,c.B);
            // Near-white is tested per channel, so every channel must be above 240. For example,
            // (250,250,245) draws black, but (250,250,200) keeps its colour because blue is not
            // above 240.
            if (dc.R>240 && dc.G>240 && dc.B>240) return System.Drawing.Color.Black;
            return dc;
        }
        // linetype -> dash pattern
        private static float[] LinetypeDash(string lt) {
            // A null or empty linetype gives no dash pattern, so the pen draws a solid line.
            if (string.IsNullOrEmpty(lt)) return null;
            // Names are compared after upper-casing, so "dashed" and "Dashed" both match. DIVIDE
            // uses the same pattern as CENTER.
            switch (lt.ToUpperInvariant()) {
                case "DASHED": return new float[] { 5f, 3f };
                case "HIDDEN": return new float[] { 2f, 2f };
                case "CENTER": return new float[] { 10f, 3f, 1.5f, 3f };
                case "PHANTOM": return new float[] { 12f, 3f, 2f, 3f, 2f, 3f };
                case "DIVIDE": return new float[] { 10f, 3f, 1.5f, 3f };
                case "DOT": return new float[] { 1f, 2f };
                case "DASHDOT": return new float[] { 8f, 3f, 1.5f, 3f };
                default: return null;
            }
        }
        // graphic pen from lineweight + linetype
        private static System.Drawing.Pen MakePen(double s, System.Drawing.Color col, LineWeight lw, string lt) {
            // The base width grows with s and is at least 1. For example, s=2700 gives 3, and any
            // s up to 900 gives 1.
            float w=Math.Max(1f,(float)(s/900.0));
            // LineWeight values are hundredths of a millimetre, so LineWeight050 gives 50/30 ≈
            // 1.67. An explicit weight replaces the s-based width and is clamped to the range 1 to
            // 6.
            if (lw!=LineWeight.ByLayer && lw!=LineWeight.ByBlock && lw!=LineWeight.LineWeight000) { int mm=(short)lw; if (mm>0) w=Math.Max(1f,Math.Min(6f,mm/30f)); }
            // The caller owns the returned Pen and must dispose it.
            var pen=new System.Drawing.Pen(col,w); var dash=LinetypeDash(lt); if (dash!=null) pen.DashPattern=dash; return pen;
        }
        // outline-only fallback: draws the extents rectangle, never fills it.
        private static void DrawFootprint(System.Drawing.Graphics graphics, System.Drawing.Pen pen, Func<double,double,System.Drawing.PointF> W, Extents3d ext) {
            // The corners go counter-clockwise from the minimum point, all at the extents' X/Y
            // with Z dropped.
            var pts=new[]{ W(ext.MinPoint.X,ext.MinPoint.Y), W(ext.MaxPoint.X,ext.MinPoint.Y), W(ext.MaxPoint.X,ext.MaxPoint.Y), W(ext.MinPoint.X,ext.MaxPoint.Y)};
            graphics.DrawPolygon(pen,pts);
        }
        // dimension endpoints; false for a dim type we can't resolve.
        private static bool DimEndpoints(Dimension dim, out Point3d a, out Point3d b) {
            // Both outs start at the origin, so a false return still leaves them assigned.
            a=Point3d.Origin; b=Point3d.Origin;
            var ad=dim as AlignedDimension; if (ad!=null) { a=ad.XLine1Point; b=ad.XLine2Point; return true; }
            var rd=dim as RotatedDimension; if (rd!=null) { a=rd.XLine1Point; b=rd.XLine2Point; return true; }
            // Radial dimensions report centre to chord point. Diametric ones report the two chord
            // ends, and ordinate ones report origin to leader end.
            var rr=dim as RadialDimension; if (rr!=null) { a=rr.Center; b=rr.ChordPoint; return true; }
            var dd=dim as DiametricDimension; if (dd!=null) { a=dd.ChordPoint; b=dd.FarChordPoint; return true; }
            var od=dim as OrdinateDimension; if (od!=null) { a=od.Origin; b=od.LeaderEndPoint; return true; }
            return false;
        }
        // draw the contents of a BlockReference through the whole block transform; each sub-entity
        // goes through DrawEntity with the same depth.
        private static void DrawBlockContent(System.Drawing.Graphics graphics, Transaction tr, BlockReference br, Matrix3d xform, Func<double,double,System.Drawing.PointF> W, double s, Database db, int depth) {
            var btr=(BlockTableRecord)tr.GetObject(br.BlockTableRecord,OpenMode.ForRead);
            foreach (ObjectId id in btr) {
                // Members are opened read-only without forcing open on locked layers. A null
                // result is skipped before the try, so nothing is disposed for it.
                var ent=(Entity)tr.GetObject(id,OpenMode.ForRead,false,false); if (ent==null) continue;
                try {
                    // Each point goes through the block's full transform first and then through
                    // the caller's mapper W. That makes nested content land in the same picture
                    // space as the reference itself.
                    Func<double,double,System.Drawing.PointF> blkW=(xx,yy)=>{ var p=(xform*new Point3d(xx,yy,0)).X; var q=(xform*new Point3d(xx,yy,0)).Y; return W(p,q); };
                    DrawEntity(graphics,tr,ent,blkW,s,db,depth);
                } catch {} finally { ent.Dispose(); }
            }
        }

        // Resolve the path the Document should be saved to. A drawing whose file name looks like
        // an untitled template falls back to the last successful explicit save for this
        // document when available; otherwise null (untitled).
        private static string ResolveSaveTarget(Autodesk.AutoCAD.ApplicationServices.Document doc, Database db) {
            // A null Filename is treated as empty, so the name checks below cannot throw.
            var fname = db.Filename ?? "";
            bool hasOriginal = !string.IsNullOrEmpty(db.OriginalFileName);
            // A file name counts as untitled when the drawing has no OriginalFileName, when its
            // file name starts with "acad", or when its path contains "Drawing" but no colon. For
            // example, "Drawing1.dwg" is untitled, but "C:\proj\Drawing1.dwg" is not.
            bool looksTemplate = string.IsNullOrEmpty(db.OriginalFileName)
                            || System.IO.Path.GetFileName(fname).StartsWith("acad", StringComparison.OrdinalIgnoreCase)
                            || (fname.IndexOf("Drawing", StringComparison.OrdinalIgnoreCase) >= 0
                                && !fname.Contains(":"));
            if (!(hasOriginal && !looksTemplate)) {
                string last;
                // The lookup key is the document's unmanaged pointer, so only saves made through
                // these handlers during the same session are found.
                if (_lastSavePath.TryGetValue(doc.UnmanagedObject.ToInt64(), out last)
                    && !string.IsNullOrEmpty(last)) {
                    return last;
                }
                return null;
            }

            return fname;
        }

        // ---------------------------------------------------------------
        // drawing.open / .save / .saveas / .close / .export
        // ---------------------------------------------------------------
        public string DrawingOpen(System.Text.Json.JsonElement args) {
            // The existence check runs before RunInDoc, so a missing file never reaches the
            // document manager.
            string pathP=GetS(args,"path","");
            if (!System.IO.File.Exists(pathP))
                return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="file not found" });
            return RunInDoc<string>(() => {
                // The file is opened for writing (read-only false) and made the active document.
                // The returned handle is that of its current space record.
                var d=Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, pathP, false);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument=d;
                return System.Text.Json.JsonSerializer.Serialize(new { ok=true, handle=d.Database.CurrentSpaceId.Handle.ToString() });
            });
        }
        public string DrawingSave(System.Text.Json.JsonElement args) {
            var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db=doc.Database;
            // A null target means the drawing looks untitled and no earlier explicit save is
            // known. That case is answered with an error instead of writing over the template.
            var savePath=ResolveSaveTarget(doc,db);
            if (savePath==null) {
                return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="untitled drawing: call drawing_saveas with an explicit path (refusing to overwrite template)", path=(db.Filename??"") });
            }
            try { db.SaveAs(savePath, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                // The path is remembered only after SaveAs returns, so a failed save leaves the
                // previous entry in place.
                _lastSavePath[doc.UnmanagedObject.ToInt64()]=savePath;
                return System.Text.Json.JsonSerializer.Serialize(new { ok=true, path=savePath }); }
            catch (Exception e) { return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error=e.Message, path=savePath }); }
        }
        public string DrawingSaveAs(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                string pathP=GetS(args,"path","");
                // An empty path is refused here. Unlike DrawingSave, this method has no catch
                // around SaveAs, so a save failure leaves the lambda as an exception.
                if (string.IsNullOrEmpty(pathP)) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="path required" });
                doc.Database.SaveAs(pathP, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                _lastSavePath[doc.UnmanagedObject.ToInt64()]=pathP;
                return System.Text.Json.JsonSerializer.Serialize(new { ok=true, path=pathP });
            });
        }
        public string SystemQuit(System.Text.Json.JsonElement args) {
            // save defaults to 1, so quitting saves modified drawings unless save=0 is passed.
            bool save=GetI(args,"save",1)!=0;
            var dm=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var saved=new System.Collections.Generic.List<string>(); var skipped=new System.Collections.Generic.List<string>();
            var docs=new System.Collections.Generic.List<Autodesk.AutoCAD.ApplicationServices.Document>();
            var kept=new System.Collections.Generic.List<Autodesk.AutoCAD.ApplicationServices.Document>(); // save wanted but not done: left open
            // The documents are copied into a list first, because the loop below changes the
            // active document and later closes documents.
            foreach (Autodesk.AutoCAD.ApplicationServices.Document d in dm) docs.Add(d);
            foreach (var d in docs) {
                try {
                    dm.MdiActiveDocument=d;
                    // DBMOD is read after the document is made active, so it reflects that
                    // document. If it cannot be read, the value stays 0 and the drawing is treated
                    // as unmodified and not saved.
                    int dbmod=0; try { dbmod=Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")); } catch {}
                    if (save && dbmod!=0) {
                        var target=ResolveSaveTarget(d, d.Database);
                        if (target!=null) {
                            d.Database.SaveAs(target, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                            _lastSavePath[d.UnmanagedObject.ToInt64()]=target;
                            saved.Add(target);
                        } else { skipped.Add("unsaved untitled drawing skipped (no path): "+(d.Name??"?")); kept.Add(d); }
                    }
                } catch (Exception e) { skipped.Add((d.Name??"?")+": "+e.Message); if (save) kept.Add(d); }
            }
            // Every document not kept is closed without saving, including drawings that were just
            // saved and unmodified ones.
            foreach (var d in docs) { if (kept.Contains(d)) continue; try { Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(d); } catch {} }
            // Quit is attempted only when nothing was kept. A quit failure is added to skipped,
            // but ok still reports true.
            if (kept.Count==0) { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit(); } catch (Exception e) { skipped.Add("quit: "+e.Message); } }
            return System.Text.Json.JsonSerializer.Serialize(new { ok=kept.Count==0, saved_paths=saved, skipped=skipped, closed=kept.Count==0 });
        }
        public string DrawingClose(System.Text.Json.JsonElement args) {
            // Both flags default to 0, so a bare call closes only the active drawing and discards
            // its changes.
            bool all=GetI(args,"all",0)!=0; bool save=GetI(args,"save",0)!=0;
            var dm=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            try {
                // Collect all docs first, then close the active one (or each when all).
                var todayDocs=new System.Collections.Generic.List<Autodesk.AutoCAD.ApplicationServices.Document>(); foreach (Autodesk.AutoCAD.ApplicationServices.Document d in dm) todayDocs.Add(d);
                if (todayDocs.Count==0) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="no document open" });
                int n=0;
                foreach (var d in todayDocs) {
                    if (!all && !d.IsActive) continue; // target active (or each when all)
                    var nm2=d.Name ?? "?";
                    try {
                        if (save && d.Database!=null) {
                            // The document is saved under its own Name and then closed.
                            Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndSave(d, nm2); // save under its own name + close
                        } else {
                            Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(d); // close WITHOUT saving
                        }
                        n++; // only count a close that actually succeeded
                    }
                    catch (Exception ex2) { return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error=nm2 + ": " + ex2.Message }); }
                }
                return System.Text.Json.JsonSerializer.Serialize(new { ok=true, scope=(all?"all":"active"), closed=n, saved=save });
            } catch (Exception ex) { return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error=ex.Message }); }
        }
        public string DrawingExport(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var doc=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The format defaults to DXF and is compared upper-cased, so "dxf" is accepted.
                string pathP=GetS(args,"path",""); string fmt=GetS(args,"format","DXF").ToUpperInvariant();
                if (string.IsNullOrEmpty(pathP)) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="path required" });
                if (fmt!="DXF") return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="only DXF export supported via API" });
                try {
                    // Export is tried with precision 16 first and then retried at 12. If both
                    // fail, the two messages are joined in one error.
                    doc.Database.DxfOut(pathP, 16, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current);
                } catch (Exception e1) {
                    try { doc.Database.DxfOut(pathP, 12, Autodesk.AutoCAD.DatabaseServices.DwgVersion.Current); }
                    catch (Exception e2) { return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error=e1.Message+" | fallback: "+e2.Message }); }
                }
                return System.Text.Json.JsonSerializer.Serialize(new { ok=true, path=pathP });
            });
        }

        // ---------------------------------------------------------------
        // block.create / block.insert / attribute.*
        // ---------------------------------------------------------------
        public string BlockCreate(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // A missing or empty name is refused before any transaction starts.
                string name=GetS(args,"name",""); if (string.IsNullOrEmpty(name)) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="name required" });
                var handles=ParseHandles(args);
                using (var tr=db.TransactionManager.StartTransaction()) {
                    var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForWrite);
                    // Returning here leaves the using block without Commit, so the transaction is
                    // discarded and nothing has been written yet.
                    if (bt.Has(name)) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="block exists" });
                    var btr=new BlockTableRecord { Name=name }; bt.Add(btr); tr.AddNewlyCreatedDBObject(btr,true);
                    foreach (string h in handles) {
                        // A handle that does not resolve, or an entity that does not clone to an
                        // Entity, is skipped without being reported. This can produce an empty
                        // block.
                        var id=HandleToId(db,h); if (id.IsNull) continue;
                        var ent=(Entity)tr.GetObject(id,OpenMode.ForRead);
                        var clone=ent.Clone() as Entity; if (clone==null) continue;
                        // The clones go into the new block record; the source entities stay where
                        // they are.
                        btr.AppendEntity(clone); tr.AddNewlyCreatedDBObject(clone,true);
                    }
                    tr.Commit();
                    // The handle returned is that of the new block table record, not of any
                    // reference to it.
                    return System.Text.Json.JsonSerializer.Serialize(new { ok=true, name=name, handle=btr.Id.Handle.ToString() });
                }
            });
        }
        public string BlockInsert(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // The position is read with GetP3, using the position key and the px/py members.
                // scale defaults to 1 and angle is given in degrees.
                string name=GetS(args,"name",""); var pos=GetP3(args,"position","px","py");
                double scale=GetD(args,"scale",1), ang=DegToRad(GetD(args,"angle",0));
                using (var tr=db.TransactionManager.StartTransaction()) {
                    var bt=(BlockTable)tr.GetObject(db.BlockTableId,OpenMode.ForRead);
                    if (!bt.Has(name)) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="no such block" });
                    var ms=(BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace],OpenMode.ForWrite);
                    var br=new BlockReference(pos,bt[name]);
                    // Scaling and then rotation both use the insertion point as their base, so the
                    // reference stays anchored at pos. A transform is applied only when its value
                    // differs from the default.
                    if (scale!=1) br.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Scaling(scale,pos));
                    if (ang!=0) br.TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(ang,Autodesk.AutoCAD.Geometry.Vector3d.ZAxis,pos));
                    ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br,true); tr.Commit();
                    // The handle is returned in lower case.
                    return System.Text.Json.JsonSerializer.Serialize(new { ok=true, handle=br.Handle.ToString().ToLowerInvariant() });
                }
            });
        }
        public string AttributeGet(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr=db.TransactionManager.StartTransaction()) {
                    var id=HandleToId(db,GetS(args,"handle","")); if (id.IsNull) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="bad handle" });
                    // The cast throws if the handle belongs to something other than a block
                    // reference.
                    var br=(BlockReference)tr.GetObject(id,OpenMode.ForRead);
                    var list=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
                    foreach (ObjectId aid in br.AttributeCollection) {
                        var ar=(AttributeReference)tr.GetObject(aid,OpenMode.ForRead);
                        list.Add(new System.Collections.Generic.Dictionary<string,object>{ {"tag",ar.Tag},{"text",ar.TextString} });
                    }
                    tr.Commit(); return System.Text.Json.JsonSerializer.Serialize(new { ok=true, attributes=list });
                }
            });
        }
        public string AttributeSet(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                using (var tr=db.TransactionManager.StartTransaction()) {
                    var id=HandleToId(db,GetS(args,"handle","")); if (id.IsNull) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="bad handle" });
                    var br=(BlockReference)tr.GetObject(id,OpenMode.ForWrite);
                    // Tags are matched case-insensitively, so a value for "no" also sets an
                    // attribute tagged "NO".
                    var vals=new System.Collections.Generic.Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                    string tag=GetS(args,"tag",""); string text=GetS(args,"text","");
                    // A non-empty tag wins and values is then ignored. Each member of values must
                    // be a JSON string or null; null writes an empty string.
                    if (!string.IsNullOrEmpty(tag)) vals[tag]=text;
                    else { System.Text.Json.JsonElement vel; if (args.TryGetProperty("values",out vel) && vel.ValueKind==System.Text.Json.JsonValueKind.Object) foreach (var prop in vel.EnumerateObject()) vals[prop.Name]=prop.Value.GetString()??""; }
                    int n=0;
                    foreach (ObjectId aid in br.AttributeCollection) {
                        var ar=(AttributeReference)tr.GetObject(aid,OpenMode.ForWrite);
                        // matched counts attribute references changed. Two attributes with the
                        // same tag both take the value and both count.
                        string v; if (vals.TryGetValue(ar.Tag,out v)) { ar.TextString=v; n++; }
                    }
                    tr.Commit(); return System.Text.Json.JsonSerializer.Serialize(new { ok=true, matched=n });
                }
            });
        }

        // ---------------------------------------------------------------
        // constraint.list / constraint.delete. delete selects the given
        // handles and runs _DELCONSTRAINT on them.
        // ---------------------------------------------------------------
        public string ConstraintList(System.Text.Json.JsonElement args) {
            return RunInDoc<string>(() => {
                var db=Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

                // The JSON produced by ConstraintEngineBridge is returned as it is, without an ok
                // wrapper.
                return new ConstraintEngineBridge().ExportJson(db);
            });
        }

        public string ConstraintDelete(System.Text.Json.JsonElement args) {
            var handles=ParseHandles(args);
            // A single handle member is used only when the handle list parsed from args is empty.
            if (handles.Count==0) { var single=GetS(args,"handle",""); if (!string.IsNullOrEmpty(single)) handles.Add(single); }
            if (handles.Count==0) return System.Text.Json.JsonSerializer.Serialize(new { ok=false, error="no handle" });
            // The handles are selected first so that the native command acts on them.
            SetSelection(handles);
            string r=RunNativeCommand("._DELCONSTRAINT ",true);
            // ok is true whenever the command was queued. A null result is reported as an empty
            // string.
            return System.Text.Json.JsonSerializer.Serialize(new { ok=true, result=(r ?? "") });
        }
    }
}
