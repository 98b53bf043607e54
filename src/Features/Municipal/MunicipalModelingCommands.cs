/*
 * Builds 3D municipal and landscape components in the drawing and computes quantities from them.
 * Each modeling command runs inside Model3DCommandHelpers.Run in the same order. It shows a
 * parameter dialog through Input and copies the returned values into static fields or locals. It
 * then collects geometry from the editor (an outline, a point, or a start/end/path), fills one
 * Model3DComponent, and passes it to Write with the kind looked up in MunicipalModelKinds and the
 * shared XDataApp name. The static fields keep the last entries for the rest of the process and
 * seed the next dialog. Takeoff loads a rule set from the feature data folder, applies it to the
 * modeled kinds, and writes a CSV into the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

// 市政与园林的建模 + 模型算量命令。
// <see cref="Model3DCommandHelpers"/> 拉伸建模写 XDATA 构件，
// [模型算量]（<see cref="MunicipalModelingCommands.Takeoff"/>）依模型 × 市政规则集算量并导出 CSV。
public static class MunicipalModelingCommands
{
    /// <summary>
    /// Title prefix for the municipal commands and for Takeoff. The landscape commands pass
    /// GardenPrefix instead, so the two groups show different dialog titles.
    /// </summary>
    private const string Prefix = "[市政] ";   // 对话框标题前缀
    private const string GardenPrefix = "[园林] ";
    /// <summary>
    /// Every Write call and the Takeoff call receive this same name. Keep one value for both sides
    /// so that Takeoff is handed the name the components were written under.
    /// </summary>
    private const string XDataApp = "CADQTO_MUNICIPAL";

    // 记住上次输入（会话级）
    private static string _roadCode = "DL1";
    /// <summary>
    /// All lengths are in millimetres. Each road thickness is also the "0 = skip" switch read by
    /// the layer loop in Road. The sub-base starts at 0, so that layer is left out until a positive
    /// value is entered.
    /// </summary>
    private static double _roadTop = 0, _surfaceThickness = 150, _baseThickness = 200, _cushionThickness = 100, _subbaseThickness = 0;
    private static string _pipeSpec = "DN300";
    /// <summary>
    /// Outer diameter and wall thickness go straight into the pipe component's Diameter and
    /// WallThickness fields.
    /// </summary>
    private static double _pipeOuterDiameter = 324, _pipeWallThickness = 40;
    private static double _manholeDiameter = 1000, _manholeDepth = 1500;
    private static double _inletWidth = 700, _inletLength = 400, _inletHeight = 1000;
    private static double _curbWidth = 150, _curbHeight = 300, _gutterWidth = 400, _gutterHeight = 500;
    private static double _sidewalkThickness = 100;
    /// <summary>
    /// Tree and shrub sizes: height, trunk diameter and crown for trees, and a single crown value
    /// that Shrub stores in Diameter.
    /// </summary>
    private static double _treeHeight = 4000, _treeDiameter = 150, _treeCrown = 3000, _shrubCrown = 800;
    private static double _lawnThickness = 300, _pavingThickness = 100;
    private static double _fenceWidth = 60, _fenceHeight = 1200;
    private static double _wallThickness = 240, _wallHeight = 2000;
    private static double _tunnelWidth = 9000, _tunnelHeight = 7000;
    /// <summary>
    /// Only the box culvert remembers its sizes here. PipeCulvert keeps its diameter and wall in
    /// locals, so they reset to 1200 and 120 on every run.
    /// </summary>
    private static double _culvertWidth = 3000, _culvertHeight = 2500, _culvertWall = 300;
    /// <summary>
    /// The top scale is passed to the component unchanged. This class does not check it against the
    /// 0.3 to 1 range shown in the dialog label.
    /// </summary>
    private static double _rockeryHeight = 5000, _rockeryTopScale = 0.5;
    /// <summary>
    /// The pool wall and the pool floor are separate commands. The wall thickness and height feed
    /// PoolWall, and the floor thickness feeds PoolFloor.
    /// </summary>
    private static double _poolWallThickness = 300, _poolWallHeight = 1500, _poolFloorThickness = 300;

    // ---- 市政：道路（结构层分层，每层一个构件） ----
    public static void Road(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "道路", (doc, ed) =>
    {
        // The current static values go in as dialog defaults. The second argument of each p.Text
        // or p.Number call below is the fallback for that key.
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_ROAD", "道路结构层参数",
            ParamField.Text("code", "道路编号", _roadCode),
            ParamField.Number("surface_thickness", "面层厚（0=不做）", _surfaceThickness, "mm"),
            ParamField.Number("base_thickness", "基层厚（0=不做）", _baseThickness, "mm"),
            ParamField.Number("cushion_thickness", "垫层厚（0=不做）", _cushionThickness, "mm"),
            ParamField.Number("subbase_thickness", "底基层厚（0=不做）", _subbaseThickness, "mm"),
            ParamField.Number("top_elevation", "路面顶标高", _roadTop, "mm"));
        // The fields are overwritten before any geometry is picked. The new values are therefore
        // remembered even if the outline pick that follows does not complete.
        _roadCode = p.Text("code", _roadCode); _surfaceThickness = p.Number("surface_thickness", _surfaceThickness);
        _baseThickness = p.Number("base_thickness", _baseThickness); _cushionThickness = p.Number("cushion_thickness", _cushionThickness);
        _subbaseThickness = p.Number("subbase_thickness", _subbaseThickness); _roadTop = p.Number("top_elevation", _roadTop);

        // The false here is the forcePolyline argument, as the named form in Sidewalk and Lawn
        // shows. The single outline is reused for every layer created below.
        var outline = Model3DCommandHelpers.POutline(ed, doc, Prefix, "道路", false);
        // List order is the stacking order from the road surface downward. Reordering the list
        // changes which layer sits on top, because each layer's top is taken from the running
        // depth.
        var layers = new List<Tuple<string, double>> { Tuple.Create("面层", _surfaceThickness), Tuple.Create("基层", _baseThickness),
                                                       Tuple.Create("垫层", _cushionThickness), Tuple.Create("底基层", _subbaseThickness) };
        // bottom is the total depth already used by earlier layers. Each layer's top is the road
        // top minus this depth.
        double bottom = 0;                                              // 自顶向下分层
        foreach (var L in layers) {
            // Skipped layers add nothing to bottom, so the next layer moves up to close the gap.
            // Negative thicknesses are skipped the same way.
            if (L.Item2 <= 0) continue;                                 // 厚度 0 = 不做该层
            // With the defaults (top 0, thicknesses 150/200/100/0), the surface gets top 0 and
            // thickness 150, the base gets top -150 and thickness 200, the cushion gets top -350
            // and thickness 100, and the sub-base is skipped. Codes come out as "DL1-面层", "DL1-基层"
            // and so on.
            var c = new Model3DComponent {
                Kind = "road_layer", Code = _roadCode + "-" + L.Item1, Specification = L.Item1,
                OutlinePoints = outline, TopElevation = _roadTop - bottom, Thickness = L.Item2,
            };
            // One Write per layer, so a full road produces up to four separate components that
            // share the same outline.
            Model3DCommandHelpers.Write(doc, ed, Prefix, "道路结构层", c, MunicipalModelKinds.Find("road_layer"), XDataApp);
            bottom += L.Item2;
        }
    });

    // ---- 市政：管道（参数 + 两点/多段线路径）----
    public static void Pipe(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "市政管道", (doc, ed) =>
    {
        // The specification and sizes are remembered between runs. The member code is not stored,
        // so it offers "Y1" every time.
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_PIPE", "市政管道参数",
            ParamField.Text("specification", "规格（DN/De）", _pipeSpec),
            ParamField.Number("diameter", "外径", _pipeOuterDiameter, "mm"),
            ParamField.Number("wall_thickness", "壁厚（0=实心）", _pipeWallThickness, "mm"),
            ParamField.Text("code", "构件编号", "Y1"));
        _pipeSpec = p.Text("specification", _pipeSpec); _pipeOuterDiameter = p.Number("diameter", _pipeOuterDiameter);
        _pipeWallThickness = p.Number("wall_thickness", _pipeWallThickness);
        string code = p.Text("code", "Y1");
        // allowPath: true means the path may be picked as points rather than one straight axis. The
        // start, end and path are passed through to the component as given.
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "管道", allowPath: true);
        var c = new Model3DComponent { Kind = "pipe", Code = code, Specification = _pipeSpec, StartPoint = start, EndPoint = end, PathPoints = path,
                                       Diameter = _pipeOuterDiameter, WallThickness = _pipeWallThickness };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "市政管道", c, MunicipalModelKinds.Find("pipe"), XDataApp);
    });

    // ---- 市政：检查井（圆柱，井底标高 = 井口 − 井深）----
    public static void Manhole(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "检查井", (doc, ed) =>
    {
        // Depth is entered as a positive distance below the picked point, not as an elevation.
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_WELL", "检查井参数",
            ParamField.Number("diameter", "井径", _manholeDiameter, "mm"),
            ParamField.Number("height", "井深", _manholeDepth, "mm"),
            ParamField.Text("specification", "井型（砖砌/混凝土）", "砖砌"),
            ParamField.Text("code", "构件编号", "JCJ1"));
        _manholeDiameter = p.Number("diameter", _manholeDiameter); _manholeDepth = p.Number("height", _manholeDepth);
        // The manhole type and code are locals, so they return to "砖砌" and "JCJ1" on each run.
        string spec = p.Text("specification", "砖砌"); string code = p.Text("code", "JCJ1");
        // The Z of the picked point is the rim elevation, and every other height is derived from
        // it.
        var center = Model3DCommandHelpers.PPoint(ed, Prefix, "井中心点（z 取井口标高）");
        // The bottom is rim minus depth. A center at Z 0 with the default depth of 1500 gives a
        // base of -1500 and a top of 0, with Height holding the depth itself.
        var c = new Model3DComponent { Kind = "manhole", Code = code, SectionShape = "circle", Specification = spec,
                                       OriginX = center.X, OriginY = center.Y, Diameter = _manholeDiameter, Height = _manholeDepth,
                                       BaseElevation = center.Z - _manholeDepth, TopElevation = center.Z };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "检查井", c, MunicipalModelKinds.Find("manhole"), XDataApp);
    });

    // ---- 市政：雨水口（长方体）----
    public static void CatchBasin(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "雨水口", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_INLET", "雨水口参数",
            ParamField.Number("width", "长（X）", _inletWidth, "mm"),
            ParamField.Number("length", "宽（Y）", _inletLength, "mm"),
            ParamField.Number("height", "深", _inletHeight, "mm"),
            ParamField.Text("code", "构件编号", "YSK1"));
        _inletWidth = p.Number("width", _inletWidth); _inletLength = p.Number("length", _inletLength); _inletHeight = p.Number("height", _inletHeight);
        string code = p.Text("code", "YSK1");
        // The picked Z is the ground level at the inlet.
        var pt = Model3DCommandHelpers.PPoint(ed, Prefix, "雨水口位置（z 取地面标高）");
        // Only the base is set: ground Z minus the inlet depth, so Z 0 and depth 1000 give base
        // -1000. No TopElevation is assigned, so the top follows from base plus Height.
        var c = new Model3DComponent { Kind = "catch_basin", Code = code, OriginX = pt.X, OriginY = pt.Y, BaseElevation = pt.Z - _inletHeight,
                                       Width = _inletWidth, Length = _inletLength, Height = _inletHeight };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "雨水口", c, MunicipalModelKinds.Find("catch_basin"), XDataApp);
    });

    // ---- 市政：路缘石 / 排水沟（跟随路径长方体）----
    public static void Curb(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "路缘石", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_CURB", "路缘石参数",
            ParamField.Number("width", "宽", _curbWidth, "mm"), ParamField.Number("height", "高", _curbHeight, "mm"),
            ParamField.Text("code", "构件编号", "LYS1"));
        _curbWidth = p.Number("width", _curbWidth); _curbHeight = p.Number("height", _curbHeight);
        string code = p.Text("code", "LYS1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "路缘石", allowPath: true);
        // The specification is built from the entered width and height joined by "x". It reflects
        // the formatted sizes instead of a typed name.
        var c = new Model3DComponent { Kind = "curb", Code = code, Specification = Model3DJson.N(_curbWidth) + "x" + Model3DJson.N(_curbHeight),
                                       StartPoint = start, EndPoint = end, PathPoints = path, Width = _curbWidth, Height = _curbHeight };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "路缘石", c, MunicipalModelKinds.Find("curb"), XDataApp);
    });

    /// <summary>
    /// Same flow as Curb with its own dialog, fields, codes and kind. Its width is the clear width,
    /// and its height is the depth.
    /// </summary>
    public static void Gutter(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "排水沟", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_GUTTER", "排水沟参数",
            ParamField.Number("width", "净宽", _gutterWidth, "mm"), ParamField.Number("height", "深", _gutterHeight, "mm"),
            ParamField.Text("code", "构件编号", "PSG1"));
        _gutterWidth = p.Number("width", _gutterWidth); _gutterHeight = p.Number("height", _gutterHeight);
        string code = p.Text("code", "PSG1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "排水沟", allowPath: true);
        var c = new Model3DComponent { Kind = "gutter", Code = code, Specification = Model3DJson.N(_gutterWidth) + "x" + Model3DJson.N(_gutterHeight),
                                       StartPoint = start, EndPoint = end, PathPoints = path, Width = _gutterWidth, Height = _gutterHeight };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "排水沟", c, MunicipalModelKinds.Find("gutter"), XDataApp);
    });

    // ---- 市政：人行道（选轮廓 + 铺装厚 + 顶标高 + 做法文字）----
    public static void Sidewalk(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "人行道", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_WALK", "人行道参数",
            ParamField.Number("thickness", "厚度", _sidewalkThickness, "mm"),
            ParamField.Number("top_elevation", "顶标高", 0, "mm"),
            ParamField.Text("specification", "做法", "透水砖"),
            ParamField.Text("code", "构件编号", "RXD1"));
        _sidewalkThickness = p.Number("thickness", _sidewalkThickness);
        // The top elevation, finish text and code are locals. Only the thickness is remembered, so
        // the top elevation goes back to 0 on each run.
        double top = p.Number("top_elevation", 0); string spec = p.Text("specification", "透水砖"); string code = p.Text("code", "RXD1");
        var outline = Model3DCommandHelpers.POutline(ed, doc, Prefix, "人行道", forcePolyline: false);
        var c = new Model3DComponent { Kind = "sidewalk", Code = code, OutlinePoints = outline, Specification = spec, TopElevation = top, Thickness = _sidewalkThickness };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "人行道", c, MunicipalModelKinds.Find("sidewalk"), XDataApp);
    });

    // ---- 市政：管涵（圆管身，沿路径）----
    public static void PipeCulvert(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "管涵", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_PCULV", "管涵参数",
            ParamField.Number("diameter", "外径", 1200, "mm"), ParamField.Number("wall_thickness", "壁厚", 120, "mm"),
            ParamField.Text("specification", "规格", "1-φ1000"), ParamField.Text("code", "构件编号", "GH1"));
        // Every input here is a local, so the dialog always reopens with 1200, 120, "1-φ1000" and
        // "GH1".
        double d = p.Number("diameter", 1200); double wall = p.Number("wall_thickness", 120);
        string spec = p.Text("specification", "1-φ1000"); string code = p.Text("code", "GH1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "管涵", allowPath: true);
        var c = new Model3DComponent { Kind = "pipe_culvert", Code = code, Specification = spec, StartPoint = start, EndPoint = end, PathPoints = path, Diameter = d, WallThickness = wall };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "管涵", c, MunicipalModelKinds.Find("pipe_culvert"), XDataApp);
    });

    // ---- 市政：箱涵（长方体管身，规格形如 2-3000×2500）----
    public static void BoxCulvert(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "箱涵", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_BCULV", "箱涵参数",
            ParamField.Number("width", "外宽", _culvertWidth, "mm"), ParamField.Number("height", "外高", _culvertHeight, "mm"),
            ParamField.Number("wall_thickness", "壁厚（0=实心）", _culvertWall, "mm"),
            ParamField.Text("specification", "规格", "2-3000×2500"), ParamField.Text("code", "构件编号", "XH1"));
        // The sizes are remembered through the static culvert fields. The specification text is
        // not derived from them and defaults to "2-3000×2500" each time.
        _culvertWidth = p.Number("width", _culvertWidth); _culvertHeight = p.Number("height", _culvertHeight); _culvertWall = p.Number("wall_thickness", _culvertWall);
        string spec = p.Text("specification", "2-3000×2500"); string code = p.Text("code", "XH1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "箱涵", allowPath: true);
        var c = new Model3DComponent { Kind = "box_culvert", Code = code, Specification = spec, StartPoint = start, EndPoint = end, PathPoints = path,
                                       Width = _culvertWidth, Height = _culvertHeight, WallThickness = _culvertWall };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "箱涵", c, MunicipalModelKinds.Find("box_culvert"), XDataApp);
    });

    // ---- 市政：隧道（拱形断面，沿路径）----
    public static void Tunnel(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "隧道", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_TUNNEL", "隧道参数",
            ParamField.Number("width", "跨度", _tunnelWidth, "mm"), ParamField.Number("height", "总高（含拱）", _tunnelHeight, "mm"),
            ParamField.Text("specification", "断面类型", "三心圆拱"), ParamField.Text("code", "构件编号", "SD1"));
        _tunnelWidth = p.Number("width", _tunnelWidth); _tunnelHeight = p.Number("height", _tunnelHeight);
        string spec = p.Text("specification", "三心圆拱"); string code = p.Text("code", "SD1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "隧道", allowPath: true);
        // The section shape is fixed to "arch" whatever is typed as the section type. The
        // specification text is stored separately.
        var c = new Model3DComponent { Kind = "tunnel", Code = code, Specification = spec, StartPoint = start, EndPoint = end, PathPoints = path,
                                       Width = _tunnelWidth, Height = _tunnelHeight, SectionShape = "arch" };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "隧道", c, MunicipalModelKinds.Find("tunnel"), XDataApp);
    });

    // ---- 市政：桥面铺装（选轮廓 + 铺装厚 + 顶标高）----
    public static void BridgeDeck(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "桥面铺装", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_DECK", "桥面铺装参数",
            ParamField.Number("thickness", "铺装厚", 100, "mm"), ParamField.Number("top_elevation", "桥面顶标高", 0, "mm"),
            ParamField.Text("specification", "做法", "沥青混凝土"), ParamField.Text("code", "构件编号", "QM1"));
        // The thickness, top, finish and code all live only for this run, so each run starts from
        // 100, 0, "沥青混凝土" and "QM1".
        double t = p.Number("thickness", 100); double top = p.Number("top_elevation", 0);
        string spec = p.Text("specification", "沥青混凝土"); string code = p.Text("code", "QM1");
        var outline = Model3DCommandHelpers.POutline(ed, doc, Prefix, "桥面", forcePolyline: false);
        var c = new Model3DComponent { Kind = "bridge_deck", Code = code, Specification = spec, OutlinePoints = outline, TopElevation = top, Thickness = t };
        Model3DCommandHelpers.Write(doc, ed, Prefix, "桥面铺装", c, MunicipalModelKinds.Find("bridge_deck"), XDataApp);
    });

    // ---- 园林：乔木（点位 + 树高/胸径 + 冠幅）----
    public static void Tree(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "乔木", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_TREE", "乔木参数",
            ParamField.Text("specification", "树种（含胸径）", "香樟 φ15"),
            ParamField.Number("height", "树高", _treeHeight, "mm"), ParamField.Number("diameter", "胸径", _treeDiameter, "mm"),
            ParamField.Number("crown_diameter", "冠幅", _treeCrown, "mm"), ParamField.Integer("quantity", "数量", 1, "株"),
            ParamField.Text("code", "构件编号", "QM1"));
        string spec = p.Text("specification", "香樟 φ15");
        _treeHeight = p.Number("height", _treeHeight); _treeDiameter = p.Number("diameter", _treeDiameter);
        // Math.Max keeps the count at 1 or more, so an entered 0 or -3 is stored as 1. One
        // component can stand for several plants through Quantity.
        _treeCrown = p.Number("crown_diameter", _treeCrown); int qty = Math.Max(1, p.Integer("quantity", 1));
        string code = p.Text("code", "QM1");
        var pt = Model3DCommandHelpers.PPoint(ed, GardenPrefix, "种植点（z 取地面标高）");
        // The base is the picked ground Z. Height, trunk diameter and crown describe a single
        // plant, and Quantity multiplies it.
        var c = new Model3DComponent { Kind = "tree", Code = code, Specification = spec, OriginX = pt.X, OriginY = pt.Y, BaseElevation = pt.Z,
                                       Height = _treeHeight, Diameter = _treeDiameter, CrownDiameter = _treeCrown, Quantity = qty };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "乔木", c, MunicipalModelKinds.Find("tree"), XDataApp);
    });

    // ---- 园林：灌木 ----
    public static void Shrub(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "灌木", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_SHRUB", "灌木参数",
            ParamField.Text("specification", "品种", "金叶女贞"),
            ParamField.Number("diameter", "冠幅", _shrubCrown, "mm"), ParamField.Integer("quantity", "数量", 1, "株"),
            ParamField.Text("code", "构件编号", "GM1"));
        string spec = p.Text("specification", "金叶女贞");
        _shrubCrown = p.Number("diameter", _shrubCrown); int qty = Math.Max(1, p.Integer("quantity", 1));
        string code = p.Text("code", "GM1");
        var pt = Model3DCommandHelpers.PPoint(ed, GardenPrefix, "种植点（z 取地面标高）");
        // The shrub has no height field. Its crown value goes into Diameter, and the same quantity
        // clamp as Tree applies.
        var c = new Model3DComponent { Kind = "shrub", Code = code, Specification = spec, OriginX = pt.X, OriginY = pt.Y, BaseElevation = pt.Z, Diameter = _shrubCrown, Quantity = qty };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "灌木", c, MunicipalModelKinds.Find("shrub"), XDataApp);
    });

    // ---- 园林：草坪 / 园路铺装（面层扁盒）----
    public static void Lawn(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "草坪", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_LAWN", "草坪参数",
            ParamField.Number("thickness", "种植土厚", _lawnThickness, "mm"),
            ParamField.Number("top_elevation", "顶标高", 0, "mm"),
            ParamField.Text("specification", "草种", "混播草坪"),
            ParamField.Text("code", "构件编号", "CP1"));
        // The lawn top elevation, grass text and code are not remembered, so the top starts at 0
        // each time.
        _lawnThickness = p.Number("thickness", _lawnThickness);
        double top = p.Number("top_elevation", 0); string spec = p.Text("specification", "混播草坪"); string code = p.Text("code", "CP1");
        var outline = Model3DCommandHelpers.POutline(ed, doc, GardenPrefix, "草坪", forcePolyline: false);
        var c = new Model3DComponent { Kind = "lawn", Code = code, OutlinePoints = outline, Specification = spec, TopElevation = top, Thickness = _lawnThickness };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "草坪", c, MunicipalModelKinds.Find("lawn"), XDataApp);
    });

    /// <summary>
    /// Same flow as Lawn, with paving thickness remembered through _pavingThickness and its own
    /// kind, "paving".
    /// </summary>
    public static void Paving(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "园路铺装", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_PAVE", "园路铺装参数",
            ParamField.Number("thickness", "厚度", _pavingThickness, "mm"),
            ParamField.Number("top_elevation", "顶标高", 0, "mm"),
            ParamField.Text("specification", "做法", "芝麻灰花岗岩"),
            ParamField.Text("code", "构件编号", "YL1"));
        _pavingThickness = p.Number("thickness", _pavingThickness);
        double top = p.Number("top_elevation", 0); string spec = p.Text("specification", "芝麻灰花岗岩"); string code = p.Text("code", "YL1");
        var outline = Model3DCommandHelpers.POutline(ed, doc, GardenPrefix, "铺装", forcePolyline: false);
        var c = new Model3DComponent { Kind = "paving", Code = code, Specification = spec, OutlinePoints = outline, TopElevation = top, Thickness = _pavingThickness };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "园路铺装", c, MunicipalModelKinds.Find("paving"), XDataApp);
    });

    // ---- 园林：围栏 / 景墙（墙板沿两点/路径）----
    public static void Fence(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "围栏", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_FENCE", "围栏参数",
            ParamField.Number("width", "厚（X）", _fenceWidth, "mm"), ParamField.Number("height", "高", _fenceHeight, "mm"),
            ParamField.Text("specification", "材质", "镀锌钢"), ParamField.Text("code", "构件编号", "WL1"));
        // Width holds the fence thickness across the path, and Height holds its height. Both are
        // remembered for the next run.
        _fenceWidth = p.Number("width", _fenceWidth); _fenceHeight = p.Number("height", _fenceHeight);
        string spec = p.Text("specification", "镀锌钢"); string code = p.Text("code", "WL1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, GardenPrefix, "围栏", allowPath: true);
        var c = new Model3DComponent { Kind = "fence", Code = code, Specification = spec, StartPoint = start, EndPoint = end, PathPoints = path,
                                       Width = _fenceWidth, Height = _fenceHeight };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "围栏", c, MunicipalModelKinds.Find("fence"), XDataApp);
    });

    /// <summary>
    /// Same flow as Fence with wall thickness and height in Width and Height, written under the
    /// "landscape_wall" kind.
    /// </summary>
    public static void LandscapeWall(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "景墙", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_WALL", "景墙参数",
            ParamField.Number("width", "墙厚", _wallThickness, "mm"), ParamField.Number("height", "墙高", _wallHeight, "mm"),
            ParamField.Text("specification", "材质", "砖砌"), ParamField.Text("code", "构件编号", "JQ1"));
        _wallThickness = p.Number("width", _wallThickness); _wallHeight = p.Number("height", _wallHeight);
        string spec = p.Text("specification", "砖砌"); string code = p.Text("code", "JQ1");
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, GardenPrefix, "景墙", allowPath: true);
        var c = new Model3DComponent { Kind = "landscape_wall", Code = code, Specification = spec, StartPoint = start, EndPoint = end, PathPoints = path,
                                       Width = _wallThickness, Height = _wallHeight };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "景墙", c, MunicipalModelKinds.Find("landscape_wall"), XDataApp);
    });

    // ---- 园林：假山（选底面 + 体高 + 顶面收缩比 + 形态种子）----
    public static void Rockery(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "假山", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_ROCK", "假山参数",
            ParamField.Number("height", "体高", _rockeryHeight, "mm"),
            ParamField.Number("top_scale", "顶面收缩比（0.3~1）", _rockeryTopScale, ""),
            ParamField.Integer("random_seed", "形态种子", 20261115, ""),
            ParamField.Text("specification", "石材", "太湖石"),
            ParamField.Text("code", "构件编号", "JS1"));
        _rockeryHeight = p.Number("height", _rockeryHeight); _rockeryTopScale = p.Number("top_scale", _rockeryTopScale);
        // The seed is a local with a fixed default, so the same default seed is offered on every
        // run unless changed.
        int seed = p.Integer("random_seed", 20261115); string spec = p.Text("specification", "太湖石"); string code = p.Text("code", "JS1");
        var outline = Model3DCommandHelpers.POutline(ed, doc, GardenPrefix, "假山底面", forcePolyline: false);
        // The base elevation is asked on the command line after the outline pick, not in the
        // dialog. It defaults to 0 and is not remembered.
        double bottom = Model3DCommandHelpers.PNum(ed, GardenPrefix, "底面标高 <0>", 0);
        // Height, TopScale and RandomSeed are stored as entered. Two rockeries with the same
        // outline, values and seed carry identical parameters.
        var c = new Model3DComponent { Kind = "rockery", Code = code, Specification = spec, OutlinePoints = outline,
                                       BaseElevation = bottom, Height = _rockeryHeight, TopScale = _rockeryTopScale, RandomSeed = seed };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "假山", c, MunicipalModelKinds.Find("rockery"), XDataApp);
    });

    // ---- 园林：水池池壁（池壁板沿中线：壁厚 + 池深；池底见下一命令）----
    public static void PoolWall(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "水池池壁", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_POOLW", "水池池壁参数",
            ParamField.Number("width", "壁厚", _poolWallThickness, "mm"), ParamField.Number("height", "池深", _poolWallHeight, "mm"),
            ParamField.Text("specification", "做法", "钢筋混凝土"), ParamField.Text("code", "构件编号", "CB1"));
        _poolWallThickness = p.Number("width", _poolWallThickness); _poolWallHeight = p.Number("height", _poolWallHeight);
        string spec = p.Text("specification", "钢筋混凝土"); string code = p.Text("code", "CB1");
        // The picked line is the wall's center line. Width is the wall thickness around it, and
        // Height is the pool depth.
        var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, GardenPrefix, "池壁中线", allowPath: true);
        var c = new Model3DComponent { Kind = "pool_wall", Code = code, Specification = spec, StartPoint = start, EndPoint = end, PathPoints = path,
                                       Width = _poolWallThickness, Height = _poolWallHeight };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "水池池壁", c, MunicipalModelKinds.Find("pool_wall"), XDataApp);
    });

    // ---- 园林：水池池底（面板：选底面 + 板厚 + 池底顶标高）----
    public static void PoolFloor(FeatureContext context) => Model3DCommandHelpers.Run(context, GardenPrefix, "水池池底", (doc, ed) =>
    {
        using var p = Model3DCommandHelpers.Input(context, GardenPrefix, "SZ_M_POOLF", "水池池底参数",
            ParamField.Number("thickness", "底板厚", _poolFloorThickness, "mm"),
            ParamField.Number("top_elevation", "池底顶标高", -1500, "mm"),
            ParamField.Text("specification", "做法", "钢筋混凝土"), ParamField.Text("code", "构件编号", "CD1"));
        // The default floor top of -1500 is the negative of the default pool depth of 1500. The
        // elevation itself is a local and resets each run, while the slab thickness is remembered.
        _poolFloorThickness = p.Number("thickness", _poolFloorThickness); double top = p.Number("top_elevation", -1500);
        string spec = p.Text("specification", "钢筋混凝土"); string code = p.Text("code", "CD1");
        var outline = Model3DCommandHelpers.POutline(ed, doc, GardenPrefix, "池底", forcePolyline: false);
        var c = new Model3DComponent { Kind = "pool_floor", Code = code, Specification = spec, OutlinePoints = outline,
                                       TopElevation = top, Thickness = _poolFloorThickness };
        Model3DCommandHelpers.Write(doc, ed, GardenPrefix, "水池池底", c, MunicipalModelKinds.Find("pool_floor"), XDataApp);
    });

    // ---- 通用：模型算量（市政/园林模型 × 市政规则集）----
    public static void Takeoff(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "模型算量", (doc, ed) =>
    {
        // The data folder is created before the rules file is read and the CSV is written, because
        // both paths are built inside it. An existing folder is left as is.
        Directory.CreateDirectory(MunicipalFeature.DataDir());
        // 缺文件或不可读时退默认规则
        var ruleSet = MunicipalRuleSet.LoadOrCreate(Path.Combine(MunicipalFeature.DataDir(), "rules.json"));
        // Model3DCommandHelpers.Takeoff receives MunicipalModelKinds.Specs, ruleSet.ModelItemFor
        // as a method group, the same XDataApp name used by the modeling commands, and the CSV
        // path in the data folder.
        Model3DCommandHelpers.Takeoff(doc, ed, Prefix, "市政/园林", MunicipalModelKinds.Specs,
            ruleSet.ModelItemFor, XDataApp, Path.Combine(MunicipalFeature.DataDir(), "模型算量.csv"));
    });
}
