// Stand-in for the CAD host's palette window (Autodesk.AutoCAD.Windows.PaletteSet): adding WPF content.
// The stand-in has no WPF (Mono lacks it), so a WPF palette cannot be shown and the call fails.
using System;

namespace Autodesk.AutoCAD.Windows
{
    public partial class PaletteSet
    {
        public Palette AddVisual(string name, System.Windows.UIElement visual) =>
            throw new PlatformNotSupportedException("此宿主没有 WPF，无法显示 WPF 面板「" + name + "」");
    }
}
