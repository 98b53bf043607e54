/*
 * Shows a modal parameter form: each ParamField becomes one row of label plus editor, sized in
 * font-height (em) units scaled for DPI, and after OK the entered strings are read from Values.
 * The constructor resolves the options and lays out with an estimated scale. OnShown rebuilds once
 * the real scale is known. BuildForm disposes every child control and recreates them, refilling
 * _fieldControls, which EditorOf and Collect read. An editor fetched through EditorOf before a
 * rebuild can therefore be a disposed control. btnOk_Click runs Collect, then Validate, and sets
 * DialogResult only when validation passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 通用小型参数弹窗：把一组 ParamField 渲染成 label+控件的表单。
    /// 用法：new FormDialog("标题", fields, initialValues)，ShowDialog()，成功后读 Values。
    /// 注意：ReadOnly 字段在 Values 中给出其（不可编辑的）初值。
    /// </summary>
    public class FormDialog : ToolboxDialog
    {
        /// <summary>
        /// Row order follows this list; a null argument becomes an empty list, which gives a form
        /// with only the hint and buttons.
        /// </summary>
        private readonly IReadOnlyList<ParamField> _fields;
        /// <summary>
        /// Looked up by field Key using the caller's dictionary comparer; a missing or empty entry
        /// falls back to the field's Default.
        /// </summary>
        private readonly IDictionary<string, string> _initial;
        private readonly FormDialogOptions _options;
        // 字段的 控件→字段 映射，保存时只更新真正的字段控件（避开附加的提示/说明等 Label）
        private readonly List<Tuple<ParamField, Control>> _fieldControls = new List<Tuple<ParamField, Control>>();
        // 当前布局所用的缩放系数
        private float _scaleFactor;
        private Panel _fieldsPanel;   // 字段面板：放在宿主面板中，内容过高时由宿主面板滚动
        private ToolTip _toolTip;     // 字段提示：每次重建布局时替换，窗口释放时一并释放

        // 布局尺寸（以字高 em 为单位）
        private const float EdgeMargin = 0.85f, TopMargin = 0.72f, RowH = 1.75f, LabelGap = 1.05f,
            MinInputW = 13.5f, MaxInputW = 30.5f, EditorH = 1.5f, LabelH = 1.2f,
            BtnW = 5.65f, BtnH = 1.85f, BtnGap = 0.85f, HintGap = 0.6f, BottomGap = 0.85f,
            MinLabelW = 5.6f, MaxLabelW = 19f, MultilineH = 4.2f;

        /// <summary>校验回调：返回 false 时拒绝关闭（并保持对话框打开）。</summary>
        public Func<FormDialog, bool> Validate;

        /// <summary>点击确定后收集到的字段值。</summary>
        public Dictionary<string, string> Values { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// All three optional arguments are replaced with empty defaults, so BuildForm never sees
        /// null fields, initial values or options.
        /// </summary>
        public FormDialog(string title, IReadOnlyList<ParamField> fields,
                          IDictionary<string, string> initial = null, FormDialogOptions options = null)
        {
            _fields = fields ?? new List<ParamField>();
            _initial = initial ?? new Dictionary<string, string>();
            _options = options ?? new FormDialogOptions();

            // Prefix is prepended verbatim; a null title shows as 参数.
            Text = $"{_options.Prefix}{title ?? "参数"}";
            FormBorderStyle = _options.Sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = SystemColors.Control;
            AutoScaleMode = AutoScaleMode.None;   // 禁用 WinForms 自动缩放：避免它重算尺寸时再次放大

            // A positive LayoutScaleOverride also scales the font, so layout and text grow
            // together; otherwise the unscaled UI font is used and DPI only affects the em-based
            // sizes.
            Font = _options.LayoutScaleOverride > 0f
                ? DialogStyle.UiFontScaled(_options.LayoutScaleOverride)
                : DialogStyle.UiFont;
            // Only the ToolTip from the latest BuildForm is still alive here, because each rebuild
            // disposes the previous one.
            Disposed += (s, e) => _toolTip?.Dispose();
            // At this point the form has no parent yet, so the scale is an estimate; OnShown
            // corrects it.
            BuildForm(EstimatedMetricScale());
            UiTrace($"FormDialog ctor '{Text}' scale={_scaleFactor:0.##} em={Font.Height} client={ClientSize.Width}x{ClientSize.Height}");
        }

        protected override void OnShown(EventArgs e)
        {
            // 真实 DPI 与构造期估值不一致时，按真实系数重新铺设布局
            float real = MetricScaleForCurrentDpi();
            UiTrace($"FormDialog OnShown '{Text}' real={real:0.##} used={_scaleFactor:0.##}");
            // A tolerance of 0.01 skips rebuilds caused by rounding; for example 1.25 estimated
            // against 1.5 real triggers a full rebuild.
            if (Math.Abs(real - _scaleFactor) > 0.01f)
            {
                // Any exception from the rebuild is discarded and the dialog is shown with
                // whatever controls it then has.
                try { BuildForm(real); } catch { }
            }
            base.OnShown(e);
        }

        /// <summary>按字段 Key 取对应输入控件（ComboBox/TextBox/CheckBox 等）；找不到返回 null。</summary>
        public Control EditorOf(string key)
        {
            // Linear search in row order; the first case-insensitive Key match wins.
            foreach (var fc in _fieldControls)
                if (string.Equals(fc.Item1.Key, key, StringComparison.OrdinalIgnoreCase))
                    return fc.Item2;
            return null;
        }

        /// <summary>
        /// 用于「布局 / 度量」的系数：优先使用指定值，否则按本窗口的 DPI 计算。
        /// </summary>
        private float MetricScaleForCurrentDpi()
        {
            // DPI-derived scale is floored at 1, so layouts never shrink below their 96-DPI size;
            // any failure also yields 1.
            if (_options.LayoutScaleOverride > 0f) return _options.LayoutScaleOverride;
            try { return Math.Max(1f, DialogStyle.DpiScale(this)); } catch { return 1f; }
        }

        /// <summary>构造期估值：取窗口 DPI 与屏幕图形上下文 DPI 中的较大者。</summary>
        private float EstimatedMetricScale()
        {
            if (_options.LayoutScaleOverride > 0f) return _options.LayoutScaleOverride;
            int dpi = 0;
            // Reading Handle forces the window to be created so DpiScale can query it; the result
            // is converted back to a DPI value, e.g. 1.5 becomes 144.
            try { if (!IsHandleCreated) { var _ = Handle; } dpi = (int)Math.Round(DialogStyle.DpiScale(this) * 96); } catch { }
            try
            {
                // The screen device context (null window) supplies a second DPI reading, and the
                // larger of the two is kept.
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    dpi = Math.Max(dpi, (int)Math.Round(g.DpiX));
            }
            catch { }

            // Example: readings of 120 and 144 give 144/96 = 1.5; if both reads fail, dpi stays 0,
            // is raised to 96, and the scale is 1.
            return Math.Max(1f, Math.Max(96, dpi) / 96f);
        }

        private static void UiTrace(string s)
        {
            // Tracing is active only when the variable is exactly "1"; lines are appended to
            // cadqto_ui.log in the temp folder, and write failures are ignored.
            if (Environment.GetEnvironmentVariable("CADQTO_UI_DEBUG") != "1") return;
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cadqto_ui.log"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { }
        }

        // 按给定系数重新创建并铺设所有子控件。
        private void BuildForm(float sc)
        {
            SuspendLayout();
            try
            {
                // Removes and disposes every top-level child, including panels from an earlier
                // build, so a rebuild starts from an empty form.
                while (Controls.Count > 0) { var c = Controls[0]; Controls.RemoveAt(0); c.Dispose(); }
                _fieldControls.Clear();
                _toolTip?.Dispose();
                _toolTip = new ToolTip();
                _scaleFactor = sc;

                // Font height at 96 DPI times the scale, never below 12 px. Example: 16 px at
                // scale 1.5 gives 24, so S(RowH) = round(24 × 1.75) = 42.
                float emPx = Math.Max(12f, DialogStyle.EmHeightAt96Dpi(DialogStyle.UiFont) * sc); // 该字体在此 DPI 下的字高
                // S(d) 把以字高为单位的尺寸 d 换算为像素
                int S(float d) => Math.Max(1, (int)Math.Round(emPx * d));

                // Passed to the ExtraContent factory so caller-built controls can size themselves
                // with the same scale.
                var metrics = new DialogStyle.DialogMetrics(Font, sc);
                // Width and height limits come from the screen under the mouse cursor, not from
                // the owner window.
                var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                int formMaxW = (int)(workArea.Width * 0.92);
                int screenMaxH = (int)(workArea.Height * 0.88);

                // 标签文字：名称 +（单位）；有提示的字段加 ⓘ 标记
                var labelTexts = new List<string>(_fields.Count);
                foreach (var f in _fields)
                {
                    // Unit appears in full-width brackets after the label; fields with a Hint get
                    // a trailing ⓘ marker.
                    string t = (f.Label ?? "") + ((!string.IsNullOrEmpty(f.Unit)) ? $"（{f.Unit}）" : "");
                    if (!string.IsNullOrEmpty(f.Hint)) t += " ⓘ";
                    labelTexts.Add(t);
                }

                // 标签列宽 = 最长标签 + 间距，限制在上下限之间
                int labelGap = S(LabelGap);
                // Widest measured label plus the gap; with no fields the minimum width is used,
                // because Max would throw on an empty list.
                int labW = labelTexts.Count == 0 ? S(MinLabelW) : labelTexts.Max(MeasureTextPreferredWidth) + labelGap;
                labW = Math.Max(S(MinLabelW), Math.Min(labW, S(MaxLabelW)));

                string hintText = _options.Hint ?? string.Empty;
                int hintNaturalW = hintText.Length == 0 ? 0 : DialogStyle.MeasureTextWidth(hintText, Font) + S(0.9f);

                // 内容宽 = 标签 + 输入框；说明较宽时加宽输入框，受屏幕宽度限制
                int availW = formMaxW - S(EdgeMargin) * 2;
                // Example with emPx 16: labW 120, hint width 800 → clientW 800, inputW 680, capped
                // at S(MaxInputW) = 488, so clientW ends at 608 and the hint wraps at that width.
                int clientW = Math.Min(Math.Max(labW + S(MinInputW), hintNaturalW), availW);
                int inputW = Math.Max(S(MinInputW), clientW - labW);
                inputW = Math.Min(inputW, S(MaxInputW));
                clientW = labW + inputW;
                if (_options.MinWidthEm > 0f)
                {
                    int minW0 = S(_options.MinWidthEm) - S(EdgeMargin) * 2;
                    // The minimum width applies only if it fits on screen; otherwise it is ignored
                    // rather than clipped.
                    if (minW0 > clientW && minW0 <= availW)
                    {
                        inputW += minW0 - clientW;           // 多出来的宽度全给输入框
                        clientW = minW0;
                    }
                }
                if (_options.MaxWidthEm > 0f)
                {
                    int maxW0 = S(_options.MaxWidthEm) - S(EdgeMargin) * 2;
                    if (clientW > maxW0)
                    {
                        // Shrinks only the input column and never below MinInputW, so clientW can
                        // still exceed MaxWidthEm when labels are wide.
                        inputW = Math.Max(S(MinInputW), maxW0 - labW);
                        clientW = labW + inputW;
                    }
                }

                // ---- 字段区 ----
                _fieldsPanel = new Panel
                {
                    Location = new Point(S(EdgeMargin), S(TopMargin)),
                    Width = clientW,
                    Height = 0,                              // 之后根据内容计算
                    AutoScroll = false,
                    BackColor = SystemColors.Control,
                };
                int rowH = S(RowH);
                int editorH = S(EditorH);
                int totalFieldsH = 0;
                for (int i = 0; i < _fields.Count; i++)
                {
                    var f = _fields[i];
                    // TryGetValue leaves initVal null when the key is absent, which the next line
                    // treats like an empty value.
                    _initial.TryGetValue(f.Key, out var initVal);
                    if (string.IsNullOrEmpty(initVal)) initVal = f.Default;
                    // The label is narrower than its column by labelGap, leaving the gap before
                    // the editor.
                    var lbl = DialogStyle.CreateLabel(labelTexts[i], labW - labelGap, Font);
                    if (!string.IsNullOrEmpty(f.Hint)) _toolTip.SetToolTip(lbl, f.Hint);

                    Control editor; int height;
                    editor = BuildInput(f, initVal, inputW, editorH, S, out height);
                    // Check boxes get no tooltip of their own; for Bool fields the hint appears
                    // only on the label.
                    if (!string.IsNullOrEmpty(f.Hint) && !(editor is CheckBox)) _toolTip.SetToolTip(editor, f.Hint);
                    bool isMultiline = f.Kind == ParamFieldKind.Multiline;

                    // 行高 = max(布局行高, label 高度, editor 高度)
                    int labelH = Math.Max(lbl.Height, S(LabelH));
                    // Example: rowH 42, label 29, multiline editor 101 → the row is 101 tall; a
                    // multiline label sits at the top, other labels are centred, and the editor is
                    // always centred.
                    int rowHeight = Math.Max(rowH, Math.Max(labelH, height));
                    int labelY = isMultiline ? 0 : (rowHeight - labelH) / 2; // 多行文本框时标签靠上
                    int editorY = (rowHeight - height) / 2;
                    lbl.Location = new Point(0, totalFieldsH + labelY);
                    editor.Location = new Point(labW, totalFieldsH + editorY);
                    _fieldsPanel.Controls.Add(lbl);
                    _fieldsPanel.Controls.Add(editor);
                    // Only editors are recorded here, so Collect and EditorOf never see the
                    // labels.
                    _fieldControls.Add(Tuple.Create(f, editor));
                    totalFieldsH += rowHeight;
                }
                _fieldsPanel.Height = totalFieldsH;

                // ── Hint 文字 ──
                Label hintLabel = null; int hintH = 0;
                if (hintText.Length > 0)
                {
                    hintLabel = new Label
                    {
                        Text = hintText,
                        AutoSize = true,
                        MaximumSize = new Size(clientW, 0),
                        ForeColor = Color.DimGray,
                        Font = Font,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Margin = new Padding(0),
                    };
                    // Measured while AutoSize is on with MaximumSize limiting the width to
                    // clientW, which yields the wrapped height; AutoSize is then turned off so the
                    // height stays fixed.
                    hintH = hintLabel.PreferredSize.Height;   // 锁定为按宽度换行后的文字高度
                    hintLabel.AutoSize = false;
                    hintLabel.Width = clientW;
                    hintLabel.Height = hintH;
                }

                // ---- 按钮区 ----
                int okW = S(BtnW), okH = S(BtnH);
                // OK has no DialogResult of its own; closing happens in btnOk_Click only after
                // validation.
                var btnOk = new Button { Text = _options.OkText, Width = okW, Height = okH, Font = Font };
                btnOk.Click += btnOk_Click;
                var okCancelButtons = new List<Control> { btnOk };
                Button btnCancel = null;
                if (_options.ShowCancel)
                {
                    btnCancel = new Button { Text = _options.CancelText, Width = okW, Height = okH, Font = Font };
                    // Cancel closes through DialogResult without calling Collect. Values may still
                    // hold entries from an earlier OK click that Validate rejected.
                    btnCancel.DialogResult = DialogResult.Cancel;
                    okCancelButtons.Add(btnCancel);
                }

                int btnGap = S(BtnGap);
                // Example: two buttons 90 px wide with a 14 px gap give a band 194 px wide; with
                // clientW 500 the band starts at x = 153.
                int btnBandW = okCancelButtons.Sum(n => n.Width) + btnGap * (okCancelButtons.Count - 1); // 按钮带总宽
                int btnX = Math.Max(0, (clientW - btnBandW) / 2);           // 按钮带左端 X（居中）
                foreach (var btn in okCancelButtons)
                {
                    btn.Location = new Point(btnX, 0);
                    btnX += btn.Width + btnGap;
                }

                // Extra height and gap are reserved only when a factory is supplied, even if the
                // factory later returns null.
                int extraH = _options.ExtraContent != null ? S(_options.ExtraHeightEm) : 0;
                int extraGap = _options.ExtraContent != null ? S(HintGap) : 0;

                // 底部面板高度 = 说明（含间距）+ 上边距 + 按钮 + 底边距
                int btnDockH = (hintH > 0 ? hintH + S(HintGap) : 0) + S(BottomGap) + okH + S(TopMargin);

                var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = btnDockH, BackColor = SystemColors.Control };
                // Buttons sit TopMargin above the panel bottom; the hint label occupies the top of
                // the same panel.
                int btnRow1Top = btnDockH - S(TopMargin) - okH;     // 按钮行的 Top
                foreach (var btn in okCancelButtons)
                {
                    btn.Top = btnRow1Top;
                    btnPanel.Controls.Add(btn);
                }
                if (hintLabel != null)
                {
                    hintLabel.Location = new Point(S(EdgeMargin), 0);
                    // This width comes from the form's current client size and is provisional;
                    // relayoutButtons recomputes it from the button panel's width.
                    hintLabel.Width = Math.Max(S(10f), ClientSize.Width - S(EdgeMargin) * 2);
                    hintLabel.Height = hintH;
                    btnPanel.Controls.Add(hintLabel);
                }
                int formW = S(EdgeMargin) * 2 + clientW; // 对话框宽：内容 + 左右外边距
                if (formW > formMaxW) formW = formMaxW;

                // 字段宿主面板：内容超过屏幕可容纳高度时改为滚动
                int fieldsHostH = _fieldsPanel.Height + S(TopMargin);
                // Total client height before the screen limit: fields plus top margin, optional
                // extra area, and the button band.
                int formH = fieldsHostH + extraGap + extraH + btnDockH;
                var fieldsHost = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = fieldsHostH,
                    AutoScroll = false,
                    BackColor = SystemColors.Control,
                };
                fieldsHost.Controls.Add(_fieldsPanel);
                // Example: screenMaxH 800, btnDockH 100, no extra content → the host is 700 − S(6)
                // tall (604 at emPx 16), it scrolls, and at least six em are left between the
                // fields and the buttons.
                if (formH > screenMaxH)
                {
                    formH = screenMaxH;
                    int maxFieldsH = screenMaxH - btnDockH - extraGap;
                    fieldsHost.Height = Math.Max(S(4f), maxFieldsH - Math.Max(extraH, S(6f)));
                    fieldsHost.AutoScroll = true;
                }

                // 可选的额外内容：填满字段区与按钮区之间的空间
                if (_options.ExtraContent != null)
                {
                    // The factory runs on every build, so an OnShown rebuild calls it again with
                    // the new metrics.
                    var extraContent = _options.ExtraContent(metrics);
                    if (extraContent != null)
                    {
                        var extraPanel = new Panel
                        {
                            Dock = DockStyle.Fill,
                            Padding = new Padding(S(EdgeMargin), extraGap, S(EdgeMargin), 0),
                            BackColor = SystemColors.Control,
                        };
                        extraContent.Dock = DockStyle.Fill;
                        extraPanel.Controls.Add(extraContent);
                        // Added first so that WinForms docks it last; the Fill panel then takes
                        // the space left by the Top host and the Bottom button panel.
                        Controls.Add(extraPanel);
                    }
                }
                Controls.Add(btnPanel);
                Controls.Add(fieldsHost);
                // Recentres the buttons and refits the hint width whenever the button panel is
                // resized, e.g. when a Sizable dialog is dragged.
                Action relayoutButtons = () =>
                {
                    // Before the panel has been laid out its width is 0, so the computed form
                    // width is used instead.
                    int w = btnPanel.ClientSize.Width > 0 ? btnPanel.ClientSize.Width : formW;
                    int x = Math.Max(0, (w - btnBandW) / 2);
                    foreach (var btn in okCancelButtons) { btn.Left = x; x += btn.Width + btnGap; }
                    if (hintLabel != null)
                    {
                        hintLabel.Left = S(EdgeMargin);
                        hintLabel.Width = Math.Max(S(10f), w - S(EdgeMargin) * 2);
                        // The hint height is only ever reduced back to the measured wrapped
                        // height; it never grows to fit a narrower width.
                        if (hintLabel.Height > hintH)
                            hintLabel.Height = hintH;
                    }
                };
                btnPanel.SizeChanged += (sender, ev) => relayoutButtons();
                relayoutButtons();

                ClientSize = new Size(formW, formH);
                // Sizable dialogs get a fixed minimum of 20×14 em; fixed dialogs get a minimum
                // that never exceeds their own size.
                MinimumSize = _options.Sizable
                    ? new Size(S(20f), S(14f))
                    : new Size(Math.Min(formW, S(20f)), Math.Min(formH, S(20f)));
                StartPosition = FormStartPosition.CenterParent;

                // Enter triggers btnOk_Click, so Enter goes through validation too; Esc maps to
                // Cancel only when that button exists.
                AcceptButton = btnOk;
                if (btnCancel != null) CancelButton = btnCancel;
                DialogStyle.EnsureNoClippedText(this);
            }
            finally
            {
                // Runs even if building throws, so layout is never left suspended.
                ResumeLayout(true);
            }
        }

        // ---- 输入控件 ----
        private Control BuildInput(ParamField f, string value, int width, int editorH, Func<float, int> S, out int height)
        {
            switch (f.Kind)
            {
                case ParamFieldKind.Choice:
                    var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width, Font = Font };
                    foreach (var it in f.Choices ?? new string[0]) cb.Items.Add(it);
                    // A value not among the choices selects the first item; with no choices the
                    // selection is -1 and Collect falls back to Default.
                    int selIdx = cb.Items.IndexOf(value);
                    cb.SelectedIndex = selIdx >= 0 ? selIdx : (cb.Items.Count > 0 ? 0 : -1);
                    height = editorH;
                    return cb;
                case ParamFieldKind.Bool:
                    // 方框边长 = 标签行高
                    int boxH = S(LabelH);
                    height = boxH;
                    return new CheckBox
                    {
                        Text = string.Empty,
                        Width = boxH, Height = boxH,
                        Checked = (value == "1") || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase),
                        Font = Font,
                    };
                case ParamFieldKind.Multiline:
                    height = S(MultilineH);
                    var ta = new TextBox { Text = value ?? string.Empty, Width = width, Height = height };
                    ta.Multiline = true; ta.ScrollBars = ScrollBars.Vertical; ta.AcceptsReturn = true;
                    ta.Font = Font;
                    return ta;
                case ParamFieldKind.ReadOnly:
                    height = editorH;
                    // Shows the initial value, which Collect later returns unchanged because the
                    // box cannot be edited.
                    var ro = new TextBox { Text = value ?? string.Empty, Width = width }; // 只读：保留初值
                    ro.ReadOnly = true; ro.BackColor = SystemColors.Control;
                    ro.Font = Font;
                    return ro;
                default:
                    height = editorH;
                    return new TextBox { Text = value ?? string.Empty, Width = width, Font = Font };
            }
        }

        // ---- 收集所有字段的当前值 ----
        private void Collect()
        {
            // Cleared first so keys from an earlier collection never linger.
            Values.Clear();
            foreach (var fc in _fieldControls)
            {
                var f = fc.Item1; var c = fc.Item2;
                switch (f.Kind)
                {
                    case ParamFieldKind.Choice:
                        // No selection, or a control that is not a ComboBox, falls back to the
                        // field's Default.
                        Values[f.Key] = ((c as ComboBox)?.SelectedItem)?.ToString() ?? f.Default;
                        break;
                    case ParamFieldKind.Bool:
                        // Booleans are always written as "1" or "0", matching the forms BuildInput
                        // accepts.
                        Values[f.Key] = ((c as CheckBox)?.Checked ?? false) ? "1" : "0";
                        break;
                    default:
                        // Text, Multiline and ReadOnly editors are all TextBoxes; Default is used
                        // only if the control is not a TextBox.
                        Values[f.Key] = ((c as TextBox)?.Text) ?? f.Default;
                        break;
                }
            }
        }

        // 按字体测量文本宽度（不依赖控件）——用于计算标签列宽
        private int MeasureTextPreferredWidth(string text)
        {
            // Uses the form's Font, so labels are measured at the same scale they are drawn with.
            return DialogStyle.MeasureTextWidth(text, Font);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            Collect();
            // Values is already filled when Validate runs, so the callback can read it; returning
            // false keeps the dialog open for edits.
            if (Validate != null && !Validate(this)) return; // 校验失败：留在对话框，允许改；不关闭
            // 注意：不要再手动 Close() —— ShowDialog 在 DialogResult 被设置后自会关闭。
            DialogResult = DialogResult.OK;
        }
    }
}
