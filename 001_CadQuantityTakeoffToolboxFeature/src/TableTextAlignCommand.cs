using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using System;
using System.Collections.Generic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// Centres single-line TEXT objects on the middle of the bounding box of the selected lines; MTEXT
/// passes the filter but is never collected, so it is left untouched.
/// </summary>
internal static class TableTextAlignCommand
{
    [CadCommand("BGWZJZ")]
    public static void Run()
    {
        Document? doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        Editor ed = doc.Editor;
        Database db = doc.Database;

        // 选择直线和文字
        PromptSelectionResult psr = ed.GetSelection(
            new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LINE,TEXT,MTEXT") }));

        if (psr.Status != PromptStatus.OK) return;

        // 用 Transaction 读取直线和文字
        List<Line> lines = new List<Line>();
        List<DBText> texts = new List<DBText>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (SelectedObject obj in psr.Value)
            {
                // Entities are sorted by DXF class name; texts are opened for write because their
                // justification and alignment point are changed below.
                if (obj.ObjectId.ObjectClass.DxfName == "LINE")
                    lines.Add((Line)tr.GetObject(obj.ObjectId, OpenMode.ForRead));
                else if (obj.ObjectId.ObjectClass.DxfName == "TEXT")
                    texts.Add((DBText)tr.GetObject(obj.ObjectId, OpenMode.ForWrite));
            }

            // 处理每个文字
            foreach (DBText text in texts)
            {
                // Every text gets the same point, the centre of all selected lines taken together,
                // not the cell nearest to it.
                Point3d? cell = FindClosestCell(text.Position, lines);
                if (cell.HasValue)
                {
                    // Justify must be set before AlignmentPoint, because the alignment point only
                    // takes effect for a non-left justification.
                    text.Justify = AttachmentPoint.MiddleCenter;
                    text.AlignmentPoint = cell.Value;
                }
            }

            tr.Commit();
        }

        ed.WriteMessage($"\n✅ 已处理 {texts.Count} 个文字。");
    }

    /// <summary>
    /// With no lines selected the extents stay at double.MaxValue and double.MinValue, and their
    /// sum gives a centre of 0 (or NaN) rather than null.
    /// </summary>
    private static Point3d? FindClosestCell(Point3d pt, List<Line> lines)
    {
        // Example: lines spanning X from 0 to 100 and Y from 0 to 20 give the centre (50, 10, 0).
        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (Line ln in lines)
        {
            minX = Math.Min(minX, Math.Min(ln.StartPoint.X, ln.EndPoint.X));
            maxX = Math.Max(maxX, Math.Max(ln.StartPoint.X, ln.EndPoint.X));
            minY = Math.Min(minY, Math.Min(ln.StartPoint.Y, ln.EndPoint.Y));
            maxY = Math.Max(maxY, Math.Max(ln.StartPoint.Y, ln.EndPoint.Y));
        }

        // 用网格范围的中心
        double centerX = (minX + maxX) / 2;
        double centerY = (minY + maxY) / 2;

        // Z is forced to 0, so texts at another elevation are moved onto the XY plane.
        return new Point3d(centerX, centerY, 0);
    }
}
