using System;

namespace CadQuantityTakeoffToolbox;

/// <summary>
/// 所有「程序员指定布局」类对话框的基类。
/// <para>继承方只需：</para>
/// <code>
/// public sealed class MyDialog : ToolboxDialog
/// {
///     public MyDialog() =&gt; DialogStyle.Prepare(this);   // InitializeComponent() 之前
///     // ... InitializeComponent 与布局代码 ...
/// }
/// </code>
/// <para>布局约定：</para>
/// <list type="bullet">
/// <item><description>所有布局量用 <see cref="DialogStyle.DialogMetrics"/> 从字体行高按比例换算；</description></item>
/// <item><description><see cref="System.Windows.Forms.ContainerControl.AutoScaleMode"/> 设为 <see cref="System.Windows.Forms.AutoScaleMode.None"/>（由基类设置）。</description></item>
/// </list>
/// <para>窗口显示后会把尺寸限制在屏幕工作区内，并检查被截断的标签文字（显示时一次，400 毫秒后再一次）。</para>
/// </summary>
public class ToolboxDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// Fixing AutoScaleMode to None and setting the shared font means layout sizes come only from
    /// DialogMetrics and are never rescaled a second time by WinForms.
    /// </summary>
    protected ToolboxDialog()
    {
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
        Font = DialogStyle.UiFont;
    }

    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        // 保护布局不会撑破屏幕：只收缩、永不扩大
        try { DialogStyle.FitToScreen(this, Width, Height); } catch { }
        try { DialogStyle.EnsureNoClippedText(this); } catch { }
        // 布局完成后再检查一次
        var deferred = new System.Windows.Forms.Timer { Interval = 400 };
        deferred.Tick += (_, _) =>
        {
            deferred.Stop();
            deferred.Dispose();
            try { DialogStyle.EnsureNoClippedText(this); } catch { }
        };
        deferred.Start();
    }
}
