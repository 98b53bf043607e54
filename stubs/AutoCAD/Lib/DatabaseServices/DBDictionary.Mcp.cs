// Stand-in for the CAD host's dictionary (Autodesk.AutoCAD.DatabaseServices.DBDictionary): the
// indexer by key, which gives the entry's ObjectId.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBDictionary
    {
        public ObjectId this[string key] => GetAt(key);
    }
}
