// Stand-in for the CAD host's multileader text attachment (Autodesk.AutoCAD.DatabaseServices.TextAttachmentType).
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum TextAttachmentType
    {
        AttachmentTopOfTop = 0, AttachmentMiddleOfTop = 1, AttachmentBottomOfTop = 2, AttachmentBottomOfTopLine = 3,
        AttachmentMiddle = 4, AttachmentMiddleOfBottom = 5, AttachmentBottomOfBottom = 6, AttachmentBottomLine = 7,
        AttachmentAllLine = 8, AttachmentCenter = 9, AttachmentLinedCenter = 10
    }
}
