/*
 * Modal Windows Forms dialog that collects a name and an identifier for a new alignment. Both
 * fields are prefilled from the constructor arguments and laid out at fixed pixel positions in a
 * non-resizable 340×130 client area.
 */
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>给新建线路命名。</summary>
internal sealed class LineNameDialog : Form
{
    private readonly TextBox _nameBox;
    private readonly TextBox _idBox;

    public LineNameDialog(string defaultName, string defaultId)
    {
        Text = "新建线路";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(340, 130);
        MaximizeBox = false;
        MinimizeBox = false;

        Controls.Add(new Label { Text = "名称：", Left = 16, Top = 18, Width = 60 });
        _nameBox = new TextBox { Left = 80, Top = 15, Width = 230, Text = defaultName };
        Controls.Add(_nameBox);
        Controls.Add(new Label { Text = "标识：", Left = 16, Top = 52, Width = 60 });
        _idBox = new TextBox { Left = 80, Top = 49, Width = 230, Text = defaultId };
        Controls.Add(_idBox);

        // Buttons with a DialogResult close a modally shown form with that result. AcceptButton
        // and CancelButton map Enter and Esc to them.
        var ok = new Button { Text = "确定", Left = 150, Top = 88, Width = 76, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Left = 234, Top = 88, Width = 76, DialogResult = DialogResult.Cancel };
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public string LineName => _nameBox.Text.Trim();
    /// <summary>
    /// A blank identifier falls back to "line", while LineName is only trimmed and can come back
    /// empty.
    /// </summary>
    public string LineId => string.IsNullOrWhiteSpace(_idBox.Text) ? "line" : _idBox.Text.Trim();
}
