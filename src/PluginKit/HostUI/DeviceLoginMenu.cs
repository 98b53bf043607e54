/*
 * Runs the CADLOGIN browser login. On the command thread it clears the diagnostic trace and
 * refuses to start while an earlier login task is still running. It then gets the device id, opens
 * the local callback session and launches the browser. The wait for the callback runs on a
 * thread-pool task, which never touches the AutoCAD editor and only queues text lines under
 * PendingLock. An Application.Idle handler, attached once, writes that queue to the command line
 * on the UI thread and detaches itself after the task completes; each step is also appended to a
 * trace file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.PluginKit;
using Exception = System.Exception;

namespace CadQuantityTakeoffToolbox.PluginKit.HostUI
{
    /// <summary>
    /// CAD 内登录入口 —— 一次性「浏览器授权」。流程：
    ///   1. CAD 端先准备本地回调端口（LoopbackAuthSession）；
    ///   2. 再用系统默认浏览器打开官网的授权页；
    ///   3. 用户在浏览器里确认账号，网站回调到这个端口；
    ///   4. CAD 端把登录态落盘，以后再不需要登录。
    ///
    /// 等待是有界的，不会让 AutoCAD 永久挂起。
    /// 这个类只做宿主适配。
    /// </summary>
    public static class DeviceLoginMenu
    {
        [CommandMethod("CADLOGIN")]
        public static void Run()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument;
            Editor ed = doc?.Editor;
            if (ed == null)
            {
                return;
            }

            // 新一轮授权开始前清掉旧 trace。
            try { File.WriteAllText(GetTracePath(), ""); } catch { }
            TraceLoginStep("RUN_BEGIN");

            // The check uses the same lock as the task assignment below, so it sees either the old
            // task or the new one, never a half-updated state.
            lock (PendingLock)
            {
                if (_pendingAuth != null && !_pendingAuth.IsCompleted)
                {
                    ed.WriteMessage("\n⏳ 上一次浏览器授权还没结束（最多等 10 分钟）。浏览器里完成确认即可，不用重复执行；要放弃就等它自己超时。\n");
                    return;
                }
            }

            string deviceId;
            try
            {
                deviceId = AuthService.GetOrCreateDeviceId();
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n❌ 读取本机设备 ID 失败：{ex.Message}\n");
                return;
            }

            LoopbackAuthSession session;
            try
            {
                // The callback listener starts before the browser opens, so a fast redirect from
                // the site already finds the port listening.
                session = DeviceLinkClient.Start(deviceId);
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n❌ 无法准备本地回调端口：{ex.Message}\n");
                return;
            }

            ed.WriteMessage("\n--- 浏览器登录（CADLOGIN）---\n");
            ed.WriteMessage($"已在浏览器打开：{session.LaunchUrl}\n");
            ed.WriteMessage("若浏览器没有自动打开，请手动访问上面的地址。\n");
            ed.WriteMessage("（还没登录官网的话会先看到登录页，登录完会自动回到 CAD，不用再点别的）\n");
            ed.WriteMessage($"等待浏览器回调…（{180} 秒内有效）\n");

            // 关键节点：本地回调端口已起来、系统浏览器已发出
            TraceLoginStep("LISTENER_READY", $"port={session.Port}");
            lock (PendingLock)
            {
                // Lines left from an earlier attempt are dropped before the new attempt can add its
                // own.
                _pendingLines.Clear();
            }

            // Launch problems are queued with EmitLine, so they appear at the next idle flush
            // rather than immediately.
            TryLaunchBrowser(session.LaunchUrl);
            TraceLoginStep("BROWSER_LAUNCHED", session.LaunchUrl);

            lock (PendingLock)
            {
                // Task.Run moves the wait off the UI thread, so AutoCAD keeps responding while the
                // browser is open.
                _pendingAuth = Task.Run(() => RunPollAsync(session));
            }

            // Without the idle handler the queued lines would never reach the command line.
            EnsureMessagePump();
            TraceLoginStep("RUN_END");
        }

        /// <summary>
        /// 后台等待浏览器回跳的本地回调并落盘。
        /// 所有 CAD 交互都只往 _pendingLines 里塞一行，绝不从这里直接碰 Editor。
        ///
        /// 端口监听已经在 Run() 主线程里起好了，这里只负责「等浏览器回来」并落盘。
        /// </summary>
        private static async Task RunPollAsync(LoopbackAuthSession session)
        {
            DeviceAuthClient client = new DeviceAuthClient("https://toolbox-site.example/api/license.php", null);

            DevicePollResult final;
            try
            {
                // The Progress is created on a thread-pool thread with no synchronization context,
                // so its reports also arrive on pool threads. EmitLine only enqueues under the
                // lock, so reports from any thread are serialized.
                final = await DeviceLinkClient.WaitForCallbackAsync(session, client, new Progress<string>(EmitLine), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                EmitLine($"❌ 等待浏览器回调时出错：{ex.Message}");
                return;
            }

            switch (final.Status)
            {
                case DevicePollStatus.Approved:
                    // 对端没带回 device_id 时用本机的补上
                    try
                    {
                        // A missing device id in the returned state is filled from the session, so
                        // the saved state carries this machine's id.
                        if (final.State != null && string.IsNullOrEmpty(final.State.DeviceId))
                        {
                            final.State.DeviceId = session.DeviceId;
                        }
                        // If saving throws, the success line is never emitted, and the user is
                        // pointed to the state path instead.
                        DeviceAuthClient.SaveState(final.State);
                    }
                    catch (Exception ex)
                    {
                        EmitLine($"⚠️ 浏览器已授权，但本地状态写不进去：{ex.Message}");
                        EmitLine($"   请检查目录权限：{AuthService.StatePath}（否则下次开 CAD 仍会提示未登录）");
                        return;
                    }
                    EmitLine($"✅ {FormatStateSummary(final.State)}");
                    EmitLine("   以后不再需要登录；要换账号就再执行一次 CADLOGIN。");
                    break;
                case DevicePollStatus.Expired:
                    EmitLine("⌛ 授权已超时，请重新执行 CADLOGIN");
                    break;
                default:
                    // Only this exact text, compared ordinally, counts as a cancellation; any
                    // other error, or none, is reported as a failure.
                    if (string.Equals(final.Error, "已取消", StringComparison.Ordinal))
                    {
                        EmitLine("已取消");
                    }
                    else
                    {
                        EmitLine($"❌ 授权失败：{(string.IsNullOrEmpty(final.Error) ? "未知原因" : final.Error)}");
                    }
                    break;
            }
        }

        /// <summary>
        /// 挂上 Application.Idle 回调：仅当后台授权任务还没结束时才常驻，
        /// 任务一完成就立刻摘掉。
        /// </summary>
        private static void EnsureMessagePump()
        {
            // The 0-to-1 swap lets only one caller attach the handler, however often Run is
            // executed.
            if (Interlocked.CompareExchange(ref _idleSubscribed, 1, 0) != 0)
            {
                return;
            }

            try
            {
                System.Windows.Forms.Application.Idle += OnIdle;
            }
            catch
            {
                // The flag is reset so that a later Run can try to attach again.
                Interlocked.Exchange(ref _idleSubscribed, 0);
            }
        }

        private static void UnsubscribeIdle()
        {
            // The 1-to-0 swap lets only one caller detach, matching the single attach.
            if (Interlocked.CompareExchange(ref _idleSubscribed, 0, 1) != 1)
            {
                return;
            }

            try
            {
                System.Windows.Forms.Application.Idle -= OnIdle;
            }
            catch
            {
            }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Lines are flushed on every idle pass while the task runs, so progress appears as
                // it comes.
                FlushPendingLines();

                bool finished;
                lock (PendingLock)
                {
                    // A null task also counts as finished, so a handler attached without a task
                    // detaches on its next idle pass.
                    finished = _pendingAuth == null || _pendingAuth.IsCompleted;
                }

                if (!finished)
                {
                    return;
                }

                // The second flush picks up lines the task queued between the first flush and its
                // completion, so the final result is written before the handler detaches.
                FlushPendingLines();
                UnsubscribeIdle();
            }
            catch
            {
            }
        }

        private static void FlushPendingLines()
        {
            string[] drained;
            lock (PendingLock)
            {
                if (_pendingLines.Count == 0)
                {
                    return;
                }

                // The lines are copied and cleared under the lock but written outside it, so the
                // background task never waits on the editor.
                drained = _pendingLines.ToArray();
                _pendingLines.Clear();
            }

            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor;
            // With no active document the drained lines are not requeued.
            if (ed == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            foreach (string line in drained)
            {
                // Each line gets a leading newline: "a" and "b" become "\na\nb", plus the closing
                // newline added below.
                sb.Append('\n').Append(line);
            }

            try
            {
                ed.WriteMessage(sb + "\n");
            }
            catch
            {
            }
        }

        private static void EmitLine(string line)
        {
            // Null and empty reports are dropped so they do not produce blank lines.
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            lock (PendingLock)
            {
                _pendingLines.Enqueue(line);
            }
        }

        /// <summary>
        /// 用系统默认浏览器打开授权页。
        /// 打不开时不降级——把链接提示出来让用户手动复制。
        ///
        /// 只接受 http/https，其余协议（file:// 等）一律拒绝。
        /// </summary>
        private static void TryLaunchBrowser(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            // Any other scheme, or a bare path, is only shown as a warning line.
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                EmitLine($"⚠️ 授权页地址不是 http/https，已拒绝自动打开，请手动核对：{url}");
                return;
            }

            try
            {
                // UseShellExecute must be true in .NET 8 for a URL to open in the default browser,
                // because its default there is false.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                EmitLine($"⚠️ 打不开默认浏览器（{ex.Message}），请手动复制上面的地址访问");
            }
        }

        private static string FormatStateSummary(AuthState state)
        {
            string username = string.IsNullOrEmpty(state.Username) ? "未知账号" : state.Username;
            string edition = FormatEdition(state.Edition);
            if (state.IsTrial)
            {
                // A trial adds a trial mark after the edition label, for example the professional
                // label for "pro" followed by the mark.
                edition += "·试用";
            }

            // ExpiresAt is converted to local time and shown as a date only.
            string expiry = state.ExpiresAt.HasValue
                ? $"有效期至 {state.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}"
                : "永久有效";
            return $"已登录：{username}（{edition}，{expiry}）";
        }

        /// <summary>
        /// This mapping differs from the account command's: blank means "authorized" here, and free
        /// and vip have their own labels.
        /// </summary>
        private static string FormatEdition(string edition)
        {
            switch ((edition ?? "").Trim().ToLowerInvariant())
            {
                case "pro": return "专业版";
                case "standard": return "标准版";
                case "free": return "免费版";
                case "vip": return "会员版";
                case "": return "已授权";
                default: return edition;
            }
        }

        private static string BuildHostVersionText()
        {
            string appVersion = "AutoCAD";
            try
            {
                Version v = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version;
                if (v != null)
                {
                    appVersion = "AutoCAD " + v.Major;
                }
            }
            catch
            {
            }

            return $"{appVersion} / {FriendlyOs()}";
        }

        private static string FriendlyOs()
        {
            Version v = System.Environment.OSVersion.Version;
            if (v.Major >= 10 && v.Build >= 22000)
            {
                return "Windows 11";
            }

            if (v.Major >= 10)
            {
                return "Windows 10";
            }

            return System.Environment.OSVersion.VersionString;
        }

        internal static string GetTracePath()
        {
            // The trace lives under the user's local application data folder.
            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "CadQto", "cadlogin.trace");
        }

        /// <summary>
        /// 往本地诊断文件追加一行 trace：
        /// 格式 ISO8601 时间戳 TAB 事件名 [TAB 详情]，一行一条。
        /// </summary>
        private static void TraceLoginStep(string step, string detail = "")
        {
            try
            {
                string dir = Path.GetDirectoryName(GetTracePath());
                // Creating the folder here is what makes the first attempt on a new machine
                // traceable.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Lines look like "<round-trip local timestamp>\tLISTENER_READY\tport=…"; the
                // detail column is left out when empty.
                string line = $"{DateTime.Now:O}\t{step}" + (string.IsNullOrEmpty(detail) ? "" : $"\t{detail}");
                File.AppendAllText(GetTracePath(), line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // 诊断不得影响登录本身 —— 磁盘不可写/权限不足直接吞掉
            }
        }

        /// <summary>
        /// Guards both _pendingLines and _pendingAuth, which the background task and the UI thread
        /// both use.
        /// </summary>
        private static readonly object PendingLock = new object();
        private static readonly Queue<string> _pendingLines = new Queue<string>();
        private static Task _pendingAuth;
        /// <summary>
        /// 1 while OnIdle is attached, 0 otherwise; it is changed only through Interlocked.
        /// </summary>
        private static int _idleSubscribed;
    }
}
