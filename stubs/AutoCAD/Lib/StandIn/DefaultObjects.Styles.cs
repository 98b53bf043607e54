// Part of the CAD host stand-in: a new drawing gets the "Standard" table and multileader styles as
// the host's template drawing has them (and they are current).
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class DefaultObjects
    {
        [ModuleInitializer]
        internal static void RegisterStyles() => Builders.Add(db =>
        {
            var ts = new TableStyle { Name = "Standard" };
            ((DBDictionary)db.TableStyleDictionaryId.Target).SetAt("Standard", ts);
            db.Tablestyle = ts.ObjectId;
            var ms = new MLeaderStyle { Name = "Standard" };
            ((DBDictionary)db.MLeaderStyleDictionaryId.Target).SetAt("Standard", ms);
            db.MLeaderstyle = ms.ObjectId;
        });
    }
}
