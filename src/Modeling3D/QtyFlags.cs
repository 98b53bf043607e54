/*
 * The confirmation bits of a quantity tag (QtyTag.Flags): verified by a person, and left out of
 * the summary. Stored as one integer; the members combine bitwise.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>工程量标记的确认标志位（按位相或）。</summary>
    [System.Flags]
    public enum QtyFlags
    {
        None = 0,
        /// <summary>已核实。</summary>
        Verified = 1,
        /// <summary>不计入。</summary>
        Excluded = 2,
    }
}
