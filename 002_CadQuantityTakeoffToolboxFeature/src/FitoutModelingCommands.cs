/*
 * Implements the fit-out 3D modeling commands and the model takeoff, each wrapped in
 * Model3DCommandHelpers.Run. Every modeling command follows the same order: it opens a parameter
 * dialog through Input, reads the values back, picks geometry (an outline, an axis or path, or a
 * single point), fills a Model3DComponent, and hands it to Write with its kind spec and the
 * "CADQTO_FITOUT" tag. Numeric inputs are kept in static fields, so the next call's dialog opens
 * with the last values used. Some fields are shared: Door and Window both read and write
 * _wallThickness, and Partition reads WallFinish's opening size without storing its own back.
 * Takeoff passes the same tag string along with the rule file and a CSV output path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>
/// 装饰专属的 3D 建模命令（取参 + 取点/取线后写入构件）。
/// </summary>
public static class FitoutModelingCommands
{
    /// <summary>
    /// Passed as the prefix argument to every helper call in this class, so all eight modeling
    /// commands and Takeoff share it.
    /// </summary>
    private const string Prefix = "[装饰] ";

    // 命令间记住常用默认值。
    private static double _floorThickness = 50, _floorTop,
                          _wallHeight = 3000, _wallFinishThickness = 20,
                          _openingWidth = 900, _openingHeight = 2100,
                          _ceilingThickness = 120, _ceilingTop = 3000,
                          _skirtingHeight = 120, _skirtingThickness = 15,
                          _partitionHeight = 3000, _partitionThickness = 100,
                          _doorWidth = 900, _doorHeight = 2100, _wallThickness = 200,
                          _windowWidth = 1500, _windowHeight = 1500,
                          _curtainHeight = 3600, _curtainThickness = 200;

    /// <summary>
    /// Read and written only by WallFinish; Partition keeps its own opening count in a local that
    /// starts at 0 on every call, so a wall opening count never carries over to partitions.
    /// </summary>
    private static int _openingCount;
    /// <summary>
    /// Starts at 0 and is only remembered by WallFinish; Partition always passes a sill of 0 to
    /// DistributeOpenings.
    /// </summary>
    private static double _openingSill;

    // ---------------- F1 楼地面 ----------------
    public static void FloorFinish(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "楼地面",
        (doc, ed) =>
        {
            // The dialog key matches the menu command name, and each numeric field is seeded from
            // its static field so it shows the last value. `using var` keeps the input open until
            // the end of the lambda, which is after Write.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_FLOOR", "楼地面参数",
                ParamField.Text("specification", "做法", "地砖"),
                ParamField.Number("thickness", "做法厚度", _floorThickness),
                ParamField.Number("top_elevation", "完成面标高", _floorTop),
                ParamField.Text("code", "构件编号", "DM1"));
            // Text fields fall back to fixed literals and are never stored, so specification and
            // code reset on each call. Numbers are written back to the statics as soon as they are
            // read, ahead of the geometry pick.
            var specification = input.Text("specification", "地砖");
            _floorThickness = input.Number("thickness", _floorThickness);
            _floorTop = input.Number("top_elevation", _floorTop);
            var code = input.Text("code", "DM1");
            // Unlike the axis pickers, POutline also takes the document. The outline is stored
            // with a top elevation and a thickness rather than a height.
            var outline = Model3DCommandHelpers.POutline(ed, doc, Prefix, "楼地面");
            var component = new Model3DComponent
            {
                Kind = "floor_finish", Code = code, Specification = specification,
                OutlinePoints = outline, TopElevation = _floorTop, Thickness = _floorThickness
            };
            // Write gets the kind spec for "floor_finish" and the same tag string that Takeoff
            // passes later.
            Model3DCommandHelpers.Write(doc, ed, Prefix, "楼地面", component,
                FitoutModelKinds.Find("floor_finish"), "CADQTO_FITOUT");
        });

    // ---------------- F2 墙面 ----------------
    // 门窗洞口写入构件清单 Openings。
    public static void WallFinish(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "墙面",
        (doc, ed) =>
        {
            // The "width" key carries the finish thickness. The opening fields describe one
            // repeated opening size that DistributeOpenings spreads along the wall.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_WALLF", "墙面饰面参数",
                ParamField.Text("specification", "做法", "乳胶漆"),
                ParamField.Number("height", "墙高", _wallHeight),
                ParamField.Number("width", "饰面厚", _wallFinishThickness),
                ParamField.Integer("opening_count", "门窗洞个数（0=不扣）", _openingCount, "个"),
                ParamField.Number("opening_width", "洞口宽", _openingWidth),
                ParamField.Number("opening_height", "洞口高", _openingHeight),
                ParamField.Number("opening_sill", "洞口窗台高（门=0）", _openingSill),
                ParamField.Text("code", "构件编号", "QM1"));
            var specification = input.Text("specification", "乳胶漆");
            _wallHeight = input.Number("height", _wallHeight);
            _wallFinishThickness = input.Number("width", _wallFinishThickness);
            // The opening count, size and sill all persist across calls, so a later wall starts
            // with the same openings unless the count is set back to 0.
            _openingCount = input.Integer("opening_count", _openingCount);
            _openingWidth = input.Number("opening_width", _openingWidth);
            _openingHeight = input.Number("opening_height", _openingHeight);
            _openingSill = input.Number("opening_sill", _openingSill);
            var code = input.Text("code", "QM1");
            // With requirePoint set, the user picks either an axis or a path. All three results go
            // onto the component, and the prompt asks for z at the wall base.
            var (start, end, polyline) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "墙面（z 取墙底）", requirePoint: true);
            var component = new Model3DComponent
            {
                Kind = "wall_finish", Code = code, Specification = specification,
                StartPoint = start, EndPoint = end, PathPoints = polyline,
                Height = _wallHeight, Width = _wallFinishThickness
            };
            // When the count is 0 or negative, Openings is left at whatever Model3DComponent
            // defaults to.
            if (_openingCount > 0)
            {
                // This runs after the initializer because DistributeOpenings reads
                // component.AxisLength, which depends on the start, end and path points set just
                // above.
                component.Openings = DistributeOpenings(component, _openingCount, _openingWidth, _openingHeight, _openingSill);
            }
            Model3DCommandHelpers.Write(doc, ed, Prefix, "墙面", component,
                FitoutModelKinds.Find("wall_finish"), "CADQTO_FITOUT");
        });

    // ---------------- F3 天棚 ----------------
    public static void CeilingFinish(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "天棚",
        (doc, ed) =>
        {
            // Follows the same pattern as the floor finish, but with its own remembered thickness
            // (default 120) and finished elevation (default 3000).
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_CEIL", "天棚参数",
                ParamField.Text("specification", "做法", "矿棉板"),
                ParamField.Number("thickness", "吊顶厚", _ceilingThickness),
                ParamField.Number("top_elevation", "完成面标高", _ceilingTop),
                ParamField.Text("code", "构件编号", "TP1"));
            var specification = input.Text("specification", "矿棉板");
            _ceilingThickness = input.Number("thickness", _ceilingThickness);
            _ceilingTop = input.Number("top_elevation", _ceilingTop);
            var code = input.Text("code", "TP1");
            var outline = Model3DCommandHelpers.POutline(ed, doc, Prefix, "天棚");
            var component = new Model3DComponent
            {
                Kind = "ceiling_finish", Code = code, Specification = specification,
                OutlinePoints = outline, TopElevation = _ceilingTop, Thickness = _ceilingThickness
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "天棚", component,
                FitoutModelKinds.Find("ceiling_finish"), "CADQTO_FITOUT");
        });

    // ---------------- F4 踢脚线 ----------------
    public static void Skirting(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "踢脚线",
        (doc, ed) =>
        {
            // As with the wall finish, the "width" key holds the thickness, which is stored in
            // Width.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_SKIRT", "踢脚线参数",
                ParamField.Number("height", "踢脚高", _skirtingHeight),
                ParamField.Number("width", "厚度", _skirtingThickness),
                ParamField.Text("specification", "材质", "地砖"),
                ParamField.Text("code", "构件编号", "TJ1"));
            _skirtingHeight = input.Number("height", _skirtingHeight);
            _skirtingThickness = input.Number("width", _skirtingThickness);
            var specification = input.Text("specification", "地砖");
            var code = input.Text("code", "TJ1");
            // Here z is taken at floor level, so the skirting rises Height from the picked points.
            var (start, end, polyline) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "踢脚（z 取地面）", requirePoint: true);
            var component = new Model3DComponent
            {
                Kind = "skirting", Code = code, Specification = specification,
                StartPoint = start, EndPoint = end, PathPoints = polyline,
                Height = _skirtingHeight, Width = _skirtingThickness
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "踢脚线", component,
                FitoutModelKinds.Find("skirting"), "CADQTO_FITOUT");
        });

    // ---------------- F5 隔断 ----------------
    public static void Partition(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "隔断",
        (doc, ed) =>
        {
            // The opening count is a literal 0 here, not a remembered field. The opening width and
            // height are seeded from WallFinish's last values.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_PART", "隔断参数",
                ParamField.Text("specification", "做法", "轻钢龙骨石膏板"),
                ParamField.Number("height", "高度", _partitionHeight),
                ParamField.Number("width", "厚度", _partitionThickness),
                ParamField.Integer("opening_count", "洞口个数（0=不扣）", 0, "个"),
                ParamField.Number("opening_width", "洞口宽", _openingWidth),
                ParamField.Number("opening_height", "洞口高", _openingHeight),
                ParamField.Text("code", "构件编号", "GD1"));
            var specification = input.Text("specification", "轻钢龙骨石膏板");
            _partitionHeight = input.Number("height", _partitionHeight);
            _partitionThickness = input.Number("width", _partitionThickness);
            // The opening values go into locals, so editing them here never changes the defaults
            // WallFinish offers.
            var openingCount = input.Integer("opening_count", 0);
            var openingWidth = input.Number("opening_width", _openingWidth);
            var openingHeight = input.Number("opening_height", _openingHeight);
            var code = input.Text("code", "GD1");
            var (start, end, polyline) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "隔断（z 取地面）", requirePoint: true);
            var component = new Model3DComponent
            {
                Kind = "partition", Code = code, Specification = specification,
                StartPoint = start, EndPoint = end, PathPoints = polyline,
                Height = _partitionHeight, Width = _partitionThickness
            };
            if (openingCount > 0)
            {
                // Partition openings always get a sill of 0, which means they start at the
                // partition's base.
                component.Openings = DistributeOpenings(component, openingCount, openingWidth, openingHeight, 0);
            }
            Model3DCommandHelpers.Write(doc, ed, Prefix, "隔断", component,
                FitoutModelKinds.Find("partition"), "CADQTO_FITOUT");
        });

    // ---------------- F6 门 ----------------
    public static void Door(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "门",
        (doc, ed) =>
        {
            // The "length" key holds the wall thickness, which ends up in Length. _wallThickness
            // is shared with Window, so setting it here changes the Window default too.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_DOOR", "门参数",
                ParamField.Text("specification", "材质", "木质门"),
                ParamField.Number("width", "门宽", _doorWidth),
                ParamField.Number("height", "门高", _doorHeight),
                ParamField.Number("length", "墙厚", _wallThickness),
                ParamField.Text("code", "构件编号", "M1"));
            var specification = input.Text("specification", "木质门");
            _doorWidth = input.Number("width", _doorWidth);
            _doorHeight = input.Number("height", _doorHeight);
            _wallThickness = input.Number("length", _wallThickness);
            var code = input.Text("code", "M1");
            // Only a single point is picked: its X and Y become the origin and its Z the base
            // elevation, which the prompt asks to be floor level.
            var anchor = Model3DCommandHelpers.PPoint(ed, Prefix, "门洞中心（z 取地面）");
            var component = new Model3DComponent
            {
                Kind = "door", Code = code, Specification = specification,
                OriginX = anchor.X, OriginY = anchor.Y, BaseElevation = anchor.Z,
                Width = _doorWidth, Height = _doorHeight, Length = _wallThickness
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "门", component,
                FitoutModelKinds.Find("door"), "CADQTO_FITOUT");
        });

    // ---------------- F7 窗 ----------------
    public static void Window(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "窗",
        (doc, ed) =>
        {
            // This dialog shares _wallThickness with Door, so each writes the other's next
            // default.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_WIN", "窗参数",
                ParamField.Text("specification", "材质", "断桥铝合金"),
                ParamField.Number("width", "窗宽", _windowWidth),
                ParamField.Number("height", "窗高", _windowHeight),
                ParamField.Number("length", "墙厚", _wallThickness),
                ParamField.Text("code", "构件编号", "C1"));
            var specification = input.Text("specification", "断桥铝合金");
            _windowWidth = input.Number("width", _windowWidth);
            _windowHeight = input.Number("height", _windowHeight);
            _wallThickness = input.Number("length", _wallThickness);
            var code = input.Text("code", "C1");
            // Unlike Door, the prompt asks for z at the sill elevation, so BaseElevation here is
            // the window sill and not the floor.
            var anchor = Model3DCommandHelpers.PPoint(ed, Prefix, "窗洞中心（z 取**窗台标高**）");
            var component = new Model3DComponent
            {
                Kind = "window", Code = code, Specification = specification,
                OriginX = anchor.X, OriginY = anchor.Y, BaseElevation = anchor.Z,
                Width = _windowWidth, Height = _windowHeight, Length = _wallThickness
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "窗", component,
                FitoutModelKinds.Find("window"), "CADQTO_FITOUT");
        });

    // ---------------- F8 幕墙 ----------------
    public static void CurtainWall(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "幕墙",
        (doc, ed) =>
        {
            // The "width" key is the thickness including framing, stored in Width like the other
            // axis-based kinds.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "ZS_M_CURTAIN", "幕墙参数",
                ParamField.Text("specification", "做法", "玻璃幕墙"),
                ParamField.Number("height", "幕墙高", _curtainHeight),
                ParamField.Number("width", "含龙骨厚", _curtainThickness),
                ParamField.Text("code", "构件编号", "MQ1"));
            var specification = input.Text("specification", "玻璃幕墙");
            _curtainHeight = input.Number("height", _curtainHeight);
            _curtainThickness = input.Number("width", _curtainThickness);
            var code = input.Text("code", "MQ1");
            var (start, end, polyline) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "幕墙（z 取底标高）", requirePoint: true);
            var component = new Model3DComponent
            {
                Kind = "curtain_wall", Code = code, Specification = specification,
                StartPoint = start, EndPoint = end, PathPoints = polyline,
                Height = _curtainHeight, Width = _curtainThickness
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "幕墙", component,
                FitoutModelKinds.Find("curtain_wall"), "CADQTO_FITOUT");
        });

    public static void Takeoff(FeatureContext context) => Model3DCommandHelpers.Run(context, Prefix, "模型算量", (doc, ed) =>
    {
        // The data directory is created first because the rules file and the CSV are both built
        // under it. Directory.CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(FitoutFeature.DataDir());
        // The loaded rule set is not used directly. Only its ModelItemFor method is passed to
        // Takeoff as the item lookup.
        var fallback = FitoutRuleSet.LoadOrCreate(Path.Combine(FitoutFeature.DataDir(), "rules.json"), null);
        // All fit-out kind specs are passed together, with the same tag that the modeling commands
        // write. The result goes to a CSV file in the data directory.
        Model3DCommandHelpers.Takeoff(doc, ed, Prefix, "装饰", FitoutModelKinds.Specs, fallback.ModelItemFor,
            "CADQTO_FITOUT", Path.Combine(FitoutFeature.DataDir(), "模型算量.csv"));
    });

    /// <summary>把 count 个门窗洞均匀摊在构件轴线上，避免全挤在起点导致端部被截断。</summary>
    private static List<Model3DOpening> DistributeOpenings(Model3DComponent component, int count,
        double width, double height, double sill)
    {
        // The list stays empty when the count, width or height is not positive, so an invalid size
        // adds no openings at all.
        var list = new List<Model3DOpening>();
        if (count <= 0 || width <= 0 || height <= 0)
        {
            return list;
        }

        // The axis is split into count equal segments, and each opening is centred in its own
        // segment.
        var axis = component.AxisLength;
        var stride = count > 0 ? axis / count : axis;
        // Example: axis 6000, count 3, width 900 gives a stride of 2000 and a margin of
        // (2000−900)/2 = 550, so the offsets are 550, 2550 and 4550.
        for (var i = 0; i < count; i++)
        {
            // If the width is larger than the stride, the margin goes negative and only the first
            // offset is clamped to 0. For example, axis 1000, count 2, width 900 gives offsets 0
            // and 300, and the two openings overlap. A zero-length axis puts every opening at
            // offset 0.
            list.Add(new Model3DOpening
            {
                Width = width, Height = height, SillElevation = sill,
                Offset = Math.Max(0, stride * i + (stride - width) / 2),
                Count = 1
            });
        }
        return list;
    }
}
