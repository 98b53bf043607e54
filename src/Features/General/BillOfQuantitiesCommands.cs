/*
 * Forwards the bill-of-quantities command straight to QuantityTreePanel.ShowPanel, nothing more.
 */
namespace CadQuantityTakeoffToolbox.Features.General;

internal static class BillOfQuantitiesCommands
{
    public static void BillOfQuantitiesManager() => QuantityTreePanel.ShowPanel();
}
