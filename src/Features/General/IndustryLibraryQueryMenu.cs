/*
 * Registers QDJC, which runs the list search only after the login check passes.
 */
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 清单检索命令包装类
    /// 提供 QDJC 命令入口
    /// </summary>
    internal static class IndustryLibraryQueryMenu
    {
        [CadCommand("QDJC")]
        public static void Run()
        {
            // This label appears in brackets in the denial message.
            if (!GeneralLicense.RequireLogin("清单检索")) return;
            IndustryLibraryQueryCommand.Run();
        }
    }
}
