/*
 * Repairs pipe runs that are broken by single-line labels so the quantity takeoff counts the
 * missing length. Detect pairs open-curve endpoints on the same layer that face each other along
 * one line within the tolerance, and keeps a pair only when the segment between them crosses a
 * text box. Apply then adds a tagged bridge Line on the pipe's layer and a tagged Wipeout on the
 * mask layer, placed just under the text in draw order. Run does detection in one transaction,
 * shows the confirm dialog (skipped in full-model mode), then applies in a second transaction.
 * Scan only detects and reports, and Clear erases by mask layer or by XData tag.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// 管线文字遮罩 —— 管线连续性检测/加强工作流。
///
/// 设计图里的管线常被标识文字打断，断口处的缺口不会计入算量。
/// 本命令找出「两端点大致共线、彼此相对、中间压着文字」的断口，然后：
///  · 补线生成为真实 Line，继承原管线图元的图层 → 按原规格参与算量；
///  · 文字框处生成 Wipeout 遮罩，落在独立图层，不参与算量；
///  · XData(CADQTO-TextMask) 只为「可识别 / 可撤销」服务，不混入业务字段。
/// </summary>
/// <remarks>
/// 三步：detect（纯计算，不落图）→ 用户确认（全图模式跳过）→ apply（补线 + 遮罩 + 对象层级）。
/// </remarks>
internal static class TextMaskCommand
{
    /// <summary>遮罩 Wipeout 落到这个独立图层，不参与算量。</summary>
    public const string MaskLayerName = "CADQTO-TextMask";

    /// <summary>
    /// Registered application name for the XData on generated entities. Clear treats any
    /// model-space entity carrying XData under this name as generated, whatever value it holds.
    /// </summary>
    public const string TagAppName = "CADQTO-TextMask";
    /// <summary>
    /// Stored as the first ASCII string of the XData. Detect uses this exact value to find bridge
    /// lines that already exist.
    /// </summary>
    public const string TagBridge = "Bridge";
    public const string TagMask = "Mask";

    /// <summary>
    /// Drawing units. Also used as the cell size of Detect's grid, so it changes both the maximum
    /// gap and the bucketing.
    /// </summary>
    public const double DefaultTolerance = 550;

    /// <summary>两个端点的切线夹角（折到 0–90°）超过这个角度就不算同一条管线的断口（如直角拐角）。</summary>
    private const double MaxAngle = 15;

#pragma warning disable CA1416

    /// <summary>框选范围内（或全模型）的断口 → 确认 → 补线 + 遮罩。</summary>
    public static void Run(FeatureContext context, bool scanAll)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var editor = doc.Editor;
        var database = doc.Database;

        ObjectId[] ids;
        // Full-model mode never prompts, so it always runs with this default.
        var tolerance = DefaultTolerance;
        if (scanAll)
        {
            ids = AllModelSpaceIds(database);
            editor.WriteMessage($"\n[文字遮罩] 全图模式：模型空间 {ids.Length} 个图元，容差 {tolerance}。");
        }
        else
        {
            var sel = editor.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\n选择管线区域（框选范围要包含管线与标识文字）",
            });
            if (sel.Status != PromptStatus.OK) return;
            ids = sel.Value.GetObjectIds();

            // The prompt rejects zero and negative input, which matters because Detect returns no
            // gaps for a tolerance of zero or less.
            var toleranceResult = editor.GetDouble(new PromptDoubleOptions($"\n断口容差(图纸单位, 默认{DefaultTolerance}): ")
            {
                DefaultValue = DefaultTolerance,
                AllowNegative = false,
                AllowZero = false,
            });
            // Any non-OK status, such as a cancel, falls back to the default instead of aborting
            // the command.
            tolerance = toleranceResult.Status == PromptStatus.OK ? toleranceResult.Value : DefaultTolerance;
        }

        List<TextGap> gaps;
        // Detection only reads, but it still needs an open transaction for GetObject. It is
        // committed and closed before any dialog is shown.
        using (var tr = database.TransactionManager.StartTransaction())
        {
            gaps = Detect(database, tr, ids, tolerance);
            tr.Commit();
        }

        if (gaps.Count == 0)
        {
            editor.WriteMessage("\n未发现「文字造成的断口」。可调大容差后重试。");
            context.Services.Log($"[文字遮罩] 未发现断口（容差 {tolerance}）");
            return;
        }

        var totalGap = gaps.Sum(gap => gap.Length);
        // Each sample is the label text and the gap length with no decimals, for example
        // "DN100@420". At most six are joined.
        var sample = string.Join(" / ", gaps.Take(6).Select(gap => $"{gap.TextValue}@{gap.Length:F0}"));

        // Cancelling here returns before the write transaction starts, so the drawing is left
        // untouched.
        if (!scanAll && !Confirm(gaps.Count, totalGap, sample)) return;

        ApplyResult result;
        // Detection and creation run in separate transactions. If Apply throws, Commit is never
        // reached and the transaction is disposed without its new entities.
        using (var tr = database.TransactionManager.StartTransaction())
        {
            result = Apply(database, tr, gaps);
            tr.Commit();
        }

        var message = $"\n✅ 文字遮罩完成：断口 {gaps.Count} 处，补线 {result.Bridges} 条（缺口 {totalGap:F2}），遮罩 {result.Masks} 个。"
            + $"\n   补线继承原管线图层 → 按原规格自动计入算量（无需手工赋值）。"
            + $"\n   遮罩在 {MaskLayerName} 图层，不参与算量。"
            + "\n   交付前可用 CADQTO_AZ_QCMZ 一键还原。";
        // A draw-order failure is only counted. The bridge and mask for that gap were already
        // added and remain.
        if (result.OrderFailures > 0)
        {
            message += $"\n   ⚠ {result.OrderFailures} 处遮罩层次调整失败（图层可能被锁定），显示可能不理想。";
        }
        editor.WriteMessage(message);
        context.Services.Log("[文字遮罩] " + message.Replace("\n", " "));
    }

    /// <summary>只读扫描：全图有多少断口、断在哪。什么都不生成，供排查用。</summary>
    public static void Scan(FeatureContext context)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var editor = doc.Editor;
        var database = doc.Database;

        var toleranceResult = editor.GetDouble(new PromptDoubleOptions($"\n断口容差(图纸单位, 默认{DefaultTolerance}): ")
        {
            DefaultValue = DefaultTolerance,
            AllowNegative = false,
            AllowZero = false,
        });
        var tolerance = toleranceResult.Status == PromptStatus.OK ? toleranceResult.Value : DefaultTolerance;

        List<TextGap> gaps;
        using (var tr = database.TransactionManager.StartTransaction())
        {
            gaps = Detect(database, tr, AllModelSpaceIds(database), tolerance);
            tr.Commit();
        }

        if (gaps.Count == 0)
        {
            editor.WriteMessage($"\n[扫描] 未发现「文字造成的断口」（容差 {tolerance}）。");
            context.Services.Log($"[文字遮罩·扫描] 0 处（容差 {tolerance}）");
            return;
        }
        editor.WriteMessage($"\n[扫描] 发现 {gaps.Count} 处文字断口，总缺口 {gaps.Sum(gap => gap.Length):F2}（容差 {tolerance}）：");
        // Only the first 20 gaps are listed. The total in the header line still covers all of
        // them.
        foreach (var gap in gaps.Take(20))
        {
            editor.WriteMessage($"\n  {gap.Layer}  \"{gap.TextValue}\"  缺口 {gap.Length:F1}");
        }
        if (gaps.Count > 20)
        {
            editor.WriteMessage($"\n  …其余 {gaps.Count - 20} 处略");
        }
        editor.WriteMessage("\n（只读，未生成任何图元。确认无误后用 CADQTO_AZ_WZZZ 执行。）");
        context.Services.Log($"[文字遮罩·扫描] {gaps.Count} 处，总缺口 {gaps.Sum(gap => gap.Length):F2}（容差 {tolerance}）");
    }

    /// <summary>还原：删掉遮罩图元和补线（按 XData / 图层识别），原图元不动。</summary>
    public static void Clear(FeatureContext context)
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var editor = doc.Editor;
        var database = doc.Database;

        var removed = 0;
        using (var tr = database.TransactionManager.StartTransaction())
        {
            // Only model space is searched, which matches where Apply adds entities.
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            // Ids are gathered first and erased in a second loop, so model space is not changed
            // while it is being enumerated.
            var victims = new List<ObjectId>();
            foreach (ObjectId id in space)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
                // The layer name is compared case-insensitively. Anything on the mask layer is
                // erased, even if it was not created by Apply.
                var inOurLayer = string.Equals(entity.Layer, MaskLayerName, StringComparison.OrdinalIgnoreCase);
                // Bridge lines sit on the pipe layers, so only their tag identifies them here.
                var tag = ReadTag(entity, TagAppName);
                if (inOurLayer || tag is not null)
                {
                    victims.Add(id);
                }
            }
            foreach (var id in victims)
            {
                ((Entity)tr.GetObject(id, OpenMode.ForWrite)).Erase();
                removed++;
            }
            tr.Commit();
        }
        var message = $"\n✅ 已清除 {removed} 个辅助图元（补线 + 遮罩），图纸还原成原状。";
        editor.WriteMessage(message);
        context.Services.Log("[文字遮罩] " + message.Replace("\n", " "));
    }

    // ================================================================ 检测（纯计算）

    /// <summary>一处断口：两个开放端点 + 夹在中间的文字。</summary>
    internal sealed class TextGap
    {
        /// <summary>
        /// P1 comes from the lower-indexed endpoint and P2 from its partner. Length is their
        /// straight-line distance, and it feeds every total and report.
        /// </summary>
        public Point3d P1 { get; set; }
        public Point3d P2 { get; set; }
        public string Layer { get; set; } = string.Empty;
        /// <summary>
        /// Used by Apply to reorder the text and its mask in the draw order.
        /// </summary>
        public ObjectId TextId { get; set; }
        public string TextValue { get; set; } = string.Empty;
        /// <summary>
        /// The text box without inflation. BuildWipeout applies its own 8% enlargement.
        /// </summary>
        public Extents3d TextBox { get; set; }
        public double Length => P1.DistanceTo(P2);
    }

    /// <summary>管线折线的一端：位置 + 该处的切线方向。</summary>
    private sealed class Endpoint
    {
        public Point3d Pos;
        /// <summary>
        /// A unit tangent in the curve's parameter direction, not the outward direction. IsEnd
        /// tells which sign points out of the curve.
        /// </summary>
        public Vector3d Dir;
        public bool IsEnd;
        /// <summary>
        /// Prevents pairing the two ends of the same curve.
        /// </summary>
        public ObjectId CurveId;
        public string Layer = string.Empty;
    }

    /// <summary>
    /// 从一组模型空间图元里找"文字造成的断口"。纯计算，不落图、不改任何东西。
    ///
    /// 配对规则（同时满足才算同一个断口，避免把直角拐角误判成管子）：
    ///  · 同图层、不同图元，两个端点的切线大致共线（≤ 15°）—— 拐角两端垂直，直接排除
    ///  · 两个端点靠得很近（容差内）且各自的外向方向朝向对方
    ///  · 两端点之间的连线碰到文字框（外扩 15%）—— "为什么断了"的证据
    /// </summary>
    internal static List<TextGap> Detect(Database database, Transaction tr, IEnumerable<ObjectId> ids, double tolerance)
    {
        // The key combines the layer and the grid cell. The dictionary below ignores case, so
        // layer names that differ only in case share buckets.
        static string CellKey(string layer, long cx, long cy) => layer + "|" + cx + "|" + cy;

        var gaps = new List<TextGap>();
        // A null id list or a tolerance of zero or less yields an empty result before anything is
        // read.
        if (ids is null || tolerance <= 0)
        {
            return gaps;
        }

        // 1) 收集：管线折线 + 文字框
        var openCurves = new List<Curve>();
        var texts = new List<(ObjectId Id, Extents3d Box, string Value)>();
        // Holds the start and end points of bridge lines tagged by an earlier Apply.
        var bridgedEnds = new List<Point3d>();
        foreach (var id in ids)
        {
            if (id.IsNull || id.IsErased) continue;

            Entity entity;
            try
            {
                entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
            }
            catch
            {
                // Objects that cannot be opened are skipped silently.
                continue;
            }
            if (entity is null) continue;

            // Only DBText with non-blank content becomes a text box. Any other entity that is not
            // a Curve is ignored.
            if (entity is DBText text && !string.IsNullOrWhiteSpace(text.TextString))
            {
                var box = TryGetBox(text);
                if (box is not null)
                {
                    texts.Add((id, box.Value, text.TextString.Trim()));
                }
                continue;
            }

            // Tagged bridge lines are themselves open curves and become endpoints as well. Their
            // ends coincide with the recorded points, so they are consumed before pairing.
            if (entity is Curve curve && curve is not null)
            {
                // Ends already joined by an earlier bridge are remembered so they are not paired again.
                if (entity is Line bridgeLine && ReadTag(entity, TagAppName) == TagBridge)
                {
                    bridgedEnds.Add(bridgeLine.StartPoint);
                    bridgedEnds.Add(bridgeLine.EndPoint);
                }
                try
                {
                    // Closed curves have no free ends to pair.
                    if (!curve.Closed)
                    {
                        openCurves.Add(curve);
                    }
                }
                catch
                {
                    // 无法判定开闭的图元直接跳过
                }
            }
        }

        // A break needs at least two open curves and at least one text.
        if (openCurves.Count < 2 || texts.Count == 0)
        {
            return gaps;
        }

        // 2) 把每条管线拆成两个端点：位置 + 切线方向
        var endpoints = new List<Endpoint>();
        foreach (var curve in openCurves)
        {
            try
            {
                var startPoint = curve.StartPoint;
                var endPoint = curve.EndPoint;
                // A curve whose start and end coincide contributes no endpoints.
                if (startPoint.DistanceTo(endPoint) < 1e-9)
                {
                    continue; // 首尾重合 = 闭合回路，没有"断口"概念
                }

                endpoints.Add(new Endpoint
                {
                    Pos = startPoint,
                    Dir = SafeTangent(curve, curve.StartParam),
                    IsEnd = false,
                    CurveId = curve.ObjectId,
                    Layer = curve.Layer,
                });
                endpoints.Add(new Endpoint
                {
                    Pos = endPoint,
                    Dir = SafeTangent(curve, curve.EndParam),
                    IsEnd = true,
                    CurveId = curve.ObjectId,
                    Layer = curve.Layer,
                });
            }
            catch
            {
                // 个别图元取不到求值区间，跳过
            }
        }
        // Fewer than four endpoints means fewer than two usable curves.
        if (endpoints.Count < 4)
        {
            return gaps;
        }

        // 3) 同图层按网格分桶，只在相邻桶里找对端（大图不做全量两两比较）
        var buckets = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < endpoints.Count; index++)
        {
            // Cell index is floor(coordinate / tolerance). With tolerance 550, X=1200 gives cell 2
            // and X=-10 gives cell -1. Any partner within the tolerance lies at most one cell
            // away, so the 3×3 search below misses none.
            var cx = (long)Math.Floor(endpoints[index].Pos.X / tolerance);
            var cy = (long)Math.Floor(endpoints[index].Pos.Y / tolerance);
            var key = CellKey(endpoints[index].Layer, cx, cy);
            if (!buckets.TryGetValue(key, out var list))
            {
                buckets[key] = list = new List<int>();
            }
            list.Add(index);
        }

        var consumed = new bool[endpoints.Count];
        for (var k = 0; k < endpoints.Count; k++)
        {
            // An endpoint within 1e-6 of an existing bridge end is consumed in advance, so running
            // the command again does not bridge the same break twice.
            consumed[k] = bridgedEnds.Any(point => point.DistanceTo(endpoints[k].Pos) <= 1e-6);
        }
        // A greedy pass in index order. Each endpoint ends up in at most one gap.
        for (var i = 0; i < endpoints.Count; i++)
        {
            if (consumed[i]) continue;

            var cx = (long)Math.Floor(endpoints[i].Pos.X / tolerance);
            var cy = (long)Math.Floor(endpoints[i].Pos.Y / tolerance);
            var best = -1;
            // The search starts at the tolerance, so a gap exactly equal to it is accepted. Each
            // accepted candidate becomes the new limit, and the last of equally distant candidates
            // wins.
            var bestDistance = tolerance;
            for (long dx = -1; dx <= 1; dx++)
            {
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!buckets.TryGetValue(CellKey(endpoints[i].Layer, cx + dx, cy + dy), out var list))
                    {
                        continue;
                    }
                    foreach (var j in list)
                    {
                        // j <= i skips pairs already tried from the lower index. Endpoints
                        // consumed earlier and ends of the same curve are excluded.
                        if (j <= i || consumed[j] || endpoints[i].CurveId == endpoints[j].CurveId) continue;

                        var gap = endpoints[i].Pos.DistanceTo(endpoints[j].Pos);
                        // Endpoints that touch (within 1e-6) are connected, not broken.
                        if (gap <= 1e-6 || gap > bestDistance) continue;
                        if (AngleBetween(endpoints[i].Dir, endpoints[j].Dir) >= MaxAngle) continue; // 不共线（如直角拐角）
                        var gapDir = (endpoints[j].Pos - endpoints[i].Pos).GetNormal();
                        // The gap direction must also be within 15° of both tangents. Two
                        // side-by-side parallel pipes pass the tangent test but fail here, because
                        // their gap runs across them.
                        if (AngleBetween(endpoints[i].Dir, gapDir) >= MaxAngle || AngleBetween(endpoints[j].Dir, gapDir) >= MaxAngle) continue; // 并排平行管，缺口是斜的
                        if (!FacesEachOther(endpoints[i], endpoints[j])) continue;                  // 共线但朝外 = 两根背靠背的管

                        best = j;
                        bestDistance = gap;
                    }
                }
            }
            // Endpoint i found no candidate, so it stays unconsumed and can still be chosen later
            // as another endpoint's partner.
            if (best < 0) continue;

            // 4) 断口吻合且中间压着文字框 → 文字就是断口的原因
            var text = texts.FirstOrDefault(item => SegmentHitsBox(endpoints[i].Pos, endpoints[best].Pos, item.Box, 1.15));
            // FirstOrDefault on a tuple list returns a default tuple whose Id is null, which means
            // no text lies between the ends.
            if (text.Id.IsNull) continue;

            // Both ends are consumed only once a text confirms the break. A rejected candidate
            // stays free for other endpoints.
            consumed[i] = consumed[best] = true;
            gaps.Add(new TextGap
            {
                P1 = endpoints[i].Pos,
                P2 = endpoints[best].Pos,
                Layer = endpoints[i].Layer,
                TextId = text.Id,
                TextValue = text.Value,
                TextBox = text.Box,
            });
        }

        return gaps;
    }

    // ================================================================ 生成（补线 + 遮罩 + 层次）

    internal struct ApplyResult
    {
        public int Bridges;
        public int Masks;
        public int OrderFailures;
    }

    /// <summary>
    /// Writes into the caller's transaction and does not commit. Run commits right after.
    /// </summary>
    internal static ApplyResult Apply(Database database, Transaction tr, IList<TextGap> gaps)
    {
        var result = new ApplyResult();
        if (gaps is null || gaps.Count == 0)
        {
            return result;
        }

        // An existing mask layer is reused with its current colour. Colour 8 is applied only when
        // the layer is created.
        var maskLayerId = EnsureLayer(database, tr, MaskLayerName, 8 /*灰*/);
        var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForWrite);
        // The model-space draw order table is opened for write once for all gaps.
        var drawOrder = (DrawOrderTable)tr.GetObject(space.DrawOrderTableId, OpenMode.ForWrite);
        var layerTable = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);

        foreach (var gap in gaps)
        {
            // If the recorded layer name is no longer in the table, the bridge goes on the current
            // layer.
            var layerId = layerTable.Has(gap.Layer) ? layerTable[gap.Layer] : database.Clayer;

            // 补线：真实 Line，落在原管线图层上 = 按原规格参与算量。
            var bridge = new Line(gap.P1, gap.P2);
            // Each new entity is appended and registered with the transaction before its layer and
            // XData are set.
            space.AppendEntity(bridge);
            tr.AddNewlyCreatedDBObject(bridge, true);
            bridge.LayerId = layerId;
            WriteTag(tr, database, bridge, TagBridge);
            result.Bridges++;

            // 遮罩：Wipeout（只挡显示，不参与算量）
            var wipeout = BuildWipeout(gap.TextBox);
            // When the text box is too thin for a mask, the bridge is kept and counted, but no
            // mask or draw-order change is made for this gap.
            if (wipeout is null) continue;
            space.AppendEntity(wipeout);
            tr.AddNewlyCreatedDBObject(wipeout, true);
            wipeout.LayerId = maskLayerId;
            WriteTag(tr, database, wipeout, TagMask);
            result.Masks++;

            // 对象层级：文字置顶 → 遮罩放在文字正下方（挡住管线，文字仍可见）
            try
            {
                // The text is moved to the top first, then the mask is placed directly beneath it.
                // The mask hides the pipe linework behind the label while the label stays visible.
                drawOrder.MoveToTop(new ObjectIdCollection { gap.TextId });
                drawOrder.MoveBelow(new ObjectIdCollection { wipeout.ObjectId }, gap.TextId);
            }
            catch
            {
                result.OrderFailures++;
            }
        }

        return result;
    }

    // ================================================================ 几何辅助

    /// <summary>遮罩框 = 文字框以中心外扩 8%。</summary>
    private static Wipeout? BuildWipeout(Extents3d box)
    {
        try
        {
            const double inflate = 1.08;
            // Example: box (0,0)–(100,20) gives center (50,10) and half-size (54,10.8), so the
            // mask spans (-4,-0.8)–(104,20.8).
            var center = box.MinPoint + (box.MaxPoint - box.MinPoint) / 2;
            var half = (box.MaxPoint - box.MinPoint) / 2 * inflate;
            // A box with no width or no height gives no mask.
            if (half.X < 1e-6 || half.Y < 1e-6) return null;

            var points = new Point2dCollection
            {
                new Point2d(center.X - half.X, center.Y - half.Y),
                new Point2d(center.X + half.X, center.Y - half.Y),
                new Point2d(center.X + half.X, center.Y + half.Y),
                new Point2d(center.X - half.X, center.Y + half.Y),
            };
            var wipeout = new Wipeout();
            wipeout.SetFrom(points, Vector3d.ZAxis);
            return wipeout;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteTag(Transaction tr, Database database, Entity entity, string value)
    {
        try
        {
            // The application name must be in the RegApp table before XData can name it. It is
            // added once, on first use.
            var regApps = (RegAppTable)tr.GetObject(database.RegAppTableId, OpenMode.ForRead);
            if (!regApps.Has(TagAppName))
            {
                regApps.UpgradeOpen();
                var regApp = new RegAppTableRecord { Name = TagAppName };
                regApps.Add(regApp);
                tr.AddNewlyCreatedDBObject(regApp, true);
            }
            // The buffer holds the application name followed by one ASCII value, which is the
            // layout ReadTag reads back.
            entity.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, TagAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, value));
        }
        catch
        {
            // 标识写不进去不影响算量
        }
    }

    /// <summary>
    /// Returns the first ASCII string stored under the application. Returns null when there is no
    /// such XData or the read throws.
    /// </summary>
    internal static string? ReadTag(Entity entity, string appName)
    {
        try
        {
            var xdata = entity.GetXDataForApplication(appName);
            if (xdata is null) return null;
            foreach (TypedValue item in xdata)
            {
                if (item.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                {
                    return item.Value as string;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// The layer is looked up by name. An existing record is returned unchanged, and a new one is
    /// added to the layer table within the same transaction.
    /// </summary>
    private static ObjectId EnsureLayer(Database database, Transaction tr, string name, short colorIndex)
    {
        var layers = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (layers.Has(name))
        {
            return layers[name];
        }

        layers.UpgradeOpen();
        var record = new LayerTableRecord
        {
            Name = name,
            Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex),
        };
        layers.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return record.Id;
    }

    /// <summary>文字的包围盒。几何外框为空时按经验估算（Wipeout 只挡显示、不参与算量，估大一点不改算量）。</summary>
    private static Extents3d? TryGetBox(DBText text)
    {
        try
        {
            var extents = text.GeometricExtents;
            // Real extents are used only when they have both width and height. Otherwise the size
            // is estimated below.
            if (extents.MaxPoint.X - extents.MinPoint.X > 1e-6 && extents.MaxPoint.Y - extents.MinPoint.Y > 1e-6)
            {
                return extents;
            }
        }
        catch
        {
            // 取不到几何外框时改用估算
        }

        try
        {
            var height = text.Height;
            // Width is character count × height × width factor. Example: "DN100" at height 300
            // with factor 0.7 gives 5 × 300 × 0.7 = 1050.
            var width = Math.Max(1, text.TextString.Trim().Length) * height
                * (text.WidthFactor > 0 ? text.WidthFactor : 1);
            var position = text.Position;
            var rotation = text.Rotation;
            var cos = Math.Cos(rotation);
            var sin = Math.Sin(rotation);
            // The far end of the baseline follows the rotation. The box is axis-aligned around the
            // baseline, extending 0.2 × height below it and one height above.
            var far = new Point3d(position.X + width * cos, position.Y + width * sin, position.Z);
            return new Extents3d(
                new Point3d(Math.Min(position.X, far.X), Math.Min(position.Y, far.Y) - height * 0.2, position.Z),
                new Point3d(Math.Max(position.X, far.X), Math.Max(position.Y, far.Y) + height, position.Z));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>线段 AB 是否与文字框相交（端点在框内 + 四条边相交）。</summary>
    internal static bool SegmentHitsBox(Point3d a, Point3d b, Extents3d box, double inflate = 1.0)
    {
        // The box is scaled about its centre. Detect passes 1.15, and the default 1.0 uses the box
        // as given.
        var center = box.MinPoint + (box.MaxPoint - box.MinPoint) / 2;
        var half = (box.MaxPoint - box.MinPoint) / 2 * inflate;
        double minX = center.X - half.X, maxX = center.X + half.X, minY = center.Y - half.Y, maxY = center.Y + half.Y;

        bool Inside(double x, double y) => x >= minX && x <= maxX && y >= minY && y <= maxY;

        // A segment with either end inside the box counts. One that passes fully through it
        // crosses two edges and is caught by the edge tests.
        if (Inside(a.X, a.Y) || Inside(b.X, b.Y)) return true;
        return SegSeg(a.X, a.Y, b.X, b.Y, minX, minY, maxX, minY)
            || SegSeg(a.X, a.Y, b.X, b.Y, maxX, minY, maxX, maxY)
            || SegSeg(a.X, a.Y, b.X, b.Y, maxX, maxY, minX, maxY)
            || SegSeg(a.X, a.Y, b.X, b.Y, minX, maxY, minX, minY);
    }

    /// <summary>
    /// A proper-crossing test: A and B must lie strictly on opposite sides of CD, and C and D
    /// strictly on opposite sides of AB. Touching or collinear contact yields false.
    /// </summary>
    private static bool SegSeg(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        var d1 = Cross(cx, cy, dx, dy, ax, ay);
        var d2 = Cross(cx, cy, dx, dy, bx, by);
        var d3 = Cross(ax, ay, bx, by, cx, cy);
        var d4 = Cross(ax, ay, bx, by, dx, dy);
        return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
    }

    /// <summary>
    /// The z component of (B−A)×(P−A), positive when P lies left of the direction A→B.
    /// </summary>
    private static double Cross(double ax, double ay, double bx, double by, double px, double py) =>
        (bx - ax) * (py - ay) - (by - ay) * (px - ax);

    private static Vector3d SafeTangent(Curve curve, double parameter)
    {
        try
        {
            var firstDerivative = curve.GetFirstDerivative(parameter);
            // A zero-length or failing derivative falls back to the X axis, so the endpoint is
            // still listed.
            return firstDerivative.Length > 1e-12 ? firstDerivative.GetNormal() : Vector3d.XAxis;
        }
        catch
        {
            return Vector3d.XAxis;
        }
    }

    private static double AngleBetween(Vector3d a, Vector3d b)
    {
        var cosine = a.DotProduct(b);
        // Clamping keeps rounding on unit vectors from producing NaN in Acos. A raw 170° folds to
        // 10°, so opposite directions count as collinear.
        var degrees = Math.Acos(Math.Min(1.0, Math.Max(-1.0, cosine))) * 180.0 / Math.PI;
        // 同向与反向都算共线：把夹角折到 0–90 度，方便讲阈值
        return degrees > 90 ? 180 - degrees : degrees;
    }

    /// <summary>两个端点的外向方向是否都指向对方（终点沿切线向前，起点沿切线向后）。</summary>
    private static bool FacesEachOther(Endpoint a, Endpoint b)
    {
        var dotA = a.Dir.DotProduct(b.Pos - a.Pos);
        var dotB = b.Dir.DotProduct(a.Pos - b.Pos);
        // An end faces out along +Dir and a start along −Dir. Example: A ends at (0,0) with Dir +X
        // and B starts at (100,0) with Dir +X. Then dotA = 100 > 0 and dotB = −100 < 0, so they
        // face each other.
        var facesA = a.IsEnd ? dotA > 0 : dotA < 0;
        var facesB = b.IsEnd ? dotB > 0 : dotB < 0;
        return facesA && facesB;
    }

    internal static ObjectId[] AllModelSpaceIds(Database database)
    {
        var ids = new List<ObjectId>();
        // Uses its own short read transaction, so it can be called before the detection
        // transaction starts.
        using (var tr = database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                ids.Add(id);
            }
            tr.Commit();
        }
        return ids.ToArray();
    }

    /// <summary>断口数 / 总缺口 / 示例 → 确认。取消 = 什么都不改。</summary>
    private static bool Confirm(int count, double total, string sample)
    {
        // A modal dialog. Only the OK button returns true, and closing the window any other way
        // counts as cancel.
        using var window = new System.Windows.Forms.Form
        {
            Text = "管线文字遮罩确认",
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new System.Drawing.Size(480, 210),
        };
        DialogStyle.Prepare(window);

        var body = new System.Windows.Forms.Label
        {
            Text = $"检测到 {count} 处「文字造成的断口」，总缺口 {total:F2}（图纸单位）。\n"
                 + $"示例：{sample}\n\n"
                 + "将生成：\n  · 补线 → 继承原管线图层（真实 Line，按原规格自动计入算量）\n"
                 + "  · 遮罩 → 图层 CADQTO-TextMask（Wipeout，只挡显示、不参与算量）\n\n"
                 + "原图元与文字均不改动；交付前可一键清除还原。",
            Location = new System.Drawing.Point(16, 12),
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(448, 0),
        };
        var ok = new System.Windows.Forms.Button
        {
            Text = "执行",
            DialogResult = System.Windows.Forms.DialogResult.OK,
            Location = new System.Drawing.Point(220, 158),
            Width = 110,
            BackColor = System.Drawing.Color.White,
        };
        var cancel = new System.Windows.Forms.Button
        {
            Text = "取消",
            DialogResult = System.Windows.Forms.DialogResult.Cancel,
            Location = new System.Drawing.Point(340, 158),
            Width = 110,
            BackColor = System.Drawing.Color.White,
        };
        window.Controls.AddRange(new System.Windows.Forms.Control[] { body, ok, cancel });
        // Enter triggers OK and Escape triggers cancel.
        window.AcceptButton = ok;
        window.CancelButton = cancel;
        DialogStyle.ScaleToDpi(window);
        return window.ShowDialog() == System.Windows.Forms.DialogResult.OK;
    }

#pragma warning restore CA1416
}
