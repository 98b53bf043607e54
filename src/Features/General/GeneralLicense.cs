/*
 * Lets a general command proceed only when LicenseGate.Inspect reports a usable state. Otherwise
 * it prints a login prompt tagged with the command name, together with the gate's own message, and
 * returns false so the caller stops. With no active document, nothing is printed but false is
 * still returned.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Features.General;

// Gate for the general commands: they may be used once the license gate reports a usable sign-in;
// otherwise the user is told how to log in.
internal static class GeneralLicense
{
    public static bool RequireLogin(string commandName = "")
    {
        GateStatus status = LicenseGate.Inspect();
        if (status.IsUsable)
        {
            return true;
        }

        string tag = string.IsNullOrEmpty(commandName) ? "" : $" [{commandName}]";
        var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager?.MdiActiveDocument?.Editor;
        ed?.WriteMessage($"\n❌ [CAD算量工具箱]{tag} 需要先登录才能使用。\n");
        ed?.WriteMessage($"   {status.Message}\n");
        ed?.WriteMessage("   当前为免费期：登录即可使用全部通用功能，暂不收费（收费日期另行通知）。\n");
        ed?.WriteMessage("   请执行 CADLOGIN，在弹出的浏览器里登录官网（登录后会自动回到 CAD）。\n");
        ed?.WriteMessage("   执行 CADLOGIN 即可，浏览器登录后自动回到 CAD\n");
        return false;
    }
}
