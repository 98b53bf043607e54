/*
 * A plain, settable description of one kind of 3D geometry object, keeping its flags and its
 * formula text as data; nothing here computes or validates them.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>3D 幾何物件類型定義。</summary>
    public sealed class Model3DKindSpec
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public Model3DFamily Family { get; set; }
        public Model3DAreaBasis AreaBasis { get; set; }
        /// <summary>
        /// A kind that never sets Unit reports "m3".
        /// </summary>
        public string Unit { get; set; } = "m3";
        public string Layer { get; set; }
        public Model3DAxisAnchor AxisAnchor { get; set; }
        public string Fields { get; set; }
        public bool SupportsPath { get; set; }
        public bool SupportsOpenings { get; set; }
        public bool DeductsHostLength { get; set; }
        public string VolumeFormula { get; set; }
        public string AreaFormula { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// A read-only alias that returns the same value as Family.
        /// </summary>
        public Model3DFamily FamilyOf => Family;
    }
}
