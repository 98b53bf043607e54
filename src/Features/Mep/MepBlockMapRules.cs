/*
 * Picks which of three hard-coded equipment rules (water meter, valve, well) a CAD block belongs
 * to, and pulls a size string out of it. Match normalizes the block name, layer and visibility
 * text once. Score then rates each rule by attribute equality and by its longest keyword hits, and
 * Match keeps the highest strictly positive score. ExtractSpec runs separately from Match: given a
 * rule, it reads the first non-blank size attribute, or else a DN number from the block name.
 * Normalize is the common form used to compare keywords, attribute keys and attribute values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>"设备块规格映射"的一档规则：块名/图层/属性 → 设备种类 + 输出套餐编号 + 规格属性。</summary>
public sealed class MepBlockMapRule
{
    /// <summary>规则编号（如 "water_meter"）。</summary>
    public string Id { get; set; }
    /// <summary>档位中文名（如 "水表"）。</summary>
    public string Title { get; set; }
    /// <summary>种类：water_meter | valve | well 等。</summary>
    public string Kind { get; set; }
    /// <summary>套餐编号前缀：SB / F / J / B。</summary>
    public string CodePrefix { get; set; } = "B";
    /// <summary>定额项目编码。</summary>
    public string ItemCode { get; set; }
    /// <summary>定额项目名称。</summary>
    public string ItemName { get; set; }
    /// <summary>计量单位（默认"个"）。</summary>
    public string Unit { get; set; } = "个";
    /// <summary>块名包含关键词（子串匹配，ASCII 大小写不敏感）。</summary>
    public string[] NameContains { get; set; }
    /// <summary>图层名包含关键词。</summary>
    public string[] LayerContains { get; set; }
    /// <summary>"可见性/显隐"包含关键词（对应动态块的可见性状态名，下拉切换时该名随之变化）。
    /// 命中最长关键词即参与打分。</summary>
    public string[] VisibilityContains { get; set; }
    /// <summary>可选：属性精确匹配，把规则锁定到具体设备型号。
    /// 例：{ "EQ-KIND": "WATERMETER" }。键与值都先归一化（去空格+全角转半角+大写）再比较。</summary>
    public Dictionary<string, string> AttrEquals { get; set; }
    /// <summary>规格从属性里取时的属性名列表（如 DN 或 口径 或 规格 或 SIZE），第一个非空的胜出。</summary>
    public string[] SpecAttrs { get; set; }
    /// <summary>备注（如"按个计；若当地按组计表前阀不能再单独出量"）。</summary>
    public string Note { get; set; }
}

/// <summary>硬编码默认映射表。</summary>
public static class MepBlockMapRules
{
    /// <summary>
    /// Captures the digits after DN, allowing whitespace between them and ignoring case;
    /// ExtractSpec rebuilds the result with an upper-case prefix, so "dn 100" yields "DN100".
    /// </summary>
    private static readonly Regex DnPattern = new Regex(@"DN\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>默认规则清单（3 档：水表 / 阀门 / 井）。名字命中 +10、可见性命中 +20、图层命中 +5，各再加最长命中关键词的长度；
    /// attrEquals 全部命中另加 100 分。分高者胜出。</summary>
    public static IReadOnlyList<MepBlockMapRule> Defaults { get; } = new List<MepBlockMapRule>
    {
        new MepBlockMapRule
        {
            // None of the three defaults sets AttrEquals or VisibilityContains, so with these
            // rules only name and layer hits can add to a score.
            Id = "water_meter",
            Title = "水表",
            Kind = "water_meter",
            CodePrefix = "SB",
            ItemCode = "031007001",
            ItemName = "水表",
            Unit = "个",
            NameContains = new[] { "水表", "WATERMETER", "WATER-METER", "WM", "SB-" },
            LayerContains = new[] { "水表", "METER" },
            SpecAttrs = new[] { "DN", "口径", "规格", "SIZE", "管径" },
            Note = "按个计；若当地按“组”计（室内成组安装含表前阀），表前阀不能再单独出量",
        },
        new MepBlockMapRule
        {
            Id = "valve",
            Title = "阀门",
            Kind = "valve",
            CodePrefix = "F",
            ItemCode = "031003001",
            ItemName = "螺纹阀门",
            Unit = "个",
            NameContains = new[] { "阀", "VALVE", "V-", "闸阀", "蝶阀", "截止阀", "球阀", "止回阀", "减压阀", "安全阀" },
            LayerContains = new[] { "阀", "VALVE" },
            SpecAttrs = new[] { "DN", "口径", "规格", "SIZE", "管径" },
            Note = "按个计；不同阀型/连接方式应分别列项（规则里可再加更具体的条目）",
        },
        new MepBlockMapRule
        {
            Id = "well",
            Title = "井室（阀门井/水表井/检查井）",
            Kind = "well",
            CodePrefix = "J",
            ItemCode = "040504001",
            ItemName = "砌筑井",
            Unit = "座",
            NameContains = new[] { "阀门井", "水表井", "检查井", "雨水井", "污水井", "井室", "窨井", "井", "WELL", "MANHOLE", "MH-", "VALVEWELL", "METERWELL" },
            LayerContains = new[] { "井", "WELL", "MANHOLE" },
            SpecAttrs = new[] { "井径", "直径", "规格", "SIZE", "D" },
            Note = "按座计；混凝土井/塑料井请按材质另加规则（本默认项为砌筑井示例编码）",
        },
    };

    /// <summary>匹配块名/图层/可见性/属性：逐条规则打分，Score>0 才登记；得分并列时先出现的规则胜出。</summary>
    public static MepBlockMapRule Match(string blockName, string layer, IReadOnlyDictionary<string, string> attributes, string visibility)
    {
        // Inputs are normalized once here, and LongestHit normalizes each keyword the same way, so
        // "Ｗｍ" in a block name matches the "WM" keyword.
        string name = Normalize(blockName);
        string lay = Normalize(layer);
        string vis = Normalize(visibility);

        MepBlockMapRule best = null;
        int bestScore = 0;
        foreach (var rule in Defaults)
        {
            // Example: block "阀门井-1" on layer "0" gets 10+1 = 11 from the valve rule via "阀"
            // (length 1) and 10+3 = 13 from the well rule via "阀门井" (length 3), so the well rule
            // wins because the keyword length adds to the base.
            int score = Score(rule, name, lay, vis, attributes);
            // Because bestScore starts at 0 and the test is strictly greater, a rule scoring 0 is
            // never picked, a tie keeps the earlier rule in Defaults order, and null is returned
            // when nothing scores.
            if (score > bestScore)
            {
                best = rule;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>规则打分：attrEquals 全部命中 +100（任一不符则 0 分）→ 名字 +10+len → 可见性 +20+len → 图层 +5+len。</summary>
    private static int Score(MepBlockMapRule rule, string name, string layer, string visibility, IReadOnlyDictionary<string, string> attributes)
    {
        int score = 0;
        // A rule with AttrEquals is all-or-nothing: no attribute table, a missing tag or any
        // unequal value returns 0 at once and discards its name, visibility and layer hits, so
        // such a rule can only win on a full attribute match.
        if (rule.AttrEquals != null && rule.AttrEquals.Count > 0)
        {
            if (attributes == null) return 0;
            foreach (var kv in rule.AttrEquals)
            {
                // The tag lookup and both values go through Normalize, so spaces, full-width
                // characters and letter case are ignored on each side.
                var actual = FindAttribute(attributes, kv.Key);
                if (actual == null) return 0;
                if (Normalize(actual) != Normalize(kv.Value)) return 0;
            }
            score += 100; // 指定属性恒等 → 压过其它档
        }
        // Each category counts at most once; only the length of its longest matching keyword is
        // added, not the number of keywords that hit.
        int nameHits = LongestHit(rule.NameContains, name);
        if (nameHits > 0) score += 10 + nameHits;
        int visHits = LongestHit(rule.VisibilityContains, visibility);
        if (visHits > 0) score += 20 + visHits; // 可见性档比名字/图层高，区分同一块的状态互斥
        int layerHits = LongestHit(rule.LayerContains, layer);
        if (layerHits > 0) score += 5 + layerHits;
        return score;
    }

    /// <summary>规格文本解析：先按 SpecAttrs 依次取属性，第一个非空的胜出；否则从块名里取 DN&lt;n&gt;；都没有返回 ""。
    /// 由调用方负责把 Block 携带的属性表传进来。</summary>
    public static string ExtractSpec(MepBlockMapRule rule, string blockName, IReadOnlyDictionary<string, string> attributes)
    {
        // A null rule, null SpecAttrs or null attributes go straight to the block-name fallback
        // instead of returning empty.
        if (rule != null && rule.SpecAttrs != null && attributes != null)
        {
            foreach (var attr in rule.SpecAttrs)
            {
                var value = FindAttribute(attributes, attr);
                // The order of SpecAttrs sets priority: with DN blank and 口径 = " 50 ", the result
                // is the trimmed "50", and later tags are not looked at.
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
        }
        if (!string.IsNullOrWhiteSpace(blockName))
        {
            // The regex runs on the raw block name, not the normalized one, and only its first
            // match is used; "DN25变DN20" gives "DN25".
            var match = DnPattern.Match(blockName);
            if (match.Success) return "DN" + match.Groups[1].Value;
        }
        return string.Empty;
    }

    /// <summary>
    /// Linear scan comparing normalized keys, so "dn", "D N" and "ＤＮ" all find tag "DN"; if several
    /// keys normalize alike, the first one enumerated wins, and its value may itself be null or
    /// blank.
    /// </summary>
    private static string FindAttribute(IReadOnlyDictionary<string, string> attributes, string tag)
    {
        if (attributes == null || string.IsNullOrWhiteSpace(tag)) return null;
        foreach (var kv in attributes)
        {
            if (Normalize(kv.Key) == Normalize(tag)) return kv.Value;
        }
        return null;
    }

    // 候选关键词里匹配到本串的最长长度，无则 0。
    private static int LongestHit(IEnumerable<string> candidates, string text)
    {
        // Text arrives normalized from Match and each keyword is normalized here, so both sides
        // share one form; a keyword that normalizes to empty is skipped because IndexOf with an
        // empty string would match any text.
        if (candidates == null || string.IsNullOrEmpty(text)) return 0;
        int best = 0;
        foreach (var c in candidates)
        {
            var key = Normalize(c);
            if (key.Length == 0) continue;
            // Example: name "SB-WATERMETER" hits "SB-" (length 3) and "WATERMETER" (length 10) for
            // the water-meter rule, and 10 is returned.
            if (text.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0 && key.Length > best)
                best = key.Length;
        }
        return best;
    }

    /// <summary>去空格/制表符 + 全角 ASCII 字符转半角 + 转大写。</summary>
    public static string Normalize(string text)
    {
        // Null and empty both give an empty string, which LongestHit treats as having no hits.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char c in text)
        {
            // Only the ASCII space and tab are dropped; other whitespace, such as the ideographic
            // space U+3000, is kept.
            if (c == ' ' || c == '\t') continue;
            // 全角 ASCII 字符（！到～）→ 半角
            if (c >= 0xFF01 && c <= 0xFF5E)
            {
                // Full-width forms U+FF01..U+FF5E map to ASCII by subtracting 0xFEE0, so 'Ｄ'
                // (U+FF24) becomes 'D' (U+0044).
                sb.Append((char)(c - 0xFEE0));
                continue;
            }
            sb.Append(c);
        }
        // CAD 自定义属性键名以 ASCII 为主，统一大写便于比较。
        return sb.ToString().ToUpperInvariant();
    }

    /// <summary>默认规则速查表（每条规则一个字典）。</summary>
    public static List<Dictionary<string, object>> Describe()
    {
        // Builds a new dictionary per rule; CodePrefix, VisibilityContains and AttrEquals are left
        // out, and null keyword lists appear as empty arrays.
        return Defaults.Select(rule => new Dictionary<string, object>
        {
            ["id"] = rule.Id,
            ["title"] = rule.Title,
            ["kind"] = rule.Kind,
            ["itemCode"] = rule.ItemCode,
            ["itemName"] = rule.ItemName,
            ["unit"] = rule.Unit,
            ["nameContains"] = rule.NameContains ?? System.Array.Empty<string>(),
            ["layerContains"] = rule.LayerContains ?? System.Array.Empty<string>(),
            ["specAttrs"] = rule.SpecAttrs ?? System.Array.Empty<string>(),
            ["note"] = rule.Note,
        }).ToList();
    }
}
