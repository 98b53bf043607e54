/*
 * Shared prompt, scan and takeoff routines for the 3D modeling commands. Run wraps a command body:
 * the two cancel exceptions thrown by the P* prompts and PickComponent become a short cancelled
 * message, and any other exception becomes a failure message plus a log entry. Modeling commands
 * gather input with the P* helpers and finish with Write. Takeoff commands call Takeoff, which
 * chains Scan, Model3DTakeoff.Build, a CSV export, a command-line report and
 * WriteBackQuantityRecords. Every database step opens its own transaction, and read-only ones are
 * aborted rather than committed.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>三维建模命令共用的"问问题"助手。</summary>
public static class Model3DCommandHelpers
{
    /// <summary>在活动文档里执行命令，统一处理取消和异常。</summary>
    public static void Run(FeatureContext? context, string prefix, string name,
        Action<Document, Editor> action)
    {
        // Works only on the active MDI document. With none, the command logs and returns, and
        // nothing is logged if context or its Services is null.
        var doc = ACApp.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            context?.Services?.Log(prefix + "没有活动文档");
            return;
        }
        var ed = doc.Editor;
        // Both cancel types end the command quietly. Any other exception shows only its message on
        // the command line, while the log gets the full exception text.
        try { action(doc, ed); }
        catch (ParamCancelException) { ed.WriteMessage($"\n{prefix}{name} 已取消（参数面板）"); }
        catch (Model3DCancelException) { ed.WriteMessage($"\n{prefix}{name} 已取消"); }
        catch (System.Exception ex)
        {
            ed.WriteMessage($"\n{prefix}{name} 失败：{ex.Message}");
            context?.Services?.Log($"{prefix}{name} 失败：{ex}");
        }
    }

    /// <summary>建模后的统一收尾：写构件、报告工程量和警告。</summary>
    public static void Write(Document doc, Editor ed, string prefix, string title,
        Model3DComponent component, Model3DKindSpec spec, string appId, string? layer = null)
    {
        // The component is appended and committed before any reporting, so a failed append throws
        // out of Write with nothing printed.
        Model3DWriteResult result;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var space = Model3DWriter.CurrentSpace(tr, doc.Database);
            result = Model3DWriter.Append(tr, doc.Database, space, component, spec, appId, layer);
            tr.Commit();
        }

        // A blank code is shown with a placeholder label in the message only; the component is not
        // changed.
        var code = string.IsNullOrWhiteSpace(component.Code) ? "（未编号）" : component.Code;
        var q = result.Quantities;
        ed.WriteMessage($"\n{prefix}{title} {code} 已创建：{Describe(q)}（图层 {result.Layer}，handle {result.Handle}）");
        // Warnings come from Model3DWriter.Append and are printed one per line after the summary.
        foreach (var warning in result.Warnings)
        {
            ed.WriteMessage("\n  ⚠ " + warning);
        }
    }

    /// <summary>工程量的一行说明。</summary>
    public static string Describe(Model3DQuantities? q)
    {
        // A null quantity set prints as a single dash.
        if (q is null) return "-";
        var parts = new List<string>();
        if (q.Volume > 0) parts.Add($"{q.Volume:F3} m³");
        if (q.Area > 0) parts.Add($"面积 {q.Area:F3} m²");
        // Length is shown only when there is no positive volume, and the count is always appended;
        // e.g. Volume 1.2, Area 0, Length 5, Count 2 gives "1.200 m³，×2".
        if (q.Length > 0 && q.Volume <= 0) parts.Add($"长度 {q.Length:F3} m");
        parts.Add($"×{q.Count}");
        return string.Join("，", parts);
    }

    /// <summary>扫描当前空间里所有三维构件。只匹配本行业的 appId，忽略别的专业的 XData。</summary>
    public static List<Model3DItem> Scan(Document doc, string appId, List<string>? errors = null)
    {
        var items = new List<Model3DItem>();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        // Only the current space's own entities are visited; contents of block references are not.
        var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (id.IsErased) continue;
            Entity? entity;
            // An entity that cannot be opened is skipped without being reported.
            try { entity = tr.GetObject(id, OpenMode.ForRead) as Entity; }
            catch { continue; }
            if (entity is null) continue;
            // Entities without XData under this appId are skipped silently. Only tagged ones whose
            // JSON payload fails to parse are reported through errors, and only when a list is
            // given.
            if (!Model3DXData.TryRead(entity, appId, out var record)) continue;

            var component = Model3DJson.FromJson(record.Payload);
            if (component is null)
            {
                errors?.Add($"handle {entity.Handle}: XData 载荷解析失败");
                continue;
            }
            items.Add(new Model3DItem { Component = component, Layer = entity.Layer, Handle = entity.Handle.ToString() });
        }
        // Nothing was modified, so the transaction is aborted instead of committed.
        tr.Abort();
        return items;
    }

    /// <summary>共用算量流程：扫描 → 算量 → 写明细 CSV → 报告（含缺项原因）→ 回写工程量记录。</summary>
    public static Model3DTakeoffResult? Takeoff(
        Document doc, Editor ed, string prefix, string title,
        IReadOnlyList<Model3DKindSpec> specs,
        Func<Model3DComponent, Model3DItemRule> itemFor,
        string appId, string csvPath)
    {
        // Parse failures are kept apart and printed after the unmatched reasons.
        var scanErrors = new List<string>();
        var items = Scan(doc, appId, scanErrors);
        // With no parsable tagged component the method prints the parse failures, returns null
        // and writes no CSV.
        if (items.Count == 0)
        {
            ed.WriteMessage($"\n{prefix}图上没有{title}三维构件（先用建模面板建模）");
            foreach (var e in scanErrors) ed.WriteMessage("\n  · " + e);
            return null;
        }

        var result = Model3DTakeoff.Build(items, specs, itemFor);

        // 落 CSV
        var csv = new System.Text.StringBuilder();
        csv.AppendLine("项目编码,项目名称,单位,工程量,构件数");
        foreach (var c in result.Lines)
        {
            // Quantities use invariant culture and each line's own decimal count, e.g. Quantity
            // 12.3456 with Decimals 2 becomes 12.35. Text fields are quoted as TakeoffCsv does.
            csv.AppendLine($"{TakeoffCsv.Esc(c.ItemCode)},{TakeoffCsv.Esc(c.ItemName)},{TakeoffCsv.Esc(c.Unit)},{c.Quantity.ToString("F" + c.Decimals, System.Globalization.CultureInfo.InvariantCulture)},{c.Count}");
        }
        // A write failure is reported but does not stop the report or the write-back below.
        var csvWritten = false;
        try
        {
            // FileMode.Create replaces any existing file, FileShare.Read lets others read it while
            // it is open, and the encoding writes a UTF-8 byte-order mark.
            using var fs = new System.IO.FileStream(csvPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
            using var sw = new System.IO.StreamWriter(fs, new System.Text.UTF8Encoding(true));
            sw.Write(csv.ToString());
            sw.Flush();
            csvWritten = true;
        }
        catch (System.Exception ex) { ed.WriteMessage($"\n{prefix}明细写入失败：{ex.Message}"); }

        // 报告
        ed.WriteMessage($"\n{prefix}{title}模型算量：{items.Count} 个构件");
        foreach (var line in result.Lines)
        {
            // Unlike the CSV, the on-screen quantity uses the current culture and is right-aligned
            // to 12 characters.
            ed.WriteMessage($"\n  {line.ItemCode} {line.ItemName,-14} {line.Quantity.ToString("F" + line.Decimals).PadLeft(12)} {line.Unit}");
        }
        foreach (var u in result.Unmatched) ed.WriteMessage("\n  · " + u);
        foreach (var e in scanErrors) ed.WriteMessage("\n  · " + e);
        if (csvWritten) ed.WriteMessage($"\n{prefix}明细已写入 {csvPath}");
        // Write-back runs only when at least one item line exists. When every component is
        // unmatched, the drawing is left untouched.
        if (result.Lines.Count == 0)
        {
            ed.WriteMessage($"\n{prefix}注意：识别到构件但没有一条能挂清单项（见上面的原因）");
        }
        else
        {
            // An exception here propagates to the caller after the report has already been
            // printed.
            WriteBackQuantityRecords(doc, result.Details);
        }
        return result;
    }

    /// <summary>把三维算量明细回写到构件的工程量记录。</summary>
    public static int WriteBackQuantityRecords(Document doc, IEnumerable<TakeoffDetail> details)
    {
        if (doc is null || details is null) return 0;
        // Details are grouped by handle text ignoring case, so "2DA" and "2da" update the same
        // entity. Null details and blank handles are dropped.
        var grouped = new Dictionary<string, List<TakeoffDetail>>(StringComparer.OrdinalIgnoreCase);
        foreach (var detail in details)
        {
            if (string.IsNullOrWhiteSpace(detail?.Handle)) continue;
            if (!grouped.TryGetValue(detail.Handle, out var list)) grouped[detail.Handle] = list = new List<TakeoffDetail>();
            list.Add(detail);
        }
        // Returns 0 without opening a transaction when no detail has a handle.
        if (grouped.Count == 0) return 0;

        var written = 0;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        foreach (var (handleText, componentDetails) in grouped)
        {
            // Handles are parsed as hex. Unparsable handles, handles whose lookup throws, and null
            // or erased objects are skipped and not counted.
            if (!long.TryParse(handleText, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var handleValue)) continue;
            ObjectId id;
            try { id = doc.Database.GetObjectId(false, new Handle(handleValue), 0); }
            catch { continue; }
            if (id.IsNull || id.IsErased) continue;
            if (!(tr.GetObject(id, OpenMode.ForRead, false) is Entity entity)) continue;
            // Opened for read to test the type, then upgraded because its records are rewritten.
            entity.UpgradeOpen();
            // Existing records are updated in place; records whose unit no detail mentions stay as
            // they were.
            var records = QuantityTag.ReadRecords(entity);
            foreach (var detail in componentDetails)
            {
                var unit = QuantityTag.NormalizeUnit(detail.Unit);
                // One record per normalized unit: a detail whose unit matches an existing record
                // overwrites it, so two details with the same unit for one entity leave only the
                // later value.
                var record = records.FirstOrDefault(r => string.Equals(r.Unit, unit, StringComparison.OrdinalIgnoreCase));
                if (record is null)
                {
                    // A new record gets its type and measure from the unit and is marked with
                    // source "component".
                    record = new QuantityRecord { Unit = unit, Type = QuantityTag.TypeForUnit(unit), Measure = QuantityTag.MeasureForUnit(unit), Source = "component" };
                    records.Add(record);
                }
                record.ItemCode = detail.ItemCode;
                record.ItemName = detail.ItemName;
                record.Value = detail.Quantity;
                // Basis is filled only when still null, and a blank detail note keeps the record's
                // existing note.
                record.Basis ??= QuantityTag.DefaultBasis(record.Type);
                record.Note = string.IsNullOrWhiteSpace(detail.Note) ? record.Note : detail.Note;
            }
            // All records, old and new, are attached back together.
            QuantityTag.AttachMany(tr, entity, records);
            written++;
        }
        // One commit covers every entity. The return value counts entities, not records.
        tr.Commit();
        return written;
    }

    /// <summary>让用户选一个构件：可以是先选中的构件，也可以现场点选。</summary>
    public static Model3DComponent PickComponent(Editor ed, Document doc, string prefix, string appId, string message,
        params string[] allowedKinds)
    {
        // Select is the default mode. A resolved handle bypasses both the pickfirst set and
        // interactive selection.
        var mode = PKey(ed, prefix, message + " [选对象(Select)/按句柄(Handle)]", "Select/Handle", "Select");
        ObjectId target = ObjectId.Null;
        if (mode == "Handle")
        {
            var text = PStr(ed, prefix, "构件句柄（十六进制，如 2DA）", "");
            // A bad hex string throws InvalidOperationException, which Run reports as a failure
            // rather than a cancellation.
            if (!long.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
                throw new System.InvalidOperationException("句柄格式不对：应为十六进制，如 2DA");
            target = doc.Database.GetObjectId(false, new Handle(value), 0);
            if (target.IsNull) throw new System.InvalidOperationException($"找不到句柄为 {text} 的图元");
        }

        // The pickfirst set is consulted only when no handle was given. The first non-erased
        // entity carrying this appId's XData wins, and the rest are ignored.
        var preselect = target.IsNull ? ed.SelectImplied() : null;
        if (preselect?.Status == PromptStatus.OK && preselect.Value is { Count: > 0 })
        {
            foreach (var id in preselect.Value.GetObjectIds())
            {
                if (id.IsErased) continue;
                using var tr = doc.Database.TransactionManager.StartTransaction();
                if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && Model3DXData.IsTagged(entity, appId))
                    target = id;
                tr.Abort();
                if (!target.IsNull) break;
            }
            // The pickfirst set is cleared whenever it had objects, even if none of them was a
            // component.
            ed.SetImpliedSelection(System.Array.Empty<ObjectId>());
        }

        // Falls back to interactive selection when neither the handle nor pickfirst produced a
        // component. Cancelling it throws Model3DCancelException.
        if (target.IsNull)
        {
            var options = new PromptSelectionOptions { MessageForAdding = "\n" + prefix + message + "（也可先选中构件再点菜单）", AllowDuplicates = false };
            var result = ed.GetSelection(options);
            if (result.Status != PromptStatus.OK) throw new Model3DCancelException();
            foreach (var id in result.Value.GetObjectIds())
            {
                if (id.IsErased) continue;
                using var tr = doc.Database.TransactionManager.StartTransaction();
                if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && Model3DXData.IsTagged(entity, appId))
                    target = id;
                tr.Abort();
                if (!target.IsNull) break;
            }
            // Selecting only untagged objects is a failure, not a cancel.
            if (target.IsNull) throw new System.InvalidOperationException("选中的对象里没有本行业三维构件（没有对应 APPID 数据）");
        }

        using var targetTransaction = doc.Database.TransactionManager.StartTransaction();
        // The chosen entity is read again for its payload. Any throw below disposes the
        // transaction through using.
        if (targetTransaction.GetObject(target, OpenMode.ForRead) is not Entity targetEntity ||
            !Model3DXData.TryRead(targetEntity, appId, out var record))
            throw new System.InvalidOperationException("选中的不是本行业三维构件");
        var component = Model3DJson.FromJson(record.Payload);
        if (component is null) throw new System.InvalidOperationException("构件数据解析失败");
        // An empty allowedKinds accepts any kind. Otherwise the component's Kind must match one
        // entry, ignoring case.
        if (allowedKinds is { Length: > 0 } &&
            !allowedKinds.Any(k => string.Equals(k, component.Kind, System.StringComparison.OrdinalIgnoreCase)))
            throw new System.InvalidOperationException($"该命令不适用于 {component.Kind}");
        targetTransaction.Abort();
        return component;
    }

    /// <summary>画矩形或选闭合多段线，返回 XY 轮廓。</summary>
    public static List<double[]> POutline(Editor ed, Document doc, string prefix, string what, bool forcePolyline = false)
    {
        // forcePolyline skips the method prompt; otherwise Rect is the default.
        var method = forcePolyline ? "Polyline" : PKey(ed, prefix, what + "轮廓方式 [矩形(Rect)/多段线(Polyline)]", "Rect/Polyline", "Rect");
        if (method == "Polyline")
        {
            return PickPolylineOutline(ed, doc, prefix);
        }
        var p1 = PPoint(ed, prefix, what + "第一角点");
        // The first corner is the base point, so the second pick shows a rubber-band line from it.
        var p2 = PPoint(ed, prefix, what + "对角点", p1);
        // Corners (0,0) then (3,2) give (0,0),(3,0),(3,2),(0,2), counterclockwise. Picking (3,0)
        // then (0,2) gives a clockwise order. Corners sharing an X or Y give a zero-area outline,
        // and Z is dropped.
        return RectanglePoints(p1, p2);
    }

    /// <summary>选一条闭合多段线，读出它的顶点。</summary>
    public static List<double[]> PickPolylineOutline(Editor ed, Document doc, string prefix)
    {
        var options = new PromptEntityOptions("\n" + prefix + "选择闭合多段线（作为轮廓）");
        options.SetRejectMessage("\n请选择一条闭合的轻量多段线");
        // The exact class match admits only lightweight polylines and excludes classes derived
        // from Polyline.
        options.AddAllowedClass(typeof(Polyline), true);
        var result = ed.GetEntity(options);
        if (result.Status != PromptStatus.OK) throw new Model3DCancelException();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        if (tr.GetObject(result.ObjectId, OpenMode.ForRead) is not Polyline poly)
            throw new System.InvalidOperationException("不是轻量多段线");
        // An open polyline is rejected even if its last vertex lies on its first.
        if (!poly.Closed) throw new System.InvalidOperationException("多段线未闭合（请先 PEDIT → Close）");

        var points = new List<double[]>();
        // Only vertex XY positions are read. Elevation, widths and arc bulges are ignored, so an
        // arc segment becomes a straight edge.
        for (var i = 0; i < poly.NumberOfVertices; i++)
        {
            var p = poly.GetPoint2dAt(i);
            points.Add(new[] { p.X, p.Y });
        }
        tr.Abort();
        // Checked after the transaction ends; a closed polyline with fewer than 3 vertices fails
        // here.
        if (points.Count < 3) throw new System.InvalidOperationException("轮廓点少于 3 个");
        return points;
    }

    /// <summary>两个角点围出的矩形，四个顶点。</summary>
    public static List<double[]> RectanglePoints(Point3d first, Point3d second) => new()
    {
        new[] { first.X, first.Y },
        new[] { second.X, first.Y },
        new[] { second.X, second.Y },
        new[] { first.X, second.Y },
    };

    /// <summary>问两个点（起点和终点）。</summary>
    public static (Point3d Start, Point3d End) PTwoPoints(Editor ed, string prefix,
        string startMessage, string endMessage)
    {
        var p1 = PPoint(ed, prefix, startMessage);
        // The start point is the base point for the end prompt.
        var p2 = PPoint(ed, prefix, endMessage, p1);
        return (p1, p2);
    }

    /// <summary>问一个数字。</summary>
    public static double PNum(Editor ed, string prefix, string message, double defaultValue)
    {
        // A "{0}" in the message is replaced by the default with up to three decimals, e.g. 2.5
        // shows as 2.5 and 3.0 as 3. Pressing Enter accepts the default.
        var options = new PromptDoubleOptions("\n" + prefix + message.Replace("{0}", defaultValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
        {
            DefaultValue = defaultValue,
            UseDefaultValue = true,
            AllowNone = false,
        };
        var result = ed.GetDouble(options);
        if (result.Status != PromptStatus.OK) throw new Model3DCancelException();
        return result.Value;
    }

    /// <summary>
    /// The entered number is rounded (midpoints to even) and raised to at least 1: 0.4 gives 1, 2.5
    /// gives 2, -3 gives 1.
    /// </summary>
    public static int PInt(Editor ed, string prefix, string message, int defaultValue)
        => (int)System.Math.Max(1, System.Math.Round(PNum(ed, prefix, message, defaultValue)));

    /// <summary>
    /// Empty or blank input returns the default; other input is trimmed.
    /// </summary>
    public static string PStr(Editor ed, string prefix, string message, string defaultValue)
    {
        var options = new PromptStringOptions("\n" + prefix + message) { DefaultValue = defaultValue, UseDefaultValue = true };
        var result = ed.GetString(options);
        if (result.Status != PromptStatus.OK) throw new Model3DCancelException();
        return string.IsNullOrWhiteSpace(result.StringResult) ? defaultValue : result.StringResult.Trim();
    }

    /// <summary>命令行问一个关键字。</summary>
    public static string PKey(Editor ed, string prefix, string message, string keywords, string defaultKeyword)
    {
        // Keywords come from a slash-separated list such as "Rect/Polyline". The result is the
        // keyword name itself, which callers compare as an exact string.
        var options = new PromptKeywordOptions("\n" + prefix + message) { AllowNone = false };
        foreach (var kw in keywords.Split('/'))
        {
            options.Keywords.Add(kw);
        }
        options.Keywords.Default = defaultKeyword;
        var result = ed.GetKeywords(options);
        if (result.Status != PromptStatus.OK) throw new Model3DCancelException();
        return result.StringResult;
    }

    /// <summary>
    /// The point is returned as the editor supplies it; no coordinate transform is applied here.
    /// </summary>
    public static Point3d PPoint(Editor ed, string prefix, string message, Point3d? basePoint = null)
    {
        var options = new PromptPointOptions("\n" + prefix + message);
        if (basePoint is { } bp) { options.UseBasePoint = true; options.BasePoint = bp; }
        var result = ed.GetPoint(options);
        if (result.Status != PromptStatus.OK) throw new Model3DCancelException();
        return result.Value;
    }

    public static double[] ToArray(Point3d point) => new[] { point.X, point.Y, point.Z };

    /// <summary>问两个点并转成坐标数组。用于选中心线。</summary>
    public static (double[] Start, double[] End) PAxis(Editor ed, string prefix, string what)
    {
        var (start, end) = PTwoPoints(ed, prefix, what + "起点（中心线）", what + "终点（中心线）");
        return (ToArray(start), ToArray(end));
    }

    /// <summary>中心线可以是直线（起终点）或折线（多个点）。</summary>
    public static (double[] Start, double[] End, List<double[]>? Points) PAxisOrPath(Editor ed, string prefix,
        string what, bool allowPath)
    {
        // When paths are disallowed, only a straight axis is asked for and Points is null.
        if (!allowPath)
        {
            var (start, end) = PAxis(ed, prefix, what);
            return (start, end, null);
        }
        var method = PKey(ed, prefix, what + "走向 [直线(Line)/折线(Path)]", "Line/Path", "Line");
        if (method != "Path")
        {
            var (start, end) = PAxis(ed, prefix, what);
            return (start, end, null);
        }
        // At least 2 points are asked for. Start and End are the first and last picks, e.g. 4
        // points give points[0] and points[3].
        var count = System.Math.Max(2, PInt(ed, prefix, "折线点数 <2>", 2));
        var points = new List<double[]>();
        for (var i = 0; i < count; i++)
        {
            // Path points are picked without a base point, so no rubber band links them.
            var p = PPoint(ed, prefix, $"{what}折线第 {i + 1}/{count} 点");
            points.Add(ToArray(p));
        }
        return (points[0], points[^1], points);
    }

    /// <summary>问参数。共用助手。</summary>
    public static ParamInput Input(FeatureContext? context, string prefix, string shortcut,
        string title, params ParamField[] fields)
        => ParamPanel.Begin(context, prefix, shortcut, title, fields);
}
