// Stand-in for the CAD host's object id (Autodesk.AutoCAD.DatabaseServices.ObjectId): the id made from
// the native pointer that the property palette (OPM) hands over. In the stand-in that pointer is
// OldIdPtr, the object's handle in the working drawing.
using System;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct ObjectId
    {
        public ObjectId(IntPtr oldId)
        {
            var db = HostApplicationServices.WorkingDatabase;
            Target = db != null && db.TryGetObjectId(new Handle(oldId.ToInt64()), out var id) ? id.Target : null;
        }
    }
}
