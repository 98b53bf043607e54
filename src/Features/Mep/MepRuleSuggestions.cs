/*
 * 安装算量的建议规则片段：把"有长度却没规则"的管道图层和"有计数却没规则"的块
 * 整理成 rules.suggest.json，照着模板填编码后复制进 rules.json。
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Mep;

public static class MepRuleSuggestions
{
    public const string FileName = "rules.suggest.json";

    /// <summary>没规则的管道图层 + 块 → 建议文件内容（两者都为空时是 null）。</summary>
    public static string? Build(MepResult? result)
    {
        if (result is null || (result.UnmatchedPipeLayers.Count == 0 && result.UnmatchedBlocks.Count == 0))
            return null;

        var sb = new StringBuilder();
        sb.AppendLine("{");
        // 手写而不是序列化，条目后面才能带 // 说明（rules.json 读取时跳过注释）。
        sb.AppendLine("  \"_note\": \"由安装算量生成：下面这些图层/块**有图元但没算进清单**。\",");
        sb.AppendLine("  \"_howto\": [");
        sb.AppendLine("    \"① 确实是管道/设备：把条目复制进 rules.json 的 pipes / blocks，填上 itemCode / itemName；\",");
        sb.AppendLine("    \"② 不是（标注、底图、家具…）：用命令 CADQTO_AZ_LH 把图层拉黑。\"");
        sb.AppendLine("  ],");

        sb.AppendLine("  \"pipes\": [");
        var layers = result.UnmatchedPipeLayers.OrderByDescending(u => u.Meters).ToList();
        for (var i = 0; i < layers.Count; i++)
        {
            var u = layers[i];
            sb.AppendLine("    { \"layerContains\": " + JsonString(u.Layer) + ", \"itemCode\": \"\", \"itemName\": \"\", \"unit\": \"m\" }"
                + (i < layers.Count - 1 ? "," : "")
                + "   // " + u.Segments + " 段，共 " + u.Meters.ToString("F3") + " m");
        }
        sb.AppendLine("  ],");

        sb.AppendLine("  \"blocks\": [");
        var blocks = result.UnmatchedBlocks.OrderByDescending(u => u.Count).ToList();
        for (var i = 0; i < blocks.Count; i++)
        {
            var u = blocks[i];
            sb.AppendLine("    { \"blockContains\": " + JsonString(u.Name)
                + (string.IsNullOrEmpty(u.Layer) ? "" : ", \"layerContains\": " + JsonString(u.Layer))
                + ", \"itemCode\": \"\", \"itemName\": \"\", \"unit\": \"台\" }"
                + (i < blocks.Count - 1 ? "," : "")
                + "   // ×" + u.Count);
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        return sb.ToString();
    }

    /// <summary>写到 dataDir/rules.suggest.json；没有可建议的返回 null，写失败时 error 带原因。</summary>
    public static string? Write(MepResult? result, string dataDir, out string? error)
    {
        error = null;
        var json = Build(result);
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

    private static string JsonString(string? s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
