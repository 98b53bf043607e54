/*
 * Imports the chosen PDF pages into the active drawing one at a time with -PDFIMPORT, starting
 * once the window has been shown. Pages are laid out in a row or a column, and the step between
 * them is measured from the extents after the first page. Then three purge passes run and a zoom
 * to extents is queued. The import loop and the button share two flags: _cancel is set by a click
 * and polled between pages, and _done turns the button from cancel into a close-with-OK. DoEvents
 * calls inside the loop let those clicks be handled while the import runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 导入进度窗口。
/// 逐页调用 AutoCAD 的 PDFIMPORT 命令导入 PDF。
/// </summary>
public class PDFImportProgressDialog : ToolboxDialog
{
    private Label _lTitle;
    private ProgressBar _pb;
    private Button _btn;
    /// <summary>
    /// Set by the button and polled by the loop; once set, the post-processing steps are skipped.
    /// </summary>
    private bool _cancel;
    private bool _done;
    private string _path;
    private List<int> _pages;
    private bool _horiz;
    private double _spacing;
    private int _layerMode;
    private int _modeMask;

    public PDFImportProgressDialog(string path, List<int> pages, bool horiz, double spacing, int layerMode, int modeMask)
    {
        _path = path; _pages = pages; _horiz = horiz;
        _spacing = spacing; _layerMode = layerMode; _modeMask = modeMask;
        InitForm();
    }

    private void InitForm()
    {
        Text = "正在导入 PDF";
        Size = new Size(460, 230);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no title-bar close box, the button is the way the user leaves the window.
        ControlBox = false;
        MaximizeBox = false;
        MinimizeBox = false;

        _lTitle = new Label { Text = "正在导入 PDF，请稍候...", Location = new Point(28, 24), Size = new Size(400, 28) };
        _pb = new ProgressBar { Location = new Point(28, 66), Size = new Size(404, 34), Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
        _btn = new Button { Text = "取消", Location = new Point(180, 120), Size = new Size(100, 32) };
        _btn.Click += (s, e) => { if (_done) DialogResult = DialogResult.OK; else { _cancel = true; _btn.Enabled = false; _btn.Text = "正在取消..."; } };

        Controls.AddRange(new Control[] { _lTitle, _pb, _btn });
        DialogStyle.ScaleToDpi(this);
        // BeginInvoke runs StartImport on the UI thread after the Shown handler returns, so the
        // window is painted before the import blocks it.
        Shown += (o, e) => { BeginInvoke(new Action(StartImport)); };
    }

    private void StartImport()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) { Close(); return; }
        Editor ed = doc.Editor;

        // The file is read again here, and a count of zero or less ends the run at once with the
        // button set to close.
        int pageCount = PdfPageCounter.GetPageCount(_path);
        if (pageCount <= 0)
        {
            _lTitle.Text = "❌ PDF 为空文件";
            _btn.Text = "确定"; _btn.Enabled = true; _done = true;
            return;
        }

        // Only the first entries of the list are used; for example, the 1 to 9999 list from an
        // empty range and a 12-page file give 12 imports.
        int total = Math.Min(_pages.Count, pageCount);
        Point3d curPt = new Point3d(0, 0, 0);
        double cellW = 0; // 图纸宽度（首页导入后测量）
        bool failed = false;

        for (int i = 0; i < total; i++)
        {
            if (_cancel) break;
            int pg = _pages[i];
            UpdProg(i, total, $"正在导入第 {pg} 页...");
            System.Windows.Forms.Application.DoEvents();
            // The flag is checked again because a cancel click can be handled during DoEvents.
            if (_cancel) break;

            try
            {
                // 偏移计算
                if (i > 0)
                {
                    // Each page is placed after the previous one at one fixed cell size plus the
                    // gap, along X in horizontal mode and downwards along Y in vertical mode.
                    curPt = _horiz
                        ? new Point3d(curPt.X + cellW + _spacing, curPt.Y, 0)
                        : new Point3d(curPt.X, curPt.Y - cellW - _spacing, 0);
                }

                if (i == 0)
                {
                    // 首页：导入 → REGEN → 测量
                    ed.Command("_-PDFIMPORT", "_File", _path, pg, curPt, 1, 0);
                    // EXTMAX is read after a regeneration that takes in the first page.
                    ed.Command("_.REGEN");

                    // 测量首页宽度
                    try
                    {
                        Point3d extMax = (Point3d)Application.GetSystemVariable("EXTMAX");
                        // The first page is placed at the origin, so the extent maximum serves as
                        // its width, or its height in vertical mode. For example, an X of 841 with
                        // spacing 10 puts page two at X 851 and page three at 1702.
                        cellW = _horiz ? extMax.X : extMax.Y;
                    }
                    catch { cellW = 10; }
                    // A measured size under 1, including a negative one, falls back to 10 units.
                    if (cellW < 1) cellW = 10;
                }
                else
                {
                    ed.Command("_-PDFIMPORT", "_File", _path, pg, curPt, 1, 0);
                }
            }
            // A failed page is noted and the rest are still imported; a failed first page leaves
            // the 10-unit fallback as the step.
            catch { failed = true; if (cellW < 1) cellW = 10; }
        }

        // 导入后处理
        if (!_cancel)
        {
            // Steps 0 to 2 each run a purge pass and step 3 queues the zoom; the bar shows the
            // step against the larger of the page total and 4.
            for (int sp = 0; sp < 4; sp++)
            {
                if (_cancel) break;
                UpdProg(Math.Min(sp, total), Math.Max(total, 4),
                    sp == 3 ? "缩放至全图..." : "清理冗余块定义...");
                try
                {
                    if (sp < 3)
                        ed.Command("_.PURGE", "_A", "*", "_N");
                    else
                        doc.SendStringToExecute("_.ZOOM\n_E\n", true, false, false);
                }
                catch { /* 命令可能因参数或模式不支持而失败，忽略继续 */ }
                System.Windows.Forms.Application.DoEvents();
            }
        }
        
        // _done is set before the button is re-enabled, so the next click closes with OK instead
        // of cancelling.
        _done = true;
        _lTitle.Text = _cancel ? "已取消。" : failed ? "⚠ 部分页面导入失败。" : "✅ 导入完成！";
        // The bar is filled whether the run finished, failed in part or was cancelled.
        _pb.Value = _pb.Maximum;
        _btn.Text = "确定"; _btn.Enabled = true;
    }

    private void UpdProg(int cur, int tot, string message)
    {
        // Calls from another thread are marshalled to the UI thread; the loop here already runs on
        // it.
        if (InvokeRequired) { Invoke(new Action(() => UpdProg(cur, tot, message))); return; }
        // The maximum follows the total; lowering it below Value clamps Value to it.
        if (tot > 0 && tot != _pb.Maximum) _pb.Maximum = tot;
        _pb.Value = Math.Min(cur, tot);
        _lTitle.Text = message;
        // Refresh repaints at once, and DoEvents handles pending input such as a cancel click.
        _lTitle.Refresh(); _pb.Refresh(); System.Windows.Forms.Application.DoEvents();
    }
}
