/*
 * Collects the parameters of a modeling command, either from a form or from AutoCAD command-line
 * prompts. Commands describe their inputs as field definitions with defaults stored as
 * invariant-culture strings. Begin decides the mode. In command mode it returns an input object
 * without values, and each read prompts in the active editor. Otherwise, it starts from the values
 * remembered for the command's shortcut and falls back to field defaults, taking the final values
 * from a JSON preset environment variable or from a modal dialog. It saves them back to a JSON
 * file under the user's application data and returns an input object that serves reads from them.
 * A cancelled dialog or prompt throws ParamCancelException. Remembered values and labels are
 * cached in static state shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using CadQuantityTakeoffToolbox.Modeling3D;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    public sealed class ParamField
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public ParamFieldKind Kind { get; set; }
        public string Default { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string Hint { get; set; } = string.Empty;
        public System.Collections.Generic.IReadOnlyList<string> Choices { get; set; }

        /// <summary>
        /// The invariant culture and at most three decimals keep the default parseable by
        /// ParamInput.ParseNumber. For example, 12.34567 becomes "12.346", and 2.0 becomes "2".
        /// </summary>
        public static ParamField Number(string key, string label, double value, string unit = "mm")
        {
            return new ParamField
            {
                Key = key, Label = label, Kind = ParamFieldKind.Number,
                Default = value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                Unit = unit
            };
        }

        public static ParamField Integer(string key, string label, int value, string unit = "")
        {
            return new ParamField
            {
                Key = key, Label = label, Kind = ParamFieldKind.Integer,
                Default = value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Unit = unit
            };
        }

        public static ParamField Text(string key, string label, string value)
        {
            return new ParamField
            {
                Key = key, Label = label, Kind = ParamFieldKind.Text, Default = value ?? string.Empty
            };
        }

        /// <summary>
        /// The default value is kept as given and is not checked against the choices. A null
        /// choices array becomes empty.
        /// </summary>
        public static ParamField Choice(string key, string label, string value, params string[] choices)
        {
            return new ParamField
            {
                Key = key, Label = label, Kind = ParamFieldKind.Choice,
                Default = value ?? string.Empty, Choices = choices ?? new string[0]
            };
        }

        /// <summary>
        /// The default is stored as "1" or "0", which ParamInput.ParseBool reads back.
        /// </summary>
        public static ParamField Flag(string key, string label, bool value)
        {
            return new ParamField { Key = key, Label = label, Kind = ParamFieldKind.Bool, Default = value ? "1" : "0" };
        }

        public static ParamField Multiline(string key, string label, string value)
        {
            return new ParamField
            {
                Key = key, Label = label, Kind = ParamFieldKind.Multiline, Default = value ?? string.Empty
            };
        }

        public static ParamField ReadOnly(string key, string label, string value)
        {
            return new ParamField
            {
                Key = key, Label = label, Kind = ParamFieldKind.ReadOnly, Default = value ?? string.Empty
            };
        }

        /// <summary>
        /// Sets the hint on this same instance and returns it, so the call can be chained onto a
        /// factory method.
        /// </summary>
        public ParamField WithHint(string hint)
        {
            Hint = hint;
            return this;
        }
    }

    public static class ParamPanel
    {
        public const string ModeVariable = "CADQTO_MODEL_UI";
        public const string PresetVariable = "CADQTO_MODEL_PRESET";

        /// <summary>
        /// Maps each command shortcut, case-insensitively, to its last submitted key/value map. It
        /// is loaded lazily from the store file on first use and then kept for the life of the
        /// process.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> lastValues;
        /// <summary>
        /// An empty value after a failure does not stick. StorePath treats empty like null, so the
        /// next read tries to create the folder again.
        /// </summary>
        private static string storePath;
        private static readonly Dictionary<string, string> labelCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the word "command", trimmed and in any case, turns the panel off. An unset variable
        /// or any other value leaves it on. For example, "  Command " disables the panel.
        /// </summary>
        public static bool PanelEnabled
        {
            get
            {
                return !string.Equals(
                    (Environment.GetEnvironmentVariable(ModeVariable) ?? string.Empty).Trim(),
                    "command",
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Null fields become an empty list, and null entries are dropped. In command mode the
        /// method returns immediately with no stored values, so nothing is remembered or logged,
        /// and every read prompts.
        /// </summary>
        public static ParamInput Begin(FeatureContext context, string prefix, string shortcut, string title, IEnumerable<ParamField> fields)
        {
            Editor editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            List<ParamField> fieldList = (fields ?? Enumerable.Empty<ParamField>()).Where(f => f != null).ToList();
            if (!PanelEnabled)
            {
                return new ParamInput(prefix, editor, null, true);
            }

            Dictionary<string, string> remembered = LoadLast(shortcut);
            var initialValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ParamField field in fieldList)
            {
                string last;
                // A remembered value wins unless it is blank. A remembered width of "" therefore
                // falls back to the field's default.
                if (remembered.TryGetValue(field.Key, out last) && !string.IsNullOrWhiteSpace(last))
                {
                    initialValues[field.Key] = last;
                }
                else
                {
                    initialValues[field.Key] = field.Default ?? string.Empty;
                }
            }

            Dictionary<string, string> values;
            // A non-blank preset bypasses the dialog entirely. Preset keys override the initial
            // values, and keys that match no field are added as well.
            string preset = Environment.GetEnvironmentVariable(PresetVariable);
            if (!string.IsNullOrWhiteSpace(preset))
            {
                values = ApplyPreset(initialValues, preset);
            }
            else
            {
                using (var dialog = new ParamDialog(title, prefix, fieldList, initialValues, 0f))
                {
                    // The values are accepted if either the host's return value or the form's own
                    // DialogResult is OK. Anything else throws ParamCancelException.
                    if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dialog) != DialogResult.OK
                        && dialog.DialogResult != DialogResult.OK)
                    {
                        throw new ParamCancelException();
                    }
                    values = dialog.Values;
                }
            }

            // The values are remembered whether they came from the dialog or from a preset.
            SaveLast(shortcut, values);
            context?.Services?.Log(prefix + title + " 参数面板：" + string.Join(", ", values.Select(p => p.Key + "=" + p.Value)));
            return new ParamInput(prefix, editor, values, false);
        }

        /// <summary>
        /// Works on a copy, so the caller's initial values are never changed. String JSON values
        /// are taken as text, and other values use their JSON text, so 300 becomes "300". Parse
        /// fails before any property is applied, and a non-object root throws before the first one
        /// is, so on either error the result equals the base values.
        /// </summary>
        private static Dictionary<string, string> ApplyPreset(Dictionary<string, string> baseValues, string json)
        {
            var result = new Dictionary<string, string>(baseValues, StringComparer.OrdinalIgnoreCase);
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json))
                {
                    foreach (JsonProperty property in document.RootElement.EnumerateObject())
                    {
                        result[property.Name] = property.Value.ValueKind == JsonValueKind.String
                            ? property.Value.GetString()
                            : property.Value.ToString();
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor?
                    .WriteMessage("\n[参数面板] CADQTO_MODEL_PRESET 不是合法 JSON，已忽略");
            }
            return result;
        }

        /// <summary>
        /// The store file is last-values.json in a CadQto\panels folder under the roaming
        /// application data folder. The folder is created on first access.
        /// </summary>
        private static string StorePath
        {
            get
            {
                if (!string.IsNullOrEmpty(storePath))
                {
                    return storePath;
                }
                try
                {
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "panels");
                    Directory.CreateDirectory(folder);
                    storePath = Path.Combine(folder, "last-values.json");
                }
                catch
                {
                    storePath = string.Empty;
                }
                return storePath;
            }
        }

        /// <summary>
        /// A null shortcut is looked up as "". A found entry is returned as the cached dictionary
        /// itself, not as a copy.
        /// </summary>
        private static Dictionary<string, string> LoadLast(string shortcut)
        {
            if (lastValues == null)
            {
                lastValues = LoadAll();
            }
            Dictionary<string, string> values;
            if (!lastValues.TryGetValue(shortcut ?? string.Empty, out values))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            return values;
        }

        /// <summary>
        /// Deserialized inner maps use the default ordinal comparer, so each one is rebuilt with a
        /// case-insensitive comparer, and null inner maps become empty. A missing file, unreadable
        /// JSON or any other failure gives an empty map.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> LoadAll()
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = StorePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return result;
                }
                var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path), (JsonSerializerOptions)null);
                if (stored != null)
                {
                    foreach (KeyValuePair<string, Dictionary<string, string>> entry in stored)
                    {
                        result[entry.Key] = new Dictionary<string, string>(
                            entry.Value ?? new Dictionary<string, string>(),
                            StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// A blank shortcut or null values are not stored. Otherwise a copy is placed in the cache,
        /// and the whole map for all shortcuts is rewritten to the file. Write failures are
        /// swallowed, but the cache keeps the new entry for the rest of the session.
        /// </summary>
        private static void SaveLast(string shortcut, Dictionary<string, string> values)
        {
            if (string.IsNullOrWhiteSpace(shortcut) || values == null)
            {
                return;
            }
            try
            {
                if (lastValues == null)
                {
                    lastValues = LoadAll();
                }
                lastValues[shortcut] = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
                string path = StorePath;
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                File.WriteAllText(path, JsonSerializer.Serialize(lastValues, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// The cache is static and may be reached from several threads, so it is locked. A null key
        /// is cached under "".
        /// </summary>
        public static string LabelFor(string key)
        {
            lock (labelCache)
            {
                string label;
                if (labelCache.TryGetValue(key ?? string.Empty, out label))
                {
                    return label;
                }
                string resolved = DefaultLabel(key);
                labelCache[key ?? string.Empty] = resolved;
                return resolved;
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLowerInvariant. An unknown key is returned
        /// unchanged as its own label.
        /// </summary>
        private static string DefaultLabel(string key)
        {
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

    /// <summary>
    /// Serves each parameter read in one of two modes. When values is non-null, reads come from the
    /// panel values. When it is null, which happens in command-line mode, each read prompts in the
    /// editor.
    /// </summary>
    public sealed class ParamInput : IDisposable
    {
        private readonly string prefix;
        private readonly Editor editor;
        private readonly Dictionary<string, string> values;
        /// <summary>
        /// Records every key read from the panel values, so that UnusedKeys can report the ones
        /// that were supplied but never read.
        /// </summary>
        private readonly List<string> usedKeys;
        private readonly bool commandLineMode;

        internal ParamInput(string prefix, Editor editor, Dictionary<string, string> values, bool commandLineMode)
        {
            this.prefix = prefix ?? string.Empty;
            this.editor = editor;
            this.values = values;
            this.commandLineMode = commandLineMode;
            usedKeys = new List<string>();
        }

        public bool FromPanel
        {
            get { return values != null; }
        }

        /// <summary>
        /// A panel value that is blank or not a number yields the fallback silently. At the prompt,
        /// Enter accepts the fallback, and Esc or any other non-OK status throws
        /// ParamCancelException.
        /// </summary>
        public double Number(string key, double fallback)
        {
            string raw;
            if (values != null && values.TryGetValue(key, out raw))
            {
                usedKeys.Add(key);
                return ParseNumber(raw, fallback);
            }
            var options = new PromptDoubleOptions(Prompt(key, fallback.ToString("0.###", CultureInfo.InvariantCulture)))
            {
                DefaultValue = fallback,
                UseDefaultValue = true,
                AllowNone = false
            };
            PromptDoubleResult result = editor.GetDouble(options);
            if (result.Status != PromptStatus.OK)
            {
                throw new ParamCancelException();
            }
            return result.Value;
        }

        /// <summary>
        /// Reads through Number, then rounds to the nearest even value on ties and clamps below at
        /// 0. For example, 2.5 gives 2, 3.5 gives 4, and -3 gives 0.
        /// </summary>
        public int Integer(string key, int fallback)
        {
            return (int)Math.Max(0d, Math.Round(Number(key, fallback)));
        }

        public string Text(string key, string fallback)
        {
            string raw;
            if (values != null && values.TryGetValue(key, out raw))
            {
                usedKeys.Add(key);
                // Blank text yields the fallback, and any other text is trimmed.
                return !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : fallback;
            }
            var options = new PromptStringOptions(Prompt(key, fallback))
            {
                DefaultValue = fallback,
                UseDefaultValue = true
            };
            PromptResult result = editor.GetString(options);
            if (result.Status != PromptStatus.OK)
            {
                throw new ParamCancelException();
            }
            return !string.IsNullOrWhiteSpace(result.StringResult) ? result.StringResult.Trim() : fallback;
        }

        public string Choice(string key, string choices, string fallback)
        {
            string raw;
            if (values != null && values.TryGetValue(key, out raw))
            {
                usedKeys.Add(key);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return fallback;
                }
                // A value shaped like "label(code)" yields the code. For example, "矩形(R)" gives
                // "R". The check open > 0 requires text before the parenthesis, so "(R)" is
                // returned whole.
                int open = raw.IndexOf('(');
                if (open > 0 && raw.EndsWith(")", StringComparison.Ordinal))
                {
                    return raw.Substring(open + 1, raw.Length - open - 2).Trim();
                }
                return raw.Trim();
            }
            var options = new PromptKeywordOptions(Prompt(key, fallback)) { AllowNone = false };
            // At the prompt, the choices string is split on '/' into keywords. For example,
            // "Yes/No" gives two keywords, and empty pieces are skipped.
            foreach (string keyword in (choices ?? string.Empty).Split('/', StringSplitOptions.None))
            {
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    options.Keywords.Add(keyword.Trim());
                }
            }
            options.Keywords.Default = fallback;
            PromptResult result = editor.GetKeywords(options);
            if (result.Status != PromptStatus.OK)
            {
                throw new ParamCancelException();
            }
            return result.StringResult;
        }

        public bool Flag(string key, bool fallback)
        {
            string raw;
            if (values != null && values.TryGetValue(key, out raw))
            {
                usedKeys.Add(key);
                return ParseBool(raw, fallback);
            }
            // In command-line mode, the flag is asked as a Yes/No keyword prompt, and only "Yes"
            // maps to true.
            return string.Equals(Choice(key, "Yes/No", fallback ? "Yes" : "No"), "Yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result is evaluated lazily, so it reflects the reads made up to the moment it is
        /// enumerated. In command-line mode it is always empty.
        /// </summary>
        public IEnumerable<string> UnusedKeys
        {
            get
            {
                return values != null
                    ? values.Keys.Except(usedKeys, StringComparer.OrdinalIgnoreCase)
                    : Enumerable.Empty<string>();
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// With prefix "[柱] ", key "width" and default "300", the result is "\n[柱] 宽 &lt;300&gt;:
        /// ". An empty default drops the angle-bracket part.
        /// </summary>
        private string Prompt(string key, string defaultText)
        {
            string label = ParamPanel.LabelFor(key);
            if (!string.IsNullOrEmpty(defaultText))
            {
                return $"\n{prefix}{label} <{defaultText}>: ";
            }
            return "\n" + prefix + label + ": ";
        }

        private static double ParseNumber(string raw, double fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }
            double value;
            // Parsing uses the invariant culture with NumberStyles.Float, which does not allow
            // group separators. "1.5" parses, but "1,5" yields the fallback.
            return double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static bool ParseBool(string raw, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }
            // Recognizes 1/true/yes/y/是 as true and 0/false/no/n/否 as false, ignoring surrounding
            // space and case. Any other text yields the fallback.
            string text = raw.Trim().ToLowerInvariant();
            if (text == "1" || text == "true" || text == "yes" || text == "y" || text == "是")
            {
                return true;
            }
            if (text == "0" || text == "false" || text == "no" || text == "n" || text == "否")
            {
                return false;
            }
            return fallback;
        }
    }
}
