/*
 * Provides the maintenance routines that walk every entity in the current space, read the
 * component tag under each payload app, and rewrite tags through Model3DXData while leaving
 * geometry, layers and line weights untouched. Migrate and EnsureTypes attach a type id to each
 * tag and add records to Model3DTypeLibrary inside the same transaction. FixIds uses one read-only
 * transaction to collect global ids, then a second transaction to rewrite the duplicate or missing
 * ones. SurveyTypes and SetCodes report on the type library and edit it, and the remaining methods
 * move the type library and the code catalog to and from UTF-8 JSON files. Each public routine
 * returns a result object or an out error instead of letting exceptions escape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>工程数据维护：旧数据迁移 / 类型库初始化 / 障碍检查。</summary>
public static class QtoMaintenance
{
    /// <summary>
    /// Counters for one Migrate run; a tag adds to Scanned and then to at most one of AlreadyV2,
    /// SkippedNoKind, Migrated or Failed.
    /// </summary>
    public sealed class MigrationResult
    {
        /// <summary>
        /// Counts are per tag, not per entity: an entity tagged under two payload apps adds 2 to
        /// Scanned.
        /// </summary>
        public int Scanned; public int AlreadyV2; public int Migrated;
        public int TypesCreated; public int SkippedNoKind; public int Failed;
        public readonly List<string> Notes = new List<string>();
        public override string ToString() =>
            $"扫描 {Scanned} 个构件：已是 Q2 {AlreadyV2}、迁移 {Migrated}、"
          + $"新建类型 {TypesCreated}、无 kind 跳过 {SkippedNoKind}、失败 {Failed}";
    }

    /// <summary>
    /// Tags with a blank kind add to Scanned but to none of Ok, Created or Failed, so the shown
    /// counts can sum to less than Scanned.
    /// </summary>
    public sealed class InitResult
    {
        public int Scanned; public int Created; public int Ok; public int Failed;
        /// <summary>
        /// Filled only with the message of an exception that aborts the whole run.
        /// </summary>
        public readonly List<string> Missing = new List<string>();
        public override string ToString() =>
            $"扫描 {Scanned} 个构件：已就绪 {Ok}、补建类型 {Created}、失败 {Failed}";
    }

    /// <summary>把 Q1 构件翻成 Q2：XData 升版 + 补 typeId；类型定义沉到类型库。同一码列表复用同一类型。</summary>
    public static MigrationResult Migrate(Database db)
    {
        var result = new MigrationResult();
        if (db == null) return result;
        try
        {
            // Every write below shares this transaction, so if anything throws outside the per-tag
            // catch, the uncommitted transaction is disposed and no tag or type change is kept.
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            // Returning here ends the method without a commit.
            if (ms == null) return result;

            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (e == null) continue;

                // Each payload app is read on its own, so one entity can be migrated several
                // times, once per app that carries a tag.
                foreach (var appName in CadData.PayloadApps)
                {
                    if (!Model3DXData.TryRead(e, appName, out var tag)) continue;
                    result.Scanned++;

                    // Only tags that are both V2 and already have a type id are left alone, so a
                    // V2 tag with a blank type id is migrated again.
                    if (tag.IsV2 && !string.IsNullOrWhiteSpace(tag.TypeId)) { result.AlreadyV2++; continue; }
                    if (string.IsNullOrWhiteSpace(tag.Kind)) { result.SkippedNoKind++; continue; }

                    try
                    {
                        // 编码取自图元上的量记录，去重时忽略大小写
                        var codes = QuantityTag.ReadRecords(e)
                            .SelectMany(r => new[] { r.ItemCode })
                            .Where(cd => !string.IsNullOrWhiteSpace(cd))
                            .Distinct(System.StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // When the entity has no item codes, this default type is what gets
                        // written to the tag.
                        var typeId = Model3DTypeLibrary.EnsureDefaultType(tr, db, appName, tag.Kind!, tag.Kind!);
                        if (codes.Count > 0)
                        {
                            var industry = Model3DTypeLibrary.IndustryOf(appName);
                            var title = "迁移自 Q1：" + tag.Code;
                            // With codes, the type id is built from industry, normalised kind and
                            // the sanitised first code, for example kind "Slab" and first code
                            // "010503002" give "<industry>.slab.010503002".
                            var candidate = industry + "." + QtoMaintenance.NormalizeKind(tag.Kind!) + "."
                                          + QtoMaintenance.Sanitize(codes[0]);
                            // The candidate is keyed on the first code alone, so a later entity
                            // with the same first code reuses this record even if its other codes
                            // differ, and the existing record's code list is not overwritten.
                            if (Model3DTypeLibrary.Get(tr, db, candidate) == null)
                            {
                                Model3DTypeLibrary.Put(tr, db, new Model3DTypeRecord
                                {
                                    TypeId = candidate, Kind = NormalizeKind(tag.Kind!), Title = title,
                                    Codes = codes
                                });
                                result.TypesCreated++;
                            }
                            // The candidate replaces the default id even when the record already
                            // existed and was not created here.
                            typeId = candidate;
                        }

                        // The entity is upgraded to write mode only now, so entities that are
                        // skipped stay open for read.
                        var w = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        Model3DXData.Rewrite(w, appName, new Model3DTag
                        {
                            GlobalId = tag.GlobalId, Kind = tag.Kind, Code = tag.Code,
                            TypeId = typeId, PayloadJson = tag.Payload
                        });
                        // 几何 / 层 / 线宽完全不动 —— 只换工程数据的载体
                        result.Migrated++;
                    }
                    catch { result.Failed++; }
                }
            }
            // Tags that failed one at a time were only counted, so everything else in the run is
            // still committed.
            tr.Commit();
        }
        catch (Exception ex) { result.Notes.Add("迁移中止：" + ex.GetType().Name + " " + ex.Message); }

        // The note is added after the commit and is not added when the transaction aborted before
        // any tag was migrated.
        if (result.Migrated > 0)
            result.Notes.Add("已迁移的图元建议跑 `QTOCHECK` 核对：迁移只搬定义，不改几何");
        return result;
    }

    /// <summary>类型库初始化：扫描工程内所有构件，给没有 Q2 typeId 的补一条默认类型。</summary>
    public static InitResult EnsureTypes(Database db)
    {
        var result = new InitResult();
        if (db == null) return result;
        try
        {
            // The snapshot is taken before the loop and is not updated, so types created later in
            // this run are still absent from it and the Get check below prevents duplicate
            // records.
            var have = Model3DTypeLibrary.LoadAll(db);
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            if (ms == null) return result;

            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                catch { continue; }
                if (e == null) continue;

                foreach (var appName in CadData.PayloadApps)
                {
                    if (!Model3DXData.TryRead(e, appName, out var tag)) continue;
                    result.Scanned++;
                    if (string.IsNullOrWhiteSpace(tag.Kind)) continue;
                    // A tag passes only if its type id is set and that id exists in the library,
                    // so a dangling type id is treated like a missing one and rewritten.
                    if (!string.IsNullOrWhiteSpace(tag.TypeId) && have.ContainsKey(tag.TypeId)) { result.Ok++; continue; }

                    try
                    {
                        // Even when no record is created, the tag is rewritten with this default
                        // id, which replaces any dangling id the tag had.
                        var typeId = Model3DTypeLibrary.EnsureDefaultType(tr, db, appName, tag.Kind!, tag.Kind!);
                        // The record is created with an empty code list and a title that marks it
                        // for codes to be filled in later.
                        if (Model3DTypeLibrary.Get(tr, db, typeId) == null)
                        {
                            Model3DTypeLibrary.Put(tr, db, new Model3DTypeRecord
                            {
                                TypeId = typeId, Kind = NormalizeKind(tag.Kind!),
                                Title = tag.Kind + "（自动补建，待填清单编码）",
                                Codes = new List<string>()
                            });
                            result.Created++;
                        }
                        // The tag fields are copied unchanged except TypeId, so the global id and
                        // payload stay as they were.
                        var w = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                        Model3DXData.Rewrite(w, appName, new Model3DTag
                        {
                            GlobalId = tag.GlobalId, Kind = tag.Kind, Code = tag.Code,
                            TypeId = typeId, PayloadJson = tag.Payload
                        });
                    }
                    catch { result.Failed++; }
                }
            }
            tr.Commit();
        }
        catch (Exception ex) { result.Missing.Add(ex.GetType().Name + "：" + ex.Message); }
        return result;
    }

    /// <summary>
    /// AlreadyOk covers the first holder of each global id, Assigned covers tags that had none, and
    /// Renamed covers later copies of an id that is already taken.
    /// </summary>
    public sealed class FixIdResult
    {
        public int Scanned; public int AlreadyOk; public int Assigned; public int Renamed; public int Failed;
        public override string ToString() =>
            $"扫描 {Scanned} 个构件：正常 {AlreadyOk}、补齐 {Assigned}、重排重复 {Renamed}、失败 {Failed}";
    }

    /// <summary>图元身份修复：给漏 UUID 的补上，给重复的重排。几何不动。</summary>
    public static FixIdResult FixIds(Database db)
    {
        var result = new FixIdResult();
        if (db == null) return result;

        // 先扫一遍记下每份的 handle 与 UUID
        var found = new List<(ObjectId id, string app, string gid)>();
        // Maps each global id to the "app|handle" key of the first tag seen with it; ids are
        // compared without regard to case, so "ABC" and "abc" count as duplicates.
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var tr0 = db.TransactionManager.StartTransaction();
            var ms0 = (BlockTableRecord)tr0.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            if (ms0 == null) return result;
            foreach (ObjectId id in ms0)
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr0.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { continue; }
                if (e == null) continue;
                foreach (var app in CadData.PayloadApps)
                {
                    if (!Model3DXData.TryRead(e, app, out var tag0)) continue;
                    result.Scanned++;
                    // A null global id is stored as empty so the next passes can test it with
                    // IsNullOrWhiteSpace.
                    found.Add((id, app, tag0.GlobalId ?? string.Empty));
                }
            }
            tr0.Commit();
        }
        catch { result.Failed++; return result; }

        // 按扫描顺序：先扫到的那份占 UUID，其余的换新。
        foreach (var f in found)
        {
            if (string.IsNullOrWhiteSpace(f.gid)) continue;
            // Because only the first insert is kept, if three tags carry id "A", the first one
            // scanned owns "A" and the other two get new ids.
            if (!seen.ContainsKey(f.gid)) seen[f.gid] = f.app + "|" + f.id.Handle.ToString();
        }
        // first-wins 由 seen 字典保证占位：第一个写进去的那份拿原 UUID

        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            foreach (var f in found)
            {
                // The key includes the app name, so the same entity tagged under two apps with one
                // id keeps it only for the app scanned first.
                bool firstWins = !string.IsNullOrWhiteSpace(f.gid) &&
                    string.Equals(seen[f.gid], f.app + "|" + f.id.Handle.ToString(), StringComparison.OrdinalIgnoreCase);
                if (!string.IsNullOrWhiteSpace(f.gid) && firstWins) { result.AlreadyOk++; continue; }

                try
                {
                    var e0 = (Entity)tr.GetObject(f.id, OpenMode.ForRead);
                    if (!Model3DXData.TryRead(e0, f.app, out var old)) continue;
                    // Each rewrite draws a fresh id from Model3DGlobalId.New, while kind, code,
                    // type id and payload are carried over as they are.
                    var gid = Model3DGlobalId.New();
                    var w = (Entity)tr.GetObject(f.id, OpenMode.ForWrite);
                    Model3DXData.Rewrite(w, f.app, new Model3DTag
                    {
                        GlobalId = gid, Kind = old.Kind, Code = old.Code,
                        TypeId = old.TypeId, PayloadJson = old.Payload
                    });
                    // The id recorded during the first scan decides which counter is bumped, not
                    // the id that is read again here.
                    if (string.IsNullOrWhiteSpace(f.gid)) result.Assigned++; else result.Renamed++;
                }
                catch { result.Failed++; }
            }
            tr.Commit();
        }
        catch { result.Failed++; }
        return result;
    }

    /// <summary>
    /// Returns the number of type records, which comes from a second library load after the file is
    /// written; on any exception it returns 0 and puts the exception type and message in error.
    /// </summary>
    public static int ExportTypes(Database db, string path, out string error)
    {
        error = null;
        try
        {
            var json = Model3DTypeLibrary.ExportJson(db);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            File.WriteAllText(path, json, new UTF8Encoding(false));
            // The directory is created first when it does not exist, and the JSON is written
            // without a byte-order mark.
            return Model3DTypeLibrary.LoadAll(db).Count;
        }
        catch (Exception ex) { error = ex.GetType().Name + "：" + ex.Message; return 0; }
    }

    /// <summary>
    /// Returns the count from ImportJson, or 0 with error set when the file is missing or an
    /// exception is thrown; rejected stays 0 in the error cases.
    /// </summary>
    public static int ImportTypes(Database db, string path, out int rejected, out string error)
    {
        rejected = 0; error = null;
        try
        {
            if (!File.Exists(path)) { error = "文件不存在：" + path; return 0; }
            return Model3DTypeLibrary.ImportJson(db, File.ReadAllText(path), out rejected);
        }
        catch (Exception ex) { error = ex.GetType().Name + "：" + ex.Message; return 0; }
    }

    /// <summary>扫描图面上的构件：算出每个 typeId 的用量，类型库里没有的引用单独计数。</summary>
    public static List<TypeUsage> SurveyTypes(Database db, out int danglingTypeRefs)
    {
        // Every library type is seeded with zero uses so that unused types still appear in the
        // report.
        var usage = new Dictionary<string, TypeUsage>(StringComparer.OrdinalIgnoreCase);
        danglingTypeRefs = 0;
        foreach (var kv in Model3DTypeLibrary.LoadAll(db))
            usage[kv.Key] = new TypeUsage { Record = kv.Value, Entities = 0 };

        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            if (ms == null) return usage.Values.ToList();
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; } catch { continue; }
                if (e == null) continue;
                foreach (var app in CadData.PayloadApps)
                {
                    if (!Model3DXData.TryRead(e, app, out var tag)) continue;
                    if (string.IsNullOrWhiteSpace(tag.TypeId)) continue;
                    // A type id that no library record matches is counted as dangling instead of
                    // being added to the list.
                    if (usage.TryGetValue(tag.TypeId, out var u)) u.Entities++;
                    else danglingTypeRefs++;
                }
            }
            tr.Commit();
        }
        catch { }
        var list = usage.Values.ToList();
        // 没编码的在前（待办），再按 typeId
        list.Sort((left, right) =>
        {
            // Comparing right to left sorts types with missing codes (true) ahead of coded ones,
            // and ties are broken by ordinal type id, so "A.x" sorts before "a.x".
            var c = right.MissingCodes.CompareTo(left.MissingCodes);
            return c != 0 ? c : string.CompareOrdinal(left.Record?.TypeId ?? "", right.Record?.TypeId ?? "");
        });
        return list;
    }

    public sealed class TypeUsage
    {
        public Model3DTypeRecord Record { get; set; }
        public int Entities { get; set; }
        /// <summary>
        /// A null code list and an empty one both count as missing.
        /// </summary>
        public bool MissingCodes => Record?.Codes == null || Record.Codes.Count == 0;
        public override string ToString() =>
            $"{Record?.TypeId}（{Record?.Kind}，{Entities} 个图元，"
            + (MissingCodes ? "**缺清单编码**" : string.Join("+", Record!.Codes!)) + "）";
    }

    /// <summary>
    /// Before and After let the caller show the change; After is left empty unless Ok is true.
    /// </summary>
    public sealed class SetCodesResult
    {
        public bool Ok { get; set; }
        public string TypeId { get; set; }
        public List<string> Before { get; set; } = new List<string>();
        public List<string> After { get; set; } = new List<string>();
        public bool Created { get; set; }
        public List<string> Unknown { get; set; } = new List<string>();
        public string Note { get; set; }
        public override string ToString()
        {
            if (!Ok) return TypeId + "：失败 —— " + Note;
            var before = Before.Count == 0 ? "（空）" : string.Join("+", Before);
            var after = After.Count == 0 ? "（空）" : string.Join("+", After);
            return $"{TypeId}：{before} → {after}"
                 + (Created ? "，新建类型" : string.Empty)
                 + (Unknown.Count > 0 ? "，**清单库未收录 " + string.Join("/", Unknown) + "**（已写入，但该条算不出）" : string.Empty);
        }
    }

    /// <summary>原地改类型的清单编码列表，构件上的 typeId 不变。类型不存在时按给定 kind 新建。
    /// 清单库未收录的编码照样写入，但记在 Unknown 里。</summary>
    public static SetCodesResult SetCodes(Database db, string typeId, string kind, IEnumerable<string> codes)
    {
        var result = new SetCodesResult { TypeId = (typeId ?? string.Empty).Trim() };
        // The type id is trimmed first, so a whitespace-only id is rejected here too.
        if (db == null || result.TypeId.Length == 0) { result.Note = "缺少 typeId"; return result; }

        // Codes are trimmed and de-duplicated without regard to case, and the first spelling is
        // kept, so "a1, A1 ,b2" becomes ["a1", "b2"].
        var list = (codes ?? Enumerable.Empty<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        QtoCatalog.EnsureLoaded(db);
        foreach (var code in list)
        {
            // The catalog lookup only marks unknown codes; they are still written to the type.
            if (QtoCatalog.Find(code) == null) result.Unknown.Add(code);
        }

        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var existing = Model3DTypeLibrary.Get(tr, db, result.TypeId);
            // Before is a copy, so it keeps the old codes after rec.Codes is replaced below.
            result.Before = existing?.Codes != null ? new List<string>(existing.Codes) : new List<string>();
            var rec = existing ?? new Model3DTypeRecord { TypeId = result.TypeId, Kind = NormalizeKind(kind), Title = result.TypeId, Codes = new List<string>() };
            // A new type needs a kind that is not blank after normalising; returning here skips
            // the commit, so nothing is stored.
            if (existing == null) { if (string.IsNullOrWhiteSpace(rec.Kind)) { result.Note = "类型不存在，且未给 kind，无法新建"; return result; } result.Created = true; }
            rec.Codes = list;
            // When Put returns false, the early return also leaves the transaction uncommitted.
            if (!Model3DTypeLibrary.Put(tr, db, rec)) { result.Note = "写入类型库失败"; return result; }
            tr.Commit();
        }
        catch (Exception ex) { result.Note = ex.GetType().Name + "：" + ex.Message; return result; }
        // After and Ok are set only once the commit has succeeded.
        result.After = list;
        result.Ok = true;
        return result;
    }

    /// <summary>把输入的编码文本拆成编码列表。</summary>
    public static List<string> ParseCodes(string text)
    {
        // 分隔符主流是半角逗号，中文逗号／顿号顺手兼容 —— 别让输入法把用户绊住
        return (text ?? string.Empty)
            .Split(new[] { ',', '，', ';', '；', '、', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
    }

    /// <summary>
    /// Returns the catalog entry count; ruleSetId is handed back so the caller can report which
    /// rule set was exported, and on an exception it returns 0 with error set.
    /// </summary>
    public static int ExportCatalog(Database db, string path, out string ruleSetId, out string error)
    {
        ruleSetId = null; error = null;
        try
        {
            QtoCatalog.EnsureLoaded(db);
            // When the drawing has no rule-set id stored, the fixed id in the literal is used.
            ruleSetId = Model3DTypeLibrary.GetRuleSetId(db) ?? "GB50854-2013";
            var json = QtoCatalog.ExportJson(ruleSetId);
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            File.WriteAllText(path, json, new UTF8Encoding(false));
            return QtoCatalog.Count;
        }
        catch (Exception ex) { error = ex.GetType().Name + "：" + ex.Message; return 0; }
    }

    /// <summary>
    /// Example: " Wall-Type A" becomes "wall_type_a".
    /// </summary>
    private static string NormalizeKind(string kind) =>
        (kind ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', and underscores at either end are
    /// removed, so " 01-02 A." gives "01_02_a".
    /// </summary>
    private static string Sanitize(string text)
    {
        var sb = new StringBuilder();
        var lower = (text ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var ch in lower)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.ToString().Trim('_');
    }
}
