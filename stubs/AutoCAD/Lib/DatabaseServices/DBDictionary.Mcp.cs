// Stand-in for the CAD host's dictionary (Autodesk.AutoCAD.DatabaseServices.DBDictionary): the
// indexer by key, which gives the entry's ObjectId (boxed, as the host's indexer returns object).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBDictionary
    {
        public object this[string key] => GetAt(key);
    }
}
