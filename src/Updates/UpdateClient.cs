/*
 * Asks the update endpoint whether a newer plugin release exists, sending the running assembly's
 * three-part version, and maps the JSON reply into an UpdateInfo. CheckAsync is the only place
 * that fills the process-wide cache, and GetCached and HasFreshCache read that cache for ten
 * minutes afterwards. TryCheckOnStartup runs a check that nobody waits on. It writes one
 * command-line notice per new version and adds a message box when the release is marked forced.
 * Every network, parsing and UI failure is swallowed, so callers see either a result or null.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CadQuantityTakeoffToolbox.Updates
{
    /// <summary>
    /// 自动更新客户端 — 查询官网更新接口。
    ///
    /// 请求 10 秒超时，失败静默。
    /// 发现新版本时在命令行提示用户，强制更新时再弹窗。
    /// </summary>
    public static class UpdateClient
    {
        public const string ApiBase = "https://toolbox-site.example/api/update.php";

        /// <summary>
        /// One client is shared by all checks; the 10-second timeout makes a slow server end in an
        /// exception, which CheckAsync turns into null.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>最近一次检查结果（进程级缓存，避免重复查询）</summary>
        private static UpdateInfo _lastCheck;
        /// <summary>
        /// MinValue until the first successful check; it only matters together with _lastCheck,
        /// which HasFreshCache tests first.
        /// </summary>
        private static DateTime _lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// 当前插件版本号（取 Assembly.Version，如 1.3.1.0 → 1.3.1）
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                try
                {
                    var v = Assembly.GetExecutingAssembly().GetName().Version;
                    if (v != null) return v.ToString(3);  // 主版本.次版本.构造版本
                }
                catch
                {
                }

                // Reached when the assembly has no version or reading it throws.
                return "1.0.0";
            }
        }

        /// <summary>
        /// 异步检查更新。失败时静默返回 null。
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            try
            {
                var url = $"{ApiBase}?current={Uri.EscapeDataString(CurrentVersion)}";
                // The HTTP status is not checked: any body is parsed, and a body that is not JSON
                // makes JObject.Parse throw, which ends in null.
                var response = await _http.GetAsync(url);
                var json = await response.Content.ReadAsStringAsync();
                var data = JObject.Parse(json);

                // A missing "ok" falls back to false through the JToken conversion; a false or
                // missing flag skips the cache update and returns null, leaving any earlier result
                // in place.
                if ((bool)(data["ok"] ?? false))
                {
                    var info = new UpdateInfo
                    {
                        HasUpdate = (bool)(data["has_update"] ?? false)
                    };

                    var latest = data["latest"];
                    // If "latest" is absent or not an object, the result keeps only HasUpdate and
                    // the UpdateInfo defaults.
                    if (latest != null && latest.Type == JTokenType.Object)
                    {
                        info.LatestVersion = latest["version"]?.ToString() ?? "";
                        info.ReleaseDate = latest["release_date"]?.ToString() ?? "";
                        info.Channel = latest["channel"]?.ToString() ?? "stable";
                        info.DownloadUrl = Absolute(latest["download_url"]?.ToString() ?? "");
                        // The explicit cast throws if file_size is not numeric, and the outer
                        // catch turns that into a null result.
                        info.FileSize = (long)(latest["file_size"] ?? 0L);
                        info.Md5 = latest["md5"]?.ToString() ?? "";
                        info.ReleaseNotes = latest["release_notes"]?.ToString() ?? "";
                        info.IsForce = (bool)(latest["is_force"] ?? false);
                    }

                    // Only successful replies reach the cache, so a failed check never clears a
                    // fresh earlier result.
                    _lastCheck = info;
                    _lastCheckTime = DateTime.UtcNow;
                    return info;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// 官网返回的 download_url 可能是相对路径（如 /downloads/xxx.zip）。
        /// 统一拼成绝对 URL。
        /// </summary>
        private static string Absolute(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return raw;
            return "https://toolbox-site.example" + (raw.StartsWith("/") ? raw : "/" + raw);
        }

        /// <summary>
        /// 返回缓存的检查结果（如果 10 分钟内已检查过）。
        /// </summary>
        public static UpdateInfo GetCached()
        {
            // Returns null both when no check has succeeded and when the last one is ten or more
            // minutes old.
            if (HasFreshCache)
            {
                return _lastCheck;
            }

            return null;
        }

        public static bool HasFreshCache
        {
            get
            {
                if (_lastCheck != null)
                {
                    // Strict less-than: a result checked 9.9 minutes ago is fresh, and one checked
                    // exactly 10 minutes ago is not.
                    return (DateTime.UtcNow - _lastCheckTime).TotalMinutes < 10;
                }

                return false;
            }
        }

        /// <summary>
        /// 静默后台检查（fire-and-forget）。
        /// 结果存到 _lastCheck，GUI 可读取。
        /// 发现新版本时弹出一次命令行提示。
        /// </summary>
        public static async void TryCheckOnStartup()
        {
            // async void: the caller does not wait. CheckAsync already turns its own failures into
            // null, so only the notice code below needs its own catch.
            var info = await CheckAsync();
            if (info == null || !info.HasUpdate) return;
            // Compared against the last version announced in this process, so repeated startup
            // checks stay quiet until a different version appears.
            if (info.LatestVersion == _lastNotifiedVersion) return;  // 避免重复提示

            // Recorded before anything is shown, so a notice that throws is not retried for the
            // same version.
            _lastNotifiedVersion = info.LatestVersion;

            try
            {
                // 命令行提示（AutoCAD 命令窗口）
                var doc = Application.DocumentManager.MdiActiveDocument;
                // With no active document the command-line notice is skipped, but a forced update
                // still shows the message box.
                doc?.Editor.WriteMessage(
                    $"\n📢 [CAD算量工具箱] 发现新版本 v{info.LatestVersion}，可在「用户中心」查看并下载。\n");

                // 强制更新：弹窗强提示
                if (info.IsForce)
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"检测到新版本 v{info.LatestVersion}（强制更新）:\n\n{info.ReleaseNotes}\n\n请下载更新包并替换插件文件后重启 AutoCAD。",
                        "软件更新", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts empty, so any non-empty LatestVersion is announced the first time it is seen.
        /// </summary>
        private static string _lastNotifiedVersion = "";

        /// <summary>
        /// Its defaults match the fallbacks CheckAsync uses for missing JSON fields.
        /// </summary>
        public class UpdateInfo
        {
            public bool HasUpdate { get; set; }
            public string LatestVersion { get; set; } = "";
            public string ReleaseDate { get; set; } = "";
            public string Channel { get; set; } = "stable";
            public string DownloadUrl { get; set; } = "";
            public long FileSize { get; set; }
            public string Md5 { get; set; } = "";
            public string ReleaseNotes { get; set; } = "";
            public bool IsForce { get; set; }
        }
    }
}
