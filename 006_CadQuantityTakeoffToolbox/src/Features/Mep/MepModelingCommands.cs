/*
 * Defines eight MEP modeling commands and one model takeoff command, each wrapped in
 * Model3DCommandHelpers.Run. Each modeling command opens a parameter form through Input and reads
 * the values back from the returned object. It then asks the editor for either an axis or path
 * (pipe, duct, tray, cable) or a single point (equipment, valve, fixture, support), fills a
 * Model3DComponent, and hands it to Write along with the matching MepModelKinds entry. Static
 * fields hold the last-used sizes, the pipe specification and the cable count: each command seeds
 * its form with them and overwrites them with what it just read. Takeoff loads the MEP rule set
 * and passes MepModelKinds.Specs and rules.ModelItemFor to the shared takeoff helper, with a CSV
 * path inside MepFeature.DataDir().
 */
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// 机电（安装）专业 3D 参数化建模 / 模型算量命令：管道 / 风管 / 桥架 / 线缆 / 阀门 / 卫生器具 /
/// 支吊架 / 设备。每条命令先录入参数表，再取点或路径，生成构件并写入图纸。
/// </summary>
public static class MepModelingCommands
{
    /// <summary>
    /// Shared prefix string passed to every Model3DCommandHelpers call in this class.
    /// </summary>
    private const string Prefix = "[安装] ";

    /// <summary>
    /// These static fields are shared by all documents for the lifetime of the loaded class, so a
    /// value entered in one run becomes the next run's form default.
    /// </summary>
    private static double _pipeOuterDiameter = 114;
    private static double _pipeWallThickness = 4;
    private static string _pipeSpec = "DN100";
    private static double _ductWidth = 800;
    private static double _ductHeight = 320;
    private static double _trayWidth = 200;
    private static double _trayHeight = 100;
    private static double _cableDiameter = 20;
    /// <summary>
    /// Stored only after clamping with Math.Max, so it never drops below 1.
    /// </summary>
    private static int _cableCount = 1;
    private static double _equipmentWidth = 1200;
    private static double _equipmentLength = 800;
    private static double _equipmentHeight = 1500;
    /// <summary>
    /// One size drives the valve's width, length, height and diameter, and also the downward offset
    /// of its base elevation.
    /// </summary>
    private static double _valveSize = 240;
    private static double _fixtureWidth = 600;
    private static double _fixtureLength = 450;
    private static double _fixtureHeight = 800;
    private static double _supportWidth = 100;
    private static double _supportLength = 100;
    private static double _supportHeight = 600;

    public static void Pipe(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "管道", (doc, ed) =>
        {
            // The reads below look up the same field keys ("specification", "system", and so on),
            // so renaming a key means changing both the form field and its read.
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_PIPE", "管道参数",
                ParamField.Text("specification", "规格（DN）", _pipeSpec),
                ParamField.Choice("system", "所属系统", "给水(J)", "给水(J)", "排水(W)", "雨水(Y)", "消火栓(XH)", "喷淋(ZP)", "采暖(N)"),
                ParamField.Number("diameter", "外径", _pipeOuterDiameter, "mm"),
                ParamField.Number("wall_thickness", "壁厚（0=实心）", _pipeWallThickness, "mm"),
                ParamField.Text("code", "构件编号", "G1"));
            // The static defaults are overwritten here, before any point is picked, so the new
            // values are kept for the next run even if the later pick fails or is abandoned.
            _pipeSpec = p.Text("specification", _pipeSpec);
            // The system choice is held only in a local and is not remembered, so each run's form
            // starts at the first option again.
            var system = p.Choice("system", "给水/排水/雨水/消火栓/喷淋/采暖", "给水");
            _pipeOuterDiameter = p.Number("diameter", _pipeOuterDiameter);
            // The form labels 0 as a solid pipe, and the value is passed to the component
            // unchanged.
            _pipeWallThickness = p.Number("wall_thickness", _pipeWallThickness);
            var code = p.Text("code", "G1");
            // All three returned values (start, end and path) go onto the component as they are.
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "管道", true);
            var component = new Model3DComponent
            {
                Kind = "pipe", Code = code, Specification = _pipeSpec, System = system,
                StartPoint = start, EndPoint = end, PathPoints = path,
                Diameter = _pipeOuterDiameter, WallThickness = _pipeWallThickness,
            };
            // Find is given the same string as Kind above, and every command in this class follows
            // that pattern.
            Model3DCommandHelpers.Write(doc, ed, Prefix, "管道", component, MepModelKinds.Find("pipe"), "CADQTO_MEP");
        });
    }

    public static void Duct(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "风管", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_DUCT", "风管参数",
                ParamField.Number("width", "风管宽", _ductWidth, "mm"),
                ParamField.Number("height", "风管高", _ductHeight, "mm"),
                ParamField.Choice("system", "所属系统", "通风(P)", "通风(P)", "空调(K)", "防排烟(PY)"),
                ParamField.Text("code", "构件编号", "F1"));
            _ductWidth = p.Number("width", _ductWidth);
            _ductHeight = p.Number("height", _ductHeight);
            // As with the pipe, the system stays local and only the two sizes are remembered.
            var system = p.Choice("system", "通风/空调/防排烟", "通风");
            var code = p.Text("code", "F1");
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "风管", true);
            var component = new Model3DComponent
            {
                Kind = "duct", Code = code, System = system,
                Specification = $"{Model3DJson.N(_ductWidth)}x{Model3DJson.N(_ductHeight)}",
                StartPoint = start, EndPoint = end, PathPoints = path, Width = _ductWidth, Height = _ductHeight,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "风管", component, MepModelKinds.Find("duct"), "CADQTO_MEP");
        });
    }

    public static void CableTray(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "桥架", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_TRAY", "桥架参数",
                ParamField.Number("width", "桥架宽", _trayWidth, "mm"),
                ParamField.Number("height", "桥架高", _trayHeight, "mm"),
                ParamField.Text("specification", "规格", string.Empty),
                ParamField.Choice("system", "所属系统", "动力(DL)", "动力(DL)", "照明(ZM)", "弱电(RD)"),
                ParamField.Text("code", "构件编号", "QJ1"));
            // Width and height must be read before the specification, because the specification
            // read's second argument is built from them.
            _trayWidth = p.Number("width", _trayWidth);
            _trayHeight = p.Number("height", _trayHeight);
            // The form field starts empty, and the second argument is the derived size string; for
            // example, 200 and 100 give the N-formatted 200, then "x", then 100.
            var spec = p.Text("specification", $"{Model3DJson.N(_trayWidth)}x{Model3DJson.N(_trayHeight)}");
            var system = p.Choice("system", "动力/照明/弱电", "动力");
            var code = p.Text("code", "QJ1");
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "桥架", true);
            var component = new Model3DComponent
            {
                Kind = "cable_tray", Code = code, Specification = spec, System = system,
                StartPoint = start, EndPoint = end, PathPoints = path, Width = _trayWidth, Height = _trayHeight,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "桥架", component,
                MepModelKinds.Find("cable_tray"), "CADQTO_MEP");
        });
    }

    public static void Cable(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "线缆", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_CABLE", "线缆参数",
                ParamField.Number("diameter", "线缆外径", _cableDiameter, "mm"),
                ParamField.Integer("quantity", "同路径根数", _cableCount, "根"),
                ParamField.Text("specification", "规格（如 YJV-4×25）", string.Empty),
                ParamField.Choice("system", "所属系统", "照明(ZM)", "动力(DL)", "照明(ZM)", "弱电(RD)"),
                ParamField.Text("code", "构件编号", "L1"));
            _cableDiameter = p.Number("diameter", _cableDiameter);
            // An entry of 0 or -3 becomes 1, and the clamped value is the one stored as the next
            // default.
            _cableCount = Math.Max(1, p.Integer("quantity", _cableCount));
            // Unlike the tray, there is no derived fallback here, only an empty string.
            var spec = p.Text("specification", string.Empty);
            var system = p.Choice("system", "动力/照明/弱电", "照明");
            var code = p.Text("code", "L1");
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "线缆", true);
            var component = new Model3DComponent
            {
                Kind = "cable", Code = code, Specification = spec, System = system,
                StartPoint = start, EndPoint = end, PathPoints = path,
                Diameter = _cableDiameter, Quantity = _cableCount,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "线缆", component, MepModelKinds.Find("cable"), "CADQTO_MEP");
        });
    }

    public static void Equipment(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "设备", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_EQUIP", "设备参数",
                ParamField.Text("specification", "设备名称", "空调机组"),
                ParamField.Number("width", "长（X）", _equipmentWidth, "mm"),
                ParamField.Number("length", "宽（Y）", _equipmentLength, "mm"),
                ParamField.Number("height", "高", _equipmentHeight, "mm"),
                ParamField.Integer("quantity", "数量", 1, "台"),
                ParamField.Text("system", "所属系统（给水/通风/空调…）", "通风"),
                ParamField.Text("code", "构件编号", "SB1"));
            var spec = p.Text("specification", "空调机组");
            _equipmentWidth = p.Number("width", _equipmentWidth);
            _equipmentLength = p.Number("length", _equipmentLength);
            _equipmentHeight = p.Number("height", _equipmentHeight);
            // Quantity is clamped to at least 1, but unlike the sizes it is not stored in a field,
            // so the form always reopens at 1.
            var quantity = Math.Max(1, p.Integer("quantity", 1));
            // Here the system is free text rather than a choice.
            var system = p.Text("system", "通风");
            var code = p.Text("code", "SB1");
            // A single point replaces the axis pick: its X and Y become the origin and its Z is
            // used directly as the base elevation.
            var origin = Model3DCommandHelpers.PPoint(ed, Prefix, "设备中心点");
            var component = new Model3DComponent
            {
                Kind = "equipment", Code = code, Specification = spec, System = system,
                OriginX = origin.X, OriginY = origin.Y, BaseElevation = origin.Z,
                Width = _equipmentWidth, Length = _equipmentLength, Height = _equipmentHeight, Quantity = quantity,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "设备", component,
                MepModelKinds.Find("equipment"), "CADQTO_MEP");
        });
    }

    public static void Valve(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "阀门", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_VALVE", "阀门参数",
                ParamField.Text("specification", "规格（DN）", "DN100"),
                ParamField.Number("length", "占管长度", _valveSize, "mm"),
                ParamField.Text("host_code", "所属管道编号（可空）", string.Empty),
                ParamField.Choice("system", "所属系统（跟随管道=不填）", "跟随", "跟随", "给水", "排水", "雨水",
                    "消火栓", "喷淋", "采暖"),
                ParamField.Integer("quantity", "数量", 1, "个"),
                ParamField.Text("code", "构件编号", "FM1"));
            var spec = p.Text("specification", "DN100");
            // Only the length is remembered; the specification and quantity restart from their
            // fixed defaults.
            _valveSize = p.Number("length", _valveSize);
            var host = p.Text("host_code", string.Empty);
            var system = p.Choice("system", "跟随/给水/排水/雨水/消火栓/喷淋/采暖", "跟随");
            var quantity = Math.Max(1, p.Integer("quantity", 1));
            var code = p.Text("code", "FM1");
            var position = Model3DCommandHelpers.PPoint(ed, Prefix, "阀门位置");
            var component = new Model3DComponent
            {
                Kind = "valve", Code = code, Specification = spec,
                OriginX = position.X, OriginY = position.Y, BaseElevation = position.Z - _valveSize / 2,
                Width = _valveSize, Length = _valveSize, Height = _valveSize, Diameter = _valveSize,
                Quantity = quantity, HostCode = host,
                System = system == "跟随" ? string.Empty : system,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "阀门", component, MepModelKinds.Find("valve"), "CADQTO_MEP");
        });
    }

    public static void SanitaryFixture(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "卫生器具", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_FIXTURE", "卫生器具参数",
                ParamField.Text("specification", "器具类型", "洗脸盆"),
                ParamField.Number("width", "长（X）", _fixtureWidth, "mm"),
                ParamField.Number("length", "宽（Y）", _fixtureLength, "mm"),
                ParamField.Number("height", "高", _fixtureHeight, "mm"),
                ParamField.Text("system", "所属系统（给水/排水）", "给水"),
                ParamField.Text("code", "构件编号", "JJ1"));
            var spec = p.Text("specification", "洗脸盆");
            _fixtureWidth = p.Number("width", _fixtureWidth);
            _fixtureLength = p.Number("length", _fixtureLength);
            _fixtureHeight = p.Number("height", _fixtureHeight);
            var system = p.Text("system", "给水");
            var code = p.Text("code", "JJ1");
            var origin = Model3DCommandHelpers.PPoint(ed, Prefix, "器具位置");
            var component = new Model3DComponent
            {
                Kind = "sanitary_fixture", Code = code, Specification = spec, System = system,
                OriginX = origin.X, OriginY = origin.Y, BaseElevation = origin.Z,
                Width = _fixtureWidth, Length = _fixtureLength, Height = _fixtureHeight,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "卫生器具", component,
                MepModelKinds.Find("sanitary_fixture"), "CADQTO_MEP");
        });
    }

    public static void Support(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "支吊架", (doc, ed) =>
        {
            using var p = Model3DCommandHelpers.Input(context, Prefix, "AZ_M_SUPPORT", "支吊架参数",
                ParamField.Number("width", "长（X）", _supportWidth, "mm"),
                ParamField.Number("length", "宽（Y）", _supportLength, "mm"),
                ParamField.Number("height", "高", _supportHeight, "mm"),
                ParamField.Integer("quantity", "数量", 1, "个"),
                ParamField.Text("code", "构件编号", "ZJ1"));
            _supportWidth = p.Number("width", _supportWidth);
            _supportLength = p.Number("length", _supportLength);
            _supportHeight = p.Number("height", _supportHeight);
            var quantity = Math.Max(1, p.Integer("quantity", 1));
            var code = p.Text("code", "ZJ1");
            // As with equipment and fixtures, the picked Z becomes the base elevation without any
            // offset.
            var position = Model3DCommandHelpers.PPoint(ed, Prefix, "支架位置");
            var component = new Model3DComponent
            {
                Kind = "support", Code = code,
                OriginX = position.X, OriginY = position.Y, BaseElevation = position.Z,
                Width = _supportWidth, Length = _supportLength, Height = _supportHeight, Quantity = quantity,
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "支吊架", component, MepModelKinds.Find("support"), "CADQTO_MEP");
        });
    }

    /// <summary>机电专业「模型算量」：按规则汇总 3D 建模产物并输出 CSV。</summary>
    public static void Takeoff(FeatureContext context)
    {
        Model3DCommandHelpers.Run(context, Prefix, "模型算量", (doc, ed) =>
        {
            // Both the rules file and the CSV live in DataDir(), so the folder is created first;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(MepFeature.DataDir());
            // The cast gives the null argument a type, which fixes which LoadOrCreate overload it
            // binds to.
            var rules = MepRuleSet.LoadOrCreate(Path.Combine(MepFeature.DataDir(), "rules.json"), (List<string>?)null);
            // rules.ModelItemFor is passed as a method group for the helper to call, and the
            // "CADQTO_MEP" string here matches the one given to every Write above.
            Model3DCommandHelpers.Takeoff(doc, ed, Prefix, "安装", MepModelKinds.Specs,
                rules.ModelItemFor, "CADQTO_MEP", Path.Combine(MepFeature.DataDir(), "模型算量.csv"));
        });
    }
}
