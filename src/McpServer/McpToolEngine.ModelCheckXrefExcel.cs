/*
 * Implements part of McpToolEngine's quantity-takeoff tools against the active drawing.
 * ModelCheckSpec fetches modelled items through the civil.model.list bridge call and grades them
 * against the caller's expectations as pass, fail or unknown. The layout and xref tools walk the
 * active database's block table inside a transaction run through RunInDoc. DataExcelRoundtrip
 * validates its shared arguments first, then hands off to export, read or import. Export gathers
 * rows from the current space and writes them to an .xlsx stream. Expected problems come back as
 * an anonymous object with ok=false plus kind, message and usually hint, and successes as ok=true
 * with the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.McpServer
{
    // =====================================================================
    // 自我校验 —— 把"盯着 points 看成不成"变成一次调用的 pass/fail
    // =====================================================================
    //
    // spec:
    //   model_check_spec({ expect:[{kind, code?, count?, minVolume?, maxVolume?}],
    //                      volumeTolerance?:0.02, strict?:false })
    //
    // - count:     该 (kind,code) 的计量项数必须恰好等于它
    // - minVolume/maxVolume: 每一条计量体量必须落在区间内（volumeTolerance 是相对边界）
    // - strict:    为真时，模型里出现任何期望之外的 (kind,code) 都算失败
    //
    // 失败一条就是一次具体的回归：照着 failures 逐条归因，不要改期望值去迁就现状。
    public sealed partial class McpToolEngine
    {
        /// <summary>
        /// Validates the spec, loads up to 2000 items, runs each expectation against them, then
        /// optionally flags unexpected kinds. Everything found is returned in one report rather
        /// than stopping at the first failure.
        /// </summary>
        public object ModelCheckSpec(JsonElement args)
        {
            // An absent, non-array or empty expect is rejected before the model is read.
            if (!args.TryGetProperty("expect", out var expect) || expect.ValueKind != JsonValueKind.Array || expect.GetArrayLength() == 0)
                return new { ok = false, kind = "invalid_input", message = "expect 必须是非空数组", hint = "每项：{kind, code?, count?, minVolume?, maxVolume?}" };

            // The tolerance is relative. With the default 0.02, minVolume 10 accepts volumes down
            // to 9.8 and maxVolume 10 accepts volumes up to 10.2.
            double volTol = GetD(args, "volumeTolerance", 0.02);
            // Only a JSON true turns strict on; a string "true" or the number 1 leaves it off.
            bool strict = args.TryGetProperty("strict", out var sEl) && sEl.ValueKind == JsonValueKind.True;

            // 复用 civil.model.list（它已经在加载过 cadqto.civil 的进程里）
            var model = JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(ToolboxBridge.ApiCall("civil.model.list", "{\"limit\":2000}"))).RootElement;
            // The bridge result is serialized and reparsed so it can be read as a JsonElement.
            // Anything other than ok=true aborts the check, using the bridge's error text when
            // present.
            if (!model.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
                return new { ok = false, kind = "engine", message = "读取构件失败：" + (model.TryGetProperty("error", out var mErr) ? mErr.ToString() : "unknown"), hint = "确认 cadqto.civil 功能包已加载（cadqto doctor）" };

            // Items are accepted at data.items or one level deeper at data.data.items. Any other
            // shape leaves the list empty, so every expectation then reports missing.
            var dataEl = model.GetProperty("data");
            JsonElement itemsArr = default; bool hasItems = false;
            if (dataEl.ValueKind == JsonValueKind.Object)
            {
                if (dataEl.TryGetProperty("items", out var di) && di.ValueKind == JsonValueKind.Array) { itemsArr = di; hasItems = true; }
                else if (dataEl.TryGetProperty("data", out var dd) && dd.ValueKind == JsonValueKind.Object && dd.TryGetProperty("items", out var ddi)) { itemsArr = ddi; hasItems = true; }
            }
            // Each item is reduced to kind, code, volume and handle. A missing or wrongly typed
            // field becomes an empty string, or 0 for volume, so a volume-less item fails any
            // positive minVolume.
            var items = new List<(string Kind, string Code, double Volume, string Handle)>();
            if (hasItems)
            {
                foreach (var j in itemsArr.EnumerateArray())
                {
                    string k = j.TryGetProperty("kind", out var jk) && jk.ValueKind == JsonValueKind.String ? jk.GetString() : "";
                    string c = j.TryGetProperty("code", out var jc) && jc.ValueKind == JsonValueKind.String ? jc.GetString() : "";
                    double vol = j.TryGetProperty("volume", out var jv) && jv.ValueKind == JsonValueKind.Number ? jv.GetDouble() : 0d;
                    string h = j.TryGetProperty("handle", out var jh) && jh.ValueKind == JsonValueKind.String ? jh.GetString() : "";
                    items.Add((k ?? "", c ?? "", vol, h ?? ""));
                }
            }

            // results holds one summary row per usable expectation, failures holds every
            // individual violation, and notChecked holds expectations that could not be evaluated.
            var results = new List<object>();
            var failures = new List<object>();
            var notChecked = new List<object>();
            // Kinds are collected case-insensitively. Code is ignored, so strict mode checks kind
            // coverage only.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // 已覆盖的 (kind)
            // Expectations are evaluated independently. Two expectations with overlapping filters
            // can both match the same item.
            foreach (var exp in expect.EnumerateArray())
            {
                string kind = exp.TryGetProperty("kind", out var ek) && ek.ValueKind == JsonValueKind.String ? ek.GetString() : null;
                // An expectation without a kind is counted as a failure, not skipped, so a
                // malformed spec cannot report pass.
                if (string.IsNullOrWhiteSpace(kind)) { failures.Add(new { reason = "invalid_expectation", message = "expect 项缺少 kind" }); continue; }
                string code = exp.TryGetProperty("code", out var ec) && ec.ValueKind == JsonValueKind.String ? ec.GetString() : "";
                string codePrefix = exp.TryGetProperty("codePrefix", out var ep) && ep.ValueKind == JsonValueKind.String ? ep.GetString() : "";
                // An integral count is used as is. A fractional one is rounded, so 2.6 becomes 3.
                // A missing count becomes -1, which means "at least one, any number".
                int count = exp.TryGetProperty("count", out var ct) && ct.ValueKind == JsonValueKind.Number ? (ct.TryGetInt32(out var ci) ? ci : (int)Math.Round(ct.GetDouble())) : -1;
                double? minV = exp.TryGetProperty("minVolume", out var em) && em.ValueKind == JsonValueKind.Number ? em.GetDouble() : (double?)null;
                double? maxV = exp.TryGetProperty("maxVolume", out var ex) && ex.ValueKind == JsonValueKind.Number ? ex.GetDouble() : (double?)null;

                // The kind is recorded before the KnownKinds test, so in strict mode an unknown
                // expected kind still covers model items of that kind.
                known.Add(kind);
                // Kinds outside KnownKinds go to notChecked and are skipped. They neither pass nor
                // fail, and they push the overall status to unknown.
                if (!KnownKinds.Contains(kind)) { notChecked.Add(new { kind, reason = "unknown_kind", hint = "civil.model.schema 里的 kinds 才是有效值" }); continue; }

                // Filters combine. Kind must match, code if given must match exactly, and
                // codePrefix if given must start the code, all ignoring case. For example,
                // codePrefix "C3" matches "c30" and "C35".
                var matched = items.Where(it => string.Equals(it.Kind, kind, StringComparison.OrdinalIgnoreCase)
                                                && (string.IsNullOrEmpty(code) || string.Equals(it.Code, code, StringComparison.OrdinalIgnoreCase))
                                                && (string.IsNullOrEmpty(codePrefix) || (it.Code ?? "").StartsWith(codePrefix, StringComparison.OrdinalIgnoreCase))).ToList();
                // With no count, zero matches is reported as missing with expected 1. With a
                // count, any other number of matches becomes count_mismatch.
                if (matched.Count == 0 && count != 0) failures.Add(new { kind, code, codePrefix, reason = "missing", expected = count < 0 ? 1 : count, found = 0 });
                else if (count >= 0 && matched.Count != count) failures.Add(new { kind, code, reason = "count_mismatch", expected = count, found = matched.Count });

                // Volume bounds apply to every matched item separately, and each violation names
                // the item's handle. Because of else-if, an item records at most one volume
                // failure.
                foreach (var it in matched)
                {
                    if (minV.HasValue && it.Volume < minV.Value * (1 - volTol)) failures.Add(new { kind, code, handle = it.Handle, reason = "volume_below_min", expected = minV.Value, found = Math.Round(it.Volume, 4) });
                    else if (maxV.HasValue && it.Volume > maxV.Value * (1 + volTol)) failures.Add(new { kind, code, handle = it.Handle, reason = "volume_above_max", expected = maxV.Value, found = Math.Round(it.Volume, 4) });
                }
                // A summary row is added even when failures were recorded. expected is null when
                // the expectation gave no count.
                results.Add(new { kind, code, codePrefix, expected = count >= 0 ? (int?)count : null, found = matched.Count });
            }
            // Strict mode adds one failure per model item whose kind no expectation named. Items
            // with an empty kind therefore always fail under strict.
            if (strict)
                foreach (var it in items)
                    if (!known.Contains(it.Kind)) failures.Add(new { kind = it.Kind, code = it.Code, handle = it.Handle, reason = "unexpected_kind" });

            // Status precedence is fail, then unknown, then pass. Any failure wins even if some
            // expectations were not checked.
            string overall = failures.Count > 0 ? "fail" : (notChecked.Count > 0 ? "unknown" : "pass");
            return new
            {
                ok = true,
                status = overall,
                modelCount = items.Count,
                checkedRows = results,
                failures,
                notChecked,
                hint = failures.Count == 0 ? (notChecked.Count == 0 ? null : "有未校验项（见 notChecked）—— 不要把 pass 当成全覆盖") : "按 failures 逐条补齐；不要改期望值去迁就现状"
            };
        }

        // =====================================================================
        // v0.3 图纸(P0): 图纸/布局只读查询
        // =====================================================================
        // layout.list —— 列出图纸布局, 含布局名/标签序/是否模型空间/是否当前布局。
        // 村工交付常常不只一个布局(比如模型+图纸), 这是确认"当前交付的是哪份图"的前提。
        public object LayoutList(System.Text.Json.JsonElement args)
        {
            // The document work runs through RunInDoc, and its returned object becomes the tool
            // result.
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document, the tool returns an error instead of touching a
                // database.
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                var layouts = new List<object>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Layouts are found through the block table. Every layout, model space
                    // included, owns a block table record with IsLayout set.
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        BlockTableRecord btr;
                        // A record that cannot be opened is skipped, so one bad record does not
                        // fail the whole listing.
                        try { btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); }
                        catch { continue; }
                        if (!btr.IsLayout) continue;
                        Layout lay = null;
                        // The Layout object is opened through the record's LayoutId to read its
                        // name, tab order and model flag.
                        try { lay = (Layout)tr.GetObject(btr.LayoutId, OpenMode.ForRead); }
                        catch { continue; }
                        // isActive compares layout names case-insensitively with LayoutManager's
                        // current layout. At most one entry should normally be true.
                        layouts.Add(new
                        {
                            name = lay.LayoutName,
                            tabOrder = lay.TabOrder,
                            modelType = lay.ModelType,
                            isActive = string.Equals(lay.LayoutName, LayoutManager.Current.CurrentLayout, StringComparison.OrdinalIgnoreCase)
                        });
                    }
                    // The transaction is only read from. Committing ends it normally rather than
                    // aborting.
                    tr.Commit();
                }
                // The current layout name is also returned at the top level, so a caller can find
                // the active one without scanning items.
                return new { ok = true, count = layouts.Count, items = layouts, active = LayoutManager.Current.CurrentLayout };
            });
        }

        // xref.list —— 列出外部参照(外部底图/附件)。图纸交付正确性的一半是"外部参照是否加载、路径是否错"。
        public object XrefList(System.Text.Json.JsonElement args)
        {
            // Each external-reference block definition becomes one entry, whether or not its file
            // currently loads.
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                var xrefs = new List<object>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        BlockTableRecord btr;
                        try { btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead); }
                        catch { continue; }
                        // Only block table records created from an external reference are listed.
                        // Ordinary block definitions are skipped.
                        if (!btr.IsFromExternalReference) continue;
                        Database xdb = null;
                        // A null xref database or an exception while fetching it is reported as
                        // resolved=false, rather than failing the listing.
                        try { xdb = btr.GetXrefDatabase(false); } catch { }
                        // An empty or null PathName is reported as an empty string. The handle
                        // identifies the definition record, not an inserted reference.
                        xrefs.Add(new
                        {
                            name = btr.Name,
                            path = string.IsNullOrEmpty(btr.PathName) ? "" : btr.PathName,
                            resolved = xdb != null,
                            handle = btr.Handle.ToString()
                        });
                    }
                    tr.Commit();
                }
                return new { ok = true, count = xrefs.Count, items = xrefs };
            });
        }

        /// <summary>
        /// Reads a public property by name through reflection. A missing property, a null value or
        /// any exception all yield an empty string.
        /// </summary>
        static string TryGet(object obj, string name)
        {
            try { return obj.GetType().GetProperty(name)?.GetValue(obj)?.ToString() ?? ""; }
            catch { return ""; }
        }

        // =====================================================================
        // v0.3 图纸(P0): 外部参照"确认后执行"闭环
        // =====================================================================
        // 两个工具, 都保持低风险面:
        //   - xref.attach  ：把一张外部 DWG 附着成外部参照(Database.AttachXref)。
        //                    不改原图。附着是编排层的显式意图。
        //   - xref.reload  ：重载已附着外部参照(Database.ReloadXrefs)。纯刷新, 无数据变更。
        public object XrefAttach(System.Text.Json.JsonElement args)
        {
            // The path is validated before entering the document context, so a missing file is
            // reported without touching the drawing.
            string path = GetS(args, "path", "");
            if (string.IsNullOrWhiteSpace(path)) return new { ok = false, kind = "invalid_input", message = "缺少 path（要附着的 DWG）" };
            if (!File.Exists(path)) return new { ok = false, kind = "not_found", message = "文件不存在：" + path };
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                string name = GetS(args, "name", "");
                // Without a name, the file name without its extension is used. For example,
                // E:\base\site.dwg attaches as site.
                if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(path);
                ObjectId xid;
                // AttachXref creates the xref definition and returns its id. Failures such as a
                // duplicate name come back as an engine error.
                try { xid = db.AttachXref(path, name); }
                catch (Exception aex) { return new { ok = false, kind = "engine", message = "附着失败（可能是重名或路径不可达）：" + aex.Message, hint = "换一个 name，或先用 xref_list 看已有哪些" }; }
                // AttachXref 只创建 BTR, 还得往空间里放一个 BlockReference 才算"画出来"。
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The reference is placed in whichever space is current, model or paper, so
                    // the caller's active layout decides where it appears.
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // The insertion point is always the origin, with the default scale and
                    // rotation.
                    var br = new BlockReference(Point3d.Origin, xid);
                    btr.AppendEntity(br);
                    // The new entity must be registered with the transaction after appending, or
                    // it is not committed as part of the database.
                    tr.AddNewlyCreatedDBObject(br, true);
                    // The handle is available once the entity is appended, so it is read before
                    // the commit and returned for later lookup.
                    string handle = br.Handle.ToString();
                    tr.Commit();
                    return new { ok = true, name, path, handle, hint = "外部参照已插入到原点；用 xref_list 确认 resolved=true" };
                }
            });
        }

        public object XrefReload(System.Text.Json.JsonElement args)
        {
            // Matching is by exact definition name, ignoring case. A blank name reloads every
            // external reference in the drawing.
            string name = GetS(args, "name", ""); // 留空 = 重载全部
            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return new { ok = false, kind = "no_document", message = "没有打开的图纸" };
                var db = doc.Database;
                var ids = new ObjectIdCollection();
                var reloaded = new List<string>();
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Names and ids are gathered together, so the returned reloaded list is
                    // exactly the set passed to ReloadXrefs.
                    foreach (ObjectId id in bt)
                    {
                        var btr = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (!btr.IsFromExternalReference) continue;
                        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(btr.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                        ids.Add(btr.ObjectId);
                        reloaded.Add(btr.Name);
                    }
                    // Returning here disposes the transaction uncommitted, which is harmless
                    // because nothing was changed.
                    if (ids.Count == 0) return new { ok = false, kind = "not_found", message = "没有匹配的外部参照", hint = "xref_list 看已附着的有哪些" };
                    // All matched references are reloaded in one ReloadXrefs call rather than one
                    // call each.
                    db.ReloadXrefs(ids);
                    tr.Commit();
                }
                return new { ok = true, count = reloaded.Count, reloaded };
            });
        }

        // =====================================================================
        // v0.3 图纸(P0): 数据表导出(Excel 回环 —— 让"工作量展示成表格")
        // =====================================================================
        //
        // data.excelRoundtrip —— 把 CAD 里的实体/属性/表格导出成可读的 Excel 表,
        // 或把一份 Excel 表读回来。
        //
        //   action: export —— 把当前空间按 layer 过滤后的实体写到 xlsx
        //           read   —— 读一份已存在的 xlsx
        //           import —— 导入一份已存在的 xlsx
        //
        // 导出的单元格全部是文本(inlineStr), 不把十六进制 handle 静默地当成数字写出去。
        //
        // export 参数:
        //   path      xlsx 绝对路径(必填)
        //   sheet     工作表名(默认 Sheet1; [] : * ? / \ 不能用, 长度 <=31)
        //   overwrite bool, 默认 false —— 目标文件已存在时拒绝(不静默覆盖)
        //   layer     只导出某图层
        //   source    entities(默认) | blockAttributes | table
        //   limit     最多导出多少行(默认 5000, 防爆)
        //   columns   可选字符串数组, 覆盖默认列集合

        public object DataExcelRoundtrip(JsonElement args)
        {
            // Action is trimmed and lowercased, so " Export " is accepted. A missing key and a
            // blank value give the same error.
            string action = (ReadStr(args, "action", out var hasAction) ?? "").Trim().ToLowerInvariant();
            if (!hasAction || action.Length == 0) return new { ok = false, kind = "invalid_input", message = "缺少 action", hint = "合法值：export / read / import" };
            // The whitelist is checked before any path work, so a wrong action is reported first.
            if (action != "export" && action != "read" && action != "import")
                return new { ok = false, kind = "invalid_input", message = "action 非法：" + action, hint = "合法值：export / read / import" };

            string path = (ReadStr(args, "path", out var hasPath) ?? "").Trim();
            if (!hasPath || path.Length == 0) return new { ok = false, kind = "invalid_input", message = "缺少 path（xlsx 路径）", hint = "用绝对路径，例如 E:\\out\\量.xlsx" };
            // Only characters invalid anywhere in a path are rejected here. Existence and
            // writability are left to each action.
            var bad = Path.GetInvalidPathChars();
            if (path.IndexOfAny(bad) >= 0) return new { ok = false, kind = "invalid_input", message = "path 含非法字符" };
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // The extension check ignores case, so .XLSX passes. Any other extension, including
            // .xls, is rejected.
            if (ext != ".xlsx") return new { ok = false, kind = "invalid_input", message = "只支持 .xlsx，收到：" + ext, hint = "老式 .xls（二进制）不支持；请先在 Excel 里另存为 .xlsx" };

            // A missing or blank sheet name falls back to Sheet1.
            string sheet = (ReadStr(args, "sheet", out _) ?? "Sheet1").Trim();
            if (sheet.Length == 0) sheet = "Sheet1";
            const string illegalSheet = "[]:*?/\\";
            // Sheet names are checked against Excel's forbidden characters, and the first
            // offending one is named in the error.
            foreach (char c in sheet) if (illegalSheet.IndexOf(c) >= 0) return new { ok = false, kind = "invalid_input", message = "工作表名含 Excel 不允许的字符：" + c, hint = "Excel 的 sheet 名不能包含 [ ] : * ? / \\ 且不能超过 31 字符" };
            if (sheet.Length > 31) return new { ok = false, kind = "invalid_input", message = "工作表名超过 31 字符：" + sheet.Length };

            bool overwrite = false;
            // Overwrite is parsed only when present. A malformed value returns TryReadBool's
            // message instead of silently defaulting to false.
            if (args.TryGetProperty("overwrite", out _) && !TryReadBool(args, "overwrite", out overwrite, out var oErr))
                return new { ok = false, kind = "invalid_input", message = oErr };

            // Export runs before the existence check because it creates the file. Read and import
            // require an existing workbook.
            if (action == "export") return XlExport(args, path, sheet, overwrite);
            if (!File.Exists(path)) return new { ok = false, kind = "invalid_input", message = "文件不存在：" + path, hint = "export 会创建它；read/import 需要一个已存在的 xlsx" };
            return action == "read" ? XlReadAction(args, path, sheet) : XlImport(args, path, sheet);
        }

        object XlExport(JsonElement args, string path, string sheet, bool overwrite)
        {
            // Refusing an existing target happens before any drawing work, so a refused export
            // costs nothing.
            if (File.Exists(path) && !overwrite)
                return new { ok = false, kind = "invalid_input", message = "目标文件已存在：" + Path.GetFileName(path), hint = "加 overwrite:true 覆盖；本工具不会静默覆盖任何文件" };

            // Source is lowercased, so blockAttributes from the caller matches blockattributes
            // here.
            string source = (ReadStr(args, "source", out _) ?? "entities").Trim().ToLowerInvariant();
            if (source != "entities" && source != "blockattributes" && source != "table")
                return new { ok = false, kind = "invalid_input", message = "source 非法：" + source, hint = "合法值：entities / blockattributes / table" };

            string layer = (ReadStr(args, "layer", out var hasLayer) ?? "").Trim();
            // An absent layer becomes null, meaning no layer filter. A layer that is present but
            // blank stays an empty string.
            if (!hasLayer) layer = null;

            int limit = 5000;
            // Limit must be a positive JSON integer that fits in Int32. Values such as 2.5, 0 or
            // "100" are rejected rather than coerced.
            if (args.TryGetProperty("limit", out var limitEl))
            {
                if (limitEl.ValueKind != JsonValueKind.Number || !limitEl.TryGetInt32(out var limitVal) || limitVal <= 0) return new { ok = false, kind = "invalid_input", message = "limit 需要正整数" };
                limit = limitVal;
            }

            List<string> columns = null;
            // Columns must all be strings, or the request fails. An empty array falls back to the
            // default column set for the chosen source.
            if (args.TryGetProperty("columns", out var colEl))
            {
                if (colEl.ValueKind != JsonValueKind.Array) return new { ok = false, kind = "invalid_input", message = "columns 需要字符串数组" };
                columns = new List<string>();
                foreach (var c in colEl.EnumerateArray())
                {
                    if (c.ValueKind != JsonValueKind.String) return new { ok = false, kind = "invalid_input", message = "columns 里只能放字符串" };
                    columns.Add(c.GetString());
                }
                if (columns.Count == 0) columns = null;
            }

            return RunInDoc<object>(() =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document, export returns unsupported before reading the drawing.
                if (doc == null) return new { ok = false, kind = "unsupported", message = "没有活动文档" };
                var db = doc.Database;
                var headers = new List<string>();
                var rows = new List<string[]>();
                var notes = new List<string>();
                bool truncated = false;

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Rows come only from the current space, model or the active paper layout, not
                    // from every layout in the drawing.
                    var space = tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                    if (space == null) return new { ok = false, kind = "engine", message = "拿不到当前空间" };

                    // Each source picks its default headers, and the same header list is passed to
                    // the collector, so row cells line up with the header row.
                    switch (source)
                    {
                        case "entities":
                            {
                                // The entity source defaults to ten columns, giving 10-cell rows
                                // unless columns overrides them.
                                headers = columns ?? new List<string> { "handle", "layer", "type", "text", "length", "area", "closed", "rotation", "insertX", "insertY" };
                                XlCollectEntities(tr, space, headers, rows, layer, limit, out truncated);
                                break;
                            }
                        case "blockattributes":
                            {
                                headers = columns ?? new List<string> { "handle", "blockName", "tag", "value", "layer" };
                                XlCollectAttributes(tr, space, headers, rows, layer, limit, out truncated);
                                break;
                            }
                        // Any source not matched above can only be table here, because it was
                        // validated earlier.
                        default: // table
                            {
                                headers = columns ?? new List<string> { "handle", "row", "col", "text" };
                                XlCollectTables(tr, space, headers, rows, layer, limit, out truncated);
                                break;
                            }
                    }
                }

                // An empty result still produces a file containing only the header row, and the
                // note records why.
                if (rows.Count == 0) notes.Add("没有行可导出（当前空间为空，或 layer 过滤把所有实体都滤掉了）。文件仍会生成，只含表头 —— 这样调用方能区分'导出了空表'和'导出失败'。");

                // 建目录
                string dir = Path.GetDirectoryName(path);
                // A missing parent directory is created. Failure to create it returns an engine
                // error before any file is opened.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    try { Directory.CreateDirectory(dir); }
                    catch (Exception ex) { return new { ok = false, kind = "engine", message = "创建目录失败：" + ex.Message, hint = "确认路径有写权限；网络盘要在线" }; }
                }

                try
                {
                    // The header row is written first, so data rows begin on the second sheet row
                    // and the returned rows count excludes the header.
                    var allRows = new List<string[]> { headers.ToArray() };
                    allRows.AddRange(rows);
                    // FileMode.Create truncates an existing file, which overwrite already allowed.
                    // FileShare.None makes a file held open elsewhere fail with IOException.
                    using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        XlWrite(fs, sheet, allRows);
                        // The size is read while the stream is still open, so bytes reflects what
                        // XlWrite produced.
                        long size = fs.Length;
                        notes.Add("所有单元格都是文本（inlineStr）。理由：handle 是十六进制、面积是长小数，数值化会静默改值（\"36E\" 会变成 36）。Excel 的\"文本存储数字\"绿三角是这个选择的代价。");
                        notes.Add("不支持公式、样式、合并单元格、日期格式化；导出的是纯文本/数值字面量。");
                        // Truncation is noted only when a collector reported hitting the limit,
                        // and the note names the limit used.
                        if (truncated) notes.Add("已达到 limit=" + limit + "，后续实体未导出。");
                        return new { ok = true, action = "export", path, sheet, source, rows = rows.Count, columns = headers.ToArray(), bytes = size, truncated, notes };
                    }
                }
                catch (IOException ioEx) { return new { ok = false, kind = "engine", message = "写文件失败（可能正被 Excel 占用）：" + ioEx.Message, hint = "关掉 Excel 里打开的这个文件再试" }; }
                catch (Exception ex) { return new { ok = false, kind = "engine", message = "生成 xlsx 失败：" + ex.GetType().Name + "：" + ex.Message }; }
            });
        }
    }
}
