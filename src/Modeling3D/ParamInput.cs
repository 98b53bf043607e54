/*
 * Takes each parameter of a 3D modelling command from a dictionary of form values when one is
 * given and holds the key; otherwise it prompts on the AutoCAD command line. Every typed getter
 * follows that path. A found key is recorded as consumed and parsed leniently, using the fallback
 * on bad input, while a prompt whose status is not OK throws ParamCancelException. Choice reduces
 * options to their bracketed short code and maps answers back to it, and UnusedKeys later lists
 * form keys that no getter asked for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 命令参数输入的统一抽象。
    ///
    /// 同一条 3D 建模命令既可由 CAD 命令行逐项录入，也可由表单一次性给出全部参数。
    /// 本类负责决定每个字段的取值来源：有表单值时查键值，否则当场在命令行
    /// GetDouble / GetString / GetKeywords。
    /// 从表单取到的键会被记下，<see cref="UnusedKeys"/> 返回本次没有问过的键。
    /// </summary>
    public sealed class ParamInput : IDisposable
    {
        private readonly string _prefix;
        private readonly Editor _editor;
        /// <summary>
        /// Even when this is non-null, a key it lacks is still prompted for on the command line
        /// rather than defaulted.
        /// </summary>
        private readonly Dictionary<string, string> _values; // null == CAD 命令行模式
        /// <summary>
        /// A list, so a key read twice appears twice; UnusedKeys compares against it
        /// case-insensitively, whatever comparer the dictionary itself uses for lookups.
        /// </summary>
        private readonly List<string> _consumed = new List<string>();
        private readonly bool _interactive;

        internal ParamInput(string prefix, Editor editor,
                            Dictionary<string, string> values, bool interactive)
        {
            _prefix = prefix ?? string.Empty;
            _editor = editor;
            _values = values;
            _interactive = interactive;
        }

        /// <summary>本次是否走表单（值已拿到）；否则就是 CAD 命令行逐项提问。</summary>
        public bool FromPanel => _values != null;

        public double Number(string key, double fallback)
        {
            if (_values != null && _values.TryGetValue(key, out var raw))
            {
                _consumed.Add(key);
                // Blank or unparseable text yields the fallback, and so does a decimal comma such
                // as "1,5", because parsing uses the invariant culture.
                return ParseDouble(raw, fallback);
            }

            var opt = new PromptDoubleOptions(Prompt(key, fallback.ToString("0.###", CultureInfo.InvariantCulture)))
            {
                DefaultValue = fallback,
                UseDefaultValue = true,
                AllowNone = false
            };
            var r = _editor.GetDouble(opt);
            // Any status other than OK, including a cancelled prompt, aborts the whole command
            // through ParamCancelException rather than returning the fallback.
            if (r.Status != PromptStatus.OK) throw new ParamCancelException();
            return r.Value;
        }

        public int Integer(string key, int fallback)
        {
            var v = Number(key, fallback);
            // Negative values clamp to 0, and Math.Round uses banker's rounding, so 2.5 gives 2,
            // 3.5 gives 4 and -1.2 gives 0.
            return (int)Math.Max(0, Math.Round(v));
        }

        public string Text(string key, string fallback)
        {
            if (_values != null && _values.TryGetValue(key, out var raw))
            {
                _consumed.Add(key);
                return string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
            }

            var opt = new PromptStringOptions(Prompt(key, fallback)) { DefaultValue = fallback, UseDefaultValue = true };
            var r = _editor.GetString(opt);
            if (r.Status != PromptStatus.OK) throw new ParamCancelException();
            return string.IsNullOrWhiteSpace(r.StringResult) ? fallback : r.StringResult.Trim();
        }

        public string Choice(string key, string choices, string fallback)
        {
            if (_values != null && _values.TryGetValue(key, out var raw))
            {
                _consumed.Add(key);
                // Form values are only reduced to their bracketed code, e.g. "是(Y)" to "Y", and
                // are not checked against the listed choices.
                return string.IsNullOrWhiteSpace(raw) ? KeywordOf(fallback) : KeywordOf(raw);
            }

            var opt = new PromptKeywordOptions(Prompt(key, KeywordOf(fallback)))
            {
                AllowNone = false
            };
            // 关键字取括号内的短码，上屏名用选项的完整文字。
            foreach (var token in SplitChoices(choices))
            {
                var keyword = KeywordOf(token);
                if (string.IsNullOrWhiteSpace(keyword)) continue;
                // A token without a bracketed code is added as a plain keyword; otherwise the code
                // serves as both global and local name and the full token is the display text.
                if (string.Equals(keyword, token, StringComparison.Ordinal))
                    opt.Keywords.Add(keyword);
                else
                    opt.Keywords.Add(keyword, keyword, token);
            }
            // The default is reduced the same way as the options, so it names one of the added
            // keywords whenever fallback is one of the choices.
            opt.Keywords.Default = KeywordOf(fallback);
            var k = _editor.GetKeywords(opt);
            if (k.Status != PromptStatus.OK) throw new ParamCancelException();
            return NormalizeAnswer(k.StringResult, choices);
        }

        public bool Flag(string key, bool fallback)
        {
            if (_values != null && _values.TryGetValue(key, out var raw))
            {
                _consumed.Add(key);
                return ParseBool(raw, fallback);
            }

            var opt = new PromptKeywordOptions(Prompt(key, fallback ? "是" : "否"))
            {
                AllowNone = false
            };
            opt.Keywords.Add("Yes", "Y", "是(Y)");
            opt.Keywords.Add("No", "N", "否(N)");
            opt.Keywords.Default = fallback ? "Yes" : "No";
            var k = _editor.GetKeywords(opt);
            if (k.Status != PromptStatus.OK) throw new ParamCancelException();
            // Besides the global name "Yes", the local and display forms are also accepted as
            // true; every other answer reads as false.
            var answer = k.StringResult ?? string.Empty;
            return answer.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                   || answer.Equals("Y", StringComparison.OrdinalIgnoreCase)
                   || answer.Equals("是(Y)", StringComparison.OrdinalIgnoreCase)
                   || answer.Equals("是", StringComparison.OrdinalIgnoreCase);
        }

        // 回答可能是短码，也可能是选项的完整文字，统一折算为短码
        private static string NormalizeAnswer(string answer, string choices)
        {
            var raw = (answer ?? string.Empty).Trim();
            foreach (var token in SplitChoices(choices))
            {
                var keyword = KeywordOf(token);
                if (raw.Equals(keyword, StringComparison.OrdinalIgnoreCase)
                    || raw.Equals(token, StringComparison.OrdinalIgnoreCase))
                    return keyword;
            }
            // An answer matching no option is passed back trimmed but otherwise unchanged.
            return raw;
        }

        private static IEnumerable<string> SplitChoices(string choices)
        {
            var text = choices ?? string.Empty;
            // Any '|' makes it the only separator, so "A/B|C" splits into "A/B" and "C"; without
            // one, '/' is used.
            var separator = text.IndexOf('|') >= 0 ? '|' : '/';
            foreach (var token in text.Split(separator))
                if (!string.IsNullOrWhiteSpace(token)) yield return token.Trim();
        }

        // 「是(Y)」→「Y」，取括号内的短码供关键字匹配使用
        private static string KeywordOf(string token)
        {
            var t = (token ?? string.Empty).Trim();
            var idx = t.IndexOf('(');
            // Requires text before '(' and a trailing ')'. "是(Y)" has idx 1 and length 4, giving
            // Substring(2, 1) = "Y", while "(Y)" or "A(B)x" are returned whole.
            return idx > 0 && t.EndsWith(")", StringComparison.Ordinal) ? t.Substring(idx + 1, t.Length - idx - 2).Trim() : t;
        }

        /// <summary>表单参数里有、但本次没有问过的键。</summary>
        public IEnumerable<string> UnusedKeys =>
            _values == null ? Enumerable.Empty<string>() : _values.Keys.Except(_consumed, StringComparer.OrdinalIgnoreCase);

        public void Dispose() { }

        private string Prompt(string key, string fallback)
        {
            var label = ParamPanel.LabelFor(key);
            return "\n" + _prefix + label + ": ";
        }

        private static double ParseDouble(string text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // NumberStyles.Float allows a sign, an exponent and a decimal point but no thousands
            // separators.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                ? d : fallback;
        }

        private static bool ParseBool(string text, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var t = text.Trim().ToLowerInvariant();
            if (t == "1" || t == "true" || t == "yes" || t == "y" || t == "是") return true;
            if (t == "0" || t == "false" || t == "no" || t == "n" || t == "否") return false;
            // Unrecognised text such as "maybe" keeps the fallback instead of counting as false.
            return fallback;
        }
    }
}
