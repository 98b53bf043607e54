/*
 * Persists connection relations between building elements as JSON text in an Xrecord under the
 * drawing's named objects dictionary, and rebuilds them from 3D solids. Load reads the record and
 * parses it, then drops rows with a blank end and repeats of an unordered pair. Save replaces the
 * whole record with the caller's list. Generate collects kinded solids from the current space in
 * one transaction and solves contacts outside it. It turns touching pairs and void-piercing pairs
 * into directed relations through catalogue rules, then rewrites the whole record through Save in
 * a second transaction, while BuildResult tallies each outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 连接关系落在图纸里（XRECORD 存在命名对象字典下，跟图一起走）。
    /// 读侧是「存储 → 你确认 → 再当计算依据」，**业务代码不现算、绕开确认**；
    /// 写侧整份写入：Save 写调用方给的全部关系，Generate 用生成结果整份重写。
    /// </summary>
    public static class QtoRelationsStore
    {
        /// <summary>
        /// Key of the Xrecord in the named objects dictionary; Load, Save and the context loader
        /// all go through it, so changing it leaves relations already saved in existing drawings
        /// unread.
        /// </summary>
        public const string DictionaryKey = "CADQTO_RELATIONS";

        /// <summary>
        /// Camel-case names on write, case-insensitive matching on read, nulls omitted so an empty
        /// Scope is not written, and non-ASCII text such as Chinese kinds kept unescaped.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        // ---------------- 读 ----------------
        public static List<QtoRelation> Load(Transaction tr, Database db)
        {
            // Null arguments, a missing key, blank text, a null Items list and any exception all
            // end in an empty list, never null.
            var list = new List<QtoRelation>();
            if (tr == null || db == null) return list;
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(DictionaryKey)) return list;
                var x = (Xrecord)tr.GetObject(nod.GetAt(DictionaryKey), OpenMode.ForRead);
                var text = ReadText(x);
                if (string.IsNullOrWhiteSpace(text)) return list;
                var file = JsonSerializer.Deserialize<QtoRelationFile>(text, Json);
                if (file?.Items == null) return list;
                // 同一对（不分方向）只留先出现的那一条
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in file.Items)
                {
                    if (r == null || string.IsNullOrWhiteSpace(r.From) || string.IsNullOrWhiteSpace(r.To)) continue;
                    var a = r.From.Trim().ToUpperInvariant();
                    var b = r.To.Trim().ToUpperInvariant();
                    // The key ignores order: From "b1", To "A2" and From "A2", To "B1" both give
                    // "A2|B1", so the second row is dropped and the first keeps its direction.
                    var key = string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
                    // The row is kept as stored, untrimmed and in its own case; only the key is
                    // normalized.
                    if (seen.Add(key)) list.Add(r);
                }
            }
            catch { /* 损坏/无权限 → 空 */ }
            return list;
        }

        /// <summary>
        /// Opens and commits its own read transaction; use the two-argument form when a transaction
        /// is already open.
        /// </summary>
        public static List<QtoRelation> Load(Database db)
        {
            if (db == null) return new List<QtoRelation>();
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                var list = Load(tr, db);
                tr.Commit();
                return list;
            }
            catch { return new List<QtoRelation>(); }
        }

        // ---------------- 写 ----------------
        /// <summary>整份写入（连接表量小，整写比打补丁稳）。调用方负责事务。</summary>
        public static bool Save(Transaction tr, Database db, IEnumerable<QtoRelation> relations)
        {
            if (tr == null || db == null) return false;
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                // Adding or replacing an entry needs the dictionary open for write; the upgrade is
                // skipped when the caller's transaction already opened it for write.
                if (!nod.IsWriteEnabled) nod.UpgradeOpen();
                Xrecord x;
                if (nod.Contains(DictionaryKey))
                {
                    x = (Xrecord)tr.GetObject(nod.GetAt(DictionaryKey), OpenMode.ForRead);
                    if (!x.IsWriteEnabled) x.UpgradeOpen();
                }
                else
                {
                    // A new Xrecord has to be set in the dictionary and registered with the
                    // transaction to be saved with the drawing; its data is filled in below.
                    x = new Xrecord();
                    nod.SetAt(DictionaryKey, x);
                    tr.AddNewlyCreatedDBObject(x, true);
                }
                // Null entries are dropped and a null sequence writes an empty list, so saving
                // nothing clears all stored relations.
                var file = new QtoRelationFile { Items = relations == null ? new List<QtoRelation>() : relations.Where(r => r != null).ToList() };
                WriteText(x, JsonSerializer.Serialize(file, Json));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Joins every Text-coded value in order, undoing the split done by WriteText; other codes
        /// are skipped, and no text gives null, which Load treats as no relations.
        /// </summary>
        private static string ReadText(Xrecord xrec)
        {
            if (xrec == null) return null;
            ResultBuffer buf = null;
            try
            {
                buf = xrec.Data;
                if (buf == null) return null;
                var sb = new StringBuilder();
                foreach (var tv in buf)
                {
                    if (tv.TypeCode != (short)DxfCode.Text) continue;
                    if (tv.Value is string s) sb.Append(s);
                }
                return sb.Length == 0 ? null : sb.ToString();
            }
            catch { return null; }
            finally { buf?.Dispose(); }
        }

        private static void WriteText(Xrecord xrec, string text)
        {
            var typed = new List<TypedValue>();
            // The JSON is stored as consecutive Text values from Model3DXData.Chunk, and ReadText
            // joins them in the same order.
            foreach (string part in Model3DXData.Chunk(text ?? string.Empty))
                typed.Add(new TypedValue((int)DxfCode.Text, part));
            using var buf = new ResultBuffer(typed.ToArray());
            // Assigning Data replaces every earlier value in the record, which makes Save a whole
            // rewrite.
            xrec.Data = buf;
        }

        // ---------------- 生成 ----------------
        /// <summary>
        /// 扫已登记实体 → 互相作用 → 目录定方向 → 用生成结果整份重写关系表。
        /// 贴面生成连接；穿体只有一端是洞口时才生成（按体积扣），其余穿体排除。
        /// </summary>
        public static BuildResult Generate(Database db, double toleranceMillimeter = 1)
        {
            // A null db or a failed scan returns all-zero counts and writes nothing.
            var result = new BuildResult();
            if (db == null) return result;
            var solids = new List<Solid3d>();
            var kindOf = new Dictionary<ObjectId, string>();
            var handleOf = new Dictionary<ObjectId, string>();
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                foreach (ObjectId id in btr)
                {
                    if (id.IsErased) continue;
                    Entity e;
                    try { e = tr.GetObject(id, OpenMode.ForRead, false) as Entity; }
                    catch { continue; }
                    // Only 3D solids take part; a solid with no kind from any payload app is
                    // counted in NoKind and left out, since no direction rule could match it.
                    if (e is not Solid3d s) continue;
                    var kind = KindOf(e);
                    if (string.IsNullOrWhiteSpace(kind)) { result.NoKind++; continue; }
                    solids.Add(s);
                    kindOf[id] = kind;
                    // Handle text is what the relations store in From and To, the same value Load
                    // and QtoContext normalize.
                    handleOf[id] = e.Handle.ToString();
                }
                tr.Commit();
            }
            catch { return result; }
            // Returning here skips the write, so the stored relations stay as they were.
            if (solids.Count < 2) { result.Note = "少于 2 个可定向实体"; return result; }

            var mpu = QuantityLive.MetersPerUnitOfDrawing(db);
            // Converts millimetres to drawing units: 1 mm in a millimetre drawing (0.001 m per
            // unit) gives 0.001 / 0.001 = 1 unit, and in a metre drawing 0.001 units; both floors
            // guard against a zero or tiny scale.
            var tol = Math.Max(1e-9, toleranceMillimeter * 0.001 / Math.Max(mpu, 1e-12));
            var map = SolidContactIndex.Solve(solids, new ContactSolveOptions { Tolerance = tol, AssumeAxisAlignedBoxes = false, VerifyInterpenetration = true });
            result.Interpenetrating = map.Interpenetrating; // 穿体的总数（不再区分是否洞口）
            var generated = new List<QtoRelation>();
            foreach (var p in map.Pairs)
            {
                // 场地共识：贴面正常，穿体**未必**（洞口钻实体是常态）——
                //   贴面  → 生成连接关系
                //   穿体 + 洞口端 → 生成，measure=pierce（上层按被钻掉的体积扣）
                //   穿体 + 非洞口 → 按范围默认排除（没有正当理由的穿体才排除，另计数）
                bool pierce = p.Kind == ContactKind.Interpenetrating;
                if (p.Kind != ContactKind.Touching && !pierce) continue;
                // Each piercing pair is first counted as skipped and taken back below once a void
                // end is found, so piercing pairs that stop before that stay in the count.
                if (pierce) result.SkippedInterpenetration++;
                var detail = p.Detail;
                // Skipped faces in the detail mean the area could not be fully measured, so a zero
                // area is not trusted then.
                bool areaUndetermined = detail != null && detail.Skipped > 0;
                if (!pierce)
                {
                    // 真贴面 = 面积>0；有贴面取不到轮廓时面积待定，不按零面积丢
                    if (p.Area <= 1e-9 && !areaUndetermined)
                    {
                        result.SkippedZeroArea++;   // 真零面积（只挨一个点/一条边）才丢
                        continue;
                    }
                    if (areaUndetermined) result.AreaUndetermined++; // 有贴面取不到轮廓：建立但计量待定
                    result.TouchingPairs++;
                }
                if (!kindOf.TryGetValue(p.A, out var kA) || !kindOf.TryGetValue(p.B, out var kB))
                {
                    result.NoKind++;
                    continue;
                }
                // 洞口穿体：建立一条 measure=pierce 的扣减（房间地面被门洞钻穿 → 扣掉门洞进地面的体积）
                if (pierce)
                {
                    bool aVoid = IsVoidKind(kA), bVoid = IsVoidKind(kB);
                    // Piercing between two non-void elements makes no relation and stays counted
                    // in SkippedInterpenetration.
                    if (!aVoid && !bVoid) continue; // 非洞口穿体不计入
                    result.SkippedInterpenetration--; // 它是洞口穿体，不再算「排除」
                    result.VoidPiercing++;
                }
                // The rule is tried with A as host first, then reversed; the host becomes From and
                // the deducted element To, so the solver's pair order does not fix the direction,
                // and a pair matching neither way is only counted.
                var dir = QtoCatalog.FindDirection(kA, kB);
                if (dir != null) { generated.Add(Make(handleOf[p.A], handleOf[p.B], dir, pierce)); result.Generated++; continue; }
                dir = QtoCatalog.FindDirection(kB, kA);
                if (dir != null) { generated.Add(Make(handleOf[p.B], handleOf[p.A], dir, pierce)); result.Generated++; continue; }
                result.NoDirectionRule++;
            }
            try
            {
                using var tr = db.TransactionManager.StartTransaction();
                // The whole table is replaced by this run's result, including relations saved or
                // edited earlier.
                if (!Save(tr, db, generated)) { result.Note = "关系写入失败"; return result; }
                tr.Commit();
            }
            catch { result.Note = "关系写入失败"; }
            return result;
        }

        internal static bool IsVoidKind(string kind)
        {
            // Kinds are compared after Model3DXData.Normalize, so this list holds the normalized
            // English and Chinese spellings.
            var k = Model3DXData.Normalize(kind);
            return k == "opening" || k == "hole" || k == "slab_opening"
                || k == "void" || k == "洞" || k == "洞口";
        }

        /// <summary>
        /// Measure is "pierce" for void piercing and "contact" for a touching face; an empty scope
        /// becomes null, which the serializer omits, and a non-empty one is copied so the catalogue
        /// rule's list is not shared.
        /// </summary>
        private static QtoRelation Make(string host, string deduct, QtoDirectionRule direction, bool piercing = false) => new()
        {
            From = host,
            To = deduct,
            Rule = direction.Rule,
            Measure = piercing ? "pierce" : "contact",
            Scope = direction.Scope == null || direction.Scope.Count == 0 ? null : new List<string>(direction.Scope)
        };

        /// <summary>Kind：按 CadData.PayloadApps 的顺序逐个读，取第一个非空的。</summary>
        public static string KindOf(Entity entity)
        {
            // A payload app with missing data or a blank kind is passed over; null means no app
            // gave a kind.
            foreach (var app in CadData.PayloadApps)
                if (Model3DXData.TryRead(entity, app, out var r) && !string.IsNullOrWhiteSpace(r.Kind))
                    return r.Kind;
            return null;
        }

        /// <summary>
        /// Counts for one Generate run; one pair can add to several, e.g. a touching pair counts in
        /// TouchingPairs and may then end in NoKind or NoDirectionRule, so the counts do not sum to
        /// the pair total.
        /// </summary>
        public sealed class BuildResult
        {
            public int Generated { get; set; }
            public int TouchingPairs { get; set; }
            /// <summary>
            /// All piercing pairs from the solver, void or not.
            /// </summary>
            public int Interpenetrating { get; set; }
            public int NoKind { get; set; }
            public int NoDirectionRule { get; set; }
            public int SkippedZeroArea { get; set; }
            public int VoidPiercing { get; set; }
            public int SkippedInterpenetration { get; set; }
            public int AreaUndetermined { get; set; }
            public string Note { get; set; }
            public override string ToString() =>
                $"生成 {Generated} 条；贴面 {TouchingPairs} 对、穿体 {Interpenetrating} 对（穿体不算扣减）；"
                + $"无 kind {NoKind}、无方向规则 {NoDirectionRule}、零面积 {SkippedZeroArea}"
                + (VoidPiercing > 0 ? $"、**洞口穿体 {VoidPiercing}**（按体积扣）" : string.Empty)
                + (SkippedInterpenetration > 0 ? $"、非洞口穿体排除 {SkippedInterpenetration}" : string.Empty)
                + (AreaUndetermined > 0 ? $"、**面积未定 {AreaUndetermined}**（按毛量保留）" : string.Empty);
        }
    }
}
