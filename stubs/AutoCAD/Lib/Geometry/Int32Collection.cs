// Stand-in for the CAD host's integer list (Autodesk.AutoCAD.Geometry.Int32Collection).
namespace Autodesk.AutoCAD.Geometry
{
    public partial class Int32Collection : System.Collections.ObjectModel.Collection<int>
    {
        public Int32Collection() { }
        public Int32Collection(int[] values) { foreach (var v in values) Add(v); }
    }
}
