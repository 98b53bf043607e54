/*
 * A target that builds full codes and inserts quantity items while it is open.
 */
namespace CadQuantityTakeoffToolbox
{
    public interface IQuantityTreeSink
    {
        bool IsOpen { get; }
        string BuildFullCode(string featureCode);
        bool TryInsert(string code, string name, string feature, string unit, string conversionFactor);
    }
}
