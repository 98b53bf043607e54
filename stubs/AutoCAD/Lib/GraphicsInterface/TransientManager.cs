// Stand-in for the CAD host's transient graphics (Autodesk.AutoCAD.GraphicsInterface.TransientManager):
// temporary drawables are kept in a list while they are shown; nothing is rendered.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode
    {
        DirectShortTerm = 0,
        Highlight = 1,
        DirectTopmost = 2,
        Main = 3,
        Contrast = 4,
    }

    public partial class TransientManager
    {
        private static readonly TransientManager Current = new TransientManager();
        private readonly List<Drawable> _shown = new List<Drawable>();

        public static TransientManager CurrentTransientManager => Current;

        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (drawable == null || _shown.Contains(drawable)) return false;
            _shown.Add(drawable);
            return true;
        }

        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) => _shown.Remove(drawable);
    }
}
