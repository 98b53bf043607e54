/*
 * Defines the fitout 3D recipes: eight wizard recipes that turn form fields plus a picked outline,
 * path or point into a Model3DComponent, and one action recipe that runs the model takeoff to CSV.
 * A wizard recipe works in two steps: FieldsFactory builds the form from private static fields,
 * then Compose reads the answers back into those fields before building the component, so the next
 * form offers the last values. This cache lasts for the process and is shared wherever recipes
 * touch the same field. All lists the recipes in a fixed order, and Find looks one up by name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;
using System.Numerics;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>装饰 3D 配方（与旧 ZS_M_* 等价）。
/// 默认值为进程级缓存，沿用上次填写值。</summary>
public static class FitoutModelRecipes
{
    /// <summary>
    /// Passed to every recipe and to the takeoff helper, so all fitout prompts share one prefix.
    /// </summary>
    private const string Prefix = "[装饰] ";

    // 上次填写值（数值即带上次、换构件保留上次工况/构件类型），进程级缓存。

    // ── previous defaults ─────────────────────────────────

    private static int _openingCount;      // 洞口个数
    /// <summary>
    /// Only WallFinish writes these two fields back. Both start at 0, so the first wall finish
    /// deducts no openings and uses a sill of 0.
    /// </summary>
    private static double _openingSill;     // 洞窗台标高

    // ── recipe definitions ────────────────────────────────

    private static Model3DRecipe[]? _all;

    /// <summary>
    /// Built on the first read of All. The recipe fields it lists are static readonly and already
    /// set by then, because static initialisers run before any member of the class is used.
    /// </summary>
    public static IReadOnlyList<Model3DRecipe> All => _all ??= new[]
    {
        FloorFinish, WallFinish, CeilingFinish, Skirting,
        Partition, Door, Window, CurtainWall, Takeoff
    };

    /// <summary>
    /// Compares the argument with Kind, Title and Command, ignoring case, and returns the first hit
    /// in All order, or null if none matches. For example "zs_m_sl" finds Takeoff through Kind or
    /// Command. External recipes from the store are not searched.
    /// </summary>
    public static Model3DRecipe? Find(string kindOrTitle) =>
        All.FirstOrDefault(r =>
            string.Equals(r.Kind, kindOrTitle, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(r.Title, kindOrTitle, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(r.Command, kindOrTitle, StringComparison.OrdinalIgnoreCase));

    /// <summary>按构件长度均分洞口，返回洞口列表（offset 从 0 起）。</summary>
    private static List<Model3DOpening> DistributeOpenings(
        Model3DComponent component, int count,
        double width, double height, double sill)
    {
        var openings = new List<Model3DOpening>();
        // A zero or negative count, width or height yields an empty list; the sill is not checked.
        if (count <= 0 || width <= 0 || height <= 0) return openings;

        // AxisLength is read from the component, so callers build it with its start, end and path
        // points before calling.
        var len = component.AxisLength;
        var step = count > 0 ? len / count : len;
        for (var i = 0; i < count; i++)
        {
            // Centres each opening in its equal slot: a 6000 axis with 3 openings 900 wide gives
            // step 2000 and offsets 550, 2550 and 4550. When an opening is wider than its slot the
            // offset goes negative and is clamped to 0 below; for example, axis 1000 with one
            // opening 1200 wide gives -100, stored as 0.
            var offset = step * i + (step - width) / 2.0;
            openings.Add(new Model3DOpening
            {
                Width = width,
                Height = height,
                SillElevation = sill,
                Offset = Math.Max(0, offset),
                Count = 1
            });
        }
        return openings;
    }

    // ── static defaults (semi-fixed, shown once on wizard) ──

    private static double _floorThickness = 50, _floorTop = 0;
    /// <summary>
    /// Seed values for the first form in a process; each recipe's Compose overwrites its own
    /// fields. _openingWidth and _openingHeight are written only by WallFinish, though Partition
    /// reads them. _wallThickness is written by both Door and Window, so the last entry in either
    /// becomes the other's default.
    /// </summary>
    private static double _wallHeight = 3000, _wallFinishThickness = 20;
    private static double _openingWidth = 900, _openingHeight = 2100;
    private static double _ceilingThickness = 120, _ceilingTop = 3000;
    private static double _skirtingHeight = 120, _skirtingThickness = 15;
    private static double _partitionHeight = 3000, _partitionThickness = 100;
    private static double _doorWidth = 900, _doorHeight = 2100;
    private static double _wallThickness = 200;
    private static double _windowWidth = 1500, _windowHeight = 1500;
    private static double _curtainHeight = 3600, _curtainThickness = 200;

    /// <summary>
    /// Builds a floor_finish component from the picked outline, the finished-face elevation and the
    /// finish thickness. The keys given in FieldsFactory are the ones Compose reads back, so
    /// renaming one means renaming both.
    /// </summary>
    public static readonly Model3DRecipe FloorFinish = new()
    {
        Industry = "装饰", Kind = "floor_finish", Title = "楼地面",
        Command = "ZS_M_FLOOR", PanelTitle = "楼地面参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Outline, // 楼地面以房间轮廓布置
        OutlinePrompt = "楼地面",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "做法", "地砖"),
            RecipeField.Num("thickness", "做法厚度", _floorThickness),
            RecipeField.Num("top_elevation", "完成面标高", _floorTop),
            RecipeField.Str("code", "构件编号", "DM1")
        },
        Compose = g =>
        {
            // Each Number call passes the cached value as its fallback and stores the result back,
            // so the next FieldsFactory offers it. Specification and code are not cached and reset
            // to 地砖 and DM1 every time.
            var specification = g.Input.Text("specification", "地砖");
            _floorThickness = g.Input.Number("thickness", _floorThickness);
            _floorTop = g.Input.Number("top_elevation", _floorTop);
            return new Model3DComponent
            {
                Kind = "floor_finish", Code = g.Input.Text("code", "DM1"),
                Specification = specification,
                OutlinePoints = g.Outline, TopElevation = _floorTop, Thickness = _floorThickness
            };
        }
    };

    /// <summary>
    /// Builds a wall_finish component along the picked path, with the entered height and a finish
    /// thickness (the field keyed width), optionally with openings deducted.
    /// </summary>
    public static readonly Model3DRecipe WallFinish = new()
    {
        Industry = "装饰", Kind = "wall_finish", Title = "墙面",
        Command = "ZS_M_WALLF", PanelTitle = "墙面饰面参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Path,
        PathPrompt = "墙面（z 取墙底）",
        RefreshDefaults = () => { }, // 沿用上次（含 _openingCount/_openingWidth 等）
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "做法", "乳胶漆"),
            RecipeField.Num("height", "墙高", _wallHeight),
            RecipeField.Num("width", "饰面厚", _wallFinishThickness),
            RecipeField.Int("opening_count", "门窗洞个数（0=不扣）", _openingCount, "个"),
            RecipeField.Num("opening_width", "洞口宽", _openingWidth),
            RecipeField.Num("opening_height", "洞口高", _openingHeight),
            RecipeField.Num("opening_sill", "洞口窗台高（门=0）", _openingSill),
            RecipeField.Str("code", "构件编号", "QM1")
        },
        Compose = g =>
        {
            var spec = g.Input.Text("specification", "乳胶漆");
            _wallHeight = g.Input.Number("height", _wallHeight);
            _wallFinishThickness = g.Input.Number("width", _wallFinishThickness);
            // Unlike in Partition, the opening count is cached, so openings keep being deducted on
            // later walls until 0 is entered.
            _openingCount = g.Input.Integer("opening_count", _openingCount);
            _openingWidth = g.Input.Number("opening_width", _openingWidth);
            _openingHeight = g.Input.Number("opening_height", _openingHeight);
            _openingSill = g.Input.Number("opening_sill", _openingSill);

            var component = new Model3DComponent
            {
                Kind = "wall_finish", Code = g.Input.Text("code", "QM1"),
                Specification = spec,
                StartPoint = g.Start, EndPoint = g.End,
                PathPoints = g.Path,
                Height = _wallHeight, Width = _wallFinishThickness
            };

            // 个数 > 0 时沿构件长度均分插「同宽同高」洞口。
            // 0 = 不扣洞口（整段饰面）。
            if (_openingCount > 0)
            {
                // Called after the component is built because DistributeOpenings reads its axis
                // length; every opening shares one width, height and sill.
                component.Openings = DistributeOpenings(component, _openingCount,
                    _openingWidth, _openingHeight, _openingSill);
            }

            return component;
        }
    };

    // ── 吊顶 ──
    public static readonly Model3DRecipe CeilingFinish = new()
    {
        Industry = "装饰", Kind = "ceiling_finish", Title = "天棚",
        Command = "ZS_M_CEIL", PanelTitle = "天棚参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Outline,
        OutlinePrompt = "天棚",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "做法", "矿棉板"),
            RecipeField.Num("thickness", "吊顶厚", _ceilingThickness),
            RecipeField.Num("top_elevation", "完成面标高", _ceilingTop),
            RecipeField.Str("code", "构件编号", "TP1")
        },
        Compose = g =>
        {
            // Same shape as FloorFinish, but the outline is placed at the ceiling's finished
            // elevation, whose default of 3000 matches the default wall height.
            var spec = g.Input.Text("specification", "矿棉板");
            _ceilingThickness = g.Input.Number("thickness", _ceilingThickness);
            _ceilingTop = g.Input.Number("top_elevation", _ceilingTop);
            return new Model3DComponent
            {
                Kind = "ceiling_finish", Code = g.Input.Text("code", "TP1"),
                Specification = spec,
                OutlinePoints = g.Outline, TopElevation = _ceilingTop, Thickness = _ceilingThickness
            };
        }
    };

    // ── 踢脚线 ──
    public static readonly Model3DRecipe Skirting = new()
    {
        Industry = "装饰", Kind = "skirting", Title = "踢脚线",
        Command = "ZS_M_SKIRT", PanelTitle = "踢脚线参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Path,
        PathPrompt = "踢脚（z 取地面）",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Num("height", "踢脚高", _skirtingHeight),
            RecipeField.Num("width", "厚度", _skirtingThickness),
            RecipeField.Str("specification", "材质", "地砖"),
            RecipeField.Str("code", "构件编号", "TJ1")
        },
        Compose = g =>
        {
            // A path component like WallFinish but with no openings; only height and thickness are
            // cached, while material and code reset each time.
            _skirtingHeight = g.Input.Number("height", _skirtingHeight);
            _skirtingThickness = g.Input.Number("width", _skirtingThickness);
            return new Model3DComponent
            {
                Kind = "skirting", Code = g.Input.Text("code", "TJ1"),
                Specification = g.Input.Text("specification", "地砖"),
                StartPoint = g.Start, EndPoint = g.End, PathPoints = g.Path,
                Height = _skirtingHeight, Width = _skirtingThickness
            };
        }
    };

    // ── 隔断 ──
    public static readonly Model3DRecipe Partition = new()
    {
        Industry = "装饰", Kind = "partition", Title = "隔断",
        Command = "ZS_M_PART", PanelTitle = "隔断参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Path,
        PathPrompt = "隔断（z 取地面）",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "做法", "轻钢龙骨石膏板"),
            RecipeField.Num("height", "高度", _partitionHeight),
            RecipeField.Num("width", "厚度", _partitionThickness),
            RecipeField.Int("opening_count", "洞口个数（0=不扣）", 0, "个"),
            RecipeField.Num("opening_width", "洞口宽", _openingWidth),
            RecipeField.Num("opening_height", "洞口高", _openingHeight),
            RecipeField.Str("code", "构件编号", "GD1")
        },
        Compose = g =>
        {
            // A path component with partition height and thickness cached like the other recipes.
            var spec = g.Input.Text("specification", "轻钢龙骨石膏板");
            _partitionHeight = g.Input.Number("height", _partitionHeight);
            _partitionThickness = g.Input.Number("width", _partitionThickness);

            // Opening count, width and height stay local: the count starts at 0 on every form, and
            // partition entries never update the shared opening cache.
            var openingCount = g.Input.Integer("opening_count", 0);
            var openingWidth = g.Input.Number("opening_width", _openingWidth);
            var openingHeight = g.Input.Number("opening_height", _openingHeight);

            var component = new Model3DComponent
            {
                Kind = "partition", Code = g.Input.Text("code", "GD1"),
                Specification = spec,
                StartPoint = g.Start, EndPoint = g.End, PathPoints = g.Path,
                Height = _partitionHeight, Width = _partitionThickness
            };

            if (openingCount > 0)
            {
                // The sill is fixed at 0 here, unlike WallFinish, which passes its cached sill.
                component.Openings = DistributeOpenings(component, openingCount,
                    openingWidth, openingHeight, 0);
            }

            return component;
        }
    };

    // ── 门（垂直投影面积） ──
    public static readonly Model3DRecipe Door = new()
    {
        Industry = "装饰", Kind = "door", Title = "门",
        Command = "ZS_M_DOOR", PanelTitle = "门参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Point,
        PointPrompt = "门洞中心（z 取地面）",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "材质", "木质门"),
            RecipeField.Num("width", "门宽", _doorWidth),
            RecipeField.Num("height", "门高", _doorHeight),
            RecipeField.Num("length", "墙厚", _wallThickness),
            RecipeField.Str("code", "构件编号", "M1"),
            RecipeField.Str("host_code", "宿主墙编号（留空=自动找最近的墙）", "")
        },
        Compose = g =>
        {
            // Places a door from a single picked point: the point's X and Y become the origin and
            // its Z the base elevation, and the wall thickness travels in Length. host_code is
            // passed through as typed and is empty by default.
            var spec = g.Input.Text("specification", "木质门");
            _doorWidth = g.Input.Number("width", _doorWidth);
            _doorHeight = g.Input.Number("height", _doorHeight);
            _wallThickness = g.Input.Number("length", _wallThickness);
            return new Model3DComponent
            {
                Kind = "door", Code = g.Input.Text("code", "M1"),
                Specification = spec,
                OriginX = g.Point[0], OriginY = g.Point[1],
                BaseElevation = g.Point[2],
                Width = _doorWidth, Height = _doorHeight, Length = _wallThickness,
                HostCode = g.Input.Text("host_code", "")
            };
        }
    };

    // ── 窗（垂直投影面积，z 取窗台标高） ──
    public static readonly Model3DRecipe Window = new()
    {
        Industry = "装饰", Kind = "window", Title = "窗",
        Command = "ZS_M_WIN", PanelTitle = "窗参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Point,
        PointPrompt = "窗洞中心（z 取**窗台标高**）",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "材质", "断桥铝合金"),
            RecipeField.Num("width", "窗宽", _windowWidth),
            RecipeField.Num("height", "窗高", _windowHeight),
            RecipeField.Num("length", "墙厚", _wallThickness),
            RecipeField.Str("code", "构件编号", "C1"),
            RecipeField.Str("host_code", "宿主墙编号（留空=自动找最近的墙）", "")
        },
        Compose = g =>
        {
            // Same as Door except for the defaults and Kind; per the prompt, the picked Z is the
            // sill level, and it lands in BaseElevation.
            var spec = g.Input.Text("specification", "断桥铝合金");
            _windowWidth = g.Input.Number("width", _windowWidth);
            _windowHeight = g.Input.Number("height", _windowHeight);
            _wallThickness = g.Input.Number("length", _wallThickness);
            return new Model3DComponent
            {
                Kind = "window", Code = g.Input.Text("code", "C1"),
                Specification = spec,
                OriginX = g.Point[0], OriginY = g.Point[1],
                BaseElevation = g.Point[2],
                Width = _windowWidth, Height = _windowHeight, Length = _wallThickness,
                HostCode = g.Input.Text("host_code", "")
            };
        }
    };

    // ── 幕墙 ──
    public static readonly Model3DRecipe CurtainWall = new()
    {
        Industry = "装饰", Kind = "curtain_wall", Title = "幕墙",
        Command = "ZS_M_CURTAIN", PanelTitle = "幕墙参数", Prefix = Prefix,
        AppId = "CADQTO_FITOUT", Specs = FitoutModelKinds.Specs,
        Input = ModelInputKind.Path,
        PathPrompt = "幕墙（z 取底标高）",
        RefreshDefaults = () => { },
        FieldsFactory = () => new[]
        {
            RecipeField.Str("specification", "做法", "玻璃幕墙"),
            RecipeField.Num("height", "幕墙高", _curtainHeight),
            RecipeField.Num("width", "含龙骨厚", _curtainThickness),
            RecipeField.Str("code", "构件编号", "MQ1")
        },
        Compose = g =>
        {
            // A path component whose height and thickness (including framing) are cached between
            // uses; no openings are deducted.
            var spec = g.Input.Text("specification", "玻璃幕墙");
            _curtainHeight = g.Input.Number("height", _curtainHeight);
            _curtainThickness = g.Input.Number("width", _curtainThickness);
            return new Model3DComponent
            {
                Kind = "curtain_wall", Code = g.Input.Text("code", "MQ1"),
                Specification = spec,
                StartPoint = g.Start, EndPoint = g.End, PathPoints = g.Path,
                Height = _curtainHeight, Width = _curtainThickness
            };
        }
    };

    // ── 模型算量 ──
    public static readonly Model3DRecipe Takeoff = new()
    {
        Industry = "装饰", Kind = "ZS_M_SL", Title = "模型算量",
        Command = "ZS_M_SL", Prefix = Prefix,
        Input = ModelInputKind.Custom,
        Action = context =>
        {
            // An action recipe: it has no fields, Compose or Specs, and the provider marks it with
            // a note instead of building a model.
            Model3DCommandHelpers.Run(context, Prefix, "模型算量", (doc, ed) =>
            {
                // The data directory is created first so the rules file can be loaded or created
                // in it and the CSV written beside it.
                Directory.CreateDirectory(FitoutFeature.DataDir());
                var rules = FitoutRuleSet.LoadOrCreate(
                    Path.Combine(FitoutFeature.DataDir(), "rules.json"));
                // Passes rules.ModelItemFor as the per-component mapping, together with the same
                // app id and Specs that the wizard recipes use when they build components.
                Model3DCommandHelpers.Takeoff(doc, ed, Prefix, "装饰", FitoutModelKinds.Specs, rules.ModelItemFor, "CADQTO_FITOUT",
                    Path.Combine(FitoutFeature.DataDir(), "模型算量.csv"));
            });
        }
    };
}
