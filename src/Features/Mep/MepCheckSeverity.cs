namespace CadQuantityTakeoffToolbox.Features.Mep;

/// <summary>
/// MEP 预审的风险等级。
/// 与 <see cref="Features.Linear.CheckSeverity"/> 取值一致，但保留 MEP 审查模块自己的边界。
/// </summary>
public enum MepCheckSeverity
{
    /// <summary>说明类提示。</summary>
    Info,

    /// <summary>风险或疑似缺口，需要工程师复核。</summary>
    Warning,

    /// <summary>明确无法判定或结果不可继续使用，需要工程师处理。</summary>
    Error,
}
