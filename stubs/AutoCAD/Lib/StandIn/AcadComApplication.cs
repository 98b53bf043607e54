// Part of the CAD host stand-in: the application's automation object, as far as the plug-in reaches
// it late-bound: menu groups loaded from .mnu files and the classic menu bar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Autodesk.AutoCAD.StandIn
{
    public sealed partial class AcadComApplication
    {
        public static AcadComApplication Instance { get; } = new AcadComApplication();
        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
        public object ActiveDocument => ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        public string Version => "25.0s (LMS Tech)";
        /// <summary>Raised when the menu bar changes, so the main window can redraw it.</summary>
        public static event Action MenuBarChanged;
        internal static void RaiseMenuBarChanged() => MenuBarChanged?.Invoke();
    }

    public sealed partial class AcadMenuGroups
    {
        internal readonly List<AcadMenuGroup> Groups = new List<AcadMenuGroup>();
        public int Count => Groups.Count;
        [System.Runtime.CompilerServices.IndexerName("At")] public AcadMenuGroup this[int index] => Groups[index];
        public AcadMenuGroup Item(object index) => index is string s ? Groups.First(g => string.Equals(g.Name, s, StringComparison.OrdinalIgnoreCase)) : Groups[Convert.ToInt32(index)];

        /// <summary>Loads a .mnu file: ***MENUGROUP=NAME, then ***POPn sections of [label]macro lines.</summary>
        public AcadMenuGroup Load(string menuFileName, object baseMenu = null)
        {
            // The baseMenu argument is not read in this stub; in AutoCAD, true loads the group as
            // the base menu.
            var text = File.ReadAllText(menuFileName, Encoding.UTF8);
            var group = new AcadMenuGroup(this) { FileName = menuFileName };
            AcadPopupMenu current = null;
            foreach (var rawLine in text.Split('\n'))
            {
                var line = rawLine.TrimEnd('\r');
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("//")) continue;
                var mg = Regex.Match(trimmed, @"^\*\*\*MENUGROUP\s*=\s*(.+)$", RegexOptions.IgnoreCase);
                if (mg.Success) { group.Name = mg.Groups[1].Value.Trim(); continue; }
                if (Regex.IsMatch(trimmed, @"^\*\*\*POP\d+", RegexOptions.IgnoreCase)) { current = null; continue; }
                if (trimmed.StartsWith("***")) { current = null; continue; }
                var item = Regex.Match(trimmed, @"^(?:\*\*\w+\s+)?(?:ID_\w+\s+)?\[(.*?)\](.*)$");
                if (!item.Success) continue;
                var label = item.Groups[1].Value;
                var macro = item.Groups[2].Value.Trim();
                if (current == null) { current = new AcadPopupMenu(group) { Name = label.Replace("&", "") }; group.Menus.Items.Add(current); continue; }
                if (label.StartsWith("--")) { current.Items.Add(new AcadPopupMenuItem { Label = "-", Macro = "" }); continue; }
                current.Items.Add(new AcadPopupMenuItem { Label = label.TrimStart('-', '>').Replace("&", ""), Macro = macro });
            }
            if (string.IsNullOrEmpty(group.Name)) group.Name = Path.GetFileNameWithoutExtension(menuFileName);
            Groups.Add(group);
            return group;
        }
    }

    public sealed partial class AcadMenuGroup
    {
        private readonly AcadMenuGroups _owner;
        internal AcadMenuGroup(AcadMenuGroups owner) { _owner = owner; }
        public string Name { get; internal set; }
        public string FileName { get; internal set; }
        public AcadPopupMenus Menus { get; } = new AcadPopupMenus();
        public void Unload()
        {
            foreach (var m in Menus.Items) m.RemoveFromMenuBar();
            _owner.Groups.Remove(this);
        }
    }

    public sealed partial class AcadPopupMenus
    {
        internal readonly List<AcadPopupMenu> Items = new List<AcadPopupMenu>();
        public int Count => Items.Count;
        [System.Runtime.CompilerServices.IndexerName("At")] public AcadPopupMenu this[int index] => Items[index];
        public AcadPopupMenu Item(object index) => index is string s ? Items.First(m => m.Name == s) : Items[Convert.ToInt32(index)];
    }

    public sealed partial class AcadPopupMenu
    {
        internal AcadPopupMenu(AcadMenuGroup group) { Parent = group; }
        public AcadMenuGroup Parent { get; }
        public string Name { get; internal set; }
        public List<AcadPopupMenuItem> Items { get; } = new List<AcadPopupMenuItem>();
        public int Count => Items.Count;
        public bool OnMenuBar => AcadComApplication.Instance.MenuBar.Menus.Contains(this);
        public void InsertInMenuBar(object index)
        {
            var bar = AcadComApplication.Instance.MenuBar.Menus;
            bar.Remove(this);
            var i = Math.Max(0, Math.Min(bar.Count, Convert.ToInt32(index)));
            bar.Insert(i, this);
            AcadComApplication.RaiseMenuBarChanged();
        }
        public void RemoveFromMenuBar()
        {
            if (AcadComApplication.Instance.MenuBar.Menus.Remove(this)) AcadComApplication.RaiseMenuBarChanged();
        }
    }

    public sealed partial class AcadPopupMenuItem
    {
        public string Label { get; internal set; }
        /// <summary>The menu macro, e.g. "^C^C_CDTJ": cancel characters, then the command.</summary>
        public string Macro { get; internal set; }
        /// <summary>The text the macro sends to the command line (^C becomes \x03, ; and spaces end lines).</summary>
        public string CommandText => Macro.Replace("^C", "\x03").Replace(";", " ") + " ";
    }

    public sealed partial class AcadMenuBar
    {
        public List<AcadPopupMenu> Menus { get; } = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        [System.Runtime.CompilerServices.IndexerName("At")] public AcadPopupMenu this[int index] => Menus[index];
        /// <summary>
        /// Only a number is taken here: a menu name fails in Convert.ToInt32 with a
        /// FormatException. AutoCAD's menu bar Item also accepts the name of a menu on the bar.
        /// </summary>
        public AcadPopupMenu Item(object index) => Menus[Convert.ToInt32(index)];
    }
}
