/*
 * The steel-structure modelling recipes (menu 7.1–7.5), run by Model3DRecipeEngine like the fitout
 * recipes: steel column by a picked base point, steel beam, brace and purlin along a picked axis or
 * polyline, each an H section (h, b, tw, tf) written with the kinds of CivilSteelKinds.Specs under
 * the XData application CADQTO_STEEL. The takeoff action reads those members back and totals
 * length and weight per kind and specification with CivilSteelKinds.Summarize (density 7850 kg/m³),
 * writing 钢构件算量.csv in the civil data folder. Entered values are remembered for the process.
 */
using System.Globalization;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>钢结构配方：钢柱 / 钢梁 / 钢支撑 / 檩条 + 钢构件算量。</summary>
public static class CivilSteelRecipes
{
    /// <summary>
    /// Every command-line message from these recipes starts with this prefix, and it is also handed
    /// to each recipe and to Model3DCommandHelpers.Run.
    /// </summary>
    private const string Prefix = "[钢结构] ";

    // 上次填写值（进程级）
    private static double _h = 300, _b = 200, _tw = 8, _tf = 12, _columnHeight = 3000;
    /// <summary>
    /// These statics are shared by all four modelling recipes, so a section entered for a beam
    /// becomes the default on the next column, brace or purlin form too.
    /// </summary>
    private static string _specification = "HW300×200×8×12";

    /// <summary>
    /// FieldsFactory calls this each time a form is built, so the defaults are read from the
    /// statics at that moment; the member code is not remembered and always starts from the
    /// recipe's own code.
    /// </summary>
    private static RecipeField[] SectionFields(string code) => new[]
    {
        RecipeField.Str("specification", "规格型号", _specification),
        RecipeField.Num("section_height", "截面高 h", _h),
        RecipeField.Num("flange_width", "翼缘宽 b", _b),
        RecipeField.Num("web_thickness", "腹板厚 tw", _tw),
        RecipeField.Num("flange_thickness", "翼缘厚 tf", _tf),
        RecipeField.Str("code", "构件编号", code),
    };

    /// <summary>读截面参数并记为下次缺省；截面不成立时抛出（命令外壳报给用户）。</summary>
    private static Model3DComponent Section(Model3DRecipeGeometry g, string kind, string code)
    {
        // The entered values are stored before the section is checked, so a rejected section still
        // becomes the next form's default.
        _specification = g.Input.Text("specification", _specification);
        _h = g.Input.Number("section_height", _h);
        _b = g.Input.Number("flange_width", _b);
        _tw = g.Input.Number("web_thickness", _tw);
        _tf = g.Input.Number("flange_thickness", _tf);
        // ValidateSection returns null for a valid H section; any message is thrown, so Compose
        // builds no component and the command shell reports the text.
        var problem = CivilSteelKinds.ValidateSection(_h, _b, _tw, _tf);
        if (problem != null) throw new InvalidOperationException(problem);
        return new Model3DComponent
        {
            Kind = kind, Code = g.Input.Text("code", code), Specification = _specification,
            SectionShape = "H", SectionHeight = _h, FlangeWidth = _b, WebThickness = _tw, FlangeThickness = _tf,
        };
    }

    /// <summary>
    /// Builds one path-driven recipe per axis kind, and beam, brace and purlin differ only in these
    /// four arguments; g.Start, g.End and g.Path come from the picked axis or polyline.
    /// </summary>
    private static Model3DRecipe Axis(string kind, string title, string command, string code) => new()
    {
        Industry = "土建", Kind = kind, Title = title, Command = command, PanelTitle = title + "参数", Prefix = Prefix,
        AppId = CivilSteelKinds.AppId, Specs = CivilSteelKinds.Specs, Layer = CivilSteelKinds.Find(kind)?.Layer,
        Input = ModelInputKind.Path,
        PathPrompt = title + "（z 取轴线标高）",
        FieldsFactory = () => SectionFields(code),
        Compose = g =>
        {
            // 轴线族按外包盒计宽/高：b × h。
            var component = Section(g, kind, code);
            component.StartPoint = g.Start;
            component.EndPoint = g.End;
            // The path points are kept as well as the two ends, because the takeoff measures
            // PathLength when the member has a path and AxisLength otherwise.
            component.PathPoints = g.Path;
            component.Width = _b;
            component.Height = _h;
            return component;
        },
    };

    /// <summary>
    /// A column is placed by one point, and unlike the axis kinds its Height is the column height,
    /// while the section goes into Width (b) and Length (h).
    /// </summary>
    public static readonly Model3DRecipe SteelColumn = new()
    {
        Industry = "土建", Kind = "steel_column", Title = "钢柱", Command = "TJ_M_GZ", PanelTitle = "钢柱参数", Prefix = Prefix,
        AppId = CivilSteelKinds.AppId, Specs = CivilSteelKinds.Specs, Layer = CivilSteelKinds.Find("steel_column")?.Layer,
        Input = ModelInputKind.Point,
        PointPrompt = "钢柱底中心（z 取柱底标高）",
        FieldsFactory = () => SectionFields("GZ1").Concat(new[] { RecipeField.Num("height", "柱高", _columnHeight) }).ToArray(),
        Compose = g =>
        {
            var component = Section(g, "steel_column", "GZ1");
            // The column height is read after Section, so it is only remembered when the section
            // passes validation.
            _columnHeight = g.Input.Number("height", _columnHeight);
            // g.Point holds x, y and z in that order, and z becomes the column's base elevation.
            component.OriginX = g.Point[0];
            component.OriginY = g.Point[1];
            component.BaseElevation = g.Point[2];
            component.Height = _columnHeight;
            component.Width = _b;
            component.Length = _h;
            return component;
        },
    };

    public static readonly Model3DRecipe SteelBeam = Axis("steel_beam", "钢梁", "TJ_M_GLIANG", "GL1");
    public static readonly Model3DRecipe SteelBrace = Axis("steel_brace", "钢支撑", "TJ_M_GZC", "ZC1");
    public static readonly Model3DRecipe SteelPurlin = Axis("steel_purlin", "檩条", "TJ_M_LT", "LT1");

    /// <summary>钢构件算量：按构件种类 + 规格型号汇总长度与重量（GB 50854-2013 D.6 按 t 计）。</summary>
    public static readonly Model3DRecipe Takeoff = new()
    {
        Industry = "土建", Kind = "TJ_G_SL", Title = "钢构件算量", Command = "TJ_G_SL", Prefix = Prefix,
        Input = ModelInputKind.Custom,
        Action = context => Model3DCommandHelpers.Run(context, Prefix, "钢构件算量", (doc, ed) =>
        {
            var items = new List<CivilSteelKinds.TakeoffItem>();
            var errors = new List<string>();
            foreach (var scanned in Model3DCommandHelpers.Scan(doc, CivilSteelKinds.AppId, errors))
            {
                var c = scanned.Component;
                // Scanned entities without a component, or whose kind is not one of the steel
                // kinds, are left out of the totals.
                if (c == null || CivilSteelKinds.Find(c.Kind) == null) continue;
                // 钢柱按柱高、其余按轴线（或折线）长；截面与长度统一换成 mm。
                var mm = c.Scale * 1000.0;
                var length = string.Equals(c.Kind, "steel_column", StringComparison.OrdinalIgnoreCase)
                    ? c.Height : (c.HasPath ? c.PathLength : c.AxisLength);
                items.Add(new CivilSteelKinds.TakeoffItem
                {
                    Kind = c.Kind, Code = c.Code, Specification = c.Specification,
                    SectionHeight = c.SectionHeight * mm, FlangeWidth = c.FlangeWidth * mm,
                    WebThickness = c.WebThickness * mm, FlangeThickness = c.FlangeThickness * mm,
                    LengthMm = length * mm, Quantity = Math.Max(1, c.Quantity),
                });
            }
            foreach (var e in errors) ed.WriteMessage("\n  · " + e);
            // With nothing to total, no CSV file is written, and any scan errors have already been
            // printed.
            if (items.Count == 0)
            {
                ed.WriteMessage($"\n{Prefix}图上没有钢构件（先用 7.1~7.4 建模）");
                return;
            }

            // Summarize groups the items by kind and specification and returns the rows together
            // with the overall count, length and weight.
            var summary = CivilSteelKinds.Summarize(items);
            var csv = new StringBuilder();
            csv.AppendLine("构件,规格型号,根数,长度(m),重量(kg),重量(t)");
            foreach (var row in summary.Rows)
                csv.AppendLine(string.Join(",", row.Title, row.Specification, row.Count.ToString(CultureInfo.InvariantCulture),
                    row.LengthM.ToString("F3", CultureInfo.InvariantCulture), row.WeightKg.ToString("F3", CultureInfo.InvariantCulture),
                    (row.WeightKg / 1000.0).ToString("F3", CultureInfo.InvariantCulture)));
            // CreateDirectory does nothing if the folder already exists, and each run overwrites
            // the previous CSV.
            Directory.CreateDirectory(CivilFeature.DataDir());
            var path = Path.Combine(CivilFeature.DataDir(), "钢构件算量.csv");
            // UTF8Encoding(true) writes a byte-order mark so that readers can detect UTF-8 and
            // show the Chinese headers correctly.
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));

            // The totals are printed only after the file is written, so a write failure ends the
            // action before any summary appears.
            ed.WriteMessage($"\n{Prefix}钢构件算量：{summary.Count} 根，长 {summary.LengthM:F3} m，重 {summary.WeightKg:F3} kg");
            foreach (var row in summary.Rows)
                ed.WriteMessage($"\n  {row.Title} {row.Specification} ×{row.Count} 长 {row.LengthM:F3} m 重 {row.WeightKg:F3} kg");
            ed.WriteMessage($"\n{Prefix}明细已写入 {path}");
        }),
    };
}
