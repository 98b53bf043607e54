using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox
{
    #region Dialog metrics & layout

    /// <summary>
    /// Single source of truth for dialog/font/button metrics.  Prepare the form
    /// with the SAME font family and size the runtime control will use, with
    /// style suited to its role.
    /// </summary>
    public static class DialogStyle
    {
        /// <summary>
        /// Created lazily on first use and shared by every dialog; never disposed.
        /// </summary>
        private static Font _uiFont;
        private static Font _uiFontBold;
        private static readonly ConditionalWeakTable<Control, ToolTip> _tips = new ConditionalWeakTable<Control, ToolTip>();

        private static ToolTip TipFor(Control control)
        {
            return _tips.GetValue(control, c =>
            {
                ToolTip t = new ToolTip();
                c.Disposed += (s, e) => t.Dispose();
                return t;
            });
        }

        /// <summary>
        /// Button and column sizes are in 96-DPI design pixels and are not scaled by these helpers.
        /// </summary>
        public const int BtnWidth = 126;
        public const int BtnHeight = 32;
        public const int BtnGap = 18;
        public const int MinColWidth = 44;
        public const int CheckBoxColWidth = 56;
        private const int WeightSampleRows = 20;

        /// <summary>
        /// Gets the shared application UI font. Change only this property to alter all dialogs.
        /// </summary>
        public static Font UiFont
        {
            get
            {
                if (_uiFont == null)
                {
                    // The fallbacks cover the case where a system font is not available.
                    Font baseFont = SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont ?? Control.DefaultFont;
                    // The size is taken in points so the font follows the monitor DPI rather than
                    // holding a pixel height.
                    _uiFont = new Font(baseFont.FontFamily, baseFont.SizeInPoints, baseFont.Style, GraphicsUnit.Point);
                }
                return _uiFont;
            }
        }

        /// <summary>
        /// Measures the hinted font's 96-DPI em height. Dialog geometry depends on
        /// this hinted measurement rather than the AutoCAD device DPI.
        /// </summary>
        public static int EmHeightAt96Dpi(Font font)
        {
            if (font == null) font = UiFont;
            try
            {
                using (Bitmap bitmap = new Bitmap(1, 1))
                {
                    bitmap.SetResolution(96f, 96f);
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                        return Math.Max(8, (int)Math.Round(font.GetHeight(graphics)));
                }
            }
            catch { return Math.Max(8, font.Height); }
        }

        /// <summary>
        /// Creates a scaled derivative of <see cref="UiFont"/>, for example a caption size.
        /// </summary>
        public static Font UiFontScaled(float scale)
        {
            // A zero, negative or near-1 scale returns the shared instance itself; any other scale
            // returns a new Font the caller must dispose.
            if (scale <= 0f || Math.Abs(scale - 1f) < 0.001f) return UiFont;
            Font baseFont = UiFont;
            return new Font(baseFont.FontFamily, baseFont.SizeInPoints * scale, baseFont.Style, GraphicsUnit.Point);
        }

        /// <summary>Gets the shared bold variation of <see cref="UiFont"/>.</summary>
        public static Font UiFontBold
        {
            get
            {
                if (_uiFontBold == null)
                {
                    Font baseFont = UiFont;
                    _uiFontBold = new Font(baseFont.FontFamily, baseFont.SizeInPoints, FontStyle.Bold, GraphicsUnit.Point);
                }
                return _uiFontBold;
            }
        }

        /// <summary>Returns the monitor-specific scale relative to WinForms' 96-DPI baseline.</summary>
        public static float DpiScale(Control control)
        {
            int dpi = 0;
            try { if (control != null && control.IsHandleCreated) using (Graphics g = control.CreateGraphics()) dpi = (int)Math.Round(g.DpiX); }
            catch { }
            if (dpi <= 0)
            {
                try { using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero)) dpi = (int)Math.Round(graphics.DpiX); }
                catch { dpi = 96; }
            }
            // Never below 1: screens under 96 DPI are not scaled down. Example: 144 DPI gives 1.5.
            return Math.Max(1f, Math.Max(96, dpi) / 96f);
        }

        /// <summary>
        /// Prepares a form for manual AutoScaleMode.None scaling and returns the metric
        /// model for the shared UiFont on its monitor.
        /// </summary>
        public static DialogMetrics Prepare(Form form)
        {
            if (form == null) throw new ArgumentNullException("form");
            // Automatic scaling is turned off so DialogMetrics sizing is not applied a second time
            // by WinForms.
            form.AutoScaleMode = AutoScaleMode.None;
            form.Font = UiFont;
            return DialogMetrics.For(form);
        }

        /// <summary>Scales a simple dialog from 96-DPI design pixels to the current monitor.</summary>
        public static void ScaleToDpi(Form form, float scaleOverride = 0f)
        {
            if (form == null) return;
            float scale = scaleOverride > 0f ? scaleOverride : DpiScale(form);
            // Scales of 1 or lower are skipped, so this never shrinks a form.
            if (scale <= 1.001f) return;
            try { form.Scale(new SizeF(scale, scale)); }
            catch { }
        }

        /// <summary>Factory: a configured DataGridView docked to the top.</summary>
        public static DataGridView CreateGrid()
        {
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
                // Columns are resized by DistributeColumnWidths().
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
                ColumnHeadersDefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
            };
        }

        /// <summary>Factory: a configured, standard-size button (legacy helper).</summary>
        public static Button CreateButton(string text)
        {
            return new Button { Text = text, Size = new Size(BtnWidth, BtnHeight), BackColor = Color.White };
        }

        /// <summary>
        /// Centers a row of fixed-size controls horizontally inside a parent of
        /// total width <paramref name="width"/> at vertical position <paramref name="y"/>.
        /// </summary>
        public static void LayoutCentered(int width, int y, System.Collections.Generic.IEnumerable<Control> controls, int gap = BtnGap)
        {
            // An array is used as is; other sequences are copied once so they are enumerated only
            // one time.
            Control[] arr = controls as Control[] ?? System.Linq.Enumerable.ToArray(controls);
            if (arr.Length == 0) return;
            int total = System.Linq.Enumerable.Sum(arr, c => c.Width) + gap * (arr.Length - 1);
            // When the row is wider than the parent, it starts at 0 and overflows to the right
            // instead of going negative.
            int x = Math.Max(0, (width - total) / 2);
            foreach (Control c in arr)
            {
                c.Location = new Point(x, y);
                x += c.Width + gap;
            }
        }

        /// <summary>
        /// Makes DataGridView fill its width with columns weighted by their content.
        /// <paramref name="forceRecompute"/> is an explicit one-shot remeasure request.
        /// </summary>
        public static void DistributeColumnWidths(DataGridView grid, int totalWidth = 0, bool forceRecompute = false)
        {
            if (grid == null || grid.Columns.Count == 0) return;

            // Use cached content weights unless an explicit recompute is requested
            double[] weights = grid.Tag as double[];
            // Weights are cached in grid.Tag, which must not be used for anything else; a column
            // count change triggers a remeasure.
            if (forceRecompute || weights == null || weights.Length != grid.Columns.Count)
            {
                weights = CalculateColumnWeights(grid);
                grid.Tag = weights;
            }

            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                grid.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                // FillWeight is held at 1 or more, since WinForms rejects non-positive weights.
                grid.Columns[i].FillWeight = (float)Math.Max(weights[i], 1.0);
                grid.Columns[i].MinimumWidth = MinColWidth;
            }
        }

        /// <summary>Measures header and cell text plus padding to weight each column.</summary>
        private static double[] CalculateColumnWeights(DataGridView grid)
        {
            double[] weights = new double[grid.Columns.Count];
            Font font = grid.Font ?? Control.DefaultFont;
            // A fixed 12-pixel padding is added to every measured text.
            const int mandatoryPadding = 12;

            // Check contents of up to 20 rows for performance
            int checkCount = Math.Min(grid.Rows.Count, WeightSampleRows);

            for (int c = 0; c < grid.Columns.Count; c++)
            {
                double maxWidth = MeasureTextWidth(grid.Columns[c].HeaderText, font) + mandatoryPadding;

                if (grid.Columns[c] is DataGridViewCheckBoxColumn)
                {
                    // Checkbox columns have a fixed minimum width
                    maxWidth = Math.Max(maxWidth, MinColWidth);
                }
                else
                {
                    // Measure cell content
                    for (int r = 0; r < checkCount; r++)
                    {
                        DataGridViewCell cell = grid.Rows[r].Cells[c];
                        // Only string values are measured; numbers and other types count only
                        // through the header width.
                        string txt = cell.Value as string;
                        if (txt != null)
                        {
                            int width = MeasureTextWidth(txt, font) + mandatoryPadding;
                            maxWidth = Math.Max(maxWidth, width);
                        }
                    }
                }

                weights[c] = maxWidth;
            }

            return weights;
        }
        public static Size MeasureText(string text, Font font, int maxWidth = 0)
        {
            if (font == null) font = SystemFonts.MessageBoxFont ?? Control.DefaultFont;
            if (string.IsNullOrEmpty(text)) return new Size(0, font.Height);

            if (maxWidth > 0)
            {
                // The height is fixed at 10000 so wrapped text can grow freely down within
                // maxWidth.
                return TextRenderer.MeasureText(text, font, new Size(maxWidth, 10000),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            return TextRenderer.MeasureText(text, font, new Size(10000, 10000),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        /// <summary>Measures width-only for labels and buttons.</summary>
        public static int MeasureTextWidth(string text, Font font) { return MeasureText(text, font).Width; }

        /// <summary>Measures button text and padding to avoid clipping.</summary>
        public static Button CreateButton(string text, Font font = null)
        {
            Button btn = CreateButton(text);
            Font f = font ?? btn.Font;
            // Adds the button height as horizontal padding. Example: 150 pixels of text gives 182,
            // which is wider than 126, so the button grows.
            int width = MeasureTextWidth(text, f) + BtnHeight;
            // Growth is capped at half the primary screen's working width; longer text is clipped.
            if (width > btn.Width) btn.Width = Math.Min(width, Screen.PrimaryScreen.WorkingArea.Width / 2);
            return btn;
        }

        /// <summary>Label that may wrap and grow, limited to availableWidth.</summary>
        public static Label CreateHint(string text, int availableWidth, Font font = null)
        {
            Font f = font ?? SystemFonts.MessageBoxFont ?? Control.DefaultFont;
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(Math.Max(80, availableWidth), 0),
                ForeColor = Color.DimGray,
                Font = f,
                Padding = new Padding(0, 2, 0, 2),
                Margin = new Padding(0, 2, 0, 2),
                TextAlign = ContentAlignment.MiddleLeft
            };
        }

        /// <summary>
        /// Single-line label sized exactly to its text width when it fits in <paramref name="maxWidth"/>;
        /// the label wraps only when the available width is too narrow.
        /// </summary>
        public static Label CreateLabel(string text, int maxWidth, Font font = null)
        {
            Font f = font ?? SystemFonts.MessageBoxFont ?? Control.DefaultFont;
            Size one = MeasureText(text, f);
            // A maxWidth of 0 or less means the label never wraps.
            bool needsWrap = one.Width > maxWidth && maxWidth > 0;

            Label label = new Label
            {
                Text = text,
                Font = f,
                AutoSize = true,
                MaximumSize = needsWrap ? new Size(maxWidth, 0) : Size.Empty,
                AutoEllipsis = !needsWrap,
                Margin = new Padding(0, 2, 6, 2)
            };
            if (needsWrap)
            {
                Size multi = MeasureText(text, f, maxWidth);
                label.Height = multi.Height + 2;
            }
            // A wrapped label also gets a tooltip with its full text; the ToolTip is disposed
            // with the label.
            if (needsWrap)
            {
                ToolTip tip = TipFor(label);
                tip.SetToolTip(label, text);
            }
            return label;
        }

        /// <summary>Caps a dialog's size to 92% of the monitor under the cursor.</summary>
        public static void FitToScreen(Form form, int preferredWidth, int preferredHeight)
        {
            if (form == null) return;
            Rectangle wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Capped at 92% of the working area of the monitor under the cursor, which may not be
            // the monitor the form opens on.
            int maxW = (int)(wa.Width * 0.92);
            int maxH = (int)(wa.Height * 0.92);
            int w = Math.Min(preferredWidth, maxW);
            int h = Math.Min(preferredHeight, maxH);
            form.StartPosition = FormStartPosition.CenterScreen;
            // A floor of 200 by 80 holds even on a very small working area.
            form.Width = Math.Max(200, w);
            form.Height = Math.Max(80, h);
        }

        /// <summary>
        /// Recursively enables ellipsis + tooltip for any fixed-size Label whose measured text width exceeds the control.
        /// </summary>
        public static void EnsureNoClippedText(Control root)
        {
            if (root == null) return;
            foreach (Control c in root.Controls)
            {
                Label lbl = c as Label;
                // AutoSize labels are skipped because they grow to fit their text.
                if (lbl != null && !string.IsNullOrEmpty(lbl.Text) && !lbl.AutoSize)
                {
                    int measured = MeasureTextWidth(lbl.Text, lbl.Font) + lbl.Padding.Horizontal;
                    // A 2-pixel tolerance avoids adding ellipsis for rounding differences.
                    if (measured > lbl.Width + 2)
                    {
                        lbl.AutoEllipsis = true;
                        // Each label keeps one ToolTip, so repeated calls reuse it; it is
                        // disposed with the label.
                        ToolTip tip = TipFor(lbl);
                        tip.SetToolTip(lbl, lbl.Text);
                    }
                }
                if (c.HasChildren) EnsureNoClippedText(c);
            }
        }

        /// <summary>
        /// Dialog metrics derived from its font and DPI. A null font falls back to
        /// <see cref="UiFont"/>. Dimensions are pixels.
        /// </summary>
        public sealed class DialogMetrics
        {
            private readonly Font _font;
            private readonly float _scale;
            private readonly int _em;

            public Font Font { get { return _font; } }
            public float Scale { get { return _scale; } }
            public int Em { get { return _em; } }

            public DialogMetrics(Font font, float scale)
            {
                _font = font ?? DialogStyle.UiFont;
                // Scale is never below 1, matching DpiScale.
                _scale = Math.Max(1f, scale);
                // Em is the 96-DPI font height times the scale. Example: 16 pixels at 1.5 gives
                // 24.
                _em = Math.Max(8, (int)Math.Round(DialogStyle.EmHeightAt96Dpi(Font) * Scale));
            }

            /// <summary>Returns metrics from control.Font, or from UiFont when there is none.</summary>
            public static DialogMetrics For(Control control)
            {
                Font f = control != null ? control.Font : null;
                if (f == null) f = UiFont;
                return new DialogMetrics(f, DpiScale(control));
            }

            /// <summary>DPI-scaled pixels for a measure in em units, e.g. Px(1.5f) for 1.5 em.</summary>
            public int Px(float emMultiple) { return Math.Max(1, (int)Math.Round(Em * emMultiple)); }

            /// <summary>DPI-scaled pixels from a design value declared at 96 DPI.</summary>
            public int Dp(int designPixelsAt96Dpi) { return Math.Max(1, (int)Math.Round(designPixelsAt96Dpi * Scale)); }
        }
    }

    #endregion

    #region ToolboxDialog

    /// <summary>
    /// Base for dialogs that follow the fixed layout protocol and need automatic
    /// text-clipping protection after the window has been laid out.
    /// </summary>
    public class ToolboxDialog : Form
    {
        protected ToolboxDialog()
        {
            // Automatic scaling is off, so size in code using DialogMetrics; WinForms will not
            // rescale for DPI.
            AutoScaleMode = AutoScaleMode.None;
            Font = DialogStyle.UiFont;
        }

        /// <summary>
        /// Runs after all layout hooks and final pre-show layout. The one-shot timer
        /// performs the delayed check after the form has taken its final shape and
        /// disposes itself.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Fit the dialog to the working area
            try { DialogStyle.FitToScreen(this, Width, Height); } catch { }

            try { DialogStyle.EnsureNoClippedText(this); } catch { }

            // One-shot deferred re-check: fires once size/layout is final, then stops and disposes itself.
            var timer = new System.Windows.Forms.Timer { Interval = 400 };
            timer.Tick += (sender, args) =>
            {
                timer.Stop();
                timer.Dispose();
                // If the form is closed before the tick, this runs against a disposed form, and
                // the catch absorbs the error.
                try { DialogStyle.EnsureNoClippedText(this); } catch { }
            };
            timer.Start();
        }
    }

    #endregion

    #region FormDialogOptions

    /// <summary>
    /// Options for a form dialog.
    /// </summary>
    public sealed class FormDialogOptions
    {
        public string Prefix = string.Empty;
        public string OkText = "确定";
        public string CancelText = "取消";
        public bool ShowCancel = true;
        public string Hint;
        /// <summary>
        /// This is in em units, so the actual pixels depend on the dialog font and DPI.
        /// </summary>
        public float ExtraHeightEm = 18f;

        /// <summary>
        /// Enables system sizing and maximize/minimize controls for text-heavy dialogs.
        /// </summary>
        public bool Sizable;

        /// <summary>
        /// Extra-content factory function. Receives a DialogMetrics tied to
        /// the dialog's em size / DPI and returns the content control, or null.
        /// </summary>
        public Func<DialogStyle.DialogMetrics, Control> ExtraContent;

        /// <summary>Minimum/maximum width in em.</summary>
        public float MinWidthEm;
        /// <summary>
        /// Zero values for the minimum or maximum are the field defaults.
        /// </summary>
        public float MaxWidthEm;

        /// <summary>
        /// Optional one-time DPI multiplier. Zero uses the resolved dialog font's DPI.
        /// </summary>
        public float LayoutScaleOverride;
    }

    #endregion
}
