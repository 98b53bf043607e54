using System.Windows.Forms;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using Newtonsoft.Json;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// Describes one component kind: its family, area basis, layer, axis anchor and the formulas
    /// used for its quantities. Unit defaults to "m3".
    /// </summary>
    public sealed partial class Model3DKindSpec
    {
        public string Kind { get; set; }
        public string Title { get; set; }
        public Model3DFamily Family { get; set; }
        public Model3DAreaBasis AreaBasis { get; set; }
        public string Layer { get; set; }
        public Model3DAxisAnchor AxisAnchor { get; set; }
        public string Unit { get; set; } = "m3";
        public string Fields { get; set; } // The field names this kind reads
        public bool SupportsPath { get; set; } // Whether the construction line can be a polyline
        public bool SupportsOpenings { get; set; } // Whether it carries door/window openings
        public bool DeductsHostLength { get; set; } // Whether its centerline length counts against the host length
        public string VolumeFormula { get; set; }
        public string AreaFormula { get; set; }
        public string Note { get; set; }

        /// <summary>
        /// Returns Family unchanged and is kept as a separate read-only accessor.
        /// </summary>
        public Model3DFamily FamilyOf => Family;
    }
}
