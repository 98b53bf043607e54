/*
 * Builds the settings for the AutoCAD feature-package host and starts one shared FeatureHost from
 * them. LoadConfig reads features.json next to the host DLL and fills each folder and the catalog
 * address. An environment variable wins first, then the file's value, resolved against the DLL
 * folder, then a built-in default. Ensure creates the folders, the optional signature verifier,
 * the adapter and the host, hooks native library lookup and runs Startup, keeping everything in
 * static fields. The optional watchers reuse that state, and Shutdown disposes it all and clears
 * the fields so a later Ensure starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Host.AutoCAD
{
    /// <summary>
    /// AutoCAD 侧宿主配置（<c>features.json</c>）。
    /// 字段可由环境变量覆盖，便于不同发布包复用同一 DLL。
    /// </summary>
    public sealed class FeatureHostConfig
    {
        /// <summary>
        /// Reading accepts any property casing, // comments and trailing commas; writing is
        /// indented and leaves out properties that are null.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Before LoadConfig runs, these hold whatever the JSON gave, possibly relative or null;
        /// afterwards the three path properties are non-empty absolute-or-combined paths and
        /// CatalogUrl is a URI or null.
        /// </summary>
        public string FeaturesRoot { get; set; }
        public string CatalogUrl { get; set; }
        public string PublicKeyPath { get; set; }
        public string ScriptsRoot { get; set; }

        public static FeatureHostConfig FromJson(string json)
        {
            // A JSON literal null deserializes to null and is replaced by an empty config;
            // malformed JSON throws JsonException to the caller.
            return JsonSerializer.Deserialize<FeatureHostConfig>(json, JsonOptions) ?? new FeatureHostConfig();
        }

        /// <summary>
        /// Read and parse errors propagate from here; LoadConfig is the caller that swallows them.
        /// </summary>
        public static FeatureHostConfig FromFile(string path)
        {
            return FromJson(File.ReadAllText(path));
        }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this, JsonOptions);
        }

        public void SaveTo(string path)
        {
            File.WriteAllText(path, ToJson());
        }
    }

    /// <summary>
    /// AutoCAD 侧功能包宿主启动。<see cref="Ensure"/> 只构造一次 <see cref="FeatureHost"/>，
    /// 并保存静态引用，供后续访问与 <see cref="Shutdown"/> 关闭。
    /// </summary>
    public static class FeatureHostBootstrap
    {
        /// <summary>
        /// These statics hold the one process-wide host set up by Ensure; they stay null until then
        /// and are reset to null by Shutdown.
        /// </summary>
        private static FeatureHost currentHost;
        private static AutoCadHostAdapter currentAdapter;
        private static FeatureHostConfig currentConfig;
        private static IDisposable nativeResolverHook;
        private static FeatureHotplugWatcher hotplugWatcher;
        private static DevReloadWatcher devReloadWatcher;
        public static FeatureHostConfig Config { get { return currentConfig; } }
        public static FeatureHost Current { get { return currentHost; } }
        public static AutoCadHostAdapter Adapter { get { return currentAdapter; } }

        public static string HostDirectory
        {
            get
            {
                // Falls back to "." when GetDirectoryName yields null, so path combining below
                // still gets a directory.
                return System.IO.Path.GetDirectoryName(typeof(FeatureHostBootstrap).Assembly.Location) ?? ".";
            }
        }

        /// <summary>
        /// 从宿主 DLL 所在目录读 <c>features.json</c>；文件不存在则退回默认规则：<c>{本目录}\features</c>。
        /// 相对路径在本目录下解析。公钥默认 <c>本目录\cadqto.pub.pem</c>。
        /// </summary>
        public static FeatureHostConfig LoadConfig(string configPath = null)
        {
            string dir = HostDirectory;
            // An explicit configPath is used as given and is not resolved against the host
            // directory.
            string path = configPath ?? System.IO.Path.Combine(dir, "features.json");
            FeatureHostConfig cfg = new FeatureHostConfig();
            if (File.Exists(path))
            {
                // A missing, unreadable or malformed file leaves the empty config, so every field
                // below falls through to its default.
                try { cfg = FeatureHostConfig.FromFile(path); }
                catch { }
            }

            // For example, with no CADQTO_FEATURES_ROOT set and "pkgs" in the file, FeaturesRoot
            // becomes {host dir}\pkgs; with both blank it becomes {host dir}\features.
            cfg.FeaturesRoot = EnvOrDefault("CADQTO_FEATURES_ROOT") ?? ResolvePath(dir, cfg.FeaturesRoot)
                               ?? Path.Combine(dir, "features");
            cfg.PublicKeyPath = EnvOrDefault("CADQTO_PUBKEY") ?? ResolvePath(dir, cfg.PublicKeyPath)
                                ?? Path.Combine(dir, "cadqto.pub.pem");
            cfg.ScriptsRoot = EnvOrDefault("CADQTO_SCRIPTS_ROOT") ?? ResolvePath(dir, cfg.ScriptsRoot)
                              ?? DefaultScriptsRoot();
            // The environment value replaces the file's value before resolution, so a relative
            // path from either source is resolved the same way.
            string envUrl = EnvOrDefault("CADQTO_CATALOG_URL") ?? cfg.CatalogUrl;
            cfg.CatalogUrl = ResolveCatalogUrl(dir, envUrl);
            return cfg;
        }

        /// <summary>
        /// 确保宿主存在并启动。可重复调用——只构造一次。
        /// <paramref name="catalogAuth"/> 为可选的回调，用于提供目录请求的认证信息。
        /// </summary>
        public static FeatureHost Ensure(FeatureHostConfig config = null, ILicenseGate license = null, IHostAdapter adapter = null, Func<CatalogAuth> catalogAuth = null)
        {
            // Later calls return the existing host and ignore all their arguments, including a
            // different config.
            if (currentHost != null) return currentHost;
            currentConfig = config ?? LoadConfig();
            // LoadConfig always fills FeaturesRoot, so this can only fire for a caller-supplied
            // config.
            if (string.IsNullOrWhiteSpace(currentConfig.FeaturesRoot))
                throw new InvalidOperationException("FeaturesRoot 为空");

            // Both folders are created before the host is built, so the host and Startup can rely
            // on them existing.
            Directory.CreateDirectory(currentConfig.FeaturesRoot);
            if (!string.IsNullOrWhiteSpace(currentConfig.ScriptsRoot)) Directory.CreateDirectory(currentConfig.ScriptsRoot);

            IPackageSignatureVerifier verifier = null;
            // With no key file the verifier stays null and the host is built without signature
            // checking.
            if (!string.IsNullOrWhiteSpace(currentConfig.PublicKeyPath) && File.Exists(currentConfig.PublicKeyPath))
                verifier = RsaManifestVerifier.FromPublicKeyFile(currentConfig.PublicKeyPath);

            IHostAdapter hostAdapter = adapter ?? new AutoCadHostAdapter();
            // Stays null when the caller passes an adapter of another type, so Adapter and the
            // HostMenuChanged cleanup in Shutdown then do nothing.
            currentAdapter = hostAdapter as AutoCadHostAdapter;
            // Host diagnostics go to the same debug log file as this class's own messages.
            currentHost = new FeatureHost(hostAdapter, currentConfig.FeaturesRoot, verifier, license,
                                 null, currentConfig.ScriptsRoot, null) { Diagnostics = WriteDebugLog, CatalogAuthProvider = catalogAuth };
            // 把宿主目录加入默认上下文的 native 库解析路径
            if (Environment.GetEnvironmentVariable("CADQTO_SKIP_NATIVE") != "1")
            {
                // The hook is in place before Startup loads packages; a failure to install it is
                // ignored and startup continues.
                try { nativeResolverHook = NativeLibraryResolution.HookDefaultContext(new[] { HostDirectory }); }
                catch { }
            }
            // Setting CADQTO_SKIP_FEATURES to "1" builds the host without loading packages, and
            // the log then reports that none are enabled.
            IReadOnlyList<string> loaded = Environment.GetEnvironmentVariable("CADQTO_SKIP_FEATURES") == "1"
                                           ? new List<string>()
                                           : currentHost.Startup();

            try
            {
                // The log line lists the names Startup returned, e.g. "已激活 2 个功能包 -> A, B".
                WriteDebugLog(loaded != null && loaded.Count > 0
                    ? "[FeatureHost] Startup: 已激活 " + loaded.Count + " 个功能包 -> " + string.Join(", ", loaded)
                    : "[FeatureHost] Startup: 无已启用功能包（features 目录为空，或全部 Enabled=false）");
            }
            catch { }
            return currentHost;
        }

        /// <summary>向调试日志文件追加一行。</summary>
        public static void DebugLog(string message) { WriteDebugLog(message); }

        /// <summary>
        /// Appends to %LocalAppData%\CadQto\cadqto_debug.log with a time-of-day stamp only; every
        /// failure is swallowed so logging can never break the caller.
        /// </summary>
        private static void WriteDebugLog(string message)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "cadqto_debug.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch { }
        }

        /// <summary>
        /// 启动 <see cref="FeatureHotplugWatcher"/>：监听功能包目录，变化时调用 <paramref name="onChanged"/>。
        /// 可重复调用——只创建一次，返回监听器是否处于活动状态。
        /// </summary>
        public static bool StartHotplugWatcher(Action onChanged)
        {
            // Only the first call subscribes its callback; later calls return the existing
            // watcher's state. The root comes from the current config and is null if Ensure has
            // not yet run.
            if (hotplugWatcher != null) return hotplugWatcher.IsActive;
            hotplugWatcher = new FeatureHotplugWatcher(currentConfig?.FeaturesRoot);
            hotplugWatcher.Changed += onChanged;
            return hotplugWatcher.IsActive;
        }

        /// <summary>暂停热插入监听；监听器保留，可用 <see cref="ResumeHotplug"/> 恢复。</summary>
        public static void PauseHotplug() { hotplugWatcher?.Pause(); }

        /// <summary>
        /// Counterpart of PauseHotplug; does nothing when no watcher has been started.
        /// </summary>
        public static void ResumeHotplug() { hotplugWatcher?.Resume(); }

        /// <summary>
        /// 启动 <see cref="DevReloadWatcher"/>：收到重载请求时把路径列表交给 <paramref name="onRequest"/>。
        /// 可重复调用——只创建一次，返回监听器是否处于活动状态。
        /// </summary>
        public static bool StartDevReloadWatcher(Action<string[]> onRequest)
        {
            // As with the hotplug watcher, only the first caller's onRequest is attached.
            if (devReloadWatcher != null) return devReloadWatcher.IsActive;
            devReloadWatcher = new DevReloadWatcher();
            devReloadWatcher.Requested += onRequest;
            return devReloadWatcher.IsActive;
        }

        /// <summary>插件卸载时释放单例引用，避免跨会话残留。</summary>
        public static void Shutdown()
        {
            // Each dispose is wrapped separately so one failure does not stop the rest, and each
            // field is cleared so the Start methods and Ensure create new instances next time.
            try { hotplugWatcher?.Dispose(); } catch { }
            hotplugWatcher = null;
            try { devReloadWatcher?.Dispose(); } catch { }
            devReloadWatcher = null;
            // 解除宿主菜单变更回调的引用
            if (currentAdapter != null) { try { currentAdapter.HostMenuChanged = null; } catch { } }
            // With the callback cleared first, any menu removal made while the host is disposed
            // acts on the Ribbon directly instead of calling it.
            currentAdapter = null;
            try { currentHost?.Dispose(); } catch { }
            currentHost = null;
            // The native resolver hook is released last, after the host that may have used it.
            try { if (nativeResolverHook != null) nativeResolverHook.Dispose(); } catch { }
            nativeResolverHook = null;
        }

        /// <summary>
        /// Blank or whitespace values count as unset; others are trimmed.
        /// </summary>
        private static string? EnvOrDefault(string name)
        {
            string? raw = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrWhiteSpace(raw) ? null : raw!.Trim();
        }

        /// <summary>
        /// A rooted value is kept; "pkgs" with base C:\cad gives C:\cad\pkgs; blank gives null so
        /// the caller's next fallback applies.
        /// </summary>
        private static string? ResolvePath(string baseDir, string? maybeRelative)
        {
            if (string.IsNullOrWhiteSpace(maybeRelative)) return null;
            return Path.IsPathRooted(maybeRelative) ? maybeRelative : Path.Combine(baseDir, maybeRelative!);
        }

        /// <summary>
        /// Scripts default to the roaming ApplicationData folder, not the host directory.
        /// </summary>
        private static string DefaultScriptsRoot()
        {
            return Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "CadQto", "scripts");
        }

        /// <summary>
        /// 含 <c>://</c> 的绝对 URI 原样使用；其余按本地路径处理（相对路径在 <paramref name="baseDir"/> 下解析）并转为绝对 URI，
        /// 无法转换时原样返回。
        /// </summary>
        private static string? ResolveCatalogUrl(string baseDir, string? baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            if (baseUrl!.Contains("://")) return baseUrl; // 已含 scheme 的 URI，直接使用
            try
            {
                string local = Path.IsPathRooted(baseUrl) ? baseUrl : Path.Combine(baseDir, baseUrl);
                return new Uri(local).AbsoluteUri;
            }
            catch (UriFormatException)
            {
                return baseUrl;
            }
        }
    }
}
