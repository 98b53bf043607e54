/*
 * Describes one parameter-panel field entirely as strings. The static factories each fix a kind
 * and turn a typed default into text: numbers get up to three decimals in invariant culture, and
 * flags become "1" or "0". The panel and the command side therefore exchange values only as
 * strings, matched by Key. WithHint changes the instance itself and returns it, so it can be
 * chained after a factory.
 */
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>参数面板的一个字段。Key 必须和该命令小向导使用的 key 一致。</summary>
    public sealed class ParamField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public ParamFieldKind Kind { get; set; }
        public string Default { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string Hint { get; set; } = string.Empty;          // 字段提示
        public IReadOnlyList<string> Choices { get; set; }        // Choice 字段的候选项

        /// <summary>
        /// "0.###" under invariant culture gives at most three decimals with a dot separator. For
        /// example, 2.5 becomes "2.5" and 1.23456 becomes "1.235", which the invariant parse on the
        /// command side reads back.
        /// </summary>
        public static ParamField Number(string key, string label, double value, string unit = "mm") =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Number, Default = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), Unit = unit };

        public static ParamField Integer(string key, string label, int value, string unit = "") =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Integer, Default = value.ToString(System.Globalization.CultureInfo.InvariantCulture), Unit = unit };

        public static ParamField Text(string key, string label, string value) =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Text, Default = value ?? string.Empty };

        /// <summary>单选字段；命令侧仍用 GetKeywords。</summary>
        public static ParamField Choice(string key, string label, string value, params string[] choices) =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Choice, Default = value ?? string.Empty, Choices = choices ?? new string[0] };

        /// <summary>
        /// "1" and "0" are both among the texts the command side's boolean parse accepts.
        /// </summary>
        public static ParamField Flag(string key, string label, bool value) =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Bool, Default = value ? "1" : "0" };

        public static ParamField Multiline(string key, string label, string value) =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Multiline, Default = value ?? string.Empty };

        /// <summary>只读行：值写在 Default。</summary>
        public static ParamField ReadOnly(string key, string label, string value) =>
            new ParamField { Key = key, Label = label, Kind = ParamFieldKind.ReadOnly, Default = value ?? string.Empty };

        /// <summary>
        /// Sets Hint on this same instance and returns it, so a call like
        /// ParamField.Flag(...).WithHint(...) builds the field in one expression.
        /// </summary>
        public ParamField WithHint(string hint)
        {
            Hint = hint;
            return this;
        }
    }
}
