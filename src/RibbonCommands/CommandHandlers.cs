/*
 * Two ribbon commands take the clicked RibbonButton as their parameter and read its
 * CommandParameter string. StringCommand sends that string to the active drawing as command input.
 * FeatureCommand passes it as a route name to FeatureRuntime.Current inside the document manager's
 * command context. When no runtime handles the route, it writes a notice to the editor, and it
 * logs failures through AppEntry.WriteLog. Both commands always report themselves as executable.
 * FeatureRegistry holds one process-wide list of feature entries, plus a tag array that is always
 * empty.
 */
namespace RibbonCommands;

using System;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.Windows;
using CadQuantityTakeoffToolbox;
using CadQuantityTakeoffToolbox.Host.AutoCAD;

/// <summary>Ribbon Command class: sends the button's command string to the active document.</summary>
internal class StringCommand : ICommand
{
    /// <summary>
    /// CanExecute never changes, so subscriptions are dropped and the event is never raised.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        try
        {
            // Only a RibbonButton carries the command text; any other parameter, including null,
            // does nothing.
            if (parameter is not RibbonButton button)
            {
                return;
            }

            if (button.CommandParameter is not string cmd || string.IsNullOrEmpty(cmd))
            {
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document? doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                // The flags are activate true, wrapUpInactiveDoc false and echoCommand false, so
                // the string runs in the active drawing without being echoed.
                doc.SendStringToExecute(cmd, true, false, false);
            }
        }
        catch
        {
        }
    }
}

/// <summary>Ribbon Command class：在命令上下文中把按钮的路由名交给 FeatureRuntime 执行。</summary>
internal class FeatureCommand : ICommand
{
    public event System.EventHandler? CanExecuteChanged
    {
        add
        {
        }
        remove
        {
        }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter)
    {
        // Parameters that are not buttons, and buttons without a string parameter, become null
        // here and stop at the check below.
        string? cmd = (parameter as RibbonButton)?.CommandParameter as string;
        if (string.IsNullOrEmpty(cmd))
        {
            return;
        }

        Autodesk.AutoCAD.ApplicationServices.DocumentCollection? docManager =
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
        // With no active drawing, the click is ignored and no message is written.
        if (docManager.MdiActiveDocument == null)
        {
            return;
        }

        try
        {
            // The returned task is discarded; errors inside the callback are caught there, so the
            // outer catch only sees a failure to schedule it.
            _ = docManager.ExecuteInCommandContextAsync(
                _ =>
                {
                    try
                    {
                        FeatureRuntime? rt = FeatureRuntime.Current;
                        // With no current runtime, or when GatewayInvoke returns false, the code
                        // falls through to the not-available message, which names the route.
                        if (rt is not null && rt.GatewayInvoke(cmd))
                        {
                            return System.Threading.Tasks.Task.CompletedTask;
                        }

                        docManager.MdiActiveDocument?.Editor.WriteMessage(
                            "\n[CAD算量工具箱] 该功能当前不可用（路由 "
                            + cmd
                            + "）。\n看 %LOCALAPPDATA%\\CadQto\\cadqto_debug.log 里 [Features] 开头的行。\n");
                    }
                    catch (System.Exception ex)
                    {
                        // Writing to the editor can itself throw; that error is swallowed so the
                        // log line below is still written.
                        try
                        {
                            docManager.MdiActiveDocument?.Editor.WriteMessage(
                                $"\n[CAD算量工具箱] 执行 {cmd} 失败：{ex.GetType().Name}: {ex.Message}");
                        }
                        catch
                        {
                        }
                        AppEntry.WriteLog($"[Route] ribbon {cmd} 失败：{ex.GetType().Name}: {ex.Message}");
                    }

                    return System.Threading.Tasks.Task.CompletedTask;
                },
                null);
        }
        catch (System.Exception ex)
        {
            AppEntry.WriteLog($"[Route] ribbon {cmd} 切命令上下文失败：{ex.GetType().Name}: {ex.Message}");
        }
    }
}

/// <summary>功能登记表：功能条目列表与标签。</summary>
internal static class FeatureRegistry
{
    /// <summary>
    /// This is one shared static list, and Entries exposes the list itself, so entries added by any
    /// caller are seen by every reader.
    /// </summary>
    private static readonly List<FeatureEntry> _entries = new();
    private static readonly string[] _tags = new string[0];

    public static List<FeatureEntry> Entries => _entries;

    public static string[] Tags => _tags;

    /// <summary>
    /// Every string property may be null, and SortOrder defaults to 0.
    /// </summary>
    public class FeatureEntry
    {
        public string? Key { get; set; }

        public string? Title { get; set; }

        public string? Command { get; set; }

        public string? Category { get; set; }

        public int SortOrder { get; set; }
    }
}
