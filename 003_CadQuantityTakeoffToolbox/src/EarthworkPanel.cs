/*
 * Shows an earthwork result as a read-only grid with one row per grid cell, under a two-line
 * summary of grid size, cell counts and volume totals. The constructor creates both controls,
 * defines ten fixed columns, adds rows in the order of result.Cells, then writes the summary. Rows
 * are added positionally, so the column list in BuildColumns and the value order in FillRows must
 * stay aligned.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox;

public class EarthworkPanel : UserControl
{
    private readonly DataGridView _dgv;
    private readonly Label _summary;

    public EarthworkPanel(EarthworkResult result)
    {
        _summary = new Label
        {
            Dock = DockStyle.Top,
            Height = DialogStyle.DialogMetrics.For(this).Dp(72),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = DialogStyle.UiFont,
            Padding = new Padding(8, 6, 8, 6),
            BackColor = SystemColors.ControlLight
        };

        _dgv = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle,
            Font = DialogStyle.UiFont,
            GridColor = SystemColors.ControlLight,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ScrollBars = ScrollBars.Both
        };

        BuildColumns();
        FillRows(result);
        UpdateSummary(result);

        Controls.Add(_summary);
        Controls.Add(_dgv);
        // Docking is laid out in reverse z-order, so bringing the grid to the front docks it last
        // and lets it fill the space under the top-docked summary.
        _dgv.BringToFront();
    }

    private void BuildColumns()
    {
        // This single style is the base; the header style copies it with bold text, and
        // alternating rows copy it with a light background.
        var header = new DataGridViewCellStyle
        {
            Alignment = DataGridViewContentAlignment.MiddleCenter,
            Font = DialogStyle.UiFont
        };
        _dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle(header) { BackColor = SystemColors.Control, Font = DialogStyle.UiFontBold };
        // The default cell style is the header instance itself, not a copy.
        _dgv.DefaultCellStyle = header;
        _dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(header) { BackColor = SystemColors.ControlLight };

        var names = new[] { "序号", "行,列", "中心X", "中心Y", "一期高", "二期高", "施工高", "挖方", "填方", "类型" };
        foreach (var n in names)
        {
            // Each column's name and header text are the same string.
            _dgv.Columns.Add(n, n);
        }

        foreach (DataGridViewColumn c in _dgv.Columns)
        {
            // Sorting is disabled so rows stay in result order, matching the sequence numbers.
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // The 48-px design minimum is scaled by the grid's DPI, which is the desktop DPI
            // before the handle exists.
            c.MinimumWidth = DialogStyle.DialogMetrics.For(_dgv).Dp(48);
        }
    }

    private void FillRows(EarthworkResult result)
    {
        // Sequence numbers start at 1.
        int idx = 0;
        foreach (var cell in result.Cells)
        {
            idx++;
            // A cell is labelled partial or whole, and extrapolated cells get an extra suffix.
            var type = cell.IsPartial ? "部分格" : "整格";
            if (cell.Extrapolated)
            {
                type += "(外推)";
            }

            // Values are passed as strings with two decimals, formatted with the current culture.
            _dgv.Rows.Add(
                idx.ToString(),
                $"{cell.I},{cell.J}",
                $"{cell.CenterX:F2}",
                $"{cell.CenterY:F2}",
                $"{cell.Z1Avg:F2}",
                $"{cell.Z2Avg:F2}",
                $"{cell.ConstructionAvg:F2}",
                $"{cell.Cut:F2}",
                $"{cell.Fill:F2}",
                type);
        }
    }

    private void UpdateSummary(EarthworkResult result)
    {
        // The newline splits the summary into two lines; grid width is shown without decimals.
        _summary.Text =
            $"方格 {result.GridWidth:F0} m · 网格 {result.Columns}×{result.Rows}（整 {result.FullCellCount} / 部分 {result.PartialCellCount} / 跳过 {result.SkippedCount}）\n" +
            $"总挖方 {result.TotalCut:F2} m³    总填方 {result.TotalFill:F2} m³    净方(挖-填) {result.NetVolume:F2} m³    总面积 {result.TotalArea:F2} m²";
    }
}
