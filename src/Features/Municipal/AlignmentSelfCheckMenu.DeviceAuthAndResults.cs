/*
 * Runs the device sign-in self-check and records each outcome as an OK or FAIL line.
 * CheckDeviceAuth writes and reads credential files at unique temp paths. It then tests
 * verify-link building, user-code validation, poll throttling against an injected clock,
 * poll-reply parsing, the expiry path of the approval wait and loopback callback parsing, and
 * hands every verdict to Ok. Ok goes through Fail and Add, which keep each line in the shared
 * Lines list and append it to a result file under local application data. WriteResultFile instead
 * replaces that file with a whole text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

internal static partial class AlignmentSelfCheckMenu
{
    private static void CheckDeviceAuth()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own set of four
        // temp names and two runs never share files.
        var id = Guid.NewGuid().ToString("N");
        var tempState = Path.Combine(Path.GetTempPath(), "cadqto-da-" + id + ".json");
        var tempLegacy = Path.Combine(Path.GetTempPath(), "cadqto-da-" + id + ".legacy.json");
        var tempBroken = Path.Combine(Path.GetTempPath(), "cadqto-da-" + id + ".broken.json");
        var tempToken = Path.Combine(Path.GetTempPath(), "cadqto-da-" + id + ".token.json");
        // The finally block removes the temp files even if a check throws; the exception itself
        // still leaves the method.
        try
        {
            // D1 设备登记字段要往返：PascalCase，键名别写错
            var saved = new PluginKit.AuthState
            {
                Mode = "subscription",
                Token = new string('a', 64),
                MachineId = "",
                DeviceId = "0123456789abcdef0123456789abcdef",
                LastVerifyAt = new DateTime(2026, 11, 28, 22, 30, 0, DateTimeKind.Utc),
                ExpiresAt = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                Edition = "pro",
                Username = "张三",
                IsTrial = false,
            };
            // Every field is saved and read back, then compared one by one; DateTime equality
            // compares ticks only, so a Kind lost in the round trip would not fail this check.
            PluginKit.DeviceAuthClient.SaveState(saved, tempState);
            var loaded = PluginKit.DeviceAuthClient.LoadState(tempState);
            Ok("da.devicestate.roundtrip",
               loaded != null && loaded.Mode == saved.Mode && loaded.Token == saved.Token && loaded.MachineId == saved.MachineId
               && loaded.DeviceId == saved.DeviceId
               && loaded.LastVerifyAt == saved.LastVerifyAt && loaded.ExpiresAt == saved.ExpiresAt
               && loaded.Edition == saved.Edition && loaded.Username == saved.Username && loaded.IsTrial == saved.IsTrial,
               loaded == null ? "读回 null"
               : $"Token {loaded.Token.Length} 位 / Edition={loaded.Edition} / Username={loaded.Username} / DeviceId={loaded.DeviceId}");
            // 键名必须是 PascalCase —— 文件交界面
            var json = File.ReadAllText(tempState, Encoding.UTF8);
            // This is a raw text search for quote, key, quote, colon, so it is case-sensitive
            // (camelCase "mode" counts as missing) and a space before the colon would also count
            // as missing.
            var missing = new[] { "Mode", "Token", "MachineId", "DeviceId", "LastVerifyAt", "ExpiresAt", "Edition", "Username", "IsTrial" }
                          .Where(key => !json.Contains("\"" + key + "\":")).ToArray();
            // On failure the detail names every absent key, for example "缺键：DeviceId、IsTrial" when
            // those two are not written.
            Ok("da.devicestate.fields", missing.Length == 0,
               missing.Length == 0 ? "9 个键齐全（PascalCase）" : "缺键：" + string.Join("、", missing));

            // 旧格式文件（没有 DeviceId/吊销字段）要能读出来，字段留默认、不抛异常
            File.WriteAllText(tempLegacy,
                "{\"Mode\":\"device\",\"Token\":\"deadbeef\",\"Username\":\"old\"}", new UTF8Encoding(false));
            // This is not JSON at all; the check below needs LoadState to return a non-null state
            // with an empty Token rather than throw or return null.
            File.WriteAllText(tempBroken, "<html>502 Bad Gateway</html>", new UTF8Encoding(false));  // 服务器挂了返回 HTML
            // The legacy file has only three keys, so DeviceId must come back as an empty string
            // (not null), IsTrial false and ExpiresAt null.
            var legacy = PluginKit.DeviceAuthClient.LoadState(tempLegacy);
            var broken = PluginKit.DeviceAuthClient.LoadState(tempBroken);
            Ok("da.devicestate.compat",
               legacy != null && legacy.Mode == "device" && legacy.Token == "deadbeef" && legacy.Username == "old"
               && legacy.DeviceId == "" && legacy.IsTrial == false && legacy.ExpiresAt == null
               && broken is { Token: "" },
               $"旧格式 → DeviceId=\"{legacy?.DeviceId}\" IsTrial={legacy?.IsTrial}；" +
               $"坏文件 → Token=\"{broken?.Token}\"（当作未登录）");

            // 核对码 → 网页地址。core 的网页地址带 code，但设备码这台机器不用它
            var verifyUrl = PluginKit.DeviceAuthClient.BuildVerifyUrl("K7M2-P9QX", "https://license.example/auth.php");
            // The expected query value shows space, plus and slash percent-encoded as %20, %2B and
            // %2F, so the code cannot break the query string.
            var escaped = PluginKit.DeviceAuthClient.BuildVerifyUrl("A B+1/2", "https://license.example/auth.php");
            Ok("da.url.verify",
               verifyUrl == "https://license.example/auth.php?code=K7M2-P9QX" && verifyUrl.Contains("K7M2-P9QX")
               && escaped.Contains("code=A%20B%2B1%2F2"),
               "verify=" + verifyUrl + "；需编码时=" + escaped);
            // 核对码格式：4 位分组、去掉 0/O/I/1，和服务器 issue_device_code 一字不差
            var validUserCode = PluginKit.DeviceAuthClient.IsValidUserCode("K7M2-P9QX");
            // Each variant below breaks exactly one rule of the valid "K7M2-P9QX" pattern so that
            // a false result points at that rule.
            var codeWithZero = PluginKit.DeviceAuthClient.IsValidUserCode("K0M2-P9QX");
            var codeWithLetterO = PluginKit.DeviceAuthClient.IsValidUserCode("KOM2-P9QX");
            var codeWithLetterI = PluginKit.DeviceAuthClient.IsValidUserCode("K7M2-P9IX");
            // This code keeps the four-and-four grouping and differs from the valid one only by
            // the digit 1.
            var codeWithDigitOne = PluginKit.DeviceAuthClient.IsValidUserCode("K7M2-P91X");
            var codeLower = PluginKit.DeviceAuthClient.IsValidUserCode("k7m2-p9qx");
            var codeBlank = PluginKit.DeviceAuthClient.IsValidUserCode("");
            // The null-forgiving operator only silences the nullable warning; null is really
            // passed and must yield false, not an exception.
            var codeNull = PluginKit.DeviceAuthClient.IsValidUserCode(null!);
            Ok("da.usercode.format",
               validUserCode && !codeWithZero && !codeWithLetterO && !codeWithLetterI && !codeWithDigitOne
               && !codeLower && !codeBlank && !codeNull,
               "K7M2-P9QX=真；含 0/O/I、小写、分组不对一律为假");

            // 轮询节奏：服务器要你等几秒就等几秒，不加价不抢跑
            var fakeNow = new DateTime(2026, 11, 28, 10, 0, 0, DateTimeKind.Utc);
            // The lambda captures the local fakeNow, so reassigning fakeNow below moves the
            // throttle's clock without any real waiting.
            var throttle = new PluginKit.DevicePollThrottle(() => fakeNow, intervalSeconds: 2);
            throttle.MarkPolled();
            fakeNow = fakeNow.AddSeconds(1);                       // 才过 1 秒
            var waitEarly = throttle.DelayBeforeNext();
            // Trace: polled at 10:00:00 with a 2-second interval, now 10:00:01, so the remaining
            // delay must be 2 − 1 = 1 second, within 1e-6.
            var waited1s = waitEarly.HasValue && Math.Abs(waitEarly.Value.TotalSeconds - 1.0) < 1e-6;
            fakeNow = fakeNow.AddSeconds(1.0);                     // 再过 1 秒，满 2 秒
            var waitLate = throttle.DelayBeforeNext();
            // At exactly 2 seconds after the last poll, DelayBeforeNext must return null, meaning
            // poll now.
            var freeAfter2 = !waitLate.HasValue;
            // The check below expects IntervalSeconds to be 4 after this call with these
            // arguments; the detail reports it as the interval after a 429.
            throttle.Widen(extraSeconds: 2, maxSeconds: 10);
            Ok("da.poll.backoff",
               waited1s && freeAfter2 && throttle.IntervalSeconds == 4,
               $"1 秒时还要等 {(waitEarly?.TotalSeconds ?? -1):0.###} 秒；" +
               $"满 2 秒后放行={freeAfter2}；429 后间隔={throttle.IntervalSeconds} 秒");

            // 轮询返回的四种结果都要听得懂（字段名和服务器 auth.php poll 一致）
            var pendingResult = PluginKit.DeviceAuthClient.ParsePoll("{\"ok\":true,\"status\":\"pending\"}");
            var expiredResult = PluginKit.DeviceAuthClient.ParsePoll("{\"ok\":true,\"status\":\"expired\"}");
            var tokenSample = new string('b', 64);
            // The approved reply carries no mode key, yet the check expects Mode "subscription".
            // Only the year of expires_at is compared, so its time-zone reading does not matter.
            var approved = PluginKit.DeviceAuthClient.ParsePoll(
                "{\"ok\":true,\"status\":\"approved\",\"token\":\"" + tokenSample + "\"," +
                "\"edition\":\"pro\",\"expires_at\":\"2027-01-01 00:00:00\",\"trial\":false,\"username\":\"zhangsan\"}");
            var denied = PluginKit.DeviceAuthClient.ParsePoll("{\"ok\":false,\"error\":\"轮询过快\"}");
            // Both an ok:false reply and an unparseable body must map to Denied; the ok:false
            // reply's error text must survive in Error.
            var notJson = PluginKit.DeviceAuthClient.ParsePoll("<html>502 Bad Gateway</html>");
            Ok("da.poll.status.parse",
               pendingResult.Status == PluginKit.DevicePollStatus.Pending
               && approved.Status == PluginKit.DevicePollStatus.Approved && approved.State != null
               && approved.State.Token == tokenSample && approved.State.Edition == "pro"
               && approved.State.Username == "zhangsan" && approved.State.Mode == "subscription"
               && approved.State.IsTrial == false
               && approved.State.ExpiresAt.HasValue && approved.State.ExpiresAt.Value.Year == 2027
               && expiredResult.Status == PluginKit.DevicePollStatus.Expired
               && denied.Status == PluginKit.DevicePollStatus.Failed && denied.Error.Contains("轮询过快")
               && notJson.Status == PluginKit.DevicePollStatus.Failed,
               $"pending={pendingResult.Status} approved={approved.Status} expired={expiredResult.Status} " +
               $"拒绝={denied.Status}（{denied.Error}）非 JSON={notJson.Status}");

            // 批准后拿到的 DeviceId 必须跟着存进凭据文件；另一台机器（老地球）用的是
            // /verify，返回里不带 DeviceId，这时候本机原来的登记号要保住、不能被清空
            var withDeviceId = approved.State!;
            // The registered device id is put on the approved state before saving, so the round
            // trip proves it is written and read back with the token.
            withDeviceId.DeviceId = saved.DeviceId;
            PluginKit.DeviceAuthClient.SaveState(withDeviceId, tempToken);
            var reloaded = PluginKit.DeviceAuthClient.LoadState(tempToken);
            Ok("da.token.persist",
               reloaded != null && reloaded.Token == tokenSample && reloaded.Edition == "pro"
               && reloaded.Username == "zhangsan" && reloaded.Mode == "subscription"
               && reloaded.DeviceId == saved.DeviceId && reloaded.IsTrial == false
               && reloaded.ExpiresAt == withDeviceId.ExpiresAt,
               reloaded == null ? "读回 null"
               : $"Token {reloaded.Token.Length} 位 / Mode={reloaded.Mode} / " +
                 $"DeviceId={reloaded.DeviceId} / ExpiresAt={reloaded.ExpiresAt:yyyy-MM-dd}");

            // WaitForApprovalAsync 必须在 600 秒就返回（假时钟加速、不真等满 10 分钟）
            var poller = new PluginKit.DeviceAuthClient(
                "https://license.example/api/license.php", () => fakeNow);
            // The session's expiry is already in the past: it was issued 700 seconds before
            // fakeNow and has ExpiresIn 600, so the wait should end at once with Expired.
            var session = new PluginKit.DeviceAuthSession
            {
                DeviceCode = new string('c', 64),
                UserCode = "K7M2-P9QX",
                VerifyUrl = PluginKit.DeviceAuthClient.BuildVerifyUrl("K7M2-P9QX", "https://license.example/auth.php"),
                ExpiresIn = 600,
                Interval = 2,
                IssuedAt = fakeNow.AddSeconds(-700),                // 签发时刻已经过了 700 秒：剩余 0 并立即返回
            };
            PluginKit.DevicePollResult? timedOut = null;
            var guardMessage = "";
            try
            {
                // The task is not awaited; Wait blocks this thread for at most 3 real seconds, and
                // if the task faults it throws an AggregateException, whose type name then lands
                // in guardMessage.
                var pending = poller.WaitForApprovalAsync(session, saved.DeviceId);
                if (pending.Wait(TimeSpan.FromSeconds(3)))          // 守住 600 秒那条超时通知
                    timedOut = pending.Result;
                else guardMessage = "3 秒内没有返回（假时钟下应当立即返回，不该真等 600 秒）";
            }
            catch (Exception ex) { guardMessage = ex.GetType().Name + ": " + ex.Message; }
            Ok("da.timeout.expires",
               timedOut != null && timedOut.Status == PluginKit.DevicePollStatus.Expired,
               timedOut != null ? $"返回 {timedOut.Status}（{timedOut.Error}）" : guardMessage);

            // 浏览器回跳：本机监听地址、64 位 code 格式、端口校验都要守住
            var loopback = PluginKit.DeviceLinkClient.Start(saved.DeviceId);
            Ok("da.loopback.port.valid",
               loopback.Port is >= 1024 and <= 65535 && loopback.LaunchUrl.EndsWith("?port=" + loopback.Port, StringComparison.Ordinal),
               $"端口 {loopback.Port}，地址 {loopback.LaunchUrl}");
            Ok("da.listener.prefix",
               PluginKit.DeviceLinkClient.BuildListenerPrefix(loopback.Port).StartsWith("http://127.0.0.1:", StringComparison.Ordinal),
               "监听前缀必须是 127.0.0.1（localhost 会触发 HttpListener 权限问题）："
               + PluginKit.DeviceLinkClient.BuildListenerPrefix(loopback.Port));
            var goodCode = new string('a', 64);
            string? parsedCode = null; string parsedDeviceId = "";
            // The first out receives the code and the second the device id; the initial values
            // above are always overwritten by these out arguments.
            var parsed = PluginKit.DeviceLinkClient.TryParseCallback(
                $"http://127.0.0.1:{loopback.Port}/cb?code={goodCode}", out parsedCode, out parsedDeviceId);
            string? parsed2 = null;
            // The detail prints parsed2, the device id from this rejected call, and on a failed
            // parse prints parsedDeviceId instead.
            var rejectedBadCode = !PluginKit.DeviceLinkClient.TryParseCallback(
                $"http://127.0.0.1:{loopback.Port}/cb?code=not-a-code", out _, out parsed2);
            string? parsed3 = null;
            // Same valid 64-character code but path /evil instead of /cb, so a rejection here can
            // only come from the path check.
            var rejectedWrongPath = !PluginKit.DeviceLinkClient.TryParseCallback(
                $"http://127.0.0.1:{loopback.Port}/evil?code={goodCode}", out parsed3, out _);
            Ok("da.callback.parse",
               parsed && parsedCode == goodCode && rejectedBadCode && rejectedWrongPath,
               parsed ? $"64 位 code 通过；非法 code 被拒（{parsed2}）；错误路径被拒" : "正常回调解析失败：" + parsedDeviceId);
        }
        finally
        {
            // Every path is tried whether or not its check ran; each delete has its own try, so
            // one locked file does not stop the others.
            foreach (var file in new[] { tempState, tempLegacy, tempBroken, tempToken })
            {
                try { if (File.Exists(file)) File.Delete(file); } catch { /* 临时文件删不掉不影响结论 */ }
            }
        }

    }

    /// <summary>
    /// This is an in-memory copy of every result line. It is static and only ever appended to here,
    /// so lines from earlier calls stay.
    /// </summary>
    private static readonly List<string> Lines = new List<string>();

    private static bool Near(double actual, double expected, double tolerance)
    {
        // Returns false for a NaN actual value; otherwise the bound is inclusive, so Near(1.001,
        // 1.0, 0.001) is true.
        return !double.IsNaN(actual) && Math.Abs(actual - expected) <= tolerance;
    }

    private static void Ok(string name, bool condition, string detail = null)
    {
        // A pass records only the name; the detail is built by the caller either way but printed
        // only on failure.
        if (condition) { _pass++; Add("OK   " + name); }
        else Fail(name, detail);
    }

    private static void Fail(string name, string detail)
    {
        _fail++;
        // The arrow and detail are added only when the detail is non-empty, so null and "" both
        // give a bare "FAIL name".
        Add("FAIL " + name + (string.IsNullOrEmpty(detail) ? string.Empty : "  → " + detail));
    }

    private static void Add(string line)
    {
        Lines.Add(line);
        // The line is appended as UTF-8 without a BOM. AppendAllText does not create the folder,
        // so before it exists the append throws and the line stays only in Lines.
        try { File.AppendAllText(ResultPath, line + Environment.NewLine, new UTF8Encoding(false)); }
        catch { /* 写不了文件就只留在内存里 */ }
    }

    private static string ResultPath
    {
        get
        {
            // LocalApplicationData is per user, so each Windows account gets its own CadQto result
            // file.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(dir, "CadQto", "alignment_test.txt");
        }
    }

    /// <summary>
    /// Returns the file path on success or a message in parentheses on failure, so the caller can
    /// show either as text.
    /// </summary>
    private static string WriteResultFile(string text)
    {
        try
        {
            var folder = Path.GetDirectoryName(ResultPath);
            // Unlike Add, this creates the CadQto folder first, then overwrites the whole file,
            // replacing any lines that Add appended.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ResultPath, text + Environment.NewLine, new UTF8Encoding(false));
            return ResultPath;
        }
        catch (Exception ex) { return "（写文件失败：" + ex.Message + "）"; }
    }
}
