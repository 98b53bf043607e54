/*
 * Maps a toolbar panel name to a discipline tab by stripping a leading number prefix and matching
 * the rest against a fixed list.
 */
namespace CadQuantityTakeoffToolbox.Features;

/// <summary>
/// 面板工具条的「族」页签 —— 按图纸专业分类（结构 / 建筑 / 安装 / 场地 / 通用）。
/// 归类看面板名前缀「NN.」后的文字，不硬编码编号。
/// </summary>
internal static class FamilyTabs
{
    public const string General = "通用";

    private static readonly string[] Families = { "结构", "建筑", "安装", "场地" };

    public static string Of(string panel)
    {
        var key = StripOrder(panel);
        foreach (var family in Families)
        {
            // The match is an ordinal prefix test tried in list order; anything unmatched,
            // including an empty name, falls back to General.
            if (key.StartsWith(family, StringComparison.Ordinal))
            {
                return family;
            }
        }

        return General;
    }

    private static string StripOrder(string panel)
    {
        if (string.IsNullOrWhiteSpace(panel))
        {
            return string.Empty;
        }

        var text = panel.Trim();
        var digits = 0;
        while (digits < text.Length && char.IsDigit(text[digits]))
        {
            digits++;
        }

        // Example: "03.结构柱" strips to "结构柱". A bare "12" or "12." leaves "" or ".", which matches
        // no family.
        if (digits > 0 && digits + 1 < text.Length && text[digits] == '.')
        {
            digits++;
        }

        return text.Substring(digits);
    }
}
