/*
 * Provides the shared command frame and input prompts used by 3D modeling and 3D takeoff commands.
 * Run calls a command's action against the active document, turning the two cancel exceptions into
 * short messages and other exceptions into an editor message plus a log entry. Write appends one
 * component in a committed transaction and reports its size. Scan finds components in the current
 * space only by XData under the given application id, and Takeoff summarizes Scan's results into
 * lines, a CSV file and a printed report. The P-prefixed prompts throw Model3DCancelException
 * whenever the prompt status is not OK, so a command run through Run stops at the first cancelled
 * prompt without being reported as a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 三维建模 / 三维算量两行业共用的命令底座 + 参数输入助手。
    /// 参数面板（ParamPanel）与"取消不报错"的异常（ParamCancelException）复用已有的。
    /// </summary>
    public static class Model3DCommandHelpers
    {
        /// <summary>
        /// Does nothing but log when there is no active document; the action is never called then.
        /// A null context or null Services is tolerated, so the log line is skipped silently.
        /// </summary>
        public static void Run(FeatureContext context, string prefix, string name, Action<Document, Editor> action)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                context?.Services?.Log(prefix + "没有活动文档");
                return;
            }

            var ed = doc.Editor;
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
            catch (Exception exception)
            {
                ed.WriteMessage($"\n{prefix}{name} 失败：{exception.Message}");
                // The editor shows only the message, while the log gets the exception's ToString,
                // including the inner exception and stack trace.
                context?.Services?.Log($"{prefix}{name} 失败：{exception}");
            }
        }

        // ---------- 绘制一个构件 ----------

        public static void Write(
            Document doc, Editor ed, string prefix, string title, Model3DComponent component, Model3DKindSpec spec, string appId, string layer = null)
        {
            // Getting the current space and appending the component share one transaction. It is
            // committed before reporting, so the printed handle and layer belong to a stored
            // entity. If Append throws, the transaction is disposed uncommitted, nothing is added,
            // and the exception goes up to Run.
            Model3DWriteResult result;
            using (var transaction = doc.Database.TransactionManager.StartTransaction())
            {
                var space = Model3DWriter.CurrentSpace(transaction, doc.Database);
                result = Model3DWriter.Append(transaction, doc.Database, space, component, spec, appId, layer);
                transaction.Commit();
            }

            // A blank or whitespace code is printed as the unnumbered placeholder instead of an
            // empty gap.
            var code = string.IsNullOrWhiteSpace(component.Code) ? "（未编号）" : component.Code;
            var q = result.Quantities;
            ed.WriteMessage($"\n{prefix}{title} {code} 已创建：{Describe(q)}（图层 {result.Layer}，handle {result.Handle}）");
            foreach (var warning in result.Warnings)
            {
                ed.WriteMessage("\n  ⚠ " + warning);
            }
        }

        /// <summary>一句话说出一个构件有多大。</summary>
        public static string Describe(Model3DQuantities q)
        {
            // A null quantity set prints as "-". Length is shown only when there is no positive
            // volume. For example, Volume 1.2, Area 0, Length 3, Count 2 gives "1.200 m³，×2",
            // while Volume 0, Area 5, Length 3, Count 1 gives "面积 5.000 m²，长度 3.000 m，×1". The
            // count is always appended.
            if (q == null)
            {
                return "-";
            }

            var parts = new List<string>();
            if (q.Volume > 0)
            {
                parts.Add($"{q.Volume:F3} m³");
            }
            if (q.Area > 0)
            {
                parts.Add($"面积 {q.Area:F3} m²");
            }
            if (q.Length > 0 && q.Volume <= 0)
            {
                parts.Add($"长度 {q.Length:F3} m");
            }
            parts.Add($"×{q.Count}");
            return string.Join("，", parts);
        }

        // ---------- 扫描 / 汇总（识别依据 = XData APPID，不认图层名） ----------

        /// <summary>
        /// 读图上所有本行业构件，按 XData APPID 识别（不按图层）。读不懂的不猜，汇进 errors。
        /// </summary>
        public static List<Model3DItem> Scan(Document doc, string appId, List<string> errors = null)
        {
            // Only direct entities of the current space are visited, not entities nested in block
            // definitions. An entity counts only when it carries a record under appId; entities
            // without one are skipped without any message.
            var items = new List<Model3DItem>();
            using (var transaction = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in space)
                {
                    if (id.IsErased)
                    {
                        continue;
                    }

                    Entity entity;
                    try
                    {
                        entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                    }
                    catch
                    {
                        // Entities that fail to open are skipped silently and are not added to
                        // errors.
                        continue;
                    }
                    if (entity == null) continue;
                    if (!Model3DXData.TryRead(entity, appId, out var record)) continue;

                    var component = Model3DJson.FromJson(record.Payload);
                    // A tagged entity whose payload does not parse is reported by handle in
                    // errors, when a list was passed, rather than guessed at.
                    if (component == null)
                    {
                        errors?.Add($"handle {entity.Handle}: XData 载荷解析失败");
                        continue;
                    }
                    items.Add(new Model3DItem { Component = component, Layer = entity.Layer, Handle = entity.Handle.ToString() });
                }

                // The scan only reads, so the transaction is aborted instead of committed.
                transaction.Abort();
            }

            return items;
        }

        /// <summary>扫描 + 汇总 + 写明细 CSV + 报告。两行业命令的共用尾巴。</summary>
        public static Model3DTakeoffResult Takeoff(
            Document doc,
            Editor ed,
            string prefix,
            string title,
            IReadOnlyList<Model3DKindSpec> specs,
            Func<Model3DComponent, Model3DItemRule> itemFor,
            string appId,
            string csvPath)
        {
            var errors = new List<string>();
            var scanned = Scan(doc, appId, errors);
            // Returns null, not an empty result, when nothing was recognized, so callers must
            // check for null. Parse errors are still printed here, because they may explain why
            // nothing was found.
            if (scanned.Count == 0)
            {
                ed.WriteMessage($"\n{prefix}图上没有{title}三维构件（先用建模面板建模）");
                foreach (var error in errors)
                {
                    ed.WriteMessage("\n  · " + error);
                }
                return null;
            }

            var result = Model3DTakeoff.Build(scanned, specs, itemFor);
            var csv = new System.Text.StringBuilder();
            csv.AppendLine("项目编码,项目名称,单位,工程量,构件数");
            foreach (var line in result.Lines)
            {
                // The CSV quantity uses invariant culture and the line's own decimal count. For
                // example, 12.3456 with Decimals 2 is written as "12.35", with a dot even under a
                // comma-decimal locale.
                csv.AppendLine($"{line.ItemCode},{line.ItemName},{line.Unit},{line.Quantity.ToString("F" + line.Decimals, System.Globalization.CultureInfo.InvariantCulture)},{line.Count}");
            }

            var csvWritten = false;
            try
            {
                // FileMode.Create overwrites any existing file. FileShare.Read lets other programs
                // read it while it is open. The UTF8Encoding(true) writer emits a byte-order mark
                // so readers can detect UTF-8 for the Chinese header.
                using (var stream = new System.IO.FileStream(csvPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read))
                using (var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(true)))
                {
                    writer.Write(csv.ToString());
                }
                csvWritten = true;
            }
            catch (Exception exception)
            {
                // A failed write is reported but does not stop the report. csvWritten only decides
                // whether the "written to" line appears.
                ed.WriteMessage("\n" + prefix + "明细写入失败：" + exception.Message);
            }

            ed.WriteMessage($"\n{prefix}{title}模型算量：{scanned.Count} 个构件");
            foreach (var line in result.Lines)
            {
                // The console listing formats with the current culture, unlike the CSV. Names are
                // left-aligned in 14 columns and quantities right-aligned in 12.
                ed.WriteMessage($"\n  {line.ItemCode} {line.ItemName,-14} {line.Quantity.ToString("F" + line.Decimals).PadLeft(12)} {line.Unit}");
            }
            foreach (var warning in result.Unmatched)
            {
                ed.WriteMessage("\n  · " + warning);
            }
            foreach (var error in errors)
            {
                ed.WriteMessage("\n  · " + error);
            }
            if (csvWritten)
            {
                ed.WriteMessage("\n" + prefix + "明细已写入 " + csvPath);
            }
            // Components were found but no line was built, so the unmatched reasons printed above
            // are the only explanation.
            if (result.Lines.Count == 0)
            {
                ed.WriteMessage("\n" + prefix + "注意：识别到构件但没有一条能挂清单项（见上面的原因）");
            }

            return result;
        }

        // ---------- 构件拾取 ----------

        /// <summary>
        /// 拾取一个本行业构件：可按句柄找，或用已有选集，没有选集就弹选择框。
        /// 选错（不是本行业构件）直接报错，不猜。
        /// </summary>
        public static Model3DComponent PickComponent(
            Editor ed,
            Document doc,
            string prefix,
            string appId,
            string message,
            params string[] allowedKinds)
        {
            // There are three ways to get a component: by hex handle, from the pickfirst (implied)
            // selection, or through an interactive selection prompt. Select is the default
            // keyword.
            var how = PKey(ed, prefix, message + " [选对象(Select)/按句柄(Handle)]", "Select/Handle", "Select");
            var chosen = ObjectId.Null;
            if (how == "Handle")
            {
                var text = PStr(ed, prefix, "构件句柄（十六进制，如 2DA）", "");
                // The handle is parsed as hexadecimal. For example, "2DA" becomes 730. Invalid
                // text throws, and Run reports it as a failure.
                if (!long.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    throw new InvalidOperationException("句柄格式不对：应为十六进制，如 2DA");
                }
                // The lookup does not create a handle, and a null id is treated as not found. A
                // handle found here is not checked for the tag until the final read below.
                chosen = doc.Database.GetObjectId(false, new Handle(value), 0);
                if (chosen.IsNull)
                {
                    throw new InvalidOperationException("找不到句柄为 " + text + " 的图元");
                }
            }
            // The implied selection is consulted only when no handle chose an id.
            PromptSelectionResult selection = chosen.IsNull ? ed.SelectImplied() : null;
            if (selection != null && selection.Status == PromptStatus.OK && selection.Value != null && selection.Value.Count > 0)
            {
                // The first tagged entity in the selection wins. Each candidate is opened in its
                // own transaction, which is aborted because the check only reads.
                foreach (var id in selection.Value.GetObjectIds())
                {
                    if (id.IsErased) continue;
                    using (var transaction = doc.Database.TransactionManager.StartTransaction())
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity != null && Model3DXData.IsTagged(entity, appId))
                        {
                            chosen = id;
                        }
                        transaction.Abort();
                    }
                    if (!chosen.IsNull) break;
                }
                // The pickfirst set is cleared whether or not a tagged entity was found. If none
                // was tagged, the code falls through to the interactive prompt.
                ed.SetImpliedSelection(new ObjectId[0]);
            }

            if (chosen.IsNull)
            {
                var options = new PromptSelectionOptions
                {
                    MessageForAdding = "\n" + prefix + message + "（也可先选中构件再点菜单）",
                    AllowDuplicates = false,
                };
                var result = ed.GetSelection(options);
                if (result.Status != PromptStatus.OK)
                {
                    // Escape or any other non-OK status at the selection prompt counts as a
                    // cancel, not a failure.
                    throw new Model3DCancelException();
                }

                foreach (var id in result.Value.GetObjectIds())
                {
                    if (id.IsErased) continue;
                    using (var transaction = doc.Database.TransactionManager.StartTransaction())
                    {
                        var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity != null && Model3DXData.IsTagged(entity, appId))
                        {
                            chosen = id;
                        }
                        transaction.Abort();
                    }
                    if (!chosen.IsNull) break;
                }

                if (chosen.IsNull)
                {
                    throw new InvalidOperationException("选中的对象里没有本行业三维构件（没有对应 APPID 数据）");
                }
            }

            using (var transaction = doc.Database.TransactionManager.StartTransaction())
            {
                var entity = transaction.GetObject(chosen, OpenMode.ForRead) as Entity;
                // This final read applies to every path, including the handle path. An entity that
                // is missing or has no readable record under appId is rejected here, separately
                // from a payload that fails to parse.
                if (entity == null || !Model3DXData.TryRead(entity, appId, out var record))
                {
                    throw new InvalidOperationException("选中的不是本行业三维构件");
                }

                var component = Model3DJson.FromJson(record.Payload);
                if (component == null)
                {
                    throw new InvalidOperationException("构件数据解析失败");
                }

                // The kind check is case-insensitive. A null or empty allowedKinds accepts every
                // kind.
                if (allowedKinds != null && allowedKinds.Length > 0 && !allowedKinds.Any(k => string.Equals(k, component.Kind, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("该命令不适用于 " + component.Kind);
                }

                // The component is returned from inside the using block, after the explicit abort,
                // so nothing in the drawing changes.
                transaction.Abort(); // 只读，别落盘
                return component;
            }
        }

        /// <summary>
        /// 轮廓输入：选一条闭合多段线当轮廓，或给对角点画矩形。
        /// 返回轮廓的顶点列表。
        /// </summary>
        public static List<double[]> POutline(Editor ed, Document doc, string prefix, string what, bool forcePolyline = false)
        {
            // forcePolyline skips the keyword prompt entirely. In the rectangle path, the second
            // corner prompt rubber-bands from the first corner.
            var how = forcePolyline
                ? "Polyline"
                : PKey(ed, prefix, what + "轮廓方式 [矩形(Rect)/多段线(Polyline)]", "Rect/Polyline", "Rect");
            if (how == "Polyline")
            {
                return PickPolylineOutline(ed, doc, prefix);
            }

            var first = PPoint(ed, prefix, what + "第一角点", null);
            var second = PPoint(ed, prefix, what + "对角点", first);
            return RectanglePoints(first, second);
        }

        /// <summary>选闭合多段线取顶点。</summary>
        public static List<double[]> PickPolylineOutline(Editor ed, Document doc, string prefix)
        {
            var options = new PromptEntityOptions("\n" + prefix + "选择闭合多段线（作为轮廓）");
            options.SetRejectMessage("\n请选择一条闭合的轻量多段线");
            // With exact matching, only lightweight Polyline entities are accepted, not 2D or 3D
            // polylines.
            options.AddAllowedClass(typeof(Polyline), true);
            var entity = ed.GetEntity(options);
            if (entity.Status != PromptStatus.OK)
            {
                throw new Model3DCancelException();
            }

            using (var transaction = doc.Database.TransactionManager.StartTransaction())
            {
                var line = transaction.GetObject(entity.ObjectId, OpenMode.ForRead) as Polyline;
                if (line == null)
                {
                    throw new InvalidOperationException("不是轻量多段线");
                }
                if (!line.Closed)
                {
                    throw new InvalidOperationException("多段线未闭合（请先 PEDIT → Close）");
                }

                var list = new List<double[]>();
                // Only vertex positions are read; bulges are not. Arc segments therefore
                // contribute only their end vertices, and the closing vertex is not repeated.
                for (var i = 0; i < line.NumberOfVertices; i++)
                {
                    var pt = line.GetPoint2dAt(i);
                    list.Add(new[] { pt.X, pt.Y });
                }
                transaction.Abort();
                // The vertex count is checked after the abort. A closed polyline with fewer than
                // three vertices is still rejected.
                if (list.Count < 3)
                {
                    throw new InvalidOperationException("轮廓点少于 3 个");
                }
                return list;
            }
        }

        /// <summary>
        /// The corners are ordered from the first point, then (second.X, first.Y), the second
        /// point, and (first.X, second.Y), and Z is dropped. For example, (0,0) and (4,3) give
        /// (0,0), (4,0), (4,3), (0,3). The winding direction depends on which diagonal was picked:
        /// (0,3) then (4,0) runs the other way round.
        /// </summary>
        public static List<double[]> RectanglePoints(Point3d first, Point3d second)
        {
            return new List<double[]>
            {
                new[] { first.X, first.Y },
                new[] { second.X, first.Y },
                new[] { second.X, second.Y },
                new[] { first.X, second.Y },
            };
        }

        public static (Point3d, Point3d) PTwoPoints(Editor ed, string prefix, string startMessage, string endMessage)
        {
            var start = PPoint(ed, prefix, startMessage, null);
            // Passing the start point as the base point makes the second prompt draw a rubber-band
            // line from it.
            var end = PPoint(ed, prefix, endMessage, start);
            return (start, end);
        }

        // ---------- 参数输入（取消即中止） ----------

        public static double PNum(Editor ed, string prefix, string message, double defaultValue)
        {
            // "{0}" in the message is replaced by the default value formatted with up to three
            // decimals. For example, 3.0 shows as "3" and 0.1234 as "0.123". Pressing Enter
            // accepts the default.
            var options = new PromptDoubleOptions("\n" + prefix + message.Replace("{0}", defaultValue.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
            {
                DefaultValue = defaultValue,
            };
            options.UseDefaultValue = true;
            options.AllowNone = false;
            var result = ed.GetDouble(options);
            if (result.Status != PromptStatus.OK)
            {
                throw new Model3DCancelException();
            }
            return result.Value;
        }

        public static int PInt(Editor ed, string prefix, string message, int defaultValue)
        {
            // The entered number is rounded with Math.Round, which rounds halves to even, then
            // raised to at least 1. For example, 2.5 gives 2, 0 gives 1, and -3 gives 1.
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
            // A blank answer falls back to the default; otherwise the answer is trimmed.
            return string.IsNullOrWhiteSpace(result.StringResult) ? defaultValue : result.StringResult.Trim();
        }

        public static string PKey(Editor ed, string prefix, string message, string keywords, string defaultKeyword)
        {
            var options = new PromptKeywordOptions("\n" + prefix + message)
            {
                AllowNone = false,
            };
            // Keywords are split on '/'. The default must be one of them, and callers compare the
            // returned string against these exact keyword names, such as "Handle" or "Path".
            foreach (var keyword in keywords.Split('/'))
            {
                options.Keywords.Add(keyword);
            }
            options.Keywords.Default = defaultKeyword;
            var result = ed.GetKeywords(options);
            if (result.Status != PromptStatus.OK)
            {
                throw new Model3DCancelException();
            }
            return result.StringResult;
        }

        public static Point3d PPoint(Editor ed, string prefix, string message, Point3d? basePoint = null)
        {
            var options = new PromptPointOptions("\n" + prefix + message);
            // Without a base point, a plain point is requested with no rubber-band line.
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

        /// <summary>把 Point3d 换成 XYZ 三分量的 double[]。</summary>
        public static double[] ToArray(Point3d point)
        {
            return new[] { point.X, point.Y, point.Z };
        }

        /// <summary>柱/梁的中心线两端点。</summary>
        public static (double[], double[]) PAxis(Editor ed, string prefix, string what)
        {
            var (first, second) = PTwoPoints(ed, prefix, what + "起点（中心线）", what + "终点（中心线）");
            return (ToArray(first), ToArray(second));
        }

        /// <summary>
        /// 可折线骨架：直线再问两端点；折线逐点采集，点序 = 沿线走向，
        /// 返回 (首点, 末点, 全部点)。allowPath 为 false 时只问直线。
        /// </summary>
        public static (double[], double[], List<double[]>) PAxisOrPath(Editor ed, string prefix, string what, bool allowPath)
        {
            if (!allowPath)
            {
                var (first, second) = PAxis(ed, prefix, what);
                return (first, second, null);
            }

            var kind = PKey(ed, prefix, what + "走向 [直线(Line)/折线(Path)]", "Line/Path", "Line");
            if (kind != "Path")
            {
                var (first, second) = PAxis(ed, prefix, what);
                return (first, second, null);
            }

            // PInt already returns at least 1, and Math.Max raises that to 2, so entering 1 still
            // collects two points. A straight axis returns a null point list, which callers must
            // handle.
            var count = Math.Max(2, PInt(ed, prefix, "折线点数 <2>", 2));
            var points = new List<double[]>();
            for (var i = 0; i < count; i++)
            {
                var point = PPoint(ed, prefix, $"{what}折线第 {i + 1}/{count} 点");
                points.Add(ToArray(point));
            }
            return (points[0], points[points.Count - 1], points);
        }

        /// <summary>
        /// 用参数面板收集一组参数。
        /// </summary>
        public static ParamInput Input(FeatureContext context, string prefix, string shortcut, string title, IEnumerable<ParamField> fields)
        {
            // Collection happens entirely in ParamPanel.Begin. Run reports a ParamCancelException
            // as a panel cancel rather than a failure.
            return ParamPanel.Begin(context, prefix, shortcut, title, fields);
        }
    }
}
