/*
 * Persists the component type library, the user options and the active rule-set id inside the
 * drawing's named objects dictionary, each as text in Xrecords. Type records live in a
 * CADQTO_TYPES sub-dictionary, one Xrecord of JSON per typeId, while options and the rule-set id
 * sit directly under the root. Readers either open their own transaction or use the caller's, and
 * most public entry points turn failures into null, empty or default results instead of throwing.
 * Put, PutOptions, SetRuleSetId and EnsureDefaultType never commit, so the caller's commit makes
 * their writes persist. ExportJson and ImportJson move the library through a TypeLibraryFile
 * envelope.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>类型化构件模型库记录：一个型号一条（名称/截面/材料/编号），
/// 存于命名对象辞典 CADQTO_TYPES 下。</summary>
public sealed class Model3DTypeRecord
{
    /// <summary>类型身份键（默认类型为 行业.kind）；导入时去首尾空白后按此键 upsert。</summary>
    [JsonPropertyName("typeId")]
    public string TypeId { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    /// <summary>构件工程词族（如 wall/column/beam），经 Model3DXData.Normalize 归一。</summary>
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;

    [JsonPropertyName("section")]
    public string? Section { get; set; }

    [JsonPropertyName("material")]
    public string? Material { get; set; }

    /// <summary>构件编号列表。</summary>
    [JsonPropertyName("codes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string> Codes { get; set; } = new();
}

/// <summary>用户偏好（非身份）：导出是否写 GlobalId、选用的规则套组。独立于类型记录，
/// 避免把「这张图怎么导出」伪装成「这个型号是什么」。</summary>
public sealed class Model3DOptions
{
    /// <summary>导出构件时是否写 GlobalId（默认关）。</summary>
    [JsonPropertyName("emitGlobalId")]
    public bool EmitGlobalId { get; set; }

    /// <summary>选用的规则套组 id。</summary>
    [JsonPropertyName("ruleSetId")]
    public string? RuleSetId { get; set; }
}

public static class Model3DTypeLibrary
{
    /// <summary>
    /// Name of the sub-dictionary under the named objects dictionary that holds one Xrecord per
    /// type.
    /// </summary>
    public const string DictionaryKey = "CADQTO_TYPES";
    /// <summary>
    /// OptionsKey and RuleSetKey name Xrecords that sit directly in the root dictionary, not inside
    /// the types sub-dictionary.
    /// </summary>
    public const string OptionsKey = "CADQTO_OPTIONS";
    public const string RuleSetKey = "CADQTO_RULESET";
    /// <summary>
    /// Shared by every read and write: camelCase names, case-insensitive property matching on read,
    /// and null properties omitted on write.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // 中文直存，不转义：外部消费方要读懂型号名
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Copies every setting from Json and adds indentation; only ExportJson uses it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonIndented = new(Json) { WriteIndented = true };

    /// <summary>库导入导出文件（cadqto.types/1）：Types 必填；RuleSetId 可选（导出时带出当前规则套组）。</summary>
    public sealed class TypeLibraryFile
    {
        [JsonPropertyName("schema")]
        public string Schema { get; set; } = "cadqto.types/1";

        [JsonPropertyName("ruleSetId")]
        public string? RuleSetId { get; set; }

        [JsonPropertyName("types")]
        public List<Model3DTypeRecord> Types { get; set; } = new();
    }

    /// <summary>
    /// Opens and commits its own read transaction; any failure, including a corrupt record, yields
    /// null.
    /// </summary>
    public static Model3DTypeRecord? Get(Database db, string typeId)
    {
        if (db is null || string.IsNullOrWhiteSpace(typeId))
        {
            return null;
        }
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var rec = Get(tr, db, typeId); // 同事务重载，别二次开库
            tr.Commit();
            return rec;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>同事务重载：调用方已开事务时用 tr，避免二次开库。</summary>
    public static Model3DTypeRecord? Get(Transaction tr, Database db, string typeId)
    {
        if (tr is null || db is null || string.IsNullOrWhiteSpace(typeId))
        {
            return null;
        }
        try
        {
            // createIfMissing false keeps a pure read from adding the types dictionary to a
            // drawing that has none.
            var nod = GetTable(tr, db, OpenMode.ForRead, createIfMissing: false);
            // The key is used exactly as passed, with no trimming.
            if (nod is null || !nod.Contains(typeId))
            {
                return null;
            }
            // If the entry under the key is not an Xrecord, the cast throws and the catch turns
            // that into null.
            var xrec = (Xrecord)tr.GetObject(nod.GetAt(typeId), OpenMode.ForRead);
            var text = ReadText(xrec);
            return string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<Model3DTypeRecord>(text, Json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Result keys come from the TypeId inside each JSON record, not from the dictionary entry
    /// name, and compare case-insensitively; a later entry with the same TypeId replaces an earlier
    /// one.
    /// </summary>
    public static Dictionary<string, Model3DTypeRecord> LoadAll(Database db)
    {
        var result = new Dictionary<string, Model3DTypeRecord>(System.StringComparer.OrdinalIgnoreCase);
        if (db is null)
        {
            return result;
        }
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var nod = GetTable(tr, db, OpenMode.ForRead, createIfMissing: false);
            if (nod is not null)
            {
                foreach (DBDictionaryEntry entry in nod)
                {
                    // The per-entry try lets one unreadable or non-Xrecord entry be skipped
                    // without losing the rest.
                    try
                    {
                        var xrec = (Xrecord)tr.GetObject(entry.Value, OpenMode.ForRead);
                        var text = ReadText(xrec);
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            continue;
                        }
                        var rec = JsonSerializer.Deserialize<Model3DTypeRecord>(text, Json);
                        if (rec is not null && !string.IsNullOrWhiteSpace(rec.TypeId))
                        {
                            result[rec.TypeId] = rec;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            tr.Commit();
        }
        catch
        {
        }
        // If something outside the per-entry guard fails, whatever was collected up to that point
        // is still returned.
        return result;
    }

    /// <summary>按 typeId 写入（新增或覆盖）；返回是否成功。</summary>
    public static bool Put(Transaction tr, Database db, Model3DTypeRecord record)
    {
        if (tr is null || db is null || record is null || string.IsNullOrWhiteSpace(record.TypeId))
        {
            return false;
        }
        try
        {
            // Creates the types dictionary on first write inside the caller's transaction; nothing
            // here commits.
            var nod = GetTable(tr, db, OpenMode.ForWrite, createIfMissing: true);
            if (nod is null)
            {
                return false;
            }
            Xrecord xrec;
            if (nod.Contains(record.TypeId))
            {
                // Opened for read and upgraded only if this transaction does not already have it
                // open for write.
                xrec = (Xrecord)tr.GetObject(nod.GetAt(record.TypeId), OpenMode.ForRead);
                if (!xrec.IsWriteEnabled) xrec.UpgradeOpen();
            }
            else
            {
                xrec = new Xrecord();
                // SetAt followed by AddNewlyCreatedDBObject makes the new Xrecord owned by the
                // dictionary and part of the transaction, so aborting the transaction discards it.
                nod.SetAt(record.TypeId, xrec);
                tr.AddNewlyCreatedDBObject(xrec, true);
            }
            // The whole record is re-serialized, so an upsert replaces every stored field, not
            // just the ones that changed.
            WriteText(xrec, JsonSerializer.Serialize(record, Json));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>确保某行业某构件至少有一条默认类型（typeId=行业.kind）；返回 typeId。</summary>
    public static string EnsureDefaultType(Transaction tr, Database db, string appId, string kind, string title)
    {
        if (tr is null || db is null || string.IsNullOrWhiteSpace(kind))
        {
            return string.Empty;
        }
        // Example: appId "CADQTO_MEP" with kind "pipe" gives "mep." followed by the normalized
        // kind; a blank appId gives the prefix "generic.".
        var industry = IndustryOf(appId);
        var typeId = $"{industry}.{Model3DXData.Normalize(kind)}";
        try
        {
            var nod = GetTable(tr, db, OpenMode.ForWrite, createIfMissing: true);
            if (nod is null)
            {
                return typeId;
            }
            // An existing record is kept as it is; its title is not updated to the passed title.
            if (nod.Contains(typeId))
            {
                return typeId;
            }
            var record = new Model3DTypeRecord { TypeId = typeId, Kind = Model3DXData.Normalize(kind), Title = title, Codes = [] };
            var xrec = new Xrecord();
            nod.SetAt(typeId, xrec);
            tr.AddNewlyCreatedDBObject(xrec, true);
            WriteText(xrec, JsonSerializer.Serialize(record, Json));
            return typeId;
        }
        catch
        {
            // The typeId is returned even when the write failed or the dictionary could not be
            // opened, so a non-empty result does not prove the record exists.
            return typeId;
        }
    }

    public static List<string> ListTypeIds(Database db)
    {
        var ids = new List<string>();
        foreach (var pair in LoadAll(db))
        {
            ids.Add(pair.Key);
        }
        // Ordinal case-insensitive sort, the same order ExportJson uses.
        ids.Sort(System.StringComparer.OrdinalIgnoreCase);
        return ids;
    }

    /// <summary>库 JSON 文件 I/O（工具库按工程导出/导入）。版本 schema=cadqto.types/1：
    /// { ruleSetId?, types: [...] }。导出带出当前活动规则套组 id，类型按 typeId 排序。</summary>
    public static string ExportJson(Database db)
    {
        var file = new TypeLibraryFile
        {
            RuleSetId = GetRuleSetId(db),
            Types = LoadAll(db).Values.OrderBy(t => t.TypeId, System.StringComparer.OrdinalIgnoreCase).ToList(),
        };
        return JsonSerializer.Serialize(file, JsonIndented);
    }

    /// <summary>按 typeId 的 Put 语义 upsert；record.Kind 必须合法；记录级容错：坏记录跳过计 rejected，整体不抛。
    /// 库文件的 ruleSetId 仅在工程当前无 ruleSetId 时补采用。返回导入成功条数。</summary>
    public static int ImportJson(Database db, string json, out int rejected)
    {
        // Reset first, so a caller reading rejected after an early return sees 0 or 1, never a
        // stale value.
        rejected = 0;
        if (db is null || string.IsNullOrWhiteSpace(json))
        {
            return 0;
        }
        TypeLibraryFile? file;
        try
        {
            file = JsonSerializer.Deserialize<TypeLibraryFile>(json, Json);
        }
        catch
        {
            // An unparseable file, or one without a types array, counts as a single rejection and
            // writes nothing.
            rejected++;
            return 0;
        }
        if (file?.Types is null)
        {
            rejected++;
            return 0;
        }
        var imported = 0;
        // All records share this one transaction, which commits at the end, so each Put only
        // stages its write.
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var src in file.Types)
        {
            // Checked before cleaning: a blank TypeId or a kind that fails IsValidKind is rejected
            // without touching the drawing.
            if (src is null || string.IsNullOrWhiteSpace(src.TypeId) || !IsValidKind(src.Kind))
            {
                rejected++;
                continue;
            }
            // 逐条清洗入库：TypeId 去首尾空白；Kind 归一；Codes 去空白、去重。
            src.TypeId = src.TypeId.Trim();
            src.Kind = Model3DXData.Normalize(src.Kind);
            // Example: codes ["A1", " a1 ", "", "B2"] become ["A1", "B2"], because blanks are
            // dropped, values are trimmed, and the first spelling is kept among case-insensitive
            // duplicates.
            src.Codes = (src.Codes ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            // A TypeId that repeats in the file is written again over the earlier one and counted
            // as imported each time.
            if (Put(tr, db, src))
            {
                imported++;
            }
            else
            {
                rejected++;
            }
        }
        // The file's rule set is adopted only when the drawing has none, so an import never
        // replaces an active rule set.
        if (!string.IsNullOrWhiteSpace(file.RuleSetId) && string.IsNullOrWhiteSpace(GetRuleSetId(db)))
        {
            SetRuleSetId(tr, db, file.RuleSetId);
        }
        tr.Commit();
        return imported;
    }

    /// <summary>
    /// Accepts a normalized kind of 1 to 32 characters made only of lowercase ASCII letters, digits
    /// and underscores; "shear_wall" passes, while a normalized value containing "-" or an
    /// uppercase letter fails.
    /// </summary>
    private static bool IsValidKind(string? kind)
    {
        var norm = Model3DXData.Normalize(kind);
        if (norm.Length == 0 || norm.Length > 32)
        {
            return false;
        }
        foreach (var ch in norm)
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_')
            {
                continue;
            }
            return false;
        }
        return true;
    }

    // ---------- 用户偏好（Options，非身份）----------

    /// <summary>读用户偏好；缺省（无记录/损坏）返回默认实例。</summary>
    public static Model3DOptions GetOptions(Database db)
    {
        if (db is null)
        {
            return new Model3DOptions();
        }
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var opt = GetOptions(tr, db); // 同事务重载
            tr.Commit();
            return opt;
        }
        catch
        {
            return new Model3DOptions();
        }
    }

    /// <summary>同事务重载：调用方已开事务。</summary>
    public static Model3DOptions GetOptions(Transaction tr, Database db)
    {
        if (tr is null || db is null)
        {
            return new Model3DOptions();
        }
        try
        {
            // Options are read from the root dictionary, not from the types sub-dictionary.
            var root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // A missing, blank or unparseable options record falls back to defaults: EmitGlobalId
            // false and no RuleSetId.
            return ReadOptions(root, tr) ?? new Model3DOptions();
        }
        catch
        {
            return new Model3DOptions();
        }
    }

    public static bool PutOptions(Transaction tr, Database db, Model3DOptions options)
    {
        if (tr is null || db is null || options is null)
        {
            return false;
        }
        try
        {
            // Root is opened for write even when the options Xrecord already exists, because a new
            // entry may have to be added.
            var root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            Xrecord xrec;
            if (root.Contains(OptionsKey))
            {
                xrec = (Xrecord)tr.GetObject(root.GetAt(OptionsKey), OpenMode.ForWrite);
            }
            else
            {
                xrec = new Xrecord();
                root.SetAt(OptionsKey, xrec);
                tr.AddNewlyCreatedDBObject(xrec, true);
            }
            // The whole object is serialized, so every stored option is replaced by the passed
            // instance's values.
            WriteText(xrec, JsonSerializer.Serialize(options, Json));
            return true;
        }
        catch
        {
            return false;
        }
    }

    // ---------- 规则套组工程保留辞典 ----------

    public static string? GetRuleSetId(Database db)
    {
        if (db is null)
        {
            return null;
        }
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!root.Contains(RuleSetKey))
            {
                tr.Commit();
                return null;
            }
            var xrec = (Xrecord)tr.GetObject(root.GetAt(RuleSetKey), OpenMode.ForRead);
            // The id is stored as plain text, not JSON; surrounding whitespace is trimmed, and a
            // blank value reads as null.
            var id = ReadText(xrec);
            tr.Commit();
            return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes in the caller's transaction without committing; null is stored as empty text, which
    /// GetRuleSetId then reports as null.
    /// </summary>
    public static bool SetRuleSetId(Transaction tr, Database db, string? ruleSetId)
    {
        if (tr is null || db is null)
        {
            return false;
        }
        try
        {
            var root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            Xrecord xrec;
            if (root.Contains(RuleSetKey))
            {
                xrec = (Xrecord)tr.GetObject(root.GetAt(RuleSetKey), OpenMode.ForWrite);
            }
            else
            {
                xrec = new Xrecord();
                root.SetAt(RuleSetKey, xrec);
                tr.AddNewlyCreatedDBObject(xrec, true);
            }
            WriteText(xrec, ruleSetId ?? string.Empty);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>appId（CADQTO_&lt;行业&gt;）→ 行业名（小写；为空时为 generic）。</summary>
    public static string IndustryOf(string appId)
    {
        var id = (appId ?? string.Empty).Trim();
        if (id.StartsWith("CADQTO_", System.StringComparison.OrdinalIgnoreCase))
        {
            // Strips the 7-character CADQTO_ prefix in any case: "CADQTO_Arch" gives "arch",
            // "CADQTO_" or null gives "generic", and an id without the prefix is only lowercased.
            id = id[7..];
        }
        return string.IsNullOrWhiteSpace(id) ? "generic" : id.ToLowerInvariant();
    }

    private static DBDictionary? GetTable(Transaction tr, Database db, OpenMode mode, bool createIfMissing)
    {
        // Root is upgraded only when a write or creation may follow, so read-only calls leave it
        // open for read.
        var root = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // Creation implies write mode even when the caller asked for ForRead.
        var upgrade = mode == OpenMode.ForWrite || createIfMissing;
        if (upgrade && !root.IsWriteEnabled)
        {
            root.UpgradeOpen();
        }
        DBDictionary nod;
        if (root.Contains(DictionaryKey))
        {
            nod = (DBDictionary)tr.GetObject(root.GetAt(DictionaryKey), OpenMode.ForRead);
            if (upgrade && !nod.IsWriteEnabled)
            {
                nod.UpgradeOpen();
            }
            return nod;
        }
        if (!createIfMissing)
        {
            // This is the only null return; exceptions go on to the caller's catch.
            return null;
        }
        nod = new DBDictionary();
        root.SetAt(DictionaryKey, nod);
        tr.AddNewlyCreatedDBObject(nod, true);
        return nod;
    }

    /// <summary>
    /// Called with the root named objects dictionary, where the options Xrecord lives; returns null
    /// for missing, blank or unparseable data.
    /// </summary>
    private static Model3DOptions? ReadOptions(DBDictionary nod, Transaction tr)
    {
        if (!nod.Contains(OptionsKey))
        {
            return null;
        }
        var xrec = (Xrecord)tr.GetObject(nod.GetAt(OptionsKey), OpenMode.ForRead);
        var text = ReadText(xrec);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<Model3DOptions>(text, Json);
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadText(Xrecord? xrec)
    {
        if (xrec is null)
        {
            return null;
        }
        ResultBuffer? buffer = null;
        try
        {
            // Joins every DxfCode.Text value in order and ignores other type codes, so text that
            // WriteText spread across several entries comes back whole.
            buffer = xrec.Data;
            if (buffer is null)
            {
                return null;
            }
            var sb = new StringBuilder();
            var en = buffer.GetEnumerator();
            while (en.MoveNext())
            {
                var tv = en.Current;
                if (tv.TypeCode == (short)DxfCode.Text && tv.Value is string s)
                {
                    sb.Append(s);
                }
            }
            // A record with no text reads as null, so callers treat it like a missing one.
            return sb.Length == 0 ? null : sb.ToString();
        }
        catch
        {
            return null;
        }
        finally
        {
            // The buffer returned by Data is disposed on every path.
            buffer?.Dispose();
        }
    }

    private static void WriteText(Xrecord xrec, string text)
    {
        var typed = new List<TypedValue>();
        // Each piece from Model3DXData.Chunk becomes its own Text entry; null text is written as
        // empty.
        foreach (var chunk in Model3DXData.Chunk(text ?? string.Empty))
        {
            typed.Add(new TypedValue((int)DxfCode.Text, chunk));
        }
        using var buffer = new ResultBuffer(typed.ToArray());
        // Assigning Data replaces all previous content of the Xrecord.
        xrec.Data = buffer;
    }
}
