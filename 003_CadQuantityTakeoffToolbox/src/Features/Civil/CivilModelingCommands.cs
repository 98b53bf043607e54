/*
 * Provides AutoCAD commands that model civil components, attach reinforcement rules to them, and
 * total quantities from the drawing. Each public command goes through Run, which finds the active
 * document and turns cancellations and errors into editor messages. Inside, a command opens a
 * parameter panel through Input, asks for points or outlines with the P* prompt helpers, builds a
 * CivilComponent and hands it to Write, which appends the entity in one transaction and reports
 * volume and formwork. Rebar commands first call PickComponent, which records the chosen entity in
 * _lastComponentId for ApplyRebarRule to rewrite. Static fields carry the last entered sizes from
 * one command to the next.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Civil;

/// <summary>
/// 模型法建模命令：交互输入构件尺寸，生成三维实体并写入 CADQTO_CIVIL.xdata。
/// </summary>
public static class CivilModelingCommands
{
    /// <summary>
    /// Session-wide defaults that prefill the parameter panels, in millimetres unless noted. Some
    /// commands assign values back: Column (rectangular sections only), Beam, Slab, Wall, Pile,
    /// Raft, SumpPit and the rebar commands. After that, the next panel opens with the last values;
    /// for example, a 400 mm beam width entered once becomes the default for the following Beam
    /// run.
    /// </summary>
    private static double _columnWidth = 500;
    private static double _columnLength = 500;
    /// <summary>
    /// Column and TieColumn read this as their default height, but no command here writes it back,
    /// so both panels keep offering 3000.
    /// </summary>
    private static double _columnHeight = 3000;
    private static double _beamWidth = 300;
    private static double _beamHeight = 600;
    private static double _slabThickness = 120;
    /// <summary>
    /// As last set by Slab, these two also supply defaults to Canopy (top only) and SlabOpening. An
    /// opening panel opened right after a slab therefore shows that slab's level and thickness.
    /// </summary>
    private static double _slabTop = 3000;
    private static double _wallThickness = 200;
    private static double _wallHeight = 3000;
    private static double _pileDiameter = 600;
    private static double _pileLength = 12000;
    private static double _raftThickness = 1200;
    /// <summary>
    /// Slope angle in degrees, stored back only by SumpPit.
    /// </summary>
    private static double _sumpSlope = 45;
    /// <summary>
    /// Concrete cover shared by all four rebar commands. RebarSlab and RebarWall overwrite it with
    /// their own entries (defaults 15 and 20), so after a slab run, a column or beam whose stored
    /// rule has no cover is offered 15.
    /// </summary>
    private static double _cover = 25;
    /// <summary>
    /// Whole-millimetre bar diameters. _verticalDiameter is written back only by RebarColumn, and
    /// _stirrupDiameter only by RebarColumn and RebarBeam.
    /// </summary>
    private static int _verticalDiameter = 20;
    private static int _stirrupDiameter = 8;
    /// <summary>
    /// Stirrup spacing, remembered by RebarColumn and RebarBeam.
    /// </summary>
    private static double _rebarSpacing = 200;

    public static void Column(FeatureContext context) => Run(context, "柱", (doc, ed) =>
    {
        // Values are later read from the panel by key, so the order of these fields only affects
        // how the panel is laid out.
        using var input = Input(context, "TJ_M_ZHU", "柱参数",
            ParamField.Choice("section_shape", "截面形式", "矩形(Rect)", "矩形(Rect)", "圆形(Circle)", "多段线(Polyline)"),
            ParamField.Number("diameter", "直径（圆形）", 600, "mm"),
            ParamField.Number("width", "截面宽", _columnWidth, "mm"),
            ParamField.Number("length", "截面长", _columnLength, "mm"),
            ParamField.Number("height", "柱高", _columnHeight, "mm"),
            ParamField.Number("base_elevation", "柱底标高", 0, "mm"),
            ParamField.Text("code", "构件编号", "KZ1"));
        // Width and length are passed by ref so the rectangular branch can update the session
        // fields. The base elevation default is 0 and is used as entered, not added to any picked
        // Z.
        var component = BuildSectionComponent(
            ed, doc, CivilComponentKind.Column, "柱", ref _columnWidth, ref _columnLength, _columnHeight, "KZ", 0, input);
        Write(doc, ed, "柱", component);
    });

    public static void Beam(FeatureContext context) => Run(context, "梁", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_LIANG", "梁参数",
            ParamField.Number("width", "梁宽", _beamWidth, "mm"),
            ParamField.Number("height", "梁高", _beamHeight, "mm"),
            ParamField.Text("code", "构件编号", "KL1"));
        // Both ends are picked before the panel values are read. The first point's Z becomes the
        // top, so a beam from (0,0,3000) to (6000,0,0) is stored with TopElevation 3000 and keeps
        // both 3D points.
        var (start, end) = PTwoPoints(ed, "梁起点", "梁终点");
        // Width and height go into the session fields before the component is built, so they
        // persist even if Write later throws.
        _beamWidth = input.Number("width", _beamWidth);
        _beamHeight = input.Number("height", _beamHeight);
        var code = input.Text("code", "KL1");
        var component = new CivilComponent
        {
            Kind = "beam", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Width = _beamWidth, Height = _beamHeight, TopElevation = start.Z,
        };
        Write(doc, ed, "梁", component);
    });

    public static void Slab(FeatureContext context) => Run(context, "板", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_BAN", "板参数",
            ParamField.Number("top_elevation", "板顶标高", _slabTop, "mm"),
            ParamField.Number("thickness", "板厚", _slabThickness, "mm"),
            ParamField.Text("code", "构件编号", "B1"));
        // The outline is 2D, so any Z of the picked corners or polyline is dropped; the elevation
        // comes only from the panel.
        var outline = POutline(ed, doc, "板");
        _slabTop = input.Number("top_elevation", _slabTop);
        _slabThickness = input.Number("thickness", _slabThickness);
        var code = input.Text("code", "B1");
        var component = new CivilComponent
        {
            Kind = "slab", Code = code,
            OutlinePoints = outline, TopElevation = _slabTop, Thickness = _slabThickness,
        };
        Write(doc, ed, "板", component);
    });

    public static void Wall(FeatureContext context) => Run(context, "墙", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_QIANG", "墙参数",
            ParamField.Number("thickness", "墙厚", _wallThickness, "mm"),
            ParamField.Number("height", "墙高", _wallHeight, "mm"),
            ParamField.Text("code", "构件编号", "Q1"));
        // Wall stores BaseElevation from the start point's Z, where Beam stores a top elevation.
        // The end point's Z survives only inside EndPoint.
        var (start, end) = PTwoPoints(ed, "墙起点", "墙终点");
        _wallThickness = input.Number("thickness", _wallThickness);
        _wallHeight = input.Number("height", _wallHeight);
        var code = input.Text("code", "Q1");
        var component = new CivilComponent
        {
            Kind = "wall", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Thickness = _wallThickness, Height = _wallHeight,
            BaseElevation = start.Z,
        };
        Write(doc, ed, "墙", component);
    });

    public static void Stair(FeatureContext context) => Run(context, "楼梯", (doc, ed) =>
    {
        // Fixed defaults (1500 top, 150 thickness) are used instead of session fields, so nothing
        // entered here carries over to the next run.
        using var input = Input(context, "TJ_M_LOUTI", "楼梯参数",
            ParamField.Number("top_elevation", "楼梯顶标高", 1500, "mm"),
            ParamField.Number("thickness", "折算厚度", 150, "mm"),
            ParamField.Text("code", "构件编号", "LT1"));
        var outline = POutline(ed, doc, "楼梯");
        var topE = input.Number("top_elevation", 1500);
        var thickness = input.Number("thickness", 150);
        var code = input.Text("code", "LT1");
        Write(doc, ed, "楼梯", new CivilComponent
        {
            Kind = "stair", Code = code, OutlinePoints = outline,
            TopElevation = topE, Thickness = thickness,
        });
    });

    public static void Foundation(FeatureContext context) => Run(context, "独立基础", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_DJJC", "独立基础参数",
            ParamField.Number("width", "基础宽", 2000, "mm"),
            ParamField.Number("length", "基础长", 2000, "mm"),
            ParamField.Number("height", "基础高", 500, "mm"),
            ParamField.Number("top_elevation", "基础顶标高（相对中心点）", 0, "mm"),
            ParamField.Text("code", "构件编号", "JC1"));
        // Only X and Y of the centre go into the origin. None of the sizes is remembered between
        // runs.
        var center = PPoint(ed, "基础中心点");
        var width = input.Number("width", 2000);
        var length = input.Number("length", 2000);
        var height = input.Number("height", 500);
        // The top elevation is worked out as the point Z plus the offset. For
        // example, with Z=0, height 500 and offset 0 the stored value is 0. PileCap and Pile
        // also use Z plus the offset.
        var topE = center.Z + input.Number("top_elevation", 0);
        var code = input.Text("code", "JC1");
        Write(doc, ed, "独立基础", new CivilComponent
        {
            Kind = "foundation", Code = code,
            OriginX = center.X, OriginY = center.Y,
            Width = width, Length = length, Height = height,
            TopElevation = topE,
        });
    });

    public static void StripFoundation(FeatureContext context) => Run(context, "条形基础", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_TXJC", "条形基础参数",
            ParamField.Number("width", "条基宽", 600, "mm"),
            ParamField.Number("height", "条基高", 300, "mm"),
            ParamField.Text("code", "构件编号", "TJ1"));
        // The start point's Z is the top elevation. The default code TJ1 is also Step's default
        // code.
        var (start, end) = PTwoPoints(ed, "条基起点", "条基终点");
        var width = input.Number("width", 600);
        var height = input.Number("height", 300);
        var topE = start.Z;
        var code = input.Text("code", "TJ1");
        Write(doc, ed, "条形基础", new CivilComponent
        {
            Kind = "strip_foundation", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Width = width, Height = height, TopElevation = topE,
        });
    });

    public static void PileCap(FeatureContext context) => Run(context, "桩承台", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_CT", "桩承台参数",
            ParamField.Number("width", "承台宽", 2400, "mm"),
            ParamField.Number("length", "承台长", 2400, "mm"),
            ParamField.Number("height", "承台高", 800, "mm"),
            ParamField.Number("top_elevation", "承台顶标高（相对中心点）", 0, "mm"),
            ParamField.Text("code", "构件编号", "CT1"));
        // As with Foundation, only X and Y of the centre become the origin; Z enters through topE
        // below.
        var center = PPoint(ed, "承台中心点");
        var width = input.Number("width", 2400);
        var length = input.Number("length", 2400);
        var height = input.Number("height", 800);
        // The top elevation is the picked Z plus the offset. The footing height is not subtracted
        // here, as in Foundation.
        var topE = center.Z + input.Number("top_elevation", 0);
        var code = input.Text("code", "CT1");
        Write(doc, ed, "桩承台", new CivilComponent
        {
            Kind = "pile_cap", Code = code,
            OriginX = center.X, OriginY = center.Y,
            Width = width, Length = length, Height = height,
            TopElevation = topE,
        });
    });

    public static void Pile(FeatureContext context) => Run(context, "桩", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_ZH", "桩参数",
            ParamField.Number("diameter", "桩径", _pileDiameter, "mm"),
            ParamField.Number("length", "桩长", _pileLength, "mm"),
            ParamField.Number("top_elevation", "桩顶标高（相对中心点）", 0, "mm"),
            ParamField.Text("code", "构件编号", "ZH1"));
        var center = PPoint(ed, "桩中心点");
        // Diameter and length are written back to the session fields. The top follows the same Z
        // plus offset rule: a centre at Z=-1500 with offset 100 gives TopElevation -1400.
        _pileDiameter = input.Number("diameter", _pileDiameter);
        _pileLength = input.Number("length", _pileLength);
        var topE = center.Z + input.Number("top_elevation", 0);
        var code = input.Text("code", "ZH1");
        Write(doc, ed, "桩", new CivilComponent
        {
            Kind = "pile", Code = code,
            OriginX = center.X, OriginY = center.Y,
            Diameter = _pileDiameter, Length = _pileLength,
            TopElevation = topE,
        });
    });

    public static void Raft(FeatureContext context) => Run(context, "筏板", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_FB", "筏板参数",
            ParamField.Number("top_elevation", "筏板顶标高", -500, "mm"),
            ParamField.Number("thickness", "筏板厚", _raftThickness, "mm"),
            ParamField.Text("code", "构件编号", "FB1"));
        var outline = POutline(ed, doc, "筏板");
        // Only the thickness is remembered. The fixed -500 top is not added to any picked Z,
        // because the outline carries none.
        var topE = input.Number("top_elevation", -500);
        _raftThickness = input.Number("thickness", _raftThickness);
        var code = input.Text("code", "FB1");
        Write(doc, ed, "筏板", new CivilComponent
        {
            Kind = "raft", Code = code,
            OutlinePoints = outline, TopElevation = topE,
            Thickness = _raftThickness,
        });
    });

    public static void Cushion(FeatureContext context) => Run(context, "垫层", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_DC", "垫层参数",
            ParamField.Number("top_elevation", "垫层顶标高", -1500, "mm"),
            ParamField.Number("thickness", "垫层厚", 100, "mm"),
            ParamField.Text("code", "构件编号", "DC1"));
        // This follows the same outline-plus-panel pattern as Raft, with fixed defaults and
        // nothing written back.
        var outline = POutline(ed, doc, "垫层");
        var topE = input.Number("top_elevation", -1500);
        var thickness = input.Number("thickness", 100);
        var code = input.Text("code", "DC1");
        Write(doc, ed, "垫层", new CivilComponent
        {
            Kind = "cushion", Code = code,
            OutlinePoints = outline, TopElevation = topE,
            Thickness = thickness,
        });
    });

    public static void TieColumn(FeatureContext context) => Run(context, "构造柱", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_GZZ", "构造柱参数",
            ParamField.Number("width", "截面宽", 240, "mm"),
            ParamField.Number("length", "截面长", 240, "mm"),
            ParamField.Number("height", "柱高", _columnHeight, "mm"),
            ParamField.Number("base_elevation", "柱底标高（相对中心点）", 0, "mm"),
            ParamField.Text("code", "构件编号", "GZ1"));
        var basePt = PPoint(ed, "构造柱位置（中心）");
        var width = input.Number("width", 240);
        var length = input.Number("length", 240);
        var height = input.Number("height", _columnHeight);
        // Unlike Column, the base offset here is added to the picked Z: a point at Z=3000 with
        // offset 0 stores BaseElevation 3000. The height default follows _columnHeight.
        var baseE = basePt.Z + input.Number("base_elevation", 0);
        var code = input.Text("code", "GZ1");
        Write(doc, ed, "构造柱", new CivilComponent
        {
            Kind = "tie_column", Code = code,
            OriginX = basePt.X, OriginY = basePt.Y,
            Width = width, Length = length, Height = height,
            BaseElevation = baseE,
        });
    });

    public static void RingBeam(FeatureContext context) => Run(context, "圈梁", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_QL", "圈梁参数",
            ParamField.Number("width", "圈梁宽", 240, "mm"),
            ParamField.Number("height", "圈梁高", 180, "mm"),
            ParamField.Text("code", "构件编号", "QL1"));
        // A line member like Beam, but with fixed 240 by 180 defaults; the start point's Z is the
        // top.
        var (start, end) = PTwoPoints(ed, "圈梁起点", "圈梁终点");
        var width = input.Number("width", 240);
        var height = input.Number("height", 180);
        var topE = start.Z;
        var code = input.Text("code", "QL1");
        Write(doc, ed, "圈梁", new CivilComponent
        {
            Kind = "ring_beam", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Width = width, Height = height, TopElevation = topE,
        });
    });

    public static void Lintel(FeatureContext context) => Run(context, "过梁", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_GL", "过梁参数",
            ParamField.Number("width", "过梁宽", 240, "mm"),
            ParamField.Number("height", "过梁高", 180, "mm"),
            ParamField.Integer("quantity", "根数", 1, "根"),
            ParamField.Text("code", "构件编号", "GL1"));
        var (start, end) = PTwoPoints(ed, "过梁起点（洞口边）", "过梁终点（洞口边）");
        var width = input.Number("width", 240);
        var height = input.Number("height", 180);
        // Quantity is clamped to at least 1, so entering 0 or -2 stores 1.
        var quantity = Math.Max(1, input.Integer("quantity", 1));
        var topE = start.Z;
        var code = input.Text("code", "GL1");
        Write(doc, ed, "过梁", new CivilComponent
        {
            Kind = "lintel", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Width = width, Height = height,
            Quantity = quantity, TopElevation = topE,
        });
    });

    public static void Parapet(FeatureContext context) => Run(context, "女儿墙", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_NEQ", "女儿墙参数",
            ParamField.Number("thickness", "墙厚", 200, "mm"),
            ParamField.Number("height", "墙高", 1200, "mm"),
            ParamField.Text("code", "构件编号", "NQ1"));
        var (start, end) = PTwoPoints(ed, "女儿墙起点", "女儿墙终点");
        var thickness = input.Number("thickness", 200);
        var height = input.Number("height", 1200);
        // Like Wall, this stores BaseElevation from the start Z rather than a top, with a fixed
        // 1200 default height.
        var baseE = start.Z;
        var code = input.Text("code", "NQ1");
        Write(doc, ed, "女儿墙", new CivilComponent
        {
            Kind = "parapet", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Thickness = thickness, Height = height, BaseElevation = baseE,
        });
    });

    public static void Canopy(FeatureContext context) => Run(context, "雨篷", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_YP", "雨篷参数",
            ParamField.Number("top_elevation", "雨篷顶标高", _slabTop, "mm"),
            ParamField.Number("thickness", "板厚", 120, "mm"),
            ParamField.Text("code", "构件编号", "YP1"));
        var outline = POutline(ed, doc, "雨篷");
        // The top default follows the last Slab top, while the thickness default is a fixed 120.
        var topE = input.Number("top_elevation", _slabTop);
        var thickness = input.Number("thickness", 120);
        var code = input.Text("code", "YP1");
        Write(doc, ed, "雨篷", new CivilComponent
        {
            Kind = "canopy", Code = code,
            OutlinePoints = outline, TopElevation = topE,
            Thickness = thickness,
        });
    });

    public static void Apron(FeatureContext context) => Run(context, "散水", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_SS", "散水参数",
            ParamField.Number("top_elevation", "散水顶标高", 0, "mm"),
            ParamField.Number("thickness", "散水厚", 60, "mm"),
            ParamField.Text("code", "构件编号", "SS1"));
        // Outline-based, with fixed defaults of 0 for the top and 60 for the thickness.
        var outline = POutline(ed, doc, "散水");
        var topE = input.Number("top_elevation", 0);
        var thickness = input.Number("thickness", 60);
        var code = input.Text("code", "SS1");
        Write(doc, ed, "散水", new CivilComponent
        {
            Kind = "apron", Code = code,
            OutlinePoints = outline, TopElevation = topE,
            Thickness = thickness,
        });
    });

    public static void Step(FeatureContext context) => Run(context, "台阶", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_TJ", "台阶参数",
            ParamField.Number("top_elevation", "台阶顶标高", 450, "mm"),
            ParamField.Number("thickness", "折算厚度", 150, "mm"),
            ParamField.Text("code", "构件编号", "TJ1"));
        // Same pattern as Stair, with a fixed 450 default top.
        var outline = POutline(ed, doc, "台阶");
        var topE = input.Number("top_elevation", 450);
        var thickness = input.Number("thickness", 150);
        var code = input.Text("code", "TJ1");
        Write(doc, ed, "台阶", new CivilComponent
        {
            Kind = "step", Code = code, OutlinePoints = outline,
            TopElevation = topE, Thickness = thickness,
        });
    });

    public static void SlabOpening(FeatureContext context) => Run(context, "板洞", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_DK", "板洞参数",
            ParamField.Number("top_elevation", "所在板顶标高", _slabTop, "mm"),
            ParamField.Number("thickness", "板厚", _slabThickness, "mm"),
            ParamField.Text("code", "构件编号", "D1"));
        // Defaults come from the last Slab run, so an opening modelled right after its slab needs
        // no new entries. Neither value is written back here.
        var outline = POutline(ed, doc, "洞口");
        var topE = input.Number("top_elevation", _slabTop);
        var thickness = input.Number("thickness", _slabThickness);
        var code = input.Text("code", "D1");
        Write(doc, ed, "板洞", new CivilComponent
        {
            Kind = "slab_opening", Code = code,
            OutlinePoints = outline, TopElevation = topE,
            Thickness = thickness,
        });
    });

    public static void SumpPit(FeatureContext context) => Run(context, "集水坑", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_JSK", "集水坑参数",
            ParamField.Number("width", "坑口宽", 3000, "mm"),
            ParamField.Number("length", "坑口长", 3000, "mm"),
            ParamField.Number("height", "坑深", 1000, "mm"),
            ParamField.Number("slope_angle", "放坡角度", _sumpSlope, "°"),
            ParamField.Number("top_elevation", "坑口标高（相对中心点）", 0, "mm"),
            ParamField.Text("code", "构件编号", "JSK1"));
        var center = PPoint(ed, "坑口中心点");
        var width = input.Number("width", 3000);
        var length = input.Number("length", 3000);
        var height = input.Number("height", 1000);
        // The slope angle is remembered, so 45 entered once is the next default. The pit mouth
        // level is the picked Z plus the offset.
        _sumpSlope = input.Number("slope_angle", _sumpSlope);
        var topE = center.Z + input.Number("top_elevation", 0);
        var code = input.Text("code", "JSK1");
        Write(doc, ed, "集水坑", new CivilComponent
        {
            Kind = "sump_pit", Code = code,
            OriginX = center.X, OriginY = center.Y,
            Width = width, Length = length, Height = height,
            SlopeAngle = _sumpSlope, TopElevation = topE,
        });
    });

    public static void PostCastStrip(FeatureContext context) => Run(context, "后浇带", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_HJD", "后浇带参数",
            ParamField.Number("width", "带宽", 800, "mm"),
            ParamField.Number("thickness", "带厚", 120, "mm"),
            ParamField.Text("code", "构件编号", "HJD1"));
        // A line member whose band carries both Width and Thickness; the start Z is the top.
        var (start, end) = PTwoPoints(ed, "后浇带起点", "后浇带终点");
        var width = input.Number("width", 800);
        var thickness = input.Number("thickness", 120);
        var topE = start.Z;
        var code = input.Text("code", "HJD1");
        Write(doc, ed, "后浇带", new CivilComponent
        {
            Kind = "post_cast_strip", Code = code,
            StartPoint = ToArray(start), EndPoint = ToArray(end),
            Width = width, Thickness = thickness, TopElevation = topE,
        });
    });

    public static void Earthwork(FeatureContext context) => Run(context, "土方", (doc, ed) =>
    {
        using var input = Input(context, "TJ_M_TF", "土方参数",
            ParamField.Number("top_elevation", "开挖顶标高", 0, "mm"),
            ParamField.Number("height", "开挖深度", 3000, "mm"),
            ParamField.Text("code", "构件编号", "TF1"));
        // Stores the excavation depth in Height next to the panel's top elevation; the outline
        // carries no Z.
        var outline = POutline(ed, doc, "开挖");
        var topE = input.Number("top_elevation", 0);
        var height = input.Number("height", 3000);
        var code = input.Text("code", "TF1");
        Write(doc, ed, "土方", new CivilComponent
        {
            Kind = "earthwork", Code = code,
            OutlinePoints = outline, TopElevation = topE,
            Height = height,
        });
    });

    /// <summary>
    /// Common wrapper for every command: it finds the active document, logs the start, runs the
    /// body and maps exceptions to messages. With no active document it only logs and returns,
    /// writing nothing to any editor. A null context or Services just skips logging.
    /// </summary>
    private static void Run(FeatureContext context, string name, Action<Document, Editor> action)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            context?.Services?.Log("[土建] 没有活动文档");
            return;
        }
        var ed = doc.Editor;
        // Catch order matters. The two cancellation types are reported as plain cancellations, and
        // only other exceptions are logged in full, stack trace included.
        try
        {
            context?.Services?.Log($"[土建] 建模命令 {name} 开始");
            action(doc, ed);
        }
        catch (ParamCancelException)
        {
            ed.WriteMessage($"\n[土建] {name} 已取消（参数面板）");
        }
        catch (CancelException)
        {
            ed.WriteMessage($"\n[土建] {name} 已取消");
        }
        catch (Exception ex)
        {
            ed.WriteMessage($"\n[土建] {name} 失败：{ex.Message}");
            context?.Services?.Log($"[土建] {name} 失败：{ex}");
        }
    }

    /// <summary>
    /// Appends the component in one transaction and commits before reporting, so the printed handle
    /// and quantities belong to an entity already in the database. If Append throws, the
    /// transaction is disposed uncommitted and Run reports the error.
    /// </summary>
    private static void Write(Document doc, Editor ed, string title, CivilComponent component)
    {
        CivilWriteResult result;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var space = CivilEntityWriter.CurrentSpace(tr, doc.Database);
            result = CivilEntityWriter.Append(tr, doc.Database, space, component);
            tr.Commit();
        }
        // A blank or whitespace code is replaced only in the message; the stored component keeps
        // its empty code.
        var code = string.IsNullOrWhiteSpace(component.Code) ? "（未编号）" : component.Code;
        ed.WriteMessage(
            $"\n[土建] {title} {code} 已创建：{result.Quantities.Volume:F3} m³" +
            $"，模板 {result.Quantities.Formwork:F3} m²" +
            $"（图层 {result.Layer}，handle {result.Handle}）");
        // Warnings from the writer are printed after the summary, one per line.
        foreach (var warning in result.Warnings)
            ed.WriteMessage("\n  ⚠ " + warning);
    }

    public static void RebarColumn(FeatureContext context) => Run(context, "柱钢筋", (doc, ed) =>
    {
        // PickComponent runs first for two reasons: the panel can be prefilled from the stored
        // rule, and _lastComponentId must point at the entity that ApplyRebarRule rewrites.
        // Columns and plinths are accepted.
        var component = PickComponent(ed, doc, "选择柱", CivilComponentKind.Column, CivilComponentKind.Plinth);
        var rule = component.RebarRule ?? new CivilRebarRule();
        // Each default prefers the value already saved on the component's rule and falls back to
        // session or fixed values only when that value is zero or less. For example, a rule with
        // StirrupSpacing 150 shows 150 even if the session spacing is 200.
        using var input = Input(context, "TJ_G_ZHU", "柱配筋（平法）",
            ParamField.Integer("vertical_diameter", "纵筋直径", rule.VerticalDiameter > 0 ? rule.VerticalDiameter : _verticalDiameter),
            ParamField.Integer("vertical_count", "纵筋根数", rule.VerticalCount > 0 ? rule.VerticalCount : 8, "根"),
            ParamField.Integer("stirrup_diameter", "箍筋直径", rule.StirrupDiameter > 0 ? rule.StirrupDiameter : _stirrupDiameter),
            ParamField.Number("bar_spacing", "箍筋间距", rule.StirrupSpacing > 0 ? rule.StirrupSpacing : _rebarSpacing, "mm"),
            ParamField.Number("bar_spacing_dense", "箍筋加密间距", rule.StirrupSpacingDense > 0 ? rule.StirrupSpacingDense : 100, "mm"),
            ParamField.Number("concrete_cover", "保护层", rule.ConcreteCover > 0 ? rule.ConcreteCover : _cover, "mm"),
            ParamField.Choice("seismic_level", "抗震等级", rule.SeismicLevel ?? "二级", "一级", "二级", "三级", "四级"));
        // Session fields are updated before the rule, so the rule receives the same numbers the
        // next panel will offer.
        _verticalDiameter = input.Integer("vertical_diameter", _verticalDiameter);
        _stirrupDiameter = input.Integer("stirrup_diameter", _stirrupDiameter);
        _rebarSpacing = input.Number("bar_spacing", _rebarSpacing);
        _cover = input.Number("concrete_cover", _cover);
        rule.VerticalDiameter = _verticalDiameter;
        rule.VerticalCount = input.Integer("vertical_count", 8);
        rule.StirrupDiameter = _stirrupDiameter;
        rule.StirrupSpacing = _rebarSpacing;
        rule.StirrupSpacingDense = input.Number("bar_spacing_dense", 100);
        rule.ConcreteCover = _cover;
        rule.SeismicLevel = input.Choice("seismic_level", "一级/二级/三级/四级", "二级");
        ApplyRebarRule(doc, ed, component, rule, "柱钢筋");
    });

    public static void RebarBeam(FeatureContext context) => Run(context, "梁钢筋", (doc, ed) =>
    {
        // Beams, ring beams and lintels are accepted.
        var component = PickComponent(ed, doc, "选择梁", CivilComponentKind.Beam, CivilComponentKind.RingBeam, CivilComponentKind.Lintel);
        var rule = component.RebarRule ?? new CivilRebarRule();
        // Top and bottom bar counts and diameters are not kept in session fields. Their fallbacks
        // of 2, 20, 3 and 22 apply whenever the stored rule has no positive value.
        using var input = Input(context, "TJ_G_LIANG", "梁配筋（平法）",
            ParamField.Integer("top_count", "上部通长筋根数", rule.TopCount > 0 ? rule.TopCount : 2, "根"),
            ParamField.Integer("top_diameter", "上部通长筋直径", rule.TopDiameter > 0 ? rule.TopDiameter : 20),
            ParamField.Integer("bottom_count", "下部纵筋根数", rule.BottomCount > 0 ? rule.BottomCount : 3, "根"),
            ParamField.Integer("bottom_diameter", "下部纵筋直径", rule.BottomDiameter > 0 ? rule.BottomDiameter : 22),
            ParamField.Integer("stirrup_diameter", "箍筋直径", rule.StirrupDiameter > 0 ? rule.StirrupDiameter : _stirrupDiameter),
            ParamField.Number("bar_spacing", "箍筋间距", rule.StirrupSpacing > 0 ? rule.StirrupSpacing : _rebarSpacing, "mm"),
            ParamField.Number("concrete_cover", "保护层", rule.ConcreteCover > 0 ? rule.ConcreteCover : _cover, "mm"));
        _stirrupDiameter = input.Integer("stirrup_diameter", _stirrupDiameter);
        _rebarSpacing = input.Number("bar_spacing", _rebarSpacing);
        _cover = input.Number("concrete_cover", _cover);
        rule.TopCount = input.Integer("top_count", 2);
        rule.TopDiameter = input.Integer("top_diameter", 20);
        rule.BottomCount = input.Integer("bottom_count", 3);
        rule.BottomDiameter = input.Integer("bottom_diameter", 22);
        rule.StirrupDiameter = _stirrupDiameter;
        rule.StirrupSpacing = _rebarSpacing;
        rule.ConcreteCover = _cover;
        ApplyRebarRule(doc, ed, component, rule, "梁钢筋");
    });

    public static void RebarSlab(FeatureContext context) => Run(context, "板钢筋", (doc, ed) =>
    {
        // Slabs, canopies, stairs and steps are accepted.
        var component = PickComponent(ed, doc, "选择板", CivilComponentKind.Slab, CivilComponentKind.Canopy, CivilComponentKind.Stair, CivilComponentKind.Step);
        var rule = component.RebarRule ?? new CivilRebarRule();
        using var input = Input(context, "TJ_G_BAN", "板配筋（平法）",
            ParamField.Integer("bottom_diameter", "底筋直径", rule.SlabBottomDiameter > 0 ? rule.SlabBottomDiameter : 10),
            ParamField.Number("bottom_spacing", "底筋间距", rule.SlabBottomSpacing > 0 ? rule.SlabBottomSpacing : 150, "mm"),
            ParamField.Flag("with_top", "加面筋", rule.SlabWithTop),
            ParamField.Integer("top_diameter", "面筋直径", rule.SlabTopDiameter > 0 ? rule.SlabTopDiameter : 10),
            ParamField.Number("top_spacing", "面筋间距", rule.SlabTopSpacing > 0 ? rule.SlabTopSpacing : 150, "mm"),
            ParamField.Number("concrete_cover", "保护层", rule.ConcreteCover > 0 ? rule.ConcreteCover : 15, "mm"));
        _cover = input.Number("concrete_cover", 15);
        rule.SlabBottomDiameter = input.Integer("bottom_diameter", 10);
        rule.SlabBottomSpacing = input.Number("bottom_spacing", 150);
        // Top bar diameter and spacing below are saved even when with_top is off; with_top falls
        // back to false.
        rule.SlabWithTop = input.Flag("with_top", false);
        rule.SlabTopDiameter = input.Integer("top_diameter", 10);
        rule.SlabTopSpacing = input.Number("top_spacing", 150);
        rule.ConcreteCover = _cover;
        ApplyRebarRule(doc, ed, component, rule, "板钢筋");
    });

    public static void RebarWall(FeatureContext context) => Run(context, "墙钢筋", (doc, ed) =>
    {
        // Walls and parapets are accepted.
        var component = PickComponent(ed, doc, "选择墙", CivilComponentKind.Wall, CivilComponentKind.Parapet);
        var rule = component.RebarRule ?? new CivilRebarRule();
        using var input = Input(context, "TJ_G_QIANG", "墙配筋（平法）",
            ParamField.Integer("vertical_diameter", "竖向筋直径", rule.VerticalDiameter > 0 ? rule.VerticalDiameter : 12),
            ParamField.Number("vertical_spacing", "竖向筋间距", rule.VerticalSpacing > 0 ? rule.VerticalSpacing : 200, "mm"),
            ParamField.Integer("horizontal_diameter", "水平筋直径", rule.StirrupDiameter > 0 ? rule.StirrupDiameter : 12),
            ParamField.Number("horizontal_spacing", "水平筋间距", rule.HorizontalSpacing > 0 ? rule.HorizontalSpacing : 200, "mm"),
            ParamField.Number("concrete_cover", "保护层", rule.ConcreteCover > 0 ? rule.ConcreteCover : 20, "mm"));
        _cover = input.Number("concrete_cover", 20);
        rule.VerticalDiameter = input.Integer("vertical_diameter", 12);
        rule.VerticalSpacing = input.Number("vertical_spacing", 200);
        // The horizontal bar diameter is saved in the rule's StirrupDiameter slot and prefilled
        // from it, so a wall rule uses that slot for horizontal bars.
        rule.StirrupDiameter = input.Integer("horizontal_diameter", 12);
        rule.HorizontalSpacing = input.Number("horizontal_spacing", 200);
        rule.ConcreteCover = _cover;
        ApplyRebarRule(doc, ed, component, rule, "墙钢筋");
    });

    /// <summary>
    /// Saves the rule on the component and rewrites the picked entity's civil xdata with the
    /// updated JSON. It then derives bars only to report them. The write-back depends on
    /// _lastComponentId having been set by PickComponent in the same command; when the id is Null,
    /// the rule lives only in memory.
    /// </summary>
    private static void ApplyRebarRule(Document doc, Editor ed, CivilComponent component, CivilRebarRule rule, string title)
    {
        component.RebarRule = rule;
        if (!_lastComponentId.IsNull)
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            // The entity is opened for write. If the id no longer resolves to an Entity, the
            // transaction is still committed with no change.
            if (tr.GetObject(_lastComponentId, OpenMode.ForWrite) is Entity entity)
                CivilXData.Attach(tr, doc.Database, entity, component.Kind, component.Code, CivilComponentJson.ToJson(component));
            tr.Commit();
        }
        // Derivation runs after the commit, so the rule is saved even when it yields no bars.
        var bars = CivilRebarDeriver.Derive(component);
        if (bars.Count == 0)
        {
            // An empty bar list is reported as an incomplete rule, naming missing vertical or
            // stirrup diameters.
            ed.WriteMessage($"\n[土建] {title}：配筋规则不完整（缺纵筋或箍筋直径），未生成钢筋");
            return;
        }
        var shown = CivilRebarView.Show(doc, component, ed);
        ed.WriteMessage($"\n[土建] {title}：{CivilRebarDeriver.Describe(component, shown)}");
        // preview is true, so the schedule header carries the not-drawn label. Drawing the bars is
        // left to RebarDraw.
        PrintRebarSchedule(ed, bars, true);
    }

    public static void TakeoffModel(FeatureContext context) => Run(context, "模型算量", (doc, ed) =>
    {
        // Scans every civil entity in the current space and splits drawn rebar from components. It
        // derives bars for components whose rebar was not drawn, totals quantities with the rule
        // set, and writes a CSV to the data folder.
        var models = new List<CivilModelItem>();
        var components = new List<CivilComponent>();
        var rebar = new List<CivilRebarBar>();
        // Member codes of drawn bars are compared case-insensitively. A component coded KZ1 is
        // skipped for derivation if any drawn bar carries KZ1 or kz1.
        var rebarOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead);
            foreach (ObjectId id in space)
            {
                if (id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity) continue;
                if (!CivilXData.TryRead(entity, out var record)) continue;
                // Rebar entities are recognised by the xdata kind, not by layer. Payloads that
                // fail to parse are skipped silently, both here and for components.
                if (string.Equals(record.Kind, "rebar", StringComparison.OrdinalIgnoreCase))
                {
                    var bar = CivilRebarMath.FromJson(record.Payload);
                    if (bar is null) continue;
                    rebar.Add(bar);
                    if (!string.IsNullOrWhiteSpace(bar.MemberCode))
                        rebarOwners.Add(bar.MemberCode);
                    continue;
                }
                var component = CivilComponentJson.FromJson(record.Payload);
                if (component is null) continue;
                components.Add(component);
                models.Add(new CivilModelItem { Component = component, Layer = entity.Layer, Handle = entity.Handle.ToString() });
            }
            // Aborted because nothing is modified; everything collected was parsed from JSON, not
            // kept as database objects.
            tr.Abort();
        }
        var derived = 0;
        foreach (var component in components)
        {
            // Components without a rule, or whose rule reports empty, add no rebar.
            if (component.RebarRule is null || component.RebarRule.IsEmpty) continue;
            // A blank code is matched as the literal placeholder. Blank-coded components are
            // therefore derived unless some drawn bar has that same placeholder as its member
            // code.
            var code = string.IsNullOrWhiteSpace(component.Code) ? "构件" : component.Code;
            if (rebarOwners.Contains(code)) continue;
            var bars = CivilRebarDeriver.Derive(component);
            derived += bars.Count;
            rebar.AddRange(bars);
        }
        // When both lists are empty, the command stops before touching the data folder.
        if (models.Count == 0 && rebar.Count == 0)
        {
            ed.WriteMessage("\n[土建] 图上没有三维构件（先用 4~6 面板建模，或用 1.1 从图纸识别）");
            return;
        }
        // The data folder is created first so that the rule file path and the CSV path below
        // exist.
        Directory.CreateDirectory(CivilFeature.DataDir());
        var ruleSet = CivilRuleSet.LoadOrCreate(Path.Combine(CivilFeature.DataDir(), "rules.json"));
        var result = CivilModelTakeoff.Build(models, ruleSet);
        // Weight is summed over drawn and derived bars alike and rounded to three decimals; for
        // example, 12.3456 + 0.0001 kg gives 12.346.
        result.RebarWeightKg = Math.Round(rebar.Sum(CivilRebarMath.WeightKg), 3);
        var sb = new System.Text.StringBuilder();
        // One header row, one row per takeoff line, and a final rebar row with empty name and
        // count columns.
        sb.AppendLine("项目编码,项目名称,单位,工程量,构件数");
        foreach (var line in result.Lines)
            sb.AppendLine($"{line.ItemCode},{line.ItemName},{line.Unit},{line.Quantity:F3},{line.Count}");
        sb.AppendLine($"钢筋,,kg,{result.RebarWeightKg:F3},");
        var file = Path.Combine(CivilFeature.DataDir(), "模型算量.csv");
        // Written as UTF-8 with a byte order mark, replacing any earlier file of the same name.
        File.WriteAllText(file, sb.ToString(), new System.Text.UTF8Encoding(true));
        ed.WriteMessage($"\n[土建] 模型算量：{models.Count} 个构件、{rebar.Count} 根钢筋");
        foreach (var line in result.Lines)
            ed.WriteMessage($"\n  {line.ItemCode} {line.ItemName,-10} {line.Quantity,10:F3} {line.Unit}");
        // The rebar total line is printed only when the weight is positive.
        if (result.RebarWeightKg > 0)
            ed.WriteMessage($"\n  钢筋合计 {result.RebarWeightKg:F3} kg");
        foreach (var note in result.Notes)
            ed.WriteMessage("\n  · " + note);
        ed.WriteMessage("\n[土建] 明细已写入 " + file);
    });

    public static void RebarPreview(FeatureContext context) => Run(context, "钢筋预览", (doc, ed) =>
    {
        CivilRebarView.Run(ed, doc.Database);
    });

    public static void RebarDraw(FeatureContext context) => Run(context, "生成钢筋图", (doc, ed) =>
    {
        // Derives bars from the rule already stored on the picked component and draws them. Unlike
        // ApplyRebarRule, it never changes the component's own data.
        var component = PickComponent(ed, doc, "选择构件（按配筋规则出钢筋图）",
            CivilComponentKind.Column, CivilComponentKind.Plinth,
            CivilComponentKind.Beam, CivilComponentKind.RingBeam,
            CivilComponentKind.Lintel, CivilComponentKind.Slab,
            CivilComponentKind.Canopy, CivilComponentKind.Wall,
            CivilComponentKind.Parapet);
        var bars = CivilRebarDeriver.Derive(component);
        // An empty result means the stored rule produces no bars, so nothing is drawn.
        if (bars.Count == 0) { ed.WriteMessage("\n[土建] 该构件还没有配筋规则（先跑 7.1~7.4）"); return; }
        WriteRebarBars(doc, ed, bars, "生成钢筋图");
    });

    /// <summary>
    /// Every bar drawn by WriteRebarBars goes on this one layer.
    /// </summary>
    private const string RebarLayer = "土建-钢筋";

    /// <summary>
    /// Draws each bar as an entity in the current space within one transaction and tags it with
    /// rebar xdata. It then prints totals and a schedule for the whole list.
    /// </summary>
    private static void WriteRebarBars(Document doc, Editor ed, List<CivilRebarBar> bars, string title)
    {
        if (bars is null || bars.Count == 0)
        {
            ed.WriteMessage($"\n[土建] {title}：没有生成钢筋（检查构件尺寸与保护层）");
            return;
        }
        var layer = RebarLayer;
        var drawn = 0;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            var db = doc.Database;
            var space = CivilEntityWriter.CurrentSpace(tr, db);
            // The layer is ensured before the loop because each entity's Layer is set to it before
            // appending.
            CivilEntityWriter.EnsureLayer(tr, db, layer);
            foreach (var bar in bars)
            {
                var entity = CivilRebarFactory.Build(bar);
                // Bars the factory cannot build are skipped and left out of drawn. They still
                // count in the totals below, which sum the whole list.
                if (entity is null) continue;
                entity.Layer = layer;
                space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                // The kind "rebar" and the member code let TakeoffModel recognise these bars later
                // and stop deriving the same component a second time.
                CivilXData.Attach(tr, db, entity, "rebar", bar.MemberCode, CivilRebarMath.ToJson(bar));
                drawn++;
            }
            tr.Commit();
        }
        // Cut length is in millimetres and multiplied by the bar count, with 0 treated as 1: a
        // 3200 mm bar with BarCount 4 adds 12.8 m.
        var totalLength = bars.Sum(b => CivilRebarMath.CutLengthMm(b) / 1000.0 * Math.Max(1, b.BarCount));
        var totalWeight = bars.Sum(CivilRebarMath.WeightKg);
        ed.WriteMessage($"\n[土建] {title}：{drawn} 根，下料总长 {totalLength:F3} m，总重 {totalWeight:F3} kg（图层 {layer}）");
        // One line per schedule row, with grade, diameter, count, total length and total weight.
        foreach (var row in RebarSchedule.Build(bars))
            ed.WriteMessage($"\n  {row.Grade} φ{row.Diameter} ×{row.Count} 总长 {row.TotalLengthMeter:F3} m 重 {row.TotalWeightKg:F3} kg");
    }

    /// <summary>
    /// Prints the same totals and rows as WriteRebarBars but draws nothing; preview only chooses
    /// the header label. A null editor or list makes it return silently.
    /// </summary>
    private static void PrintRebarSchedule(Editor ed, List<CivilRebarBar> bars, bool preview)
    {
        if (ed is null || bars is null) return;
        var totalLength = bars.Sum(b => CivilRebarMath.CutLengthMm(b) / 1000.0 * Math.Max(1, b.BarCount));
        var totalWeight = bars.Sum(CivilRebarMath.WeightKg);
        ed.WriteMessage($"\n[土建] 钢筋表（{(preview ? "预览：未落图" : "已落图")}）：下料 {totalLength:F3} m，总重 {totalWeight:F3} kg");
        foreach (var row in RebarSchedule.Build(bars))
            ed.WriteMessage($"\n  {row.Grade} φ{row.Diameter} ×{row.Count} 总长 {row.TotalLengthMeter:F3} m 重 {row.TotalWeightKg:F3} kg");
    }

    // ---------- 图上拾取：先选构件（命令里也能点面板） / 按句柄 ----------

    private static CadQuantityTakeoffToolbox.Modeling3D.ParamInput Input(
        FeatureContext context, string shortcut, string title,
        params CadQuantityTakeoffToolbox.Modeling3D.ParamField[] fields) =>
        CadQuantityTakeoffToolbox.Modeling3D.ParamPanel.Begin(context, "[土建] ", shortcut, title, fields);

    /// <summary>
    /// 把「截面形式 + 对应尺寸 + 场地位置」问完，组装成 CivilComponent。
    /// 可选截面：矩形(Rect) / 圆形(Circle) / 多段线(Polyline)。
    /// </summary>
    private static CivilComponent BuildSectionComponent(
        Editor ed, Document doc, CivilComponentKind kind, string title,
        ref double width, ref double length, double defaultHeight, string defaultCode, double defaultBase,
        CadQuantityTakeoffToolbox.Modeling3D.ParamInput input)
    {
        // The result is compared with "Circle" and "Polyline". Any other value, including the Rect
        // default, falls to the rectangular branch.
        var shape = input.Choice("section_shape", "Rect/Circle/Polyline", "Rect");
        var component = new CivilComponent { Kind = CivilComponentJson.KindName(kind) };
        if (shape == "Circle")
        {
            // In the circle branch, the diameter default is a fixed 600 and is not remembered. The
            // centre is picked only after diameter and height are read.
            var diameter = input.Number("diameter", 600);
            var height = input.Number("height", defaultHeight);
            var center = PPoint(ed, "圆心");
            component.Diameter = diameter;
            component.Height = height;
            component.BaseElevation = input.Number("base_elevation", defaultBase);
            component.OriginX = center.X;
            component.OriginY = center.Y;
            component.SectionShape = "circle";
        }
        else if (shape == "Polyline")
        {
            // forcePolyline skips the Rect/Polyline keyword prompt. The outline defines the
            // section, and Width and Length stay unset.
            var outline = POutline(ed, doc, title, forcePolyline: true);
            var height = input.Number("height", defaultHeight);
            component.OutlinePoints = outline;
            component.Height = height;
            component.BaseElevation = input.Number("base_elevation", defaultBase);
            component.SectionShape = "polygon";
        }
        else
        {
            // In the rectangular branch, the centre is picked first. The ref parameters are then
            // overwritten, so the caller's session fields change too.
            var origin = PPoint(ed, title + "中心点");
            width = input.Number("width", width);
            length = input.Number("length", length);
            var height = input.Number("height", defaultHeight);
            component.Width = width;
            component.Length = length;
            component.Height = height;
            // In all three branches, BaseElevation is taken from the panel as entered; the picked
            // point's Z is not added.
            component.BaseElevation = input.Number("base_elevation", defaultBase);
            component.OriginX = origin.X;
            component.OriginY = origin.Y;
        }
        // The code is read after all picking, so the same default applies whatever the shape.
        component.Code = input.Text("code", defaultCode);
        return component;
    }

    /// <summary>
    /// Resolves one civil entity in this order: typed handle, then the current pickfirst selection,
    /// then a selection prompt. It parses the entity's component JSON, checks the kind against
    /// allowed, and records the entity in _lastComponentId.
    /// </summary>
    private static CivilComponent PickComponent(Editor ed, Document doc, string message, params CivilComponentKind[] allowed)
    {
        var mode = PKey(ed, message + " [选对象(Select)/按句柄(Handle)]", "Select/Handle", "Select");
        var id = ObjectId.Null;
        // Cleared up front so that no id from an earlier command survives into this one.
        _lastComponentId = ObjectId.Null;
        if (mode == "Handle")
        {
            var text = PStr(ed, "构件句柄（十六进制，如 2DA）", "");
            // Parsed as hexadecimal with no prefix: "2DA" becomes 730, while "0x2DA" fails to
            // parse and throws.
            if (!long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handleValue))
                throw new InvalidOperationException($"句柄格式不对：应为十六进制，如 2DA");
            // GetObjectId is told not to create an id, so an unknown handle yields ObjectId.Null
            // and the next line throws.
            id = doc.Database.GetObjectId(false, new Handle(handleValue), 0);
            if (id.IsNull) throw new InvalidOperationException($"找不到句柄为 {text} 的图元");
        }
        // 优先使用已选构件，兼容画板未关闭时先选中构件再点菜单的习惯。
        var selection = id.IsNull ? ed.SelectImplied() : null;
        // Consulted only when no handle was given. The first non-erased entity with civil data
        // wins, and each probe uses its own aborted transaction.
        if (selection is not null && selection.Status == PromptStatus.OK && selection.Value is not null && selection.Value.Count > 0)
        {
            foreach (var selected in selection.Value.GetObjectIds())
            {
                if (selected.IsErased) continue;
                using var probe = doc.Database.TransactionManager.StartTransaction();
                try
                {
                    if (probe.GetObject(selected, OpenMode.ForRead) is Entity entity && CivilXData.IsCivil(entity))
                        id = selected;
                }
                finally { probe.Abort(); }
                if (!id.IsNull) break;
            }
            // The pickfirst set is cleared whether or not it held a civil entity; if it held none,
            // the prompt below still runs.
            ed.SetImpliedSelection(Array.Empty<ObjectId>());
        }
        if (id.IsNull)
        {
            var prompt = new PromptSelectionOptions
            {
                MessageForAdding = $"\n[土建] {message}（也可先选中构件再点菜单）",
                AllowDuplicates = false,
            };
            var result = ed.GetSelection(prompt);
            // Escape, or any other non-OK status, becomes CancelException, which Run reports as a
            // cancellation.
            if (result.Status != PromptStatus.OK) throw new CancelException();
            // 兼容 PICKADD：一次框选可能带上周边标注、相邻构件等无关图元，
            // 必须逐个过滤，取第一个真正的土建构件（有 CADQTO_CIVIL），
            // 否则框里混进别的图元就会抛「没有土建构件」报错。
            foreach (var selected in result.Value.GetObjectIds())
            {
                if (selected.IsErased) continue;
                using var probe = doc.Database.TransactionManager.StartTransaction();
                try
                {
                    if (probe.GetObject(selected, OpenMode.ForRead) is Entity entity && CivilXData.IsCivil(entity))
                        id = selected;
                }
                finally { probe.Abort(); }
                if (!id.IsNull) break;
            }
            // Throws only when the whole selection held no civil entity.
            if (id.IsNull) throw new InvalidOperationException("选中的对象里没有土建构件（没有 CADQTO_CIVIL 数据）");
        }
        // Set before the final read. If that read throws, the id stays set, but the exception ends
        // the command before ApplyRebarRule runs.
        _lastComponentId = id;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var entityObj = tr.GetObject(id, OpenMode.ForRead) as Entity;
        // On the handle path, this is the first check that the entity carries civil data.
        if (entityObj is null || !CivilXData.TryRead(entityObj, out var record))
            throw new InvalidOperationException("选中的不是土建构件（没有 CADQTO_CIVIL 数据）");
        var component = CivilComponentJson.FromJson(record.Payload);
        if (component is null) throw new InvalidOperationException("构件数据解析失败");
        var kind = default(CivilComponentKind);
        // Rejects only kinds that parse and are not listed. An empty allowed list, or a kind
        // string TryParseKind cannot parse, lets the component through.
        if (allowed.Length > 0 && CivilComponentJson.TryParseKind(component.Kind, ref kind) && !allowed.Contains(kind))
            throw new InvalidOperationException($"该命令不适用于 {component.Kind}");
        // The transaction only read data, so it is aborted; the returned component is parsed JSON,
        // not a database object.
        tr.Abort();
        return component;
    }

    /// <summary>「矩形 / 多段线」：多段线可贴合异形板、散水。</summary>
    private static List<double[]> POutline(Editor ed, Document doc, string what, bool forcePolyline = false)
    {
        // Returns 2D outline points: either a picked closed polyline's vertices or four rectangle
        // corners from two picks.
        var mode = forcePolyline ? "Polyline" : PKey(ed, what + "轮廓方式 [矩形(Rect)/多段线(Polyline)]", "Rect/Polyline", "Rect");
        if (mode == "Polyline")
            return PickPolylineOutline(ed, doc);
        var first = PPoint(ed, what + "第一角点");
        // The first corner is the base point, so the prompt shows a rubber band from it.
        var second = PPoint(ed, what + "对角点", first);
        return RectanglePoints(first, second);
    }

    /// <summary>选一条闭合多段线当轮廓（忽略 Z，构件走 BaseElevation/TopElevation）。</summary>
    private static List<double[]> PickPolylineOutline(Editor ed, Document doc)
    {
        var options = new PromptEntityOptions("\n选择闭合多段线（作为轮廓）");
        options.SetRejectMessage("\n请选择一条闭合的轻量多段线");
        // Exact-class matching is requested, so only lightweight Polyline entities pass the prompt
        // filter.
        options.AddAllowedClass(typeof(Polyline), true);
        var picked = ed.GetEntity(options);
        if (picked.Status != PromptStatus.OK) throw new CancelException();
        using var tr = doc.Database.TransactionManager.StartTransaction();
        if (tr.GetObject(picked.ObjectId, OpenMode.ForRead) is not Polyline line)
            throw new InvalidOperationException("不是轻量多段线");
        // An open polyline is rejected here rather than closed.
        if (!line.Closed) throw new InvalidOperationException("多段线未闭合（请先 PEDIT → Close）");
        var pts = new List<double[]>();
        for (var i = 0; i < line.NumberOfVertices; i++)
        {
            // Only vertex positions are read, not bulges, so an arc segment is represented by its
            // two end vertices.
            var p = line.GetPoint2dAt(i);
            pts.Add(new[] { p.X, p.Y });
        }
        tr.Abort();
        // A closed polyline with fewer than three vertices is rejected.
        if (pts.Count < 3) throw new InvalidOperationException("轮廓点少于 3 个");
        return pts;
    }

    /// <summary>
    /// Returns corners in order around the box, using only X and Y: corners (0,0) and (4000,3000)
    /// give (0,0), (4000,0), (4000,3000), (0,3000). The winding direction depends on which way the
    /// user dragged.
    /// </summary>
    private static List<double[]> RectanglePoints(Point3d first, Point3d second) => new()
    {
        new[] { first.X, first.Y },
        new[] { second.X, first.Y },
        new[] { second.X, second.Y },
        new[] { first.X, second.Y },
    };

    // ---------- 交互原语 ----------

    private static string PStr(Editor ed, string message, string defaultValue)
    {
        // Blank or whitespace input falls back to the default, and other input is trimmed. A
        // non-OK status throws CancelException.
        var options = new PromptStringOptions("\n[土建] " + message) { DefaultValue = defaultValue, UseDefaultValue = true };
        var result = ed.GetString(options);
        if (result.Status != PromptStatus.OK) throw new CancelException();
        return string.IsNullOrWhiteSpace(result.StringResult) ? defaultValue : result.StringResult.Trim();
    }

    private static string PKey(Editor ed, string message, string keywords, string defaultKeyword)
    {
        // Keywords come from a slash-separated list, so "Select/Handle" adds two. The returned
        // keyword is what callers compare with "Handle", "Polyline" and so on.
        var options = new PromptKeywordOptions("\n[土建] " + message) { AllowNone = false };
        foreach (var keyword in keywords.Split('/'))
            options.Keywords.Add(keyword);
        options.Keywords.Default = defaultKeyword;
        var result = ed.GetKeywords(options);
        if (result.Status != PromptStatus.OK) throw new CancelException();
        return result.StringResult;
    }

    private static Point3d PPoint(Editor ed, string message, Point3d? basePoint = null)
    {
        // A base point turns on a rubber-band line from it. The point is returned as GetPoint
        // reports it, Z included.
        var options = new PromptPointOptions("\n[土建] " + message);
        if (basePoint is Point3d point)
        {
            options.UseBasePoint = true;
            options.BasePoint = point;
        }
        var result = ed.GetPoint(options);
        if (result.Status != PromptStatus.OK) throw new CancelException();
        return result.Value;
    }

    private static (Point3d Start, Point3d End) PTwoPoints(Editor ed, string startMessage, string endMessage)
    {
        // The second pick is rubber-banded from the first. Both points keep their Z, which callers
        // use as an elevation.
        var start = PPoint(ed, startMessage);
        var end = PPoint(ed, endMessage, basePoint: start);
        return (start, end);
    }

    /// <summary>
    /// Keeps X, Y and Z, unlike outline points, which keep only X and Y.
    /// </summary>
    private static double[] ToArray(Point3d point) => new[] { point.X, point.Y, point.Z };

    /// <summary>
    /// Private marker thrown by the prompt helpers when a prompt ends without OK; only Run catches
    /// it by type.
    /// </summary>
    private sealed class CancelException : Exception
    {
    }

    /// <summary>
    /// Shared between PickComponent, which sets it, and ApplyRebarRule, which rewrites that entity.
    /// A pick in the same command must set it before the rule is applied.
    /// </summary>
    private static ObjectId _lastComponentId = ObjectId.Null;
}
