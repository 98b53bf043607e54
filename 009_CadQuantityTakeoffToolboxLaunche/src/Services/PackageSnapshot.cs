/*
 * Read-only data for the package page, built once and only rendered. InstalledCount and
 * UpdatableCount are not stored; each read counts Items again.
 */
using System.Collections.Generic;
using System.Linq;
using CadQuantityTakeoffToolbox.Launcher.Models;

namespace CadQuantityTakeoffToolbox.Launcher.Services;

/// <summary>
/// 功能包页的数据快照：纯数据，页面只负责渲染。
/// </summary>
public sealed class PackageSnapshot
{
    /// <summary>已登录账号可见数（订阅过滤后）。</summary>
    public int FilteredCount { get; init; }

    /// <summary>本机是否有登录会话。</summary>
    public bool SignedIn { get; init; }

    /// <summary>当前账号版本（Standard/Pro；未登录空）。</summary>
    public string Edition { get; init; } = "";

    /// <summary>当前账号用户名（未登录空）。</summary>
    public string AccountName { get; init; } = "";

    /// <summary>目录 URL（错误态展示用）。</summary>
    public string CatalogUrl { get; init; } = "";

    /// <summary>本机功能包根目录。</summary>
    public string FeaturesRoot { get; init; } = "";

    /// <summary>最终可见条目（卡片直接渲染）。</summary>
    public IReadOnlyList<PackageItem> Items { get; init; } = System.Array.Empty<PackageItem>();

    /// <summary>目录拉取失败原因（空 = 成功）。</summary>
    public string Error { get; init; } = "";

    /// <summary>
    /// An empty Error means the catalog fetch succeeded.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>已装数。</summary>
    public int InstalledCount => Items.Count(i => i.IsInstalled);

    /// <summary>可升级数。</summary>
    public int UpdatableCount => Items.Count(i => i.HasUpdate);
}
