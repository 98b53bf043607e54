namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 一个确定身份的土建构件及其工程量（米制）。
/// <para>
/// 由 <see cref="CivilComponentMath.ToMember"/> 从 <see cref="CivilComponent"/> 算出，
/// 或由 <see cref="CivilCsv.ReadMembers"/> 从构件表读入。
/// </para>
/// </summary>
public sealed class CivilMember
{
    /// <summary>构件类型。</summary>
    public CivilKind Kind { get; set; }

    /// <summary>编号（可空）——原样保存。</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>来源图层名（可空）。</summary>
    public string Layer { get; set; } = string.Empty;

    /// <summary>长度 / 跨度（米）：墙、梁用</summary>
    public double Length { get; set; }
    /// <summary>横截面宽（米）：梁宽或墙厚</summary>
    public double Width { get; set; }
    /// <summary>高度或厚度（米）：柱/墙/梁的高，板的厚</summary>
    public double Height { get; set; }
    /// <summary>面积（m²）：板/基础的轮廓面积，柱的截面积。</summary>
    public double Area { get; set; }
    /// <summary>轮廓或截面周长（米）；梁/墙为 0。</summary>
    public double Perimeter { get; set; }
    /// <summary>体积（m³）。</summary>
    public double Volume { get; set; }
    /// <summary>模板面积（m²）。</summary>
    public double Formwork { get; set; }
    /// <summary>个数（至少 1）。</summary>
    public int Quantity { get; set; } = 1;

    /// <summary>
    /// Volume and formwork are left out of this text.
    /// </summary>
    public override string ToString() =>
        $"{Kind}/{Code} L={Length} W={Width} H={Height} A={Area} ×{Quantity}";
}
