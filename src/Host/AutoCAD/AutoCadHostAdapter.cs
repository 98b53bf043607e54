/*
 * Connects feature packages to AutoCAD by acting as the host's command registry, menu registry and
 * services object at once. Registered commands live in a name-to-handler dictionary. Each menu
 * item added becomes a Ribbon button whose RibbonCommandHandler calls Invoke with the item's
 * command name, unless HostMenuChanged is set, in which case that callback is notified instead.
 * Tabs, panels and buttons are cached in dictionaries keyed by a hashed tab id, "tabId|panel" and
 * "tabId|panel|item", so later removals find them and prune panels and tabs that are left empty.
 * The shared-assembly list is fixed at construction from the AutoCAD set plus whichever optional
 * dependency DLLs exist in the native folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Windows;
using CadQuantityTakeoffToolbox.PluginKit;
using RibbonCommands;

namespace CadQuantityTakeoffToolbox.Host.AutoCAD
{
    /// <summary>AutoCAD 宿主适配器：实现 ICommandRegistry / IMenuRegistry，把菜单项注入为 Ribbon 按钮。
    /// <para/>共享程序集名单 = AutoCAD 进程必然已加载的程序集 + 本地目录中实际存在的依赖程序集。
    /// </summary>
    public sealed class AutoCadHostAdapter : HostAdapterBase, ICommandRegistry, IMenuRegistry, IFeatureServices
    {
        /// <summary>
        /// These ten names are always shared, whatever is present on disk.
        /// </summary>
        private static string[] BuildAcadSharedAssemblies()
        {
            // AutoCAD 进程必然已加载的共享 assembly 名。
            return new[]
            {
                "acdbmgd", "acmgd", "accoremgd", "AdWindows",
                "PresentationCore", "PresentationFramework", "WindowsBase", "System.Xaml",
                "AcWindows",
                "acdbmgdbrep",
            };
        }

        public static readonly string[] AcadSharedAssemblies = BuildAcadSharedAssemblies();

        // 仅当宿主目录中存在对应 DLL 时才加入共享名单的依赖程序集。
        private static readonly string[] closureAssemblies = new[] {
            "RapidOCRSharpOnnx",
            "OpenCvSharp",
            "Microsoft.ML.OnnxRuntime",
            "SkiaSharp",
            "Clipper2Lib",
            "System.Numerics.Tensors",
        };

        /// <summary>
        /// Command names match case-insensitively; registering an existing name replaces its
        /// handler, and disposing a registration removes whatever handler is then stored under that
        /// name.
        /// </summary>
        private readonly Dictionary<string, Action> commands =
            new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
        private readonly List<MenuEntryInfo> menuEntries = new List<MenuEntryInfo>();

        // ---------- Ribbon 注入 ----------
        private readonly Dictionary<string, RibbonTab> tabs =
            new Dictionary<string, RibbonTab>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed "tabId|panelTitle"; only panels created by GetOrCreatePanel are tracked here.
        /// </summary>
        private readonly Dictionary<string, RibbonPanelSource> panels =
            new Dictionary<string, RibbonPanelSource>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by RibbonKey; when several entries share a key, only one of their buttons is held
        /// here at a time.
        /// </summary>
        private readonly Dictionary<string, RibbonButton> buttons =
            new Dictionary<string, RibbonButton>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps every logged message for LogText for the adapter's lifetime.
        /// </summary>
        private readonly StringBuilder logBuffer = new StringBuilder();
        private readonly string[] nativeDirectories;
        private readonly string[] sharedNames;

        /// <summary>
        /// Without an argument the only native directory is the assembly's own folder; a supplied
        /// list drops blank entries and duplicates compared case-insensitively.
        /// </summary>
        public AutoCadHostAdapter(IEnumerable<string> nativeLibraryDirectories = null)
        {
            nativeDirectories = nativeLibraryDirectories == null
                ? new[] { System.IO.Path.GetDirectoryName(typeof(AutoCadHostAdapter).Assembly.Location) }
                      .Where(x => !string.IsNullOrEmpty(x)).ToArray()
                : nativeLibraryDirectories.Where(x => !string.IsNullOrWhiteSpace(x))
                      .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // This runs after nativeDirectories is set, because NativeDllPresent reads that
            // field.
            var closureNames = closureAssemblies.Where(NativeDllPresent).ToArray();
            // For example, if only SkiaSharp.dll is found, the list is the ten AutoCAD names
            // followed by SkiaSharp.
            sharedNames = AcadSharedAssemblies.Concat(closureNames).ToArray();
        }

        /// <summary>
        /// Looks for "&lt;name&gt;.dll" in each native directory and stops at the first hit.
        /// </summary>
        private bool NativeDllPresent(string dllBaseName)
        {
            // 只有在本地库目录里能找到 DLL 才进共享名单。
            return nativeDirectories.Any(dir => File.Exists(Path.Combine(dir, dllBaseName + ".dll")));
        }

        public override IEnumerable<string> NativeLibraryDirectories => nativeDirectories;

        public override string HostName { get { return "AutoCAD"; } }
        public override string PlatformId { get { return "autocad"; } }

        public override string HostVersion
        {
            // Outside a running AutoCAD the version call throws and "0" is reported.
            get { try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(); } catch { return "0"; } }
        }

        public override int HostYear
        {
            get { try { return MapYear(Autodesk.AutoCAD.ApplicationServices.Core.Application.Version); } catch { return 0; } }
        }

        public override bool SupportsHotUnload { get { return true; } }

        public override IEnumerable<string> SharedAssemblyNames => sharedNames;

        private static int MapYear(Version v)
        {
            // AutoCAD 内部主版本号 -> 产品年份（26+ -> 2027, 25 -> 2025, 24 -> 2021）
            if (v == null) return 0;
            // For example, Version 25.x maps to 2025, and any major below 24 falls to 0, the same
            // value HostYear reports when reading the version throws.
            if (v.Major >= 26) return 2027; if (v.Major == 25) return 2025; if (v.Major == 24) return 2021;
            return 0;
        }

        // IHostAdapter
        public override ICommandRegistry Commands { get { return this; } }
        public override IMenuRegistry Menu { get { return this; } }
        public override IFeatureServices Services { get { return this; } }

        public string LogText { get { return logBuffer.ToString(); } }

        /// <summary>
        /// When set, entries without their own tab use this id directly, and RemoveRibbonItem keeps
        /// that tab even once it is empty.
        /// </summary>
        private string hostTabId;
        private string hostTabTitle;
        private const string DefaultTabTitle = "CAD算量工具箱";

        /// <summary>
        /// Only AddRibbonItem updates this, so it stays false until a menu item is added on the
        /// direct Ribbon path.
        /// </summary>
        private bool ribbonAvailable;
        private string lastRibbonError;
        private Action hostMenuChanged;

        /// <summary>
        /// Blank values become null, so resolution falls back to the default title; only buttons
        /// added afterwards are affected.
        /// </summary>
        public void SetHostRibbonTab(string tabId, string tabTitle)
        {
            // 供 FeatureHostBootstrap 显式覆盖宿主 Tab。
            hostTabId = string.IsNullOrWhiteSpace(tabId) ? null : tabId;
            hostTabTitle = string.IsNullOrWhiteSpace(tabTitle) ? null : tabTitle;
        }

        public bool RibbonAvailable
        {
            get { return ribbonAvailable; }
            private set { ribbonAvailable = value; }
        }
        public string LastRibbonError
        {
            get { return lastRibbonError; }
            private set { lastRibbonError = value; }
        }
        /// <summary>
        /// 宿主菜单变更回调：设置后，所有 Ribbon 注入 / 移除改为调用它。
        /// 为 null 时直接操作 AutoCAD Ribbon。
        /// </summary>
        public Action HostMenuChanged
        {
            get { return hostMenuChanged; }
            set { hostMenuChanged = value; }
        }

        // ICommandRegistry
        public int Count { get { return commands.Count; } }
        public IDisposable Register(string globalName, string localName, Action handler)
        {
            commands[globalName] = handler;
            return Disposables.Create(() => commands.Remove(globalName));
        }
        public bool Contains(string globalName) { return commands.ContainsKey(globalName); }
        /// <summary>
        /// Handler exceptions are not caught here; they reach the caller, which for Ribbon clicks
        /// is RibbonCommandHandler.
        /// </summary>
        public bool Invoke(string globalName)
        {
            Action h;
            if (commands.TryGetValue(globalName, out h)) { h(); return true; }
            return false;
        }

        // IMenuRegistry
        public int MenuCount { get { return menuEntries.Count; } }
        public IReadOnlyList<MenuEntryInfo> Items { get { return menuEntries; } }
        /// <summary>
        /// A null tab places the item on the host tab chosen by SetHostRibbonTab, or the default
        /// title.
        /// </summary>
        public IDisposable AddMenuItem(string menuTitle, string itemTitle, string commandName)
        {
            return AddMenuItem(null, menuTitle, itemTitle, commandName);
        }
        public IDisposable AddMenuItem(string tab, string menuTitle, string itemTitle, string commandName)
        {
            var entry = new MenuEntryInfo(tab, menuTitle, itemTitle, commandName);
            // The entry is added to the list before the Ribbon is touched, and on dispose removed
            // before it, so a HostMenuChanged callback that reads Items sees the list already
            // updated.
            menuEntries.Add(entry);
            UpsertOrRemoveRibbon(entry, true);
            return Disposables.Create(() => { menuEntries.Remove(entry); UpsertOrRemoveRibbon(entry, false); });
        }

        /// <summary>
        /// 菜单变更统一网关：已设置 HostMenuChanged → 只调用它;
        /// 否则直接在 Ribbon 上添加或移除。
        /// </summary>
        private void UpsertOrRemoveRibbon(MenuEntryInfo entry, bool add)
        {
            // Copied to a local so one value is checked and called. A callback failure is recorded
            // in LastRibbonError but not logged, and the Ribbon is not changed.
            var cb = HostMenuChanged;
            if (cb != null)
            {
                try { cb(); }
                catch (Exception ex) { LastRibbonError = ex.GetType().Name + ": " + ex.Message; }
                return;
            }
            if (add) AddRibbonItem(entry); else RemoveRibbonItem(entry);
        }

        /// <summary>Ribbon 自检：递归计数指定 Tab 下全部面板中的按钮（含 RibbonRowPanel 嵌套）。
        /// Ribbon 不可用或出错时返回 <b>-1</b>，找不到 Tab 时返回 <b>0</b>。
        /// </summary>
        public int InspectRibbonItemCount(string tabTitle)
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return -1;
                // A configured host tab id takes precedence over the title passed in.
                string tabId = hostTabId ?? FeatureTabId(tabTitle);
                var tab = ribbon.FindTab(tabId); if (tab == null) return 0;
                int sum = 0;
                foreach (RibbonPanel rp in tab.Panels) sum += CountItems(rp.Source?.Items);
                return sum;
            }
            catch { return -1; }
        }

        /// <summary>递归计数可枚举树中全部 RibbonItem（行容器自身不计，只计其子项）。</summary>
        private static int CountItems(System.Collections.IEnumerable en)
        {
            // Example: a panel with one button and a row panel holding two buttons counts as 3.
            if (en == null) return 0; int sum = 0;
            foreach (object o in en)
            { if (o is RibbonRowPanel row) sum += CountItems(row.Items); else sum++; }
            return sum;
        }

        /// <summary>
        /// On each add, a tab is taken from the cache, else an existing Ribbon tab with the same id
        /// is adopted, else a new tab is created. Missing panels are created, and the button always
        /// carries the command name as its CommandParameter.
        /// </summary>
        private void AddRibbonItem(MenuEntryInfo e)
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                // With no Ribbon yet, the entry stays in menuEntries but gets no button.
                if (ribbon == null) { RibbonAvailable = false; LastRibbonError = "ComponentManager.Ribbon == null"; return; }
                RibbonAvailable = true;

                string tabId = ResolveTabId(e.Tab);
                string tabTitle = ResolveTabTitle(e.Tab);
                RibbonTab tab;
                if (!tabs.TryGetValue(tabId, out tab))
                {
                    // 优先复用已存在的同 Id Tab，确保只有一份 Tab
                    tab = ribbon.FindTab(tabId);
                    if (tab == null)
                    {
                        tab = new RibbonTab { Id = tabId, Title = tabTitle };
                        ribbon.Tabs.Add(tab);
                    }
                    tabs[tabId] = tab;
                }

                // An entry without a panel name goes on a panel titled like its tab.
                string panelTitle = string.IsNullOrEmpty(e.Panel) ? tabTitle : e.Panel;
                var source = GetOrCreatePanel(tab, tabId + "|" + panelTitle, panelTitle);

                var button = new RibbonButton
                {
                    Text = e.Item,
                    ShowText = true,
                    Size = Autodesk.Windows.RibbonItemSize.Standard,
                    CommandHandler = new RibbonCommandHandler(this),
                    CommandParameter = e.Command,
                };
                source.Items.Add(button);
                // A second entry with the same tab, panel and item text replaces the cached button
                // here while both buttons stay on the panel.
                buttons[RibbonKey(tabId, e)] = button;
            }
            catch (Exception ex)
            {
                LastRibbonError = ex.GetType().Name + ": " + ex.Message;
                Log("[AutoCadHostAdapter] Ribbon 添加失败: " + LastRibbonError);
            }
        }

        private string ResolveTabTitle(string declaredTab)
        {
            if (!string.IsNullOrWhiteSpace(declaredTab)) return declaredTab;
            return hostTabTitle ?? DefaultTabTitle;
        }

        private string ResolveTabId(string declaredTab)
        {
            // A declared tab gets an id hashed from its title, so the same title always yields the
            // same id, across sessions too.
            if (!string.IsNullOrWhiteSpace(declaredTab)) return FeatureTabId(declaredTab);
            return hostTabId ?? FeatureTabId(hostTabTitle ?? DefaultTabTitle);
        }

        private static string RibbonKey(string tabId, MenuEntryInfo entry)
        {
            // Uses the entry's raw Panel value, which may be empty, not the defaulted panel title,
            // so add and remove build the same key.
            return tabId + "|" + entry.Panel + "|" + entry.Item;
        }

        /// <summary>由 Tab 标题得到稳定的 Tab Id（FNV-1a 32 位哈希）。</summary>
        private static string FeatureTabId(string title)
        {
            // FNV-1a over the UTF-16 code units: XOR each char into the hash, then multiply by the
            // FNV prime, the multiplication wrapping modulo 2^32 in the default unchecked context;
            // the result is printed as eight hex digits.
            uint hash = 2166136261u;
            string text = title ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619u;
            }
            return "CADQTO_FEAT_" + hash.ToString("X8");
        }

        /// <summary>从 Ribbon 移除菜单项对应的按钮，并清理已空的面板和 Tab。</summary>
        private void RemoveRibbonItem(MenuEntryInfo entry)
        {
            try
            {
                string tabId = ResolveTabId(entry.Tab);
                string key = RibbonKey(tabId, entry);
                if (buttons.TryGetValue(key, out RibbonButton b))
                {
                    string panelTitle = string.IsNullOrEmpty(entry.Panel) ? ResolveTabTitle(entry.Tab) : entry.Panel;
                    RibbonButton next = null;
                    if (panels.TryGetValue(tabId + "|" + panelTitle, out RibbonPanelSource s))
                    {
                        // Entries sharing this key each own a button: remove the one for this
                        // command and keep the key on a button that is still shown.
                        var own = s.Items.OfType<RibbonButton>().FirstOrDefault(x => x.Text == entry.Item && Equals(x.CommandParameter, entry.Command)) ?? b;
                        s.Items.Remove(own);
                        // If the cached button itself was removed, another button with the same
                        // text, if any, takes over the key.
                        next = own != b ? b : s.Items.OfType<RibbonButton>().FirstOrDefault(x => x.Text == entry.Item);
                    }
                    if (next != null) buttons[key] = next; else buttons.Remove(key);
                }

                // 用真实子项树判断：只要 Items 中没有 RibbonItem（递归到 RibbonRowPanel），就移除整个面板。
                if (tabs.TryGetValue(tabId, out RibbonTab tab))
                {
                    // Walks backwards so RemoveAt does not shift panels that are still to be
                    // checked.
                    for (int i = tab.Panels.Count - 1; i >= 0; i--)
                    {
                        var panel = tab.Panels[i];
                        if (panel.Source != null && CountItems(panel.Source.Items) == 0)
                        {
                            // Rebuilds the cache key from Source.Title, which matches because
                            // GetOrCreatePanel sets the title it was keyed with.
                            panels.Remove(tabId + "|" + panel.Source.Title);
                            tab.Panels.RemoveAt(i);
                        }
                    }
                    // 没有任何按钮的 Tab 不能残留；通过 ComponentManager.Ribbon 移除。
                    // 若显式配置了宿主 Tab，则保留该 Tab。
                    if (!string.IsNullOrEmpty(entry.Tab) || hostTabId == null)
                    {
                        // This check counts direct children of each remaining panel, not the
                        // recursive count used above.
                        bool hasRealButton = false;
                        foreach (RibbonPanel p in tab.Panels)
                            if ((p.Source?.Items?.Count ?? 0) > 0) { hasRealButton = true; break; }
                        if (!hasRealButton)
                        {
                            var r = ComponentManager.Ribbon;
                            // The tab is removed from the live Ribbon and the cache, so a later
                            // add creates or adopts it again.
                            if (r != null) r.Tabs.Remove(tab);
                            tabs.Remove(tabId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LastRibbonError = ex.GetType().Name + ": " + ex.Message;
                Log("[AutoCadHostAdapter] Ribbon 移除失败: " + LastRibbonError);
            }
        }

        private RibbonPanelSource GetOrCreatePanel(RibbonTab tab, string key, string title)
        {
            RibbonPanelSource src;
            if (panels.TryGetValue(key, out src)) return src;
            var created = new RibbonPanelSource { Title = title };
            // New panels are appended after existing ones and use NoResize.
            tab.Panels.Add(new RibbonPanel { Source = created, ResizeStyle = Autodesk.Windows.RibbonResizeStyles.NoResize });
            panels[key] = created;
            return created;
        }

        /// <summary>
        /// The log is kept in memory (LogText) for the lifetime of the adapter; its lines but a
        /// logged exception's stack trace ("   at ..." lines) are shown on the active drawing's
        /// command line, where the features report their results.
        /// </summary>
        public void Log(string message)
        {
            // The buffer gets the message unchanged, including any stack trace; only the
            // command-line copy is filtered.
            logBuffer.AppendLine(message);
            // Each line is trimmed of a trailing carriage return and written after a leading
            // newline; with no active drawing, or if the editor call fails, the message is only
            // buffered.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + string.Join("\n", message.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !System.Text.RegularExpressions.Regex.IsMatch(l, @"^\s+at |^\s*--- End of ")))); }
            catch { }
        }
    }
}

namespace RibbonCommands
{
    using System;
    using Autodesk.Windows;
    using CadQuantityTakeoffToolbox.Host.AutoCAD;

    /// <summary>
    /// Shared Ribbon command object for buttons added by the adapter: it is always executable and
    /// never raises CanExecuteChanged.
    /// </summary>
    internal sealed class RibbonCommandHandler : System.Windows.Input.ICommand
    {
        private readonly AutoCadHostAdapter adapter;
        public RibbonCommandHandler(AutoCadHostAdapter hostAdapter) { adapter = hostAdapter; }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                // The command name comes from a string parameter or, failing that, from a
                // RibbonButton's CommandParameter; unknown names and any handler exception are
                // silently ignored.
                string name = parameter as string;
                if (string.IsNullOrEmpty(name))
                {
                    if (parameter is RibbonButton rb)
                        name = rb.CommandParameter as string;
                }
                if (!string.IsNullOrEmpty(name)) adapter.Invoke(name);
            }
            catch { }
        }
    }
}
