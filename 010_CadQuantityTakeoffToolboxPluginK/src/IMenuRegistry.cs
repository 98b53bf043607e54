/*
 * Defines the immutable menu entry record (tab, panel, item, command) and the registry contract,
 * whose AddMenuItem handle removes the entry when disposed.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>主机菜单/Ribbon/任务窗格入口的内部表示。</summary>
public sealed class MenuEntryInfo
{
    public MenuEntryInfo(string panel, string item, string command)
        : this(tab: null, panel, item, command)
    {
    }

    public MenuEntryInfo(string? tab, string panel, string item, string command)
    {
        // Null arguments become empty strings, so no property is ever null.
        Tab = tab ?? string.Empty;
        Panel = panel ?? string.Empty;
        Item = item ?? string.Empty;
        Command = command ?? string.Empty;
    }

    /// <summary>选项卡/Ribbon 标签（如 "柱子"）；未指定时为空字符串。</summary>
    public string Tab { get; }

    public string Panel { get; }

    public string Item { get; }

    public string Command { get; }
}

/// <summary>菜单/面板注册接口。</summary>
public interface IMenuRegistry
{
    /// <summary>新增菜单入口。</summary>
    /// <param name="menuTitle">菜单（面板）标题。</param>
    /// <param name="itemTitle">菜单项标题。</param>
    /// <param name="commandName">绑定的命令名。</param>
    /// <returns>句柄，释放时从主机菜单结构中移除该入口。</returns>
    IDisposable AddMenuItem(string menuTitle, string itemTitle, string commandName);

    /// <summary>入口数量。</summary>
    int Count { get; }

    IReadOnlyList<MenuEntryInfo> Items { get; }

    /// <summary>
    /// The default implementation drops the tab and forwards to the three-argument overload; a
    /// registry that places items on tabs must supply its own.
    /// </summary>
    public IDisposable AddMenuItem(string? tab, string menuTitle, string itemTitle, string commandName)
        => AddMenuItem(menuTitle, itemTitle, commandName);
}
