/*
 * Hands a command typed parameter values, one key at a time. When a dictionary of panel values was
 * supplied, each lookup reads the key and records it as consumed. When there is no dictionary, or
 * the key is absent, it prompts on the AutoCAD command line with the fallback as the default.
 * Every prompt that does not end with OK throws ParamCancelException. Integer and Flag reuse
 * Number and Choice for their prompts, and UnusedKeys reports the dictionary entries the command
 * never asked for.
 */
namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 参数取值小向导（命令侧）：有参数面板值就直接用，没有就走命令行兜底。
    /// 调用方 <c>context.Run</c> 捕获 <see cref="ParamCancelException"/> 正常结束命令。
    /// </summary>
    public sealed class ParamInput : System.IDisposable
    {
        private readonly string _prefix;
        private readonly Autodesk.AutoCAD.EditorInput.Editor _editor;
        /// <summary>
        /// Even with a dictionary, a key it lacks still falls through to the command-line prompt.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _values; // null => 纯命令源头行为
        /// <summary>
        /// Keys in the order they were read; a key read twice is harmless because UnusedKeys takes
        /// a set difference.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _consumed;
        private readonly bool _interactive;

        internal ParamInput(string prefix, Autodesk.AutoCAD.EditorInput.Editor editor, System.Collections.Generic.Dictionary<string, string> values, bool interactive)
        {
            _prefix = prefix ?? string.Empty;
            _editor = editor;
            _values = values;
            _interactive = interactive;
            _consumed = new System.Collections.Generic.List<string>();
        }

        /// <summary>是否拿到了面板给的值（调用方可据此决定 UnusedKeys 的提示文案）。</summary>
        public bool FromPanel => _values != null;

        public double Number(string key, double fallback)
        {
            string text;
            // A key present in the dictionary wins even when its text is empty or unparsable:
            // ParseDouble then returns the fallback and no prompt is shown.
            if (_values != null && _values.TryGetValue(key, out text))
            {
                _consumed.Add(key);
                return ParseDouble(text, fallback);
            }

            var options = new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions(Prompt(key, fallback.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
            {
                DefaultValue = fallback,
                UseDefaultValue = true,
                AllowNone = false,
            };
            // Enter accepts the default because UseDefaultValue is set; Esc or any other non-OK
            // status ends the whole command through the exception.
            var pr = _editor.GetDouble(options);
            if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                throw new ParamCancelException();
            }

            return pr.Value;
        }

        public int Integer(string key, int fallback)
        {
            // Rounds, then clamps at zero. Under banker's rounding 2.5 gives 2, 3.6 gives 4, and
            // -3 gives 0; the int fallback is widened to double, so the prompt shows it as a plain
            // number.
            return (int)System.Math.Max(0, System.Math.Round(Number(key, fallback)));
        }

        /// <summary>文本字段（材质、构件编号等）；命令源头简单 GetString，回车 = 兜底值。</summary>
        public string Text(string key, string fallback)
        {
            string text;
            if (_values != null && _values.TryGetValue(key, out text))
            {
                _consumed.Add(key);
                return string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
            }

            var options = new Autodesk.AutoCAD.EditorInput.PromptStringOptions(Prompt(key, fallback))
            {
                DefaultValue = fallback,
                UseDefaultValue = true,
            };
            var pr = _editor.GetString(options);
            if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                throw new ParamCancelException();
            }

            return string.IsNullOrWhiteSpace(pr.StringResult) ? fallback : pr.StringResult.Trim();
        }

        /// <summary>
        /// 单选：<paramref name="choices"/> 是以 <c>/</c> 分隔的 CAD 关键字字符串，
        /// 命令侧用 <c>GetKeywords</c>（默认 = <paramref name="fallback"/>）；
        /// 面板值形如「选项名(快捷键)」时取括号内的内容，否则取原文本。
        /// </summary>
        public string Choice(string key, string choices, string fallback)
        {
            string text;
            if (_values != null && _values.TryGetValue(key, out text))
            {
                _consumed.Add(key);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return fallback;
                }

                // Takes the text inside the brackets only when the opening bracket is not the
                // first character and the text ends with ")". For example, "Rectangle(R)" gives
                // "R", while "(R)" is returned whole. The closing bracket is always taken to be
                // the last character, so "A(B)C)" yields "B)C".
                int bracket = text.IndexOf('(');
                return bracket > 0 && text.EndsWith(")", System.StringComparison.Ordinal)
                    ? text.Substring(bracket + 1, text.Length - bracket - 2).Trim()
                    : text.Trim();
            }

            var options = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(Prompt(key, fallback))
            {
                AllowNone = false,
            };
            // Empty segments from leading, trailing or doubled slashes are skipped; for example,
            // "Yes//No/" adds only Yes and No.
            foreach (var kw in (choices ?? string.Empty).Split('/'))
            {
                if (!string.IsNullOrWhiteSpace(kw))
                {
                    options.Keywords.Add(kw.Trim());
                }
            }

            options.Keywords.Default = fallback;
            var pr = _editor.GetKeywords(options);
            if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                throw new ParamCancelException();
            }

            // Returns the keyword as the editor reports it; unlike the panel branch, no bracket
            // stripping happens here.
            return pr.StringResult;
        }

        /// <summary>开关：命令侧关键字 Yes/No（命令行保持可用），面板值 0/1/true/false…</summary>
        public bool Flag(string key, bool fallback)
        {
            string text;
            if (_values != null && _values.TryGetValue(key, out text))
            {
                _consumed.Add(key);
                return ParseBool(text, fallback);
            }

            // Without a panel value, only the keyword "Yes", compared case-insensitively, yields
            // true.
            return string.Equals(
                Choice(key, "Yes/No", fallback ? "Yes" : "No"),
                "Yes",
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 面板给了但始终没取用的键（顺序按面板字段顺序）。
        /// 命令源头没有面板值（恒为空）。
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> UnusedKeys
        {
            get
            {
                // Except compares case-insensitively and returns each unread key once, in the
                // order of _values.Keys. It is deferred, so reads made before the sequence is
                // enumerated are reflected.
                return _values == null
                    ? System.Linq.Enumerable.Empty<string>()
                    : System.Linq.Enumerable.Except(_values.Keys, _consumed, System.StringComparer.OrdinalIgnoreCase);
            }
        }

        public void Dispose()
        {
        }

        private string Prompt(string key, string fallback)
        {
            string label = ParamPanel.LabelFor(key);
            // The fallback appears in angle brackets only when non-empty. For example, an empty
            // prefix, key "width" and fallback "200" give a newline followed by "宽 <200>: ".
            return !string.IsNullOrEmpty(fallback)
                ? "\n" + _prefix + label + " <" + fallback + ">: "
                : "\n" + _prefix + label + ": ";
        }

        private static double ParseDouble(string text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            double parsed;
            // Float style with invariant culture accepts "1.5e3" but neither thousands separators
            // nor a comma decimal, so "1,5" returns the fallback.
            return double.TryParse(text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : fallback;
        }

        private static bool ParseBool(string text, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            // Matching happens after trimming and lowercasing; any other text, such as "maybe",
            // returns the fallback rather than false.
            string t = text.Trim().ToLowerInvariant();
            if (t == "1" || t == "true" || t == "yes" || t == "y" || t == "是")
            {
                return true;
            }

            if (t == "0" || t == "false" || t == "no" || t == "n" || t == "否")
            {
                return false;
            }

            return fallback;
        }
    }

    /// <summary>用户在参数面板点「取消」：命令侧 <c>context.Run</c> 捕获后正常结束（不算异常）。</summary>
    public sealed class ParamCancelException : System.Exception
    {
        public ParamCancelException() : base("用户取消")
        {
        }
    }
}
