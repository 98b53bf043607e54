/*
 * Carries out tool requests, each a JSON object, against the active drawing and replies with
 * dictionaries or anonymous objects that carry an ok flag, and on failure a kind and a message.
 * The alignment export first resolves a stored alignment through ResolveAlignment, then builds its
 * tables and writes one CSV file for each table into a per-user folder. The drawing edits (layers,
 * layouts, groups, system variables, audit and XDATA) read their inputs from the JSON first. They
 * then pass a closure to RunInDoc and return whatever it returns. Edits that open a transaction
 * commit it only on their success path, so an early failure return discards that transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Acad = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {

        // 线路表：导出为 CSV
        private object AlignmentTablesExport(JsonElement args)
        {
            // ResolveAlignment fills these out variables; a null return means error holds the
            // reason.
            Features.Linear.AlignmentRecord record; Features.Linear.HorizontalAlignment horizontal;
            Features.Linear.VerticalAlignment vertical; string error;
            if (ResolveAlignment(args, out record, out horizontal, out vertical, out error) is null)
                return AlignmentError(error);
            // interval falls back to the record's MaxSegment when the request leaves it out.
            double interval = GetD(args, "interval", record.MaxSegment);
            // Any nonzero include_content, given as a number or an integer string, also puts the
            // CSV text into each item; 0 or a missing key keeps the reply to paths and sizes.
            bool includeContent = AlignmentInt(args, "include_content", 0) != 0;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto", "线路表");
            // CreateDirectory does nothing when the folder already exists, so repeated exports
            // reuse the same folder under local application data.
            Directory.CreateDirectory(dir);
            // The local timestamp has one-second resolution and invariant digits; it joins the
            // safe name and the table tag in each file name.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string safeName = MakeSafeFileName(record.Name);
            var items = new List<Dictionary<string, object>>();
            // crown_slope_pct is a percentage and is divided by 100, so the default 2 becomes
            // 0.02; half_width defaults to 5.
            var sections = record.BuildCrossSections(horizontal, GetD(args, "crown_slope_pct", 2d) / 100.0, GetD(args, "half_width", 5d));
            // BuildAll yields pairs of a table tag and its CSV text, and each pair becomes one
            // file.
            foreach (var t in Features.Linear.AlignmentTables.BuildAll(horizontal, vertical, interval, record.CreateConverter(), sections))
            {
                string tag = t.Item1, csv = t.Item2;
                string path = Path.Combine(dir, $"{safeName}_{tag}_{stamp}.csv");
                // UTF8Encoding(true) writes a byte-order mark, so tools that look for one read
                // non-ASCII text as UTF-8.
                File.WriteAllText(path, csv, new UTF8Encoding(true));
                // lines counts '\n' characters: "a,b\n1,2\n" splits into three pieces and reports
                // 2. bytes is read back from disk, so it includes the three mark bytes.
                var item = new Dictionary<string, object>
                {
                    ["table"] = tag,
                    ["path"] = path,
                    ["bytes"] = new FileInfo(path).Length,
                    ["lines"] = csv.Split('\n').Length - 1,
                };
                if (includeContent) item["content"] = csv;
                items.Add(item);
            }
            // count equals the number of tables written, and id is taken from the resolved record.
            return new Dictionary<string, object>
            {
                ["ok"] = true,
                ["id"] = record.Id,
                ["directory"] = dir,
                ["count"] = items.Count,
                ["items"] = items,
            };
        }

        /// <summary>
        /// Reads an integer option leniently. A JSON number is rounded away from zero, so 1.5 gives
        /// 2 and -1.5 gives -2. A string must be a plain invariant integer, so "3" gives 3 while
        /// "3.0" gives the fallback. Booleans, null, a missing key or a non-object args also give
        /// the fallback.
        /// </summary>
        private static int AlignmentInt(JsonElement args, string key, int fallback)
        {
            JsonElement value;
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out value)) return fallback;
            if (value.ValueKind == JsonValueKind.Number) return (int)Math.Round(value.GetDouble(), MidpointRounding.AwayFromZero);
            int parsed;
            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
            return fallback;
        }

        private static Autodesk.AutoCAD.DatabaseServices.Database AlignmentDatabase()
        {
            // Returns null when no document is active, and ResolveAlignment turns that into a
            // no-document error.
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
        }

        /// <summary>
        /// Returns a non-null marker object on success, or null on failure with error set. The
        /// record is read from AlignmentStore by the id string, and both alignments are then built
        /// from it. Only a failed read or a failed horizontal build fails the call; the vertical
        /// result is handed back as built.
        /// </summary>
        private static object ResolveAlignment(
            JsonElement args,
            out Features.Linear.AlignmentRecord record,
            out Features.Linear.HorizontalAlignment horizontal,
            out Features.Linear.VerticalAlignment vertical,
            out string error)
        {
            // Every output is cleared first, so each early return leaves defined values.
            record = null; horizontal = null; vertical = null; error = null;
            var db = AlignmentDatabase();
            if (db == null) { error = "没有打开的文档"; return null; }
            string id = GetS(args, "id", "");
            if (string.IsNullOrEmpty(id)) { error = "缺少 id"; return null; }
            // TryRead sets error itself when it fails, and that error is passed through unchanged.
            if (!Features.Linear.AlignmentStore.TryRead(db, id, out record, out error)) return null;
            horizontal = record.BuildHorizontal(out error);
            // The build's message gets a fixed lead-in before it reaches the caller.
            if (horizontal == null) { error = "平曲线参数不成立：" + error; return null; }
            string vertError;
            vertical = record.BuildVertical(out vertError);
            return new object();
        }

        /// <summary>
        /// The reply's message is never null, because a null error becomes an empty string.
        /// </summary>
        private static Dictionary<string, object> AlignmentError(string message)
        {
            return new Dictionary<string, object>
            {
                ["ok"] = false,
                ["kind"] = "alignment_error",
                ["message"] = message ?? "",
            };
        }

        /// <summary>
        /// Trims the name, replaces the nine characters Windows forbids in file names with '_', and
        /// keeps at most 40 characters. For example, " K1:A/B " becomes "K1_A_B". A null or blank
        /// name gives a fixed default.
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "线路";
            var sb = new System.Text.StringBuilder(name.Trim());
            foreach (char c in new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' })
                sb.Replace(c, '_');
            string s = sb.ToString();
            if (s.Length > 40) s = s.Substring(0, 40);
            return s;
        }

        // 图层：删除/重命名/列出图层状态
        public object LayerEdit(JsonElement args)
        {
            // action is trimmed and lower-cased, so " Delete " selects the delete branch; name and
            // value are used exactly as given.
            string action = (GetS(args, "action", "") ?? "").Trim().ToLowerInvariant();
            string name = GetS(args, "name", "");
            string value = GetS(args, "value", "");
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                // Any return that skips Commit lets the using block dispose the transaction, which
                // aborts it; none of those paths has changed anything.
                using (var t = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForRead);
                    switch (action)
                    {
                        case "delete":
                            // The erase is guarded three times: the layer must exist, must not be
                            // layer 0, and must not be the current layer, whose name is read
                            // through Clayer.
                            if (!lt.Has(name)) return new { ok = false, kind = "not_found", message = "没有这个图层：" + name };
                            if (string.Equals(name, "0", StringComparison.OrdinalIgnoreCase))
                                return new { ok = false, kind = "invalid_input", message = "图层 0 不能删除" };
                            if (string.Equals(name, db.Clayer == ObjectId.Null ? "" : ((LayerTableRecord)t.GetObject(db.Clayer, OpenMode.ForRead)).Name, StringComparison.OrdinalIgnoreCase))
                                return new { ok = false, kind = "invalid_input", message = "当前图层不能删除，先 CLAYER 换一个" };
                            // lt[name] gives the record id, and the erase becomes permanent only
                            // through the Commit that follows.
                            var rec = (LayerTableRecord)t.GetObject(lt[name], OpenMode.ForWrite);
                            rec.Erase();
                            t.Commit();
                            return new { ok = true, action, name };
                        case "rename":
                            if (!lt.Has(name)) return new { ok = false, kind = "not_found", message = "没有这个图层：" + name };
                            // The new name is checked only for being non-blank; if the Name setter
                            // rejects it, the exception leaves the closure.
                            if (string.IsNullOrWhiteSpace(value)) return new { ok = false, kind = "invalid_input", message = "rename 需要 value=新名字" };
                            var rr = (LayerTableRecord)t.GetObject(lt[name], OpenMode.ForWrite);
                            rr.Name = value;
                            t.Commit();
                            return new { ok = true, action, from = name, to = value };
                        case "state_list":
                            // Listing only reads the state names, using the flags as passed, and
                            // turns each one into a string.
                            var lsm = db.LayerStateManager;
                            var names = new List<string>();
                            foreach (var n in lsm.GetLayerStateNames(true, false))
                                names.Add(n.ToString());
                            return new { ok = true, action, count = names.Count, items = names };
                    }
                    // Any other action ends here, including an empty one.
                    return new { ok = false, kind = "invalid_input", message = "未知 action：" + action, hint = "delete / rename / state_list（图层状态的写操作在本版本未验证通过，暂不提供）" };
                }
            }));
        }

        // 系统变量：读取与白名单设置

        public object SysvarGet(JsonElement args)
        {
            string name = (GetS(args, "name", "") ?? "").Trim();
            // A name that is missing or blank after trimming switches to listing mode, and the
            // reply carries the writable whitelist in alphabetical order.
            if (string.IsNullOrEmpty(name))
                return new { ok = true, hint = "传 name 取单个；传 names 取一组", writable = WritableSysvars.OrderBy(x => x).ToArray() };
            try
            {
                // An unknown name makes GetSystemVariable throw, and the catch turns that into
                // invalid_input. value is the ToString text and type is the runtime type name,
                // such as Int16 or String.
                var v = Acad.GetSystemVariable(name);
                return new { ok = true, name, value = v != null ? v.ToString() : null, type = v != null ? v.GetType().Name : null };
            }
            catch (Exception ex)
            {
                return new { ok = false, kind = "invalid_input", name, message = ex.Message };
            }
        }

        /// <summary>
        /// Checks run before RunInDoc: the name must be present and in WritableSysvars, and the
        /// value must not be blank, so a rejected request never reaches the document.
        /// </summary>
        public object SysvarSet(JsonElement args)
        {
            string name = (GetS(args, "name", "") ?? "").Trim();
            if (string.IsNullOrEmpty(name)) return new { ok = false, kind = "invalid_input", message = "缺少 name" };
            if (!WritableSysvars.Contains(name))
                return new { ok = false, kind = "invalid_input", message = name + " 不在可写白名单里", hint = "白名单含：INSUNITS/OSMODE/LTSCALE/DIMSCALE/…；要加请改代码并写测试" };
            string raw = GetS(args, "value", "");
            if (string.IsNullOrWhiteSpace(raw)) return new { ok = false, kind = "invalid_input", message = "缺少 value" };
            return RunInDoc(new Func<object>(() =>
            {
                try
                {
                    double d;
                    int i;
                    var cur = Acad.GetSystemVariable(name);
                    // Integer text for an integer variable is sent in that variable's own type.
                    // Other text that parses as an invariant number is sent as a double, so "1e3"
                    // goes as 1000.0. Anything else, such as "abc", is sent as the string.
                    if ((cur is short || cur is int) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                        Acad.SetSystemVariable(name, Convert.ChangeType(i, cur.GetType(), CultureInfo.InvariantCulture));
                    else if (double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                        Acad.SetSystemVariable(name, d);
                    else
                        Acad.SetSystemVariable(name, raw);
                    // The variable is read back after it is set, so the reply shows the stored
                    // value rather than the requested one.
                    var v = Acad.GetSystemVariable(name);
                    return (object)new { ok = true, name, value = v != null ? v.ToString() : null };
                }
                catch (Exception ex)
                {
                    // Exceptions from either setting the variable or reading it back are reported
                    // here as invalid_input.
                    return new { ok = false, kind = "invalid_input", name, message = ex.Message };
                }
            }));
        }

        // 文档：只做 AUDIT
        public object DrawingAudit(JsonElement args)
        {
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Acad.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                // fix 默认 true；显式传 fix=false 才只报告。
                bool fix = true;
                System.Text.Json.JsonElement fixEl;
                // Only the JSON literal false turns off fixing; the string "false", 0 or null all
                // leave fix true.
                if (args.TryGetProperty("fix", out fixEl) && fixEl.ValueKind == System.Text.Json.JsonValueKind.False) fix = false;
                // Any exception thrown by Audit becomes an engine failure.
                try { doc.Database.Audit(fix, false); }
                catch (Exception ex) { return new { ok = false, kind = "engine", message = "AUDIT 失败：" + ex.Message }; }
                // fixedErrors repeats the fix flag; it is not a count of repaired errors.
                return new { ok = true, ran = true, fixedErrors = fix, hint = "再审一次：第二次应不再改变实体数" };
            }));
        }
        /// <summary>
        /// Works through LayoutManager.Current with no transaction, and any exception from an
        /// action is caught below and reported with the action name.
        /// </summary>
        public object LayoutEdit(JsonElement args)
        {
            string action = (GetS(args, "action", "") ?? "").Trim().ToLowerInvariant();
            string name = GetS(args, "name", "");
            string value = GetS(args, "value", "");
            return RunInDoc(new Func<object>(() =>
            {
                var lm = Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current;
                try
                {
                    switch (action)
                    {
                        case "create":
                            if (string.IsNullOrWhiteSpace(name)) return new { ok = false, kind = "invalid_input", message = "create 需要 name" };
                            // create checks the name and whether it already exists, so a duplicate
                            // returns invalid_input instead of an engine error.
                            if (lm.LayoutExists(name)) return new { ok = false, kind = "invalid_input", message = "布局已存在：" + name };
                            lm.CreateLayout(name);
                            return new { ok = true, action, name };
                        case "rename":
                            // rename passes name and value straight to the manager, so a blank or
                            // unknown name ends in the catch as an engine error.
                            lm.RenameLayout(name, value);
                            return new { ok = true, action, from = name, to = value };
                        case "delete":
                            // Model is refused, ignoring case, before DeleteLayout is called.
                            if (string.Equals(name, "Model", StringComparison.OrdinalIgnoreCase))
                                return new { ok = false, kind = "invalid_input", message = "Model 不能删除" };
                            lm.DeleteLayout(name);
                            return new { ok = true, action, name };
                        case "set_current":
                            // The current layout is read back after it is assigned, so the reply
                            // shows what the manager settled on.
                            lm.CurrentLayout = name;
                            return new { ok = true, action, current = lm.CurrentLayout };
                    }
                    return new { ok = false, kind = "invalid_input", message = "未知 action：" + action, hint = "create / rename / delete / set_current" };
                }
                catch (Exception ex)
                {
                    return new { ok = false, kind = "engine", message = action + " 失败：" + ex.Message };
                }
            }));
        }
        /// <summary>
        /// Only string entries of handles are collected; numbers and other kinds in the array are
        /// skipped before the empty check.
        /// </summary>
        public object GroupCreate(JsonElement args)
        {
            string name = GetS(args, "name", "");
            var handles = new List<string>();
            JsonElement arr;
            if (args.TryGetProperty("handles", out arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var el in arr.EnumerateArray())
                    if (el.ValueKind == JsonValueKind.String) handles.Add(el.GetString());
            if (string.IsNullOrWhiteSpace(name) || handles.Count == 0)
                return new { ok = false, kind = "invalid_input", message = "需要 name 与 handles（至少一个）" };
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                using (var t = db.TransactionManager.StartTransaction())
                {
                    // The group dictionary is opened for write because the new group goes into it;
                    // a name that is already present returns before any change.
                    var dict = (DBDictionary)t.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    if (dict.Contains(name)) return new { ok = false, kind = "invalid_input", message = "编组已存在：" + name };
                    var ids = new ObjectIdCollection();
                    var missing = new List<string>();
                    // Each handle is parsed as hexadecimal and resolved. Unparsable text such as
                    // "zz", a null id or an erased object goes to missing. For example,
                    // ["2F","zz"] with a live 2F gives one id and missing ["zz"].
                    foreach (var h in handles)
                    {
                        long v;
                        if (!long.TryParse(h, NumberStyles.HexNumber, null, out v)) { missing.Add(h); continue; }
                        db.TryGetObjectId(new Handle(v), out ObjectId id);
                        if (id.IsNull || id.IsErased) { missing.Add(h); continue; }
                        ids.Add(id);
                    }
                    // The group is created when at least one id survives, and a partial success
                    // still commits and reports the rest in missing.
                    if (ids.Count == 0) return new { ok = false, kind = "not_found", message = "没有一个句柄可用", missing };
                    // SetAt and AddNewlyCreatedDBObject put the group into the database before
                    // members are appended, because Append works on a database-resident group;
                    // true makes the group selectable.
                    var g = new Group(name, true);
                    dict.SetAt(name, g);
                    t.AddNewlyCreatedDBObject(g, true);
                    foreach (ObjectId id in ids) g.Append(id);
                    t.Commit();
                    return new { ok = true, name, count = ids.Count, missing };
                }
            }));
        }
        /// <summary>
        /// Each group's count is its full member count, while handles holds at most the first 50 as
        /// hex strings.
        /// </summary>
        public object GroupList(JsonElement args)
        {
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                var list = new List<object>();
                using (var t = db.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)t.GetObject(db.GroupDictionaryId, OpenMode.ForRead);
                    foreach (DBDictionaryEntry kv in dict)
                    {
                        var g = (Autodesk.AutoCAD.DatabaseServices.Group)t.GetObject(kv.Value, OpenMode.ForRead);
                        var ids = g.GetAllEntityIds();
                        list.Add(new { name = kv.Key, count = ids.Length, handles = ids.Cast<ObjectId>().Select(x => x.Handle.ToString()).Take(50).ToArray() });
                    }
                    t.Commit();
                    return new { ok = true, count = list.Count, items = list };
                }
            }));
        }
        /// <summary>
        /// Erasing the group object removes only the group; its member entities stay in the
        /// drawing.
        /// </summary>
        public object GroupDissolve(JsonElement args)
        {
            string name = GetS(args, "name", "");
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                using (var t = db.TransactionManager.StartTransaction())
                {
                    var dict = (DBDictionary)t.GetObject(db.GroupDictionaryId, OpenMode.ForWrite);
                    if (!dict.Contains(name)) return new { ok = false, kind = "not_found", message = "没有这个编组：" + name };
                    var g = (Autodesk.AutoCAD.DatabaseServices.Group)t.GetObject(dict[name], OpenMode.ForWrite);
                    g.Erase();
                    t.Commit();
                    return new { ok = true, name, dissolved = true };
                }
            }));
        }

        // 实体 XDATA：按句柄读写
        public object EntityXdataGet(JsonElement args)
        {
            // Only XDATA registered under XlAppName is read; data under other application names is
            // not returned.
            string handle = GetS(args, "handle", "");
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                long v;
                // handle must be hexadecimal text, so "32A" parses to 810, and a blank handle
                // fails here.
                if (!long.TryParse(handle, NumberStyles.HexNumber, null, out v)) return new { ok = false, kind = "invalid_input", message = "handle 需要十六进制，例如 32A" };
                db.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(v), out ObjectId id);
                if (id.IsNull) return new { ok = false, kind = "not_found", message = "没有这个句柄：" + handle };
                using (var t = db.TransactionManager.StartTransaction())
                {
                    var ent = (Entity)t.GetObject(id, OpenMode.ForRead);
                    // The returned buffer begins with the application name entry, so count
                    // includes it. A null buffer means there is no data for that app, and count is
                    // 0.
                    var rb = ent.GetXDataForApplication(XlAppName);
                    var list = new List<object>();
                    if (rb != null)
                    {
                        var it = rb.GetEnumerator();
                        while (it.MoveNext())
                        {
                            var vv = it.Current;
                            // Each value is reported as its type code name and its ToString text.
                            list.Add(new { type = vv.TypeCode.ToString(), value = vv.Value == null ? null : vv.Value.ToString() });
                        }
                        rb.Dispose();
                    }
                    t.Commit();
                    return new { ok = true, handle, count = list.Count, values = list };
                }
            }));
        }

        /// <summary>
        /// app defaults to XlAppName when it is blank, and values must be a JSON array; both are
        /// checked before any document work.
        /// </summary>
        public object EntityXdataSet(JsonElement args)
        {
            string handle = GetS(args, "handle", "");
            string app = GetS(args, "app", "");
            if (string.IsNullOrWhiteSpace(app)) app = XlAppName;
            JsonElement values;
            if (!args.TryGetProperty("values", out values) || values.ValueKind != JsonValueKind.Array)
                return new { ok = false, kind = "invalid_input", message = "values 必须是数组", hint = "[{\"type\":\"string\",\"value\":\"KZ1\"},{\"type\":\"int\",\"value\":3}]" };
            return RunInDoc(new Func<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                long v;
                if (!long.TryParse(handle, NumberStyles.HexNumber, null, out v)) return new { ok = false, kind = "invalid_input", message = "handle 需要十六进制" };
                db.TryGetObjectId(new Autodesk.AutoCAD.DatabaseServices.Handle(v), out ObjectId id);
                if (id.IsNull) return new { ok = false, kind = "not_found", message = "没有这个句柄：" + handle };
                using (var t = db.TransactionManager.StartTransaction())
                {
                    // The application name is registered in its own transaction and committed
                    // first, because XDATA under an unregistered name is refused when assigned.
                    // This commit stays in place even if the assignment later fails.
                    var rat = (RegAppTable)t.GetObject(db.RegAppTableId, OpenMode.ForWrite);
                    if (!rat.Has(app)) { var rr = new RegAppTableRecord { Name = app }; rat.Add(rr); t.AddNewlyCreatedDBObject(rr, true); }
                    t.Commit();
                }
                // The second transaction is disposed in finally, so the early returns from the
                // catch blocks abort it and leave the entity's XDATA unchanged.
                var t2 = db.TransactionManager.StartTransaction();
                try
                {
                    var items = new List<TypedValue>();
                    // The buffer must start with a 1001 entry that holds the app name; the values
                    // follow in array order.
                    items.Add(new TypedValue(1001, app));
                    foreach (var el in values.EnumerateArray())
                    {
                        // type is lower-cased and defaults to string when it is absent.
                        string tp = el.TryGetProperty("type", out var tel) ? (tel.GetString() ?? "string").ToLowerInvariant() : "string";
                        JsonElement vel; el.TryGetProperty("value", out vel);
                        // int maps to 1071, real to 1040, and point to one 1011 entry holding a 3D
                        // point taken from a three-element array. Anything else, including an
                        // unknown type, becomes a 1000 string. A non-string value is stored as its
                        // JSON text, so {"type":"string","value":12} stores "12".
                        switch (tp)
                        {
                            case "int": items.Add(new TypedValue(1071, vel.GetInt32())); break;
                            case "real": items.Add(new TypedValue(1040, vel.GetDouble())); break;
                            case "point": items.Add(new TypedValue(1011, new Point3d(vel[0].GetDouble(), vel[1].GetDouble(), vel[2].GetDouble()))); break;
                            default: items.Add(new TypedValue(1000, vel.ValueKind == JsonValueKind.String ? vel.GetString() : vel.ToString())); break;
                        }
                    }
                    // Each failure names the step that failed, and the assign failure also lists
                    // the type codes that were sent.
                    Entity ent;
                    try { ent = (Entity)t2.GetObject(id, OpenMode.ForWrite); }
                    catch (Exception oe) { return new { ok = false, step = "open", message = oe.Message }; }
                    using (var rb = new ResultBuffer(items.ToArray()))
                    // Assigning XData with a leading app entry replaces that app's data on the
                    // entity, and data under other app names stays.
                    try { ent.XData = rb; }
                    catch (Exception ax) { return new { ok = false, step = "assign", message = ax.Message, codes = items.Select(x => x.TypeCode).ToArray() }; }
                    t2.Commit();
                    // count includes the leading app entry, so two plain values give 3 and one
                    // point gives 2.
                    return new { ok = true, handle, app, count = items.Count };
                }
                finally { if (t2 != null) t2.Dispose(); }
            }));
        }
    }
}
