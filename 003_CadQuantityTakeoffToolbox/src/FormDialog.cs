/*
 * Builds a modal parameter dialog whose controls are placed in pixels computed from a font-height
 * unit (em) multiplied by a DPI scale. The constructor lays it out with an estimated scale, and
 * OnShown rebuilds it when the real scale differs. Each rebuild removes and disposes the previous
 * controls and tooltip and refills the editor list, so a control obtained from EditorOf before a
 * rebuild belongs to the discarded layout. Pressing OK runs Collect to fill Values, then the
 * optional Validate delegate, and only when that passes sets DialogResult to OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox;

/// <summary>窗体化参数面板的对话框壳：按屏幕 DPI 计算 UI 缩放比例，
/// 按每个参数的 Kind 放置标准控件（Text 单行 / Multiline 多行 / Choice 下拉框 / Bool 复选框）。
/// 布局尺寸以字号高度（em）为单位，随缩放比例同比放大。</summary>
public partial class FormDialog : ToolboxDialog
{
    /// <summary>
    /// Fields in display order, one row each; a null argument becomes an empty list, which still
    /// yields a dialog with just the buttons.
    /// </summary>
    private readonly IReadOnlyList<ParamField> _fields;
    private readonly IDictionary<string, string> _initial;
    private readonly FormDialogOptions _options;
    /// <summary>
    /// Field/editor pairs in field order, replaced on every BuildLayout and read by Collect and
    /// EditorOf.
    /// </summary>
    private readonly List<Tuple<ParamField, Control>> _editors = new();
    /// <summary>
    /// Scale used by the most recent BuildLayout; OnShown compares it with RealScale to decide
    /// whether to rebuild.
    /// </summary>
    private float _usedScale;
    private Panel _rowHost;   // 参数行容器
    /// <summary>
    /// Recreated on every rebuild and disposed with the form through the Disposed handler set in
    /// the constructor.
    /// </summary>
    private ToolTip _tips;    // 当前布局共用的提示组件

    /// <summary>布局的基本参数（以字号高度 em 为单位）。</summary>
    private const float PadX = 0.85f;       // 内容区域左右边距
    private const float PadY = 0.72f;       // 上下边距
    private const float RowMinHeight = 1.75f; // 单行参数行的最小高度（含标签及输入框）
    private const float LabelGap = 1.05f;    // 标签文本与输入框间的最小间距
    private const float EditorWidth = 13.5f; // 输入框 / 下拉框的最小宽度
    private const float EditorWidthMax = 30.5f; // 输入框 / 下拉框的最大宽度
    private const float EditorHeight = 1.5f;  // 单行输入框 / 下拉框的高度
    private const float CheckSize = 1.2f;  // 布尔参数复选框的短边尺寸
    private const float ButtonWidth = 5.65f; // 按钮宽
    private const float ButtonHeight = 1.85f; // 按钮高
    private const float ButtonGap = 0.85f;   // 按钮间距
    private const float HintGapAbove = 0.6f; // 提示文本与按钮间距
    private const float ButtonsGapAbove = 0.85f; // 按钮上方间距
    private const float LabelWidthMin = 5.6f; // 标签宽度下限
    private const float LabelWidthMax = 19f; // 标签宽度上限
    private const float MultilineHeight = 4.2f; // 多行参数文本区域的默认高度

    /// <summary>确定按钮校验委托：返回 false 时阻止关闭对话框。</summary>
    public Func<FormDialog, bool> Validate;

    /// <summary>取得输入值：以 Key 为键、当前值为内容的字典，<b>仅在点击确定按钮后有效</b>
    /// （点击取消按钮或关闭面板时不更新）。</summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null title shows as "参数" after the options prefix. A missing or empty value in initial
    /// falls back to the field's Default when its editor is built.
    /// </summary>
    public FormDialog(string title, IReadOnlyList<ParamField> fields,
                      IDictionary<string, string> initial = null,
                      FormDialogOptions options = null)
    {
        _fields = fields ?? new List<ParamField>();
        _initial = initial ?? new Dictionary<string, string>();
        _options = options ?? new FormDialogOptions();
        Text = _options.Prefix + (title ?? "参数");
        FormBorderStyle = _options.Sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = SystemColors.Control;
        // Sizes are already multiplied by the scale in BuildLayout, so automatic scaling is turned
        // off to keep them from being scaled a second time.
        AutoScaleMode = AutoScaleMode.None;      // 手动控制缩放

        Font = _options.LayoutScaleOverride > 0f
            ? DialogStyle.UiFontScaled(_options.LayoutScaleOverride)
            : DialogStyle.UiFont;
        // GuessScale may force the window handle to be created so that DeviceDpi can be read
        // before the form is shown.
        BuildLayout(GuessScale());                   // 显示之前的最佳估算，OnShown 中按实际缩放重建
        Disposed += (_, _) => _tips?.Dispose();
        Trace($"FormDialog ctor '{Text}' scale={_usedScale:0.##} em={Font.Height} client={ClientSize.Width}x{ClientSize.Height}");
    }

    /// <summary>显示时若实际缩放与估算不一致，则按实际缩放重新建立布局。</summary>
    protected override void OnShown(EventArgs e)
    {
        float real = RealScale();
        Trace($"FormDialog OnShown '{Text}' real={real:0.##} used={_usedScale:0.##}");
        // The 0.01 tolerance skips rebuilds caused by float noise: an estimate of 1.5 with
        // DeviceDpi 144 gives 1.5 and no rebuild, while 1.25 against 1.5 rebuilds.
        if (Math.Abs(real - _usedScale) > 0.01f)
        {
            // Exceptions are swallowed so the dialog still opens even if the rebuild fails.
            try { BuildLayout(real); } catch { /* 已建的布局仍可显示 */ }
        }
        base.OnShown(e);
    }

    /// <summary>取得指定 Key 的输入控件，以便调用方附加行为或自定义校验。</summary>
    public Control EditorOf(string key)
    {
        // Linear, case-insensitive search that returns the first matching field's editor, or null
        // when no key matches.
        foreach (var pair in _editors)
        {
            if (string.Equals(pair.Item1.Key, key, StringComparison.OrdinalIgnoreCase))
                return pair.Item2;
        }
        return null;
    }

    /// <summary>当前实际缩放比例（DPI / 96）。</summary>
    private float RealScale()
    {
        if (_options.LayoutScaleOverride > 0f) return _options.LayoutScaleOverride;   // 由调用方指定的缩放比例优先
        // Never returns below 1, so monitors under 96 DPI get no shrinking; 144 DPI gives 1.5.
        try { return Math.Max(1f, DeviceDpi / 96f); } catch { return 1f; }
    }

    /// <summary>显示之前的缩放估算：取窗口 DPI 与屏幕 DPI 中的较大值；手动指定缩放比例时以指定为准。</summary>
    private float GuessScale()
    {
        if (_options.LayoutScaleOverride > 0f) return _options.LayoutScaleOverride;
        int dpi = 0;
        // Reading Handle creates the window so DeviceDpi reflects its monitor; any failure leaves
        // dpi at 0.
        try { if (!IsHandleCreated) _ = Handle; dpi = DeviceDpi; } catch { }     // 建句柄后读取 DPI
        // The desktop graphics DPI is also considered and the larger value is kept, so the
        // estimate errs toward bigger layouts.
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); dpi = Math.Max(dpi, (int)Math.Round(g.DpiX)); } catch { }
        // A dpi of 120 gives 1.25; a dpi of 0 after both failures becomes 96 and gives 1.
        return Math.Max(1f, Math.Max(96, dpi) / 96f);
    }

    private static void Trace(string message)
    {
        // Logging happens only when the environment variable is exactly "1", and write errors are
        // ignored so tracing can never break the dialog.
        if (Environment.GetEnvironmentVariable("CADQTO_UI_DEBUG") != "1") return;
        try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cadqto_ui.log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine); }
        catch { }
    }

    private void BuildLayout(float scale)
    {
        SuspendLayout();
        try
        {
            // A snapshot list is taken because removing controls while enumerating Controls would
            // change the collection being iterated.
            foreach (var stale in Controls.Cast<Control>().ToList()) { Controls.Remove(stale); stale.Dispose(); }   // 清除旧布局
            _editors.Clear();
            _tips?.Dispose();
            _tips = new ToolTip();
            _usedScale = scale;

            // em is at least 12 px. For example, a 96-DPI em of 16 at scale 1.5 gives 24.
            float em = Math.Max(12f, DialogStyle.EmHeightAt96Dpi(DialogStyle.UiFont) * scale);
            // With em 24, PadX 0.85 gives 20.4 and rounds to 20 px; any positive size comes out as
            // at least 1 px.
            int U(float k) => Math.Max(1, (int)Math.Round(em * k));   // 以 em 为单位的数值四舍五入为像素

            var m = new DialogStyle.DialogMetrics(Font, scale);
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Limits come from the working area of the screen under the mouse cursor, which may
            // differ from the screen the dialog is centered on.
            int maxW = (int)(wa.Width * 0.92);                         // 对话框最大宽/高（占所在工作区的 92%/88%）
            int maxH = (int)(wa.Height * 0.88);

            var labelTexts = new List<string>(_fields.Count);
            foreach (var p in _fields)
            {
                string text = p.Label + (string.IsNullOrEmpty(p.Unit) ? string.Empty : $"（{p.Unit}）");
                if (!string.IsNullOrEmpty(p.Hint)) text += " ⓘ";
                labelTexts.Add(text);
            }
            int gap = U(LabelGap);
            int rawLabelW = _fields.Count == 0 ? U(LabelWidthMin) : labelTexts.Max(t => DialogStyle.MeasureTextWidth(t, Font)) + gap;
            int labelW = Math.Max(U(LabelWidthMin), Math.Min(rawLabelW, U(LabelWidthMax)));   // 统一标签宽

            string hintText = _options.Hint ?? string.Empty;
            int hintNaturalW = hintText.Length == 0 ? 0 : DialogStyle.MeasureTextWidth(hintText, Font) + U(0.9f);
            int clientAllow = maxW - U(PadX) * 2;
            // With em 20, labelW 150 and a hint 500 px wide: 150+270=420 is below 500, so contentW
            // is 500 and editorW is max(270, 350)=350, within the 610 cap.
            int contentW = Math.Min(Math.Max(labelW + U(EditorWidth), hintNaturalW), clientAllow);
            int editorW = Math.Max(U(EditorWidth), contentW - labelW);
            editorW = Math.Min(editorW, U(EditorWidthMax));    // 输入框宽封顶在 EditorWidthMax
            contentW = labelW + editorW;
            // Widening happens only if the requested minimum fits the allowed client width; all
            // extra width goes to the editor, which may then exceed EditorWidthMax.
            if (_options.MinWidthEm > 0f)
            {
                int minContentW = U(_options.MinWidthEm) - U(PadX) * 2;
                if (minContentW > contentW && minContentW <= clientAllow)
                {
                    editorW += minContentW - contentW;
                    contentW = minContentW;
                }
            }
            // Narrowing never takes the editor below EditorWidth, so the content can remain wider
            // than MaxWidthEm.
            if (_options.MaxWidthEm > 0f)
            {
                int maxContentW = U(_options.MaxWidthEm) - U(PadX) * 2;
                if (contentW > maxContentW)
                {
                    editorW = Math.Max(U(EditorWidth), maxContentW - labelW);
                    contentW = labelW + editorW;
                }
            }

            _rowHost = new Panel
            {
                Location = new Point(U(PadX), U(PadY)),
                Width = contentW,
                Height = 0,
                AutoScroll = false,
                BackColor = SystemColors.Control,
            };
            int rowMin = U(RowMinHeight), controlH = U(EditorHeight), y = 0;
            for (int i = 0; i < _fields.Count; i++)
            {
                var f = _fields[i];
                // A missing key leaves init null; null or empty values both use the field default.
                _initial.TryGetValue(f.Key, out string init);
                if (string.IsNullOrEmpty(init)) init = f.Default;

                var lbl = DialogStyle.CreateLabel(labelTexts[i], labelW - gap, Font);
                if (!string.IsNullOrEmpty(f.Hint)) _tips.SetToolTip(lbl, f.Hint);     // ⓘ 提示挂在标签上

                // Builds the editor for the field's Kind and reports its pixel height through ch,
                // which drives the row height.
                Control ctrl = CreateEditor(f, init, editorW, controlH, U, out int ch);
                if (!string.IsNullOrEmpty(f.Hint) && ctrl is not CheckBox) _tips.SetToolTip(ctrl, f.Hint);   // 输入控件同样挂载提示（复选框除外）

                bool isMulti = f.Kind == ParamFieldKind.Multiline;
                // The row height is the largest of the minimum row height, the label or checkbox
                // height, and the editor height, so a multiline editor makes its row taller.
                int rowH = Math.Max(rowMin, Math.Max(Math.Max(lbl.Height, U(CheckSize)), ch));
                // Single-line labels are vertically centered in the row; multiline labels stay at
                // the row top, next to the start of the text area.
                int labelDy = isMulti ? 0 : (rowH - Math.Max(lbl.Height, U(CheckSize))) / 2;   // 多行参数的标签贴顶
                lbl.Location = new Point(0, y + labelDy);
                ctrl.Location = new Point(labelW, y + (rowH - ch) / 2);

                _rowHost.Controls.Add(lbl);
                _rowHost.Controls.Add(ctrl);
                _editors.Add(Tuple.Create(f, ctrl));
                y += rowH;
            }
            _rowHost.Height = y;

            // 提示文本的自然折行高度
            Label hint = null;
            int hintHeight = 0;
            if (hintText.Length > 0)
            {
                hint = new Label
                {
                    Text = hintText,
                    AutoSize = true,
                    MaximumSize = new Size(contentW, 0),
                    ForeColor = Color.DimGray,
                    Font = Font,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = new Padding(0),
                };
                // The wrapped height is measured while AutoSize is limited to contentW, then
                // AutoSize is turned off so later width changes do not resize the label.
                hintHeight = hint.PreferredSize.Height;
                hint.AutoSize = false;
                hint.Width = contentW;
                hint.Height = hintHeight;
            }

            // 按钮：确定 / 取消
            int btnW = U(ButtonWidth), btnH = U(ButtonHeight);
            var fbtnOk = new Button { Text = _options.OkText, Width = btnW, Height = btnH, Font = Font };
            // Collect runs before Validate so the delegate can read the current Values; when it
            // returns false, the dialog stays open.
            fbtnOk.Click += (_, _) =>
            {
                Collect();
                if (Validate != null && !Validate(this)) return;
                DialogResult = DialogResult.OK;
            };
            var buttons = new List<Control> { fbtnOk };
            Button fbtnCancel = null;
            if (_options.ShowCancel)
            {
                fbtnCancel = new Button { Text = _options.CancelText, Width = btnW, Height = btnH, Font = Font };
                // Cancel closes the dialog through its DialogResult without calling Collect, so
                // Values keeps its earlier content.
                fbtnCancel.DialogResult = DialogResult.Cancel;
                buttons.Add(fbtnCancel);
            }
            int btnGap = U(ButtonGap);
            // Two 113 px buttons with a 17 px gap span 243 px, which is centered within contentW.
            int buttonsTotalWidth = buttons.Sum(button => button.Width) + btnGap * (buttons.Count - 1);
            int x = Math.Max(0, (contentW - buttonsTotalWidth) / 2);
            foreach (var button in buttons)
            {
                button.Location = new Point(x, 0);
                x += button.Width + btnGap;
            }

            // 扩展内容（如预览）：高度由 ExtraHeightEm（em 单位）决定
            int extraH = _options.ExtraContent != null ? U(_options.ExtraHeightEm) : 0;
            int extraGap = _options.ExtraContent != null ? U(HintGapAbove) : 0;

            // 底部面板（DockStyle.Bottom，按钮 + 提示）
            int bottomH = ((hintHeight > 0 ? hintHeight + U(HintGapAbove) : 0)
                          + U(ButtonsGapAbove) + btnH + U(PadY));
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = bottomH, BackColor = SystemColors.Control };
            int buttonTop = bottomH - U(PadY) - btnH;
            foreach (var button in buttons)
            {
                button.Top = buttonTop;               // 按钮靠底部，下方保留边距
                bottom.Controls.Add(button);
            }
            if (hint != null)
            {
                hint.Location = new Point(U(PadX), 0);
                // This width uses the ClientSize from before this layout's final size is set;
                // centerButtons corrects it from the panel's real width.
                hint.Width = Math.Max(U(10f), ClientSize.Width - U(PadX) * 2);
                hint.Height = hintHeight;
                bottom.Controls.Add(hint);
            }
            int clientW = U(PadX) * 2 + contentW;                      // 客户端总宽 = contentW + 左右边距
            if (clientW > maxW) clientW = maxW;

            int midTargetH = _rowHost.Height + U(PadY);                // 上边距 + 参数行总高
            int natural = midTargetH + extraGap + extraH + bottomH;

            // 参数行面板（DockStyle.Top）
            var mid = new Panel { Dock = DockStyle.Top, Height = midTargetH, BackColor = SystemColors.Control };
            mid.AutoScroll = false;
            mid.Controls.Add(_rowHost);
            // 超出最大高度时限制窗口高度，参数行面板改为滚动
            if (natural > maxH)
            {
                natural = maxH;
                int targetMidH = maxH - bottomH - extraGap;
                mid.Height = Math.Max(U(4f), targetMidH - Math.Max(extraH, U(6f)));
                mid.AutoScroll = true;
            }
            if (_options.ExtraContent != null)
            {
                // The factory gets the metrics for the current font and scale; a null result adds
                // no host.
                var content = _options.ExtraContent(m);
                if (content != null)
                {
                    var extraHost = new Panel
                    {
                        Dock = DockStyle.Fill,
                        Padding = new Padding(U(PadX), extraGap, U(PadX), 0),   // 上边距即扩展内容与参数行的间距
                        BackColor = SystemColors.Control,
                    };
                    content.Dock = DockStyle.Fill;
                    extraHost.Controls.Add(content);
                    // The Fill host is added before the Top and Bottom panels so that it takes
                    // whatever space those docked panels leave.
                    Controls.Add(extraHost);
                }
            }
            Controls.Add(bottom);
            Controls.Add(mid);

            Action centerButtons = () =>
            {
                // Before the bottom panel has a size, the computed client width is used instead.
                int width = bottom.ClientSize.Width > 0 ? bottom.ClientSize.Width : clientW;
                int left = Math.Max(0, (width - buttonsTotalWidth) / 2);
                foreach (var button in buttons)
                {
                    button.Left = left;
                    left += button.Width + btnGap;
                }
                if (hint != null)
                {
                    hint.Left = U(PadX);
                    hint.Width = Math.Max(U(10f), width - U(PadX) * 2);
                    // Shrinks the hint back if resizing made it taller than its measured wrapped
                    // height.
                    if (hint.Height > hintHeight) hint.Height = hintHeight;
                }
            };
            // Buttons and hint are re-centered whenever the bottom panel resizes, such as when a
            // sizable dialog is dragged.
            bottom.SizeChanged += (_, _) => centerButtons();
            centerButtons();

            ClientSize = new Size(clientW, natural);
            // 最小尺寸：可缩放时至少 20 × 14 em；否则按自然尺寸约束
            MinimumSize = _options.Sizable ? new Size(U(20f), U(14f)) : new Size(Math.Min(clientW, U(20f)), Math.Min(natural, U(20f)));
            StartPosition = FormStartPosition.CenterScreen;
            AcceptButton = fbtnOk;                    // 回车 = 确定
            if (fbtnCancel != null)
            {
                CancelButton = fbtnCancel;            // Esc = 取消
            }
            DialogStyle.EnsureNoClippedText(this);
        }
        finally
        {
            // ResumeLayout(true) runs the deferred docking once all controls are in place.
            ResumeLayout(true);
        }
    }

    /// <summary>读取全部输入控件的当前值填到 <see cref="Values"/>。</summary>
    private void Collect()
    {
        // Keys compare case-insensitively, so fields whose keys differ only in case share one
        // entry and the last one wins.
        Values.Clear();
        foreach (var pair in _editors)
        {
            var f = pair.Item1;
            var ctrl = pair.Item2;
            switch (f.Kind)
            {
                case ParamFieldKind.Choice:
                    // With no selection, the field default is stored.
                    Values[f.Key] = (ctrl as ComboBox)?.SelectedItem?.ToString() ?? f.Default;
                    break;
                case ParamFieldKind.Bool:
                    // Booleans are stored as the strings "1" and "0".
                    Values[f.Key] = (ctrl as CheckBox)?.Checked == true ? "1" : "0";
                    break;
                default:   // 单行或多行文本
                    // Text and multiline fields store the raw text; if the editor is not a
                    // TextBox, the default is stored.
                    Values[f.Key] = (ctrl as TextBox)?.Text ?? f.Default;
                    break;
            }
        }
    }
}
