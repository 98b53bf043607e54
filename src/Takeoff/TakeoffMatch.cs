/*
 * Layer and block name matching for the rule sets: a name matches a pattern when it contains it
 * (or one of its "|"-separated alternatives), ignoring case (blank patterns match nothing), and
 * among rules whose pattern a name contains the longest contained alternative wins, the first
 * listed on a tie.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.Takeoff;

/// <summary>规则匹配：名中“包含”关键字（不区分大小写），最长者胜。</summary>
public static class TakeoffMatch
{
    /// <summary>名字包含任一关键字即命中；空名、空关键字不命中。</summary>
    public static bool MatchesAnyPattern(string name, IEnumerable<string> patterns)
    {
        if (string.IsNullOrWhiteSpace(name) || patterns == null) return false;
        foreach (var p in patterns)
        {
            if (Contains(name, p)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the rule whose pattern the name contains and is longest, e.g. "COLUMN" beats "COLM"
    /// on "S-COLUMN"; null when none matches.
    /// </summary>
    public static T LongestMatch<T>(IEnumerable<T> rules, Func<T, string> patternOf, string name) where T : class
    {
        if (rules == null || patternOf == null || string.IsNullOrWhiteSpace(name)) return null;
        T best = null;
        var bestLength = 0;
        foreach (var rule in rules)
        {
            if (rule == null) continue;
            var length = LongestContained(name, patternOf(rule));
            if (length > bestLength) { best = rule; bestLength = length; }
        }
        return best;
    }

    private static bool Contains(string name, string pattern) => LongestContained(name, pattern) > 0;

    /// <summary>A pattern "柱|COLM|COLUMN" lists alternatives: the length of the longest one the name contains, 0 for none.</summary>
    private static int LongestContained(string name, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return 0;
        var best = 0;
        foreach (var part in pattern.Split('|'))
        {
            var token = part.Trim();
            if (token.Length > best && name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) best = token.Length;
        }
        return best;
    }
}
