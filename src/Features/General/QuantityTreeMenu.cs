/*
 * Registers the GCLQDGL command, which just opens the bill-of-quantities manager.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class QuantityTreeMenu
{
    [CadCommand("GCLQDGL")]
    public static void Run() => BillOfQuantitiesCommands.BillOfQuantitiesManager();
}
