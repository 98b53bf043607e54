/*
 * Holds the results of the design-standard checks: one CheckIssue per finding, with its measured
 * value, limit, unit, clause and severity, grouped in a DesignCheckResult. The error, warning and
 * info counts and the list of pending rules are stored values, not computed on read. Recount must
 * therefore run after Issues is filled or changed, before HasError, Summary or the counts are
 * read. Summary then writes a text report with a header line of totals, two lines per issue, and a
 * closing warning when any clause is still marked as pending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CadQuantityTakeoffToolbox.Features.Linear
{
    public sealed class DesignCheckLimits
    {
        public double Speed { get; set; }
        public double MinRadius { get; set; }
        public double MinSpiral { get; set; }
        public double MaxGrade { get; set; }
        public double MinGradeLength { get; set; }
        public double ConvexVerticalRadius { get; set; }
        public double ConcaveVerticalRadius { get; set; }
    }

    /// <summary>单条规则的结构化元数据。</summary>
    public sealed class DesignCheckRule
    {
        public string RuleId { get; set; } = string.Empty;
        public string RuleName { get; set; } = string.Empty;
        /// <summary>单位（m / % / m/m）。</summary>
        public string Unit { get; set; } = string.Empty;
        /// <summary>条款标注，「待核」字样即视为尚未核原文。</summary>
        public string Clause { get; set; } = string.Empty;

        /// <summary>该规则的表值是否已核对过规范原文。</summary>
        public bool TableVerified { get; set; } = true;
    }

    public sealed class CheckIssue
    {
        public string RuleId { get; set; } = string.Empty;
        public string RuleName { get; set; } = string.Empty;
        /// <summary>
        /// SeverityName, Recount and Summary all treat every value other than Error and Warning as
        /// an info entry.
        /// </summary>
        public CheckSeverity Severity { get; set; }
        public double Station { get; set; }
        public double Actual { get; set; }
        public double Limit { get; set; }
        /// <summary>单位 caption（m / % / m/m）。</summary>
        public string Unit { get; set; } = string.Empty;
        public string Clause { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>严重级别 caption（错误 / 警告 / 提示）。</summary>
        public string SeverityName
        {
            get
            {
                switch (Severity)
                {
                    case CheckSeverity.Warning: return "警告";
                    case CheckSeverity.Error: return "错误";
                    default: return "提示";
                }
            }
        }

        /// <summary>
        /// The one-line form shows the severity, the rule id, the formatted station and the
        /// message.
        /// </summary>
        public override string ToString()
        {
            return $"[{SeverityName}] {RuleId} {AlignmentMath.FormatStation(Station)}：{Message}";
        }
    }

    public sealed class DesignCheckResult
    {
        public List<CheckIssue> Issues { get; set; } = new List<CheckIssue>();
        /// <summary>
        /// These counts stay at whatever the last Recount set until Recount runs again.
        /// </summary>
        public int ErrorCount { get; set; }
        public int WarningCount { get; set; }
        public int InfoCount { get; set; }
        public double DesignSpeed { get; set; }

        /// <summary>
        /// Reflects the last Recount, not the current contents of Issues.
        /// </summary>
        public bool HasError => ErrorCount > 0;
        /// <summary>含「待核」条款的规则 id（去重，前台提示「表值未核原文」）。</summary>
        public List<string> PendingRules { get; set; } = new List<string>();

        public void Recount()
        {
            // The counts are reset before the loop, so calling Recount again after editing Issues
            // does not double-count.
            ErrorCount = 0;
            WarningCount = 0;
            InfoCount = 0;
            foreach (var issue in Issues)
            {
                switch (issue.Severity)
                {
                    case CheckSeverity.Error: ErrorCount++; break;
                    case CheckSeverity.Warning: WarningCount++; break;
                    default: InfoCount++; break;
                }
            }
            // A null clause counts as empty. Rule ids are made distinct and sorted ordinally, so
            // each pending rule appears once and the order is stable between runs.
            PendingRules = Issues
                .Where(issue => (issue.Clause ?? string.Empty).Contains("待核"))
                .Select(issue => issue.RuleId)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(ruleId => ruleId, StringComparer.Ordinal)
                .ToList();
        }

        public string Summary()
        {
            var sb = new StringBuilder();
            // The invariant culture keeps the speed, actual value and limit formatted with a dot
            // in any locale. The speed shows up to two decimals, and the actual value and limit up
            // to three.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "规范检查（设计速度 {0:0.##} km/h）：共 {1} 条 —— 错误 {2} / 警告 {3} / 提示 {4}",
                DesignSpeed, Issues.Count, ErrorCount, WarningCount, InfoCount));
            // An empty issue list still produces the header line followed by a line saying no
            // violations were found.
            if (Issues.Count == 0) sb.AppendLine("  未发现违反项");
            foreach (var issue in Issues)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  [{0}] {1}（{2}）{3}　实测 {4:0.###} {5}　限值 {6:0.###} {7}　{8}",
                    issue.SeverityName, issue.RuleName, issue.RuleId,
                    AlignmentMath.FormatStation(issue.Station), issue.Actual, issue.Unit,
                    issue.Limit, issue.Unit, issue.Clause));
                sb.AppendLine("      " + issue.Message);
            }
            // The pending-rules note is added only when the last Recount found clauses carrying
            // the pending marker.
            if (PendingRules.Count > 0)
                sb.AppendLine("  ⚠ 以下规则的表值**尚未核对规范原文**（条款列带「待核」）：" +
                              string.Join("、", PendingRules) + "　出图前请对照 JTG D20-2017 原文确认");
            return sb.ToString();
        }
    }
}
