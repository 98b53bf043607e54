/*
 * Holds one dialog's settings as public mutable fields: prefix, button captions, whether Cancel is
 * shown, a hint, sizes in em units, resizability, a layout-scale override, and an optional factory
 * that builds extra content from DialogMetrics.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 弹窗选项：按钮文字、提示、附加内容与尺寸限制。
    /// </summary>
    public sealed class FormDialogOptions
    {
        public FormDialogOptions() { }
        public string Prefix = string.Empty;
        public string OkText = "确定";
        public string CancelText = "取消";
        public bool ShowCancel = true;
        public string Hint;
        public float ExtraHeightEm = 18f;
        public bool Sizable;
        public Func<DialogStyle.DialogMetrics, Control> ExtraContent;
        public float MinWidthEm;
        public float MaxWidthEm;
        public float LayoutScaleOverride;
    }
}
