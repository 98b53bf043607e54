/*
 * Stores a component record in an entity's XData under one registered application name. The group
 * holds the marker "Q1", then the kind and code, then the JSON payload split into strings of at
 * most 200 UTF-8 bytes. Attach registers the name, then rewrites the XData so that only the group
 * for that name is replaced and every other application's group is kept in order. TryRead reverses
 * the layout: it collects the group's string values, checks the marker and concatenates the rest
 * back into the payload. Chunk keeps surrogate pairs within one piece.
 */
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

public sealed class Model3DXDataRecord
{
    public string Kind { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Payload { get; set; } = string.Empty;
}

/// <summary>
/// 构件扩展数据编解码：<c>[1001 appId, 1000 "Q1", Kind, Code, p1, p2…]</c>；载荷为 JSON，按 UTF-8 每段不超过 200 字节。
/// </summary>
public static class Model3DXData
{
    private const int ChunkBytes = 200;

    public static void Attach(AcDb.Transaction tr, AcDb.Database db, AcDb.Entity entity, string appId, string kind, string code, string payloadJson)
    {
        // Missing arguments make Attach a silent no-op rather than an error.
        if (tr == null || db == null || entity == null || string.IsNullOrWhiteSpace(appId)) return;
        // AutoCAD rejects XData whose application name is not registered, so registration must
        // come first.
        EnsureRegApp(tr, db, appId);
        var added = new List<AcDb.TypedValue>
        {
            new AcDb.TypedValue((int)AcDb.DxfCode.ExtendedDataRegAppName, appId),
            new AcDb.TypedValue((int)AcDb.DxfCode.ExtendedDataAsciiString, "Q1"),
            new AcDb.TypedValue((int)AcDb.DxfCode.ExtendedDataAsciiString, kind ?? string.Empty),
            new AcDb.TypedValue((int)AcDb.DxfCode.ExtendedDataAsciiString, code ?? string.Empty),
        };
        foreach (string chunk in Chunk(payloadJson ?? string.Empty))
        {
            added.Add(new AcDb.TypedValue((int)AcDb.DxfCode.ExtendedDataAsciiString, chunk));
        }

        var keep = new List<AcDb.TypedValue>();
        AcDb.ResultBuffer? existing = entity.XData;
        if (existing != null)
        {
            // Each 1001 value starts a new application group, so inTarget stays set from a
            // matching name (case-insensitive) until the next name, dropping exactly that old
            // group.
            bool inTarget = false;
            foreach (AcDb.TypedValue tv in existing)
            {
                if (tv.TypeCode == 1001)
                {
                    inTarget = string.Equals(tv.Value as string, appId, StringComparison.OrdinalIgnoreCase);
                }

                if (!inTarget)
                {
                    keep.Add(tv);
                }
            }

            existing.Dispose();
        }

        // The new group goes after all kept groups.
        keep.AddRange(added);
        using var buffer = new AcDb.ResultBuffer(keep.ToArray());
        entity.XData = buffer;
    }

    public static bool TryRead(AcDb.Entity entity, string appId, out Model3DXDataRecord record)
    {
        record = null!;
        if (entity is null || string.IsNullOrWhiteSpace(appId)) return false;
        AcDb.ResultBuffer? buffer = null;
        try
        {
            // Only this application's group is returned, beginning with its 1001 name, which the
            // 1000-code filter below skips.
            buffer = entity.GetXDataForApplication(appId);
            if (buffer is null) return false;
            var values = new List<string>();
            foreach (AcDb.TypedValue tv in buffer)
            {
                if (tv.TypeCode != (int)AcDb.DxfCode.ExtendedDataAsciiString) continue;
                if (tv.Value is string text) values.Add(text);
            }

            // At least marker, kind and code are required; an empty payload yields no chunk and
            // reads back as an empty string.
            if (values.Count < 3 || !string.Equals(values[0], "Q1", StringComparison.Ordinal)) return false;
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
            // Any read failure is reported as "not tagged" rather than thrown.
            return false;
        }
        finally
        {
            buffer?.Dispose();
        }
    }

    public static bool IsTagged(AcDb.Entity entity, string appId) => TryRead(entity, appId, out _);

    public static void EnsureRegApp(AcDb.Transaction tr, AcDb.Database db, string appId)
    {
        var table = (AcDb.RegAppTable)tr.GetObject(db.RegAppTableId, AcDb.OpenMode.ForRead);
        if (table.Has(appId)) return;
        table.UpgradeOpen();
        var record = new AcDb.RegAppTableRecord { Name = appId };
        table.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
    }

    internal static IEnumerable<string> Chunk(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        var builder = new System.Text.StringBuilder();
        int bytes = 0;
        foreach (char ch in text)
        {
            // A low surrogate directly after a high one was already paid for when its high half
            // was counted.
            bool pairTail = char.IsLowSurrogate(ch) && builder.Length > 0 && char.IsHighSurrogate(builder[builder.Length - 1]);
            // A high surrogate is charged for the whole pair as 2 × 3 = 6 bytes, and its low half
            // adds 0. The low half therefore never triggers a split, and the pair stays together.
            int size = pairTail ? 0 : char.IsHighSurrogate(ch) ? 2 * Utf8Size(ch) : Utf8Size(ch);
            // The non-empty check means a character is always appended, so the loop always
            // advances. Example: 199 ASCII chars then one CJK char gives 199 + 3 = 202 > 200, so
            // the 199-byte chunk is emitted first.
            if (bytes + size > ChunkBytes && builder.Length > 0)
            {
                yield return builder.ToString();
                builder.Clear();
                bytes = 0;
            }

            builder.Append(ch);
            bytes += size;
        }

        if (builder.Length > 0) yield return builder.ToString();
    }

    /// <summary>
    /// Byte count per char: below 128 it is 1, below 2048 it is 2, otherwise 3.
    /// </summary>
    private static int Utf8Size(char ch) => ch < 128 ? 1 : ch < 2048 ? 2 : 3;
}
