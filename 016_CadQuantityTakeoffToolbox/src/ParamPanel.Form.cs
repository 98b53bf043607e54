/*
 * Wraps the shared form dialog for parameter entry. It supplies a default title and a fixed usage
 * hint, and it passes the field list, initial values, prefix and layout scale straight through.
 */
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Modeling3D;

internal sealed class ParamDialog : CadQuantityTakeoffToolbox.FormDialog
{
    private const string Hint = "回车 = 用上次值；点「确定」后到图上定位。";

    /// <summary>
    /// A null title becomes "参数" and a null prefix becomes empty. A layout scale override of 0 is
    /// passed through unchanged.
    /// </summary>
    public ParamDialog(
        string title,
        string prefix,
        System.Collections.Generic.IReadOnlyList<ParamField> fields,
        System.Collections.Generic.IDictionary<string, string> initialValues,
        float layoutScaleOverride = 0f)
        : base(title ?? "参数",
               fields,
               initialValues,
               new CadQuantityTakeoffToolbox.FormDialogOptions
               {
                   Prefix = prefix ?? string.Empty,
                   Hint = Hint,
                   LayoutScaleOverride = layoutScaleOverride,
               })
    {
    }
}
