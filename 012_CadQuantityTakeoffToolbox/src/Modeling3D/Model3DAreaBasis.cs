namespace CadQuantityTakeoffToolbox.Modeling3D;


/// <summary>
/// 面积基准：模型的面积口径。
/// </summary>
public enum Model3DAreaBasis
{
    /// <summary>
    /// The comment gives the meaning: horizontal projected area of the model.
    /// </summary>
    Outline,         // 水平投影面积
    Developed,       // 展开面积
    Face,            // 外露立面面积
    Lateral,         // 侧面积
    Surface,         // 表面积
    Projected,       // 投影面积
}
