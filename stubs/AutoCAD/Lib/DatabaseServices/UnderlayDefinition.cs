// Stand-in for the CAD host's underlays (Autodesk.AutoCAD.DatabaseServices.UnderlayDefinition,
// UnderlayReference and the PDF, DWF and DGN kinds): a definition names a file and one of its items
// (a PDF page), kept in the named-object dictionary of its kind (ACAD_PDFDEFINITIONS, ...); a
// reference places it at a position, scale and rotation. A PDF file's pages are counted from its
// page objects; a DWF or DGN file is one item.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class UnderlayItem
    {
        internal UnderlayItem(string name) { Name = name; }
        public string Name { get; }
    }

    public partial class UnderlayItemCollection : System.Collections.ObjectModel.Collection<UnderlayItem> { }

    public partial class UnderlayFile
    {
        internal UnderlayFile(IEnumerable<UnderlayItem> items) { foreach (var i in items) Items.Add(i); }
        public UnderlayItemCollection Items { get; } = new UnderlayItemCollection();
    }

    public partial class UnderlayHost
    {
        private readonly string _kind;
        private UnderlayHost(string kind) { _kind = kind; }
        public static UnderlayHost PdfHost { get; } = new UnderlayHost("pdf");
        public static UnderlayHost DwfHost { get; } = new UnderlayHost("dwf");
        public static UnderlayHost DgnHost { get; } = new UnderlayHost("dgn");

        /// <summary>
        /// The password is ignored. Pages are counted by a regex over the raw bytes rather than by
        /// parsing the PDF as the host does; "/Pages" entries are not matched, so 3 "/Type /Page"
        /// objects give items "1", "2" and "3".
        /// </summary>
        public UnderlayFile GetFile(string fullPath, string password)
        {
            if (!File.Exists(fullPath)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "eFileNotFound: " + fullPath);
            if (_kind != "pdf") return new UnderlayFile(new[] { new UnderlayItem(Path.GetFileNameWithoutExtension(fullPath)) });
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(fullPath));
            int pages = Regex.Matches(text, @"/Type\s*/Page(?![s\w])").Count;
            return new UnderlayFile(Enumerable.Range(1, pages).Select(i => new UnderlayItem(i.ToString())));
        }
    }

    public abstract partial class UnderlayDefinition : DBObject
    {
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName { get; private set; } = "";
        public string ItemName { get; private set; } = "";
        public bool Loaded { get; private set; }

        public static string GetDictionaryKey(Type underlayDefinitionType)
        {
            if (underlayDefinitionType == typeof(PdfDefinition)) return "ACAD_PDFDEFINITIONS";
            if (underlayDefinitionType == typeof(DwfDefinition)) return "ACAD_DWFDEFINITIONS";
            if (underlayDefinitionType == typeof(DgnDefinition)) return "ACAD_DGNDEFINITIONS";
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: not an underlay definition type");
        }

        public void SetUnderlayItem(string sourceFileName, string activeFileName, UnderlayItem item)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            SourceFileName = sourceFileName; ActiveFileName = activeFileName; ItemName = item?.Name ?? "";
        }
        /// <summary>
        /// The password is ignored here. Load only checks that the active file exists, or the
        /// source file when no active name is set.
        /// </summary>
        public void Load(string password)
        {
            if (!File.Exists(ActiveFileName.Length > 0 ? ActiveFileName : SourceFileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "eFileNotFound: " + SourceFileName);
            Loaded = true;
        }
        public void Unload() => Loaded = false;

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("file", SourceFileName); f.Set("active", ActiveFileName); f.Set("item", ItemName);
            if (Loaded) f.Set("loaded", true);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            SourceFileName = f.Str("file", ""); ActiveFileName = f.Str("active", ""); ItemName = f.Str("item", ""); Loaded = f.Bool("loaded");
        }
    }

    public partial class PdfDefinition : UnderlayDefinition { }
    public partial class DwfDefinition : UnderlayDefinition { }
    public partial class DgnDefinition : UnderlayDefinition { }

    public abstract partial class UnderlayReference : Entity
    {
        private Point3d _position;
        public ObjectId DefinitionId { get; set; }
        public Point3d Position { get => _position; set { Db?.TransactionManager.NoteOpenForWrite(this); _position = value; } }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>Extents of a unit frame at the scale (the stand-in does not read the underlay's drawing).</summary>
        public override Extents3d GeometricExtents => ExtentsOf(new[] { _position, _position + new Vector3d(ScaleFactors.X, ScaleFactors.Y, 0).RotateBy(Rotation, Vector3d.ZAxis) });
        /// <summary>
        /// Only the position moves here; scale, rotation and normal keep their values, whereas the
        /// host applies the whole matrix to the underlay.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Db?.TransactionManager.NoteOpenForWrite(this); _position = m.Apply(_position); }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("definition", DefinitionId); f.Set("position", _position);
            f.Set("scale", new Point3d(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z)); f.Set("rotation", Rotation);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            DefinitionId = f.Id("definition"); _position = f.Pt("position");
            var s = f.Pt("scale", new Point3d(1, 1, 1)); ScaleFactors = new Scale3d(s.X, s.Y, s.Z); Rotation = f.Dbl("rotation");
        }
    }

    public partial class PdfReference : UnderlayReference { }
    public partial class DwfReference : UnderlayReference { }
    public partial class DgnReference : UnderlayReference { }
}
