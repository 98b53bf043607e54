/*
 * Supplies the modal dialog that ParamPanel.Begin shows in panel mode. It passes the title, field
 * list, initial values and an options object to the FormDialog base, which builds the window. The
 * class adds no behaviour of its own.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Infrastructure;

using CadQuantityTakeoffToolbox.PluginKit;

using CadQuantityTakeoffToolbox.Runtime;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 三维建模参数面板：一次把所有参数收齐（宽高厚直径材质旋转角放坡角…），代替逐项命令行。
    /// <para>
    /// 布局、标题和按钮都交给 <see cref="FormDialog" />，这里只传入标题、前缀、参数项、初始值和提示文字。
    /// </para>
    /// </summary>
    internal sealed class ParamPanelForm : FormDialog
    {
        private const string HintText = "回车 = 用上次值；点「确定」后到图上定位。";

        /// <summary>
        /// A null title becomes '参数' and a null prefix becomes an empty string. The fixed hint and
        /// layoutScaleOverride, which is 0 unless given, go into FormDialogOptions unchanged.
        /// </summary>
        public ParamPanelForm(string title, string prefix, IReadOnlyList<ParamField> fields, IDictionary<string, string> initial, float layoutScaleOverride = 0f)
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
