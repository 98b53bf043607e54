/*
 * Reduces a licence check to one of four kinds. IsUsable is derived from Kind alone: Authorized
 * and Trial are usable, while NotLoggedIn and Revoked are not. The result also carries a display
 * message and the AuthState it was judged from.
 */
namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 统一的授权门禁状态（各插件/命令共用，统一 IsUsable/GateStatusKind 口径）。
/// </summary>
public enum GateStatusKind
{
    /// <summary>已授权可用正式功能</summary>
    Authorized,

    /// <summary>已登录账户，但仍在试用期（可用）</summary>
    Trial,

    /// <summary>未登录 / 令牌为空或无效（需登录）</summary>
    NotLoggedIn,

    /// <summary>授权已被吊销或账户被封禁</summary>
    Revoked,
}

/// <summary>授权门禁结果：状态 + 展示文案 + 当前授权状态</summary>
public sealed class GateStatus
{
    /// <summary>枚举态门禁结果</summary>
    public GateStatusKind Kind { get; init; }

    /// <summary>是否可用（已授权或试用中）</summary>
    public bool IsUsable => Kind is GateStatusKind.Authorized or GateStatusKind.Trial;

    /// <summary>给人看的状态文案</summary>
    public string Message { get; init; } = "";

    /// <summary>当前授权状态（供后续业务直接使用）</summary>
    public AuthState State { get; init; } = new();

    /// <summary>
    /// Formats the kind and then the message, for example "Trial: …".
    /// </summary>
    public override string ToString() => $"{Kind}: {Message}";
}
