/*
 * The quantity-takeoff catalogue in force for a drawing. It is the built-in GB50854-2013 set unless
 * the drawing binds another rule set (Model3DTypeLibrary.GetRuleSetId) whose file is found as
 * CADQTO_CATALOG (a file, or a folder holding <ruleSetId>.json) or <dwg folder>/CadQto/<ruleSetId>.json.
 * EnsureLoaded loads once per drawing and rule set until Invalidate; LastLoadNote says what was
 * loaded. Find, FindRule and FindDirection look codes and kinds up ignoring case; ExportJson writes
 * the loaded set as a catalogue file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadQuantityTakeoffToolbox.Modeling3D
{
    /// <summary>清单库：编码 → 尺子配方、扣减规则、扣减方向（谁扣谁）。</summary>
    public static class QtoCatalog
    {
        public const string BuiltInRuleSetId = "GB50854-2013";

        /// <summary>
        /// Gate serialises every read and write of _file and _loadedKey. EnsureLoaded also sets
        /// LastLoadNote under it.
        /// </summary>
        private static readonly object Gate = new object();
        private static QtoCatalogFile _file;
        /// <summary>
        /// This is the key of the last EnsureLoaded. It stays null when _file was filled through
        /// Current instead.
        /// </summary>
        private static string _loadedKey;

        /// <summary>
        /// Reading accepts property names in any case, skips comments and allows trailing commas.
        /// Writing is indented and leaves non-ASCII text, such as Chinese titles, unescaped.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>最近一次装载的说明（内置 / 文件路径 / 绑定了但找不到文件）。</summary>
        public static string LastLoadNote { get; private set; } = "未装载";

        /// <summary>编码条数。</summary>
        public static int Count => Current.Items?.Count ?? 0;

        /// <summary>扣减规则条数。</summary>
        public static int RuleCount => Current.Rules?.Count ?? 0;

        private static QtoCatalogFile Current
        {
            get
            {
                // When nothing has been loaded, Current loads the built-in set without setting
                // _loadedKey or LastLoadNote. Because the key stays null, the next EnsureLoaded
                // always reloads.
                lock (Gate) return _file ??= Load(null, out _);
            }
        }

        /// <summary>下次 EnsureLoaded 重新装载（改了绑定或文件之后）。</summary>
        public static void Invalidate()
        {
            // Clearing both fields makes the next EnsureLoaded miss the cache even for the same
            // drawing.
            lock (Gate) { _file = null; _loadedKey = null; }
        }

        /// <summary>按图纸绑定的定额集装载；同一图纸同一定额集只装一次。</summary>
        public static void EnsureLoaded(Database db)
        {
            // The rule set id is read here to build the cache key, and Load reads it again when a
            // reload is needed.
            var ruleSetId = db == null ? null : Model3DTypeLibrary.GetRuleSetId(db);
            // The key joins the drawing file name and the rule set id, for example "plan.dwg|XYZ".
            // A null drawing gives "|", and an unbound drawing gives "plan.dwg|".
            var key = (db?.Filename ?? string.Empty) + "|" + (ruleSetId ?? string.Empty);
            lock (Gate)
            {
                // Nothing is reloaded while both the cached file and the key match. A change of
                // drawing or of binding forces a fresh Load.
                if (_file != null && _loadedKey == key) return;
                _file = Load(db, out var note);
                _loadedKey = key;
                LastLoadNote = note;
            }
        }

        public static QtoCatalogItem Find(string code)
        {
            var c = (code ?? string.Empty).Trim();
            if (c.Length == 0) return null;
            // The code is trimmed and matched ignoring case, and the first match wins among
            // duplicates. A blank code returns null before any search.
            return Current.Items?.FirstOrDefault(i => i != null && string.Equals(i.Code?.Trim(), c, StringComparison.OrdinalIgnoreCase));
        }

        public static QtoDeductionRule FindRule(string code)
        {
            var c = (code ?? string.Empty).Trim();
            if (c.Length == 0) return null;
            // Rules follow the same matching as items: trimmed, case-insensitive, first match
            // wins.
            return Current.Rules?.FirstOrDefault(r => r != null && string.Equals(r.Code?.Trim(), c, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>宿主 kind 为 <paramref name="hostKind"/>、被扣 kind 在其 Deduct 里的方向规则；没有则 null。</summary>
        public static QtoDirectionRule FindDirection(string hostKind, string deductKind)
        {
            var host = Model3DXData.Normalize(hostKind);
            var deduct = Model3DXData.Normalize(deductKind);
            if (host.Length == 0 || deduct.Length == 0) return null;
            // Stored host and deduct kinds pass through the same Normalize as the arguments and
            // are then compared with ==. A null Deduct list counts as empty, and the first
            // matching direction is returned.
            return Current.Directions?.FirstOrDefault(d => d != null
                && Model3DXData.Normalize(d.Host) == host
                && (d.Deduct ?? new List<string>()).Any(k => Model3DXData.Normalize(k) == deduct));
        }

        /// <summary>当前清单库的 JSON（带上 <paramref name="ruleSetId"/>）。</summary>
        public static string ExportJson(string ruleSetId)
        {
            // Current is read once, so every part of the export comes from the same loaded set. A
            // blank ruleSetId keeps the loaded set's own id.
            var current = Current;
            var file = new QtoCatalogFile
            {
                Schema = current.Schema ?? "cadqto.catalog/1",
                RuleSetId = string.IsNullOrWhiteSpace(ruleSetId) ? current.RuleSetId : ruleSetId,
                Items = current.Items,
                Rules = current.Rules,
                Directions = current.Directions,
            };
            return JsonSerializer.Serialize(file, Json);
        }

        private static QtoCatalogFile Load(Database db, out string note)
        {
            // A null drawing or one with no binding always gets the built-in set.
            var ruleSetId = db == null ? null : Model3DTypeLibrary.GetRuleSetId(db);
            if (string.IsNullOrWhiteSpace(ruleSetId))
            {
                note = $"内置 {BuiltInRuleSetId}（图纸未绑定定额集）";
                return QtoCatalogBuiltIn.Create();
            }
            var path = FileFor(db, ruleSetId.Trim());
            if (path == null)
            {
                // A binding to the built-in id with no file on disk is normal and is noted
                // plainly. Any other missing file gets a fallback note.
                note = string.Equals(ruleSetId.Trim(), BuiltInRuleSetId, StringComparison.OrdinalIgnoreCase)
                    ? $"内置 {BuiltInRuleSetId}"
                    : $"已绑定 {ruleSetId.Trim()}，但找不到文件 {ruleSetId.Trim()}.json，按内置 {BuiltInRuleSetId}";
                return QtoCatalogBuiltIn.Create();
            }
            try
            {
                var file = JsonSerializer.Deserialize<QtoCatalogFile>(File.ReadAllText(path), Json);
                // A file holding only the JSON literal null deserialises to null. Throwing here
                // routes it to the same built-in fallback as a parse error.
                if (file == null) throw new InvalidDataException("文件为空");
                // Missing lists become empty ones, so Count, RuleCount and the lookups never meet
                // null.
                file.Items ??= new List<QtoCatalogItem>();
                file.Rules ??= new List<QtoDeductionRule>();
                file.Directions ??= new List<QtoDirectionRule>();
                note = $"文件 {path}（{file.Items.Count} 条编码）";
                return file;
            }
            catch (Exception ex)
            {
                // Read and parse failures keep the exception message in the note and fall back to
                // the built-in set.
                note = $"文件 {path} 读取失败（{ex.Message}），按内置 {BuiltInRuleSetId}";
                return QtoCatalogBuiltIn.Create();
            }
        }

        /// <summary>CADQTO_CATALOG（文件或目录），再 &lt;图纸目录&gt;/CadQto/&lt;id&gt;.json；找不到 null。</summary>
        private static string FileFor(Database db, string ruleSetId)
        {
            var env = Environment.GetEnvironmentVariable("CADQTO_CATALOG");
            if (!string.IsNullOrWhiteSpace(env))
            {
                // If CADQTO_CATALOG names an existing file, that file is used whatever the rule
                // set id. Otherwise the variable is treated as a folder.
                if (File.Exists(env)) return env;
                var inDir = Path.Combine(env, ruleSetId + ".json");
                if (File.Exists(inDir)) return inDir;
            }
            var dwg = db?.Filename;
            // A drawing with a blank file name skips the folder next to the drawing.
            if (!string.IsNullOrWhiteSpace(dwg))
            {
                var dir = Path.GetDirectoryName(dwg);
                if (!string.IsNullOrEmpty(dir))
                {
                    var candidate = Path.Combine(dir, "CadQto", ruleSetId + ".json");
                    if (File.Exists(candidate)) return candidate;
                }
            }
            // Returning null makes Load fall back to the built-in set.
            return null;
        }
    }
}
