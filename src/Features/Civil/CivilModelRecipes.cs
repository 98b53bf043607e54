/*
 * Holds the table of civil modeling commands, one recipe per component kind, and the lookup used
 * to find a recipe by kind or command name. Each recipe pairs parameter fields, with their
 * starting values, with a Compose delegate that turns the picked geometry in a CivilModelContext
 * plus the typed values into a CivilComponent. BuildAll builds the whole table once, into All, in
 * three steps: it creates the recipes, subscribes remembered fields to RefreshDefaults, and stamps
 * per-command pick prompts. The beam, wall, slab and raft composers write the typed values back
 * into CivilModelDefaults before building. Raising RefreshDefaults later copies those stored
 * values back into the fields, so the panel reopens on them.
 */
namespace CadQuantityTakeoffToolbox.Features.Civil;

using CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>
/// The data+logic of each civil 3D modeling command, expressed as recipes.
/// A single DWG pick fills the defaults below; the shared parameter panel lets the user
/// type sectional dimensions / elevations / the component code before the prism is built.
/// </summary>
public static class CivilModelRecipes
{
    /// <summary>
    /// Builds a field whose Type is "number", with a double starting value and an optional unit;
    /// the other field kinds leave Number unset.
    /// </summary>
    static RecipeField N(string name, string label, double value, string? unit = null)
        => new() { Name = name, Label = label, Type = "number", Number = value, Unit = unit };

    /// <summary>
    /// Builds a field whose Type is "integer", storing the value in Integer rather than Number;
    /// lintel uses this for its count, with the unit passed in as the last argument.
    /// </summary>
    static RecipeField I(string name, string label, int value, string? unit = null)
        => new() { Name = name, Label = label, Type = "integer", Integer = value, Unit = unit };

    /// <summary>
    /// Builds a field whose Type is "text", with no unit; every recipe uses it for the "code" field
    /// that composers read back through c.Input.Text("code").
    /// </summary>
    static RecipeField T(string name, string label, string value)
        => new() { Name = name, Label = label, Type = "text", Text = value };

    /// <summary>
    /// Builds a field whose Type is "choice": value becomes DefaultOption and the params array
    /// becomes Options; the column's section_shape passes a default equal to its first option.
    /// </summary>
    static RecipeField C(string name, string label, string value, params string[] options)
        => new() { Name = name, Label = label, Type = "choice", DefaultOption = value, Options = options };

    /// <summary>
    /// Composes a rectangular-section member laid along the picked start and end points; width and
    /// height come from the typed fields, and only the start point's z sets the elevation, so the
    /// end point's z never affects it. For example, a start z of 3000 gives TopElevation 3000.
    /// </summary>
    static CivilComponent AxisRect(string kind, CivilModelContext c)
        => new()
        {
            Kind = kind,
            Code = c.Input.Text("code"),
            StartPoint = c.Start,
            EndPoint = c.End,
            Width = c.Input.Number("width"),
            Height = c.Input.Number("height"),
            // carry the section against the datum ("以基准的位置画参数"); top ELEV = start level.
            TopElevation = c.Start[2],
        };

    /// <summary>
    /// Composes a wall-type member along the picked axis, with a thickness instead of a width; here
    /// the start point's z becomes BaseElevation rather than TopElevation.
    /// </summary>
    static CivilComponent AxisWall(string kind, CivilModelContext c)
        => new()
        {
            Kind = kind,
            Code = c.Input.Text("code"),
            StartPoint = c.Start,
            EndPoint = c.End,
            Thickness = c.Input.Number("thickness"),
            Height = c.Input.Number("height"),
            BaseElevation = c.Start[2],
        };

    /// <summary>
    /// Composes a plate over the picked outline; unlike the point-based boxes, the top comes
    /// straight from the typed top_elevation field and no picked z is added, so typing -500 gives a
    /// top of -500 whatever the outline's height.
    /// </summary>
    static CivilComponent Plate(string kind, CivilModelContext c)
        => new()
        {
            Kind = kind,
            Code = c.Input.Text("code"),
            OutlinePoints = c.Outline,
            TopElevation = c.Input.Number("top_elevation"),
            Thickness = c.Input.Number("thickness"),
        };

    /// <summary>
    /// Composes a box at the picked point; the top is point z plus topBias plus the typed
    /// top_elevation, so callers pick topBias to shift the datum. For example, with z 0, topBias 0
    /// and top_elevation 100, the top is 100.
    /// </summary>
    static CivilComponent BoxAt(string kind, CivilModelContext c, double topBias)
        => new()
        {
            Kind = kind,
            Code = c.Input.Text("code"),
            OriginX = c.Point[0],
            OriginY = c.Point[1],
            Width = c.Input.Number("width"),
            Length = c.Input.Number("length"),
            Height = c.Input.Number("height"),
            TopElevation = c.Point[2] + topBias + c.Input.Number("top_elevation"),
        };

    /// <summary>Link a field to a CivilModelDefaults member so the dialog opens on the live values.</summary>
    static void Remember(CivilModelRecipe recipe, string field, Func<double> value)
        => recipe.RefreshDefaults += () =>
        {
            // The match is by exact Name, so the field string passed to Remember must equal the
            // name given in N exactly, case included.
            var f = recipe.Fields.FirstOrDefault(x => x.Name == field);
            // A missing field is skipped silently rather than failing, so a misspelled name just
            // leaves the field on its build-time value.
            if (f is not null) f.Number = value();
        };

    /// <summary>
    /// Runs once, from the initializer of All; values read from CivilModelDefaults in the N(...)
    /// calls below are captured at that moment, which is why the Remember hookups further down
    /// exist.
    /// </summary>
    static CivilModelRecipe[] BuildAll()
    {
        // The order of this list is the order of All and therefore the search order in Find;
        // recipes sharing a code prefix do not conflict, because Find matches on Kind and Command
        // only.
        var list = new List<CivilModelRecipe>
        {
            new()
            {
                // Input is Section, so the prompts table below has no row for TJ_M_ZHU; its starting
                // values appear both in Section and in the fields, with the fields reading the
                // current CivilModelDefaults.
                Kind = "column", ComponentKind = CivilKind.Column, Title = "柱", Command = "TJ_M_ZHU",
                PanelTitle = "柱参数", Input = ModelInputKind.Section, RebarKind = "column",
                    Section = new SectionDefaults { Width = 500, Length = 500, Height = 3000, CodePrefix = "KZ", DefaultCode = "KZ1" },
                Fields = new[]
                {
                    C("section_shape", "截面形式", "矩形(Rect)", "矩形(Rect)", "圆形(Circle)", "多段线(Polyline)"),
                    N("diameter", "直径（圆形）", 600),
                    N("width", "截面宽", CivilModelDefaults.ColumnWidth),
                    N("length", "截面长", CivilModelDefaults.ColumnLength),
                    N("height", "柱高", CivilModelDefaults.ColumnHeight),
                    N("base_elevation", "柱底标高", 0),
                    T("code", "构件编号", "KZ1"),
                },
            },

            // Remembered-state commands: the section parameters persist in CivilModelDefaults,
            // so the panel opens on the previous values ("使用保存的数据").
            new()
            {
                Kind = "beam", ComponentKind = CivilKind.Beam, Title = "梁", Command = "TJ_M_LIANG",
                PanelTitle = "梁参数", Input = ModelInputKind.TwoPoints, RebarKind = "beam",
                Fields = new[]
                {
                    N("width", "梁宽", CivilModelDefaults.BeamWidth), N("height", "梁高", CivilModelDefaults.BeamHeight),
                    T("code", "构件编号", "KL1"),
                },
                Compose = AxisRectBeam,
            },
            new()
            {
                Kind = "ring_beam", ComponentKind = CivilKind.RingBeam, Title = "圈梁", Command = "TJ_M_QL",
                PanelTitle = "圈梁参数", Input = ModelInputKind.TwoPoints,
                Fields = new[]
                {
                    N("width", "圈梁宽", 240), N("height", "圈梁高", 180),
                    T("code", "构件编号", "QL1"),
                },
                Compose = c => AxisRect("ring_beam", c),
            },
            new()
            {
                Kind = "lintel", ComponentKind = CivilKind.Lintel, Title = "过梁", Command = "TJ_M_GL",
                PanelTitle = "过梁参数", Input = ModelInputKind.TwoPoints,
                Fields = new[]
                {
                    N("width", "过梁宽", 240), N("height", "过梁高", 180), I("quantity", "根数", 1, "根"),
                    T("code", "构件编号", "GL1"),
                },
                Compose = c =>
                {
                    // Lintel reuses the plain axis-rectangle composition and only adds a count
                    // afterwards.
                    var o = AxisRect("lintel", c);
                    // The Math.Max clamp keeps Quantity at least 1: a typed 0 or -3 becomes 1,
                    // while 4 stays 4.
                    o.Quantity = Math.Max(1, c.Input.Integer("quantity", 1));
                    return o;
                },
            },
            new()
            {
                Kind = "strip_foundation", ComponentKind = CivilKind.StripFoundation, Title = "条形基础",
                Command = "TJ_M_TXJC", PanelTitle = "条形基础参数", Input = ModelInputKind.TwoPoints,
                Fields = new[]
                {
                    N("width", "条基宽", 600), N("height", "条基高", 300), T("code", "构件编号", "TJ1"),
                },
                Compose = c => AxisRect("strip_foundation", c),
            },
            new()
            {
                Kind = "post_cast_strip", ComponentKind = CivilKind.PostCastStrip, Title = "后浇带",
                Command = "TJ_M_HJD", PanelTitle = "后浇带参数", Input = ModelInputKind.TwoPoints,
                Fields = new[]
                {
                    N("width", "带宽", 800), N("thickness", "带厚", 120),
                    T("code", "构件编号", "HJD1"),
                },
                Compose = c => new CivilComponent
                {
                    Kind = "post_cast_strip", Code = c.Input.Text("code"),
                    StartPoint = c.Start, EndPoint = c.End,
                    Width = c.Input.Number("width"), Thickness = c.Input.Number("thickness"),
                    TopElevation = c.Start[2],
                },
            },
            new()
            {
                Kind = "wall", ComponentKind = CivilKind.Wall, Title = "墙", Command = "TJ_M_QIANG",
                PanelTitle = "墙参数", Input = ModelInputKind.TwoPoints, RebarKind = "wall",
                Fields = new[]
                {
                    N("thickness", "墙厚", CivilModelDefaults.WallThickness), N("height", "墙高", CivilModelDefaults.WallHeight),
                    T("code", "构件编号", "Q1"),
                },
                Compose = AxisWallWall,
            },
            new()
            {
                Kind = "parapet", ComponentKind = CivilKind.Parapet, Title = "女儿墙", Command = "TJ_M_NEQ",
                PanelTitle = "女儿墙参数", Input = ModelInputKind.TwoPoints,
                Fields = new[]
                {
                    N("thickness", "墙厚", 200), N("height", "墙高", 1200),
                    T("code", "构件编号", "NQ1"),
                },
                Compose = c => AxisWall("parapet", c),
            },
            new()
            {
                Kind = "slab", ComponentKind = CivilKind.Slab, Title = "板", Command = "TJ_M_BAN",
                PanelTitle = "板参数", Input = ModelInputKind.Outline, RebarKind = "slab",
                Fields = new[]
                {
                    N("top_elevation", "板顶标高", CivilModelDefaults.SlabTop),
                    N("thickness", "板厚", CivilModelDefaults.SlabThickness),
                    T("code", "构件编号", "B1"),
                },
                Compose = PlateSlab,
            },
            new()
            {
                Kind = "raft", ComponentKind = CivilKind.Raft, Title = "筏板", Command = "TJ_M_FB",
                PanelTitle = "筏板参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "筏板顶标高", -500), N("thickness", "筏板厚", CivilModelDefaults.RaftThickness),
                    T("code", "构件编号", "FB1"),
                },
                Compose = PlateRaft,
            },
            new()
            {
                Kind = "stair", ComponentKind = CivilKind.Stair, Title = "楼梯", Command = "TJ_M_LOUTI",
                PanelTitle = "楼梯参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "楼梯顶标高", 1500), N("thickness", "折算厚度", 150),
                    T("code", "构件编号", "LT1"),
                },
                Compose = c => Plate("stair", c),
            },
            new()
            {
                Kind = "canopy", ComponentKind = CivilKind.Canopy, Title = "雨篷", Command = "TJ_M_YP",
                PanelTitle = "雨篷参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "雨篷顶标高", 3000), N("thickness", "板厚", 120),
                    T("code", "构件编号", "YP1"),
                },
                Compose = c => Plate("canopy", c),
            },
            new()
            {
                Kind = "apron", ComponentKind = CivilKind.Apron, Title = "散水", Command = "TJ_M_SS",
                PanelTitle = "散水参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "散水顶标高", 0), N("thickness", "散水厚", 60),
                    T("code", "构件编号", "SS1"),
                },
                Compose = c => Plate("apron", c),
            },
            new()
            {
                Kind = "step", ComponentKind = CivilKind.Step, Title = "台阶", Command = "TJ_M_TJ",
                PanelTitle = "台阶参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "台阶顶标高", 450), N("thickness", "折算厚度", 150),
                    T("code", "构件编号", "TJ1"),
                },
                Compose = c => Plate("step", c),
            },
            new()
            {
                Kind = "slab_opening", ComponentKind = CivilKind.SlabOpening, Title = "板洞", Command = "TJ_M_DK",
                PanelTitle = "板洞参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "所在板顶标高", CivilModelDefaults.SlabTop), N("thickness", "板厚", CivilModelDefaults.SlabThickness),
                    T("code", "构件编号", "D1"),
                },
                // An opening is a plate built over the opening's own boundary.
                Compose = c => Plate("slab_opening", c),
            },
            new()
            {
                Kind = "cushion", ComponentKind = CivilKind.Cushion, Title = "垫层", Command = "TJ_M_DC",
                PanelTitle = "垫层参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "垫层顶标高", -1500), N("thickness", "垫层厚", 100),
                    T("code", "构件编号", "DC1"),
                },
                Compose = c => Plate("cushion", c),
            },
            new()
            {
                Kind = "foundation", ComponentKind = CivilKind.Foundation, Title = "独立基础", Command = "TJ_M_DJJC",
                PanelTitle = "独立基础参数", Input = ModelInputKind.Point,
                Fields = new[]
                {
                    N("width", "基础宽", 2000), N("length", "基础长", 2000), N("height", "基础高", 500),
                    N("top_elevation", "基础顶标高（相对中心点）", 0),
                    T("code", "构件编号", "JC1"),
                },
                // top = point.z + top_elevation, as for the pile cap.
                Compose = c => BoxAt("foundation", c, 0),
            },
            new()
            {
                Kind = "pile_cap", ComponentKind = CivilKind.PileCap, Title = "桩承台", Command = "TJ_M_CT",
                PanelTitle = "桩承台参数", Input = ModelInputKind.Point,
                Fields = new[]
                {
                    N("width", "承台宽", 2400), N("length", "承台长", 2400), N("height", "承台高", 800),
                    N("top_elevation", "承台顶标高（相对中心点）", 0),
                    T("code", "构件编号", "CT1"),
                },
                Compose = c => BoxAt("pile_cap", c, 0),
            },
            new()
            {
                Kind = "tie_column", ComponentKind = CivilKind.TieColumn, Title = "构造柱", Command = "TJ_M_GZZ",
                PanelTitle = "构造柱参数", Input = ModelInputKind.Point,
                Fields = new[]
                {
                    N("width", "截面宽", 240), N("length", "截面长", 240), N("height", "柱高", CivilModelDefaults.ColumnHeight),
                    N("base_elevation", "柱底标高（相对中心点）", 0),
                    T("code", "构件编号", "GZ1"),
                },
                // bottom = point.z + base_elevation.
                Compose = c => new CivilComponent
                {
                    Kind = "tie_column", Code = c.Input.Text("code"),
                    OriginX = c.Point[0], OriginY = c.Point[1],
                    Width = c.Input.Number("width"), Length = c.Input.Number("length"), Height = c.Input.Number("height"),
                    BaseElevation = c.Point[2] + c.Input.Number("base_elevation"),
                },
            },
            new()
            {
                Kind = "pile", ComponentKind = CivilKind.Pile, Title = "桩", Command = "TJ_M_ZH",
                PanelTitle = "桩参数", Input = ModelInputKind.Point,
                Fields = new[]
                {
                    N("diameter", "桩径", CivilModelDefaults.PileDiameter), N("length", "桩长", CivilModelDefaults.PileLength),
                    N("top_elevation", "桩顶标高（相对中心点）", 0),
                    T("code", "构件编号", "ZH1"),
                },
                // top = point.z + top_elevation.
                Compose = c => new CivilComponent
                {
                    Kind = "pile", Code = c.Input.Text("code"),
                    OriginX = c.Point[0], OriginY = c.Point[1],
                    Diameter = c.Input.Number("diameter"), Length = c.Input.Number("length"),
                    TopElevation = c.Point[2] + c.Input.Number("top_elevation"),
                },
            },
            new()
            {
                Kind = "sump_pit", ComponentKind = CivilKind.SumpPit, Title = "集水坑", Command = "TJ_M_JSK",
                PanelTitle = "集水坑参数", Input = ModelInputKind.Point,
                Fields = new[]
                {
                    N("width", "坑口宽", 3000), N("length", "坑口长", 3000), N("height", "坑深", 1000),
                    N("slope_angle", "放坡角度", CivilModelDefaults.SumpSlope, "°"),
                    N("top_elevation", "坑口标高（相对中心点）", 0),
                    T("code", "构件编号", "JSK1"),
                },
                // top rectangle sits at point.z + top_elevation; slope in degrees.
                Compose = c => new CivilComponent
                {
                    Kind = "sump_pit", Code = c.Input.Text("code"),
                    OriginX = c.Point[0], OriginY = c.Point[1],
                    Width = c.Input.Number("width"), Length = c.Input.Number("length"), Height = c.Input.Number("height"),
                    SlopeAngle = c.Input.Number("slope_angle", 45),
                    TopElevation = c.Point[2] + c.Input.Number("top_elevation"),
                },
            },
            new()
            {
                Kind = "earthwork", ComponentKind = CivilKind.Earthwork, Title = "土方", Command = "TJ_M_TF",
                PanelTitle = "土方参数", Input = ModelInputKind.Outline,
                Fields = new[]
                {
                    N("top_elevation", "开挖顶标高", 0), N("height", "开挖深度", 3000),
                    T("code", "构件编号", "TF1"),
                },
                // top = top_elevation, depth = height.
                Compose = c => new CivilComponent
                {
                    Kind = "earthwork", Code = c.Input.Text("code"),
                    OutlinePoints = c.Outline,
                    TopElevation = c.Input.Number("top_elevation"),
                    Height = c.Input.Number("height"),
                },
            },
        };

        // Attach live defaults.
        var column = list.First(r => r.Kind == "column");
        // Each Remember subscribes a closure that reads the CivilModelDefaults member at refresh
        // time, not now, so values written after startup reach the panel. The kinds looked up with
        // First must exist in the list above, or First throws while All is being initialized.
        Remember(column, "width", () => CivilModelDefaults.ColumnWidth);
        Remember(column, "length", () => CivilModelDefaults.ColumnLength);
        Remember(column, "height", () => CivilModelDefaults.ColumnHeight);
        // Beam and wall are the pairs whose values are also written back, by AxisRectBeam and
        // AxisWallWall, so the next refresh shows what the user last built.
        var beam = list.First(r => r.Kind == "beam");
        Remember(beam, "width", () => CivilModelDefaults.BeamWidth);
        Remember(beam, "height", () => CivilModelDefaults.BeamHeight);
        // The slab is refreshed here and written back by PlateSlab. Slab_opening reads the same
        // SlabTop and SlabThickness at build time but has no Remember hookup, so it keeps its
        // startup values.
        var slab = list.First(r => r.Kind == "slab");
        Remember(slab, "top_elevation", () => CivilModelDefaults.SlabTop);
        Remember(slab, "thickness", () => CivilModelDefaults.SlabThickness);
        var wall = list.First(r => r.Kind == "wall");
        Remember(wall, "thickness", () => CivilModelDefaults.WallThickness);
        Remember(wall, "height", () => CivilModelDefaults.WallHeight);
        // Pile fields are refreshed from PileDiameter and PileLength, which the pile composer
        // reads but never writes back.
        var pile = list.First(r => r.Kind == "pile");
        Remember(pile, "diameter", () => CivilModelDefaults.PileDiameter);
        Remember(pile, "length", () => CivilModelDefaults.PileLength);
        // For the raft only thickness is remembered; its top_elevation keeps its fixed starting
        // value of -500.
        Remember(list.First(r => r.Kind == "raft"), "thickness", () => CivilModelDefaults.RaftThickness);

        // DWG pick wording per command.
        (string Command, string? Point, string? Start, string? End, string? Outline)[] prompts =
        {
            ("TJ_M_LIANG", null, "梁起点", "梁终点", null),
            ("TJ_M_BAN", null, null, null, "板"),
            ("TJ_M_QIANG", null, "墙起点", "墙终点", null),
            ("TJ_M_LOUTI", null, null, null, "楼梯"),
            ("TJ_M_DJJC", "基础中心点", null, null, null),
            ("TJ_M_TXJC", null, "条基起点", "条基终点", null),
            ("TJ_M_CT", "承台中心点", null, null, null),
            ("TJ_M_ZH", "桩中心点", null, null, null),
            ("TJ_M_FB", null, null, null, "筏板"),
            ("TJ_M_DC", null, null, null, "垫层"),
            ("TJ_M_GZZ", "构造柱位置（中心）", null, null, null),
            ("TJ_M_QL", null, "圈梁起点", "圈梁终点", null),
            ("TJ_M_GL", null, "过梁起点（洞口边）", "过梁终点（洞口边）", null),
            ("TJ_M_NEQ", null, "女儿墙起点", "女儿墙终点", null),
            ("TJ_M_YP", null, null, null, "雨篷"),
            ("TJ_M_SS", null, null, null, "散水"),
            ("TJ_M_TJ", null, null, null, "台阶"),
            ("TJ_M_DK", null, null, null, "洞口"),
            ("TJ_M_JSK", "坑口中心点", null, null, null),
            ("TJ_M_HJD", null, "后浇带起点", "后浇带终点", null),
            ("TJ_M_TF", null, null, null, "开挖"),
        };
        // Each row fills only the prompt that matches the recipe's Input kind: Point for point
        // picks, Start and End for axis picks, Outline for boundary picks. The other prompts are
        // set to null.
        foreach (var (command, point, start, end, outline) in prompts)
        {
            // Rows are matched by exact Command with FirstOrDefault, unlike Find, which ignores
            // case and trims.
            var recipe = list.FirstOrDefault(r => r.Command == command);
            if (recipe is null)
            {
                // A row whose command has no recipe is skipped rather than throwing, so this table
                // can be out of step with the list without breaking startup.
                continue;
            }
            // All four prompt properties are assigned together, so a row overwrites any prompt the
            // recipe's initializer may have set, nulls included.
            recipe.PointPrompt = point;
            recipe.StartPrompt = start;
            recipe.EndPrompt = end;
            recipe.OutlinePrompt = outline;
        }

        // The array handed to All is built once; recipes are shared instances, so any change to
        // their Fields or prompts is seen by every later Find caller.
        return list.ToArray();
    }

    /// <summary>Beam: keep the typed section as the next default, then build along the axis.</summary>
    static CivilComponent AxisRectBeam(CivilModelContext c)
    {
        // Each store happens before the component is built, so a refresh raised after this call
        // shows these values. The current default is passed as the second argument of Number on
        // each read.
        CivilModelDefaults.BeamWidth = c.Input.Number("width", CivilModelDefaults.BeamWidth);
        CivilModelDefaults.BeamHeight = c.Input.Number("height", CivilModelDefaults.BeamHeight);
        return AxisRect("beam", c);
    }

    /// <summary>Wall: keep the typed thickness / height as the next default, then build along the axis.</summary>
    static CivilComponent AxisWallWall(CivilModelContext c)
    {
        // The same write-then-build order as for beams, applied to wall thickness and height; the
        // parapet uses AxisWall directly and leaves these defaults untouched.
        CivilModelDefaults.WallThickness = c.Input.Number("thickness", CivilModelDefaults.WallThickness);
        CivilModelDefaults.WallHeight = c.Input.Number("height", CivilModelDefaults.WallHeight);
        return AxisWall("wall", c);
    }

    /// <summary>Slab: keep the typed top / thickness as the next default, then build over the outline.</summary>
    static CivilComponent PlateSlab(CivilModelContext c)
    {
        // Slab top and thickness are stored before Plate runs; slab_opening reads these same
        // defaults when its fields are created but never writes them.
        CivilModelDefaults.SlabTop = c.Input.Number("top_elevation", CivilModelDefaults.SlabTop);
        CivilModelDefaults.SlabThickness = c.Input.Number("thickness", CivilModelDefaults.SlabThickness);
        return Plate("slab", c);
    }

    /// <summary>Raft: keep the typed thickness as the next default, then build over the outline.</summary>
    static CivilComponent PlateRaft(CivilModelContext c)
    {
        // Only thickness is stored for the raft, matching the single Remember hookup for it in
        // BuildAll.
        CivilModelDefaults.RaftThickness = c.Input.Number("thickness", CivilModelDefaults.RaftThickness);
        return Plate("raft", c);
    }

    /// <summary>
    /// As the class's only static field, All is filled by BuildAll the first time the class is
    /// used, and that is when its field initializers read CivilModelDefaults.
    /// </summary>
    public static readonly CivilModelRecipe[] All = BuildAll();

    /// <summary>Look a recipe up by its kind name or its DWG command.</summary>
    public static CivilModelRecipe? Find(string kindOrCommand)
    {
        // Null, empty and whitespace-only keys return null without searching.
        if (string.IsNullOrWhiteSpace(kindOrCommand))
        {
            return null;
        }
        // Trimming lets padded input match, so " tj_m_liang " finds the beam recipe.
        var key = kindOrCommand.Trim();
        // A key is tested against Kind and Command with a case-insensitive ordinal comparison, and
        // the first recipe in All order wins; "BEAM" and "TJ_M_LIANG" both return the beam recipe,
        // and an unknown key returns null.
        return All.FirstOrDefault(r =>
            string.Equals(r.Kind, key, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(r.Command, key, StringComparison.OrdinalIgnoreCase));
    }
}
