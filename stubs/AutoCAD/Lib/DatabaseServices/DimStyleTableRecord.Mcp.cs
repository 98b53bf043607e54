// Stand-in for the CAD host's dimension style (Autodesk.AutoCAD.DatabaseServices.DimStyleTableRecord),
// the further variables the MCP tools read and write: linear unit format, text prefix/suffix
// ("<>" stands for the measurement) and the linear scale factor.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class DimStyleTableRecord
    {
        public int Dimlunit { get; set; } = 2;
        public string Dimpost { get; set; } = "";
        public double Dimlfac { get; set; } = 1.0;
    }
}
