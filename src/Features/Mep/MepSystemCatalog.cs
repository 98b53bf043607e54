/*
 * Keeps an ordered list of MEP system definitions and tells which system a piece of text, usually
 * a layer name, belongs to by finding the longest name or keyword contained in it. Edits go
 * through Upsert and Remove on a working instance. Upsert keeps each keyword owned by one system
 * and carries a renamed system's old name and aliases into its keywords. Load and Save round-trip
 * the list through a JSON object holding a schema tag and the systems sorted by Order. A missing,
 * empty or unreadable file always falls back to a fresh built-in list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// MEP 系统词典 —— 暖通/水/电：分几系统、叫什么、代号、配色。
///
/// 设计：
///   · 自包含，<b>零 CAD 依赖</b>（色号用 <see cref="MepSystemDefinition.ColorIndex"/> 里的 ACI）；
///   · <b>能长大</b>：用户自建系统可增改删，经 <see cref="Save"/> / <see cref="Load"/> 持久化为 JSON；
///   · <b>内置表是地板不是天花板</b>：<see cref="Reset"/> 可恢复出厂词典。
///
/// 匹配语义（Match）：
///   · 匹配 = <b>名称/关键词是图层名的子串</b>（最长优先），不拆 '-' 段。
/// </summary>
public sealed class MepSystemCatalog
{
    /// <summary>持久化格式标记；与任何磁盘格式一样，想重构就<b>抬版本号</b>。</summary>
    public const string Schema = "qto.mep.systems/1";

    // 写盘用 UnsafeRelaxed，中文原样落盘——否则人没法审阅用户数据
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>开箱词典：代号 → 名称 → 配色 → 关键词。</summary>
    public static MepSystemCatalog CreateBuiltIn()
    {
        // Order is a local counter captured by Add, so the built-in systems get Order 1 to 12 in
        // call sequence; Match uses it to break ties and Sorted to order output.
        var c = new MepSystemCatalog();
        var order = 0;

        void Add(string code, string name, int color, string[] keywords)
        {
            c.Systems.Add(new MepSystemDefinition
            {
                Code = code,
                Name = name,
                Keywords = keywords,
                ColorIndex = color,
                Order = ++order,
                BuiltIn = true,
            });
        }

        // Colour indices repeat (排水 and 雨水 are both 5), so colour alone does not identify a
        // system; ASCII keywords match any letter case because Match upper-cases both sides.
        Add("J", "给水", 4, new[] { "给水", "生活给水", "生活水", "J-", "JS", "WATER" });
        Add("W", "排水", 5, new[] { "排水", "污水", "废水", "W-", "WS", "DRAIN", "SEWER" });
        Add("Y", "雨水", 5, new[] { "雨水", "Y-", "YS", "RAIN" });
        Add("XH", "消火栓", 1, new[] { "消火栓", "消防栓", "XH", "FIRE" });
        Add("ZP", "喷淋", 1, new[] { "喷淋", "自动喷水", "ZP", "SPRINKLER" });
        Add("N", "采暖", 2, new[] { "采暖", "供暖", "热水", "N-", "HN", "HEAT" });
        Add("P", "通风", 3, new[] { "通风", "排风", "送风", "防排烟", "P-", "TF", "SF", "VENT" });
        Add("K", "空调", 6, new[] { "空调", "冷冻水", "冷凝水", "K-", "KT", "HVAC" });
        Add("DL", "动力", 1, new[] { "动力", "强电", "母线", "DL", "POWER" });
        Add("ZM", "照明", 2, new[] { "照明", "插座", "ZM", "LIGHT" });
        Add("RD", "弱电", 6, new[] { "弱电", "消防报警", "综合布线", "监控", "RD", "ELV" });
        Add("RQ", "燃气", 3, new[] { "燃气", "煤气", "天然气", "RQ", "GAS" });
        return c;
    }

    /// <summary>进程级单例（开箱词典）。</summary>
    public static MepSystemCatalog Default { get; } = CreateBuiltIn();

    /// <summary>
    /// Mutable and public: Upsert, Remove and callers edit this list directly, and Find, Match and
    /// Sorted always read its current state.
    /// </summary>
    public List<MepSystemDefinition> Systems { get; } = new();

    /// <summary>深拷贝——编辑对话框基于副本，Cancel 不污染单例。</summary>
    public MepSystemCatalog Clone()
    {
        var copy = new MepSystemCatalog();
        foreach (var s in Systems) copy.Systems.Add(s.Clone());
        return copy;
    }

    /// <summary>
    /// Returns a new list; equal Order values can occur because neither Upsert nor Load makes them
    /// unique, and then the case-insensitive name decides.
    /// </summary>
    public List<MepSystemDefinition> Sorted()
        => Systems.OrderBy(s => s.Order).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public MepSystemDefinition? Find(string? nameOrCode)
    {
        // A name match anywhere in the list beats a code match, so text equal to one system's code
        // and another's name resolves to the name owner.
        if (string.IsNullOrWhiteSpace(nameOrCode)) return null;
        var key = nameOrCode.Trim();
        return Systems.FirstOrDefault(s =>
                   string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase))
               ?? Systems.FirstOrDefault(s =>
                   string.Equals(s.Code, key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 拿一段文字（通常是图层名）问词典：它归哪个系统；认不出返回 null。
    /// 多词命中取<b>最长命中的词</b>；词等长打平就按词典顺序。子串匹配，不拆 '-' 段。
    /// </summary>
    public MepSystemDefinition? Match(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Invariant upper-casing of text and token makes ASCII matching case-insensitive; Chinese
        // characters are unaffected.
        var upper = text.ToUpperInvariant();
        MepSystemDefinition? best = null;
        var bestLength = 0;
        var bestOrder = int.MaxValue;

        void Consider(MepSystemDefinition system, string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            if (!upper.Contains(token.ToUpperInvariant())) return;
            var length = token.Length;
            // Longer token wins; at equal length the lower Order wins, and at equal Order the
            // token seen first keeps its place. Example: "FIRE-SPRINKLER" contains FIRE (消火栓, 4)
            // and SPRINKLER (喷淋, 9), so 喷淋 wins; "J-W-" contains J- and W-, both length 2, so 给水
            // (Order 1) beats 排水 (Order 2).
            if (length > bestLength || (length == bestLength && system.Order < bestOrder))
            {
                best = system;
                bestLength = length;
                bestOrder = system.Order;
            }
        }

        // Names are scanned in a pass of their own before any keyword, which only matters for ties
        // between systems of equal Order.
        foreach (var system in Systems)
        {
            Consider(system, system.Name);
        }
        foreach (var system in Systems)
            foreach (var keyword in system.Keywords ?? Array.Empty<string>())
                Consider(system, keyword);

        return best;
    }

    /// <summary>
    /// 增/改。<paramref name="previousNameOrCode"/> = 编辑一个既有系统时它的老名字或
    /// 老代号（新建传 null）。返回系统；名称为空或代号冲突返回 null，原因在 <paramref name="error"/>。
    ///
    /// 改名时<b>旧名进 Keywords</b>——老图纸上的图层还在说老名字。
    /// </summary>
    public MepSystemDefinition? Upsert(
        MepSystemDefinition definition, string? previousNameOrCode,
        out string? error, out string? change)
    {
        error = null; change = null;
        if (definition == null || string.IsNullOrWhiteSpace(definition.Name))
        {
            error = "系统名称不能为空";
            return null;
        }
        // The name is trimmed, and a blank code becomes the trimmed name.
        var incoming = definition.Clone();
        incoming.Name = incoming.Name.Trim();
        if (string.IsNullOrWhiteSpace(incoming.Code)) incoming.Code = incoming.Name;

        // The previous name or code locates the system being edited; without one, a system already
        // bearing the new name is updated rather than duplicated.
        var existing = Find(previousNameOrCode) ?? Find(incoming.Name);

        // 关键词归属是单义的：本系统声称的词（名称、关键词）从其余系统的关键词里挑掉
        var claims = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { incoming.Name };
        foreach (var kw in incoming.Keywords ?? Array.Empty<string>())
            if (!string.IsNullOrWhiteSpace(kw)) claims.Add(kw.Trim());
        if (existing != null && !string.Equals(existing.Name, incoming.Name, StringComparison.Ordinal))
            claims.Add(existing.Name);   // 改名：老名归入新定义，词典不留孤名
        // 代号也要唯一
        var codeOwner = Systems.FirstOrDefault(s =>
            string.Equals(s.Code, incoming.Code, StringComparison.OrdinalIgnoreCase)
            && !ReferenceEquals(s, existing));
        // Code uniqueness ignores case and the system being edited, so keeping its own code
        // passes.
        if (codeOwner != null)
        {
            error = $"代号「{incoming.Code}」已被「{codeOwner.Name}」占用";
            return null;
        }

        // Other systems drop keywords equal, after trimming and ignoring case, to a claimed word;
        // e.g. a new system claiming "热水" strips it from 采暖. The edited system is skipped.
        foreach (var other in Systems)
        {
            if (ReferenceEquals(other, existing)) continue;
            var keep = (other.Keywords ?? Array.Empty<string>())
                .Where(k => !claims.Contains((k ?? string.Empty).Trim())).ToArray();
            if (keep.Length != (other.Keywords ?? Array.Empty<string>()).Length)
                other.Keywords = keep;
        }

        if (existing == null)
        {
            incoming.BuiltIn = false;
            // New entries are never BuiltIn; without a positive Order they take count plus one,
            // e.g. 13 after the twelve built-ins.
            incoming.Order = incoming.Order > 0 ? incoming.Order : Systems.Count + 1;
            Systems.Add(incoming);
            change = "added";
            return incoming;
        }

        var oldName = existing.Name;
        var renamed = !string.Equals(oldName, incoming.Name, StringComparison.Ordinal);
        // Updates the existing object in place, so other references to it see the change; BuiltIn
        // keeps its old value.
        existing.Code = incoming.Code;
        existing.Name = incoming.Name;
        existing.ColorIndex = incoming.ColorIndex;
        if (incoming.Order > 0) existing.Order = incoming.Order;

        // Incoming keywords replace the old set, blanks dropped; old words are carried forward
        // only on a rename.
        var keywords = new List<string>(
            (incoming.Keywords ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)));
        if (renamed)
        {
            // Example: renaming 给水 to 生活给水系统 with keywords [JS] gives JS, 给水, then old aliases not
            // yet present: 生活给水, 生活水, J-, WATER.
            if (!keywords.Any(k => string.Equals(k, oldName, StringComparison.OrdinalIgnoreCase)))
                keywords.Add(oldName);
            foreach (var old in existing.Keywords ?? Array.Empty<string>())
                if (!keywords.Any(k => string.Equals(k, old, StringComparison.OrdinalIgnoreCase)))
                    keywords.Add(old);   // 旧名/全部旧别名都沉淀
        }
        existing.Keywords = keywords.ToArray();
        // Rename is judged ordinally, so a case-only name change counts as renamed.
        change = renamed ? "renamed" : "updated";
        return existing;
    }

    public bool Remove(string? nameOrCode, out string error)
    {
        error = null;
        // Uses Find's name-before-code lookup; only that first match is removed.
        var target = Find(nameOrCode);
        if (target == null) { error = "没有名为「" + nameOrCode + "」的系统"; return false; }
        Systems.Remove(target);
        return true;
    }

    /// <summary>恢复到出厂词典（内置系统原样，用户自建的全部丢弃——调用方负责先问）。</summary>
    public void Reset()
    {
        // Clears in place instead of replacing the list, so holders of this catalog see the
        // factory entries.
        Systems.Clear();
        foreach (var s in CreateBuiltIn().Systems) Systems.Add(s);
    }

    /// <summary>读盘；坏了/没有就退回内置表，并把原因放进 <paramref name="warning"/>。</summary>
    public static MepSystemCatalog Load(string? path, out string? warning)
    {
        warning = null;
        // A missing path or file is not treated as a problem, so warning stays null.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return CreateBuiltIn();
        try
        {
            var dto = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(path), JsonOptions);
            if (dto?.Systems == null || dto.Systems.Count == 0)
            {
                warning = "systems.json 里没有系统定义，已用内置表";
                return CreateBuiltIn();
            }
            var c = new MepSystemCatalog();
            var order = 0;
            foreach (var s in dto.Systems)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Name)) continue;
                s.Keywords ??= Array.Empty<string>();
                // Missing orders continue after the highest seen so far: file orders 0, 5, 0
                // become 1, 5, 6. Entries keep file sequence in Systems.
                if (s.Order <= 0) s.Order = ++order; else order = Math.Max(order, s.Order);
                c.Systems.Add(s);
            }
            // Falls back when every entry was skipped, even though the file held a systems array.
            if (c.Systems.Count == 0)
            {
                warning = "systems.json 里没有有效系统，已用内置表";
                return CreateBuiltIn();
            }
            return c;
        }
        catch (Exception ex)
        {
            // Any read or parse exception ends here; the caller still receives a usable catalog
            // plus the reason.
            warning = $"systems.json 读取失败（{ex.GetType().Name}: {ex.Message}），已用内置表";
            return CreateBuiltIn();
        }
    }

    /// <summary>写盘（带 schema）。</summary>
    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Written in Sorted order, so a later Load sees entries in Order sequence.
        var dto = new FileModel { Schema = Schema, Systems = Sorted() };
        File.WriteAllText(path, JsonSerializer.Serialize(dto, JsonOptions));
    }

    /// <summary>给命令/技能吐的纯数据视图。</summary>
    public object Describe() => new Dictionary<string, object?>
    {
        ["schema"] = Schema,
        ["systems"] = Sorted().Select(s => new Dictionary<string, object?>
        {
            ["code"] = s.Code,
            ["name"] = s.Name,
            ["keywords"] = s.Keywords ?? Array.Empty<string>(),
            ["color"] = s.ColorIndex,
            ["order"] = s.Order,
            ["builtin"] = s.BuiltIn,
            ["layer"] = s.Layer,
        }).ToList(),
        ["count"] = Systems.Count,
    };

    /// <summary>
    /// Load reads this shape without checking the schema tag.
    /// </summary>
    private sealed class FileModel
    {
        [JsonPropertyName("schema")]
        public string? Schema { get; set; }
        [JsonPropertyName("systems")]
        public List<MepSystemDefinition>? Systems { get; set; }
    }
}
