/*
 * One row of the model tree, identifying an entity by code, specification, layer and handle.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>工程树里的一行。</summary>
    public sealed class ModelTreeRow
    {
        public string? Discipline { get; set; }

        public string? Kind { get; set; }
        public string? KindTitle { get; set; }
        public string? Code { get; set; }
        public string? Specification { get; set; }
        public string? Layer { get; set; }
        public string Handle { get; set; }
        public ObjectId Id { get; set; }

        public string Display => (string.IsNullOrWhiteSpace(Code) ? "(未编号)" : Code) + "  " + ((string.IsNullOrWhiteSpace(Specification) ? null : Specification + "  ") ?? string.Empty) + "@" + Handle;
    }
}
