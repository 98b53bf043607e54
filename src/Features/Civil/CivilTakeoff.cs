/*
 * CivilTakeoffResult carries the outcome of CivilTakeoff.Run, which works on fixed file names
 * inside one directory. Run stops early, with no result file written, when the rules fail to load,
 * when the template is created, or when no members are read.
 */
using CadQuantityTakeoffToolbox.Takeoff;

namespace CadQuantityTakeoffToolbox.Features.Civil;

// 土建算量编排器：读规则文件（缺失则生成）→ 读构件表 →
// 算 → 写结果表。构件表缺失时只生成模板，让用户照模板填好再跑。
public sealed class CivilTakeoffResult
{
    public bool TemplateCreated { get; set; }
    public string? MembersPath { get; set; }
    public string? ResultPath { get; set; }
    public List<TakeoffLine> Lines { get; } = new();
    public List<string> Errors { get; } = new();

    public string Summary
    {
        get
        {
            // A created template takes precedence, since Lines is then empty.
            if (TemplateCreated)
            {
                return $"已生成构件表模板：{MembersPath}";
            }

            if (Lines.Count == 0)
            {
                return "没有可算的构件";
            }

            // The first figure sums each line's Count; the second is the number of result lines.
            return $"构件 {Lines.Sum(l => l.Count)} 项 → 清单量 {Lines.Count} 条";
        }
    }
}

public static class CivilTakeoff
{
    public static CivilTakeoffResult Run(string dir)
    {
        var result = new CivilTakeoffResult();
        // Creates the directory if needed, so rules and template can be written into a fresh
        // folder.
        Directory.CreateDirectory(dir);

        string rulesPath = Path.Combine(dir, "rules.json");
        string membersPath = Path.Combine(dir, "members.csv");
        string resultPath = Path.Combine(dir, "result.csv");
        result.MembersPath = membersPath;
        result.ResultPath = resultPath;

        CivilRuleSet rules;
        try
        {
            // Any exception while loading or creating the rules goes into Errors and ends the run.
            rules = CivilRuleSet.LoadOrCreate(rulesPath, null);
        }
        catch (Exception ex)
        {
            result.Errors.Add(ex.Message);
            return result;
        }

        if (!File.Exists(membersPath))
        {
            CivilCsv.WriteTemplate(membersPath);
            result.TemplateCreated = true;
            return result;
        }

        var read = CivilCsv.ReadMembers(membersPath);
        result.Errors.AddRange(read.Errors);
        // Read errors are kept even when no member survives; result.csv is then not written and
        // any earlier file is left as it was.
        if (read.Members.Count == 0)
        {
            return result;
        }

        var lines = CivilCalculator.Calculate(rules, read.Members);
        TakeoffCsv.Write(resultPath, lines);
        result.Lines.AddRange(lines);
        // A rules note reaches the user through Errors, so a non-empty Errors list does not by
        // itself mean failure.
        if (!string.IsNullOrEmpty(rules.Note))
        {
            result.Errors.Add("规则说明：" + rules.Note);
        }

        return result;
    }
}
