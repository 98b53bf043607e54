// Stand-in for the CAD host's block definition (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord),
// the external-reference members the MCP tools call: the xref's state, its loaded drawing, and the
// erased references of the block.
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum XrefStatus { NotAnXref = 0, Resolved = 1, Unloaded = 2, Unreferenced = 3, FileNotFound = 4, Unresolved = 5 }

    public partial class BlockTableRecord
    {
        public XrefStatus XrefStatus { get; internal set; }
        public bool IsUnloaded => XrefStatus == XrefStatus.Unloaded;
        internal Database XrefDatabase { get; set; }

        /// <summary>The drawing the xref shows (null when it is not loaded; includeUnresolved does not load it).</summary>
        public Database GetXrefDatabase(bool includeUnresolved) => IsFromExternalReference ? XrefDatabase : null;

        public ObjectIdCollection GetErasedBlockReferenceIds() =>
            new ObjectIdCollection(Db == null ? Enumerable.Empty<ObjectId>() :
                Db.AllObjects().OfType<BlockReference>().Where(r => r.IsErased && r.BlockTableRecord == ObjectId).Select(r => r.ObjectId));
    }
}
