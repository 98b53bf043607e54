using System;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 命令注册表：把 CAD 输入的全局命令名（及可选的快捷名）路由到对应功能的处理器。
/// </summary>
public interface ICommandRegistry
{
    /// <summary>注册一条命令。<paramref name="globalName"/>：CAD 输入的全局名；
    /// <paramref name="localName"/>：快捷命令，空串表示不设快捷名。返回的 Disposable 注销本条注册。</summary>
    IDisposable Register(string globalName, string localName, Action handler);

    /// <summary>全局名是否有人注册。</summary>
    bool Contains(string globalName);

    /// <summary>当前注册的命令总数。</summary>
    int Count { get; }

    /// <summary>按全局名调用处理器；返回是否有处理器。</summary>
    bool Invoke(string globalName);
}
