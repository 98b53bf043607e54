/*
 * The filter menu's own buttons (the grid's OK / Cancel / clear buttons inside the drop-down): a
 * press on one of them is the user closing the menu on purpose, so it lets the next Closing through,
 * where a click inside the menu otherwise keeps it open.
 */
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels;

public partial class QuantityPanelBase
{
    private static void AttachButtonReleaseHooks(ContextMenuStrip menu)
    {
        foreach (Button button in EnumerateButtons(menu))
        {
            Button captured = button;
            captured.MouseUp += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                FilterMenuClosePolicy.AllowClose = true;
                WriteFilterDebug($"[筛选诊断] 点了弹窗按钮「{captured.Text}」→ 放行关闭");
            };
        }
    }
}
