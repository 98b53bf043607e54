/*
 * Menu handlers of the XData tools that had no [CadCommand] yet: the handles of a selection (TYJB,
 * with HandleViewDialog), one object's XData (DUMPXDATA), objects whose XData nears the per-object
 * limit (XOF), clearing XData (QCXDATA), dropping linked handles that no longer resolve (QLSXHDATA),
 * the tree of quantity texts and the objects they link (WLGXT) and selecting the objects that carry
 * XData (GLXDataTY, with EntityLocator). The XData work itself is XDataManager's.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class XDataToolCommands
{
    /// <summary>AutoCAD 每个图元的 XData 上限（16K 字节）；达到八成算“接近”。</summary>
    private const int XDataLimit = 16383;

    /// <summary>图元句柄：命令行列出所选图元的句柄、类型、图层，句柄列表窗口可双击反查。</summary>
    [CadCommand("TYJB")]
    public static void ListHandles()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // When there is no active document or Select returns null after an empty or cancelled
        // selection, ids is null and the command stops at the next line.
        var ids = doc == null ? null : Select(doc.Editor);
        if (ids == null) return;
        var handles = new List<string>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                handles.Add(e.Handle.ToString());
                // Each object prints one line of handle, type name and layer, in selection order,
                // so the closing count equals the number of objects picked.
                doc.Editor.WriteMessage($"\n  {e.Handle}  {EntityTypeNames.Get(e)}  {e.Layer}");
            }
            // The transaction only reads, so committing it changes nothing in the drawing; the
            // handles collected here are kept as plain strings for the dialog that opens after it
            // closes.
            tr.Commit();
        }
        doc.Editor.WriteMessage($"\n图元句柄：共 {handles.Count} 个。");
        // The dialog is shown modally through Application.ShowModalDialog, after the transaction
        // has been disposed.
        using var dialog = new HandleViewDialog(handles);
        Application.ShowModalDialog(dialog);
    }

    /// <summary>查看 XData：按应用名逐项打印所选图元的组码与值。</summary>
    [CadCommand("DUMPXDATA")]
    public static void DumpXData()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var ed = doc.Editor;
        var picked = ed.GetEntity("\n选择要查看 XData 的图元: ");
        // Only one object is picked; cancelling or pressing Enter ends the command without output.
        if (picked.Status != PromptStatus.OK) return;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var e = (Entity)tr.GetObject(picked.ObjectId, OpenMode.ForRead);
        var rb = e.XData;
        // When the object has no XData the message says so, and the loop below runs over an empty
        // array.
        ed.WriteMessage($"\n图元 {e.Handle}（{EntityTypeNames.Get(e)}）" + (rb == null ? "没有 XData。" : "的 XData："));
        foreach (TypedValue tv in rb?.AsArray() ?? new TypedValue[0])
            ed.WriteMessage(tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName ? $"\n[{tv.Value}]" : $"\n  组码 {tv.TypeCode}: {tv.Value}");
        tr.Commit();
    }

    /// <summary>XData 溢出检测：报告模型空间里 XData 接近或超过每图元上限的图元。</summary>
    [CadCommand("XOF")]
    public static void XDataOverflow()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        int scanned = 0, near = 0, over = 0;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            EntityXDataScan.ForEachEntityInModelSpace(doc.Database, tr, e =>
            {
                scanned++;
                var bytes = XDataBytes(e.XData);
                // Objects under 80% of the limit are skipped silently. With 16383 × 0.8 = 13106.4,
                // an object of 13106 bytes is skipped and one of 13107 is listed.
                if (bytes < XDataLimit * 0.8) return;
                // Exactly 16383 bytes counts as near, not over; 17000 bytes counts as over.
                if (bytes > XDataLimit) over++; else near++;
                doc.Editor.WriteMessage($"\n  {e.Handle}  {EntityTypeNames.Get(e)}  {bytes} 字节" + (bytes > XDataLimit ? "（超出）" : "（接近）"));
            });
            tr.Commit();
        }
        doc.Editor.WriteMessage($"\nXData 溢出检测：{scanned} 个图元，接近上限 {near} 个，超出 {over} 个（上限 {XDataLimit} 字节）。");
    }

    /// <summary>清除 XData：从所选图元上删掉一个应用名的 XData，回车则删全部。</summary>
    [CadCommand("QCXDATA")]
    public static void ClearXData()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var ids = doc == null ? null : Select(doc.Editor);
        // AskApp runs only after a selection succeeded, so a null app means either no selection or
        // a cancelled prompt, while an empty string means every application.
        var app = ids == null ? null : AskApp(doc.Editor, "\n要清除的应用名 <全部>");
        if (app == null) return;
        int cleared = 0;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                var e = (Entity)tr.GetObject(id, OpenMode.ForWrite);
                // Objects carrying no XData for the requested name, or none at all, are skipped,
                // so cleared counts only objects that actually changed.
                if ((app.Length == 0 ? e.XData : e.GetXDataForApplication(app)) == null) continue;
                if (app.Length == 0) XDataManager.ClearAllXData(e);
                else XDataManager.ClearXData(e, app);
                cleared++;
            }
            tr.Commit();
        }
        doc.Editor.WriteMessage($"\n已清除 {cleared} 个图元的 {(app.Length == 0 ? "全部" : app)} XData。");
    }

    /// <summary>清理失效 XData：删去已不指向图元的关联句柄，一个不剩的关联整块删掉。</summary>
    [CadCommand("QLSXHDATA")]
    public static void CleanInvalidXData()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var db = doc.Database;
        int entities = 0, removed = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EntityXDataScan.ForEachEntityInModelSpace(db, tr, e =>
            {
                var links = XDataManager.ReadLinkedHandles(e);
                // A handle is kept when it still resolves to a non-null ObjectId; the kept handles
                // stay in their original order.
                var live = links.Where(h => !XDataManager.ResolveHandle(db, h).IsNull).ToList();
                // Objects whose links all resolve are left as they are and are never opened for
                // write.
                if (live.Count == links.Count) return;
                e.UpgradeOpen();
                // When every link is dead the whole LinkedHandles group is removed; otherwise only
                // the live ones are written back. For example, 5 links with 2 dead leave 3 written
                // and add 2 to removed.
                if (live.Count == 0) XDataManager.ClearXData(e, "LinkedHandles");
                else XDataManager.WriteLinkedHandles(e, tr, live);
                entities++;
                removed += links.Count - live.Count;
                doc.Editor.WriteMessage($"\n  {e.Handle}：移除 {links.Count - live.Count} 个失效句柄" + (live.Count == 0 ? "，关联已清空" : ""));
            });
            tr.Commit();
        }
        doc.Editor.WriteMessage($"\n清理失效 XData：{entities} 个图元，移除 {removed} 个失效句柄。");
    }

    /// <summary>网络关系图：工程量文字 → 它关联的图元（统计面板写下的 LinkedHandles），以树显示。</summary>
    [CadCommand("WLGXT")]
    public static void NetworkDiagram()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;
        var db = doc.Database;
        var nodes = new List<TreeNode>();
        int links = 0, dead = 0;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            EntityXDataScan.ForEachEntityInModelSpace(db, tr, e =>
            {
                var handles = XDataManager.ReadLinkedHandles(e);
                if (handles.Count == 0) return;
                // The node reads handle, text of a DBText or MText, then quantity type; TrimEnd
                // drops the trailing spaces left when the last parts are empty.
                var node = new TreeNode($"{e.Handle}  {(e as DBText)?.TextString ?? (e as MText)?.Text}  {XDataManager.GetQuantityType(e)}".TrimEnd());
                foreach (var h in handles)
                {
                    var id = XDataManager.ResolveHandle(db, h);
                    links++;
                    // A handle that no longer resolves is still counted in links and shown as a
                    // child marked invalid, so links minus dead is the number of objects found.
                    if (id.IsNull) { dead++; node.Nodes.Add(h + "  （已失效）"); continue; }
                    var linked = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    node.Nodes.Add($"{h}  {EntityTypeNames.Get(linked)}  {linked.Layer}");
                }
                nodes.Add(node);
            });
            tr.Commit();
        }
        // With no linked quantity texts only a message is written and no window opens.
        if (nodes.Count == 0) { doc.Editor.WriteMessage("\n图中没有带关联句柄的工程量文字。"); return; }
        doc.Editor.WriteMessage($"\n网络关系图：{nodes.Count} 个工程量文字，关联 {links} 个图元（失效 {dead} 个）。");

        // The tree window is built after the transaction closes, so it holds only strings and no
        // database objects.
        using var form = new Form { Text = "网络关系图", StartPosition = FormStartPosition.CenterScreen };
        var metrics = DialogStyle.Prepare(form);
        form.ClientSize = new System.Drawing.Size(metrics.Dp(560), metrics.Dp(460));
        var tree = new TreeView { Dock = DockStyle.Fill };
        tree.Nodes.AddRange(nodes.ToArray());
        tree.ExpandAll();
        form.Controls.Add(tree);
        Application.ShowModalDialog(form);
    }

    /// <summary>高亮 XData 图元：选中并高亮带某应用名（回车则任意）XData 的图元。</summary>
    [CadCommand("GLXDataTY")]
    public static void HighlightXDataEntities()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var app = doc == null ? null : AskApp(doc.Editor, "\n应用名 <全部>");
        if (app == null) return;
        // The filter matches on the registered application name; "*" makes any name match when the
        // prompt was answered with Enter.
        var sel = doc.Editor.SelectAll(new SelectionFilter(new[] { new TypedValue((int)DxfCode.ExtendedDataRegAppName, app.Length == 0 ? "*" : app) }));
        // A non-OK status, including when nothing matches, ends the command with a message.
        if (sel.Status != PromptStatus.OK) { doc.Editor.WriteMessage("\n没有带该 XData 的图元。"); return; }
        var handles = sel.Value.GetObjectIds().Select(id => id.Handle.ToString()).ToList();
        EntityLocator.LocateAndSelect(handles, skipWait: true);
        doc.Editor.WriteMessage($"\n已选中并高亮 {handles.Count} 个带 XData 的图元。");
    }

    // 空选择（或取消）只提示一句，命令不做任何事。
    private static ObjectId[] Select(Editor ed)
    {
        var sel = ed.GetSelection();
        // Only an OK status returns ids; an empty or cancelled selection writes a notice and
        // returns null, which callers treat as a reason to stop.
        if (sel.Status == PromptStatus.OK) return sel.Value.GetObjectIds();
        ed.WriteMessage("\n未选择图元。");
        return null;
    }

    // 应用名：直接回车为全部（""），取消为 null。
    private static string AskApp(Editor ed, string message)
    {
        // AllowSpaces is false, so a space ends the input like Enter; the trimmed result is empty
        // when Enter is pressed alone.
        var r = ed.GetString(new PromptStringOptions(message) { AllowSpaces = false });
        return r.Status == PromptStatus.OK ? r.StringResult.Trim() : null;
    }

    // XData 的字节数：字符串按 UTF-8，点 24 字节，二进制按长度，其余 8 字节，每项另加 2 字节组码。
    private static int XDataBytes(ResultBuffer rb) => rb == null ? 0 : rb.AsArray().Sum(tv => 2 + tv.Value switch
    {
        string s => Encoding.UTF8.GetByteCount(s),
        Point3d => 24,
        byte[] b => b.Length,
        _ => 8,
    });
}
