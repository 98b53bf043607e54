/*
 * Orders version strings. Compare trims both inputs, drops build metadata after '+', and splits
 * the core from the pre-release suffix at the first '-'. Dot-separated core segments are compared
 * through CompareSegment, then the suffixes decide. IsNewer is true only when Compare is positive.
 */
using System;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>版本号语义比较工具。
/// 兼容形如 "0.1.5" 和 "0.1.5-cadqto.0" 的版本文本。</summary>
public static class VersionUtil
{
    /// <summary>判定 candidate 是否严格高于 current。</summary>
    public static bool IsNewer(string candidate, string current)
    {
        return Compare(candidate, current) > 0;
    }

    /// <summary>返回负数 / 0 / 正数，比较去掉构建元数据之后的版本文本。</summary>
    public static int Compare(string a, string b)
    {
        // A blank or null version sorts below any non-blank one; two blanks are equal.
        var aEmpty = string.IsNullOrWhiteSpace(a);
        var bEmpty = string.IsNullOrWhiteSpace(b);
        if (aEmpty && bEmpty) return 0;
        if (aEmpty) return -1;
        if (bEmpty) return 1;

        Split(a.Trim(), out var coreA, out var preA);
        Split(b.Trim(), out var coreB, out var preB);

        var segmentsA = coreA.Split('.');
        var segmentsB = coreB.Split('.');
        // The shorter core is padded with "0", so "1.2" equals "1.2.0".
        var length = Math.Max(segmentsA.Length, segmentsB.Length);
        for (var i = 0; i < length; i++)
        {
            var x = i < segmentsA.Length ? segmentsA[i] : "0";
            var y = i < segmentsB.Length ? segmentsB[i] : "0";
            var cmp = CompareSegment(x, y);
            if (cmp != 0) return cmp;
        }

        // 主版本号一致时：无预发布后缀的版本高于带后缀的版本。
        var hasPreA = preA.Length > 0;
        var hasPreB = preB.Length > 0;
        // Example: for "0.1.5" vs "0.1.5-cadqto.0" the cores are equal and only b has a suffix, so
        // the result is 1.
        if (hasPreA != hasPreB)
        {
            return hasPreA ? -1 : 1;
        }

        if (!hasPreA) return 0;

        // 预发布后缀之间：按 '.' 逐段比较，数字段按数值比较，其余按字符串比较。
        var preSegmentsA = preA.Split('.');
        var preSegmentsB = preB.Split('.');
        var preLength = Math.Min(preSegmentsA.Length, preSegmentsB.Length);
        for (var i = 0; i < preLength; i++)
        {
            // A pair is compared as numbers only when both parse, so "cadqto.2" vs "cadqto.10"
            // gives -1 at the second segment; a number paired with a word falls back to string
            // order.
            var cmp = long.TryParse(preSegmentsA[i], out var px) && long.TryParse(preSegmentsB[i], out var py)
                ? px.CompareTo(py)
                : string.Compare(preSegmentsA[i], preSegmentsB[i], StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
        }

        // When all shared segments are equal, the one with more segments ranks higher, so "rc" <
        // "rc.1".
        return preSegmentsA.Length.CompareTo(preSegmentsB.Length);
    }

    private static void Split(string versionText, out string core, out string pre)
    {
        // 1. 去掉构建元数据（+xxx）。
        var plus = versionText.IndexOf('+');
        if (plus >= 0)
        {
            versionText = versionText.Substring(0, plus);
        }

        // 2. 按 '-' 切分主版本与预发布后缀。
        var dash = versionText.IndexOf('-');
        // Only the first '-' splits, so "1.0-rc-1" gives core "1.0" and suffix "rc-1".
        if (dash >= 0)
        {
            core = versionText.Substring(0, dash);
            pre = versionText.Substring(dash + 1);
        }
        else
        {
            core = versionText;
            pre = string.Empty;
        }
    }

    /// <summary>比较单段版本号：能解析成整数就数值比较，否则按字符串比较。</summary>
    private static int CompareSegment(string x, string y)
    {
        var canNumericX = long.TryParse(x, out var nx);
        var canNumericY = long.TryParse(y, out var ny);
        if (canNumericX && canNumericY)
        {
            return nx.CompareTo(ny);
        }

        // A numeric segment ranks above a non-numeric one, so "1" > "x"; the empty segment in
        // "1..2" counts as non-numeric.
        if (canNumericX != canNumericY)
        {
            // 数值段"大于"任何非数值段。
            return canNumericX ? 1 : -1;
        }

        return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
    }
}
