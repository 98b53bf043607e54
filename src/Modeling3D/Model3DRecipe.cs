/*
 * Loads per-industry modelling rule sets from JSON files, caches them, and describes the recipes
 * that drive each modelling panel. The store maps an industry to a file name and searches a chain
 * of folders for that file. It parses the file once through Model3DRecipeLoader and keeps its
 * specs, item rules and recipes in three parallel caches until Reset or a change of
 * AdditionalDirectory clears them. Load failures are collected as messages instead of thrown.
 * RecipeField, Model3DRecipeGeometry and Model3DRecipe are the data a recipe carries: panel
 * inputs, picked geometry, and the delegates that compose components.
 */
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Modeling3D;

public static class Model3DRecipeStore
{
    /// <summary>
    /// The three caches are always written together in Load under the same case-insensitive key, so
    /// a hit in Cache implies the other two hold that key as well.
    /// </summary>
    private static readonly Dictionary<string, List<Model3DRecipe>> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<Model3DKindSpec>> SpecCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, List<Model3DItemRule>> ItemCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Messages accumulate across loads of different industries and are cleared only by Reset, so
    /// LastErrors can describe earlier loads too.
    /// </summary>
    private static readonly List<string> Errors = [];

    public static IReadOnlyList<string> LastErrors => Errors;

    private static string? _additionalDirectory;

    /// <summary>
    /// 额外搜索的规则集目录。修改时会自动调用 <see cref="Reset"/> 清空缓存。
    /// </summary>
    public static string? AdditionalDirectory
    {
        get => _additionalDirectory;
        set
        {
            // Paths differing only in letter case count as the same directory and keep the caches.
            if (string.Equals(_additionalDirectory, value, StringComparison.OrdinalIgnoreCase)) return;
            _additionalDirectory = value;
            Reset();
        }
    }

    /// <summary>
    /// Clearing the caches forces the next lookup to search the folders and reparse the file.
    /// </summary>
    public static void Reset()
    {
        Cache.Clear();
        SpecCache.Clear();
        ItemCache.Clear();
        Errors.Clear();
    }

    /// <summary>行业 → 规则集文件名。</summary>
    public static string? FileNameFor(string industry) => industry switch
    {
        "安装" => "mep.json",
        "装饰" => "fitout.json",
        "市政" => "municipal.json",
        _ => null,
    };

    /// <summary>
    /// 查规则集从哪儿找，先命中的先用：
    /// ①显式目录；②<see cref="AdditionalDirectory"/>；③环境变量 CADQTO_RECIPE_DIR；
    /// ④程序目录下的 data/recipes；⑤从程序目录往上最多十级，第一个含该文件的 data/recipes。
    /// </summary>
    private static string? ResolvePath(string industry, string? explicitDir = null)
    {
        // An industry with no mapped file yields null, and Load then caches empty lists for it.
        var file = FileNameFor(industry);
        if (file is null) return null;
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(explicitDir)) candidates.Add(Path.Combine(explicitDir, file));
        if (!string.IsNullOrWhiteSpace(AdditionalDirectory)) candidates.Add(Path.Combine(AdditionalDirectory, file));
        var env = Environment.GetEnvironmentVariable("CADQTO_RECIPE_DIR");
        if (!string.IsNullOrWhiteSpace(env)) candidates.Add(Path.Combine(env, file));
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        candidates.Add(Path.Combine(baseDir, "data", "recipes", file));
        // Iteration 0 checks baseDir itself, then up to nine parents; only the nearest folder
        // holding the file is added.
        var walk = new DirectoryInfo(baseDir);
        for (var i = 0; i < 10 && walk is not null; i++, walk = walk.Parent)
        {
            var hit = Path.Combine(walk.FullName, "data", "recipes", file);
            if (File.Exists(hit)) { candidates.Add(hit); break; }
        }
        // The first existing candidate in insertion order wins, so an explicit or configured
        // directory overrides the folder walk.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The returned list is the cached instance, shared by every caller until Reset.
    /// </summary>
    public static IReadOnlyList<Model3DRecipe> RecipesFor(string industry) => Load(industry).Recipes;

    public static IReadOnlyList<Model3DKindSpec> SpecsFor(string industry) => Load(industry).Specs;

    public static IReadOnlyList<Model3DItemRule> ItemsFor(string industry) => Load(industry).Items;

    private sealed class Loaded
    {
        public List<Model3DRecipe> Recipes = [];
        public List<Model3DKindSpec> Specs = [];
        public List<Model3DItemRule> Items = [];
    }

    private static Loaded Load(string industry)
    {
        // A cache hit wraps the existing lists in a fresh Loaded without copying them.
        if (Cache.TryGetValue(industry, out var recipes))
            return new Loaded { Recipes = recipes, Specs = SpecCache[industry], Items = ItemCache[industry] };
        var loaded = new Loaded();
        // A missing file or a failed parse is still cached, so the folders are not searched again
        // until Reset.
        var path = ResolvePath(industry);
        if (path is not null)
        {
            try
            {
                var doc = Model3DRecipeLoader.LoadFile(path);
                loaded.Specs.AddRange(doc.Specs);
                loaded.Items.AddRange(doc.Items);
                // Specs are added before recipes are built. If ToRecipes throws, the specs and
                // items already read stay cached with an empty recipe list.
                loaded.Recipes.AddRange(Model3DRecipeLoader.ToRecipes(doc, [.. loaded.Specs]));
            }
            catch (Exception ex) { Errors.Add($"{Path.GetFileName(path)}: {ex.Message}"); }
        }
        Cache[industry] = loaded.Recipes;
        SpecCache[industry] = loaded.Specs;
        ItemCache[industry] = loaded.Items;
        return loaded;
    }

    /// <summary>按指定路径载入规则集（可能抛异常）。</summary>
    public static List<Model3DRecipe> LoadFile(string path)
    {
        // Bypasses the caches and Errors, so parse failures reach the caller as exceptions.
        var doc = Model3DRecipeLoader.LoadFile(path);
        return Model3DRecipeLoader.ToRecipes(doc, doc.Specs);
    }
}

/// <summary>面板上的一个输入框（对应几何参数或构件参数）。</summary>
public sealed class RecipeField
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "number";
    public double Number { get; set; }
    public int Integer { get; set; }
    public string Text { get; set; } = "";
    public string? Unit { get; set; }
    public string[]? Options { get; set; }
    public string? DefaultOption { get; set; }

    /// <summary>
    /// Each factory sets Type and fills only the value property that matches it. The other value
    /// properties keep their defaults.
    /// </summary>
    public static RecipeField Num(string name, string label, double value, string? unit = null)
        => new() { Name = name, Label = label, Type = "number", Number = value, Unit = unit };

    public static RecipeField Int(string name, string label, int value, string? unit = null)
        => new() { Name = name, Label = label, Type = "integer", Integer = value, Unit = unit };

    public static RecipeField Str(string name, string label, string value)
        => new() { Name = name, Label = label, Type = "text", Text = value };

    /// <summary>
    /// The selected value goes into DefaultOption, not Text. With no options given, Options is an
    /// empty array.
    /// </summary>
    public static RecipeField Pick(string name, string label, string value, params string[] options)
        => new() { Name = name, Label = label, Type = "choice", DefaultOption = value, Options = options };
}

public sealed class Model3DRecipeGeometry
{
    /// <summary>
    /// Declared non-null without a value, so whoever builds the geometry must set it before Compose
    /// reads it.
    /// </summary>
    public IRecipeInput Input { get; set; } = null!;
    public double[]? Point { get; set; }
    public double[]? Start { get; set; }
    public double[]? End { get; set; }
    public List<double[]>? Path { get; set; }
    public List<double[]>? Outline { get; set; }
}

public sealed class Model3DRecipe
{
    public string Industry { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Command { get; set; } = "";
    public string Prefix { get; set; } = "";
    public IReadOnlyList<Model3DKindSpec> Specs { get; set; } = null!;
    /// <summary>生成的几何体放哪个图层。</summary>
    public string? Layer { get; set; }
    /// <summary>面板 ID。</summary>
    public string AppId { get; set; } = "";
    public string? PanelTitle { get; set; }
    public RecipeField[] Fields { get; set; } = Array.Empty<RecipeField>();
    /// <summary>
    /// FieldsFactory and Compose start as null, so every recipe must assign them before they are
    /// invoked.
    /// </summary>
    public Func<RecipeField[]> FieldsFactory { get; set; } = null!;
    public ModelInputKind Input { get; set; } = ModelInputKind.Custom;
    /// <summary>点选几何的提示词。</summary>
    public string? PointPrompt { get; set; }
    public string? StartPrompt { get; set; }
    public string? EndPrompt { get; set; }
    public string? OutlinePrompt { get; set; }
    public string? PathPrompt { get; set; }
    public Action? RefreshDefaults { get; set; }
    public Func<Model3DRecipeGeometry, Model3DComponent> Compose { get; set; } = null!;
    public Func<Model3DRecipeGeometry, IEnumerable<Model3DComponent>>? ComposeMany { get; set; }
    public Action<FeatureContext>? Action { get; set; }

    /// <summary>
    /// Produces industry, title, then kind and input mode in full-width brackets, for display in
    /// lists.
    /// </summary>
    public override string ToString() => $"{Industry}·{Title}（{Kind}，{Input}）";
}
