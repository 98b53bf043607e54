/*
 * Each public command here builds one bridge, tunnel or culvert component by the same sequence:
 * Run wraps the work and supplies the document and editor, Input shows a parameter dialog, the
 * values are read back, a Model3DComponent is filled in, and Write stores it with the descriptor
 * that MunicipalModelKinds.Find returns for the same kind string, always under "CADQTO_MUNICIPAL".
 * Piles, piers, bearings, portals and headwalls are placed at origin 0,0 with base elevation 0 and
 * pick no points. Pier caps, girders, parapets, expansion joints, inverts, arch culverts and the
 * two tunnel lining layers instead ask for an axis through PAxisOrPath with requireAxis set to
 * true. AxisMember and RingLayer hold the shared flow for strip members and ring layers, so those
 * commands differ only in shortcut, title, kind and defaults.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 桥梁、隧道、涵洞构件建模。
/// </summary>
public static class MunicipalBridgeModeling
{
    /// <summary>
    /// Passed as the tag to every Run, Input, PAxisOrPath and Write call, so all commands in this
    /// class share one prefix.
    /// </summary>
    private const string Prefix = "[市政]";

    /// <summary>1.桥梁桩基：圆柱桩。</summary>
    public static void BridgePile(FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "桥梁桩基", (doc, ed) =>
        {
            // The using declaration keeps the parameter set alive until the end of the lambda,
            // after Write. Each later read repeats the field's default as its fallback, so
            // changing a default means editing both places.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_QPILE", "桥梁桩基参数",
                ParamField.Number("diameter", "桩径", 1200, "mm"),
                ParamField.Number("height", "桩长", 25000, "mm"),
                ParamField.Integer("quantity", "根数", 1, "根"),
                ParamField.Text("specification", "规格", "钻孔灌注桩 φ1200"),
                ParamField.Text("code", "构件编号", "QZ1"));
            // Only the diameter and height read from the parameter set are used; a missing value
            // falls back to 1200 and 25000.
            double d = ps.Number("diameter", 1200), h = ps.Number("height", 25000);
            // Quantity is read as an integer, separate from the number fields, and its fallback is
            // 1.
            int q = ps.Integer("quantity", 1);
            // The diameter fills Width and Length as well as Diameter, so the round pile gets a
            // square d×d footprint. For example, 1200 gives Width 1200 and Length 1200.
            var part = new Model3DComponent
            {
                Kind = "bridge_pile", Code = ps.Text("code", "QZ1"), Specification = ps.Text("specification", "钻孔灌注桩 φ1200"),
                OriginX = 0, OriginY = 0, BaseElevation = 0, Diameter = d, Height = h, Width = d, Length = d, Quantity = q, SectionShape = "circle",
            };
            // The string passed to Find must match the Kind set above; a mismatch would pair the
            // part with another kind's descriptor.
            Model3DCommandHelpers.Write(doc, ed, Prefix, "桥梁桩基", part, MunicipalModelKinds.Find("bridge_pile"), "CADQTO_MUNICIPAL");
        });

    /// <summary>2.桥墩：单墩，矩形实心墩。</summary>
    public static void Pier(FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "桥墩", (doc, ed) =>
        {
            // Width runs across the bridge and length along it; the pier has no quantity field.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_PIER", "桥墩参数",
                ParamField.Number("width", "横向宽", 1800, "mm"),
                ParamField.Number("length", "顺桥向长", 1600, "mm"),
                ParamField.Number("height", "墩高", 8000, "mm"),
                ParamField.Text("specification", "截面形式", "矩形实心墩"),
                ParamField.Text("code", "构件编号", "QD1"));
            // No Quantity is assigned here, so the part keeps whatever Model3DComponent defaults
            // to; SectionShape is set to "rectangle".
            var part = new Model3DComponent
            {
                Kind = "pier", Code = ps.Text("code", "QD1"), Specification = ps.Text("specification", "矩形实心墩"),
                OriginX = 0, OriginY = 0, BaseElevation = 0,
                Width = ps.Number("width", 1800), Length = ps.Number("length", 1600), Height = ps.Number("height", 8000), SectionShape = "rectangle",
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "桥墩", part, MunicipalModelKinds.Find("pier"), "CADQTO_MUNICIPAL");
        });

    /// <summary>3.盖梁：沿墩中心线的条形梁。</summary>
    public static void PierCap(FeatureContext context) =>
        AxisMember(context, "SZ_M_PCAP", "盖梁", "pier_cap", "GL1",
            ["width（横桥向宽）", "height（梁高）"], 2400, 1600, "盖梁");

    /// <summary>4.梁体：沿桥跨方向的条形梁。</summary>
    public static void Girder(FeatureContext context) =>
        AxisMember(context, "SZ_M_GIRDER", "梁体", "girder", "LT1",
            ["width（梁宽/翼缘宽）", "height（梁高）"], 2400, 1800, "预制小箱梁");

    /// <summary>7.桥梁护栏：沿桥面边线的条形护栏。</summary>
    public static void BridgeParapet(FeatureContext context) =>
        AxisMember(context, "SZ_M_BPARA", "桥梁护栏", "bridge_parapet", "HL1",
            ["width（护栏厚）", "height（护栏高）"], 400, 1100, "防撞护栏");

    /// <summary>6.伸缩缝：沿伸缩缝线。</summary>
    public static void ExpansionJoint(FeatureContext context) =>
        AxisMember(context, "SZ_M_EJOINT", "伸缩缝", "expansion_joint", "SSF1",
            ["width（缝宽）", "height（安装深度）"], 80, 300, "模数式伸缩缝 80 型");

    /// <summary>5.支座。</summary>
    public static void Bearing(FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "支座", (doc, ed) =>
        {
            // The bearing takes a quantity like the pile does, with a fallback of 1.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_BEARING", "支座参数",
                ParamField.Number("width", "支座宽", 400, "mm"),
                ParamField.Number("length", "支座长", 500, "mm"),
                ParamField.Number("height", "支座高", 120, "mm"),
                ParamField.Integer("quantity", "数量", 1, "个"),
                ParamField.Text("specification", "规格", "板式橡胶支座 GYZ400×500"),
                ParamField.Text("code", "构件编号", "ZZ1"));
            // Unlike the pier, no SectionShape is set, although Width, Length and Height are all
            // given.
            var part = new Model3DComponent
            {
                Kind = "bearing", Code = ps.Text("code", "ZZ1"), Specification = ps.Text("specification", "板式橡胶支座 GYZ400×500"),
                OriginX = 0, OriginY = 0, BaseElevation = 0,
                Width = ps.Number("width", 400), Length = ps.Number("length", 500), Height = ps.Number("height", 120), Quantity = ps.Integer("quantity", 1),
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "支座", part, MunicipalModelKinds.Find("bearing"), "CADQTO_MUNICIPAL");
        });

    /// <summary>1.洞门：端墙式洞门墙体。</summary>
    public static void TunnelPortal(FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "洞门", (doc, ed) =>
        {
            // The portal wall's depth is a thickness field, not a length.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_TPORTAL", "洞门参数",
                ParamField.Number("width", "洞门宽", 12000, "mm"),
                ParamField.Number("height", "洞门高", 9000, "mm"),
                ParamField.Number("thickness", "墙厚", 800, "mm"),
                ParamField.Text("specification", "形式", "端墙式洞门"),
                ParamField.Text("code", "构件编号", "DM1"));
            // The value goes to Thickness and Length stays unset; width and height give the face
            // of the end wall.
            var part = new Model3DComponent
            {
                Kind = "tunnel_portal", Code = ps.Text("code", "DM1"), Specification = ps.Text("specification", "端墙式洞门"),
                OriginX = 0, OriginY = 0, BaseElevation = 0,
                Width = ps.Number("width", 12000), Height = ps.Number("height", 9000), Thickness = ps.Number("thickness", 800),
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "洞门", part, MunicipalModelKinds.Find("tunnel_portal"), "CADQTO_MUNICIPAL");
        });

    /// <summary>3.二衬：沿隧道轴线的圆筒。</summary>
    public static void TunnelLining(FeatureContext context) =>
        RingLayer(context, "SZ_M_TLINING", "二衬", "tunnel_lining", "C30 钢筋混凝土二衬", 600, "EC1");

    /// <summary>2.初支：沿隧道轴线的圆筒。</summary>
    public static void TunnelSupport(FeatureContext context) =>
        RingLayer(context, "SZ_M_TSUP", "初支", "tunnel_support", "喷射混凝土初支", 250, "CZ1");

    /// <summary>4.仰拱：沿隧道轴线的条形块。</summary>
    public static void TunnelInvert(FeatureContext context) =>
        AxisMember(context, "SZ_M_TINVERT", "仰拱", "tunnel_invert", "YG1",
            ["width（仰拱宽）", "height（仰拱厚）"], 11000, 600, "C30 仰拱");

    /// <summary>1.拱涵：沿涵轴线的拱形截面。</summary>
    public static void ArchCulvert(FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "拱涵", (doc, ed) =>
        {
            // The width is the clear span, and the height is the clear height including the arch;
            // the wall thickness is entered separately.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_ACULV", "拱涵参数",
                ParamField.Number("width", "净跨", 3000, "mm"),
                ParamField.Number("height", "净高（含拱）", 3500, "mm"),
                ParamField.Number("wall_thickness", "壁厚", 400, "mm"),
                ParamField.Text("specification", "规格", "拱涵 3000×3500"),
                ParamField.Text("code", "构件编号", "GH1"));
            // The code is read before the axis is picked, and the remaining values are read inside
            // the initializer afterwards; ps is still in scope at that point.
            string code = ps.Text("code", "GH1");
            // The call returns a start point, an end point and a path point list, which go
            // straight into the part in place of an origin.
            var (s, e, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "拱涵", requireAxis: true);
            // The culvert's dimensions plus SectionShape "arch" describe its cross-section, and
            // its run comes from the picked axis.
            var part = new Model3DComponent
            {
                Kind = "arch_culvert", Code = code, Specification = ps.Text("specification", "拱涵 3000×3500"),
                StartPoint = s, EndPoint = e, PathPoints = path,
                Width = ps.Number("width", 3000), Height = ps.Number("height", 3500), WallThickness = ps.Number("wall_thickness", 400), SectionShape = "arch",
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "拱涵", part, MunicipalModelKinds.Find("arch_culvert"), "CADQTO_MUNICIPAL");
        });

    /// <summary>2.涵洞洞口：洞口墙体块。</summary>
    public static void CulvertHeadwall(FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "涵洞洞口", (doc, ed) =>
        {
            // The quantity default of 2 differs from the other quantity fields.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_CHEAD", "涵洞洞口参数",
                ParamField.Number("width", "洞口宽", 6000, "mm"),
                ParamField.Number("height", "洞口高", 4000, "mm"),
                ParamField.Number("thickness", "端墙厚", 400, "mm"),
                ParamField.Integer("quantity", "处数", 2, "座"),
                ParamField.Text("specification", "形式", "一字墙 + 锥坡"),
                ParamField.Text("code", "构件编号", "HD1"));
            // Quantity goes with Width, Height and Thickness, so one part can stand for several
            // identical openings.
            var part = new Model3DComponent
            {
                Kind = "culvert_headwall", Code = ps.Text("code", "HD1"), Specification = ps.Text("specification", "一字墙 + 锥坡"),
                OriginX = 0, OriginY = 0, BaseElevation = 0,
                Width = ps.Number("width", 6000), Height = ps.Number("height", 4000), Thickness = ps.Number("thickness", 400), Quantity = ps.Integer("quantity", 2),
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "涵洞洞口", part, MunicipalModelKinds.Find("culvert_headwall"), "CADQTO_MUNICIPAL");
        });

    /// <summary>沿轴线生成的条形构件通用流程。</summary>
    private static void AxisMember(FeatureContext context, string shortcut, string title, string kind, string defaultCode,
        string[] labelHints, double defaultWidth, double defaultHeight, string defaultSpec) =>
        Model3DCommandHelpers.Run(context, Prefix, title, (doc, ed) =>
        {
            // labelHints supplies the labels for the width and height fields and must hold at
            // least two entries. Every caller passes exactly two, for example "width（梁高）" style
            // hints such as "width（横桥向宽）" and "height（梁高）".
            using var ps = Model3DCommandHelpers.Input(context, Prefix, shortcut, title + "参数",
                ParamField.Number("width", labelHints[0], defaultWidth, "mm"),
                ParamField.Number("height", labelHints[1], defaultHeight, "mm"),
                ParamField.Text("specification", "规格", defaultSpec),
                ParamField.Text("code", "构件编号", defaultCode));
            // The code is read before the axis prompt, as in ArchCulvert.
            string code = ps.Text("code", defaultCode);
            // requireAxis is true for every axis-based command here.
            var (s, e, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, title, requireAxis: true);
            // Only Width and Height describe the section; no Length or origin is set, so the
            // member's extent is carried by StartPoint, EndPoint and PathPoints. For example,
            // PierCap with no edits gives a 2400 by 1600 section.
            var part = new Model3DComponent
            {
                Kind = kind, Code = code, Specification = ps.Text("specification", defaultSpec), StartPoint = s, EndPoint = e, PathPoints = path,
                Width = ps.Number("width", defaultWidth), Height = ps.Number("height", defaultHeight),
            };
            // The kind string from the caller drives both Kind and this lookup, so each wrapper
            // only needs to pass it once.
            Model3DCommandHelpers.Write(doc, ed, Prefix, title, part, MunicipalModelKinds.Find(kind), "CADQTO_MUNICIPAL");
        });

    /// <summary>沿轴线的圆筒层（初支/二衬）通用流程。</summary>
    private static void RingLayer(FeatureContext context, string shortcut, string title, string kind,
        string defaultSpec, double defaultThickness, string defaultCode) =>
        Model3DCommandHelpers.Run(context, Prefix, title, (doc, ed) =>
        {
            // The outer diameter default is always 11000, and only the thickness differs between
            // callers. TunnelSupport passes 250 and TunnelLining passes 600.
            using var ps = Model3DCommandHelpers.Input(context, Prefix, shortcut, title + "参数",
                ParamField.Number("diameter", "外径（跨度）", 11000, "mm"),
                ParamField.Number("wall_thickness", "衬砌厚", defaultThickness, "mm"),
                ParamField.Text("specification", "规格", defaultSpec),
                ParamField.Text("code", "构件编号", defaultCode));
            // The code is read first, and the other values are read after the axis pick.
            string code = ps.Text("code", defaultCode);
            var (s, e, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, title, requireAxis: true);
            // Ring layers set Diameter and WallThickness with shape "circle" instead of Width and
            // Height. For example, the default lining is an 11000 outer diameter with a 600 wall.
            var part = new Model3DComponent
            {
                Kind = kind, Code = code, Specification = ps.Text("specification", defaultSpec), StartPoint = s, EndPoint = e, PathPoints = path,
                Diameter = ps.Number("diameter", 11000), WallThickness = ps.Number("wall_thickness", defaultThickness), SectionShape = "circle",
            };
            // Write receives the same title used for Run and Input.
            Model3DCommandHelpers.Write(doc, ed, Prefix, title, part, MunicipalModelKinds.Find(kind), "CADQTO_MUNICIPAL");
        });
}
