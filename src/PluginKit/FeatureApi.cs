/*
 * The plain data of a feature's external API: an operation's description, the result envelope
 * that every ApiInvoke returns, and the helpers that read arguments out of the JSON text and turn
 * results back into plain objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>功能对外公开的一条 API 路由。</summary>
public sealed class FeatureApiOperation
{
    public string Route { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>参数的 JSON Schema 文本。</summary>
    public string ArgsSchema { get; set; } = "{\"type\":\"object\",\"properties\":{}}";
    public bool ReadOnly { get; set; }
    /// <summary>本路由可替代的交互式命令路由（如 CADQTO_AZ_QT）。</summary>
    public string[] ReplacesRoutes { get; set; } = System.Array.Empty<string>();
    /// <summary>所属功能部件；为空时由入口按类型名填入。</summary>
    public string? FeatureId { get; set; }
}

/// <summary>API 调用结果：成功带数据，失败带原因。</summary>
public sealed class FeatureApiResult
{
    public bool Ok { get; private set; }
    public string Error { get; private set; } = "";
    public object? Data { get; private set; }

    /// <summary>
    /// The private setters mean a result is built only through these two factories. Fail turns a
    /// null error into an empty string, so Error is never null.
    /// </summary>
    public static FeatureApiResult Success(object? data) => new FeatureApiResult { Ok = true, Data = data };
    public static FeatureApiResult Fail(string error) => new FeatureApiResult { Ok = false, Error = error ?? "" };
}

/// <summary>API 参数读取：缺省或类型不符时取默认值。</summary>
public static class FeatureApiArgs
{
    static readonly JsonSerializerOptions JsonOpts = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>解析参数 JSON；空串视为 {}。</summary>
    public static JsonElement Parse(string? json)
    {
        // Null, empty or whitespace input parses as an empty object. Malformed text makes
        // JsonDocument.Parse throw a JsonException.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        // Clone detaches the root from the document that the using disposes, so the returned
        // element stays readable after this method returns.
        return doc.RootElement.Clone();
    }

    /// <summary>取对象属性；args 不是对象或没有该属性时返回 false。</summary>
    public static bool TryGet(JsonElement args, string name, ref JsonElement value)
    {
        // On failure the ref argument keeps whatever value the caller passed in.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var found)) return false;
        value = found;
        return true;
    }

    public static string String(JsonElement args, string name, string defaultValue = null)
    {
        JsonElement v = default;
        if (!TryGet(args, name, ref v)) return defaultValue;
        // Numbers and booleans come back as their raw JSON text, so 12.50 gives "12.50" and true
        // gives "true". A JSON null, object or array gives the default.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? defaultValue,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => defaultValue,
        };
    }

    public static double Double(JsonElement args, string name, double defaultValue = 0)
    {
        JsonElement v = default;
        if (!TryGet(args, name, ref v)) return defaultValue;
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        // Strings are parsed with the invariant culture, so "1.5" gives 1.5. "1,5" fails to parse
        // and falls back to the default.
        if (v.ValueKind == JsonValueKind.String &&
            double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return defaultValue;
    }

    public static int Int(JsonElement args, string name, int defaultValue)
    {
        // NaN is the "absent or unreadable" signal from Double. Math.Round uses banker's rounding
        // by default, so 2.5 gives 2 and 3.5 gives 4.
        var d = Double(args, name, double.NaN);
        return double.IsNaN(d) ? defaultValue : (int)Math.Round(d);
    }

    public static bool Bool(JsonElement args, string name, bool defaultValue)
    {
        JsonElement v = default;
        if (!TryGet(args, name, ref v)) return defaultValue;
        if (v.ValueKind == JsonValueKind.True) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        // bool.TryParse ignores case, so "True" and "false" are read. "1" or "yes" give the
        // default.
        if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var b)) return b;
        return defaultValue;
    }

    /// <summary>数组属性的元素；缺省或不是数组时为空序列。</summary>
    public static IEnumerable<JsonElement> Array(JsonElement args, string name)
    {
        JsonElement v = default;
        if (!TryGet(args, name, ref v) || v.ValueKind != JsonValueKind.Array) return System.Array.Empty<JsonElement>();
        var list = new List<JsonElement>();
        foreach (var e in v.EnumerateArray()) list.Add(e);
        return list;
    }

    /// <summary>把 JSON 文本转成普通对象（字典、列表、数、串、布尔、null）。</summary>
    public static object? JsonToObject(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return ToObject(doc.RootElement);
    }

    static object? ToObject(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new Dictionary<string, object?>();
                // If the JSON repeats a property name, the later value overwrites the earlier one.
                foreach (var p in e.EnumerateObject()) map[p.Name] = ToObject(p.Value);
                return map;
            case JsonValueKind.Array:
                var list = new List<object?>();
                foreach (var item in e.EnumerateArray()) list.Add(ToObject(item));
                return list;
            case JsonValueKind.String: return e.GetString();
            // Integers that fit in a long become long, so 3 gives 3L. Any other number becomes
            // double, so 2.5 gives 2.5.
            case JsonValueKind.Number: return e.TryGetInt64(out var l) ? l : e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    /// <summary>对象序列化为 JSON 文本（中文不转义）。</summary>
    public static string ToJson(object? value) => JsonSerializer.Serialize(value, JsonOpts);

    /// <summary>结果数据里某个列表属性的元素；不存在时为空表。</summary>
    public static IReadOnlyList<object?> ListOf(object? data, string name)
    {
        var list = new List<object?>();
        // A string is IEnumerable of chars, so it is excluded here and never split into
        // characters.
        if (Member(data, name) is IEnumerable items && items is not string)
            foreach (var item in items) list.Add(item);
        return list;
    }

    public static bool TryNumber(object? item, string name, out double value)
    {
        value = 0;
        switch (Member(item, name))
        {
            case null: return false;
            case JsonElement e when e.ValueKind == JsonValueKind.Number: value = e.GetDouble(); return true;
            // This case catches boxed numbers such as the long or double from ToObject, or int and
            // decimal. Strings and bools are excluded, so "5" or true do not count as numbers.
            case IConvertible c when c is not string && c is not bool:
                value = c.ToDouble(CultureInfo.InvariantCulture); return true;
            default: return false;
        }
    }

    public static bool TryBool(object? item, string name, out bool value)
    {
        value = false;
        switch (Member(item, name))
        {
            // Only real booleans count here. The text "true" is not accepted, unlike Bool.
            case bool b: value = b; return true;
            case JsonElement e when e.ValueKind is JsonValueKind.True or JsonValueKind.False: value = e.GetBoolean(); return true;
            default: return false;
        }
    }

    static object? Member(object? data, string name)
    {
        switch (data)
        {
            // Case order matters: Dictionary<string, object?> also implements the non-generic
            // IDictionary, but this first case takes it. Values of any other shape, such as lists
            // or plain objects, give null. ListOf then returns an empty list, and TryNumber and
            // TryBool return false.
            case IDictionary<string, object?> d: return d.TryGetValue(name, out var v) ? v : null;
            case JsonElement e when e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p): return p;
            case IDictionary legacy: return legacy.Contains(name) ? legacy[name] : null;
            default: return null;
        }
    }
}
