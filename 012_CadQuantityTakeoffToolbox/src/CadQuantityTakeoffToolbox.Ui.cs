/*
 * Base form for the toolbox dialogs. The constructor turns off WinForms auto-scaling and applies
 * the shared DialogStyle font. OnShown clamps the current size to the screen and checks labels for
 * clipped text, swallowing any error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 统一弹窗基类：关闭自动缩放并使用统一字体；显示时适配屏幕并检查文字截断。
    /// </summary>
    public class ToolboxDialog : Form
    {
        protected ToolboxDialog()
        {
            AutoScaleMode = AutoScaleMode.None;
            Font = DialogStyle.UiFont;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try { DialogStyle.FitToScreen(this, Width, Height); } catch { }
            try { DialogStyle.EnsureNoClippedText(this); } catch { }
            // A one-shot 400 ms timer repeats the clipping check after layout has settled, then
            // stops and disposes itself.
            var timer = new Timer { Interval = 400 };
            timer.Tick += (sender, args) =>
            {
                timer.Stop(); timer.Dispose();
                try { DialogStyle.EnsureNoClippedText(this); } catch { }
            };
            timer.Start();
        }
    }
}
