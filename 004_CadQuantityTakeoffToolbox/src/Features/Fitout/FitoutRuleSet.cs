namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>
/// 图层规则：图层名包含 <see cref="LayerContains"/> 时归为某种装饰构件，
/// 可自带清单项（清单编码, 项目名称, 计量单位）。
/// </summary>
public sealed class FitoutLayerRule
{
    /// <summary>
    /// A match is made when the layer name contains this text.
    /// </summary>
    public string LayerContains { get; set; }
    public FitoutKind Kind { get; set; }
    /// <summary>该规则命中后产出的清单项（装饰端清单一层即可，无输入工种/材料二级）。</summary>
    public string ItemCode { get; set; }
    public string ItemName { get; set; }
    public string Unit { get; set; }
    /// <summary>该规则自带清单编码时为 true。</summary>
    public bool HasOwnItem => !string.IsNullOrWhiteSpace(ItemCode);
}

/// <summary>构件种类 → 清单项。装饰端是一层清单，所以这张表是「这种构件对应哪条清单项」。</summary>
public sealed class FitoutItemRule
{
    public FitoutKind Kind { get; set; }
    public string ItemCode { get; set; }
    public string ItemName { get; set; }
    public string Unit { get; set; }
}
