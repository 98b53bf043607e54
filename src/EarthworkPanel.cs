/*
 * Shows an earthwork result as a read-only table with one row per grid cell, under a two-line
 * label of totals. The constructor builds both controls, adds the columns, fills the rows in the
 * order of result.Cells and writes the summary, then docks the label on top and the grid in the
 * rest. Everything is built once from the result passed in, and nothing here refreshes it
 * afterwards.
 */
using System.Drawing;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox.Features.Civil;

namespace CadQuantityTakeoffToolbox
{
    public class EarthworkPanel : UserControl
    {
        private readonly DataGridView _dgv;
        private readonly Label _summary;
        public EarthworkPanel(EarthworkResult result)
        {
            // The height goes through DialogMetrics.Dp, so the two-line summary keeps its room
            // when the display scale changes.
            _summary = new Label { Dock = DockStyle.Top, Height = DialogStyle.DialogMetrics.For(this).Dp(72), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = DialogStyle.UiFont, Padding = new Padding(8, 6, 8, 6), BackColor = SystemColors.ControlLight };
            _dgv = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle, Font = DialogStyle.UiFont, GridColor = SystemColors.ControlLight, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, ScrollBars = ScrollBars.Both };
            BuildColumns();
            FillRows(result);
            UpdateSummary(result);
            Controls.Add(_summary);
            Controls.Add(_dgv);
            // Docking lays controls out from the back of the z-order. Added last, the grid would
            // be docked first and fill the whole panel under the label. Bringing it to the front
            // makes it take only the space left below the Top-docked summary.
            _dgv.BringToFront();
        }
        private void BuildColumns()
        {
            var cellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, Font = DialogStyle.UiFont };
            // The header and alternating styles are built as copies of cellStyle, so their colours
            // and bold font do not leak into the default cell style.
            _dgv.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle(cellStyle) { BackColor = SystemColors.Control, Font = DialogStyle.UiFontBold };
            _dgv.DefaultCellStyle = cellStyle;
            _dgv.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(cellStyle) { BackColor = SystemColors.ControlLight };
            // The order of these ten headers must match the order of the object array in FillRows,
            // because rows are added by position.
            foreach (var header in new[] { "序号", "行,列", "中心X", "中心Y", "一期高", "二期高", "施工高", "挖方", "填方", "类型" })
                _dgv.Columns.Add(header, header);
            foreach (DataGridViewColumn col in _dgv.Columns)
            {
                // Sorting is off because every value is stored as formatted text, which would sort
                // by characters rather than by number. Keeping the rows in result order also keeps
                // 序号 equal to the row position.
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                // All columns share the width through Fill, and the scaled minimum width stops
                // them from being squeezed unreadably. Once the minimums no longer fit, the
                // horizontal scroll bar takes over.
                col.MinimumWidth = DialogStyle.DialogMetrics.For(_dgv).Dp(48);
            }
        }
        private void FillRows(EarthworkResult result)
        {
            // The sequence number is 1-based: it is raised before each row is added.
            int i = 0;
            foreach (var c in result.Cells)
            {
                i++;
                // The cell kind combines two flags. For example, a partial cell that was
                // extrapolated shows as "部分格(外推)".
                string kind = c.IsPartial ? "部分格" : "整格";
                if (c.Extrapolated) kind += "(外推)";
                // Every value is preformatted to two decimals as a string, so the grid holds text,
                // not numbers.
                _dgv.Rows.Add(new object[] { i.ToString(), $"{c.I},{c.J}", $"{c.CenterX:F2}", $"{c.CenterY:F2}", $"{c.Z1Avg:F2}", $"{c.Z2Avg:F2}", $"{c.ConstructionAvg:F2}", $"{c.Cut:F2}", $"{c.Fill:F2}", kind });
            }
        }
        private void UpdateSummary(EarthworkResult result)
        {
            // The grid width is shown without decimals. The net volume is shown as the result
            // provides it, labelled cut minus fill.
            _summary.Text = $"方格 {result.GridWidth:F0} m · 网格 {result.Columns}×{result.Rows}（整 {result.FullCellCount} / 部分 {result.PartialCellCount} / 跳过 {result.SkippedCount}）\n"
                + $"总挖方 {result.TotalCut:F2} m³    总填方 {result.TotalFill:F2} m³    净方(挖-填) {result.NetVolume:F2} m³    总面积 {result.TotalArea:F2} m²";
        }
    }
}
