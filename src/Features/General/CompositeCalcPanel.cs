// 复合计算的 WPF 面板（FHJS 首选，PaletteSet.AddVisual 承载）：内容是与 Windows Forms 降级面板同一个计算器，
// 按 WPF 承载 Windows Forms 控件的方式放在 WindowsFormsHost 里。
// 宿主不能显示 WPF 时 FHJS 会改用 CompositeCalculationPanel。
namespace CadQuantityTakeoffToolbox.Features.General;

internal sealed class CompositeCalcPanel : System.Windows.Controls.UserControl
{
    private readonly CompositeCalculationPanel _calculator = new();

    public CompositeCalcPanel()
    {
        Content = new System.Windows.Forms.Integration.WindowsFormsHost { Child = _calculator };
    }

    /// <summary>接手其他统计面板转来的工程量文字（XDataManager.PendingImport）。</summary>
    public void ConsumePendingImport() => _calculator.ConsumePendingImport();
}
