/*
 * Holds process-wide default member sizes, grouped by member kind. They are public static fields
 * rather than constants, so a change made anywhere is seen by every later reader in the same
 * process.
 */
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 模型用途的可改默认值（静态共享）。
/// </summary>
public static class CivilModelDefaults
{
    #region 柱
    public static double ColumnWidth = 500;
    public static double ColumnLength = 500;
    public static double ColumnHeight = 3000;
    #endregion

    #region 梁
    public static double BeamWidth = 300;
    public static double BeamHeight = 600;
    #endregion

    #region 板
    public static double SlabThickness = 120;
    /// <summary>
    /// SlabTop is a level, not a size, and is stored separately from ColumnHeight and WallHeight
    /// even though all three start at 3000.
    /// </summary>
    public static double SlabTop = 3000;
    #endregion

    #region 墙
    public static double WallThickness = 200;
    public static double WallHeight = 3000;
    #endregion

    #region 桩
    public static double PileDiameter = 600;
    public static double PileLength = 12000;
    #endregion

    #region 筏板
    public static double RaftThickness = 1200;
    #endregion

    #region 集水坑坡度
    public static double SumpSlope = 45;
    #endregion
}
