// Stand-in for the CAD host's graphics interface (Autodesk.AutoCAD.GraphicsInterface): drawables
// are only registered, nothing is rendered.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public abstract partial class Drawable : Runtime.RXObject
    {
        public virtual bool IsPersistent => false;
        public virtual DatabaseServices.ObjectId Id => DatabaseServices.ObjectId.Null;
    }
}
