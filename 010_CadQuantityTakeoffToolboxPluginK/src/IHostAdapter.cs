using System.Collections.Generic;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>
/// 宿主适配器：主机无关功能代码与具体主机（AutoCAD / Excel / WPS / Revit）之间的接缝。
/// 每个主机各实现一份；功能只通过本接口与主机交互。
/// </summary>
public interface IHostAdapter
{
    /// <summary>宿主名称（如 "AutoCAD"）。</summary>
    string HostName { get; }

    /// <summary>别名规范化后的宿主 ID（autocad/excel/wps/revit）。</summary>
    string PlatformId { get; }

    /// <summary>宿主版本（如 "25.1"）。</summary>
    string HostVersion { get; }

    /// <summary>宿主的整数年份（AutoCAD 2025 → 2025）。</summary>
    int HostYear { get; }

    /// <summary>命令注册表。</summary>
    ICommandRegistry Commands { get; }

    /// <summary>菜单/面板注册接口。</summary>
    IMenuRegistry Menu { get; }

    /// <summary>功能相关的宿主服务（日志等）。</summary>
    IFeatureServices Services { get; }

    /// <summary>
    /// 附加的原生库目录。
    /// 空集合表示无附加目录。
    /// </summary>
    IEnumerable<string> NativeLibraryDirectories { get; }

    /// <summary>
    /// 与宿主共享、由默认上下文解析的程序集名单。
    /// </summary>
    IEnumerable<string> SharedAssemblyNames { get; }

    /// <summary>主机是否支持安全的命令反注册（支持时功能才可热卸载）。</summary>
    bool SupportsHotUnload { get; }

    /// <summary>
    /// 主机即将断开时的通知；默认不做任何事。
    /// </summary>
    void OnDisconnecting() { }
}
