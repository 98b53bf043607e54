/*
 * Writes rules.suggest.json for a municipal takeoff: closed outlines on layers without a road rule,
 * lines on layers without a pipe rule and blocks without a block rule, each as a template entry to
 * copy into rules.json with the counts found. Nothing is written when everything had a rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

/// <summary>
/// 把"有图元却没规则"的图层 / 块名整理成建议文件 rules.suggest.json：照着模板加进 rules.json，
/// 或用 CADQTO_SZ_LH 把不该算的图层拉黑。
/// </summary>
public static class MunicipalRuleSuggestions
{
    public const string FileName = "rules.suggest.json";

    /// <summary>三类"没规则"的清单 → 建议文件内容（全为空时是 null）。</summary>
    public static string? Build(
        IDictionary<string, int>? noRuleClosedLayers,
        IDictionary<string, int>? noRuleOpenLayers,
        IDictionary<string, int>? noRuleBlocks)
    {
        noRuleClosedLayers ??= new Dictionary<string, int>();
        noRuleOpenLayers ??= new Dictionary<string, int>();
        noRuleBlocks ??= new Dictionary<string, int>();
        if (noRuleClosedLayers.Count == 0 && noRuleOpenLayers.Count == 0 && noRuleBlocks.Count == 0) return null;

        var sb = new StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine("  \"_note\": \"由市政算量生成：下面这些图层/块**有图元但没算进清单**。\",");
        sb.AppendLine("  \"_howto\": [");
        sb.AppendLine("    \"① 是道路/管道/构筑物：把条目复制进 rules.json 对应的 roads / pipes / blocks，填上清单编码、名称、单位（道路结构层还要层厚 m）；\",");
        sb.AppendLine("    \"② 不该算（标注、示意线…）：用命令 CADQTO_SZ_LH 把图层拉黑。\"");
        sb.AppendLine("  ],");

        var roads = noRuleClosedLayers.OrderByDescending(kv => kv.Value).ToList();
        sb.AppendLine("  \"roads\": [");
        for (var i = 0; i < roads.Count; i++)
        {
            var kv = roads[i];
            sb.AppendLine("    { \"layerContains\": " + J(kv.Key) + ", \"structure\": [ { \"itemCode\": \"\", \"itemName\": \"\", \"unit\": \"m2\", \"thickness\": 0 } ] }"
                + (i < roads.Count - 1 ? "," : "") + "   // " + kv.Value + " 个闭合轮廓");
        }
        sb.AppendLine("  ],");

        var pipes = noRuleOpenLayers.OrderByDescending(kv => kv.Value).ToList();
        sb.AppendLine("  \"pipes\": [");
        for (var i = 0; i < pipes.Count; i++)
        {
            var kv = pipes[i];
            sb.AppendLine("    { \"layerContains\": " + J(kv.Key) + ", \"itemCode\": \"\", \"itemName\": \"\", \"unit\": \"m\" }"
                + (i < pipes.Count - 1 ? "," : "") + "   // " + kv.Value + " 条线");
        }
        sb.AppendLine("  ],");

        var blocks = noRuleBlocks.OrderByDescending(kv => kv.Value).ToList();
        sb.AppendLine("  \"blocks\": [");
        for (var i = 0; i < blocks.Count; i++)
        {
            var kv = blocks[i];
            sb.AppendLine("    { \"blockContains\": " + J(kv.Key) + ", \"itemCode\": \"\", \"itemName\": \"\", \"unit\": \"座\" }"
                + (i < blocks.Count - 1 ? "," : "") + "   // " + kv.Value + " 个块");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>把 Build 的结果写到 dataDir/rules.suggest.json；没东西可写返回 null，写失败时 error 给原因。</summary>
    public static string? Write(
        IDictionary<string, int>? noRuleClosedLayers,
        IDictionary<string, int>? noRuleOpenLayers,
        IDictionary<string, int>? noRuleBlocks,
        string dataDir,
        out string? error)
    {
        error = null;
        var json = Build(noRuleClosedLayers, noRuleOpenLayers, noRuleBlocks);
        if (json == null) return null;
        try
        {
            Directory.CreateDirectory(dataDir);
            var path = Path.Combine(dataDir, FileName);
            File.WriteAllText(path, json, new UTF8Encoding(false));
            return path;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    private static string J(string? s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
