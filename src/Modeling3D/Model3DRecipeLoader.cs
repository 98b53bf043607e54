/*
 * Reads component recipe JSON into documents, validates them, and turns each recipe definition
 * into a Model3DRecipe. A recipe's Compose delegate builds a Model3DComponent from input geometry.
 * Its component bindings are kept as raw JSON values and evaluated only when Compose runs. Each
 * binding is evaluated as a constant or a "$" expression, then written to the property of the same
 * name through cached reflection. Call order: Parse or LoadFile, then ToRecipes, then Compose per
 * placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 构件配方的文件载体：一个 JSON 文件描述一个专业的全部构件种类 + 清单项。
    /// </summary>
    public sealed class Model3DRecipeDocument
    {
        /// <summary>
        /// Parse checks only that a non-blank schema starts with "cadqto.recipe/".
        /// </summary>
        [JsonPropertyName("schema")] public string Schema { get; set; } = "cadqto.recipe/1";
        [JsonPropertyName("industry")] public string Industry { get; set; } = "";
        [JsonPropertyName("appId")] public string AppId { get; set; } = "";
        [JsonPropertyName("prefix")] public string Prefix { get; set; } = "";
        /// <summary>
        /// ToRecipes does not read Specs or Items. It uses the spec list passed to it.
        /// </summary>
        [JsonPropertyName("specs")] public System.Collections.Generic.List<Model3DKindSpec> Specs { get; set; } = new System.Collections.Generic.List<Model3DKindSpec>();
        [JsonPropertyName("recipes")] public List<Model3DRecipeDefinition> Recipes { get; set; } = new List<Model3DRecipeDefinition>();
        [JsonPropertyName("items")] public System.Collections.Generic.List<Model3DItemRule> Items { get; set; } = new System.Collections.Generic.List<Model3DItemRule>();
    }

    /// <summary>
    /// 构件配方的一条构件种类。所有可变部分都是数据：命令、提示词、字段表、构件绑定、清单。
    /// 构件绑定的**键名** = `Model3DComponent` 的属性名（大小写不敏感）；**值**可以是：
    ///   - 数字 / 布尔（必须用 JSON 的数字/布尔类型，别写成字符串）：常量
    ///   - `"$point.z"`：输入点坐标（point / start / end + x|y|z）
    ///   - `"$outline"` / `"$path"`：轮廓 / 路径表达式（仅对数组类型属性有效）
    ///   - `"$height"`：整个命令的字段参数
    ///   - `"$point.z + $height"`：简单算术（+ - * /，左到右，无优先级）
    ///
    /// 类型由目标属性推断，构件绑定值与属性类型必须吻合（string/double/int/double[]/List&lt;double[]&gt;）。
    /// </summary>
    public sealed class Model3DRecipeDefinition
    {
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("command")] public string Command { get; set; } = "";
        /// <summary>
        /// Kept as text and converted only in ToRecipes, so an unknown input kind fails there, not
        /// in Parse.
        /// </summary>
        [JsonPropertyName("input")] public string Input { get; set; } = ModelInputKind.Point.ToString();
        [JsonPropertyName("panelTitle")] public string? PanelTitle { get; set; }
        [JsonPropertyName("pointPrompt")] public string? PointPrompt { get; set; }
        [JsonPropertyName("startPrompt")] public string? StartPrompt { get; set; }
        [JsonPropertyName("endPrompt")] public string? EndPrompt { get; set; }
        [JsonPropertyName("outlinePrompt")] public string? OutlinePrompt { get; set; }
        [JsonPropertyName("pathPrompt")] public string? PathPrompt { get; set; }
        [JsonPropertyName("fields")] public List<RecipeField> Fields { get; set; } = new List<RecipeField>();
        /// <summary>
        /// Values stay as JsonElement so their evaluation waits until the actual input geometry is
        /// known.
        /// </summary>
        [JsonPropertyName("component")] public Dictionary<string, JsonElement> Component { get; set; }
            = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>定义文件的解析与解释。</summary>
    public static class Model3DRecipeLoader
    {
        /// <summary>
        /// Property names match case-insensitively, comments and trailing commas are tolerated, and
        /// enums may be given by name.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Keyed by the binding name as written, so "width" and "Width" get separate entries that
        /// resolve to the same property. Names that match no property are cached too, as null.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> PropertyCache = new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// The lock serialises access to the shared cache when Compose runs on several threads.
        /// </summary>
        private static readonly object PropertyLock = new object();

        /// <summary>
        /// 把定义文件文本解析为 `Model3DRecipeDocument`。格式错误一律抛错 —— 静默跳过坏配方
        /// 等于让用户按构件种类查不到命令，最难排查。
        /// </summary>
        public static Model3DRecipeDocument Parse(string json, string source)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException(source + ": 文件为空");

            Model3DRecipeDocument doc;
            try
            {
                // Any deserializer failure is rethrown as InvalidDataException carrying the source
                // name and the original message.
                doc = JsonSerializer.Deserialize<Model3DRecipeDocument>(json, Options)!;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException(source + ": JSON 解析失败 —— " + ex.Message);
            }
            // JSON text "null" deserializes to null and is rejected here.
            if (doc is null) throw new InvalidDataException(source + ": 解析结果为空");
            // A blank schema is accepted. Any version suffix is accepted, e.g. "cadqto.recipe/2".
            if (!string.IsNullOrWhiteSpace(doc.Schema) && !doc.Schema!.StartsWith("cadqto.recipe/", StringComparison.Ordinal))
            {
                throw new InvalidDataException(source + ": 不认识的 schema '" + doc.Schema + "'");
            }

            // Only kind and a non-empty component map are required. Fields, prompts and command
            // are not checked.
            foreach (var recipe in doc.Recipes)
            {
                if (string.IsNullOrWhiteSpace(recipe.Kind)) throw new InvalidDataException(source + ": 有配方缺少 kind");
                if (recipe.Component is null || recipe.Component.Count == 0)
                {
                    throw new InvalidDataException(source + ": " + recipe.Kind + " 没有 component 绑定（建不出构件）");
                }
            }
            return doc;
        }

        public static Model3DRecipeDocument LoadFile(string path)
        {
            // The missing-file case is checked up front so the exception names the path.
            if (!File.Exists(path)) throw new FileNotFoundException("找不到构件定义文件：" + path, path);
            return Parse(File.ReadAllText(path), path);
        }

        /// <summary>把解析后的文档解释成 `Model3DRecipe`（= 构件族规则引擎的输入）。</summary>
        public static List<Model3DRecipe> ToRecipes(Model3DRecipeDocument doc, IReadOnlyList<Model3DKindSpec> allSpecs)
        {
            var recipes = new List<Model3DRecipe>();
            // A null document yields an empty list instead of throwing.
            if (doc is null) return recipes;

            foreach (var def in doc.Recipes)
            {
                var definition = def;
                var fields = def.Fields?.ToArray() ?? Array.Empty<RecipeField>();
                // Maps each field name, case-insensitively, to its type, defaulting to "number".
                // Two fields whose names differ only by case make ToDictionary throw.
                var fieldTypes = fields.ToDictionary(f => f.Name, f => f.Type ?? "number", StringComparer.OrdinalIgnoreCase);

                recipes.Add(new Model3DRecipe
                {
                    Industry = doc.Industry,
                    Kind = definition.Kind,
                    Title = definition.Title,
                    Command = definition.Command,
                    PanelTitle = definition.PanelTitle,
                    Prefix = string.IsNullOrEmpty(doc.Prefix) ? "[" + doc.Industry + "] " : doc.Prefix,
                    AppId = doc.AppId,
                    Specs = allSpecs,
                    Input = ParseInput(def.Input),
                    Fields = fields,
                    PointPrompt = def.PointPrompt,
                    StartPrompt = def.StartPrompt,
                    EndPrompt = def.EndPrompt,
                    OutlinePrompt = def.OutlinePrompt,
                    PathPrompt = def.PathPrompt,
                    Compose = geometry => Materialize(definition, fieldTypes, geometry)
                });
            }
            return recipes;
        }

        public static ModelInputKind ParseInput(string text)
        {
            ModelInputKind kind;
            // Matching is case-insensitive. A numeric string such as "1" also parses, because
            // Enum.TryParse accepts underlying values.
            if (Enum.TryParse(text, true, out kind)) return kind;
            throw new InvalidDataException("未知输入形态 '" + text + "'（可选：Section/Point/TwoPoints/Path/Outline/Custom）");
        }

        /// <summary>按定义逐属性求值并赋给 `Model3DComponent`。</summary>
        private static Model3DComponent Materialize(Model3DRecipeDefinition def,
                                                    Dictionary<string, string> fieldTypes,
                                                    Model3DRecipeGeometry geometry)
        {
            // Bindings apply in dictionary order. A binding that evaluates to null is skipped and
            // leaves the property's default.
            var component = new Model3DComponent { Kind = def.Kind };
            foreach (var entry in def.Component)
            {
                var value = Evaluate(entry.Value, geometry, fieldTypes);
                if (value is null) continue;
                SetProperty(component, entry.Key, value);
            }
            return component;
        }

        private static void SetProperty(Model3DComponent component, string name, object value)
        {
            PropertyInfo prop;
            lock (PropertyLock)
            {
                if (!PropertyCache.TryGetValue(name, out prop!))
                {
                    prop = typeof(Model3DComponent).GetProperty(name, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                    PropertyCache[name] = prop!;
                }
            }
            // Names matching no public property, or a read-only one, are silently ignored.
            if (prop == null || !prop.CanWrite) return;

            try
            {
                // Convert.ToInt32 rounds a double to even, so 2.5 becomes 2 and 3.5 becomes 4. A
                // conversion that throws, such as text to a number, is swallowed and leaves the
                // property unchanged. Properties of any other type, bool included, are never
                // written.
                if (prop.PropertyType == typeof(double)) prop.SetValue(component, Convert.ToDouble(value, CultureInfo.InvariantCulture));
                else if (prop.PropertyType == typeof(double?)) prop.SetValue(component, (double?)Convert.ToDouble(value, CultureInfo.InvariantCulture));
                else if (prop.PropertyType == typeof(int)) prop.SetValue(component, Convert.ToInt32(value, CultureInfo.InvariantCulture));
                else if (prop.PropertyType == typeof(string)) prop.SetValue(component, Convert.ToString(value, CultureInfo.InvariantCulture));
                else if (prop.PropertyType == typeof(List<double[]>))
                {
                    // "$outline" → List<double[]>
                    if (value is List<double[]> list) prop.SetValue(component, list);
                }
                else if (prop.PropertyType == typeof(double[]))
                {
                    // "$point" → { x, y, z }
                    if (value is double[] arr) prop.SetValue(component, arr);
                }
            }
            catch (Exception)
            {
                // skip incompatible property-value
            }
        }

        /// <summary>
        /// 求值构件绑定的一个条目。常量直接取 CLR 值；`$` 开头的串是表达式：
        ///   $field.&lt;name&gt;             —— 命令参数（高、直径、壁厚…）
        ///   $point.x/.y/.z           —— 输入点坐标（.x .y .z 三取一）
        ///   $start.x/.z、$end.y …    —— Custom 输入的起止点坐标
        ///   $outline                  —— 轮廓/路径点列（与属性类型吻合）
        /// 后面提供 `+ - * /`。
        /// </summary>
        private static object? Evaluate(JsonElement element, Model3DRecipeGeometry geometry, Dictionary<string, string> fieldTypes)
        {
            // Numbers become double and booleans become 1.0 or 0.0. Arrays, objects and JSON null
            // return null, so the binding is skipped.
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    return element.GetDouble();
                case JsonValueKind.String:
                    return EvaluateText(element.GetString(), geometry, fieldTypes);
                case JsonValueKind.True:
                    return 1.0;
                case JsonValueKind.False:
                    return 0.0;
                default:
                    return null;
            }
        }

        private static object? EvaluateText(string? text, Model3DRecipeGeometry geometry, Dictionary<string, string> fieldTypes)
        {
            // A blank string returns the empty string, not null, so a string property still
            // receives it.
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // Text without a leading "$" is a literal and is returned unchanged.
            if (!text.StartsWith("$", StringComparison.Ordinal)) return text;

            // 二元算术（左到右，无优先级）。用 + - * / 前后都有空格来判定，避免误切负号与数字内的符号。
            foreach (var op in new[] { '+', '-', '*', '/' })
            {
                var opIndex = text.LastIndexOf(" " + op + " ", StringComparison.Ordinal);
                if (opIndex < 0) continue;
                var leftText = text.Substring(0, opIndex);
                var rightText = text.Substring(opIndex + 3);
                var left = ToNumber(EvaluateText(leftText.Trim(), geometry, fieldTypes), geometry, leftText);
                var right = ToNumber(EvaluateText(rightText.Trim(), geometry, fieldTypes), geometry, rightText);
                return op == '+' ? left + right
                     : op == '-' ? left - right
                     : op == '*' ? left * right
                     : (right == 0 ? 0.0 : left / right);
            }

            var expr = text.Substring(1).Trim();

            // 整体属性
            if (expr.Equals("outline", StringComparison.OrdinalIgnoreCase)) return geometry.Outline;
            if (expr.Equals("path", StringComparison.OrdinalIgnoreCase)) return geometry.Path;

            // 点/起/止 坐标
            if (expr.Equals("point", StringComparison.OrdinalIgnoreCase)) return geometry.Point;
            if (expr.Equals("start", StringComparison.OrdinalIgnoreCase)) return geometry.Start;
            if (expr.Equals("end", StringComparison.OrdinalIgnoreCase)) return geometry.End;

            // 带后缀：field.名称、point.x、start.z 等
            var dotIndex = expr.IndexOf('.');
            if (dotIndex > 0)
            {
                var prefix = expr.Substring(0, dotIndex).ToLowerInvariant();
                var suffix = expr.Substring(dotIndex + 1).ToLowerInvariant();

                // The field name keeps its original case, and the type lookup is case-insensitive.
                // Text and choice fields return strings, integer fields return a double, and
                // everything else is read as a number defaulting to 0.
                if (prefix == "field")
                {
                    var name = expr.Substring(dotIndex + 1);
                    var type = fieldTypes.TryGetValue(name, out var t) ? t : "number";
                    if (type.Equals("text", StringComparison.OrdinalIgnoreCase)) return geometry.Input.Text(name, string.Empty);
                    if (type.Equals("integer", StringComparison.OrdinalIgnoreCase)) return (double)geometry.Input.Integer(name, 0);
                    if (type.Equals("choice", StringComparison.OrdinalIgnoreCase)) return geometry.Input.Choice(name, string.Empty, string.Empty);
                    return geometry.Input.Number(name, 0.0);
                }

                // An unknown prefix, an array shorter than 3 or an unknown suffix yields 0.
                // Example: "$start.z" returns Start[2].
                var pts = prefix == "point" ? geometry.Point : prefix == "start" ? geometry.Start : prefix == "end" ? geometry.End : null;
                if (pts is null || pts.Length < 3) return 0.0;
                return suffix == "x" ? pts[0] : suffix == "y" ? pts[1] : suffix == "z" ? pts[2] : 0.0;
            }

            // 裸名：回落到字段值（兼容老的 $height 写法）
            var value = geometry.Input.Text(expr, string.Empty);
            if (!string.IsNullOrEmpty(value)) return value!;
            return 0.0;
        }

        private static double ToNumber(object? value, Model3DRecipeGeometry geometry, string? source)
        {
            // Arrays and unparsable text count as 0. NumberStyles.Any with the invariant culture
            // accepts group separators, so "1,000" parses to 1000.
            if (value is double d) return d;
            if (value is int i) return i;
            if (value is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) return parsed;
            return 0.0;
        }
    }
}
