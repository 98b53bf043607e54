/*
 * Lists the families of shape that a 3D model can be built from.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public enum Model3DFamily
    {
        Section,
        AxisRect,
        AxisRing,
        Plate,
        Sphere,
        Tree,
        Count,
        Loft,
    }
}
