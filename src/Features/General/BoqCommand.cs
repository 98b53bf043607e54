/*
 * Builds one bill-of-quantities table from the per-trade result files found under a scan root and
 * shows what that root holds. HBZB and CKZB both pass RootDir to the same scanner, so they see the
 * same sources. Only HBZB writes anything, and it writes boq.csv into DataDir. Cross-trade rows
 * that share a code, or that have equal quantities, are logged for checking and are never added
 * together. SelfTest merges two in-memory sources and checks the row count, the total quantity and
 * the trade count.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Features.Boq;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.PluginKit;
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>「合并总表」命令及其数据落盘位置（环境变量优先）。</summary>
internal static class BoqCommand
{
    /// <summary>
    /// CADQTO_BOQ_DIR wins when it holds non-blank text; otherwise the path is CadQto\Boq under the
    /// roaming application-data folder. The variable is read again on every call.
    /// </summary>
    public static string DataDir()
    {
        string? env = Environment.GetEnvironmentVariable("CADQTO_BOQ_DIR");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CadQto", "Boq");
    }

    /// <summary>扫描哪个根目录。默认取 DataDir 的父目录 —— 各行业命令的产物就落在那里。</summary>
    public static string RootDir()
    {
        string? env = Environment.GetEnvironmentVariable("CADQTO_BOQ_ROOT");
        if (!string.IsNullOrWhiteSpace(env)) return env;
        // Trailing separators are trimmed first, because GetDirectoryName of "D:\x\Boq\" returns
        // "D:\x\Boq" itself. After the trim, "D:\x\Boq" yields "D:\x", and the default path yields
        // the CadQto folder.
        return Path.GetDirectoryName(DataDir().TrimEnd('\\', '/'))!;
    }

    /// <summary>
    /// 扫描各行业的结果文件并合成一张总表（总表只读各包的产物，不改任何包）。
    /// </summary>
    [CadCommand("HBZB")]
    public static void Merge(FeatureContext context)
    {
        string dir = DataDir();
        try
        {
            var scanned = new System.Collections.Generic.List<string>();
            // Entries the scanner adds to scanned are logged before the empty check, so they show
            // even when no source was found.
            var sources = BoqSourceScanner.Scan(RootDir(), scanned);
            foreach (string s in scanned) context.Services.Log("[总表] " + s);
            if (sources.Count == 0)
            {
                context.Services.Log("[总表] 在「" + RootDir() + "」下没找到任何 result.csv —— 先用各行业包算一次量（土建/安装/装饰/市政），再回来合并");
                return;
            }

            foreach (var src in sources) context.Services.Log($"[总表] {src.Trade}：{src.Lines.Count} 条 ← {src.Path}");
            // The per-source counts are logged before merging, so a source whose lines all vanish
            // in the merge can still be traced.
            var rows = BoqMerger.Merge(sources);
            if (rows.Count == 0) { context.Services.Log("[总表] 各包结果都是空的，没有可合并的内容"); return; }

            // The folder is created only after the merge produced rows, so an empty run leaves no
            // folder and no file behind.
            Directory.CreateDirectory(dir);
            var csv = Path.Combine(dir, "boq.csv");
            BoqCsv.Write(csv, rows);

            context.Services.Log($"[总表] 合并 {sources.Count} 个专业 / {rows.Count} 行 → {csv}");
            foreach (BoqRow r in rows)
                context.Services.Log("    " + r);

            // ★ 跨专业同码的绝不静默相加：两个包各算一遍的话合计会双算，
            //   所以这里只列出来让人核对。
            System.Collections.Generic.List<string> dups = BoqMerger.CrossTradeDuplicates(rows);
            // Matching codes from different trades stay as separate rows; only their codes are
            // listed here.
            if (dups.Count > 0)
            {
                context.Services.Log($"[总表] 注意：{dups.Count} 个清单编码在多个专业里都出现了（**未合并**，请确认是不是同一批构件被重复计量）：");
                foreach (string d in dups) context.Services.Log("    ! " + d);
            }

            // 第二层：跨专业不同码但量完全相同——同一批量被两个包各算一遍的特征
            System.Collections.Generic.List<string> same = BoqMerger.CrossTradeSameQuantity(rows);
            if (same.Count > 0)
            {
                context.Services.Log($"[总表] 注意：{same.Count} 组跨专业**工程量完全相同**（很可能是同一批量被两个包各算一遍，也可能是巧合，请核对）：");
                foreach (string d in same) context.Services.Log("    ! " + d);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from writing the CSV, is only logged, and the command
            // returns normally.
            context.Services.Log("[总表] 合并失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>自检：合并两个专业的样例结果，核对行数、合计量与专业数。</summary>
    public static string SelfTest()
    {
        try
        {
            var a = new BoqSource { Trade = "土建", Path = "(自检A)", Lines =
            {
                new TakeoffLine { ItemCode = "010502001", ItemName = "矩形柱", Unit = "m3", Quantity = 1.5, Count = 2, Decimals = 3 },
                new TakeoffLine { ItemCode = "011702002", ItemName = "矩形柱模板", Unit = "m2", Quantity = 6, Count = 2, Decimals = 3 },
            }};
            var b = new BoqSource { Trade = "安装", Path = "(自检B)", Lines =
            {
                new TakeoffLine { ItemCode = "030108001", ItemName = "通风机", Unit = "台", Quantity = 2, Count = 2, Decimals = 0 },
            }};
            // Source a holds 2 lines and b holds 1, so 3 rows are expected. The total is 1.5 + 6 +
            // 2 = 9.5, and "土建" and "安装" give 2 trades.
            var rows = BoqMerger.Merge(new[] { a, b });
            if (rows.Count != 3) return $"FAIL：应有 3 行，实际 {rows.Count}";
            if (Math.Abs(rows.Sum(r => r.Quantity) - 9.5) > 1e-9) return $"FAIL：总量应为 9.5，实际 {rows.Sum(r => r.Quantity)}";
            if (rows.Select(r => r.Trade).Distinct().Count() != 2) return "FAIL：专业应有 2 个";
            return "通过：3 行 / 2 专业 / 合计 9.5";
        }
        catch (Exception ex) { return "FAIL：" + ex.GetType().Name + ": " + ex.Message; }
    }
}

/// <summary>「看总表」—— 只读展示，不写任何东西。</summary>
internal static class BoqShow
{
    [CadCommand("CKZB")]
    public static void Run(FeatureContext context)
    {
        try
        {
            var scanned = new System.Collections.Generic.List<string>();
            // This uses the same root as the merge, so it lists exactly the sources HBZB would
            // combine.
            System.Collections.Generic.List<BoqSource> sources = BoqSourceScanner.Scan(BoqCommand.RootDir(), scanned);
            foreach (string s in scanned) context.Services.Log("[总表] " + s);
            context.Services.Log("[总表] 扫描根目录：" + BoqCommand.RootDir());
            if (sources.Count == 0) { context.Services.Log("[总表] 没有找到任何 result.csv"); return; }

            foreach (BoqSource s in sources)
            {
                context.Services.Log($"[总表] {s.Trade}：{s.Lines.Count} 条（{s.Path}）");
                foreach (var line in s.Lines) context.Services.Log("    " + line);
            }
        }
        catch (Exception ex)
        {
            context.Services.Log("[总表] 读取失败：" + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
