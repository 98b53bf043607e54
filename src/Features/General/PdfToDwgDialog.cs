/*
 * Collects PDF paths and an output folder in one form, then a progress form imports every page of
 * each PDF into the active drawing, saves the result as a DWG named after the PDF, and clears the
 * drawing before the next file. The settings form only holds the layout direction, spacing, layer
 * mode and mode mask and returns them through properties, and the progress form takes the same
 * values in its constructor. Export runs on the UI thread and pumps messages, so the Cancel button
 * can set a flag that the loop checks between files. A separate command shows merge settings and
 * progress dialogs and then reports how many files succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General;
/// <summary>
/// The four settings are stored only so they can be read back through the read-only properties, and
/// the form never changes them.
/// </summary>
public class PdfToDwgDialog : ToolboxDialog
{
    private ListBox? _lbFiles;
    private TextBox? _txtOutDir;
    private bool _horiz;
    private double _spacing;
    private int _layerMode;
    private int _modeMask;
    /// <summary>
    /// Builds a new list from the list box items on each read, in the order they were added.
    /// </summary>
    public List<string> PdfFiles => _lbFiles!.Items.Cast<string>().ToList();
    public string OutDir => _txtOutDir!.Text.Trim();
    public bool IsHorizontal => _horiz;
    public double Spacing => _spacing;
    public int LayerMode => _layerMode;
    public int ImportModeMask => _modeMask;
    public PdfToDwgDialog(bool horiz, double spacing, int layerMode, int modeMask)
    {
        _horiz = horiz; _spacing = spacing; _layerMode = layerMode; _modeMask = modeMask;
        InitializeForm();
    }
    private void InitializeForm()
    {
        this.Text = "PDF → DWG 批量导出"; this.ClientSize = new Size(600, 420);
        this.StartPosition = FormStartPosition.CenterScreen; this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false; this.MinimizeBox = false;
        int y = 16;
        new Label { Text = "PDF 文件列表：", Location = new Point(16, y), Size = new Size(200, 28), AutoSize = false, Font = DialogStyle.UiFontBold }.AddTo(this);
        y += 30;
        _lbFiles = new ListBox { Location = new Point(16, y), Size = new Size(440, 180), SelectionMode = SelectionMode.MultiExtended }.AddTo(this);
        y += 186;
        // y has already moved past the list box here (16+30+186 = 232), so y-180 puts this button
        // at 52 and the next one at 92, beside the list.
        new Button { Text = "添加 PDF...", Location = new Point(470, y - 180), Size = new Size(110, 30) }.OnClick((o, e) => {
            using var dlg = new OpenFileDialog { Title = "选择 PDF 文件", Filter = "PDF (*.pdf)|*.pdf", Multiselect = true, RestoreDirectory = true };
            // Duplicates are skipped by exact string match, so picking the same path twice adds it
            // once.
            if (dlg.ShowDialog() == DialogResult.OK) { foreach (var f in dlg.FileNames) { if (!_lbFiles!.Items.Contains(f)) _lbFiles.Items.Add(f); } }
        }).AddTo(this);
        new Button { Text = "移除选中", Location = new Point(470, y - 140), Size = new Size(110, 30) }.OnClick((o, e) => {
            // The selection is copied to a list first, because removing items changes
            // SelectedItems while it is being enumerated.
            foreach (var sel in _lbFiles!.SelectedItems.Cast<string>().ToList()) _lbFiles.Items.Remove(sel);
        }).AddTo(this);
        y += 10;
        new Label { Text = "输出目录：", Location = new Point(16, y), Size = new Size(80, 28), AutoSize = false }.AddTo(this);
        // The placeholder text also means nothing has been chosen, and the start button compares
        // against the same string, so both must change together.
        _txtOutDir = new TextBox { Location = new Point(100, y), Size = new Size(350, 28), ReadOnly = true, Text = "选择输出目录..." }.AddTo(this);
        new Button { Text = "浏览...", Location = new Point(460, y), Size = new Size(80, 28) }.OnClick((o, e) => {
            using var dlg = new FolderBrowserDialog { Description = "选择 DWG 输出目录"};
            if (dlg.ShowDialog() == DialogResult.OK) _txtOutDir!.Text = dlg.SelectedPath;
        }).AddTo(this);
        y += 50;
        // Checks run in order: files present, folder chosen, folder exists. DialogResult becomes
        // OK, which closes the modal form, only when all three pass.
        new Button { Text = "开始导出", Location = new Point(140, y), Size = new Size(120, 36) }.OnClick((o, e) => {
            if (_lbFiles!.Items.Count == 0) { MessageBox.Show("请先添加 PDF 文件。", "提示"); return; }
            if (string.IsNullOrEmpty(_txtOutDir!.Text) || _txtOutDir.Text == "选择输出目录...") { MessageBox.Show("请选择输出目录。", "提示"); return; }
            if (!Directory.Exists(_txtOutDir.Text)) { MessageBox.Show("输出目录不存在。", "提示"); return; }
            DialogResult = DialogResult.OK;
        }).AddTo(this);
        // Setting DialogResult on the button closes the form without any validation.
        new Button { Text = "取消", Location = new Point(340, y), Size = new Size(120, 36), DialogResult = DialogResult.Cancel }.AddTo(this);
        DialogStyle.ScaleToDpi(this);
    }
}
public class PdfToDwgExportDialog : ToolboxDialog
{
    private Label? _lTitle; private ProgressBar? _pb; private Button? _btn;
    /// <summary>
    /// _cancel is set by the button and read by the export loop. _done turns the same button into
    /// the confirm button.
    /// </summary>
    private bool _cancel, _done;
    private List<string>? _files; private string? _outDir;
    private bool _horiz; private double _spacing; private int _layerMode; private int _modeMask;
    public PdfToDwgExportDialog(List<string> files, string outDir, bool horiz, double spacing, int layerMode, int modeMask)
    { _files = files; _outDir = outDir; _horiz = horiz; _spacing = spacing; _layerMode = layerMode; _modeMask = modeMask; InitForm(); }
    private void InitForm()
    {
        this.Text = "正在导出 DWG..."; this.Size = new Size(460, 230);
        this.StartPosition = FormStartPosition.CenterScreen; this.FormBorderStyle = FormBorderStyle.FixedDialog;
        // With the control box removed, the button is the only way to close the window.
        this.ControlBox = false; this.MaximizeBox = false; this.MinimizeBox = false;
        _lTitle = new Label { Text = "正在导出 DWG，请稍候...", Location = new Point(28, 24), Size = new Size(400, 28) };
        _pb = new ProgressBar { Location = new Point(28, 66), Size = new Size(404, 34), Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
        _btn = new Button { Text = "取消", Location = new Point(180, 120), Size = new Size(100, 32) };
        _btn.Click += (s, e) => {
            if (_done) { this.DialogResult = DialogResult.OK; } // 导出完成，按钮变为"确定"
            else { _cancel = true; _btn!.Enabled = false; _btn.Text = "正在取消..."; }
        };
        this.Controls.AddRange(new Control[] { _lTitle!, _pb!, _btn! });
        DialogStyle.ScaleToDpi(this);
        // BeginInvoke queues the export to run after the Shown handler returns, so the window
        // paints before the long loop takes over the UI thread.
        this.Shown += (o, e) => { this.BeginInvoke(new Action(() => StartExport())); };
    }
    private void UpdProg(int cur, int tot, string message)
    {
        if (InvokeRequired) { Invoke(new Action(() => UpdProg(cur, tot, message))); return; }
        // Maximum follows the caller's total, and Value is capped at tot, so a larger count from
        // the caller never throws.
        _pb!.Maximum = Math.Max(tot, 1); _pb!.Value = Math.Min(cur, tot);
        // DoEvents handles pending messages, and this is how a Cancel click is processed while the
        // loop is running.
        _lTitle!.Text = message; _lTitle.Refresh(); _pb!.Refresh(); System.Windows.Forms.Application.DoEvents();
    }
    private void StartExport()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no open drawing the form closes at once and nothing is exported.
        if (doc == null) { this.Close(); return; }
        var ed = doc.Editor;
        // Errors from setting the import variables are ignored, so the export goes on with
        // whatever values were already set.
        try { ed.Command("_.SETVAR", "PDFIMPORTLAYERS", _layerMode.ToString()); } catch { }
        try { ed.Command("_.SETVAR", "PDFIMPORTMODE", _modeMask.ToString()); } catch { }
        // Undo recording is switched to none for the whole batch, and the matching call after the
        // loop sets it back to all.
        try { ed.Command("_.UNDO", "_C", "_N"); } catch { }
        int total = _files!.Count; int success = 0, failed = 0;
        // Cancel is checked before each file and again after the progress update, so a file that
        // has already started still finishes.
        for (int i = 0; i < total && !_cancel; i++)
        {
            string pdf = _files[i];
            string name = Path.GetFileNameWithoutExtension(pdf);
            // Only the file name is used, so PDFs with the same name in different folders map to
            // the same DWG path.
            string dwg = Path.Combine(_outDir!, name + ".dwg");
            // The bar shows the files finished before this one. With 4 files, the third shows 2 of
            // 4 while the label reads [3/4].
            UpdProg(i, total, $"正在导出 [{i + 1}/{total}] {Path.GetFileName(pdf)}");
            System.Windows.Forms.Application.DoEvents();
            if (_cancel) break;
            if (ExportOnePdf(ed, pdf, dwg)) success++; else failed++;
            System.Windows.Forms.Application.DoEvents();
        }
        try { ed.Command("_.UNDO", "_C", "_A"); } catch { }
        _done = true;
        _lTitle!.Text = _cancel ? $"导出已取消。成功：{success}，失败：{failed}" : $"✅ 导出完成。成功：{success}，失败：{failed}";
        // The bar is filled at the end even when the export was cancelled.
        _pb!.Value = _pb.Maximum;
        _btn!.Text = "确定";
        _btn!.Enabled = true;
        // 不自动关闭，等用户点"确定"确认结果
    }
    /// <summary>
    /// Returns false when the PDF is missing, has no pages, any page fails to import, or the save
    /// did not update the DWG. The drawing is erased and purged after each file, so the next file
    /// starts empty.
    /// </summary>
    private bool ExportOnePdf(Editor ed, string pdf, string dwg)
    {
        if (!File.Exists(pdf)) return false;
        try
        {
            int pageCount = PdfPageCounter.GetPageCount(pdf);
            if (pageCount <= 0) return false;
            var currentInsert = new Point3d(0, 0, 0);
            double pageW = 0;
            bool ok = true;
            for (int pg = 1; pg <= pageCount; pg++)
            {
                try
                {
                    if (pg == 1)
                    {
                        // The first page goes at the origin with scale 1 and rotation 0.
                        ed.Command("_-PDFIMPORT", "_File", pdf, pg, currentInsert, 1, 0);
                        ed.Command("_.REGEN");
                        // Because page one sits at the origin, EXTMAX gives its width (X) or
                        // height (Y). A failed read or a value under 1 falls back to 10.
                        try { var ev = (Point3d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("EXTMAX"); pageW = _horiz ? ev.X : ev.Y; }
                        catch { pageW = 10; }
                        if (pageW < 1) pageW = 10;
                    }
                    else
                    {
                        // Each later page shifts by page size plus the gap: along X when horizontal
                        // (pageW 210, spacing 20 puts page 2 at X 230), downward along Y when vertical.
                        currentInsert = _horiz
                            ? new Point3d(currentInsert.X + pageW + _spacing, currentInsert.Y, 0)
                            : new Point3d(currentInsert.X, currentInsert.Y - pageW - _spacing, 0);
                        ed.Command("_-PDFIMPORT", "_File", pdf, pg, currentInsert, 1, 0);
                    }
                }
                catch { ok = false; break; }
            }
            try { ed.Command("_.PURGE", "_A", "*", "_N"); } catch { }
            // DateTime.MinValue stands in when no file exists yet, so any newly written file
            // counts as updated.
            var before = File.Exists(dwg) ? File.GetLastWriteTimeUtc(dwg) : DateTime.MinValue;
            // The save happens only when every page imported.
            if (ok) ed.Command("_.SAVEAS", "", dwg);
            // Runs whether or not the save happened, which clears the drawing for the next PDF.
            ed.Command("_.ERASE", "_ALL", "");
            try { ed.Command("_.PURGE", "_A", "*", "_N"); } catch { }
            // Success is judged by the file having been written by this save, so a file left over
            // from an earlier run does not count.
            return ok && File.Exists(dwg) && File.GetLastWriteTimeUtc(dwg) > before;
        }
        catch { return false; }
    }
}
/// <summary>
/// Each helper returns the control it was given, so creating it, attaching a handler and adding it
/// to a parent can be chained in one expression.
/// </summary>
internal static class ControlExtensions
{
    public static T AddTo<T>(this T control, Control parent) where T : Control { parent.Controls.Add(control); return control; }
    public static T OnClick<T>(this T control, EventHandler handle) where T : Control { control.Click += handle; return control; }
    public static T WithItems<T>(this T control, params string[] items) where T : ComboBox
    { foreach (var i in items) control.Items.Add(i); return control; }
}
internal static class MergeDwgsCommand
{
    [CadCommand("PLHBDWG")]
    public static void Run()
    {
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database; var ed = doc.Editor;
        // The command continues only when Filename equals OriginalFileName. Otherwise it prints a
        // request for a new blank drawing and stops.
        if (db.Filename != db.OriginalFileName)
        { ed.WriteMessage("\n请新建一张空白图纸后使用此命令。"); return; }
        using var dlg = new MergeSettingsDialog();
        if (dlg.ShowDialog() != DialogResult.OK) return;
        // An empty selection ends the command without a message.
        if (dlg.SelectedFiles.Count == 0) return;
        int failed;
        // Failed is read after ShowDialog returns and before the dialog is disposed.
        using (var prog = new MergeProgressDialog(dlg.SelectedFiles, dlg.Spacing, dlg.IsHorizontal))
        { prog.ShowDialog(); failed = prog.Failed; }
        // The count leaves out the files that could not be merged.
        ed.WriteMessage($"\n合并完成。成功 {dlg.SelectedFiles.Count - failed} 张。");
    }
}
