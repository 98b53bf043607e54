/*
 * Reduces a licence check to one GateStatusKind (GateStatusKind.cs). IsUsable is derived from Kind
 * alone: only Valid is usable. The result also carries a display message and the AuthState it was
 * judged from.
 */
namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>授权门禁结果：状态 + 展示文案 + 当前授权状态</summary>
public sealed class GateStatus
{
    /// <summary>枚举态门禁结果</summary>
    public GateStatusKind Kind { get; init; }

    /// <summary>是否可用（授权有效）</summary>
    public bool IsUsable => Kind is GateStatusKind.Valid;

    /// <summary>给人看的状态文案</summary>
    public string Message { get; init; } = "";

    /// <summary>当前授权状态（供后续业务直接使用）</summary>
    public AuthState State { get; init; } = new();

    /// <summary>
    /// Formats the kind and then the message, for example "Trial: …".
    /// </summary>
    public override string ToString() => $"{Kind}: {Message}";
}
