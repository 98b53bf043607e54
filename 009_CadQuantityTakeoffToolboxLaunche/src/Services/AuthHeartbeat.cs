/*
 * Checks the saved sign-in token against the server on a thread-pool timer. Each tick loads the
 * local auth state and skips when there is no token or the stored expiry has already passed.
 * Otherwise it calls the heartbeat. A server rejection clears the local session, records the
 * reason in LastResult and raises the static StateInvalidated event. An exception leaves the
 * session as it is and is only recorded and logged. The _busy flag makes a tick that overlaps a
 * running one return at once instead of queuing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Launcher.Services;

/// <summary>
/// 令牌心跳：服务端拒绝 → 本地清会话；
/// 网络故障 → 保持现状、下次再试。事件由线程池线程触发，订阅方自行 Dispatcher。
/// </summary>
public sealed class AuthHeartbeat : IDisposable
{
    /// <summary>
    /// Used when Start is called without an interval.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(1);

    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "launcher_auth.log");

    private readonly Timer _timer;
    /// <summary>
    /// 0 means idle and 1 means a tick is running; it is only read and written through
    /// Interlocked.Exchange.
    /// </summary>
    private int _busy;
    private bool _disposed;

    /// <summary>令牌死了（原因文本）。</summary>
    public static event Action<string>? StateInvalidated;

    private AuthHeartbeat(TimeSpan interval)
    {
        // The first tick fires after 3 seconds, then once per interval. The returned task is
        // discarded, which is why TickAsync catches everything itself.
        _timer = new Timer(_ => { _ = TickAsync(); }, null,
            TimeSpan.FromSeconds(3), interval);   // 先让 UI 画完再打第一槌
    }

    public static AuthHeartbeat Start(TimeSpan? interval = null) =>
        new(interval ?? DefaultInterval);

    /// <summary>测试入口：不等计时器，立刻跑一次。</summary>
    public Task PulseAsync() => TickAsync();

    /// <summary>最近一次心跳摘要（供诊断/测试观察）。</summary>
    public static string LastResult { get; private set; } = "";

    private async Task TickAsync()
    {
        if (_disposed) return;
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // 上一槌没打完就跳过
        try
        {
            var state = AuthService.Load();
            if (string.IsNullOrEmpty(state.Token)) { Log("跳过：未登录"); return; }
            // ExpiresAt is converted to UTC before comparing, so an expiry of yesterday skips the
            // tick with no network call.
            if (state.ExpiresAt is { } exp && exp.ToUniversalTime() < DateTime.UtcNow)
            {
                Log($"跳过：本地已知过期（{exp.ToLocalTime():yyyy-MM-dd}）");
                return;
            }

            var (ok, reason) = await AuthService.HeartbeatAsync(state.Token!);
            if (ok) { Log($"成功：{state.Username}（state 已刷新）"); return; }

            // LastResult is set only on rejection or failure, so a successful tick leaves the
            // previous summary in place.
            LastResult = reason;
            Log($"服务端拒绝：{reason} → 已清会话（账号 {state.Username}）");
            AuthService.Clear();   // 清本机会话
            // A handler exception is swallowed here so it does not fall into the outer catch and
            // get reported as a network fault.
            try { StateInvalidated?.Invoke(reason); } catch { /* 订阅方自己守 UI 线程 */ }
        }
        catch (Exception e)
        {
            LastResult = $"网络故障：{e.Message}";
            Log("网络故障（保持现状）：" + e.GetType().Name + ": " + e.Message);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    private static void Log(string message)
    {
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}"); }
        catch { }
    }

    public void Dispose()
    {
        // A second Dispose does nothing. A tick that is already running finishes, because
        // _disposed is only checked on entry.
        if (_disposed) return;
        _disposed = true;
        try { _timer?.Dispose(); } catch { /* ignore */ }
    }
}
