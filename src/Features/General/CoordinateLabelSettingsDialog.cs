// 坐标标注设置对话框（ZBBZ → S）：图纸字高、小数位、XY 互换；按 DIMSCALE 预览模型字高。确定后 Result 为新设置。
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal sealed class CoordinateLabelSettingsDialog : ToolboxDialog
    {
        private readonly NumericUpDown _height;
        private readonly NumericUpDown _decimals;
        private readonly CheckBox _swap;
        private readonly Label _preview;
        private readonly double _dimscale;

        public CoordinateLabelSettings Result { get; private set; }

        public CoordinateLabelSettingsDialog(CoordinateLabelSettings current, double dimscale)
        {
            Result = (current ?? new CoordinateLabelSettings()).Clone();
            _dimscale = dimscale <= 0 ? 1.0 : dimscale;

            Text = "坐标标注设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            var m = DialogStyle.Prepare(this);
            ClientSize = new Size(m.Dp(340), m.Dp(210));

            int y = m.Dp(16), labelX = m.Dp(16), boxX = m.Dp(150);
            Controls.Add(new Label { Text = "图纸字高(mm):", Location = new Point(labelX, y + m.Dp(3)), AutoSize = true });
            _height = new NumericUpDown
            {
                Location = new Point(boxX, y), Width = m.Dp(100), DecimalPlaces = 2, Minimum = 0.1m, Maximum = 1000m,
                Increment = 0.5m, Value = (decimal)Math.Max(0.1, Math.Min(1000, Result.PaperTextHeight)),
            };
            Controls.Add(_height);
            y += m.Dp(36);
            Controls.Add(new Label { Text = "小数位:", Location = new Point(labelX, y + m.Dp(3)), AutoSize = true });
            _decimals = new NumericUpDown { Location = new Point(boxX, y), Width = m.Dp(100), Minimum = 0, Maximum = 6, Value = Math.Max(0, Math.Min(6, Result.Decimals)) };
            Controls.Add(_decimals);
            y += m.Dp(36);
            _swap = new CheckBox { Text = "XY 互换（测量坐标系，X=北）", Location = new Point(labelX, y), AutoSize = true, Checked = Result.SwapXY };
            Controls.Add(_swap);
            y += m.Dp(32);
            _preview = new Label { Location = new Point(labelX, y), AutoSize = true, ForeColor = Color.DimGray };
            Controls.Add(_preview);

            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Size = new Size(m.Dp(80), m.Dp(30)), Location = new Point(m.Dp(150), m.Dp(168)) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Size = new Size(m.Dp(80), m.Dp(30)), Location = new Point(m.Dp(240), m.Dp(168)) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            _height.ValueChanged += (_, _) => UpdatePreview();
            UpdatePreview();
            FormClosing += (_, e) =>
            {
                if (DialogResult != DialogResult.OK) return;
                Result = new CoordinateLabelSettings
                {
                    PaperTextHeight = (double)_height.Value,
                    Decimals = (int)_decimals.Value,
                    SwapXY = _swap.Checked,
                };
            };
        }

        private void UpdatePreview()
        {
            // 模型字高 = DIMSCALE × 图纸字高（至少 0.5），与 CoordinateLabelSettings.ResolveModelTextHeight 相同
            double model = Math.Max(0.5, _dimscale * (double)_height.Value);
            _preview.Text = $"模型字高 = 1:{_dimscale:0.###} × {(double)_height.Value:0.##} = {model:0.###}";
        }
    }
}
