/*
 * Stores a component's identity and JSON payload as XData under a caller-supplied application
 * name. Attach fills blank fields (a default type, an optional global id), registers the
 * application, writes the segment, then mirrors the kind into ModelKindTagStore. Rewrite writes
 * without touching the type library or the kind tag. New data always uses the Q2 layout: version,
 * global id, kind, code, type id, then the payload split into strings. TryRead rejoins those
 * strings and also accepts the older Q1 layout, which has no global id or type id.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>仍可读 Q1，但新写入一律 Q2，带上识别码与构件类型。</summary>
    public sealed class Model3DXDataRecord
    {
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Ordinal comparison, so only the exact text "Q2" counts.
        /// </summary>
        public bool IsV2 => string.Equals(Version, Model3DXData.Version2, StringComparison.Ordinal);
        public string GlobalId { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string TypeId { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
    }

    public sealed class Model3DTag
    {
        public string GlobalId { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string TypeId { get; set; } = string.Empty;
        public string PayloadJson { get; set; } = string.Empty;
    }

    public static class Model3DXData
    {
        public const string Version1 = "Q1";
        public const string Version2 = "Q2";
        /// <summary>
        /// Maximum UTF-8 byte count of one payload string, as estimated by Utf8Size.
        /// </summary>
        private const int ChunkBytes = 200;

        /// <summary>
        /// Shorter overload with no global id or type id, so Attach fills both.
        /// </summary>
        public static void Attach(Transaction tr, Database db, Entity entity,
                                  string appId, string kind, string code, string payloadJson)
        {
            Attach(tr, db, entity, appId, new Model3DTag { Kind = kind, Code = code, PayloadJson = payloadJson });
        }

        public static void Attach(Transaction tr, Database db, Entity entity,
                                  string appId, Model3DTag tag)
        {
            // Null or blank arguments return silently instead of throwing.
            if (tr == null || db == null || entity == null || string.IsNullOrWhiteSpace(appId) || tag == null) return;
            string kind = Normalize(tag.Kind);
            // A kind that is blank after normalising writes nothing at all.
            if (kind.Length == 0) return;

            // The application name is registered before XData that names it is set.
            EnsureRegApp(tr, db, appId);
            string typeId = (tag.TypeId ?? string.Empty).Trim();
            // A missing type id gets a default type whose title is the kind itself.
            if (typeId.Length == 0) typeId = Model3DTypeLibrary.EnsureDefaultType(tr, db, appId, kind, kind);
            string globalId = (tag.GlobalId ?? string.Empty).Trim();
            if (globalId.Length == 0
                && Model3DTypeLibrary.GetOptions(tr, db).EmitGlobalId)
                globalId = Model3DGlobalId.New();

            Write(entity, appId, new Model3DTag
            {
                GlobalId = globalId,
                Kind = kind,
                Code = (tag.Code ?? string.Empty).Trim(),
                TypeId = typeId,
                PayloadJson = tag.PayloadJson ?? string.Empty,
            });

            // 构件分类随构件走。
            ModelKindTagStore.WriteFromModel(tr, entity, kind);
        }

        /// <summary>保留已有的识别码与类型。</summary>
        public static void Rewrite(Entity entity, string appId, string kind, string code, string payloadJson)
        {
            if (entity == null || string.IsNullOrWhiteSpace(appId)) return;
            string globalId = string.Empty;
            string typeId = string.Empty;
            // A Q1 record carries empty ids here, so rewriting a Q1 entity produces a Q2 record
            // with a blank global id and type id.
            if (TryRead(entity, appId, out Model3DXDataRecord? existing) && existing != null)
            {
                globalId = existing.GlobalId;
                typeId = existing.TypeId;
            }
            Rewrite(entity, appId, new Model3DTag
            {
                GlobalId = globalId,
                Kind = kind,
                Code = code,
                TypeId = typeId,
                PayloadJson = payloadJson,
            });
        }

        /// <summary>
        /// Only trims and normalises. It neither registers the application nor generates ids, so it
        /// expects the application to be registered already.
        /// </summary>
        public static void Rewrite(Entity entity, string appId, Model3DTag tag)
        {
            if (entity == null || string.IsNullOrWhiteSpace(appId) || tag == null) return;
            string kind = Normalize(tag.Kind);
            if (kind.Length == 0) return;
            Write(entity, appId, new Model3DTag
            {
                GlobalId = (tag.GlobalId ?? string.Empty).Trim(),
                Kind = kind,
                Code = (tag.Code ?? string.Empty).Trim(),
                TypeId = (tag.TypeId ?? string.Empty).Trim(),
                PayloadJson = tag.PayloadJson ?? string.Empty,
            });
        }

        /// <summary>
        /// Builds the new segment, then keeps every existing XData value outside this application's
        /// segment. A 1001 value starts a segment, so the flag switches at each application name,
        /// compared without case. The new segment goes last, and other applications' data is
        /// preserved.
        /// </summary>
        private static void Write(Entity entity, string appId, Model3DTag tag)
        {
            var values = new List<TypedValue>
            {
                new(1001, appId),
                new(1000, Version2),
                new(1000, tag.GlobalId ?? string.Empty),
                new(1000, tag.Kind ?? string.Empty),
                new(1000, tag.Code ?? string.Empty),
                new(1000, tag.TypeId ?? string.Empty),
            };
            // Group code 1000 holds strings; each payload chunk is its own 1000 value after the
            // five header strings.
            foreach (string chunk in Chunk(tag.PayloadJson ?? string.Empty)) values.Add(new TypedValue(1000, chunk));

            var keep = new List<TypedValue>();
            ResultBuffer? current = entity.XData;
            if (current != null)
            {
                bool inOurSegment = false;
                foreach (TypedValue v in current)
                {
                    if (v.TypeCode == 1001) inOurSegment = string.Equals(v.Value as string, appId, StringComparison.OrdinalIgnoreCase);
                    if (!inOurSegment) keep.Add(v);
                }
                // The buffer read from the entity is disposed once its values are copied into
                // keep.
                current.Dispose();
            }
            keep.AddRange(values);
            using var buffer = new ResultBuffer(keep.ToArray());
            entity.XData = buffer;
        }

        /// <summary>
        /// Reads only the 1000 strings of this application's segment, in order. Any exception
        /// returns false with a null record.
        /// </summary>
        public static bool TryRead(Entity entity, string appId, out Model3DXDataRecord? record)
        {
            record = null;
            if (entity == null || string.IsNullOrWhiteSpace(appId)) return false;
            ResultBuffer? buffer = null;
            try
            {
                buffer = entity.GetXDataForApplication(appId);
                if (buffer == null) return false;
                var strings = new List<string>();
                foreach (TypedValue v in buffer)
                    if (v.TypeCode == 1000 && v.Value is string s) strings.Add(s);
                // Four strings is the smallest Q1 record: version, kind and code, plus at least
                // one payload string.
                if (strings.Count < 4) return false;
                if (string.Equals(strings[0], Version2, StringComparison.Ordinal))
                {
                    // Q2 needs five header strings. With three payload chunks there are eight
                    // strings, and the payload is strings 5 to 7 joined.
                    if (strings.Count < 5) return false;
                    record = new Model3DXDataRecord
                    {
                        Version = Version2,
                        GlobalId = strings[1] ?? string.Empty,
                        Kind = strings[2] ?? string.Empty,
                        Code = strings[3] ?? string.Empty,
                        TypeId = strings[4] ?? string.Empty,
                        Payload = strings.Count > 5 ? string.Concat(strings.GetRange(5, strings.Count - 5)) : string.Empty,
                    };
                    return true;
                }
                if (string.Equals(strings[0], Version1, StringComparison.Ordinal))
                {
                    record = new Model3DXDataRecord
                    {
                        Version = Version1,
                        GlobalId = string.Empty,
                        Kind = strings[1] ?? string.Empty,
                        Code = strings[2] ?? string.Empty,
                        TypeId = string.Empty,
                        Payload = string.Concat(strings.GetRange(3, strings.Count - 3)),
                    };
                    return true;
                }
                // An unknown version text is treated as untagged.
                return false;
            }
            catch { return false; }
            finally { buffer?.Dispose(); }
        }

        /// <summary>
        /// True for both Q1 and Q2 records.
        /// </summary>
        public static bool IsTagged(Entity entity, string appId) { return TryRead(entity, appId, out _); }

        public static void EnsureRegApp(Transaction tr, Database db, string appId)
        {
            var regApps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (regApps.Has(appId)) return;
            regApps.UpgradeOpen();
            var rec = new RegAppTableRecord { Name = appId };
            regApps.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        /// <summary>
        /// For example, " Ring-Beam " becomes "ring_beam", the form KindBehaviorMap keys use.
        /// </summary>
        internal static string Normalize(string? kind)
            => (kind ?? string.Empty).Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');

        /// <summary>
        /// Greedy split: a chunk ends before the character that would push it past ChunkBytes, and
        /// it always holds at least one character. For example, 150 ASCII characters followed by
        /// 3-byte characters reach 198 after 16 of them, so the 17th starts a new chunk. Empty text
        /// yields nothing.
        /// </summary>
        internal static IEnumerable<string> Chunk(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            var builder = new System.Text.StringBuilder();
            int size = 0;
            foreach (char ch in text)
            {
                // A surrogate pair is charged in full to its high half, so the pair never falls
                // across two chunks.
                bool pairTail = char.IsLowSurrogate(ch) && builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1]);
                int cost = pairTail ? 0 : Utf8Size(ch);
                if (size + cost > ChunkBytes && builder.Length > 0) { yield return builder.ToString(); builder.Clear(); size = 0; }
                builder.Append(ch);
                size += cost;
            }
            if (builder.Length > 0) yield return builder.ToString();
        }

        /// <summary>
        /// Counts each UTF-16 char alone: 1 byte below 0x80, 2 below 0x800, 4 for the high half of
        /// a surrogate pair (the whole pair), and 3 otherwise.
        /// </summary>
        private static int Utf8Size(char ch)
        {
            if (ch < 0x80) return 1;
            if (ch < 0x800) return 2;
            if (char.IsHighSurrogate(ch)) return 4;
            return 3;
        }
    }
}
