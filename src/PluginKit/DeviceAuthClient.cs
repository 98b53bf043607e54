/*
 * Runs the device-code sign-in against the licensing API. StartAsync posts device/start and stamps
 * the returned session with the injected clock. WaitForApprovalAsync then loops until the session
 * deadline, and a DevicePollThrottle decides when each PollOnceAsync request may go out. Every
 * request goes through PostCoreAsync, which builds the JSON body from a caller-supplied writer
 * callback and returns the status code and body text without throwing on HTTP errors. ParseStart
 * and ParsePoll turn bodies into a session or a poll state: start failures throw, while poll
 * failures become Failed results. SaveState and LoadState keep the approved AuthState in a JSON
 * file that commands share.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>设备账号浏览器授权会话：<c>device/start</c> 返回的一次性码</summary>
public sealed class DeviceAuthSession
{
    /// <summary>服务端签发的一次性码（轮询用，绝不在控制台打印）</summary>
    public string DeviceCode { get; set; } = "";
    /// <summary>给人看的授权码（用户在网页上输入）</summary>
    public string UserCode { get; set; } = "";
    /// <summary>浏览器要打开的授权页 URL</summary>
    public string VerifyUrl { get; set; } = "";
    /// <summary>授权码多少秒过期</summary>
    public int ExpiresIn { get; set; } = DeviceAuthClient.DefaultExpiresIn;
    /// <summary>建议的轮询间隔（秒）</summary>
    public int Interval { get; set; } = DeviceAuthClient.DefaultInterval;
    /// <summary>起算时间（UTC）：<see cref="DeviceAuthClient.WaitForApprovalAsync"/> 用它判定超时；
    /// 由 StartAsync 写入，轮询端不依赖调用方记得填</summary>
    public DateTime IssuedAt { get; set; }

    /// <summary>授权截止时间（<see cref="IssuedAt"/> + <see cref="ExpiresIn"/> 秒）；
    /// <see cref="IssuedAt"/> 为默认值时以 <paramref name="now"/> 为起算点</summary>
    public DateTime Deadline(DateTime now)
    {
        // A session whose IssuedAt was never set starts its window at the caller's now, so the
        // deadline is not measured from the zero date.
        var at = IssuedAt == default ? now : IssuedAt;
        // A non-positive ExpiresIn falls back to 600 seconds; for example IssuedAt 10:00:00 with
        // ExpiresIn 0 gives a deadline of 10:10:00.
        return at.AddSeconds(ExpiresIn > 0 ? ExpiresIn : DeviceAuthClient.DefaultExpiresIn);
    }
}

/// <summary>设备账号一次轮询的结果</summary>
public sealed class DevicePollResult
{
    public DevicePollStatus Status { get; init; }

    /// <summary>Approved 时是 v1 授权状态（subscription 模式，带 token）；其余状态为 null</summary>
    public AuthState? State { get; init; }

    /// <summary>Failed/Expired 时的原因；Pending/Approved 时为空</summary>
    public string Error { get; init; } = "";
}

/// <summary>
/// 轮询节流（保证绝不过密访问官网）：
/// 两次请求之间至少 <see cref="IntervalSeconds"/> 秒；恒定间隔、不做指数退避；只用调用方注入的 UTC 时钟。
/// 收到服务端 <c>轮询过快</c> 提示时调用 <see cref="Widen"/> 把间隔往上加（客户端自己放慢）。
/// </summary>
public sealed class DevicePollThrottle
{
    /// <summary>
    /// Injected UTC clock. The elapsed-time check and the parameterless MarkPolled both read it, so
    /// tests can drive the throttle without real waiting.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Start of the last recorded poll. The default value means no poll has happened yet, and
    /// DelayBeforeNext then lets the first request go immediately.
    /// </summary>
    private DateTime _lastPollAt;

    public DevicePollThrottle(Func<DateTime> clock, int intervalSeconds = 2)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // A zero or negative interval is raised to 1 second, so the throttle never allows
        // back-to-back requests.
        IntervalSeconds = intervalSeconds <= 0 ? 1 : intervalSeconds;
    }

    /// <summary>当前轮询间隔（秒）</summary>
    public int IntervalSeconds { get; private set; }

    /// <summary>轮询间隔再加宽（收到"轮询过快"后自动放慢），上限 <paramref name="maxSeconds"/></summary>
    public void Widen(int extraSeconds, int maxSeconds = 10)
    {
        // Negative extras count as zero, so Widen can only keep or raise the interval.
        var extra = extraSeconds <= 0 ? 0 : extraSeconds;
        // The cap is the larger of the current interval and maxSeconds, so the interval never
        // shrinks. At 2 s, Widen(2, 10) gives 4; at 9 s it gives 10; at 12 s it stays 12.
        IntervalSeconds = Math.Min(IntervalSeconds + extra, Math.Max(IntervalSeconds, maxSeconds));
    }

    /// <summary>
    /// 距离下一次可轮询还要等多久（用调用方的 UTC 时钟算）：
    /// 还没轮询过（跳过启动前等待）或已经等够 <see cref="IntervalSeconds"/> 秒 → <c>null</c>，可以马上轮询；
    /// 否则 → 剩余等待时间（调用方负责等待，等待期间不得发起请求）
    /// </summary>
    public TimeSpan? DelayBeforeNext()
    {
        // Before the first MarkPolled there is nothing to measure from, so the first request is
        // not delayed.
        if (_lastPollAt == default) return null;
        var elapsed = _clock() - _lastPollAt;
        var interval = TimeSpan.FromSeconds(IntervalSeconds);
        // Example: with a 2 s interval and the last poll 0.5 s ago this returns 1.5 s; if the last
        // poll was 2 s or more ago it returns null.
        return elapsed >= interval ? null : interval - elapsed;
    }

    /// <summary>记录刚刚完成的一次轮询</summary>
    public void MarkPolled() => MarkPolled(_clock());

    /// <summary>以显式的 UTC 时刻记录刚刚完成的一次轮询</summary>
    public void MarkPolled(DateTime at) => _lastPollAt = at;
}

/// <summary>
/// 设备账号浏览器授权客户端：<c>device/start</c> 发起授权 → 浏览器登录/点击授权 →
/// <c>device/poll</c> 按服务端 interval（默认 2 秒）轮询直到批准 → 拿到 v1 授权状态（subscription 模式 license token）。
///
/// 约束：绝不过密访问官网（<see cref="DevicePollThrottle"/> 节流：间隔 ≥ 服务端 interval、恒定不退避、
/// 不做客户端重试、收到"轮询过快"就放慢）；只用 device 专用接口。
/// device/start 200 {ok,device_code,user_code,verify_url,expires_in,interval}；
/// device/poll 200 {ok,status:pending|approved|expired}（approved 带 token）、429 轮询过快。
/// </summary>
public sealed class DeviceAuthClient
{
    // ============================================================================
    // API 地址 / 网络超时
    // ============================================================================

    /// <summary>默认 API 地址（与账号登录同一个端点，用 ?action= 分发设备流程）</summary>
    public const string DefaultApiBase = "https://vendor-portal.example/api/license.php";

    /// <summary>默认授权页地址（浏览器打开后输入 user_code 授权）</summary>
    public const string DefaultVerifyUrlBase = "https://vendor-portal.example/auth.php";

    /// <summary>授权码默认有效期（秒）</summary>
    public const int DefaultExpiresIn = 600;

    /// <summary>轮询默认间隔（秒）</summary>
    public const int DefaultInterval = 2;

    /// <summary>
    /// Rate-limit marker text. PollOnceAsync substitutes it for a 429 body that lacks it, and
    /// WaitForApprovalAsync searches failure messages for it to decide whether to slow down instead
    /// of giving up.
    /// </summary>
    private const string TooFastHint = "轮询过快";
    /// <summary>
    /// Serves both as the progress-report period and as the ceiling passed to Widen, so slowed
    /// polling tops out at 10 seconds unless the server interval was already larger.
    /// </summary>
    private const int ProgressEverySeconds = 10;
    /// <summary>
    /// Appended to most parse failures to tell the user that rerunning the login command is the way
    /// out.
    /// </summary>
    private const string RetryHint = "（重新执行 CADLOGIN 即可）";

    /// <summary>HTTP 整体超时（秒）：包含 DNS/TLS/发送/读取全链路</summary>
    public static readonly TimeSpan HttpTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// One HttpClient is shared by all instances. Its 20-second Timeout bounds every request on top
    /// of any caller cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = HttpTimeout };
    /// <summary>
    /// Indented output for SaveState; LoadState reads with the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// user_code 的大写字母表（不含易混淆的 0/O、1/I），形如 <c>XXXX-XXXX</c>
    /// </summary>
    public const string UserCodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // ============================================================================
    // 构造与共享 HTTP
    // ============================================================================

    private readonly string _apiBase;
    /// <summary>
    /// Every time decision in this client reads this clock: IssuedAt, the deadline, the throttle,
    /// progress reports and LastVerifyAt after approval.
    /// </summary>
    private readonly Func<DateTime> _clock;

    /// <param name="apiBase">API 地址（业务后端，adapter 层传入）；留空 = <see cref="DefaultApiBase"/></param>
    /// <param name="clock">UTC 时钟（测试可注入）；留空 = 系统时间</param>
    public DeviceAuthClient(string? apiBase = DefaultApiBase, Func<DateTime>? clock = null)
    {
        // A blank or whitespace base falls back to the default; otherwise surrounding whitespace
        // is trimmed before ?action= is appended.
        _apiBase = string.IsNullOrWhiteSpace(apiBase) ? DefaultApiBase : apiBase.Trim();
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>当前 UTC 时刻（轮询超时/节流用这个时钟，不依赖宿主 CAD 环境）</summary>
    public DateTime Now => _clock();

    // ============================================================================
    // POST：device/start（发起设备码授权）
    // ============================================================================

    /// <summary>
    /// POST device/start → 一次性授权码（device_code + user_code + verify_url + expires_in + interval）。
    /// deviceId 是本机持久化标识（adapter 层负责生成并持久化）。
    /// clientInfo 是客户端标识（可选）。
    /// </summary>
    public async Task<DeviceAuthSession> StartAsync(
        string deviceId,
        string? clientInfo = null,
        CancellationToken cancel = default)
    {
        // Rejected before any network call, because device_id goes into the request body.
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("device_id 不能为空（它是本机的持久化标识）", nameof(deviceId));

        int status;
        string text;
        try
        {
            // The callback writes device_id, and client_info only when it is not blank;
            // PostCoreAsync wraps both in a single JSON object.
            var response = await PostAsync("device/start", writer =>
            {
                writer.WriteString("device_id", deviceId);
                if (!string.IsNullOrWhiteSpace(clientInfo))
                    writer.WriteString("client_info", clientInfo);
            }, cancel).ConfigureAwait(false);

            (status, text) = response;
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested)
        {
            // Network failures and the HttpClient timeout are rethrown as
            // InvalidOperationException with a readable message. Once the caller's token is
            // cancelled the filter is false, so the original exception propagates unchanged.
            throw new InvalidOperationException(DescribeTransport(ex), ex);
        }

        // Only a 400/404/405/501 with an empty, HTML or unknown-action body counts as a missing
        // endpoint. Any other reply, including other error statuses, goes to ParseStart, which
        // throws unless the body carries ok:true.
        if (IsNotImplemented(status, text))
            throw new InvalidOperationException(
                $"服务端还没有 device/start 这个接口（HTTP {status}）—— 请把插件升级到与本服务端匹配的版本，" +
                $"请先执行 CADLOGIN 在浏览器里登录");

        var session = ParseStart(text);
        // Stamped here, after the response arrives, so the expiry window that WaitForApprovalAsync
        // enforces starts when the code was received, by this client's clock.
        session.IssuedAt = _clock();
        return session;
    }

    /// <summary>解析 device/start 的 200 响应体；业务拒绝 / 非法 JSON 抛含文案的异常</summary>
    public static DeviceAuthSession ParseStart(string json)
    {
        // An empty or whitespace body fails before parsing, so the user sees a plain message
        // instead of a parser error.
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidOperationException("服务端返回空响应（重新执行 CADLOGIN 即可）");

        JsonDocument doc;
        try
        {
            // Wrapped so that malformed text becomes an InvalidOperationException whose message
            // keeps the parser's detail.
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("服务端返回的不是 JSON（可能被代理/网关插入了页面）：" + ex.Message + RetryHint, ex);
        }

        // The document is disposed once the needed strings and numbers have been copied out of it.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("服务端返回的不是 JSON 对象（重新执行 CADLOGIN 即可）");

            // ok must be the JSON literal true. A missing ok, false, the string "true" or the
            // number 1 are all refused, using the server's error text when it sent one.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("服务端拒绝：" + Reason(root) + RetryHint);

            // device_code is the only required field, since without it there is nothing to poll
            // with.
            var deviceCode = Str(root, "device_code");
            if (deviceCode.Length == 0)
                throw new InvalidOperationException("服务端没有返回 device_code（重新执行 CADLOGIN 即可）");

            var userCode = Str(root, "user_code");
            var verifyUrl = Str(root, "verify_url");
            // A missing verify_url is rebuilt locally from user_code, so VerifyUrl is never empty
            // after a successful parse, even when user_code is empty.
            if (verifyUrl.Length == 0)
                verifyUrl = BuildVerifyUrl(userCode);

            return new DeviceAuthSession
            {
                DeviceCode = deviceCode,
                UserCode = userCode,
                VerifyUrl = verifyUrl,
                ExpiresIn = Int(root, "expires_in", DefaultExpiresIn),
                Interval = Int(root, "interval", DefaultInterval),
            };
        }
    }

    // ============================================================================
    // POST：device/poll（轮询一次结果）
    // ============================================================================

    /// <summary>
    /// POST device/poll → 单次轮询结果（pending | approved | expired）。
    /// </summary>
    public async Task<DevicePollResult> PollOnceAsync(
        string deviceCode,
        string deviceId,
        CancellationToken cancel = default)
    {
        // A blank device code returns Failed without sending a request, unlike StartAsync, which
        // throws on bad input.
        if (string.IsNullOrWhiteSpace(deviceCode))
            return Failed("缺少 device_code（内部错误：会话没建立好）");

        int status;
        string text;
        try
        {
            var response = await PostAsync("device/poll", writer =>
            {
                writer.WriteString("device_code", deviceCode);
                // A null deviceId is sent as an empty string rather than being left out.
                writer.WriteString("device_id", deviceId ?? "");
            }, cancel).ConfigureAwait(false);

            (status, text) = response;
        }
        catch (Exception ex) when (!cancel.IsCancellationRequested)
        {
            // Transport errors and timeouts become Failed with a readable message. This catch is
            // skipped once the caller has cancelled.
            return Failed(DescribeTransport(ex));
        }
        catch (OperationCanceledException)
        {
            // Reached only when the caller's token is cancelled and the exception is a
            // cancellation; any other exception at that point propagates.
            return Failed("已取消");
        }

        if (IsNotImplemented(status, text))
            return Failed($"服务端还没有 device/poll 这个接口（HTTP {status}）—— 请把插件升级到匹配版本");

        // 429 的原因文案按约定从 body.error 取；body 里没有"轮询过快"时用状态码兜底
        if (status == 429 && text.IndexOf(TooFastHint, StringComparison.Ordinal) < 0)
            return Failed(TooFastHint);

        // A 429 without the marker has already become Failed carrying the marker, so
        // WaitForApprovalAsync widens on it. Every other reply, including a 429 whose body already
        // contains the marker, is read by ParsePoll from its ok and status fields.
        return ParsePoll(text);
    }

    /// <summary>解析 device/poll 的 200 响应体为四态结果</summary>
    public static DevicePollResult ParsePoll(string json)
    {
        // An empty body becomes Failed instead of reaching the parser.
        if (string.IsNullOrWhiteSpace(json))
            return Failed("服务端返回空响应");

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            return Failed("服务端返回的不是 JSON（可能被代理/网关插入了页面）：" + ex.Message);
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Failed("服务端返回的不是 JSON 对象");

            // This is the same strict ok check as in ParseStart, but the refusal becomes a Failed
            // result. A rate-limit body with ok:false passes its error text through Reason, so the
            // marker stays visible to WaitForApprovalAsync.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return Failed(Reason(root));

            // Status is matched ignoring case and surrounding whitespace, so " Approved " counts
            // as approved. A missing or non-string status becomes empty and gets its own message
            // below.
            var status = Str(root, "status").Trim().ToLowerInvariant();
            switch (status)
            {
                case "pending":
                    return new DevicePollResult { Status = DevicePollStatus.Pending };

                case "expired":
                    return new DevicePollResult { Status = DevicePollStatus.Expired, Error = "授权码已过期" };

                case "approved":
                    // An approval without a token is treated as a failure, so an Approved result
                    // from here always carries a non-empty Token.
                    var token = Str(root, "token");
                    if (token.Length == 0)
                        return Failed("服务端说已批准，却没有返回 token（重新执行 CADLOGIN 即可）");
                    // MachineId and DeviceId are left empty, and WaitForApprovalAsync later fills
                    // DeviceId and restamps LastVerifyAt. trial and free_period count only when
                    // they are the JSON literal true.
                    var state = new AuthState
                    {
                        Mode = "subscription",
                        Token = token,
                        MachineId = "",
                        DeviceId = "",
                        LastVerifyAt = DateTime.UtcNow,
                        Edition = Str(root, "edition"),
                        Username = Str(root, "username"),
                        IsTrial = root.TryGetProperty("trial", out var t) && t.ValueKind == JsonValueKind.True,
                        FreePeriod = root.TryGetProperty("free_period", out var fp) && fp.ValueKind == JsonValueKind.True,
                    };
                    // expires_at is optional. Text that DateTime.TryParse cannot read leaves
                    // ExpiresAt untouched by this method.
                    var expiresAt = Str(root, "expires_at");
                    if (expiresAt.Length > 0 && DateTime.TryParse(expiresAt, out var ea))
                        state.ExpiresAt = ea;
                    return new DevicePollResult
                    {
                        Status = DevicePollStatus.Approved,
                        State = state,
                    };

                case "":
                    return Failed("服务端没有返回 status（重新执行 CADLOGIN 即可）");
            }

            // Any other non-empty status, such as "denied", becomes Failed with the raw value in
            // the message.
            return Failed("服务端返回了未知状态 status=" + status + RetryHint);
        }
    }

    // ============================================================================
    // 等待授权：轮询直到 approved / expired / 取消 / 超时
    // ============================================================================

    /// <summary>
    /// 按服务端给的 interval 节流轮询，直到批准 / 过期 / 取消 / 超时；
    /// 每 <see cref="ProgressEverySeconds"/> 秒向进度回调报一次"仍在等待浏览器授权…"，显示已等和剩余秒数。
    /// 返回 Approved：把本机设备 ID 和校验时间写进状态（不在这里落盘）。
    /// </summary>
    public async Task<DevicePollResult> WaitForApprovalAsync(
        DeviceAuthSession session,
        string deviceId,
        IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        // A null session returns Failed rather than throwing, in line with the other poll-side
        // errors.
        if (session is null)
            return Failed("没有授权会话（内部错误：StartAsync 没成功）");

        // A hand-built session without IssuedAt gets one now. It is written back, so a later call
        // with the same session keeps the same deadline instead of restarting the window.
        var issuedAt = session.IssuedAt == default ? _clock() : session.IssuedAt;
        if (session.IssuedAt == default)
            session.IssuedAt = issuedAt;

        // IssuedAt is set by this point, so the deadline is IssuedAt plus ExpiresIn and stays
        // fixed for the whole loop.
        var deadline = session.Deadline(_clock());
        // The throttle starts at the server's interval (a non-positive value becomes 1) with no
        // poll recorded, so the first request goes out without waiting.
        var throttle = new DevicePollThrottle(_clock, session.Interval);
        // Starting the report timer at loop start means the first progress message comes no sooner
        // than 10 seconds in.
        var lastReportAt = _clock();

        while (true)
        {
            // Cancellation is checked at the top of every pass, before the deadline, so a
            // cancelled token wins over expiry.
            if (cancel.IsCancellationRequested)
                return Failed("已取消");

            var now = _clock();
            // The deadline check comes before the throttle, so waiting never runs past expiry.
            // Reaching the deadline returns Expired without a last poll.
            if (now >= deadline)
                return new DevicePollResult { Status = DevicePollStatus.Expired, Error = $"授权已超时（{session.ExpiresIn} 秒内没有在浏览器里完成确认）" };

            // 节流：两次请求之间至少等到服务端给出的 interval
            var delay = throttle.DelayBeforeNext();
            if (delay is not null)
            {
                // 等待不能越过截止时间（截断到剩余时间内）
                var remainingMs = (deadline - now).TotalMilliseconds;
                // The wait is the smaller of the throttle delay and the time left, rounded up to
                // whole milliseconds. Example: a 1.5 s delay with 0.3 s left waits 300 ms, and the
                // next pass then hits the deadline check.
                var waitMs = (int)Math.Ceiling(Math.Min(delay.Value.TotalMilliseconds, Math.Max(0, remainingMs)));
                // This is zero only when the deadline has already passed; looping again lets the
                // deadline check return Expired.
                if (waitMs <= 0)
                    continue;
                try { await Task.Delay(waitMs, cancel).ConfigureAwait(false); }
                catch (OperationCanceledException) { return Failed("已取消"); }
                // After a wait the loop goes back through the cancellation and deadline checks
                // rather than polling straight away.
                continue;
            }

            // Marked before the request, so time spent waiting for the response counts toward the
            // next interval.
            throttle.MarkPolled(_clock());
            var result = await PollOnceAsync(session.DeviceCode, deviceId, cancel).ConfigureAwait(false);
            if (result.Status == DevicePollStatus.Approved)
            {
                // Replaces the empty DeviceId and the system-time LastVerifyAt that ParsePoll set,
                // and wraps the state in a fresh result.
                var approved = result.State ?? new AuthState();
                approved.DeviceId = deviceId;
                approved.LastVerifyAt = _clock();
                return new DevicePollResult { Status = DevicePollStatus.Approved, State = approved };
            }

            // Server-side expiry ends the wait and keeps the server's message.
            if (result.Status == DevicePollStatus.Expired)
                return result;

            if (result.Status == DevicePollStatus.Failed)
            {
                // Only a failure whose message contains the rate-limit marker is survivable. The
                // interval grows by 2 s up to 10 s and polling goes on. Every other failure ends
                // the wait, including transport errors and cancellation.
                if (result.Error?.Contains(TooFastHint, StringComparison.Ordinal) == true)
                {
                    throttle.Widen(2, ProgressEverySeconds);
                    progress?.Report($"⏳ 服务端提示轮询过快，已自动放慢到 {throttle.IntervalSeconds} 秒一次…");
                }
                else
                {
                    return result;
                }
            }

            // 仍在等待授权：低频报进度
            if (progress is not null)
            {
                // Pending results and slowed-down failures arrive here. A report goes out at most
                // once every 10 s, showing seconds since IssuedAt and seconds to the deadline,
                // both floored at zero.
                var t = _clock();
                if ((t - lastReportAt).TotalSeconds >= ProgressEverySeconds)
                {
                    lastReportAt = t;
                    var elapsed = Math.Max(0, (t - issuedAt).TotalSeconds);
                    var left = Math.Max(0, (deadline - t).TotalSeconds);
                    progress.Report($"⏳ 仍在等待浏览器授权…（已等 {elapsed:0} 秒，剩 {left:0} 秒）");
                }
            }
        }
    }

    // ============================================================================
    // 状态落盘：auth.json
    // ============================================================================

    /// <summary>把 v1 授权状态写到 auth.json（命令之间共享登录态）</summary>
    public static void SaveState(AuthState state, string? path = null)
    {
        // A null state throws rather than writing an empty file.
        if (state is null) throw new ArgumentNullException(nameof(state));

        // A blank path means AuthService.StatePath, which LoadState also uses, so both default to
        // the same file.
        var file = string.IsNullOrWhiteSpace(path) ? AuthService.StatePath : path;
        var dir = Path.GetDirectoryName(file);
        // The parent folder is created first. A bare file name has no directory part and is
        // written relative to the current directory.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Overwrites any existing file with the full serialized state, in UTF-8, which matches the
        // encoding LoadState reads with.
        File.WriteAllText(file, JsonSerializer.Serialize(state, JsonOpts), Encoding.UTF8);
    }

    /// <summary>读 auth.json；不存在或损坏则返回空状态</summary>
    public static AuthState LoadState(string? path = null)
    {
        var file = string.IsNullOrWhiteSpace(path) ? AuthService.StatePath : path;
        try
        {
            // A missing file, an unreadable file, invalid JSON or a literal null all yield a fresh
            // AuthState, so callers always get a non-null object.
            if (File.Exists(file))
                return JsonSerializer.Deserialize<AuthState>(File.ReadAllText(file, Encoding.UTF8), JsonOpts)
                       ?? new AuthState();
        }
        catch
        {
            // 状态文件损坏按"未登录"处理，绝不影响业务命令
        }
        return new AuthState();
    }

    /// <summary>浏览器授权页 URL：user_code 放进 query，不能放进 fragment</summary>
    public static string BuildVerifyUrl(string? userCode, string? verifyBase = DefaultVerifyUrlBase)
    {
        // A blank base falls back to the default; otherwise surrounding whitespace is trimmed.
        var baseUrl = string.IsNullOrWhiteSpace(verifyBase) ? DefaultVerifyUrlBase : verifyBase.Trim();
        // Uses & when the base already has a query. For example, "/auth.php" with ABCD-EFGH gives
        // "/auth.php?code=ABCD-EFGH", while "/auth.php?lang=zh" gives
        // "/auth.php?lang=zh&code=ABCD-EFGH".
        var separator = baseUrl.IndexOf('?') >= 0 ? "&" : "?";
        // The code is percent-escaped. A null user code yields an empty code= value.
        return baseUrl + separator + "code=" + Uri.EscapeDataString(userCode ?? "");
    }

    /// <summary>user_code 是否形如 <c>XXXX-XXXX</c>（字母表 <see cref="UserCodeAlphabet"/>、恰好 9 位、第 5 位是连字符）</summary>
    public static bool IsValidUserCode(string? userCode)
    {
        // Null, empty or any length other than 9 is rejected before indexing, so userCode[4] below
        // cannot go out of range.
        if (string.IsNullOrEmpty(userCode) || userCode.Length != 9)
            return false;

        if (userCode[4] != '-')
            return false;

        // Every position except index 4 must be in the alphabet, which is uppercase only.
        // "ABCD-2345" passes, while "abcd-2345" and "ABC0-2345" fail.
        for (int i = 0; i < userCode.Length; i++)
        {
            if (i == 4)
                continue;

            // 9 位里连字符固定在第 5 位（第 [4] 索引）
            if (UserCodeAlphabet.IndexOf(userCode[i]) < 0)
                return false;
        }
        return true;
    }

    // ============================================================================
    // 私有：请求 / 解析 / 错误文案
    // ============================================================================

    /// <summary>把传输/超时异常转成文案：DNS/连接拒绝/TLS/超时 不许崩成未处理异常</summary>
    private string DescribeTransport(Exception ex)
    {
        // HttpClient reports its own Timeout as a task cancellation. Callers use this method only
        // while their token is not cancelled, so these types are described as a timeout of
        // HttpTimeout seconds.
        if (ex is TaskCanceledException or OperationCanceledException or TimeoutException)
            return $"连接 {_apiBase} 超时（{HttpTimeout.TotalSeconds:0} 秒无响应）—— 请检查网络或代理后重试";
        // Any other transport error names the endpoint and keeps the exception's own message.
        return $"网络不通：无法连接 {_apiBase}（{ex.Message}）—— 请检查网络或代理后重试";
    }

    private Task<(int Status, string Text)> PostAsync(
        string action,
        Action<Utf8JsonWriter> write,
        CancellationToken cancel)
    {
        // Binds the shared static sender to this instance's endpoint.
        return PostCoreAsync(_apiBase, action, write, cancel);
    }

    private static async Task<(int Status, string Text)> PostCoreAsync(
        string apiBase,
        string action,
        Action<Utf8JsonWriter> write,
        CancellationToken cancel)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed before buffer.ToArray so that its buffered output is flushed into
        // the stream; read earlier, the body could be incomplete.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            write(writer);
            writer.WriteEndObject();
        }

        using var content = new ByteArrayContent(buffer.ToArray());
        // The declared charset matches the UTF-8 bytes that Utf8JsonWriter produced.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

        // The action is carried as a query parameter on the single endpoint, and the JSON body
        // carries its arguments.
        using var request = new HttpRequestMessage(HttpMethod.Post, apiBase + "?action=" + action) { Content = content };
        // Status is not checked here. Non-success replies return normally with their body; only
        // transport failures, the HttpClient timeout or cancellation throw.
        using var response = await Http.SendAsync(request, cancel).ConfigureAwait(false);

        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The raw numeric status lets callers test specific codes such as 429 or 404.
        return ((int)response.StatusCode, text);
    }

    /// <summary>
    /// Tells an unsupported action apart from an ordinary bad request. For example, a 400 with
    /// {"error":"missing action field"} mentions action but not "not found", so it returns false
    /// and the body is parsed normally.
    /// </summary>
    private static bool IsNotImplemented(int status, string text)
    {
        // 404/400/405/501 且响应没带结构化服务端消息 → 服务端尚未实现这个 action
        if (status != 404 && status != 400 && status != 405 && status != 501)
            return false;
        // A null body counts as empty, so a bare 404 with no text is taken as a missing endpoint.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return true;
        if (t.StartsWith("<", StringComparison.Ordinal))
            return true; // HTML 错误页
        return t.Contains("未知", StringComparison.Ordinal)
            || t.Contains("unknown action", StringComparison.OrdinalIgnoreCase)
            || t.Contains("invalid action", StringComparison.OrdinalIgnoreCase)
            || t.Contains("不支持的 action", StringComparison.Ordinal)
            // 注：必须匹配"动作不存在"语义（unknown/invalid/未知/action+not found），
            // 不能单凭 t 里出现 "action" 这个词就当成 not-implemented —— 那样 400 参数错误也会被误判
            || (t.Contains("action", StringComparison.OrdinalIgnoreCase)
                && t.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// A null message is stored as an empty string, so Error is never null.
    /// </summary>
    private static DevicePollResult Failed(string error) =>
        new() { Status = DevicePollStatus.Failed, Error = error ?? "" };

    private static string Reason(JsonElement root)
    {
        var error = Str(root, "error");
        // Falls back to a fixed message when error is missing, empty or not a string.
        return error.Length > 0 ? error : "服务端返回 ok=false（没有给原因）";
    }

    private static string Str(JsonElement element, string name)
    {
        // Only a JSON string counts; a number, null or object gives an empty string, as does a
        // missing property.
        return element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "")
            : "";
    }

    private static int Int(JsonElement element, string name, int fallback)
    {
        // Example: "interval":3 gives 3, while "interval":0, "interval":"5" or a missing key gives
        // the fallback.
        return element.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n)
            && n > 0
                ? n
                : fallback;
    }
}
