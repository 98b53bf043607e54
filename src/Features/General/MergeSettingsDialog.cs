/*
 * Collects the settings for a batch DWG merge: a horizontal or vertical layout, a spacing between
 * drawings and an ordered list of file paths. The buttons edit the path list, and the list box is
 * rebuilt or edited to match it after each change. The caller reads Spacing, IsHorizontal and
 * SelectedFiles once the dialog returns OK, and these match the arguments MergeProgressDialog's
 * constructor takes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CadQuantityTakeoffToolbox;
using DS = CadQuantityTakeoffToolbox.DialogStyle;

namespace CadQuantityTakeoffToolbox.Features.General
{
  /// <summary>
  /// ===================================================
  /// 档案名称： MergeSettingsDialog.cs
  /// 功能描述： 批量合并 DWG 设置对话框，选择排列方向、图纸间距并维护待合并文件清单及其顺序。
  /// 编码日期： 2026-06-09
  /// ===================================================
  /// </summary>
  internal class MergeSettingsDialog : ToolboxDialog
  {
    private System.ComponentModel.IContainer? _components;
    private GroupBox _gDir = null!;
    private RadioButton _rbHorizontal = null!;
    private RadioButton _rbVertical = null!;
    private Label _lblSpacing = null!;
    private NumericUpDown _nudSpacing = null!;
    private Label _lblF = null!;
    private ListBox _lbFiles = null!;
    private Button _btnAdd = null!;
    private Button _btnRemove = null!;
    private Button _btnUp = null!;
    private Button _btnDown = null!;
    private Button _btnClear = null!;
    private Button _btnOk = null!;
    private Button _btnCancel = null!;

    /// <summary>
    /// The decimal from the NumericUpDown is converted to double; the control limits it to 0
    /// through 100000 in steps of 100 and starts at 1000.
    /// </summary>
    public double Spacing { get { return (double)_nudSpacing.Value; } }
    /// <summary>
    /// Only the horizontal button is read; both buttons sit in one group box, so false means
    /// vertical, and horizontal is checked by default.
    /// </summary>
    public bool IsHorizontal { get { return _rbHorizontal.Checked; } }
    /// <summary>
    /// SelectedFiles holds full paths and the list box shows only file names; both stay
    /// index-aligned, so every edit must change them together at the same index.
    /// </summary>
    public List<string> SelectedFiles { get; private set; } = new List<string>();

    public MergeSettingsDialog()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (_components != null))
      {
        _components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form 设计器生成的代码

    /// <summary>
    /// 设计器支持所需的方法 - 不要修改
    /// 使用代码编辑器修改此方法的内容.
    /// </summary>
    private void InitializeComponent()
    {
      var dm = DS.Prepare(this);
      this._components = new System.ComponentModel.Container();
      this._gDir = new GroupBox();
      this._rbHorizontal = new RadioButton();
      this._rbVertical = new RadioButton();
      this._lblSpacing = new Label();
      this._nudSpacing = new NumericUpDown();
      this._lblF = new Label();
      this._lbFiles = new ListBox();
      this._btnAdd = new Button();
      this._btnRemove = new Button();
      this._btnUp = new Button();
      this._btnDown = new Button();
      this._btnClear = new Button();
      this._btnOk = new Button();
      this._btnCancel = new Button();
      this._gDir.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this._nudSpacing)).BeginInit();
      this.SuspendLayout();
      // 
      // _gDir
      // 
      this._gDir.Controls.Add(this._rbHorizontal);
      this._gDir.Controls.Add(this._rbVertical);
      this._gDir.Location = new Point(dm.Dp(16), dm.Dp(14));
      this._gDir.Name = "_gDir";
      this._gDir.TabStop = false;
      this._gDir.Text = "排列方向";
      this._gDir.Size = new Size(dm.Dp(420), dm.Dp(61));
      this._gDir.TabIndex = 0;
      // 
      // _rbHorizontal
      // 
      this._rbHorizontal.AutoSize = true;
      this._rbHorizontal.Checked = true;
      this._rbHorizontal.Location = new Point(dm.Dp(40), dm.Dp(24));
      this._rbHorizontal.Name = "_rbHorizontal";
      this._rbHorizontal.Text = "水平排列（← →）";
      this._rbHorizontal.Size = new Size(dm.Dp(184), dm.Dp(28));
      this._rbHorizontal.TabIndex = 0;
      this._rbHorizontal.TabStop = true;
      // 
      // _rbVertical
      // 
      this._rbVertical.AutoSize = true;
      this._rbVertical.Location = new Point(dm.Dp(252), dm.Dp(24));
      this._rbVertical.Name = "_rbVertical";
      this._rbVertical.Text = "垂直排列（↑ ↓）";
      this._rbVertical.Size = new Size(dm.Dp(166), dm.Dp(28));
      this._rbVertical.TabIndex = 1;
      this._rbVertical.TabStop = true;
      // 
      // _lblSpacing
      // 
      this._lblSpacing.AutoSize = true;
      this._lblSpacing.Location = new Point(dm.Dp(463), dm.Dp(40));
      this._lblSpacing.Name = "_lblSpacing";
      this._lblSpacing.Text = "图纸间距：";
      this._lblSpacing.Size = new Size(dm.Dp(100), dm.Dp(24));
      this._lblSpacing.TabIndex = 1;
      // 
      // _nudSpacing
      // 
      this._nudSpacing.Increment = new decimal(new int[] { 100, 0, 0, 0 });
      this._nudSpacing.Location = new Point(dm.Dp(560), dm.Dp(38));
      this._nudSpacing.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
      this._nudSpacing.Name = "_nudSpacing";
      this._nudSpacing.Size = new Size(dm.Dp(100), dm.Dp(30));
      this._nudSpacing.TabIndex = 2;
      this._nudSpacing.ThousandsSeparator = true;
      this._nudSpacing.Value = new decimal(new int[] { 1000, 0, 0, 0 });
      // 
      // _lblF
      // 
      this._lblF.Location = new Point(dm.Dp(16), dm.Dp(109));
      this._lblF.Name = "_lblF";
      this._lblF.Text = "待合并的 DWG 文件（文件名末尾不能有空格）：";
      this._lblF.Size = new Size(dm.Dp(500), dm.Dp(26));
      this._lblF.TabIndex = 3;
      // 
      // _lbFiles
      // 
      this._lbFiles.FormattingEnabled = true;
      this._lbFiles.ItemHeight = 24;
      this._lbFiles.Location = new Point(dm.Dp(16), dm.Dp(152));
      this._lbFiles.Name = "_lbFiles";
      this._lbFiles.SelectionMode = SelectionMode.MultiExtended;
      this._lbFiles.Size = new Size(dm.Dp(530), dm.Dp(292));
      this._lbFiles.TabIndex = 4;
      // 
      // _btnAdd
      // 
      this._btnAdd.Location = new Point(dm.Dp(560), dm.Dp(152));
      this._btnAdd.Name = "_btnAdd";
      this._btnAdd.Text = "添加文件...";
      this._btnAdd.Size = new Size(dm.Dp(130), dm.Dp(36));
      this._btnAdd.TabIndex = 5;
      this._btnAdd.Click += BtnAdd_Click;
      // 
      // _btnRemove
      // 
      this._btnRemove.Location = new Point(dm.Dp(560), dm.Dp(200));
      this._btnRemove.Name = "_btnRemove";
      this._btnRemove.Text = "移除选中";
      this._btnRemove.Size = new Size(dm.Dp(130), dm.Dp(36));
      this._btnRemove.TabIndex = 6;
      this._btnRemove.Click += BtnRemove_Click;
      // 
      // _btnUp
      // 
      this._btnUp.Location = new Point(dm.Dp(560), dm.Dp(248));
      this._btnUp.Name = "_btnUp";
      this._btnUp.Text = "上移";
      this._btnUp.Size = new Size(dm.Dp(130), dm.Dp(36));
      this._btnUp.TabIndex = 7;
      this._btnUp.Click += BtnUp_Click;
      // 
      // _btnDown
      // 
      this._btnDown.Location = new Point(dm.Dp(560), dm.Dp(296));
      this._btnDown.Name = "_btnDown";
      this._btnDown.Text = "下移";
      this._btnDown.Size = new Size(dm.Dp(130), dm.Dp(36));
      this._btnDown.TabIndex = 8;
      this._btnDown.Click += BtnDown_Click;
      // 
      // _btnClear
      // 
      this._btnClear.Location = new Point(dm.Dp(560), dm.Dp(344));
      this._btnClear.Name = "_btnClear";
      this._btnClear.Text = "清空列表";
      this._btnClear.Size = new Size(dm.Dp(130), dm.Dp(36));
      this._btnClear.TabIndex = 9;
      this._btnClear.Click += BtnClear_Click;
      // 
      // _btnOk
      // 
      this._btnOk.Location = new Point(dm.Dp(95), dm.Dp(470));
      this._btnOk.Name = "_btnOk";
      this._btnOk.Text = "开始合并";
      this._btnOk.Size = new Size(dm.Dp(130), dm.Dp(38));
      this._btnOk.TabIndex = 10;
      this._btnOk.Click += BtnOk_Click;
      // 
      // _btnCancel
      // 
      this._btnCancel.DialogResult = DialogResult.Cancel;
      this._btnCancel.Location = new Point(dm.Dp(358), dm.Dp(470));
      this._btnCancel.Name = "_btnCancel";
      this._btnCancel.Text = "取消";
      this._btnCancel.Size = new Size(dm.Dp(130), dm.Dp(38));
      this._btnCancel.TabIndex = 11;
      // 
      // MergeSettingsDialog
      // 
      this.ClientSize = new Size(dm.Dp(758), dm.Dp(529));
      this.Controls.Add(this._btnCancel);
      this.Controls.Add(this._btnOk);
      this.Controls.Add(this._btnClear);
      this.Controls.Add(this._btnDown);
      this.Controls.Add(this._btnUp);
      this.Controls.Add(this._btnRemove);
      this.Controls.Add(this._btnAdd);
      this.Controls.Add(this._lbFiles);
      this.Controls.Add(this._lblF);
      this.Controls.Add(this._nudSpacing);
      this.Controls.Add(this._lblSpacing);
      this.Controls.Add(this._gDir);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimumSize = new Size(dm.Dp(770), dm.Dp(560));
      this.Name = "MergeSettingsDialog";
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "批量合并 DWG 设置";
      this._gDir.ResumeLayout(false);
      this._gDir.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this._nudSpacing)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    /// <summary>添加按钮点击事件。</summary>
    private void BtnAdd_Click(object? sender, EventArgs e)
    {
      // 使用 OpenFileDialog 多选 DWG 文件，忽略已在列表中的文件。
      using (OpenFileDialog ofd = new OpenFileDialog
      {
        Title = "选择需要合并的 DWG 文件",
        Multiselect = true,
        Filter = "AutoCAD 图形 (*.dwg)|*.dwg",
        RestoreDirectory = true
      })
      {
        // Cancelling the file picker leaves both lists unchanged.
        if (ofd.ShowDialog() == DialogResult.OK)
        {
          foreach (var file in ofd.FileNames)
          {
            // Paths compare case-insensitively, so the same file picked twice with different
            // casing is added only once.
            if (!SelectedFiles.Contains(file, StringComparer.OrdinalIgnoreCase))
            {
              SelectedFiles.Add(file);
              // Only the file name is shown, so files with the same name from different folders
              // look alike here while SelectedFiles keeps their full paths apart.
              _lbFiles.Items.Add(Path.GetFileName(file));
            }
          }
        }
      }
    }

    /// <summary>删除选中的 DWG 文件列表项。</summary>
    private void BtnRemove_Click(object? sender, EventArgs e)
    {
      // Removing from the highest index down keeps the lower selected indices valid while items
      // are taken out.
      var indices = _lbFiles.SelectedIndices.Cast<int>().OrderByDescending(i => i).ToList();
      foreach (int idx in indices)
      {
        SelectedFiles.RemoveAt(idx);
        _lbFiles.Items.RemoveAt(idx);
      }
    }

    /// <summary>选中列表项上移。</summary>
    private void BtnUp_Click(object? sender, EventArgs e)
    {
      // Moving works only with exactly one selected item; with none or several the button does
      // nothing.
      if (_lbFiles.SelectedIndices.Count != 1) return;
      int idx = _lbFiles.SelectedIndices[0];
      if (idx == 0) return;

      // Removing and reinserting one slot earlier swaps the item with its neighbour; with A, B, C
      // and C selected at index 2, the list becomes A, C, B.
      var item = SelectedFiles[idx];
      SelectedFiles.RemoveAt(idx);
      SelectedFiles.Insert(idx - 1, item);
      // RefreshList clears the list box and loses the selection, so the moved item is reselected
      // at its new index afterwards.
      RefreshList();
      _lbFiles.SelectedIndex = idx - 1;
    }

    /// <summary>选中列表项下移。</summary>
    private void BtnDown_Click(object? sender, EventArgs e)
    {
      if (_lbFiles.SelectedIndices.Count != 1) return;
      int idx = _lbFiles.SelectedIndices[0];
      // The last item cannot move down; this also rejects an index past the end.
      if (idx >= SelectedFiles.Count - 1) return;

      // With A, B, C and B selected at index 1, removal gives A, C and inserting at 2 gives A, C,
      // B.
      var item = SelectedFiles[idx];
      SelectedFiles.RemoveAt(idx);
      SelectedFiles.Insert(idx + 1, item);
      RefreshList();
      _lbFiles.SelectedIndex = idx + 1;
    }

    /// <summary>清空文件队列列表。</summary>
    private void BtnClear_Click(object? sender, EventArgs e)
    {
      SelectedFiles.Clear();
      _lbFiles.Items.Clear();
    }

    /// <summary>验证用户输入，确保列表中存在待合并 DWG。</summary>
    private void BtnOk_Click(object? sender, EventArgs e)
    {
      // Only the count is checked here; paths are not tested for existence or trailing spaces, and
      // MergeProgressDialog skips trailing-space names later.
      if (SelectedFiles.Count == 0)
      {
        MessageBox.Show("请至少添加一个 DWG 文件。", "提示");
        // Returning without setting DialogResult keeps the dialog open so files can still be
        // added.
        return;
      }
      // The result is set here, not carried by the button: Mono applies a button's DialogResult
      // before its Click handler runs and closes the dialog even when the handler resets it.
      this.DialogResult = DialogResult.OK;
    }

    /// <summary>按全路径列表重新填充显示的文件名。</summary>
    private void RefreshList()
    {
      // The list box is rebuilt from the paths, so after a reorder the shown names follow
      // SelectedFiles exactly.
      _lbFiles.Items.Clear();
      SelectedFiles.ForEach(f => _lbFiles.Items.Add(Path.GetFileName(f)));
    }
  }
}
