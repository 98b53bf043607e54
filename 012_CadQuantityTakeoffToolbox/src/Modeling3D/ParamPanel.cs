/*
 * Collects a batch of modelling-command parameters, either through a modal dialog or through
 * AutoCAD command-line prompts, as chosen by CADQTO_MODEL_UI. In panel mode, Begin starts from
 * each field's default, overridden by the values last saved under the command's shortcut. It then
 * takes the final values from a CADQTO_MODEL_PRESET JSON or from ParamPanelForm and saves them to
 * a per-user JSON file. In command mode the returned ParamInput holds no values and prompts
 * through the Editor for each key the command reads. A cancelled dialog or prompt throws
 * ParamCancelException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using CadQuantityTakeoffToolbox.Infrastructure;

using CadQuantityTakeoffToolbox.PluginKit;

using CadQuantityTakeoffToolbox.Runtime;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 三维建模命令入口——可选参数面板。
    /// <para>
    /// 一个命令有两套入口：面板（对话框）和命令行（逐项提示）。本类只收敛面板这一端：
    /// 开关只有一个，就是环境变量 <c>CADQTO_MODEL_UI</c>，默认走面板，设成 <c>command</c> 回到命令行。
    /// 各命令不再关心窗口和面板本身，只把参数项列出来。
    /// </para>
    /// <para>
    /// 回归测试用 <c>CADQTO_MODEL_PRESET</c>——一段 JSON，
    /// 给了它面板整个不出现，不给则照常弹出面板。
    /// </para>
    /// </summary>
    public static class ParamPanel
    {
        /// <summary>UI 开关：空 / <c>panel</c> = 面板（缺省），<c>command</c> = 命令行（逃生口 + 无头开发）。</summary>
        public const string ModeVariable = "CADQTO_MODEL_UI";
        /// <summary>参数预设：一段 JSON，<c>{"length":"1200",...}</c>。给了就不弹窗，回归测试专用。</summary>
        public const string PresetVariable = "CADQTO_MODEL_PRESET";

        /// <summary>是否走对话框。开关的<b>唯一</b>真相在这里，别再散到各命令里各写一遍。</summary>
        public static bool PanelEnabled
        {
            // The value is trimmed and compared ignoring case, and only 'command' turns the panel
            // off. The variable is read on every access, so a change takes effect at the next
            // Begin.
            get
            {
                string m = (Environment.GetEnvironmentVariable(ModeVariable) ?? string.Empty).Trim();
                return !string.Equals(m, "command", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// This is a lazy, process-wide cache mapping shortcut to (key to text), with both levels
        /// case-insensitive. LastValues or SaveLastValues loads it on first use, and each save
        /// rewrites it to disk in full.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>>? _lastValues;
        /// <summary>
        /// Holds the cached path of last-values.json. It is left empty after a failed directory
        /// setup, and LastValuesFile does not treat that as final.
        /// </summary>
        private static string? _lastValuesPath;

        /// <summary>
        /// 取一批参数。<paramref name="shortcut"/> 只用来分桶记上次的值——<b>面板读写要同桶</b>，
        /// 否则读和写的键对不上，设计师点第二次就退到写死的默认值，等于没有。
        /// </summary>
        public static ParamInput Begin(FeatureContext context, string prefix, string shortcut,
            string title, IEnumerable<ParamField> fields)
        {
            // This is the active document's editor, which may be null. It is used only when
            // ParamInput prompts.
            Editor? editor = Application.DocumentManager.MdiActiveDocument?.Editor;
            // A null sequence and null entries are tolerated, and null entries are dropped.
            List<ParamField> list = (fields ?? Enumerable.Empty<ParamField>()).Where(f => f != null).ToList();

            // 默认走面板：对话框一次把全部参数收齐。
            // 空 / panel / 任何非 command 值都走面板——只有明确写 command 才退回命令行（逃生口 + 无头开发）。
            if (!PanelEnabled)
            {
                // 命令行模式——调用点原来那条 GetDouble/GetString/GetKeywords 链子原样继续。
                return new ParamInput(prefix, editor, null, interactive: true);
            }

            // 冷启动用命令自己的默认值当起点；有上次值就用上次值覆盖。
            Dictionary<string, string> last = LastValues(shortcut);
            // Every listed field gets an initial entry: a saved non-blank value first, then the
            // field's Default, then empty. Example: a saved width of '600' with default '400'
            // starts at '600', while a saved blank starts at '400'.
            Dictionary<string, string> initial = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ParamField f in list)
            {
                if (last.TryGetValue(f.Key, out string? v) && !string.IsNullOrWhiteSpace(v))
                {
                    initial[f.Key] = v;
                }
                else
                {
                    initial[f.Key] = f.Default ?? string.Empty;
                }
            }

            Dictionary<string, string> values;
            // A non-blank preset skips the dialog entirely. Its values override the initial ones
            // and are then saved as last values, the same as dialog input.
            string? preset = Environment.GetEnvironmentVariable(PresetVariable);
            if (!string.IsNullOrWhiteSpace(preset))
            {
                values = MergePreset(initial, preset!);
            }
            else
            {
                using (ParamPanelForm form = new ParamPanelForm(title, prefix, list, initial))
                {
                    // The dialog counts as accepted when either the ShowModalDialog result or the
                    // form's own DialogResult is OK.
                    if (Application.ShowModalDialog(form) != System.Windows.Forms.DialogResult.OK
                        && form.DialogResult != System.Windows.Forms.DialogResult.OK)
                    {
                        // 对话框没点确定 = 按 Esc。必须把“取消”送出去，不能带着默认值继续进赋值分支。
                        throw new ParamCancelException();
                    }
                    values = form.Values;
                }
            }

            // Values are saved before the command reads any of them, so a cancel later in the
            // command still keeps these choices. A blank shortcut saves nothing.
            SaveLastValues(shortcut, values);
            // context, its Services or both may be null. The log line lists every key=value pair.
            context?.Services?.Log(prefix + title + " 参数面板：" + string.Join(", ", values.Select(kv => kv.Key + "=" + kv.Value)));
            // With a non-null dictionary, reads come from values; a key absent from it still falls
            // through to a command-line prompt.
            return new ParamInput(prefix, editor, values, interactive: false);
        }

        private static Dictionary<string, string> MergePreset(Dictionary<string, string> initial, string preset)
        {
            // initial is copied so the caller's dictionary is left untouched. JSON keys that are
            // not among the fields are added as well and show up in UnusedKeys if nothing reads
            // them.
            Dictionary<string, string> merged = new Dictionary<string, string>(initial, StringComparer.OrdinalIgnoreCase);
            try
            {
                using JsonDocument doc = JsonDocument.Parse(preset);
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    // String values are taken as they are, and numbers and other kinds keep their
                    // JSON text, so {"length":1200} yields '1200'.
                    merged[p.Name] = p.Value.ValueKind == JsonValueKind.String
                        ? (p.Value.GetString() ?? string.Empty)
                        : p.Value.ToString();
                }
            }
            catch (JsonException)
            {
                // JsonDocument.Parse fails before any property is applied, so the initial values
                // come back unchanged.
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage("\n[参数面板] CADQTO_MODEL_PRESET 不是合法 JSON，已忽略");
            }
            return merged;
        }

        private static string LastValuesFile
        {
            get
            {
                // A cached non-empty path is returned at once. An empty one left by an earlier
                // failure falls through and is tried again.
                if (!string.IsNullOrEmpty(_lastValuesPath))
                {
                    return _lastValuesPath!;
                }
                try
                {
                    // The folder sits under the user's ApplicationData folder. CreateDirectory
                    // does nothing when the folder already exists, so repeated calls do not fail
                    // for that reason.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "panels");
                    Directory.CreateDirectory(dir);
                    _lastValuesPath = Path.Combine(dir, "last-values.json");
                }
                catch
                {
                    // An empty path means saved values live only in memory for this session.
                    _lastValuesPath = string.Empty;
                }
                return _lastValuesPath!;
            }
        }

        private static Dictionary<string, string> LastValues(string shortcut)
        {
            if (_lastValues == null)
            {
                _lastValues = LoadLastValues();
            }
            // A null shortcut reads the '' bucket. A missing bucket returns a new empty dictionary
            // that is not stored, so every field starts from its default.
            return _lastValues.TryGetValue(shortcut ?? string.Empty, out Dictionary<string, string>? v) ? v : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static Dictionary<string, Dictionary<string, string>> LoadLastValues()
        {
            Dictionary<string, Dictionary<string, string>> map = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = LastValuesFile;
                // When no file exists yet, as on first use, the result is simply an empty map.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return map;
                }
                Dictionary<string, Dictionary<string, string>>? data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
                if (data != null)
                {
                    foreach (KeyValuePair<string, Dictionary<string, string>> kv in data)
                    {
                        // Each inner dictionary is rebuilt with a case-insensitive comparer,
                        // because deserialized dictionaries use the default case-sensitive one. A
                        // null bucket becomes empty.
                        map[kv.Key] = new Dictionary<string, string>(kv.Value ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // 上次值只是偏好，读坏了不影响命令跑。
            }
            return map;
        }

        private static void SaveLastValues(string shortcut, Dictionary<string, string> values)
        {
            // A blank shortcut or null values means nothing is remembered.
            if (string.IsNullOrWhiteSpace(shortcut) || values == null)
            {
                return;
            }
            try
            {
                if (_lastValues == null)
                {
                    _lastValues = LoadLastValues();
                }
                // The cache is updated before the file write, so the values stay remembered for
                // this session even if writing fails.
                _lastValues[shortcut] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
                string path = LastValuesFile;
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                // The whole cache, covering every shortcut, is rewritten as indented JSON on each
                // save.
                File.WriteAllText(path, JsonSerializer.Serialize(_lastValues, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // 写不进去就算了，下次冷启动用默认值——不是致命问题。
            }
        }

        /// <summary>
        /// The cache is shared by all callers, which is why LabelFor locks it.
        /// </summary>
        private static readonly Dictionary<string, string> LabelCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 参数的中文业务名：记一张表，免得每个命令自己又翻译一遍。
        /// 没有专用名的用原文兜底。
        /// </summary>
        public static string LabelFor(string key)
        {
            lock (LabelCache)
            {
                if (LabelCache.TryGetValue(key ?? string.Empty, out string? cached))
                {
                    return cached;
                }
                // A null key is looked up and stored as ''. Unknown keys are cached too, with
                // themselves as their label.
                string base1 = BaseLabelFor(key);
                LabelCache[key ?? string.Empty] = base1;
                return base1;
            }
        }

        private static string BaseLabelFor(string key)
        {
            // Keys are lower-cased with the invariant culture, so 'Width' and 'WIDTH' both map. An
            // unknown key comes back in its original casing.
            switch ((key ?? string.Empty).ToLowerInvariant())
            {
                case "width": return "宽";
                case "length": return "长";
                case "height": return "高";
                case "thickness": return "厚";
                case "diameter": return "直径";
                case "wall_thickness": return "壁厚";
                case "crown_diameter": return "冠幅";
                case "specification": return "规格";
                case "code": return "构件编号";
                case "quantity": return "数量";
                case "base_elevation": return "底标高";
                case "top_elevation": return "顶标高";
                case "material": return "材质";
                case "level": return "楼层";
                case "section_shape": return "截面形式";
                case "rotation_angle": return "旋转角";
                case "slope_angle": return "放坡角";
                case "offset": return "偏移";
                case "sill_elevation": return "窗台标高";
                case "opening_width": return "洞口宽";
                case "opening_height": return "洞口高";
                case "opening_count": return "洞口数";
                default: return key ?? string.Empty;
            }
        }
    }

    /// <summary>一批参数的取值入口。命令行 / 对话框不体现在调用点上。</summary>
    public sealed class ParamInput : IDisposable
    {
        private readonly string _prefix;
        private readonly Editor? _editor;
        /// <summary>
        /// This is null in command-line mode; otherwise it holds the panel or preset values.
        /// </summary>
        private readonly Dictionary<string, string>? _values;
        /// <summary>
        /// Records every key read from _values, repeats included, so UnusedKeys can report the
        /// rest.
        /// </summary>
        private readonly List<string> _consumed;
        private readonly bool _interactive;

        internal ParamInput(string prefix, Editor? editor, Dictionary<string, string>? values, bool interactive)
        {
            _prefix = prefix ?? string.Empty;
            _editor = editor;
            _values = values;
            _interactive = interactive;
            _consumed = new List<string>();
        }

        /// <summary>取值来自对话框或预设（非交互），取值时不再提问。</summary>
        public bool FromPanel => _values != null;

        public double Number(string key, double fallback)
        {
            // In panel mode, a key found in _values is parsed with the invariant culture and never
            // prompts; a blank or unparseable entry gives fallback. A key missing from _values
            // prompts on the command line even in panel mode.
            if (_values != null && _values.TryGetValue(key, out string? v))
            {
                _consumed.Add(key);
                return ParseDouble(v, fallback);
            }
            // The default is shown with up to three decimals, so 400 displays as '400' and 1200.5
            // as '1200.5'. Pressing Enter returns fallback through UseDefaultValue.
            PromptDoubleOptions opt = new PromptDoubleOptions(Prompt(key, fallback.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)))
            {
                DefaultValue = fallback,
                UseDefaultValue = true,
                AllowNone = false
            };
            PromptDoubleResult r = _editor!.GetDouble(opt);
            // Esc, or any other non-OK status, becomes ParamCancelException, the same signal as a
            // cancelled dialog.
            if (r.Status != PromptStatus.OK)
            {
                throw new ParamCancelException();
            }
            return r.Value;
        }

        public int Integer(string key, int fallback)
        {
            // Math.Round's default to-even rule applies and results are clamped at 0: 2.5 gives 2,
            // 3.5 gives 4 and -3.7 gives 0.
            return (int)Math.Max(0, Math.Round(Number(key, fallback)));
        }

        public string Text(string key, string fallback)
        {
            if (_values != null && _values.TryGetValue(key, out string? v))
            {
                _consumed.Add(key);
                // Blank panel text gives fallback; any other value is trimmed.
                return string.IsNullOrWhiteSpace(v) ? fallback : v!.Trim();
            }
            PromptStringOptions opt = new PromptStringOptions(Prompt(key, fallback)) { DefaultValue = fallback, UseDefaultValue = true };
            PromptResult r = _editor!.GetString(opt);
            if (r.Status != PromptStatus.OK)
            {
                throw new ParamCancelException();
            }
            return string.IsNullOrWhiteSpace(r.StringResult) ? fallback : r.StringResult.Trim();
        }

        /// <summary>
        /// 关键字参数。面板传显示文本（可能带括号注释），取值时只留括号里的部分，
        /// 和命令行收 AutoCAD 关键字的返回值形状一致。
        /// </summary>
        public string Choice(string key, string choices, string fallback)
        {
            if (_values != null && _values.TryGetValue(key, out string? v))
            {
                _consumed.Add(key);
                if (string.IsNullOrWhiteSpace(v))
                {
                    return fallback;
                }
                // Only the text inside a trailing bracket pair is kept, provided the bracket does
                // not start the value. So 'Round (R)' gives 'R', while '(R)' and 'Round' come back
                // whole and trimmed.
                int at = v.IndexOf('(');
                return at > 0 && v.EndsWith(")", StringComparison.Ordinal) ? v.Substring(at + 1, v.Length - at - 2).Trim() : v.Trim();
            }
            PromptKeywordOptions opt = new PromptKeywordOptions(Prompt(key, fallback)) { AllowNone = false };
            // choices is a '/'-separated keyword list such as 'Yes/No', and blank pieces are
            // skipped.
            foreach (string kw in (choices ?? string.Empty).Split('/'))
            {
                if (!string.IsNullOrWhiteSpace(kw))
                {
                    opt.Keywords.Add(kw.Trim());
                }
            }
            // fallback becomes the default keyword, and the prompt returns the chosen keyword's
            // text.
            opt.Keywords.Default = fallback;
            PromptResult r = _editor!.GetKeywords(opt);
            if (r.Status != PromptStatus.OK)
            {
                throw new ParamCancelException();
            }
            return r.StringResult;
        }

        /// <summary>Yes / No 开关。</summary>
        public bool Flag(string key, bool fallback)
        {
            if (_values != null && _values.TryGetValue(key, out string? v))
            {
                _consumed.Add(key);
                // Panel values accept the tokens listed in ParseBool.
                return ParseBool(v, fallback);
            }
            // On the command line the flag is a Yes/No keyword prompt, and only 'Yes' means true.
            string r = Choice(key, "Yes/No", fallback ? "Yes" : "No");
            return string.Equals(r, "Yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>面板里有、命令没有读的键，测试读它就能知道漏了哪个字段。</summary>
        public IEnumerable<string> UnusedKeys =>
            _values == null ? Enumerable.Empty<string>() : _values.Keys.Except(_consumed, StringComparer.OrdinalIgnoreCase);

        public void Dispose()
        {
            // Editor 不归本类所有，这里不释放。
        }

        private string Prompt(string key, string fallback)
        {
            string label = ParamPanel.LabelFor(key);
            // Example: prefix '[Col] ', key 'width' and fallback '400' give '\n[Col] 宽 <400>: '.
            // An empty fallback drops the angle brackets.
            return string.IsNullOrEmpty(fallback) ? "\n" + _prefix + label + ": " : $"\n{_prefix}{label} <{fallback}>: ";
        }

        private static double ParseDouble(string? text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            // Parsing uses the Float style with the invariant culture: '1.5e3' reads as 1500,
            // while '1,5' fails and yields fallback.
            return double.TryParse(text!.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d)
                ? d
                : fallback;
        }

        private static bool ParseBool(string? text, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            string t = text!.Trim().ToLowerInvariant();
            // Matching is done on the trimmed, lower-cased text, and anything outside the two
            // lists keeps fallback.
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
}
