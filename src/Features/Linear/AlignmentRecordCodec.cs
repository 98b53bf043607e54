/*
 * Turns an alignment record into compact JSON and back, and cuts that JSON into pieces of at most
 * MaxChunkBytes UTF-8 bytes and glues them together again. Saving runs ToJson and then Split;
 * loading runs Join on the pieces in their original order and then TryFromJson. The serializer
 * options are shared by both directions, so any property written is read back under the same
 * naming. Null properties are left out of the JSON, and TryFromJson fills the missing lists and
 * objects back in with empty defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 路线设计记录的序列化：纯函数的 JSON ↔ 记录转换与切块 / 拼接（每块不超过 2000 字节）。
    /// </summary>
    public static class AlignmentRecordCodec
    {
        /// <summary>
        /// Byte limit per chunk, measured in UTF-8 bytes rather than in chars.
        /// </summary>
        public const int MaxChunkBytes = 2000;

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string ToJson(AlignmentRecord record)
        {
            // A null record yields an empty string, and Split turns that into no chunks at all.
            return record == null ? string.Empty : JsonSerializer.Serialize(record, Options);
        }

        public static bool TryFromJson(string json, out AlignmentRecord record, out string error)
        {
            record = null;
            error = null;
            // Blank input fails here without calling the parser.
            if (string.IsNullOrWhiteSpace(json)) { error = "参数串为空"; return false; }
            try
            {
                record = JsonSerializer.Deserialize<AlignmentRecord>(json, Options);
                if (record == null) { error = "反序列化得到空对象"; return false; }
                // Missing or non-positive versions count as version 1, and a blank id becomes
                // "main", so older or partial JSON still loads.
                if (record.Version <= 0) record.Version = AlignmentRecord.CurrentVersion;
                if (string.IsNullOrWhiteSpace(record.Id)) record.Id = "main";
                // Every absent collection is replaced with an empty one, so callers can iterate
                // the record without null checks.
                if (record.Curves == null) record.Curves = new List<AlignmentPiRecord>();
                if (record.Profile == null) record.Profile = new List<VerticalPiRecord>();
                if (record.Breaks == null) record.Breaks = new List<StationBreakRecord>();
                if (record.SuperElevations == null) record.SuperElevations = new List<SuperElevationRecord>();
                if (record.Widenings == null) record.Widenings = new List<WideningRecord>();
                if (record.Ditches == null) record.Ditches = new List<RoadDitch>();
                if (record.RetainingWalls == null) record.RetainingWalls = new List<RetainingWallRecord>();
                if (record.Pavement == null) record.Pavement = new PavementStructure();
                return true;
            }
            catch (Exception ex)
            {
                // Any parse or type error is reported through error as "TypeName: message"; the
                // method does not throw for bad JSON.
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>字符串按 UTF-8 字节数切块（每段不超过 maxBytes）。</summary>
        public static List<string> Split(string text, int maxBytes = MaxChunkBytes)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(text)) return result;
            // Limits below 16 are raised to 16, so a chunk can always hold at least one whole
            // character.
            if (maxBytes < 16) maxBytes = 16;
            var sb = new StringBuilder();
            int sbBytes = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // A high surrogate is taken together with the next char, so a surrogate pair (4
                // UTF-8 bytes) never ends up split across two chunks, where each half would be
                // invalid on its own. A high surrogate that is the last char is taken alone.
                int unit = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? 2 : 1;
                string part = text.Substring(i, unit);
                var bytes = Encoding.UTF8.GetByteCount(part);
                // The chunk is closed before the unit that would push it past the limit. Example
                // with the 2000-byte limit and 1000 Chinese characters of 3 bytes each: 666 of
                // them fill 1998 bytes, the 667th would make 2001, so the first chunk ends there
                // and the remaining 334 characters (1002 bytes) form the second. The sb.Length
                // check keeps an empty chunk from being emitted.
                if (sbBytes + bytes > maxBytes && sb.Length > 0)
                {
                    result.Add(sb.ToString());
                    sb.Clear();
                    sbBytes = 0;
                }
                sb.Append(part);
                sbBytes += bytes;
                // Skips the low surrogate that was already consumed as part of the pair.
                i += unit - 1;
            }
            if (sb.Length > 0) result.Add(sb.ToString());
            return result;
        }

        public static string Join(IEnumerable<string> chunks)
        {
            // Null or empty pieces are skipped. The order of the sequence is the order of the
            // rebuilt text.
            if (chunks == null) return string.Empty;
            var sb = new StringBuilder();
            foreach (var c in chunks) { if (!string.IsNullOrEmpty(c)) sb.Append(c); }
            return sb.ToString();
        }
    }
}
