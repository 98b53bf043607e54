/*
 * Manages a CAD plugin's feature packages and user scripts through one object. The constructor
 * wires up a feature store, installer, integrity report, downloader and license gate, and every
 * public operation goes through them. Startup scans the store, loads and activates each enabled
 * feature, then loads trusted, enabled scripts only if the host integrity check passed. Reconcile
 * reloads the registry, unloads features whose version on disk changed, reruns Startup and unloads
 * anything no longer enabled. Install checks a package before it is registered, and Shutdown
 * unloads all features and notifies the host once per session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    /// <summary>
    /// Owns the feature manager, store and installer for one session; Startup, or Reconcile, which
    /// calls it, must run before features are active, and Dispose ends the session through
    /// Shutdown.
    /// </summary>
    public sealed class FeatureHost : IDisposable
    {
        /// <summary>
        /// When hostDir is blank, integrity is verified against the directory of this assembly. A
        /// missing downloader or license gate falls back to a default instance, and a blank
        /// scriptsRoot leaves Scripts null, so every script operation then returns false or an
        /// empty list.
        /// </summary>
        public FeatureHost(IHostAdapter host, string featuresRoot, IPackageSignatureVerifier? verifier = null, ILicenseGate? license = null, PackageDownloader? downloader = null, string? scriptsRoot = null, string? hostDir = null)
        {
            if (string.IsNullOrWhiteSpace(featuresRoot)) throw new ArgumentException("featuresRoot 不能为空", nameof(featuresRoot));
            Host = host ?? throw new ArgumentNullException(nameof(host));
            Context = new ToolboxContext();
            Features = new FeatureManager(Context, host);
            // The store is opened before the installer, and its recovery state is checked at once
            // so the rebuilt registry is reported while the host log is available.
            Store = FeatureStore.Open(featuresRoot);
            // installed.json 解析失败时已被备份并按磁盘重建登记：报告出来，而不是静默吞掉。
            if (Store.WasRecovered)
                host.Services?.Log("[FeatureHost] installed.json 无法解析，已备份到 " + Store.CorruptBackupPath
                    + "，并按磁盘重建登记（" + Store.State.Features.Count + " 项，默认启用）—— 如启用项不对请手工调整");
            Installer = new FeatureInstaller(featuresRoot, verifier);
            // Integrity is computed once and never refreshed; a failing report keeps scripts out
            // of StartupScripts, EnableScript and Reconcile's enabled set for this object's whole
            // lifetime.
            Integrity = KernelIntegrity.Verify(string.IsNullOrWhiteSpace(hostDir) ? Path.GetDirectoryName(typeof(FeatureHost).Assembly.Location)! : hostDir!);
            if (!Integrity.Ok) host.Services?.Log("[FeatureHost] " + Integrity.Summary + " —— 用户脚本将被拒绝加载");
            Downloader = downloader ?? new PackageDownloader();
            License = license ?? AlwaysGrantedLicenseGate.Instance;
            Scripts = string.IsNullOrWhiteSpace(scriptsRoot) ? null : ScriptStore.Open(scriptsRoot!);
        }

        public IHostAdapter Host { get; }
        public ToolboxContext Context { get; }
        public FeatureManager Features { get; }
        public FeatureStore Store { get; }
        public FeatureInstaller Installer { get; }
        public PackageDownloader Downloader { get; }
        public ScriptStore? Scripts { get; }
        public IntegrityReport Integrity { get; }
        public ILicenseGate License { get; }
        /// <summary>
        /// Stays null until SetCatalog or LoadCatalog succeeds; Install then uses the entry's own
        /// Url without resolving it.
        /// </summary>
        public FeatureCatalog? Catalog { get; private set; }

        /// <summary>
        /// Optional sink for detailed traces; Diag does nothing when it is unset, so only failures
        /// also written to Host.Services.Log remain visible.
        /// </summary>
        public Action<string>? Diagnostics { get; set; }
        private void Diag(string message) => Diagnostics?.Invoke(message);

        /// <summary>装载所有「已安装 + 启用」的功能（并尝试激活），返回激活成功的 Id 列表。</summary>
        public IReadOnlyList<string> Startup()
        {
            // Resetting here lets a later Shutdown send OnDisconnecting again, even if an earlier
            // session already sent it.
            _disconnectNotified = false;   // 本会话的 Shutdown() 应该发新一轮 OnDisconnecting。
            var activated = new List<string>();
            var scanned = Store.Scan();   // 管理端文件可能刚被改过
            Diag($"[FeatureHost] 扫描：登记 {Store.State.Features.Count} 项 / 磁盘可用 {scanned.Count} 项");
            foreach (var f in scanned)
            {
                // The placeholder is only for messages; entries without registry state are skipped
                // below.
                var id = f.State?.Id ?? "<未知>";
                // The checks run in this order: scan error first, then missing registry state,
                // then the disabled flag, so a broken package is reported even if it is disabled.
                if (f.Error != null) { Diag("[FeatureHost] 跳过 " + id + "：" + f.Error); continue; }
                if (f.State == null) { Diag("[FeatureHost] 跳过（登记缺失）"); continue; }
                if (!f.State.Enabled) { Diag("[FeatureHost] 跳过 " + id + "：已禁用"); continue; }
                try
                {
                    var pkg = new FeaturePackage(f.Manifest!, f.AssemblyPath!);
                    // Loading without activation and then activating separately means an already
                    // loaded feature is only re-activated. Only ids whose Activate returned true
                    // go into the result.
                    if (!Features.IsLoaded(pkg.Id)) Features.Load(pkg, activate: false);
                    if (Features.Activate(pkg.Id)) activated.Add(pkg.Id);
                    else Diag("[FeatureHost] 激活失败 " + id + "（Load 成功但 Activate 返回 false）");
                }
                catch (Exception ex) { Diag($"[FeatureHost] 启动装载失败 {id}：{ex.GetType().Name}: {ex.Message}"); Host.Services.Log("[FeatureHost] 启动装载失败 " + id + ": " + ex.Message); }
            }
            // 重装不同版本后，旧子目录会残留：启动时清掉。
            foreach (var f in scanned) if (f.State != null) PruneStaleVersions(f.State.Id, f.State.Version);
            // Scripts load after all features, and their ids are not added to the returned list.
            StartupScripts();
            return activated;
        }

        /// <summary>
        /// 管理端修改了 installed.json / 卸载了文件之后调用：让宿主「看到」那些改动——
        /// 重读登记、装载新启用的、卸载已经停用或文件消失的。
        /// </summary>
        public IReadOnlyList<string> Reconcile()
        {
            // Reload must come first so that the Scan calls below and in Startup see the registry
            // as the admin tool left it.
            Store.Reload();
            // 先识别「已装载但磁盘上的版本变了」的功能（管理端装了新版本）——否则已装载的还是旧版本实例。
            // 直接卸掉旧实例，让下面的 Startup() 按磁盘上的新版本装载。
            foreach (var scan in Store.Scan())
            {
                var iid = scan.State?.Id;
                if (string.IsNullOrEmpty(iid) || scan.Error != null) continue;
                if (!Features.IsLoaded(iid!)) continue;
                var loadedVersion = Features.GetLoadedVersion(iid!);
                // The manifest version on disk takes priority over the registry version. Example:
                // loaded "1.0" and manifest "1.1" differ, so 1.0 is unloaded and Startup then
                // loads 1.1; "1.0" against "1.0" leaves the instance alone.
                var diskVersion = scan.Manifest?.Version ?? scan.State!.Version;
                if (!string.IsNullOrEmpty(diskVersion) && !string.Equals(loadedVersion, diskVersion, System.StringComparison.OrdinalIgnoreCase))
                {
                    Diag($"[FeatureHost] 对账升级 {iid}：{loadedVersion} → {diskVersion}");
                    // If unloading throws, the old instance stays loaded; Startup then skips Load
                    // because IsLoaded is true and only re-activates the old version.
                    try { Features.Deactivate(iid!); Features.Unload(iid!); }
                    catch (Exception ex) { Diag($"[FeatureHost] 对账升级卸载失败 {iid}：{ex.GetType().Name}: {ex.Message}"); }
                }
            }
            // Startup rescans, resets the disconnect flag and loads scripts; its activated list is
            // what Reconcile returns.
            var activated = Startup();
            // The enabled set compares ids without regard to case and must include trusted
            // scripts, because scripts are loaded through the same FeatureManager and would
            // otherwise be unloaded by the loop below.
            var enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var scan in Store.Scan())
                if (scan.State != null && scan.State.Enabled) enabled.Add(scan.State.Id);
            if (Scripts != null && Integrity.Ok)
                foreach (var s in Scripts.Scan())
                    if (s.Error == null && s.Trusted && s.Enabled) enabled.Add(s.Id);
            // The snapshot is needed because Unload changes LoadedIds while the loop runs. A
            // feature turned off by Disable stays loaded but inactive, and it is unloaded here
            // because its registry entry is now disabled.
            foreach (var loaded in Features.LoadedIds.ToArray())
            {
                if (enabled.Contains(loaded)) continue;   // 已启用/仍在磁盘上：留着
                try { Features.Deactivate(loaded); Features.Unload(loaded); Diag("[FeatureHost] 对账卸载 " + loaded + "（已停用或磁盘上不存在）"); }
                catch (Exception ex) { Diag($"[FeatureHost] 对账卸载失败 {loaded}：{ex.GetType().Name}: {ex.Message}"); }
            }
            return activated;
        }

        private void StartupScripts()
        {
            // Scripts load only when a scripts root was given and integrity passed; otherwise no
            // script is loaded at all.
            if (Scripts == null) return;
            if (!Integrity.Ok) return;   // 宿主装配被篡改 → 一个用户脚本都不装载
            foreach (var s in Scripts.Scan())
            {
                if (s.Error != null || !s.Trusted || !s.Enabled) continue;
                // A failure is logged and the loop moves on, so one bad script does not stop the
                // others.
                try { LoadScript(s); } catch (Exception ex) { Host.Services.Log("[FeatureHost] 脚本装载失败 " + s.Id + ": " + ex.Message); }
            }
        }

        private void LoadScript(ScriptEntry s)
        {
            // Only id, name, version, entry type and entry assembly are copied into a fresh
            // manifest. Activate's result is ignored here; EnableScript checks IsActive afterwards
            // instead.
            var pkg = new FeaturePackage(new FeatureManifest
            {
                Id = s.Manifest!.Id, Name = s.Manifest.Name, Version = s.Manifest.Version,
                EntryType = s.Manifest.EntryType, EntryAssembly = s.Manifest.EntryAssembly,
            }, s.AssemblyPath!);
            if (!Features.IsLoaded(pkg.Id)) Features.Load(pkg, activate: false);
            Features.Activate(pkg.Id);
        }

        /// <summary>重扫脚本目录（管理端刚复制过来之后起效）。返回最新清单。</summary>
        public IReadOnlyList<ScriptEntry> ReloadScripts() => Scripts?.Scan() ?? Array.Empty<ScriptEntry>();

        /// <summary>
        /// 信任/取消信任一段脚本。取消信任会立即停用它（一段没被信任的代码，不能再运行）。
        /// 信任之后还要走 <see cref="EnableScript"/> 才会真正装载（**启用是独立开关**：可以信任但不启用）。
        /// </summary>
        public bool TrustScript(string id, bool trusted)
        {
            // Returns false when there is no scripts root or the id is unknown, and an errored
            // script cannot be trusted. Removing trust works even on an errored script.
            if (Scripts == null) return false;
            var existing = Scripts.Find(id);
            if (existing == null) return false;                       // 脚本不存在
            if (trusted && existing.Error != null) return false;       // 有问题的脚本不能被信任
            Scripts.SetTrusted(id, trusted);
            // DisableScript unloads the script if it is loaded and persists enabled=false, so a
            // script that loses trust stops running at once.
            if (!trusted) DisableScript(id);                          // 取消信任 = 立即停用（无条件）
            // The scan's return value is discarded; this call only follows the trust change.
            Scripts.Scan();
            return true;
        }

        /// <summary>启用一段脚本（必须已被信任）。成功装载并激活才算数。</summary>
        public bool EnableScript(string id)
        {
            if (Scripts == null) return false;
            // 宿主装配被篡改 → 用户脚本一个都不装载。
            if (!Integrity.Ok)
            {
                // The log lists every integrity problem joined with "；" so the user sees why
                // scripts are refused.
                Host.Services.Log("[FeatureHost] 拒绝启用脚本：核心程序集完整性校验未通过（"
                    + string.Join("；", Integrity.Problems) + "）。请重新安装插件。");
                return false;
            }
            var s = Scripts.Find(id);
            // Preconditions in order: the script exists, has no scan error, and is trusted; any
            // failure returns false without touching the enabled flag.
            if (s == null || s.Error != null) return false;            // 读不了就不启
            if (!Scripts.IsTrusted(id)) return false;                  // 没被信任就不能启用
            try { LoadScript(s); }
            catch (Exception ex) { Host.Services.Log($"[FeatureHost] 启用脚本失败 {id}: {ex.GetType().Name}: {ex.Message}"); return false; }
            // The enabled flag is written only after activation is confirmed. A script that loaded
            // but did not activate stays loaded, and this returns false.
            if (!Features.IsActive(id)) return false;                 // 没真正激活就不报成功、也不落盘
            Scripts.SetEnabled(id, true);
            Scripts.Scan();
            return true;
        }

        /// <summary>停用一段脚本：它调 API 开的命令/菜单/监听器统一释放。</summary>
        public bool DisableScript(string id)
        {
            if (Scripts == null) return false;
            // Deactivate comes before Unload so that the commands, menus and listeners the script
            // opened are released first. The enabled flag is written even when the script was
            // never loaded, and the result is true whenever a scripts root exists.
            if (Features.IsLoaded(id)) { Features.Deactivate(id); Features.Unload(id); }
            Scripts.SetEnabled(id, false);
            Scripts.Scan();
            return true;
        }

        /// <summary>
        /// 卸载所有已装载功能（插件正常退出时调用），让每个功能释放自己登记的命令/菜单/监听/RBAC。
        /// <see cref="IHostAdapter.OnDisconnecting"/> 在功能卸载之后调用，同一会话内只调一次。
        /// </summary>
        public void Shutdown()
        {
            // Each feature is unloaded directly with Unload; a failure is logged and the loop
            // moves on to the rest.
            foreach (var id in Features.LoadedIds.ToArray())
            {
                try { Features.Unload(id); }
                catch (Exception ex) { Host.Services.Log("[FeatureHost] 卸载失败 " + id + ": " + ex.Message); }
            }
            // Unloading runs on every call, but only the first call per session notifies the host,
            // so Dispose after an explicit Shutdown does not send OnDisconnecting twice.
            if (_disconnectNotified) return;          // 同一会话内只通知宿主 Disconnecting 一次
            _disconnectNotified = true;
            try { Host.OnDisconnecting(); }
            catch (Exception ex) { Host.Services.Log("[FeatureHost] OnDisconnecting 失败: " + ex.Message); }
        }

        /// <summary>启用某个已安装的功能（并尝试激活）。</summary>
        public bool Enable(string id)
        {
            // Works from the disk scan, so the feature needs both registry state and a clean
            // manifest. Load exceptions propagate to the caller, and the registry is marked
            // enabled only when Activate succeeds.
            var scanned = FindScanned(id);
            if (scanned == null || scanned.Error != null) return false;
            var pkg = new FeaturePackage(scanned.Manifest!, scanned.AssemblyPath!);
            if (!Features.IsLoaded(id)) Features.Load(pkg, activate: false);
            var ok = Features.Activate(id);
            if (ok) Store.MarkEnabled(id, true);
            return ok;
        }

        /// <summary>停用某个已装载的功能（运行时释放命令、菜单与 RBAC）。</summary>
        public bool Disable(string id)
        {
            // A required manifest blocks disabling before any other check runs.
            if (IsRequired(id))
            {
                Host.Services.Log("[FeatureHost] 拒绝停用常驻模块：" + id + "（manifest.required=true，它是其他模块的公共前提）");
                return false;
            }
            if (!Features.IsLoaded(id)) return false;
            // The feature is only deactivated and stays loaded; a later Reconcile unloads it
            // because the registry now says disabled.
            Features.Deactivate(id);
            Store.MarkEnabled(id, false);
            return true;
        }

        /// <summary>是否是常驻模块（manifest.required）。</summary>
        public bool IsRequired(string id)
        {
            var scanned = FindScanned(id);
            // Returns false when the feature is not in the scan or its manifest is missing.
            return scanned?.Manifest != null && scanned.Manifest.Required;   // 必须看 Manifest 不是 State
        }

        /// <summary>
        /// 通过宿主的命令入口执行一条已登记的命令。
        /// 返回这条命令有没有被实际执行——命令名为空或宿主没执行时就是 false。
        /// </summary>
        public bool GatewayInvoke(string commandName)
            => !string.IsNullOrEmpty(commandName) && Host.Commands.Invoke(commandName);

        /// <summary>装载能力目录（自动套宿主平台/年份过滤）。</summary>
        public void SetCatalog(FeatureCatalog catalog)
        {
            // A null catalog clears Catalog. The filter's removed count is discarded here, while
            // LoadCatalog logs it.
            Catalog = catalog;
            // 不适用于当前宿主平台/年份的条目在这里就剔掉，所有下游（列表 / 安装）都不用再兜底。
            Catalog?.FilterForHost(Host?.HostYear ?? 0, Host?.PlatformId);
        }

        /// <summary>未显式传入授权信息时，<see cref="LoadCatalog"/> 用它兜底（由外壳提供）。</summary>
        public Func<CatalogAuth>? CatalogAuthProvider { get; set; }

        /// <summary>
        /// 拉取并装载能力目录。
        ///
        /// <paramref name="auth"/> 为空时如果设置了 <see cref="CatalogAuthProvider"/>，就用它兜底
        /// （由外壳提供）。这样外壳再次手动刷新也不会掉回匿名。
        /// </summary>
        public FeatureCatalog LoadCatalog(string url, CatalogAuth? auth = null)
        {
            // Without an explicit auth object, the provider's result is used. A non-positive
            // HostYear is then filled from the host, and this changes the caller's auth object.
            if (auth is null && CatalogAuthProvider is not null) auth = CatalogAuthProvider();
            if (auth is not null && auth.HostYear <= 0) auth.HostYear = Host?.HostYear ?? 0;
            // Catalog is replaced only if FromUrl returns; if it throws, the previous catalog is
            // kept.
            Catalog = FeatureCatalog.FromUrl(url, Downloader, auth);
            var removed = Catalog.FilterForHost(Host?.HostYear ?? 0, Host?.PlatformId);
            if (removed > 0) Host?.Services?.Log($"[FeatureHost] 目录按宿主平台/年份过滤掉 {removed} 条（不适用于本机宿主）");
            return Catalog;
        }

        /// <summary>
        /// 安装前的授权闸：由 ILicenseGate 判断条目要求的授权是否都已获得。
        /// </summary>
        public bool IsLicenseGranted(CatalogEntry entry, out string missing)
            => LicenseRequirements.AllGranted(License, entry?.RequiresLicense, out missing);

        /// <summary>下载（若 <paramref name="preFetchedFile"/> 给出则复用，不重下）→ 整包校验 → 解压 → 包内验签/文件校验 → 安装 → 启用并尝试装载。</summary>
        public InstallResult Install(CatalogEntry entry, bool enable = true, string? preFetchedFile = null)
        {
            // The checks before any file work are: null entry, license gate, then a resolvable
            // URL. Each returns a failure result instead of throwing.
            if (entry is null) return InstallResult.Fail("目录条目为空");
            // 安装前授权闸：未授权 → 拒绝。
            if (!IsLicenseGranted(entry, out var missing)) return InstallResult.Fail("需要授权：" + missing);
            var url = Catalog?.ResolveUrl(entry) ?? entry.Url;   // 相对 URL 按目录解析
            if (string.IsNullOrWhiteSpace(url)) return InstallResult.Fail("目录条目缺少 Url");

            // A random eight-character name keeps concurrent installs apart; the finally block
            // deletes this directory whatever the outcome.
            var temp = Path.Combine(Path.GetTempPath(), "cadqto_pkg_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(temp);
                var packageFile = Path.Combine(temp, "package.cqpkg");
                // 复用已拉取的临时文件，没有就自己下。
                if (!string.IsNullOrWhiteSpace(preFetchedFile) && File.Exists(preFetchedFile!))
                    File.Copy(preFetchedFile!, packageFile, overwrite: true);
                else
                    Downloader.FetchToFile(url!, packageFile);

                // A declared size of zero or less skips the size check, and an empty Sha256 skips
                // the hash check; the hex digests are compared without regard to case.
                if (entry.Size > 0 && new FileInfo(packageFile).Length != entry.Size)
                    return InstallResult.Fail($"包大小不符（期望 {entry.Size}，实际 {new FileInfo(packageFile).Length}）");
                if (!string.IsNullOrEmpty(entry.Sha256) && !string.Equals(FeatureInstaller.Sha256File(packageFile), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    return InstallResult.Fail("整包哈希不符（下载损坏或被替换）");

                var extracted = Path.Combine(temp, "extracted");
                PackageArchive.Extract(packageFile, extracted);
                var manifestFile = Path.Combine(extracted, "manifest.json");
                if (!File.Exists(manifestFile)) return InstallResult.Fail("包内缺少 manifest.json");
                var manifest = FeatureManifest.FromFile(manifestFile);
                // The package must declare the same id as the catalog entry, so one entry cannot
                // install over another feature.
                if (!string.Equals(manifest.Id, entry.Id, StringComparison.OrdinalIgnoreCase))
                    return InstallResult.Fail($"包内 id 与目录不符（{manifest.Id} != {entry.Id}）");

                // These values must be read before Installer.Install and MarkInstalled change the
                // store. Example: registry 1.0 enabled and package 1.1 gives previousVersion
                // "1.0", wasEnabled true, versionChanged true; a fresh install gives null, false,
                // false.
                var existing = Store.Find(manifest.Id);
                var previousVersion = existing?.Version;                  // 升级前的版本（无则 null = 全新安装，失败要回滚）
                var wasEnabled = existing?.Enabled ?? false;
                var wasLoaded = Features.IsLoaded(manifest.Id);
                var versionChanged = !string.IsNullOrEmpty(previousVersion) && !string.Equals(previousVersion, manifest.Version, StringComparison.OrdinalIgnoreCase);

                // Returns the installer's own failure unchanged; nothing has been registered at
                // that point.
                var result = Installer.Install(extracted, manifest, replaceExisting: true);   // 包内已重验签 + 文件哈希
                if (!result.Ok) return result;

                // 先以未启用写登记（wasEnabled 必须在它之前取）
                Store.MarkInstalled(manifest.Id, manifest.Version, enabled: false);
                // With enable false, the flow goes straight to pruning, and the feature stays
                // registered as disabled.
                if (enable)
                {
                    // 升级且旧版本还在内存（装载程序集不可卸）：**保留登记**（指向磁盘上已写好的新版本），
                    // 重启后按新版本装载。
                    if (wasLoaded && versionChanged)
                    {
                        // The registry now points at the new version with its earlier enabled
                        // state, so the next Startup loads the new files. No pruning happens,
                        // because the old version is still running from its directory.
                        Store.MarkEnabled(manifest.Id, wasEnabled);   // 按安装前的启用状态恢复，而不是无条件启用
                        Host.Services.Log($"[FeatureHost] 升级 {manifest.Id} {previousVersion} → {manifest.Version}；"
                            + $"旧版本仍在内存，需重启生效（热替换不可用）");
                        return new InstallResult { Ok = true, InstalledPath = result.InstalledPath,
                            Message = $"已安装 v{manifest.Version}（原 v{previousVersion}）。当前运行的仍是旧版本 —— "
                                    + "重启 CAD 后生效（功能包引用宿主程序集时无法热替换，这是平台限制，不是安装失败）" };
                    }
                    // Exceptions from Enable are caught here rather than by the outer catch, so
                    // the rollback below can still run and report the detail.
                    Exception? enableEx = null; var enableOk = false;
                    try { enableOk = Enable(manifest.Id); } catch (Exception ex) { enableEx = ex; }
                    if (enableOk)
                    {
                        // Old version directories are removed only after the new version is
                        // active.
                        PruneStaleVersions(manifest.Id, manifest.Version);   // 成功才清旧版本目录
                        return result;
                    }
                    // The failure is split in two: not loaded at all leads to rollback, while
                    // loaded but not active keeps the install.
                    if (!Features.IsLoaded(manifest.Id))
                    {
                        // 装载失败 → 按是否升级分别回滚
                        var detail = enableEx != null ? $"{enableEx.GetType().Name}: {enableEx.Message}" : "装载失败（缺依赖 / 宿主不兼容 / 包内清单异常）";
                        // This path applies whenever a previous version was recorded. For an
                        // upgrade only the new version's directory is removed, and the old version
                        // is registered again with its earlier enabled state, so it keeps loading.
                        if (!string.IsNullOrEmpty(previousVersion))
                        {
                            // 升级失败：保留原版本登记，让宿主还能加载旧版本
                            if (versionChanged) { try { Installer.Uninstall(manifest.Id, manifest.Version); } catch { } }
                            // The previous version is registered again with its earlier enabled
                            // flag, so Startup loads it as before.
                            Store.MarkInstalled(manifest.Id, previousVersion!, enabled: wasEnabled);
                            Host.Services.Log($"[FeatureHost] 升级失败，已保留原版本 {manifest.Id} {previousVersion}: {detail}");
                            return InstallResult.Fail($"升级到 v{manifest.Version} 失败：{detail}（已保留原版本 v{previousVersion}，可继续使用）");
                        }
                        // 全新安装失败：清掉「已安装但未启用」的半截登记
                        try { Uninstall(manifest.Id); } catch { }
                        // Uninstall removes the version directory, the empty parent and the
                        // registry entry written above.
                        Host.Services.Log("[FeatureHost] 安装失败并已回滚 " + manifest.Id + ": " + detail);
                        return InstallResult.Fail("安装失败：" + detail + "（已回滚，未留下任何文件）");
                    }
                    // 已装载但没能激活：保留安装，提示未启用
                    var reason = enableEx != null ? "启用失败：" + enableEx.GetType().Name + ": " + enableEx.Message : "未启用（依赖未满足 / 宿主不兼容）";
                    Host.Services.Log("[FeatureHost] 已安装但未启用 " + manifest.Id + ": " + reason);
                    // Reported as success with a note, so HasNote is true. The registry stays
                    // disabled because Enable marks it only when activation succeeds.
                    return new InstallResult { Ok = true, InstalledPath = result.InstalledPath,
                        Message = "已安装，但" + reason + "（功能已登记；可在桌面端「功能包」页重新启用，或重启 CAD 后自动重试）" };
                }
                // With nothing loaded for this id, PruneStaleVersions deletes every other version
                // directory.
                PruneStaleVersions(manifest.Id, manifest.Version);   // 不启用 = 不装载，无运行中的版本可保护
                return result;
            }
            catch (Exception ex) { return InstallResult.Fail("安装失败: " + ex.GetType().Name + ": " + ex.Message); }
            finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
        }

        /// <summary>停用并卸载某个功能（运行时释放并删除文件/登记）。常驻模块拒绝卸载。</summary>
        public bool Uninstall(string id)
        {
            // A blank id returns false, and required features are refused before anything is
            // unloaded.
            if (string.IsNullOrWhiteSpace(id)) return false;
            // 常驻模块不可卸载 —— 与 Disable 一样用 IsRequired 挡住（它是其他模块的公共前提）。
            if (IsRequired(id))
            {
                Host.Services.Log("[FeatureHost] 拒绝卸载常驻模块：" + id + "（manifest.required=true）");
                return false;
            }
            // 先记下功能版本（卸载会删掉版本子目录）
            var scanned = FindScanned(id);
            // The version comes from the registry state and must be read before deletion, because
            // it names the directory to remove.
            var version = scanned?.State?.Version;
            if (Features.IsLoaded(id)) { Features.Deactivate(id); Features.Unload(id); }
            // 版本子目录：加载过的程序集文件可能被锁住，删不掉就回收后重试。
            if (!string.IsNullOrEmpty(version))
            {
                // Up to ten attempts, with a forced GC between them to release file handles held
                // by loaded assemblies. After the last failed attempt the loop ends silently.
                for (var i = 0; i < 10; i++)
                {
                    try { Installer.Uninstall(id!, version!); }
                    catch (IOException) { Collect(); continue; }
                    catch (UnauthorizedAccessException) { Collect(); continue; }
                    break;
                }
                // 子目录清完后把空的 <id> 父目录一并去掉。仅当父目录确实为空才删。
                try
                {
                    // The parent directory is deleted only when it is empty, so other versions of
                    // the same id are kept.
                    var parentDir = Path.Combine(Installer.Root, id);
                    if (Directory.Exists(parentDir) && Directory.GetFileSystemEntries(parentDir).Length == 0)
                        Directory.Delete(parentDir);
                }
                catch { }
            }
            // The registry entry is removed and true is returned even if the version directory
            // could not be deleted.
            Store.Remove(id!);
            return true;
        }

        /// <summary>强制回收：让 GC 释放文件句柄后再重试删除。</summary>
        private static void Collect()
        {
            // Collecting, waiting for finalizers and collecting again frees objects that
            // finalizers released. The 60 ms pause gives the file system time to drop the handles;
            // ten retries add at least 600 ms.
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            System.Threading.Thread.Sleep(60);
        }

        /// <summary>已激活的功能 Id 列表（只读）。</summary>
        public IReadOnlyList<string> ActiveIds => Features.LoadedIds.Where(Features.IsActive).ToArray();

        /// <summary>触发某个功能的自检（功能需实现 IFeatureSelfTest）。</summary>
        public string SelfTest(string id)
        {
            // Every outcome is returned as a message string, including exceptions from the
            // feature's own self-test, so callers can show it directly.
            if (!Features.IsLoaded(id)) return "未装载: " + id;
            var instance = Features.GetInstance(id);
            if (instance == null) return "无实例: " + id;
            if (instance is not IFeatureSelfTest selfTest) return id + " 未实现自检（IFeatureSelfTest）";
            try { return selfTest.SelfTest(); }
            catch (Exception ex) { return "自检异常: " + ex.GetType().Name + ": " + ex.Message; }
        }
        /// <summary>
        /// Needs both a loaded feature and an instance that implements IFeatureSelfTest.
        /// </summary>
        public bool SupportsSelfTest(string id) => Features.IsLoaded(id) && Features.GetInstance(id) is IFeatureSelfTest;

        /// <summary>
        /// Runs a full Store.Scan on each call and matches ids without regard to case; entries
        /// without registry state never match.
        /// </summary>
        private FeatureStore.ScannedFeature? FindScanned(string id)
            => Store.Scan().FirstOrDefault(s => s.State != null && string.Equals(s.State.Id, id, StringComparison.OrdinalIgnoreCase));

        private bool _disposed;
        /// <summary>
        /// Set by Shutdown and cleared by Startup, which ties the one-time notification to a
        /// session rather than to the object.
        /// </summary>
        private bool _disconnectNotified;   // 同一会话内只通知宿主 Disconnecting 一次

        /// <summary>启动或安装成功后：删掉该功能的旧版本目录。</summary>
        private void PruneStaleVersions(string id, string keepVersion)
        {
            // Blank ids or versions, and any segment that fails IsSafeSegment, stop the method
            // before a path is built.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(keepVersion)) return;
            // keepVersion 是磁盘上 manifest 的版本，绝不能原样拼路径。
            if (!FeatureInstaller.IsSafeSegment(id) || !FeatureInstaller.IsSafeSegment(keepVersion)) return;
            var featureDir = Path.Combine(Installer.Root, id);
            if (!Directory.Exists(featureDir)) return;
            // 决不删宿主认为「正在运行」的版本。
            var loadedVersion = Features.GetLoadedVersion(id);
            // Example: loaded 1.0 and keep 1.1 means nothing is deleted, because 1.0 is in use;
            // with nothing loaded, or 1.1 loaded, pruning goes ahead.
            if (loadedVersion != null && !string.Equals(loadedVersion, keepVersion, StringComparison.OrdinalIgnoreCase)) return;
            // Every subdirectory except keepVersion (compared without regard to case) counts as
            // stale.
            foreach (var dir in Directory.GetDirectories(featureDir))
            {
                var ver = Path.GetFileName(dir);
                if (string.Equals(ver, keepVersion, StringComparison.OrdinalIgnoreCase)) continue;
                // 旧目录锁住就跳过，下次启动再试（不因清理失败阻断启动）。
                var deleted = false;
                // Up to five attempts with a forced GC between them; a directory that is still
                // locked is logged and left for the next startup.
                for (var i = 0; i < 5 && !deleted; i++)
                {
                    try { Directory.Delete(dir, true); deleted = true; }
                    catch (IOException) { Collect(); }
                    catch (UnauthorizedAccessException) { Collect(); }
                }
                Host.Services.Log(deleted
                    ? "[FeatureHost] 已清理旧版本目录: " + id + "/" + ver
                    : "[FeatureHost] 旧版本目录暂时删不掉（可能被占用），下次启动再试: " + id + "/" + ver);
            }
        }

        /// <summary>
        /// Safe to call more than once; Shutdown runs before the context is disposed, so features
        /// are unloaded while the context still exists.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Shutdown();
            Context.Dispose();
        }
    }

    /// <summary>安装/校验结果（给前端展示）。</summary>
    public sealed class InstallResult
    {
        /// <summary>
        /// Success always sets Message to "ok", which keeps HasNote false. The results built by
        /// hand in Install carry an upgrade or not-enabled message and so count as notes.
        /// </summary>
        public bool Ok { get; set; }
        public string? Message { get; set; }
        public string? InstalledPath { get; set; }
        /// <summary>Message 是否为需要单独展示的提示（如「已安装但未启用/重启后生效」）。纯「ok」不算。</summary>
        public bool HasNote => Ok && !string.IsNullOrEmpty(Message) && !string.Equals(Message, "ok", StringComparison.OrdinalIgnoreCase);
        public static InstallResult Fail(string message) => new InstallResult { Ok = false, Message = message };
        public static InstallResult Success(string path) => new InstallResult { Ok = true, Message = "ok", InstalledPath = path };
    }
}
