/*
 * A fixed-size modal dialog with two mutually exclusive radio buttons in one group box, selection
 * set (checked by default) or full-drawing scan. Callers read FullScan after it closes. OK and
 * Cancel set DialogResult themselves, so showing the dialog returns OK or Cancel with no click
 * handlers.
 */
using System.Drawing;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.General;


/// <summary>
/// 更新工程量时可先指定扫描范围：选择集或者全图扫描。
/// 默认选中「选择集」。
/// </summary>
internal class UpdateScopeDialog : ToolboxDialog
{
    /// <summary>
    /// Only the full-scan button is kept, because FullScan depends on it alone. Radio buttons in
    /// the same group box exclude each other, so unchecked means selection set.
    /// </summary>
    readonly RadioButton _rbFull;
    public bool FullScan => _rbFull.Checked;

    public UpdateScopeDialog()
    {
        Text = "更新工程量";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 190);

        var gb = new GroupBox { Text = "更新范围", Location = new Point(20, 15), Size = new Size(480, 90) };

        const int chkW = 130;
        const int gap  = 60;
        // Centres the two 130-wide buttons, with a 60 gap, inside the 480-wide group box: (480 -
        // 260 - 60) / 2 = 80, so they sit at x = 80 and x = 270.
        int left = (480 - chkW * 2 - gap) / 2;

        var chkPick = new RadioButton
        {
            Text = "选择集",
            Location = new Point(left, 40), Size = new Size(chkW, 28), Checked = true
        };

        _rbFull = new RadioButton
        {
            Text = "全图扫描",
            Location = new Point(left + chkW + gap, 40), Size = new Size(chkW, 28)
        };

        gb.Controls.AddRange(new Control[] { chkPick, _rbFull });

        var btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(150, 135), Size = new Size(100, 35) };
        // Enter triggers OK and Esc triggers Cancel.
        AcceptButton = btnOk;
        var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(280, 135), Size = new Size(100, 35) };
        CancelButton = btnCancel;
        Controls.AddRange(new Control[] { gb, btnOk, btnCancel });
    }
}
