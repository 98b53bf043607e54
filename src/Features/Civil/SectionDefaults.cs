/*
 * Holds one recipe's section defaults as mutable per-instance fields. A new instance starts at 500
 * by 500 by 3000, with code KZ1.
 */
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 截面型默认值。
/// </summary>
public sealed class SectionDefaults
{
    public double Base;
    public double Width = 500;
    public double Length = 500;
    public double Height = 3000;
    public string CodePrefix = "KZ";
    public string DefaultCode = "KZ1";
}
