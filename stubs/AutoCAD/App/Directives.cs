// Lines that start with '>' drive the stand-in's windows from typed input, as a user's clicks
// would: list and take screenshots of open windows, set fields, press buttons (in a dialog, or on
// the ribbon or classic menu), close dialogs, pre-select objects. Syntax in stubs/AutoCAD/README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.StandIn;
using Autodesk.Windows;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadStandIn
{
    internal static class Directives
    {
        public static bool Handle(string line, MainWindow main)
        {
            var text = line.Substring(1).Trim();
            var space = text.IndexOf(' ');
            var verb = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : text.Substring(space + 1).Trim();
            CadSession.WriteMessage("\n" + line + "\n");
            switch (verb)
            {
                case "forms": ListForms(); return true;
                case "click": Click(rest, main); return true;
                case "set": Set(rest); return true;
                case "check": Check(rest); return true;
                case "select": SelectItem(rest); return true;
                case "close": Close(rest); return true;
                case "shot": Shot(rest); return true;
                case "wait": Wait(rest); return true;
                case "ribbon": ListRibbon(main); return true;
                case "menu": ListMenu(); return true;
                case "pick": Pick(rest); return true;
                default: return false;
            }
        }

        private static List<Form> OpenForms() => Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is MainWindow)).ToList();
        /// <summary>The window a directive acts on: the newest open dialog or palette.</summary>
        private static Form Top() => OpenForms().LastOrDefault();

        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (var d in All(c)) yield return d;
            }
        }

        private static bool Matches(Control c, string key) =>
            string.Equals(c.Name, key, StringComparison.OrdinalIgnoreCase) ||
            string.Equals((c.Text ?? "").Replace("&", "").Trim(), key, StringComparison.OrdinalIgnoreCase);

        private static Control Find(string key)
        {
            foreach (var f in OpenForms().AsEnumerable().Reverse())
            {
                var c = All(f).FirstOrDefault(x => Matches(x, key) && x.Visible);
                if (c != null) return c;
            }
            // "GROUP/TEXT": the control TEXT in the nearest container that also holds a control GROUP
            // (a group's title label or box), for dialogs that repeat a label in several groups
            var slash = key.IndexOf('/');
            if (slash <= 0) return null;
            string group = key.Substring(0, slash), name = key.Substring(slash + 1);
            foreach (var f in OpenForms().AsEnumerable().Reverse())
                foreach (var g in All(f).Where(x => Matches(x, group) && x.Visible))
                    for (var p = (Control)g; p != null; p = p.Parent)
                    {
                        var c = All(p).FirstOrDefault(x => Matches(x, name) && x.Visible);
                        if (c != null) return c;
                    }
            return null;
        }

        private static void ListForms()
        {
            foreach (var f in OpenForms())
            {
                CadSession.WriteMessage("窗口: " + f.Text + (f.Modal ? "（模态）" : "") + "\n");
                foreach (var c in All(f).Where(c => c.Visible))
                {
                    string value = c is DataGridView g ? g.Rows.Count + " 行 × " + g.Columns.Count + " 列"
                        : c is ListBox lb ? lb.Items.Count + " 项" : c is CheckBox cb ? (cb.Checked ? "☑ " : "☐ ") + cb.Text : c.Text;
                    CadSession.WriteMessage("  " + c.GetType().Name + (string.IsNullOrEmpty(c.Name) ? "" : " #" + c.Name) + ": " + value + "\n");
                    if (c is DataGridView grid)
                        foreach (DataGridViewRow r in grid.Rows)
                            CadSession.WriteMessage("    | " + string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(x => Convert.ToString(x.FormattedValue, CultureInfo.InvariantCulture))) + "\n");
                }
            }
        }

        private static void Click(string key, MainWindow main)
        {
            var c = Find(key);
            if (c is Button b) { b.PerformClick(); return; }
            if (c is RadioButton rb) { rb.Checked = true; return; }
            if (c is CheckBox cb) { cb.Checked = !cb.Checked; return; }
            if (c != null) { c.Focus(); return; }
            foreach (var f in OpenForms().AsEnumerable().Reverse())
                foreach (var strip in All(f).OfType<ToolStrip>())
                    foreach (ToolStripItem item in strip.Items)
                        if (string.Equals(item.Text?.Replace("&", ""), key, StringComparison.OrdinalIgnoreCase)) { item.PerformClick(); return; }
            // the ribbon: "tab/button" or just the button's text
            var ribbon = ComponentManager.Ribbon;
            if (ribbon != null)
            {
                var parts = key.Split('/');
                foreach (var tab in ribbon.Tabs)
                {
                    if (parts.Length > 1 && !string.Equals(tab.Title, parts[0], StringComparison.OrdinalIgnoreCase)) continue;
                    var name = parts[parts.Length - 1];
                    var button = main.RibbonButtons(tab).FirstOrDefault(x => string.Equals((x.Text ?? "").Trim('\u3000', ' '), name, StringComparison.OrdinalIgnoreCase));
                    if (button != null) { MainWindow.Click(button); return; }
                }
            }
            // the classic menu: "menu/item"
            var mp = key.Split('/');
            if (mp.Length == 2)
            {
                var pop = AcadComApplication.Instance.MenuBar.Menus.FirstOrDefault(m => m.Name == mp[0]);
                var item = pop?.Items.FirstOrDefault(i => i.Label == mp[1]);
                if (item != null) { MainWindow.SendMacro(item); return; }
            }
            CadSession.WriteMessage("未找到可点击的“" + key + "”\n");
        }

        private static void Set(string rest)
        {
            // a name with spaces is quoted: >set "File name:" value
            var quoted = rest.StartsWith("\"") ? rest.IndexOf('"', 1) : -1;
            var space = quoted > 0 ? quoted + 1 : rest.IndexOf(' ');
            var key = quoted > 0 ? rest.Substring(1, quoted - 1) : space < 0 ? rest : rest.Substring(0, space);
            var value = space < 0 || space >= rest.Length ? "" : rest.Substring(space + 1).TrimStart();
            var c = Find(key);
            switch (c)
            {
                case NumericUpDown n: n.Value = decimal.Parse(value, CultureInfo.InvariantCulture); break;
                case ComboBox cb when cb.DropDownStyle == ComboBoxStyle.DropDownList: cb.SelectedIndex = cb.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == value); break;
                case CheckBox chk: chk.Checked = value == "1" || value.Equals("on", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                case null:
                case Label _:
                    // a label followed by its field: set the next editable control after the label
                    var label = OpenForms().AsEnumerable().Reverse().SelectMany(All).FirstOrDefault(x => x is Label && Matches(x, key));
                    var field = label == null ? null : FieldRightOf(label) ?? label.Parent.Controls.Cast<Control>().SkipWhile(x => x != label).Skip(1).FirstOrDefault(x => x is TextBoxBase || x is NumericUpDown || x is ComboBox);
                    if (field == null) { CadSession.WriteMessage("未找到控件“" + key + "”\n"); return; }
                    if (field is NumericUpDown nu) nu.Value = decimal.Parse(value, CultureInfo.InvariantCulture); else field.Text = value;
                    break;
                default: c.Text = value; break;
            }
        }

        /// <summary>The editable field on the label's row, nearest to its right, as the user sees it.</summary>
        private static Control FieldRightOf(Control label)
        {
            var l = label.RectangleToScreen(label.ClientRectangle);
            return All(label.FindForm()).Where(x => x.Visible && (x is TextBoxBase || x is NumericUpDown || x is ComboBox))
                .Select(x => (x, r: x.RectangleToScreen(x.ClientRectangle)))
                .Where(t => t.r.Left >= l.Right - 2 && t.r.Top < l.Bottom && t.r.Bottom > l.Top)
                .OrderBy(t => t.r.Left).Select(t => t.x).FirstOrDefault();
        }

        private static void Check(string rest)
        {
            var parts = rest.Split(' ');
            if (Find(parts[0]) is CheckBox cb) cb.Checked = parts.Length < 2 || parts[1] != "off";
        }

        private static void SelectItem(string rest)
        {
            var space = rest.IndexOf(' ');
            if (space < 0) return;
            var c = Find(rest.Substring(0, space)); var value = rest.Substring(space + 1);
            if (c is ComboBox cb) { var i = cb.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == value); if (i >= 0) cb.SelectedIndex = i; else cb.Text = value; }
            else if (c is ListBox lb) { var i = lb.Items.Cast<object>().ToList().FindIndex(o => o.ToString() == value); if (i >= 0) lb.SelectedIndex = i; }
            else if (c is TabControl tc) { foreach (TabPage p in tc.TabPages) if (p.Text == value) tc.SelectedTab = p; }
        }

        private static void Close(string rest)
        {
            var f = Top();
            if (f == null) { CadSession.WriteMessage("没有打开的窗口\n"); return; }
            var r = rest.ToLowerInvariant();
            f.DialogResult = r == "ok" || r == "yes" ? (r == "yes" ? DialogResult.Yes : DialogResult.OK) : r == "no" ? DialogResult.No : DialogResult.Cancel;
            if (!f.Modal) f.Close();
        }

        /// <summary>A picture of the screen (Xvfb) or of the top window when the screen cannot be read.</summary>
        private static void Shot(string file)
        {
            if (string.IsNullOrEmpty(file)) file = "shot.png";
            try
            {
                var bounds = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(bounds.Width, bounds.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    bmp.Save(file, ImageFormat.Png);
                }
            }
            catch
            {
                var f = Top() ?? Application.OpenForms.Cast<Form>().FirstOrDefault();
                if (f == null) return;
                using (var bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); bmp.Save(file, ImageFormat.Png); }
            }
            CadSession.WriteMessage("截图: " + file + "\n");
        }

        private static void Wait(string ms)
        {
            var until = DateTime.Now.AddMilliseconds(int.TryParse(ms, out var v) ? v : 500);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                CadSession.Idle(until); // idle CAD: sent text and plug-ins' queued work run
                System.Threading.Thread.Sleep(10);
            }
        }

        private static void ListRibbon(MainWindow main)
        {
            var ribbon = ComponentManager.Ribbon;
            if (ribbon == null) { CadSession.WriteMessage("（无功能区）\n"); return; }
            foreach (var tab in ribbon.Tabs)
            {
                CadSession.WriteMessage("选项卡 " + tab.Title + " [" + tab.Id + "]\n");
                foreach (var p in tab.Panels.Where(x => x.Source != null))
                    CadSession.WriteMessage("  面板 " + p.Source.Title + ": " + string.Join("、", main.RibbonButtons(new RibbonTab { Panels = { p } }).Select(b => (b.Text ?? "").Trim('\u3000', ' '))) + "\n");
            }
        }

        private static void ListMenu()
        {
            foreach (var m in AcadComApplication.Instance.MenuBar.Menus)
                CadSession.WriteMessage("菜单 " + m.Name + ": " + string.Join("、", m.Items.Where(i => i.Label != "-").Select(i => i.Label + "=" + i.Macro)) + "\n");
        }

        private static void Pick(string rest)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var space = (BlockTableRecord)doc.Database.CurrentSpaceId.Target;
            var ids = rest.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)
                ? space.Cast<ObjectId>().ToArray()
                : rest.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(h => doc.Database.TryGetObjectId(Autodesk.AutoCAD.DatabaseServices.Handle.Parse(h), out var id) ? id : ObjectId.Null).Where(i => !i.IsNull).ToArray();
            doc.Editor.SetImpliedSelection(ids);
            CadSession.WriteMessage("已预选 " + ids.Length + " 个对象\n");
        }
    }
}
