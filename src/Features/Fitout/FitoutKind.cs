/*
 * Lists the four fit-out surface kinds, with implicit values from 0.
 */
namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>装饰构件的种类。</summary>
public enum FitoutKind
{
    Floor,    // 楼地面
    Ceiling,  // 天棚
    Wall,     // 墙面
    Skirting, // 踢脚
}
