/*
 * Turns free-form host identifiers into the canonical ids autocad, excel, wps and revit. Normalize
 * trims and lowercases, and Canonical folds aliases on top of that; IsKnown, DisplayName and
 * NormalizeAll all build on Canonical.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>主机平台规范化。</summary>
public static class HostPlatform
{
    public const string AutoCad = "autocad";
    public const string Excel = "excel";
    public const string Wps = "wps";
    public const string Revit = "revit";

    public static readonly string[] Known = { AutoCad, Excel, Wps, Revit };
    public static readonly string[] Default = { AutoCad };

    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value!.Trim().ToLowerInvariant();
    }

    /// <summary>别名折叠：cad/acad/autocad.exe → autocad；office.excel/msexcel → excel；wps.et/et/kingsoft → wps。</summary>
    public static string? Canonical(string? value)
    {
        var normalized = Normalize(value);
        if (normalized is null)
        {
            return null;
        }

        // Unlisted values pass through normalized, so " Revit " becomes "revit" and "Max" stays
        // "max", which IsKnown then rejects.
        return normalized switch
        {
            "cad" or "acad" or "autocad.exe" => AutoCad,
            "office.excel" or "msexcel" => Excel,
            "wps.et" or "et" or "kingsoft" => Wps,
            _ => normalized,
        };
    }

    public static bool IsKnown(string? value)
    {
        var canonical = Canonical(value);
        return canonical is not null && Array.IndexOf(Known, canonical) >= 0;
    }

    /// <summary>
    /// Unrecognized ids show the caller's raw, unnormalized value; null shows the "(未声明)"
    /// placeholder.
    /// </summary>
    public static string DisplayName(string? value) => Canonical(value) switch
    {
        AutoCad => "AutoCAD",
        Excel => "Excel",
        Wps => "WPS",
        Revit => "Revit",
        _ => (value ?? "(未声明)"),
    };

    /// <summary>规范化多个主机标识；空或全部为空白时回退到默认 AutoCAD。</summary>
    public static string[] NormalizeAll(string[]? values)
    {
        if (values is null || values.Length == 0)
        {
            // Returns the static Default array itself, not a copy.
            return Default;
        }

        var result = new List<string>(values.Length);
        foreach (var raw in values)
        {
            var canonical = Canonical(raw);
            // Duplicates are dropped after folding: ["CAD", "acad", "Excel", " "] yields
            // ["autocad", "excel"].
            if (canonical is not null && result.IndexOf(canonical) < 0)
            {
                result.Add(canonical);
            }
        }

        return result.Count == 0 ? Default : result.ToArray();
    }
}
