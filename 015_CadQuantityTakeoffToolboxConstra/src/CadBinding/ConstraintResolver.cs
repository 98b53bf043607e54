/*
 * Maps each plan statement to a ResolvedStatement whose entities carry database ObjectIds, keeping
 * statement order and entity order and role. ConstraintTranslator relies on those positions for
 * move/anchor choice and subentity paths. Any entity that cannot be resolved throws and aborts the
 * whole call.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.ConstraintEngine.IR;

namespace CadQuantityTakeoffToolbox.ConstraintEngine.CadBinding;

/// <summary>
/// 将 ConstraintPlan 中的 alias 解析为 CAD ObjectId。
///
/// 解析顺序（按优先级）:
///   1. aliasMap 字典
///   2. EntityRef.Handle 直接解析
/// </summary>
public class ResolvedStatement
{
    public string Tag { get; set; } = "";
    public ConstraintType Type { get; set; }
    public List<ResolvedEntity> ResolvedEntities { get; set; } = new();
}

public class ResolvedEntity
{
    public ObjectId ObjectId { get; set; } = ObjectId.Null;
    public SubentityRole Role { get; set; }
}

public static class ConstraintResolver
{
    /// <summary>
    /// Copies Tag and Type per statement; an empty statement list yields an empty list, and a null
    /// aliasMap simply skips the alias lookup.
    /// </summary>
    public static List<ResolvedStatement> Resolve(
        ConstraintPlan plan,
        Database db,
        IDictionary<string, ObjectId> aliasMap)
    {
        var results = new List<ResolvedStatement>();

        foreach (var st in plan.Statements)
        {
            var resolved = new ResolvedStatement
            {
                Type = st.Type,
                Tag = st.Tag,
            };

            foreach (var ent in st.Entities)
            {
                var oid = ResolveOne(ent, db, aliasMap);
                resolved.ResolvedEntities.Add(new ResolvedEntity
                {
                    ObjectId = oid,
                    Role = ent.Role,
                });
            }

            results.Add(resolved);
        }

        return results;
    }

    private static ObjectId ResolveOne(
        EntityRef ent,
        Database db,
        IDictionary<string, ObjectId> aliasMap)
    {
        // 1. aliasMap 直接匹配
        if (!string.IsNullOrEmpty(ent.Alias) 
            && aliasMap != null 
            && aliasMap.TryGetValue(ent.Alias, out var oid))
            return oid;

        // 2. Handle 解析
        if (!string.IsNullOrEmpty(ent.Handle))
        {
            // The handle text is parsed as hexadecimal, so "1A3" becomes 419; non-hex text throws
            // FormatException, and false asks GetObjectId not to create a missing id.
            var handle = new Handle(Convert.ToInt64(ent.Handle, 16));
            return db.GetObjectId(false, handle, 0);
        }

        // Reached when there is no alias hit and no handle, including a non-empty alias absent
        // from the map.
        throw new InvalidOperationException(
            $"EntityRef 无法解析: alias='{ent.Alias}' handle='{ent.Handle}'");
    }
}
