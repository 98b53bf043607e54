// Part of the CAD host stand-in: the host's own commands that plug-ins and scripts use.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.StandIn
{
    public static partial class Builtins
    {
        private static Document Doc => Application.DocumentManager.MdiActiveDocument;

        public static void Register()
        {
            CadSession.AddBuiltin("NETLOAD", () =>
            {
                var path = CadSession.ReadAnswer("\n选择要加载的程序集: ");
                if (string.IsNullOrWhiteSpace(path)) return;
                try { CadSession.NetLoad(path.Trim().Trim('"')); }
                catch (Exception ex) { CadSession.WriteMessage("\n无法加载程序集: " + (ex.InnerException ?? ex).Message + "\n"); }
            });
            CadSession.AddBuiltin("OPEN", () =>
            {
                var path = CadSession.ReadAnswer("\n要打开的图形文件: ");
                if (string.IsNullOrWhiteSpace(path)) return;
                try { Application.DocumentManager.Open(path.Trim().Trim('"')); }
                catch (Exception ex) { CadSession.WriteMessage("\n无法打开: " + ex.Message + "\n"); }
            });
            CadSession.AddBuiltin("NEW", () => Application.DocumentManager.Add("acad.dwt"));
            CadSession.AddBuiltin("QSAVE", Save);
            CadSession.AddBuiltin("SAVE", Save);
            CadSession.AddBuiltin("SAVEAS", () =>
            {
                var path = CadSession.ReadAnswer("\n另存为: ");
                // the command-line form asks the file format first ("" or 2018, R14, DXF ...), then the name
                if (path != null && Regex.IsMatch(path.Trim(), @"^(_?(R14|20\d\d|LT\w*|Standards|DXF|Template))?$", RegexOptions.IgnoreCase)) path = CadSession.ReadAnswer("\n另存为: ");
                if (string.IsNullOrWhiteSpace(path) || Doc == null) return;
                Doc.Database.SaveAs(path.Trim().Trim('"'), DwgVersion.Current);
                Doc.Name = Doc.Database.Filename;
                CadSession.WriteMessage("已保存: " + Doc.Name + "\n");
            });
            CadSession.AddBuiltin("CLOSE", () => { if (Doc != null) Doc.CloseAndDiscard(); });
            CadSession.AddBuiltin("QUIT", () => Application.Quit());
            CadSession.AddBuiltin("EXIT", () => Application.Quit());
            CadSession.AddBuiltin("ERASE", () =>
            {
                var r = Doc.Editor.GetSelection();
                if (r.Status != EditorInput.PromptStatus.OK) return;
                using (var tr = Doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in r.Value.GetObjectIds()) tr.GetObject(id, OpenMode.ForWrite).Erase();
                    tr.Commit();
                }
            });
            CadSession.AddBuiltin("ZOOM", () =>
            {
                // the view is not drawn, but it is drawing data: all, extents, window and centre set the
                // current view's centre and height (its width keeps the view's proportion)
                var option = (CadSession.ReadAnswer("\n[全部(A)/中心(C)/范围(E)/上一个(P)/窗口(W)/对象(O)] <实时>: ") ?? "").Trim().TrimStart('_').ToUpperInvariant();
                var ed = Doc.Editor; var view = ed.GetCurrentView(); var aspect = view.Width / view.Height;
                Point3d a = Doc.Database.Extmin, b = Doc.Database.Extmax;
                if (option == "W") { a = ed.GetPoint("\n指定第一个角点").Value; b = ed.GetPoint("\n指定对角点").Value; }
                var height = Math.Max(Math.Abs(b.Y - a.Y), Math.Abs(b.X - a.X) / aspect);
                if (option == "C")
                {
                    var centre = ed.GetPoint("\n指定中心点");
                    if (centre.Status != EditorInput.PromptStatus.OK) return;
                    a = b = centre.Value;
                    // a number is the height, nX a magnification of the current view
                    var h = (CadSession.ReadAnswer("\n输入比例或高度 <" + view.Height.ToString(CultureInfo.InvariantCulture) + ">: ") ?? "").Trim().ToUpperInvariant();
                    height = h.Length == 0 ? view.Height : h.EndsWith("X") ? view.Height / double.Parse(h.TrimEnd('X'), CultureInfo.InvariantCulture) : double.Parse(h, CultureInfo.InvariantCulture);
                }
                else if (option != "A" && option != "E" && option != "W") return;
                view.CenterPoint = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                if (height > 0) { view.Height = height; view.Width = height * aspect; }
                ed.SetCurrentView(view);
            });
            CadSession.AddBuiltin("REGEN", () =>
            {
                // a regeneration brings the drawing's extents (EXTMIN/EXTMAX) up to date
                if (Doc == null) return;
                CadSession.SystemVariables["EXTMIN"] = Doc.Database.Extmin;
                CadSession.SystemVariables["EXTMAX"] = Doc.Database.Extmax;
            });
            CadSession.AddBuiltin("FILLET", () => Corner(true));
            CadSession.AddBuiltin("CHAMFER", () => Corner(false));
            CadSession.AddBuiltin("JOIN", Join);
            CadSession.AddBuiltin("LIST", List);
            CadSession.AddBuiltin("PURGE", Purge);
            RegisterPdf();
            CadSession.AddBuiltin("PROPERTIES", PropertiesPalette.Command);
        }

        private static void Save()
        {
            if (Doc == null) return;
            var name = Doc.Database.Filename;
            if (string.IsNullOrEmpty(name)) name = Path.GetFullPath(Doc.Name);
            Doc.Database.SaveAs(name, DwgVersion.Current);
            Doc.Name = name;
            CadSession.WriteMessage("已保存: " + name + "\n");
        }

        /// <summary>Lists the entities of the current space, one line each, as the drawing file has them.</summary>
        private static void List()
        {
            if (Doc == null) return;
            var space = (BlockTableRecord)Doc.Database.CurrentSpaceId.Target;
            foreach (var e in space.Entities.Where(x => !x.IsErased))
            {
                var f = new DwgFields(DxfNames.Of(e.GetType()));
                e.SaveFields(f);
                CadSession.WriteMessage(f.ToLine() + "\n");
            }
        }
    }
}
