/*
 * Writes a suggestion file for the user to act on. It lists layers that have entities but no
 * matching rule, and layers whose shapes are not closed, each sorted by count. Build assembles the
 * text by hand with a StringBuilder and Write saves it; nothing is produced when both inputs are
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Civil
{
    /// <summary>
    /// 把"有图元却没规则"的图层和"图形没闭合"的图层整理成建议文件 rules.suggest.json：
    ///   没闭合的图层 → 用户该看什么；有图元却没规则的图层 → 照着模板加进 rules.json。
    /// </summary>
    public static class CivilRuleSuggestions
    {
        public const string FileName = "rules.suggest.json";

        /// <summary>没规则的图层 + 没闭合的图层 → 建议文件内容（两者都为空时是 null）。</summary>
        public static string? Build(
            IDictionary<string, int>? noRuleLayers,
            IDictionary<string, int>? unclosedLayers)
        {
            if (noRuleLayers == null) { noRuleLayers = new Dictionary<string, int>(); }
            if (unclosedLayers == null) { unclosedLayers = new Dictionary<string, int>(); }
            // Null inputs count as empty. The result is null only when both are empty, and Write
            // then creates no file.
            if (noRuleLayers.Count == 0 && unclosedLayers.Count == 0) { return null; }

            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"_note\": \"由土建算量生成：下面这些图层**有图元但没算进清单**。\",");
            sb.AppendLine("  \"_howto\": [");
            sb.AppendLine("    \"① 确实是构件：把 layers 里的条目复制进 rules.json，kind 换成 column / beam / slab / wall / foundation / cushion 之一；\",");
            sb.AppendLine("    \"② 不是构件（家具、标注、幕墙分格…）：用命令 CADQTO_TJ_LH 把图层拉黑；\",");
            sb.AppendLine("    \"③ unclosed 里的图层是**图形没闭合**（加规则也没用）：用 PEDIT 闭合，或确认画的不是闭合多段线。\"");
            sb.AppendLine("  ],");

            sb.AppendLine("  \"layers\": [");
            // Sorted by count, largest first. OrderByDescending is stable, so equal counts keep
            // the dictionary's enumeration order.
            var orderedLayers = noRuleLayers.OrderByDescending(kv => kv.Value).ToList();
            for (var i = 0; i < orderedLayers.Count; i++)
            {
                var kv = orderedLayers[i];
                // Every layer gets kind "column" as a placeholder for the user to change, and the
                // last entry gets no comma. The trailing // comment comes after the comma, so the
                // output is not strict JSON and needs a reader that skips comments, as
                // CivilRuleSet's options do.
                sb.AppendLine("    { \"layer\": " + JsonString(kv.Key) + ", \"kind\": \"column\" }"
                    + (i < orderedLayers.Count - 1 ? "," : "")
                    + "   // " + JsonString(kv.Key) + "：" + kv.Value + " 个闭合多段线");
            }
            sb.AppendLine("  ],");

            sb.AppendLine("  \"unclosed\": [");
            var orderedUnclosed = unclosedLayers.OrderByDescending(kv => kv.Value).ToList();
            for (var i = 0; i < orderedUnclosed.Count; i++)
            {
                var kv = orderedUnclosed[i];
                sb.AppendLine("    { \"layer\": " + JsonString(kv.Key) + ", \"count\": " + kv.Value + " }"
                    + (i < orderedUnclosed.Count - 1 ? "," : ""));
            }
            sb.AppendLine("  ]");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>把 Build 的结果写到 dataDir/rules.suggest.json（dataDir 不存在时先建）。</summary>
        public static string? Write(
            IDictionary<string, int>? noRuleLayers,
            IDictionary<string, int>? unclosedLayers,
            string dataDir,
            out string? error)
        {
            // A null return means either that there was nothing to write, with error left null, or
            // that the write failed, with error holding the exception message.
            error = null;
            var json = Build(noRuleLayers, unclosedLayers);
            if (json == null) { return null; }
            try
            {
                Directory.CreateDirectory(dataDir);
                var path = Path.Combine(dataDir, FileName);
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return path;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Escapes only backslash and double quote, and turns null into an empty string.
        /// </summary>
        private static string JsonString(string? s) => "\"" + (s ?? "")
            .Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
