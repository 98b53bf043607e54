/*
 * Holds the civil takeoff rule library: concrete and formwork bill-item rules per CivilKind,
 * layer-name and block-name classification rules, a layer blacklist and default member sizes.
 * LoadOrCreate and FromJson produce instances, falling back to the built-in sample when there is
 * no source, and run Normalize on parsed input so every list is non-null and concrete and formwork
 * entries carry a code and unit. Lookups then pick rules by kind, with the sample library as
 * fallback, or by the longest matching substring among pipe-separated alternatives in layer and
 * block names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    public sealed class CivilRuleSet
    {
        /// <summary>
        /// Accepts comments and trailing commas in hand-edited rule files, matches property names
        /// case-insensitively, and reads CivilKind either as camelCase names or as integers.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        };

        /// <summary>规则库版本。</summary>
        public int SchemaVersion { get; set; } = 1;
        public string? Note { get; set; }
        public List<CivilItemRule> Concrete { get; set; } = new();
        public List<CivilItemRule> Formwork { get; set; } = new();

        /// <summary>名字特征中命中 Kind 的构件，按长度择优。</summary>
        public List<CivilLayerRule> Layers { get; set; } = new();

        /// <summary>图块归类。</summary>
        public List<CivilBlockRule> Blocks { get; set; } = new();

        /// <summary>
        /// 图层黑名单（匹配"包含"，大小写不敏感）。
        /// 轴网、标注、填充这些图层**从来就不是构件**，命中黑名单的图层不参与构件匹配。
        /// </summary>
        public List<string> ExcludeLayers { get; set; } = new();
        /// <summary>是否排除名中含该关键字的图层。</summary>
        public bool IsExcluded(string? layerName) => TakeoffMatch.MatchesAnyPattern(layerName, ExcludeLayers);

        public double DefaultColumnHeight { get; set; } = 3.0;
        public double DefaultSlabThickness { get; set; } = 0.12;
        public double DefaultFoundationHeight { get; set; } = 1.0;
        public double DefaultCushionThickness { get; set; } = 0.10;

        /// <summary>示例规则。编码/名称只是结构演示，正式使用前请按当地清单规范核对。</summary>
        public static CivilRuleSet CreateDefault()
        {
            // Kinds such as Cushion, Pile, PostCastStrip, Earthwork, Apron and Step have concrete
            // entries but no formwork entry here. FormworkFor therefore returns null for them
            // unless a loaded file adds one.
            return new CivilRuleSet
            {
                SchemaVersion = 1,
                Note = "示例编码，仅作结构与演示；正式使用前请按当地清单规范核对编码/名称/单位。",
                Concrete = new List<CivilItemRule>
                {
                    new() { Kind = CivilKind.Column,         ItemCode = "010502001", ItemName = "矩形柱",     Unit = "m3" },
                    new() { Kind = CivilKind.Beam,           ItemCode = "010503002", ItemName = "矩形梁",     Unit = "m3" },
                    new() { Kind = CivilKind.Slab,           ItemCode = "010505001", ItemName = "有梁板",     Unit = "m3" },
                    new() { Kind = CivilKind.Wall,           ItemCode = "010504001", ItemName = "直形墙",     Unit = "m3" },
                    new() { Kind = CivilKind.Foundation,     ItemCode = "010501003", ItemName = "独立基础",   Unit = "m3" },
                    new() { Kind = CivilKind.Cushion,        ItemCode = "010501001", ItemName = "垫层",       Unit = "m3" },
                    new() { Kind = CivilKind.Pile,           ItemCode = "010302001", ItemName = "灌注桩",     Unit = "m3" },
                    new() { Kind = CivilKind.Raft,           ItemCode = "010501004", ItemName = "满堂基础",   Unit = "m3" },
                    new() { Kind = CivilKind.PostCastStrip,  ItemCode = "010508001", ItemName = "后浇带",     Unit = "m3" },
                    new() { Kind = CivilKind.Earthwork,      ItemCode = "010101002", ItemName = "挖一般土方", Unit = "m3" },
                    new() { Kind = CivilKind.TieColumn,      ItemCode = "010502002", ItemName = "构造柱",     Unit = "m3" },
                    new() { Kind = CivilKind.RingBeam,       ItemCode = "010503004", ItemName = "圈梁",       Unit = "m3" },
                    new() { Kind = CivilKind.Lintel,         ItemCode = "010503005", ItemName = "过梁",       Unit = "m3" },
                    new() { Kind = CivilKind.StripFoundation,ItemCode = "010501002", ItemName = "带形基础",   Unit = "m3" },
                    new() { Kind = CivilKind.PileCap,        ItemCode = "010501005", ItemName = "桩承台基础", Unit = "m3" },
                    new() { Kind = CivilKind.Stair,          ItemCode = "010506001", ItemName = "直形楼梯",   Unit = "m3" },
                    new() { Kind = CivilKind.Parapet,        ItemCode = "010504004", ItemName = "女儿墙",     Unit = "m3" },
                    new() { Kind = CivilKind.Canopy,         ItemCode = "010505008", ItemName = "雨篷",       Unit = "m3" },
                    new() { Kind = CivilKind.Apron,          ItemCode = "010507001", ItemName = "散水",       Unit = "m2" },
                    new() { Kind = CivilKind.Step,           ItemCode = "010507004", ItemName = "台阶",       Unit = "m2" },
                },
                Formwork = new List<CivilItemRule>
                {
                    new() { Kind = CivilKind.Column,    ItemCode = "011702002", ItemName = "矩形柱模板",   Unit = "m2" },
                    new() { Kind = CivilKind.Beam,      ItemCode = "011702006", ItemName = "矩形梁模板",   Unit = "m2" },
                    new() { Kind = CivilKind.Slab,      ItemCode = "011702014", ItemName = "有梁板模板",   Unit = "m2" },
                    new() { Kind = CivilKind.Wall,      ItemCode = "011702011", ItemName = "直形墙模板",   Unit = "m2" },
                    new() { Kind = CivilKind.Foundation,ItemCode = "011702001", ItemName = "基础模板",     Unit = "m2" },
                    new() { Kind = CivilKind.Raft,      ItemCode = "011702003", ItemName = "满堂基础模板", Unit = "m2" },
                    new() { Kind = CivilKind.TieColumn, ItemCode = "011702004", ItemName = "构造柱模板",   Unit = "m2" },
                    new() { Kind = CivilKind.RingBeam,  ItemCode = "011702007", ItemName = "圈梁模板",     Unit = "m2" },
                    new() { Kind = CivilKind.Lintel,    ItemCode = "011702008", ItemName = "过梁模板",     Unit = "m2" },
                    new() { Kind = CivilKind.StripFoundation, ItemCode = "011702001", ItemName = "基础模板",   Unit = "m2" },
                    new() { Kind = CivilKind.PileCap,   ItemCode = "011702005", ItemName = "承台模板",     Unit = "m2" },
                    new() { Kind = CivilKind.Stair,     ItemCode = "011702024", ItemName = "楼梯模板",     Unit = "m2" },
                    new() { Kind = CivilKind.Parapet,   ItemCode = "011702012", ItemName = "女儿墙模板",   Unit = "m2" },
                    new() { Kind = CivilKind.Canopy,    ItemCode = "011702021", ItemName = "雨篷模板",     Unit = "m2" },
                },
                Layers = new List<CivilLayerRule>
                {
                    new() { Layer = "柱|COLM|COLUMN",     Kind = CivilKind.Column },
                    new() { Layer = "板|SLAB",            Kind = CivilKind.Slab },
                    new() { Layer = "基础|FOOTING",       Kind = CivilKind.Foundation },
                    new() { Layer = "垫层|CUSHION",       Kind = CivilKind.Cushion },
                },
                Blocks = new List<CivilBlockRule>
                {
                    new() { BlockContains = "门|DOOR|DR-",   ItemCode = "010801001", ItemName = "木质门",   Unit = "樘" },
                    new() { BlockContains = "窗|WINDOW|GLAZ",ItemCode = "010807001", ItemName = "金属窗",   Unit = "樘" },
                },
                ExcludeLayers = new List<string>
                {
                    "PANELS", "MULL", "GRID", "AXIS", "DIM", "TEXT", "HATCH", "标注", "轴线", "FURR", "家具",
                },
                DefaultColumnHeight = 3.0,
                DefaultSlabThickness = 0.12,
                DefaultFoundationHeight = 1.0,
                DefaultCushionThickness = 0.10,
            };
        }

        /// <summary>
        /// 读规则库 + 合并排除图层。
        /// - 不存在：生成默认、保存并返回；
        /// - 存在：解析，解析失败或内容为空时抛出。
        /// 两种情况都会合并规则库旁边的排除图层文件。
        /// </summary>
        public static CivilRuleSet LoadOrCreate(string path, List<string>? notes = null)
        {
            // A missing file yields the sample library, which is saved before the sidecar entries
            // are merged. Those entries stay only in memory and are not written into the new rules
            // file.
            if (!File.Exists(path))
            {
                var created = CreateDefault();
                created.SaveTo(path);
                MergeExcludeSidecar(path, created.ExcludeLayers, notes);
                return created;
            }

            CivilRuleSet? rules;
            try
            {
                // Read errors are wrapped as well as parse errors, because File.ReadAllText sits
                // inside the try.
                rules = JsonSerializer.Deserialize<CivilRuleSet>(File.ReadAllText(path), Options);
            }
            catch (Exception ex)
            {
                // 规则文件坏了 != "没有规则"，直接报错。
                throw new InvalidOperationException(
                    "规则库解析失败: " + path + " —— " + ex.Message, ex);
            }
            // Deserialize returns null when the file content is the JSON literal null.
            if (rules is null)
            {
                throw new InvalidOperationException("规则库为空: " + path);
            }
            // Normalize runs before the merge because MergeExcludeSidecar skips a null list.
            // Without it, a file with "excludeLayers": null would never receive the sidecar
            // entries.
            rules.Normalize();
            MergeExcludeSidecar(path, rules.ExcludeLayers, notes);
            return rules;
        }

        /// <summary>把旁边排除图层文件里的条目并进黑名单（去重、不区分大小写）。</summary>
        private static void MergeExcludeSidecar(string rulesPath, List<string>? exclude, List<string>? notes)
        {
            // With no list to merge into, the sidecar is not read at all.
            if (exclude == null) { return; }
            // The sidecar is looked up in the rules file's directory. For a path with no directory
            // part this is empty or null, and it is passed to TakeoffExcludeStore.PathFor as is.
            var dir = Path.GetDirectoryName(rulesPath);
            foreach (var p in TakeoffExcludeStore.Read(TakeoffExcludeStore.PathFor(dir), notes))
            {
                var dup = false;
                // This is a linear, case-insensitive scan. Because added entries join the list,
                // duplicates inside the sidecar itself are dropped too. Example: with existing
                // "GRID" and sidecar entries "grid", "Wall", "WALL", only "Wall" is added.
                foreach (var e in exclude)
                {
                    if (string.Equals(e, p, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                }
                if (!dup) { exclude.Add(p); }
            }
        }

        public void SaveTo(string path)
        {
            var dir = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so no directory is created and the
            // file is written relative to the current directory.
            if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        }

        /// <summary>
        /// Replaces null lists, such as "layers": null in the file, with empty ones so lookups can
        /// iterate without checks. It then requires itemCode and unit on every concrete and
        /// formwork entry; Layers and Blocks entries are not validated.
        /// </summary>
        private void Normalize()
        {
            Concrete ??= new List<CivilItemRule>();
            Formwork ??= new List<CivilItemRule>();
            Layers ??= new List<CivilLayerRule>();
            Blocks ??= new List<CivilBlockRule>();
            ExcludeLayers ??= new List<string>();
            foreach (var rule in Concrete.Concat(Formwork))
            {
                if (string.IsNullOrWhiteSpace(rule.ItemCode) || string.IsNullOrWhiteSpace(rule.Unit))
                {
                    throw new InvalidOperationException($"规则库里有条目缺少 itemCode/unit: {rule.Kind}");
                }
            }
        }

        /// <summary>
        /// 从 JSON 读规则；空串退到示例规则，解析失败或内容为空时抛出。
        /// </summary>
        public static CivilRuleSet FromJson(string? json)
        {
            // Blank input is not an error here, and a fresh sample library is returned on each
            // call. In LoadOrCreate, an existing blank file fails to parse and throws instead.
            if (string.IsNullOrWhiteSpace(json))
            {
                return CreateDefault();
            }
            CivilRuleSet? rules;
            try
            {
                rules = JsonSerializer.Deserialize<CivilRuleSet>(json, Options);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("规则 JSON 解析失败：" + ex.Message, ex);
            }
            if (rules is null)
            {
                throw new InvalidOperationException("规则 JSON 为空");
            }
            rules.Normalize();
            return rules;
        }

        /// <summary>序列化当前规则。</summary>
        public string ToJson() => JsonSerializer.Serialize(this, Options);

        /// <summary>没有匹配时，回退到示例规则。</summary>
        public CivilItemRule? ConcreteFor(CivilKind kind)
            => Concrete.FirstOrDefault(rule => rule.Kind == kind) ?? FallbackRules.Concrete.FirstOrDefault(rule => rule.Kind == kind);

        /// <summary>
        /// Works the same way as ConcreteFor: the first entry of that kind in the loaded list wins,
        /// then the sample list. It returns null when neither has the kind.
        /// </summary>
        public CivilItemRule? FormworkFor(CivilKind kind)
            => Formwork.FirstOrDefault(rule => rule.Kind == kind) ?? FallbackRules.Formwork.FirstOrDefault(rule => rule.Kind == kind);

        /// <summary>
        /// Built on first use and shared by all instances. It is separate from any loaded set, so
        /// edits to a loaded set never change the fallback.
        /// </summary>
        private static CivilRuleSet? _fallback;
        private static CivilRuleSet FallbackRules => _fallback ??= CreateDefault();

        /// <summary>按图层名特征选构件：名中特征最长（最具体）者胜。</summary>
        public CivilLayerRule? LayerFor(string? layerName)
        {
            if (string.IsNullOrWhiteSpace(layerName))
            {
                return null;
            }
            // Delegates to TakeoffMatch.LongestMatch, using each rule's pipe-separated Layer text
            // as the patterns.
            return TakeoffMatch.LongestMatch(Layers, rule => rule.Layer, layerName);
        }

        /// <summary>
        /// 按块名 / 图层名找规则。块名必须命中；规则带图层条件时图层也须命中，
        /// 候选里**命中最长**者胜（块名 + 图层的命中长度之和）。
        /// </summary>
        public CivilBlockRule? BlockFor(string? blockName, string? layerName = null)
        {
            if (string.IsNullOrWhiteSpace(blockName))
            {
                return null;
            }
            // bestScore starts at 0, and only a strictly larger score replaces the best. On a tie,
            // the earlier rule in Blocks is kept.
            CivilBlockRule? bestRule = null;
            var bestScore = 0;
            foreach (var rule in Blocks)
            {
                if (rule is null || string.IsNullOrWhiteSpace(rule.BlockContains))
                {
                    continue;
                }
                var blockScore = LongestVariantLength(blockName, rule.BlockContains);
                if (blockScore == 0)
                {
                    continue;
                }
                // A rule with a layer condition needs both a block match and a layer match, and it
                // scores their sum. Example: rule A has "DOOR" and no layer, and rule B has "DOOR"
                // with layer "A-WALL". Block "DOOR-900" on layer "A-WALL-EXT" scores 4 for A and 4
                // + 6 = 10 for B, so B wins; on any other layer B is skipped and A wins.
                if (!string.IsNullOrWhiteSpace(rule.LayerContains))
                {
                    // Without a layer name, a rule that has a layer condition cannot match, so it
                    // is skipped.
                    if (string.IsNullOrWhiteSpace(layerName)) { continue; }
                    var layerScore = LongestVariantLength(layerName, rule.LayerContains);
                    // 块名与图层必须同时命中，命中长度之和最大者胜。
                    if (layerScore != 0 && blockScore + layerScore > bestScore)
                    {
                        bestRule = rule;
                        bestScore = blockScore + layerScore;
                    }
                }
                else if (blockScore > bestScore)
                {
                    bestRule = rule;
                    bestScore = blockScore;
                }
            }
            return bestRule;
        }

        /// <summary>
        /// 分隔符词表（"|" 分隔）中命中 <paramref name="text"/> 的最长变体长度（大小写不敏感）；0 = 没命中。
        /// </summary>
        internal static int LongestVariantLength(string text, string alternatives)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(alternatives))
            {
                return 0;
            }
            var best = 0;
            // Each alternative is trimmed and tested as a case-insensitive substring. Tokens no
            // longer than the current best are skipped because they cannot raise it. Example: text
            // "S-COLUMN-2" against "柱|COLM|COLUMN" gives 6, from COLUMN.
            foreach (var part in alternatives.Split('|'))
            {
                var token = part.Trim();
                if (token.Length == 0 || token.Length <= best) { continue; }
                if (text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    best = token.Length;
                }
            }
            return best;
        }
    }
}
