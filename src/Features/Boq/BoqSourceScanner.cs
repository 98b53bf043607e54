/*
 * Builds BOQ sources from takeoff result files. Scan walks the root's direct subfolders in
 * case-insensitive name order and reads each folder's result.csv with TakeoffCsv.Read. FromFiles
 * reads given paths in their given order and takes the trade from each file's parent folder. Both
 * pass read errors to notes, prefixed with the folder name, and keep only files that yield lines.
 * The order of the returned list becomes the trade order in Merge.
 */
namespace CadQuantityTakeoffToolbox.Features.Boq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CadQuantityTakeoffToolbox.Takeoff;

/// <summary>
/// 扫描材料数据目录下各专业的工程量清单文件。
///
/// 约定：每个专业一个子目录，内含 result.csv；
/// 专业目录名就是专业标识（Civil/Mep/Fitout/Municipal…），这里把它映射到人话的专业名
/// （土建/安装/装饰/市政…）；没有 result.csv 的专业目录忽略。
/// </summary>
public static class BoqSourceScanner
{
    /// <summary>
    /// 专业目录名 → 人话专业标识。这是 BOQ 表「专业」列的值，也是跨专业仲裁的维度。
    /// 土建(Civil) / 安装(Mep) / 装饰(Fitout) / 市政(Municipal)。
    /// </summary>
    private static readonly Dictionary<string, string> TradeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Civil"] = "土建",
        ["Mep"] = "安装",
        ["Fitout"] = "装饰",
        ["Municipal"] = "市政",
    };

    /// <summary>
    /// 扫描 <paramref name="root"/> 下一层目录 <c>专业/result.csv</c>，每个存在的算量结果出一块数据源
    /// （无 result.csv 的专业目录跳过）；专业标识优先取 <see cref="TradeNames"/> 的人话名，
    /// 否则直接用目录名（不会静默改标识）。
    /// </summary>
    public static List<BoqSource> Scan(string root, List<string>? notes = null)
    {
        var list = new List<BoqSource>();
        // An empty or missing root gives an empty list, plus a note when a notes list is given.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            notes?.Add("数据目录不存在: " + root);
            return list;
        }

        // The sort makes the output order fixed: Civil, Fitout, Mep, Municipal give BOQ order 土建,
        // 装饰, 安装, 市政.
        foreach (var sub in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(sub);
            // The match is case-insensitive, so "boq" is skipped too.
            if (string.Equals(name, "Boq", StringComparison.OrdinalIgnoreCase))
            {
                continue; // BOQ 自己的输出目录不算专业
            }
            var resultCsv = Path.Combine(sub, "result.csv");
            if (!File.Exists(resultCsv))
            {
                continue;
            }
            // Errors are noted even when the file also yields lines, and such a file still becomes
            // a source.
            var read = TakeoffCsv.Read(resultCsv);
            foreach (var message in read.Errors)
            {
                notes?.Add(name + ": " + message);
            }

            // A file with no lines is dropped after its errors are noted.
            if (read.Lines.Count == 0)
            {
                continue;
            }

            list.Add(new BoqSource
            {
                Trade = TradeNames.TryGetValue(name, out var trade) ? trade : name,
                Path = resultCsv,
                Lines = read.Lines,
            });
        }

        return list;
    }

    /// <summary>从给定的工程量文件清单建数据源；专业标识从父目录名取（同 <see cref="Scan"/> 映射）。</summary>
    public static List<BoqSource> FromFiles(IEnumerable<string> paths, List<string>? notes = null)
    {
        var list = new List<BoqSource>();
        // Null paths give an empty list; unlike Scan, there is no sorting and no "Boq" skip.
        foreach (var path in paths ?? Enumerable.Empty<string>())
        {
            if (!File.Exists(path))
            {
                notes?.Add("找不到文件: " + path);
                continue;
            }

            // Mep/result.csv gives "Mep", which maps to 安装; a file at a drive root has no parent
            // folder name, so its trade is empty and its rows sort last in Merge.
            var parent = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "");
            var read = TakeoffCsv.Read(path);
            foreach (var message in read.Errors)
            {
                notes?.Add(parent + ": " + message);
            }

            if (read.Lines.Count == 0)
            {
                continue;
            }

            list.Add(new BoqSource
            {
                Trade = TradeNames.TryGetValue(parent ?? "", out var trade) ? trade : parent,
                Path = path,
                Lines = read.Lines,
            });
        }

        return list;
    }
}
