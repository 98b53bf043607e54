/*
 * Keeps a bill-item tag on an entity as one XData segment under the CADQTO_QTY application name,
 * and is the only code here that reads or writes it. Write stores eight values in a fixed order.
 * TryRead takes them back by counting how many values of each type code it has already seen, so
 * the order of same-typed values in Write is the contract between the two. Strings go through Clip
 * first so they stay within the XData string limit.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>图元上的「工程量标签」 —— 把几何变成一笔账。XData 读写只收在这个类里。</summary>
public static class QtyTagStore
{
    public static bool Has(Entity entity) => XDataSegment.Read(entity, QtyTag.AppId).Count > 0;

    /// <summary>
    /// Returns false only when the segment is absent. A segment that is present but short still
    /// yields a tag, and any field it lacks keeps the value a new QtyTag() gives it.
    /// </summary>
    public static bool TryRead(Entity entity, out QtyTag? tag)
    {
        tag = null;
        var values = XDataSegment.Read(entity, QtyTag.AppId);
        if (values.Count == 0) return false;
        var result = new QtyTag();
        int strings = 0, ints = 0, doubles = 0;
        foreach (var value in values)
        {
            if (value.Value is null) continue;
            switch (value.TypeCode)
            {
                case 1000 when value.Value is string text:
                    // The first string is Code, the second Name and the third Unit; any fourth
                    // string is ignored.
                    switch (strings++)
                    {
                        case 0: result.Code = text; break;
                        case 1: result.Name = text; break;
                        case 2: result.Unit = text; break;
                    }
                    break;

                case 1040:
                    var real = Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
                    switch (doubles++)
                    {
                        case 0: result.Quantity = real; break;
                        case 1: result.Thickness = real; break;
                    }
                    break;

                // Both 16-bit integer codes are accepted. The first integer is Version, the second
                // Measure and the third Flags, the same order Write uses.
                case 1070:
                case 1071:
                    var number = Convert.ToInt32(value.Value, CultureInfo.InvariantCulture);
                    switch (ints++)
                    {
                        case 0: result.Version = number; break;
                        case 1: result.Measure = number; break;
                        case 2: result.Flags = number; break;
                    }
                    break;
            }
        }
        // A missing or non-positive version reads as 1, and a NaN quantity reads as 1. A zero
        // quantity is kept as it is.
        if (result.Version <= 0) result.Version = 1;
        if (double.IsNaN(result.Quantity)) result.Quantity = 1;
        tag = result;
        return true;
    }

    public static void Write(Transaction transaction, Entity entity, QtyTag tag)
    {
        if (tag is null) return;
        XDataSegment.Replace(transaction, entity, QtyTag.AppId, new[]
        {
            new TypedValue(1070, tag.Version <= 0 ? 1 : tag.Version),
            new TypedValue(1000, Clip(tag.Code)),
            new TypedValue(1000, Clip(tag.Name)),
            new TypedValue(1070, tag.Measure),
            new TypedValue(1040, tag.Quantity),
            new TypedValue(1040, tag.Thickness),
            new TypedValue(1000, Clip(tag.Unit)),
            new TypedValue(1070, tag.Flags),
        });
    }

    public static void Remove(Transaction transaction, Entity entity) => XDataSegment.Remove(transaction, entity, QtyTag.AppId);

    /// <summary>XData 字符串要求小于 250 字节 UTF-8，这里只用到 200 字节。中文最多约 66 个字；超出就截断。</summary>
    internal static string Clip(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        int bytes = 0;
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // UTF-8 字节估算：CJK/全角 3 字节、拉丁 1 字节。
            int width = ch < 0x80 ? 1 : ch < 0x800 ? 2 : 3;
            // Stops at the first char that would go past 200 bytes. So 66 CJK chars (198 bytes)
            // fit and the 67th (201) is dropped, while 200 ASCII chars fit.
            if (bytes + width > QtyTag.MaxNameBytes) break;
            builder.Append(ch);
            bytes += width;
        }
        return builder.ToString();
    }
}
