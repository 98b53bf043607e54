/*
 * Builds the property-panel snapshot for the selected drawing entities and writes single edited
 * rows back onto them. Build filters the IDs and reads each entity once through ReadOne into a
 * flat key-to-text dictionary. The key prefix (qty:, model:, node:, comp:, ref:, inst:, payload:,
 * xdump:) decides the section a value lands in. The per-object dictionaries are then merged into
 * one row per key, showing "?" wherever the selected objects disagree. Each row keeps that key,
 * and the write methods dispatch on it: Write sends qty: to WriteQtyTag and model: to
 * WriteModelKind, handles ref: and inst: itself, and leaves node: and comp: to WriteTypeValue.
 * Every write validates first, then locks the active document and changes all targets in one
 * transaction, returning the count changed, or zero with an error text.
 */
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// Turns the selected objects' XData into the property grid.
///
/// Rows come in sections: the quantity tag, the computed quantity, the component kind, public bill and
/// library attributes, private references and instance parameters, the command-written payload, the
/// quantity records and, last, the raw dump of every AppId. Each row remembers its machine key so an
/// edit knows what to overwrite.
/// </summary>
internal static class ComponentPropsBuilder
{
    /// <summary>
    /// AppId under which instance parameters are stored as key/value pairs. ReadOne reads it for
    /// the inst: rows and Write rewrites it, so both must use the same name.
    /// </summary>
    private const string UserParamsApp = "UserParams";

    /// <summary>
    /// Builds the property snapshot for the selected entity IDs. Objects that cannot be read are skipped.
    /// </summary>
    public static PropSnapshot Build(IEnumerable<ObjectId> ids)
    {
        // Null and erased IDs are dropped and duplicates collapse, so an object selected twice
        // produces one set of values rather than being counted twice in the merge.
        List<ObjectId> idList = (ids ?? Enumerable.Empty<ObjectId>()).Where(static id => !id.IsNull && !id.IsErased).Distinct().ToList();
        PropSnapshot snapshot = new PropSnapshot();
        if (idList.Count == 0)
        {
            // With nothing usable selected the snapshot has no IDs and no rows, only this prompt.
            snapshot.Subtitle = "在图上选中构件后这里显示属性";
            return snapshot;
        }

        // These lists are kept parallel: index i in each one belongs to the same readable entity,
        // which is why every list is appended together or not at all in the loop below.
        List<Dictionary<string, string>> perObject = new List<Dictionary<string, string>>();
        // 每个图元的工程量记录（读取时已按实时几何重算）。
        var perObjectQuantities = new List<List<QuantityRecord>>();
        // 每个图元的 CADQTO_DATA 负载与几何特征，供算法/规则属性判断可编辑性。
        var perObjectPayloads = new List<ElementPayload>();
        // Spans stays null when the entity is not a Solid3d, and MinZ is NaN when its extents
        // cannot be read; MarkGeometryRows tests the null.
        var perObjectShapes = new List<(double[] Spans, double MinZ)>();
        // 算量结果：原始数据必须保留，才能显示「这是从哪来的」。
        var perObjectResults = new List<string>();
        // Holds the measuring basis, or the reason text when nothing could be measured; it becomes
        // the hint of the result row.
        var perObjectBases = new List<string>();
        for (int i = 0; i < idList.Count; i++)
        {
            // ReadOne returns null for non-entities and for any exception, and such objects are
            // left out of every list.
            var dict = ReadOne(idList[i], out var quantities, out var payload, out var spans, out var minZ, out var qtyResult, out var qtyBasis);
            if (dict == null) continue;
            // Only readable objects go into Ids, so the IDs handed back on edit match the objects
            // whose values are shown.
            snapshot.Ids.Add(idList[i]);
            perObject.Add(dict);
            perObjectQuantities.Add(quantities);
            perObjectPayloads.Add(payload);
            perObjectShapes.Add((spans, minZ));
            perObjectResults.Add(qtyResult);
            perObjectBases.Add(qtyBasis);
        }

        // Every filtered ID failed to read; the subtitle still reports how many were selected.
        if (perObject.Count == 0)
        {
            snapshot.Subtitle = $"选中 {idList.Count} 个图元，均无法读取属性";
            return snapshot;
        }

        // The quantity-tag name wins over the reference name when both exist. Blanks are dropped
        // and case-insensitive duplicates collapse, so "Wall" and "wall" count as one component.
        var namedComponents = perObject.Select(v => FirstNonEmpty(Get(v, "qty:name"), Get(v, "ref:ComponentName"))).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var namedCodes = perObject.Select(v => FirstNonEmpty(Get(v, "qty:code"), Get(v, "ref:ProjectCode"))).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Fallback naming from the command-written payload kind, turned into a display label, for
        // objects that carry no name or code.
        var rawKinds = perObjectPayloads.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Kind)).Select(p => CadData.KindLabelOf(p.Kind)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var rawSources = perObjectPayloads.Where(p => p != null).Select(p => CadData.SourceOf(p.Source)).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // An object counts as recognised when it has any name, code, payload kind or instance
        // parameter.
        snapshot.Recognized = namedComponents.Count > 0 || namedCodes.Count > 0 || rawKinds.Count > 0 || perObject.Any(v => v.Keys.Any(k => k.StartsWith("inst:", StringComparison.Ordinal)));
        // Title choice, for example: one name "C30柱" with one code "A1" gives "C30柱  A1"; two
        // names give "2 种构件"; codes without names give a fixed text; otherwise a single payload
        // kind is shown with its source in brackets when there is exactly one source.
        if (namedComponents.Count == 1) snapshot.Title = namedCodes.Count == 1 && !string.IsNullOrWhiteSpace(namedCodes[0]) ? namedComponents[0] + "  " + namedCodes[0] : namedComponents[0];
        else if (namedComponents.Count > 1) snapshot.Title = $"{namedComponents.Count} 种构件";
        else if (namedCodes.Count > 0) snapshot.Title = "已赋值（无构件名）";
        else if (rawKinds.Count == 1) snapshot.Title = rawSources.Count == 1 ? rawKinds[0] + "（" + rawSources[0] + "）" : rawKinds[0];
        else if (rawKinds.Count > 1) snapshot.Title = $"{rawKinds.Count} 种构件";
        else snapshot.Title = perObject.Count == 1 ? "未命名图元" : "未命名图元";
        // The subtitle reflects only readable objects, so it can be lower than the raw selection
        // count.
        snapshot.Subtitle = perObject.Count == 1
            ? "选中 1 个图元 · 改下面任一行即赋算量标签"
            : $"选中 {perObject.Count} 个图元 · 改下面任一行批量赋值";

        // Sections appear in the grid in the order they are appended here.
        AddRows(snapshot, PropKind.Qty, perObject, k => k.StartsWith("qty:", StringComparison.Ordinal), editable: true);
        // The computed result sits right after the tag rows it is derived from.
        AddQtyResultRow(snapshot, perObject.Count, perObjectResults, perObjectBases);
        AddRows(snapshot, PropKind.Model, perObject, k => k.StartsWith("model:", StringComparison.Ordinal), editable: true);
        // model:behavior and model:source are derived from the kind, so they are switched back to
        // read-only, and only model:kind stays editable.
        foreach (var row in snapshot.Rows.Where(r => r.Kind == PropKind.Model && r.Key != "model:kind"))
            row.Editable = false;
        // node: and comp: rows are marked editable here, but Write refuses them; their edits go
        // through WriteTypeValue instead.
        AddRows(snapshot, PropKind.Public, perObject, k => k.StartsWith("node:", StringComparison.Ordinal), editable: true);
        AddRows(snapshot, PropKind.Public, perObject, k => k.StartsWith("comp:", StringComparison.Ordinal), editable: true);
        AddRows(snapshot, PropKind.Private, perObject, k => k.StartsWith("ref:", StringComparison.Ordinal), editable: true);
        AddRows(snapshot, PropKind.Private, perObject, k => k.StartsWith("inst:", StringComparison.Ordinal), editable: true);
        // Payload rows start read-only. MarkGeometryRows, which must run after this line, reopens
        // only those that drive geometry.
        AddRows(snapshot, PropKind.Payload, perObject, k => k.StartsWith("payload:", StringComparison.Ordinal), editable: false);
        MarkGeometryRows(snapshot, perObject.Count, perObjectShapes);
        // Quantity rows carry an empty Key, so Write rejects any attempt to edit them.
        foreach (PropRow row in BuildQuantityRows(perObjectQuantities))
            snapshot.Rows.Add(row);
        // The raw dump of every AppId is always the last row.
        AddRows(snapshot, PropKind.RawXData, perObject, k => k.Equals("xdump:all", StringComparison.Ordinal), editable: false);

        // The placeholder also has an empty Key, so it can never be written back.
        if (snapshot.Rows.Count == 0)
            snapshot.Rows.Add(new PropRow { Key = "", Label = "（无）", Value = "该图元没有任何 XData", Kind = PropKind.RawXData });
        return snapshot;
    }

    /// <summary>
    /// The computed QUANTITY as its own section. Computed, so it is marked read-only: editing it
    /// would only be overwritten next time [重算] runs, and pretending otherwise is a lie.
    /// </summary>
    private static void AddQtyResultRow(PropSnapshot snapshot, int objectCount, List<string> results, List<string> bases)
    {
        // No readable objects means no result row at all.
        if (objectCount == 0) return;
        // Objects without a measurable result are filtered out here, so the count can fall below
        // objectCount. For example, three objects with two results gives 2 ≠ 3, and the row
        // becomes "?".
        var distinct = results.Where(r => !string.IsNullOrEmpty(r)).ToList();
        var first = distinct.Count > 0 ? distinct[0] : null;
        // The row shows one value only when every object produced the same text; "12 m³" from
        // every object shows "12 m³".
        var varies = distinct.Count != objectCount || distinct.Any(r => !string.Equals(r, first, StringComparison.Ordinal));
        snapshot.Rows.Add(new PropRow
        {
            Key = "qty!result",
            Label = "算量结果",
            Value = varies ? "?" : first ?? string.Empty,
            Kind = PropKind.Qty,
            Editable = false,
            Varies = varies,
            Hint = varies ? "多选：各构件几何不同，逐项量见工程量清单" : bases.FirstOrDefault(b => !string.IsNullOrWhiteSpace(b)) ?? string.Empty
        });
    }

    /// <summary>
    /// Returns the first value that is not blank, or the empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value;
        return string.Empty;
    }

    /// <summary>
    /// One row per union key. A key whose value differs across the selected objects (missing counts as empty)
    /// gets the placeholder "?", and it keeps the rows identical across the group.
    /// </summary>
    private static void AddRows(PropSnapshot snapshot, PropKind kind, List<Dictionary<string, string>> perObject, Func<string, bool> match, bool editable = false)
    {
        // Collects the union of matching keys in first-seen order across the objects, so a key
        // that exists on only one object still gets a row.
        var order = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var values in perObject)
            foreach (string key in values.Keys)
            {
                if (!match(key) || !seen.Add(key)) continue;
                order.Add(key);
            }

        foreach (string key in order)
        {
            // A key missing on an object reads as the empty string. For example, A has inst:颜色=红
            // and B lacks it, giving ["红",""], so the row varies and shows "?".
            var available = perObject.Select(v => Get(v, key)).ToList();
            // Build only calls this with at least one object, so index 0 exists.
            string first = available[0];
            bool varies = available.Any(v => !string.Equals(v, first, StringComparison.Ordinal));
            snapshot.Rows.Add(new PropRow { Key = key, Label = LabelOf(key), Value = varies ? "?" : first, Varies = varies, Kind = kind, Editable = editable });
        }
    }

    /// <summary>
    /// Marks <c>payload:</c> rows whose value actually DRIVES the geometry.
    ///
    /// With one object the geometry has to be readable and the value has to pass
    /// <see cref="ComponentGeometryEdit.CanEdit"/>. With a multi-selection the row stays editable and
    /// the same value is applied to every object.
    /// </summary>
    private static void MarkGeometryRows(PropSnapshot snapshot, int objectCount, List<(double[] Spans, double MinZ)> shapes)
    {
        // Only payload rows are considered; other sections keep the flags AddRows gave them.
        foreach (PropRow row in snapshot.Rows.Where(r => r.Kind == PropKind.Payload))
        {
            // The field name is the part after "payload:", and it is what ComponentGeometryEdit
            // checks.
            string fieldName = row.Key.Substring("payload:".Length);
            // Non-geometry payload fields stay read-only.
            if (!ComponentGeometryEdit.IsGeometryField(fieldName)) continue;

            // For a multi-selection no per-object check is made here; the row is simply opened and
            // given the batch hint.
            if (objectCount > 1)
            {
                row.Editable = true;
                row.Hint = "多选：同一数值应用到每个构件；任一构件无法解析则整批不改";
                continue;
            }

            // A single object has exactly one shape entry; any other count yields the default,
            // whose null Spans is handled just below.
            var shape = shapes.Count == 1 ? shapes[0] : default;
            if (shape.Spans == null)
            {
                row.Editable = false;
                row.Hint = "该图元不是三维实体（或几何读不出来），参数不能驱动几何";
                continue;
            }
            // CanEdit decides editability from the measured spans, the base height and the shown
            // value. The drift flag and the reason come back with it, and the reason replaces the
            // hint only when one is given.
            row.Editable = ComponentGeometryEdit.CanEdit(shape.Spans, shape.MinZ, fieldName, row.Value, out bool drift, out string why);
            row.Drift = drift;
            if (!string.IsNullOrEmpty(why)) row.Hint = why;
        }
    }

    /// <summary>
    /// All outputs are set before the try, so the caller sees defined values even when null is
    /// returned. Any exception during reading turns into a null result, and Build then skips the
    /// object.
    /// </summary>
    private static Dictionary<string, string> ReadOne(ObjectId id, out List<QuantityRecord> quantities, out ElementPayload payload, out double[] spans, out double minZ, out string qtyResult, out string qtyBasis)
    {
        quantities = new List<QuantityRecord>();
        payload = null;
        spans = null;
        minZ = double.NaN;
        qtyResult = null;
        qtyBasis = null;
        try
        {
            // Reads through the entity's own database in a read-only transaction. It is committed
            // rather than aborted once reading is done.
            Database db = id.Database;
            string dump;
            Dictionary<string, string> result;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Objects that are not entities yield null and are skipped by Build.
                if (entity == null) { tr.Commit(); return null; }
                // 读算量名片：编号、名称、量测方式、数量、厚度、是否算量
                QtyTagStore.TryRead(entity, out var qtyTag);
                // A missing tag is replaced by a default one, so every entity still produces the
                // full set of qty: keys.
                if (qtyTag == null) qtyTag = new QtyTag();
                // 读用途 kind —— 名片上唯一该填的字段。用途决定算什么和建什么，
                // 量测方式只是它推出来的一个设置（下面「取数方式」那行）。
                ModelKindTagStore.TryRead(entity, out var modelKind);
                // A missing kind tag likewise gets a default one, which the "custom" fallback
                // below then shows.
                if (modelKind == null) modelKind = new ModelKindTag();
                // 算量：诚实地算 —— 算不出来就写「算不出量」，绝不给编的数。
                var measured = QtyMeasureEngine.Measure(entity, qtyTag);
                // "0.###" rounds to three decimals and drops trailing zeros, and the unit follows
                // after a space; 2.50 with unit m² gives "2.5 m²". A failed measurement leaves the
                // result null.
                qtyResult = measured.Ok ? measured.Value.ToString("0.###", CultureInfo.InvariantCulture) + " " + measured.Unit : null;
                // On failure the basis carries the engine's reason, prefixed, so the panel
                // explains why there is no number.
                qtyBasis = measured.Ok ? measured.Basis : "算不出量：" + measured.Why;
                string code = XDataManager.ReadStringXData(entity, "ProjectCode") ?? string.Empty;
                string name = XDataManager.ReadStringXData(entity, "ComponentName") ?? string.Empty;
                Dictionary<string, string> insts = XDataManager.ReadPairs(entity, UserParamsApp);
                // The dump is taken here while the entity is open, and it is added to the result
                // after the transaction ends.
                dump = DumpAllXData(entity) ?? string.Empty;
                // A null record list becomes an empty one, so the loop below and BuildQuantityRows
                // need no null checks.
                quantities = QuantityTag.ReadRecords(entity) ?? new List<QuantityRecord>();
                // 每一行在读取时按集合重算，显示值与驱动它的定义始终一致
                foreach (QuantityRecord record in quantities)
                {
                    // Each record's Value is replaced by the live evaluation. Only these in-memory
                    // records change, because the entity is opened for read.
                    LiveQuantity live = QuantityLive.Evaluate(entity, record);
                    record.Value = live.Value;
                    // When the value was not measured, the reason is appended to any existing
                    // basis; for example "按面积" with reason "无实体" becomes "按面积（无实体）".
                    if (!live.Measured && !string.IsNullOrWhiteSpace(live.Why))
                        record.Basis = string.IsNullOrWhiteSpace(record.Basis) ? live.Why : record.Basis + "（" + live.Why + "）";
                }
                payload = CadData.ReadPayload(entity);
                if (entity is Solid3d solid)
                {
                    double rotation = 0d;
                    // The rotation comes from the payload field rotation_angle, parsed with the
                    // invariant culture. A missing or unparsable value leaves it at 0.
                    if (payload != null && payload.Fields.TryGetValue("rotation_angle", out string rotationText))
                        double.TryParse(rotationText, NumberStyles.Float, CultureInfo.InvariantCulture, out rotation);
                    // The spans are derived from the solid's faces and that rotation;
                    // MarkGeometryRows later compares them against the payload values.
                    spans = ComponentGeometryEdit.Spans(SolidProbe.ReadFaces(solid), rotation);
                    // Reading the extents can throw on degenerate solids, so MinZ falls back to
                    // NaN instead of losing the whole object.
                    try { minZ = solid.GeometricExtents.MinPoint.Z; } catch { minZ = double.NaN; }
                }
                tr.Commit();
                // Every readable entity contributes these fixed keys. Numbers are formatted
                // invariantly, and flags are shown as 是/否, which TryParseBool accepts again on
                // write.
                result = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["qty:code"] = qtyTag.Code ?? string.Empty,
                    ["qty:name"] = qtyTag.Name ?? string.Empty,
                    ["qty:measure"] = QtyTagNames.MeasureName(qtyTag.Mode),
                    ["qty:unit"] = qtyTag.Unit ?? string.Empty,
                    ["qty:quantity"] = qtyTag.Quantity.ToString("0.###", CultureInfo.InvariantCulture),
                    ["qty:thickness"] = qtyTag.Thickness.ToString("0.###", CultureInfo.InvariantCulture),
                    ["qty:verified"] = qtyTag.Verified ? "是" : "否",
                    ["qty:excluded"] = qtyTag.Excluded ? "是" : "否",
                    // 用途 kind —— 唯一可改的字段。
                    ["model:kind"] = string.IsNullOrWhiteSpace(modelKind.Kind) ? "custom" : modelKind.Kind,
                    ["model:behavior"] = KindBehaviorMap.TitleOf(modelKind.Behavior),
                    ["model:source"] = modelKind.FromTemplate ? "建模命令写入" : "手动指定",
                    ["ref:ProjectCode"] = code,
                    ["ref:ComponentName"] = name
                };

                // The project column definitions decide which custom bill columns and system
                // instance columns are added below.
                List<ColumnDef> columns = ProjectParameterManager.LoadColumns(db);
                // The bill node is matched on the exact code and name from the reference XData,
                // not from the quantity tag.
                NodeData node = LoadAllNodes(db).FirstOrDefault(n => n.Code == code && n.Name == name);
                // The library component is looked up by name alone.
                ProjectParameterManager.ComponentData component = ProjectParameterManager.FindComponent(db, name);
                if (node != null)
                {
                    result["node:Feature"] = node.Feature;
                    result["node:Unit"] = node.Unit;
                    result["node:Price"] = node.Price;
                    result["node:Conv"] = node.Conv;
                    // Custom bill columns (Nature 1, not system, not deleted) become extra node:
                    // rows.
                    foreach (ColumnDef c in columns.Where(c => !c.IsSystem && !c.Deleted && c.Nature == 1))
                        result["node:" + c.Field] = NodeData.FieldValue(node, c.Field, columns);
                }
                if (component != null)
                {
                    foreach (KeyValuePair<string, string> kv in component.Values)
                    {
                        // These keys are skipped because they are already shown as node: rows or
                        // are not shown at all.
                        if (kv.Key == "Feature" || kv.Key == "Unit" || kv.Key == "Price" || kv.Key == "Conv" || kv.Key == "Params") continue;
                        result["comp:" + kv.Key] = kv.Value;
                    }
                }
                foreach (KeyValuePair<string, string> kv in insts) result["inst:" + kv.Key] = kv.Value;
                // System instance columns (Nature 2) that the entity lacks are shown as "是". This
                // is display only; nothing is written to the entity.
                foreach (ColumnDef c in columns.Where(c => c.IsSystem && !c.Deleted && c.Nature == 2))
                {
                    if (!result.ContainsKey("inst:" + c.Field)) result["inst:" + c.Field] = "是";
                }
                if (payload != null)
                {
                    // The source row is always present when a payload exists, under a synthetic
                    // key that LabelOf shows as is.
                    result["payload:来源"] = CadData.SourceOf(payload.Source);
                    if (!string.IsNullOrEmpty(payload.Kind)) result["payload:kind"] = payload.Kind;
                    // The payload code is shown only when the reference code is empty, so the same
                    // code does not appear twice.
                    if (!string.IsNullOrEmpty(payload.Code) && string.IsNullOrEmpty(code)) result["payload:code"] = payload.Code;
                    foreach (KeyValuePair<string, string> kv in payload.Fields)
                    {
                        // kind and code were already handled above, so they are not repeated as
                        // plain fields.
                        if (kv.Key == "kind" || kv.Key == "code") continue;
                        result["payload:" + kv.Key] = kv.Value;
                    }
                }
            }
            // An empty dump adds no row, so the xdump section disappears for entities without
            // XData.
            if (!string.IsNullOrEmpty(dump)) result["xdump:all"] = dump;
            return result;
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing key or a null value both read as the empty string; AddRows relies on this when it
    /// compares objects.
    /// </summary>
    private static string Get(Dictionary<string, string> values, string key) => values != null && values.TryGetValue(key, out string v) ? v ?? string.Empty : string.Empty;

    /// <summary>
    /// Known keys get fixed display labels. Other keys fall back to the text after their prefix, so
    /// "inst:颜色" shows as "颜色".
    /// </summary>
    private static string LabelOf(string key)
    {
        if (key.StartsWith("qty:", StringComparison.Ordinal))
        {
            switch (key)
            {
                case "qty:code": return "编号";
                case "qty:name": return "名称";
                case "qty:measure": return "取数方式";
                case "qty:unit": return "单位";
                case "qty:quantity": return "数量";
                case "qty:thickness": return "厚度（Region 用）";
                case "qty:verified": return "已核对";
                case "qty:excluded": return "排除出量";
                // 4 is the length of "qty:".
                default: return key.Substring(4);
            }
        }

        // '!' instead of ':' keeps this key out of every "qty:" prefix test in AddRows and Write.
        if (key == "qty!result") return "算量结果";
        if (key.StartsWith("model:", StringComparison.Ordinal))
        {
            switch (key)
            {
                case "model:kind": return "构件类型（kind）";
                case "model:behavior": return "行为族（由 kind 派生）";
                case "model:source": return "来源";
                // 6 is the length of "model:".
                default: return key.Substring(6);
            }
        }

        if (key.StartsWith("ref:", StringComparison.Ordinal))
            return key == "ref:ProjectCode" ? "项目编码" : key == "ref:ComponentName" ? "构件名称" : key.Substring(4);
        if (key.StartsWith("payload:", StringComparison.Ordinal))
        {
            string field = key.Substring("payload:".Length);
            // Payload fields are labelled by CadData, except the synthetic source key.
            return field == "来源" ? "来源" : CadData.LabelOf(field);
        }

        switch (key)
        {
            case "node:Feature": return "项目特征";
            case "node:Unit": return "计量单位";
            case "node:Price": return "综合单价";
            case "node:Conv": return "转换系数";
            case "xdump:all": return "全部 APPID";
            // Custom node: columns, comp:, and inst: keys fall through to the text after the first
            // colon.
            default: return key.Substring(key.IndexOf(':') + 1);
        }
    }

    /// <summary>
    /// Everything attached under EVERY AppID, as text: one line per application, its values joined with " | ".
    /// </summary>
    internal static string DumpAllXData(Entity entity)
    {
        // Any failure while walking the buffer yields an empty string, never an exception.
        try
        {
            ResultBuffer buffer = entity.XData;
            // An entity with no XData dumps to the empty string, and ReadOne then adds no row.
            if (buffer == null) return string.Empty;
            var text = new StringBuilder();
            string current = null;
            var parts = new List<string>();
            // Emits the pending application line, "App: v1 | v2", with a newline between
            // applications, then resets for the next one. An application with no printable values
            // is written as its name alone.
            void Flush()
            {
                if (current == null) return;
                if (text.Length > 0) text.Append('\n');
                text.Append(current);
                if (parts.Count > 0) text.Append(": ").Append(string.Join(" | ", parts));
                current = null;
                parts.Clear();
            }

            foreach (TypedValue tv in buffer)
            {
                // Group code 1001 holds the registered application name and starts a new group, so
                // the previous one is flushed first.
                if (tv.TypeCode == 1001)
                {
                    Flush();
                    current = tv.Value?.ToString() ?? string.Empty;
                    continue;
                }
                // Only these value codes are printed: string, handle, reals (1040–1042) and
                // integers (1070, 1071). Other codes, such as points or braces, are left out of
                // the dump.
                if (tv.Value != null && tv.TypeCode is 1000 or 1005 or 1040 or 1041 or 1042 or 1070 or 1071)
                    parts.Add(tv.Value.ToString());
            }
            // The last application has no following 1001, so it needs this final flush.
            Flush();
            return text.ToString();
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Writes one edited row back onto every selected entity.
    ///
    /// <c>qty:</c> rows go to the quantity tag, <c>model:</c> rows to the component kind, <c>ref:</c> rows
    /// to the reference XData and <c>inst:</c> rows to the instance parameters. Public rows (<c>node:</c>,
    /// <c>comp:</c>) are refused here; they belong to the bill sheet and the library.
    /// </summary>
    /// <param name="ids">标识数据</param>
    /// <param name="row">Row.</param>
    /// <param name="value">Value information.</param>
    /// <param name="error">错误.</param>
    internal static int Write(IEnumerable<ObjectId> ids, PropRow row, string value, out string error)
    {
        // All argument checks happen before the document is touched, so a refused edit changes
        // nothing.
        error = null;
        if (row == null || string.IsNullOrEmpty(row.Key)) { error = "该行不可编辑"; return 0; }
        // Uses the same filtering as Build, so the write targets match the objects that were
        // displayed.
        List<ObjectId> idList = (ids ?? Enumerable.Empty<ObjectId>()).Where(static id => !id.IsNull && !id.IsErased).Distinct().ToList();
        if (idList.Count == 0) { error = "没有选中图元"; return 0; }

        string key = row.Key;

        // 算量标签 —— 与下面的清单表双通道
        if (key.StartsWith("qty:", StringComparison.Ordinal))
            return WriteQtyTag(idList, key.Substring("qty:".Length), value, out error);

        // 用途标签 —— 只允许改 kind；behavior 永远从 kind 派生
        if (key.StartsWith("model:", StringComparison.Ordinal))
            return WriteModelKind(idList, key.Substring("model:".Length), value, out error);

        // ref: values become named string XData on the entity; inst: values go into the UserParams
        // pairs.
        bool projectRef = key.StartsWith("ref:", StringComparison.Ordinal);
        // Everything else (node:, comp:, payload:, the raw dump) is refused here.
        if (!projectRef && !key.StartsWith("inst:", StringComparison.Ordinal))
        {
            error = "公有属性存在清单表 / 构件库，请到对应面板修改";
            return 0;
        }

        // The field is the text after the first colon, for example "inst:厚度" gives "厚度".
        string fieldName = key.Substring(key.IndexOf(':') + 1);
        string text = (value ?? string.Empty).Trim();
        // 实例参数按项目列定义校验类型后再写入。
        if (!projectRef && !ValidateValue(idList[0].Database, fieldName, text, out error)) return 0;
        // Writes go through the active document, which has to be locked for edits made from the
        // panel rather than a command.
        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { error = "没有活动文档"; return 0; }

        int done = 0;
        try
        {
            // One transaction covers every entity. If any write throws, nothing is committed and
            // the method returns 0 with the exception message.
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in idList)
                {
                    Entity entity = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    // Non-entity objects are skipped and not counted.
                    if (entity == null) continue;
                    if (projectRef)
                    {
                        XDataManager.WriteStringXData(entity, tr, fieldName, text);
                    }
                    else
                    {
                        var values = XDataManager.ReadPairs(entity, UserParamsApp);
                        // Clearing a value removes the parameter instead of storing an empty
                        // string.
                        if (text.Length == 0) values.Remove(fieldName); else values[fieldName] = text;
                        XDataManager.WritePairs(entity, tr, UserParamsApp, values);
                    }
                    done++;
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex) { error = ex.Message; return 0; }
        // The returned count is the number of entities actually written.
        return done;
    }

    /// <summary>
    /// Writes one 算量标签 field onto every selected object — 与下面「清单表」那一张通道分开。
    ///
    /// 每个字段先按各自的规则校验（取数方式、数量、厚度、是/否），不合法时一个图元也不改。
    /// </summary>
    internal static int WriteQtyTag(IEnumerable<ObjectId> ids, string field, string value, out string error)
    {
        error = null;
        List<ObjectId> idList = (ids ?? Enumerable.Empty<ObjectId>()).Where(static id => !id.IsNull && !id.IsErased).Distinct().ToList();
        if (idList.Count == 0) { error = "没有选中图元"; return 0; }
        // The text is trimmed once here; mode and number keep their defaults unless the field
        // being parsed sets them.
        string text = (value ?? string.Empty).Trim();
        var mode = QtyMeasure.Auto;
        double number = 0;
        switch (field)
        {
            case "measure":
                // The measure name must parse to a known mode, or nothing is written.
                if (!QtyTagNames.TryParseMeasure(text, out mode)) { error = "取数方式只能填：自动 / 体积 / 面积 / 长度 / 计数"; return 0; }
                break;
            case "quantity":
                // The quantity must be a positive invariant-culture number: "2.5" passes, while
                // "0" and "2,5" are rejected.
                if (!(double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number > 0)) { error = "数量要填大于 0 的数字"; return 0; }
                break;
            case "thickness":
                // The thickness allows 0 but not negative values.
                if (!(double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number >= 0)) { error = "厚度要填不小于 0 的数字"; return 0; }
                break;
            case "verified":
            case "excluded":
                // This only validates; the flag is parsed again while writing.
                if (!TryParseBool(text, out _)) { error = "填「是」或「否」"; return 0; }
                break;
            case "code":
            case "name":
            case "unit":
                break;
            // Unknown fields are refused before the document is opened.
            default:
                error = "该字段不可编辑";
                return 0;
        }

        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { error = "没有活动文档"; return 0; }
        int done = 0;
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in idList)
                {
                    // Non-entity objects are skipped without counting them.
                    if (!(tr.GetObject(id, OpenMode.ForWrite) is Entity entity)) continue;
                    QtyTagStore.TryRead(entity, out var qty);
                    // An entity without a tag gets a fresh one, so editing one field creates a tag
                    // whose other fields have default values.
                    if (qty == null) qty = new QtyTag();
                    switch (field)
                    {
                        case "code": qty.Code = text; break;
                        case "name": qty.Name = text; break;
                        case "measure": qty.Measure = (int)mode; break;
                        case "unit": qty.Unit = text; break;
                        case "quantity": qty.Quantity = number; break;
                        case "thickness": qty.Thickness = number; break;
                        // Bit 1 holds "verified" and bit 2 holds "excluded". For example, Flags 3
                        // with excluded set to 否 gives 3 & ~2 = 1.
                        case "verified": qty.Flags = SetBit(qty.Flags, 1, TryParseBool(text, out bool v) && v); break;
                        case "excluded": qty.Flags = SetBit(qty.Flags, 2, TryParseBool(text, out bool e) && e); break;
                    }
                    // The whole tag is rewritten, with only the chosen field changed.
                    QtyTagStore.Write(tr, entity, qty);
                    done++;
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex) { error = ex.Message; return 0; }
        return done;
    }

    /// <summary>
    /// 改构件类型（kind）。行为族永远从 kind 派生，不提供独立输入框 ——
    /// 改 kind 等于立即换行为族，面板里始终能看到「属性对象已经换了」。
    ///
    /// 跨行为族的改写带副作用：原先的墙改成楼板后，洞的宿主关系会丢，
    /// 挖空不再生效。这里不拦截（合法场景存在），但命令行会写明。
    /// </summary>
    internal static int WriteModelKind(IEnumerable<ObjectId> ids, string field, string value, out string error)
    {
        error = null;
        // Only the kind is writable; the behaviour is always derived from it.
        if (field != "kind") { error = "行为族由 kind 派生，不能直接改；要改请改「构件类型（kind）」"; return 0; }
        var idList = (ids ?? Enumerable.Empty<ObjectId>()).Where(static id => !id.IsNull && !id.IsErased).Distinct().ToList();
        if (idList.Count == 0) { error = "没有选中图元"; return 0; }
        string text = (value ?? string.Empty).Trim();
        // An empty kind becomes "custom", the same default ReadOne shows.
        if (text.Length == 0) text = "custom";
        // The new behaviour is derived once and compared against each entity's current one.
        KindBehavior newBehavior = KindBehaviorMap.Of(text);

        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { error = "没有活动文档"; return 0; }
        int done = 0;
        int droppedOpenings = 0;
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in idList)
                {
                    if (!(tr.GetObject(id, OpenMode.ForWrite) is Entity entity)) continue;
                    // The current tag is read before it is overwritten; a missing tag gives null
                    // and no openings are counted.
                    ModelKindTagStore.TryRead(entity, out var cur);
                    // 原来是墙、改成别的行为族时，身上已有的洞会失去宿主关系 —— 事先数出来提示，不拦截
                    if (cur?.Behavior == KindBehavior.Wall && newBehavior != KindBehavior.Wall)
                        droppedOpenings += CountOpenings(entity);
                    // A fresh tag replaces the old one, with its flags reset to 0.
                    ModelKindTagStore.Write(tr, entity, new ModelKindTag { Kind = text, Flags = 0 });
                    done++;
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex) { error = ex.Message; return 0; }

        // The warning is written only after a successful commit, and only when former walls
        // carried openings.
        if (droppedOpenings > 0)
            doc.Editor.WriteMessage("\n⚠ 已改 " + done + " 个图元的 kind，但其中原来作为墙的构件身上共有 " + droppedOpenings +
                " 个洞口，" + "改后它们失去宿主（洞还在实体上）。需要补平请用 QTOSYNC 重算。");
        return done;
    }

    /// <summary>
    /// 数出图元建模载荷里记录的洞口数：按固定顺序取第一个有数据的 AppId，读不出来按 0 计。
    /// </summary>
    private static int CountOpenings(Autodesk.AutoCAD.DatabaseServices.Entity entity)
    {
        // A null entity has no openings.
        if (entity == null) return 0;
        // The first AppId that holds a record decides the count; later ones are not looked at.
        foreach (string app in new[] { "CADQTO_CIVIL", "CADQTO_FITOUT", "CADQTO_MEP", "CADQTO_MUNICIPAL", "CADQTO_STEEL" })
        {
            if (!Model3DXData.TryRead(entity, app, out var record)) continue;
            try
            {
                // The payload must be a JSON object. A non-object, a missing "openings" array or a
                // parse error all count as 0.
                var obj = JsonNode.Parse(record.Payload) as JsonObject;
                if (obj == null) return 0;
                var arr = obj["openings"] as JsonArray;
                return arr != null ? arr.Count : 0;
            }
            catch { return 0; }
        }
        return 0;
    }

    /// <summary>
    /// Sets or clears the given bit; for example, flags 1 with bit 2 on gives 3.
    /// </summary>
    private static int SetBit(int flags, int bit, bool on) => on ? flags | bit : flags & ~bit;

    /// <summary>
    /// Input is trimmed and lowercased first, so "YES" is true. An empty string counts as a valid
    /// false, and anything unlisted fails.
    /// </summary>
    private static bool TryParseBool(string text, out bool value)
    {
        value = false;
        switch ((text ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "1": case "true": case "yes": case "y": case "是": case "√": value = true; return true;
            case "0": case "false": case "no": case "n": case "否": case "×": case "": value = false; return true;
            default: return false;
        }
    }

    /// <summary>Validate typed values against the live project column definition before writing XData.</summary>
    private static bool ValidateValue(Autodesk.AutoCAD.DatabaseServices.Database database, string field, string text, out string error)
    {
        error = null;
        // An empty value is always accepted; Write treats it as removing the parameter.
        if (text.Length == 0) return true;
        // The column is matched by field name, ignoring case. A field with no column definition is
        // accepted unchecked.
        ColumnDef column = ProjectParameterManager.LoadColumns(database).FirstOrDefault(c => string.Equals(c.Field, field, StringComparison.OrdinalIgnoreCase));
        if (column == null) return true;
        // "3.5" fails for an Integer column. Data types other than Integer and Number are not
        // checked.
        if (column.DataType == "Integer")
        {
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) return true;
            error = column.Name + " 要填整数"; return false;
        }
        if (column.DataType == "Number")
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return true;
            error = column.Name + " 要填数字"; return false;
        }
        return true;
    }

    /// <summary>
    /// 清单表里的一个构件类型：编号 + 名称。
    /// </summary>
    internal sealed class NodeType
    {
        /// <summary>
        /// Empty defaults keep Display from seeing null.
        /// </summary>
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>Combo/result string: add a project code when there is one.</summary>
        public string Display => string.IsNullOrWhiteSpace(Code) ? Name : Code + "  " + Name;
    }

    /// <summary>
    /// 清单表里所有有名称的节点，按「编号|名称」去重（不分大小写），按显示名排序。
    /// </summary>
    internal static List<NodeType> ListNodeTypes(Autodesk.AutoCAD.DatabaseServices.Database database)
        => LoadAllNodes(database)
            .Where(static n => !string.IsNullOrWhiteSpace(n.Name))
            .GroupBy(static n => n.Code + "|" + n.Name, StringComparer.OrdinalIgnoreCase)
            .Select(static g => g.First())
            .Select(static n => new NodeType { Code = n.Code ?? string.Empty, Name = n.Name })
            .OrderBy(static t => t.Display, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// 改一个构件类型的文字值。
    /// node:——清单表节点（项目特征/计量单位/综合单价/转换系数及自定义列），
    ///   存在文档字典 `CadQuantityTakeoffToolbox.BillOfQuantities` 里，改的是图纸工程数据。
    /// comp:——构件类型构件库定义（构件类型参数表）列，改的是项目级配置。
    /// </summary>
    /// <param name="ids">标识数据</param>
    /// <param name="row">Row.</param>
    /// <param name="value">Value information.</param>
    /// <param name="error">错误.</param>
    internal static int WriteTypeValue(IEnumerable<ObjectId> ids, PropRow row, string value, out string error)
    {
        // No Distinct is applied, because only the first selected entity is used below.
        error = null;
        var idList = (ids ?? Enumerable.Empty<ObjectId>()).Where(static id => !id.IsNull && !id.IsErased).ToList();
        if (idList.Count == 0) { error = "没有选中图元"; return 0; }
        if (row == null || string.IsNullOrEmpty(row.Key)) { error = "该行不可编辑"; return 0; }
        Autodesk.AutoCAD.DatabaseServices.Database db = idList[0].Database;
        // The code and name on the first selected entity decide which single bill node or library
        // component is edited.
        var refs = ReadRefs(idList[0]);
        string code = refs.Code, name = refs.Name;
        string fieldName = row.Key.Substring(row.Key.IndexOf(':') + 1);
        string text = (value ?? string.Empty).Trim();

        if (row.Key.StartsWith("node:", StringComparison.Ordinal))
        {
            var columns = ProjectParameterManager.LoadColumns(db);
            // The node is matched on exact code and name, the same rule ReadOne uses.
            NodeData node = LoadAllNodes(db).FirstOrDefault(n => n.Code == code && n.Name == name);
            if (node == null) { error = "找不到对应的清单节点（先给图元赋值构件）"; return 0; }
            switch (fieldName)
            {
                case "Feature": node.Feature = text; break;
                case "Unit": node.Unit = text; break;
                case "Price": node.Price = text; break;
                case "Conv": node.Conv = text; break;
                // Any field other than the four fixed ones is stored as an extra column value.
                default: node.Xtra[fieldName] = text; break;
            }
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { error = "没有活动文档"; return 0; }
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The node's Xrecord is keyed by its Wbs in the bill dictionary; a missing
                    // dictionary or entry reports an error.
                    var dict = DictionaryManager.TryOpenForWrite(tr, db, "CadQuantityTakeoffToolbox.BillOfQuantities");
                    if (dict == null || !dict.Contains(node.Wbs))
                    {
                        error = "清单表字典打不开";
                        return 0;
                    }
                    if (tr.GetObject(dict.GetAt(node.Wbs), OpenMode.ForWrite) is Autodesk.AutoCAD.DatabaseServices.Xrecord x)
                        x.Data = NodeData.BuildBuffer(node, columns);
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { error = ex.Message; return 0; }
            // Returns 1 because one shared definition changed, however many entities were
            // selected.
            return 1;
        }

        // 其余（comp:）：直接改构件库定义。
        ProjectParameterManager.ComponentData comp = ProjectParameterManager.FindComponent(db, name);
        // The component is found by name only; an entity without a name finds nothing.
        if (comp == null) { error = "找不到构件库定义（先给图元赋值构件）"; return 0; }
        // Any comp: field name is stored, even one the component did not have before.
        comp.Values[fieldName] = text;
        try { ProjectParameterManager.SaveComponent(db, comp); }
        catch (System.Exception ex) { error = ex.Message; return 0; }
        return 1;
    }

    /// <summary>
    /// 直接往选定图元上写结构构件编号/构件名称 XData。编号可以为空，构件名称不可以为空。
    /// 返回实际被更新的图元数。
    /// </summary>
    internal static int WriteRefs(IEnumerable<ObjectId> ids, string code, string name, out string error)
    {
        error = null;
        var idList = (ids ?? Enumerable.Empty<ObjectId>()).Where(static id => !id.IsNull && !id.IsErased).Distinct().ToList();
        if (idList.Count == 0) { error = "没有选中图元"; return 0; }
        // A blank name is refused; the code may be empty and is then written as an empty string.
        if (string.IsNullOrWhiteSpace(name)) { error = "构件类型不能为空"; return 0; }
        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { error = "没有活动文档"; return 0; }
        int updated = 0;
        try
        {
            using (doc.LockDocument())
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in idList)
                {
                    if (!(tr.GetObject(id, OpenMode.ForWrite) is Entity entity)) continue;
                    // Both XData strings are written on every entity, so an earlier code is
                    // overwritten even by an empty one.
                    XDataManager.WriteStringXData(entity, tr, "ProjectCode", code ?? string.Empty);
                    XDataManager.WriteStringXData(entity, tr, "ComponentName", name);
                    updated++;
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex) { error = ex.Message; return 0; }
        return updated;
    }

    /// <summary>图元上已有的结构构件编号与构件名称；读不到时返回空串。</summary>
    private static (string Code, string Name) ReadRefs(ObjectId id)
    {
        // Any failure, or an ID that is not an entity, gives two empty strings.
        try
        {
            Database db = id.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) { tr.Commit(); return (string.Empty, string.Empty); }
                string code = XDataManager.ReadStringXData(e, "ProjectCode") ?? string.Empty;
                string name = XDataManager.ReadStringXData(e, "ComponentName") ?? string.Empty;
                tr.Commit();
                return (code, name);
            }
        }
        catch { return (string.Empty, string.Empty); }
    }

    /// <summary>All bill-of-quantities nodes stored in the drawing; the settings entries are skipped.</summary>
    private static System.Collections.Generic.List<NodeData> LoadAllNodes(Autodesk.AutoCAD.DatabaseServices.Database database)
    {
        var nodes = new System.Collections.Generic.List<NodeData>();
        // A null database yields an empty list.
        if (database == null) return nodes;
        try
        {
            using (Autodesk.AutoCAD.DatabaseServices.Transaction tr = database.TransactionManager.StartTransaction())
            {
                var dict = DictionaryManager.TryOpenForRead(tr, database, "CadQuantityTakeoffToolbox.BillOfQuantities");
                if (dict != null)
                    foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry e in dict)
                    {
                        // The two settings entries are skipped, so only bill nodes are parsed.
                        if (e.Value.IsNull || e.Key == "0_settings" || e.Key == "_settings") continue;
                        if (tr.GetObject(e.Value, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Xrecord xr)
                            nodes.Add(NodeData.Parse(xr, e.Key));
                    }
                tr.Commit();
            }
        }
        catch { }
        return nodes;
    }

    /// <summary>
    /// Quantity records of all selected objects, summed per item code, type, unit and measure,
    /// one read-only row per group in first-seen order.
    /// </summary>
    private static IEnumerable<PropRow> BuildQuantityRows(List<List<QuantityRecord>> quantities)
    {
        // Groups are keyed by item code, type, unit and measure together; for example two records
        // "A1|area|m²|net" of 10 and 5 give one row "15（2 项合计）".
        var groups = new Dictionary<string, (string Label, string Unit, double Total, int Count, string Basis)>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (List<QuantityRecord> records in quantities)
        {
            // A null record list counts as empty.
            foreach (QuantityRecord record in records ?? new List<QuantityRecord>())
            {
                string key = string.Join("|", record.ItemCode ?? string.Empty, record.Type ?? string.Empty, record.Unit ?? string.Empty, record.Measure ?? string.Empty);
                if (!groups.TryGetValue(key, out var group))
                {
                    order.Add(key);
                    // The label and basis come from the first record seen for the group; the item
                    // name is preferred over the type title.
                    string label = !string.IsNullOrWhiteSpace(record.ItemName) ? record.ItemName : QuantityTag.TitleOf(record.Type);
                    group = (label, record.Unit, 0d, 0, record.Basis);
                }
                // The tuple is a copy, so it has to be stored back into the dictionary after each
                // change.
                group.Total += record.Value;
                group.Count++;
                groups[key] = group;
            }
        }

        foreach (string key in order)
        {
            var group = groups[key];
            string text = group.Total.ToString("0.###", CultureInfo.InvariantCulture);
            // The count suffix appears only when more than one record was summed.
            if (group.Count > 1) text += $"（{group.Count} 项合计）";
            // An empty Key keeps these rows out of every write path.
            yield return new PropRow { Key = "", Label = group.Label, Value = text, Unit = group.Unit, Kind = PropKind.Quantity, Hint = group.Basis };
        }
    }
}
