// Stand-in for the CAD host's layouts (Autodesk.AutoCAD.DatabaseServices.Layout and LayoutManager):
// a layout is the page setup of one space block (model space or a paper space), kept in the
// named-object dictionary ACAD_LAYOUT. A new drawing has "Model" and "Layout1" (with its overall
// paper viewport, number 1); LayoutManager creates, renames, deletes and switches layouts of the
// active drawing, and switching to a paper layout makes it the current space (TILEMODE 0).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Layout : PlotSettings
    {
        private string _name = "";
        private ObjectId _btr;

        public Layout() { }
        public string LayoutName { get => _name; set { Db?.TransactionManager.NoteOpenForWrite(this); _name = value ?? ""; } }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId => _btr;
        public Point2d Limits { get; set; }

        internal void Attach(BlockTableRecord btr) { _btr = btr.ObjectId; btr.LayoutId = ObjectId; }

        /// <summary>The paper viewports of the layout, the overall one (number 1) first.</summary>
        public ObjectIdCollection GetViewports() =>
            new ObjectIdCollection(_btr.Target is BlockTableRecord b
                ? b.Entities.OfType<Viewport>().Where(v => !v.IsErased).OrderBy(v => v.Number).Select(v => v.ObjectId)
                : Enumerable.Empty<ObjectId>());

        protected internal override void SaveFields(DwgFields f)
        {
            base.SaveFields(f);
            f.Set("name", _name);
            f.Set("taborder", TabOrder);
            f.Set("block", _btr);
        }
        protected internal override void LoadFields(DwgFields f)
        {
            base.LoadFields(f);
            _name = f.Str("name", "");
            TabOrder = f.Int("taborder");
            _btr = f.Id("block");
            if (_btr.Target is BlockTableRecord b && Db != null) b.LayoutId = ObjectId;
        }

        /// <summary>Adds "Model" and "Layout1" to a new drawing.</summary>
        internal static void AddDefaults(Database db)
        {
            var bt = (BlockTable)db.BlockTableId.Target;
            var dict = (DBDictionary)db.LayoutDictionaryId.Target;
            var model = new Layout { _name = "Model", TabOrder = 0 };
            model.ModelType = true;
            model.PlotConfigurationName = "无";
            // the model layout plots its extents fitted to the paper
            model.PlotType = PlotType.Extents;
            model.StdScaleType = StdScaleType.ScaleToFit;
            dict.SetAt("Model", model);
            model.Attach((BlockTableRecord)bt.Find(BlockTableRecord.ModelSpace));
            var paper = new Layout { _name = "Layout1", TabOrder = 1 };
            paper.PlotConfigurationName = "DWG To PDF.pc3";
            paper.CanonicalMediaName = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";
            dict.SetAt("Layout1", paper);
            var ps = (BlockTableRecord)bt.Find(BlockTableRecord.PaperSpace);
            paper.Attach(ps);
            ps.AppendEntity(new Viewport { CenterPoint = new Point3d(210, 148.5, 0), Width = 420, Height = 297, NumberValue = 1 });
        }
    }

    public partial class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        private static Database Db => Application.DocumentManager.MdiActiveDocument?.Database ?? HostApplicationServices.WorkingDatabase
            ?? throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNoDatabase");
        private static DBDictionary Dict(Database db) => (DBDictionary)db.LayoutDictionaryId.Target;
        private static IEnumerable<Layout> Layouts(Database db) => Dict(db).Select(e => e.Value.Target).OfType<Layout>().Where(l => !l.IsErased);
        private static Layout Find(Database db, string name) => Layouts(db).FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase));

        public int LayoutCount => Layouts(Db).Count();

        public string CurrentLayout
        {
            get { var db = Db; return db.TileMode ? "Model" : (db.CurrentPaperLayout ?? Layouts(db).Where(l => !l.ModelType).OrderBy(l => l.TabOrder).Select(l => l.LayoutName).FirstOrDefault() ?? "Model"); }
            set
            {
                var db = Db;
                var lay = Find(db, value) ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: 布局 " + value);
                db.TileMode = lay.ModelType;
                db.CurrentPaperLayout = lay.ModelType ? db.CurrentPaperLayout : lay.LayoutName;
                CadSession.SystemVariables["TILEMODE"] = (short)(lay.ModelType ? 1 : 0);
                CadSession.SystemVariables["CTAB"] = lay.LayoutName;
            }
        }

        public ObjectId GetLayoutId(string name) => Find(Db, name)?.ObjectId ?? ObjectId.Null;
        public bool LayoutExists(string name) => Find(Db, name) != null;
        public void SetCurrentLayoutId(ObjectId layoutId) { if (layoutId.Target is Layout l) CurrentLayout = l.LayoutName; }

        public ObjectId CreateLayout(string newName)
        {
            var db = Db;
            if (string.IsNullOrWhiteSpace(newName)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 布局名为空");
            if (Find(db, newName) != null) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateKey, "eDuplicateKey: " + newName);
            var bt = (BlockTable)db.BlockTableId.Target;
            int n = 0;
            while (bt.Has(BlockTableRecord.PaperSpace + n)) n++;
            var btr = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + n };
            bt.Add(btr);
            var lay = new Layout { LayoutName = newName, TabOrder = Layouts(db).Max(l => l.TabOrder) + 1 };
            lay.PlotConfigurationName = "DWG To PDF.pc3";
            lay.CanonicalMediaName = "ISO_full_bleed_A3_(420.00_x_297.00_MM)";
            Dict(db).SetAt(newName, lay);
            lay.Attach(btr);
            btr.AppendEntity(new Viewport { CenterPoint = new Point3d(210, 148.5, 0), Width = 420, Height = 297, NumberValue = 1 });
            return lay.ObjectId;
        }

        public void DeleteLayout(string name)
        {
            var db = Db;
            var lay = Find(db, name) ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: 布局 " + name);
            if (lay.ModelType) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable: 模型布局不能删除");
            if (Layouts(db).Count(l => !l.ModelType) <= 1) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable: 至少保留一个图纸布局");
            if (string.Equals(CurrentLayout, name, StringComparison.OrdinalIgnoreCase)) CurrentLayout = "Model";
            if (lay.BlockTableRecordId.Target is BlockTableRecord btr) btr.Erase();
            Dict(db).Remove(lay.ObjectId);
            lay.Erase();
        }

        public void RenameLayout(string oldName, string newName)
        {
            var db = Db;
            var lay = Find(db, oldName) ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: 布局 " + oldName);
            if (lay.ModelType) throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable: 模型布局不能改名");
            if (Find(db, newName) != null) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateKey, "eDuplicateKey: " + newName);
            bool wasCurrent = string.Equals(db.CurrentPaperLayout, oldName, StringComparison.OrdinalIgnoreCase);
            Dict(db).Remove(lay.ObjectId);
            lay.LayoutName = newName;
            Dict(db).SetAt(newName, lay);
            // CTAB is not set here when the current layout is renamed, so it keeps the old name
            // until the next switch, whereas AutoCAD's CTAB names the current layout.
            if (wasCurrent) db.CurrentPaperLayout = newName;
        }
    }

    public partial class Database
    {
        /// <summary>The paper layout shown when TILEMODE is 0 (null: the first by tab order).</summary>
        internal string CurrentPaperLayout { get; set; }
        internal BlockTableRecord CurrentPaperSpace =>
            CurrentPaperLayout != null && LayoutDictionaryId.Target is DBDictionary d && d.Contains(CurrentPaperLayout) && d.GetAt(CurrentPaperLayout).Target is Layout l
                ? l.BlockTableRecordId.Target as BlockTableRecord : null;
    }
}
