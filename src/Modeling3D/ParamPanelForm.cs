/*
 * Defines the parameter form for 3D modelling commands as a thin subclass of FormDialog. It
 * supplies a default title, the command prefix and a fixed hint line, and passes fields and
 * initial values straight through.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>命令参数输入表单（布局 + 输入/取值 + 工具条）见 <see cref="FormDialog"/> 基类。</summary>
    internal sealed class ParamPanelForm : FormDialog
    {
        private const string HintText = "回车 = 用上次值；点「确定」后到图上定位。";

        public ParamPanelForm(string title, string prefix,
                              IReadOnlyList<ParamField> fields, IDictionary<string, string> initial,
                              float layoutScaleOverride = 0f)
            : base(title ?? "参数", fields, initial, new FormDialogOptions
            {
                Prefix = prefix ?? string.Empty,
                Hint = HintText,
                LayoutScaleOverride = layoutScaleOverride
            })
        {
        }
    }
}
