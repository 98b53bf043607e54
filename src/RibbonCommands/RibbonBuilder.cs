/*
 * Builds the AutoCAD ribbon for the takeoff toolbox. It creates one main tab whose panels come
 * from FeaturePackages.Features grouped by Key, together with adapter menu items that have no tab
 * or the general category. It also creates one extra tab for each other adapter Tab value.
 * RegisterRibbon hooks BuildRibbonSafe to the host adapter's menu-changed callback, and each
 * rebuild first removes the main tab and every module tab before recreating them in that order.
 * Feature entries are laid out column by column in a grid of at most three rows, and labels are
 * padded with ideographic spaces to the widest label measured in SimSun 9 pt. Adapter items always
 * use a fixed three-row grid.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Media;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.Windows;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using CadQuantityTakeoffToolbox.PluginKit;

namespace RibbonCommands
{
    /// <summary>
    /// CAD 算量工具箱 - 通用 Ribbon 菜单构建器。
    /// </summary>
    internal static partial class RibbonBuilder
    {
        /// <summary>主功能 Ribbon 页签 Id。</summary>
        public const string RibbonTabId = "CADQTO_RIBBON_TAB";
        /// <summary>主功能 Ribbon 页签显示名。</summary>
        public const string MainTabTitle = "CAD算量工具箱-通用";
        /// <summary>「通用」分类名。</summary>
        public const string GeneralCategory = "通用";
        /// <summary>
        /// Added to the widest measured label of a column (or of the leftover row) to get the
        /// MinWidth given to each button in it.
        /// </summary>
        private const double MainRibbonButtonTextReserveAscii = 12.0;
        /// <summary>
        /// Caps how many entries of one feature group go into the main grid when no count is set in
        /// GroupColumnCountBoost; entries beyond it are placed after a panel break.
        /// </summary>
        private const int MaxGroupColumns = 6;

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(IntPtr hObject);

        private static void TryAppendDebugLog(string message)
        {
            // Every ribbon trace line carries the "[Ribbon] " prefix and goes to the same log as
            // the other AppEntry.WriteLog calls.
            AppEntry.WriteLog("[Ribbon] " + message);
        }

        /// <summary>移除主功能页签及各专业页签。</summary>
        public static void ResetRibbonTab()
        {
            // Any failure is swallowed, so a missing or half-initialised ribbon leaves the tabs as
            // they are.
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                    return;
                var existing = ribbon.FindTab(RibbonTabId);
                if (existing != null)
                    ribbon.Tabs.Remove(existing);
                // Module tabs are matched by their Id prefix, so they are removed even though they
                // are not tracked anywhere.
                RefreshModuleRibbonTabs(ribbon);
            }
            catch { }
        }

        /// <summary>向宿主适配器登记 Ribbon 页签，菜单变化时重建 Ribbon，并立即构建一次。</summary>
        public static void RegisterRibbon()
        {
            // Without an adapter, nothing is registered and no first build happens; a later call
            // is needed once the adapter exists.
            var host = FeatureRuntime.Adapter;
            if (host == null)
                return;
            host.SetHostRibbonTab(RibbonTabId, MainTabTitle);
            // Assignment, not +=, so repeated registration keeps a single handler; each menu
            // change rebuilds everything, which is safe because BuildRibbon removes its old tabs
            // first.
            host.HostMenuChanged = () => BuildRibbonSafe();
            BuildRibbonSafe();
        }

        /// <summary>重建整个 Ribbon，忽略异常。</summary>
        public static void BuildRibbonSafe()
        {
            try
            {
                BuildRibbon();
            }
            catch { }
        }

        /// <summary>
        /// Returns false when there is no ribbon, when the main tab ends up with no panels, or on
        /// any exception; true only after the main tab and module tabs were added.
        /// </summary>
        public static bool BuildRibbon()
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    TryAppendDebugLog("Ribbon is null");
                    return false;
                }
                TryAppendDebugLog("Ribbon obtained OK");

                // Old tabs are removed before anything new is built, so a later failure or an
                // empty result leaves no main tab and no module tabs at all.
                var existingTab = ribbon.FindTab(RibbonTabId);
                if (existingTab != null)
                    ribbon.Tabs.Remove(existingTab);
                RefreshModuleRibbonTabs(ribbon);

                var hostYear = GetHostYear();
                // Keeps an entry when its Order is 0, when the host year is unknown (0), or when
                // the host year does not exceed Order; e.g. with host year 2025, Order 2021 is
                // dropped and Order 2027 is kept.
                var entries = FeaturePackages.Features.Where(x => x.Order == 0 || hostYear == 0 || !(hostYear > x.Order)).ToList();
                TryAppendDebugLog($"Entries count={entries.Count}");

                TryAppendDebugLog("building tab");

                var tab = new RibbonTab { Id = RibbonTabId, Title = MainTabTitle };
                TryAppendDebugLog("tab created");
                // Entries with an empty Key share the "其他" group; keys are compared after the
                // numeric prefix is stripped, so "1.计数" and "2.计数" land in one group.
                var groups = entries.GroupBy(x => FormatRibbonText(string.IsNullOrEmpty(x.Key) ? "其他" : x.Key)).ToList();
                // Keyed by the formatted panel title so AddContractEntriesToTab can append adapter
                // items to a panel of the same name instead of creating a second one.
                var panels = new Dictionary<string, RibbonPanelSource>(StringComparer.Ordinal);

                foreach (var group in groups)
                {
                    var groupTitle = FormatRibbonText(group.Key);
                    var panel = new RibbonPanelSource { Title = groupTitle };
                    panels[groupTitle] = panel;
                    var groupCommands = group.ToList();
                    var itemCount = groupCommands.Count;
                    // Despite its name this is the number of entries placed in the main grid; e.g.
                    // 8 entries with the default cap give 6 here, and entries 6 and 7 become
                    // leftovers.
                    var columnCount = Math.Min(itemCount, ResolveColumnCount(groupTitle, itemCount));
                    // At most three rows, and fewer when there are fewer grid entries; 6 entries
                    // give 3 rows, 2 entries give 2 rows.
                    var rowCount = Math.Min(3, Math.Max(1, columnCount));
                    // Ceiling division: 6 grid entries over 3 rows give 2 columns, 4 entries over
                    // 3 rows also give 2.
                    var colsPerRow = columnCount > 0 ? (columnCount + rowCount - 1) / rowCount : 0;
                    var labels = groupCommands.Select(x => StripMenuShortcutSuffix(x.DisplayName)).ToList();
                    var columnLabels = new List<string>[colsPerRow];
                    for (var col = 0; col < colsPerRow; col++)
                        columnLabels[col] = new List<string>();
                    for (var col = 0; col < colsPerRow; col++)
                    {
                        for (var row = 0; row < rowCount; row++)
                        {
                            // Column-major index: with 3 rows, column 0 holds entries 0,1,2 and
                            // column 1 holds 3,4,5; every column gets at least one entry, so the
                            // Max below never sees an empty list.
                            var idx = col * rowCount + row;
                            if (idx < columnCount)
                                columnLabels[col].Add(labels[idx]);
                        }
                    }
                    var textWidths = new double[colsPerRow];
                    for (var col = 0; col < colsPerRow; col++)
                        textWidths[col] = columnLabels[col].Max(x => MeasureRibbonTextWidth(x));
                    // Button widths use the measured text width plus the reserve, while the
                    // padding below targets the bare text width.
                    var colWidths = textWidths.Select(w => w + MainRibbonButtonTextReserveAscii).ToArray();
                    // A configured width for this group replaces the computed width of every
                    // column.
                    if (GroupColumnWidthBoost.TryGetValue(groupTitle, out var boostWidth))
                    {
                        for (var col = 0; col < colsPerRow; col++)
                            colWidths[col] = boostWidth;
                    }
                    var columnTexts = new string[itemCount];
                    for (var col = 0; col < colsPerRow; col++)
                    {
                        for (var row = 0; row < rowCount; row++)
                        {
                            var idx = col * rowCount + row;
                            if (idx >= columnCount)
                                continue;
                            // Labels are padded to the widest label of their own column, so all
                            // buttons in a column show text of roughly equal width.
                            columnTexts[idx] = PadRibbonLabelToWidth(labels[idx], textWidths[col]);
                        }
                    }
                    var mainRowPanel = new RibbonRowPanel();
                    mainRowPanel.ResizeStyle = RibbonItemResizeStyles.NoResize;
                    mainRowPanel.SubPanelResizeStyle = RibbonRowPanelResizeStyle.NoResize;
                    // Items are added row by row with a RibbonRowBreak between rows, but the index
                    // is still column-major; with 6 entries the rows read 0,3 / 1,4 / 2,5, so
                    // column 0 shows 0,1,2 from top to bottom.
                    for (var row = 0; row < rowCount; row++)
                    {
                        for (var col = 0; col < colsPerRow; col++)
                        {
                            var idx = col * rowCount + row;
                            if (idx >= columnCount)
                                continue;
                            var icon = GetRibbonIcon(groupCommands[idx]);
                            mainRowPanel.Items.Add(CreateRibbonButton(groupCommands[idx], columnTexts[idx], icon, colWidths[col]));
                        }
                        if (row < rowCount - 1)
                            mainRowPanel.Items.Add(new RibbonRowBreak());
                    }
                    panel.Items.Add(mainRowPanel);

                    // Entries that did not fit the main grid are placed after a RibbonPanelBreak
                    // in a single row with no row breaks, all padded to the widest leftover label.
                    if (columnCount < itemCount)
                    {
                        panel.Items.Add(new RibbonPanelBreak());
                        var leftoverRowPanel = new RibbonRowPanel();
                        leftoverRowPanel.ResizeStyle = RibbonItemResizeStyles.NoResize;
                        leftoverRowPanel.SubPanelResizeStyle = RibbonRowPanelResizeStyle.NoResize;
                        var leftoverTexts = new List<string>();
                        for (var i = columnCount; i < itemCount; i++)
                            leftoverTexts.Add(labels[i]);

                        var maxLeftoverWidth = leftoverTexts.Max(x => MeasureRibbonTextWidth(x));
                        var leftoverWidth = maxLeftoverWidth + MainRibbonButtonTextReserveAscii;
                        // The same per-group width override applies to leftover buttons.
                        if (GroupColumnWidthBoost.TryGetValue(groupTitle, out var boostW))
                            leftoverWidth = boostW;
                        for (var i = 0; i < leftoverTexts.Count; i++)
                        {
                            var text = PadRibbonLabelToWidth(leftoverTexts[i], maxLeftoverWidth);
                            var icon = GetRibbonIcon(groupCommands[columnCount + i]);
                            leftoverRowPanel.Items.Add(CreateRibbonButton(groupCommands[columnCount + i], text, icon, leftoverWidth));
                        }
                        panel.Items.Add(leftoverRowPanel);
                    }

                    tab.Panels.Add(new RibbonPanel { Source = panel, ResizeStyle = RibbonResizeStyles.NoResize });
                }

                // Runs after every feature panel exists so general adapter items can merge into
                // matching panels or be pinned ahead of them.
                AddContractEntriesToTab(tab, panels);

                // A tab is only added when it has at least one panel, and module tabs are then
                // skipped as well.
                if (tab.Panels.Count == 0)
                {
                    TryAppendDebugLog("tab 没有任何面板，跳过");
                    return false;
                }

                ribbon.Tabs.Add(tab);
                AppendModuleTabs(ribbon);
                return true;
            }
            catch (Exception ex)
            {
                TryAppendDebugLog("BuildRibbon 失败: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        #region 主功能 Ribbon（独立页签）

        /// <summary>专业页签顺序：先「通用」，再各专业。</summary>
        private static readonly string[] RibbonMainTabOrder = new[] { "通用", "土建", "安装", "装饰装修", "市政", "园林" };

        private const string RibbonFontFamily = "SimSun";
        private static readonly Regex DisplayTextNumericPrefix = new Regex(@"^[\d.]+");
        private readonly static System.Drawing.Font RibbonTextMeasureFont = new System.Drawing.Font(RibbonFontFamily, 9f);
        private static readonly Dictionary<string, double> GroupColumnWidthBoost = new Dictionary<string, double>();
        private static readonly Dictionary<string, int> GroupColumnCountBoost = new Dictionary<string, int> { };
        private static readonly string RibbonDebugLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto", "ribbon_debug.log");

        private static string StripMenuShortcutSuffix(string name)
        {
            // Drops a leading run of digits and dots, then a trailing "(...)" suffix, e.g.
            // "3.计数(CNT)" becomes "计数"; a '(' at index 0 is kept, so "(全部)" stays whole.
            name = DisplayTextNumericPrefix.Replace(name, "").TrimStart('.');
            var lastOpen = name.LastIndexOf('(');
            if (lastOpen > 0 && name.EndsWith(")"))
                name = name.Substring(0, lastOpen).TrimEnd();
            return name;
        }

        /// <summary>
        /// Only the leading digits-and-dots prefix is removed, e.g. "2.1.通用" becomes "通用"; unlike
        /// StripMenuShortcutSuffix, a bracketed suffix is kept.
        /// </summary>
        private static string FormatRibbonText(string value)
            => DisplayTextNumericPrefix.Replace(value, "").TrimStart('.');

        /// <summary>
        /// Maps the host's major version to the year compared against FeatureInfo.Order: 26 or
        /// above gives 2027, 25 gives 2025, 24 gives 2021; anything else, a null version or an
        /// exception gives 0, which disables the filter.
        /// </summary>
        private static int GetHostYear()
        {
            try
            {
                var version = AcadApp.Version;
                if (version == null)
                    return 0;
                if (version.Major >= 26) return 2027;
                if (version.Major == 25) return 2025;
                if (version.Major == 24) return 2021;
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>把适配器中属于「通用」的菜单条目挂到主功能 Ribbon 页签上，置顶面板插在最前。</summary>
        private static void AddContractEntriesToTab(RibbonTab tab, Dictionary<string, RibbonPanelSource> panels)
        {
            var items = FeatureRuntime.Adapter?.Items;
            if (items == null || items.Count == 0)
                return;
            // An item counts as general when its Tab is null, empty or exactly the general
            // category; all other items go to module tabs.
            var generalItems = items.Where(x => string.IsNullOrEmpty(x.Tab) || x.Tab == GeneralCategory).ToList();
            if (generalItems.Count == 0)
                return;
            AppEntry.WriteLog($"[Ribbon] 主选项卡「{MainTabTitle}」：功能条目 {generalItems.Count} 项");
            // Panel titles listed in FeatureKeys are pinned to the front of the tab in the order
            // their groups are met; other new panels go to the end.
            var pinnedPanels = FeaturePackages.FeatureKeys ?? Array.Empty<string>();
            var insertIndex = 0;
            foreach (var panelGroup in generalItems.GroupBy(x => !string.IsNullOrEmpty(x.Panel) ? x.Panel : MainTabTitle))
            {
                var panelTitle = FormatRibbonText(panelGroup.Key);
                // An existing feature panel with the same formatted title is reused and keeps its
                // position, so pinning only affects newly created panels; the adapter items are
                // appended as another row panel below its contents.
                if (!panels.TryGetValue(panelTitle, out var panelSource))
                {
                    panelSource = new RibbonPanelSource { Title = panelTitle };
                    panels[panelTitle] = panelSource;
                    var ribbonPanel = new RibbonPanel { Source = panelSource, ResizeStyle = RibbonResizeStyles.NoResize };
                    if (Array.IndexOf(pinnedPanels, panelTitle) >= 0)
                    {
                        tab.Panels.Insert(insertIndex++, ribbonPanel);
                        // The index is logged after the increment, so it reads as a 1-based
                        // position.
                        AppEntry.WriteLog($"[Ribbon] 置顶面板「{panelTitle}」→ 第 {insertIndex} 位");
                    }
                    else
                    {
                        tab.Panels.Add(ribbonPanel);
                    }
                }
                var iconKey = GetPanelIconKey(panelGroup.Key);
                var panelItems = panelGroup.ToList();
                AppEntry.WriteLog($"[Ribbon] 通用面板 {panelGroup.Key}：{panelItems.Count} 项");
                // The raw panel key, not the formatted title, feeds the button description and the
                // default icon key.
                AddMenuItemsToGrid(panelSource, panelItems, panelGroup.Key, iconKey);
            }
        }

        /// <summary>按三行网格把菜单条目放入面板，逐列填充。</summary>
        private static void AddMenuItemsToGrid(RibbonPanelSource panel, List<MenuEntryInfo> items, string tabName, string iconKey)
        {
            // Ceiling of count over three; with 7 items, rows read 0,3,6 / 1,4 / 2,5 because the
            // index is column-major.
            var columnCount = (items.Count + 3 - 1) / 3;
            var rowPanel = new RibbonRowPanel();
            rowPanel.ResizeStyle = RibbonItemResizeStyles.NoResize;
            rowPanel.SubPanelResizeStyle = RibbonRowPanelResizeStyle.NoResize;
            for (var row = 0; row < 3; row++)
            {
                for (var col = 0; col < columnCount; col++)
                {
                    var idx = col * 3 + row;
                    if (idx < items.Count)
                        rowPanel.Items.Add(CreateMenuButton(items[idx], tabName, iconKey, false));
                }
                // Two row breaks are always added, even for one or two items, so the grid keeps
                // three rows.
                if (row < 2)
                    rowPanel.Items.Add(new RibbonRowBreak());
            }
            panel.Items.Add(rowPanel);
        }

        /// <summary>按菜单文字推断图标键，无匹配时返回 <paramref name="fallback"/>。</summary>
        private static string ResolveIconKeyFromLabel(string label, string fallback)
        {
            // The first matching rule wins, so order matters; e.g. "导出面积" matches "面积" and returns
            // AreaStats before the 导出 rule is reached, and "扫描全图" returns ActAll rather than
            // EntityLocate.
            var text = label ?? string.Empty;
            if (text.Contains("从选中"))
                return "ActSelect";
            if (text.Contains("全图") || text.Contains("扫描全图"))
                return "ActAll";
            if (text.Contains("构件表"))
                return "ActTable";
            if (text.Contains("规则"))
                return "ActRules";
            if (text.Contains("拉黑"))
                return "ActExclude";
            if (text.Contains("自检"))
                return "ActCheck";
            if (text.Contains("图元句柄"))
                return "EntityLocate";
            if (text.Contains("计数"))
                return "CountEntities";
            if (text.Contains("长度"))
                return "LengthStats";
            if (text.Contains("面积"))
                return "AreaStats";
            if (text.Contains("体积"))
                return "VolumeStats";
            if (text.Contains("求和"))
                return "NumberSum";
            if (text.Contains("单位"))
                return "UnitSettings";
            if (text.Contains("更新"))
                return "QuantityUpdate";
            if (text.Contains("总表"))
                return "XDataSummary";
            if (text.Contains("标识"))
                return "GUID";
            if (text.Contains("导出") || text.Contains("导入"))
                return "DataExchange";
            if (text.Contains("诊断") || text.Contains("扫描"))
                return "EntityLocate";
            return fallback;
        }

        private static RibbonButton CreateMenuButton(MenuEntryInfo entry, string tabName, string iconKey, bool large)
        {
            // Description and tooltip show the unstripped item text followed by the tab or panel
            // name in full-width brackets.
            var description = entry.Item + "（" + tabName + "）";
            // The icon key comes from BlockKeyResolver for the command when it returns a value,
            // otherwise from the label rules, and finally from the panel's default key passed in.
            iconKey = BlockKeyResolver.Resolve(entry.Command) ?? ResolveIconKeyFromLabel(StripMenuShortcutSuffix(entry.Item), iconKey);
            return new RibbonButton
            {
                Text = StripMenuShortcutSuffix(entry.Item),
                Image = GetRibbonIcon(iconKey),
                Description = description,
                ToolTip = description,
                ShowText = true,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Size = RibbonItemSize.Standard,
                CommandHandler = new FeatureCommand(),
                CommandParameter = entry.Command
            };
        }

        /// <summary>根据 COLORTHEME 判断当前界面为浅色（1.0）还是深色（0.25）。</summary>
        private static double GetCurrentHueShade()
        {
            // A COLORTHEME value of 1 gives 1.0 and any other value gives 0.25; if the variable
            // cannot be read or converted, the light value 1.0 is used.
            try { return Convert.ToInt32(AcadApp.GetSystemVariable("COLORTHEME")) == 1 ? 1.0 : 0.25; }
            catch { return 1.0; }
        }

        /// <summary>
        /// A feature's Description serves as its icon key as well as its command name in
        /// CreateRibbonButton.
        /// </summary>
        private static ImageSource GetRibbonIcon(FeaturePackages.FeatureInfo entry)
            => GetRibbonIcon(entry.Description);

        private static ImageSource GetRibbonIcon(string iconKey)
        {
            return LoadBitmapImage(iconKey, false);
        }

        /// <summary>
        /// Feature buttons run the command through StringCommand as "_." plus Description plus a
        /// space; in AutoCAD the underscore selects the global command name, the dot the built-in
        /// definition, and the trailing space ends the input.
        /// </summary>
        private static RibbonButton CreateRibbonButton(FeaturePackages.FeatureInfo entry, string displayText, ImageSource icon, double widthOverride = 0d)
        {
            var description = entry.Version + " → 执行 " + entry.Description;
            var button = new RibbonButton
            {
                Text = displayText,
                Description = description,
                ToolTip = description,
                ShowText = true,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Size = RibbonItemSize.Standard,
                Image = icon,
                LargeImage = icon,
                CommandHandler = new StringCommand(),
                CommandParameter = "_." + entry.Description + " "
            };
            // A width of 0 or less leaves MinWidth at the ribbon's default.
            if (widthOverride > 0d)
                button.MinWidth = widthOverride;
            return button;
        }

        private static double ComputeRibbonButtonWidth(string text)
        {
            var textWidth = MeasureRibbonTextWidth(text);
            return textWidth + MainRibbonButtonTextReserveAscii;
        }

        private static double MeasureRibbonTextWidth(string text)
        {
            // TextRenderer measures in whole pixels with the shared SimSun 9 pt font, so all
            // widths compared in this class share one unit.
            return System.Windows.Forms.TextRenderer.MeasureText(text, RibbonTextMeasureFont).Width;
        }

        private static string PadRibbonLabelToWidth(string text, double targetWidth)
        {
            var limit = 0;
            // Appends ideographic spaces until the measured width reaches the target, at most 64
            // of them; text already as wide as the target is returned unchanged.
            while (MeasureRibbonTextWidth(text) < targetWidth && limit++ < 64)
            {
                text += "\u3000";
            }
            return text;
        }

        private static int ResolveColumnCount(string title, int itemCount)
        {
            // A configured count for the title is returned as is; BuildRibbon still caps it at the
            // item count.
            if (GroupColumnCountBoost.TryGetValue(title, out var columns))
                return columns;
            return Math.Min(itemCount, MaxGroupColumns);
        }

        #endregion

        #region 专业页签

        private static int GetTabOrderIndex(string tab)
        {
            // Known tabs sort by their position in RibbonMainTabOrder; unknown tabs all get Length
            // + 1 and, because OrderBy is stable, keep the order in which they first appear.
            var index = Array.IndexOf(RibbonMainTabOrder, tab);
            if (index < 0)
                return RibbonMainTabOrder.Length + 1;
            return index;
        }

        private static void AppendModuleTabs(RibbonControl ribbon)
        {
            try
            {
                var items = FeatureRuntime.Adapter?.Items;
                if (items == null || items.Count == 0)
                {
                    AppEntry.WriteLog("[Ribbon] AppendModuleTabs: adapter 无条目");
                    return;
                }

                AppEntry.WriteLog($"[Ribbon] AppendModuleTabs: 条目 {items.Count}，带页签 {items.Count(x => !string.IsNullOrWhiteSpace(x.Tab))}");

                // Items with a blank Tab or the general category are left out; the general ones
                // are handled by AddContractEntriesToTab.
                var contractMenuItems = items
                    .Where(x => !string.IsNullOrWhiteSpace(x.Tab))
                    .Where(x => x.Tab != GeneralCategory)
                    .GroupBy(x => x.Tab)
                    .OrderBy(g => GetTabOrderIndex(g.Key))
                    .ToList();

                foreach (var tabGrp in contractMenuItems)
                {
                    // The Id depends only on the tab name, so a tab of the same name left from an
                    // earlier build is found and replaced here.
                    var tabId = GetModuleMainRibbonTabId(tabGrp.Key);
                    var existing = ribbon.FindTab(tabId);
                    if (existing != null)
                        ribbon.Tabs.Remove(existing);
                    var domain = new RibbonTab { Id = tabId, Title = tabGrp.Key };
                    // Items without a Panel share the "常用" panel; module panels, unlike main-tab
                    // panels, keep the default resize style.
                    foreach (var panelGrp in tabGrp.GroupBy(x => !string.IsNullOrEmpty(x.Panel) ? x.Panel : "常用"))
                    {
                        var panelSource = new RibbonPanelSource { Title = NormalizeRibbonPageItemTitle(tabGrp.Key, panelGrp.Key) };
                        AddMenuItemsToGrid(panelSource, panelGrp.ToList(), tabGrp.Key, GetPanelIconKey(panelGrp.Key));
                        domain.Panels.Add(new RibbonPanel { Source = panelSource });
                    }
                    ribbon.Tabs.Add(domain);
                    AppEntry.WriteLog($"[Ribbon] module tab: {tabGrp.Key}（{tabGrp.Count()} 项）");
                }
            }
            catch (Exception ex)
            {
                // A failure ends module tab creation, but the main tab already added stays in
                // place.
                TryAppendDebugLog("AppendModuleTabs 失败: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>由页签名的 FNV-1a 哈希生成专业页签 Id。</summary>
        private static string GetModuleMainRibbonTabId(string tabName)
        {
            // 32-bit FNV-1a over UTF-16 code units rather than bytes; the unchecked multiply wraps
            // modulo 2^32, and "X8" gives 8 uppercase hex digits, so a null name yields
            // CADQTO_MODULE_811C9DC5.
            var hash = 2166136261u;
            var text = tabName ?? "";
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                hash ^= ch;
                hash = unchecked(hash * 16777619u);
            }
            return "CADQTO_MODULE_" + hash.ToString("X8");
        }

        /// <summary>组名去掉与父级页签重复的前缀、点号。</summary>
        private static string NormalizeRibbonPageItemTitle(string parentTab, string title)
        {
            var plain = FormatRibbonText(title ?? string.Empty);
            // Strips the parent tab name only when something follows it, e.g. tab "土建" and title
            // "1.土建 钢筋" give "钢筋"; a title equal to the tab name is kept.
            if (!string.IsNullOrEmpty(parentTab) && plain.StartsWith(parentTab, StringComparison.Ordinal) && plain.Length > parentTab.Length)
                plain = plain.Substring(parentTab.Length).Trim();
            // If stripping and trimming leave nothing, the formatted title is used instead, so a
            // panel never gets an empty title.
            return string.IsNullOrEmpty(plain) ? FormatRibbonText(title ?? string.Empty) : plain;
        }

        /// <summary>读取 CADQTO_ACTIVE_TAB 环境变量，激活标题包含该值的页签。</summary>
        public static void ActivateTabFromEnvironment()
        {
            try
            {
                var wanted = Environment.GetEnvironmentVariable("CADQTO_ACTIVE_TAB");
                if (string.IsNullOrEmpty(wanted))
                    return;
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                    return;
                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    // The match is ordinal and case-sensitive on a substring of the title, and the
                    // first tab in ribbon order wins.
                    if (!string.IsNullOrEmpty(tab.Title) && tab.Title.IndexOf(wanted, StringComparison.Ordinal) >= 0)
                    {
                        ribbon.ActiveTab = tab;
                        AppEntry.WriteLog($"[UI] ActiveTab -> { tab.Title}");
                        return;
                    }
                }
                AppEntry.WriteLog("[UI] 未找到页签: " + wanted);
            }
            catch (Exception ex)
            {
                AppEntry.WriteLog($"[UI] ActivateTabFromEnvironment 失败: { ex.Message }");
            }
        }

        /// <summary>面板名 → 默认图标键。</summary>
        private static string GetPanelIconKey(string panelName)
        {
            var text = panelName ?? string.Empty;
            if (text.Contains("规则"))
                return "PanelRules";
            if (text.Contains("校核") || text.Contains("自检"))
                return "PanelCheck";
            return "PanelCalc";
        }

        /// <summary>移除所有专业页签，防止重复。</summary>
        private static void RefreshModuleRibbonTabs(RibbonControl ribbon)
        {
            // Every tab whose Id carries the module tab prefix is removed, whatever its name.
            var moduleTabs = ribbon.Tabs
                .Where(t => t != null && t.Id != null && t.Id.StartsWith("CADQTO_MODULE_", StringComparison.Ordinal))
                .ToList();
            // The matches are copied into a list first because removing from ribbon.Tabs while
            // enumerating it would fail.
            foreach (var existing in moduleTabs)
                ribbon.Tabs.Remove(existing);
        }

        #endregion
    }
}
