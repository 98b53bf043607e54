/*
 * The BIMCSGL command, which forwards directly to ProjectParameterCommands.QuantityParams.
 */
namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 工具箱「项目参数」→「工程量参数设置」的命令入口。
/// </summary>
internal static class ProjectParametersMenu
{
    [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("BIMCSGL")]
    public static void Run() => ProjectParameterCommands.QuantityParams();
}
