/*
 * Holds one cross-section key point as a read-only offset, elevation and key, with an
 * invariant-culture text form.
 */
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    /// <summary>
    /// 横断面上的一个关键点：偏距、高程与键名。
    /// </summary>
    public readonly struct DitchPoint
    {
        public readonly double Offset;
        public readonly double Elevation;
        public readonly string Key;

        public DitchPoint(double offset, double elevation, string key)
        {
            Offset = offset;
            Elevation = elevation;
            Key = key;
        }

        /// <summary>
        /// Rounds to at most three decimals with a dot separator in any culture; offset -3.5 and
        /// elevation 102.1254 print (-3.5, 102.125) after the key.
        /// </summary>
        public override string ToString() =>
            string.Format(
                CultureInfo.InvariantCulture,
                "{0} ({1:0.###}, {2:0.###})",
                Key, Offset, Elevation);
    }
}
