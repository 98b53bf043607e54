/*
 * Builds parametric 3D members for bridges, tunnels and culverts, with one public command per
 * member type. Every command runs inside Model3DCommandHelpers.Run and opens a parameter form
 * through Input. It then reads each value back with the same default the form declares, fills a
 * Model3DComponent and passes it to Write. Write also gets the kind definition from
 * MunicipalModelKinds.Find and the "CADQTO_MUNICIPAL" tag. Point members (piles, piers, bearings,
 * portals, headwalls) sit at origin 0,0 with base elevation 0. Line members go through AxisMember
 * or RingLayer, which take a start and end point or a path from PAxisOrPath.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>桥梁工程 / 隧道工程 / 涵洞工程的 3D 构件建模。</summary>
public static class MunicipalBridgeModeling
{
    /// <summary>
    /// Passed to every helper call as the message prefix; the earthwork commands use the same text
    /// plus a trailing space.
    /// </summary>
    private const string Prefix = "[市政]";

    // ------------------------------------------------------------------ 桥梁工程

    public static void BridgePile(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "桥梁桩基", (doc, ed) =>
        {
            // The read calls below look up these same keys and repeat these defaults, so a key or
            // default changed here must be changed there too.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_QPILE", "桥梁桩基参数",
                ParamField.Number("diameter", "桩径", 1200, "mm"),
                ParamField.Number("height", "桩长", 25000, "mm"),
                ParamField.Integer("quantity", "根数", 1, "根"),
                ParamField.Text("specification", "规格", "钻孔灌注桩 φ1200"),
                ParamField.Text("code", "构件编号", "QZ1"));
            // Diameter is read once and reused for Width and Length, so the circular pile gets a
            // square plan extent equal to its diameter, e.g. 1200 × 1200 mm with the defaults.
            var diameter = input.Number("diameter", 1200);
            // Origin and base elevation are fixed at 0, so the pile is placed at the drawing
            // origin; only the axis-based members take picked points.
            var component = new Model3DComponent
            {
                Kind = "bridge_pile",
                Code = input.Text("code", "QZ1"),
                Specification = input.Text("specification", "钻孔灌注桩 φ1200"),
                OriginX = 0,
                OriginY = 0,
                BaseElevation = 0,
                Diameter = diameter,
                Height = input.Number("height", 25000),
                Width = diameter,
                Length = diameter,
                Quantity = input.Integer("quantity", 1),
                SectionShape = "circle",
            };
            // The string given to Find must equal Kind above ("bridge_pile") so the component and
            // its kind definition agree.
            Model3DCommandHelpers.Write(doc, ed, Prefix, "桥梁桩基", component,
                MunicipalModelKinds.Find("bridge_pile"), "CADQTO_MUNICIPAL");
        });

    /// <summary>
    /// Rectangular pier: per the form labels, Width is the transverse size and Length the size
    /// along the bridge; the section shape is always "rectangle".
    /// </summary>
    public static void Pier(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "桥墩", (doc, ed) =>
        {
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_PIER", "桥墩参数",
                ParamField.Number("width", "横向宽", 1800, "mm"),
                ParamField.Number("length", "顺桥向长", 1600, "mm"),
                ParamField.Number("height", "墩高", 8000, "mm"),
                ParamField.Text("specification", "截面形式", "矩形实心墩"),
                ParamField.Text("code", "构件编号", "QD1"));
            var component = new Model3DComponent
            {
                Kind = "pier",
                Code = input.Text("code", "QD1"),
                Specification = input.Text("specification", "矩形实心墩"),
                OriginX = 0,
                OriginY = 0,
                BaseElevation = 0,
                Width = input.Number("width", 1800),
                Length = input.Number("length", 1600),
                Height = input.Number("height", 8000),
                SectionShape = "rectangle",
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "桥墩", component,
                MunicipalModelKinds.Find("pier"), "CADQTO_MUNICIPAL");
        });

    /// <summary>盖梁 — 沿横桥方向的轴线构件。</summary>
    public static void PierCap(PluginKit.FeatureContext context) =>
        AxisMember(context, "SZ_M_PCAP", "盖梁", "pier_cap", "GL1",
            labelHints: new[] { "width（横桥向宽）", "height（梁高）" }, defaultWidth: 2400, defaultHeight: 1600, defaultSpec: "盖梁");

    /// <summary>
    /// Like PierCap, this is a thin wrapper: AxisMember supplies the form, axis picking and
    /// writing, and labelHints only relabels the width and height fields.
    /// </summary>
    public static void Girder(PluginKit.FeatureContext context) =>
        AxisMember(context, "SZ_M_GIRDER", "梁体", "girder", "LT1",
            labelHints: new[] { "width（梁宽/翼缘宽）", "height（梁高）" }, defaultWidth: 2400, defaultHeight: 1800, defaultSpec: "预制小箱梁");

    /// <summary>
    /// Width here holds the parapet thickness and Height its height, per the labels; the defaults
    /// are 400 × 1100 mm.
    /// </summary>
    public static void BridgeParapet(PluginKit.FeatureContext context) =>
        AxisMember(context, "SZ_M_BPARA", "桥梁护栏", "bridge_parapet", "HL1",
            labelHints: new[] { "width（护栏厚）", "height（护栏高）" }, defaultWidth: 400, defaultHeight: 1100, defaultSpec: "防撞护栏");

    /// <summary>
    /// Gap width (80 mm) and installation depth (300 mm) are stored in the same Width and Height
    /// fields every axis member uses.
    /// </summary>
    public static void ExpansionJoint(PluginKit.FeatureContext context) =>
        AxisMember(context, "SZ_M_EJOINT", "伸缩缝", "expansion_joint", "SSF1",
            labelHints: new[] { "width（缝宽）", "height（安装深度）" }, defaultWidth: 80, defaultHeight: 300, defaultSpec: "模数式伸缩缝 80 型");

    /// <summary>
    /// Placed as a block at the origin with a count; the default size 400 × 500 × 120 mm matches
    /// the default specification text GYZ400×500.
    /// </summary>
    public static void Bearing(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "支座", (doc, ed) =>
        {
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_BEARING", "支座参数",
                ParamField.Number("width", "支座宽", 400, "mm"),
                ParamField.Number("length", "支座长", 500, "mm"),
                ParamField.Number("height", "支座高", 120, "mm"),
                ParamField.Integer("quantity", "数量", 1, "个"),
                ParamField.Text("specification", "规格", "板式橡胶支座 GYZ400×500"),
                ParamField.Text("code", "构件编号", "ZZ1"));
            var component = new Model3DComponent
            {
                Kind = "bearing",
                Code = input.Text("code", "ZZ1"),
                Specification = input.Text("specification", "板式橡胶支座 GYZ400×500"),
                OriginX = 0,
                OriginY = 0,
                BaseElevation = 0,
                Width = input.Number("width", 400),
                Length = input.Number("length", 500),
                Height = input.Number("height", 120),
                Quantity = input.Integer("quantity", 1),
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "支座", component,
                MunicipalModelKinds.Find("bearing"), "CADQTO_MUNICIPAL");
        });

    // ------------------------------------------------------------------ 隧道工程

    public static void TunnelPortal(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "洞门", (doc, ed) =>
        {
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_TPORTAL", "洞门参数",
                ParamField.Number("width", "洞门宽", 12000, "mm"),
                ParamField.Number("height", "洞门高", 9000, "mm"),
                ParamField.Number("thickness", "墙厚", 800, "mm"),
                ParamField.Text("specification", "形式", "端墙式洞门"),
                ParamField.Text("code", "构件编号", "DM1"));
            // The end-wall thickness goes in Thickness and, as the section's depth, in Length;
            // defaults are 12000 mm wide and 9000 mm high.
            var component = new Model3DComponent
            {
                Kind = "tunnel_portal",
                Code = input.Text("code", "DM1"),
                Specification = input.Text("specification", "端墙式洞门"),
                OriginX = 0,
                OriginY = 0,
                BaseElevation = 0,
                Width = input.Number("width", 12000),
                Height = input.Number("height", 9000),
                Thickness = input.Number("thickness", 800),
                Length = input.Number("thickness", 800),
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "洞门", component,
                MunicipalModelKinds.Find("tunnel_portal"), "CADQTO_MUNICIPAL");
        });

    /// <summary>二次衬砌 — 沿线路的圆形衬砌层。</summary>
    public static void TunnelLining(PluginKit.FeatureContext context) =>
        RingLayer(context, "SZ_M_TLINING", "二衬", "tunnel_lining", "C30 钢筋混凝土二衬", 600, "EC1");

    /// <summary>
    /// Shares RingLayer with TunnelLining. Only the shortcut, kind, specification, code and default
    /// wall thickness differ (250 mm here, 600 mm there); the 11000 mm diameter default is common
    /// to both.
    /// </summary>
    public static void TunnelSupport(PluginKit.FeatureContext context) =>
        RingLayer(context, "SZ_M_TSUP", "初支", "tunnel_support", "喷射混凝土初支", 250, "CZ1");

    /// <summary>
    /// The invert is built as an axis member, not a ring: Width is the invert width and Height its
    /// thickness.
    /// </summary>
    public static void TunnelInvert(PluginKit.FeatureContext context) =>
        AxisMember(context, "SZ_M_TINVERT", "仰拱", "tunnel_invert", "YG1",
            labelHints: new[] { "width（仰拱宽）", "height（仰拱厚）" }, defaultWidth: 11000, defaultHeight: 600, defaultSpec: "C30 仰拱");

    // ------------------------------------------------------------------ 涵洞工程

    public static void ArchCulvert(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "拱涵", (doc, ed) =>
        {
            // Same flow as AxisMember, plus a wall_thickness field and SectionShape "arch"; Height
            // is the clear height including the arch, per its label.
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_ACULV", "拱涵参数",
                ParamField.Number("width", "净跨", 3000, "mm"),
                ParamField.Number("height", "净高（含拱）", 3500, "mm"),
                ParamField.Number("wall_thickness", "壁厚", 400, "mm"),
                ParamField.Text("specification", "规格", "拱涵 3000×3500"),
                ParamField.Text("code", "构件编号", "GH1"));
            var code = input.Text("code", "GH1");
            // Start, end and path are stored on the component exactly as returned, with no check
            // here for which one the user supplied.
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, "拱涵", allowPath: true);
            var component = new Model3DComponent
            {
                Kind = "arch_culvert",
                Code = code,
                Specification = input.Text("specification", "拱涵 3000×3500"),
                StartPoint = start,
                EndPoint = end,
                PathPoints = path,
                Width = input.Number("width", 3000),
                Height = input.Number("height", 3500),
                WallThickness = input.Number("wall_thickness", 400),
                SectionShape = "arch",
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "拱涵", component,
                MunicipalModelKinds.Find("arch_culvert"), "CADQTO_MUNICIPAL");
        });

    /// <summary>
    /// One wall is modelled at the origin, and Quantity (default 2) records how many there are.
    /// </summary>
    public static void CulvertHeadwall(PluginKit.FeatureContext context) =>
        Model3DCommandHelpers.Run(context, Prefix, "涵洞洞口", (doc, ed) =>
        {
            using var input = Model3DCommandHelpers.Input(context, Prefix, "SZ_M_CHEAD", "涵洞洞口参数",
                ParamField.Number("width", "洞口宽", 6000, "mm"),
                ParamField.Number("height", "洞口高", 4000, "mm"),
                ParamField.Number("thickness", "端墙厚", 400, "mm"),
                ParamField.Integer("quantity", "处数", 2, "座"),
                ParamField.Text("specification", "形式", "一字墙 + 锥坡"),
                ParamField.Text("code", "构件编号", "HD1"));
            var component = new Model3DComponent
            {
                Kind = "culvert_headwall",
                Code = input.Text("code", "HD1"),
                Specification = input.Text("specification", "一字墙 + 锥坡"),
                OriginX = 0,
                OriginY = 0,
                BaseElevation = 0,
                Width = input.Number("width", 6000),
                Height = input.Number("height", 4000),
                Thickness = input.Number("thickness", 400),
                Length = input.Number("thickness", 400),
                Quantity = input.Integer("quantity", 2),
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, "涵洞洞口", component,
                MunicipalModelKinds.Find("culvert_headwall"), "CADQTO_MUNICIPAL");
        });

    // ------------------------------------------------------------------ 共用建组

    /// <summary>
    /// 轴线构件（盖梁/护栏/伸缩缝/仰拱…）：起点 + 终点，或折线 PathPoints。
    /// </summary>
    private static void AxisMember(PluginKit.FeatureContext context, string shortcut, string title,
        string kind, string defaultCode, string[] labelHints,
        double defaultWidth, double defaultHeight, string defaultSpec)
    {
        // labelHints must hold at least two strings: [0] labels the width field and [1] the height
        // field, and fewer throws IndexOutOfRangeException. The keys stay "width" and "height" for
        // every caller, so all axis members store their two sizes in Width and Height whatever the
        // labels say.
        Model3DCommandHelpers.Run(context, Prefix, title, (doc, ed) =>
        {
            using var input = Model3DCommandHelpers.Input(context, Prefix, shortcut, title + "参数",
                ParamField.Number("width", labelHints[0], defaultWidth, "mm"),
                ParamField.Number("height", labelHints[1], defaultHeight, "mm"),
                ParamField.Text("specification", "规格", defaultSpec),
                ParamField.Text("code", "构件编号", defaultCode));
            var code = input.Text("code", defaultCode);
            // Points are requested after the parameter input, so the prompt order is always
            // parameters first, then the axis.
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, title, allowPath: true);
            var component = new Model3DComponent
            {
                Kind = kind,
                Code = code,
                Specification = input.Text("specification", defaultSpec),
                StartPoint = start,
                EndPoint = end,
                PathPoints = path,
                Width = input.Number("width", defaultWidth),
                Height = input.Number("height", defaultHeight),
            };
            // Find receives the same kind the caller passed in, which keeps Kind and the
            // definition aligned for every wrapper.
            Model3DCommandHelpers.Write(doc, ed, Prefix, title, component,
                MunicipalModelKinds.Find(kind), "CADQTO_MUNICIPAL");
        });
    }

    /// <summary>沿轴线的环形层（衬砌 / 初支）。</summary>
    private static void RingLayer(PluginKit.FeatureContext context, string shortcut, string title,
        string kind, string defaultSpec, double defaultThickness, string defaultCode)
    {
        // Only the wall-thickness default comes from the caller; the diameter default is fixed at
        // 11000 mm. For example, the lining defaults to an 11000 mm outer ring 600 mm thick.
        Model3DCommandHelpers.Run(context, Prefix, title, (doc, ed) =>
        {
            using var input = Model3DCommandHelpers.Input(context, Prefix, shortcut, title + "参数",
                ParamField.Number("diameter", "外径（跨度）", 11000, "mm"),
                ParamField.Number("wall_thickness", "衬砌厚", defaultThickness, "mm"),
                ParamField.Text("specification", "规格", defaultSpec),
                ParamField.Text("code", "构件编号", defaultCode));
            var code = input.Text("code", defaultCode);
            var (start, end, path) = Model3DCommandHelpers.PAxisOrPath(ed, Prefix, title, allowPath: true);
            var component = new Model3DComponent
            {
                Kind = kind,
                Code = code,
                Specification = input.Text("specification", defaultSpec),
                StartPoint = start,
                EndPoint = end,
                PathPoints = path,
                Diameter = input.Number("diameter", 11000),
                WallThickness = input.Number("wall_thickness", defaultThickness),
                SectionShape = "circle",
            };
            Model3DCommandHelpers.Write(doc, ed, Prefix, title, component,
                MunicipalModelKinds.Find(kind), "CADQTO_MUNICIPAL");
        });
    }
}
