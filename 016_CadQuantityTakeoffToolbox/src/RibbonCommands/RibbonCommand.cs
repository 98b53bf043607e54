/*
 * Turns a menu or ribbon click into a route string and passes it to the adapter's Invoke. A plain
 * string parameter is used first, and a RibbonButton's CommandParameter is the fallback. Any
 * exception is swallowed, so one failing item cannot bring down the host.
 */
using System;
using System.Windows.Input;
using Autodesk.Windows;
using CadQuantityTakeoffToolbox.Host.AutoCAD;

namespace RibbonCommands;

/// <summary>
/// 菜单项 Command 统一实现：把命令路由（route 字符串）转发给
/// 宿主网关（<see cref="AutoCadHostAdapter.Invoke"/>）。
///
/// <para>本 Command 兼容两种参数：
/// <list type="bullet">
///   <item>直接传入的 route 字符串。</item>
///   <item>Ribbon 按钮（<see cref="RibbonButton"/>）—— 取其 <c>CommandParameter</c>（route 字符串）。</item>
/// </list></para>
///
/// <para>Command 无条件转发：<see cref="CanExecute"/> 恒为 true，不自行验可见性/启用。</para>
/// </summary>
internal sealed class RibbonCommand : ICommand
{
    private readonly AutoCadHostAdapter _adapter;
    public RibbonCommand(AutoCadHostAdapter adapter) => _adapter = adapter;

    /// <summary>
    /// Add and remove do nothing because CanExecute never changes, so no listener ever needs to be
    /// told.
    /// </summary>
    public event EventHandler CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter)
    {
        try
        {
            string route = parameter as string;
            // Ribbon：传入的是 RibbonButton，路由在其 CommandParameter 中
            if (string.IsNullOrEmpty(route) && parameter is RibbonButton rb)
                route = rb.CommandParameter as string;
            if (string.IsNullOrEmpty(route)) return;

            _adapter.Invoke(route);
        }
        catch
        {
            // 单个菜单项的处理异常不能拖垮宿主
        }
    }
}
