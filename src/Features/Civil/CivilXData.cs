/*
 * The civil members' XData under the application name CADQTO_CIVIL (CivilModelSchema.AppId). The
 * record is the three-dimensional model's record (Model3DXData): kind, code and the component JSON
 * split into strings, so the civil members read back with the same code as every other model.
 * CivilXDataRecord is that record's name in the civil files.
 */
global using CivilXDataRecord = CadQuantityTakeoffToolbox.Modeling3D.Model3DXDataRecord;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>土建构件 / 钢筋落图的 XData（APPID=CADQTO_CIVIL）。</summary>
public static class CivilXData
{
    public const string AppId = CivilModelSchema.AppId;

    /// <summary>写（或改写）构件数据：kind + code + 载荷 JSON。图元须已打开写。</summary>
    public static void Attach(Transaction tr, Database db, Entity entity, string kind, string code, string payloadJson)
        => Model3DXData.Attach(tr, db, entity, AppId, kind, code, payloadJson);

    /// <summary>读构件数据；没有 CADQTO_CIVIL 数据时返回 false。</summary>
    public static bool TryRead(Entity entity, out CivilXDataRecord record)
    {
        var ok = Model3DXData.TryRead(entity, AppId, out var read);
        record = read!;
        return ok && read != null;
    }

    /// <summary>图元带 CADQTO_CIVIL 数据即为土建构件（含钢筋落图）。</summary>
    public static bool IsCivil(Entity entity)
    {
        if (entity == null) return false;
        using var buffer = entity.GetXDataForApplication(AppId);
        return buffer != null;
    }
}
