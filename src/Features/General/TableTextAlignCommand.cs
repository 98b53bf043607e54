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
/// Centres single-line TEXT objects on the middle of the cell of the selected lines that holds each;
/// MTEXT passes the filter but is never collected, so it is left untouched.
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
                // A text in no cell of the selected lines is left where it is.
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
    /// The centre of the cell that holds the point: bounded by the nearest vertical lines left and
    /// right of it that span its Y, and the nearest horizontal lines below and above it that span
    /// its X; null when a side has no such line.
    /// </summary>
    private static Point3d? FindClosestCell(Point3d pt, List<Line> lines)
    {
        // Example: a text at (100, 950) between lines at X 0 and 1000, Y 800 and 1200 gives (500, 1000, 0).
        double minX = double.MinValue, minY = double.MinValue;
        double maxX = double.MaxValue, maxY = double.MaxValue;

        foreach (Line ln in lines)
        {
            Point3d a = ln.StartPoint, b = ln.EndPoint;
            if (a.X == b.X && Math.Min(a.Y, b.Y) <= pt.Y && pt.Y <= Math.Max(a.Y, b.Y))
            {
                if (a.X <= pt.X) minX = Math.Max(minX, a.X); else maxX = Math.Min(maxX, a.X);
            }
            else if (a.Y == b.Y && Math.Min(a.X, b.X) <= pt.X && pt.X <= Math.Max(a.X, b.X))
            {
                if (a.Y <= pt.Y) minY = Math.Max(minY, a.Y); else maxY = Math.Min(maxY, a.Y);
            }
        }
        if (minX == double.MinValue || maxX == double.MaxValue || minY == double.MinValue || maxY == double.MaxValue) return null;

        // 用单元格的中心
        double centerX = (minX + maxX) / 2;
        double centerY = (minY + maxY) / 2;

        // Z is forced to 0, so texts at another elevation are moved onto the XY plane.
        return new Point3d(centerX, centerY, 0);
    }
}
