/*
 * Carries out layer, viewport and toolbox requests against the active drawing, and returns
 * anonymous result objects that carry an ok flag, a kind on failure, and Chinese messages and
 * hints. The layer path first resolves or loads a linetype and validates the line weight. It then
 * writes only the layer properties that differ, in one transaction, and reopens the layer in a
 * second transaction to read every property back through a holder class whose methods are passed
 * as delegates. The viewport paths open a named layout, then either list its viewports or append a
 * new one with an optional custom scale. Smaller classes pick the current viewport, answer a
 * layout prompt, start a toolbox route in command context and run a JSON command script while
 * keeping its result or exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace CadQuantityTakeoffToolbox.McpServer;

public sealed partial class McpToolEngine
{
    private sealed partial class LayerSetRequest
    {
        /// <summary>
        /// Applies the requested layer changes held in this instance's fields. It returns ok=false
        /// early when there is no document, an unknown linetype, a bad line weight, a missing layer
        /// or a failed write. Otherwise it returns ok=true with the changed field names, the
        /// read-back values, regen status, notes and advice.
        /// </summary>
        internal object Apply()
        {
            // Filled in two steps: its fields and unreadable collections are created only after
            // the write commits, then passed by ref to CaptureField once per read-back field.
            McpToolEngine.LayerReadState readState;
            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
            }
            Autodesk.AutoCAD.DatabaseServices.Database workingDatabase = document.Database;
            // A Null id means no linetype change; later the layer's linetype is written only when
            // this id is non-null.
            ObjectId lineTypeId = ObjectId.Null;
            List<string> notes = new List<string>();
            if (hasLineType)
            {
                // The first lookup only checks whether the linetype already exists; the read-only
                // transaction is committed and closed before any load is tried.
                using (Transaction lookup = workingDatabase.TransactionManager.StartTransaction())
                {
                    LinetypeTable lineTypeTable = (LinetypeTable) lookup.GetObject(workingDatabase.LinetypeTableId, OpenMode.ForRead);
                    if (lineTypeTable.Has(lineTypeRaw))
                    {
                        lineTypeId = lineTypeTable[lineTypeRaw];
                    }
                    lookup.Commit();
                }
                // Not in the drawing yet: the code tries to load it by name from acad.lin. A load
                // exception is kept as text in note and not rethrown, because the table is checked
                // again right after.
                if (lineTypeId.IsNull)
                {
                    string note = null;
                    try
                    {
                        workingDatabase.LoadLineTypeFile(lineTypeRaw, "acad.lin");
                    }
                    catch (System.Exception ex)
                    {
                        note = ex.GetType().Name + ": " + ex.Message;
                    }
                    // A fresh transaction re-reads the table so that a definition added by the
                    // load is seen.
                    using (Transaction reread = workingDatabase.TransactionManager.StartTransaction())
                    {
                        LinetypeTable lineTypeTable = (LinetypeTable) reread.GetObject(workingDatabase.LinetypeTableId, OpenMode.ForRead);
                        if (lineTypeTable.Has(lineTypeRaw))
                        {
                            lineTypeId = lineTypeTable[lineTypeRaw];
                        }
                        reread.Commit();
                    }
                    // Still missing after the load, so the method returns not_found with up to 30
                    // existing linetype names and the load error text, before any layer is
                    // touched.
                    if (lineTypeId.IsNull)
                    {
                        List<string> available = new List<string>();
                        using (Transaction reread = workingDatabase.TransactionManager.StartTransaction())
                        {
                            LinetypeTable lineTypeTable = (LinetypeTable) reread.GetObject(workingDatabase.LinetypeTableId, OpenMode.ForRead);
                            foreach (ObjectId id in lineTypeTable)
                            {
                                LinetypeTableRecord record = (LinetypeTableRecord) reread.GetObject(id, OpenMode.ForRead);
                                available.Add(record.Name);
                                // Stops at the 30th name so drawings with many linetypes give a
                                // short reply.
                                if (available.Count >= 30)
                                {
                                    break;
                                }
                            }
                            reread.Commit();
                        }
                        return new { ok = false, kind = "not_found", message = "图里没有线型 " + lineTypeRaw + "，从 acad.lin 加载也没拿到", loadError = note, available = available, hint = "从 available 里挑一个；要新线型得先在有它的图里拷进来，或用 lineType=\"ByLayer\"" };
                    }
                }
            }
            List<string> fieldsWritten = new List<string>();
            bool needsRegen = false;
            // Assigned only for definite assignment. When hasLineWeight is true,
            // TryParseLineWeight overwrites it, and it is read only inside hasLineWeight branches.
            LineWeight wantedLineWeight = unchecked((LineWeight) (-1));
            if (hasLineWeight)
            {
                // A parse failure ends the request before any write. A non-empty clampNote does
                // not stop it and is passed on in notes.
                if (!McpToolEngine.TryParseLineWeight(workingDatabase, lineWeightRaw, out wantedLineWeight, out string clampNote, out string lwError))
                {
                    return new { ok = false, kind = "invalid_input", message = lwError };
                }
                if (!string.IsNullOrEmpty(clampNote))
                {
                    notes.Add(clampNote);
                }
            }
            // All writes share one transaction. An exception inside returns kind engine, and
            // because Commit is never reached, disposing the transaction discards the partial
            // writes.
            try
            {
                using (Transaction transaction = workingDatabase.TransactionManager.StartTransaction())
                {
                    LayerTable layerTable = (LayerTable) transaction.GetObject(workingDatabase.LayerTableId, OpenMode.ForRead);
                    // Missing layer: returns not_found with up to 30 layer names. The return
                    // leaves the using block without Commit, so nothing is written.
                    if (!layerTable.Has(name))
                    {
                        List<string> available = new List<string>();
                        foreach (ObjectId id in layerTable)
                        {
                            available.Add(((LayerTableRecord) transaction.GetObject(id, OpenMode.ForRead)).Name);
                            if (available.Count >= 30)
                            {
                                break;
                            }
                        }
                        return new { ok = false, kind = "not_found", message = "没有这个图层：" + name, available = available, hint = "先用 layer_create 建图层" };
                    }
                    // Opened ForWrite once. Each property below is written only when it was
                    // requested and differs, so changed lists real changes only, and a request
                    // that matches the layer yields unchanged=true.
                    LayerTableRecord layer = (LayerTableRecord) transaction.GetObject(layerTable[name], OpenMode.ForWrite);
                    if (on.HasValue)
                    {
                        // on is the inverse of IsOff: on=false means IsOff=true. Only on/off and
                        // frozen changes set needsRegen.
                        bool desiredOff = !on.Value;
                        if (layer.IsOff != desiredOff)
                        {
                            layer.IsOff = desiredOff;
                            fieldsWritten.Add("on");
                            needsRegen = true;
                        }
                    }
                    if (frozen.HasValue && layer.IsFrozen != frozen.Value)
                    {
                        layer.IsFrozen = frozen.Value;
                        fieldsWritten.Add("frozen");
                        needsRegen = true;
                    }
                    if (locked.HasValue && layer.IsLocked != locked.Value)
                    {
                        layer.IsLocked = locked.Value;
                        fieldsWritten.Add("locked");
                    }
                    if (plot.HasValue && layer.IsPlottable != plot.Value)
                    {
                        layer.IsPlottable = plot.Value;
                        fieldsWritten.Add("plot");
                    }
                    // A null wantedColor means no color was requested; otherwise the colors are
                    // compared with Equals before writing.
                    if (wantedColor != null && !layer.Color.Equals(wantedColor))
                    {
                        layer.Color = wantedColor;
                        fieldsWritten.Add("color");
                    }
                    if (!lineTypeId.IsNull && layer.LinetypeObjectId != lineTypeId)
                    {
                        layer.LinetypeObjectId = lineTypeId;
                        fieldsWritten.Add("lineType");
                    }
                    if (hasLineWeight)
                    {
                        // Reading LineWeight may throw. A throw counts as a difference, so the
                        // write is still tried.
                        bool differ = true;
                        try
                        {
                            differ = layer.LineWeight != wantedLineWeight;
                        }
                        catch (System.Exception)
                        {
                            differ = true;
                        }
                        if (differ)
                        {
                            layer.LineWeight = wantedLineWeight;
                            fieldsWritten.Add("lineWeight");
                        }
                    }
                    if (transparency.HasValue)
                    {
                        // The percent is turned into an alpha by AlphaFromTransparencyPercent
                        // before comparing, so the comparison is on Transparency values, not
                        // percents.
                        Transparency wantedTransparency = new Transparency(McpToolEngine.AlphaFromTransparencyPercent(transparency.Value));
                        if (!layer.Transparency.Equals(wantedTransparency))
                        {
                            layer.Transparency = wantedTransparency;
                            fieldsWritten.Add("transparency");
                        }
                    }
                    if (hasDescription)
                    {
                        // Null and empty count as equal in an ordinal comparison. For example, an
                        // existing null with a requested "" writes nothing, and a requested null
                        // is stored as "".
                        if (!string.Equals(layer.Description ?? "", description ?? "", System.StringComparison.Ordinal))
                        {
                            layer.Description = description ?? "";
                            fieldsWritten.Add("description");
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (System.Exception ex)
            {
                return new { ok = false, kind = "engine", message = "写图层属性失败：" + ex.GetType().Name + ": " + ex.Message, hint = "图层可能被别的命令占用；先 ESC 取消当前命令再试" };
            }
            // Readback starts only after a successful commit, so every value reported later
            // reflects what the database holds, not the request.
            readState.fields = new Dictionary<string, object>();
            readState.unreadable = new List<object>();
            try
            {
                McpToolEngine.LayerReadback readback = new McpToolEngine.LayerReadback();
                // The transaction is kept on readback rather than in a using, because ReadLineType
                // opens the linetype record through it. The finally below disposes it on every
                // exit, including the not_found return.
                readback.trRead = workingDatabase.TransactionManager.StartTransaction();
                try
                {
                    LayerTable readTable = (LayerTable) readback.trRead.GetObject(workingDatabase.LayerTableId, OpenMode.ForRead);
                    // The layer can be gone after the commit. The write still stands, but this
                    // path reports not_found.
                    if (!readTable.Has(name))
                    {
                        return new { ok = false, kind = "not_found", message = "写入后图层消失了：" + name };
                    }
                    readback.rec = (LayerTableRecord) readback.trRead.GetObject(readTable[name], OpenMode.ForRead);
                    // One call per reported field, each given the field name and a delegate bound
                    // to the open record; the calls run in this order.
                    McpToolEngine.CaptureField("on", new System.Func<object>(readback.ReadOn), ref readState);
                    McpToolEngine.CaptureField("frozen", new System.Func<object>(readback.ReadFrozen), ref readState);
                    McpToolEngine.CaptureField("locked", new System.Func<object>(readback.ReadLocked), ref readState);
                    McpToolEngine.CaptureField("plot", new System.Func<object>(readback.ReadPlot), ref readState);
                    McpToolEngine.CaptureField("lineType", new System.Func<object>(readback.ReadLineType), ref readState);
                    McpToolEngine.CaptureField("color", new System.Func<object>(readback.ReadColor), ref readState);
                    McpToolEngine.CaptureField("lineWeight", new System.Func<object>(readback.ReadLineWeight), ref readState);
                    McpToolEngine.CaptureField("lineWeightMm", new System.Func<object>(readback.ReadLineWeightMm), ref readState);
                    McpToolEngine.CaptureField("transparency", new System.Func<object>(readback.ReadTransparency), ref readState);
                    McpToolEngine.CaptureField("transparencyAlpha", new System.Func<object>(readback.ReadTransparencyAlpha), ref readState);
                    McpToolEngine.CaptureField("description", new System.Func<object>(readback.ReadDescription), ref readState);
                    McpToolEngine.CaptureField("isUsedInDrawing", new System.Func<object>(readback.ReadIsUsed), ref readState);
                    readback.trRead.Commit();
                }
                finally
                {
                    if (readback.trRead != null)
                    {
                        readback.trRead.Dispose();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Readback failed after the write was committed, so the result still says ok=true
                // with changed as written, fields null and regenerated false; REGEN is never
                // attempted on this path.
                return new
                {
                    ok = true,
                    layer = name,
                    changed = fieldsWritten,
                    unchanged = fieldsWritten.Count == 0,
                    fields = (object) null,
                    notes = new string[] {"回读整段失败：" + ex.Message},
                    unreadable = new[] {new { field = "*", reason = ex.Message }},
                    regenerated = false,
                    hint = "写入已提交但没有任何字段能回读；用 layer_list 复核，不要相信 fields（它是 null）"
                };
            }
            bool regenDone = false;
            // Regen runs only after an on/off or freeze change. A regen exception is added to
            // notes and leaves regenerated false.
            if (needsRegen)
            {
                try
                {
                    document.Editor.Regen();
                    regenDone = true;
                }
                catch (System.Exception ex)
                {
                    notes.Add("REGEN 失败：" + ex.Message);
                }
            }
            string advice = null;
            // Advice is built from the read-back values, not the request, so it also appears when
            // the layer was already frozen. object.Equals matches only a boxed bool true.
            if (object.Equals(readState.fields["frozen"], true))
            {
                advice = "图层已冻结：" + (regenDone ? "已替你 REGEN，屏幕应当已更新" : "请调用 sysvar_set/命令层执行 REGEN，否则屏幕上看起来没变");
            }
            if (object.Equals(readState.fields["locked"], true))
            {
                // When both frozen and locked apply, the two advice texts are joined with a
                // full-width semicolon.
                advice = (advice == null ? "" : advice + "；") + "图层已锁定：新建/修改该层实体会命中 eOnLockedLayer，需要时先 locked=false";
            }
            return new
            {
                ok = true,
                layer = name,
                changed = fieldsWritten,
                unchanged = fieldsWritten.Count == 0,
                fields = readState.fields,
                unreadable = readState.unreadable,
                regenerated = regenDone,
                notes = notes,
                hint = advice
            };
        }
    }

    /// <summary>
    /// Holds the layer record and its open read transaction so that each read can be passed as a
    /// Func&lt;object&gt;. Its methods are valid only while trRead is open.
    /// </summary>
    private sealed class LayerReadback
    {
        public LayerTableRecord rec;
        public Transaction trRead;

        internal object ReadOn()
        {
            // Reports on as the inverse of IsOff, matching the on input of the write path.
            return !this.rec.IsOff;
        }

        internal object ReadFrozen()
        {
            return this.rec.IsFrozen;
        }

        internal object ReadLocked()
        {
            return this.rec.IsLocked;
        }

        internal object ReadPlot()
        {
            return this.rec.IsPlottable;
        }

        internal object ReadLineType()
        {
            // Resolves the linetype id to its name through trRead, so it must run before that
            // transaction is disposed.
            return ((LinetypeTableRecord) this.trRead.GetObject(this.rec.LinetypeObjectId, OpenMode.ForRead)).Name;
        }

        internal object ReadColor()
        {
            Autodesk.AutoCAD.Colors.Color color = this.rec.Color;
            // rgb is filled only for true colors, as two uppercase hex digits per channel:
            // 255,128,0 gives "#FF8000". Otherwise it is null, while aci and method are still
            // reported.
            object colorHex = color.IsByColor ? "#" + color.Red.ToString("X2") + color.Green.ToString("X2") + color.Blue.ToString("X2") : null;
            return new { aci = (int) color.ColorIndex, method = color.ColorMethod.ToString(), rgb = colorHex };
        }

        internal object ReadLineWeight()
        {
            // Casting enum to int, then short, then int yields the signed value in hundredths of a
            // millimetre.
            return (int) (short) (int) this.rec.LineWeight;
        }

        internal object ReadLineWeightMm()
        {
            // Negative values are not widths, so null is returned. A positive value is divided by
            // 100: 25 gives 0.25 and 211 gives 2.11.
            int hundredths = (short) (int) this.rec.LineWeight;
            if (hundredths < 0)
            {
                return null;
            }
            return hundredths / 100d;
        }

        internal object ReadTransparency()
        {
            Autodesk.AutoCAD.Colors.Transparency transparency = this.rec.Transparency;
            // A solid transparency reports 0. Any other value is converted from its alpha by
            // TransparencyPercentFromAlpha, and the raw alpha is reported separately as
            // transparencyAlpha.
            return transparency.IsSolid ? 0 : McpToolEngine.TransparencyPercentFromAlpha(transparency.Alpha);
        }

        internal object ReadTransparencyAlpha()
        {
            return (int) this.rec.Transparency.Alpha;
        }

        internal object ReadDescription()
        {
            return this.rec.Description ?? "";
        }

        internal object ReadIsUsed()
        {
            return this.rec.IsUsed;
        }
    }

    /// <summary>
    /// Reads viewport and space ids from db, which must be set before any of its methods is called.
    /// </summary>
    private sealed class CurrentViewportIds
    {
        public Database db;

        internal ObjectId ReadCurrentViewportTableRecordId()
        {
            return this.db.CurrentViewportTableRecordId;
        }

        internal ObjectId ReadCurrentSpaceId()
        {
            return this.db.CurrentSpaceId;
        }

        /// <summary>
        /// Finds the current layout through LayoutManager.Current and returns the first Viewport
        /// entity in its block, in enumeration order. It throws InvalidOperationException when the
        /// layout id is null or the block has no viewport, and commits the read transaction before
        /// returning.
        /// </summary>
        internal ObjectId FindCurrentLayoutViewportId()
        {
            LayoutManager manager = LayoutManager.Current;
            string current = manager.CurrentLayout;
            ObjectId layoutId = manager.GetLayoutId(current);
            if (layoutId.IsNull)
            {
                throw new System.InvalidOperationException("取不到当前布局的 Id（CurrentLayout=" + current + "）");
            }
            using (Transaction transaction = this.db.TransactionManager.StartTransaction())
            {
                Layout layout = (Layout) transaction.GetObject(layoutId, OpenMode.ForRead);
                BlockTableRecord block = (BlockTableRecord) transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                foreach (ObjectId id in block)
                {
                    // Passing false for openErased skips erased entities.
                    if (transaction.GetObject(id, OpenMode.ForRead, false) is Autodesk.AutoCAD.DatabaseServices.Viewport)
                    {
                        transaction.Commit();
                        return id;
                    }
                }
                transaction.Commit();
                throw new System.InvalidOperationException("当前布局 " + current + " 里没有 Viewport 实体");
            }
        }
    }

    /// <summary>
    /// Lists the viewports of the layout named in name and returns one entry per readable,
    /// non-erased viewport.
    /// </summary>
    private sealed class ViewportListRequest
    {
        public string name;

        internal object ListViewports()
        {
            McpToolEngine.LayoutProbe layoutProbe = new McpToolEngine.LayoutProbe();
            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return McpToolEngine.PlotFail("no_document", "没有打开的图纸", null);
            }
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                // PlotOpenLayout returns null plus an error message when the name does not
                // resolve; that message becomes the not_found text.
                layoutProbe.layout = McpToolEngine.PlotOpenLayout(transaction, this.name, OpenMode.ForRead, out string labelError, out ObjectId _);
                if (layoutProbe.layout == null)
                {
                    return McpToolEngine.PlotFail("not_found", labelError, "用 layout_list 看现有布局名");
                }
                List<object> viewports = new List<object>();
                // Records how the ids were found and is returned as source. On fallback it becomes
                // "blockTableRecord(" plus the exception type name and a closing parenthesis.
                string method = "layout.getViewports";
                List<ObjectId> ids = new List<ObjectId>();
                try
                {
                    ObjectIdCollection collection = layoutProbe.layout.GetViewports();
                    if (collection != null)
                    {
                        foreach (ObjectId id in collection)
                        {
                            ids.Add(id);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // GetViewports threw, so ids is cleared and the layout block is scanned for
                    // Viewport entities instead. Any partial ids from the failed call are dropped
                    // so they are not duplicated.
                    method = "blockTableRecord(" + ex.GetType().Name + ")";
                    ids.Clear();
                    try
                    {
                        BlockTableRecord block = (BlockTableRecord) transaction.GetObject(layoutProbe.layout.BlockTableRecordId, OpenMode.ForRead);
                        foreach (ObjectId id in block)
                        {
                            if (transaction.GetObject(id, OpenMode.ForRead, false) is Autodesk.AutoCAD.DatabaseServices.Viewport)
                            {
                                ids.Add(id);
                            }
                        }
                    }
                    catch (System.Exception inner)
                    {
                        return McpToolEngine.PlotFail("engine", "枚举视口失败：" + inner.Message, "先确认布局名正确；Model 布局本身没有纸空间视口");
                    }
                }
                // Each id is reopened here. Unreadable, null or erased entries are skipped, so
                // count equals the number of items.
                foreach (ObjectId id in ids)
                {
                    McpToolEngine.ViewportProbe probe = new McpToolEngine.ViewportProbe();
                    try
                    {
                        probe.vp = (Autodesk.AutoCAD.DatabaseServices.Viewport) transaction.GetObject(id, OpenMode.ForRead, false);
                    }
                    catch
                    {
                        continue;
                    }
                    if (probe.vp == null || probe.vp.IsErased)
                    {
                        continue;
                    }
                    // Each property sits in its own try. One failing read leaves only that field
                    // null, or "" for standardScale, instead of dropping the viewport.
                    int? frozenCount = null;
                    try
                    {
                        ObjectIdCollection frozen = probe.vp.GetFrozenLayers();
                        if (frozen != null)
                        {
                            frozenCount = frozen.Count;
                        }
                    }
                    catch
                    {
                    }
                    double? cx = null;
                    double? cy = null;
                    try
                    {
                        Point3d center = probe.vp.CenterPoint;
                        cx = center.X;
                        cy = center.Y;
                    }
                    catch
                    {
                    }
                    double? custom = null;
                    try
                    {
                        custom = probe.vp.CustomScale;
                    }
                    catch
                    {
                    }
                    string std = "";
                    try
                    {
                        std = probe.vp.StandardScale.ToString();
                    }
                    catch
                    {
                    }
                    // The remaining reads go to the PlotSafe helpers as delegates bound to this
                    // probe, and their nullable results fill the fields.
                    viewports.Add(new
                    {
                        number = McpToolEngine.PlotSafeNum(new System.Func<double>(probe.ReadNumber)),
                        handle = McpToolEngine.PlotSafeStr(new System.Func<string>(probe.ReadHandle)),
                        centerX = cx,
                        centerY = cy,
                        width = McpToolEngine.PlotSafeNum(new System.Func<double>(probe.ReadWidth)),
                        height = McpToolEngine.PlotSafeNum(new System.Func<double>(probe.ReadHeight)),
                        customScale = custom,
                        standardScale = std,
                        locked = McpToolEngine.PlotSafeBool(new System.Func<bool>(probe.ReadLocked)),
                        on = McpToolEngine.PlotSafeBool(new System.Func<bool>(probe.ReadOn)),
                        frozenLayerCount = frozenCount
                    });
                }
                // The transaction is never committed; it only reads and is disposed when the using
                // block ends.
                return new
                {
                    ok = true,
                    layout = layoutProbe.layout.LayoutName,
                    modelType = McpToolEngine.PlotSafeBool(new System.Func<bool>(layoutProbe.IsModelType)),
                    count = viewports.Count,
                    source = method,
                    items = viewports
                };
            }
        }
    }

    /// <summary>
    /// Holds the opened layout so that IsModelType can be passed as a delegate to PlotSafeBool.
    /// </summary>
    private sealed class LayoutProbe
    {
        public Layout layout;

        internal bool IsModelType()
        {
            return this.layout.ModelType;
        }
    }

    /// <summary>
    /// Holds one opened viewport so that each of its reads can be passed as a delegate to the
    /// PlotSafe helpers.
    /// </summary>
    private sealed class ViewportProbe
    {
        public Autodesk.AutoCAD.DatabaseServices.Viewport vp;

        internal double ReadNumber()
        {
            return this.vp.Number;
        }

        internal string ReadHandle()
        {
            return this.vp.Handle.ToString();
        }

        internal double ReadWidth()
        {
            return this.vp.Width;
        }

        internal double ReadHeight()
        {
            return this.vp.Height;
        }

        internal bool ReadLocked()
        {
            return this.vp.Locked;
        }

        internal bool ReadOn()
        {
            return this.vp.On;
        }
    }

    private sealed class ViewportCreateRequest
    {
        public string name;
        public double cx;
        public double cy;
        public double w;
        public double h;
        public string scaleRaw;
        public double num;
        public double den;

        /// <summary>
        /// Appends a new paper-space viewport to the named layout, with its center and size taken
        /// from cx, cy, w and h. It sets a custom scale when scaleRaw is non-empty and commits,
        /// then reports the handle and number.
        /// </summary>
        internal object CreateViewport()
        {
            McpToolEngine.ViewportCreation creation = new McpToolEngine.ViewportCreation();
            creation.owner = this;
            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return McpToolEngine.PlotFail("no_document", "没有打开的图纸", null);
            }
            using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
            {
                creation.layout = McpToolEngine.PlotOpenLayout(transaction, this.name, OpenMode.ForRead, out string labelError, out ObjectId _);
                if (creation.layout == null)
                {
                    return McpToolEngine.PlotFail("not_found", labelError, "用 layout_list 看现有布局名");
                }
                // A null from PlotSafeBool counts as false, so a layout whose ModelType cannot be
                // read still proceeds.
                if (McpToolEngine.PlotSafeBool(new System.Func<bool>(creation.IsModelType)).GetValueOrDefault())
                {
                    return McpToolEngine.PlotFail("invalid_input", "Model 布局没有纸空间视口", "先 layout_edit set_current 到一个纸空间布局，或用 layout_edit create 建一个");
                }
                // The block is opened ForWrite because the new viewport is appended to it.
                BlockTableRecord block = (BlockTableRecord) transaction.GetObject(creation.layout.BlockTableRecordId, OpenMode.ForWrite);
                creation.vp = new Autodesk.AutoCAD.DatabaseServices.Viewport
                {
                    CenterPoint = new Point3d(this.cx, this.cy, 0d),
                    Width = this.w,
                    Height = this.h
                };
                // The viewport is appended and registered with the transaction before On is set.
                block.AppendEntity(creation.vp);
                transaction.AddNewlyCreatedDBObject(creation.vp, true);
                creation.vp.On = true;
                List<object> notes = new List<object>();
                // The scale is applied only when scaleRaw is non-empty. The value comes from num
                // and den, not from scaleRaw, and PlotStep runs it under the step name scale with
                // notes.
                if (!string.IsNullOrEmpty(this.scaleRaw))
                {
                    McpToolEngine.PlotStep(notes, "scale", new System.Action(creation.ApplyScale));
                }
                // Number, handle and layout name are read before Commit, while the viewport is
                // still open in this transaction.
                double? readbackNumber = McpToolEngine.PlotSafeNum(new System.Func<double>(creation.ReadNumber));
                string readbackHandle = McpToolEngine.PlotSafeStr(new System.Func<string>(creation.ReadHandle));
                string layoutName = creation.layout.LayoutName;
                transaction.Commit();
                // numberAssigned is true only when Number could be read and is greater than zero.
                return new
                {
                    ok = true,
                    layout = layoutName,
                    handle = readbackHandle,
                    number = readbackNumber,
                    numberAssigned = readbackNumber.HasValue && readbackNumber.Value > 0d,
                    steps = notes,
                    hint = "视口已插入纸空间；切到该布局看一眼是否压在图框里。Number 为 0 时先激活布局再 layout_viewport_list 复查。"
                };
            }
        }
    }

    /// <summary>
    /// Shares the opened layout, the new viewport and the requesting ViewportCreateRequest
    /// instance. owner supplies num and den to ApplyScale.
    /// </summary>
    private sealed class ViewportCreation
    {
        public Layout layout;
        public Autodesk.AutoCAD.DatabaseServices.Viewport vp;
        public McpToolEngine.ViewportCreateRequest owner;

        internal bool IsModelType()
        {
            return this.layout.ModelType;
        }

        internal void ApplyScale()
        {
            // A ratio of paper to model units: num 1 and den 100 gives a CustomScale of 0.01.
            this.vp.CustomScale = this.owner.num / this.owner.den;
        }

        internal double ReadNumber()
        {
            return this.vp.Number;
        }

        internal string ReadHandle()
        {
            return this.vp.Handle.ToString();
        }
    }

    private sealed class LayoutPromptAnswer
    {
        public string layoutName;

        /// <summary>
        /// Returns "" when no layoutName is set, or when the prompt's default already names the
        /// same layout. Otherwise it returns layoutName.
        /// </summary>
        internal string AnswerFor(string prompt)
        {
            if (string.IsNullOrEmpty(this.layoutName))
            {
                return "";
            }
            string defaultValue = McpToolEngine.PlotPromptDefault(prompt);
            // The comparison ignores case: a default of "Layout1" with layoutName "layout1"
            // returns "".
            if (!string.IsNullOrEmpty(defaultValue) && string.Equals(defaultValue, this.layoutName, System.StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            return this.layoutName;
        }
    }

    private sealed class RouteWindowWatch
    {
        public Autodesk.AutoCAD.ApplicationServices.DocumentCollection documentManager;
        public string route;
        public HashSet<string> before;
        public string expect;
        public System.Func<object, System.Threading.Tasks.Task> routeCallback;
        public System.Func<CadQuantityTakeoffToolbox.UiAutomation.UiWindow, bool> newWindowFilter;
        public System.Func<CadQuantityTakeoffToolbox.UiAutomation.UiWindow, bool> titleFilter;

        /// <summary>
        /// Runs ToolboxBridge.RouteRun(route) through ExecuteInCommandContextAsync on
        /// documentManager. The callback is built on the first call and cached in routeCallback, so
        /// later calls reuse it.
        /// </summary>
        internal async System.Threading.Tasks.Task RunRouteAsync()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.DocumentCollection manager = this.documentManager;
                System.Func<object, System.Threading.Tasks.Task> callback = this.routeCallback;
                if (callback == null)
                {
                    callback = this.routeCallback = new System.Func<object, System.Threading.Tasks.Task>(delegate(object _)
                    {
                        try
                        {
                            ToolboxBridge.RouteRun(this.route);
                        }
                        catch
                        {
                        }
                        return System.Threading.Tasks.Task.CompletedTask;
                    });
                }
                await manager.ExecuteInCommandContextAsync(callback, null);
            }
            catch
            {
            }
        }

        internal bool IsNewWindow(CadQuantityTakeoffToolbox.UiAutomation.UiWindow window)
        {
            // Accepts only visible, titled windows whose handle was not in before, that is,
            // windows that appeared after before was filled.
            return window.Visible && !string.IsNullOrEmpty(window.Title) && !this.before.Contains(window.Handle);
        }

        internal bool TitleMatchesExpect(CadQuantityTakeoffToolbox.UiAutomation.UiWindow window)
        {
            // A case-insensitive substring match on the title: expect "report" matches "Quantity
            // Report".
            return window.Title.IndexOf(this.expect, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>
    /// Runs CommandScript on the JSON payload and keeps either its result or its exception in
    /// fields, which the caller reads after Run returns.
    /// </summary>
    private sealed class CommandScriptRun
    {
        public object scriptResult;
        public McpToolEngine engine;
        public string payload;
        public System.Exception failure;

        internal void Run()
        {
            try
            {
                // The payload is parsed into a JsonElement with default options. A parse error is
                // stored in failure the same way as a script error, and scriptResult is then left
                // unset.
                this.scriptResult = this.engine.CommandScript(System.Text.Json.JsonSerializer.Deserialize<JsonElement>(this.payload, (System.Text.Json.JsonSerializerOptions) null));
            }
            catch (System.Exception ex)
            {
                this.failure = ex;
            }
        }
    }

    private sealed partial class DuplicateSearch
    {
        public string space;
        public string wantLayer;
        public double tol;
        public int limit;
    }
}
