/*
 * Gates general-module commands on licence state. RequireLogin asks LicenseGate for its current
 * state and returns true when it is usable. Otherwise it prints a login prompt on the active
 * document's command line and returns false, so the caller can return before doing any work.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 通用模块命令执行前的授权门禁。免费期规则：
/// <list type="bullet">
///   <item>授权可用的已登录用户均可使用通用模块全部功能（免费期、暂不收费）；</item>
///   <item>授权不可用 → 拒绝并提示登录。</item>
/// </list>
/// </summary>
internal static class GeneralLicense
{
    /// <summary>检查授权，未登录则提示并返回 false</summary>
    public static bool RequireLogin(string commandName = "")
    {
        var gate = LicenseGate.Inspect();
        if (gate.IsUsable) return true;

        // 未登录或授权不可用
        var prefix = string.IsNullOrEmpty(commandName) ? "" : $" [{commandName}]";
        // With no open document the editor is null, so the messages are dropped, but false is
        // still returned.
        var editor = Application.DocumentManager?.MdiActiveDocument?.Editor;
        editor?.WriteMessage($"\n❌ [CAD算量工具箱]{prefix} 需要先登录才能使用。\n");
        editor?.WriteMessage($"   {gate.Message}\n");
        editor?.WriteMessage("   当前为免费期：登录即可使用全部通用功能，暂不收费（收费日期另行通知）。\n");
        editor?.WriteMessage("   请在桌面端「CAD 算量工具箱」中登录（或执行 LoginAuthorize 查看指引）。\n");
        return false;
    }
}
