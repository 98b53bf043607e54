/*
 * One pipe segment; MepCalculator finds its rule by Spec and multiplies Length by Quantity.
 */
namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>MEP 采集输出的一段管道：规格（图层）、长度、编号、数量。</summary>
public sealed class MepPipe
{
    public double Length { get; set; }
    public string Spec { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
}
