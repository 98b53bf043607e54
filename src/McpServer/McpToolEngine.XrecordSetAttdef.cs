/*
 * Three tool entry points validate a JSON request and then, inside RunInDoc, open the active
 * drawing's database in a transaction to change it. They write a typed record under a key in an
 * entity's extension dictionary, remove such a record, or append an attribute definition to a
 * named block definition. All input parsing and checking happens before RunInDoc, so a malformed
 * request returns without touching the database. Every result is an anonymous object with ok,
 * kind, message and often hint; failures are returned rather than thrown. The write tool commits,
 * then opens a second transaction to read back how many values were actually stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using System.Xml.Linq;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.AutoCAD.Runtime;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        // ============================================================
        // entity_xrecord_set / entity_xrecord_delete.
        // 在实体的扩展字典里写入 / 删除 Xrecord。
        // ============================================================

        public object EntityXrecordSet(JsonElement args)
        {
            // The key is trimmed, so " X " and "X" address the same dictionary entry. The handle
            // is passed as given and only resolved later by SopTryId inside the document call.
            string handle = GetS(args, "handle", ""), key = (GetS(args, "key", "") ?? "").Trim();
            if (key.Length == 0) return new { ok = false, kind = "invalid_input", message = "缺少 key", hint = "key 是扩展字典里的条目名，例如 \"CADQTO\" / \"算量信息\"" };
            // Only the listed characters are rejected. Inner spaces and non-ASCII text such as
            // Chinese keys pass this check.
            if (key.IndexOfAny(new char[] { '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' }) >= 0)
                return new { ok = false, kind = "invalid_input", message = "key 含非法字符：" + key, hint = "扩展字典键不能包含 < > / \\ \" : ; ? * | , = `" };

            // The request must be an object with a "values" array. An empty array is accepted and
            // produces an Xrecord with no data.
            JsonElement valsEl; if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty("values", out valsEl) || valsEl.ValueKind != JsonValueKind.Array)
                return new { ok = false, kind = "invalid_input", message = "values 必须是数组", hint = "[{\"type\":\"string\",\"value\":\"KZ1\"},{\"type\":\"real\",\"value\":3.5}]" };
            // tv holds the typed values in write order. codes mirrors the group code of each typed
            // value, so a point contributes three codes. It is echoed back in the result and in
            // write errors.
            var tv = new List<TypedValue>(); var codes = new List<int>();

            // 点拆成 10/20/30 三条，以与 Xrecord 自身序列化一致
            int idx = 0;
            foreach (var item in valsEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) return new { ok = false, kind = "invalid_input", message = "values[" + idx + "] 不是对象" };
                // An item without a type is treated as a string.
                string t = (SopRawStr(item, "type") ?? "string").Trim().ToLowerInvariant();
                // When "value" is absent, v stays default with kind Undefined, and each case below
                // decides what that means.
                JsonElement v; item.TryGetProperty("value", out v);
                // before marks where this item's typed values start, so the loop at the end of the
                // iteration copies codes for every value this item added, whether that is one or
                // three.
                int before = tv.Count;
                switch (t)
                {
                    case "string": case "text":
                        // Non-string JSON is stored as its raw text, so 12 becomes "12" and
                        // {"a":1} is stored as that JSON text. A missing value becomes an empty
                        // string.
                        tv.Add(new TypedValue(1, v.ValueKind == JsonValueKind.String ? v.GetString() : (v.ValueKind == JsonValueKind.Undefined ? "" : v.GetRawText())));
                        break;
                    case "int": case "int32": case "integer":
                        // Any bad item aborts the whole request with its index, before anything is
                        // written.
                        int iv; if (!SopJsonInt(v, out iv)) return new { ok = false, kind = "invalid_input", message = "values[" + idx + "] 需要整数" };
                        tv.Add(new TypedValue(90, iv));
                        break;
                    case "double": case "real": case "float":
                        double dv; if (!SopJsonDouble(v, out dv)) return new { ok = false, kind = "invalid_input", message = "values[" + idx + "] 需要实数" };
                        tv.Add(new TypedValue(40, dv));
                        break;
                    case "point":
                        Point3d p; if (!SopPointAt(v, out p)) return new { ok = false, kind = "invalid_input", message = "values[" + idx + "] 需要点 [x,y,z]" };
                        // The point [1,2,3] becomes (10,1), (20,2), (30,3). Each point therefore
                        // makes typedValues exceed requestedValues by two.
                        tv.Add(new TypedValue(10, p.X)); tv.Add(new TypedValue(20, p.Y)); tv.Add(new TypedValue(30, p.Z));
                        break;
                    case "handle":
                        // SerializedHandleOf returns no value on failure and reports the reason
                        // through herr, which is passed on to the caller.
                        string herr; var hdl = SerializedHandleOf(v, out herr);
                        if (!hdl.HasValue) return new { ok = false, kind = "invalid_input", message = "values[" + idx + "] 句柄不合法：" + herr };
                        tv.Add(new TypedValue(320, hdl.Value));
                        break;
                    case "bool": case "boolean":
                        // Only JSON true, a nonzero number, or the string "true" in any case gives
                        // true. "1", "yes", null and a missing value all give false.
                        bool bv = (v.ValueKind == JsonValueKind.True) || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0) || (v.ValueKind == JsonValueKind.String && (v.GetString() ?? "").Trim().ToLowerInvariant() == "true");
                        tv.Add(new TypedValue(290, bv));
                        break;
                    default:
                        return new { ok = false, kind = "invalid_input", message = "values[" + idx + "].type 不支持：" + t, hint = "支持 string / int / real / point / handle / bool。二进制块（310）故意不提供：需要时请先 base64 存成 string" };
                }
                for (int k2 = before; k2 < tv.Count; k2++) codes.Add(tv[k2].TypeCode);
                idx++;
            }
            // valueCount counts JSON items, not typed values.
            int valueCount = idx;

            return RunInDoc<object>(delegate
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return SopNoDoc();
                Database db = doc.Database;
                ObjectId entId; string oerr, oerrMsg;
                // When the handle cannot be resolved, SopTryId's own error kind and message are
                // returned unchanged.
                if (!SopTryId(db, handle, out entId, out oerr, out oerrMsg)) return new { ok = false, kind = oerr, message = oerrMsg };
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Entity ent;
                    // A handle of a non-entity object makes the cast throw, and that is caught
                    // here too.
                    try { ent = (Entity)tr.GetObject(entId, OpenMode.ForWrite); }
                    catch (System.Exception ex) { return new { ok = false, kind = "engine", handle = handle, message = "打开实体失败：" + ex.Message }; }
                    try
                    {
                        // The entity is opened for write because creating its extension dictionary
                        // modifies it.
                        if (ent.ExtensionDictionary.IsNull) ent.CreateExtensionDictionary();
                    }
                    catch (System.Exception ex) { return new { ok = false, kind = "engine", handle = handle, message = "创建扩展字典失败：" + ex.Message }; }
                    var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);
                    // existed picks replace or create, and is reported back as replaced.
                    bool existed = dict.Contains(key);
                    try
                    {
                        if (existed)
                        {
                            // The existing entry is opened for write so its Data can be replaced
                            // in place.
                            DBObject existing = tr.GetObject(dict.GetAt(key), OpenMode.ForWrite);
                            var old = existing as Xrecord;
                            // A non-Xrecord under the key, for example a sub-dictionary, is
                            // refused rather than overwritten.
                            if (old == null)
                                return new { ok = false, kind = "unsupported", handle = handle, key = key,
                                    type = existing == null ? "null" : existing.GetType().Name,
                                    message = "键 " + key + " 已存在且不是 Xrecord（是 " + (existing == null ? "null" : existing.GetType().Name) + "），拒绝覆盖",
                                    hint = "覆盖子字典会丢掉它下面的整棵结构；换一个 key，或先 xrecord_delete 再用同名写入" };
                            // Data is replaced wholesale, not merged, so values from the old
                            // record are gone after the commit.
                            if (tv.Count == 0) old.Data = new ResultBuffer(); else old.Data = new ResultBuffer(tv.ToArray());
                        }
                        else
                        {
                            var nx = new Xrecord(); if (tv.Count > 0) nx.Data = new ResultBuffer(tv.ToArray());
                            // The record is first placed in the dictionary, then registered with
                            // the transaction so the commit saves it.
                            dict.SetAt(key, nx); tr.AddNewlyCreatedDBObject(nx, true);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // This returns without Commit, so disposing the transaction discards
                        // everything, including an extension dictionary created above.
                        return new { ok = false, kind = "invalid_input", handle = handle, key = key, codes = codes.ToArray(),
                            message = "写入 Xrecord 失败：" + ex.Message,
                            hint = "Xrecord 只接受 1-369 的部分组码，且不能带 1001（那是 XData 的）" };
                    }
                    tr.Commit();
                    // 回读恰好一次：读的是 DB 已落库的真相
                    int persisted = -1;
                    // A separate transaction reads what the commit stored. persisted stays -1 if
                    // the entity has no dictionary or the key is missing.
                    using (var tr2 = db.TransactionManager.StartTransaction())
                    {
                        var e2 = tr2.GetObject(entId, OpenMode.ForRead) as Entity;
                        if (e2 != null && !e2.ExtensionDictionary.IsNull)
                        {
                            var d2 = (DBDictionary)tr2.GetObject(e2.ExtensionDictionary, OpenMode.ForRead);
                            // The count comes from SopDecodeResultBuffer and is compared with
                            // tv.Count. A hint appears only when the two differ.
                            if (d2.Contains(key)) persisted = SopDecodeResultBuffer(((Xrecord)tr2.GetObject(d2.GetAt(key), OpenMode.ForRead)).Data).Count;
                        }
                        tr2.Commit();
                    }
                    return new { ok = true, handle = handle, key = key, replaced = existed,
                        requestedValues = valueCount, typedValues = tv.Count, codes = codes.ToArray(), readBackCount = persisted,
                        hint = persisted == tv.Count ? null : "回读条数与写入条数不一致：point 会展开成 10/20/30 三条，请对照 codes 看" };
                }
            });
        }

        public object EntityXrecordDelete(JsonElement args)
        {
            // The key is trimmed as in the set tool, but its characters are not checked, because
            // an unknown key simply reports not_found.
            string handle = GetS(args, "handle", ""), key = (GetS(args, "key", "") ?? "").Trim();
            if (key.Length == 0) return new { ok = false, kind = "invalid_input", message = "缺少 key" };
            return RunInDoc<object>(delegate
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return SopNoDoc();
                Database db = doc.Database;
                ObjectId entId; string oerr, oerrMsg;
                if (!SopTryId(db, handle, out entId, out oerr, out oerrMsg)) return new { ok = false, kind = oerr, message = oerrMsg };
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    Entity ent;
                    try { ent = (Entity)tr.GetObject(entId, OpenMode.ForWrite); }
                    catch (System.Exception ex) { return new { ok = false, kind = "engine", handle = handle, message = "打开实体失败：" + ex.Message }; }
                    if (ent.ExtensionDictionary.IsNull)
                    {
                        // The transaction was opened only to read here, so committing changes
                        // nothing before the not_found answer.
                        tr.Commit();
                        return new { ok = false, kind = "not_found", message = "该实体没有扩展字典，自然也删不到键：" + key };
                    }
                    var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);
                    if (!dict.Contains(key))
                    {
                        var keys = new List<string>();
                        // The existing keys are returned so the caller can see which names are
                        // actually present.
                        foreach (DBDictionaryEntry en in dict) keys.Add(en.Key);
                        tr.Commit();
                        return new { ok = false, kind = "not_found", message = "扩展字典里没有键：" + key, keys = keys.ToArray() };
                    }
                    bool erasedChild = false;
                    try
                    {
                        var childId = dict.GetAt(key);
                        // A null or erased id under the key skips the erase and only removes the
                        // entry, giving erased=false with removed=true.
                        if (!childId.IsNull && !childId.IsErased)
                        {
                            var child = tr.GetObject(childId, OpenMode.ForWrite);
                            var xr = child as Xrecord;
                            // A non-Xrecord child is refused, so a sub-dictionary and its contents
                            // stay intact.
                            if (xr == null)
                                return new { ok = false, kind = "unsupported", handle = handle, key = key,
                                    type = child == null ? "null" : child.GetType().Name,
                                    message = "键 " + key + " 对应的不是 Xrecord（是 " + (child == null ? "null" : child.GetType().Name) + "），拒绝删除",
                                    hint = "删子字典会连带删除其下所有条目；确认要删请改用 CAD 命令行或专门的字典工具" };
                            xr.Erase(); erasedChild = true; // 对象先 erase，字典里再移掉键
                        }
                        dict.Remove(key);
                    }
                    catch (System.Exception ex)
                    {
                        // There is no commit on this path, so an erase already done above is
                        // rolled back with the transaction.
                        return new { ok = false, kind = "engine", handle = handle, key = key,
                            message = "删除 Xrecord 失败：" + ex.Message,
                            hint = "字典可能被其它对象硬引用（如另一个 Xrecord 里的 330 组码），先解除引用" };
                    }
                    tr.Commit();
                    return new { ok = true, handle = handle, key = key, erased = erasedChild, removed = true };
                }
            });
        }

        // ============================================================
        // block_attdef_create
        // 属性定义是块定义里的实体；本工具补上"往现成块里加一个属性位"的能力。
        // ============================================================
        public object BlockAttdefCreate(JsonElement args)
        {
            // block, tag and layer are trimmed, but prompt and defaultValue are kept exactly as
            // sent.
            string block = (GetS(args, "block", "") ?? "").Trim();
            string tag = (GetS(args, "tag", "") ?? "").Trim();
            string prompt = GetS(args, "prompt", "");
            string defVal = GetS(args, "defaultValue", "");
            string layer = (GetS(args, "layer", "") ?? "").Trim();

            if (block.Length == 0) return new { ok = false, kind = "invalid_input", message = "缺少 block（块定义名）", hint = "先 block_list 看有哪些块" };
            if (tag.Length == 0) return new { ok = false, kind = "invalid_input", message = "缺少 tag（属性标记）" };
            // The length is measured after trimming.
            if (tag.Length > 255) return new { ok = false, kind = "invalid_input", message = "tag 长度 " + tag.Length + " 超过 255", hint = "AutoCAD 的 Tag 上限是 255 字符，但实际可用长度更短；建议 ≤ 32 且用英文/数字/下划线" };
            // Any whitespace anywhere in the tag is rejected, not only leading or trailing
            // whitespace.
            if (tag.Any(char.IsWhiteSpace)) return new { ok = false, kind = "invalid_input", message = "tag 不能含空白字符：" + tag, hint = "Tag 是属性标识（程序按它取值），空格会让属性匹配失效；用下划线代替" };

            double x, y;
            // Both coordinates must be present. The z value is always 0 at the assignment below.
            if (!SopNum(args, "x", out x) || !SopNum(args, "y", out y))
                return new { ok = false, kind = "invalid_input", message = "缺少 x / y（块坐标系里的插入点）", hint = "属性定义必须给定位，否则插入块后所有属性会叠在块原点" };

            bool invisible = SopFlag(args, "invisible", false);
            bool constant = SopFlag(args, "constant", false);
            bool verify = SopFlag(args, "verify", false);
            bool preset = SopFlag(args, "preset", false);
            // SopNum's success flag is ignored here. Whatever height ends up holding is checked
            // later, where any value not above zero, NaN included, falls back.
            double height; SopNum(args, "height", out height);

            return RunInDoc<object>(delegate
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return SopNoDoc();
                Database db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Lookup is by block definition name in the block table.
                    if (!bt.Has(block))
                    {
                        var allBlocks = new List<string>();
                        foreach (ObjectId bid in bt)
                        {
                            var br = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                            // The suggestion list skips layouts and anonymous blocks and is capped
                            // at 100 names.
                            if (!br.IsLayout && !br.IsAnonymous) allBlocks.Add(br.Name);
                        }
                        return new { ok = false, kind = "not_found", message = "没有这个块定义：" + block, blocks = allBlocks.Take(100).ToArray(), hint = "block 要传**块定义名**，不是块参照句柄" };
                    }
                    // The record is opened for write only after the name is known to exist,
                    // because it will receive a new entity.
                    var btr = (BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForWrite);
                    // Layout records such as model space are rejected even though they are found
                    // by name in the block table.
                    if (btr.IsLayout)
                        return new { ok = false, kind = "invalid_input", message = "目标是布局空间（" + btr.Name + "），不能在布局/模型空间里加属性定义", hint = "属性定义只能存在于块定义里；要在当前空间放可见实体请用 entity_create" };
                    if (btr.IsAnonymous)
                        return new { ok = false, kind = "unsupported", message = "目标是匿名块（动态块/填充的隐藏块记录），不能改", hint = "动态块的属性由块参数控制；要加属性请先在块编辑器里编辑原块" };
                    if (btr.IsFromExternalReference || btr.IsFromOverlayReference)
                        return new { ok = false, kind = "unsupported", message = "目标是外部参照块，不能修改", hint = "先 XREF 绑定（xref_bind）成本地块，再加属性定义" };

                    // 同块同 Tag 不能重复
                    foreach (ObjectId aid in btr)
                    {
                        var ad = tr.GetObject(aid, OpenMode.ForRead, false) as AttributeDefinition;
                        // Erased entries are not opened, and the tag comparison ignores case, so
                        // "NAME" conflicts with an existing "name".
                        if (ad != null && string.Equals(ad.Tag ?? "", tag, StringComparison.OrdinalIgnoreCase))
                            return new { ok = false, kind = "invalid_input", message = "块 " + block + " 里已有同 Tag 的属性定义：" + ad.Tag, hint = "换一个 tag；或先用 attribute_sync 同步到已有引用，再改它的默认值" };
                    }
                    // The layer table is consulted only when a layer was given.
                    if (layer.Length > 0 && !((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(layer))
                        return new { ok = false, kind = "not_found", message = "没有这个图层：" + layer, hint = "先 layer_create，或留空继承块定义当前层" };

                    // 字高：没给就取当前图 TEXTSIZE，仍无效则用 2.5
                    double h = height;
                    if (!(h > 0)) try { h = db.Textsize; } catch { h = 0; }
                    if (!(h > 0)) h = 2.5;

                    var ad2 = new AttributeDefinition();
                    // Position 不做插入变换：属性落在块局部坐标
                    ad2.Position = new Point3d(x, y, 0);
                    ad2.Tag = tag;
                    // An empty prompt falls back to the tag text.
                    ad2.Prompt = string.IsNullOrEmpty(prompt) ? tag : prompt;
                    ad2.TextString = defVal ?? "";
                    ((DBText)ad2).Height = h;
                    ad2.Invisible = invisible;
                    ad2.Constant = constant;
                    ad2.Verifiable = verify;
                    ad2.Preset = preset;
                    // 仅当明确给了 layer 时按它放
                    if (layer.Length > 0) ad2.Layer = layer;

                    ObjectId newId;
                    // Appending and registering share one try. On failure there is no commit, so
                    // the block definition is left unchanged.
                    try { newId = btr.AppendEntity(ad2); tr.AddNewlyCreatedDBObject(ad2, true); }
                    catch (System.Exception ex)
                    {
                        return new { ok = false, kind = "engine", block = block, tag = tag,
                            message = "添加属性定义失败：" + ex.Message,
                            hint = "常见原因：字高 ≤ 0、Tag 含非法字符、块定义被锁定" };
                    }

                    // The count is taken inside the same transaction, so it includes the
                    // definition just appended.
                    int totalDefs = 0;
                    foreach (ObjectId aid in btr)
                        if (tr.GetObject(aid, OpenMode.ForRead, false) is AttributeDefinition) totalDefs++;

                    tr.Commit();
                    // The handle is read from newId, and position reports only x and y because z
                    // was fixed at 0.
                    return new
                    {
                        ok = true, block = block, tag = tag,
                        handle = newId.IsNull ? null : newId.Handle.ToString(),
                        prompt = string.IsNullOrEmpty(prompt) ? tag : prompt, defaultValue = defVal ?? "",
                        position = new double[] { x, y }, height = h,
                        constant = constant, invisible = invisible, verify = verify, preset = preset,
                        attdefCount = totalDefs,
                        hint = "属性定义已加进块定义，但**已有的块参照不会自动获得它** —— 跑一次 AttributeSync 补到全部引用上"
                    };
                }
            });
        }
    }
}
