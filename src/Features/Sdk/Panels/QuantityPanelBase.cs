/*
 * Collects drawing entities into a list, shows them in a filterable grid and turns their measured
 * quantities into DBText or MText labels. The labels carry XData that links them back to those
 * entities, so they can be imported and rewritten later. The list lives in three structures kept
 * in step: `_ids` holds the object ids, `_seen` holds their handle strings and `_dt` holds one row
 * per handle. Every add, delete, refresh and import path updates all three together. Drawing
 * writes are queued through `ExecuteInCommandContextAsync`, and the configured `INSUNITS` scale
 * turns raw quantities into display values. Static helpers track the hosting palettes, and a
 * message filter keeps the grid's filter popups open while clicks land inside them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Zuby.ADGV;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using FlowDirection = System.Windows.Forms.FlowDirection;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels;

public partial class QuantityPanelBase : UserControl
{
    /// <summary>
    /// Captured once in the constructor from the active document; later handlers use this document
    /// and database, and most return early when it was null.
    /// </summary>
    protected Document? _doc;
    protected Database? _db;
    /// <summary>
    /// Supplies the per-panel delegates (`IsMeasurable`, `GetQuantity`, `TypeLabel`) and labels;
    /// `UnitLabel` is overwritten here whenever the grid header is rebuilt.
    /// </summary>
    protected QuantityPanelConfig _cfg;

    protected AdvancedDataGridView? _grid;
    /// <summary>
    /// Columns are Handle, Type, Layer, Color, Qty in that order; code that reads `Cells[0]` as the
    /// handle relies on the Handle column staying first in the grid.
    /// </summary>
    protected readonly DataTable _dt = new();
    protected readonly BindingSource _bs = new();
    protected Label _lblTitle = null!;
    protected Label _lblCount = null!;

    /// <summary>
    /// `_ids` and `_seen` describe the same entities: `_seen` holds each id's handle string so
    /// `AddIds` can reject duplicates without scanning `_ids`.
    /// </summary>
    protected readonly List<ObjectId> _ids = [];
    protected readonly HashSet<string> _seen = [];
    /// <summary>
    /// The existing quantity text being edited; `ObjectId.Null` means none, and while it is set,
    /// `OnRefresh` rewrites that text from the current list.
    /// </summary>
    protected ObjectId _sourceTextId = ObjectId.Null;
    protected CheckBox _chkKeepSelect = null!;

    /// <summary>
    /// Static, so the grid translations are applied once for all panels in the session.
    /// </summary>
    private static bool _translationsLoaded;
    /// <summary>
    /// Keyed by the grid library's resource names and handed whole to
    /// `AdvancedDataGridView.SetTranslations`.
    /// </summary>
    private static readonly IDictionary<string, string> _adgvZh =
        new Dictionary<string, string>
        {
            { "ADGVSortDateTimeASC", "按日期升序 (旧→新)" },
            { "ADGVSortDateTimeDESC", "按日期降序 (新→旧)" },
            { "ADGVSortBoolASC", "按 False→True" },
            { "ADGVSortBoolDESC", "按 True→False" },
            { "ADGVSortNumASC", "按数值升序 (小→大)" },
            { "ADGVSortNumDESC", "按数值降序 (大→小)" },
            { "ADGVSortTextASC", "按文本升序 (A→Z)" },
            { "ADGVSortTextDESC", "按文本降序 (Z→A)" },
            { "ADGVAddCustomFilter", "添加自定义筛选条件" },
            { "ADGVCustomFilter", "自定义筛选" },
            { "ADGVClearFilter", "清除筛选" },
            { "ADGVClearSort", "清除排序" },
            { "ADGVButtonFilter", "筛选" },
            { "ADGVButtonUndofilter", "取消" },
            { "ADGVNodeSelectAll", "(全选)" },
            { "ADGVNodeSelectEmpty", "(空白)" },
            { "ADGVNodeSelectTrue", "是" },
            { "ADGVNodeSelectFalse", "否" },
            { "ADGVFilterChecklistDisable", "筛选列表已禁用" },
            { "ADGVEquals", "等于" },
            { "ADGVDoesNotEqual", "不等于" },
            { "ADGVEarlierThan", "早于" },
            { "ADGVEarlierThanOrEqualTo", "不晚于" },
            { "ADGVLaterThan", "晚于" },
            { "ADGVLaterThanOrEqualTo", "不早于" },
            { "ADGVBetween", "介于" },
            { "ADGVGreaterThan", "大于" },
            { "ADGVGreaterThanOrEqualTo", "不小于" },
            { "ADGVLessThan", "小于" },
            { "ADGVLessThanOrEqualTo", "不大于" },
            { "ADGVBeginsWith", "开头是" },
            { "ADGVDoesNotBeginWith", "开头不是" },
            { "ADGVEndsWith", "结尾是" },
            { "ADGVDoesNotEndWith", "结尾不是" },
            { "ADGVContains", "包含" },
            { "ADGVDoesNotContain", "不包含" },
            { "ADGVIncludeNullValues", "包含空字符串" },
            { "ADGVInvalidValue", "无效值" },
            { "ADGVFilterStringDescription", "显示值 {0} \"{1}\" 的行" },
            { "ADGVFormTitle", "自定义筛选" },
            { "ADGVLabelColumnNameText", "显示满足以下条件的行：" },
            { "ADGVLabelAnd", "且" },
            { "ADGVButtonOk", "确定" },
            { "ADGVButtonCancel", "取消" },
            { "ADGVSTBLabelSearch", "搜索:" },
            { "ADGVSTBButtonFromBegin", "从头开始" },
            { "ADGVSTBButtonCaseSensitiveToolTip", "区分大小写" },
            { "ADGVSTBButtonSearchToolTip", "查找下一个" },
            { "ADGVSTBButtonCloseToolTip", "隐藏" },
            { "ADGVSTBButtonWholeWordToolTip", "全词匹配" },
            { "ADGVSTBComboBoxColumnsAll", "(所有列)" },
            { "ADGVSTBTextBoxSearchToolTip", "搜索内容" },
        };

    /// <summary>
    /// Order matters: translations are set before the grid is created, and `ReadPreSelect` runs
    /// last because `AddIds` needs the table columns and count label that `InitializeComponent`
    /// creates.
    /// </summary>
    public QuantityPanelBase(QuantityPanelConfig config)
    {
        _cfg = config;
        // `MdiActiveDocument` can be null (no drawing open); `_doc` and `_db` then stay null.
        _doc = Application.DocumentManager.MdiActiveDocument;
        _db = _doc?.Database;
        LoadAdgvTranslations();
        InitializeComponent();
        ReadPreSelect();
    }

    /// <summary>
    /// 加载 AdvancedDataGridView 的中文翻译，只执行一次。
    /// </summary>
    private static void LoadAdgvTranslations()
    {
        // Returns at once when an earlier panel has already applied the table.
        if (_translationsLoaded)
        {
            return;
        }

        // The flag is set before the call, so a call that throws is not retried by later panels.
        _translationsLoaded = true;
        try
        {
            AdvancedDataGridView.SetTranslations(_adgvZh);
        }
        catch
        {
            // 翻译表设置失败不影响筛选/排序核心功能。
        }
    }

    /// <summary>
    /// Shared by all panels; the set's `Add` result is what stops one popup from being wired twice.
    /// </summary>
    private static readonly HashSet<ContextMenuStrip> _guardedFilterMenus = [];
    /// <summary>
    /// Maps each popup to the control inside it most recently entered; a `WeakReference` does not
    /// keep that control alive for the garbage collector.
    /// </summary>
    private static readonly Dictionary<ContextMenuStrip, WeakReference> _lastActiveInnerControl = [];

    /// <summary>
    /// Callback shape for `EnumWindows`; returning true asks Windows to continue to the next
    /// top-level window.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Sees every message pumped by the WinForms message loop. It rescans for new popups at most
    /// once per 30 ms. On a left-button press outside every visible guarded popup it sets
    /// `AllowClose`, so that popup's `Closing` handler lets it close.
    /// </summary>
    private sealed class FilterMenuLockOnOwnerFilter : IMessageFilter
    {
        /// <summary>
        /// `WM_LBUTTONDOWN` is the Win32 left-button press in a client area.
        /// </summary>
        private const int WM_LBUTTONDOWN = 0x0201;   // client-area left button down
        /// <summary>
        /// `WM_NCLBUTTONDOWN` is the same press on a title bar or border, so clicks on other
        /// windows' frames also release the popup.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0x00A1; // nonclient-area (title bar) left button down
        private const int ScanIntervalMs = 30;
        /// <summary>
        /// Starts at zero, so the first message normally triggers a scan.
        /// </summary>
        private int _lastScan;

        public bool PreFilterMessage(ref Message message)
        {
            try
            {
                // The int subtraction stays correct across a `TickCount` wrap in the default
                // unchecked context; for example, 40 ms since the last scan passes the 30 ms gate.
                int now = Environment.TickCount;
                if (now - _lastScan >= ScanIntervalMs)
                {
                    _lastScan = now;
                    RescanForNewMenus();
                }

                // `is ... or ...` binds as one pattern test before the `&&` chain, so either
                // button message qualifies. The message must then find a visible guarded popup
                // that does not contain the cursor.
                if (message.Msg is WM_LBUTTONDOWN or WM_NCLBUTTONDOWN
                    && AnyGuardedMenuVisible()
                    && !IsPointInsideAnyGuardedMenu(Control.MousePosition))
                {
                    FilterMenuClosePolicy.AllowClose = true;
                    WriteFilterDebug("[筛选诊断] 点击弹窗外部 → 放行关闭");
                }
            }
            catch
            {
                // ignored
            }

            // Returning false passes every message on unchanged; the filter only observes.
            return false;
        }

        /// <summary>
        /// Disposed or hidden popups are ignored, so a closed popup cannot keep the outside-click
        /// logic active.
        /// </summary>
        private static bool AnyGuardedMenuVisible()
        {
            foreach (ContextMenuStrip m in _guardedFilterMenus)
            {
                if (m != null && !m.IsDisposed && m.Visible)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares screen coordinates: `Control.MousePosition` is in screen space, and a top-level
        /// `ContextMenuStrip`'s `Bounds` are too.
        /// </summary>
        private static bool IsPointInsideAnyGuardedMenu(System.Drawing.Point screenPoint)
        {
            foreach (ContextMenuStrip m in _guardedFilterMenus)
            {
                if (m != null && !m.IsDisposed && m.Visible && m.Bounds.Contains(screenPoint))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enumerates top-level windows and keeps those owned by the current UI thread. It maps
        /// each to a WinForms control and guards any visible `ContextMenuStrip`, which covers grid
        /// filter popups created after the panel was built.
        /// </summary>
        private static void RescanForNewMenus()
        {
            try
            {
                uint tid = GetCurrentThreadId();
                EnumWindows((hWnd, lParam) =>
                {
                    try
                    {
                        // Windows belonging to other threads or processes are skipped;
                        // `Control.FromHandle` only resolves controls on this process.
                        uint windowThreadId = GetWindowThreadProcessId(hWnd, out _);
                        if (windowThreadId != tid)
                        {
                            return true;
                        }

                        // `FromHandle` yields null for windows that are not WinForms controls, so
                        // the pattern test fails for them.
                        if (Control.FromHandle(hWnd) is ContextMenuStrip m
                            && m.Visible
                            && !m.IsDisposed)
                        {
                            GuardFilterMenu(m);
                        }
                    }
                    catch
                    {
                    }

                    // Continues enumeration even after an error on one window.
                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }
        }
    }

    internal static class FilterMenuClosePolicy
    {
        /// <summary>
        /// Shared by all guarded popups. `volatile` makes each write visible to the next read,
        /// because the message filter sets the flag and the `Closing` handler reads it.
        /// </summary>
        internal static volatile bool AllowClose;
    }

    /// <summary>
    /// One filter for the whole process, created by the first panel that succeeds in installing it.
    /// </summary>
    private static FilterMenuLockOnOwnerFilter? _filterMenuGuard;

    /// <summary>
    /// Wires the popups that already exist on this grid's column headers, then installs the shared
    /// message filter once. If installation throws, the field is reset so a later panel tries
    /// again.
    /// </summary>
    private void EnsureFilterMenuGuard()
    {
        AttachGuardsToExistingMenus();
        if (_filterMenuGuard == null)
        {
            try
            {
                _filterMenuGuard = new FilterMenuLockOnOwnerFilter();
                System.Windows.Forms.Application.AddMessageFilter(_filterMenuGuard);
            }
            catch
            {
                _filterMenuGuard = null;
            }
        }
    }

    /// <summary>
    /// Win32 enumeration of top-level windows, used by `RescanForNewMenus`.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    /// <summary>
    /// Returns the id of the thread that created the window; the process id output is discarded.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>
    /// Id of the calling UI thread, compared against each window's creator thread.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    // 显式挂接：枚举每一列的 HeaderCell.MenuStrip 并直接挂守卫。
    // 避免依赖 EnumWindows 偶然捕获到弹窗窗口。
    private void AttachGuardsToExistingMenus()
    {
        // Called after the grid and its columns exist, so `_grid` is populated here.
        try
        {
            // Looks up a public instance property named `MenuStrip` on each header cell's runtime
            // type; header cells without it are skipped.
            System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance;
            foreach (DataGridViewColumn col in (System.Collections.IEnumerable)_grid.Columns)
            {
                DataGridViewHeaderCell? header = col.HeaderCell;
                if (header == null)
                {
                    continue;
                }

                System.Reflection.PropertyInfo? prop = header.GetType().GetProperty("MenuStrip", flags);
                if (prop == null)
                {
                    continue;
                }

                if (prop.GetValue(header) is ContextMenuStrip menu)
                {
                    GuardFilterMenu(menu);
                }
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Attaches the close-guard handlers to one popup. A null, disposed or already-guarded popup is
    /// left alone, so no handler is attached twice. Once guarded, the popup stays open while the
    /// cursor is inside it, unless `AllowClose` has been set by an outside click.
    /// </summary>
    private static void GuardFilterMenu(ContextMenuStrip menu)
    {
        if (menu == null || menu.IsDisposed)
        {
            return;
        }

        // `HashSet.Add` returns false for a popup already in the set.
        if (!_guardedFilterMenus.Add(menu))
        {
            return;
        }

        try
        {
            // Cancelling in `Closing` keeps the popup open; the decision uses the cursor position
            // at the moment of closing.
            menu.Closing += (_, e) =>
            {
                // An outside click already recorded by the message filter wins over the cursor
                // test.
                if (FilterMenuClosePolicy.AllowClose)
                {
                    return;
                }

                // `Cursor.Position` is in screen coordinates, matching the popup's `Bounds`.
                if (menu.Bounds.Contains(Cursor.Position))
                {
                    e.Cancel = true;

                    // 鼠标仍在弹窗内：取消关闭，并把焦点送回弹窗内最近的内容控件。
                    FocusBackIntoFilterMenu(menu);
                    WriteFilterDebug($"[筛选诊断] 拦下误关并自愈焦点 | CloseReason={e.CloseReason}");
                }
                else
                {
                    WriteFilterDebug($"[筛选诊断] 鼠标在弹窗外 → 允许关闭 | CloseReason={e.CloseReason}");
                }
            };

            // `Closed` fires after any close that went through, so the flag and the remembered
            // control are reset for the next opening.
            menu.Closed += (_, e) =>
            {
                // Without this reset, a flag left over from one close would let the next popup
                // close on its first close request.
                FilterMenuClosePolicy.AllowClose = false;
                _lastActiveInnerControl.Remove(menu);
                WriteFilterDebug("[筛选诊断] 弹窗已关闭, 放行标志与焦点记录已复位");
            };

            // 记下每个 ADGV 弹窗里最近进入的内容控件，供取消关闭后把焦点送回。
            menu.MouseEnter += (_, _) => RememberInnerControl(menu, menu);
            // Covers the popup itself plus every descendant present when it is guarded; each one
            // records itself on mouse entry and on focus entry.
            foreach (Control child in EnumerateChildControls(menu))
            {
                // A local per iteration, so each lambda refers to its own child control.
                Control captured = child;
                captured.MouseEnter += (_, _) => RememberInnerControl(menu, captured);
                captured.Enter += (_, _) => RememberInnerControl(menu, captured);
            }

            AttachButtonReleaseHooks(menu);

            // Clears the flag on each opening, so a stale outside-click state cannot close a
            // freshly shown popup.
            menu.Opened += (_, _) =>
            {
                FilterMenuClosePolicy.AllowClose = false;
                WriteFilterDebug("[筛选诊断] 弹窗已弹出(守卫早已挂好, 第4版)");
            };
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Overwrites the previous entry, so only the most recent control is kept per popup.
    /// </summary>
    private static void RememberInnerControl(ContextMenuStrip menu, Control control)
    {
        try
        {
            _lastActiveInnerControl[menu] = new WeakReference(control);
        }
        catch
        {
            // ignored
        }
    }

    // 取消关闭后把焦点送回弹窗内最近的内容控件；没有可用控件时送回弹窗本身。
    private static void FocusBackIntoFilterMenu(ContextMenuStrip menu)
    {
        try
        {
            // The weak target can be null once collected; in that case, or if the control can't
            // take focus, focus falls back to the popup.
            if (_lastActiveInnerControl.TryGetValue(menu, out WeakReference? wr)
                && wr.Target is Control candidate
                && !candidate.IsDisposed
                && candidate.CanFocus)
            {
                candidate.Focus();
                return;
            }

            if (menu.CanFocus)
            {
                menu.Focus();
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack; the result includes the root itself. A null root
    /// gives an empty list.
    /// </summary>
    private static IEnumerable<Control> EnumerateChildControls(Control root)
    {
        List<Control> list = [];
        if (root == null)
        {
            return list;
        }

        Stack<Control> stack = new();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Control c = stack.Pop();
            list.Add(c);
            // `Control.ControlCollection` derives from `ArrangedElementCollection`, so the cast
            // just enumerates the child controls.
            foreach (Control child in (System.Windows.Forms.Layout.ArrangedElementCollection)c.Controls)
            {
                stack.Push(child);
            }
        }

        return list;
    }

    /// <summary>
    /// Same stack walk as `EnumerateChildControls`, keeping only `Button` instances; the root
    /// itself is included if it is one.
    /// </summary>
    private static IEnumerable<Button> EnumerateButtons(Control root)
    {
        List<Button> list = [];
        Stack<Control> stack = new();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Control c = stack.Pop();
            if (c is Button b)
            {
                list.Add(b);
            }

            foreach (Control child in (System.Windows.Forms.Layout.ArrangedElementCollection)c.Controls)
            {
                stack.Push(child);
            }
        }

        return list;
    }

    /// <summary>
    /// Null until the first check; `IsFilterDebugOn` then caches the answer.
    /// </summary>
    private static bool? _filterDbg;

    /// <summary>
    /// Writes a diagnostic line to the active document's command line, only when filter debugging
    /// is on.
    /// </summary>
    private static void WriteFilterDebug(string message)
    {
        if (!IsFilterDebugOn())
        {
            return;
        }

        try
        {
            Editor? editor = Application.DocumentManager?.MdiActiveDocument?.Editor;
            editor?.WriteMessage("\n" + message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Debug output is on when the `USERS1` system variable equals `FILTERDBG`, ignoring case. The
    /// answer is cached on first use, so changing `USERS1` afterwards has no effect in this
    /// session.
    /// </summary>
    private static bool IsFilterDebugOn()
    {
        if (_filterDbg.HasValue)
        {
            return _filterDbg.Value;
        }

        bool on = false;
        try
        {
            // A non-string value or a failed read leaves `on` false.
            on = string.Equals(Application.GetSystemVariable("USERS1") as string, "FILTERDBG", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
        }

        _filterDbg = on;
        return on;
    }

    // ── 活动面板追踪 ──
    private static readonly System.Collections.Generic.List<PaletteSet> _openPalettes = [];

    /// <summary>由宿主 PaletteSet 在创建时通过 CreatePalette 写入。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public PaletteSet HostPalette { get; set; }

    /// <summary>关闭面板前调用的回调，供宿主挂载自己的清理代码。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action OnClose { get; set; }

    /// <summary>
    /// Lets a command bring an already visible palette forward (first tab) instead of building
    /// another. Returns false for null or hidden palettes.
    /// </summary>
    public static bool TryActivate(PaletteSet ps)
    {
        if (ps != null && ps.Visible)
        {
            ps.Activate(0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Drops entries that are gone before appending the new palette; null is ignored.
    /// </summary>
    public static void TrackPalette(PaletteSet ps)
    {
        if (ps == null)
        {
            return;
        }

        try
        {
            // `IsPaletteGone` treats hidden palettes as gone, so they are removed from tracking.
            _openPalettes.RemoveAll(IsPaletteGone);
            _openPalettes.Add(ps);
        }
        catch
        {
            // non-critical tracking
        }
    }

    /// <summary>
    /// Any exception while reading `Visible` counts as gone, so a broken palette is pruned rather
    /// than kept.
    /// </summary>
    private static bool IsPaletteGone(PaletteSet ps)
    {
        try
        {
            return ps == null || !ps.Visible;
        }
        catch
        {
            return true;
        }
    }

    // ── Lifecycle ──

    /// <summary>
    /// 关闭并释放所有已追踪且仍可见的 PaletteSet，并清空追踪列表。
    /// </summary>
    public static void CloseAllOpenPalettes()
    {
        // The list is snapshotted and cleared first, so it is empty afterwards even if closing
        // some palette throws.
        PaletteSet[] open;
        try
        {
            open = _openPalettes.ToArray();
            _openPalettes.Clear();
        }
        catch
        {
            return; // non-critical
        }

        foreach (PaletteSet ps in open)
        {
            try
            {
                // Palettes that are already hidden are skipped: neither closed nor disposed here.
                if (ps == null || !ps.Visible)
                {
                    continue;
                }

                ps.Visible = false;
                ps.Close();
                ps.Dispose();
            }
            catch
            {
                // non-critical
            }
        }
    }

    /// <summary>
    /// 便利方法，封装创建、挂接子类 UserControl、可见化 PaletteSet 并写回其宿主引用的通用例程，
    /// 替换各命令子类内部重复的版式代码。参数均与子类中原有的初始表达式一致。
    /// </summary>
    public static PaletteSet CreatePalette(UserControl panel, string title, string tabName)
    {
        // Built docked to the left, with a 500×520 starting size and a 500×320 minimum.
        PaletteSet ps = new(title)
        {
            Style = PaletteSetStyles.Snappable | PaletteSetStyles.ShowCloseButton | PaletteSetStyles.ShowAutoHideButton,
            MinimumSize = new System.Drawing.Size(500, 320),
            Size = new System.Drawing.Size(500, 520),
            DockEnabled = DockSides.Left
        };

        // The panel is added as a tab before the palette becomes visible; docking is set after it
        // is shown.
        ps.Add(tabName, panel);
        ps.Visible = true;
        ps.Dock = DockSides.Left;

        // Only panels derived from this class get their `HostPalette` set; any `UserControl` is
        // still tracked.
        if (panel is QuantityPanelBase quantityPanel)
        {
            quantityPanel.HostPalette = ps;
        }

        TrackPalette(ps);
        return ps;
    }

    // ── Layout ──
    private void InitializeComponent()
    {
        BackColor = System.Drawing.SystemColors.Control;
        ForeColor = System.Drawing.SystemColors.ControlText;

        var supportedTypes = !string.IsNullOrEmpty(_cfg.InfoText)
            ? _cfg.InfoText
            : _cfg.SupportedTypes != null ? string.Join("/", _cfg.SupportedTypes) : "";
        _lblTitle = new Label
        {
            Text = supportedTypes,
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new System.Windows.Forms.Padding(6, 8, 0, 16)
        };

        var btnPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 110,
            Padding = new System.Windows.Forms.Padding(0, 2, 0, 4)
        };

        _lblCount = new Label
        {
            Text = "已选 0 个图元",
            Dock = DockStyle.Top,
            Height = 18,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        var row1 = new FlowLayoutPanel
        {
            Location = new System.Drawing.Point(0, 20),
            Size = new System.Drawing.Size(484, 32),
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        var row2 = new FlowLayoutPanel
        {
            Location = new System.Drawing.Point(0, 58),
            Size = new System.Drawing.Size(484, 32),
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false
        };
        row1.SizeChanged += (_, _) =>
        {
            var total = row1.Controls.Cast<Control>()
                .Sum(control => control.Width + control.Margin.Horizontal);
            row1.Padding = new System.Windows.Forms.Padding(
                Math.Max(0, (row1.Width - total) / 2), 2, 0, 2);
        };
        row2.SizeChanged += (_, _) =>
        {
            var total = row2.Controls.Cast<Control>()
                .Sum(control => control.Width + control.Margin.Horizontal);
            row2.Padding = new System.Windows.Forms.Padding(
                Math.Max(0, (row2.Width - total) / 2), 2, 0, 2);
        };
        btnPanel.SizeChanged += (_, _) =>
        {
            row1.Width = btnPanel.Width - 16;
            row2.Width = btnPanel.Width - 16;
        };

        // ── 行1：图元工具 ──
        var btnAdd = new Button { Text = "添加图元", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnAdd.Click += OnAdd;
        var btnDel = new Button { Text = "删除图元", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnDel.Click += OnDelete;
        var btnLocate = new Button { Text = "定位图元", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnLocate.Click += OnLocate;
        var btnLocateData = new Button { Text = "定位数据", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnLocateData.Click += OnLocateData;

        // ── 行2：输出与导入 ──
        var btnRefresh = new Button { Text = "刷新工程量", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnRefresh.Click += OnRefresh;
        var btnImport = new Button { Text = "编辑工程量", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnImport.Click += OnImport;
        var btnOk = new Button { Text = "生成工程量", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnOk.Click += OnOk;
        var btnFormula = new Button { Text = "生成计算式", Width = 120, Height = 31, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        btnFormula.Click += OnFormula;

        row1.Controls.AddRange(new Control[] { btnAdd, btnDel, btnLocate, btnLocateData });
        row2.Controls.AddRange(new Control[] { btnRefresh, btnImport, btnOk, btnFormula });

        btnPanel.Controls.Add(_lblCount);
        btnPanel.Controls.Add(row1);
        btnPanel.Controls.Add(row2);
        _chkKeepSelect = new CheckBox
        {
            Text = "定位图元时保持选中",
            Dock = DockStyle.Bottom,
            Height = 22,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Checked = false
        };
        btnPanel.Height = 130;
        btnPanel.Controls.Add(_chkKeepSelect);

        _cfg.UnitLabel = _cfg.UnitDimension > 0 ? UnitSettings.Current.DisplayLabel(_cfg.UnitDimension) : _cfg.UnitLabel;
        var qtyHeader = string.IsNullOrEmpty(_cfg.UnitLabel)
            ? _cfg.QuantityLabel
            : _cfg.QuantityLabel + "(" + _cfg.UnitLabel + ")";
        _grid = new AdvancedDataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = System.Drawing.SystemColors.Window,
            GridColor = System.Drawing.SystemColors.ControlDark,
            AutoGenerateColumns = false,
            FilterAndSortEnabled = true
        };

        _grid.DefaultCellStyle.BackColor = System.Drawing.SystemColors.Window;
        _grid.DefaultCellStyle.ForeColor = System.Drawing.SystemColors.WindowText;
        _grid.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
        _grid.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;

        _dt.Columns.Add("Handle", typeof(string));
        _dt.Columns.Add("Type", typeof(string));
        _dt.Columns.Add("Layer", typeof(string));
        _dt.Columns.Add("Color", typeof(string));
        _dt.Columns.Add("Qty", typeof(string));

        var colHandle = new DataGridViewTextBoxColumn { Name = "Handle", DataPropertyName = "Handle", HeaderText = "句柄", FillWeight = 22 };
        var colType = new DataGridViewTextBoxColumn { Name = "Type", DataPropertyName = "Type", HeaderText = "类型", FillWeight = 18 };
        var colLayer = new DataGridViewTextBoxColumn { Name = "Layer", DataPropertyName = "Layer", HeaderText = "图层", FillWeight = 20 };
        var colColor = new DataGridViewTextBoxColumn { Name = "Color", DataPropertyName = "Color", HeaderText = "颜色", FillWeight = 12 };
        var colQty = new DataGridViewTextBoxColumn { Name = "Qty", DataPropertyName = "Qty", HeaderText = qtyHeader, FillWeight = 28 };

        _grid.Columns.AddRange(colHandle, colType, colLayer, colColor, colQty);

        _bs.DataSource = _dt;
        _grid.DataSource = _bs;

        _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        foreach (DataGridViewColumn col in (System.Collections.IEnumerable)_grid.Columns)
        {
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        _grid.FilterStringChanged += (_, _) =>
        {
            UpdateCountLabel();
        };

        EnsureFilterMenuGuard();

        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0)
            {
                var h = _grid.Rows[e.RowIndex].Cells[0].Value as string;
                if (h != null && h.Length > 0)
                {
                    DoLocate([h]);
                }
            }
        };

        Controls.Add(_grid);
        Controls.Add(_lblTitle);
        Controls.Add(btnPanel);
    }

    // ── 预选 & 添加 ──
    protected virtual void ReadPreSelect()
    {
        // Without a document there is no editor to read a pre-selection from.
        if (_doc == null)
        {
            return;
        }

        // 仅读预选(SelectImplied)，不弹提示。预选为空是合法状态。
        PromptSelectionResult? implied = _doc.Editor.SelectImplied();
        // `Value` is null when nothing was pre-selected, so an empty pickfirst set adds nothing.
        if (implied?.Value != null)
        {
            AddIds(implied.Value.GetObjectIds());
        }
    }

    /// <summary>
    /// Prompts for a selection in the drawing; a cancelled or empty prompt leaves the list
    /// unchanged.
    /// </summary>
    protected virtual void OnAdd(object? s, EventArgs e)
    {
        if (_doc == null)
        {
            return;
        }

        var multiSel = _doc.Editor.GetSelection();
        if (multiSel.Status == PromptStatus.OK)
        {
            AddIds(multiSel.Value.GetObjectIds());
        }
    }

    /// <summary>
    /// Filters ids and appends a grid row for each one accepted, then re-sorts the whole list by
    /// handle. Skips null or erased ids, handles already in `_seen`, non-entities and entities that
    /// `IsMeasurable` does not accept. Colour index 0 shows as `ByBlock`, 256 as `ByLayer`, and any
    /// other value as its number (for example 1 → "1").
    /// </summary>
    protected virtual void AddIds(ObjectId[] ids)
    {
        using (Transaction txn = _db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // Pickfirst sets and stored links can contain erased objects; opening them would
                // fail.
                if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
                {
                    continue;
                }

                var h = id.Handle.ToString();
                if (_seen.Contains(h))
                {
                    continue;
                }

                // If `IsMeasurable` is null the comparison `null != true` rejects the entity, so a
                // config without that delegate accepts nothing.
                if (txn.GetObject(id, OpenMode.ForRead) is not Entity ent || _cfg.IsMeasurable?.Invoke(ent) != true)
                {
                    continue;
                }

                // The handle is recorded only after the entity passes every check, so a rejected
                // entity can be offered again later.
                _seen.Add(h);
                _ids.Add(id);

                var layer = ent.Layer ?? "?";
                var colorIndex = ent.ColorIndex;
                var color = colorIndex switch
                {
                    0 => "ByBlock",
                    256 => "ByLayer",
                    _ => colorIndex.ToString(),
                };

                // A missing `GetQuantity` delegate yields 0 for every entity.
                var rawQty = _cfg.GetQuantity?.Invoke(ent) ?? 0;
                var qty = DisplayQty(rawQty);

                var typeLabel = _cfg.TypeLabel?.Invoke(ent) ?? ent.GetType().Name;
                // The quantity goes into the table as a two-decimal string of the display value.
                _dt.Rows.Add(h, typeLabel, layer, color, $"{qty:F2}");
            }

            txn.Commit();
        }

        // `SortByIds` rebuilds every row in handle order, so the rows just added are replaced by
        // freshly read ones.
        SortByIds();
        UpdateCountLabel();
    }

    // ── 定位 ──
    protected virtual void OnLocate(object? s, EventArgs e)
    {
        // Takes the handle text from the first cell of each selected row, skipping rows whose cell
        // is empty.
        var handles = _grid.SelectedRows.Cast<DataGridViewRow>()
            .Where(row => row.Cells[0].Value != null)
            .Select(row => row.Cells[0].Value.ToString())
            .ToList();
        if (handles.Count == 0)
        {
            return;
        }

        DoLocate(handles!);
    }

    /// <summary>
    /// The checkbox chooses between `EntityLocator.LocateAndSelect` and `EntityLocator.Locate`; the
    /// double-click handler also comes through here with a single handle.
    /// </summary>
    private void DoLocate(List<string> handles)
    {
        if (_chkKeepSelect != null && _chkKeepSelect.Checked)
        {
            EntityLocator.LocateAndSelect(handles, true);
        }
        else
        {
            EntityLocator.Locate(handles, true);
        }
    }

    // ── 定位数据 ──
    protected virtual void OnLocateData(object? s, EventArgs e)
    {
        // Works in the reverse direction from `OnLocate`: the drawing's current pickfirst set
        // selects the matching grid rows.
        if (_doc == null || _ids.Count == 0)
        {
            return;
        }

        var selResult = _doc.Editor.SelectImplied();
        if (selResult?.Value == null)
        {
            return;
        }

        // Handle strings of the listed entities; pre-selected objects not in the list are dropped
        // from the match.
        var listHandles = new HashSet<string>(_ids.Select(id => id.Handle.ToString()));
        var impliedIds = selResult.Value.GetObjectIds().Where(id => listHandles.Contains(id.Handle.ToString())).ToArray();

        // When nothing matches, both the drawing selection and the grid selection are left as they
        // were.
        if (impliedIds.Length == 0)
        {
            return;
        }

        // Narrows the drawing's pickfirst set to just the listed entities.
        _doc.Editor.SetImpliedSelection(impliedIds);
        var impliedHandles = new HashSet<string>(impliedIds.Select(id => id.Handle.ToString()));
        _grid.ClearSelection();
        // `_grid.Rows` only holds rows visible through the binding source, so a matching row
        // removed by the filter is not selected.
        foreach (DataGridViewRow row in (System.Collections.IEnumerable)_grid.Rows)
        {
            if (row.Cells[0].Value is string h && impliedHandles.Contains(h))
            {
                row.Selected = true;
            }
        }

        if (_grid.SelectedRows.Count > 0)
        {
            // Scrolls so the row at `SelectedRows[0]` is at the top of the view.
            _grid.FirstDisplayedScrollingRowIndex = _grid.SelectedRows[0].Index;
        }
    }

    // ── 统计 ──
    protected virtual void OnOk(object? s, EventArgs e)
    {
        // Sums `GetQuantity` over the listed entities, prints the count and total, then asks for a
        // point and places a linked total label there. For example, with `INSUNITS` 4 (mm) and
        // `UnitDimension` 2, a raw sum of 2,500,000 becomes 2,500,000 × 0.001² = 2.5 in square
        // metres. `SiToDisplay` then converts that to the display unit.
        if (_doc == null || _ids.Count == 0)
        {
            return;
        }

        var quantities = new List<double>();
        var handles = new List<string>();
        using (Transaction txn = _db.TransactionManager.StartTransaction())
        {
            foreach (var id in _ids)
            {
                // Ids that no longer open as entities are left out of both the sum and the linked
                // handles.
                if (txn.GetObject(id, OpenMode.ForRead) is Entity ent)
                {
                    quantities.Add(_cfg.GetQuantity?.Invoke(ent) ?? 0);
                    handles.Add(id.Handle.ToString());
                }
            }

            txn.Commit();
        }

        // If no entity could be read, nothing is printed or written.
        if (handles.Count == 0)
        {
            return;
        }

        var sum = quantities.Sum();
        var scale = UnitScale();
        // `Math.Pow(scale, 0)` is 1, so a dimensionless quantity such as a count passes through
        // unscaled.
        var rawToDim = double.IsNaN(scale) ? double.NaN : Math.Pow(scale, _cfg.UnitDimension);
        var siValue = double.IsNaN(rawToDim) ? sum : sum * rawToDim;
        var dispValue = double.IsNaN(rawToDim) ? sum : UnitSettings.Current.SiToDisplay(siValue, _cfg.UnitDimension);
        var dispSuffix = _cfg.UnitDimension > 0 ? UnitSettings.Current.DisplayLabel(_cfg.UnitDimension) : FormatDisplayUnit(_cfg.QuantityUnit);
        // With an unsupported `INSUNITS` the raw sum is shown with no unit suffix; otherwise the
        // display value is trimmed and suffixed, e.g. 2.50 → "2.5" plus the label.
        var result = double.IsNaN(rawToDim)
            ? TrimZero(sum)
            : TrimZero(dispValue) + dispSuffix;

        _doc.Editor.WriteMessage($"\n{_cfg.QuantityLabel}: {handles.Count}个, {result}");

        // Cancelling the point prompt leaves the drawing unchanged; the total has already been
        // printed.
        var ptRes = _doc.Editor.GetPoint("\n指定文字插入点: ");
        if (ptRes.Status != PromptStatus.OK)
        {
            return;
        }

        // Only the transaction+commit goes through the command context.
        WriteInCommandContext(ptRes.Value, handles, result);
    }

    /// <summary>
    /// Writes the total label inside the command context that `ExecuteInCommandContextAsync`
    /// provides, because a modeless palette cannot edit the database directly. The new `DBText`
    /// gets three XData records, and `ImportFromObjectId` and `ReadQuantityType` later read them
    /// back: the linked handles, the quantity type and the unit.
    /// </summary>
    private async Task WriteInCommandContext(Point3d pt, List<string> handles, string resultText)
    {
        await Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
        {
            if (_doc == null)
            {
                return;
            }

            // Default height, used when `TEXTSIZE` can't be read or is not positive.
            var height = 2.5;
            try
            {
                var ts = (double)Application.GetSystemVariable("TEXTSIZE");
                if (ts > 0)
                {
                    height = ts;
                }
            }
            catch
            {
                // ignored
            }

            using (Transaction txn = _db.TransactionManager.StartTransaction())
            {
                // The block table is only read, to look up model space, which is opened for write.
                var bt = (BlockTable)txn.GetObject(_db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)txn.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                var text = new DBText
                {
                    Height = height,
                    TextString = resultText,
                    HorizontalMode = TextHorizontalMode.TextCenter,
                    VerticalMode = TextVerticalMode.TextVerticalMid
                };
                // With centred horizontal and middle vertical modes, a `DBText` is positioned by
                // its `AlignmentPoint`, so the picked point becomes the text's centre.
                text.AlignmentPoint = pt;

                ms.AppendEntity(text);
                txn.AddNewlyCreatedDBObject(text, true);

                // The registered application names must exist in the drawing before XData under
                // them can be stored on an entity.
                XDataManager.EnsureRegApps(txn, "LinkedHandles", "QuantityType", "QuantityUnit");
                XDataManager.WriteLinkedHandles(text, txn, handles);
                // A missing quantity type is stored as "?" and a missing unit as an empty string.
                XDataManager.SetQuantityType(text, txn, _cfg.QuantityType ?? "?");
                XDataManager.SetQuantityUnit(text, txn, _cfg.QuantityUnit ?? "");

                txn.Commit();

                _doc.Editor.WriteMessage($"\n  标注: {resultText}  |  关联 {handles.Count} 个");
            }
        }, null).ConfigureAwait(false);
    }

    // ── 计算式 ── 分项量值 + 合计写入多行文字
    protected virtual void OnFormula(object? s, EventArgs e)
    {
        // Builds a "a + b + … = total" string from the per-entity display values. For example,
        // with `INSUNITS` 4 and `UnitDimension` 1, raw values 1500 and 2500 scale to 1.5 and 2.5
        // before `SiToDisplay`. `TrimZero` then drops trailing zeros on each value and on the
        // total.
        if (_doc == null || _ids.Count == 0)
        {
            return;
        }

        var quantities = new List<double>();
        var handles = new List<string>();
        using (Transaction txn = _db.TransactionManager.StartTransaction())
        {
            foreach (var id in _ids)
            {
                if (txn.GetObject(id, OpenMode.ForRead) is Entity ent)
                {
                    quantities.Add(_cfg.GetQuantity?.Invoke(ent) ?? 0);
                    handles.Add(id.Handle.ToString());
                }
            }

            txn.Commit();
        }

        var scaleFormula = UnitScale();
        // The raw-to-metre factor is raised to the quantity's dimension, as in `OnOk`; a NaN
        // factor keeps the raw values.
        scaleFormula = double.IsNaN(scaleFormula) ? double.NaN : Math.Pow(scaleFormula, _cfg.UnitDimension);
        // The formula scales values to metre-based units, then applies SiToDisplay and the display
        // unit label, like the total path.
        var dispQuantities = double.IsNaN(scaleFormula) ? quantities : quantities.Select(value => UnitSettings.Current.SiToDisplay(value * scaleFormula, _cfg.UnitDimension)).ToList();
        // For dimensionless quantities the stored unit is shown with carets removed, e.g. "m^2"
        // becomes "m2".
        var unit = _cfg.UnitDimension > 0 ? UnitSettings.Current.DisplayLabel(_cfg.UnitDimension) : FormatDisplayUnit(_cfg.QuantityUnit ?? "");
        var summands = string.Join(" + ", dispQuantities.Select(value => TrimZero(value) + unit));
        var totalValue = TrimZero(dispQuantities.Sum());
        var result = summands + " = " + totalValue + unit;
        _doc.Editor.WriteMessage("\n计算式: " + result);

        // Cancelling the point prompt leaves only the printed formula.
        var ptRes = _doc.Editor.GetPoint("\n指定文字插入点: ");
        if (ptRes.Status != PromptStatus.OK)
        {
            return;
        }

        WriteFormulaInCommandContext(ptRes.Value, result, handles);
    }

    /// <summary>
    /// Same command-context pattern as `WriteInCommandContext`, but creates an `MText` whose stored
    /// quantity type is passed through `XDataManager.FormatFormula`. `SyncSourceInCommandContext`
    /// recognises formula texts by a quantity type ending in ".Formula".
    /// </summary>
    private async Task WriteFormulaInCommandContext(
        Point3d pt, string formula, List<string> handles)
    {
        await Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
        {
            if (_doc == null)
            {
                return;
            }

            var height = 2.5;
            try
            {
                var ts = (double)Application.GetSystemVariable("TEXTSIZE");
                if (ts > 0)
                {
                    height = ts;
                }
            }
            catch
            {
                // ignored
            }

            using (Transaction txn = _db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)txn.GetObject(_db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)txn.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                // `Location` with `MiddleCenter` attachment centres the text on the picked point;
                // the width is 40 text heights.
                var mtext = new MText
                {
                    Contents = formula,
                    TextHeight = height,
                    Location = pt,
                    Attachment = AttachmentPoint.MiddleCenter,
                    Width = height * 40
                };

                ms.AppendEntity(mtext);
                txn.AddNewlyCreatedDBObject(mtext, true);

                XDataManager.EnsureRegApps(txn, "LinkedHandles", "QuantityType", "QuantityUnit");
                XDataManager.WriteLinkedHandles(mtext, txn, handles);
                XDataManager.SetQuantityType(mtext, txn,
                    XDataManager.FormatFormula(_cfg.QuantityType ?? "?"));
                XDataManager.SetQuantityUnit(mtext, txn, _cfg.QuantityUnit ?? "");

                txn.Commit();

                _doc.Editor.WriteMessage($"\n  计算式: {formula}  |  关联 {handles.Count} 个");
            }
        }, null).ConfigureAwait(false);
    }

    // ── 删除 ──
    protected virtual void OnDelete(object? s, EventArgs e)
    {
        // Removes the selected rows' entities from the list only; the drawing is not touched.
        var sel = _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        if (sel.Count == 0)
        {
            return;
        }

        var handlesToRemove = sel
            .Where(row => row.Cells[0].Value != null)
            .Select(row => row.Cells[0].Value.ToString())
            .ToHashSet();

        // All three structures are trimmed by the same handle set, keeping `_ids`, `_seen` and
        // `_dt` in step.
        _ids.RemoveAll(id => handlesToRemove.Contains(id.Handle.ToString()));

        foreach (var h in handlesToRemove)
        {
            _seen.Remove(h);
        }

        foreach (var h in handlesToRemove)
        {
            RemoveRowByHandle(h!);
        }

        UpdateCountLabel();
    }

    // ── 刷新 ──
    protected virtual void OnRefresh(object? s, EventArgs e)
    {
        // `&&` binds tighter than `||`: this returns when there is no document, or when the list
        // is empty and no source text is being edited.
        if (_doc == null || _ids.Count == 0 && _sourceTextId.IsNull)
        {
            return;
        }

        // The unit label is rebuilt from the current unit settings on refresh so the header follows
        // a settings change made since the panel opened, as the constructor does.
        _cfg.UnitLabel = _cfg.UnitDimension > 0 ? UnitSettings.Current.DisplayLabel(_cfg.UnitDimension) : _cfg.UnitLabel;
        // Column index 4 is the Qty column, by the order the columns were added.
        _grid.Columns[4].HeaderText = string.IsNullOrEmpty(_cfg.UnitLabel)
            ? _cfg.QuantityLabel
            : _cfg.QuantityLabel + "(" + _cfg.UnitLabel + ")";

        using (Transaction txn = _db.TransactionManager.StartTransaction())
        {
            // Walks backwards so `RemoveAt` does not shift the entries still to be visited.
            for (var i = _ids.Count - 1; i >= 0; i--)
            {
                var id = _ids[i];
                // The handle of an erased id is still readable, so its `_seen` entry and grid row
                // can be removed.
                if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
                {
                    _ids.RemoveAt(i);
                    _seen.Remove(id.Handle.ToString());
                    try
                    {
                        RemoveRowByHandle(id.Handle.ToString());
                    }
                    catch
                    {
                        // ignored
                    }

                    continue;
                }

                if (txn.GetObject(id, OpenMode.ForRead) is not Entity ent)
                {
                    continue;
                }

                var rawQty = _cfg.GetQuantity?.Invoke(ent) ?? 0;
                var qty = DisplayQty(rawQty);

                var handle = id.Handle.ToString();
                var typeLabel = _cfg.TypeLabel?.Invoke(ent) ?? ent.GetType().Name;
                var layer = ent.Layer ?? "?";
                var colorIndex = ent.ColorIndex;
                var color = colorIndex switch
                {
                    0 => "ByBlock",
                    256 => "ByLayer",
                    _ => colorIndex.ToString(),
                };

                // Rows are updated in place by handle; the order is not rebuilt here.
                UpdateRowByHandle(handle, typeLabel, layer, color, $"{qty:F2}");
            }

            txn.Commit();
            // After the read transaction commits, the edited source text is rewritten through the
            // command context.
            if (!_sourceTextId.IsNull)
            {
                SyncSourceInCommandContext();
            }
        }
    }

    // ── 回写导入文字(在命令上下文中以事务写回) ──
    protected async Task SyncSourceInCommandContext() =>
        await Application.DocumentManager.ExecuteInCommandContextAsync(async _ =>
        {
            // Recomputes the edited text from the current list. The existing text keeps its form:
            // a quantity type ending in ".Formula" gets a rebuilt formula, and anything else gets
            // a rebuilt total. The linked handles, type and unit XData are rewritten in both
            // cases.
            if (_doc == null || _sourceTextId.IsNull)
            {
                return;
            }

            using (Transaction txn = _db.TransactionManager.StartTransaction())
            {
                var handles = new List<string>();
                var quantityValues = new List<double>();
                foreach (var memberId in _ids)
                {
                    if (txn.GetObject(memberId, OpenMode.ForRead) is Entity ent)
                    {
                        handles.Add(memberId.Handle.ToString());
                        quantityValues.Add(_cfg.GetQuantity?.Invoke(ent) ?? 0);
                    }
                }

                var quantityType = _cfg.QuantityType ?? "?";
                var isFormula = false;
                // Read first so the format decision uses the type stored before the XData below is
                // overwritten.
                if (txn.GetObject(_sourceTextId, OpenMode.ForRead) is Entity existedEntity)
                {
                    isFormula = XDataManager.GetQuantityType(existedEntity)?.EndsWith(".Formula") ?? false;
                }

                // A source that doesn't open as an entity is left unchanged; an entity other than
                // `DBText` or `MText` gets only the XData refresh.
                if (txn.GetObject(_sourceTextId, OpenMode.ForWrite) is Entity source)
                {
                    XDataManager.EnsureRegApps(txn, "LinkedHandles", "QuantityType", "QuantityUnit");
                    XDataManager.WriteLinkedHandles(source, txn, handles);
                    XDataManager.SetQuantityType(source, txn,
                        isFormula ? XDataManager.FormatFormula(quantityType) : quantityType);
                    XDataManager.SetQuantityUnit(source, txn, _cfg.QuantityUnit ?? "");

                    if (isFormula)
                    {
                        var sourceScale = UnitScale();
                        sourceScale = double.IsNaN(sourceScale)
                            ? double.NaN
                            : Math.Pow(sourceScale, _cfg.UnitDimension);
                        var siSummands = double.IsNaN(sourceScale)
                            ? quantityValues
                            : quantityValues.Select(value => value * sourceScale).ToList();
                        var dispSummands = double.IsNaN(sourceScale)
                            ? siSummands
                            : siSummands.Select(
                                value => UnitSettings.Current.SiToDisplay(value, _cfg.UnitDimension)).ToList();
                        // Unlike `OnFormula`, summands here use fixed formats: "F2" normally, e.g.
                        // 1.5 → "1.50". With an unsupported `INSUNITS` it is "F0", so raw 1234.6
                        // prints as "1235".
                        var fmt = double.IsNaN(sourceScale) ? "F0" : "F2";
                        var unit = _cfg.UnitDimension > 0 ? UnitSettings.Current.DisplayLabel(_cfg.UnitDimension) : FormatDisplayUnit(_cfg.QuantityUnit ?? "");
                        var summands = string.Join(" + ", dispSummands.Select(
                            value => value.ToString(fmt) + unit));
                        var totalValue = double.IsNaN(sourceScale)
                            ? dispSummands.Sum().ToString("F0")
                            : dispSummands.Sum().ToString("F2");
                        var result = summands + " = " + totalValue + unit;
                        if (source is DBText dbText)
                        {
                            dbText.TextString = result;
                        }
                        else if (source is MText mText)
                        {
                            mText.Contents = result;
                        }
                    }
                    else
                    {
                        // Same total computation and formatting as `OnOk`.
                        var totalSi = quantityValues.Sum();
                        var sourceScale = UnitScale();
                        var sourceDim = double.IsNaN(sourceScale) ? double.NaN : Math.Pow(sourceScale, _cfg.UnitDimension);
                        var siValue = double.IsNaN(sourceDim) ? totalSi : totalSi * sourceDim;
                        var dispValue = double.IsNaN(sourceDim) ? totalSi : UnitSettings.Current.SiToDisplay(siValue, _cfg.UnitDimension);
                        var dispSuffix = _cfg.UnitDimension > 0 ? UnitSettings.Current.DisplayLabel(_cfg.UnitDimension) : FormatDisplayUnit(_cfg.QuantityUnit);
                        var result = double.IsNaN(sourceDim) ? TrimZero(totalSi) : TrimZero(dispValue) + dispSuffix;
                        if (source is DBText dbText)
                        {
                            dbText.TextString = result;
                        }
                        else if (source is MText mText)
                        {
                            mText.Contents = result;
                        }
                    }
                }

                txn.Commit();
            }
        }, null);

    // ── 排序 ──
    private void SortByIds()
    {
        // Lists of zero or one entry are left as they are.
        if (_ids.Count <= 1)
        {
            return;
        }

        // Sorted by the numeric handle value, not its hex string: handle "A" (10) comes before
        // "1F" (31), although text order would reverse them.
        var ordered = _ids.OrderBy(id => id.Handle.Value).ToList();
        _ids.Clear();
        _ids.AddRange(ordered);

        // The table is rebuilt from scratch, rereading every entity, so each row reflects its
        // entity's current state.
        _dt.Rows.Clear();
        using (Transaction txn = _db.TransactionManager.StartTransaction())
        {
            foreach (var id in _ids)
            {
                if (txn.GetObject(id, OpenMode.ForRead) is Entity ent)
                {
                    var layer = ent.Layer ?? "?";
                    var colorIndex = ent.ColorIndex;
                    var color = colorIndex switch
                    {
                        0 => "ByBlock",
                        256 => "ByLayer",
                        _ => colorIndex.ToString(),
                    };

                    var rawQty = _cfg.GetQuantity?.Invoke(ent) ?? 0;
                    var qty = DisplayQty(rawQty);

                    var typeLabel = _cfg.TypeLabel?.Invoke(ent) ?? ent.GetType().Name;
                    _dt.Rows.Add(id.Handle.ToString(), typeLabel, layer, color, $"{qty:F2}");
                }
            }

            txn.Commit();
        }
    }

    private void UpdateCountLabel()
    {
        // Example: 3 entities, an edited source text and an active filter showing 2 rows give
        // three parts separated by "|".
        var text = $"已选 {_ids.Count} 个图元";
        if (!_sourceTextId.IsNull)
        {
            text += "  |  已编辑 1 个工程量";
        }

        // The filtered-row part appears only while the binding source has a non-empty `Filter`;
        // `_grid.Rows.Count` then counts just the visible rows.
        if (_grid != null && _bs != null && !string.IsNullOrEmpty(_bs.Filter))
        {
            text += $"  |  筛选后 {_grid.Rows.Count} 行";
        }

        _lblCount.Text = text;
    }

    /// <summary>
    /// Linear scan of the table; returns the first row whose Handle matches, or null.
    /// </summary>
    protected DataRow? FindRow(string handle) =>
        _dt.Rows.Cast<DataRow>().FirstOrDefault(row => (string)row["Handle"] == handle);

    /// <summary>
    /// A handle with no row is ignored.
    /// </summary>
    protected void UpdateRowByHandle(string handle, string type, string layer, string color, string qty)
    {
        var row = FindRow(handle);

        if (row == null)
        {
            return;
        }

        row["Type"] = type;
        row["Layer"] = layer;
        row["Color"] = color;
        row["Qty"] = qty;
    }

    protected void RemoveRowByHandle(string handle)
    {
        var row = FindRow(handle);

        if (row != null)
        {
            _dt.Rows.Remove(row);
        }
    }

    // ── 单位 ──
    public static string InsunitsLabel()
    {
        // Maps the `INSUNITS` codes 4, 5 and 6 to mm, cm and m; any other code, or a failed read,
        // gives "?".
        try
        {
            var units = (short)Application.GetSystemVariable("INSUNITS");
            return units switch
            {
                4 => "mm",
                5 => "cm",
                6 => "m",
                _ => "?"
            };
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>根据 INSUNITS 返回原始值转米的缩放比例，无法确定时返回 NaN</summary>
    public static double UnitScale()
    {
        // Same codes as `InsunitsLabel`, giving the factor that turns one drawing unit into
        // metres; every caller checks for NaN before scaling.
        try
        {
            var units = (short)Application.GetSystemVariable("INSUNITS");
            return units switch
            {
                4 => 0.001,
                5 => 0.01,
                6 => 1.0,
                _ => double.NaN,
            };
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>将原始长度值转换为米（value × UnitScale()）；不支持的制式返回 NaN</summary>
    public static double RawToM(double length) => length * UnitScale();

    /// <summary>将原始面积值转换为平方米（value × UnitScale()²）；不支持的制式返回 NaN</summary>
    public static double RawToM2(double area) => area * UnitScale() * UnitScale();

    /// <summary>将原始体积值转换为立方米（value × UnitScale()³）；不支持的制式返回 NaN</summary>
    public static double RawToM3(double vol) => vol * UnitScale() * UnitScale() * UnitScale();

    /// <summary>去掉上标符号的显示单位</summary>
    public static string FormatDisplayUnit(string stored) =>
        (stored ?? "").Replace("^", "");

    /// <summary>将原始量值转换为当前单位设置下的显示值；INSUNITS 不受支持时原样返回</summary>
    private double DisplayQty(double rawQty)
    {
        // Example: `INSUNITS` 5 (cm) with `UnitDimension` 3 gives 0.01³ = 1e-6, so a raw 2,000,000
        // becomes 2 in cubic metres before `SiToDisplay` is applied.
        var scale = UnitScale();
        var dimScale = double.IsNaN(scale) ? double.NaN : Math.Pow(scale, _cfg.UnitDimension);
        var si = double.IsNaN(dimScale) ? rawQty : rawQty * dimScale;
        return double.IsNaN(dimScale) ? rawQty : UnitSettings.Current.SiToDisplay(si, _cfg.UnitDimension);
    }

    /// <summary>
    /// Formats with two decimals, then strips trailing zeros and a trailing dot: 3.0 → "3.00" →
    /// "3", 2.50 → "2.5", 10.0 → "10". The zero trim stops at the dot, so integer zeros stay.
    /// </summary>
    public static string TrimZero(double value)
    {
        var s = value.ToString("F2").TrimEnd('0').TrimEnd('.');
        return string.IsNullOrEmpty(s) ? "0" : s;
    }

    // ── 导入 ──
    protected virtual void OnImport(object? s, EventArgs e)
    {
        // Picks an existing label to edit. A label without a stored quantity type is taken over as
        // a plain text target. A label whose type belongs to another editor command is handed to
        // that command. A matching label is imported here.
        var db = _doc?.Database;
        var ed = _doc?.Editor;
        if (_doc == null || ed == null || db == null)
        {
            return;
        }

        // Only one source text can be edited at a time; cancelling the confirmation keeps the
        // current one.
        if (!_sourceTextId.IsNull)
        {
            var overwriteResult = MessageBox.Show(
                "只允许同时编辑一个已有工程量。\n新的工程量导入将会替换掉原工程量，确认替换吗？",
                "编辑工程量",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question);
            if (overwriteResult != DialogResult.OK)
            {
                return;
            }
        }

        var promptResult = ed.GetEntity("\n选择已生成工程量文字: ");
        if (promptResult.Status != PromptStatus.OK)
        {
            return;
        }

        // `ReadQuantityType` returns null when the pick isn't an entity, when reading fails, or
        // when no type is stored.
        var existingType = ReadQuantityType(promptResult.ObjectId);
        if (string.IsNullOrEmpty(existingType))
        {
            // Takeover path: the list is emptied and the picked text becomes the source, so a
            // later refresh writes a total into it (its missing type means it is not treated as a
            // formula).
            ed.SetImpliedSelection([]);
            _ids.Clear();
            _seen.Clear();
            _dt.Rows.Clear();
            _sourceTextId = promptResult.ObjectId;
            UpdateCountLabel();
            MessageBox.Show(
                "已接管该普通文字：\n在此面板添加图元后，生成工程量将覆盖此文字。",
                "编辑工程量",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        // The two quantity types are compared by the editor command each maps to; an empty config
        // type gives null, which differs from any command name.
        var targetCmd = XDataManager.TargetEditorCommand(existingType);
        var currentCmd = !string.IsNullOrEmpty(_cfg.QuantityType)
            ? XDataManager.TargetEditorCommand(_cfg.QuantityType) : null;
        if (targetCmd != currentCmd)
        {
            MessageBox.Show(
                "工程量类型不匹配，已打开对应编辑面板！",
                "编辑工程量",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // This palette closes first; the picked id is parked in `PendingImport` for the other
            // panel's `ConsumePendingImport`.
            ClosePalette();
            XDataManager.PendingImport = promptResult.ObjectId;
            // The trailing space ends the command string as Enter would.
            try { _doc.SendStringToExecute(targetCmd + " ", false, false, false); } catch { }
            return;
        }

        ImportFromObjectId(promptResult.ObjectId);
    }

    /// <summary>按工程量文字上记录的关联句柄重新载入图元（外部接口）</summary>
    public void ImportFromObjectId(ObjectId textId)
    {
        // Reloads the list from a label's `LinkedHandles` XData. The current list and source text
        // are replaced only when at least one linked handle still resolves to a live object;
        // otherwise both stay as they were.
        if (_doc == null || _db == null)
        {
            return;
        }

        var handles = new List<string>();
        using (Transaction txn = _db.TransactionManager.StartTransaction())
        {
            if (txn.GetObject(textId, OpenMode.ForRead) is Entity entity && entity.XData != null)
            {
                var inHandles = false;
                foreach (TypedValue tv in entity.XData)
                {
                    // Group code 1001 starts a registered application's section, so only handles
                    // inside the `LinkedHandles` section are collected.
                    if (tv.TypeCode == 1001)
                    {
                        inHandles = tv.Value?.ToString() == "LinkedHandles";
                    }
                    else if (inHandles && tv.TypeCode == 1005 && tv.Value != null)
                    {
                        var h = tv.Value.ToString();
                        // Empty handles and the handle "0" are skipped.
                        if (!string.IsNullOrEmpty(h) && h != "0")
                        {
                            handles.Add(h!);
                        }
                    }
                    else if (inHandles && tv.TypeCode == 1002)
                    {
                        // A 1002 "}" closes the handle list, so later entries in the same section
                        // are not collected.
                        if (tv.Value?.ToString() == "}")
                        {
                            inHandles = false;
                        }
                    }
                }
            }

            txn.Commit();
        }

        if (handles.Count == 0)
        {
            return;
        }

        // Clears the drawing's pickfirst set before the list is reloaded.
        _doc.Editor.SetImpliedSelection([]);

        var resolvedIds = new List<ObjectId>();
        foreach (var h in handles)
        {
            try
            {
                // Stored handles are hex strings, e.g. "2A3" is 675; an unparsable or unknown
                // handle throws and is skipped.
                var id = _db.GetObjectId(false, new Handle(long.Parse(h, System.Globalization.NumberStyles.HexNumber)), 0);
                if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
                {
                    continue;
                }

                resolvedIds.Add(id);
            }
            catch
            {
                // ignored
            }
        }

        if (resolvedIds.Count == 0)
        {
            return;
        }

        _ids.Clear();
        _seen.Clear();
        _dt.Rows.Clear();

        _sourceTextId = textId;

        // The resolved ids pass through `AddIds`' filters again, so linked entities that
        // `IsMeasurable` no longer accepts are dropped.
        AddIds(resolvedIds.ToArray());
    }

    private string? ReadQuantityType(ObjectId textId)
    {
        try
        {
            // A read-only transaction; any failure, including a non-entity pick, yields null.
            using (Transaction txn = _db.TransactionManager.StartTransaction())
            {
                var ent = txn.GetObject(textId, OpenMode.ForRead) as Entity;

                var type = ent == null ? null : XDataManager.GetQuantityType(ent);

                txn.Commit();
                return type;
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>若有待导入的工程量文字，清除待导入标记并导入之</summary>
    public void ConsumePendingImport()
    {
        // Nothing happens when no import is pending or the pending text has been erased.
        var id = XDataManager.PendingImport;
        if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
        {
            return;
        }

        // The marker is cleared before importing, so the same text is not imported a second time.
        XDataManager.ClearPendingImport();
        ImportFromObjectId(id);
    }

    /// <summary>关闭当前工程量面板（子类可覆盖）；关闭前触发 OnClose 通知宿主清理</summary>
    protected virtual void ClosePalette()
    {
        // The host's cleanup runs first. `HostPalette` is detached before the palette is closed
        // and disposed, so a second call finds nothing to close.
        OnClose?.Invoke();
        var ps = HostPalette;
        HostPalette = null;
        try
        {
            if (ps != null)
            {
                ps.Close();
                ps.Dispose();
            }
        }
        catch
        {
        }

        // Also closes the form containing this control, if any.
        var f = FindForm();
        f?.Close();
    }
}
