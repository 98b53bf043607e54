/*
 * Shows a progress window that, once on screen, inserts each listed DWG file into the active
 * drawing's current space, placed in a row or column with a gap between them, and then runs purge
 * and zoom steps. The constructor stores the inputs and posts StartMerge through BeginInvoke from
 * the Shown event, so the window paints before the work starts. StartMerge runs on the UI thread.
 * Its calls to UpdProg pump messages with DoEvents, which lets a button click set _cancel while
 * the loops run. _done switches the button from requesting cancellation to closing the window, and
 * Failed counts files whose processing threw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox;
using DS = CadQuantityTakeoffToolbox.DialogStyle;

namespace CadQuantityTakeoffToolbox.Features.General
{
  /// <summary>
  /// ===================================================
  /// 档案名称： MergeProgressDialog.cs
  /// 功能描述： DWG 批量合并进度界面，逐个插入图纸并显示处理进度，支持取消。
  /// 编码日期： 2026-06-09
  /// ===================================================
  /// </summary>
  internal class MergeProgressDialog : ToolboxDialog
  {
    private System.ComponentModel.IContainer? _components;
    private ProgressBar _pb = null!;
    private Label _lTitle = null!;
    private Button _btn = null!;
    
    private List<string> _files;
    private double _spacing;
    private bool _isHoriz;
    
    private bool _cancel = false;
    private bool _done = false;

    /// <summary>Files that could not be merged.</summary>
    public int Failed { get; private set; }

    public MergeProgressDialog(List<string> files, double spacing, bool isHorizontal)
    {
      _files = files;
      _spacing = spacing;
      _isHoriz = isHorizontal;

      InitializeComponent();
      
      // During insertion the bar runs from 0 to the file count, and the cleanup phase later raises
      // Maximum to the file count plus four.
      _pb.Maximum = _files.Count;

      // 窗口显示后开始合并
      this.Shown += (o, e) => { this.BeginInvoke(new Action(StartMerge)); };
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (_components != null))
      {
        _components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      var dm = DS.Prepare(this);
      this._components = new System.ComponentModel.Container();
      this._lTitle = new Label();
      this._pb = new ProgressBar();
      this._btn = new Button();
      this.SuspendLayout();
      // 
      // _lTitle
      // 
      this._lTitle.Location = new Point(dm.Dp(30), dm.Dp(22));
      this._lTitle.Size = new Size(dm.Dp(400), dm.Dp(28));
      this._lTitle.TabIndex = 0;
      this._lTitle.Text = "正在合并图纸，请稍候...";
      // 
      // _pb
      // 
      this._pb.Location = new Point(dm.Dp(30), dm.Dp(60));
      this._pb.Maximum = 100;
      this._pb.Size = new Size(dm.Dp(400), dm.Dp(36));
      this._pb.Style = ProgressBarStyle.Continuous;
      this._pb.TabIndex = 1;
      // 
      // _btn
      // 
      this._btn.Location = new Point(dm.Dp(180), dm.Dp(116));
      this._btn.Size = new Size(dm.Dp(100), dm.Dp(32));
      this._btn.TabIndex = 2;
      this._btn.Text = "确定";
      this._btn.Click += OnBtnClick;
      // 
      // MergeProgressDialog
      // 
      this.ClientSize = new Size(dm.Dp(460), dm.Dp(174));
      this.Controls.Add(this._btn);
      this.Controls.Add(this._pb);
      this.Controls.Add(this._lTitle);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "正在合并 DWG 文件";
      this.ControlBox = false;
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    /// <summary>点击按钮取消或关闭窗口。</summary>
    private void OnBtnClick(object? sender, EventArgs e)
    {
      // _done is set only at the end of StartMerge. Before that, a click only requests
      // cancellation, since ControlBox is off and the title bar offers no close box.
      if (_done)
      {
        this.Close();
      }
      else
      {
        // The flag is read only between files and between cleanup steps, so the file or step in
        // progress still finishes.
        _cancel = true;
        _btn.Enabled = false;
        _btn.Text = "正在取消...";
      }
    }

    /// <summary>逐个插入 DWG 并执行清理与缩放命令。</summary>
    private void StartMerge()
    {
      Document? doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
      if (doc == null)
      {
        this.Close();
        return;
      }

      Database db = doc.Database;
      // cur is where the lower-left corner of the next drawing's extents is placed.
      Point3d cur = new Point3d(0, 0, 0);

      // ====== 阶段一：将各 DWG 实体插入当前文档空间 ======
      using (var trans = db.TransactionManager.StartTransaction())
      {
        var spc = (BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

        for (int i = 0; i < _files.Count; i++)
        {
          if (_cancel) break;
          
          string file = _files[i];
          string blkN = Path.GetFileNameWithoutExtension(file);
          UpdProg(i + 1, _files.Count, blkN);

          try
          {
            if (blkN.EndsWith(" ")) continue; // 跳过文件名末尾带空格的文件

            // The GUID suffix gives each inserted definition a distinct name, even when the same
            // file appears twice in the list.
            string uniqueName = $"__Merge_{blkN}_{Guid.NewGuid():N}";
            ObjectId blkId;

            // 加载源文件到块定义中
            using (var srcDb = new Database(false, true))
            {
              // CloseInput(true) finishes reading the file, so srcDb can be disposed right after
              // Insert copies it into db.
              srcDb.ReadDwgFile(file, FileShare.Read, true, null);
              srcDb.CloseInput(true);
              blkId = db.Insert(uniqueName, srcDb, false);
            }

            // 计算块包围盒的推进尺寸
            var blkDef = (BlockTableRecord)trans.GetObject(blkId, OpenMode.ForRead);
            // first records whether any entity produced extents, and entities whose
            // GeometricExtents throws are left out of the box.
            bool first = false;
            Extents3d ext = new Extents3d();
            
            foreach (ObjectId id in blkDef)
            {
              var ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
              if (ent == null) continue;
              try
              {
                if (!first) { ext = ent.GeometricExtents; first = true; }
                else ext.AddExtents(ent.GeometricExtents);
              }
              catch { }
            }

            // For example, with horizontal layout, cur.X 0, w 200 and _spacing 50, the next
            // drawing starts at X 250.
            double w = first ? (ext.MaxPoint.X - ext.MinPoint.X) : 0;
            double h = first ? (ext.MaxPoint.Y - ext.MinPoint.Y) : 0;

            // A block with no measurable extents is skipped without being placed or advancing cur,
            // and it is not counted in Failed.
            if (w < 0.000001 && h < 0.000001) continue;

            // 创建块引用并炸开至当前空间
            var bref = new BlockReference(cur + (blkDef.Origin - ext.MinPoint), blkId);
            // The position maps ext.MinPoint onto cur: with origin (0,0), min (5,-3) and cur
            // (100,0), the insertion point is (95,3).
            spc.AppendEntity(bref);
            trans.AddNewlyCreatedDBObject(bref, true);
            // Exploding copies the block's entities into the owner space, and erasing the
            // reference then leaves only those loose entities.
            bref.ExplodeToOwnerSpace();
            bref.Erase(true);

            // 推进下一图纸的原点
            cur = _isHoriz
                ? new Point3d(cur.X + w + _spacing, cur.Y, 0)
                : new Point3d(cur.X, cur.Y + h + _spacing, 0);
          }
          catch (Exception) { Failed++; }
        }
        // Files processed before a cancel or a failing file are still committed, since every
        // per-file error is counted and the file skipped.
        trans.Commit();
      }

      // ====== 阶段二：清理冗余块定义并缩放至全图 ======
      if (!_cancel)
      {
        // Steps 0 to 2 each run PURGE on all items without confirmation, and step 3 queues ZOOM
        // Extents.
        int totalSteps = 4;
        for (int step = 0; step < totalSteps; step++)
        {
          if (_cancel) break;
          // With 5 files, the four steps show 6/9, 7/9, 8/9 and 9/9.
          int curStep = _files.Count + step + 1;
          int maxSteps = _files.Count + totalSteps;
          _pb.Maximum = maxSteps;
          UpdProg(curStep, maxSteps, step == 3 ? "缩放至全图..." : "清理冗余块定义...");

          try
          {
            if (step < 3)
            {
              doc.Editor.Command("_.PURGE", "_A", "*", "_N");
            }
            else
            {
              // SendStringToExecute queues the zoom for the command line, whereas Editor.Command
              // runs PURGE synchronously.
              doc.SendStringToExecute("_.ZOOM\n_E\n", true, false, false);
            }
          }
          catch { }

          System.Windows.Forms.Application.DoEvents();
        }
      }

      // The button returns to "确定" and becomes enabled again, and _done makes the next click close
      // the window.
      _lTitle.Text = _cancel ? "已取消。" : (Failed > 0 ? $"合并完成，{Failed} 个文件未能合并。" : "✅ 合并完成！");
      _pb.Value = _pb.Maximum;
      _btn.Text = "确定";
      _btn.Enabled = true;
      _done = true;
    }

    /// <summary>跨线程安全更新进度条与状态标签。</summary>
    private void UpdProg(int cur, int tot, string message)
    {
      if (this.InvokeRequired)
      {
        this.Invoke(new Action(() => UpdProg(cur, tot, message)));
        return;
      }
      
      // 确保最大值足够容纳当前进度
      _pb.Maximum = Math.Max(tot, _pb.Maximum);
      // Maximum is raised first, so the clamped Value never exceeds it.
      _pb.Value = Math.Min(cur, tot);
      _lTitle.Text = message;
      _lTitle.Refresh();
      _pb.Refresh();
      // DoEvents repaints the window and processes pending clicks, which is how OnBtnClick can run
      // during the synchronous merge loop.
      System.Windows.Forms.Application.DoEvents();
    }
  }
}
