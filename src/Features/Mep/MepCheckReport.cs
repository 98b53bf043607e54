/*
 * Carries the input and output of a connectivity check: options hold tolerances and switches, each
 * issue records one finding with rule, severity, text, system, position and entity handles, and
 * the report gathers issues, a summary of counts and lengths, notes and circuits. Passing depends
 * only on the error count.
 */

namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>一条检查结论 —— 带<b>坐标</b>和<b>图元句柄</b>，可跳转、可选中。</summary>
public sealed class MepCheckIssue
{
    /// <summary>规则编号。</summary>
    public string RuleId { get; set; } = string.Empty;
    /// <summary>
    /// Title and Message form the text that Describe returns after the severity tag.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public MepCheckSeverity Severity { get; set; } = MepCheckSeverity.Warning;
    public string Message { get; set; } = string.Empty;

    /// <summary>修复建议——"该怎么办"。</summary>
    public string Suggestion { get; set; } = string.Empty;

    /// <summary>涉及的系统名。</summary>
    public string System { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Position of the finding; together with Handles it lets a viewer jump to and select the
    /// entities.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    /// <summary>涉及的图元句柄（可多个）。</summary>
    public List<string> Handles { get; } = new();

    /// <summary>
    /// Only Error and Warning have their own labels; Info and any other value read as 提示, so
    /// Describe yields e.g. "[错误] Title：Message".
    /// </summary>
    public string SeverityText => Severity switch
    {
        MepCheckSeverity.Error => "错误",
        MepCheckSeverity.Warning => "警告",
        _ => "提示",
    };

    /// <summary>给人（和 agent）看的一行话。</summary>
    public string Describe() => $"[{SeverityText}] {Title}：{Message}";
}

/// <summary>检查参数。全部带默认值。</summary>
public sealed class MepCheckOptions
{
    /// <summary>两端点多近算<b>同一个</b>点（mm）。</summary>
    public double ToleranceMm { get; set; } = 50.0;

    /// <summary>端点相隔多远以内算<b>漏连</b>（mm）。</summary>
    public double GapMaxMm { get; set; } = 500.0;

    /// <summary>管件端口相接容差（mm）。</summary>
    public double FittingToleranceMm { get; set; } = 300.0;

    /// <summary>最多列出几条。</summary>
    public int MaxIssues { get; set; } = 200;

    /// <summary>严格模式（开放端检查）。</summary>
    public bool StrictOpenEnds { get; set; }

    /// <summary>只查一个系统。</summary>
    public string? System { get; set; }

    /// <summary>是否检查跨系统连接。</summary>
    public bool CheckCrossSystem { get; set; } = true;

    /// <summary><b>末端覆盖半径</b>（mm）—— 消火栓/喷淋/风口/地漏 这类<b>真正的终端</b>
    /// 自己就封住了那根管，不算"断头"。</summary>
    public double EndCoverRadiusMm { get; set; } = 500.0;

    /// <summary>管径<b>跳变</b>报告门槛（落档差）。</summary>
    public int DiameterJumpLevels { get; set; } = 3;

    /// <summary>重复/重叠段判定容差（mm）。</summary>
    public double DuplicateToleranceMm { get; set; } = 5.0;
}

/// <summary>一次检查的体检概要。</summary>
public sealed class MepCheckSummary
{
    /// <summary>
    /// Per-severity counts; the report's Ok reads only Errors, so zero errors with any number of
    /// warnings still passes.
    /// </summary>
    public int Errors { get; set; }
    public int Warnings { get; set; }
    public int Infos { get; set; }
    public int Total { get; set; }
    public int Circuits { get; set; }
    public int Edges { get; set; }
    public int Fittings { get; set; }
    public double TotalLength { get; set; }

    /// <summary>散管数量。</summary>
    public int OrphanPipes { get; set; }

    /// <summary>开放端数量。</summary>
    public int OpenEnds { get; set; }

    /// <summary>未连接管件数量。</summary>
    public int OrphanFittings { get; set; }

    /// <summary>漏连数量。</summary>
    public int Gaps { get; set; }
}

/// <summary>一次检查的完整结果。</summary>
public sealed class MepCheckReport
{
    /// <summary>**有错误就不算通过** —— Warning 是"值得看"，不是"不合格"。</summary>
    public bool Ok => Summary.Errors == 0;

    /// <summary>体检概要。</summary>
    public MepCheckSummary Summary { get; } = new MepCheckSummary();

    /// <summary>
    /// Getter-only lists: results are appended with Add and the lists themselves cannot be
    /// replaced.
    /// </summary>
    public List<MepCheckIssue> Issues { get; } = new();
    public List<MepCircuit> Circuits { get; } = new();
    public List<string> Notes { get; } = new();
}
