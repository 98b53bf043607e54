/*
 * Brings entities into view by resolving handle strings in the active drawing to object ids,
 * zooming a window around their combined extents and highlighting them through HighlightEngine.
 * Unless skipWait is set, Locate and LocateAndSelect then block on a point prompt and remove the
 * highlight once the user clicks or presses Esc. LocateAndSelect and LocateObject set the editor's
 * implied selection from a one-shot timer instead of immediately. Each step reads the active
 * document afresh and does nothing when none is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.Sdk;

/// <summary>
/// 定位器：缩放到图元+高亮+SetImpliedSelection 选中
/// </summary>
public static class EntityLocator
{
    public static void LocateOne(string handle)
    {
        if (string.IsNullOrEmpty(handle)) return;
        Locate(new List<string> { handle });
    }

    public static void Locate(List<string> handles, bool skipWait = false)
    {
        if (handles == null || handles.Count == 0) return;
        var ids = ResolveHandles(handles);
        if (ids.Count == 0) return;
        try { ZoomToEntitiesExtents(ids); } catch { }
        // The highlight is given every handle passed in, compared without case, not only the
        // handles that resolved to ids.
        try { HighlightEngine.Apply(new HashSet<string>(handles, StringComparer.OrdinalIgnoreCase)); } catch { }
        if (!skipWait) { try { WaitForClickOrEscape(ids.Count); } catch { } try { HighlightEngine.Remove(); } catch { } }
    }

    public static void LocateAndSelect(List<string> handles, bool skipWait = false)
    {
        if (handles == null || handles.Count == 0) return;
        var ids = ResolveHandles(handles);
        if (ids.Count == 0) return;
        try { ZoomToEntitiesExtents(ids); } catch { }
        try { HighlightEngine.Apply(new HashSet<string>(handles, StringComparer.OrdinalIgnoreCase)); } catch { }
        var idsArray = ids.ToArray();
        // The timer fires once: its handler stops and disposes it on the first tick, 750 ms later,
        // and selects in whichever document is active at that moment.
        var timer = new System.Windows.Forms.Timer { Interval = 750 };
        timer.Tick += (_, __) =>
        {
            timer.Stop(); timer.Dispose();
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.SetImpliedSelection(idsArray);
        };
        timer.Start();
        if (!skipWait) { WaitForClickOrEscape(ids.Count); HighlightEngine.Remove(); }
    }

    public static void LocateObject(ObjectId id)
    {
        // Null or erased ids are ignored; this path zooms and selects but neither highlights nor
        // waits.
        if (id.IsNull || id.IsErased || id.IsEffectivelyErased) return;
        try { ZoomToEntitiesExtents(new List<ObjectId> { id }); } catch { }
        var timer = new System.Windows.Forms.Timer { Interval = 750 };
        var idCopy = id;
        timer.Tick += (_, __) =>
        {
            timer.Stop(); timer.Dispose();
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.SetImpliedSelection(new[] { idCopy });
        };
        timer.Start();
    }

    private static List<ObjectId> ResolveHandles(List<string> handles)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return new List<ObjectId>();
        return XDataManager.ResolveHandles(doc.Database, handles);
    }

    private static void WaitForClickOrEscape(int count)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;

        ed.WriteMessage($"\n已定位 {count} 个图元 | 点击任意位置或按 ESC 返回");
        try
        {
            var ppo = new Autodesk.AutoCAD.EditorInput.PromptPointOptions("\n已定位完成 | 点击任意位置或按 ESC 返回");
            // AllowNone lets Enter end the prompt too; the result is discarded because any reply,
            // including Esc, just ends the wait.
            ppo.AllowNone = true;
            ed.GetPoint(ppo);
        }
        catch { }
    }

    /// <summary>
    /// 计算实体包络并缩放到该区域（SendStringToExecute ZOOM 命令）
    /// </summary>
    private static void ZoomToEntitiesExtents(List<ObjectId> ids)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || ids.Count == 0) return;
        var db = doc.Database;
        var ed = doc.Editor;

        // 计算整体包络
        double minX = double.MaxValue, minY = double.MaxValue;
        // If no entity yields extents, these sentinels stay in place and the zoom is
        // skipped.
        double maxX = double.MinValue, maxY = double.MinValue;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                try
                {
                    // Objects that are not entities, or whose extents throw, are skipped so one
                    // bad id does not cancel the zoom for the rest.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                    var ext = ent.GeometricExtents;
                    minX = Math.Min(minX, ext.MinPoint.X);
                    minY = Math.Min(minY, ext.MinPoint.Y);
                    maxX = Math.Max(maxX, ext.MaxPoint.X);
                    maxY = Math.Max(maxY, ext.MaxPoint.Y);
                }
                catch { }
            }
            tr.Commit();
        }

        if (minX > maxX || minY > maxY) return;
        double cX = (minX + maxX) / 2, cY = (minY + maxY) / 2;
        // Each side is at least 10 units and padded by half: a 4-unit-wide set gives halfX = 10 *
        // 1.5 / 2 = 7.5, and a 100-unit-wide set gives 75.
        double halfX = Math.Max(maxX - minX, 10) * 1.5 / 2;
        double halfY = Math.Max(maxY - minY, 10) * 1.5 / 2;

        // ZOOM 操作：缩放到包络区域
        var p1 = new Point3d(cX - halfX, cY - halfY, 0);
        var p2 = new Point3d(cX + halfX, cY + halfY, 0);
        // Invariant culture keeps the decimal point a period, since a comma decimal would be read
        // as the x,y separator in the ZOOM Window input.
        string cmd = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "_.ZOOM\n_W\n{0},{1}\n{2},{3}\n",
            p1.X, p1.Y, p2.X, p2.Y);

        doc.SendStringToExecute(cmd, true, false, false);
    }
}
