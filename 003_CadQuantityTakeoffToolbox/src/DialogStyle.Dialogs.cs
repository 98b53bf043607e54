/*
 * Provides shared WinForms styling for dialogs and grids: a lazily created point-sized UI font
 * with a bold variant, DPI scale detection, text measurement through TextRenderer, and factories
 * for grids, buttons, hints and labels. Layout numbers come from DialogMetrics, which multiplies
 * the font's 96-DPI line height by the control's DPI scale so callers size things in line-height
 * multiples (Px) or 96-DPI design pixels (Dp). Prepare is meant to run on a form before its layout
 * is built, so that sizes are not auto-rescaled later. FitToScreen and EnsureNoClippedText run
 * after showing to shrink the window and attach full-text tooltips to labels that do not fit.
 * DistributeColumnWidths caches its weights in the grid's Tag, so it claims that property on any
 * grid passed to it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox;

/// <summary>
/// 对话框与表格共用的样式：统一字体、布局度量、按钮与表格样式、文字测量。
/// </summary>
public static class DialogStyle
{
    /// <summary>
    /// Created on the first read of UiFont and then reused for the rest of the process; nothing
    /// here disposes it.
    /// </summary>
    private static Font _uiFont;
    private static Font _uiFontBold;
    /// <summary>
    /// ConditionalWeakTable keys do not keep a control alive, so an entry disappears with its
    /// control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, ToolTip> _toolTips = new ConditionalWeakTable<Control, ToolTip>();

    /// <summary>
    /// Keeps one ToolTip per control, so repeated calls only replace the tooltip text instead of
    /// stacking new ToolTip instances.
    /// </summary>
    private static void SetFullTextToolTip(Control control, string text)
    {
        if (!_toolTips.TryGetValue(control, out var tip))
        {
            tip = new ToolTip();
            _toolTips.Add(control, tip);
            // Ties the ToolTip's lifetime to the control that owns it.
            control.Disposed += (s, e) => tip.Dispose();
        }
        tip.SetToolTip(control, text);
    }

    /// <summary>基准按钮宽度（96 DPI 设计像素），实际宽度采用本值与文字宽度+内边距。</summary>
    public const int BtnWidth = 126;

    /// <summary>基准按钮高度（96 DPI 设计像素）。</summary>
    public const int BtnHeight = 32;

    /// <summary>基准按钮间距（96 DPI 设计像素）。</summary>
    public const int BtnGap = 18;

    /// <summary>表格列的最小宽度。</summary>
    public const int MinColWidth = 44;

    /// <summary>复选框列宽度。</summary>
    public const int CheckBoxColWidth = 56;

    /// <summary>计算列宽时最多采样的行数。</summary>
    private const int SampleRows = 20;

    /// <summary>
    /// 界面字体：取系统消息框字体，依次回退到默认字体，以磅为单位。
    /// </summary>
    public static Font UiFont
    {
        get
        {
            if (_uiFont is null)
            {
                // Each fallback is used only when the previous system font property yields null.
                var baseFont = SystemFonts.MessageBoxFont
                               ?? SystemFonts.DefaultFont
                               ?? Control.DefaultFont;
                // Rebuilding the font in GraphicsUnit.Point keeps the size in points whatever unit
                // the system font reported, which UiFontScaled and UiFontBold rely on.
                _uiFont = new Font(baseFont.FontFamily, baseFont.SizeInPoints, baseFont.Style, GraphicsUnit.Point);
            }
            return _uiFont;
        }
    }

    /// <summary>
    /// 按 96 DPI 测得的字体行高（像素），最小为 8。
    /// </summary>
    public static int EmHeightAt96Dpi(Font font)
    {
        if (font is null)
        {
            font = UiFont;
        }

        try
        {
            // A 1x1 bitmap pinned to 96 DPI gives a Graphics independent of the monitor, so
            // GetHeight returns the line spacing in design pixels; for example, 15.6 rounds to 16.
            using var probe = new Bitmap(1, 1);
            probe.SetResolution(96, 96);
            using var g = Graphics.FromImage(probe);
            return Math.Max(8, (int)Math.Round(font.GetHeight(g)));
        }
        catch
        {
            // If the GDI+ objects cannot be created, the font's own integer Height is used; both
            // paths keep the 8-pixel floor.
            return Math.Max(8, font.Height);
        }
    }

    /// <summary>
    /// 与 <see cref="UiFont"/> 底层字体相同的基础字体，但可以在磅数上额外放大系数（其余全部属性不变）。
    /// </summary>
    public static Font UiFontScaled(float scale)
    {
        // Non-positive scales and scales within 0.001 of 1 return the shared UiFont itself. Other
        // values allocate a new Font, for example 9 pt × 1.5 = 13.5 pt.
        if (scale <= 0f || Math.Abs(scale - 1f) < 0.001f)
        {
            return UiFont;
        }

        var baseFont = UiFont;
        return new Font(baseFont.FontFamily, baseFont.SizeInPoints * scale, baseFont.Style, GraphicsUnit.Point);
    }

    /// <summary>粗体界面字体。</summary>
    public static Font UiFontBold
    {
        get
        {
            if (_uiFontBold is null)
            {
                var baseFont = UiFont;
                // The base style is replaced with Bold rather than combined with it.
                _uiFontBold = new Font(baseFont.FontFamily, baseFont.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point);
            }
            return _uiFontBold;
        }
    }

    /// <summary>
    /// 当前窗口所在屏幕的 DPI 缩放比（相对于 96 DPI），不小于 1。
    /// </summary>
    public static float DpiScale(Control control)
    {
        int dpi = 0;
        try
        {
            // DeviceDpi is read only after the handle exists. Before that, or if the read throws,
            // dpi stays 0 and the desktop DPI below is used.
            if (control is not null && control.IsHandleCreated)
            {
                dpi = control.DeviceDpi;
            }
        }
        catch
        {
        }

        if (dpi <= 0)
        {
            try
            {
                // A Graphics for the null window handle reports the desktop DPI; 96 is assumed if
                // that call fails.
                using var g = Graphics.FromHwnd(IntPtr.Zero);
                dpi = (int)Math.Round(g.DpiX);
            }
            catch
            {
                dpi = 96;
            }
        }

        // DPI values below 96 are clamped, so 144 DPI gives 1.5, while 72 DPI or a failed read
        // gives 1.0.
        return Math.Max(1f, Math.Max(96, dpi) / 96f);
    }

    /// <summary>
    /// 把窗体设为 AutoScaleMode.None 并使用统一字体，返回其布局度量。
    /// </summary>
    public static DialogMetrics Prepare(Form form)
    {
        if (form is null)
        {
            throw new ArgumentNullException(nameof(form));
        }

        // With auto-scaling off, assigning the font on the next line does not rescale the form;
        // sizes come only from DialogMetrics.
        form.AutoScaleMode = AutoScaleMode.None;
        form.Font = DialogStyle.UiFont;
        return DialogStyle.DialogMetrics.For(form);
    }

    /// <summary>
    /// 按 DPI 缩放比缩放窗体；比例不大于 1 时不处理。
    /// </summary>
    public static void ScaleToDpi(Form form, float scaleOverride = 0f)
    {
        if (form is null)
        {
            return;
        }

        // A positive override wins over the detected DPI. At 120 DPI the scale is 1.25 and the
        // form and its children are scaled by that factor.
        float scale = scaleOverride > 0f ? scaleOverride : DialogStyle.DpiScale(form);
        if (scale <= 1.001f)
        {
            return;
        }

        try
        {
            // If Scale throws, the failure is swallowed and the form keeps its unscaled size.
            form.Scale(new SizeF(scale, scale));
        }
        catch
        {
        }
    }

    /// <summary>
    /// 创建统一风格的表格。
    /// </summary>
    public static DataGridView CreateGrid()
    {
        // Columns are not auto-sized here; DistributeColumnWidths later switches the grid to Fill
        // mode.
        return new DataGridView
        {
            Dock = DockStyle.Top,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter }
        };
    }

    /// <summary>创建基准尺寸的白底按钮。</summary>
    public static Button CreateButton(string text)
    {
        // The 126×32 size is in raw pixels; this overload does no DPI scaling or text measurement.
        return new Button
        {
            Text = text,
            Size = new Size(BtnWidth, BtnHeight),
            BackColor = Color.White
        };
    }

    /// <summary>
    /// 把控件在给定宽度内水平居中排成一行。
    /// </summary>
    public static void LayoutCentered(int width, int y, IEnumerable<Control> controls, int gap = BtnGap)
    {
        // The sequence is materialized once so that the width sum and the placement loop see the
        // same controls; arrays are used as they are.
        var list = controls as Control[] ?? controls.ToArray();
        if (list.Length == 0)
        {
            return;
        }

        // Three 126-px buttons with an 18-px gap give total = 378 + 36 = 414. A width of 600 then
        // places them at x = 93, 237 and 381.
        int total = list.Sum(c => c.Width) + gap * (list.Length - 1);
        // A row wider than the available width starts at 0 and overflows to the right instead of
        // getting a negative x.
        int x = Math.Max(0, (width - total) / 2);
        foreach (var c in list)
        {
            c.Location = new Point(x, y);
            x += c.Width + gap;
        }
    }

    /// <summary>
    /// 按表头与前若干行内容的文字宽度，为各列分配填充权重。
    /// 权重缓存在表格的 Tag 中，列数变化或强制时重新计算。
    /// </summary>
    public static void DistributeColumnWidths(DataGridView grid, int totalWidth = 0, bool forceRecompute = false)
    {
        if (grid is null || grid.Columns.Count == 0)
        {
            return;
        }

        // The cache is checked only by array length, so content changes need forceRecompute.
        var weights = grid.Tag as double[];
        if (forceRecompute || weights is null || weights.Length != grid.Columns.Count)
        {
            weights = ComputeWeights(grid);
            grid.Tag = weights;
        }

        // In Fill mode columns share the grid width in proportion to FillWeight; weights 60 and
        // 120 split it 1:2.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            grid.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Weights are clamped to at least 1.
            grid.Columns[i].FillWeight = (float)Math.Max(weights[i], 1d);
            grid.Columns[i].MinimumWidth = MinColWidth;
        }
    }

    /// <summary>
    /// Each column's weight is its widest measured text in pixels plus 12, over the header and at
    /// most the first 20 rows. Only cell values that are strings are measured.
    /// </summary>
    private static double[] ComputeWeights(DataGridView grid)
    {
        var weights = new double[grid.Columns.Count];
        var font = grid.Font ?? Control.DefaultFont;
        int sampleCount = Math.Min(grid.Rows.Count, SampleRows);

        for (int col = 0; col < grid.Columns.Count; col++)
        {
            double w = MeasureTextWidth(grid.Columns[col].HeaderText, font) + 12;
            // Checkbox columns ignore cell values and use the header width raised to at least 44.
            if (grid.Columns[col] is DataGridViewCheckBoxColumn)
            {
                w = Math.Max(w, MinColWidth);
            }
            else
            {
                for (int row = 0; row < sampleCount; row++)
                {
                    if (grid.Rows[row].Cells[col].Value is string value)
                    {
                        w = Math.Max(w, MeasureTextWidth(value, font) + 12);
                    }
                }
            }

            weights[col] = w;
        }

        return weights;
    }

    /// <summary>
    /// 测量文字尺寸；<paramref name="maxWidth"/> 大于 0 时按该宽度换行测量，否则按单行测量。
    /// </summary>
    public static Size MeasureText(string text, Font font, int maxWidth = 0)
    {
        if (font is null)
        {
            font = SystemFonts.MessageBoxFont ?? Control.DefaultFont;
        }

        if (string.IsNullOrEmpty(text))
        {
            // Empty or null text gives zero width but a full line height, so layout still reserves
            // a line.
            return new Size(0, font.Height);
        }

        if (maxWidth > 0)
        {
            // The height of 10000 leaves wrapped text effectively unbounded vertically. NoPrefix
            // shows '&' literally instead of as a mnemonic.
            return TextRenderer.MeasureText(
                text,
                font,
                new Size(maxWidth, 10000),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPadding);
        }

        return TextRenderer.MeasureText(
            text,
            font,
            new Size(10000, 10000),
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }

    /// <summary>单行文字宽度。</summary>
    public static int MeasureTextWidth(string text, Font font)
    {
        return MeasureText(text, font).Width;
    }

    /// <summary>
    /// 创建按钮，文字较宽时按文字宽度加内边距加宽（最多为主屏工作区宽度的一半）。
    /// </summary>
    /// <param name="text">按钮文字。</param>
    /// <param name="font">用于测量文字宽度的字体；为空时用按钮自身字体。</param>
    public static Button CreateButton(string text, Font font = null)
    {
        // Starts from the fixed-size base button and only ever widens it.
        var button = CreateButton(text);
        var measureFont = font ?? button.Font;
        // 32 pixels of padding are added. Text measuring 110 px gives 142 > 126, so the button
        // becomes 142 wide, capped at half the primary screen's working-area width.
        int width = MeasureTextWidth(text, measureFont) + 32;
        if (width > button.Width)
        {
            button.Width = Math.Min(width, Screen.PrimaryScreen.WorkingArea.Width / 2);
        }

        return button;
    }

    /// <summary>创建灰色的自动换行提示标签。</summary>
    public static Label CreateHint(string text, int availableWidth, Font font = null)
    {
        var hintFont = font ?? SystemFonts.MessageBoxFont ?? Control.DefaultFont;
        return new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(Math.Max(80, availableWidth), 0),
            ForeColor = Color.DimGray,
            Font = hintFont,
            Padding = new Padding(0, 2, 0, 2),
            Margin = new Padding(0, 2, 0, 2),
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// 创建标签；文字超过 <paramref name="maxWidth"/> 时换行并附带完整文字的提示。
    /// </summary>
    public static Label CreateLabel(string text, int maxWidth, Font font = null)
    {
        var labelFont = font ?? SystemFonts.MessageBoxFont ?? Control.DefaultFont;
        var size = MeasureText(text, labelFont);
        // Wrapping happens only when maxWidth is positive and the single-line width exceeds it.
        bool wrap = size.Width > maxWidth && maxWidth > 0;

        var label = new Label
        {
            Text = text,
            Font = labelFont,
            AutoSize = true,
            MaximumSize = wrap ? new Size(maxWidth, 0) : Size.Empty,
            AutoEllipsis = !wrap,
            Margin = new Padding(0, 2, 6, 2)
        };

        if (wrap)
        {
            // For wrapped labels the height is the wrapped measurement at maxWidth plus 2 pixels.
            label.Height = MeasureText(text, labelFont, maxWidth).Height + 2;
        }

        if (wrap)
        {
            // Only wrapped labels get the full-text tooltip.
            SetFullTextToolTip(label, text);
        }

        return label;
    }

    /// <summary>
    /// 把窗体尺寸限制在光标所在屏幕工作区的 92% 以内，并居中显示。
    /// </summary>
    public static void FitToScreen(Form form, int preferredWidth, int preferredHeight)
    {
        if (form is null)
        {
            return;
        }

        // The screen is chosen from the cursor position, not from the form's location.
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // A 1920×1040 working area caps the size at 1766×956, so a preferred 900×1200 becomes
        // 900×956.
        int width = Math.Min(preferredWidth, (int)(area.Width * 0.92));
        int height = Math.Min(preferredHeight, (int)(area.Height * 0.92));
        form.StartPosition = FormStartPosition.CenterScreen;
        // The 200×80 floor applies even when 92% of the working area is smaller.
        form.Width = Math.Max(200, width);
        form.Height = Math.Max(80, height);
    }

    /// <summary>
    /// 递归检查非自动尺寸的标签，文字放不下时显示省略号并附带完整文字的提示。
    /// </summary>
    public static void EnsureNoClippedText(Control root)
    {
        if (root is null)
        {
            return;
        }

        foreach (Control child in root.Controls)
        {
            // Only labels with text and AutoSize off are checked, since auto-sized labels grow to
            // fit.
            if (child is Label label && !string.IsNullOrEmpty(label.Text) && !label.AutoSize)
            {
                // A 2-pixel tolerance applies: text of 150 px with 4 px of padding in a 150-px
                // label gives 154 > 152, so the label is flagged.
                if (MeasureTextWidth(label.Text, label.Font) + label.Padding.Horizontal > label.Width + 2)
                {
                    label.AutoEllipsis = true;
                    // Each label keeps a single ToolTip. Running this twice, as
                    // ToolboxDialog does, reuses the one already attached to the label.
                    SetFullTextToolTip(label, label.Text);
                }
            }

            // Recurses into every container, so nested panels and group boxes are covered.
            if (child.HasChildren)
            {
                EnsureNoClippedText(child);
            }
        }
    }

    /// <summary>
    /// 按字体行高与 DPI 缩放比换算的布局度量。
    /// </summary>
    public sealed class DialogMetrics
    {
        /// <summary>
        /// Falls back to UiFont when constructed with null.
        /// </summary>
        public Font Font { get; }

        /// <summary>
        /// Clamped to at least 1, matching DpiScale.
        /// </summary>
        public float Scale { get; }

        /// <summary>
        /// The 96-DPI line height times Scale, at least 8: a 16-px line at scale 1.5 gives 24.
        /// </summary>
        public int Em { get; }

        public DialogMetrics(Font font, float scale)
        {
            Font = font ?? DialogStyle.UiFont;
            Scale = Math.Max(1f, scale);
            Em = Math.Max(8, (int)Math.Round(DialogStyle.EmHeightAt96Dpi(Font) * Scale));
        }

        /// <summary>
        /// A null control yields UiFont with the desktop DPI. A control without a handle uses its
        /// own font but the desktop DPI.
        /// </summary>
        public static DialogMetrics For(Control control)
        {
            var font = control?.Font;
            if (font is null)
            {
                font = DialogStyle.UiFont;
            }

            return new DialogMetrics(font, DialogStyle.DpiScale(control));
        }

        /// <summary>行高的倍数换算为像素。</summary>
        public int Px(float emMultiple)
        {
            // With Em = 24, Px(1.5) gives 36; zero or negative multiples still give 1.
            return Math.Max(1, (int)Math.Round(Em * emMultiple));
        }

        /// <summary>96 DPI 设计像素换算为实际像素。</summary>
        public int Dp(int designPixelsAt96Dpi)
        {
            // At scale 1.25, Dp(72) gives 90; zero or negative inputs give 1.
            return Math.Max(1, (int)Math.Round(designPixelsAt96Dpi * Scale));
        }
    }
}
