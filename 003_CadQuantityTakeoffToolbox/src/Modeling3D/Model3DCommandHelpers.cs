/*
 * Shared plumbing for this trade's modeling and takeoff commands, keyed by an application id. Run
 * wraps a command body: the two cancel exceptions become a cancel message, and any other exception
 * becomes a failure message plus a log entry. Each prompt helper (PNum, PStr, PKey, PPoint and the
 * outline pickers) throws Model3DCancelException when the user backs out, so a command body can
 * simply let it escape to Run. Write and PickComponent go through Model3DWriter and Model3DXData
 * to store or read a component's JSON payload on an entity. Scan and Takeoff read every tagged
 * entity in the current space, hand them to Model3DTakeoff.Build, write a CSV and print the
 * summary.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>各建模/算量命令的共用骨架：参数面板、取消处理、XData 回写与扫描。</summary>
public static class Model3DCommandHelpers
{
    /// <summary>命令外壳：取活动文档 → 执行 → 取消兜底 → 异常写回。</summary>
    public static void Run(FeatureContext context, string prefix, string name,
        Action<Document, Editor> action)
    {
        // The command always acts on the active drawing; with no drawing open it can only log,
        // because there is no editor to write to.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            context?.Services?.Log(prefix + "没有活动文档");
            return;
        }

        var ed = doc.Editor;
        // The two cancel exceptions are caught before Exception, so a user cancel is reported as
        // cancelled rather than as a failure.
        try
        {
            action(doc, ed);
        }
        catch (ParamCancelException)
        {
            ed.WriteMessage("\n" + prefix + name + " 已取消（参数面板）");
        }
        catch (Model3DCancelException)
        {
            ed.WriteMessage("\n" + prefix + name + " 已取消");
        }
        catch (Exception ex)
        {
            // The command line gets only the message, while the log receives the full exception
            // text, including its stack trace.
            ed.WriteMessage($"\n{prefix}{name} 失败：{ex.Message}");
            context?.Services?.Log($"{prefix}{name} 失败：{ex}");
        }
    }

    /// <summary>写入构件并把构件数据写进 XData（可之后再算量）。</summary>
    public static void Write(Document doc, Editor ed, string prefix, string title,
        Model3DComponent component, Model3DKindSpec spec, string appId, string? layer = null)
    {
        // If Append throws, this transaction is disposed without a commit, so nothing is added to
        // the drawing and the exception goes on to the caller (Run, when called from a command).
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var space = Model3DWriter.CurrentSpace(tr, doc.Database);
        var result = Model3DWriter.Append(tr, doc.Database, space, component, spec, appId, layer);
        // The report lines are printed only after the commit, so the handle and layer they show
        // belong to a stored entity.
        tr.Commit();

        var code = string.IsNullOrWhiteSpace(component.Code) ? "（未编号）" : component.Code;
        var q = result.Quantities;
        ed.WriteMessage($"\n{prefix}{title} {code} 已创建：{Describe(q)}（图层 {result.Layer}，handle {result.Handle}）");
        foreach (var warning in result.Warnings)
        {
            ed.WriteMessage("\n  ⚠ " + warning);
        }
    }

    /// <summary>一行摘要：体积 + 面积 + 长度 + 数量（没有就省略）。</summary>
    public static string Describe(Model3DQuantities? q)
    {
        if (q == null)
        {
            return "-";
        }
        var parts = new List<string>();
        // Zero or negative values are left out, and the count is always appended: Volume 1.2345,
        // Area 0, Length 5, Count 2 gives "1.235 m³，×2".
        if (q.Volume > 0)
        {
            parts.Add($"{q.Volume:F3} m³");
        }
        if (q.Area > 0)
        {
            parts.Add($"面积 {q.Area:F3} m²");
        }
        // Length is shown only for components without a volume, e.g. Volume 0, Length 5, Count 3
        // gives "长度 5.000 m，×3".
        if (q.Length > 0 && q.Volume <= 0)
        {
            parts.Add($"长度 {q.Length:F3} m");
        }
        parts.Add($"×{q.Count}");
        return string.Join("，", parts);
    }

    /// <summary>扫描当前空间里全部本行业构件。解析失败的单独返回，不影响其余构件。</summary>
    public static List<Model3DItem> Scan(Document doc, string appId, List<string>? errors = null)
    {
        var items = new List<Model3DItem>();
        // This is a read-only pass over the current space, so the transaction is aborted at the
        // end instead of committed.
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
        foreach (ObjectId id in space)
        {
            if (id.IsErased)
            {
                continue;
            }
            Entity? entity;
            // An object that cannot be opened is skipped, so it does not stop the scan.
            try
            {
                entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            }
            catch
            {
                continue;
            }
            // Entities without this appId's record are not components and are skipped without an
            // error; only a record whose payload fails to parse is reported.
            if (entity == null || !Model3DXData.TryRead(entity, appId, out var record))
            {
                continue;
            }
            var component = Model3DJson.FromJson(record.Payload);
            if (component == null)
            {
                errors?.Add($"handle {entity.Handle}: XData 载荷解析失败");
                continue;
            }
            // The handle is stored as its hex string, the same form that PickComponent's handle
            // prompt accepts.
            items.Add(new Model3DItem
            {
                Component = component,
                Layer = entity.Layer,
                Handle = entity.Handle.ToString(),
            });
        }
        tr.Abort();
        return items;
    }

    /// <summary>算量主入口：扫描 → 归集 → 清单明细 CSV → 命令行明细；返回算量结果。</summary>
    public static Model3DTakeoffResult? Takeoff(Document doc, Editor ed, string prefix, string title,
        IReadOnlyList<Model3DKindSpec> specs, Func<Model3DComponent, Model3DItemRule?> itemFor, string appId, string csvPath)
    {
        var errors = new List<string>();
        // Parse failures gathered by Scan are printed after the line details, or on their own when
        // no component was found.
        var items = Scan(doc, appId, errors);
        if (items.Count == 0)
        {
            ed.WriteMessage($"\n{prefix}图上没有{title}三维构件（先用建模面板建模）");
            foreach (var error in errors)
            {
                ed.WriteMessage("\n  · " + error);
            }
            return null;
        }

        var result = Model3DTakeoff.Build(items, specs, itemFor);

        // The CSV text is composed before the file is opened. Quantities use the invariant
        // culture, so the decimal separator is a dot and not the comma delimiter. Each line's
        // Decimals sets its precision, e.g. Decimals 2 formats 3.14159 as 3.14.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("项目编码,项目名称,单位,工程量,构件数");
        foreach (var line in result.Lines)
        {
            sb.AppendLine($"{line.ItemCode},{line.ItemName},{line.Unit},{line.Quantity.ToString($"F{line.Decimals}", CultureInfo.InvariantCulture)},{line.Count}");
        }
        bool csvWritten = false;
        try
        {
            // FileMode.Create replaces an existing file, FileShare.Read lets other programs read
            // it while it is open, and UTF8Encoding(true) writes a byte-order mark ahead of the
            // text.
            using var file = new System.IO.FileStream(csvPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
            using var writer = new System.IO.StreamWriter(file, new System.Text.UTF8Encoding(true));
            writer.Write(sb.ToString());
            writer.Flush();
            csvWritten = true;
        }
        catch (Exception ex)
        {
            // A write failure is only reported; the command-line summary still prints and the
            // result is still returned.
            ed.WriteMessage("\n" + prefix + "明细写入失败：" + ex.Message);
        }

        ed.WriteMessage($"\n{prefix}{title}模型算量：{items.Count} 个构件");
        foreach (var line in result.Lines)
        {
            // This listing formats numbers in the current culture and pads the name to 14
            // characters and the quantity to 12, so the columns line up.
            ed.WriteMessage($"\n  {line.ItemCode} {line.ItemName,-14} {line.Quantity.ToString($"F{line.Decimals}").PadLeft(12)} {line.Unit}");
        }
        foreach (var u in result.Unmatched)
        {
            ed.WriteMessage("\n  · " + u);
        }
        foreach (var error in errors)
        {
            ed.WriteMessage("\n  · " + error);
        }
        if (csvWritten)
        {
            ed.WriteMessage("\n" + prefix + "明细已写入 " + csvPath);
        }
        if (result.Lines.Count == 0)
        {
            ed.WriteMessage("\n" + prefix + "注意：识别到构件但没有一条能挂清单项（见上面的原因）");
        }
        return result;
    }

    /// <summary>选构件：可按句柄指定；否则先取“选中构件再点菜单”的预选，没选中再提示选择。</summary>
    public static Model3DComponent PickComponent(Editor ed, Document doc, string prefix, string appId,
        string message, params string[] allowedKinds)
    {
        // Choosing Handle resolves id here, which skips both the preselection and the selection
        // prompt, since those run only while id is null.
        string choice = PKey(ed, prefix, message + " [选对象(Select)/按句柄(Handle)]", "Select/Handle", "Select");

        ObjectId id = ObjectId.Null;
        if (choice == "Handle")
        {
            string input = PStr(ed, prefix, "构件句柄（十六进制，如 2DA）", "");
            // HexNumber parsing reads input such as 2DA as 730.
            if (!long.TryParse(input, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long hex))
            {
                throw new InvalidOperationException("句柄格式不对：应为十六进制，如 2DA");
            }
            // The false argument keeps the lookup from creating an object for an unknown handle. A
            // handle-picked object is checked for this appId's record only later, by TryRead.
            id = doc.Database.GetObjectId(false, new Handle(hex), 0);
            if (id.IsNull)
            {
                throw new InvalidOperationException("找不到句柄为 " + input + " 的图元");
            }
        }

        // 已选中的优先
        var implied = id.IsNull ? ed.SelectImplied() : null;
        // The preselection is consulted only when no handle was given. The first tagged object
        // wins, and each candidate is opened in its own read transaction, which is then aborted.
        if (implied != null && implied.Status == PromptStatus.OK && implied.Value != null
            && implied.Value.Count > 0)
        {
            foreach (ObjectId oid in implied.Value.GetObjectIds())
            {
                if (oid.IsErased)
                {
                    continue;
                }
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var entity = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (entity != null && Model3DXData.IsTagged(entity, appId))
                    {
                        id = oid;
                    }
                    tr.Abort();
                }
                if (!id.IsNull)
                {
                    break;
                }
            }
            // The preselection is cleared even when none of it was tagged, so a later prompt does
            // not reuse it; in that case the code falls through to the selection prompt.
            ed.SetImpliedSelection(Array.Empty<ObjectId>());
        }

        if (id.IsNull)
        {
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n" + prefix + message + "（也可先选中构件再点菜单）",
                AllowDuplicates = false,
            };
            var selection = ed.GetSelection(pso);
            // Any non-OK status becomes a cancel, whereas a selection holding only untagged
            // objects is an error below.
            if (selection.Status != PromptStatus.OK)
            {
                throw new Model3DCancelException();
            }
            foreach (ObjectId oid in selection.Value.GetObjectIds())
            {
                if (oid.IsErased)
                {
                    continue;
                }
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var entity = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                    if (entity != null && Model3DXData.IsTagged(entity, appId))
                    {
                        id = oid;
                    }
                    tr.Abort();
                }
                if (!id.IsNull)
                {
                    break;
                }
            }
            if (id.IsNull)
            {
                throw new InvalidOperationException("选中的对象里没有本行业三维构件（没有对应 APPID 数据）");
            }
        }

        using var readTr = doc.Database.TransactionManager.StartTransaction();
        var picked = readTr.GetObject(id, OpenMode.ForRead) as Entity;
        // Whichever route found the id, the record is read again in a fresh transaction, and a
        // handle-picked object that carries no record is rejected here.
        if (picked == null || !Model3DXData.TryRead(picked, appId, out var record))
        {
            throw new InvalidOperationException("选中的不是本行业三维构件");
        }
        var component = Model3DJson.FromJson(record.Payload);
        if (component == null)
        {
            throw new InvalidOperationException("构件数据解析失败");
        }
        // Kind matching ignores case, and an empty or null allowedKinds accepts any component.
        if (allowedKinds != null && allowedKinds.Length != 0
            && !allowedKinds.Any(k => string.Equals(k, component.Kind, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("该命令不适用于 " + component.Kind);
        }
        // When any of the checks above throws, disposing readTr ends the transaction.
        readTr.Abort();
        return component;
    }

    // ---------- 点取辅助 ----------

    public static List<double[]> POutline(Editor ed, Document doc, string prefix, string what, bool forcePolyline = false)
    {
        // forcePolyline skips the keyword prompt and goes straight to picking a polyline.
        string how = forcePolyline ? "Polyline" : PKey(ed, prefix, what + "轮廓方式 [矩形(Rect)/多段线(Polyline)]",
            "Rect/Polyline", "Rect");
        if (how == "Polyline")
        {
            return PickPolylineOutline(ed, doc, prefix);
        }
        var p1 = PPoint(ed, prefix, what + "第一角点");
        var p2 = PPoint(ed, prefix, what + "对角点", p1);
        // The rectangle is built from the two picked corners, and Z is dropped.
        return RectanglePoints(p1, p2);
    }

    public static List<double[]> PickPolylineOutline(Editor ed, Document doc, string prefix)
    {
        var options = new PromptEntityOptions("\n" + prefix + "选择闭合多段线（作为轮廓）");
        options.SetRejectMessage("\n请选择一条闭合的轻量多段线");
        // Passing true limits the pick to the Polyline class exactly, so 2D and 3D polyline
        // entities are refused by the prompt itself.
        options.AddAllowedClass(typeof(Polyline), true);
        var result = ed.GetEntity(options);
        if (result.Status != PromptStatus.OK)
        {
            throw new Model3DCancelException();
        }

        using var tr = doc.Database.TransactionManager.StartTransaction();
        var polyline = tr.GetObject(result.ObjectId, OpenMode.ForRead) as Polyline;
        if (polyline == null)
        {
            throw new InvalidOperationException("不是轻量多段线");
        }
        if (!polyline.Closed)
        {
            throw new InvalidOperationException("多段线未闭合（请先 PEDIT → Close）");
        }
        var points = new List<double[]>();
        // Only vertex positions are read, so the outline is the polygon through the vertices; the
        // closing edge is implied, not repeated as a last point.
        for (int i = 0; i < polyline.NumberOfVertices; i++)
        {
            var p = polyline.GetPoint2dAt(i);
            points.Add(new[] { p.X, p.Y });
        }
        tr.Abort();
        // A closed polyline with fewer than three vertices is refused after its points are
        // gathered.
        if (points.Count < 3)
        {
            throw new InvalidOperationException("轮廓点少于 3 个");
        }
        return points;
    }

    public static List<double[]> RectanglePoints(Point3d first, Point3d second)
    {
        // The order is the first corner, (second.X, first.Y), the second corner, then (first.X,
        // second.Y). The winding follows the picked diagonal: (0,0) then (2,1) runs
        // counterclockwise, while (0,1) then (2,0) runs clockwise.
        return new List<double[]>
        {
            new[] { first.X, first.Y },
            new[] { second.X, first.Y },
            new[] { second.X, second.Y },
            new[] { first.X, second.Y },
        };
    }

    public static (Point3d A, Point3d B) PTwoPoints(Editor ed, string prefix, string startMessage, string endMessage)
    {
        var a = PPoint(ed, prefix, startMessage);
        // The start point is the base point of the second prompt, so the user sees a rubber-band
        // line from it.
        var b = PPoint(ed, prefix, endMessage, a);
        return (a, b);
    }

    // ---------- 小型提示封装 ----------

    public static double PNum(Editor ed, string prefix, string message, double defaultValue)
    {
        // Any {0} in the message becomes the default with up to three decimals (0.25 shows as
        // 0.25, 1.23456 as 1.235), and pressing Enter accepts the default.
        var options = new PromptDoubleOptions("\n" + prefix + message.Replace("{0}",
            defaultValue.ToString("0.###", CultureInfo.InvariantCulture)))
        {
            DefaultValue = defaultValue,
            UseDefaultValue = true,
            AllowNone = false,
        };
        var result = ed.GetDouble(options);
        if (result.Status != PromptStatus.OK)
        {
            throw new Model3DCancelException();
        }
        return result.Value;
    }

    public static int PInt(Editor ed, string prefix, string message, int defaultValue)
    {
        // The value is rounded and clamped to at least 1: 0.4 gives 1, and Math.Round's
        // round-to-even rule turns 2.5 into 2 and 3.5 into 4.
        return (int)Math.Max(1, Math.Round(PNum(ed, prefix, message, defaultValue)));
    }

    public static string PStr(Editor ed, string prefix, string message, string defaultValue)
    {
        var options = new PromptStringOptions("\n" + prefix + message)
        {
            DefaultValue = defaultValue,
            UseDefaultValue = true,
        };
        var result = ed.GetString(options);
        if (result.Status != PromptStatus.OK)
        {
            throw new Model3DCancelException();
        }
        // Blank input falls back to the default, and other input is trimmed, so " 2DA " returns
        // "2DA".
        return string.IsNullOrWhiteSpace(result.StringResult) ? defaultValue : result.StringResult!.Trim();
    }

    public static string PKey(Editor ed, string prefix, string message, string keywords, string defaultKeyword)
    {
        var options = new PromptKeywordOptions("\n" + prefix + message)
        {
            AllowNone = false,
        };
        // Keywords arrive as one slash-separated string, e.g. "Select/Handle" becomes two
        // keywords; callers compare the returned string with these exact names.
        foreach (var k in keywords.Split('/'))
        {
            options.Keywords.Add(k);
        }
        options.Keywords.Default = defaultKeyword;
        var result = ed.GetKeywords(options);
        if (result.Status != PromptStatus.OK)
        {
            throw new Model3DCancelException();
        }
        return result.StringResult!;
    }

    public static Point3d PPoint(Editor ed, string prefix, string message, Point3d? basePoint = null)
    {
        var options = new PromptPointOptions("\n" + prefix + message);
        if (basePoint.HasValue)
        {
            options.UseBasePoint = true;
            options.BasePoint = basePoint.Value;
        }
        var result = ed.GetPoint(options);
        if (result.Status != PromptStatus.OK)
        {
            throw new Model3DCancelException();
        }
        return result.Value;
    }

    /// <summary>
    /// Unlike the outline helpers, which keep only X and Y, axis points keep Z.
    /// </summary>
    public static double[] ToArray(Point3d point)
    {
        return new[] { point.X, point.Y, point.Z };
    }

    public static (double[] start, double[] end) PAxis(Editor ed, string prefix, string what)
    {
        var (p1, p2) = PTwoPoints(ed, prefix, what + "起点（中心线）", what + "终点（中心线）");
        return (ToArray(p1), ToArray(p2));
    }

    public static (double[] start, double[] end, List<double[]>? path) PAxisOrPath(
        Editor ed, string prefix, string what, bool allowPath)
    {
        if (!allowPath)
        {
            var line = PAxis(ed, prefix, what);
            return (line.start, line.end, null);
        }
        // The user is asked for a mode only when paths are allowed, and any answer but Path falls
        // back to a straight axis.
        string mode = PKey(ed, prefix, what + "走向 [直线(Line)/折线(Path)]", "Line/Path", "Line");
        if (mode != "Path")
        {
            var line = PAxis(ed, prefix, what);
            return (line.start, line.end, null);
        }
        // PInt already clamps the count to 1, and Max raises that to 2. Start and end are the
        // first and last picks, and the full list is returned as the path.
        int count = Math.Max(2, PInt(ed, prefix, "折线点数 <2>", 2));
        var points = new List<double[]>();
        for (int i = 0; i < count; i++)
        {
            var p = PPoint(ed, prefix, $"{what}折线第 {i + 1}/{count} 点");
            points.Add(ToArray(p));
        }
        return (points[0], points[points.Count - 1], points);
    }

    /// <summary>可取消的参数面板入口（取消时抛异常，由 Run 兜底）。</summary>
    public static ParamInput Input(FeatureContext context, string prefix, string shortcut, string title,
        IEnumerable<ParamField> fields)
    {
        return ParamPanel.Begin(context, prefix, shortcut, title, fields);
    }
}
