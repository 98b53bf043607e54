// The stand-in CAD application's window: the classic menu bar, the ribbon (tabs of panels of
// buttons, drawn from Autodesk.Windows.ComponentManager.Ribbon), the command-line history and a
// command line. A click on a ribbon button runs its command handler with the button, as the CAD
// application does; a menu item sends its macro to the command line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.StandIn;
using Autodesk.Windows;
using AcadWindow = Autodesk.AutoCAD.Windows.Window;

namespace CadStandIn
{
    internal sealed class MainWindow : Form
    {
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly TabControl _ribbon = new TabControl { Dock = DockStyle.Top, Height = 190 };
        private readonly TextBox _history = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9f) };
        private readonly TextBox _commandLine = new TextBox { Dock = DockStyle.Bottom };
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 30 };
        private readonly System.Windows.Forms.Timer _modalTimer = new System.Windows.Forms.Timer { Interval = 50 };
        private int _ribbonVersion = -1;
        private bool _menuDirty = true;
        private readonly List<string> _plugins;
        private bool _started;
        /// <summary>Typed input waits for the end of start-up (plug-ins' deferred work such as a ribbon retry).</summary>
        private DateTime _readyAt;

        internal static int Run(List<string> plugins)
        {
            Application.EnableVisualStyles();
            CadSession.ShowAlerts = true;
            var window = new MainWindow(plugins);
            AcadWindow.MainForm = window;
            Application.Run(window);
            return 0;
        }

        private MainWindow(List<string> plugins)
        {
            _plugins = plugins;
            Text = "CAD 宿主替身 - " + Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Name;
            Size = new Size(1280, 800);
            MainMenuStrip = _menu;
            Controls.Add(_history);
            Controls.Add(_commandLine);
            Controls.Add(_ribbon);
            Controls.Add(_menu);
            var tee = new TeeWriter(Console.Out, text => { if (!IsDisposed) _history.AppendText(text.Replace("\r", "").Replace("\n", Environment.NewLine)); });
            CadSession.Output = tee;
            CadSession.Pump = Application.DoEvents;
            CadSession.Directive = line => Directives.Handle(line, this);
            _commandLine.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                CadSession.Input.Add(_commandLine.Text);
                _commandLine.Clear();
                e.SuppressKeyPress = true;
            };
            AcadComApplication.MenuBarChanged += () => _menuDirty = true;
            _timer.Tick += (s, e) => Tick();
            _modalTimer.Tick += (s, e) => { CadSession.PumpWpfDispatcher(); ModalTick(); };
            Shown += (s, e) => { _timer.Start(); _modalTimer.Start(); };
            FormClosed += (s, e) => { _timer.Stop(); _modalTimer.Stop(); CadSession.Terminate(); };
        }

        private void Tick()
        {
            if (!_started)
            {
                _started = true;
                foreach (var p in _plugins) Program.Load(p);
                // as in the CAD application, the ribbon comes up after the start-up plug-ins are initialised
                ComponentManager.Ribbon = new RibbonControl();
                Program.StartStdinReader();
                _readyAt = DateTime.Now.AddMilliseconds(1500);
            }
            if (_ribbonVersion != ComponentManager.Version) RebuildRibbon();
            if (_menuDirty) RebuildMenu();
            if (CadSession.Busy) return;
            if (DateTime.Now < _readyAt) { Autodesk.AutoCAD.ApplicationServices.Application.RaiseIdle(); return; }
            if (CadSession.QuitRequested || CadSession.Input.IsClosed) { Close(); return; }
            if (CadSession.Input.TryTake(out var line, 0))
            {
                _timer.Stop();
                try { CadSession.RunLine(line); }
                finally { if (!IsDisposed) _timer.Start(); }
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Application.RaiseIdle();
        }

        /// <summary>Modal dialogs open when the directive being handled began (a dialog it opens is deeper).</summary>
        private int _modalDepth;

        /// <summary>
        /// While a command (or a ribbon click: a line is running, so _timer waits) waits in a modal
        /// dialog, the window directives typed next act on it; a modal dialog opened by such a
        /// directive takes the directives after it.
        /// </summary>
        private void ModalTick()
        {
            if (!(CadSession.Busy || !_timer.Enabled)) return;
            int depth = Application.OpenForms.Cast<Form>().Count(f => f.Modal);
            if (depth <= _modalDepth) return;
            if (!CadSession.Input.TryTakeDirective(out var line)) return;
            int outer = _modalDepth;
            _modalDepth = depth;
            // a timer does not tick again while its handler runs: a dialog this directive opens gets its own
            var nested = new System.Windows.Forms.Timer { Interval = 50 };
            nested.Tick += (s, e) => ModalTick();
            nested.Start();
            try { Directives.Handle(line.Trim(), this); }
            finally { nested.Dispose(); _modalDepth = outer; }
        }

        internal IEnumerable<RibbonButton> RibbonButtons(RibbonTab tab)
        {
            IEnumerable<RibbonButton> Walk(IEnumerable<RibbonItem> items)
            {
                foreach (var i in items)
                {
                    if (i is RibbonRowPanel row) foreach (var b in Walk(row.Items)) yield return b;
                    else if (i is RibbonButton b) yield return b;
                }
            }
            return tab.Panels.Where(p => p.Source != null).SelectMany(p => Walk(p.Source.Items));
        }

        private void RebuildRibbon()
        {
            var ribbon = ComponentManager.Ribbon;
            var selected = _ribbon.SelectedTab?.Text;
            _ribbon.TabPages.Clear();
            if (ribbon == null) { _ribbonVersion = ComponentManager.Version; return; }
            foreach (var tab in ribbon.Tabs.Where(t => t.IsVisible))
            {
                var page = new TabPage(tab.Title ?? tab.Id) { Tag = tab, AutoScroll = true };
                var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = false };
                foreach (var panel in tab.Panels.Where(p => p.Source != null))
                {
                    var group = new GroupBox { Text = panel.Source.Title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4, 16, 4, 4) };
                    var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill, MaximumSize = new Size(0, 140) };
                    var holder = new Panel { Dock = DockStyle.Fill, AutoSize = true };
                    foreach (var b in RibbonButtons(new RibbonTab { Panels = { panel } }))
                    {
                        var btn = new Button { Text = (b.Text ?? "").Trim('\u3000', ' '), AutoSize = true, Tag = b, Margin = new Padding(1) };
                        var rb = b;
                        btn.Click += (s, e) => Click(rb);
                        buttons.Controls.Add(btn);
                    }
                    group.Controls.Add(buttons);
                    flow.Controls.Add(group);
                }
                page.Controls.Add(flow);
                _ribbon.TabPages.Add(page);
                if (ribbon.ActiveTab != null ? ribbon.ActiveTab == tab : page.Text == selected) _ribbon.SelectedTab = page;
            }
            // taken after the walk above, whose scratch tabs count as ribbon changes too
            _ribbonVersion = ComponentManager.Version;
        }

        /// <summary>A ribbon click: the button's command handler runs with the button as its parameter.</summary>
        internal static void Click(RibbonButton b)
        {
            CadSession.WriteMessage("\n[功能区] " + (b.Text ?? "").Trim('\u3000', ' ') + "\n");
            try { b.PerformClick(); }
            catch (Exception ex) { CadSession.WriteMessage("\n功能区命令出错: " + ex.Message + "\n"); }
        }

        private void RebuildMenu()
        {
            _menuDirty = false;
            _menu.Items.Clear();
            foreach (var pop in AcadComApplication.Instance.MenuBar.Menus)
            {
                var top = new ToolStripMenuItem(pop.Name);
                foreach (var item in pop.Items)
                {
                    if (item.Label == "-") { top.DropDownItems.Add(new ToolStripSeparator()); continue; }
                    var mi = new ToolStripMenuItem(item.Label) { Tag = item };
                    var it = item;
                    mi.Click += (s, e) => SendMacro(it);
                    top.DropDownItems.Add(mi);
                }
                _menu.Items.Add(top);
            }
        }

        internal static void SendMacro(AcadPopupMenuItem item)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            CadSession.WriteMessage("\n[菜单] " + item.Label + "\n");
            doc?.SendStringToExecute(item.CommandText, true, false, true);
        }
    }

    /// <summary>Writes to the console and to the window's history at once.</summary>
    internal sealed class TeeWriter : TextWriter
    {
        private readonly TextWriter _inner; private readonly Action<string> _also;
        public TeeWriter(TextWriter inner, Action<string> also) { _inner = inner; _also = also; }
        public override System.Text.Encoding Encoding => _inner.Encoding;
        public override void Write(char value) => Write(value.ToString());
        public override void Write(string value) { _inner.Write(value); try { _also(value); } catch { } }
        public override void Flush() => _inner.Flush();
    }
}
