/*
 * 安装算量自检：用当前规则库跑一组算例（给水管 6 m + 4 m、风机块 2 个、一条没有规则的图层），
 * 核对清单量与"没规则的不静默丢"，报告写进数据目录的 selfcheck.txt。
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadQuantityTakeoffToolbox.Features.Mep;

public static class MepSelfCheck
{
    /// <summary>自检报告落盘名。</summary>
    public const string FileName = "selfcheck.txt";

    /// <summary>跑算例并写报告；<paramref name="ok"/> 为全部核对项是否通过。</summary>
    public static string Run(MepRuleSet rules, string dataDir, out bool ok)
    {
        var lines = new List<string>();
        ok = true;

        lines.Add("安装算量自检（纯算例，不读图纸）");
        lines.Add("算例：给水-DN50 管 6 m + 4 m；块「风机」×2（图层 设备）；图层「自检-未配规则」管 3 m");
        lines.Add(string.Empty);

        try
        {
            var pipes = new List<MepPipe>
            {
                new() { Spec = "给水-DN50", Code = "T1", Length = 6 },
                new() { Spec = "给水-DN50", Code = "T2", Length = 4 },
                new() { Spec = "自检-未配规则", Code = "T3", Length = 3 },
            };
            var blocks = new List<MepBlockRef> { new("风机", "设备"), new("风机", "设备") };
            var result = MepCalculator.Calculate(rules, pipes, blocks);

            foreach (var line in result.Lines)
                lines.Add($"  清单：{line.ItemCode} {line.ItemName} {line.Quantity} {line.Unit}");
            foreach (var error in result.Errors)
                lines.Add("  ! " + error);
            lines.Add(string.Empty);

            var pipeRule = rules.PipeFor("给水-DN50");
            ok &= Expect(lines, "给水-DN50 有管道规则", pipeRule is not null, "rules.json 的 pipes 里没有能命中「给水」的 layerContains");
            if (pipeRule is not null)
            {
                var water = result.Lines.FirstOrDefault(l => l.ItemCode == pipeRule.ItemCode);
                ok &= Expect(lines, "给水 = 10 m", water is not null && Math.Abs(water.Quantity - 10) < 1e-9,
                    "实际 " + (water?.Quantity.ToString() ?? "无此清单行"));
            }

            var fanRule = rules.BlockFor("风机", "设备");
            ok &= Expect(lines, "风机块有计数规则", fanRule is not null, "rules.json 的 blocks 里没有能命中「风机」的 blockContains");
            if (fanRule is not null)
            {
                var fans = result.Lines.FirstOrDefault(l => l.ItemCode == fanRule.ItemCode);
                ok &= Expect(lines, "风机 = 2 台", fans is not null && Math.Abs(fans.Quantity - 2) < 1e-9,
                    "实际 " + (fans?.Quantity.ToString() ?? "无此清单行"));
            }

            // 没规则的图层不能静默丢掉，也不能算进清单
            var unmatched = result.UnmatchedPipeLayers.FirstOrDefault(u => u.Layer == "自检-未配规则");
            ok &= Expect(lines, "未配规则的 3 m 列入 unmatched、不进清单",
                unmatched is not null && Math.Abs(unmatched.Meters - 3) < 1e-9 && unmatched.Segments == 1,
                "实际 " + (unmatched is null ? "未列出" : $"{unmatched.Segments} 段 {unmatched.Meters} m"));
        }
        catch (Exception ex)
        {
            ok = false;
            lines.Add("自检异常：" + ex.GetType().Name + ": " + ex.Message);
        }

        lines.Add(string.Empty);
        lines.Add(ok ? "结论：通过 —— 管道延长米、设备计数、缺规则提示全通" : "结论：**未通过** —— 见上面的失败项");

        var report = string.Join(Environment.NewLine, lines);
        try
        {
            if (!string.IsNullOrWhiteSpace(dataDir))
            {
                System.IO.Directory.CreateDirectory(dataDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dataDir, FileName), report, new System.Text.UTF8Encoding(false));
            }
        }
        catch
        {
            // 写不出也不影响判定
        }
        return report;
    }

    private static bool Expect(List<string> lines, string what, bool pass, string why)
    {
        lines.Add((pass ? "  [PASS] " : "  [FAIL] ") + what + (pass ? string.Empty : " —— " + why));
        return pass;
    }
}
