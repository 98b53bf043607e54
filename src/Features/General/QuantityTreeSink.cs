/*
 * Adapts the static QuantityTreePanel to IQuantityTreeSink, so callers can hold the interface
 * instead of calling the panel's static members. Each member is a one-line pass-through with no
 * state or checks.
 */
using CadQuantityTakeoffToolbox;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// <see cref="IQuantityTreeSink"/> implementation that forwards to the
    /// real Quantity Tree panel.
    /// </summary>
    internal sealed class QuantityTreeSink : IQuantityTreeSink
    {
        public bool IsOpen
            => QuantityTreePanel.IsOpen;

        public string BuildFullCode(string featureCode)
            => QuantityTreePanel.BuildFullCode(featureCode);

        /// <summary>
        /// Arguments pass unchanged and in the same order. The result is whatever TryInsertRow
        /// reports.
        /// </summary>
        public bool TryInsert(string code, string name, string feature,string unit, string conversionFactor)
            => QuantityTreePanel.TryInsertRow(code, name, feature, unit, conversionFactor);
    }
}
