/*
 * Edits one road route at a time in a docked panel, reading it from the active drawing and writing
 * it back through AlignmentStore. FillForm spreads a stored record over text boxes and grids. Each
 * edit then reruns a Recalc method that rebuilds the geometry from the cells and rewrites the
 * read-only columns and the status line. The _loading flag silences those handlers while code
 * fills controls, and _loadingSuper keeps the superelevation grid from rebuilding itself. Apply
 * collects and validates every input into a fresh record, rebuilds the drawing in one transaction
 * and stores the record only after the rebuild succeeds.
 */
namespace CadQuantityTakeoffToolbox.Features.Municipal;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Linear;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using HorizontalAlignment = CadQuantityTakeoffToolbox.Features.Linear.HorizontalAlignment;

/// <summary>
/// 线路参数面板：平曲线交点（PI）表 + 纵曲线变坡点表 + 断链表 + 超高/加宽表 + 排水与防护。
/// 平曲线的 T/L/E、纵曲线的 T/E 在「应用」前就在数据网格里联动算出来，施工员先核对。
/// </summary>
internal sealed class AlignmentView : UserControl
{
    // —— 顶部：当前编辑的是哪条线 ——
    private ComboBox _lineSelector = null!;

    // —— 起点参数 ——
    private TextBox _startStationBox = null!;
    /// <summary>
    /// Every coordinate and station box is parsed with the invariant culture, so a dot is always
    /// the decimal separator whatever the Windows regional settings are.
    /// </summary>
    private TextBox _startXBox = null!;
    private TextBox _startYBox = null!;
    /// <summary>
    /// Holds degrees for the user. TryCollect and CollectContext convert it with
    /// AlignmentMath.DegToRad, and FillForm shows stored radians back as degrees with up to six
    /// decimals.
    /// </summary>
    private TextBox _azimuthBox = null!;
    private TextBox _profileElevationBox = null!;
    /// <summary>
    /// Live recalculation treats an unparsable tail length as 0, but TryCollect rejects it, so a
    /// bad value here only surfaces on apply.
    /// </summary>
    private TextBox _tailBox = null!;
    /// <summary>
    /// Shown in millimetres but stored in metres: typing 1 gives ChordTolerance 0.001, and FillForm
    /// multiplies by 1000 to show it again.
    /// </summary>
    private TextBox _toleranceBox = null!;
    private TextBox _maxSegmentBox = null!;
    private CheckBox _splineCheck = null!;

    // —— 三张参数表 ——
    private DataGridView _curvesGrid = null!;
    private DataGridView _profileGrid = null!;
    private DataGridView _breaksGrid = null!;

    // —— 超高 / 加宽 ——
    private DataGridView _superGrid = null!;
    /// <summary>
    /// Set while FillSuperGrid or SyncSuperGrid clear and refill _superGrid. SyncSuperGrid returns
    /// at once while it is true, so a refill cannot start another refill of the same grid.
    /// </summary>
    private bool _loadingSuper;

    // —— 排水与防护（挡墙 + 边沟 + 结构层）——
    private DataGridView _wallGrid = null!;
    /// <summary>
    /// When unchecked, TryCollectDitch returns success with no ditch and does not look at any other
    /// ditch field.
    /// </summary>
    private CheckBox _ditchCheck = null!;
    private ComboBox _ditchShapeBox = null!;
    private TextBox _ditchBottomBox = null!;
    private TextBox _ditchDepthBox = null!;
    private TextBox _ditchInnerBox = null!;
    private TextBox _ditchOuterBox = null!;
    private TextBox _ditchGapBox = null!;
    private TextBox _surfaceBox = null!;
    private TextBox _baseBox = null!;
    private TextBox _subbaseBox = null!;
    /// <summary>
    /// Single feedback line for the drainage page. RecalcExtras turns it red with the first ditch,
    /// wall or pavement error, and green with the summary otherwise.
    /// </summary>
    private Label _extrasLabel = null!;

    /// <summary>
    /// Shared by Status (load, apply and export messages) and SetStatus (live geometry summaries),
    /// so whichever ran last owns the text.
    /// </summary>
    private Label _statusLabel = null!;
    /// <summary>
    /// True while ReloadAll or FillForm write into controls. Every change handler checks it, so
    /// programmatic fills do not trigger half-finished recalculations; FillForm runs the Recalc
    /// methods once itself after clearing it.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Positions must match the header array passed to CreateGrid in BuildTabs. T, L and E are
    /// derived columns that CreateGrid marks read-only and RecalcCurves fills.
    /// </summary>
    private const int ColCurveIndex = 0;
    private const int ColCurveX = 1;
    private const int ColCurveY = 2;
    private const int ColCurveR = 3;
    private const int ColCurveLs = 4;
    private const int ColCurveT = 5;
    private const int ColCurveL = 6;
    private const int ColCurveE = 7;

    /// <summary>
    /// Profile grid positions; T and E are derived by RecalcProfile, and station, elevation and
    /// radius are the user's inputs.
    /// </summary>
    private const int ColProfileIndex = 0;
    private const int ColProfileStation = 1;
    private const int ColProfileElev = 2;
    private const int ColProfileR = 3;
    private const int ColProfileT = 4;
    private const int ColProfileE = 5;

    /// <summary>
    /// Kind and value are read-only and written by RecalcBreaks from the new and old station cells.
    /// </summary>
    private const int ColBreakIndex = 0;
    private const int ColBreakNew = 1;
    private const int ColBreakOld = 2;
    private const int ColBreakKind = 3;
    private const int ColBreakValue = 4;

    /// <summary>
    /// Holds the PI's own Index from the built geometry, not the row position; ReadSuperRows and
    /// TryCollect key every superelevation and widening value by it.
    /// </summary>
    private const int ColSuperIndex = 0;
    // 1 是回显的 TurnDescription，2 是算出来的 R
    private const int ColSuperTurn = 1;
    private const int ColSuperRadius = 2;
    /// <summary>
    /// Columns from rate onward are the only editable ones and are carried as raw text between grid
    /// rebuilds, so a blank stays blank rather than becoming 0.
    /// </summary>
    private const int ColSuperRate = 3;
    private const int ColSuperRunoff = 4;
    private const int ColSuperLeadIn = 5;
    private const int ColSuperWiden = 6;
    private const int ColSuperWidenRunoff = 7;

    /// <summary>
    /// The wall grid has no index column, so data starts at column 0. TryCollectWalls and
    /// AddWallRow address these cells by the same numeric positions, so the order must stay in step
    /// with the headers.
    /// </summary>
    private const int ColWallFrom = 0;
    private const int ColWallTo = 1;
    private const int ColWallSide = 2;
    private const int ColWallType = 3;
    private const int ColWallTopWidth = 4;
    private const int ColWallHeight = 5;
    private const int ColWallFoundation = 6;

    /// <summary>
    /// BuildLayout must run first because ReloadAll writes into controls that exist only after
    /// layout. With no active document ReloadAll returns at once and the boxes stay empty.
    /// </summary>
    public AlignmentView() { BuildLayout(); ReloadAll(); }

    // ============================================================ 布局

    private void BuildLayout()
    {
        Dock = DockStyle.Fill;
        Font = new Font("Microsoft YaHei UI", 9F);
        Padding = new Padding(8);

        // Only the tab row takes the remaining height (Percent 100); the selector, start fields
        // and bottom bar size to their content.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 线路选择
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 起点参数
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 三张表
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 底部操作 + 状态

        root.Controls.Add(BuildLineBar(), 0, 0);
        root.Controls.Add(BuildStartBar(), 0, 1);
        root.Controls.Add(BuildTabs(), 0, 2);
        root.Controls.Add(BuildBottomBar(), 0, 3);
        Controls.Add(root);
    }

    private Control BuildLineBar()
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        panel.Controls.Add(new Label { Text = "线路：", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        _lineSelector = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
        // Choosing a line loads it from the drawing. ReloadAll repopulates this list with _loading
        // set and then loads once itself, so the rebuild of the items does not load twice.
        _lineSelector.SelectedIndexChanged += (_, _) => { if (!_loading) LoadSelected(); };
        panel.Controls.Add(_lineSelector);

        var newButton = new Button { Text = "新建", Width = 64, Height = 26 };
        newButton.Click += (_, _) => CreateNew();
        panel.Controls.Add(newButton);

        var deleteButton = new Button { Text = "删除", Width = 64, Height = 26 };
        deleteButton.Click += (_, _) => DeleteSelected();
        panel.Controls.Add(deleteButton);

        return panel;
    }

    private Control BuildStartBar()
    {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        // Each call appends a caption label and a box in flow order and returns the box so the
        // field keeps a reference to it.
        _startStationBox = AddField(panel, "起点桩号", 78);
        _startXBox = AddField(panel, "起点X", 96);
        _startYBox = AddField(panel, "起点Y", 96);
        _azimuthBox = AddField(panel, "起点方位角(度)", 78);
        _profileElevationBox = AddField(panel, "起点高程", 78);
        _tailBox = AddField(panel, "末端直线(m)", 62);
        return panel;
    }

    /// <summary>
    /// Shared by the start bar, the ditch and pavement bars and the bottom bar. Width is in pixels
    /// and the caption gets a trailing full-width colon.
    /// </summary>
    private TextBox AddField(FlowLayoutPanel panel, string caption, int width)
    {
        panel.Controls.Add(new Label { Text = caption + "：", AutoSize = true, Padding = new Padding(6, 6, 0, 0) });
        var box = new TextBox { Width = width };
        panel.Controls.Add(box);
        return box;
    }

    private Control BuildTabs()
    {
        var tabs = new TabControl { Dock = DockStyle.Fill };

        var curvePage = new TabPage("平曲线 交点") { BackColor = SystemColors.Window };
        _curvesGrid = CreateGrid(new[] { "序号", "X", "Y", "半径 R", "缓和 Ls", "切线 T", "曲线长 L", "外距 E" },
            readOnlyColumns: new[] { ColCurveT, ColCurveL, ColCurveE });
        // Only real rows (RowIndex ≥ 0) and input columns (after the index, before T/L/E) trigger
        // recalculation. Renumber writes column 0 and RecalcCurves writes T/L/E, so ignoring those
        // columns keeps both from looping back into RecalcCurves.
        _curvesGrid.CellValueChanged += (_, e) => { if (!_loading && e.RowIndex >= 0 && e.ColumnIndex > 0 && e.ColumnIndex < ColCurveT) RecalcCurves(); };
        curvePage.Controls.Add(_curvesGrid);
        // The hint bar is docked Top while the grid is docked Fill; the BringToFront calls below
        // decide which one docking lays out first.
        curvePage.Controls.Add(BuildGridHost(_curvesGrid, "改半径/缓和曲线 → 右侧 T/L/E 实时联动；半径填 0 = 该点不设曲线"));
        tabs.TabPages.Add(curvePage);

        var profilePage = new TabPage("纵曲线 变坡点") { BackColor = SystemColors.Window };
        _profileGrid = CreateGrid(new[] { "序号", "桩号", "高程", "竖曲线 R", "切线 T", "外距 E" },
            readOnlyColumns: new[] { ColProfileT, ColProfileE });
        _profileGrid.CellValueChanged += (_, e) => { if (!_loading && e.RowIndex >= 0 && e.ColumnIndex > 0 && e.ColumnIndex < ColProfileT) RecalcProfile(); };
        profilePage.Controls.Add(_profileGrid);
        profilePage.Controls.Add(BuildGridHost(_profileGrid, "桩号必须递增；竖曲线半径填 0 = 该点不设竖曲线"));
        tabs.TabPages.Add(profilePage);

        var breakPage = new TabPage("断链") { BackColor = SystemColors.Window };
        _breaksGrid = CreateGrid(new[] { "序号", "新桩号", "老桩号", "类型", "断链值" },
            readOnlyColumns: new[] { ColBreakKind, ColBreakValue });
        _breaksGrid.CellValueChanged += (_, e) => { if (!_loading && e.RowIndex >= 0 && e.ColumnIndex > 0 && e.ColumnIndex < ColBreakKind) RecalcBreaks(); };
        breakPage.Controls.Add(_breaksGrid);
        breakPage.Controls.Add(BuildGridHost(_breaksGrid,
            "写法 新桩号 = 老桩号（同一位置）：新>老 = 长链（桩号重叠），新<老 = 短链（桩号间断）"));
        tabs.TabPages.Add(breakPage);

        var superPage = new TabPage("超高 / 加宽") { BackColor = SystemColors.Window };
        // Index, turn and radius are read-only echoes of the built geometry. The editable cells
        // are read back only by SyncSuperGrid, CountSuperRows and TryCollect.
        _superGrid = CreateGrid(new[] { "交点", "转角", "半径 R", "超高 i (%)", "超高过渡", "提前量", "加宽", "加宽过渡" },
            readOnlyColumns: new[] { ColSuperIndex, ColSuperTurn, ColSuperRadius });
        superPage.Controls.Add(_superGrid);
        superPage.Controls.Add(BuildHintBar("超高留空 = 不设；负号 = 反超高（分离式路基）\u3000加宽填「自动」= 按轴距估算，填数字 = 规范表值\u3000过渡长 0 = 用缓和曲线全长"));
        tabs.TabPages.Add(superPage);

        var drainPage = new TabPage("排水与防护") { BackColor = SystemColors.Window };
        drainPage.Controls.Add(BuildDrainPage());
        tabs.TabPages.Add(drainPage);

        _curvesGrid.Dock = DockStyle.Fill;
        _profileGrid.Dock = DockStyle.Fill;
        _breaksGrid.Dock = DockStyle.Fill;
        _superGrid.Dock = DockStyle.Fill;
        // Docking lays out controls from the back of the z-order forward. Bringing each grid to
        // the front makes it docked last, so it fills whatever space its Top-docked button bar
        // leaves.
        _curvesGrid.BringToFront();
        _profileGrid.BringToFront();
        _breaksGrid.BringToFront();
        _superGrid.BringToFront();

        return tabs;
    }

    // ============================================================ 排水与防护

    /// <summary>边沟 + 挡墙 + 结构层。三块并排摞着，施工员一次看齐这条线的收尾工程。</summary>
    private Control BuildDrainPage()
    {
        // Five rows where only the wall table stretches (Percent 100); the ditch bar, pavement
        // bar, wall buttons and tip bar size to their content.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = SystemColors.Window, Padding = new Padding(4) };
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 边沟参数
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 结构层
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 挡墙按钮条
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // 挡墙表
        page.RowStyles.Add(new RowStyle(SizeType.AutoSize));       // 提示

        // —— 边沟 ——
        var ditchBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, BackColor = SystemColors.Window, Padding = new Padding(2, 2, 0, 2) };
        ditchBar.Controls.Add(new Label { Text = "边沟：", AutoSize = true, Padding = new Padding(0, 7, 0, 0), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold) });
        _ditchCheck = new CheckBox { Text = "启用", AutoSize = true, Padding = new Padding(0, 6, 8, 0) };
        // Toggling the ditch reruns the summary so the label switches between the section figures
        // and the not-enabled text.
        _ditchCheck.CheckedChanged += (_, _) => { if (!_loading) RecalcExtras(); };
        ditchBar.Controls.Add(_ditchCheck);
        ditchBar.Controls.Add(new Label { Text = "型式：", AutoSize = true, Padding = new Padding(6, 6, 0, 0) });
        _ditchShapeBox = new ComboBox { Width = 76, DropDownStyle = ComboBoxStyle.DropDownList };
        _ditchShapeBox.Items.AddRange(new object[] { "梯形", "矩形", "三角形" });
        // The first shape is selected before the change handler is attached, so no recalculation
        // runs while the page is still half built.
        _ditchShapeBox.SelectedIndex = 0;
        _ditchShapeBox.SelectedIndexChanged += (_, _) => { if (!_loading) RecalcExtras(); };
        ditchBar.Controls.Add(_ditchShapeBox);
        _ditchBottomBox = AddField(ditchBar, "底宽(m)", 54);
        _ditchDepthBox = AddField(ditchBar, "深(m)", 54);
        _ditchInnerBox = AddField(ditchBar, "内侧坡 1:", 48);
        _ditchOuterBox = AddField(ditchBar, "外侧坡 1:", 48);
        _ditchGapBox = AddField(ditchBar, "距路肩(m)", 54);
        page.Controls.Add(ditchBar, 0, 0);

        // —— 结构层 ——
        var pavementBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, BackColor = SystemColors.Window, Padding = new Padding(2, 2, 0, 6) };
        pavementBar.Controls.Add(new Label { Text = "路面结构层：", AutoSize = true, Padding = new Padding(0, 7, 0, 0), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold) });
        _surfaceBox = AddField(pavementBar, "面层(m)", 54);
        _baseBox = AddField(pavementBar, "基层(m)", 54);
        _subbaseBox = AddField(pavementBar, "底基层(m)", 54);
        // Each thickness box reruns the summary on every keystroke, so a half-typed value shows
        // its error in the label at once instead of in a dialog.
        _surfaceBox.TextChanged += (_, _) => { if (!_loading) RecalcExtras(); };
        _baseBox.TextChanged += (_, _) => { if (!_loading) RecalcExtras(); };
        _subbaseBox.TextChanged += (_, _) => { if (!_loading) RecalcExtras(); };
        page.Controls.Add(pavementBar, 0, 1);

        // —— 挡墙按钮条 ——
        var wallBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, BackColor = SystemColors.Window, Padding = new Padding(2, 2, 0, 2) };
        wallBar.Controls.Add(new Label { Text = "挡墙：", AutoSize = true, Padding = new Padding(0, 8, 0, 0), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold) });
        wallBar.Controls.Add(MiniButton("＋ 加一段", 84, () => AddWallRow()));
        wallBar.Controls.Add(MiniButton("－ 删选中", 84, () => { RemoveSelected(_wallGrid); RecalcExtras(); }));
        page.Controls.Add(wallBar, 0, 2);

        // —— 挡墙表 ——
        _wallGrid = CreateGrid(
            new[] { "起点桩号", "终点桩号", "侧别", "墙型", "顶宽(m)", "墙高(m)", "基础深(m)" },
            readOnlyColumns: System.Array.Empty<int>(), indexColumnReadOnly: false);
        // Any wall cell edit refreshes the summary. Unlike the other grids, there is no row or
        // column filter here.
        _wallGrid.CellValueChanged += (_, _) => { if (!_loading) RecalcExtras(); };
        _wallGrid.Dock = DockStyle.Fill;
        page.Controls.Add(_wallGrid, 0, 3);
        _wallGrid.BringToFront();

        // —— 提示 ——
        var tipBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, BackColor = SystemColors.Window, Padding = new Padding(2, 2, 0, 2) };
        tipBar.Controls.Add(new Label {
            Text = "侧别填 左/右/双；墙型填 仰斜/俯斜/垂直；墙高 0 = 按填挖自动　挡墙区间内该侧不放坡，路基宽 = 墙顶宽　边沟只在挖方侧生成",
            AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(2, 4, 12, 0), Font = new Font("Microsoft YaHei UI", 8.5F) });
        _extrasLabel = new Label { Text = "—", AutoSize = true, ForeColor = Color.FromArgb(0, 110, 60), Padding = new Padding(2, 4, 0, 0), Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold) };
        tipBar.Controls.Add(_extrasLabel);
        page.Controls.Add(tipBar, 0, 4);

        return page;
    }

    /// <summary>把边沟/挡墙/结构层读成状态行提示；解析不成立时也只提示，不弹窗打断输入。</summary>
    private void RecalcExtras()
    {
        // Returns quietly if the drainage page has not created its label yet.
        if (_extrasLabel is null) return;

        // A ditch error ends the method here and hides wall and pavement results; those are
        // checked only once the ditch parses.
        if (!TryCollectDitch(out var ditch, out var ditchError))
        {
            _extrasLabel.ForeColor = Color.Firebrick;
            _extrasLabel.Text = ditchError ?? "边沟参数有误";
            return;
        }

        // Return values are ignored on purpose. On failure, walls still holds the rows parsed
        // before the bad one and pavement keeps its default, so the summary can still be formed;
        // then the first of the wall or pavement errors replaces it.
        _ = TryCollectWalls(out var walls, out var wallError);
        _ = TryCollectPavement(out var pavement, out var pavementError);

        // Length is counted per side, as the label's text says, so one wall recorded for both
        // sides can add its span twice depending on TotalLength.
        var wallLength = RetainingWalls.TotalLength(walls);
        var drainPart = ditch is null ? "边沟：未启用" : $"沟身 {ditch.SectionArea:0.###} m²/侧　沟口外移 {ditch.HorizontalExtent:0.###} m";
        var summary = $"{drainPart}　挡墙 {walls.Count} 段（长 {wallLength:0.###} m，按侧计）　结构层 {pavement.TotalThickness:0.###} m";
        var error = wallError ?? pavementError;
        _extrasLabel.ForeColor = error is null ? Color.FromArgb(0, 110, 60) : Color.Firebrick;
        _extrasLabel.Text = error ?? summary;
    }

    /// <summary>把边沟那一排读成一个 <see cref="RoadDitch"/>；没启用 → null。</summary>
    private bool TryCollectDitch(out RoadDitch? ditch, out string? error)
    {
        ditch = null;
        error = null;
        // An unchecked ditch is a success with a null ditch; TryCollect then stores an empty ditch
        // list.
        if (_ditchCheck is null || !_ditchCheck.Checked) return true;   // 没启用，算 OK

        // Field ranges are bottom ≥ 0, depth > 0 and slopes ≥ 0. A zero bottom or zero slope
        // passes here and is left for RoadDitch.Validate to judge together with the shape.
        if (!TryDouble(_ditchBottomBox.Text, out var bottom) || bottom < 0) { error = "边沟底宽不是数字或为负"; return false; }
        if (!TryDouble(_ditchDepthBox.Text, out var depth) || depth <= 0) { error = "边沟深度必须大于 0（不想设边沟就取消勾选）"; return false; }
        if (!TryDouble(_ditchInnerBox.Text, out var inner) || inner < 0) { error = "边沟内侧坡率不是数字或为负"; return false; }
        if (!TryDouble(_ditchOuterBox.Text, out var outer) || outer < 0) { error = "边沟外侧坡率不是数字或为负"; return false; }
        // A failed parse leaves gap at 0 because TryParse zeroes its out value, and a negative gap
        // is clamped to 0 below, so this field never blocks the ditch.
        _ = TryDouble(_ditchGapBox.Text, out var gap);

        // Maps the combo order set in BuildDrainPage: 0 trapezoid, 1 rectangle, 2 triangle. Any
        // other index, including -1, falls back to trapezoidal.
        var shape = _ditchShapeBox.SelectedIndex switch { 1 => DitchShape.Rectangular, 2 => DitchShape.Triangular, _ => DitchShape.Trapezoidal };
        var record = new RoadDitch { Shape = shape, BottomWidth = bottom, Depth = depth, InnerSlope = inner, OuterSlope = outer, ShoulderGap = Math.Max(0, gap) };
        var problem = record.Validate();
        if (problem is not null) { error = problem; return false; }
        ditch = record;
        return true;
    }

    /// <summary>把挡墙表读成挡墙记录列表；桩号区间互相打架的当场提示。</summary>
    private bool TryCollectWalls(out List<RetainingWallRecord> walls, out string? error)
    {
        walls = new List<RetainingWallRecord>();
        error = null;
        if (_wallGrid is null) return true;

        foreach (DataGridViewRow row in _wallGrid.Rows)
        {
            if (row.IsNewRow) continue;
            // The row number in the message is walls.Count + 1, which counts only rows accepted so
            // far. It therefore matches the grid row only when no blank rows were skipped above.
            if (!TryNum(row.Cells[0].Value, out var from) || !TryNum(row.Cells[1].Value, out var to))
            { error = $"挡墙第 {walls.Count + 1} 行桩号不是数字"; return false; }
            // 桩号两格都是 0 的空行先跳过
            if (Math.Abs(from) < 1e-9 && Math.Abs(to) < 1e-9) continue;
            // Top width must be positive. Height and foundation fall back to 0 on bad input, and
            // negatives are clamped to 0; per the tip text a height of 0 means the height follows
            // cut and fill.
            if (!TryNum(row.Cells[4].Value, out var top) || top <= 0) { error = $"挡墙第 {walls.Count + 1} 行顶宽必须大于 0"; return false; }
            _ = TryNum(row.Cells[5].Value, out var height);
            _ = TryNum(row.Cells[6].Value, out var foundation);
            walls.Add(new RetainingWallRecord
            {
                FromStation = from, ToStation = to,
                Side = ParseWallSide(Convert.ToString(row.Cells[2].Value)),
                WallType = ParseWallType(Convert.ToString(row.Cells[3].Value)),
                TopWidth = top, Height = Math.Max(0, height), FoundationDepth = Math.Max(0, foundation),
            });
        }

        // FindProblems checks the walls against each other, for example overlapping station
        // ranges; only its first message is reported.
        var problems = RetainingWalls.FindProblems(walls);
        if (problems.Count > 0) { error = problems[0]; return false; }
        return true;
    }

    private bool TryCollectPavement(out PavementStructure pavement, out string? error)
    {
        // Assigned before parsing so callers such as RecalcExtras can read TotalThickness even
        // when this method fails.
        pavement = new PavementStructure();
        error = null;
        // All three boxes must parse. A null box (page not built) also reaches TryDouble as an
        // empty string and fails.
        if (!TryDouble(_surfaceBox?.Text, out var surface) || !TryDouble(_baseBox?.Text, out var basePart) || !TryDouble(_subbaseBox?.Text, out var subbase))
        { error = "结构层厚度不是数字（留空按 0）"; return false; }
        // Negative thicknesses are clamped to 0 before PavementStructure.Validate sees them.
        pavement = new PavementStructure { SurfaceThickness = Math.Max(0, surface), BaseThickness = Math.Max(0, basePart), SubbaseThickness = Math.Max(0, subbase) };
        var problem = pavement.Validate();
        if (problem is not null) { error = problem; return false; }
        return true;
    }

    /// <summary>
    /// Matching is case-sensitive after trimming: "左侧" or "L" give Left, while "Left" or "双侧" (the
    /// AddWallRow default) fall to Both.
    /// </summary>
    private static WallSide ParseWallSide(string? text) => (text ?? string.Empty).Trim() switch
    {
        "左侧" or "left" or "L" or "左" => WallSide.Left,
        "右侧" or "right" or "R" or "右" => WallSide.Right,
        _ => WallSide.Both,
    };

    /// <summary>
    /// "仰斜" and "俯斜" map to the two inclined types; everything else, including the default "垂直", is
    /// Vertical.
    /// </summary>
    private static WallType ParseWallType(string? text) => (text ?? string.Empty).Trim() switch
    {
        "仰斜" or "raking" => WallType.RakingBackward,
        "俯斜" or "overhanging" => WallType.OverhangingForward,
        _ => WallType.Vertical,
    };

    private void AddWallRow()
    {
        // Default stations 0 and 0 keep the new row out of collection until stations are entered.
        // Top width 1 already satisfies the > 0 rule, and foundation starts at 0.5.
        var index = _wallGrid.Rows.Add();
        var row = _wallGrid.Rows[index];
        row.Cells[0].Value = "0";
        row.Cells[1].Value = "0";
        row.Cells[2].Value = "双侧";
        row.Cells[3].Value = "垂直";
        row.Cells[4].Value = "1";
        row.Cells[5].Value = "0";
        row.Cells[6].Value = "0.5";
        // Each cell assignment above already fires CellValueChanged; the explicit RecalcExtras
        // ensures the summary reflects the finished row.
        _wallGrid.CurrentCell = row.Cells[0];
        RecalcExtras();
    }

    private Control BuildGridHost(DataGridView grid, string hint)
    {
        var host = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = SystemColors.Window, Padding = new Padding(30, 2, 0, 4) };
        // The lambdas capture the grid passed in, so one host builder serves the curve, profile
        // and break tables.
        host.Controls.Add(MiniButton("＋ 加一行", 84, () => AddRow(grid)));
        host.Controls.Add(MiniButton("－ 删选中", 84, () => RemoveSelected(grid)));
        host.Controls.Add(MiniButton("↑ 上移", 64, () => MoveRow(grid, -1)));
        host.Controls.Add(MiniButton("↓ 下移", 64, () => MoveRow(grid, +1)));
        host.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(12, 8, 0, 0), Font = new Font("Microsoft YaHei UI", 8.5F) });
        return host;
    }

    private Control BuildHintBar(string hint)
    {
        var host = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, BackColor = SystemColors.Window, Padding = new Padding(6, 4, 0, 4) };
        host.Controls.Add(new Label { Text = hint, AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(2, 4, 0, 0), Font = new Font("Microsoft YaHei UI", 8.5F) });
        return host;
    }

    /// <summary>
    /// Flat, light-grey button with a 26-pixel height; the action is wrapped in a click handler so
    /// callers pass plain lambdas.
    /// </summary>
    private static Button MiniButton(string text, int width, Action action)
    {
        var button = new Button { Text = text, Width = width, Height = 26, Margin = new Padding(0, 2, 6, 2) };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(250, 250, 250);
        button.ForeColor = Color.FromArgb(50, 50, 50);
        button.Font = new Font("Microsoft YaHei UI", 8.5F);
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        button.FlatAppearance.BorderSize = 1;
        button.Click += (_, _) => action();
        return button;
    }

    private static void AddRow(DataGridView grid)
    {
        // Column 0 gets the 1-based row number, and every editable column gets "0". Read-only
        // derived columns stay empty until the owning Recalc fills them, and each "0" written
        // fires that grid's change handler.
        var index = grid.Rows.Add();
        grid.Rows[index].Cells[0].Value = (index + 1).ToString(CultureInfo.InvariantCulture);
        for (var column = 1; column < grid.ColumnCount; column++)
            if (!grid.Columns[column].ReadOnly) grid.Rows[index].Cells[column].Value = "0";
        // Focus moves to the first data column so the user can type the X or station straight
        // away.
        grid.CurrentCell = grid.Rows[index].Cells[1];
    }

    private static void RemoveSelected(DataGridView grid)
    {
        // CurrentRow is null when the grid is empty, so the button does nothing then.
        if (grid.CurrentRow is null) return;
        grid.Rows.Remove(grid.CurrentRow);
        // Remaining rows are renumbered 1..n in column 0 so the index column stays contiguous
        // after the removal.
        for (var i = 0; i < grid.Rows.Count; i++)
            grid.Rows[i].Cells[0].Value = (i + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static void MoveRow(DataGridView grid, int direction)
    {
        var row = grid.CurrentRow;
        if (row is null) return;
        // A move that would leave the grid is ignored. In three rows, moving the first up gives -1
        // and the last down gives 3 (≥ Count), and both return.
        var target = row.Index + direction;
        if (target < 0 || target >= grid.Rows.Count) return;
        // The same row object is removed and reinserted at the target, keeping its cell values;
        // focus follows it to column 1.
        grid.Rows.Remove(row);
        grid.Rows.Insert(target, row);
        grid.CurrentCell = grid.Rows[target].Cells[1];
        for (var i = 0; i < grid.Rows.Count; i++)
            grid.Rows[i].Cells[0].Value = (i + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rows come only from code, because AllowUserToAddRows is false. No placeholder new row
    /// exists, so the IsNewRow checks elsewhere never match for these grids.
    /// </summary>
    private static DataGridView CreateGrid(string[] headers, int[] readOnlyColumns, bool indexColumnReadOnly = true)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
            BackgroundColor = Color.FromArgb(249, 250, 251),
            BorderStyle = BorderStyle.None,
            ColumnHeadersHeight = 30,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            GridColor = Color.FromArgb(228, 228, 228),
            EnableHeadersVisualStyles = false,
        };
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(240, 244, 248),
            ForeColor = Color.FromArgb(50, 50, 50),
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleCenter,
            SelectionBackColor = Color.FromArgb(240, 244, 248),
            SelectionForeColor = Color.FromArgb(50, 50, 50),
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = new Font("Microsoft YaHei UI", 9F),  // Mono's grid does not fill a missing font from the control
            SelectionBackColor = Color.FromArgb(210, 232, 252),
            SelectionForeColor = Color.Black,
            Padding = new Padding(2, 0, 2, 0),
        };
        grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(250, 251, 252),
            SelectionBackColor = Color.FromArgb(210, 232, 252),
            SelectionForeColor = Color.Black,
        };
        grid.RowTemplate.Height = 24;

        for (var i = 0; i < headers.Length; i++)
        {
            // Read-only means listed or, when indexColumnReadOnly, column 0. For the curve grid
            // that is columns 0, 5, 6 and 7.
            var readOnly = readOnlyColumns.Contains(i) || (indexColumnReadOnly && i == 0);
            var column = new DataGridViewTextBoxColumn
            {
                HeaderText = headers[i],
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                Width = indexColumnReadOnly && i == 0 ? 48 : 110,
            };
            if (readOnly)
            {
                column.DefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
                column.DefaultCellStyle.ForeColor = Color.FromArgb(90, 90, 90);
            }
            column.DefaultCellStyle.Alignment = indexColumnReadOnly && i == 0
                ? DataGridViewContentAlignment.MiddleCenter
                : DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(column);
        }
        return grid;
    }

    private Control BuildBottomBar()
    {
        var bar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = SystemColors.Window,
        };
        // Two auto-sized rows: the status text on top and the settings and buttons below.
        bar.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        bar.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _statusLabel = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(90, 90, 90),
            Font = new Font("Microsoft YaHei UI", 8.5F),
            Padding = new Padding(2, 2, 0, 4),
            Text = "—",
        };
        bar.Controls.Add(_statusLabel, 0, 0);

        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(row, 0, 1);
        // Start at 1 mm and 20 m; FillForm and ClearForm overwrite both with stored or default
        // values.
        _toleranceBox = AddField(row, "折线容差(mm)", 56);
        _toleranceBox.Text = "1";
        _maxSegmentBox = AddField(row, "最大段长(m)", 56);
        _maxSegmentBox.Text = "20";
        _splineCheck = new CheckBox { Text = "生成样条显示线", AutoSize = true, Padding = new Padding(8, 6, 0, 0) };
        row.Controls.Add(_splineCheck);

        var applyButton = new Button { Text = "应用并重建", Width = 108, Height = 28 };
        applyButton.Click += (_, _) => Apply();
        row.Controls.Add(applyButton);

        var reloadButton = new Button { Text = "重新加载", Width = 88, Height = 28 };
        // Reload re-reads the stored record, dropping unsaved edits in the form.
        reloadButton.Click += (_, _) => LoadSelected();
        row.Controls.Add(reloadButton);

        var exportButton = new Button { Text = "导出三张表", Width = 108, Height = 28 };
        exportButton.Click += (_, _) => ExportTables();
        row.Controls.Add(exportButton);

        return bar;
    }

    /// <summary>重读当前图纸里的全部线路。</summary>
    public void ReloadAll()
    {
        // The list is rebuilt from what the drawing stores. With no active document nothing
        // changes.
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        if (db is null) return;

        var lines = AlignmentStore.ReadAll(db);
        _loading = true;
        try
        {
            // The previous selection is remembered by Id so the same line stays selected after the
            // list is rebuilt.
            var previous = _lineSelector.SelectedItem as LineItem;
            _lineSelector.Items.Clear();
            foreach (var record in lines)
                _lineSelector.Items.Add(new LineItem(record.Id, record.Name));

            // An empty drawing resets the form to defaults. The return still passes through
            // finally, so _loading is cleared and LoadSelected is skipped.
            if (_lineSelector.Items.Count == 0)
            {
                Status("本图还没有线路参数，点「新建」开始", false);
                ClearForm();
                return;
            }

            // FindIndex gives -1 when the previous line no longer exists, for example after
            // deletion, and Math.Max turns that into the first item.
            var index = previous is null ? 0 : Math.Max(0, _lineSelector.Items.Cast<LineItem>().ToList().FindIndex(item => item.Id == previous.Id));
            // This fires SelectedIndexChanged, but _loading blocks it; the explicit LoadSelected
            // below then loads exactly once.
            _lineSelector.SelectedIndex = index;
        }
        finally { _loading = false; }

        LoadSelected();
    }

    private void LoadSelected()
    {
        // With nothing selected the form is reset rather than left showing a previous line.
        if (_lineSelector.SelectedItem is not LineItem item) { ClearForm(); return; }
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        if (db is null) return;

        // On a read failure the form keeps whatever it showed before, and only the status line
        // reports the error.
        if (!AlignmentStore.TryRead(db, item.Id, out var record, out var error))
        { Status("读取失败：" + error, true); return; }

        FillForm(record);
        Status("已加载：" + record.Name, false);
    }

    private void FillForm(AlignmentRecord record)
    {
        _loading = true;
        try
        {
            // Number drops trailing zeros: 1250.500 with three digits shows "1250.5" and 3.0 shows
            // "3".
            _startStationBox.Text = Number(record.StartStation, 3);
            _startXBox.Text = Number(record.StartX, 3);
            _startYBox.Text = Number(record.StartY, 3);
            _azimuthBox.Text = Number(AlignmentMath.RadToDeg(record.StartAzimuth), 6);
            _profileElevationBox.Text = Number(record.ProfileStartElevation, 3);
            _tailBox.Text = Number(record.TailLength, 3);
            // Stored metres are shown as millimetres: 0.001 becomes "1".
            _toleranceBox.Text = Number(record.ChordTolerance * 1000, 3);
            _maxSegmentBox.Text = Number(record.MaxSegment, 3);
            _splineCheck.Checked = record.WantSpline;

            _curvesGrid.Rows.Clear();
            // Derived T, L and E cells start empty and are filled by RecalcCurves after loading
            // finishes.
            foreach (var curve in record.Curves)
                _curvesGrid.Rows.Add(
                    (_curvesGrid.Rows.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Number(curve.X, 3), Number(curve.Y, 3), Number(curve.Radius, 3), Number(curve.Spiral, 3), "", "", "");

            _profileGrid.Rows.Clear();
            foreach (var vpi in record.Profile)
                _profileGrid.Rows.Add(
                    (_profileGrid.Rows.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Number(vpi.Station, 3), Number(vpi.Elevation, 3), Number(vpi.Radius, 3), "", "");

            _breaksGrid.Rows.Clear();
            foreach (var brk in record.Breaks)
                _breaksGrid.Rows.Add(
                    (_breaksGrid.Rows.Count + 1).ToString(CultureInfo.InvariantCulture),
                    Number(brk.NewStation, 3), Number(brk.OldStation, 3), "", "");

            // The super grid needs the built geometry to get each PI's index, turn and radius.
            // Values from the record are placed by CurveIndex.
            FillSuperGrid(record.BuildHorizontal(out _), record);
            FillDrain(record);

            Renumber(_curvesGrid);
            Renumber(_profileGrid);
            Renumber(_breaksGrid);
        }
        finally { _loading = false; }

        // With _loading cleared, each table is recalculated once. RecalcCurves also runs
        // SyncSuperGrid, which reads back the just-filled super grid and rebuilds it with the same
        // text.
        RecalcCurves();
        RecalcProfile();
        RecalcBreaks();
        RecalcExtras();
    }

    /// <summary>把线路记录里的边沟/防护设施铺到那一排输入里。</summary>
    private void FillDrain(AlignmentRecord record)
    {
        if (_ditchCheck is null) return;
        var ditch = record.Ditch;
        // The ditch box is ticked only when a ditch exists and is enabled; otherwise its fields
        // still receive defaults.
        _ditchCheck.Checked = ditch is not null && ditch.Enabled;
        _ditchShapeBox.SelectedIndex = ditch is null ? 0 : ditch.Shape == DitchShape.Rectangular ? 1 : ditch.Shape == DitchShape.Triangular ? 2 : 0;
        // Missing values fall back to the same defaults ClearDrain uses. A stored depth of 0 shows
        // as 0.6, so ticking the box later passes the depth > 0 rule.
        _ditchBottomBox.Text = Number(ditch?.BottomWidth ?? 0.6, 3);
        _ditchDepthBox.Text = Number(ditch is null || ditch.Depth <= 1e-9 ? 0.6 : ditch.Depth, 3);
        _ditchInnerBox.Text = Number(ditch?.InnerSlope ?? 1, 3);
        _ditchOuterBox.Text = Number(ditch?.OuterSlope ?? 1, 3);
        _ditchGapBox.Text = Number(ditch?.ShoulderGap ?? 0, 3);

        var pavement = record.Pavement ?? new PavementStructure();
        _surfaceBox.Text = Number(pavement.SurfaceThickness, 3);
        _baseBox.Text = Number(pavement.BaseThickness, 3);
        _subbaseBox.Text = Number(pavement.SubbaseThickness, 3);

        // Side and type are written as display names, which ParseWallSide and ParseWallType read
        // back when the walls are collected.
        _wallGrid.Rows.Clear();
        foreach (var wall in record.RetainingWalls ?? new List<RetainingWallRecord>())
            _wallGrid.Rows.Add(
                Number(wall.FromStation, 3), Number(wall.ToStation, 3),
                RetainingWallRecord.SideName(wall.Side), RetainingWallRecord.TypeName(wall.WallType),
                Number(wall.TopWidth, 3), Number(wall.Height, 3), Number(wall.FoundationDepth, 3));
    }

    /// <summary>
    /// Resets the drainage page to its defaults and empties the wall table; it does nothing if the
    /// page was never built.
    /// </summary>
    private void ClearDrain()
    {
        if (_ditchCheck is null) return;
        _ditchCheck.Checked = false;
        _ditchShapeBox.SelectedIndex = 0;
        _ditchBottomBox.Text = "0.6";
        _ditchDepthBox.Text = "0.6";
        _ditchInnerBox.Text = "1";
        _ditchOuterBox.Text = "1";
        _ditchGapBox.Text = "0";
        _surfaceBox.Text = "0";
        _baseBox.Text = "0";
        _subbaseBox.Text = "0";
        _wallGrid.Rows.Clear();
        if (_extrasLabel is not null) _extrasLabel.Text = "—";
    }

    /// <summary>
    /// Defaults match what CreateNew stores for a new line: origin at 0,0, azimuth 0 and start
    /// elevation 100.
    /// </summary>
    private void ClearForm()
    {
        _startStationBox.Text = "0";
        _startXBox.Text = "0";
        _startYBox.Text = "0";
        _azimuthBox.Text = "0";
        _profileElevationBox.Text = "100";
        _tailBox.Text = "0";
        _toleranceBox.Text = "1";
        _maxSegmentBox.Text = "20";
        _splineCheck.Checked = false;
        _curvesGrid.Rows.Clear();
        _profileGrid.Rows.Clear();
        _breaksGrid.Rows.Clear();
        _superGrid.Rows.Clear();
        ClearDrain();
    }

    private void CreateNew()
    {
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        if (db is null) return;

        // The suggested id is "line" plus the first free number: with line1, line2 and line4
        // stored, it proposes line3.
        var existing = AlignmentStore.ReadAll(db).Select(record => record.Id).ToList();
        var index = 1;
        while (existing.Contains("line" + index)) index++;

        using var dialog = new LineNameDialog("线路 " + index, "line" + index);
        // The dialog may change the suggested name and id; cancelling stores nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var record = new AlignmentRecord
        {
            Id = dialog.LineId,
            Name = dialog.LineName,
            StartStation = 0,
            StartX = 0, StartY = 0, StartAzimuth = 0,
            ProfileStartElevation = 100,
            // 起手两个交点：一个带缓和曲线的弯 + 一个不设曲线的末点用来定向
            Curves = new List<AlignmentPiRecord>
            {
                new() { X = 0, Y = 300, Radius = 500, Spiral = 80 },
                new() { X = 150, Y = 560, Radius = 0, Spiral = 0 },
            },
            Profile = new List<VerticalPiRecord>(),
        };

        // Committed before ReloadAll so the reload finds the new line and selects it.
        using (Application.DocumentManager.GetDocument(db).LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            AlignmentStore.Write(tr, db, record);
            tr.Commit();
        }
        ReloadAll();
    }

    private void DeleteSelected()
    {
        if (_lineSelector.SelectedItem is not LineItem item) return;
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        if (db is null) return;

        // Only the stored parameters are removed, as the prompt says; entities already in the
        // drawing stay.
        if (MessageBox.Show(this, $"确定删除线路「{item.Name}」的参数？图上的线不会被删除。", "删除线路",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

        using (Application.DocumentManager.GetDocument(db).LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            AlignmentStore.Remove(tr, db, item.Id);
            tr.Commit();
        }
        ReloadAll();
    }

    private void Apply()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        if (_lineSelector.SelectedItem is not LineItem item)
        { Status("先选择或新建一条线路", true); return; }

        // Validation errors go both to the status line and to a warning box, and nothing in the
        // drawing is touched.
        if (!TryCollect(item, out var record, out var error))
        { Status(error, true); MessageBox.Show(this, error, "参数有误", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        try
        {
            // A panel outside a command must lock the document before writing to its database; the
            // lock spans the whole transaction.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Rebuild and Write share one transaction. On a build failure, Abort rolls back
                // any partial entities and the record is not stored.
                if (!AlignmentBuilder.Rebuild(tr, doc.Database, record, out var buildError))
                {
                    tr.Abort();
                    Status("重建失败：" + buildError, true);
                    MessageBox.Show(this, "重建失败：" + buildError, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // 重建成功后把参数写回图纸
                AlignmentStore.Write(tr, doc.Database, record);
                tr.Commit();
            }
        }
        catch (Exception ex)
        {
            Status("异常：" + ex.Message, true);
            MessageBox.Show(this, ex.Message, "应用失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Status("已应用并重建：" + record.Name, false);
        // Reloading re-reads the stored record, so the form shows what was actually saved.
        ReloadAll();
    }

    /// <summary>把网格里的内容读成一条 <see cref="AlignmentRecord"/>，顺手校验平曲线能否成立。</summary>
    private bool TryCollect(LineItem item, out AlignmentRecord? record, out string? error)
    {
        // Checks run in form order and the first failure returns with its message.
        record = null;
        error = null;

        // Start fields only need to parse; the tail may be any number here.
        if (!TryDouble(_startStationBox.Text, out var startStation)) { error = "起点桩号不是数字"; return false; }
        if (!TryDouble(_startXBox.Text, out var startX)) { error = "起点 X 不是数字"; return false; }
        if (!TryDouble(_startYBox.Text, out var startY)) { error = "起点 Y 不是数字"; return false; }
        if (!TryDouble(_azimuthBox.Text, out var azimuthDeg)) { error = "起点方位角不是数字"; return false; }
        if (!TryDouble(_profileElevationBox.Text, out var profileElevation)) { error = "起点高程不是数字"; return false; }
        if (!TryDouble(_tailBox.Text, out var tail)) { error = "末端直线长度不是数字"; return false; }
        // Tolerance (mm) and maximum segment (m) must be strictly positive; zero is rejected.
        if (!TryDouble(_toleranceBox.Text, out var toleranceMm) || toleranceMm <= 0) { error = "折线容差必须是正数（mm）"; return false; }
        if (!TryDouble(_maxSegmentBox.Text, out var maxSegment) || maxSegment <= 0) { error = "最大段长必须是正数（m）"; return false; }

        var curves = new List<AlignmentPiRecord>();
        foreach (DataGridViewRow row in _curvesGrid.Rows)
        {
            if (row.IsNewRow) continue;
            // A row with blank X is skipped. AddRow fills "0", so only a row the user cleared
            // counts as blank.
            if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[ColCurveX].Value))) continue;   // 空行跳过

            if (!TryDouble(Convert.ToString(row.Cells[ColCurveX].Value), out var x) ||
                !TryDouble(Convert.ToString(row.Cells[ColCurveY].Value), out var y))
            { error = $"第 {curves.Count + 1} 行坐标不是数字"; return false; }
            // Radius 0 means no curve at that PI and spiral 0 means no transition; only negatives
            // are rejected.
            if (!TryDouble(Convert.ToString(row.Cells[ColCurveR].Value), out var radius) || radius < 0)
            { error = $"第 {curves.Count + 1} 行半径必须 ≥ 0"; return false; }
            if (!TryDouble(Convert.ToString(row.Cells[ColCurveLs].Value), out var spiral) || spiral < 0)
            { error = $"第 {curves.Count + 1} 行缓和曲线长必须 ≥ 0"; return false; }

            curves.Add(new AlignmentPiRecord { X = x, Y = y, Radius = radius, Spiral = spiral });
        }
        // The last PI only fixes the final direction, so fewer than two cannot define a route.
        if (curves.Count < 2) { error = "平曲线至少要有两个交点（最后一个用于定向）"; return false; }

        var profile = new List<VerticalPiRecord>();
        foreach (DataGridViewRow row in _profileGrid.Rows)
        {
            if (row.IsNewRow) continue;
            if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[ColProfileStation].Value))) continue;

            if (!TryDouble(Convert.ToString(row.Cells[ColProfileStation].Value), out var station) ||
                !TryDouble(Convert.ToString(row.Cells[ColProfileElev].Value), out var elevation))
            { error = $"纵曲线第 {profile.Count + 1} 行桩号/高程不是数字"; return false; }
            if (!TryDouble(Convert.ToString(row.Cells[ColProfileR].Value), out var curveRadius) || curveRadius < 0)
            { error = $"纵曲线第 {profile.Count + 1} 行半径必须 ≥ 0"; return false; }

            profile.Add(new VerticalPiRecord { Station = station, Elevation = elevation, Radius = curveRadius });
        }

        var breaks = new List<StationBreakRecord>();
        // Both station cells must parse in every row, even a row that will be skipped below.
        foreach (DataGridViewRow row in _breaksGrid.Rows)
        {
            // 两格都是 0 的空行跳过
            if (!TryNum(row.Cells[ColBreakNew].Value, out var newStation) ||
                !TryNum(row.Cells[ColBreakOld].Value, out var oldStation))
            { error = $"断链第 {breaks.Count + 1} 行桩号不是数字"; return false; }
            // A 0 and 0 row (the AddRow default) is skipped, and equal nonzero stations are
            // rejected. For example, new 1200 against old 1180 stores a break of +20.
            if (Math.Abs(newStation) < 1e-9 && Math.Abs(oldStation) < 1e-9) continue;
            if (Math.Abs(newStation - oldStation) < 1e-9)
            { error = $"断链第 {breaks.Count + 1} 行新老桩号相同，没有断链意义"; return false; }

            breaks.Add(new StationBreakRecord { NewStation = newStation, OldStation = oldStation });
        }

        // —— 超高 / 加宽 ——
        // 空白 = 不设；加宽填的既不是数字也不是「自动」就当场拦下来
        var superElevations = new List<SuperElevationRecord>();
        var widenings = new List<WideningRecord>();
        foreach (DataGridViewRow row in _superGrid.Rows)
        {
            if (row.IsNewRow) continue;
            // Rows whose index cell is not a positive integer are skipped; the index comes from
            // the geometry, not the row position.
            if (!int.TryParse(Convert.ToString(row.Cells[ColSuperIndex].Value), out var curveIndex) || curveIndex < 1) continue;

            var rateText = (Convert.ToString(row.Cells[ColSuperRate].Value) ?? string.Empty).Trim();
            // An empty or unparsable rate means no superelevation. Rates beyond ±15 are rejected,
            // and 0 is not stored; -4 is kept as reverse superelevation.
            if (rateText.Length > 0 && TryDouble(rateText, out var rate))
            {
                if (Math.Abs(rate) > 15) { error = $"超高第 {curveIndex} 行：横坡 {rate}% 超出合理范围（|i| ≤ 15%）"; return false; }
                // Bad runoff or lead-in text becomes 0 and negatives are clamped. Per the hint, a
                // transition length of 0 means the full spiral length.
                _ = TryDouble(Convert.ToString(row.Cells[ColSuperRunoff].Value), out var runoff);
                _ = TryDouble(Convert.ToString(row.Cells[ColSuperLeadIn].Value), out var leadIn);
                if (Math.Abs(rate) > 1e-9) superElevations.Add(new SuperElevationRecord { CurveIndex = curveIndex, Rate = rate, RunoffLength = Math.Max(0, runoff), LeadIn = Math.Max(0, leadIn) });
            }

            var widenText = (Convert.ToString(row.Cells[ColSuperWiden].Value) ?? string.Empty).Trim();
            // An empty widening cell ends the row. "自动" or "auto" store Width 0, which
            // FillSuperGrid shows as "自动" again on reload.
            if (widenText.Length == 0) continue;
            var auto = string.Equals(widenText, "自动", StringComparison.OrdinalIgnoreCase) || string.Equals(widenText, "auto", StringComparison.OrdinalIgnoreCase);
            var width = 0.0;
            if (!auto && !TryDouble(widenText, out width)) { error = $"加宽第 {curveIndex} 行不是数字也不是「自动」"; return false; }
            // A numeric width must lie within 0..10 m; the automatic case keeps width 0 and
            // passes.
            if (width < 0 || width > 10) { error = $"加宽第 {curveIndex} 行：{width} m 超出合理范围（0~10 m）"; return false; }
            _ = TryDouble(Convert.ToString(row.Cells[ColSuperWidenRunoff].Value), out var widenRunoff);
            widenings.Add(new WideningRecord { CurveIndex = curveIndex, Width = width, TransitionLength = Math.Max(0, widenRunoff) });
        }

        // —— 排水与防护 ——
        if (!TryCollectDitch(out var ditch, out var drainError))
        { error = drainError; return false; }
        if (!TryCollectWalls(out var walls, out var wallError))
        { error = wallError; return false; }
        if (!TryCollectPavement(out var pavement, out var pavementError))
        { error = pavementError; return false; }

        // 挡墙区间不能超出线路自身长度
        if (curves.Count >= 2)
        {
            // The horizontal geometry is built once to get EndStation. A wall ending more than
            // 1e-6 past it is rejected; if the build fails, this check is skipped and the
            // BuildHorizontal call below reports the error.
            var built = HorizontalAlignment.FromPi(startStation, new Pt2(startX, startY), AlignmentMath.DegToRad(azimuthDeg),
                curves.ConvertAll(curve => new AlignmentPi(new Pt2(curve.X, curve.Y), curve.Radius, curve.Spiral)), tail, out _);
            if (built is not null)
                foreach (var wall in walls)
                    if (wall.ToStation > built.EndStation + 1e-6)
                    { error = $"挡墙 {AlignmentMath.FormatStation(wall.FromStation)}~{AlignmentMath.FormatStation(wall.ToStation)} 超出线路终点 {AlignmentMath.FormatStation(built.EndStation)}"; return false; }
        }

        // The stored version of this line is read so the new record keeps its DisplayHandle and
        // AuxHandles. Without one, they start empty.
        var existing = Application.DocumentManager.MdiActiveDocument is null ? null
            : AlignmentStore.TryRead(Application.DocumentManager.MdiActiveDocument.Database, item.Id, out var old, out _) ? old : null;

        record = new AlignmentRecord
        {
            Id = item.Id,
            Name = item.Name,
            StartStation = startStation,
            StartX = startX,
            StartY = startY,
            StartAzimuth = AlignmentMath.DegToRad(azimuthDeg),
            ProfileStartElevation = profileElevation,
            TailLength = tail,
            Curves = curves,
            Profile = profile,
            Breaks = breaks,
            SuperElevations = superElevations,
            Widenings = widenings,
            Ditches = ditch is null ? new List<RoadDitch>() : new List<RoadDitch> { ditch },
            RetainingWalls = walls,
            Pavement = pavement,
            ChordTolerance = toleranceMm / 1000.0,
            MaxSegment = maxSegment,
            WantSpline = _splineCheck.Checked,
            DisplayHandle = existing?.DisplayHandle ?? string.Empty,
            AuxHandles = existing?.AuxHandles ?? new List<string>(),
        };

        // 顺手算一下，把线型/参数矛盾在这里抓住
        if (record.BuildHorizontal(out var buildError) is null)
        { error = "平曲线参数不成立：" + buildError; return false; }

        return true;
    }

    /// <summary>把当前线路按三张表导出，并列出导出的文件。</summary>
    private void ExportTables()
    {
        // Export works from the stored record, so unsaved edits in the form are not exported.
        if (_lineSelector.SelectedItem is not LineItem item) return;
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        if (db is null) return;

        if (!AlignmentStore.TryRead(db, item.Id, out var record, out var error))
        { Status("读取失败：" + error, true); return; }

        // Success is judged only by writeError being empty; the count and folder go to the status
        // line and the file list to a message box.
        var exported = AlignmentExport.WriteAll(record, out var baseDirectory, out var writeError);
        if (!string.IsNullOrEmpty(writeError))
        { Status("导出失败：" + writeError, true); return; }

        Status($"已导出 {exported.Count} 张表到 {baseDirectory}", false);
        MessageBox.Show(this, "已导出：\n" + string.Join("\n", exported), "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void RecalcCurves()
    {
        // The early return stops recalculation during programmatic fills; Renumber keeps the index
        // column contiguous before the rows are read.
        if (_loading) return;
        Renumber(_curvesGrid);

        // A null context means a start field or a PI coordinate did not parse, or fewer than two
        // PIs exist. The derived columns are cleared without a status message.
        var context = CollectContext();
        if (context is null) { ClearReadOnly(_curvesGrid, ColCurveT, ColCurveL, ColCurveE); return; }

        var alignment = HorizontalAlignment.FromPi(context.Value.startStation, context.Value.start, context.Value.azimuth,
            context.Value.pis, context.Value.tail, out var error);
        if (alignment is null)
        {
            ClearReadOnly(_curvesGrid, ColCurveT, ColCurveL, ColCurveE);
            SetStatus("参数不成立：" + error, true);
            return;
        }

        // Rows and built curves are paired by position. PIs without a curve show "—" instead of
        // numbers.
        for (var i = 0; i < _curvesGrid.Rows.Count && i < alignment.Curves.Count; i++)
        {
            var curve = alignment.Curves[i];
            var row = _curvesGrid.Rows[i];
            row.Cells[ColCurveT].Value = curve.HasCurve ? Num(curve.Tangent, 3) : "—";
            row.Cells[ColCurveL].Value = curve.HasCurve ? Num(curve.CurveLength, 3) : "—";
            row.Cells[ColCurveE].Value = curve.HasCurve ? Num(curve.External, 3) : "—";
        }

        // Rebuilds the super grid so it always has one row per PI, carrying entered values by PI
        // index.
        SyncSuperGrid(alignment);

        // The break total uses the format +0.###;-0.###;0, so it shows +20, -5.5 or 0.
        var deltaShift = SumBreakDelta();
        var superRows = CountSuperRows();
        SetStatus($"全长 {alignment.TotalLength:0.###} m\u3000曲线段 {alignment.TotalCurveLength:0.###} m\u3000" +
                  $"交点 {alignment.Curves.Count}\u3000断链 {_breaksGrid.Rows.Count} 处（{deltaShift:+0.###;-0.###;0} m）" +
                  (superRows > 0 ? $"\u3000超高 {superRows} 处" : ""),
            isError: false);
    }

    /// <summary>
    /// Every profile row must parse. One bad station or elevation clears all derived T and E cells.
    /// </summary>
    private void RecalcProfile()
    {
        if (_loading) return;
        Renumber(_profileGrid);

        var vpis = new List<VerticalPi>();
        foreach (DataGridViewRow row in _profileGrid.Rows)
        {
            if (!TryNum(row.Cells[ColProfileStation].Value, out var station) ||
                !TryNum(row.Cells[ColProfileElev].Value, out var elevation))
            { ClearReadOnly(_profileGrid, ColProfileT, ColProfileE); return; }

            _ = TryNum(row.Cells[ColProfileR].Value, out var curveRadius);
            vpis.Add(new VerticalPi(station, elevation, Math.Max(0, curveRadius)));
        }

        if (vpis.Count == 0) { ClearReadOnly(_profileGrid, ColProfileT, ColProfileE); return; }

        // Unparsable start elevation or station fall back to 0 so derived values can still be
        // shown while the user types.
        if (!TryNum(_profileElevationBox.Text, out var startElevation)) startElevation = 0;
        if (!TryNum(_startStationBox.Text, out var startStation)) startStation = 0;

        // A tail of 0 is passed because only the curve tangents and externals are needed here.
        var profile = VerticalAlignment.FromPi(startStation, startElevation, vpis, 0, out _);
        if (profile is null) { ClearReadOnly(_profileGrid, ColProfileT, ColProfileE); return; }

        for (var i = 0; i < _profileGrid.Rows.Count && i < profile.Curves.Count; i++)
        {
            var curve = profile.Curves[i];
            var row = _profileGrid.Rows[i];
            row.Cells[ColProfileT].Value = curve.HasCurve ? Num(curve.Tangent, 3) : "—";
            // E gets four decimals, one more than T, because vertical externals are usually small.
            row.Cells[ColProfileE].Value = curve.HasCurve ? Num(curve.External, 4) : "—";
        }
    }

    /// <summary>超高/加宽各列读成一张表，按交点序号索引。</summary>
    private Dictionary<int, SuperRowValue> ReadSuperRows()
    {
        // Cells are kept as raw text keyed by PI index; if two rows carry the same index, the
        // later row wins.
        var map = new Dictionary<int, SuperRowValue>();
        if (_superGrid is null) return map;
        foreach (DataGridViewRow row in _superGrid.Rows)
        {
            if (row.IsNewRow) continue;
            if (!int.TryParse(Convert.ToString(row.Cells[ColSuperIndex].Value), out var index)) continue;
            map[index] = new SuperRowValue
            {
                Rate = Convert.ToString(row.Cells[ColSuperRate].Value) ?? string.Empty,
                Runoff = Convert.ToString(row.Cells[ColSuperRunoff].Value) ?? string.Empty,
                LeadIn = Convert.ToString(row.Cells[ColSuperLeadIn].Value) ?? string.Empty,
                Widen = Convert.ToString(row.Cells[ColSuperWiden].Value) ?? string.Empty,
                WidenRunoff = Convert.ToString(row.Cells[ColSuperWidenRunoff].Value) ?? string.Empty,
            };
        }
        return map;
    }

    /// <summary>按线路记录把超高/加宽表铺出来，每个交点一行。</summary>
    private void FillSuperGrid(HorizontalAlignment? alignment, AlignmentRecord record)
    {
        if (_superGrid is null) return;
        // Lookups from the stored record are keyed by CurveIndex. A runoff or lead-in of 0 becomes
        // a blank cell, matching what TryCollect reads back as 0.
        var rates = new Dictionary<int, string>();
        var runoffs = new Dictionary<int, string>();
        var leadIns = new Dictionary<int, string>();
        var widens = new Dictionary<int, string>();
        var widenRunoffs = new Dictionary<int, string>();
        foreach (var item in record.SuperElevations)
        {
            rates[item.CurveIndex] = Number(item.Rate, 3);
            runoffs[item.CurveIndex] = item.RunoffLength > 1e-9 ? Number(item.RunoffLength, 3) : string.Empty;
            leadIns[item.CurveIndex] = item.LeadIn > 1e-9 ? Number(item.LeadIn, 3) : string.Empty;
        }
        foreach (var item in record.Widenings)
        {
            // A stored width of 0 is the automatic case and is shown as "自动".
            widens[item.CurveIndex] = item.Width > 1e-9 ? Number(item.Width, 3) : "自动";
            widenRunoffs[item.CurveIndex] = item.TransitionLength > 1e-9 ? Number(item.TransitionLength, 3) : string.Empty;
        }

        _loadingSuper = true;
        try
        {
            _superGrid.Rows.Clear();
            if (alignment is null) return;
            // One row per PI of the built geometry, in its order. Stored values whose CurveIndex
            // matches no PI are not shown.
            foreach (var curve in alignment!.Curves)
            {
                var index = _superGrid.Rows.Add();
                var row = _superGrid.Rows[index];
                row.Cells[ColSuperIndex].Value = curve.Index.ToString(CultureInfo.InvariantCulture);
                row.Cells[ColSuperTurn].Value = curve.TurnDescription;
                row.Cells[ColSuperRadius].Value = curve.HasCurve ? Number(curve.Radius, 3) : "—";
                rates.TryGetValue(curve.Index, out var rate);
                runoffs.TryGetValue(curve.Index, out var runoff);
                leadIns.TryGetValue(curve.Index, out var leadIn);
                widens.TryGetValue(curve.Index, out var widen);
                widenRunoffs.TryGetValue(curve.Index, out var widenRunoff);
                row.Cells[ColSuperRate].Value = rate ?? string.Empty;
                row.Cells[ColSuperRunoff].Value = runoff ?? string.Empty;
                row.Cells[ColSuperLeadIn].Value = leadIn ?? string.Empty;
                row.Cells[ColSuperWiden].Value = widen ?? string.Empty;
                row.Cells[ColSuperWidenRunoff].Value = widenRunoff ?? string.Empty;
                // PIs without a curve are greyed out and their superelevation and widening cells
                // blanked, so TryCollect stores nothing for them.
                if (!curve.HasCurve) MarkSuperRowUnusable(row);
            }
        }
        finally { _loadingSuper = false; }
    }

    /// <summary>重算完曲线后，把超高/加宽表跟着交点序号列刷一遍（序号/转角/半径这三列只读）。</summary>
    private void SyncSuperGrid(HorizontalAlignment alignment)
    {
        // Current text is read before the grid is cleared, so entries survive the rebuild. They
        // are keyed by PI index: if a PI is inserted above, index 2's values stay on the new row
        // 2.
        if (_superGrid is null || _loadingSuper) return;
        var saved = ReadSuperRows();

        _loadingSuper = true;
        try
        {
            _superGrid.Rows.Clear();
            foreach (var curve in alignment.Curves)
            {
                var index = _superGrid.Rows.Add();
                var row = _superGrid.Rows[index];
                row.Cells[ColSuperIndex].Value = curve.Index.ToString(CultureInfo.InvariantCulture);
                row.Cells[ColSuperTurn].Value = curve.TurnDescription;
                row.Cells[ColSuperRadius].Value = curve.HasCurve ? Number(curve.Radius, 3) : "—";
                if (saved.TryGetValue(curve.Index, out var value))
                {
                    row.Cells[ColSuperRate].Value = value.Rate;
                    row.Cells[ColSuperRunoff].Value = value.Runoff;
                    row.Cells[ColSuperLeadIn].Value = value.LeadIn;
                    row.Cells[ColSuperWiden].Value = value.Widen;
                    row.Cells[ColSuperWidenRunoff].Value = value.WidenRunoff;
                }
                if (!curve.HasCurve) MarkSuperRowUnusable(row);
            }
        }
        finally { _loadingSuper = false; }
    }

    /// <summary>没曲线的交点没有超高/加宽可设，行变灰，超高/加宽各格清空。</summary>
    private static void MarkSuperRowUnusable(DataGridViewRow row)
    {
        // Only the colour changes; the cells stay editable. Anything typed there is blanked again
        // at the next rebuild.
        row.DefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
        row.DefaultCellStyle.ForeColor = Color.Silver;
        row.Cells[ColSuperRate].Value = string.Empty;
        row.Cells[ColSuperRunoff].Value = string.Empty;
        row.Cells[ColSuperLeadIn].Value = string.Empty;
        row.Cells[ColSuperWiden].Value = string.Empty;
        row.Cells[ColSuperWidenRunoff].Value = string.Empty;
    }

    private int CountSuperRows()
    {
        // Counts rows whose rate parses to something other than 0, the same rule TryCollect uses
        // to store superelevation.
        if (_superGrid is null) return 0;
        var count = 0;
        foreach (DataGridViewRow row in _superGrid.Rows)
        {
            if (row.IsNewRow) continue;
            if (TryNum(row.Cells[ColSuperRate].Value, out var rate) && Math.Abs(rate) > 1e-9) count++;
        }
        return count;
    }

    private void RecalcBreaks()
    {
        if (_loading) return;
        Renumber(_breaksGrid);
        // NaN marks "no earlier row yet", so the first parsable row is never flagged as out of
        // order.
        var previousOld = double.NaN;
        for (var i = 0; i < _breaksGrid.Rows.Count; i++)
        {
            var row = _breaksGrid.Rows[i];
            // Rows with an unparsable station get blank derived cells and do not update
            // previousOld, so the next row is compared with the last good one.
            if (!TryNum(row.Cells[ColBreakNew].Value, out var newStation) ||
                !TryNum(row.Cells[ColBreakOld].Value, out var oldStation))
            { row.Cells[ColBreakKind].Value = ""; row.Cells[ColBreakValue].Value = ""; continue; }

            var delta = newStation - oldStation;
            row.Cells[ColBreakValue].Value = Num(delta, 3);
            // Old stations must rise strictly, within 1e-6. With old stations 1000 then 990, the
            // second row is flagged and shown in red.
            var disordered = !double.IsNaN(previousOld) && oldStation <= previousOld + 1e-6;
            // An order error takes priority over the break kind. Otherwise a zero delta reads as
            // no break, a positive one as long and a negative one as short.
            row.Cells[ColBreakKind].Value = disordered ? "老桩号未递增"
                : Math.Abs(delta) < 1e-9 ? "无断链"
                : delta > 0 ? "长链" : "短链";
            row.DefaultCellStyle.ForeColor = disordered ? Color.Firebrick : Color.Black;
            previousOld = oldStation;
        }
    }

    private double SumBreakDelta()
    {
        // Adds new minus old over every parsable row; 0/0 rows add nothing. For example, +20 and
        // -5.5 sum to 14.5.
        var sum = 0.0;
        foreach (DataGridViewRow row in _breaksGrid.Rows)
            if (TryNum(row.Cells[ColBreakNew].Value, out var n) && TryNum(row.Cells[ColBreakOld].Value, out var o))
                sum += n - o;
        return sum;
    }

    private static void Renumber(DataGridView grid)
    {
        // Writes 1-based positions into column 0; the grid change handlers ignore that column.
        for (var i = 0; i < grid.Rows.Count; i++)
            grid.Rows[i].Cells[0].Value = (i + 1).ToString(CultureInfo.InvariantCulture);
    }

    private static void ClearReadOnly(DataGridView grid, params int[] columns)
    {
        // Blanks the given derived columns in every row; used when the inputs cannot produce
        // geometry.
        foreach (DataGridViewRow row in grid.Rows)
            foreach (var column in columns)
                row.Cells[column].Value = "";
    }

    private (double startStation, Pt2 start, double azimuth, List<AlignmentPi> pis, double tail)? CollectContext()
    {
        // Start station, X, Y and azimuth must all parse or the context is null. The tail falls
        // back to 0.
        if (!TryNum(_startStationBox.Text, out var startStation)) return null;
        if (!TryNum(_startXBox.Text, out var startX)) return null;
        if (!TryNum(_startYBox.Text, out var startY)) return null;
        if (!TryNum(_azimuthBox.Text, out var azimuthDeg)) return null;
        if (!TryNum(_tailBox.Text, out var tail)) tail = 0;

        var pis = new List<AlignmentPi>();
        foreach (DataGridViewRow row in _curvesGrid.Rows)
        {
            if (!TryNum(row.Cells[ColCurveX].Value, out var x)) return null;
            if (!TryNum(row.Cells[ColCurveY].Value, out var y)) return null;
            // Unparsable radius or spiral count as 0 (no curve, no transition), and negatives are
            // clamped, so only coordinates can block the live preview.
            _ = TryNum(row.Cells[ColCurveR].Value, out var radius);
            _ = TryNum(row.Cells[ColCurveLs].Value, out var spiral);

            pis.Add(new AlignmentPi(new Pt2(x, y), Math.Max(0, radius), Math.Max(0, spiral)));
        }
        if (pis.Count < 2) return null;
        return (startStation, new Pt2(startX, startY), AlignmentMath.DegToRad(azimuthDeg), pis, tail);
    }

    // ============================================================ 小工具

    private sealed class LineItem
    {
        /// <summary>
        /// Combo entry that shows as Name（Id）; ReloadAll matches entries by Id to keep the
        /// selection across reloads.
        /// </summary>
        public LineItem(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
        public override string ToString() => Name + "（" + Id + "）";
    }

    /// <summary>
    /// Converts the cell value to text with the invariant culture first, so both typed strings and
    /// numeric cell values parse. A null cell becomes empty text and fails.
    /// </summary>
    private static bool TryNum(object? value, out double result)
        => double.TryParse((Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// Shows up to the given number of decimals with trailing zeros dropped: Num(2.50, 3) gives
    /// "2.5".
    /// </summary>
    private static string Num(double value, int digits)
        => value.ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);

    /// <summary>
    /// Grey for information and red for errors; does nothing before the bottom bar exists, since it
    /// is reached from live recalculation.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        if (_statusLabel is null) return;
        _statusLabel.Text = text;
        _statusLabel.ForeColor = isError ? Color.Firebrick : Color.FromArgb(90, 90, 90);
    }

    /// <summary>
    /// String counterpart of TryNum for text boxes: trims, accepts exponents, uses the invariant
    /// culture, and treats null as empty, which fails.
    /// </summary>
    private static bool TryDouble(string? text, out double value)
        => double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Same formatting as Num, used when filling the form from a stored record.
    /// </summary>
    private static string Number(double value, int digits)
        => value.ToString("0." + new string('#', digits), CultureInfo.InvariantCulture);

    /// <summary>
    /// Green for success and red for errors; used by load, apply, delete and export.
    /// </summary>
    private void Status(string text, bool isError)
    {
        _statusLabel.Text = text;
        _statusLabel.ForeColor = isError ? Color.Firebrick : Color.DarkGreen;
    }

    /// <summary>超高/加宽表一行的原文：重建网格时原样放回，空白不会变成 0。</summary>
    private struct SuperRowValue
    {
        /// <summary>
        /// Cells are kept as strings so an empty cell returns empty after a rebuild instead of
        /// turning into 0.
        /// </summary>
        public string Rate;
        public string Runoff;
        public string LeadIn;
        public string Widen;
        public string WidenRunoff;
    }
}
