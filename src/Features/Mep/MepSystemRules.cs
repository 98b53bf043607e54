/*
 * Holds system definitions and the rules that assign a component to one of them. Detect tries, in
 * order, the component's own system tag, then a "system" entry in its props, then keyword matches
 * against layer, specification, code and material. It uses the given catalog or
 * MepSystemCatalog.Default. An explicit tag that matches nothing still yields a definition with
 * code "?", which keeps the tag as its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using CadQuantityTakeoffToolbox.Modeling3D;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>A single MEP system definition (code + display name + recognition keywords + colour).</summary>
public sealed class MepSystemDefinition
{
    [JsonPropertyName("code")] public string Code { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; }
    /// <summary>
    /// Colour index, 7 when absent from the JSON.
    /// </summary>
    [JsonPropertyName("color")] public int ColorIndex { get; set; } = 7;
    /// <summary>Keywords used by the component-based MEP recognition (ISO codes + legacy vocabulary).</summary>
    [JsonPropertyName("keywords")] public string[] Keywords { get; set; } = Array.Empty<string>();
    [JsonPropertyName("order")] public int Order { get; set; }
    [JsonPropertyName("builtin")] public bool BuiltIn { get; set; }

    /// <summary>
    /// Derived from Name and left out of JSON.
    /// </summary>
    [JsonIgnore] public string Layer => "安装-系统图-" + Name;

    /// <summary>
    /// Copies the keyword array, so edits to the clone's keywords leave the source untouched.
    /// </summary>
    public MepSystemDefinition Clone() => new()
    {
        Code = Code, Name = Name, ColorIndex = ColorIndex, Order = Order, BuiltIn = BuiltIn,
        Keywords = (Keywords ?? Array.Empty<string>()).ToArray()
    };
}

/// <summary>Detects the MEP system of component entities across B/S/H/water/drainage/HVAC/electrical.</summary>
public static class MepSystemRules
{
    public const string Unknown = "未识别";
    /// <summary>
    /// Marks a definition made on the fly from an unrecognised tag; MepCircuitBuilder treats "?" as
    /// having no code.
    /// </summary>
    public const string CustomCode = "?";

    /// <summary>
    /// Resolves the system of a golden-model component: explicit system →
    /// layer semantics → specification/code/material keywords. Returns null
    /// when nothing matches (caller may fall back to drawing recognition).
    /// </summary>
    public static MepSystemDefinition Detect(Model3DComponent component, string layer = null,
        MepSystemCatalog catalog = null)
    {
        if (component == null) return null;
        catalog ??= MepSystemCatalog.Default;
        string tag = component.System;
        if (!string.IsNullOrWhiteSpace(tag))
            return catalog.Find(tag) ?? catalog.Match(tag)
                ?? new MepSystemDefinition { Code = CustomCode, Name = tag.Trim() };
        // Unlike the explicit tag, a props value that matches nothing falls through to the keyword
        // search.
        if (component.Props != null && component.Props.TryGetValue("system", out string p))
        {
            var fromProps = catalog.Find(p) ?? catalog.Match(p);
            if (fromProps != null) return fromProps;
        }
        // The first match wins, so a layer keyword outranks one in the specification.
        foreach (string text in new[] { layer, component.Specification, component.Code, component.Material })
        {
            var match = catalog.Match(text);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>First system whose keyword appears in the supplied text (closed-set / legacy helper).</summary>
    public static MepSystemDefinition DetectFromText(string text, MepSystemCatalog catalog = null)
        => (catalog ?? MepSystemCatalog.Default).Match(text);

    /// <summary>
    /// Uses the catalog's Find, the same lookup Detect tries first on an explicit tag.
    /// </summary>
    public static MepSystemDefinition ByName(string name, MepSystemCatalog catalog = null)
        => (catalog ?? MepSystemCatalog.Default).Find(name);

    /// <summary>Built-in system list (snapshot); user extensions live in <see cref="MepSystemCatalog"/>.</summary>
    public static readonly IReadOnlyList<MepSystemDefinition> Systems =
        MepSystemCatalog.CreateBuiltIn().Systems;
}
