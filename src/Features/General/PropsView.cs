/*
 * Mirrors the current AutoCAD pickfirst selection into a self-painted property list. PollSelection
 * throttles calls to RefreshFromSelection, which builds a key from the selected handles and only
 * calls Rebuild when that key changes or a refresh is forced. Rebuild fetches a PropSnapshot,
 * resyncs the type combo and runs Layout, which flattens the snapshot into Line records with
 * absolute Y offsets. OnPaint, HitTest, the mouse and key handlers and the context menu all index
 * into that list, so _selected, _hover and _editIndex are positions in it and are reset whenever
 * it is rebuilt. Edits go through one floating TextBox, and CommitEdit sends the text to a writer
 * chosen by row kind. A successful edit, or a successful type change in the combo, forces a
 * refresh so the list shows what was written.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// CAD 式属性面板：分区 + 等宽两列 + 就地编辑 + 右键菜单。
    /// 绘制/命中区自绘；只有就地编辑用一只 TextBox（浮在行上，不是整张画布是控件）。
    /// </summary>
    internal sealed class PropsView : ScrollableControl
    {
        /// <summary>
        /// PadX is the side margin for header text, band text and row separators. Indent also
        /// shifts row labels right of band titles and is subtracted from text widths. Unlike
        /// RowHeight and the header offsets, neither is scaled for DPI.
        /// </summary>
        private const int PadX = 8;
        private const int Indent = 16;

        /// <summary>
        /// OnPaint clears the whole surface with Paper, which is why OnPaintBackground does
        /// nothing.
        /// </summary>
        private static readonly Color Paper = Color.White;
        private static readonly Color BandBack = Color.FromArgb(239, 239, 239);
        private static readonly Color BandLine = Color.FromArgb(208, 208, 208);
        private static readonly Color RowLine = Color.FromArgb(240, 240, 240);
        /// <summary>
        /// ForeOf uses PublicFore for Model and Public rows, PrivateFore for Private and Payload
        /// rows, and MutedFore for the rest; MutedFore also colours the title of an unrecognised
        /// snapshot.
        /// </summary>
        private static readonly Color PublicFore = Color.FromArgb(11, 92, 171);
        private static readonly Color PrivateFore = Color.FromArgb(31, 31, 31);
        private static readonly Color MutedFore = Color.FromArgb(138, 138, 138);
        /// <summary>
        /// When one row is both selected and hovered, DrawRow paints SelectBack and ignores
        /// HoverBack.
        /// </summary>
        private static readonly Color SelectBack = Color.FromArgb(207, 228, 247);
        private static readonly Color HoverBack = Color.FromArgb(246, 249, 253);

        /// <summary>
        /// Flattened display list of band headers and rows in drawing order, rebuilt by Layout; its
        /// indices are what _selected, _hover and _editIndex hold.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>();
        /// <summary>
        /// Sections whose rows Layout leaves out. The set survives Rebuild, so a folded section
        /// stays folded when the selection changes.
        /// </summary>
        private readonly HashSet<PropKind> _collapsed = new HashSet<PropKind>();
        private readonly TextBox _editor;
        private readonly ComboBox _typeCombo;
        private readonly ToolTip _tip = new ToolTip();
        private readonly ContextMenuStrip _menu;

        /// <summary>
        /// Component types listed for _nodeTypeDb. They are reloaded only when the first selected
        /// object belongs to a different Database instance.
        /// </summary>
        private List<ComponentPropsBuilder.NodeType> _nodeTypes
            = new List<ComponentPropsBuilder.NodeType>();

        private Database _nodeTypeDb;
        /// <summary>
        /// True while SyncTypeCombo sets the combo from code, so the resulting SelectedIndexChanged
        /// does not write component references back.
        /// </summary>
        private bool _syncingCombo;
        private PropSnapshot _snapshot = new PropSnapshot();
        private ObjectId[] _ids = Array.Empty<ObjectId>();
        /// <summary>
        /// Comma-joined handles of the last selection that was shown; an unforced refresh with the
        /// same key returns early.
        /// </summary>
        private string _selectionKey = "";
        /// <summary>
        /// Line indices, with -1 meaning none. _editIndex &gt;= 0 means the floating editor is open
        /// over that line.
        /// </summary>
        private int _selected = -1;
        private int _hover = -1;
        private int _editIndex = -1;
        private int _contentHeight;
        /// <summary>
        /// Starts at MinValue so the first PollSelection call always goes through the throttle.
        /// </summary>
        private DateTime _lastPoll = DateTime.MinValue;
        /// <summary>
        /// Set while CommitEdit is writing, so neither a nested CommitEdit call nor the editor's
        /// Leave handler commits a second time in that window.
        /// </summary>
        private bool _committing;

        public PropsView()
        {
            // Double-buffered user painting, with background and foreground both drawn in OnPaint
            // to avoid flicker.
            SetStyle(
                ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.SupportsTransparentBackColor,
                true);
            // The scroll range comes from AutoScrollMinSize, which Layout sets to the content
            // height.
            AutoScroll = true;
            BackColor = Paper;
            Font = DialogStyle.UiFont;

            // The one in-place editor stays hidden until BeginEdit moves it over a value cell.
            _editor = new TextBox { BorderStyle = BorderStyle.FixedSingle, Visible = false, Font = DialogStyle.UiFont };
            _editor.KeyDown += (_, e) =>
            {
                // Enter commits and Escape cancels; SuppressKeyPress keeps either key from
                // reaching the TextBox as input.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitEdit(); }
                else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CancelEdit(); }
            };
            // Leaving the editor commits the text, but only while an edit is open and no commit is
            // already running.
            _editor.Leave += (_, _) => { if (_editIndex >= 0 && !_committing) CommitEdit(); };
            Controls.Add(_editor);

            // DropDownList allows only the listed component types to be picked; free text cannot
            // be typed.
            _typeCombo = new ComboBox
            {
                Visible = false,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = DialogStyle.UiFont,
                FlatStyle = FlatStyle.Flat,
            };
            // This also fires for index changes made from code; ApplyTypeSelection filters those
            // out through _syncingCombo.
            _typeCombo.SelectedIndexChanged += (_, _) => ApplyTypeSelection();
            Controls.Add(_typeCombo);

            _menu = BuildContextMenu();
            ContextMenuStrip = _menu;
        }

        private ContextMenuStrip BuildContextMenu()
        {
            var menu = new ContextMenuStrip { Font = DialogStyle.UiFont };
            menu.Items.Add("定位图元（选中并在图上高亮）", null, (_, _) => LocateEntities());
            menu.Items.Add("复制值", null, (_, _) => CopyOf(row => row.Value));
            menu.Items.Add("复制字段名", null, (_, _) => CopyOf(row => row.Key));
            // The menu opens only when a row is under the pointer or, failing that, selected.
            // CopyOf uses the same hover-first rule, so the items act on the row this check found.
            menu.Opening += (_, e) =>
            {
                PropRow row = RowOf(_hover >= 0 ? _hover : _selected);
                e.Cancel = row == null;
            };
            return menu;
        }

        /// <summary>
        /// Returns null for an out-of-range index and for band lines, so callers treat section
        /// headers the same as empty space.
        /// </summary>
        private PropRow RowOf(int index)
        {
            if (index < 0 || index >= _lines.Count || _lines[index].IsBand) return null;
            return _lines[index].Row;
        }

        /// <summary>
        /// An empty value or key leaves the clipboard untouched. Clipboard errors are swallowed
        /// because the copy is a convenience.
        /// </summary>
        private void CopyOf(Func<PropRow, string> pick)
        {
            PropRow row = RowOf(_hover >= 0 ? _hover : _selected);
            if (row == null) return;
            string text = pick(row);
            if (string.IsNullOrEmpty(text)) return;
            try { Clipboard.SetText(text); } catch { }
        }

        /// <summary>
        /// Acts on the whole displayed selection, not on the row under the pointer, by making _ids
        /// the pickfirst set and reporting the count on the command line.
        /// </summary>
        private void LocateEntities()
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null || _ids.Length == 0) return;
                doc.Editor.SetImpliedSelection(_ids);
                doc.Editor.WriteMessage($"\n已在图上选中 {_ids.Length} 个图元");
            }
            catch
            {
                // 不阻断
            }
        }

        /// <summary>下拉里选了别的类型：写回所选图元的构件引用，失败时标红并提示原因。</summary>
        private void ApplyTypeSelection()
        {
            // Skips the write for selection changes that SyncTypeCombo makes while loading the
            // combo.
            if (_syncingCombo) return;
            if (!(_typeCombo.SelectedItem is ComponentPropsBuilder.NodeType node)) return;
            // WriteRefs returns how many objects it changed; zero counts as failure, and why
            // carries the reason.
            int done = ComponentPropsBuilder.WriteRefs(_ids, node.Code, node.Name, out string why);
            if (done == 0)
            {
                _typeCombo.BackColor = Color.FromArgb(0xFF, 0xE8, 0xE8);   // 扩展色板里的"删除"，只用于出错
                // The reason shows under the combo for six seconds, with a generic message when
                // none was given.
                _tip.Show(why ?? "改构件类型失败", _typeCombo, 0, _typeCombo.Height, 6000);
                return;
            }
            _typeCombo.BackColor = SystemColors.Window;
            // Clearing the key and forcing a refresh rebuilds the snapshot, so the rows show the
            // new component reference.
            _selectionKey = "";
            RefreshFromSelection(true);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                ?.Editor.WriteMessage($"\n已把 {done} 个图元改为「{node.Name}」");
        }

        // ----- 度量（随显示器分辨率等比例缩放，而不是写死 96 DPI 下的像素）-----

        /// <summary>一行的高度：字高按真实 DPI 缩放，再乘一个按同一比例缩放的留白。</summary>
        private int RowHeight
        {
            get
            {
                // Clamped to at least 1, so rows never get smaller than at 96 DPI. For example, at
                // scale 1.5 with an em height of 12: 18 + 12 = 30 pixels.
                float scale = Math.Max(1f, DialogStyle.DpiScale(this));
                return (int)Math.Round(DialogStyle.EmHeightAt96Dpi(Font) * scale)
                    + (int)Math.Round(8f * scale);
            }
        }

        /// <summary>
        /// Whole-number scale used for the header and combo offsets. For example, 1.25 rounds to 1
        /// and 1.75 to 2, so these offsets grow in steps while RowHeight grows smoothly.
        /// </summary>
        private int Scale => Math.Max(1, (int)Math.Round(DialogStyle.DpiScale(this)));

        /// <summary>最多每 120ms 问一次当前选择集。</summary>
        public void PollSelection()
        {
            // Callers can call this on every idle tick: a hidden or disposed view does nothing,
            // and the work runs at most once per 120 ms.
            if (!Visible || IsDisposed) return;
            if ((DateTime.UtcNow - _lastPoll).TotalMilliseconds < 120) return;
            _lastPoll = DateTime.UtcNow;
            RefreshFromSelection(false);
        }

        /// <summary>重读当前选择集；选择没变且不强制时直接返回，否则重建并重画。</summary>
        public void RefreshFromSelection(bool force)
        {
            if (IsDisposed) return;

            ObjectId[] current;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    Rebuild(Array.Empty<ObjectId>());
                    return;
                }
                // Reads the pickfirst set; any status other than OK, such as an empty selection,
                // is treated as nothing selected.
                PromptSelectionResult sel = doc.Editor.SelectImplied();
                current = sel.Status == PromptStatus.OK && sel.Value != null
                    ? sel.Value.GetObjectIds()
                    : Array.Empty<ObjectId>();
            }
            catch
            {
                // If reading the selection throws, the current display is kept as it is.
                return;
            }

            // The key follows the order of the handles, so the same objects returned in a
            // different order count as a change.
            string key = string.Join(",", current.Select(id => id.Handle.ToString()));
            if (!force && key == _selectionKey) return;
            _selectionKey = key;
            Rebuild(current);
        }

        private void Rebuild(ObjectId[] ids)
        {
            // Closes any open editor first, dropping unsaved text, so it does not stay over a line
            // of the old list.
            CancelEdit();
            _ids = ids ?? Array.Empty<ObjectId>();
            _snapshot = ComponentPropsBuilder.Build(_ids);
            // The old indices point into the list that Layout is about to replace, so they are
            // cleared.
            _selected = -1;
            _hover = -1;
            // This must run before Layout, because HeaderHeight, and so the position of every row,
            // depends on whether the combo is visible.
            SyncTypeCombo();
            Layout();
            Invalidate();
        }

        private void SyncTypeCombo()
        {
            _syncingCombo = true;
            try
            {
                // The type list comes from the first selected object's database; with nothing
                // selected the combo is hidden.
                Database db = _ids.Length > 0 ? _ids[0].Database : null;
                if (db == null) { _typeCombo.Visible = false; return; }

                if (!ReferenceEquals(db, _nodeTypeDb))     // 换图就换一张表
                {
                    _nodeTypeDb = db;
                    _nodeTypes = ComponentPropsBuilder.ListNodeTypes(db);
                    _typeCombo.Items.Clear();
                    foreach (ComponentPropsBuilder.NodeType t in _nodeTypes) _typeCombo.Items.Add(t);
                }
                if (_nodeTypes.Count == 0) { _typeCombo.Visible = false; return; }

                // The current type is preselected only for a single selection, from the
                // ref:ComponentName row. A missing, empty or "?" name leaves the combo unselected.
                string name = _ids.Length == 1
                    ? _snapshot.Rows.FirstOrDefault(r => r.Key == "ref:ComponentName")?.Value
                    : null;
                // Finds the first type whose Name matches, ignoring case, or -1. For example, a
                // name that matches the third item gives index 2.
                int idx = string.IsNullOrEmpty(name) || name == "?"
                    ? -1
                    : _typeCombo.Items.Cast<ComponentPropsBuilder.NodeType>()
                        .Select((t, i) => (node: t, i))
                        .Where(p => string.Equals(p.node.Name, name, StringComparison.OrdinalIgnoreCase))
                        .Select(p => p.i)
                        .DefaultIfEmpty(-1)
                        .First();
                // Setting the index raises SelectedIndexChanged, which the flag set above turns
                // into a no-op.
                _typeCombo.SelectedIndex = idx;
                _typeCombo.Visible = true;
                _typeCombo.BackColor = SystemColors.Window;
            }
            finally
            {
                // Clears the flag even after the early returns that hide the combo.
                _syncingCombo = false;
            }
        }

        private void Layout()
        {
            _lines.Clear();
            int h = RowHeight;
            // Rows start below the header, which already makes room for the combo when it is
            // visible.
            int y = HeaderHeight;
            if (_typeCombo.Visible)
            {
                _typeCombo.Bounds = new Rectangle(PadX, ComboTop + AutoScrollPosition.Y, Math.Max(80, ClientSize.Width - Indent * 1), ComboHeight);
            }

            // Sections always appear in this fixed order, whatever order the snapshot holds them
            // in. A kind with no rows gets no band at all.
            foreach (PropKind kind in new[] { PropKind.Qty, PropKind.Model, PropKind.Public, PropKind.Private, PropKind.Payload, PropKind.Quantity, PropKind.RawXData })
            {
                var rows = _snapshot.Of(kind).ToList();
                if (rows.Count == 0) continue;
                _lines.Add(new Line { IsBand = true, Kind = kind, Top = y, Height = h });
                y += h;
                // A folded section keeps its band line so it can be clicked open again.
                if (_collapsed.Contains(kind)) continue;
                foreach (PropRow row in rows)
                {
                    _lines.Add(new Line { Kind = kind, Row = row, Top = y, Height = h });
                    y += h;
                }
            }
            // Adds half a row of space at the bottom. For example, a header of 60 and h = 24 with
            // one band and three rows give y = 156 and a content height of 168.
            _contentHeight = Math.Max(y, HeaderHeight) + h / 2;
            // Width 0 means only a vertical scroll range is set.
            AutoScrollMinSize = new Size(0, _contentHeight);
        }

        // ----- 命中区高度/字体（随缩放，而不是写死字号）-----

        /// <summary>下拉框的目标高度：系统字高按显示器 DPI 加边框/内边距并放大一点。下拉列表自己是 WinForms 原生控件，Windows 会按它自己的字号自己拉大。</summary>
        private int ComboHeight
        {
            get
            {
                int scale = Scale;
                // For example, at Scale 2 with an em height of 12: 24 + 20 = 44 pixels.
                return (int)Math.Round((double)DialogStyle.EmHeightAt96Dpi(Font) * scale) + (int)Math.Round(10 * scale * 1.0);
            }
        }

        /// <summary>
        /// The same base offset as in HeaderHeight: a top margin, two text lines for title and
        /// subtitle, and a gap.
        /// </summary>
        private int ComboTop => (6 * Scale) + (Font.Height * 2) + (12 * Scale);

        private int HeaderHeight
        {
            get
            {
                int scale = Scale;
                int comboH = ComboHeight;
                int y = (6 * scale) + (Font.Height * 2) + (12 * scale);
                // With no visible combo the header ends below the text; otherwise it extends past
                // the combo by one more margin.
                if (_typeCombo == null || !_typeCombo.Visible) return y;
                return y + comboH + (6 * scale);
            }
        }

        // ----- 绘制 -----

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The whole surface is cleared here because background painting is switched off.
            g.Clear(Paper);

            Point scroll = AutoScrollPosition;
            // AutoScrollPosition is zero or negative, so after this transform every drawing call
            // uses content coordinates, and the header scrolls with the rows.
            g.TranslateTransform(scroll.X, scroll.Y);

            DrawHeader(g);

            foreach (Line line in _lines)
            {
                // Lines are sorted by Top, so lines above the visible area are skipped and the
                // loop stops at the first line below it.
                if (line.Top + line.Height < -scroll.Y) continue;
                if (line.Top > -scroll.Y + Height) break;
                if (line.IsBand) DrawBand(g, line); else DrawRow(g, line);
            }

            g.ResetTransform();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // 背景已经在 OnPaint 里整片涂白
        }

        private void DrawHeader(Graphics g)
        {
            int width = ClientSize.Width;
            int height = HeaderHeight;

            using (var back = new SolidBrush(Color.FromArgb(250, 250, 250)))
                g.FillRectangle(back, 0, 0, width, height);
            using (var line = new Pen(BandLine))
                g.DrawLine(line, 0, height - 1, width, height - 1);

            var r = new Rectangle(PadX, 6 * Scale, width - Indent, Font.Height + 4 * Scale);

            // The title is bold, and muted when the snapshot is not recognised.
            using (var titleFont = new Font(Font, FontStyle.Bold))
            using (var brush = new SolidBrush(_snapshot.Recognized ? PrivateFore : MutedFore))
                g.DrawString(_snapshot.Title, titleFont, brush, r);

            // The subtitle line is drawn only when there is text for it.
            if (!string.IsNullOrEmpty(_snapshot.Subtitle))
            {
                var sub = new Rectangle(PadX, r.Bottom + 2 * Scale, width - Indent, Font.Height + 2 * Scale);
                using (var brush = new SolidBrush(MutedFore))
                    g.DrawString(_snapshot.Subtitle, Font, brush, sub);
            }
        }

        private void DrawBand(Graphics g, Line line)
        {
            int width = ClientSize.Width;
            using (var back = new SolidBrush(BandBack))
                g.FillRectangle(back, 0, line.Top, width, line.Height);
            using (var pen = new Pen(BandLine))
                g.DrawLine(pen, 0, line.Top + line.Height - 1, width, line.Top + line.Height - 1);

            // The arrow shows whether the section is folded or open.
            string arrow = _collapsed.Contains(line.Kind) ? "▸" : "▾";
            var r = new Rectangle(PadX, line.Top + (line.Height - Font.Height) / 2, width - Indent, Font.Height);
            using (var brush = new SolidBrush(Color.FromArgb(43, 43, 43)))
                g.DrawString(arrow + " " + TitleOf(line.Kind), Font, brush, r);
        }

        private void DrawRow(Graphics g, Line line)
        {
            int width = ClientSize.Width;
            int index = _lines.IndexOf(line);       // 行数不大，这点开销可以忽略
            if (index == _selected)
                using (var back = new SolidBrush(SelectBack)) g.FillRectangle(back, 0, line.Top, width, line.Height);
            else if (index == _hover)
                using (var back = new SolidBrush(HoverBack)) g.FillRectangle(back, 0, line.Top, width, line.Height);

            using (var pen = new Pen(RowLine))
                g.DrawLine(pen, PadX, line.Top + line.Height - 1, width - PadX, line.Top + line.Height - 1);

            // 缩进 + 标签 | 分隔 + 值
            Color fore = ForeOf(line.Row);
            // The label fills the left half after the indent and the value starts just right of
            // the middle. OnMouseDown and BeginEdit use the same midpoint to find the value
            // column.
            var label = new Rectangle(PadX + Indent, line.Top + (line.Height - Font.Height) / 2,
                width / 2 - PadX - Indent, Font.Height);
            var value = new Rectangle(width / 2 + 2, label.Y, width - width / 2 - PadX - 2, Font.Height);
            using (var brush = new SolidBrush(fore))
            {
                g.DrawString(line.Row.Label, Font, brush, label);
                // An empty value shows as a dash, and the unit is added unless the value is "?".
                // Varies then replaces everything with "?", and Drift adds a warning mark and
                // orange text. For example, "3.2" with unit "m" and Drift shows "⚠ 3.2 m".
                string text = string.IsNullOrEmpty(line.Row.Value) ? "—" : line.Row.Value;
                if (!string.IsNullOrEmpty(line.Row.Unit) && line.Row.Value != "?") text += " " + line.Row.Unit;
                if (line.Row.Varies) text = "?";     // 多选时各图元取值不同
                Brush b = brush;
                Brush warn = null;
                if (line.Row.Drift && !line.Row.Varies)
                {
                    text = "⚠ " + text;
                    warn = new SolidBrush(Color.FromArgb(0xC4, 0x60, 0x00));   // 扩展色板 #C46000
                    b = warn;
                }
                // Long values are cut to one line with an ellipsis.
                using var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                // Only the warning brush is created here, so only it is disposed; b may be the
                // shared brush from the using block.
                try { g.DrawString(text, Font, b, value, format); }
                finally { warn?.Dispose(); }
            }
        }

        private static Color ForeOf(PropRow row)
        {
            if (row == null) return PrivateFore;
            // Rows whose Kind is the enum's default value get the same colour as Model and Public
            // rows.
            if (row.Kind == default(PropKind) || row.Kind == PropKind.Model || row.Kind == PropKind.Public)
                return PublicFore;
            if (row.Kind == PropKind.Private || row.Kind == PropKind.Payload) return PrivateFore;
            return MutedFore;
        }

        /// <summary>
        /// Any kind not listed, including RawXData, gets the raw XData title.
        /// </summary>
        private static string TitleOf(PropKind kind)
        {
            switch (kind)
            {
                case PropKind.Qty: return "算量标签（改任意一行即赋值 · 支持多选批量）";
                case PropKind.Model: return "构件归属（决定按哪套规则处理 · 未知 kind 按自定义）";
                case PropKind.Public: return "公有属性（类型级 · 改一个改全部同构件）";
                case PropKind.Private: return "私有属性（图元级 · 只改选中）";
                case PropKind.Payload: return "构件参数（尺寸/标高可改 · 其余只读）";
                case PropKind.Quantity: return "工程量（旧口径 · 只读；新数据请看上面的「算量标签」）";
                default: return "原始 XData（只读 · 全部 APPID）";
            }
        }

        // ----- 交互 -----

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any open edit is committed first. A successful commit rebuilds _lines, so the hit
            // test below runs against the new list.
            if (_editIndex >= 0) CommitEdit();
            int hit = HitTest(e.Y);
            if (hit < 0) return;
            Line line = _lines[hit];
            if (line.IsBand)
            {
                // Toggles folding: Remove fails when the section was open, and then it is added to
                // the set instead.
                if (!_collapsed.Remove(line.Kind)) _collapsed.Add(line.Kind);
                CancelEdit();
                _selected = -1;
                _hover = -1;
                Layout();
                Invalidate();
                return;
            }
            _selected = hit;
            Invalidate();
            // A click in the left half only selects the row; a click in the right half also opens
            // the editor.
            if (line.Row != null && e.Button == MouseButtons.Left && e.X >= ClientSize.Width / 2) BeginEdit(hit);   // 右半列是值列
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int hit = HitTest(e.Y);
            // A double-click anywhere on a row, including the label column, opens the editor;
            // BeginEdit ignores bands.
            if (hit >= 0) BeginEdit(hit);
        }

        private void BeginEdit(int lineIndex)
        {
            if (lineIndex < 0 || lineIndex >= _lines.Count) return;
            Line line = _lines[lineIndex];
            if (line.IsBand || line.Row == null) return;

            // Read-only rows get a tooltip with a reason that depends on the row's kind, instead
            // of an editor.
            if (!line.Row.Editable)
            {
                string why;
                switch (line.Row.Kind)
                {
                    case PropKind.Qty:
                        why = "算量结果是按当前几何现算的：要改就改上面的取数方式/数量，或改几何"; break;
                    case PropKind.Model:
                        why = "行为族由 kind 派生，不能直接改；要改请改「构件类型（kind）」"; break;
                    case PropKind.Quantity:
                        why = "工程量是按算量口径算出来的，要改就改构成它的参数"; break;
                    case PropKind.Payload:
                        why = "这一项不是几何参数（尺寸/标高才可以改），请用对应的建模/编辑命令"; break;
                    default:
                        why = "原始 XData 是存储视图，要改请改上面的属性行"; break;
                }
                // Adding AutoScrollPosition.Y turns the line's content Y into a client Y, so the
                // tooltip appears just under the visible row.
                _tip.Show(why, this, 8, line.Top + AutoScrollPosition.Y + line.Height, 4000);
                return;
            }

            _editIndex = lineIndex;
            int width = ClientSize.Width;
            // The editor covers the value cell in client coordinates, with at least 60 pixels of
            // width and 18 of height.
            _editor.Bounds = new Rectangle(
                width / 2 + 1,
                line.Top + AutoScrollPosition.Y + 1,
                Math.Max(MinValueWidth, width - width / 2 - PadX - 1),
                Math.Max(18, line.Height - 2));
            // A "?" value, which stands for differing values, opens with an empty editor rather
            // than the literal "?".
            _editor.Text = line.Row.Value == "?" ? string.Empty : line.Row.Value;
            _editor.BackColor = Color.White;
            _editor.Visible = true;
            _editor.BringToFront();
            _editor.Focus();
            _editor.SelectAll();
        }

        private void CommitEdit()
        {
            if (_editIndex < 0 || _committing) return;
            PropRow row = _lines[_editIndex].Row;
            string value = _editor.Text;
            // Compared against the displayed value with "?" treated as empty. Unchanged text just
            // closes the editor and writes nothing.
            string old = row.Value == "?" ? string.Empty : row.Value;
            if (row == null || string.Equals(value, old, StringComparison.Ordinal))
            {
                CancelEdit();
                return;
            }

            _committing = true;
            try
            {
                int done;
                string why;
                // Public rows are written as a type-level value. Payload rows go to the geometry
                // editor, keyed by the text after "payload:" and applied to the snapshot's Ids
                // when it has any. All other rows use the general Write.
                if (row.Kind == PropKind.Public)
                {
                    done = ComponentPropsBuilder.WriteTypeValue(_ids, row, value, out why);
                }
                else if (row.Kind == PropKind.Payload)
                {
                    GeometryEditResult geo = ComponentGeometryEdit.Apply(
                        _snapshot != null && _snapshot.Ids.Count > 0 ? (IEnumerable<ObjectId>)_snapshot.Ids : _ids,
                        row.Key.Substring("payload:".Length),
                        value);
                    done = geo.Changed;
                    why = geo.Error;
                    if (geo.Ok && !string.IsNullOrEmpty(geo.Summary))
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
                            ?.Editor.WriteMessage("\n" + geo.Summary);
                }
                else
                {
                    done = ComponentPropsBuilder.Write(_ids, row, value, out why);
                }
                // When nothing was written the editor stays open, tinted red, with the reason
                // below it, so the user can correct the text or press Escape.
                if (done == 0)
                {
                    _editor.BackColor = Color.FromArgb(0xFF, 0xE8, 0xE8);   // 扩展色板里的"删除"，只用于出错
                    _tip.Show(why ?? "写入失败", _editor, 0, _editor.Height, 6000);
                    return;
                }
                // The editor is hidden before the refresh because the rebuild replaces _lines and
                // would leave _editIndex pointing at the wrong line.
                HideEditor();
                _selectionKey = "";
                RefreshFromSelection(true);
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Uses row and value captured before the refresh, so the message matches what was
                // written.
                doc?.Editor.WriteMessage($"\n已写入 {done} 个图元：{row.Label} = {value}");
            }
            finally
            {
                // Clears the flag even when the write failed and the editor stayed open.
                _committing = false;
            }
        }

        private void CancelEdit()
        {
            HideEditor();
        }

        private void HideEditor()
        {
            // Also clears any tooltip attached to the editor, such as one left by a failed commit.
            _editIndex = -1;
            _editor.Visible = false;
            _tip.SetToolTip(_editor, string.Empty);
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Y);
            // Repaints and updates the tooltip only when the pointer moves onto a different line;
            // rows without a Hint clear the tooltip.
            if (hit == _hover) return;
            _hover = hit;
            string hint = hit >= 0 && !_lines[hit].IsBand ? _lines[hit].Row?.Hint : null;
            _tip.SetToolTip(this, string.IsNullOrEmpty(hint) ? string.Empty : hint);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover >= 0) { _hover = -1; Invalidate(); }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_editIndex >= 0) CommitEdit();
            // Each wheel notch scrolls three rows, using only the sign of Delta. For example, with
            // RowHeight 30, one notch down moves 90 pixels.
            int delta = -Math.Sign(e.Delta) * RowHeight * 3;
            // Limits scrolling to between 0 and the content height minus the view height.
            int max = Math.Max(0, AutoScrollMinSize.Height - Height);
            // AutoScrollPosition is set with a positive offset but reads back negative, hence the
            // sign flip.
            Point target = new Point(0, Math.Max(0, Math.Min(max, -AutoScrollPosition.Y + delta)));
            // The base call scrolls by its own amount, so the position is set after it.
            base.OnMouseWheel(e);
            AutoScrollPosition = target;
            Invalidate();
        }

        /// <summary>窗口尺寸一变，编辑器就放错位置（它挂在纵向滚动偏移的那一行上）→ 取消编辑，让人重新点一下。</summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Resizing moves the value column, so an open editor would no longer sit over its
            // cell.
            if (_editIndex >= 0) CancelEdit();
            Layout();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up)
            {
                // Indices of row lines only, so arrow keys skip bands; folded rows are not in
                // _lines at all.
                var rows = _lines.Select((l, i) => new { l, i }).Where(x => !x.l.IsBand).Select(x => x.i).ToList();
                if (rows.Count == 0) return;
                int at = rows.IndexOf(_selected);
                // Down from no selection goes to the first row and stops at the last; Up stops at
                // the first. For example, with rows [1,2,3,5] and _selected = 3, Down selects 5.
                int next = e.KeyCode == Keys.Down
                    ? (at < 0 ? 0 : Math.Min(rows.Count - 1, at + 1))
                    : (at <= 0 ? 0 : at - 1);
                _selected = rows[next];
                ScrollIntoView(_lines[_selected]);
                Invalidate();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Escape clears the row selection; the editor handles its own Escape.
                _selected = -1;
                Invalidate();
            }
        }

        private void ScrollIntoView(Line line)
        {
            // Scrolls only as far as needed to bring the line to the top or bottom edge of the
            // view.
            int viewTop = -AutoScrollPosition.Y;
            if (line.Top < viewTop)
                AutoScrollPosition = new Point(0, line.Top);
            else if (line.Top + line.Height > viewTop + Height)
                AutoScrollPosition = new Point(0, line.Top + line.Height - Height);
        }

        private int HitTest(int clientY)
        {
            // Converts the client Y to a content Y and scans all lines; a point below the last
            // line returns -1.
            int y = clientY - AutoScrollPosition.Y;
            for (int i = 0; i < _lines.Count; i++)
            {
                Line line = _lines[i];
                if (y >= line.Top && y < line.Top + line.Height) return i;
            }
            return -1;
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is not a child control, so it is disposed here; the editor, combo and
            // menu are left to the base class.
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Smallest width the in-place editor gets, even in a narrow panel.
        /// </summary>
        private const int MinValueWidth = 60;

        /// <summary>
        /// One drawn line of the panel. Bands carry only Kind; rows also carry their PropRow. Top
        /// is in content coordinates, not client coordinates.
        /// </summary>
        private sealed class Line
        {
            public bool IsBand;
            public PropKind Kind;
            public PropRow Row;
            public int Top;
            public int Height;
        }
    }
}
