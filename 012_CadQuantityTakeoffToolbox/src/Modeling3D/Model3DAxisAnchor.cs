namespace CadQuantityTakeoffToolbox.Modeling3D;


/// <summary>设计值的 0 点锚定：以截面中心为原点 / 以截面最底端为 0。</summary>
public enum Model3DAxisAnchor
{
    /// <summary>
    /// With Center, design values are measured from the section's middle.
    /// </summary>
    Center,  // 原点在截面中心
    Bottom,  // 截面最底端为 0
}
