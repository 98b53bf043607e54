/*
 * Runs the attribute sync worker and the text style and dimension style listings on the active
 * drawing, plus small JSON and value helpers they share. AttributeSync reads the named block
 * definition's non-constant attribute definitions into a tag map. It then walks every direct
 * reference in one transaction: it adds missing attributes, realigns the position, height and
 * invisibility of matching ones, and lists or erases the rest before a single commit. The style
 * lists open their symbol table read-only and wrap each property read, so one failing property
 * becomes null instead of failing the whole list. Every worker returns an anonymous object with an
 * ok field that the caller serializes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using DocumentCollection = Autodesk.AutoCAD.ApplicationServices.DocumentCollection;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using BlockReference = Autodesk.AutoCAD.DatabaseServices.BlockReference;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using Handle = Autodesk.AutoCAD.DatabaseServices.Handle;
using OpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using ObjectIdCollection = Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection;
using ResultBuffer = Autodesk.AutoCAD.DatabaseServices.ResultBuffer;
using ResultBufferEnumerator = Autodesk.AutoCAD.DatabaseServices.ResultBufferEnumerator;
using TypedValue = Autodesk.AutoCAD.DatabaseServices.TypedValue;
using DxfCode = Autodesk.AutoCAD.DatabaseServices.DxfCode;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using BlockTable = Autodesk.AutoCAD.DatabaseServices.BlockTable;
using BlockTableRecord = Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
using TextStyleTable = Autodesk.AutoCAD.DatabaseServices.TextStyleTable;
using TextStyleTableRecord = Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord;
using DimStyleTable = Autodesk.AutoCAD.DatabaseServices.DimStyleTable;
using DimStyleTableRecord = Autodesk.AutoCAD.DatabaseServices.DimStyleTableRecord;
using SymbolTable = Autodesk.AutoCAD.DatabaseServices.SymbolTable;
using SymbolTableRecord = Autodesk.AutoCAD.DatabaseServices.SymbolTableRecord;
using AttributeDefinition = Autodesk.AutoCAD.DatabaseServices.AttributeDefinition;
using AttributeReference = Autodesk.AutoCAD.DatabaseServices.AttributeReference;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using DBText = Autodesk.AutoCAD.DatabaseServices.DBText;
using Point2d = Autodesk.AutoCAD.Geometry.Point2d;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Vector3d = Autodesk.AutoCAD.Geometry.Vector3d;
using Scale3d = Autodesk.AutoCAD.Geometry.Scale3d;
using Extents3d = Autodesk.AutoCAD.DatabaseServices.Extents3d;

namespace CadQuantityTakeoffToolbox.McpServer
{
    public sealed partial class McpToolEngine
    {
        // ==================================================================
        //  属性（attribute）worker
        //
        //  对每个直接块引用，以块定义的非常量 AttributeDefinition 为准：
        //  补缺（SetAttributeFromBlock）→ 对齐位置/高度/不可见 → 可选删多余。
        //  属性值不动。
        // ==================================================================

        public object AttributeSync(JsonElement args)
        {
            // The block name is trimmed and a null result becomes empty, so a missing key and a
            // blank name both fail the check below before the drawing is touched.
            var block = (GetS(args, "block", "") ?? "").Trim();
            // With removeExtra false, attributes whose tag has no definition are only reported in
            // extraTags; with true they are erased.
            var removeExtra = SopFlag(args, "removeExtra", false);
            if (block.Length == 0)
            {
                return new { ok = false, kind = "invalid_input", message = "缺少 block（块定义名）" };
            }

            return RunInDoc(delegate()
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return SopNoDoc();
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Has checks the name against the block table, so an unknown name returns
                    // not_found before anything is opened for write.
                    if (!bt.Has(block))
                    {
                        return (object)new { ok = false, kind = "not_found", message = "没有这个块定义：" + block };
                    }
                    var btr = (BlockTableRecord)tr.GetObject(bt[block], OpenMode.ForRead);
                    if (btr.IsFromExternalReference || btr.IsFromOverlayReference)
                    {
                        return (object)new { ok = false, kind = "unsupported", block = block, message = "外部参照块不能同步属性（它会随参照版本被重写）" };
                    }

                    // 块定义的「正准」属性集：非常量 AttributeDefinition 的 Tag（大小写不敏感）
                    var defs = new Dictionary<string, AttributeDefinition>(StringComparer.OrdinalIgnoreCase);
                    // Iterating the definition yields the id of every entity in it; the as cast
                    // leaves non-attribute entities null, so they are skipped at the next check.
                    foreach (ObjectId id in btr)
                    {
                        var ad = tr.GetObject(id, OpenMode.ForRead, false) as AttributeDefinition;
                        // Constant definitions are skipped because their value lives in the
                        // definition and references carry no attribute for them, so they never
                        // count as missing.
                        if (ad == null || ad.Constant) continue;
                        // Tags are trimmed and compared ignoring case, so a definition tagged "
                        // Room " and a reference attribute tagged "ROOM" are the same field.
                        var tag = (ad.Tag ?? "").Trim();
                        if (tag.Length == 0) continue;
                        if (!defs.ContainsKey(tag)) defs[tag] = ad;   // 多个定义撞 Tag → 取首个
                    }

                    // With nothing to add or align and nothing to erase, the read-only transaction
                    // is committed and zero counts are returned without a scan. If removeExtra is
                    // true and there are no definitions, the scan still runs and every attribute
                    // on every reference is extra.
                    if (defs.Count == 0 && !removeExtra)
                    {
                        tr.Commit();
                        return (object)new { ok = true, block = block,
                            attdefs = 0, refsScanned = 0, added = 0,
                            removed = 0, updated = 0,
                            hint = "块定义里没有非常量属性定义，无需同步" };
                    }

                    // The first true limits the ids to references placed directly from this block,
                    // so copies nested inside other blocks are not visited; the second argument is
                    // forceValidity.
                    var refIds = btr.GetBlockReferenceIds(true, true);   // 仅直接引用
                    // These are totals over all references: added and removed count attributes,
                    // and updated counts attributes whose geometry or visibility changed, not
                    // references.
                    int processed = 0, missingAdded = 0, extraRemoved = 0, geomUpdated = 0;
                    var extraTags = new List<string>();
                    var refErrors = new List<object>();
                    foreach (ObjectId refId in refIds)
                    {
                        // Null or erased ids are skipped silently and are not counted in
                        // refsScanned.
                        if (refId.IsNull || refId.IsErased) continue;
                        BlockReference br;
                        // Opening for write may throw; the failure is recorded with the reference
                        // handle and only that reference is skipped.
                        try { br = tr.GetObject(refId, OpenMode.ForWrite, false) as BlockReference; }
                        catch (Exception ex) { refErrors.Add(new { handle = refId.Handle.ToString(), error = ex.Message }); continue; }
                        if (br == null || br.IsErased) continue;
                        // processed is counted before the attributes are read, so a reference
                        // whose attribute collection fails below still counts in refsScanned while
                        // also appearing in failedRefs.
                        processed++;

                        // 这个引用现有的属性，按 Tag 索引（大小写不敏感）
                        var have = new Dictionary<string, AttributeReference>(StringComparer.OrdinalIgnoreCase);
                        var allAtts = new List<AttributeReference>();
                        try
                        {
                            // Each attribute is opened for write up front because the alignment
                            // and removal passes below change or erase these same objects. allAtts
                            // keeps every attribute, including duplicates and blank tags, while
                            // have keeps only the first per tag for the missing-field test.
                            foreach (ObjectId aid in br.AttributeCollection)
                            {
                                var ar = tr.GetObject(aid, OpenMode.ForWrite, false) as AttributeReference;
                                if (ar == null || ar.IsErased) continue;
                                allAtts.Add(ar);
                                var tag = (ar.Tag ?? "").Trim();
                                if (SopHasTag(tag) && !have.ContainsKey(tag)) have[tag] = ar;   // 重复 Tag → 取首个
                            }
                        }
                        catch (Exception ex) { refErrors.Add(new { handle = refId.Handle.ToString(), error = "读属性集合失败：" + ex.Message }); continue; }

                        // 缺属性 → 在该引用下补（位置/高度/不可见照 SetAttributeFromBlock）
                        foreach (var kv in defs)
                        {
                            // A definition is added only when no attribute with its tag exists on
                            // this reference; any duplicate with that tag already satisfies it.
                            if (have.ContainsKey(kv.Key)) continue;
                            try
                            {
                                var newAtt = new AttributeReference();
                                // SetAttributeFromBlock copies the tag, default value and
                                // properties from the definition and places them with the
                                // reference's BlockTransform. New attributes are not in allAtts,
                                // so the alignment pass below never revisits them.
                                newAtt.SetAttributeFromBlock(kv.Value, br.BlockTransform);
                                br.AttributeCollection.AppendAttribute(newAtt);
                                // The new attribute is appended to the reference first and then
                                // registered with the transaction so that it is committed with the
                                // rest.
                                tr.AddNewlyCreatedDBObject(newAtt, true);
                                missingAdded++;
                            }
                            catch (Exception ex) { refErrors.Add(new { handle = refId.Handle.ToString(), tag = kv.Key, error = "补属性失败：" + ex.Message }); }
                        }

                        // sy is the absolute Y scale of the reference and is used as the height
                        // multiplier; a failed read or a zero scale falls back to 1, and a
                        // mirrored Y scale of -2 gives 2.
                        double sy = 1.0;
                        try { sy = Math.Abs(br.ScaleFactors.Y); } catch { sy = 1.0; }
                        if (sy <= 0) sy = 1.0;

                        // 已有属性 → 对齐位置 / 高度 / 不可见（值不动）
                        foreach (var att in allAtts)
                        {
                            // Attributes are looked up by trimmed tag in the definition map; a tag
                            // with no definition, including an empty one, is extra.
                            var tag = (att.Tag ?? "").Trim();
                            AttributeDefinition ad;
                            if (!defs.TryGetValue(tag, out ad))
                            {
                                // Blank tags are reported under a placeholder label; extraTags is
                                // deduplicated across all references, so a tag that is extra on
                                // many references appears once.
                                var label = tag.Length == 0 ? "(空Tag)" : tag;
                                if (!extraTags.Contains(label)) extraTags.Add(label);
                                if (removeExtra)
                                {
                                    // The erase takes effect at the commit below; continue follows
                                    // in both modes, so extra attributes are never aligned.
                                    try { att.Erase(); extraRemoved++; }
                                    catch (Exception ex) { refErrors.Add(new { handle = refId.Handle.ToString(), tag = tag, error = "删除多余属性失败：" + ex.Message }); }
                                }
                                continue;
                            }
                            try
                            {
                                bool changed = false;
                                // The definition position is in block space and BlockTransform
                                // maps it to world space: for a reference inserted at (100,50,0)
                                // with scale 1 and no rotation, a definition at (1,2,0) expects
                                // (101,52,0).
                                var expPos = ad.Position.TransformBy(br.BlockTransform);
                                // SopPtEq compares each axis separately within GeomTolAng, so
                                // drift smaller than that does not count as a change.
                                if (!att.IsDefaultAlignment)
                                {
                                    // Non-left justification: placement follows the alignment point.
                                    var expAlign = ad.AlignmentPoint.TransformBy(br.BlockTransform);
                                    if (!SopPtEq(att.AlignmentPoint, expAlign, GeomTolAng)) { att.AlignmentPoint = expAlign; att.AdjustAlignment(db); changed = true; }
                                }
                                else if (!SopPtEq(att.Position, expPos, GeomTolAng)) { att.Position = expPos; changed = true; }
                                // Expected height is the definition height times sy, so height 2.5
                                // on a reference scaled 3 in Y gives 7.5. A non-positive result
                                // leaves the height alone, and differences within GeomTolAng are
                                // ignored.
                                var expHeight = ad.Height * sy;
                                if (expHeight > 0 && Math.Abs(att.Height - expHeight) > GeomTolAng) { att.Height = expHeight; changed = true; }
                                // 属性值一概不动
                                if (att.Invisible != ad.Invisible) { att.Invisible = ad.Invisible; changed = true; }
                                // An attribute counts once in updated even when its position,
                                // height and visibility all changed.
                                if (changed) geomUpdated++;
                            }
                            catch (Exception ex) { refErrors.Add(new { handle = refId.Handle.ToString(), tag = tag, error = "更新属性失败：" + ex.Message }); }
                        }
                    }

                    // The single commit writes every added, erased and realigned attribute
                    // together; errors caught per reference or per attribute do not stop it.
                    tr.Commit();

                    return (object)new
                    {
                        ok = true,
                        block = block,
                        attdefs = defs.Count,
                        refsScanned = processed,
                        added = missingAdded,
                        removed = extraRemoved,
                        updated = geomUpdated,
                        extraTags = extraTags,
                        failedRefs = refErrors,
                        scope = "direct_references_only",
                        partial = removeExtra ? null : "no_remove",
                        notSynced = new[] { "rotation", "justification", "textStyle", "mtextAttribute", "value" },
                        hint = (removeExtra ? "多余属性已删除。" : "多余属性只列出未删除（extraTags）：确认无误后传 removeExtra=true 再跑一次。") +
                               "属性**值**没有被动过；需要重设值请用 attribute_export_csv 定位句柄后改 TextString。"
                    };
                }
            });
        }

        /// <summary>Tag 非空。</summary>
        private static bool SopHasTag(string tag)
        {
            // Returns false for null or empty; callers pass trimmed tags, so a tag of only spaces
            // also fails.
            return !string.IsNullOrEmpty(tag);
        }

        // ------------------------------------------------------------------
        //  块属性通用工具（同步/补齐/读取）
        // ------------------------------------------------------------------

        private static T SopSafe<T>(Func<T> get)
        {
            // Each Safe helper swallows any exception from the getter and returns a fixed
            // fallback, here the type's default, so a failed read looks the same as a real default
            // value.
            try { return get(); } catch { return default(T); }
        }

        private static string SopSafeStr(Func<string> get)
        {
            try { return get(); } catch { return null; }
        }

        private static bool SopSafeBool(Func<bool> get)
        {
            try { return get(); } catch { return false; }
        }

        /// <summary>
        /// Both integer overloads return -1 on failure; this one widens the short result to int.
        /// </summary>
        private static int SopSafeInt(Func<short> get)
        {
            try { return get(); } catch { return -1; }
        }

        private static int SopSafeInt(Func<int> get)
        {
            try { return get(); } catch { return -1; }
        }

        private static object SafeObj(Func<object> get)
        {
            try { return get(); } catch { return null; }
        }

        private static string SopRawStr(JsonElement args, string key)
        {
            JsonElement el;
            // A non-object input and an absent key both give null, the same as an explicit JSON
            // null.
            if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out el)) return null;
            switch (el.ValueKind)
            {
                case JsonValueKind.String: return el.GetString();
                case JsonValueKind.Number: return el.GetRawText();   // 数字保留原文
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                case JsonValueKind.Null: return null;
                // Arrays and objects come back as their raw JSON text.
                default: return el.GetRawText();
            }
        }

        private static bool SopJsonInt(JsonElement v, out int value)
        {
            value = 0;
            // A number succeeds only if it fits Int32. A string is parsed with invariant culture
            // and integer style, which allows a sign and surrounding spaces, so " -7 " gives -7.
            // Every other kind fails and leaves value at 0.
            if (v.ValueKind == JsonValueKind.Number)
            {
                if (v.TryGetInt32(out value)) return true;
            }
            else if (v.ValueKind == JsonValueKind.String)
            {
                if (int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return true;
            }
            return false;
        }

        private static bool SopJsonDouble(JsonElement v, out double value)
        {
            value = 0;
            if (v.ValueKind == JsonValueKind.Number) { value = v.GetDouble(); return true; }
            // NumberStyles.Any also accepts thousands separators and exponents, so "1,234.5" gives
            // 1234.5 and "1e3" gives 1000.
            if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return true;
            return false;
        }

        /// <summary>
        /// 把 JSON 值转成 Handle，按十六进制解析（例如 "32A"）；应传 JSON 字符串，
        /// 数字按其原文当十六进制读。
        /// </summary>
        private static Handle? SerializedHandleOf(JsonElement v, out string error)
        {
            error = null;
            // Non-string values are read from their raw JSON text, so the number 100 is taken as
            // hex 0x100, that is 256, while "32A" gives 810.
            string s = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            s = (s ?? "").Trim();
            if (s.Length == 0) { error = "空句柄"; return null; }
            long raw;
            // HexNumber allows surrounding spaces but no "0x" prefix or sign, so "0x32A" and "-1"
            // fail with the error below.
            if (!long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out raw))
            {
                error = "需要十六进制字符串，例如 \"32A\"";
                return null;
            }
            return new Handle(raw);
        }

        /// <summary>
        /// 把 AutoCAD ResultBuffer 解成可序列化的项数组（code + DxfCode 名 + 解码后的值）。
        /// </summary>
        private static List<object> SopDecodeResultBuffer(ResultBuffer rb)
        {
            var items = new List<object>();
            if (rb == null) return items;
            // Walks the buffer in order and adds one entry per TypedValue, so repeated codes stay
            // as separate entries.
            ResultBufferEnumerator en = rb.GetEnumerator();
            while (en.MoveNext())
            {
                TypedValue tv = en.Current;
                items.Add(new { code = tv.TypeCode, type = SopDxfName(tv.TypeCode), value = SopTvText(tv) });
            }
            return items;
        }

        private static string SopDxfName(int code)
        {
            var dxf = (DxfCode)code;
            // A code that is not a defined DxfCode value comes back as "#" followed by its number.
            if (!Enum.IsDefined(typeof(DxfCode), dxf)) return "#" + code;
            return dxf.ToString();
        }

        private static string SopTvText(TypedValue tv)
        {
            object v = tv.Value;
            if (v == null) return null;
            // Handles and ObjectIds become prefixed hex handle strings; a null ObjectId gets its
            // own marker because it has no usable handle.
            if (v is Handle) { var h = (Handle)v; return "handle:" + h.ToString(); }
            if (v is ObjectId) { var oid = (ObjectId)v; return oid.IsNull ? "objectid:null" : "objectid:" + oid.Handle.ToString(); }
            // "R" with invariant culture writes text that reads back as the same double and always
            // uses a dot as the decimal separator, so coordinates survive the round trip through
            // the client.
            if (v is Point3d) { var p = (Point3d)v; return p.X.ToString("R", CultureInfo.InvariantCulture) + "," + p.Y.ToString("R", CultureInfo.InvariantCulture) + "," + p.Z.ToString("R", CultureInfo.InvariantCulture); }
            if (v is Point2d) { var p = (Point2d)v; return p.X.ToString("R", CultureInfo.InvariantCulture) + "," + p.Y.ToString("R", CultureInfo.InvariantCulture); }
            // Binary chunks are summarized by their length only; their bytes are not returned.
            if (v is byte[]) { return "<binary " + ((byte[])v).Length + " bytes>"; }
            if (v is double) { return ((double)v).ToString("R", CultureInfo.InvariantCulture); }
            if (v is bool) { return (bool)v ? "true" : "false"; }
            return v.ToString();
        }

        private static object SopDynValue(object v)
        {
            if (v == null) return null;
            // Doubles and floats are returned as round-trip strings rather than JSON numbers, and
            // points and scales become coordinate arrays.
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is float) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is Point3d) { var p = (Point3d)v; return new double[] { p.X, p.Y, p.Z }; }
            if (v is Point2d) { var p = (Point2d)v; return new double[] { p.X, p.Y }; }
            if (v is Scale3d) { var s = (Scale3d)v; return new double[] { s.X, s.Y, s.Z }; }
            return v;   // bool/int/string 等保持原样（JSON 天然 true/false）
        }

        /// <summary>按现有值类型把 JSON 值转成相应的 CLR 值。失败返 false。</summary>
        private static bool SopCoerce(object current, JsonElement v, out object value, out string error)
        {
            value = null; error = null;
            // The conversion is chosen by the runtime type of the current value. With no current
            // value, the input is kept as a string, or as raw JSON text for non-strings.
            if (current == null) { value = v.ValueKind == JsonValueKind.String ? v.GetString() : (object)(v.GetRawText()); return true; }
            var t = current.GetType();
            double dv;
            if (t == typeof(double)) { if (!SopJsonDouble(v, out dv)) { error = "该参数是实数（距离/角度）"; return false; } value = dv; return true; }
            if (t == typeof(float)) { if (!SopJsonDouble(v, out dv)) { error = "该参数是实数"; return false; } value = (float)dv; return true; }
            int iv;
            if (t == typeof(short)) { if (!SopJsonInt(v, out iv)) { error = "该参数是 16 位整数（翻转/列表序号常用）"; return false; } value = (short)iv; return true; }
            if (t == typeof(int)) { if (!SopJsonInt(v, out iv)) { error = "该参数是整数"; return false; } value = iv; return true; }
            // Long parameters go through the Int32 parser, so only values in that range are
            // accepted.
            if (t == typeof(long)) { if (!SopJsonInt(v, out iv)) { error = "该参数是整数"; return false; } value = (long)iv; return true; }
            if (t == typeof(bool))
            {
                bool bv;
                // Booleans never fail: JSON true, a nonzero number or the string "true" in any
                // case gives true, while false, null, "yes" and every other input give false.
                if (v.ValueKind == JsonValueKind.True) bv = true;
                else if (v.ValueKind == JsonValueKind.Number) bv = v.GetDouble() != 0;
                else if (v.ValueKind == JsonValueKind.String) bv = ((v.GetString() ?? "").Trim().ToLowerInvariant() == "true");
                else bv = false;
                value = bv; return true;
            }
            if (t == typeof(string))
            {
                value = v.ValueKind == JsonValueKind.String ? v.GetString() : (object)(v.GetRawText());
                return true;
            }
            // Types not handled above get the same string-or-raw-text value as string parameters.
            value = v.ValueKind == JsonValueKind.String ? v.GetString() : (object)(v.GetRawText());
            return true;
        }

        private static bool SopPtEq(Point3d a, Point3d b, double tol = GeomTolAng)
        {
            // This is a per-axis box test, not a distance, so points that differ by exactly tol on
            // every axis still compare equal.
            return Math.Abs(a.X - b.X) <= tol && Math.Abs(a.Y - b.Y) <= tol && Math.Abs(a.Z - b.Z) <= tol;
        }

        // ==================================================================
        //  文字样式 / 标注样式
        // ==================================================================

        private static bool StyNum(JsonElement p, string key, out double value)
        {
            value = 0;
            JsonElement el;
            // A missing key or any non-number returns false with value 0.
            if (!p.TryGetProperty(key, out el)) return false;
            if (el.ValueKind != JsonValueKind.Number) return false;   // 宽度系数给 "1.2" 字符串 = 输入错
            value = el.GetDouble();
            return true;
        }

        private static bool StyFlag(JsonElement p, string key, bool def)
        {
            JsonElement el;
            // A missing key gives def; a present null, or the string "false", counts as true.
            if (!p.TryGetProperty(key, out el)) return def;
            return el.ValueKind != JsonValueKind.False;   // 除 false 外都算真
        }

        /// <summary>
        /// Same swallow pattern as the Sop helpers, but failures become null, which serializes as
        /// JSON null.
        /// </summary>
        private static string StySafeStr(Func<string> f) { try { return f(); } catch { return null; } }
        private static double? StySafeD(Func<double> f) { try { return f(); } catch { return null; } }
        private static int? StySafeI(Func<int> f) { try { return f(); } catch { return null; } }
        private static bool? StySafeB(Func<bool> f) { try { return f(); } catch { return null; } }

        private static double[] StyV3(Vector3d v) { return new[] { v.X, v.Y, v.Z }; }

        private static object StyBox(Extents3d e)
        {
            // size is max minus min on each axis, so extents from (0,0,0) to (10,4,0) give
            // [10,4,0].
            return new
            {
                min = P3(e.MinPoint),
                max = P3(e.MaxPoint),
                size = new[] { e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y, e.MaxPoint.Z - e.MinPoint.Z }
            };
        }

        /// <summary>把 JSON 文本解析成独立于文档的 JsonElement。</summary>
        private static JsonElement StyArg(string json)
        {
            // Clone copies the root into memory it owns, because disposing the JsonDocument at the
            // end of the using releases the buffer that the original element reads from.
            using (var doc = JsonDocument.Parse(json))
                return doc.RootElement.Clone();
        }

        /// <summary>把结果（JSON 文本或对象）转成独立于文档的 JsonElement。</summary>
        private static JsonElement StyToJson(object result)
        {
            var json = result as string;
            // A non-empty string result is taken as JSON text already; any other result is
            // serialized first, then parsed and cloned the same way.
            if (string.IsNullOrEmpty(json)) json = JsonSerializer.Serialize(result);
            using (var doc = JsonDocument.Parse(json))
                return doc.RootElement.Clone();
        }

        private static int StyJsInt(JsonElement e, string name, int def = 0)
        {
            // Returns def for a non-object, a missing key or a non-number.
            if (e.ValueKind != JsonValueKind.Object) return def;
            JsonElement v;
            if (!e.TryGetProperty(name, out v)) return def;
            if (v.ValueKind != JsonValueKind.Number) return def;
            return v.GetInt32();
        }

        private static string StyJsStr(JsonElement e, string name)
        {
            // Only JSON strings are returned; numbers and other kinds give null rather than their
            // text.
            if (e.ValueKind != JsonValueKind.Object) return null;
            JsonElement v;
            if (!e.TryGetProperty(name, out v)) return null;
            if (v.ValueKind != JsonValueKind.String) return null;
            return v.GetString();
        }

        private static object StyFail(string kind, string message, string hint = null)
        {
            return new { ok = false, kind = kind, message = message, hint = hint };
        }

        /// <summary>样式记录的名字；空 id 或读不到 → null。</summary>
        private static string StyNameOf(Transaction tr, ObjectId id)
        {
            if (id.IsNull) return null;
            // The cast to SymbolTableRecord works for records of any symbol table, so this one
            // helper names both text and dimension styles; any failure to open or cast gives null.
            try { return ((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name; }
            catch { return null; }
        }

        /// <summary>
        /// 列文字样式表：名 / 主字体 FileName / 大字体 BigFontFileName / TextSize /
        /// XScale / ObliquingAngle / IsShapeFile / IsVertical + 当前工作样式（Database.Textstyle）。
        /// obliquing 单位是**弧度**。
        /// </summary>
        public object TextStyleList(JsonElement args)
        {
            return RunInDoc(delegate()
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return StyFail("no_document", "没有打开的图纸", null);
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    // Textstyle is the id of the current text style; it is compared with each
                    // record id for isCurrent and resolved to a name after the loop.
                    var current = db.Textstyle;
                    var items = new List<object>();
                    foreach (ObjectId id in tst)
                    {
                        // Each property read below is wrapped, so a style whose font file or other
                        // value cannot be read still appears, with null in that field.
                        var tsr = tr.GetObject(id, OpenMode.ForRead) as TextStyleTableRecord;
                        if (tsr == null) continue;
                        items.Add(new
                        {
                            name = tsr.Name,
                            fontFile = StySafeStr(() => tsr.FileName),
                            bigFontFile = StySafeStr(() => tsr.BigFontFileName),
                            height = StySafeD(() => tsr.TextSize),       // 0 = 每次 TEXT 询问高度
                            width = StySafeD(() => tsr.XScale),          // 宽度系数
                            obliquing = StySafeD(() => tsr.ObliquingAngle),   // 弧度
                            isShapeFile = StySafeB(() => tsr.IsShapeFile),
                            isVertical = StySafeB(() => tsr.IsVertical),
                            isCurrent = id == current
                        });
                    }
                    // The current name is resolved from its id after the loop and stays null if
                    // the id is null or cannot be opened.
                    var currentName = StyNameOf(tr, current);
                    // The commit ends a read-only transaction; nothing in the drawing was changed.
                    tr.Commit();
                    return (object)new { ok = true, count = items.Count, current = currentName, items = items };
                }
            });
        }

        /// <summary>
        /// 列标注样式：DIMSCALE / DIMTXT / DIMASZ / DIMLUNIT / DIMDEC / DIMPOST / DIMLFAC +
        /// 文字样式（DIMTXSTY 的名字）+ 当前标注样式。
        /// </summary>
        public object DimStyleList(JsonElement args)
        {
            return RunInDoc(delegate()
            {
                var doc = AcadApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return StyFail("no_document", "没有打开的图纸", null);
                var db = doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
                    // Dimstyle is the id of the current dimension style and is matched against
                    // each record id for isCurrent.
                    var current = db.Dimstyle;
                    var items = new List<object>();
                    foreach (ObjectId id in dst)
                    {
                        var dsr = tr.GetObject(id, OpenMode.ForRead) as DimStyleTableRecord;
                        if (dsr == null) continue;
                        items.Add(new
                        {
                            name = dsr.Name,
                            dimScale = StySafeD(() => dsr.Dimscale),
                            dimTxt = StySafeD(() => dsr.Dimtxt),
                            dimAsz = StySafeD(() => dsr.Dimasz),
                            dimLunit = StySafeI(() => dsr.Dimlunit),
                            dimDec = StySafeI(() => dsr.Dimdec),
                            dimPost = StySafeStr(() => dsr.Dimpost),
                            dimLfac = StySafeD(() => dsr.Dimlfac),
                            textStyle = StyNameOf(tr, StySafeIdOf(() => dsr.Dimtxsty)),
                            isCurrent = id == current
                        });
                    }
                    var currentName = StyNameOf(tr, current);
                    tr.Commit();
                    return (object)new { ok = true, count = items.Count, current = currentName, items = items };
                }
            });
        }

        /// <summary>
        /// Returns ObjectId.Null on any exception, which StyNameOf maps to a null name.
        /// </summary>
        private static ObjectId StySafeIdOf(Func<ObjectId> f) { try { return f(); } catch { return ObjectId.Null; } }
    }
}
