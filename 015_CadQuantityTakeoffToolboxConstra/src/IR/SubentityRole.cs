namespace CadQuantityTakeoffToolbox.ConstraintEngine.IR;

/// <summary>
/// 实体引用的子实体指针（Subentity Pointer）
/// </summary>
public enum SubentityRole
{
    /// <summary>整个实体</summary>
    Whole = 0,
    /// <summary>起点（Line.StartPoint）</summary>
    StartPoint = 1,
    /// <summary>终点（Line.EndPoint）</summary>
    EndPoint = 2,
    /// <summary>圆心</summary>
    Center = 3,
    /// <summary>中点（Line.MidPoint）</summary>
    MidPoint = 4,
}
