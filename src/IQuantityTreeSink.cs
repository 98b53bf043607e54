/*
 * Declares the row-target contract in the root namespace, so code outside Features.General can use
 * it without referencing the implementing class.
 */
namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// Target that receives rows for the Quantity Tree panel.
    /// </summary>
    public interface IQuantityTreeSink
    {
        bool IsOpen { get; }

        string BuildFullCode(string featureCode);

        bool TryInsert(string code, string name, string feature, string unit, string conversionFactor);
    }
}
