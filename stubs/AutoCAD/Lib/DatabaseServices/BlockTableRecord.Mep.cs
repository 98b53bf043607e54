// Stand-in for the CAD host's block table record (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord):
// the block's draw order table, made on first use as an object the block owns.
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BlockTableRecord
    {
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (Db == null) return ObjectId.Null;
                var table = Db.AllObjects().OfType<DrawOrderTable>().FirstOrDefault(t => !t.IsErased && t.Owner == ObjectId);
                if (table == null)
                {
                    table = new DrawOrderTable();
                    Db.AddObject(table, ObjectId);
                }
                return table.ObjectId;
            }
        }
    }
}
