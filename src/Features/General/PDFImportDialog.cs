/*
 * Collects the settings for a PDF import: the file, a page range, the row or column layout, the
 * spacing, the layer handling and the post-processing flags. The caller reads them through
 * properties once ShowDialog returns OK. There are two ways to reach OK. The import button first
 * checks that the file exists and that the range yields pages. The export button opens a second
 * dialog with the current settings and records that dialog's file list and output folder.
 * PageRangeParser turns the range text into sorted page numbers without duplicates.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// PDF 批量导入对话框。
/// </summary>
public class PDFImportDialog : ToolboxDialog
{
    private TextBox _txtPath;
    /// <summary>
    /// An empty range parses to every page from 1 to 9999, and the progress dialog then trims that
    /// list to the file's real page count.
    /// </summary>
    private TextBox _txtPages;
    private RadioButton _rbHoriz;
    private RadioButton _rbVert;
    private NumericUpDown _nudSpacing;
    private ComboBox _cbLayers;
    private CheckBox _chkAsBlock;
    private CheckBox _chkLineweight;
    private CheckBox _chkJoin;
    private CheckBox _chkHatch;
    private CheckBox _chkLinetype;
    private Button _btnOk;
    private Button _btnPdfToDwg;
    private Button _btnCancel;
    /// <summary>
    /// True only after the export button's dialog returns OK, which tells the caller to export
    /// instead of importing; the two fields below stay null otherwise.
    /// </summary>
    internal bool _exportMode = false;
    internal List<string>? _exportFiles;
    internal string? _exportOutDir;

    /// <summary>用户选择的 PDF 路径。</summary>
    public string PdfPath => _txtPath.Text.Trim();

    /// <summary>用户指定的页码列表。</summary>
    public List<int> PageNumbers => PageRangeParser.Parse(_txtPages.Text.Trim(), 9999);

    /// <summary>排列方向。</summary>
    public bool IsHorizontal => _rbHoriz.Checked;

    /// <summary>图纸间距。</summary>
    public double Spacing => (double)_nudSpacing.Value;

    /// <summary>图层处理模式。</summary>
    public int LayerMode => new[] { 2, 0, 1 }[_cbLayers.SelectedIndex];

    /// <summary>导入后处理选项。</summary>
    public int ImportModeMask
    {
        // These bit values 1, 2, 4, 8 and 16 are passed unchanged as PDFIMPORTMODE; for example,
        // Join plus Hatch gives 2 | 4 = 6.
        get
        {
            // The bits do not overlap, so the order of these checks does not change the result.
            int mask = 0;
            if (_chkAsBlock.Checked) mask |= 1;
            if (_chkLineweight.Checked) mask |= 8;
            if (_chkJoin.Checked) mask |= 2;
            if (_chkHatch.Checked) mask |= 4;
            if (_chkLinetype.Checked) mask |= 16;
            return mask;
        }
    }

    public PDFImportDialog()
    {
        InitializeForm();
    }

    private void InitializeForm()
    {
        // Every location and size below is passed through the metrics returned here.
        DialogStyle.DialogMetrics dialogMetrics = DialogStyle.Prepare(this);
        Text = "批量导入 PDF 设置";
        ClientSize = new Size(dialogMetrics.Dp(680), dialogMetrics.Dp(580));
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // PDF 文件选择
        var lPath = new Label { Text = "PDF 文件：", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(16)), Size = new Size(dialogMetrics.Dp(100), dialogMetrics.Dp(28)), AutoSize = false }.AddTo(this);
        // The box is read-only and starts with placeholder text that names no real file, so the
        // existence check on OK rejects it until the browse dialog fills in a path.
        _txtPath = new TextBox { Location = new Point(dialogMetrics.Dp(120), dialogMetrics.Dp(14)), Size = new Size(dialogMetrics.Dp(420), dialogMetrics.Dp(28)), ReadOnly = true, Text = "选择 PDF 文件..." }.AddTo(this);
        var btnBrowse = new Button { Text = "浏览...", Location = new Point(dialogMetrics.Dp(550), dialogMetrics.Dp(12)), Size = new Size(dialogMetrics.Dp(80), dialogMetrics.Dp(30)) }.OnClick((o, e) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择 PDF 文件",
                Filter = "PDF (*.pdf)|*.pdf",
                RestoreDirectory = true
            };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                _txtPath.Text = dlg.FileName;
                // A page count above zero replaces any typed range with the full span; for
                // example, a 12-page file gives "1-12". Otherwise the range text is left as it is.
                int pageCount = PdfPageCounter.GetPageCount(dlg.FileName);
                if (pageCount > 0) _txtPages.Text = $"1-{pageCount}";
            }
        }).AddTo(this);

        // 页码范围
        var lPages = new Label { Text = "页码范围：", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(56)), Size = new Size(dialogMetrics.Dp(100), dialogMetrics.Dp(28)), AutoSize = false }.AddTo(this);
        _txtPages = new TextBox { Text = "", Location = new Point(dialogMetrics.Dp(120), dialogMetrics.Dp(54)), Size = new Size(dialogMetrics.Dp(200), dialogMetrics.Dp(28)) }.AddTo(this);
        var lPagesTip = new Label { Text = "如 1-10 / 1,3,5-7 / all", Location = new Point(dialogMetrics.Dp(340), dialogMetrics.Dp(56)), Size = new Size(dialogMetrics.Dp(220), dialogMetrics.Dp(28)), AutoSize = false, ForeColor = SystemColors.GrayText }.AddTo(this);

        // 排列方式
        var lDir = new Label { Text = "排列方向：", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(100)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(28)), AutoSize = false }.AddTo(this);
        _rbHoriz = new RadioButton { Text = "水平排列", Location = new Point(dialogMetrics.Dp(140), dialogMetrics.Dp(100)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(28)), Checked = true }.AddTo(this);
        _rbVert = new RadioButton { Text = "垂直排列", Location = new Point(dialogMetrics.Dp(260), dialogMetrics.Dp(100)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(28)) }.AddTo(this);
        var lSpacing = new Label { Text = "图纸净间距：", Location = new Point(dialogMetrics.Dp(400), dialogMetrics.Dp(100)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(28)), AutoSize = false }.AddTo(this);
        // The gap between placed pages, in drawing units, from 0 to 100000 in steps of 10.
        _nudSpacing = new NumericUpDown { Location = new Point(dialogMetrics.Dp(520), dialogMetrics.Dp(98)), Size = new Size(dialogMetrics.Dp(100), dialogMetrics.Dp(26)), Minimum = 0, Maximum = 100000, Value = 10, Increment = 10, ThousandsSeparator = true }.AddTo(this);

        // PDF 选项区
        var lSection = new Label { Text = "PDF 导入选项", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(160)), Size = new Size(dialogMetrics.Dp(200), dialogMetrics.Dp(28)), AutoSize = false }.AddTo(this);
        var lLayers = new Label { Text = "图层处理：", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(202)), Size = new Size(dialogMetrics.Dp(100), dialogMetrics.Dp(26)), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft }.AddTo(this);
        // DropDownList allows only the listed items, so once SelectedIndex is set it stays within
        // 0 to 2 for the LayerMode lookup.
        _cbLayers = new ComboBox { Location = new Point(dialogMetrics.Dp(120), dialogMetrics.Dp(202)), Size = new Size(dialogMetrics.Dp(300), dialogMetrics.Dp(26)), DropDownStyle = ComboBoxStyle.DropDownList }.WithItems(new[] { "使用当前图层", "使用 PDF 图层", "按对象类型创建图层" }).AddTo(this);
        // LayerMode maps the index 0 to 2 to the matching PDFIMPORTLAYERS value, so that mapping
        // must follow the order of the items.
        _cbLayers.SelectedIndex = 0;

        // 后处理选项
        var lPost = new Label { Text = "导入后处理：", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(262)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(28)), AutoSize = false }.AddTo(this);
        _chkAsBlock = new CheckBox { Text = "作为块输入 (K)", Location = new Point(dialogMetrics.Dp(28), dialogMetrics.Dp(292)), Size = new Size(dialogMetrics.Dp(280), dialogMetrics.Dp(28)) }.AddTo(this);
        _chkLineweight = new CheckBox { Text = "应用线宽特性 (W)", Location = new Point(dialogMetrics.Dp(340), dialogMetrics.Dp(292)), Size = new Size(dialogMetrics.Dp(280), dialogMetrics.Dp(28)) }.AddTo(this);
        // Join is the only post-processing box checked by default, so the default mask is 2.
        _chkJoin = new CheckBox { Text = "连接线段和圆弧段 (J)", Location = new Point(dialogMetrics.Dp(28), dialogMetrics.Dp(322)), Size = new Size(dialogMetrics.Dp(280), dialogMetrics.Dp(28)), Checked = true }.AddTo(this);
        _chkLinetype = new CheckBox { Text = "根据共线虚线推断线型 (L)", Location = new Point(dialogMetrics.Dp(340), dialogMetrics.Dp(322)), Size = new Size(dialogMetrics.Dp(280), dialogMetrics.Dp(28)) }.AddTo(this);
        _chkHatch = new CheckBox { Text = "将实体填充转换为图案填充 (H)", Location = new Point(dialogMetrics.Dp(28), dialogMetrics.Dp(352)), Size = new Size(dialogMetrics.Dp(300), dialogMetrics.Dp(28)) }.AddTo(this);

        // 提示
        new Label { Text = "提示：所有页面均使用相同导入设置", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(402)), Size = new Size(dialogMetrics.Dp(640), dialogMetrics.Dp(28)), AutoSize = false, ForeColor = SystemColors.GrayText }.AddTo(this);

        _btnOk = new Button { Text = "开始导入", Location = new Point(dialogMetrics.Dp(80), dialogMetrics.Dp(470)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(36)) }.OnClick((o, e) =>
        {
            // The emptiness test uses the raw text while File.Exists uses the trimmed path, so the
            // placeholder or a blank path both stop here.
            if (string.IsNullOrEmpty(_txtPath.Text) || !System.IO.File.Exists(PdfPath))
            {
                MessageBox.Show("请先选择 PDF 文件。", "提示");
                return;
            }
            // An empty range already yields pages 1 to 9999, so only text with no usable entry,
            // such as "abc" or "0", fails here.
            if (PageNumbers.Count == 0)
            {
                MessageBox.Show("页码范围无效。\n示例：1-10 或 1,3,5 或 all", "提示");
                return;
            }
            // Setting DialogResult closes the modal form with OK; the early returns above keep it
            // open.
            DialogResult = DialogResult.OK;
        }).AddTo(this);

        _btnPdfToDwg = new Button { Text = "PDF批量导出DWG", Location = new Point(dialogMetrics.Dp(256), dialogMetrics.Dp(470)), Size = new Size(dialogMetrics.Dp(190), dialogMetrics.Dp(36)) }.OnClick((o, e) =>
        {
            // The export dialog gets the current layout, spacing, layer and mode values, and it is
            // disposed when the handler ends, after PdfFiles and OutDir have been read.
            using var dlg = new PdfToDwgDialog(IsHorizontal, Spacing, LayerMode, ImportModeMask);
            if (dlg.ShowDialog() != DialogResult.OK) return;
            // These are stored before DialogResult is set, so the caller sees them as soon as
            // ShowDialog returns.
            _exportMode = true;
            _exportFiles = dlg.PdfFiles;
            _exportOutDir = dlg.OutDir;
            DialogResult = DialogResult.OK;
        }).AddTo(this);

        // The button's own DialogResult closes the form with Cancel without a click handler.
        _btnCancel = new Button { Text = "取消", Location = new Point(dialogMetrics.Dp(462), dialogMetrics.Dp(470)), Size = new Size(dialogMetrics.Dp(120), dialogMetrics.Dp(36)), DialogResult = DialogResult.Cancel }.AddTo(this);

        // 底部提示
        new Label { Text = "更多导入设置请在 插入-PDF输入 中进行设置", Location = new Point(dialogMetrics.Dp(16), dialogMetrics.Dp(530)), Size = new Size(dialogMetrics.Dp(648), dialogMetrics.Dp(28)), AutoSize = false, ForeColor = SystemColors.GrayText }.AddTo(this);
    }
}

/// <summary>页码范围解析器。</summary>
public static class PageRangeParser
{
    /// <summary>
    /// 解析页码范围字符串。
    /// 支持："all" | "1-10" | "1,3,5" | "1-3,7-9" | "5"
    /// </summary>
    public static List<int> Parse(string input, int maxPage = 9999)
    {
        var result = new List<int>();
        // Blank input means every page from 1 to maxPage, the same as "all" or "*".
        if (string.IsNullOrWhiteSpace(input))
        {
            for (int i = 1; i <= maxPage; i++) result.Add(i);
            return result;
        }

        // Lowercasing lets "ALL" match as well.
        input = input.Trim().ToLowerInvariant();
        if (input == "all" || input == "*")
        {
            for (int i = 1; i <= maxPage; i++) result.Add(i);
            return result;
        }

        // The set drops pages that overlapping parts repeat; for example, "1-3,2-5" adds 1 to 5
        // once each.
        var seen = new HashSet<int>();
        // Both ASCII and full-width commas separate entries, and empty entries such as those from
        // ",," are dropped.
        var parts = input.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var p = part.Trim();
            // A part must be a single number or two numbers joined by a hyphen with optional
            // spaces; anything else, such as "3-" or "a", is skipped without error.
            var m = System.Text.RegularExpressions.Regex.Match(p, @"^(\d+)(?:\s*-\s*(\d+))?$");
            if (m.Success)
            {
                // A digit run longer than Int32 allows is read as int.MaxValue, which lies beyond
                // any page.
                int start = int.TryParse(m.Groups[1].Value, out int s) ? s : int.MaxValue;
                if (m.Groups[2].Success)
                {
                    int end = int.TryParse(m.Groups[2].Value, out int en) ? en : int.MaxValue;
                    // The loop is clamped to 1 to maxPage: "0-3" gives 1, 2, 3, a range above 9999
                    // stops at 9999, and a descending range such as "7-3" yields nothing.
                    for (int i = Math.Max(start, 1); i <= Math.Min(end, maxPage); i++)
                    {
                        if (i >= 1 && i <= maxPage && seen.Add(i)) result.Add(i);
                    }
                }
                else if (start >= 1 && start <= maxPage && seen.Add(start)) result.Add(start);
            }
        }
        // The output is ascending whatever the input order, so "7,1-3" gives 1, 2, 3, 7.
        result.Sort();
        return result;
    }
}
