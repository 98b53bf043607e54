// Stand-in for the CAD host's ribbon (Autodesk.Windows): plain objects that the stand-in program
// shows as a window of tabs and buttons.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }
    public enum RibbonResizeStyles { NoResize = 0, ResizeToFit = 1, HideText = 2, Collapse = 4 }
    public enum RibbonItemResizeStyles { NoResize = 0, ChangeSize = 1, HideText = 2, Collapse = 4 }
    public enum RibbonRowPanelResizeStyle { NoResize = 0, Fixed = 1, Resizable = 2 }

    /// <summary>Collections that tell the ribbon window when they change.</summary>
    public partial class RibbonCollection<T> : Collection<T>
    {
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); ComponentManager.Touch(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); ComponentManager.Touch(); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); ComponentManager.Touch(); }
        protected override void ClearItems() { base.ClearItems(); ComponentManager.Touch(); }
    }
    public partial class RibbonTabCollection : RibbonCollection<RibbonTab> { }
    public partial class RibbonPanelCollection : RibbonCollection<RibbonPanel> { }
    public partial class RibbonItemCollection : RibbonCollection<RibbonItem> { }

    public static partial class ComponentManager
    {
        /// <summary>The ribbon; the stand-in program creates it in its window (none in the console engine).</summary>
        public static RibbonControl Ribbon { get; set; }
        /// <summary>Counts changes, so the ribbon window knows when to redraw.</summary>
        public static int Version { get; private set; }
        internal static void Touch() => Version++;
        public static event EventHandler ItemInitialized;
    }

    public partial class RibbonControl
    {
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
        private RibbonTab _active;
        public RibbonTab ActiveTab { get => _active; set { _active = value; ComponentManager.Touch(); } }
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public partial class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// IsActive is a plain flag in this stub: setting it does not change
        /// RibbonControl.ActiveTab and does not count a change in ComponentManager.Version. In
        /// AutoCAD, setting IsActive to true makes the tab the active one.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsContextualTab { get; set; }
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public RibbonResizeStyles ResizeStyle { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public partial class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public partial class RibbonItem
    {
        /// <summary>
        /// Item properties here are plain: setting Text, IsEnabled or any other property raises no
        /// change notice and leaves ComponentManager.Version as it is. AutoCAD's ribbon items
        /// notify their bindings when these change.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; } = true;
        public bool ShowImage { get; set; } = true;
        public RibbonItemSize Size { get; set; }
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public string Description { get; set; }
        public object ToolTip { get; set; }
        public double Width { get; set; }
        public double MinWidth { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public object Tag { get; set; }
        public RibbonItemResizeStyles ResizeStyle { get; set; }
    }

    public partial class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public partial class RibbonButton : RibbonCommandItem
    {
        /// <summary>What the CAD application does on a click: the handler gets the button itself.</summary>
        public void PerformClick()
        {
            var h = CommandHandler;
            if (h != null && h.CanExecute(this)) h.Execute(this);
        }
    }

    public partial class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public RibbonRowPanelResizeStyle SubPanelResizeStyle { get; set; }
    }
    public partial class RibbonSplitButton : RibbonButton
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
    public partial class RibbonRowBreak : RibbonItem { }
    public partial class RibbonPanelBreak : RibbonItem { }
    public partial class RibbonSeparator : RibbonItem { }
}
