/*
 * Reads the fingerprint GUID of DWG drawings, one at a time or in a batch. BATCHGUID runs a chain
 * of modal dialogs: choose a source, pick a folder or several files, review an editable list, then
 * choose where the CSV goes. The extraction itself runs inside the Shown handler of a progress
 * window. Each file is first read into a side database; if that throws, GuidService exports it to
 * DXF and reads the header text; if that also fails, a "读取失败" row is written. GUID reads the
 * active drawing's GUID and falls back the same way. Messages go to the active document's editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Sdk;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class GuidCommand
    {
        // ==========================================
        // 批量提取 GUID（带确定弹窗）
        // ==========================================
        [CadCommand("BATCHGUID")]
        public static void RunBatch()
        {
            try
            {
                // The Desktop is used when the active drawing has no directory, for example when
                // it has never been saved.
                string currentDir = Path.GetDirectoryName(Application.DocumentManager.MdiActiveDocument.Database.Filename);
                if (string.IsNullOrEmpty(currentDir)) currentDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                // folder stays null unless the folder branch is taken. The null check later
                // decides whether a directory scan happens and which initial directory the save
                // dialog uses.
                string folder = null;
                bool includeSubFolders = false;
                List<string> selectedFiles = new List<string>();

                // ---------- 来源选择对话框 ----------
                Form sourceDlg = new Form();
                sourceDlg.Text = "批量提取 GUID  —  选择来源";
                sourceDlg.Size = new Size(540, 250);
                sourceDlg.StartPosition = FormStartPosition.CenterScreen;
                sourceDlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                sourceDlg.MaximizeBox = false;
                sourceDlg.MinimizeBox = false;
                sourceDlg.ShowInTaskbar = false;

                Label sourceLabel = new Label()
                {
                    Text = "请选择 DWG 图纸来源：",
                    Location = new Point(20, 18),
                    Size = new Size(430, 20)
                };
                DialogStyle.Prepare(sourceDlg);

                // The two buttons return Yes and No, which select the folder branch and the file
                // branch. Closing the window any other way gives a result that falls into the
                // cancel branch.
                Button btnFolder = new Button()
                {
                    Text = "📁 扫描文件夹",
                    Location = new Point(20, 55),
                    Size = new Size(175, 40),
                    DialogResult = DialogResult.Yes
                };

                Button btnFiles = new Button()
                {
                    Text = "📄 选择多个文件",
                    Location = new Point(260, 55),
                    Size = new Size(175, 40),
                    DialogResult = DialogResult.No
                };

                CheckBox includeSubFolderCheck = new CheckBox()
                {
                    Text = "包含子文件夹",
                    Location = new Point(20, 105),
                    Size = new Size(200, 25),
                    Checked = false
                };

                Label optionHint = new Label()
                {
                    Text = "勾选后扫描所选文件夹及其子文件夹内的全部 DWG 文件",
                    Location = new Point(20, 135),
                    Size = new Size(430, 18),
                    ForeColor = Color.Gray
                };

                sourceDlg.Controls.AddRange(new Control[] { sourceLabel, btnFolder, btnFiles, includeSubFolderCheck, optionHint });

                DialogResult sourceResult = Application.ShowModalDialog(sourceDlg);
                // The checkbox state is captured before the form and its controls are disposed.
                bool subFolderChecked = includeSubFolderCheck.Checked;
                sourceDlg.Dispose();
                if (sourceResult == DialogResult.Yes)
                {
                    // The subfolder box is used only on the folder path; it has no effect when
                    // files are picked directly.
                    includeSubFolders = subFolderChecked;
                    FolderBrowserDialog fbd = new FolderBrowserDialog();
                    fbd.Description = "选择包含 DWG 图纸的文件夹";
                    fbd.ShowNewFolderButton = false;
                    fbd.SelectedPath = currentDir;

                    using (fbd)
                    {
                        if (fbd.ShowDialog() != DialogResult.OK) return;
                        folder = fbd.SelectedPath;
                    }
                }
                else if (sourceResult == DialogResult.No)  // No = 选择文件
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.Title = "选择一个或多个 DWG 文件";
                    ofd.Filter = "DWG 文件|*.dwg";
                    ofd.InitialDirectory = currentDir;
                    ofd.Multiselect = true;
                    ofd.RestoreDirectory = true;

                    using (ofd)
                    {
                        if (ofd.ShowDialog() != DialogResult.OK) return;
                        selectedFiles.AddRange(ofd.FileNames);
                    }
                }
                else
                {
                    return;  // 用户取消了对话框
                }

                // With the box ticked, every subfolder is searched. An exception from the scan
                // reaches the outer catch and is printed.
                if (folder != null)
                    selectedFiles.AddRange(Directory.GetFiles(folder, "*.dwg", includeSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));

                if (selectedFiles.Count == 0)
                {
                    WriteMsg("\n⚠️ 未找到任何 DWG 文件");
                    return;
                }

                // ---------- 文件清单审核对话框 ----------
                Form listDlg = new Form()
                {
                    Text = $"文件清单审核  —  {selectedFiles.Count} 个 DWG 文件已载入",
                    Size = new Size(700, 480),
                    StartPosition = FormStartPosition.CenterScreen,
                    MinimumSize = new Size(500, 350),
                    ShowInTaskbar = false
                };
                DialogStyle.Prepare(listDlg);

                Label listTitle = new Label()
                {
                    Text = $"已载入 {selectedFiles.Count} 个 DWG 文件，可在此增删：",
                    Location = new Point(15, 15),
                    Size = new Size(650, 22)
                };

                // MultiExtended allows Shift or Ctrl selection, so several rows can be removed in
                // one click.
                ListBox listBox = new ListBox()
                {
                    Location = new Point(15, 45),
                    Size = new Size(655, 330),
                    SelectionMode = SelectionMode.MultiExtended,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
                };
                // The initial list is added as-is; only files added later through the Add button
                // are checked against the existing items.
                foreach (string f in selectedFiles)
                    listBox.Items.Add(f);

                Button btnAdd = new Button()
                {
                    Text = "＋ 添加文件",
                    Location = new Point(15, 390),
                    Size = new Size(120, 35),
                    Anchor = AnchorStyles.Left | AnchorStyles.Bottom
                };

                Button btnDel = new Button()
                {
                    Text = "－ 删除选中",
                    Location = new Point(145, 390),
                    Size = new Size(120, 35),
                    Anchor = AnchorStyles.Left | AnchorStyles.Bottom
                };

                Button btnOK = new Button()
                {
                    Text = "✅ 开始提取",
                    Location = new Point(440, 390),
                    Size = new Size(110, 35),
                    DialogResult = DialogResult.OK,
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom
                };

                Button btnCancel = new Button()
                {
                    Text = "取消",
                    Location = new Point(560, 390),
                    Size = new Size(110, 35),
                    DialogResult = DialogResult.Cancel,
                    Anchor = AnchorStyles.Right | AnchorStyles.Bottom
                };

                listDlg.Controls.AddRange(new Control[] { listTitle, listBox, btnAdd, btnDel, btnOK, btnCancel });

                // 「添加文件」按钮事件
                btnAdd.Click += (s, e) =>
                {
                    OpenFileDialog addOfd = new OpenFileDialog();
                    addOfd.Title = "添加更多 DWG 文件";
                    addOfd.Filter = "DWG 文件|*.dwg";
                    addOfd.Multiselect = true;
                    addOfd.RestoreDirectory = true;

                    if (addOfd.ShowDialog() == DialogResult.OK)
                    {
                        foreach (string f in addOfd.FileNames)
                        {
                            // Contains compares the path strings exactly, so the same file spelled
                            // with different letter case is added again.
                            if (!listBox.Items.Contains(f))
                                listBox.Items.Add(f);
                        }
                    }
                    addOfd.Dispose();
                    // The title and the label are refreshed after every add or delete, so the
                    // count always matches the list.
                    listDlg.Text = $"文件清单审核  —  {listBox.Items.Count} 个 DWG 文件已载入";
                    listTitle.Text = $"已载入 {listBox.Items.Count} 个 DWG 文件，可在此增删：";
                };

                // 「删除选中」按钮事件
                btnDel.Click += (s, e) =>
                {
                    // The selection is copied first, because removing items while enumerating
                    // SelectedItems would change that collection mid-loop.
                    List<object> toRemove = new List<object>();
                    foreach (object item in listBox.SelectedItems)
                        toRemove.Add(item);
                    foreach (object f in toRemove)
                        listBox.Items.Remove(f);
                    listDlg.Text = $"文件清单审核  —  {listBox.Items.Count} 个 DWG 文件已载入";
                    listTitle.Text = $"已载入 {listBox.Items.Count} 个 DWG 文件，可在此增删：";
                };

                DialogResult listResult = Application.ShowModalDialog(listDlg);
                // The items are copied out before the dialog is disposed, because the list box
                // goes with it.
                object[] listItems = new object[listBox.Items.Count];
                listBox.Items.CopyTo(listItems, 0);
                listDlg.Dispose();
                if (listResult != DialogResult.OK) return;  // 用户取消

                // 用最终列表重建文件数组
                List<string> finalFiles = new List<string>();
                foreach (object item in listItems)
                    finalFiles.Add(item.ToString());

                if (finalFiles.Count == 0)
                {
                    WriteMsg("\n⚠️ 文件列表为空");
                    return;
                }

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Title = "选择 CSV 导出位置";
                sfd.Filter = "CSV 文件|*.csv";
                // A timestamped default name keeps repeated runs from proposing the same file.
                sfd.FileName = "GUID_结果_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
                // A folder scan starts the save dialog in the scanned folder; otherwise it starts
                // in the drawing's folder or on the Desktop.
                sfd.InitialDirectory = folder ?? currentDir;

                StreamWriter csvWriter;
                using (sfd)
                {
                    if (sfd.ShowDialog() != DialogResult.OK) return;
                    // The output file is opened before the progress window is shown, so a locked
                    // or unwritable CSV stops the whole batch and reaches the outer catch.
                    csvWriter = new StreamWriter(sfd.FileName);
                }

                // These counters are changed inside the Shown handler and read only after the
                // modal progress window has returned.
                int ok = 0, fail = 0;
                DateTime start = DateTime.Now;

                // With ControlBox off, the window has no close button and ends only through the
                // Close call at the end of the Shown handler.
                Form progressDlg = new Form()
                {
                    Text = "批量提取 GUID",
                    Size = new Size(520, 200),
                    StartPosition = FormStartPosition.CenterScreen,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ShowInTaskbar = false,
                    ControlBox = false
                };
                DialogStyle.Prepare(progressDlg);

                Label progressInfo = new Label()
                {
                    Text = "正在提取 DWG 文件的 GUID...",
                    Location = new Point(15, 12),
                    Size = new Size(480, 20)
                };

                // Maximum equals the file count, and the loop sets Value to i + 1, so the bar runs
                // from 1 up to the full count.
                ProgressBar progressBar = new ProgressBar()
                {
                    Location = new Point(15, 40),
                    Size = new Size(480, 25),
                    Minimum = 0,
                    Maximum = finalFiles.Count
                };

                Label progressStatus = new Label()
                {
                    Text = "准备就绪",
                    Location = new Point(15, 75),
                    Size = new Size(480, 18)
                };

                Label progressCount = new Label()
                {
                    Text = $"0 / {finalFiles.Count}",
                    Location = new Point(15, 98),
                    Size = new Size(480, 18)
                };

                Label processedLabel = new Label()
                {
                    Text = "已处理文件：",
                    Location = new Point(15, 125),
                    Size = new Size(480, 18)
                };

                ListBox processedList = new ListBox()
                {
                    Location = new Point(15, 148),
                    Size = new Size(480, 185),
                    HorizontalScrollbar = true
                };

                progressDlg.Controls.AddRange(new Control[] { progressInfo, progressBar, progressStatus, progressCount, processedLabel, processedList });

                // The loop starts only once the window is visible. It runs on the UI thread, so
                // the window repaints only through the DoEvents call below.
                progressDlg.Shown += (s, e) =>
                {
                    // The using block takes ownership of the writer opened earlier, so the CSV is
                    // flushed and closed when the loop ends.
                    using (StreamWriter sw = csvWriter)
                    {
                        sw.WriteLine("文件名,GUID,文件路径");
                        for (int i = 0; i < finalFiles.Count; i++)
                        {
                            string f = finalFiles[i];
                            string fileName = Path.GetFileName(f);
                            try
                            {
                                // A database built with no default drawing and no document is only
                                // a reading container, and the using block disposes it after every
                                // file.
                                using (Database db = new Database(false, true))
                                {
                                    // Share mode allows reading drawings that are open elsewhere.
                                    // CloseInput(true) loads the whole drawing and lets go of the
                                    // file before the GUID is read.
                                    db.ReadDwgFile(f, FileOpenMode.OpenForReadAndAllShare, false, null);
                                    db.CloseInput(true);
                                    string guid = db.FingerprintGuid.ToString();
                                    // Fields holding a comma or quote are quoted, so a comma in a
                                    // file name or path stays in its column.
                                    sw.WriteLine($"{CsvField(fileName)},{guid},{CsvField(f)}");
                                    ok++;
                                }
                            }
                            catch
                            {
                                try
                                {
                                    // The fallback exports the drawing to a temporary DXF and
                                    // pulls $FINGERPRINTGUID from its text. A success here also
                                    // counts toward ok.
                                    string guid = GuidService.ReadGuidFromDxfText(f);
                                    sw.WriteLine($"{CsvField(fileName)},{guid},{CsvField(f)}");
                                    ok++;
                                }
                                catch
                                {
                                    // A failed file still gets a row, so the CSV lists every input
                                    // and has "读取失败" in the GUID column.
                                    sw.WriteLine($"{CsvField(fileName)},读取失败,{CsvField(f)}");
                                    fail++;
                                }
                            }

                            // 更新进度条和状态
                            if (i % 5 == 0 || i == finalFiles.Count - 1)
                            {
                                progressBar.Value = i + 1;
                                progressStatus.Text = $"正在: {fileName}";
                                progressCount.Text = $"{i + 1} / {finalFiles.Count}";
                                // When the list already holds more than 100 names, the oldest is
                                // dropped before the new one is added, so it never exceeds 101
                                // entries.
                                if (processedList.Items.Count > 100)
                                    processedList.Items.RemoveAt(0);
                                processedList.Items.Add(fileName);
                                System.Windows.Forms.Application.DoEvents();
                            }

                            // A full collection with a finalizer pass is forced at i = 100, 200
                            // and so on, but never at i = 0.
                            if (i > 0 && i % 100 == 0)
                            {
                                GC.Collect(); GC.WaitForPendingFinalizers();
                            }
                        }
                    }

                    // Closing here lets the ShowModalDialog call below return once the whole list
                    // is done.
                    progressDlg.Close();
                };

                Application.ShowModalDialog(progressDlg);
                progressDlg.Dispose();

                // start was taken before the progress window was built, so the elapsed time covers
                // the window setup as well as the extraction.
                int elapsed = (int)(DateTime.Now - start).TotalSeconds;
                WriteMsg($"\n✅ 完成: 成功 {ok} / 失败 {fail}  耗时 {elapsed}s  结果: {sfd.FileName}");
            }
            catch (Exception ex)
            {
                WriteMsg("\n❌ " + ex.Message);
            }
        }

        // ==========================================
        // 单个 GUID
        // ==========================================
        [CadCommand("GUID")]
        public static void Run()
        {
            // 1. 想抓现在打开图纸的 GUID
            try
            {
                // Any failure, such as having no active document, falls through to the DXF route.
                WriteMsg("\n✅ " + GuidService.GetCurrentGuid());
            }
            catch
            {
                // 2. 图纸被占用或未打开，尝试从 DXF 文本读
                try
                {
                    // The fallback reads the drawing's saved file on disk, so it gives the GUID of
                    // that file rather than the one held in memory.
                    string path = Application.DocumentManager.MdiActiveDocument.Database.Filename;

                    // The "(DXF)" suffix shows which route produced the value.
                    WriteMsg("\n✅ " + GuidService.ReadGuidFromDxfText(path) + " (DXF)");
                }
                catch (Exception ex)
                {
                    WriteMsg("\n❌ " + ex.Message);
                }
            }
        }

        // ==========================================
        // 辅助输出
        // ==========================================
        private static void WriteMsg(string message)
        {
            // Output goes to the active document's editor, so every message depends on a drawing
            // being open.
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(message);
        }

        /// <summary>
        /// A value is quoted only when it contains a comma, a double quote or a line break, and
        /// inner quotes are doubled. For example, a,b.dwg becomes "a,b.dwg" and 5"x.dwg becomes
        /// "5""x.dwg"; other values pass through unchanged.
        /// </summary>
        private static string CsvField(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
