/*
 * Defines the municipal and landscape modelling recipes plus one takeoff action. Each recipe pairs
 * an input panel with a composer that turns picked geometry and panel values into Model3DComponent
 * records. A recipe's FieldsFactory builds the panel from the private static fields. Its Compose
 * or ComposeMany reads the submitted values back through g.Input, writes most of them into those
 * same fields and then builds the component, so the next panel opens with the last values used.
 * Geometry arrives by input kind: polygons as g.Outline, polylines as g.Start, g.End and g.Path,
 * and points as g.Point with x, y and z. The Takeoff recipe takes no geometry and hands the shared
 * specs, the rule lookup and the application id to Model3DCommandHelpers.Takeoff.
 */
using System;
using System.Collections.Generic;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 市政/园林三维建模构件配方：每个构件只填<b>一份</b>配方——同一套字段同时负责建模与算量（参数存入构件的
/// Specification/Height 等字段，供算量规则选用）。
/// </summary>
public static class MunicipalModelRecipes
{
    /// <summary>
    /// The municipal parts and the takeoff command use Prefix, while the landscape recipes from
    /// Tree onward use GardenPrefix. Both groups still share Industry 市政 and the same AppId.
    /// </summary>
    private const string Prefix = "[市政] ";
    private const string GardenPrefix = "[园林] ";

    /// <summary>
    /// Backing array for All, left null until the first read.
    /// </summary>
    private static Model3DRecipe[]? _all;
    /// <summary>
    /// The list is built on first access rather than in a field initializer. Static initializers
    /// run in text order, so a plain field here would capture nulls for the recipes declared after
    /// it; reading through the property guarantees every recipe is already set. Takeoff is listed
    /// last, after the modelling recipes.
    /// </summary>
    public static IReadOnlyList<Model3DRecipe> All => _all ??=
    [
        Road, Pipe, Manhole, CatchBasin, Curb, Gutter, Sidewalk, PipeCulvert, BoxCulvert, Tunnel, BridgeDeck, Tree, Shrub,
        Lawn, Paving, Fence, LandscapeWall, PoolWall, PoolFloor,
        Takeoff
    ];

    // 最近一次输入的参数（构件级记忆）
    private static string _roadCode = "DL1";
    /// <summary>
    /// Remembered values live only in these static fields. Each composer overwrites them with what
    /// was entered, and each FieldsFactory reads them as panel defaults, so both sides must use the
    /// same field for a value to carry over. _roadTop and _subbaseThickness start at zero, so by
    /// default the road has no sub-base layer and its top sits at elevation 0.
    /// </summary>
    private static double _roadTop, _surfaceThickness = 150, _baseThickness = 200, _cushionThickness = 100, _subbaseThickness;
    private static string _pipeSpec = "DN300";
    private static double _pipeOuterDiameter = 324, _pipeWallThickness = 40;
    private static double _manholeDiameter = 1000, _manholeDepth = 1500;
    private static double _inletWidth = 700, _inletLength = 400, _inletHeight = 1000;
    private static double _curbWidth = 150, _curbHeight = 300, _gutterWidth = 400, _gutterHeight = 500;
    private static double _sidewalkThickness = 100;
    private static double _treeHeight = 4000, _treeDiameter = 150, _treeCrown = 3000, _shrubCrown = 800;
    private static double _lawnThickness = 300, _pavingThickness = 100, _fenceWidth = 60, _fenceHeight = 1200;
    private static double _wallThickness = 240, _wallHeight = 2000;
    private static double _tunnelWidth = 9000, _tunnelHeight = 7000;
    private static double _culvertWidth = 3000, _culvertHeight = 2500, _culvertWall = 300;
    private static double _poolWallThickness = 300, _poolWallHeight = 1500, _poolFloorThickness = 300;

    /// <summary>
    /// Road is the only recipe using ComposeMany. One picked outline yields up to four stacked
    /// layer components that share that outline, one for each thickness above zero.
    /// </summary>
    public static readonly Model3DRecipe Road = new()
    {
        Industry = "市政",
        Kind = "road_layer",
        Title = "道路",
        Command = "SZ_M_ROAD",
        PanelTitle = "道路结构层参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polygon,
        OutlinePrompt = "道路",
        FieldsFactory = () =>
        [
            RecipeField.Str("code", "道路编号", _roadCode),
            RecipeField.Num("surface_thickness", "面层厚（0=不做）", _surfaceThickness),
            RecipeField.Num("base_thickness", "基层厚（0=不做）", _baseThickness),
            RecipeField.Num("cushion_thickness", "垫层厚（0=不做）", _cushionThickness),
            RecipeField.Num("subbase_thickness", "底基层厚（0=不做）", _subbaseThickness),
            RecipeField.Num("top_elevation", "路面顶标高", _roadTop),
        ],
        ComposeMany = g =>
        {
            // All six values are written back before composing, so even a road whose layers are
            // all zero still updates the remembered defaults.
            _roadCode = g.Input.Text("code", _roadCode);
            _surfaceThickness = g.Input.Number("surface_thickness", _surfaceThickness);
            _baseThickness = g.Input.Number("base_thickness", _baseThickness);
            _cushionThickness = g.Input.Number("cushion_thickness", _cushionThickness);
            _subbaseThickness = g.Input.Number("subbase_thickness", _subbaseThickness);
            _roadTop = g.Input.Number("top_elevation", _roadTop);
            // 四层自上而下叠放：面层 → 基层 → 垫层 → 底基层
            (string name, double thickness)[] layers =
            [
                ("面层", _surfaceThickness),
                ("基层", _baseThickness),
                ("垫层", _cushionThickness),
                ("底基层", _subbaseThickness),
            ];
            // top is the running depth below the road surface, summed from the thicknesses of the
            // layers already placed.
            var results = new List<Model3DComponent>();
            double top = 0;
            foreach (var (name, thickness) in layers)
            {
                // A negative thickness is skipped the same way. A skipped layer adds nothing to
                // top, so the next layer sits directly under the last one that was made.
                if (thickness <= 0) continue;   // 厚度 0 表示本层不做（如无垫层的路段）
                // Each layer's top elevation is the road top minus the depth reached so far. With
                // the defaults 150, 200, 100, 0 and top 0, this gives 面层 at 0 (150 thick), 基层 at
                // -150 (200 thick) and 垫层 at -350 (100 thick). They are coded DL1-面层, DL1-基层 and
                // DL1-垫层, and no 底基层 is made.
                results.Add(new Model3DComponent
                {
                    Kind = "road_layer",
                    Code = _roadCode + "-" + name,
                    Specification = name,
                    OutlinePoints = g.Outline,
                    TopElevation = _roadTop - top,
                    Thickness = thickness,
                });
                // Advancing after the add makes the next layer's top equal this layer's bottom.
                top += thickness;
            }
            // If every thickness is zero or less, the list is empty and no component is produced.
            return results;
        },
    };

    /// <summary>
    /// Pipe runs along a picked polyline. Only its specification, outer diameter and wall thickness
    /// are remembered; the code panel default and fallback are both Y1.
    /// </summary>
    public static readonly Model3DRecipe Pipe = new()
    {
        Industry = "市政",
        Kind = "pipe",
        Title = "市政管道",
        Command = "SZ_M_PIPE",
        PanelTitle = "市政管道参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "管道",
        FieldsFactory = () =>
        [
            RecipeField.Str("specification", "规格（DN/De）", _pipeSpec),
            RecipeField.Num("diameter", "外径", _pipeOuterDiameter),
            RecipeField.Num("wall_thickness", "壁厚（0=实心）", _pipeWallThickness),
            RecipeField.Str("code", "构件编号", "Y1"),
        ],
        Compose = g =>
        {
            // The three remembered values are stored first and then reused in the component below,
            // so the stored value and the modelled value are the same.
            _pipeSpec = g.Input.Text("specification", _pipeSpec);
            _pipeOuterDiameter = g.Input.Number("diameter", _pipeOuterDiameter);
            _pipeWallThickness = g.Input.Number("wall_thickness", _pipeWallThickness);
            return new Model3DComponent
            {
                Kind = "pipe",
                Code = g.Input.Text("code", "Y1"),
                Specification = _pipeSpec,
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Diameter = _pipeOuterDiameter,
                WallThickness = _pipeWallThickness,
            };
        },
    };

    /// <summary>
    /// Manhole is placed at a single picked point whose z is taken as the well top, and its section
    /// is fixed to a circle.
    /// </summary>
    public static readonly Model3DRecipe Manhole = new()
    {
        Industry = "市政",
        Kind = "manhole",
        Title = "检查井",
        Command = "SZ_M_WELL",
        PanelTitle = "检查井参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Point,
        PointPrompt = "井中心点（z 取井口标高）",
        FieldsFactory = () =>
        [
            RecipeField.Num("diameter", "井径", _manholeDiameter),
            RecipeField.Num("height", "井深", _manholeDepth),
            RecipeField.Str("specification", "井型（砖砌/混凝土）", "砖砌"),
            RecipeField.Str("code", "构件编号", "JCJ1"),
        ],
        Compose = g =>
        {
            // Diameter and depth are stored back before the component is built, so the next
            // manhole panel opens with them.
            _manholeDiameter = g.Input.Number("diameter", _manholeDiameter);
            _manholeDepth = g.Input.Number("height", _manholeDepth);
            // The well hangs downward from the picked point: base elevation is z minus depth. A
            // point at z 0 with the default depth 1500 gives a base at -1500 and a top at 0. The
            // well type text is not remembered and returns to 砖砌 on each panel.
            return new Model3DComponent
            {
                Kind = "manhole",
                Code = g.Input.Text("code", "JCJ1"),
                SectionShape = "circle",
                Specification = g.Input.Text("specification", "砖砌"),
                OriginX = g.Point[0],
                OriginY = g.Point[1],
                Diameter = _manholeDiameter,
                Height = _manholeDepth,
                BaseElevation = g.Point[2] - _manholeDepth,
                TopElevation = g.Point[2],
            };
        },
    };

    /// <summary>
    /// CatchBasin is a box set below a picked ground point. The field keys stay width for X and
    /// length for Y, as in the panel labels.
    /// </summary>
    public static readonly Model3DRecipe CatchBasin = new()
    {
        Industry = "市政",
        Kind = "catch_basin",
        Title = "雨水口",
        Command = "SZ_M_INLET",
        PanelTitle = "雨水口参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Point,
        PointPrompt = "雨水口位置（z 取地面标高）",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "长（X）", _inletWidth),
            RecipeField.Num("length", "宽（Y）", _inletLength),
            RecipeField.Num("height", "深", _inletHeight),
            RecipeField.Str("code", "构件编号", "YSK1"),
        ],
        Compose = g =>
        {
            // All three sizes are remembered; the code is not.
            _inletWidth = g.Input.Number("width", _inletWidth);
            _inletLength = g.Input.Number("length", _inletLength);
            _inletHeight = g.Input.Number("height", _inletHeight);
            // Only the base elevation is set here, unlike Manhole, which also sets a top. The base
            // is z minus the depth, so a ground point at z 0 with the default depth 1000 gives a
            // base of -1000.
            return new Model3DComponent
            {
                Kind = "catch_basin",
                Code = g.Input.Text("code", "YSK1"),
                OriginX = g.Point[0],
                OriginY = g.Point[1],
                BaseElevation = g.Point[2] - _inletHeight,
                Width = _inletWidth,
                Length = _inletLength,
                Height = _inletHeight,
            };
        },
    };

    /// <summary>
    /// Curb takes a polyline path plus a width and a height, and remembers both sizes.
    /// </summary>
    public static readonly Model3DRecipe Curb = new()
    {
        Industry = "市政",
        Kind = "curb",
        Title = "路缘石",
        Command = "SZ_M_CURB",
        PanelTitle = "路缘石参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "路缘石",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "宽", _curbWidth),
            RecipeField.Num("height", "高", _curbHeight),
            RecipeField.Str("code", "构件编号", "LYS1"),
        ],
        Compose = g =>
        {
            _curbWidth = g.Input.Number("width", _curbWidth);
            _curbHeight = g.Input.Number("height", _curbHeight);
            // The specification is built from the two dimensions rather than entered. It joins the
            // Model3DJson.N forms of width and height with x, so the spec text always matches the
            // entered section.
            return new Model3DComponent
            {
                Kind = "curb",
                Code = g.Input.Text("code", "LYS1"),
                Specification = Model3DJson.N(_curbWidth) + "x" + Model3DJson.N(_curbHeight),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _curbWidth,
                Height = _curbHeight,
            };
        },
    };

    /// <summary>
    /// Gutter mirrors Curb, with width as the clear width and height as the depth, and uses the
    /// same derived width x height specification.
    /// </summary>
    public static readonly Model3DRecipe Gutter = new()
    {
        Industry = "市政",
        Kind = "gutter",
        Title = "排水沟",
        Command = "SZ_M_GUTTER",
        PanelTitle = "排水沟参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "排水沟",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "净宽", _gutterWidth),
            RecipeField.Num("height", "深", _gutterHeight),
            RecipeField.Str("code", "构件编号", "PSG1"),
        ],
        Compose = g =>
        {
            _gutterWidth = g.Input.Number("width", _gutterWidth);
            _gutterHeight = g.Input.Number("height", _gutterHeight);
            return new Model3DComponent
            {
                Kind = "gutter",
                Code = g.Input.Text("code", "PSG1"),
                Specification = Model3DJson.N(_gutterWidth) + "x" + Model3DJson.N(_gutterHeight),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _gutterWidth,
                Height = _gutterHeight,
            };
        },
    };

    /// <summary>
    /// Sidewalk remembers only its thickness. Top elevation, specification and code reset to 0, 透水砖
    /// and RXD1 on every panel.
    /// </summary>
    public static readonly Model3DRecipe Sidewalk = new()
    {
        Industry = "市政",
        Kind = "sidewalk",
        Title = "人行道",
        Command = "SZ_M_WALK",
        PanelTitle = "人行道参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polygon,
        OutlinePrompt = "人行道",
        FieldsFactory = () =>
        [
            RecipeField.Num("thickness", "厚度", _sidewalkThickness),
            RecipeField.Num("top_elevation", "顶标高", 0),
            RecipeField.Str("specification", "做法", "透水砖"),
            RecipeField.Str("code", "构件编号", "RXD1"),
        ],
        Compose = g =>
        {
            // Only thickness is written back; the other values are read straight into the
            // component.
            _sidewalkThickness = g.Input.Number("thickness", _sidewalkThickness);
            return new Model3DComponent
            {
                Kind = "sidewalk",
                Code = g.Input.Text("code", "RXD1"),
                OutlinePoints = g.Outline,
                Specification = g.Input.Text("specification", "透水砖"),
                TopElevation = g.Input.Number("top_elevation", 0),
                Thickness = _sidewalkThickness,
            };
        },
    };

    /// <summary>
    /// PipeCulvert keeps no memory at all. Every panel opens with outer diameter 1200, wall 120,
    /// specification 1-φ1000 and code GH1, and the composer falls back to the same values.
    /// </summary>
    public static readonly Model3DRecipe PipeCulvert = new()
    {
        Industry = "市政",
        Kind = "pipe_culvert",
        Title = "管涵",
        Command = "SZ_M_PCULV",
        PanelTitle = "管涵参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "管涵",
        FieldsFactory = () =>
        [
            RecipeField.Num("diameter", "外径", 1200), RecipeField.Num("wall_thickness", "壁厚", 120),
            RecipeField.Str("specification", "规格", "1-φ1000"), RecipeField.Str("code", "构件编号", "GH1"),
        ],
        Compose = g => new Model3DComponent
        {
            Kind = "pipe_culvert",
            Code = g.Input.Text("code", "GH1"),
            Specification = g.Input.Text("specification", "1-φ1000"),
            StartPoint = g.Start,
            EndPoint = g.End,
            PathPoints = g.Path,
            Diameter = g.Input.Number("diameter", 1200),
            WallThickness = g.Input.Number("wall_thickness", 120),
        },
    };

    /// <summary>
    /// BoxCulvert remembers outer width, outer height and wall thickness; a wall of 0 is labelled
    /// as a solid section. The specification text 2-3000×2500 is a fixed default and is not derived
    /// from the entered sizes.
    /// </summary>
    public static readonly Model3DRecipe BoxCulvert = new()
    {
        Industry = "市政",
        Kind = "box_culvert",
        Title = "箱涵",
        Command = "SZ_M_BCULV",
        PanelTitle = "箱涵参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "箱涵",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "外宽", _culvertWidth), RecipeField.Num("height", "外高", _culvertHeight),
            RecipeField.Num("wall_thickness", "壁厚（0=实心）", _culvertWall),
            RecipeField.Str("specification", "规格", "2-3000×2500"), RecipeField.Str("code", "构件编号", "XH1"),
        ],
        Compose = g =>
        {
            // Stored before composing so the next BoxCulvert panel shows these sizes.
            _culvertWidth = g.Input.Number("width", _culvertWidth);
            _culvertHeight = g.Input.Number("height", _culvertHeight);
            _culvertWall = g.Input.Number("wall_thickness", _culvertWall);
            return new Model3DComponent
            {
                Kind = "box_culvert",
                Code = g.Input.Text("code", "XH1"),
                Specification = g.Input.Text("specification", "2-3000×2500"),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _culvertWidth,
                Height = _culvertHeight,
                WallThickness = _culvertWall,
            };
        },
    };

    /// <summary>
    /// Tunnel uses width as the span and height as the overall height including the arch. It always
    /// marks the section shape as arch, whatever the section type text says.
    /// </summary>
    public static readonly Model3DRecipe Tunnel = new()
    {
        Industry = "市政",
        Kind = "tunnel",
        Title = "隧道",
        Command = "SZ_M_TUNNEL",
        PanelTitle = "隧道参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "隧道",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "跨度", _tunnelWidth), RecipeField.Num("height", "总高（含拱）", _tunnelHeight),
            RecipeField.Str("specification", "断面类型", "三心圆拱"), RecipeField.Str("code", "构件编号", "SD1"),
        ],
        Compose = g =>
        {
            // Span and height are remembered; the section type and code return to 三心圆拱 and SD1.
            _tunnelWidth = g.Input.Number("width", _tunnelWidth);
            _tunnelHeight = g.Input.Number("height", _tunnelHeight);
            return new Model3DComponent
            {
                Kind = "tunnel",
                Code = g.Input.Text("code", "SD1"),
                Specification = g.Input.Text("specification", "三心圆拱"),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _tunnelWidth,
                Height = _tunnelHeight,
                SectionShape = "arch",
            };
        },
    };

    /// <summary>
    /// BridgeDeck, like PipeCulvert, remembers nothing. Thickness, top elevation, method and code
    /// fall back to 100, 0, 沥青混凝土 and QM1.
    /// </summary>
    public static readonly Model3DRecipe BridgeDeck = new()
    {
        Industry = "市政",
        Kind = "bridge_deck",
        Title = "桥面铺装",
        Command = "SZ_M_DECK",
        PanelTitle = "桥面铺装参数",
        Prefix = Prefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polygon,
        OutlinePrompt = "桥面",
        FieldsFactory = () =>
        [
            RecipeField.Num("thickness", "铺装厚", 100), RecipeField.Num("top_elevation", "桥面顶标高", 0),
            RecipeField.Str("specification", "做法", "沥青混凝土"), RecipeField.Str("code", "构件编号", "QM1"),
        ],
        Compose = g => new Model3DComponent
        {
            Kind = "bridge_deck",
            Code = g.Input.Text("code", "QM1"),
            OutlinePoints = g.Outline,
            Specification = g.Input.Text("specification", "沥青混凝土"),
            TopElevation = g.Input.Number("top_elevation", 0),
            Thickness = g.Input.Number("thickness", 100),
        },
    };

    /// <summary>
    /// Tree is planted at a picked point. Its height, trunk diameter and crown are remembered,
    /// while the species text, quantity and code are not.
    /// </summary>
    public static readonly Model3DRecipe Tree = new()
    {
        Industry = "市政",
        Kind = "tree",
        Title = "乔木",
        Command = "SZ_M_TREE",
        PanelTitle = "乔木参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Point,
        PointPrompt = "种植点（z 取地面标高）",
        FieldsFactory = () =>
        [
            RecipeField.Str("specification", "树种（含胸径）", "香樟 φ15"),
            RecipeField.Num("height", "树高", _treeHeight), RecipeField.Num("diameter", "胸径", _treeDiameter),
            RecipeField.Num("crown_diameter", "冠幅", _treeCrown), RecipeField.Int("quantity", "数量", 1, "株"),
            RecipeField.Str("code", "构件编号", "QM1"),
        ],
        Compose = g =>
        {
            _treeHeight = g.Input.Number("height", _treeHeight);
            _treeDiameter = g.Input.Number("diameter", _treeDiameter);
            _treeCrown = g.Input.Number("crown_diameter", _treeCrown);
            // The picked ground z is stored as the base elevation, not a top. Quantity is held to
            // at least 1, so an entry of 0 or -3 is recorded as 1 plant.
            return new Model3DComponent
            {
                Kind = "tree",
                Code = g.Input.Text("code", "QM1"),
                Specification = g.Input.Text("specification", "香樟 φ15"),
                OriginX = g.Point[0],
                OriginY = g.Point[1],
                BaseElevation = g.Point[2],
                Height = _treeHeight,
                Diameter = _treeDiameter,
                CrownDiameter = _treeCrown,
                Quantity = Math.Max(1, g.Input.Integer("quantity", 1)),
            };
        },
    };

    /// <summary>
    /// Shrub is a point part described by crown width only. The crown is read under the diameter
    /// key and stored in Diameter, and no height is set.
    /// </summary>
    public static readonly Model3DRecipe Shrub = new()
    {
        Industry = "市政",
        Kind = "shrub",
        Title = "灌木",
        Command = "SZ_M_SHRUB",
        PanelTitle = "灌木参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Point,
        PointPrompt = "种植点（z 取地面标高）",
        FieldsFactory = () =>
        [
            RecipeField.Str("specification", "品种", "金叶女贞"),
            RecipeField.Num("diameter", "冠幅", _shrubCrown), RecipeField.Int("quantity", "数量", 1, "株"),
            RecipeField.Str("code", "构件编号", "GM1"),
        ],
        Compose = g =>
        {
            _shrubCrown = g.Input.Number("diameter", _shrubCrown);
            // As with Tree, Quantity below is raised to at least 1.
            return new Model3DComponent
            {
                Kind = "shrub",
                Code = g.Input.Text("code", "GM1"),
                Specification = g.Input.Text("specification", "金叶女贞"),
                OriginX = g.Point[0],
                OriginY = g.Point[1],
                BaseElevation = g.Point[2],
                Diameter = _shrubCrown,
                Quantity = Math.Max(1, g.Input.Integer("quantity", 1)),
            };
        },
    };

    /// <summary>
    /// Lawn is an outline part given by a top elevation and a thickness. Only the thickness is
    /// remembered, and the top elevation resets to 0 on each panel.
    /// </summary>
    public static readonly Model3DRecipe Lawn = new()
    {
        Industry = "市政",
        Kind = "lawn",
        Title = "草坪",
        Command = "SZ_M_LAWN",
        PanelTitle = "草坪参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polygon,
        OutlinePrompt = "草坪",
        FieldsFactory = () =>
        [
            RecipeField.Num("thickness", "种植土厚", _lawnThickness), RecipeField.Num("top_elevation", "顶标高", 0),
            RecipeField.Str("specification", "草种", "混播草坪"), RecipeField.Str("code", "构件编号", "CP1"),
        ],
        Compose = g =>
        {
            _lawnThickness = g.Input.Number("thickness", _lawnThickness);
            return new Model3DComponent
            {
                Kind = "lawn",
                Code = g.Input.Text("code", "CP1"),
                OutlinePoints = g.Outline,
                Specification = g.Input.Text("specification", "混播草坪"),
                TopElevation = g.Input.Number("top_elevation", 0),
                Thickness = _lawnThickness,
            };
        },
    };

    /// <summary>
    /// Paving follows the Lawn pattern, with thickness as the only remembered value.
    /// </summary>
    public static readonly Model3DRecipe Paving = new()
    {
        Industry = "市政",
        Kind = "paving",
        Title = "园路铺装",
        Command = "SZ_M_PAVE",
        PanelTitle = "园路铺装参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polygon,
        OutlinePrompt = "铺装",
        FieldsFactory = () =>
        [
            RecipeField.Num("thickness", "厚度", _pavingThickness), RecipeField.Num("top_elevation", "顶标高", 0),
            RecipeField.Str("specification", "做法", "芝麻灰花岗岩"), RecipeField.Str("code", "构件编号", "YL1"),
        ],
        Compose = g =>
        {
            _pavingThickness = g.Input.Number("thickness", _pavingThickness);
            return new Model3DComponent
            {
                Kind = "paving",
                Code = g.Input.Text("code", "YL1"),
                OutlinePoints = g.Outline,
                Specification = g.Input.Text("specification", "芝麻灰花岗岩"),
                TopElevation = g.Input.Number("top_elevation", 0),
                Thickness = _pavingThickness,
            };
        },
    };

    /// <summary>
    /// Fence is a polyline part whose width is its thickness across the path. It remembers width
    /// and height but not material or code.
    /// </summary>
    public static readonly Model3DRecipe Fence = new()
    {
        Industry = "市政",
        Kind = "fence",
        Title = "围栏",
        Command = "SZ_M_FENCE",
        PanelTitle = "围栏参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "围栏",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "厚（X）", _fenceWidth), RecipeField.Num("height", "高", _fenceHeight),
            RecipeField.Str("specification", "材质", "镀锌钢"), RecipeField.Str("code", "构件编号", "WL1"),
        ],
        Compose = g =>
        {
            // The fence thickness is read under the width key, labelled 厚（X）.
            _fenceWidth = g.Input.Number("width", _fenceWidth);
            _fenceHeight = g.Input.Number("height", _fenceHeight);
            return new Model3DComponent
            {
                Kind = "fence",
                Code = g.Input.Text("code", "WL1"),
                Specification = g.Input.Text("specification", "镀锌钢"),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _fenceWidth,
                Height = _fenceHeight,
            };
        },
    };

    /// <summary>
    /// LandscapeWall keeps its thickness in _wallThickness, read under the width key, and its
    /// height in _wallHeight.
    /// </summary>
    public static readonly Model3DRecipe LandscapeWall = new()
    {
        Industry = "市政",
        Kind = "landscape_wall",
        Title = "景墙",
        Command = "SZ_M_WALL",
        PanelTitle = "景墙参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "景墙",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "墙厚", _wallThickness), RecipeField.Num("height", "墙高", _wallHeight),
            RecipeField.Str("specification", "材质", "砖砌"), RecipeField.Str("code", "构件编号", "JQ1"),
        ],
        Compose = g =>
        {
            _wallThickness = g.Input.Number("width", _wallThickness);
            _wallHeight = g.Input.Number("height", _wallHeight);
            return new Model3DComponent
            {
                Kind = "landscape_wall",
                Code = g.Input.Text("code", "JQ1"),
                Specification = g.Input.Text("specification", "砖砌"),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _wallThickness,
                Height = _wallHeight,
            };
        },
    };

    /// <summary>
    /// PoolWall follows a picked wall centre line, and its height is labelled as pool depth. Wall
    /// thickness and depth are remembered.
    /// </summary>
    public static readonly Model3DRecipe PoolWall = new()
    {
        Industry = "市政",
        Kind = "pool_wall",
        Title = "水池池壁",
        Command = "SZ_M_POOLW",
        PanelTitle = "水池池壁参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polyline,
        PathPrompt = "池壁中线",
        FieldsFactory = () =>
        [
            RecipeField.Num("width", "壁厚", _poolWallThickness), RecipeField.Num("height", "池深", _poolWallHeight),
            RecipeField.Str("specification", "做法", "钢筋混凝土"), RecipeField.Str("code", "构件编号", "CB1"),
        ],
        Compose = g =>
        {
            _poolWallThickness = g.Input.Number("width", _poolWallThickness);
            _poolWallHeight = g.Input.Number("height", _poolWallHeight);
            return new Model3DComponent
            {
                Kind = "pool_wall",
                Code = g.Input.Text("code", "CB1"),
                Specification = g.Input.Text("specification", "钢筋混凝土"),
                StartPoint = g.Start,
                EndPoint = g.End,
                PathPoints = g.Path,
                Width = _poolWallThickness,
                Height = _poolWallHeight,
            };
        },
    };

    /// <summary>
    /// PoolFloor's top elevation defaults to -1500 and is not remembered, so a floor at another
    /// level needs that value entered each time.
    /// </summary>
    public static readonly Model3DRecipe PoolFloor = new()
    {
        Industry = "市政",
        Kind = "pool_floor",
        Title = "水池池底",
        Command = "SZ_M_POOLF",
        PanelTitle = "水池池底参数",
        Prefix = GardenPrefix,
        AppId = "CADQTO_MUNICIPAL",
        Specs = MunicipalModelKinds.Specs,
        Input = ModelInputKind.Polygon,
        OutlinePrompt = "池底",
        FieldsFactory = () =>
        [
            RecipeField.Num("thickness", "底板厚", _poolFloorThickness), RecipeField.Num("top_elevation", "池底顶标高", -1500),
            RecipeField.Str("specification", "做法", "钢筋混凝土"), RecipeField.Str("code", "构件编号", "CD1"),
        ],
        Compose = g =>
        {
            _poolFloorThickness = g.Input.Number("thickness", _poolFloorThickness);
            return new Model3DComponent
            {
                Kind = "pool_floor",
                Code = g.Input.Text("code", "CD1"),
                OutlinePoints = g.Outline,
                Specification = g.Input.Text("specification", "钢筋混凝土"),
                TopElevation = g.Input.Number("top_elevation", -1500),
                Thickness = _poolFloorThickness,
            };
        },
    };

    /// <summary>算量命令本体：市政/园林构件的算量动作不依附于任一构件，而是对「全部已建构件」统一跑一次。</summary>
    public static readonly Model3DRecipe Takeoff = new()
    {
        Industry = "市政",
        Kind = "SZ_M_SL",
        Title = "模型算量",
        Command = "SZ_M_SL",
        Prefix = Prefix,
        Input = ModelInputKind.Action,
        Action = context => Model3DCommandHelpers.Run(context, Prefix, "模型算量", (doc, ed) =>
        {
            // The data folder is created first so the rules file and the CSV path both point into
            // an existing folder. CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(MunicipalFeature.DataDir());
            // Rules come from rules.json in that folder through MunicipalRuleSet.LoadOrCreate.
            // They are read again on every run, so edits to the file take effect on the next
            // takeoff.
            var rules = MunicipalRuleSet.LoadOrCreate(
                System.IO.Path.Combine(MunicipalFeature.DataDir(), "rules.json"), null);
            // rules.ModelItemFor is passed as the per-part rule lookup, along with the shared kind
            // specs and the CADQTO_MUNICIPAL application id used by every modelling recipe above.
            // The report path is 模型算量.csv in the data folder.
            Model3DCommandHelpers.Takeoff(doc, ed, Prefix, "市政/园林", MunicipalModelKinds.Specs,
                rules.ModelItemFor, "CADQTO_MUNICIPAL",
                System.IO.Path.Combine(MunicipalFeature.DataDir(), "模型算量.csv"));
        }),
    };
}
