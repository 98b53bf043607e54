/*
 * A flat record of one measured component as used downstream, filled either from a sheet row or
 * from CivilComponentMath.ToMember.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

public sealed class CivilMember
{
    public string Code { get; set; } = string.Empty;
    public CivilKind Kind { get; set; }
    public string Layer { get; set; } = string.Empty;

    public double Length { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double Area { get; set; }     // 对柱/梁/墙/环梁是截面积，对板是轮廓面积
    public double Perimeter { get; set; }  // 模板按外周 × 高
    public double Volume { get; set; }
    /// <summary>
    /// The count defaults to 1. Both producers shown clamp it to at least 1.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public double Formwork { get; set; } // 模板面积

    public override string ToString() => $"{this.Kind}/{this.Code} L={this.Length} W={this.Width} H={this.Height} A={this.Area} ×{this.Quantity}";
}
