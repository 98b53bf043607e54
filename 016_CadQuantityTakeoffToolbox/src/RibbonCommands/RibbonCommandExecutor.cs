/*
 * Turns ribbon button clicks into CAD actions. One command sends the button's CommandParameter
 * text to the active document as a command line. The other treats that text as a route name,
 * passes it to the feature host inside the command context, and tells the user in the editor when
 * no host handles it. Both commands are always enabled.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Host.AutoCAD;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcadDoc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace RibbonCommands;

/// <summary>
/// Ribbon 按钮执行命令：把按钮 CommandParameter 中的命令字符串发送到当前文档。
/// </summary>
internal sealed class RibbonStringCommand : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        try
        {
            // Only ribbon buttons carry the command text; any other parameter, including null, is
            // ignored.
            if (parameter is not Autodesk.Windows.RibbonButton b) return;
            var cmd = b.CommandParameter as string;
            if (string.IsNullOrEmpty(cmd)) return;
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            // With no active document nothing is sent.
            doc?.SendStringToExecute(cmd, true, wrapUpInactiveDoc: false, echoCommand: false);
        }
        catch
        {
            /* 与菜单一致：不把异常冒到 UI 线程 */
        }
    }
}

/// <summary>Ribbon 工具栏按钮 → 功能路由（CommandParameter 为路由名称）。</summary>
internal sealed class RouteRibbonCommand : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        var route = (parameter as Autodesk.Windows.RibbonButton)?.CommandParameter as string;
        if (string.IsNullOrEmpty(route)) return;
        var docs = AcadApp.DocumentManager;
        // Routes need an open drawing; without one the click does nothing and shows no message.
        if (docs.MdiActiveDocument is not AcadDoc) return;
        // The returned task is not awaited, so this catch sees only errors raised while
        // scheduling; errors inside ExecuteRoute are caught there.
        try
        {
            // 在命令上下文里执行路由。
            docs.ExecuteInCommandContextAsync(_ => ExecuteRoute(route, docs), null);
        }
        catch (Exception ex)
        {
            AppEntry.WriteDebugLog($"[Route] ribbon {route} 切命令上下文失败：{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>在命令上下文里跑：由功能宿主执行路由；未处理时提示用户。</summary>
    private static Task ExecuteRoute(string route, Autodesk.AutoCAD.ApplicationServices.DocumentCollection docs)
    {
        try
        {
            var rt = FeatureHostBootstrap.Current;
            // True from GatewayInvoke means the route was handled; false, or no host yet, falls
            // through to the not-installed notice.
            if (rt != null && rt.GatewayInvoke(route)) return Task.CompletedTask;
            docs.MdiActiveDocument?.Editor.WriteMessage(
                $"\n[CAD算量工具箱] 该功能未安装或已停用（路由 {route}）。\n请在桌面端「CAD 算量工具箱 → 功能包」中安装/启用（运行中的 CAD 会自动生效）。\n");
        }
        catch (Exception ex)
        {
            // The editor write is guarded separately so the debug log below still runs if it
            // throws.
            try
            {
                docs.MdiActiveDocument?.Editor.WriteMessage(
                    $"\n[CAD算量工具箱] 执行 {route} 失败：{ex.GetType().Name}: {ex.Message}");
            }
            catch { }
            AppEntry.WriteDebugLog($"[Route] ribbon {route} 失败：{ex.GetType().Name}: {ex.Message}");
        }
        return Task.CompletedTask;
    }
}
