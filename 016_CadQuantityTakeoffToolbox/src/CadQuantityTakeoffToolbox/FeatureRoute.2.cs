/*
 * Runs a feature route typed as a command against the plugin's feature host and reports every
 * failure to the active editor. The host comes from FeatureHostBootstrap.Ensure. The route is
 * passed to GatewayInvoke, and a false result is shown as "module not installed". Exceptions are
 * both echoed to the editor and written to the debug log.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Host.AutoCAD;

namespace CadQuantityTakeoffToolbox;

public static class FeatureRoute
{
    public static void Run(string route)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // With no active document the editor is null, and every message below is then silently
        // dropped.
        Editor editor = doc?.Editor;
        if (string.IsNullOrWhiteSpace(route))
        {
            editor?.WriteMessage("\n[CAD算量工具箱] 路由为空");
            return;
        }

        try
        {
            CadQuantityTakeoffToolbox.PluginKit.FeatureHost host = FeatureHostBootstrap.Ensure(null, null, null, null);
            if (host == null)
            {
                editor?.WriteMessage("\n[CAD算量工具箱] 功能宿主未就绪（插件可能没加载完），请稍后再试");
                return;
            }

            // A false return means no operator answered this route. It is reported as usage
            // guidance rather than as an error.
            if (!host.GatewayInvoke(route))
            {
                editor?.WriteMessage("\n[CAD算量工具箱] 该命令当前不可用：" + route +
                    "\n  通常是**对应模块没装/没启用** —— 在桌面端「功能包」页装一下即可。" +
                    "\n  （菜单是固定的，模块是按需装卸的；没装的模块自然没有对应的算子）");
            }
        }
        catch (Exception ex)
        {
            // Only the exception type and message are kept, not the stack trace.
            editor?.WriteMessage($"\n[CAD算量工具箱] 执行 {route} 失败：{ex.GetType().Name}: {ex.Message}");
            AppEntry.WriteDebugLog($"[Route] {route} 失败：{ex.GetType().Name}: {ex.Message}");
        }
    }
}
