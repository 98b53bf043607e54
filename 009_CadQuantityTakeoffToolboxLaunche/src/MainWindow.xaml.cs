/*
 * Hosts the launcher's single window, with a custom title bar, a Mica or acrylic backdrop, and a
 * NavigationView whose selection drives ContentFrame between the sign-in, packages and placeholder
 * pages. Closing the window is intercepted, so the app keeps running behind a tray icon. A
 * right-click on the tray icon opens a Win32 popup menu that either restores the window or sets
 * _reallyExit and shuts the app down. Sizing and the taskbar icon wait for the first Activated
 * event, and ShowAuthExpiredNotice lets other code send the user back to sign-in with a message.
 */
using System;
using System.IO;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CadQuantityTakeoffToolbox.Launcher.Views;
using WinRT.Interop;

namespace CadQuantityTakeoffToolbox.Launcher;

/// <summary>启动器主窗口：统一式侧栏导航 + 自定义标题栏。</summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Becomes true once the first activation has sized the window, so the handler does nothing if
    /// Activated fires again before it is unsubscribed.
    /// </summary>
    private bool _sized;
    private bool _reallyExit; // true=真退出；false=变后台，点叉只隐藏

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        Title = "CAD 算量工具箱";
        TryApplyMica();

        // 首次激活才做一次精确缩放（OnLaunched 时 XamlRoot 尚不可用会抛异常）
        Activated += OnFirstActivated;

        // 点右上角 X 是「隐藏到托盘」（靠 AppWindow.Closing 里 Cancel+Hide 实现）。
        AppWindow.Closing += OnAppWindowClosing;

        // 右键托盘的菜单事件传不到 XAML，命令绑定才能触发退出。
        TrayIcon.LeftClickCommand = new RelayCommand(ShowFromTray);
        TrayIcon.DoubleClickCommand = new RelayCommand(ShowFromTray);
        TrayIcon.RightClickCommand = new RelayCommand(ShowTrayMenu);
        Trace($"托盘绑定: icon={TrayIcon != null}");
        TrayIcon.ForceCreate(); // XAML 里是 MinimalExample 模式才不会自建，这里显式建出

        // 开发辅助：CADQTO_LAUNCHER_START=packages 直接打开「组件与版本」页
        if (string.Equals(Environment.GetEnvironmentVariable("CADQTO_LAUNCHER_START"), "packages", StringComparison.OrdinalIgnoreCase))
        {
            Nav.SelectedItem = Nav.MenuItems[1];
            ContentFrame.Navigate(typeof(PackagesPage));
        }
        else
        {
            Nav.SelectedItem = Nav.MenuItems[0];
            ContentFrame.Navigate(typeof(SignInPage));
        }
    }

    // ---------- 托盘（点叉=收起到后台，右键菜单「退出」=真退出） ----------

    private void OnFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        if (_sized) return;
        _sized = true;
        Activated -= OnFirstActivated;
        ResizeAndCenter(1280, 900);
        ApplyTaskbarIcon();
    }

    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_reallyExit) return; // 真退出走默认关闭流程
        args.Cancel = true;      // 否则改成隐藏到托盘
        // The close is cancelled, so the process keeps running with the window hidden, and the
        // tray icon is the way back.
        sender.Hide();
        try
        {
            TrayIcon.ShowNotification(
                title: "仍在后台运行",
                message: "点托盘图标可重新打开；右键菜单可退出。");
        }
        catch { /* 通知失败不影响隐藏 */ }
    }

    private void TrayOpen_Click(object sender, RoutedEventArgs e) => ShowFromTray();

    /// <summary>退出出口：显式真退出。</summary>
    private void ExitFromTray()
    {
        Trace("托盘：退出");
        // This must be set before Close() so that OnAppWindowClosing lets the close go through
        // instead of cancelling it and hiding the window again.
        _reallyExit = true;
        // The icon is removed first so none is left in the tray. Each failure is swallowed so that
        // Application.Current.Exit is still reached.
        try { TrayIcon.Dispose(); } catch { }
        try { Close(); } catch { }
        Application.Current.Exit();
    }

    // 右键图标时弹 Win32 菜单。
    private void ShowTrayMenu()
    {
        var hwndMain = WindowNative.GetWindowHandle(this);
        // Without a handle there is no owner window for TrackPopupMenu, so no menu is shown.
        if (hwndMain == IntPtr.Zero) return;
        NativeMethods.GetCursorPos(out var pt);

        var menu = NativeMethods.CreatePopupMenu();
        try
        {
            NativeMethods.AppendMenu(menu, NativeMethods.MF_STRING, 1, "打开主界面");
            NativeMethods.AppendMenu(menu, NativeMethods.MF_SEPARATOR, UIntPtr.Zero, null);
            NativeMethods.AppendMenu(menu, NativeMethods.MF_STRING, 2, "退出");

            // TrackPopupMenu 要求：owner window 持前台；否则第一次点无响应、第二次才弹
            NativeMethods.SetForegroundWindow(hwndMain);
            // With TPM_RETURNCMD the chosen item's id (1 or 2, as appended above) is returned
            // instead of posted as a message. Dismissing the menu yields 0, which matches neither
            // branch.
            int cmd = NativeMethods.TrackPopupMenu(
                menu,
                NativeMethods.TPM_RIGHTBUTTON | NativeMethods.TPM_RETURNCMD,
                pt.X, pt.Y,
                0,
                hwndMain,
                IntPtr.Zero);

            if (cmd == 1) ShowFromTray();
            else if (cmd == 2) ExitFromTray();
        }
        finally
        {
            // The menu is destroyed in finally, so it is freed even when ShowFromTray or
            // ExitFromTray throws.
            NativeMethods.DestroyMenu(menu);
        }
    }

    private void ShowFromTray()
    {
        Trace("托盘：打开主界面");
        var hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd != IntPtr.Zero)
        {
            NativeMethods.ShowWindow(hwnd, 5);     // SW_SHOW
            NativeMethods.ShowWindow(hwnd, 9);     // SW_RESTORE（若被最小化）
            NativeMethods.SetForegroundWindow(hwnd);
        }
        // This still runs when no handle was found, so AppWindow.Show and Activate alone can bring
        // the window back in that case.
        AppWindow.Show();
        Activate();
    }

    private void TrayExit_Click(object sender, RoutedEventArgs e) => ExitFromTray();

    /// <summary>
    /// Appends a timestamped line to launcher_install.log in the temp folder. Every exception is
    /// swallowed, so logging never interrupts the caller.
    /// </summary>
    private static void Trace(string msg)
    {
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "launcher_install.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] {msg}" + Environment.NewLine);
        }
        catch { }
    }

    private void ApplyTaskbarIcon()
    {
        try
        {
            var icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // The icon is set only when the file ships next to the executable, and a missing file
            // is skipped silently.
            if (File.Exists(icoPath)) AppWindow.SetIcon(icoPath);
        }
        catch { /* 图标缺失不影响启动 */ }
    }

    private void TryApplyMica()
    {
        try
        {
            // Mica is tried first and desktop acrylic second. If neither is supported, no backdrop
            // is assigned.
            if (MicaController.IsSupported())
            {
                SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.Base };
            }
            else if (DesktopAcrylicController.IsSupported())
            {
                SystemBackdrop = new DesktopAcrylicBackdrop();
            }
        }
        catch { /* Mica 不可用时保持默认背景 */ }
    }

    /// <summary>用 Win32 SetWindowPos 直接定尺寸+居中（绕开 OnLaunched 时序问题）。</summary>
    private void ResizeAndCenter(int width, int height)
    {
        // 诊断：把窗口尺寸相关信息写到固定路径，便于排查缩放失败
        var logPath = Path.Combine(Path.GetTempPath(), "launcher_size.log");
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            File.AppendAllText(logPath, $"hwnd={hwnd}\n");

            // Falls back to the primary display if the window's display cannot be resolved.
            var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            var work = display.WorkArea;
            // The window is centred in the work area. For example, with a work area of 1920×1040
            // at (0,0) and a 1280×900 window, x = (1920−1280)/2 = 320 and y = (1040−900)/2 = 70. A
            // work area smaller than the window gives a negative offset from its origin.
            var x = work.X + (work.Width - width) / 2;
            var y = work.Y + (work.Height - height) / 2;

            const uint SWP_NOZORDER = 0x0004;
            const uint SWP_SHOWWINDOW = 0x0040;
            var ok = NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_SHOWWINDOW);
            File.AppendAllText(logPath, $"SetWindowPos ok={ok} -> {width}x{height} at {x},{y}\n");
        }
        catch (Exception ex)
        {
            File.AppendAllText(logPath, $"ERR: {ex}\n");
        }
    }

    /// <summary>
    /// An empty or whitespace reason falls back to the generic message text.
    /// </summary>
    public void ShowAuthExpiredNotice(string reason)
    {
        // 纯前端展示「登录失效/在别处登录」这两类提示。不调任何接口、不刷新本地令牌。
        if (ContentFrame.Content is SignInPage signIn)
        {
            signIn.ShowInvalidation(reason);
            return;
        }

        // The notice is parked in a static property for the SignInPage instance created by the
        // navigation below, which is expected to read it.
        SignInPage.PendingNotice = string.IsNullOrWhiteSpace(reason)
            ? "登录已失效，请重新登录。"
            : $"登录已失效：{reason}。请重新登录。";
        foreach (var item in Nav.MenuItems)
        {
            // The account item is found by its Tag rather than by index, so reordering the menu
            // items does not break this lookup.
            if (item is NavigationViewItem nvi && nvi.Tag as string == "account")
            {
                Nav.SelectedItem = nvi;
                break;
            }
        }
        // Selecting the item may already have navigated to SignInPage through
        // Nav_SelectionChanged, and this check avoids a second navigation.
        if (ContentFrame.CurrentSourcePageType != typeof(SignInPage))
        {
            ContentFrame.Navigate(typeof(SignInPage));
        }
    }

    private void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        if (args.SelectedItem is not NavigationViewItem item) return;

        // A null or unknown tag falls back to SignInPage. The "settings" tag currently maps to
        // PlaceholderPage.
        Type page = (item.Tag as string) switch
        {
            "account" => typeof(SignInPage),
            "packages" => typeof(PackagesPage),
            "settings" => typeof(PlaceholderPage),
            _ => typeof(SignInPage)
        };

        // Reselecting the page already shown does not navigate again. The tag string is passed as
        // the navigation parameter.
        if (ContentFrame.CurrentSourcePageType != page)
        {
            ContentFrame.Navigate(page, item.Tag as string);
        }
    }
}

/// <summary>最简 ICommand 给托盘菜单绑定命令用——CommunityToolkit/CodeBehind 都能走，自写零依赖。</summary>
internal sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action _action;
    public RelayCommand(Action action) => _action = action;

    /// <summary>
    /// CanExecute is constant true, so the event is never raised, and its accessors intentionally
    /// store no handlers.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _action();
}
