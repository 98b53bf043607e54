namespace CadQuantityTakeoffToolbox.Modeling3D;




/// <summary>
/// 计算三维体的<b>模型族</b>。
/// </summary>
public enum Model3DFamily
{
    /// <summary>
    /// Count is a member of this enum, not a tally of its entries.
    /// </summary>
    Section,     // 断面型
    AxisRect,    // 轴向矩形
    AxisRing,    // 轴向环形
    Plate,       // 板
    Sphere,      // 球
    Tree,        // 树
    Count,       // 计数
    Loft,        // 放样
}
