// Stand-in for the CAD host's multileader content kind (Autodesk.AutoCAD.DatabaseServices.ContentType).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }
}
