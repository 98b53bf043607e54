/*
 * Regenerates the drawing geometry of one stored alignment. It reads every alignment record in the
 * drawing, lets the user pick one by its display line or by identifier, and checks the horizontal
 * parameters. It then rebuilds the entities and writes the record back inside a single locked
 * transaction. The palette is refreshed only after a successful commit, and the closing message
 * takes its element, length and curve counts from the horizontal alignment built before the
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Linear;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>XLREB —— 重建线路的全部实体。调整平曲线参数后重新生成模型空间里的线路图形。</summary>
internal static class AlignmentRebuildMenu
{
    [CadCommand("XLREB")]
    public static void Run()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        var editor = document.Editor;

        var records = AlignmentStore.ReadAll(document.Database);
        // The command stops before any prompt when no records exist. ResolveTarget relies on this,
        // because its name prompt defaults to records[0].
        if (records.Count == 0)
        {
            editor.WriteMessage("\n本图还没有线路参数，先用 XLCX 建一条\n");
            return;
        }
        var record = ResolveTarget(document, editor, records);
        if (record == null) return;

        // Building the horizontal alignment first rejects invalid curve parameters before the
        // document is locked, and the same object supplies the counts in the final message.
        var horizontal = record.BuildHorizontal(out var error);
        if (horizontal == null) { editor.WriteMessage("\n平曲线参数不成立：" + error + "\n"); return; }

        try
        {
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // Rebuild and Write share one transaction. A failed rebuild aborts before the
                // record is written, so the drawing and the stored parameters change together or
                // not at all.
                if (!AlignmentBuilder.Rebuild(transaction, document.Database, record, out var message))
                {
                    transaction.Abort();
                    editor.WriteMessage("\n重建失败：" + message + "\n");
                    return;
                }
                AlignmentStore.Write(transaction, document.Database, record);
                transaction.Commit();
            }
        }
        catch (Exception ex) { editor.WriteMessage($"\n重建异常：{ex.GetType().Name}: {ex.Message}\n"); return; }

        // This is reached only after a commit; the failure and exception paths both return
        // earlier.
        AlignmentPaletteHost.RefreshIfVisible();
        editor.WriteMessage($"\n已重建「{record.Name}」：{horizontal.Elements.Count} 个元素、{horizontal.TotalLength:0.###} m、{horizontal.Curves.Count} 个交点\n");
    }

    /// <summary>先尝试选一根展示线，选不中再按名称。</summary>
    private static AlignmentRecord? ResolveTarget(Document document, Editor editor, List<AlignmentRecord> records)
    {
        // A pre-selection made before the command wins over prompting, and only its first object
        // is considered.
        var implied = editor.SelectImplied();
        var selected = implied.Status == PromptStatus.OK && implied.Value is { Count: > 0 } ? implied.Value[0].ObjectId : ObjectId.Null;
        if (selected.IsNull)
        {
            // AllowNone lets Enter skip the pick and fall through to the name prompt.
            var options = new PromptEntityOptions("\n选择线路展示线（或直接回车按名称选）") { AllowNone = true };
            var picked = editor.GetEntity(options);
            if (picked.Status == PromptStatus.OK) selected = picked.ObjectId;
        }
        if (!selected.IsNull)
        {
            string? handle = null;
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // An object that is not an Entity yields a null handle, which matches no record
                // below.
                handle = (transaction.GetObject(selected, OpenMode.ForRead, false) as Entity)?.Handle.ToString();
                transaction.Commit();
            }
            // Handles compare case-insensitively against each record's DisplayHandle. A picked
            // entity that belongs to no alignment falls through to the name list.
            var match = records.FirstOrDefault(record => !string.IsNullOrEmpty(handle) && string.Equals(record.DisplayHandle, handle, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;
            editor.WriteMessage("\n选中的图元不是任何线路的展示线 —— 改按名称选择\n");
        }

        editor.WriteMessage("\n本图线路：");
        foreach (var item in records) editor.WriteMessage($"\n  {item.Id}　{item.Name}");
        editor.WriteMessage("\n");
        // Enter takes the first record's identifier. AllowSpaces is false, so the space bar ends
        // input and an identifier must be typed as one word.
        var input = editor.GetString(new PromptStringOptions("\n输入线路标识（回车=第一条）") { AllowSpaces = false, UseDefaultValue = true, DefaultValue = records[0].Id });
        if (input.Status != PromptStatus.OK) return null;
        // Returns null both on a cancelled prompt and on an unknown identifier, and Run then stops
        // without changing the drawing.
        var chosen = records.FirstOrDefault(record => string.Equals(record.Id, input.StringResult, StringComparison.OrdinalIgnoreCase));
        if (chosen == null) editor.WriteMessage($"\n没有这个标识：{input.StringResult}\n");
        return chosen;
    }
}
