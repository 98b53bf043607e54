// Stand-in for the CAD host's view records (Autodesk.AutoCAD.DatabaseServices.ViewTableRecord and
// ViewportTableRecord), the members the MCP view tools call: perspective and clipping, lens,
// elevation, the UCS saved with a view, the layout of a paper-space view, and the visual style of
// a viewport.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class AbstractViewTableRecord
    {
        public bool PerspectiveEnabled { get; set; }
        public double LensLength { get; set; } = 50;
        public bool FrontClipEnabled { get; set; }
        public bool BackClipEnabled { get; set; }
        public double FrontClipDistance { get; set; }
        public double BackClipDistance { get; set; }
        public double Elevation { get; set; }
        public ObjectId VisualStyleId { get; set; }
        private ObjectId _ucs;
        public ObjectId UcsName => _ucs;
        public bool IsUcsAssociatedToView => !_ucs.IsNull;
        public void SetUcs(ObjectId ucsId)
        {
            if (!ucsId.IsNull && !(ucsId.Target is UcsTableRecord)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: not a UCS");
            _ucs = ucsId;
        }
        public void SetUcs(Point3d origin, Vector3d xAxis, Vector3d yAxis) { _ucs = ObjectId.Null; UcsOrigin = origin; UcsXAxis = xAxis; UcsYAxis = yAxis; }
        public void SetUcsToWorld() { _ucs = ObjectId.Null; UcsOrigin = Point3d.Origin; UcsXAxis = Vector3d.XAxis; UcsYAxis = Vector3d.YAxis; }
        internal Point3d UcsOrigin { get; set; }
        internal Vector3d UcsXAxis { get; set; } = Vector3d.XAxis;
        internal Vector3d UcsYAxis { get; set; } = Vector3d.YAxis;
    }

    public sealed partial class ViewTableRecord
    {
        public ObjectId Layout { get; set; }
        public bool IsPaperspaceView { get; set; }
    }
}
