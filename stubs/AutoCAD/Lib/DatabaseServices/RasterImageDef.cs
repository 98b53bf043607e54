// Stand-in for the CAD host's raster image definition (Autodesk.AutoCAD.DatabaseServices.
// RasterImageDef): an image file kept in the named-object dictionary ACAD_IMAGE_DICT. Loading reads
// the file's pixel size and resolution (System.Drawing); the images that show it are counted.
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class RasterImageDef : DBObject
    {
        private const string DictKey = "ACAD_IMAGE_DICT";
        public string SourceFileName { get; set; } = "";
        public string ActiveFileName => File.Exists(SourceFileName) ? Path.GetFullPath(SourceFileName) : "";
        public bool IsLoaded { get; private set; }
        public bool IsEmbedded => false;
        public Vector2d Size { get; private set; }
        public Vector2d ResolutionMMPerPixel { get; private set; } = new Vector2d(1, 1);

        public void Load()
        {
            if (!File.Exists(SourceFileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "eFileNotFound: " + SourceFileName);
            using (var img = System.Drawing.Image.FromFile(SourceFileName))
            {
                Size = new Vector2d(img.Width, img.Height);
                double dx = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96, dy = img.VerticalResolution > 0 ? img.VerticalResolution : 96;
                ResolutionMMPerPixel = new Vector2d(25.4 / dx, 25.4 / dy);
            }
            IsLoaded = true;
        }
        /// <summary>
        /// The modifyDatabase argument is ignored in this stub, which only clears IsLoaded, whereas
        /// AutoCAD uses it to choose whether the unload is recorded as a change to the database.
        /// </summary>
        public void Unload(bool modifyDatabase) => IsLoaded = false;

        /// <summary>How many images in the drawing show this definition.</summary>
        public int GetEntityCount(ref bool locked)
        {
            // The locked argument is never set in this stub, whereas AutoCAD sets it to true when
            // any counted image lies on a locked layer.
            var id = ObjectId;
            return Db == null ? 0 : Db.AllObjects().OfType<RasterImage>().Count(i => !i.IsErased && i.ImageDefId == id);
        }

        public static ObjectId GetImageDictionary(Database database)
        {
            var nod = (DBDictionary)database.NamedObjectsDictionaryId.Target;
            return nod.Contains(DictKey) ? nod.GetAt(DictKey) : ObjectId.Null;
        }
        public static ObjectId CreateImageDictionary(Database database)
        {
            var id = GetImageDictionary(database);
            if (!id.IsNull) return id;
            return ((DBDictionary)database.NamedObjectsDictionaryId.Target).SetAt(DictKey, new DBDictionary());
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("file", SourceFileName);
            if (IsLoaded) { f.Set("loaded", true); f.Set("size", new Point3d(Size.X, Size.Y, 0)); f.Set("mmperpixel", new Point3d(ResolutionMMPerPixel.X, ResolutionMMPerPixel.Y, 0)); }
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            SourceFileName = f.Str("file", "");
            IsLoaded = f.Bool("loaded");
            var s = f.Pt("size"); Size = new Vector2d(s.X, s.Y);
            var r = f.Pt("mmperpixel", new Point3d(1, 1, 0)); ResolutionMMPerPixel = new Vector2d(r.X, r.Y);
        }
    }
}
