/*
 * Specialises the shared form dialog for parameter entry: it passes the fields and initial values
 * straight through, turns a null title into "参数" and a null prefix into an empty string, and fixes
 * the hint line. It also declares a parameterless cancel exception type.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>参数面板窗体：基于共享的 FormDialog，带「回车 = 用上次值」提示。</summary>
    internal sealed class ParamPanelForm : CadQuantityTakeoffToolbox.FormDialog
    {
        private const string HintText = "回车 = 用上次值；点「确定」后到图上定位。";

        public ParamPanelForm(string title, string prefix, IReadOnlyList<ParamField> fields, IDictionary<string, string> initial, float layoutScaleOverride = 0f)
            : base(title ?? "参数", fields, initial, new CadQuantityTakeoffToolbox.FormDialogOptions { Prefix = prefix ?? string.Empty, Hint = HintText, LayoutScaleOverride = layoutScaleOverride })
        {
        }
    }

    public sealed class Model3DCancelException : System.Exception
    {
        public Model3DCancelException()
        {
        }
    }
}
