/*
 * Values are set explicitly, so each name keeps its number if members are reordered.
 */
namespace CadQuantityTakeoffToolbox.Features.General
{
    internal enum PropKind
    {
        Qty = 0,
        Model = 1,
        Public = 2,
        Private = 3,
        Payload = 4,
        Quantity = 5,
        RawXData = 6,
    }
}
