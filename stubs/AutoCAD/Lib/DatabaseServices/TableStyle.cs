// Stand-in for the CAD host's table style (Autodesk.AutoCAD.DatabaseServices.TableStyle): an entry
// of the ACAD_TABLESTYLE dictionary; a new drawing has "Standard".
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class TableStyle : DBObject
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public double HorizontalCellMargin { get; set; } = 1.5;
        public double VerticalCellMargin { get; set; } = 1.5;
        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); f.Set("name", Name); if (Description.Length > 0) f.Set("description", Description); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); Name = f.Str("name", ""); Description = f.Str("description", ""); }
    }
}
