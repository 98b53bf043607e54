// Stand-in for the CAD host's drawing contexts (Autodesk.AutoCAD.GraphicsInterface): what an
// entity or overrule draws is recorded as plain primitives (lines, polygons) with the current
// traits, since the stand-in renders nothing; a drawable overrule's base draw records nothing.
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum FillType { FillAlways = 1, FillNever = 2 }

    public partial class SubEntityTraits
    {
        public short Color { get; set; } = 256;
        public FillType FillType { get; set; } = FillType.FillNever;
        public string Layer { get; set; }
        public Transparency Transparency { get; set; }
    }

    /// <summary>Primitives drawn through a context, in order, with the colour they were drawn in.</summary>
    public partial class Geometry
    {
        private readonly SubEntityTraits _traits;
        internal readonly List<(string kind, short color, Point3d[] points)> Drawn = new List<(string, short, Point3d[])>();
        internal Geometry(SubEntityTraits traits) { _traits = traits; }
        public bool WorldLine(Point3d startPoint, Point3d endPoint) { Drawn.Add(("line", _traits.Color, new[] { startPoint, endPoint })); return true; }
        public bool Polyline(Point3dCollection points, Vector3d normal, System.IntPtr subEntityMarker) { Drawn.Add(("polyline", _traits.Color, points.ToArray())); return true; }
        public bool Polygon(Point3dCollection points) { Drawn.Add(("polygon", _traits.Color, points.ToArray())); return true; }
        public bool PolygonEye(Point3dCollection points) { Drawn.Add(("polygon-eye", _traits.Color, points.ToArray())); return true; }
    }

    public partial class WorldGeometry : Geometry { internal WorldGeometry(SubEntityTraits t) : base(t) { } }
    public partial class ViewportGeometry : Geometry { internal ViewportGeometry(SubEntityTraits t) : base(t) { } }

    public abstract partial class CommonDraw
    {
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public bool RegenAbort => false;
        public bool IsDragging => false;
    }

    public partial class WorldDraw : CommonDraw
    {
        public WorldDraw() { Geometry = new WorldGeometry(SubEntityTraits); }
        public WorldGeometry Geometry { get; }
    }

    /// <summary>The view a viewport draw happens in: a plain top view at one pixel per unit.</summary>
    public partial class Viewport
    {
        public Matrix3d ModelToEyeTransform => Matrix3d.Identity;
        public Matrix3d EyeToModelTransform => Matrix3d.Identity;
        public Point2d GetNumPixelsInUnitSquare(Point3d point) => new Point2d(1, 1);
    }

    public partial class ViewportDraw : CommonDraw
    {
        public ViewportDraw() { Geometry = new ViewportGeometry(SubEntityTraits); }
        public ViewportGeometry Geometry { get; }
        public Viewport Viewport { get; } = new Viewport();
    }

    public abstract partial class DrawableOverrule : Overrule
    {
        /// <summary>The drawable's own drawing; the stand-in's entities record none and report it done.</summary>
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => true;
        public virtual void ViewportDraw(Drawable drawable, ViewportDraw vd) { }
    }
}
