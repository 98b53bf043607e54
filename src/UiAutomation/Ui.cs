/*
 * Window and control automation of the ui_* tools and route_and_wait, for this process's own
 * windows. Windows UI Automation is not on this machine, so this works on the Windows Forms windows
 * the program itself opened (Application.OpenForms: the main window, dialogs, palettes): it lists
 * them, dumps and searches their control trees, clicks buttons and check boxes, sets text, sends
 * keys and closes windows. Every call runs on the windows' own thread (Control.Invoke), so the
 * tools may call it from any thread. A window is named by a title substring; an empty title is the
 * main window (the first one opened). A control path is the child-index path from the window,
 * e.g. "2/0/1".
 */
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CadQuantityTakeoffToolbox.UiAutomation;

/// <summary>顶层窗口。</summary>
public sealed class UiWindow
{
    public string Handle { get; set; } = "";
    public string Title { get; set; } = "";
    public string ClassName { get; set; } = "";
    public bool Visible { get; set; }
    public bool IsModal { get; set; }
    public bool Enabled { get; set; }
    public bool IsMain { get; set; }
    public int[] Rect { get; set; } = new int[4];
}

/// <summary>控件树上的一个节点。</summary>
public sealed class UiNode
{
    public string Name { get; set; } = "";
    public string ControlType { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string AutomationId { get; set; } = "";
    public string Path { get; set; } = "";
    public int[] Rect { get; set; } = new int[4];
    public bool Enabled { get; set; }
    public bool Offscreen { get; set; }
    public List<string> Patterns { get; set; } = new List<string>();
    public string? Value { get; set; }
    public List<UiNode>? Children { get; set; }
}

public static class Ui
{
    // ---------------------------------------------------------------- 窗口

    public static List<UiWindow> ListWindows(int pid)
    {
        if (pid != Process.GetCurrentProcess().Id) return new List<UiWindow>();
        return OnUi(() => Forms().Select(Describe).ToList()) ?? new List<UiWindow>();
    }

    /// <summary>标题含 title 的第一个窗口（后打开的优先）；title 为空时是主窗口。没有时为 null。</summary>
    public static UiWindow? FindWindow(int pid, string title)
    {
        if (pid != Process.GetCurrentProcess().Id) return null;
        return OnUi(() => { var f = FindForm(title); return f == null ? null : Describe(f); });
    }

    // ---------------------------------------------------------------- 控件树

    public static UiNode DumpTree(int pid, string window, int depth, int max)
    {
        var form = RequireForm(pid, window);
        return OnUi(() =>
        {
            int count = 0;
            return Node(form, "", depth, max, ref count, true);
        })!;
    }

    public static List<UiNode> Find(int pid, string window, string? name, string? type, string? regex, bool includeOffscreen, int max)
    {
        var form = RequireForm(pid, window);
        var rx = string.IsNullOrEmpty(regex) ? null : new Regex(regex, RegexOptions.IgnoreCase);
        return OnUi(() =>
        {
            var hits = new List<UiNode>();
            foreach (var (c, path) in Walk(form, ""))
            {
                if (hits.Count >= Math.Max(1, max)) break;
                if (!includeOffscreen && !c.Visible) continue;
                var n = Label(c);
                if (!string.IsNullOrEmpty(name) && n.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (rx != null && !rx.IsMatch(n)) continue;
                if (!string.IsNullOrEmpty(type) && !string.Equals(TypeOf(c), type, StringComparison.OrdinalIgnoreCase)) continue;
                int count = 0;
                hits.Add(Node(c, path, 0, 1, ref count, false));
            }
            return hits;
        }) ?? new List<UiNode>();
    }

    // ---------------------------------------------------------------- 动作

    /// <summary>
    /// 点控件：按钮 PerformClick（Invoke），复选/单选框切换（Toggle），列表项选中（Select）。
    /// 点击在窗口线程上排队执行，300ms 内没完成（按钮打开了模态框或在等输入）时回 InvokeAsync；
    /// mode=mouse 直接排队不等（MouseClick）。
    /// </summary>
    public static string Click(int pid, string window, string? name, string? path, string? type, string mode)
    {
        Form form;
        try { form = RequireForm(pid, window); } catch (Exception ex) { return ex.Message; }
        var target = OnUi(() => Locate(form, name, path, type));
        if (target == null) return "没找到控件（name=" + name + " path=" + path + " type=" + type + "）";
        var label = OnUi(() => Label(target)) ?? "";
        Action act;
        string verb;
        switch (target)
        {
            case CheckBox cb: act = () => cb.Checked = !cb.Checked; verb = "Toggle"; break;
            case RadioButton rb: act = () => rb.Checked = true; verb = "Select"; break;
            case ButtonBase bb: act = () => { if (bb is Button b) b.PerformClick(); else bb.Select(); }; verb = "Invoke"; break;
            case TabPage tp: act = () => { if (tp.Parent is TabControl tc) tc.SelectedTab = tp; }; verb = "Select"; break;
            default: act = () => target.Focus(); verb = "Invoke"; break;
        }
        if (string.Equals(mode, "mouse", StringComparison.OrdinalIgnoreCase))
        {
            form.BeginInvoke(act);
            return "MouseClick: " + label;
        }
        var pending = form.BeginInvoke(act);
        if (!pending.AsyncWaitHandle.WaitOne(300)) return "InvokeAsync: " + label + "（点击已投递，按钮仍在执行）";
        return verb + ": " + label;
    }

    public static string SetText(int pid, string window, string value, string? name, string? path, string? type)
    {
        Form form;
        try { form = RequireForm(pid, window); } catch (Exception ex) { return ex.Message; }
        return OnUi(() =>
        {
            var target = Locate(form, name, path, type ?? "Edit") ?? Locate(form, name, path, type);
            if (target == null) return "没找到可输入的控件（name=" + name + " path=" + path + "）";
            switch (target)
            {
                case TextBoxBase tb: tb.Text = value; return "SetValue: " + Label(tb) + " = " + value;
                case ComboBox cb: cb.Text = value; return "SetValue: " + Label(cb) + " = " + value;
                case NumericUpDown nu when decimal.TryParse(value, out var d): nu.Value = Math.Max(nu.Minimum, Math.Min(nu.Maximum, d)); return "SetValue: " + Label(nu) + " = " + nu.Value;
                default: return "控件不支持输入：" + TypeOf(target);
            }
        }) ?? "窗口已关闭";
    }

    /// <summary>向窗口发送按键串（SendKeys 语法）：先激活窗口再发。</summary>
    public static string SendKeys(int pid, string window, string keys)
    {
        Form form;
        try { form = RequireForm(pid, window); } catch (Exception ex) { return ex.Message; }
        if (string.IsNullOrEmpty(keys)) return "keys 为空";
        OnUi(() =>
        {
            form.Activate();
            // ENTER/ESC 直接交给窗口的确认/取消按钮（与按键等效，不依赖键盘焦点）。
            if (keys == "{ENTER}" && form.AcceptButton is IButtonControl ok) ok.PerformClick();
            else if (keys == "{ESC}" && form.CancelButton is IButtonControl cancel) cancel.PerformClick();
            else System.Windows.Forms.SendKeys.SendWait(keys);
            return true;
        });
        return "已发送按键 " + keys + " 到「" + form.Text + "」";
    }

    public static string CloseWindow(int pid, string window)
    {
        if (string.IsNullOrWhiteSpace(window)) return "拒绝关闭主窗口：请给出要关闭的窗口标题";
        Form form;
        try { form = RequireForm(pid, window); } catch (Exception ex) { return ex.Message; }
        if (OnUi(() => IsMain(form))) return "拒绝关闭主窗口：「" + form.Text + "」";
        var title = OnUi(() => form.Text);
        form.BeginInvoke((Action)(() => form.Close()));
        return "已发送关闭到「" + title + "」";
    }

    /// <summary>关掉所有模态对话框；主窗口仍被禁用（还有模态框挡着）时结果里写明。</summary>
    public static string CloseDialogs(int pid, int waitMs)
    {
        if (pid != Process.GetCurrentProcess().Id) return "只能操作本进程的窗口";
        var dialogs = OnUi(() => Forms().Where(f => f.Modal).ToList()) ?? new List<Form>();
        var titles = new List<string>();
        foreach (var d in dialogs)
        {
            titles.Add(OnUi(() => d.Text) ?? "");
            d.BeginInvoke((Action)(() => d.Close()));
        }
        var still = WaitUntil(waitMs, () => OnUi(() => Forms().Count(f => f.Modal)));
        var mainBlocked = OnUi(() => Forms().FirstOrDefault(IsMain) is Form m && !m.Enabled);
        var text = "已关闭 " + titles.Count + " 个对话框" + (titles.Count > 0 ? "（" + string.Join("、", titles) + "）" : "") + "；剩余 " + still + " 个";
        if (still > 0 || mainBlocked) text += "；主窗口仍被禁用";
        return text;
    }

    /// <summary>关掉主窗口以外的所有可见窗口（对话框、面板）。</summary>
    public static string CloseAllWindows(int pid, int waitMs)
    {
        if (pid != Process.GetCurrentProcess().Id) return "只能操作本进程的窗口；剩余 -1 个";
        var others = OnUi(() => Forms().Where(f => f.Visible && !IsMain(f)).ToList()) ?? new List<Form>();
        foreach (var f in others) f.BeginInvoke((Action)(() => { f.Close(); if (!f.IsDisposed && f.Visible) f.Hide(); }));
        var left = WaitUntil(waitMs, () => OnUi(() => Forms().Count(f => f.Visible && !IsMain(f))));
        return "已关闭 " + (others.Count - left) + " 个窗口；剩余 " + left + " 个";
    }

    /// <summary>等窗口（以及其中名为 name 的控件）出现：出现回 "OK ..."，超时回说明。</summary>
    public static string WaitFor(int pid, string window, string? name, int timeoutMs)
    {
        if (pid != Process.GetCurrentProcess().Id) return "只能操作本进程的窗口";
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds <= timeoutMs)
        {
            var found = OnUi(() =>
            {
                var f = FindForm(window);
                if (f == null || !f.Visible) return null;
                if (string.IsNullOrEmpty(name)) return "OK 窗口「" + f.Text + "」已出现";
                var c = Locate(f, name, null, null);
                return c == null ? null : "OK 控件「" + Label(c) + "」已出现在「" + f.Text + "」";
            });
            if (found != null) return found + "（" + sw.ElapsedMilliseconds + "ms）";
            Thread.Sleep(100);
        }
        return "超时 " + timeoutMs + "ms：没等到窗口「" + window + "」" + (string.IsNullOrEmpty(name) ? "" : "里的控件「" + name + "」");
    }

    // ---------------------------------------------------------------- 内部

    private static List<Form> Forms() => Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed).ToList();

    /// <summary>CAD 主窗口：句柄等于 Application.MainWindow.Handle 的那个窗体。</summary>
    private static bool IsMain(Form f)
    {
        var main = Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle;
        return main != IntPtr.Zero && f.IsHandleCreated && f.Handle == main;
    }

    private static Form? FindForm(string title)
    {
        var all = Forms();
        if (string.IsNullOrEmpty(title)) return all.FirstOrDefault();
        return all.AsEnumerable().Reverse().FirstOrDefault(f => (f.Text ?? "").IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static Form RequireForm(int pid, string window)
    {
        if (pid != Process.GetCurrentProcess().Id) throw new InvalidOperationException("只能操作本进程的窗口");
        return OnUi(() => FindForm(window)) ?? throw new InvalidOperationException("没有标题含「" + window + "」的窗口");
    }

    /// <summary>在窗口线程上执行（已在其上或没有窗口时直接执行）。</summary>
    private static T OnUi<T>(Func<T> work)
    {
        var main = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !f.IsDisposed && f.IsHandleCreated);
        if (main == null || !main.InvokeRequired) return work();
        return (T)main.Invoke(work);
    }

    private static int WaitUntil(int waitMs, Func<int> remaining)
    {
        var sw = Stopwatch.StartNew();
        int left;
        while ((left = remaining()) > 0 && sw.ElapsedMilliseconds < waitMs) Thread.Sleep(50);
        return left;
    }

    private static UiWindow Describe(Form f) => new UiWindow
    {
        Handle = "0x" + f.Handle.ToInt64().ToString("X"),
        Title = f.Text ?? "",
        ClassName = f.GetType().Name,
        Visible = f.Visible,
        IsModal = f.Modal,
        Enabled = f.Enabled,
        IsMain = IsMain(f),
        Rect = new[] { f.Left, f.Top, f.Width, f.Height },
    };

    private static IEnumerable<(Control, string)> Walk(Control root, string path)
    {
        for (int i = 0; i < root.Controls.Count; i++)
        {
            var c = root.Controls[i];
            var p = path.Length == 0 ? i.ToString() : path + "/" + i;
            yield return (c, p);
            foreach (var x in Walk(c, p)) yield return x;
        }
    }

    private static Control? Locate(Form form, string? name, string? path, string? type)
    {
        if (!string.IsNullOrEmpty(path))
        {
            Control cur = form;
            foreach (var part in path.Split('/'))
            {
                if (!int.TryParse(part, out var i) || i < 0 || i >= cur.Controls.Count) return null;
                cur = cur.Controls[i];
            }
            return cur;
        }
        var cands = Walk(form, "").Select(x => x.Item1).Where(c => c.Visible);
        if (!string.IsNullOrEmpty(type)) cands = cands.Where(c => string.Equals(TypeOf(c), type, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(name)) return cands.FirstOrDefault();
        var list = cands.ToList();
        return list.FirstOrDefault(c => string.Equals(Label(c), name, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault(c => Label(c).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>控件显示的名字：文字，没有文字时取可访问名或控件名。</summary>
    private static string Label(Control c)
    {
        if (c is TextBoxBase || c is ComboBox) return !string.IsNullOrEmpty(c.AccessibleName) ? c.AccessibleName : c.Name ?? "";
        if (!string.IsNullOrEmpty(c.Text)) return c.Text;
        if (!string.IsNullOrEmpty(c.AccessibleName)) return c.AccessibleName;
        return c.Name ?? "";
    }

    private static string TypeOf(Control c)
    {
        switch (c)
        {
            case Form _: return "Window";
            case Button _: return "Button";
            case CheckBox _: return "CheckBox";
            case RadioButton _: return "RadioButton";
            case TextBoxBase _: return "Edit";
            case ComboBox _: return "ComboBox";
            case ListBox _: return "List";
            case DataGridView _: return "DataGrid";
            case TabControl _: return "Tab";
            case TabPage _: return "TabItem";
            case Label _: return "Text";
            case MenuStrip _: return "MenuBar";
            case ToolStrip _: return "ToolBar";
            case TreeView _: return "Tree";
            case ListView _: return "List";
            case GroupBox _: return "Group";
            case Panel _: return "Pane";
            default: return "Custom";
        }
    }

    private static List<string> PatternsOf(Control c)
    {
        var p = new List<string>();
        if (c is ButtonBase) p.Add(c is CheckBox ? "Toggle" : c is RadioButton ? "SelectionItem" : "Invoke");
        if (c is TextBoxBase || c is ComboBox || c is NumericUpDown) p.Add("Value");
        if (c is TabPage) p.Add("SelectionItem");
        return p;
    }

    private static UiNode Node(Control c, string path, int depth, int max, ref int count, bool recurse)
    {
        count++;
        var screen = c.Parent == null ? new Rectangle(c.Location, c.Size) : c.Parent.RectangleToScreen(c.Bounds);
        var node = new UiNode
        {
            Name = Label(c),
            ControlType = TypeOf(c),
            ClassName = c.GetType().Name,
            AutomationId = c.Name ?? "",
            Path = path,
            Rect = new[] { screen.X, screen.Y, screen.Width, screen.Height },
            Enabled = c.Enabled,
            Offscreen = !c.Visible,
            Patterns = PatternsOf(c),
            Value = c is TextBoxBase || c is ComboBox ? c.Text : c is CheckBox cb ? (cb.Checked ? "On" : "Off") : null,
        };
        if (recurse && depth > 0 && c.Controls.Count > 0)
        {
            node.Children = new List<UiNode>();
            for (int i = 0; i < c.Controls.Count && count < max; i++)
                node.Children.Add(Node(c.Controls[i], path.Length == 0 ? i.ToString() : path + "/" + i, depth - 1, max, ref count, true));
        }
        return node;
    }
}
