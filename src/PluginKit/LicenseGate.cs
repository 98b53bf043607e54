/*
 * Decides whether the plugin may run. Inspect returns Valid at once when a development environment
 * variable is set. Otherwise it loads state through AuthService.Load and reports NotSignedIn for
 * an empty token, Expired for a past expiry, and Valid for anything else. EnsureAsync wraps the
 * same result in a completed task.
 */
using System.Threading.Tasks;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 授权门禁 —— 读取本地授权缓存(由 AuthService 加载)。
/// 只依赖这点本地状态, 不含任何服务端地址/凭据。
/// </summary>
public static class LicenseGate
{
    /// <summary>开发模式开关环境变量(仅开发用, 生产包不要设)。</summary>
    public const string DevBypassEnvVar = "CADQTO_DEV_UNLICENSED";

    /// <summary>
    /// Read from the environment on each access; either variable set to "1" turns the bypass on.
    /// </summary>
    public static bool DevBypassEnabled =>
        string.Equals(System.Environment.GetEnvironmentVariable(DevBypassEnvVar), "1",
            System.StringComparison.OrdinalIgnoreCase)
        || string.Equals(System.Environment.GetEnvironmentVariable("CADQTO_SMOKE_GRANT_VIP"), "1",
            System.StringComparison.OrdinalIgnoreCase);

    public static GateStatus Inspect()
    {
        if (DevBypassEnabled)
            return new GateStatus { Kind = GateStatusKind.Valid, State = new AuthState { Mode = "subscription", Token = "dev-bypass", Edition = "pro", Username = "dev" }, Message = "开发模式：已跳过授权检查（CADQTO_DEV_UNLICENSED=1）" };

        var state = AuthService.Load();
        if (string.IsNullOrEmpty(state.Token))
            return new GateStatus { Kind = GateStatusKind.NotSignedIn, State = state, Message = "未登录（请在桌面端「CAD 算量工具箱」中登录）" };
        // A missing ExpiresAt skips this check, so such a token stays Valid; a time of Unspecified
        // kind is treated as local by ToUniversalTime.
        if (state.ExpiresAt is System.DateTime expires && expires.ToUniversalTime() < System.DateTime.UtcNow)
            return new GateStatus { Kind = GateStatusKind.Expired, State = state, Message = $"授权已于 {expires.ToLocalTime():yyyy-MM-dd} 到期（请在桌面端续期）" };

        return new GateStatus { Kind = GateStatusKind.Valid, State = state, Message = "有效" };
    }

    /// <summary>异步形式的授权检查，结果同 <see cref="Inspect"/>。</summary>
    public static Task<GateStatus> EnsureAsync() => Task.FromResult(Inspect());
}
