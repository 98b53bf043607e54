/*
 * Runs a ribbon route on the feature host. It logs the call with the active document's name,
 * rejects a blank route, asks FeatureRuntime.Ensure for the runtime and passes the route to
 * GatewayInvoke. Every outcome other than success is reported in the editor, which is absent when
 * no document is open.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace CadQuantityTakeoffToolbox;
public static class FeatureRoute
{
    public static void Run(string route)
    {
        Document document = Application.DocumentManager.MdiActiveDocument;
        Editor editor = document?.Editor;
        AppEntry.WriteLog($"[route] 进入 {route}（文档={(document == null ? "无" : document.Name)}）");
        if (string.IsNullOrWhiteSpace(route))
        {
            editor?.WriteMessage("\n[CAD算量工具箱] 路由为空");
            return;
        }
        // Any exception from the runtime is caught here, shown in the editor and written to the
        // log, so it never escapes to the caller.
        try
        {
            FeatureRuntime runtime = FeatureRuntime.Ensure(null);
            if (runtime == null)
            {
                editor?.WriteMessage("\n[CAD算量工具箱] 功能宿主未就绪（插件可能没加载完），请稍后再试");
                return;
            }
            if (!runtime.GatewayInvoke(route))
            {
                editor?.WriteMessage("\n[CAD算量工具箱] 该命令当前不可用：" + route + "\n  通常是**功能程序集没有加载成功** —— 看 %LOCALAPPDATA%\\CadQto\\cadqto_debug.log 里\n  以 [Features] 开头的那几行（找不到 dll / 加载失败 / 某个部件激活失败）。");
            }
        }
        catch (Exception ex)
        {
            editor?.WriteMessage($"\n[CAD算量工具箱] 执行 {route} 失败：{ex.GetType().Name}: {ex.Message}");
            AppEntry.WriteLog($"[Route] {route} 失败：{ex.GetType().Name}: {ex.Message}");
        }
    }
}
