/*
 * Queries an update endpoint with the running assembly's version, turns the JSON reply into an
 * UpdateInfo and caches the last successful result for ten minutes. CheckAsync does the request
 * and fills the shared cache fields, while GetCached and HasFreshCache only read them.
 * TryCheckOnStartup runs a check and tells the user about a new version at most once per version
 * per session, through the command line and, for forced updates, a message box.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace CadQuantityTakeoffToolbox.Updates
{
    public static class UpdateClient
    {
        public const string ApiBase = "https://toolbox.example/api/update.php";
        /// <summary>
        /// One shared client serves all checks; a request taking over 10 seconds fails and
        /// CheckAsync returns null.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private static UpdateInfo _lastInfo;
        private static DateTime _lastCheck = DateTime.MinValue;
        /// <summary>
        /// Version last announced by TryCheckOnStartup, so a repeat check finding the same version
        /// stays silent.
        /// </summary>
        private static string _notifiedVersion = "";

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

        /// <summary>
        /// True only after a successful CheckAsync less than 10 minutes ago, e.g. 9.5 minutes gives
        /// true and 10 gives false.
        /// </summary>
        public static bool HasFreshCache =>
            _lastInfo != null && (DateTime.UtcNow - _lastCheck).TotalMinutes < 10;

        public static string CurrentVersion
        {
            get
            {
                try
                {
                    var v = Assembly.GetExecutingAssembly().GetName().Version;
                    if (v != null) return v.ToString(3);
                }
                catch { }
                return "1.0.0";
            }
        }

        public static async Task<UpdateInfo> CheckAsync()
        {
            try
            {
                var url = $"{ApiBase}?current={Uri.EscapeDataString(CurrentVersion)}";
                var resp = await Http.GetAsync(url);
                var body = await resp.Content.ReadAsStringAsync();
                // Any failure in the request, the JSON parse or the casts below is caught and
                // returns null, leaving the earlier cache untouched.
                var data = Newtonsoft.Json.Linq.JObject.Parse(body);

                if (!(bool)(data["ok"] ?? false)) return null;

                var info = new UpdateInfo
                {
                    HasUpdate = (bool)(data["has_update"] ?? false)
                };

                var latest = data["latest"];
                // When latest is absent or not an object, the UpdateInfo keeps its defaults: empty
                // strings, channel stable, size 0, not forced.
                if (latest != null && latest.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                {
                    info.LatestVersion = latest["version"]?.ToString() ?? "";
                    info.ReleaseDate = latest["release_date"]?.ToString() ?? "";
                    info.Channel = latest["channel"]?.ToString() ?? "stable";
                    info.DownloadUrl = latest["download_url"]?.ToString() ?? "";
                    info.FileSize = (long)(latest["file_size"] ?? 0L);
                    info.Md5 = latest["md5"]?.ToString() ?? "";
                    info.ReleaseNotes = latest["release_notes"]?.ToString() ?? "";
                    info.IsForce = (bool)(latest["is_force"] ?? false);
                }

                // The cache is written only after a fully parsed reply.
                _lastInfo = info;
                _lastCheck = DateTime.UtcNow;
                return info;
            }
            catch { }

            return null;
        }

        public static UpdateInfo GetCached()
        {
            if (HasFreshCache) return _lastInfo;
            return null;
        }

        public static async void TryCheckOnStartup()
        {
            var info = await CheckAsync();
            if (info == null || !info.HasUpdate) return;
            if (info.LatestVersion == _notifiedVersion) return;

            // Recorded before any UI is shown, so a message that fails to display still counts as
            // notified.
            _notifiedVersion = info.LatestVersion;

            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                doc?.Editor.WriteMessage(
                    $"\n\ud83d\udce2 [CAD算量工具箱] 发现新版本 v{info.LatestVersion}，" +
                    "可在「系统设置 → 登录与授权 → 软件更新」查看并下载。\n");

                // Forced updates additionally show a modal box with the release notes; any UI
                // error is swallowed.
                if (info.IsForce)
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"检测到新版本 v{info.LatestVersion}（强制更新）:\n\n{info.ReleaseNotes}\n\n" +
                        "请下载更新包并替换插件文件后重启 AutoCAD。",
                        "软件更新",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch { }
        }
    }
}
