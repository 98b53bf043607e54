/*
 * Exports the record tables of one chosen alignment as CSV files through AlignmentExport.WriteAll,
 * then reports the target folder and each written file name.
 */
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>XLDC —— 导出线路记录表（CSV）。</summary>
internal static class AlignmentExportMenu
{
    [CadCommand("XLDC")]
    public static void Run()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;

        var record = AlignmentStore.PromptRecord(document, editor);
        if (record == null) return;
        var written = AlignmentExport.WriteAll(record, out var folder, out var error);
        // A non-empty error counts as failure even if paths were returned. Otherwise the count and
        // the names come from the returned list, shown without their folder.
        if (!string.IsNullOrEmpty(error)) { editor.WriteMessage("\n导出失败：" + error + "\n"); return; }
        editor.WriteMessage($"\n已导出「{record.Name}」{written.Count} 张表 → {folder}");
        foreach (var path in written) editor.WriteMessage("\n  " + Path.GetFileName(path));
        editor.WriteMessage("\n");
    }
}
