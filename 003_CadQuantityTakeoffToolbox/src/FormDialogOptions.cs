using System;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox;

/// <summary>
/// 描述一个「提示 + 输入框」形式的模式框的布局与文字选项。
/// </summary>
public sealed class FormDialogOptions
{
    /// <summary>提示文本（可选）。</summary>
    public string Hint;

    /// <summary>是否允许调整窗口大小。</summary>
    public bool Sizable;

    /// <summary>前缀文本。</summary>
    public string Prefix = string.Empty;

    /// <summary>最小宽度（以行高为单位）。</summary>
    public float MinWidthEm;

    /// <summary>最大宽度（以行高为单位）。</summary>
    public float MaxWidthEm;

    /// <summary>额外高度（以行高为单位）。</summary>
    public float ExtraHeightEm = 18f;

    /// <summary>按布局度量创建额外内容的回调。</summary>
    public Func<DialogStyle.DialogMetrics, Control> ExtraContent;

    /// <summary>确定按钮文字。</summary>
    public string OkText = "确定";

    /// <summary>取消按钮文字。</summary>
    public string CancelText = "取消";

    /// <summary>是否显示取消按钮。</summary>
    public bool ShowCancel = true;

    /// <summary>布局缩放比的覆盖值。</summary>
    public float LayoutScaleOverride;
}
