/*
 * 安装系统高亮（合法性检查 / 检查回路用）：把构件临时改色，原色记在构件自己的 XData
 * （CADQTO_MEP_HL）里；Restore 按记录还原颜色并删掉记录，所以跨命令、存盘重开后都能还原。
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Features.Mep;

public static class MepSystemHighlight
{
    /// <summary>原色记录的 XData 应用名。</summary>
    public const string AppName = "CADQTO_MEP_HL";

    /// <summary>
    /// 按句柄把构件改成 <paramref name="colorIndex"/>，返回改色的个数。
    /// <paramref name="remember"/>：记下原色（已有记录的保留最早的原色）；
    /// <paramref name="restoreFirst"/>：先还原上一次的高亮。
    /// </summary>
    public static int Apply(Document doc, IEnumerable<string> handles, int colorIndex, bool remember, bool restoreFirst)
    {
        if (doc is null || handles is null) return 0;
        if (restoreFirst) Restore(doc);
        var db = doc.Database;
        var count = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var handle in handles.Where(h => !string.IsNullOrWhiteSpace(h)).Distinct())
            {
                var id = XDataManager.ResolveHandle(db, handle);
                if (id.IsNull || id.IsErased || tr.GetObject(id, OpenMode.ForWrite) is not Entity entity) continue;
                if (remember && string.IsNullOrEmpty(XDataManager.ReadStringXData(entity, AppName)))
                    XDataManager.WriteStringXData(entity, tr, AppName, entity.ColorIndex.ToString(CultureInfo.InvariantCulture));
                entity.ColorIndex = colorIndex;
                count++;
            }
            tr.Commit();
        }
        return count;
    }

    /// <summary>当前空间里所有带原色记录的构件还原颜色并删记录，返回还原的个数。</summary>
    public static int Restore(Document doc)
    {
        if (doc is null) return 0;
        var db = doc.Database;
        var count = 0;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased || tr.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
                var saved = XDataManager.ReadStringXData(entity, AppName);
                if (string.IsNullOrEmpty(saved)) continue;
                entity.UpgradeOpen();
                if (int.TryParse(saved, NumberStyles.Integer, CultureInfo.InvariantCulture, out var color))
                    entity.ColorIndex = color;
                XDataManager.ClearXData(entity, AppName);
                count++;
            }
            tr.Commit();
        }
        return count;
    }
}
