// BIM 属性开关对话框（PropertyPaletteHost.ShowSettings）：勾选后确定即在 AutoCAD 属性栏显示工程量属性，取消勾选则移除。
using System.Drawing;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// The dialog only collects a choice: DoEnable reads the checkbox live, and ShowSettings acts
    /// on it only when the dialog returns OK.
    /// </summary>
    internal sealed class PropertySettingsForm : ToolboxDialog
    {
        private readonly CheckBox _enable;

        /// <summary>确定后是否开启属性显示。</summary>
        public bool DoEnable => _enable.Checked;

        /// <summary>
        /// enabled seeds the checkbox so the dialog opens showing the current state. Pressing OK
        /// without changing it makes ShowSettings call Enable or Disable again, and both return
        /// early when already in that state.
        /// </summary>
        public PropertySettingsForm(bool enabled)
        {
            Text = "BIM属性开关";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            var m = DialogStyle.Prepare(this);
            ClientSize = new Size(m.Dp(360), m.Dp(150));

            _enable = new CheckBox { Text = "在属性栏显示构件的工程量属性", Checked = enabled, Location = new Point(m.Dp(16), m.Dp(16)), AutoSize = true };
            var hint = new Label
            {
                Text = "显示项目编码、构件名称、清单节点与构件库参数、实例参数和 XData 全量；关闭后属性栏恢复原状。",
                Location = new Point(m.Dp(16), m.Dp(46)), Size = new Size(m.Dp(328), m.Dp(48)), ForeColor = Color.DimGray,
            };
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Size = new Size(m.Dp(80), m.Dp(30)), Location = new Point(m.Dp(170), m.Dp(108)) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Size = new Size(m.Dp(80), m.Dp(30)), Location = new Point(m.Dp(262), m.Dp(108)) };
            Controls.AddRange(new Control[] { _enable, hint, ok, cancel });
            // AcceptButton and CancelButton let Enter and Esc close the dialog as OK or Cancel,
            // matching the buttons' DialogResult values.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
