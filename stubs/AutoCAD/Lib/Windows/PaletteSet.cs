// Stand-in for the CAD host's palette window (Autodesk.AutoCAD.Windows.PaletteSet): a Windows
// Forms tool window with one tab per palette.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { NameEditable = 1, ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, Snappable = 32, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128, NotifyOnCloseButton = 256, PauseAutoRollupForChildModalDialog = 512 }
    [Flags]
    public enum DockSides { None = 0, Left = 4096, Right = 8192, Top = 16384, Bottom = 32768 }
    public enum StateEventIndex { Show = 0, Hide = 1, ThemeChange = 2 }

    public partial class Palette
    {
        internal Palette(string name, Control control) { Name = name; Control = control; }
        public string Name { get; set; }
        public Control Control { get; }
    }

    public partial class PaletteSetStateEventArgs : EventArgs
    {
        internal PaletteSetStateEventArgs(StateEventIndex state) { NewState = state; }
        public StateEventIndex NewState { get; }
    }
    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public partial class PaletteSet : IDisposable
    {
        private readonly Form _form;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly System.Collections.Generic.List<Palette> _palettes = new System.Collections.Generic.List<Palette>();

        public PaletteSet(string name) : this(name, Guid.Empty) { }
        public PaletteSet(string name, Guid toolId) : this(name, null, toolId) { }
        /// <summary>
        /// In this stub cmd and toolId are ignored, Id stays unset, and the window always opens at
        /// a fixed size and place; AutoCAD uses the tool GUID to restore a palette set's size,
        /// place and docking from one session to the next.
        /// </summary>
        public PaletteSet(string name, string cmd, Guid toolId)
        {
            Name = name;
            _form = new Form { Text = name, FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, Size = new Size(360, 560), StartPosition = FormStartPosition.Manual, Location = new Point(20, 140) };
            _form.Controls.Add(_tabs);
            _form.FormClosing += (s, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Visible = false; }
            };
        }

        public string Name { get => _form?.Text ?? _name; set { _name = value; if (_form != null) _form.Text = value; } }
        private string _name;
        public string Text { get => Name; set => Name = value; }
        public int Count => _palettes.Count;
        public Palette this[int index] => _palettes[index];
        /// <summary>
        /// Style, Dock, DockEnabled, KeepFocus, Opacity, AutoRollUp and RolledUp are only stored in
        /// this stub and change nothing on the window, whereas AutoCAD applies them to the palette
        /// set (docking, transparency, title-bar buttons, roll-up).
        /// </summary>
        public PaletteSetStyles Style { get; set; }
        public DockSides Dock { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool KeepFocus { get; set; }
        public int Opacity { get; set; } = 100;
        public bool AutoRollUp { get; set; }
        public bool RolledUp { get; set; }
        public Size MinimumSize { get => _form.MinimumSize; set => _form.MinimumSize = value; }
        public Size Size { get => _form.Size; set => _form.Size = value; }
        public Point Location { get => _form.Location; set => _form.Location = value; }
        public Guid Id { get; set; }
        public event PaletteSetStateEventHandler StateChanged;
        /// <summary>The tool window itself (the stand-in program lists it with the open dialogs).</summary>
        public Form Window => _form;

        public bool Visible
        {
            get => _form.Visible;
            set
            {
                if (value == _form.Visible) return;
                if (value) _form.Show(); else _form.Hide();
                StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
            }
        }

        public Palette Add(string name, Control control)
        {
            var page = new TabPage(name);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            _tabs.TabPages.Add(page);
            var p = new Palette(name, control);
            _palettes.Add(p);
            return p;
        }
        public void Remove(int index) { _tabs.TabPages.RemoveAt(index); _palettes.RemoveAt(index); }
        public void Activate(int index) { if (index >= 0 && index < _tabs.TabCount) _tabs.SelectedIndex = index; }
        public void Close() => Visible = false;
        public void Dispose() => _form.Dispose();
    }
}
