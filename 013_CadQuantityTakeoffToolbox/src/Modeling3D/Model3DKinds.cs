namespace CadQuantityTakeoffToolbox.Modeling3D;

public enum Model3DFamily
{
    /// <summary>
    /// Only the Section family and the axis-path family (AxisRect) are used by the steel specs
    /// here.
    /// </summary>
    Section,    // A 截面拉伸
    AxisRect,   // A 轴向矩形
    AxisRing,   // A 轴向环
    Plate,      // B 板
    Sphere,     // B 球类
    Tree,       // B 树
    Count,      // 计数
    Loft        // 放样
}

public enum Model3DAreaBasis
{
    Outline,    // 按外轮廓面积/米
    Developed,  // 按展开面积/张数
    Face,       // 按单面面积
    Lateral,    // 按侧面积
    Surface,    // 按曲表面积
    Projected   // 按垂直投影面积（植被）
}

public enum Model3DAxisAnchor
{
    Center,     // 中心线（基准面在中点）
    /// <summary>
    /// A bottom anchor puts the reference plane H/2 above the midline.
    /// </summary>
    Bottom      // 底线（基准面取中点 +H/2）
}
