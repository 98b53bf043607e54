/*
 * Enumerations for a 3D component's geometric family, which measure an area quantity is based on,
 * and where an axial component's start and end points sit relative to its axis point.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 构件的几何族
    /// </summary>
    public enum Model3DFamily
    {
        Section,
        AxisRect,
        AxisRing,
        Plate,
        Sphere,
        Tree,
        Count,
        Loft
    }

    /// <summary>
    /// 面积的口径。工程量按这个口径计算
    /// </summary>
    public enum Model3DAreaBasis
    {
        /// <summary>外轮廓面积</summary>
        Outline,
        /// <summary>截面周长</summary>
        Developed,
        /// <summary>端面积</summary>
        Face,
        /// <summary>侧表面积</summary>
        Lateral,
        /// <summary>表面积</summary>
        Surface,
        /// <summary>水平投影面积</summary>
        Projected
    }

    /// <summary>
    /// 轴线构件（圆管、圆环等）的起终点相对轴线点放在哪一端
    /// </summary>
    public enum Model3DAxisAnchor
    {
        Center,
        Bottom
    }
}
