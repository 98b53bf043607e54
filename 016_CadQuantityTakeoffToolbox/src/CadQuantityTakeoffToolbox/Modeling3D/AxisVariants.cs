/*
 * Lists the area bases used for 3D models and the two axis anchors, center and bottom.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public enum Model3DAreaBasis
    {
        Outline,
        Developed,
        Face,
        Lateral,
        Surface,
        Projected,
    }

    public enum Model3DAxisAnchor
    {
        Center,
        Bottom
    }
}
