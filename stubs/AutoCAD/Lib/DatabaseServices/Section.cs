// Stand-in for the CAD host's section plane (Autodesk.AutoCAD.DatabaseServices.Section): a plane
// given by its viewing direction (the normal) and elevation (its distance from the origin along
// the normal). Generating section geometry cuts a solid with the plane (Solid3d.GetSection): the
// cut face comes back as a region (intersection fill) and its edges as curves (boundary).
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SectionType { LiveSection = 1, Section2d = 2, Section3d = 4 }
    public enum SectionState { Plane = 1, Boundary = 2, Volume = 4 }
    public enum SectionHeight { HeightAboveSectionLine = 1, HeightBelowSectionLine = 2 }
    public enum SectionGeneration { SourceAllObjects = 1, SourceSelectedObjects = 2, DestinationNewBlock = 16, DestinationReplaceBlock = 32, DestinationFile = 64 }
    public enum SectionGeometry { IntersectionBoundary = 1, IntersectionFill = 2, BackgroundGeometry = 4, ForegroundGeometry = 8, CurveTangencyLines = 16 }

    public partial class Section : Entity
    {
        private ObjectId _settings;
        public Vector3d ViewingDirection { get; set; } = Vector3d.ZAxis;
        public Vector3d VerticalDirection { get; set; } = Vector3d.YAxis;
        public SectionState State { get; set; } = SectionState.Plane;
        public double Elevation { get; set; }
        public double HeightAbove { get; private set; }
        public double HeightBelow { get; private set; }
        public Plane Plane => new Plane(Point3d.Origin + ViewingDirection.GetNormal() * Elevation, ViewingDirection.GetNormal());

        public void SetHeight(SectionHeight heightType, double height)
        {
            if (height < 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: height");
            if (heightType == SectionHeight.HeightAboveSectionLine) HeightAbove = height; else HeightBelow = height;
        }

        /// <summary>The settings object of the section, made the first time it is asked for.</summary>
        public ObjectId Settings
        {
            get
            {
                if ((_settings.IsNull || _settings.IsErased) && Db != null)
                {
                    var s = new SectionSettings();
                    Db.AddObject(s, ObjectId);
                    _settings = s.ObjectId;
                }
                return _settings;
            }
        }

        public void GenerateSectionGeometry(Entity entity, out Array intersectionBoundaryEntities, out Array intersectionFillEntities,
            out Array backgroundEntities, out Array foregroundEntities, out Array curveTangencyEntities)
        {
            // Background, foreground and tangency-line geometry always come back empty in this
            // stub, and only Solid3d input is accepted. The cut uses the whole infinite plane, so
            // State, HeightAbove and HeightBelow have no effect. AutoCAD produces those other
            // kinds of geometry, accepts other sectionable entities and limits the cut by the
            // section's boundary.
            backgroundEntities = new Entity[0]; foregroundEntities = new Entity[0]; curveTangencyEntities = new Entity[0];
            if (!(entity is Solid3d solid)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: only 3D solids are sectioned");
            var region = solid.GetSection(Plane);
            if (region == null) { intersectionBoundaryEntities = new Entity[0]; intersectionFillEntities = new Entity[0]; return; }
            region.SetPropertiesFrom(this);
            var edges = new DBObjectCollection();
            region.Explode(edges);
            var boundary = new Entity[edges.Count];
            for (int i = 0; i < edges.Count; i++) boundary[i] = (Entity)edges[i];
            intersectionBoundaryEntities = boundary;
            intersectionFillEntities = new Entity[] { region };
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var cs = Plane.GetCoordinateSystem();
                // The extents are a fixed square, two units on a side along the plane's axes,
                // around the plane's origin, whereas AutoCAD's follow the section line.
                return ExtentsOf(new[] { cs.Origin - cs.Xaxis - cs.Yaxis, cs.Origin + cs.Xaxis + cs.Yaxis });
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            var p = m.Apply(Plane.PointOnPlane);
            ViewingDirection = m.Apply(ViewingDirection).GetNormal();
            Elevation = p.GetAsVector().DotProduct(ViewingDirection);
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("normal", ViewingDirection); f.Set("vertical", VerticalDirection); f.Set("elevation", Elevation); f.Set("settings", _settings);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            ViewingDirection = f.Vec("normal", Vector3d.ZAxis); VerticalDirection = f.Vec("vertical", Vector3d.YAxis); Elevation = f.Dbl("elevation"); _settings = f.Id("settings");
        }
    }

    public partial class SectionSettings : DBObject
    {
        private readonly System.Collections.Generic.Dictionary<string, string> _layers = new System.Collections.Generic.Dictionary<string, string>();
        private ObjectIdCollection _sources = new ObjectIdCollection();
        public SectionType CurrentSectionType { get; set; } = SectionType.Section2d;
        public SectionGeneration GenerationOptions { get; private set; } = SectionGeneration.SourceAllObjects | SectionGeneration.DestinationNewBlock;
        /// <summary>
        /// The type is ignored, so every section type shares one set of options, whereas AutoCAD
        /// keeps separate settings for each section type; the same holds for the source objects
        /// below.
        /// </summary>
        public void SetGenerationOptions(SectionType type, SectionGeneration options) => GenerationOptions = options;
        public void SetLayer(SectionType type, SectionGeometry geometry, string layer)
        {
            if (Db != null && !Db.LayerExists(layer)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidLayer, "eInvalidLayer: " + layer);
            _layers[type + "/" + geometry] = layer;
        }
        public string Layer(SectionType type, SectionGeometry geometry) => _layers.TryGetValue(type + "/" + geometry, out var l) ? l : "0";
        public void SetSourceObjects(SectionType type, ObjectIdCollection ids) => _sources = ids;
        public ObjectIdCollection SourceObjects(SectionType type) => _sources;
        /// <summary>The block the last generation went to; the stand-in hands the geometry back to the caller instead.</summary>
        public ObjectId DestinationBlock(SectionType type) => ObjectId.Null;
    }
}
