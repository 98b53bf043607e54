using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>本机回环监听的浏览器授权会话（持有 HttpListener）</summary>
public sealed class LoopbackAuthSession : IDisposable
{
    /// <summary>浏览器要打开的官网授权入口 URL，如 <c>{DeviceLinkClient.DefaultLinkBase}?port=54321</c></summary>
    public string LaunchUrl { get; init; } = "";

    /// <summary>本机 127.0.0.1 上监听的 TCP 端口</summary>
    public int Port { get; init; }

    /// <summary>本机唯一设备 ID（adapter 层负责生成并持久化），poll 时带给服务端</summary>
    public string DeviceId { get; init; } = "";

    /// <summary>
    /// Only Start sets this, and Dispose clears it. WaitForCallbackAsync returns Failed when it is
    /// null, so a disposed session cannot be waited on again.
    /// </summary>
    internal HttpListener? Listener { get; set; }

    public void Dispose()
    {
        var listener = Listener;
        // The listener is detached before it is stopped, so a second Dispose finds null and
        // returns at once.
        Listener = null;
        if (listener is null) return;

        // 先 Stop 再 Close，异常一律吸收
        try { listener.Stop(); } catch { }
        // Close follows Stop, and each sits in its own try so that Dispose never throws.
        try { listener.Close(); } catch { }
    }

    /// <summary>
    /// Shows only the loopback address and port, never the device ID.
    /// </summary>
    public override string ToString() => $"127.0.0.1:{Port}";
}

/// <summary>
/// 设备浏览器授权：插件本机起一个 127.0.0.1 随机端口 HTTP 监听（HttpListener），
/// 拼一个官网授权入口 URL（?port=&lt;random&gt;），用户登录官网后点击授权按钮 →
/// 浏览器带着 code 参数跳回本机；插件拿 code 调 device/poll 换 token。
/// 使用规则：
/// 1. 只绑 127.0.0.1，不绑 0.0.0.0；端口由系统随机分配；
/// 2. 超时 180 秒；结束后立即关闭监听器；
/// 3. 回调 URL 只解析 /cb 路径上的 code 参数，其余请求回 404；
/// 4. 取消时返回"已取消"，清理走 Dispose/finally。
/// </summary>
public static class DeviceLinkClient
{
    /// <summary>默认官网授权入口（浏览器打开后需要先登录官网）</summary>
    public const string DefaultLinkBase = "https://vendor-portal.example/device-link.php";

    /// <summary>等待浏览器回调的超时（秒）；超时返回 Expired，不抛异常</summary>
    public const int DefaultTimeoutSeconds = 180;

    /// <summary>最小监听端口（含）</summary>
    public const int MinPort = 1024;

    /// <summary>最大监听端口（含）</summary>
    public const int MaxPort = 65535;

    /// <summary>回调路径（本机随机端口 + 此路径 = 官网按钮实际访问的回调 URL）</summary>
    public const string CallbackPath = "/cb";

    /// <summary>
    /// 预占一个系统分配的随机端口。TcpListener 只用来获取可用端口。
    /// </summary>
    public static int ReservePort()
    {
        // Port 0 lets the operating system choose a free port on the loopback interface.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        try
        {
            return ((IPEndPoint)tcp.LocalEndpoint).Port;
        }
        finally
        {
            // Stopped before returning, so the port is free again when HttpListener binds it.
            // Start tries a new port if that bind fails.
            tcp.Stop();
        }
    }

    /// <summary>
    /// 拼官网授权入口 URL：<c>{linkBase}?port=54321</c>。设备码始终只进入 loopback 回调 URL，
    /// 绝不进入官网入口。
    /// </summary>
    public static string BuildLaunchUrl(int port, string? linkBase = DefaultLinkBase)
    {
        // Ports below 1024 or above 65535 are refused with ArgumentOutOfRangeException.
        if (port < MinPort || port > MaxPort)
            throw new ArgumentOutOfRangeException(nameof(port), port, $"端口必须在 {MinPort}~{MaxPort} 之间");

        // Trailing ? and & are trimmed, so "/device-link.php?" still gets a single "?port=54321".
        // A blank base uses the default.
        var baseUrl = string.IsNullOrWhiteSpace(linkBase) ? DefaultLinkBase : linkBase.TrimEnd('?', '&');
        // Invariant formatting keeps the port as plain ASCII digits whatever the host culture.
        return $"{baseUrl}?port={port.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>本地监听前缀：<c>http://127.0.0.1:54321/</c>（只绑回环地址，禁止 0.0.0.0）</summary>
    public static string BuildListenerPrefix(int port)
    {
        return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
    }

    /// <summary>
    /// 从浏览器回调 URL 解析设备码：只认本机回调路径 <c>/cb</c> 上的 <c>code</c> 参数。
    /// 路径外的请求返回 false，调用方回 404 后继续等。
    /// 上下文串比较用 Ordinal / OrdinalIgnoreCase，避免大小写与区域差异。
    /// </summary>
    public static bool TryParseCallback(string? rawUrl, out string code, out string reason)
        => TryParseCallback(rawUrl, out code, out reason, out _);

    /// <summary>同 <see cref="TryParseCallback(string?, out string, out string)"/>，并把回调里可能带来的
    /// 用户名一并带出（官网回调形如 /cb?code=…&amp;u=…；旧回调没有 u，此时 <paramref name="userName"/> 为空）</summary>
    public static bool TryParseCallback(string? rawUrl, out string code, out string reason, out string userName)
    {
        code = "";
        reason = "";
        userName = "";

        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            reason = "回调地址为空";
            return false;
        }

        // Relative or malformed URLs are rejected before the path is checked.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
        {
            reason = "回调地址不是合法 URL";
            return false;
        }

        // The comparison ignores case, so /CB is accepted, but /cb/ and /cb/x are not.
        if (!string.Equals(uri.AbsolutePath, CallbackPath, StringComparison.OrdinalIgnoreCase))
        {
            reason = "回调路径不是 /cb";
            return false;
        }

        // 读 code + u（账号名）；u 先采集下来，在 code 校验通过后才交给调用方
        var query = uri.Query;
        // A query of just "?" counts as having no parameters.
        if (string.IsNullOrEmpty(query) || query.Length < 2)
        {
            reason = "回调缺少 code 参数";
            return false;
        }

        var found = "";
        var foundUser = "";
        var invalidCode = false;
        // Pairs without '=' or with an empty name are skipped, and values are percent-decoded.
        // When code appears more than once the last valid one wins, and an invalid one never
        // clears an earlier valid one.
        var pairs = query.TrimStart('?').Split('&');
        for (int i = 0; i < pairs.Length; i++)
        {
            var eq = pairs[i].IndexOf('=');
            if (eq <= 0) continue;

            var name = pairs[i].Substring(0, eq);
            var value = Uri.UnescapeDataString(pairs[i].Substring(eq + 1));

            // The u name is matched ignoring case, and a later u replaces an earlier one.
            if (string.Equals(name, "u", StringComparison.OrdinalIgnoreCase))
            {
                // 用户名原样保留，展示时再做 HTML 转义
                foundUser = value;
                continue;
            }

            if (!string.Equals(name, "code", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!IsValidDeviceCode(value))
            {
                // An invalid code only changes the reason text when no valid code is found.
                invalidCode = true;
                continue;
            }

            // Normalized to lowercase, so "ABCDEF…" and "abcdef…" send the same code to the
            // server.
            found = value.ToLowerInvariant();
        }

        if (found.Length == 0)
        {
            reason = invalidCode ? "code 格式不合法（应为 64 位十六进制）" : "回调缺少 code 参数";
            return false;
        }

        code = found;
        // The user name is handed out only when a valid code was found; on every failure path it
        // stays empty.
        userName = foundUser;
        return true;
    }

    /// <summary>设备码是否是服务端约定的形态：64 位十六进制（大小写不限）；长度不对一律拒绝，绝不发给服务端</summary>
    public static bool IsValidDeviceCode(string? value)
    {
        // The length is checked first, so a short or overlong value is rejected without scanning.
        if (string.IsNullOrEmpty(value) || value.Length != 64)
            return false;

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Only ASCII 0-9, a-f and A-F count, so full-width or other Unicode digits fail.
            bool hex = (c >= '0' && c <= '9')
                || (c >= 'a' && c <= 'f')
                || (c >= 'A' && c <= 'F');
            if (!hex)
                return false;
        }
        return true;
    }

    /// <summary>
    /// 在本机起一个 127.0.0.1 随机端口监听。监听端口被占用时换端口重试（最多 3 次）。
    /// 返回的会话必须 Dispose —— 它会中止任何尚未返回的 GetContextAsync 等待。
    /// </summary>
    /// <param name="deviceId">本机唯一 ID（adapter 层负责生成并持久化），poll 时连同 code 一起带给服务端</param>
    /// <param name="linkBase">官网入口 URL，留空 = <see cref="DefaultLinkBase"/></param>
    public static LoopbackAuthSession Start(string deviceId, string? linkBase = null)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("deviceId 不能为空", nameof(deviceId));

        Exception? last = null;

        // Each attempt reserves a fresh port and builds a new listener. A listener that fails to
        // start is closed before the next try.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var port = ReservePort();

            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(BuildListenerPrefix(port));
                listener.Start();

                var session = new LoopbackAuthSession
                {
                    Port = port,
                    LaunchUrl = BuildLaunchUrl(port, linkBase),
                    DeviceId = deviceId,
                    Listener = listener,
                };

                return session;
            }
            catch (Exception ex)
            {
                last = ex;
                try { listener.Close(); } catch { }
            }
        }

        // After three failed attempts the last exception becomes the inner exception.
        throw new InvalidOperationException("无法在 127.0.0.1 上占用端口（已重试 3 次）：" + (last?.Message ?? "未知原因"), last);
    }

    /// <summary>
    /// 等本机监听收到浏览器回调（?code=…），解析出设备码后调 DeviceAuthClient.PollOnceAsync 换凭据。
    /// 给浏览器写一个响应页，告诉用户回去看命令行即可。
    /// 超时 <see cref="DefaultTimeoutSeconds"/> 秒 → 返回 Expired（不抛异常）。
    /// 被取消时返回 Failed（"已取消"）；无论结果如何都会关闭会话。
    /// 进度通过 <paramref name="progress"/> 报告。
    /// </summary>
    public static async Task<DevicePollResult> WaitForCallbackAsync(
        LoopbackAuthSession session,
        DeviceAuthClient poller,
        IProgress<string>? progress = null,
        CancellationToken cancel = default)
    {
        // Null arguments throw, unlike runtime problems, which come back as Failed results.
        if (session is null) throw new ArgumentNullException(nameof(session));
        if (poller is null) throw new ArgumentNullException(nameof(poller));

        var listener = session.Listener;
        // A session that was already disposed, or was never started, has no listener and gets
        // Failed without waiting.
        if (listener is null)
            return new DevicePollResult { Status = DevicePollStatus.Failed, Error = "监听器未启动（会话已关闭？请重新执行 CADLOGIN）" };

        // The 180-second deadline is taken from system UTC at this call, not from an injected
        // clock.
        var deadline = DateTime.UtcNow.AddSeconds(DefaultTimeoutSeconds);

        try
        {
            while (DateTime.UtcNow < deadline)
            {
                if (cancel.IsCancellationRequested)
                    return new DevicePollResult { Status = DevicePollStatus.Failed, Error = "已取消" };

                HttpListenerContext context;
                try
                {
                    var remaining = deadline - DateTime.UtcNow;
                    if (remaining <= TimeSpan.Zero)
                        break;

                    // Each pass waits for whichever comes first, the next request or the remaining
                    // time. The delay takes the caller's token, so cancelling also ends the wait.
                    var contextTask = listener.GetContextAsync();
                    var timeoutTask = Task.Delay(remaining, cancel);

                    var finished = await Task.WhenAny(contextTask, timeoutTask).ConfigureAwait(false);
                    // The delay finished first, either because the caller cancelled, which gives
                    // Failed, or because the deadline passed, which leaves the loop and returns
                    // Expired. The unfinished GetContextAsync ends when the finally block disposes
                    // the listener.
                    if (finished != contextTask)
                    {
                        if (cancel.IsCancellationRequested)
                            return new DevicePollResult { Status = DevicePollStatus.Failed, Error = "已取消" };
                        break; // 超时
                    }

                    context = await contextTask.ConfigureAwait(false);
                }
                catch (HttpListenerException)
                {
                    // A listener error ends the wait with Failed and names the port in the
                    // message.
                    return new DevicePollResult { Status = DevicePollStatus.Failed, Error = "本地监听被中断（端口 " + session.Port + " 被其他程序占用？）" };
                }
                catch (ObjectDisposedException)
                {
                    return new DevicePollResult { Status = DevicePollStatus.Failed, Error = "本地监听已关闭" };
                }

                // A missing request URL becomes an empty string, which TryParseCallback rejects,
                // so that request gets a 404.
                var rawUrl = context.Request.Url is null ? "" : context.Request.Url.ToString();
                if (!TryParseCallback(rawUrl, out var code, out var reason, out var browserUser))
                {
                    // 扫描器/浏览器会发 /cb 以外的请求，回 404 后继续等
                    WriteResponse(context, 404, "<h2>404</h2>");
                    // Stray requests are reported through progress with their rejection reason,
                    // and waiting continues.
                    progress?.Report("忽略一个非回调请求：" + reason);
                    continue; // 继续等真回调
                }

                // The browser gets its page before the code is redeemed, so the page confirms
                // receipt only, not the sign-in result.
                WriteResponse(context, 200, BuildCallbackPage(browserUser));

                progress?.Report("浏览器已回调，正在换取登录凭据…");
                // A single poll with no throttle or retry. Its result, whatever its status, is
                // returned as ParsePoll built it.
                return await poller.PollOnceAsync(code, session.DeviceId, cancel).ConfigureAwait(false);
            }

            // Reached when the loop ends because time ran out; it returns Expired rather than
            // throwing.
            return new DevicePollResult
            {
                Status = DevicePollStatus.Expired,
                Error = "等待 " + DefaultTimeoutSeconds + " 秒没有收到浏览器回调",
            };
        }
        finally
        {
            // Runs on every exit path, including exceptions from PollOnceAsync, so the listener is
            // always stopped.
            session.Dispose();
        }
    }

    /// <summary>
    /// userName comes from the callback query. It is HTML-encoded before being placed in the page,
    /// and a blank name gets generic wording.
    /// </summary>
    private static string BuildCallbackPage(string? userName)
    {
        // 解析不出用户名时退回通用文案；
        // userName 来自外部请求，必须转义才能放进 HTML
        var who = string.IsNullOrWhiteSpace(userName)
            ? "当前使用浏览器里已登录的 vendor-portal.example 账号。"
            : "用的是浏览器里已登录的 vendor-portal.example 账号：<b>" + WebUtility.HtmlEncode(userName) + "</b>";
        // Fixed HTML apart from the encoded user name; the page carries no code or token.
        return "<!doctype html><meta charset=\"utf-8\"><title>已收到</title>"
            + "<style>body{font-family:system-ui,'Microsoft YaHei',sans-serif;background:#0f172a;display:flex;align-items:center;justify-content:center;min-height:100vh;margin:0}.c{background:#fff;border-radius:14px;padding:32px;max-width:480px;text-align:left}h2{margin:0 0 12px;font-size:18px;color:#15803d;text-align:center}p{margin:0 0 10px;color:#475569;font-size:14px;line-height:1.7}.hint{font-size:12px;color:#94a3b8}.hint a{color:#2563eb;text-decoration:none}</style>"
            + "<div class=\"c\"><h2>✅ 已收到</h2><p>请回到 CAD 算量工具箱，命令行会显示登录结果。</p>"
            + "<p>" + who + "</p>"
            + "<p class=\"hint\">不是你？<a href=\"https://vendor-portal.example/logout.php\" target=\"_blank\">先在官网退出</a>，再回 CAD 重新执行登录。</p></div>";
    }

    private static void WriteResponse(HttpListenerContext context, int statusCode, string html)
    {
        try
        {
            // The byte count, not the character count, sets ContentLength64, because the page
            // contains multi-byte UTF-8 text.
            var bytes = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the output stream completes the response. Any failure while writing is
            // swallowed so that it cannot abort the sign-in.
            context.Response.OutputStream.Close();
        }
        catch
        {
            // 写响应失败不影响主流程
        }
    }
}
