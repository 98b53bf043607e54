/*
 * Stores a block's kind, generation code and JSON parameter payload as XData under one registered
 * application name, and reads them back. Attach registers the application when needed and builds a
 * group made of the app name, the "Q1" marker, the kind and the code, followed by the payload
 * chunks from Chunk. It then replaces only that application's existing group and keeps other
 * applications' XData. TryRead collects the group's 1000 strings and rebuilds the record by
 * joining every string after the code.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

// 体块的类型身份靠它自己的一组 XData 镜像——
//   1001 <appId>           应用注册名
//   1000 "Q1"              payload 版本
//   1000 <kind>            体块类型
//   1000 <code>            参数化生成公式的短码
//   1000 <payload chunk>+  生成参数的 JSON 分块，单段 ≤200 字节
public sealed class Model3DXDataRecord
{
    public string Kind { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Holds the payload chunks joined back together in their stored order.
    /// </summary>
    public string Payload { get; set; } = string.Empty;
}

public static class Model3DXData
{
    /// <summary>
    /// Per-string limit in UTF-8 bytes, applied by Chunk. A 450-character ASCII payload gives
    /// chunks of 200, 200 and 50.
    /// </summary>
    private const int ChunkBytes = 200;

    public static void Attach(Transaction tr, Database db, Entity entity, string appId, string kind, string code, string payloadJson)
    {
        // Missing arguments make Attach a silent no-op instead of an error.
        if (tr is null || db is null || entity is null || string.IsNullOrWhiteSpace(appId))
        {
            return;
        }

        // The application name is registered before XData that names it is assigned.
        EnsureRegApp(tr, db, appId);
        var buffer = new List<TypedValue>
        {
            new(1001, appId),
            new(1000, "Q1"),
            new(1000, kind ?? ""),
            new(1000, code ?? ""),
        };
        foreach (var chunk in Chunk(payloadJson ?? ""))
        {
            buffer.Add(new TypedValue(1000, chunk));
        }

        var existing = new List<TypedValue>();
        // inApp changes at each 1001 marker, compared ignoring case. Entries from a matching
        // marker up to the next marker are dropped, and the fresh group is appended after the
        // rest.
        using (var current = entity.XData)
        {
            if (current is not null)
            {
                var inApp = false;
                foreach (var entry in current)
                {
                    if (entry.TypeCode == 1001)
                    {
                        inApp = string.Equals(entry.Value as string, appId, StringComparison.OrdinalIgnoreCase);
                    }
                    if (!inApp)
                    {
                        existing.Add(entry);
                    }
                }
            }
        }
        existing.AddRange(buffer);

        using var rb = new ResultBuffer(existing.ToArray());
        entity.XData = rb;
    }

    public static bool TryRead(Entity entity, string appId, out Model3DXDataRecord? record)
    {
        record = null;
        if (entity is null || string.IsNullOrWhiteSpace(appId))
        {
            return false;
        }

        ResultBuffer? rb = null;
        try
        {
            rb = entity.GetXDataForApplication(appId);
            if (rb is null)
            {
                return false;
            }

            var values = new List<string>();
            foreach (var entry in rb)
            {
                // Only 1000 strings are kept, so other type codes inside the group do not shift
                // the expected positions.
                if (entry.TypeCode == 1000 && entry.Value is string text)
                {
                    values.Add(text);
                }
            }

            // 期望结构：["Q1", kind, code, chunk1, chunk2, ...]
            if (values.Count < 4 || !string.Equals(values[0], "Q1", StringComparison.Ordinal))
            {
                // Fewer than four strings or a different marker reads as untagged. An empty
                // payload adds no chunk, so such a group holds three strings and returns false
                // here.
                return false;
            }

            record = new Model3DXDataRecord
            {
                Kind = values[1],
                Code = values[2],
                Payload = string.Concat(values.GetRange(3, values.Count - 3)),
            };
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            rb?.Dispose();
        }
    }

    /// <summary>
    /// True only when TryRead finds a valid Q1 group with at least four strings, not merely any
    /// XData for the app.
    /// </summary>
    public static bool IsTagged(Entity entity, string appId) => TryRead(entity, appId, out _);

    /// <summary>
    /// Upgrades to write only when appId is absent. The new record is added to the transaction, so
    /// it commits or aborts with it.
    /// </summary>
    public static void EnsureRegApp(Transaction tr, Database db, string appId)
    {
        var table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        if (table.Has(appId))
        {
            return;
        }
        table.UpgradeOpen();
        var record = new RegAppTableRecord { Name = appId };
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    // UTF-8 字节封顶 200：一个汉字占 3 字节、ASCII 占 1 字节，按字节而不是按字符切分，
    // 不把单个汉字劈成两半。
    internal static IEnumerable<string> Chunk(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            yield break;
        }
        var builder = new System.Text.StringBuilder();
        var byteCount = 0;
        // A surrogate pair counts as 4 bytes, as UTF-8 stores it, all charged to its high half, so
        // a pair never falls across two chunks.
        foreach (var ch in text)
        {
            var pairTail = char.IsLowSurrogate(ch) && builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1]);
            var size = pairTail ? 0 : Utf8Size(ch);
            // The split happens before appending. With 198 bytes used, a surrogate pair costs 4,
            // and 202 > 200, so the pair starts the next chunk. The Length check lets a lone
            // character that is over the limit still go into an empty chunk.
            if (byteCount + size > ChunkBytes && builder.Length > 0)
            {
                yield return builder.ToString();
                builder.Clear();
                byteCount = 0;
            }
            builder.Append(ch);
            byteCount += size;
        }
        if (builder.Length > 0)
        {
            yield return builder.ToString();
        }
    }

    /// <summary>
    /// Below 0x80 is one byte and below 0x800 is two. A high surrogate counts four for the whole
    /// pair, and any other char counts three, including a lone low surrogate.
    /// </summary>
    private static int Utf8Size(char ch)
    {
        if (ch < 0x80) return 1;
        if (ch < 0x800) return 2;
        if (char.IsHighSurrogate(ch)) return 4;
        return 3;
    }
}
