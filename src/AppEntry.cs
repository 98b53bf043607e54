/*
 * Starts and stops the add-in inside the CAD host and logs every step to a local file. Initialize
 * either runs DeferredInit straight away or waits for the first document to be created.
 * DeferredInit finds the .mnu file, then starts PluginRuntime with AttachHooks as its start
 * handler. AttachHooks registers each global hook and records its undo action with ctx.Effect.
 * Terminate sets IsTerminating and stops the runtime, which runs those undo actions. The static
 * fields hold the menu-retry and pending-document state that these steps share.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.PluginKit;
using Exception = System.Exception;

namespace CadQuantityTakeoffToolbox
{
    /// <summary>
    /// All state is static, so one set of hooks, timers and menu paths serves the whole process,
    /// whichever document triggered start-up.
    /// </summary>
    public class AppEntry : IExtensionApplication
    {
        // 调试日志写到「用户可写」目录（%LOCALAPPDATA%\CadQto），失败时以 %TEMP% 兜底。
        static readonly string _logPath = ResolveLogPath();
        /// <summary>
        /// Gives other classes the same path that WriteLog appends to, resolved once when the type
        /// is initialised.
        /// </summary>
        internal static string LogFilePath => _logPath;

        /// <summary>
        /// The menu group name that AttachMenu compares against each loaded MenuGroups entry to
        /// decide whether to unload it before reloading.
        /// </summary>
        const string _menuGroupName = "CADQTO";
        /// <summary>
        /// The menu name searched for inside the CADQTO group; it must match the menu's Name in the
        /// .mnu exactly, or the menu bar is never touched.
        /// </summary>
        const string _menuName = "CAD算量工具箱";
        const string _menuFileName = "CadQuantityTakeoffToolbox.mnu";

        // 终止标志：Terminate 期置位，收尾时不再重置 Ribbon 选项卡
        internal static bool IsTerminating { get; private set; }
        /// <summary>
        /// Set by DeferredInit before PluginRuntime.Start, because EnsureMenuRetry and
        /// TryLoadMenuNow read it during AttachHooks.
        /// </summary>
        static string _mnuPath;
        /// <summary>
        /// Kept in fields so StopMenuRetry and the ctx.Effect teardown can unsubscribe and dispose
        /// the same instances; both null them, so whichever runs second does nothing.
        /// </summary>
        static EventHandler _menuIdleHandler;
        static System.Windows.Forms.Timer _menuTimer;
        /// <summary>
        /// Non-null only while Initialize is waiting for the first document; Terminate uses it to
        /// detach the hook if that event never fired.
        /// </summary>
        static DocumentCollectionEventHandler _docCreatedHandler;

        // CoreConsole 模式：不在启动期弹屏/轮询；但"授权+解析+各功能命令装载"照样执行
        internal static bool CoreConsoleMode { get; private set; }

        /// <summary>
        /// Creates the CadQto folder under local application data and returns the log file inside
        /// it; any failure to create the folder falls back to the temp directory.
        /// </summary>
        static string ResolveLogPath()
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "cadqto_debug.log");
            }
            catch
            {
                return Path.Combine(Path.GetTempPath(), "cadqto_debug.log");
            }
        }

        /// <summary>
        /// Appends one line per call, such as "[14:03:07.512] msg", with a bare newline; file
        /// errors are swallowed, so logging can never break start-up or shutdown.
        /// </summary>
        internal static void WriteLog(string msg)
        {
            try
            {
                File.AppendAllText(_logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
            }
            catch { }
        }

        /// <summary>
        /// When documents already exist, initialisation runs at once; otherwise it runs later on
        /// DocumentCreated.
        /// </summary>
        public void Initialize()
        {
            WriteLog("=== Initialize() START ===");
            WriteLog("Assembly.Location: " + System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Must be decided before DeferredInit, because ShouldSkip in AttachHooks reads
            // CoreConsoleMode to turn off ribbon, timer, sysvar and update hooks.
            CoreConsoleMode = DetectCoreConsole();
            WriteLog(CoreConsoleMode ? "Initialize: CoreConsole 模式（跳过 UI 初始化，保留授权/解析/功能装载）" : "Initialize: GUI 模式");

            // 尚无文档 → 等 DocumentCreated 再执行延后初始化
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count == 0)
            {
                WriteLog("No docs yet, subscribing to DocumentCreated");
                // The delegate is stored so the same instance can be removed later, either by
                // OnDocumentCreated or by Terminate.
                _docCreatedHandler = new DocumentCollectionEventHandler(OnDocumentCreated);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += _docCreatedHandler;
                return;
            }
            DeferredInit();
        }

        // 进程名含 accoreconsole，或读不到 POPUPS 系统变量 → 视为 CoreConsole
        static bool DetectCoreConsole()
        {
            try
            {
                // Reading MainModule can throw; the catch lets the check fall through to the
                // system-variable probe.
                string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe) && exe.IndexOf("accoreconsole", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch { }
            try
            {
                // A POPUPS read that throws is taken as the sign of a console-only host, so any
                // exception here returns true.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("POPUPS");
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Runs once: it unsubscribes before calling DeferredInit, so a second document never
        /// repeats initialisation.
        /// </summary>
        void OnDocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= _docCreatedHandler;
            }
            catch { }
            _docCreatedHandler = null;
            WriteLog("DocumentCreated fired, running deferred Init");
            DeferredInit();
        }

        // ===================== 医治：供 Idle 延迟重试用 =====================
        static void EnsureMenuRetry(CadQuantityTakeoffToolbox.PluginKit.ToolboxContext ctx)
        {
            // 先尝试一次
            if (TryLoadMenuNow())
            {
                WriteLog("AttachMenuRetry: immediate success, no retry needed");
                return;
            }
            // When the .mnu file is missing, every later attempt would fail the same way, so no
            // Idle handler or timer is created.
            if (string.IsNullOrEmpty(_mnuPath) || !File.Exists(_mnuPath))
            {
                WriteLog("AttachMenuRetry: .mnu 不存在 → 跳过重试");
                return;
            }
            WriteLog("AttachMenuRetry: registering Idle retry handler");

            // 每次 Idle 都试（AutoCAD 多数操作都会触发 Idle）
            _menuIdleHandler = (s, a) =>
            {
                // Fires on every Idle event until a load succeeds; StopMenuRetry then removes this
                // handler and stops the timer.
                WriteLog("Idle event fired, trying menu load...");
                if (TryLoadMenuNow())
                {
                    WriteLog("Idle handler: menu loaded, unsubscribing");
                    StopMenuRetry();
                }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += _menuIdleHandler;

            // Idle 可能间隔很长或不触发 → 备份定时器 60 秒后无条件停
            _menuTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            // The timer ticks at most once, because StopMenuRetry stops and disposes it, giving
            // the Idle retry a 60-second window.
            _menuTimer.Tick += (s, a) =>
            {
                WriteLog("60s timeout reached, unsubscribing Idle handler");
                StopMenuRetry();
            };
            _menuTimer.Start();

            // Covers shutdown before either the Idle handler or the timer has finished, so neither
            // outlives the runtime.
            ctx.Effect(() =>
            {
                try { if (_menuIdleHandler != null) Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= _menuIdleHandler; } catch { }
                _menuIdleHandler = null;
                try { if (_menuTimer != null) { _menuTimer.Stop(); _menuTimer.Dispose(); } } catch { }
                _menuTimer = null;
            });
        }

        /// <summary>
        /// Returns true only after AttachMenu runs without throwing; false keeps the Idle retry
        /// alive.
        /// </summary>
        static bool TryLoadMenuNow()
        {
            if (string.IsNullOrEmpty(_mnuPath) || !File.Exists(_mnuPath))
            {
                WriteLog("TryLoadMenuNow: _mnuPath invalid or not found");
                return false;
            }

            // First: check if ActiveDocument is accessible (decision: AutoCAD initialized enough to use COM)
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null)
            {
                WriteLog("TryLoadMenuNow: no active document, skip COM access");
                return false;
            }

            // 现在进入 COM 调用
            try
            {
                WriteLog("TryLoadMenuNow: getting AcadApplication...");
                // COM access to the host application happens only after the path and
                // active-document checks pass; any exception is logged and reported as false.
                var adApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                WriteLog($"TryLoadMenuNow: AcadApplication={(adApp != null)}");
                AttachMenu(adApp);
                WriteLog("TryLoadMenuNow: ✓ SUCCESS");
                return true;
            }
            catch (Exception ex)
            {
                WriteLog($"TryLoadMenuNow: ✗ FAILED -> {ex.GetType().Name}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Same teardown as the ctx.Effect in EnsureMenuRetry; nulling the fields makes repeat
        /// calls do nothing.
        /// </summary>
        static void StopMenuRetry()
        {
            try { if (_menuIdleHandler != null) Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= _menuIdleHandler; } catch {}
            _menuIdleHandler = null;
            try { if (_menuTimer != null) { _menuTimer.Stop(); _menuTimer.Dispose(); } } catch {}
            _menuTimer = null;
        }

        /// <summary>
        /// Uses late-bound COM through dynamic, so a missing member fails at run time and is caught
        /// by the caller or by the local try blocks.
        /// </summary>
        static void AttachMenu(object adApp)
        {
            // 菜单组
            dynamic dynAdApp = adApp;
            dynamic groups = dynAdApp.MenuGroups;

            // 菜单组里 CADQTO 已经存在
            bool groupAlreadyExists = false;
            // Scans every group by index; a group whose Name cannot be read is skipped and does
            // not stop the scan.
            for (int i = 0; i < groups.Count; i++)
            {
                try { if ((string)groups[i].Name == _menuGroupName) { groupAlreadyExists = true; break; } }
                catch { }
            }

            // 先卸载已有的（防止重复）
            if (System.IO.File.Exists(_mnuPath))
            {
                // Unloading an existing CADQTO group first keeps the same menu from being
                // loaded twice on retries or workspace changes; load errors reach the caller.
                if (groupAlreadyExists) { try { groups.Item(_menuGroupName).Unload(); } catch { } }
                groups.Load(_mnuPath);
            }

            // 挂工具箱到 AutoCAD 菜单栏
            AttachCadqtoMenu(adApp);
        }

        /// <summary>
        /// Puts the toolbox menu at the end of the menu bar and stops at the first match; a failed
        /// lookup anywhere leaves the menu bar unchanged.
        /// </summary>
        static void AttachCadqtoMenu(object adApp)
        {
            try
            {
                dynamic dynAdApp = adApp;
                dynamic groups = dynAdApp.MenuGroups;
                dynamic menuBar = dynAdApp.MenuBar;

                // 在 CADQTO 菜单组里找"CAD算量工具箱"菜单：先移出菜单栏，再插到菜单栏末尾
                for (int i = 0; i < groups.Count; i++)
                {
                    try
                    {
                        if ((string)groups[i].Name != _menuGroupName) continue;
                        dynamic menus = groups[i].Menus;
                        for (int j = 0; j < menus.Count; j++)
                        {
                            try
                            {
                                if ((string)menus[j].Name == _menuName)
                                {
                                    try { menus[j].RemoveFromMenuBar(); } catch { }
                                    // Count + 1 is one past the last position: with 8 menus on the
                                    // bar, it inserts at 9. The RemoveFromMenuBar above keeps a
                                    // second entry from appearing.
                                    menus[j].InsertInMenuBar(menuBar.Count + 1);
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

        // SystemVariableChanged 兜底：WSCURRENT（工作空间）变化时重新挂 CADQTO 菜单与 Ribbon
        static void OnSysVarChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // Only a workspace switch matters here, since switching workspaces can hide the
            // classic menu and rebuild the ribbon.
            if (e.Name != "WSCURRENT") return;
            try
            {
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return;
                // Turns the classic menu bar back on before reattaching, because the menu entry is
                // only visible when MENUBAR is 1.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MENUBAR", 1); } catch { }
                var adApp = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                AttachMenu(adApp);
                RibbonCommands.RibbonBuilder.BuildRibbon();
            }
            catch { }
        }

        /// <summary>
        /// Removes the first-document hook that is still pending, then nulls the field so a second
        /// call does nothing.
        /// </summary>
        static void DetachPendingDocumentHook()
        {
            try
            {
                if (_docCreatedHandler != null)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -= _docCreatedHandler;
                    _docCreatedHandler = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Called by PluginRuntime with its context; every hook whose undo is passed to ctx.Effect
        /// is removed when the runtime stops.
        /// </summary>
        static void AttachHooks(CadQuantityTakeoffToolbox.PluginKit.ToolboxContext ctx)
        {
            // 全局不挂钩 → 跳过全部全局注册
            if (Environment.GetEnvironmentVariable("CADQTO_NO_HOOKS") == "1")
            {
                WriteLog("AttachHooks: CADQTO_NO_HOOKS=1 → 跳过全部全局注册");
                return;
            }
            // 单项跳过：CADQTO_SKIP="license,sysvar" 之类
            string skip = "," + (Environment.GetEnvironmentVariable("CADQTO_SKIP") ?? "") + ",";
            // An unset CADQTO_SKIP yields ",,", length 2, so nothing is logged; the surrounding
            // commas let names be matched whole.
            if (skip.Length > 2) WriteLog("AttachHooks: CADQTO_SKIP=" + skip.Trim(','));
            // Example: CADQTO_SKIP="license,sysvar" gives ",license,sysvar,", which contains
            // ",license," but not ",ribbon,". In console mode ribbon, timer, sysvar and update are
            // skipped whatever the variable holds.
            bool ShouldSkip(string name) => CoreConsoleMode
                ? (name == "ribbon" || name == "timer" || name == "sysvar" || name == "update"
                    || skip.IndexOf("," + name + ",", StringComparison.OrdinalIgnoreCase) >= 0)
                : skip.IndexOf("," + name + ",", StringComparison.OrdinalIgnoreCase) >= 0;

            // 授权：启动检查，并把自检命令标为免授权
            if (!ShouldSkip("license"))
            {
                try
                {
                    // The startup check runs before the self-test command is marked free; the
                    // teardown both unregisters the interceptor and clears the free-command list.
                    CadQuantityTakeoffToolbox.Licensing.LicenseGuard.CheckOnStartup();
                    CadQuantityTakeoffToolbox.Licensing.LicenseGuard.MarkFree("CADQTO_FEATURES_SELFTEST");
                    ctx.Effect(() =>
                    {
                        try { CadQuantityTakeoffToolbox.Licensing.LicenseGuard.UnregisterInterceptor(); } catch { }
                        try { CadQuantityTakeoffToolbox.Licensing.LicenseGuard.ClearFreeCommands(); } catch { }
                    });
                    WriteLog("AttachHooks: LicenseGuard 拦截器已挂");
                }
                catch (Exception ex) { WriteLog("AttachHooks: LicenseGuard ✗ " + ex.Message); }
            }

            // AssemblyResolve：从插件目录解析依赖程序集
            if (!ShouldSkip("asmresolve"))
            {
                try
                {
                    var pluginAsm = typeof(CadQuantityTakeoffToolbox.AppEntry).Assembly;
                    string dllDir = System.IO.Path.GetDirectoryName(pluginAsm.Location);
                    // Resolves by simple name only, ignoring version: a request for "Foo,
                    // Version=..." loads Foo.dll from the add-in's own folder. It returns null
                    // when no such file exists, so resolution carries on elsewhere.
                    ResolveEventHandler resolveHandler = (sender, args) =>
                    {
                        var simple = new System.Reflection.AssemblyName(args.Name).Name;
                        // A request for the add-in's own name always returns the loaded assembly
                        // rather than loading a second copy from disk.
                        if (simple == pluginAsm.GetName().Name) return pluginAsm;
                        if (string.IsNullOrEmpty(dllDir) || string.IsNullOrEmpty(simple)) return null;
                        var candidate = System.IO.Path.Combine(dllDir, simple + ".dll");
                        if (!File.Exists(candidate)) return null;
                        return System.Reflection.Assembly.LoadFrom(candidate);
                    };
                    AppDomain.CurrentDomain.AssemblyResolve += resolveHandler;
                    ctx.Effect(() => { try { AppDomain.CurrentDomain.AssemblyResolve -= resolveHandler; } catch { } });
                    WriteLog("AttachHooks: AssemblyResolve 已挂（插件目录通配）");
                }
                catch (Exception ex) { WriteLog("AttachHooks: AssemblyResolve ✗ " + ex.Message); }
            }

            // WSCURRENT 变化兜底
            if (!ShouldSkip("sysvar"))
            {
                // The handler is a static method, so the new delegate built in the teardown
                // compares equal to this one and removing it works.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged += new SystemVariableChangedEventHandler(OnSysVarChanged);
                ctx.Effect(() =>
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.SystemVariableChanged -= new SystemVariableChangedEventHandler(OnSysVarChanged); } catch { }
                });
            }

            // 诊断：统计 Assembly 里直接登录的 [CommandMethod] 数目（Mono 没有加载上下文可报）
            try
            {
                // Counts static methods of any visibility that carry CommandMethod, across all
                // types; if GetTypes throws, only this diagnostic is lost.
                var asm = typeof(ToolboxCommands).Assembly;
                var cmdCount = asm.GetTypes().SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                    .Count(m => m.GetCustomAttributes(typeof(CommandMethodAttribute), false).Length > 0);
                WriteLog($"[命令注册] 程序集 {asm.GetName().Name} 含 [CommandMethod] {cmdCount} 个");
            }
            catch (Exception ex) { WriteLog("[命令注册] 统计失败：" + ex.Message); }

            // Starts the menu load with its Idle retry; _mnuPath must already be set by
            // DeferredInit.
            if (!ShouldSkip("timer"))
            {
                EnsureMenuRetry(ctx);
            }

            // === 自定义 Ribbon ===
            if (!ShouldSkip("ribbon"))
            {
                // Starts with 5 retries, which is at most 6 attempts spaced 700 ms apart.
                TryBuildRibbon(ctx, 5);
                // 收尾时重置 Ribbon 选项卡（终止过程中跳过）
                ctx.Effect(() =>
                {
                    // IsTerminating is read when the action runs, not when it is registered.
                    // Because Terminate sets it before stopping the runtime, the tab is not reset
                    // during shutdown.
                    if (!IsTerminating && !ShouldSkip("ribbon"))
                    {
                        try { RibbonCommands.RibbonBuilder.ResetRibbonTab(); } catch { }
                    }
                });
            }

            // === 功能部件：FeatureRuntime 装载 + 宿主菜单 ===
            if (!ShouldSkip("host"))
            {
                try
                {
                    // The Shutdown teardown is registered even when Ensure returns null, so
                    // whatever it started is always undone.
                    var runtime = CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Ensure(null);
                    if (runtime != null)
                    {
                        WriteLog("AttachHooks: FeatureRuntime.Ensure ✓ 部件 [" + string.Join(", ", runtime.Features.LoadedIds) + "] v" + runtime.Version);
                        // In console mode the features still load, but no ribbon is registered.
                        if (!CoreConsoleMode)
                        {
                            try
                            {
                                RibbonCommands.RibbonBuilder.RegisterRibbon();
                                WriteLog("AttachHooks: RibbonBuilder.AttachHostMenu ✓");
                            }
                            catch (Exception ex) { WriteLog("AttachHooks: AttachHostMenu ✗ " + ex.Message); }
                        }
                    }
                    else
                    {
                        WriteLog("AttachHooks: FeatureRuntime.Ensure ✗（详见 [Features] 日志）");
                    }
                    ctx.Effect(() => { try { CadQuantityTakeoffToolbox.Host.AutoCAD.FeatureRuntime.Shutdown(); } catch { } });
                }
                catch (Exception ex) { WriteLog("AttachHooks: FeatureRuntime.Ensure ✗ " + ex.Message); }
            }

            // === 启动时检查更新（CADQTO_SKIP=update 可关闭）===
            if (!ShouldSkip("update"))
            {
                // Failures are only logged, so a failed update check never stops start-up.
                try { CadQuantityTakeoffToolbox.Updates.UpdateClient.TryCheckOnStartup(); }
                catch (Exception ex) { WriteLog("AttachHooks: UpdateClient ✗ " + ex.Message); }
            }
        }

        /// <summary>
        /// Runs once per load, from either Initialize or OnDocumentCreated.
        /// </summary>
        static void DeferredInit()
        {
            WriteLog("=== DeferredInit() ===");

            // 确保 MENUBAR=1：显示经典菜单栏（仅活动文档存在时）
            try
            {
                var doc1 = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc1 != null)
                {
                    // Setting the variable without a document could fail, so with no active
                    // document it is left alone and only the log records doc=False.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("MENUBAR", 1);
                }
                WriteLog($"MENUBAR=1 (doc={(doc1 != null)})");
            }
            catch { WriteLog("MENUBAR=1 ✗"); }

            // 定位 .mnu 菜单文件
            string dllDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            WriteLog("dllDir: " + dllDir);
            // Looks first beside the DLL; for example, a DLL in ...\Plugins\Qto is checked against
            // ...\Plugins\Qto\CadQuantityTakeoffToolbox.mnu.
            _mnuPath = System.IO.Path.Combine(dllDir, _menuFileName);
            WriteLog($"_mnuPath (first try): {_mnuPath}, Exists={System.IO.File.Exists(_mnuPath)}");
            if (!System.IO.File.Exists(_mnuPath))
            {
                // 再试一次：插件子目录里可能没有.mnu（只有 DLL），菜单文件在父目录
                _mnuPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dllDir), _menuFileName);
                // The fallback checks the parent folder, ...\Plugins\CadQuantityTakeoffToolbox.mnu
                // in the same example; if both are missing, the menu retry is skipped.
                WriteLog($"_mnuPath (parent try): {_mnuPath}, Exists={System.IO.File.Exists(_mnuPath)}");
            }

            // 启动 PluginRuntime：启动时执行 AttachHooks
            try
            {
                // The start handler must be set before Start, because AttachHooks is what runs
                // when the runtime starts.
                RibbonCommands.PluginRuntime.SetStartHandler(ctx =>
                {
                    AttachHooks(ctx);
                });
                RibbonCommands.PluginRuntime.Start();
                WriteLog("PluginRuntime.Start ✓ effectCount=" +
                    (RibbonCommands.PluginRuntime.GetEffectCount()));
            }
            catch (Exception ex) { WriteLog("PluginRuntime.Start ✗ " + ex.Message); }

            // 输出提示信息
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                doc.Editor.WriteMessage("\n✅ [CAD算量工具箱] 已加载。");
            }

            WriteLog("=== DeferredInit() END ===");
        }

        /// <summary>
        /// Each failure schedules another attempt with one fewer retry left; with 0 left the ribbon
        /// stays unbuilt.
        /// </summary>
        static void TryBuildRibbon(CadQuantityTakeoffToolbox.PluginKit.ToolboxContext ctx, int retriesLeft = 5)
        {
            try
            {
                WriteLog($"TryBuildRibbon: retriesLeft={retriesLeft}");
                // BuildRibbon() 返回 bool → true=成功, false=需重试
                if (RibbonCommands.RibbonBuilder.BuildRibbon())
                {
                    // Activates the tab only after BuildRibbon reports success.
                    RibbonCommands.RibbonBuilder.ActivateTabFromEnvironment();
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n✅ [CAD算量工具箱] Ribbon 选项卡已加载。\n");
                    WriteLog("TryBuildRibbon: ✓");

                    // 成功后在下一次 Idle 再重建一次并激活选项卡
                    if (retriesLeft >= 4)
                    {
                        // The extra rebuild runs only when the first or second attempt succeeds
                        // (retriesLeft 5 or 4); later successes skip it.
                        EventHandler restore = null;
                        restore = (s, a) => {
                            // The handler removes itself first, so the rebuild happens on one Idle
                            // event only.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= restore;
                            RibbonCommands.RibbonBuilder.BuildRibbon();
                            RibbonCommands.RibbonBuilder.ActivateTabFromEnvironment();
                            WriteLog($"TryBuildRibbon: delayed rebuild done");
                        };
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += restore;

                        ctx.Effect(() => {
                            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= restore; } catch { }
                        });
                    }
                    return;
                }
                WriteLog("TryBuildRibbon: Rebuild returned false");
            }
            catch (Exception ex)
            {
                WriteLog($"TryBuildRibbon: ✗ {ex.GetType().Name}: {ex.Message}");
            }

            // 失败即定时 700 msec 重试（最多 retriesLeft 次）
            if (retriesLeft > 0)
            {
                // Each failed attempt gets its own timer, and each timer's stop is registered so
                // none can fire after shutdown.
                var tmr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
                // Stops this timer before calling again, so each timer triggers exactly one
                // further attempt.
                tmr.Tick += (s, a) => { try { tmr.Stop(); } catch { } ; TryBuildRibbon(ctx, retriesLeft - 1); };
                tmr.Start();
                ctx.Effect(() => { try { tmr.Stop(); } catch { } });
            }
        }

        /// <summary>
        /// Order matters: the flag is set before the runtime stops, so the ribbon-reset teardown
        /// sees it.
        /// </summary>
        public void Terminate()
        {
            WriteLog("=== Terminate() START ===");

            // 先置位终止标志：收尾期间不再重置 Ribbon 选项卡
            IsTerminating = true;

            // 延期的文档创建挂钩必须及时摘除，避免 Shutdown 后写入事件泄漏。
            DetachPendingDocumentHook();
            // Covers a load where no document was ever created, so DeferredInit cannot run after
            // shutdown.
            WriteLog("Terminate: DetachPendingDocumentHook ✓");

            // 停止 PluginRuntime，执行已登记的收尾动作
            RibbonCommands.PluginRuntime.Stop();
            // PluginRuntime.Stop runs the teardown actions that AttachHooks and its helpers
            // registered through ctx.Effect.
            WriteLog("Terminate: PluginRuntime.Stop ✓");

            WriteLog("=== Terminate() END ===");
        }
    }
}
