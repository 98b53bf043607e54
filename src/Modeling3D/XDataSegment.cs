/*
 * Reads, replaces and removes one registered application's Xdata segment on an entity and leaves
 * every other application's segment as it was. Xdata is walked as a flat list in which each
 * ExtendedDataRegAppName entry starts a new segment. A skipping flag turns on at the marker whose
 * name matches appId, ignoring case, and turns off at the next marker. Replace and Remove rebuild
 * the whole list and assign it back, so the entity must be open for write.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// 只管理某一个应用段，不碰宿主插件的其他私有 Xdata。
/// 这是多插件叠加字段时最重要的安全边界。
/// </summary>
public static class XDataSegment
{
    public static List<TypedValue> Read(Entity? entity, string? appId)
    {
        var values = new List<TypedValue>();
        if (entity == null || string.IsNullOrWhiteSpace(appId))
        {
            return values;
        }

        ResultBuffer? rb = null;
        try
        {
            // The returned buffer starts with the app-name marker, which is dropped so callers see
            // only their values. Null input, a missing segment or any exception all give an empty
            // list.
            rb = entity.GetXDataForApplication(appId);
            if (rb == null) return values;

            foreach (var tv in rb)
            {
                if (tv.TypeCode != (int)DxfCode.ExtendedDataRegAppName)
                {
                    values.Add(tv);
                }
            }

            return values;
        }
        catch
        {
            return values;
        }
        finally
        {
            rb?.Dispose();
        }
    }

    public static void Replace(
        Transaction? transaction,
        Entity? entity,
        string? appId,
        params TypedValue[]? values)
    {
        if (transaction == null || entity == null || string.IsNullOrWhiteSpace(appId))
        {
            return;
        }

        // The application name must be registered before Xdata under it can be assigned, so this
        // runs first.
        Model3DXData.EnsureRegApp(transaction, entity.Database, appId);

        var merged = new List<TypedValue>();
        var existing = entity.XData;
        if (existing != null)
        {
            var skipping = false;
            foreach (var tv in existing)
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                {
                    skipping = string.Equals(tv.Value as string, appId, StringComparison.OrdinalIgnoreCase);
                }

                if (!skipping)
                {
                    merged.Add(tv);
                }
            }
            existing.Dispose();
        }

        // Example: existing [A, a1, Mine, m1, B, b1] with appId Mine becomes [A, a1, B, b1, Mine,
        // values], so this segment always ends up last. With no values, only the marker is
        // written.
        merged.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appId));
        if (values != null && values.Length > 0)
        {
            merged.AddRange(values);
        }

        var combined = new ResultBuffer(merged.ToArray());
        try
        {
            entity.XData = combined;
        }
        finally
        {
            combined?.Dispose();
        }
    }

    public static bool Remove(Transaction? transaction, Entity? entity, string? appId)
    {
        if (entity == null || string.IsNullOrWhiteSpace(appId))
        {
            return false;
        }

        // With no Xdata, or with no marker matching appId, nothing is written and false is
        // returned.
        var existing = entity.XData;
        if (existing == null)
        {
            return false;
        }

        var survivors = new List<TypedValue>();
        var skipping = false;
        var hitAppMarker = false;

        foreach (var tv in existing)
        {
            if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
            {
                skipping = string.Equals(tv.Value as string, appId, StringComparison.OrdinalIgnoreCase);
                if (skipping) hitAppMarker = true;
            }

            if (!skipping)
            {
                survivors.Add(tv);
            }
        }

        existing.Dispose();

        if (!hitAppMarker)
        {
            return false;
        }

        // The surviving segments are written back, followed by appId's marker alone, which under
        // AutoCAD's Xdata assignment clears that application's data.
        survivors.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, appId));
        var combined = new ResultBuffer(survivors.ToArray());
        try
        {
            entity.XData = combined;
            return true;
        }
        finally
        {
            combined?.Dispose();
        }
    }
}
