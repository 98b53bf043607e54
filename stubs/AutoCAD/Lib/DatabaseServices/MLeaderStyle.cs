// Stand-in for the CAD host's multileader style (Autodesk.AutoCAD.DatabaseServices.MLeaderStyle): an
// entry of the ACAD_MLEADERSTYLE dictionary with its text height, arrow size, scale and landing; a
// new drawing has "Standard". PostMLeaderStyleToDb adds a style to the dictionary under a name.
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class MLeaderStyle : DBObject
    {
        private double _textHeight = 4, _arrowSize = 4, _scale = 1;
        public string Name { get; set; } = "";
        public double TextHeight { get => _textHeight; set { Db?.TransactionManager.NoteOpenForWrite(this); _textHeight = value; } }
        public double ArrowSize { get => _arrowSize; set { Db?.TransactionManager.NoteOpenForWrite(this); _arrowSize = value; } }
        public double Scale { get => _scale; set { Db?.TransactionManager.NoteOpenForWrite(this); _scale = value; } }
        public bool EnableLanding { get; set; } = true;
        public double LandingGap { get; set; } = 2;

        public ObjectId PostMLeaderStyleToDb(Database db, string styleName)
        {
            var dict = (DBDictionary)db.MLeaderStyleDictionaryId.Target;
            if (dict.Contains(styleName)) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateKey, "eDuplicateKey: " + styleName);
            Name = styleName;
            return dict.SetAt(styleName, this);
        }

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("name", Name); f.Set("textheight", _textHeight); f.Set("arrowsize", _arrowSize); f.Set("scale", _scale);
            f.Set("landing", EnableLanding);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            Name = f.Str("name", ""); _textHeight = f.Dbl("textheight", 4); _arrowSize = f.Dbl("arrowsize", 4); _scale = f.Dbl("scale", 1);
            EnableLanding = f.Bool("landing", true);
        }
    }
}
