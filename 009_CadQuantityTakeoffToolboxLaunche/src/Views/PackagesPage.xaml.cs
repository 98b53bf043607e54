/*
 * Shows the feature packages reported by PackageSource, grouped by platform, and lets the user
 * install, uninstall, enable or disable each one. LoadAsync fetches a snapshot, turns its items
 * into PackageGroup objects bound to PackageGroups, and fills in the counters and source text. The
 * click handlers read a package id from the button's Tag and look the item up in the bound groups.
 * They then call PackageInstaller against PackageSource.DefaultFeaturesRoot, reload on success and
 * report the outcome in the shared StatusBar InfoBar.
 */
using CadQuantityTakeoffToolbox.Launcher.Models;
using CadQuantityTakeoffToolbox.Launcher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CadQuantityTakeoffToolbox.Launcher.Views;

public sealed partial class PackagesPage : Page
{
    /// <summary>
    /// Set to true only after a load finishes without throwing, so returning to the page retries a
    /// failed load but does not repeat a successful one.
    /// </summary>
    private bool _loaded;

    public PackagesPage()
    {
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The load is started without being awaited. LoadAsync catches its own exceptions and
        // shows them in the StatusBar, so the discarded task does not carry errors out.
        if (!_loaded) _ = LoadAsync();
    }

    /// <summary>
    /// Refresh always reloads, whatever the value of _loaded.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    // ---- 分组 ----

    private static int PlatformOrder(string key) => key switch
    {
        "autocad" => 0, "wps" => 1, "excel" => 2, "revit" => 3, _ => 9,
    };

    /// <summary>
    /// Any key other than the four known platforms falls back to the generic title, including the
    /// "general" key that LoadAsync gives to items without a platform.
    /// </summary>
    private static string PlatformTitle(string key) => key switch
    {
        "autocad" => "AutoCAD",
        "wps" => "WPS",
        "excel" => "Excel",
        "revit" => "Revit",
        _ => "通用",
    };

    // 诊断日志：任何"按了没反应"的情况都会写文件，看不见 UI 也能查
    private static void Trace(string msg)
    {
        // Any failure while writing the log is swallowed, so tracing cannot break the handler that
        // called it.
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "launcher_install.log"),
                $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}" + System.Environment.NewLine);
        }
        catch { }
    }

    // ---- 安装 / 卸载 ----

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) { Trace("sender 不是 Button"); return; }
        Trace($"点击按钮 Tag={btn.Tag?.GetType().Name}:{btn.Tag}");
        if (btn.Tag is not string id) { Trace("Tag 不是 string，放弃"); return; }
        // Returns null when nothing has loaded yet or the id is not in the bound list; the click
        // then does nothing.
        var item = FindItem(id);
        if (item is null) return;

        // 获取包的 feature 目录
        var featuresRoot = PackageSource.DefaultFeaturesRoot;

        // The content is saved first so that the finally block can restore it after the temporary
        // "处理中…" label.
        var original = btn.Content;
        btn.IsEnabled = false;
        StatusBar.IsOpen = true;
        StatusBar.Severity = InfoBarSeverity.Informational;
        StatusBar.Title = item.IsInstalled ? "正在卸载" : "正在安装";
        StatusBar.Message = item.Name;

        try
        {
            InstallOutcome outcome;

            if (item.IsInstalled)
            {
                // Uninstall is called synchronously and returns its outcome directly; only the
                // install path is awaited and reports progress.
                outcome = PackageInstaller.Uninstall(item.Id, featuresRoot);
            }
            else
            {
                btn.Content = "处理中…";
                // Each progress string from the installer replaces the InfoBar message, prefixed
                // with the package name.
                var prog = new Progress<string>(msg => StatusBar.Message = $"{item.Name} — {msg}");
                // Only the first 60 characters of the URL are logged: a 200-character URL is cut
                // to 60, and a null URL logs nothing after "url=".
                Trace($"开始安装 {item.Id} url={item.DownloadUrl?[..Math.Min(60, item.DownloadUrl?.Length ?? 0)]}");
                outcome = await PackageInstaller.InstallAsync(item, featuresRoot, prog);
                Trace($"安装结果 ok={outcome.Ok} msg={outcome.Message}");
            }

            // The list is reloaded only on success, before the result is written, because
            // LoadAsync closes the InfoBar before it fetches. The result is written afterwards and
            // the bar is forced open again, so the message stays visible.
            if (outcome.Ok)
                await LoadAsync();

            StatusBar.Severity = outcome.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            StatusBar.Title = outcome.Ok ? "完成" : "失败";
            // The restart note is appended only on success, and only when the outcome asks for a
            // restart.
            StatusBar.Message = outcome.Ok
                ? outcome.Message + (outcome.NeedRestart ? " —— 重启 CAD 后生效" : "")
                : outcome.Message;
            StatusBar.IsOpen = true;
        }
        catch (System.Exception ex)
        {
            StatusBar.Severity = InfoBarSeverity.Error;
            StatusBar.Title = "异常";
            StatusBar.Message = $"{ex.GetType().Name}: {ex.Message}";
        }
        finally
        {
            // The finally block runs after an exception too, so the button is re-enabled and its
            // label restored in every case.
            btn.Content = original;
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Searches the groups already bound to PackageGroups without reloading. Ids are compared
    /// case-insensitively, and the first match across all groups is returned.
    /// </summary>
    private PackageItem? FindItem(string id)
    {
        var groups = PackageGroups.ItemsSource as IEnumerable<PackageGroup>;
        return groups?.SelectMany(g => g.Items)
            .FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string id) return;
        var item = FindItem(id);
        // Items that cannot be toggled are ignored without any message.
        if (item is null || !item.CanToggle) return;

        var featuresRoot = PackageSource.DefaultFeaturesRoot;
        // The target state is the opposite of the current Enabled flag, so an enabled item gets
        // disabled and a disabled one gets enabled.
        var enable = !item.Enabled;

        StatusBar.IsOpen = true;
        StatusBar.Severity = InfoBarSeverity.Informational;
        StatusBar.Title = enable ? "正在启用" : "正在停用";
        StatusBar.Message = item.Name;
        btn.IsEnabled = false;

        try
        {
            var r = PackageInstaller.SetEnabled(item.Id, enable, featuresRoot);
            Trace($"启停 {item.Id} enabled={enable} ok={r.Ok} msg={r.Message}");
            if (r.Ok)
                await LoadAsync();

            StatusBar.Severity = r.Ok ? InfoBarSeverity.Success : InfoBarSeverity.Error;
            StatusBar.Title = r.Ok ? "完成" : "失败";
            StatusBar.Message = r.Ok ? r.Message + (r.NeedRestart ? " —— 重启 CAD 后生效" : "") : r.Message;
            StatusBar.IsOpen = true;
        }
        catch (System.Exception ex)
        {
            StatusBar.Severity = InfoBarSeverity.Error;
            StatusBar.Title = "异常";
            StatusBar.Message = $"{ex.GetType().Name}: {ex.Message}";
            StatusBar.IsOpen = true;
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private async Task LoadAsync()
    {
        LoadingRing.IsActive = true;
        // The bar is closed first so an old message does not linger; the action handlers set and
        // reopen it after this method returns.
        StatusBar.IsOpen = false;

        try
        {
            var snapshot = await PackageSource.LoadAsync(null, null);

            // Items with a null or empty platform go under "general", and groups are sorted by
            // PlatformOrder. For example, keys revit, general and autocad come out as autocad (0),
            // revit (3) and general (9). Unknown keys share order 9 and keep their first-seen
            // order, because OrderBy is stable.
            var groups = snapshot.Items
                .GroupBy(i => string.IsNullOrEmpty(i.Platform) ? "general" : i.Platform)
                .OrderBy(g => PlatformOrder(g.Key))
                .Select(g => new PackageGroup
                {
                    Key = g.Key,
                    Title = PlatformTitle(g.Key),
                    Subtitle = $"{g.Count()} 个功能包",
                    Items = g.ToList(),
                })
                .ToList();

            // Replacing ItemsSource also replaces the list that FindItem searches.
            PackageGroups.ItemsSource = groups;
            InstalledCount.Text = snapshot.InstalledCount.ToString();
            UpdatableCount.Text = snapshot.UpdatableCount.ToString();
            // The total counts every item in the snapshot, while the installed and updatable
            // figures come from the snapshot's own counters.
            TotalCount.Text = snapshot.Items.Count.ToString();

            var who = snapshot.SignedIn ? "已登录 · " + snapshot.AccountName : "匿名（只显示免费条目）";
            SourceText.Text = $"身份：{who}\n"
                + $"清单：{snapshot.CatalogUrl}（{(string.IsNullOrEmpty(snapshot.Edition) ? "未知版本" : snapshot.Edition)}）\n"
                + $"本机：{snapshot.FeaturesRoot}";

            // A fetch error takes priority over the filtered-items notice, so at most one of the
            // two is shown.
            if (snapshot.HasError)
            {
                StatusBar.Severity = InfoBarSeverity.Error;
                StatusBar.Title = "清单拉取失败";
                StatusBar.Message = "下面只显示本机已装的包。" + snapshot.Error;
                StatusBar.IsOpen = true;
            }
            else if (snapshot.FilteredCount > 0)
            {
                StatusBar.Severity = InfoBarSeverity.Informational;
                StatusBar.Title = "有内容需要授权";
                StatusBar.Message = $"服务端按授权过滤掉了 {snapshot.FilteredCount} 个包，登录后可见。";
                StatusBar.IsOpen = true;
            }

            _loaded = true;
        }
        catch (System.Exception ex)
        {
            StatusBar.Severity = InfoBarSeverity.Error;
            StatusBar.Title = "加载失败";
            StatusBar.Message = $"{ex.GetType().Name}: {ex.Message}";
            StatusBar.IsOpen = true;
        }
        finally
        {
            LoadingRing.IsActive = false;
        }
    }
}
