/*
 * Describes one input field for component parameters: key, label, kind, unit, hint, optional
 * choices and a default that is always held as text. Static factories fill these in and format the
 * default for each kind. WithHint adds a hint in a chained call. ParamCancelException is the
 * exception raised when the user cancels parameter input.
 */
using System.Globalization;

namespace CadQuantityTakeoffToolbox.Modeling3D;

/// <summary>参数输入被用户取消时抛出。</summary>
public sealed class ParamCancelException : Exception
{
    public ParamCancelException() : base("用户取消") { }
}

/// <summary>一个构件参数字段的描述（强类型工厂方法下面生成）。</summary>
public sealed class ParamField
{
    public string Key { get; set; }

    public string Label { get; set; }

    public ParamFieldKind Kind { get; set; }

    public string Default { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    public string Hint { get; set; } = string.Empty;

    public IReadOnlyList<string>? Choices { get; set; }

    public static ParamField Number(string key, string label, double value, string unit = "mm")
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Number, Default = value.ToString("0.###", CultureInfo.InvariantCulture), Unit = unit };

    public static ParamField Integer(string key, string label, int value, string unit = "")
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Integer, Default = value.ToString(CultureInfo.InvariantCulture), Unit = unit };

    public static ParamField Text(string key, string label, string value)
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Text, Default = value ?? string.Empty };

    public static ParamField Choice(string key, string label, string value, params string[] choices)
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Choice, Default = value ?? string.Empty, Choices = choices ?? Array.Empty<string>() };

    public static ParamField Flag(string key, string label, bool value)
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Bool, Default = value ? "1" : "0" };

    public static ParamField Multiline(string key, string label, string value)
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Multiline, Default = value ?? string.Empty };

    public static ParamField ReadOnly(string key, string label, string value)
        => new ParamField { Key = key, Label = label, Kind = ParamFieldKind.ReadOnly, Default = value ?? string.Empty };

    /// <summary>
    /// Sets the hint on this same instance and returns it, so it can be chained onto a factory
    /// call.
    /// </summary>
    public ParamField WithHint(string hint) { Hint = hint; return this; }
}
