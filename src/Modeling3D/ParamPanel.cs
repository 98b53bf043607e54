/*
 * Collects parameter values for a command and wraps them in a ParamInput. Begin seeds each field
 * from the values last remembered for the command's shortcut, falling back to the field default.
 * It then either merges a JSON preset from an environment variable or shows a modal panel, saves
 * the result as the new remembered values and logs it. Remembered values sit in a static cache
 * that is loaded lazily from a JSON file and written back in full on each save. LabelFor supplies
 * the short labels used in prompts, caching them under a lock.
 */
using System.Linq;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>
    /// 参数面板的命令侧接线：弹出参数面板收集字段值，返回 <see cref="ParamInput"/> 供命令按字段 key 取值。
    /// <para>面板提交的值会被小向导自动消费；用户在面板里留空的字段，小向导会回落到兜底值
    /// （不弹任何提示）。调用方仍应在 <c>param.UnusedKeys</c> 上对剩未消费的字段打一行
    /// “已应用”日志，避免面板字段被静默忽略。</para>
    /// </summary>
    public static class ParamPanel
    {
        /// <summary>面板开关环境变量：unset 或取其他值 → 面板（默认）；<c>command</c> → 纯命令源头行为不变。</summary>
        public const string ModeVariable = "CADQTO_MODEL_UI";

        /// <summary>预填值 JSON 环境变量：设置后不弹面板，直接用其取值。</summary>
        public const string PresetVariable = "CADQTO_MODEL_PRESET";

        /// <summary>上次确定的参数：按命令快捷命令持久化（~/AppData/Roaming/CadQto/panels/last-values.json）；
        /// 面板初始值优先用它，回退用声明默认值。</summary>
        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> _lastValues;
        /// <summary>
        /// Caches the resolved file path; after a failure it is left empty, which makes the next
        /// access try again.
        /// </summary>
        private static string _lastValuesPath;

        public static bool PanelEnabled
        {
            get
            {
                string mode = (System.Environment.GetEnvironmentVariable(ModeVariable) ?? string.Empty).Trim();
                // The value is trimmed before the case-insensitive comparison, so " Command " also
                // turns the panel off.
                return !string.Equals(mode, "command", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 开始一次面板定位命令：弹出参数面板。返回的 <see cref="ParamInput"/> 用于
        /// 在收集点时按字段 key 取值（有面板值用值，没有走老小向导兜底）；用 using 包住。
        /// 用户在面板点「取消」时抛 <see cref="ParamCancelException"/>（<c>context.Run</c> 会正常结束此命令）。
        /// </summary>
        public static ParamInput Begin(CadQuantityTakeoffToolbox.PluginKit.FeatureContext context, string prefix, string shortcut, string title, System.Collections.Generic.IEnumerable<ParamField> fields)
        {
            // Null when no document is active.
            var editor = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor;
            // Drops a null sequence and any null entries before the seeding loop.
            var fieldList = (fields ?? System.Linq.Enumerable.Empty<ParamField>()).Where(f => f != null).ToList();

            if (!PanelEnabled)
            {
                // With the panel off, no dictionary is passed, so every key is prompted for and
                // nothing is remembered or logged.
                return new ParamInput(prefix, editor, null, interactive: true);
            }

            var lastMap = LastValues(shortcut);
            var initial = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var f in fieldList)
            {
                string seed;
                // A remembered value wins only if it is non-blank. For example, a remembered width
                // of "" with default "200" seeds "200".
                initial[f.Key] = lastMap.TryGetValue(f.Key, out seed) && !string.IsNullOrWhiteSpace(seed)
                    ? seed
                    : (f.Default ?? string.Empty);
            }

            System.Collections.Generic.Dictionary<string, string> values = null;
            string presetJson = System.Environment.GetEnvironmentVariable(PresetVariable);
            // A non-blank preset skips the dialog entirely, so the command continues without user
            // input at this step.
            if (!string.IsNullOrWhiteSpace(presetJson))
            {
                values = MergePreset(initial, presetJson);
            }
            else
            {
                using (var panel = new ParamPanelForm(title, prefix, fieldList, initial))
                {
                    var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(panel);
                    // Cancels only when both the returned result and the form's own DialogResult
                    // differ from OK; either one reporting OK is accepted.
                    if (result != System.Windows.Forms.DialogResult.OK && panel.DialogResult != System.Windows.Forms.DialogResult.OK)
                    {
                        throw new ParamCancelException();
                    }

                    values = panel.Values;
                }
            }

            // Preset runs are remembered too, so they change the next panel's seeds. The log line
            // lists every pair by key, for example "width=200, length=3000".
            SaveLastValues(shortcut, values);
            context?.Services?.Log($"{prefix}{title} 参数面板：{string.Join(", ", values.Select(kv => kv.Key + "=" + kv.Value))}");
            return new ParamInput(prefix, editor, values, interactive: false);
        }

        /// <summary>预设 JSON（CADQTO_MODEL_PRESET）：顶层对象，字符串值原样取用，其他值取其 JSON 文本；所有键都合并进初始值。</summary>
        private static System.Collections.Generic.Dictionary<string, string> MergePreset(System.Collections.Generic.Dictionary<string, string> initial, string presetJson)
        {
            // Starts from a case-insensitive copy of the seeds. Preset keys override them, and
            // fields missing from the preset keep their seeded value. Preset keys that match no
            // field are added as well and appear in UnusedKeys unless the command reads them.
            var merged = new System.Collections.Generic.Dictionary<string, string>(initial, System.StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var doc = System.Text.Json.JsonDocument.Parse(presetJson))
                {
                    // A root that is not an object, such as an array, leaves the seeds unchanged
                    // and shows no message. A non-string value keeps its JSON text, so the number
                    // 200 becomes "200".
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        merged[prop.Name] = prop.Value.ValueKind == System.Text.Json.JsonValueKind.String
                            ? prop.Value.GetString()
                            : prop.Value.ToString();
                    }
                }
            }
            catch (System.Text.Json.JsonException)
            {
                // Invalid JSON leaves the seeds unchanged and only writes a message to the editor.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor
                    ?.WriteMessage("\n[参数面板] " + PresetVariable + " 不是合法 JSON，已忽略");
            }

            return merged;
        }

        private static string LastValuesFile
        {
            get
            {
                if (!string.IsNullOrEmpty(_lastValuesPath))
                {
                    return _lastValuesPath;
                }

                try
                {
                    // Creates the folder up front so the later write does not fail on a missing
                    // directory.
                    string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "CadQto", "panels");
                    System.IO.Directory.CreateDirectory(dir);
                    _lastValuesPath = System.IO.Path.Combine(dir, "last-values.json");
                }
                catch
                {
                    _lastValuesPath = string.Empty;
                }

                return _lastValuesPath;
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> LastValues(string shortcut)
        {
            // Loaded once per process; changes made to the file after that are not read again.
            if (_lastValues == null)
            {
                _lastValues = LoadLastValues();
            }

            System.Collections.Generic.Dictionary<string, string> byFeature;
            // An unknown shortcut yields an empty case-insensitive map, so every field falls back
            // to its declared default.
            return _lastValues.TryGetValue(shortcut ?? string.Empty, out byFeature)
                ? byFeature
                : new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        }

        private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> LoadLastValues()
        {
            var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = LastValuesFile;
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    return result;
                }

                // The file maps each shortcut to a key-to-value map. Any read or parse error lands
                // in the catch and leaves the result empty, or with whatever was copied so far.
                var raw = System.Text.Json.JsonSerializer
                    .Deserialize<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>>(System.IO.File.ReadAllText(path));
                if (raw != null)
                {
                    foreach (var pair in raw)
                    {
                        // Each inner map is copied with a case-insensitive comparer, because
                        // deserialised dictionaries compare keys case-sensitively; a null inner
                        // map becomes empty.
                        result[pair.Key] = new System.Collections.Generic.Dictionary<string, string>(
                            pair.Value ?? new System.Collections.Generic.Dictionary<string, string>(),
                            System.StringComparer.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
                // 记忆损坏无关紧要，回退到声明默认值。
            }

            return result;
        }

        private static void SaveLastValues(string shortcut, System.Collections.Generic.Dictionary<string, string> values)
        {
            // Blank shortcuts are never stored, so such commands always start from declared
            // defaults.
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

                // Replaces the whole entry for this shortcut with a copy of all submitted values,
                // including preset keys that match no field.
                _lastValues[shortcut] = new System.Collections.Generic.Dictionary<string, string>(values, System.StringComparer.OrdinalIgnoreCase);
                string path = LastValuesFile;
                // Without a usable path, the in-memory cache still holds the new values for this
                // process.
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                // Rewrites the entire file, including every other shortcut's entry.
                System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(_lastValues, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // 记忆不影响功能：落盘失败了下次就用声明默认值。
            }
        }

        /// <summary>参数 key 的中文短标签（命令提示/面板都用它）。</summary>
        public static string LabelFor(string key)
        {
            // LabelCache itself is the lock object, so concurrent callers read and fill it one at
            // a time.
            lock (LabelCache)
            {
                string label;
                if (LabelCache.TryGetValue(key ?? string.Empty, out label))
                {
                    return label;
                }

                label = BaseLabelFor(key);
                // A null key is cached under the empty string and gets an empty label.
                LabelCache[key ?? string.Empty] = label;
                return label;
            }
        }

        private static readonly System.Collections.Generic.Dictionary<string, string> LabelCache = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private static string BaseLabelFor(string key)
        {
            // The key is lowercased before the switch, so "Width" and "WIDTH" both map to "宽". An
            // unknown key is returned as it is, so "depth" stays "depth".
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
}
