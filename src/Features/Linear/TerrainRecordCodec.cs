/*
 * Turns a terrain record into compact JSON and back, and cuts that JSON into Xrecord-sized pieces
 * and glues them together again, the same way AlignmentRecordCodec does for alignments (whose
 * chunking it reuses). TryFromJson fills missing lists with empty ones, so a stored model missing
 * a part still loads.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 地面模型记录的序列化：JSON ↔ 记录，切块 / 拼接（每块不超过 <see cref="AlignmentRecordCodec.MaxChunkBytes"/> 字节）。
    /// </summary>
    public static class TerrainRecordCodec
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        public static string ToJson(TerrainRecord record)
        {
            return record == null ? string.Empty : JsonSerializer.Serialize(record, Options);
        }

        public static bool TryFromJson(string json, out TerrainRecord record, out string error)
        {
            record = null;
            error = null;
            if (string.IsNullOrWhiteSpace(json)) { error = "地形数据为空"; return false; }
            try
            {
                record = JsonSerializer.Deserialize<TerrainRecord>(json, Options);
                if (record == null) { error = "反序列化得到空对象"; return false; }
                if (record.Version <= 0) record.Version = TerrainRecord.CurrentVersion;
                if (string.IsNullOrWhiteSpace(record.Id)) record.Id = "terrain";
                if (record.Vertices == null) record.Vertices = new List<double[]>();
                if (record.Triangles == null) record.Triangles = new List<int[]>();
                if (record.Notes == null) record.Notes = new List<string>();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        public static List<string> Split(string text, int maxBytes = AlignmentRecordCodec.MaxChunkBytes)
            => AlignmentRecordCodec.Split(text, maxBytes);

        public static string Join(IEnumerable<string> chunks) => AlignmentRecordCodec.Join(chunks);
    }
}
