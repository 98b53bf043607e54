/*
 * Holds the fitout rule library: layer rules map layer-name keywords to a fitout kind, item rules
 * map each kind to a bill item, and the rule set parses, normalizes, saves and queries them.
 * LoadOrCreate either writes the sample rules to disk or parses the existing file, then merges
 * exclude layers from a side store in the same directory. FromJson parses text the same way but
 * does no merge or save. Both parse paths run Normalize before any lookup, so the lists are never
 * null afterwards and every item rule has a code and unit.
 */
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Fitout;

/// <summary>
/// 图层规则：图层名包含 <see cref="LayerContains"/> 时归为某种装饰构件，
/// 可自带清单项（清单编码, 项目名称, 计量单位）。
/// </summary>
public sealed class FitoutLayerRule
{
    /// <summary>
    /// A match is made when the layer name contains this text.
    /// </summary>
    public string LayerContains { get; set; }
    /// <summary>
    /// Kind assigned to a layer whose name matches LayerContains.
    /// </summary>
    public FitoutKind Kind { get; set; }
    /// <summary>该规则命中后产出的清单项（装饰端清单一层即可，无输入工种/材料二级）。</summary>
    public string ItemCode { get; set; }
    /// <summary>
    /// Name and unit go with ItemCode, but HasOwnItem checks only ItemCode, so a rule with a name
    /// and a blank code counts as having no item of its own.
    /// </summary>
    public string ItemName { get; set; }
    public string Unit { get; set; }
    /// <summary>该规则自带清单编码时为 true。</summary>
    public bool HasOwnItem => !string.IsNullOrWhiteSpace(ItemCode);
}

/// <summary>构件种类 → 清单项。装饰端是一层清单，所以这张表是「这种构件对应哪条清单项」。</summary>
public sealed class FitoutItemRule
{
    /// <summary>
    /// Kind is the lookup key for ItemFor; if Items holds duplicates, the first entry wins.
    /// </summary>
    public FitoutKind Kind { get; set; }
    public string ItemCode { get; set; }
    public string ItemName { get; set; }
    public string Unit { get; set; }
}

/// <summary>
/// 装饰规则库（rules.json）：图层 → 构件种类，构件种类 → 清单项，墙高，图层黑名单，
/// 以及三维装饰构件的清单映射（model 段，按 kind + specificationContains）。
/// 文件不存在时生成默认规则并保存；文件坏了直接报错，不悄悄换成默认。
/// </summary>
public sealed class FitoutRuleSet
{
    /// <summary>
    /// Shared for reading and writing: comments and trailing commas are accepted in hand-edited
    /// files, names match case-insensitively and are written camelCase, enums are written as
    /// camelCase strings and integers are still accepted on read, and relaxed escaping keeps
    /// Chinese text readable in the saved file.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// SchemaVersion and Note are only stored and serialized here; nothing in this class checks
    /// them.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string Note { get; set; }

    /// <summary>墙面 = 周长 × 墙高（m）。</summary>
    public double WallHeight { get; set; } = 3.0;

    /// <summary>图层名包含关键词（"|" 任一命中，最长者胜）→ 构件种类。</summary>
    public List<FitoutLayerRule> Layers { get; set; } = new();

    /// <summary>构件种类 → 清单项。</summary>
    public List<FitoutItemRule> Items { get; set; } = new();

    /// <summary>图层黑名单（包含匹配，大小写不敏感）。</summary>
    public List<string> ExcludeLayers { get; set; } = new();

    /// <summary>三维装饰构件的清单映射；没有命中时用 FitoutModelKinds.DefaultItems。</summary>
    public List<Model3DItemRule> Model { get; set; } = new();

    /// <summary>
    /// Matches against the merged list, so layers added from the side store in LoadOrCreate are
    /// excluded too.
    /// </summary>
    public bool IsExcluded(string layerName) => TakeoffMatch.MatchesAnyPattern(layerName, ExcludeLayers);

    /// <summary>示例规则。编码/名称只是结构演示，正式使用前请按当地清单规范核对。</summary>
    public static FitoutRuleSet CreateDefault() => new()
    {
        SchemaVersion = 1,
        Note = "示例编码，仅作结构与演示；正式使用前请按当地清单规范核对编码/名称/单位。",
        WallHeight = 3.0,
        Layers = new List<FitoutLayerRule>
        {
            new() { LayerContains = "地面|楼面|FLOOR|FLR", Kind = FitoutKind.Floor },
            new() { LayerContains = "天棚|吊顶|顶棚|CEIL", Kind = FitoutKind.Ceiling },
            new() { LayerContains = "墙面|WALLFIN", Kind = FitoutKind.Wall },
            new() { LayerContains = "踢脚|SKIRT", Kind = FitoutKind.Skirting },
        },
        Items = new List<FitoutItemRule>
        {
            new() { Kind = FitoutKind.Floor,    ItemCode = "011102003", ItemName = "块料楼地面", Unit = "m2" },
            new() { Kind = FitoutKind.Ceiling,  ItemCode = "011302001", ItemName = "吊顶天棚",   Unit = "m2" },
            new() { Kind = FitoutKind.Wall,     ItemCode = "011204003", ItemName = "块料墙面",   Unit = "m2" },
            new() { Kind = FitoutKind.Skirting, ItemCode = "011105003", ItemName = "块料踢脚线", Unit = "m" },
        },
        ExcludeLayers = new List<string> { "AXIS", "GRID", "DIM", "TEXT", "HATCH", "标注", "轴线", "家具" },
    };

    /// <summary>
    /// 读规则库 + 合并旁边的排除图层文件。不存在：生成默认、保存并返回；存在：解析，失败或为空时抛出。
    /// </summary>
    public static FitoutRuleSet LoadOrCreate(string path, List<string> notes = null)
    {
        FitoutRuleSet rules;
        if (!File.Exists(path))
        {
            // The sample lists are all non-null, so Normalize is not needed on this branch.
            rules = CreateDefault();
            // Writing the defaults means the next run reads the same rules from disk, where they
            // can be edited.
            rules.SaveTo(path);
        }
        else
        {
            // Parse errors are rethrown with the path and the original exception as inner; a file
            // holding the JSON literal null parses to null and is rejected below.
            try { rules = System.Text.Json.JsonSerializer.Deserialize<FitoutRuleSet>(File.ReadAllText(path), Options); }
            catch (Exception ex) { throw new InvalidOperationException("规则库解析失败: " + path + " —— " + ex.Message, ex); }
            if (rules is null) throw new InvalidOperationException("规则库为空: " + path);
            rules.Normalize();
        }
        // Side-store names are added only when absent ignoring case, e.g. "axis" is skipped if
        // "AXIS" is already listed; notes is passed through to the reader.
        foreach (var layer in TakeoffExcludeStore.Read(TakeoffExcludeStore.PathFor(Path.GetDirectoryName(path)), notes))
            if (!rules.ExcludeLayers.Any(e => string.Equals(e, layer, StringComparison.OrdinalIgnoreCase)))
                rules.ExcludeLayers.Add(layer);
        return rules;
    }

    /// <summary>从 JSON 读规则；空串退到示例规则，解析失败或为空时抛出。</summary>
    public static FitoutRuleSet FromJson(string json)
    {
        // Blank input yields the sample rules instead of an error, without saving or merging
        // exclude layers.
        if (string.IsNullOrWhiteSpace(json)) return CreateDefault();
        FitoutRuleSet rules;
        try { rules = System.Text.Json.JsonSerializer.Deserialize<FitoutRuleSet>(json, Options); }
        catch (Exception ex) { throw new InvalidOperationException("规则 JSON 解析失败：" + ex.Message, ex); }
        if (rules is null) throw new InvalidOperationException("规则 JSON 为空");
        rules.Normalize();
        return rules;
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Options);

    public void SaveTo(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // Without a directory part, the file is written relative to the current directory; an
        // existing file is overwritten.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, ToJson());
    }

    /// <summary>
    /// Explicit nulls such as "layers": null are replaced with empty lists, which the merge in
    /// LoadOrCreate needs before calling Add; omitted properties keep their initializer values.
    /// Only item rules are validated: one missing itemCode or unit fails the whole load, naming its
    /// kind.
    /// </summary>
    private void Normalize()
    {
        Layers ??= new List<FitoutLayerRule>();
        Items ??= new List<FitoutItemRule>();
        ExcludeLayers ??= new List<string>();
        Model ??= new List<Model3DItemRule>();
        foreach (var item in Items)
            if (string.IsNullOrWhiteSpace(item.ItemCode) || string.IsNullOrWhiteSpace(item.Unit))
                throw new InvalidOperationException($"规则库里有条目缺少 itemCode/unit: {item.Kind}");
    }

    /// <summary>构件种类 → 清单项；没有配置时为 null。</summary>
    public FitoutItemRule ItemFor(FitoutKind kind) => Items.FirstOrDefault(item => item.Kind == kind);

    /// <summary>按图层名特征选规则：命中最长者胜；黑名单图层由调用方先排除。</summary>
    public FitoutLayerRule LayerFor(string layerName)
        => string.IsNullOrWhiteSpace(layerName) ? null : TakeoffMatch.LongestMatch(Layers, rule => rule.LayerContains, layerName);

    /// <summary>三维构件 → 清单项：先 model 段，再内置默认映射。</summary>
    public Model3DItemRule ModelItemFor(Model3DComponent component)
        => Model3DTakeoff.MatchRule(Model, component) ?? Model3DTakeoff.MatchRule(FitoutModelKinds.DefaultItems(), component);
}
