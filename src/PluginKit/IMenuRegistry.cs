/*
 * Describes how plugins place command entries in a host's menus. MenuEntryInfo records one leaf as
 * tab, panel, item text and command name. IMenuRegistry adds such leaves, returning an IDisposable
 * for each, and lists the ones registered.
 */
using System;
using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit
{
    /// <summary>菜单树中一个叶子项（主标签 + 大面板 + 条目 + 绑定的命令）。</summary>
    public sealed class MenuEntryInfo
    {
        /// <summary>
        /// The three-argument form leaves Tab empty. Every null argument is stored as an empty
        /// string, so readers never see null.
        /// </summary>
        public MenuEntryInfo(string panel, string item, string command) : this(null, panel, item, command) { }

        public MenuEntryInfo(string tab, string panel, string item, string command)
        {
            Tab = tab ?? string.Empty;
            Panel = panel ?? string.Empty;
            Item = item ?? string.Empty;
            Command = command ?? string.Empty;
        }

        /// <summary>功能区主选项卡；无此层的平台为空。</summary>
        public string Tab { get; }

        /// <summary>大类：AutoCAD 顶层菜单；Revit 功能区 RibbonPanel。</summary>
        public string Panel { get; }

        public string Item { get; }
        public string Command { get; }
    }

    /// <summary>
    /// 菜单注册表。扩展把命令入口挂进宿主菜单（Ribbon / 菜单栏）。
    /// </summary>
    public interface IMenuRegistry
    {
        /// <summary>一级菜单分组（大类）。条目收纳进该分组下的一个面板。</summary>
        IDisposable AddMenuItem(string menuTitle, string itemTitle, string commandName);

        /// <summary>带「功能区主选项卡」的版本；默认忽略选项卡，按无选项卡版本注册。</summary>
        IDisposable AddMenuItem(string tab, string menuTitle, string itemTitle, string commandName)
        {
            // The default drops the tab and forwards to the three-argument overload. A registry
            // that supports tabs must override this to keep the tab.
            return AddMenuItem(menuTitle, itemTitle, commandName);
        }

        int Count { get; }

        /// <summary>当前已注册的全部条目（无主选项卡的平台上 <see cref="MenuEntryInfo.Tab"/> 为空）。</summary>
        IReadOnlyList<MenuEntryInfo> Items { get; }
    }
}
