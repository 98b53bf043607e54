/*
 * A resizable dialog that hosts a ReoGrid spreadsheet, with a toolbar for opening and saving .xlsx
 * files, undo and redo, the clipboard, alignment, inserting and deleting rows and columns, and
 * merging cells. LoadData writes a DataTable into the sheet with column names in row 0, and
 * GetData reads the used range back the same way. The currentFilePath field is shared by loading,
 * opening and saving: LoadData clears it, a successful open or save sets it, and a plain Save
 * reuses it. Closing the form clears TableEditorCommand.editorForm.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using unvell.ReoGrid;
using unvell.ReoGrid.Actions;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal class TableEditorForm : ToolboxDialog
    {
        private readonly ReoGridControl grid;
        /// <summary>
        /// While this is null or empty, Save always asks for a file name, even when not in save-as
        /// mode.
        /// </summary>
        private string? currentFilePath;

        public TableEditorForm()
        {
            Text = "表格编辑";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = true;
            MaximizeBox = true;

            var m = DialogStyle.Prepare(this);
            ClientSize = new Size(m.Dp(1100), m.Dp(600));

            grid = new ReoGridControl { Dock = DockStyle.Fill };
            grid.ContextMenuStrip = null;

            // KeyPreview makes the form see key presses before the focused grid does, so
            // OnFormKeyDown can take over Ctrl+Z and Ctrl+Y.
            KeyPreview = true;
            KeyDown += OnFormKeyDown;

            var tool = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, AutoSize = false, Height = m.Dp(48) };
            tool.ImageScalingSize = new Size(m.Dp(20), m.Dp(20));

            Add("打开", tool, ExcelOpen);
            Add("保存", tool, () => Save(false));
            Add("另存", tool, () => Save(true));
            tool.Items.Add(new ToolStripSeparator());
            Add("↶ 撤销", tool, () => grid.Undo());
            Add("↷ 恢复", tool, () => grid.Redo());
            tool.Items.Add(new ToolStripSeparator());
            Add("⎘ 复制", tool, () => grid.CurrentWorksheet.Copy());
            Add("⎙ 粘贴", tool, () => grid.CurrentWorksheet.Paste());
            Add("✂ 剪切", tool, () => grid.CurrentWorksheet.Cut(true));
            tool.Items.Add(new ToolStripSeparator());

            // 水平对齐按钮
            AddBits("⫷ 左对齐", tool, c => c.Style.HAlign = ReoGridHorAlign.Left);
            AddBits("⫿ 居中", tool, c => c.Style.HAlign = ReoGridHorAlign.Center);
            AddBits("⫸ 右对齐", tool, c => c.Style.HAlign = ReoGridHorAlign.Right);

            tool.Items.Add(new ToolStripSeparator());
            Add("⬆ 插入行", tool, () =>
            {
                var sel = grid.CurrentWorksheet.SelectionRange;
                // Math.Max makes sure at least one row is inserted at the selection's top row,
                // even if the selection reports zero rows.
                int count = Math.Max(1, sel.Rows);
                grid.CurrentWorksheet.InsertRows(GetSelRow(), count);
            });
            Add("⬇ 删除行", tool, () =>
            {
                var sel = grid.CurrentWorksheet.SelectionRange;
                grid.CurrentWorksheet.DeleteRows(sel.Row, sel.Rows);
            });
            Add("⮕ 插入列", tool, () =>
            {
                var sel = grid.CurrentWorksheet.SelectionRange;
                int count = Math.Max(1, sel.Cols);
                grid.CurrentWorksheet.InsertColumns(GetSelCol(), count);
            });
            Add("⮜ 删除列", tool, () =>
            {
                var sel = grid.CurrentWorksheet.SelectionRange;
                grid.CurrentWorksheet.DeleteColumns(sel.Col, sel.Cols);
            });
            tool.Items.Add(new ToolStripSeparator());

            Add("⛶ 合并单元格", tool, () =>
            {
                var sel = grid.CurrentWorksheet.SelectionRange;
                // The merge goes through DoAction as a MergeRangeAction rather than a direct
                // worksheet call.
                grid.DoAction(new MergeRangeAction(new RangePosition(sel.Row, sel.Col, sel.Rows, sel.Cols)));
            });
            Add("⛝ 拆分单元格", tool, () =>
            {
                var sel = grid.CurrentWorksheet.SelectionRange;
                grid.CurrentWorksheet.UnmergeRange(new RangePosition(sel.Row, sel.Col, sel.Rows, sel.Cols));
            });

            // The toolbar is added after the grid, so WinForms docks it first to the top and the
            // filled grid takes only the space below it.
            Controls.Add(grid);
            Controls.Add(tool);
            tool.Dock = DockStyle.Top;
            grid.Dock = DockStyle.Fill;

            // The shared static reference is cleared so it does not keep pointing at a form that
            // has been closed.
            Closed += (_, _) =>
            {
                TableEditorCommand.editorForm = null;
            };
        }

        private int GetSelRow() => grid.CurrentWorksheet.SelectionRange.Row;
        private int GetSelCol() => grid.CurrentWorksheet.SelectionRange.Col;

        private void OnFormKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Z)
            {
                grid.Undo();
                // Marking the key as handled and suppressed stops the grid from acting on the same
                // shortcut after the form has.
                e.Handled = e.SuppressKeyPress = true;
            }
            if (e.Control && e.KeyCode == Keys.Y)
            {
                grid.Redo();
                e.Handled = e.SuppressKeyPress = true;
            }
        }

        private static void Add(string text, ToolStrip parent, Action action)
        {
            var b = new ToolStripButton(text) { AutoSize = true };
            b.Click += (_, _) => action();
            parent.Items.Add(b);
        }

        /// <summary>
        /// Runs styleAction once for each cell in the selection rectangle. For example, Row 2 with
        /// Rows 3 and Col 1 with Cols 2 gives rows 2–4 and columns 1–2, which is six calls.
        /// </summary>
        private void AddBits(string text, ToolStrip parent, Action<Cell> styleAction)
        {
            var b = new ToolStripButton(text) { AutoSize = true };
            b.Click += (_, _) =>
            {
                var sheet = grid.CurrentWorksheet;
                var range = sheet.SelectionRange;
                for (int r = range.Row; r < range.Row + range.Rows; r++)
                {
                    for (int c = range.Col; c < range.Col + range.Cols; c++)
                    {
                        styleAction(sheet.Cells[r, c]);
                    }
                }
            };
            parent.Items.Add(b);
        }

        public void LoadData(DataTable data)
        {
            var sheet = grid.CurrentWorksheet;
            // The sheet is reset and the file path is cleared, so the next plain Save asks where
            // to write instead of overwriting a file that was opened earlier.
            sheet.Reset();
            currentFilePath = null;
            for (int c = 0; c < data.Columns.Count; c++)
            {
                sheet[0, c] = data.Columns[c].ColumnName;
            }
            for (int r = 0; r < data.Rows.Count; r++)
            {
                for (int c = 0; c < data.Columns.Count; c++)
                {
                    // Data rows are shifted down by one to sit under the header row. A null cell
                    // becomes "" through the ?? fallback.
                    sheet[r + 1, c] = data.Rows[r][c]?.ToString() ?? "";
                }
            }
        }

        public DataTable GetData()
        {
            var sheet = grid.CurrentWorksheet;
            var used = sheet.UsedRange;
            // A used range with only a header row, or with nothing in it, gives an empty table
            // with no columns.
            if (used.Rows <= 1)
                return new DataTable();

            var maxRow = used.Row + used.Rows - 1;
            var maxCol = used.Col + used.Cols - 1;
            var dt = new DataTable();
            for (int c = used.Col; c <= maxCol; c++)
            {
                var name = sheet.GetCellData<string>(used.Row, c);
                var unique = name;
                // Repeated header names get numeric suffixes. With headers "A","A","A", the second
                // becomes "A_1" and the third tries "A_1" before settling on "A_2". A null or
                // empty name skips the loop.
                for (int n = 1; !string.IsNullOrEmpty(unique) && dt.Columns.Contains(unique); n++)
                    unique = name + "_" + n;
                dt.Columns.Add(unique);
            }
            for (int r = used.Row + 1; r <= maxRow; r++)
            {
                var row = dt.NewRow();
                for (int c = used.Col; c <= maxCol; c++)
                    row[c - used.Col] = sheet.GetCellData<string>(r, c);
                dt.Rows.Add(row);
            }
            return dt;
        }

        private void ExcelOpen()
        {
            var ofd = new OpenFileDialog { Filter = "Excel 文件|*.xlsx" };
            if (ofd.ShowDialog() != DialogResult.OK) return;
            try
            {
                // The path is remembered only after Load succeeds. A failure shows the exception
                // message and leaves the previous path in place.
                grid.Load(ofd.FileName);
                currentFilePath = ofd.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void Save(bool saveAs)
        {
            // When a path is known and this is not save-as, the file is overwritten without
            // asking.
            if (!saveAs && !string.IsNullOrEmpty(currentFilePath))
            {
                try { grid.Save(currentFilePath); }
                catch (Exception ex) { MessageBox.Show(ex.Message); }
                return;
            }
            var sfd = new SaveFileDialog { Filter = "Excel 文件|*.xlsx", FileName = "表格数据.xlsx" };
            if (sfd.ShowDialog() != DialogResult.OK) return;
            try
            {
                grid.Save(sfd.FileName);
                // The path is updated only after a successful save. Cancelling the dialog or a
                // failed write keeps the old path.
                currentFilePath = sfd.FileName;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }
    }
}
