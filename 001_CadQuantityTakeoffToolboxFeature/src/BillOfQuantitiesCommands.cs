using CadQuantityTakeoffToolbox.Features.General.Compatibility;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 算量功能命令入口（补充）。
/// </summary>
internal static class BillOfQuantitiesCommands
{
    /// <summary>
    /// 工程量统计清单命令（直接打开 NET 面板）
    /// </summary>
    public static void BillOfQuantitiesManager()
    {
        // 直接显示 NET 工程量统计清单面板
        QuantityTreePanel.ShowPanel();
    }

}
