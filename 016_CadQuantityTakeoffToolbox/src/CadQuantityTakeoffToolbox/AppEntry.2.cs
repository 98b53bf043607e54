/*
 * Sets up the toolbox inside AutoCAD once a document exists. Initialize returns early when reading
 * POPUPS throws; otherwise it runs DeferredInit right away, or after the first DocumentCreated
 * event. DeferredInit forces MENUBAR, finds the .mnu file, and registers AttachHooks as
 * PluginRuntime's start callback before starting the runtime. AttachHooks wires licensing,
 * assembly resolution, workspace-change handling, menu loading with an Idle retry, ribbon building
 * with timer retries, the feature host, the hot-plug and dev-reload watchers, and the update
 * check, handing each undo action to context.Effect. Watcher callbacks only set a flag or enqueue
 * ids, and Idle handlers on the UI thread do the work until Terminate sets IsShuttingDown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Autodesk.AutoCAD.ApplicationServices.Core;

using CadQuantityTakeoffToolbox.PluginKit;
using RibbonCommands;

using Exception = System.Exception;

[assembly: ExtensionApplication(typeof(CadQuantityTakeoffToolbox.AppEntry))]
[assembly: CommandClass(typeof(CadQuantityTakeoffToolbox.ToolboxCommands))]

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// 插件入口：IExtensionApplication 实现。
    /// 核心思路：
    ///   1) Initialize() 检测到无 GUI 环境（CoreConsole）直接返回；尚无文档时订阅 DocumentCreated
    ///   2) 已有文档或 DocumentCreated 触发时执行 DeferredInit
    /// </summary>
    public class AppEntry : IExtensionApplication
    {
        /// <summary>
        /// MenuGroupName is matched against COM MenuGroups names to find an already loaded copy.
        /// RibbonTabTitle doubles as the name of the popup menu that MoveMenuToMenuBar looks for.
        /// </summary>
        private const string MenuGroupName = "CADQTO";
        private const string RibbonTabTitle = "CAD算量工具箱";

        /// <summary>
        /// DeferredInit looks for this file next to the DLL first, then in the DLL folder's parent.
        /// </summary>
        private const string MenuFileName = "CadQuantityTakeoffToolbox.mnu";

        /// <summary>
        /// Only Terminate sets this, and nothing resets it, so once it is true the drain handlers
        /// stay inert even if Idle keeps firing.
        /// </summary>
        private static bool _isShuttingDown;
        /// <summary>
        /// Resolved in DeferredInit and may name a file that does not exist. TryLoadMenuNow and
        /// AttachMenuRetry both check for that before using it.
        /// </summary>
        private static string _mnuPath;
        /// <summary>
        /// The retry handler and its timeout timer are kept in statics so StopRetry can tear down
        /// both, whichever ends the retry first: success, the 60 s timeout, or the context effect.
        /// </summary>
        private static EventHandler _retryHandler;
        private static System.Windows.Forms.Timer _retryTimeoutTimer;

        /// <summary>
        /// Holding the exact delegate lets both OnFirstDocumentCreated and
        /// DetachPendingDocumentHook remove the same instance. Null means no subscription is
        /// pending.
        /// </summary>
        private static DocumentCollectionEventHandler _deferredHook;

        // ★ 热插拔对账触发标志（由热插拔监视回调置位，Idle 事件处理器 [单线程] 消费）
        private static int _reconcileRequested;

        // ★ 开发重载请求队列（由开发重载监视回调入队，Idle 事件处理器消费）
        private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _reloadQueue =
            new System.Collections.Concurrent.ConcurrentQueue<string>();
        /// <summary>
        /// Stored statically so the static teardown lambda can remove the same delegate that was
        /// added to Idle.
        /// </summary>
        private static EventHandler _reloadIdleHandler;

        // ───── 全局日志（写到 %LOCALAPPDATA%\CadQto\cadqto_debug.log）──
        private static readonly string _debugLog = ResolveDebugLog();

        internal static bool IsShuttingDown
        {
            get => _isShuttingDown;
            private set => _isShuttingDown = value;
        }

        // 优先写到 LocalApplicationData，不可写时退回临时目录
        private static string ResolveDebugLog()
        {
            // Runs once, through the static field initializer. If the folder cannot be created or
            // the path cannot be built, the log goes to the temp directory instead.
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CadQto");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "cadqto_debug.log");
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), "cadqto_debug.log");
            }
        }

        /// <summary>
        /// All I/O errors are swallowed, so a failing log write never interrupts startup or the
        /// Idle handlers. Each entry gets a millisecond timestamp and a "\n" ending.
        /// </summary>
        internal static void WriteDebugLog(string msg)
        {
            try
            {
                File.AppendAllText(_debugLog,
                    $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        internal static string GetDebugLogFile() => _debugLog;

        public void Initialize()
        {
            WriteDebugLog("=== Initialize() START ===");
            WriteDebugLog("Assembly.Location: " + Assembly.GetExecutingAssembly().Location);

            // CoreConsole 检测：无 GUI 环境下读取 POPUPS 会失败
            bool noPopups = false;
            // Reading POPUPS serves as a probe. If the read throws, the host is treated as having
            // no GUI, and nothing else is set up: no document hook, no runtime, no hooks.
            try
            {
                object _popups = Autodesk.AutoCAD.ApplicationServices.Core.Application
                                .GetSystemVariable("POPUPS");
            }
            catch { noPopups = true; }

            if (noPopups)
            {
                WriteDebugLog("CoreConsole detected, return");
                return;
            }

            // With no document open, COM and menu access would fail, so all setup waits for the
            // first DocumentCreated.
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.Count == 0)
            {
                WriteDebugLog("No docs yet, subscribing to DocumentCreated");
                // 无文档：等 DocumentCreated 再初始化。
                _deferredHook = new DocumentCollectionEventHandler(OnFirstDocumentCreated);
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.DocumentCreated += _deferredHook;
            }
            else
            {
                // 已有文档：立即初始化
                DeferredInit();
            }
        }

        /// <summary>
        /// Terminate calls this for the case where no document was ever created, so the pending
        /// subscription does not outlive the plugin.
        /// </summary>
        private static void DetachPendingDocumentHook()
        {
            try
            {
                if (_deferredHook != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.DocumentCreated -= _deferredHook;
                    _deferredHook = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs as PluginRuntime's start callback. Each section has its own try, so one failure
        /// does not stop the later ones. The workspace listener, menu retry, ribbon build and
        /// update check are not gated by CADQTO_SKIP.
        /// </summary>
        private static void AttachHooks(ToolboxContext context)
        {
            // ★ 诊断入口：CADQTO_NO_HOOKS=1 时把 AttachHooks 里的全部全局注册整段跳过；
            //   CADQTO_SKIP=xxx,yyy 可按段旁路。
            if (Environment.GetEnvironmentVariable("CADQTO_NO_HOOKS") == "1")
            {
                WriteDebugLog("AttachHooks: CADQTO_NO_HOOKS=1 → 跳过全部全局注册");
                return;
            }
            // Example: CADQTO_SKIP=hotplug,Ribbon becomes ",hotplug,Ribbon,". When the variable is
            // unset, null concatenates as empty and gives ",,", whose length of 2 suppresses the
            // log line.
            var skipCsv = "," + Environment.GetEnvironmentVariable("CADQTO_SKIP") + ",";
            if (skipCsv.Length > 2)
                WriteDebugLog("AttachHooks: CADQTO_SKIP=" + skipCsv.Trim(','));
            // The match needs the commas on both sides, so Skip("ribbon") matches ",Ribbon,"
            // ignoring case, but a partial entry such as "rib" matches nothing. The local function
            // captures skipCsv, so the ribbon teardown lambda evaluates it again when it runs.
            bool Skip(string name) => skipCsv.IndexOf("," + name + ",", StringComparison.OrdinalIgnoreCase) >= 0;

            // ★ LicenseGuard 拦截器：启动检查并登记免授权命令，卸载时注销拦截器并清空免授权列表
            if (!Skip("license"))
            {
                try
                {
                    // If CheckOnStartup throws, MarkFree and the teardown effect are both skipped,
                    // and only the failure is logged.
                    CadQuantityTakeoffToolbox.Licensing.LicenseGuard.CheckOnStartup();
                    // 无 GUI 的功能自检入口（免 License 拦截）
                    CadQuantityTakeoffToolbox.Licensing.LicenseGuard.MarkFree("CADQTO_FEATURES_SELFTEST");
                    context.Effect(static () =>
                    {
                        try { CadQuantityTakeoffToolbox.Licensing.LicenseGuard.UnregisterInterceptor(); } catch { }
                        try { CadQuantityTakeoffToolbox.Licensing.LicenseGuard.ClearFreeCommands(); } catch { }
                    });
                    WriteDebugLog("AttachHooks: LicenseGuard 拦截器已挂");
                }
                catch (Exception exLicense)
                {
                    WriteDebugLog("AttachHooks: LicenseGuard ✗ " + exLicense.Message);
                }
            }

            // ★ AssemblyResolve：请求本插件程序集时直接返回已加载的程序集
            if (!Skip("asmresolve"))
            {
                try
                {
                    var pluginAsm = Assembly.GetExecutingAssembly();
                    // Compares simple names only, ignoring version and culture. Any other assembly
                    // gets null, so resolution for it is left to other handlers.
                    ResolveEventHandler resolver = (_, args) =>
                    {
                        string want = new AssemblyName(args.Name).Name;
                        return want == pluginAsm.GetName().Name ? pluginAsm : null;
                    };
                    AppDomain.CurrentDomain.AssemblyResolve += resolver;
                    // Captures the same resolver local so the removal matches the delegate that
                    // was added.
                    context.Effect(() =>
                    {
                        try { AppDomain.CurrentDomain.AssemblyResolve -= resolver; } catch { }
                    });
                    WriteDebugLog("AttachHooks: AssemblyResolve 已挂");
                }
                catch (Exception exResolve)
                {
                    WriteDebugLog("AttachHooks: AssemblyResolve ✗ " + exResolve.Message);
                }
            }

            // —— 以下均为体验增益，失败只记日志不影响核心工作流 ——

            // 监听 WSCURRENT 变化（切换工作空间时），
            // 检测到即重设 MENUBAR=1、把菜单放回菜单栏并重建 Ribbon。
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += OnSystemVariableChanged;
            // The handler is a static method group, so the removal refers to the same method that
            // was subscribed.
            context.Effect(static () =>
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= AppEntry.OnSystemVariableChanged;
                }
                catch { }
            });

            AttachMenuRetry(context);

            // 5 means one immediate attempt plus up to five retries 700 ms apart, about 3.5 s in
            // all before giving up.
            TryBuildRibbon(context, 5);

            // The removal is skipped once IsShuttingDown is set, so during Terminate the tab is
            // left in place. It also checks Skip("ribbon") at the moment it runs.
            context.Effect(() =>
            {
                if (!IsShuttingDown && !Skip("ribbon"))
                {
                    try { RibbonBuilder.RemoveRibbonTab(); } catch { }
                }
            });

            // ===== 功能宿主：加载功能包并挂载宿主菜单 =====
            if (!Skip("host"))
            {
                try
                {
                    // The license gate and catalog auth source come from ToolboxCommands.
                    // RegisterRibbon has its own try, so a menu failure still lets the Shutdown
                    // effect be registered.
                    ILicenseGate licenseGate = ToolboxCommands.CreateLicenseGate();
                    CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap
                        .Ensure(null, licenseGate, null, ToolboxCommands.CatalogAuthSource());
                    WriteDebugLog("AttachHooks: FeatureHostBootstrap.Ensure ✓ (" +
                             CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap.Config?.FeaturesRoot + ")");
                    try
                    {
                        RibbonBuilder.RegisterRibbon();
                        WriteDebugLog("AttachHooks: RibbonBuilder.AttachHostMenu ✓");
                    }
                    catch (Exception exMenu)
                    {
                        WriteDebugLog("AttachHooks: AttachHostMenu ✗ " + exMenu.Message);
                    }
                    // This is only reached when Ensure succeeded; if Ensure throws, no Shutdown
                    // effect is registered.
                    context.Effect(static () =>
                    {
                        try { CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap.Shutdown(); }
                        catch { }
                    });
                }
                catch (Exception exHost)
                {
                    WriteDebugLog("AttachHooks: FeatureHostBootstrap.Ensure ✗ " + exHost.Message);
                }
            }

            // ===== 热插拔：挂载「功能集变更」监视（无需重启 AutoCAD）=====
            // 变更时监视回调仅置位标志（不调 COM）。
            // Idle 事件（UI 线程）消费标志 → 对账并重建 Ribbon。
            if (!Skip("hotplug"))
            {
                try
                {
                    // The Idle handler below is subscribed even when attached is false. In that
                    // case it simply never finds the flag set.
                    bool attached = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap
                        .StartHotplugWatcher(EnqueueReconcile);
                    WriteDebugLog($"AttachHooks: 热插拔监视 {(attached ? "已挂" : "未挂（功能仓不可用）")}");
                    // Assigned to the static field before subscribing, so the static teardown
                    // lambda removes exactly this delegate.
                    _reconcileIdleHandler = (s, e) => DrainReconcile();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += _reconcileIdleHandler;
                    context.Effect(static () =>
                    {
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= _reconcileIdleHandler; }
                        catch { }
                        _reconcileIdleHandler = null;
                    });
                }
                catch (Exception exHot)
                {
                    WriteDebugLog("AttachHooks: 热插拔 ✗ " + exHot.Message);
                }
            }

            // ===== 开发重载：挂载「按需重载功能包」监视 =====
            // 仅开发模式生效：监视回调只入队请求，Idle 事件消费。
            if (IsDevMode() && !Skip("devreload"))
            {
                try
                {
                    bool rAttached = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap
                        .StartDevReloadWatcher(requested => EnqueueReload(requested));
                    WriteDebugLog($"AttachHooks: 开发重载监视 {(rAttached ? "已挂" : "未挂")} → " +
                             CadQuantityTakeoffToolbox.Host.AutoCAD.DevReloadWatcher.RequestPath);
                    _reloadIdleHandler = (s, e) => DrainReload();
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += _reloadIdleHandler;
                    context.Effect(static () =>
                    {
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= _reloadIdleHandler; }
                        catch { }
                        _reloadIdleHandler = null;
                    });
                }
                catch (Exception exReload)
                {
                    WriteDebugLog("AttachHooks: 开发重载 ✗ " + exReload.Message);
                }
            }

            // ===== 在线更新：启动时检查，失败只记日志 =====
            try { CadQuantityTakeoffToolbox.Updates.UpdateClient.TryCheckOnStartup(); }
            catch (Exception exUpd) { WriteDebugLog("AttachHooks: UpdateClient ✗ " + exUpd.Message); }
        }

        // ★ 热插拔：对账后重新挂载宿主菜单并重建 Ribbon
        private static void RebuildOnReconcile()
        {
            try
            {
                // Without a current host there is nothing to reconcile, and the ribbon is not
                // rebuilt.
                FeatureHost host = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureHostBootstrap.Current;
                if (host == null) return;
                WriteDebugLog("[热插拔] 检测到功能集变更 → 对账");
                // Reconcile returns the ids of the activated features, and they are used for the
                // log and the count message. A RegisterRibbon failure is ignored, but a
                // BuildRibbon exception jumps to the outer catch and skips the success log and
                // editor message.
                IReadOnlyList<string> activated = host.Reconcile();
                try { RibbonBuilder.RegisterRibbon(); } catch { }
                RibbonBuilder.BuildRibbon();
                WriteDebugLog("[热插拔] 对账完成：激活 [" + string.Join(", ", activated) + "]");
                try
                {
                    Document act = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    act?.Editor.WriteMessage(
                        $"\n[CAD算量工具箱] 功能集已更新（无需重启）：当前激活 {activated.Count} 个功能包。\n");
                }
                catch { }
            }
            catch (Exception ex)
            {
                WriteDebugLog($"[热插拔] 失败 {ex.GetType().Name}: {ex.Message}");
            }
        }

        // 监视回调：仅置位标志，真正工作由 Idle 事件（UI 线程）完成
        private static void EnqueueReconcile()
        {
            // Several change events before the next Idle collapse into a single reconcile, because
            // the flag is set, not counted.
            Interlocked.Exchange(ref _reconcileRequested, 1);
        }

        private static EventHandler _reconcileIdleHandler;

        private static void DrainReconcile()
        {
            if (IsShuttingDown) return;
            // Exchange tests and clears the flag in one step. A change signalled while
            // RebuildOnReconcile runs sets it again, so a later Idle runs one more pass.
            if (Interlocked.Exchange(ref _reconcileRequested, 0) == 0) return;
            RebuildOnReconcile();
        }

        // ===== 开发重载 =====
        // 监视回调只入队功能包 id，Idle 事件（UI 线程）逐个重载。
        private static bool IsDevMode()
        {
            string v = Environment.GetEnvironmentVariable("CADQTO_DEV");
            // Unset or blank means dev mode is on. Otherwise only "1", "true" or "yes"
            // (case-insensitive) enable it, so "0" or "false" disable the reload watcher.
            if (string.IsNullOrWhiteSpace(v)) return true; // 未设置 = 默认开发态
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(v, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank entries are dropped and the rest are trimmed; for example [" a ", "", "b"]
        /// enqueues "a" and "b". A null or empty array leaves the flag untouched.
        /// </summary>
        private static void EnqueueReload(string[] requested)
        {
            if (requested == null || requested.Length == 0) return;
            foreach (var r in requested)
                if (!string.IsNullOrWhiteSpace(r)) _reloadQueue.Enqueue(r.Trim());
            // The flag is set after the ids are enqueued, so a drain that sees the flag also finds
            // the ids.
            Interlocked.Exchange(ref _reloadRequested, 1);
        }

        private static int _reloadRequested;

        private static void DrainReload()
        {
            if (IsShuttingDown) return;
            if (Interlocked.Exchange(ref _reloadRequested, 0) == 0) return;
            // The loop empties the queue, including ids added while it runs. Each reload has its
            // own try, so one failing id does not block the rest.
            while (_reloadQueue.TryDequeue(out var id))
            {
                try
                {
                    WriteDebugLog("[开发重载] 外部请求: " + id);
                    ToolboxCommands.ReloadTrimmed(id);
                }
                catch (Exception exR)
                {
                    WriteDebugLog("[开发重载] 失败 " + exR.GetType().Name + ": " + exR.Message);
                }
            }
        }

        // 文档就绪后的真正初始化。
        private void DeferredInit()
        {
            WriteDebugLog("=== DeferredInit() ===");

            // 0) 最先强制 MENUBAR=1，之后无论什么异常，菜单栏都不会丢。
            try
            {
                // 仅在存在活动文档时设置 MENUBAR。
                Autodesk.AutoCAD.ApplicationServices.Document actDoc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // MENUBAR is only set when there is an active document. The log still records
                // whether one existed.
                if (actDoc != null)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MENUBAR", 1);
                WriteDebugLog($"MENUBAR=1 (doc={actDoc != null})");
            }
            catch
            {
                WriteDebugLog("MENUBAR=1 ✗");
            }

            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            WriteDebugLog("dllDir: " + dllDir);

            _mnuPath = Path.Combine(dllDir, MenuFileName);
            WriteDebugLog($"_mnuPath (first try): {_mnuPath}, Exists={File.Exists(_mnuPath)}");
            if (!File.Exists(_mnuPath))
            {
                // If neither path exists, _mnuPath keeps the parent-folder path, and menu loading
                // is skipped later by the File.Exists checks.
                _mnuPath = Path.Combine(Path.GetDirectoryName(dllDir), MenuFileName);
                WriteDebugLog($"_mnuPath (parent try): {_mnuPath}, Exists={File.Exists(_mnuPath)}");
            }

            // 注册 AttachHooks 为启动回调并启动插件运行时
            try
            {
                // _mnuPath is already resolved at this point, which AttachMenuRetry inside
                // AttachHooks depends on. The callback is registered before Start.
                PluginRuntime.RegisterStartCallback(AttachHooks);
                PluginRuntime.Start();
                WriteDebugLog($"PluginRuntime.Start ✓ effectCount={PluginRuntime.GetEffectCount()}");
            }
            catch (Exception exRt)
            {
                WriteDebugLog("PluginRuntime.Start ✗ " + exRt.Message);
            }

            // 在命令行提示用户插件已加载
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                                       .DocumentManager.MdiActiveDocument;
            if (doc != null)
                doc.Editor.WriteMessage("\n✅ [CAD算量工具箱] 已加载。");

            WriteDebugLog("=== DeferredInit() END ===");
        }

        // ===== COM 方式载入 .mnu =====

        /// <summary>尝试立即加载菜单</summary>
        private static bool TryLoadMenuNow()
        {
            // Returns false without retry bookkeeping. The caller decides whether false means
            // "retry later" or "give up".
            if (string.IsNullOrEmpty(_mnuPath) || !File.Exists(_mnuPath))
            {
                WriteDebugLog("TryLoadMenuNow: _mnuPath invalid or not found");
                return false;
            }

            // 无活动文档时不访问 AcadApplication
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument == null)
            {
                WriteDebugLog("TryLoadMenuNow: no active document, skip COM access");
                return false;
            }

            try
            {
                WriteDebugLog("TryLoadMenuNow: getting AcadApplication...");
                // The COM application object is reached only after the active-document check
                // above.
                var acadApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                WriteDebugLog($"TryLoadMenuNow: AcadApplication={acadApp != null}");
                LoadMenuAndMoveToMenuBar(acadApp);
                WriteDebugLog("TryLoadMenuNow: ✓ SUCCESS");
                return true;
            }
            catch (Exception ex)
            {
                WriteDebugLog("TryLoadMenuNow: ✗ FAILED -> " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// 若 TryLoadMenuNow 未成功，注册 Idle 回退（60 秒后超时）。
        /// </summary>
        private static void AttachMenuRetry(ToolboxContext context)
        {
            // Loads immediately when possible. Otherwise an Idle retry is installed, but only if
            // the .mnu file exists.
            if (TryLoadMenuNow())
            {
                WriteDebugLog("AttachMenuRetry: immediate success, no retry needed");
                return;
            }

            // Checked again to tell a missing file, where retrying is pointless, from a COM or
            // document failure that may clear up later.
            if (string.IsNullOrEmpty(_mnuPath) || !File.Exists(_mnuPath))
            {
                WriteDebugLog("AttachMenuRetry: .mnu 不存在 → 跳过重试");
                return;
            }

            WriteDebugLog("AttachMenuRetry: registering Idle retry handler");
            // Tries to load on every Idle until it succeeds, then removes itself and its timer
            // through StopRetry.
            _retryHandler = (s, e) =>
            {
                WriteDebugLog("Idle event fired, trying menu load...");
                if (TryLoadMenuNow())
                {
                    WriteDebugLog("Idle handler: menu loaded, unsubscribing");
                    StopRetry();
                }
            };

            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += _retryHandler;

            // 60 秒超时保险
            _retryTimeoutTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _retryTimeoutTimer.Tick += (s, e) =>
            {
                WriteDebugLog("60s timeout reached, unsubscribing Idle handler");
                StopRetry();
            };
            _retryTimeoutTimer.Start();

            // StopRetry checks for null and clears the fields, so running it after success or
            // timeout does nothing further.
            context.Effect(StopRetry);
        }

        private static void StopRetry()
        {
            try
            {
                if (_retryHandler != null)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= _retryHandler;
            }
            catch { }
            _retryHandler = null;

            try
            {
                if (_retryTimeoutTimer != null)
                {
                    _retryTimeoutTimer.Stop();
                    _retryTimeoutTimer.Dispose();
                }
            }
            catch { }
            _retryTimeoutTimer = null;
        }

        /// <summary>
        /// Uses dynamic COM late binding. An existing group with the same name is unloaded before
        /// Load. A Load failure is logged and rethrown, so TryLoadMenuNow returns false and the
        /// Idle retry keeps trying.
        /// </summary>
        private static void LoadMenuAndMoveToMenuBar(dynamic acadApp)
        {
            dynamic groups = acadApp.MenuGroups;
            bool alreadyLoaded = false;
            // Each item has its own try, so a group whose name cannot be read is skipped instead
            // of aborting the scan.
            for (int i = 0; i < groups.Count; i++)
            {
                try
                {
                    if ((string)groups[i].Name == MenuGroupName)
                    {
                        alreadyLoaded = true;
                        break;
                    }
                }
                catch { }
            }

            // Skipping the load still moves an already present menu onto the menu bar.
            if (File.Exists(_mnuPath))
            {
                try
                {
                    if (alreadyLoaded)
                    {
                        try { groups.Item(MenuGroupName).Unload(); } catch { }
                    }
                    groups.Load(_mnuPath);
                }
                catch (Exception exLoad)
                {
                    WriteDebugLog("LoadMenuAndMoveToMenuBar: Load ✗ " + exLoad.Message);
                    throw;
                }
            }

            MoveMenuToMenuBar(acadApp);
        }

        /// <summary>
        /// Every error is swallowed, and the method returns after the first matching popup. If
        /// nothing matches, the menu bar is left unchanged.
        /// </summary>
        private static void MoveMenuToMenuBar(dynamic acadApp)
        {
            try
            {
                dynamic groups = acadApp.MenuGroups;
                dynamic menuBar = acadApp.MenuBar;

                // 在本菜单组中找到同名弹出菜单，移到菜单栏末尾
                for (int i = 0; i < groups.Count; i++)
                {
                    try
                    {
                        if ((string)groups[i].Name != MenuGroupName) continue;
                        dynamic menus = groups[i].Menus;
                        for (int m = 0; m < menus.Count; m++)
                        {
                            try
                            {
                                if ((string)menus[m].Name == RibbonTabTitle)
                                {
                                    try { menus[m].RemoveFromMenuBar(); } catch { }
                                    // Removed first so the menu ends up at position menuBar.Count
                                    // + 1, the end of the bar, rather than staying where it was.
                                    menus[m].InsertInMenuBar(menuBar.Count + 1);
                                    return;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void OnSystemVariableChanged(object sender,
            SystemVariableChangedEventArgs e)
        {
            // Only workspace switches are handled. Any other system-variable change returns at
            // once.
            if (e.Name != "WSCURRENT") return;
            try
            {
                // WSCURRENT 在 AutoCAD 启动期会变更（工作空间加载），
                // 此时无文档，访问 AcadApplication 会抛异常
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument == null)
                    return;
                // A MENUBAR failure is ignored so the menu move and ribbon rebuild still run.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MENUBAR", 1); } catch { }
                MoveMenuToMenuBar(Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication);
                RibbonBuilder.BuildRibbon();
            }
            catch { }
        }

        /// <summary>
        /// Unsubscribes before DeferredInit, so later documents do not trigger setup again.
        /// </summary>
        private void OnFirstDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.DocumentCreated -= _deferredHook;
            }
            catch { }
            _deferredHook = null;

            WriteDebugLog("DocumentCreated fired, running deferred Init");
            DeferredInit();
        }

        /// <summary>
        /// IsShuttingDown is set before PluginRuntime.Stop, so Idle drains that fire during
        /// teardown do nothing and the ribbon-removal effect skips its work.
        /// </summary>
        public void Terminate()
        {
            WriteDebugLog("=== Terminate() START ===");
            // 置位后 Idle 处理器不再消费热插拔 / 开发重载请求
            IsShuttingDown = true;
            DetachPendingDocumentHook();
            WriteDebugLog("Terminate: DetachPendingDocumentHook ✓");
            PluginRuntime.Stop();
            WriteDebugLog("Terminate: PluginRuntime.Stop ✓");
            WriteDebugLog("=== Terminate() END ===");
        }

        // ===== Ribbon 构建 =====

        /// <summary>
        /// 构建（或重建）Ribbon 选项卡。Ribbon 可能尚未初始化，
        /// 因此失败时每 700ms 重试一次，最多重试 retriesLeft 次。
        /// </summary>
        private static void TryBuildRibbon(ToolboxContext context, int retriesLeft)
        {
            // Runs again from its own timer callback with a smaller retriesLeft. The context is
            // passed along so every timer and Idle hook it creates gets a teardown effect.
            try
            {
                WriteDebugLog($"TryBuildRibbon: retriesLeft={retriesLeft}");

                // 构建并激活 Ribbon 选项卡
                if (RibbonBuilder.BuildRibbon())
                {
                    RibbonBuilder.ActivateTabFromEnv();
                    Document actDoc =
                        Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                    if (actDoc != null)
                        actDoc.Editor.WriteMessage("\n✅ [CAD算量工具箱] Ribbon 选项卡已加载。\n");
                    WriteDebugLog("TryBuildRibbon: ✓");
                    // 早期构建成功后，在下一次 Idle 再构建并激活一次
                    if (retriesLeft >= 4)
                    {
                        EventHandler delayedRebuild = null;
                        // Unsubscribes itself first so it runs on exactly one Idle. The effect
                        // below covers the case where Idle never fires.
                        delayedRebuild = (s, ev) =>
                        {
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= delayedRebuild;
                            RibbonBuilder.BuildRibbon();
                            RibbonBuilder.ActivateTabFromEnv();
                            WriteDebugLog("TryBuildRibbon: delayed rebuild done");
                        };
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += delayedRebuild;
                        context.Effect(() =>
                        {
                            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= delayedRebuild; }
                            catch { }
                        });
                    }
                    return;
                }
                WriteDebugLog("TryBuildRibbon: Rebuild returned false");
            }
            catch (Exception ex)
            {
                WriteDebugLog("TryBuildRibbon: ✗ " + ex.GetType().Name + ": " + ex.Message);
            }

            // Ends the retry chain once the count is used up; the last failure is only logged.
            if (retriesLeft <= 0) return;

            // Ribbon 未就绪，700ms 后重试
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(700)
            };
            timer.Tick += (s, e) =>
            {
                // The timer stops itself so each timer fires only once before the next attempt.
                try { ((System.Windows.Threading.DispatcherTimer)s).Stop(); }
                catch { }
                TryBuildRibbon(context, retriesLeft - 1);
            };
            timer.Start();
            // One effect is added per timer, so any timer still running at teardown is stopped.
            context.Effect(() =>
            {
                try { timer.Stop(); } catch { }
            });
        }
    }
}
