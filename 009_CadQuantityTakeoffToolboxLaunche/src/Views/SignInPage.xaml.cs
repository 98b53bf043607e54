/*
 * Switches between a sign-in card and a signed-in card based on the locally saved auth state.
 * Refresh re-reads that state on load, after signing in or out, and on invalidation. All messages
 * go through one InfoBar via Show. PendingNotice lets other code queue a warning that appears on
 * the next load.
 */
using System;
using CadQuantityTakeoffToolbox.PluginKit;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CadQuantityTakeoffToolbox.Launcher.Views;

/// <summary>
/// 登录页：账号 + 密码登录，登录后显示当前账号的授权状态。
/// </summary>
public sealed partial class SignInPage : Page
{
    /// <summary>待显示的提示；页面加载时以横幅显示一次后清空。</summary>
    public static string PendingNotice { get; set; }

    public SignInPage()
    {
        InitializeComponent();
        // Runs on every Loaded event: refresh first, then show any queued notice once and clear
        // it.
        Loaded += (_, _) =>
        {
            Refresh();
            if (!string.IsNullOrEmpty(PendingNotice))
            {
                Show(PendingNotice, InfoBarSeverity.Warning);
                PendingNotice = null;
            }
        };
    }

    private void Refresh()
    {
        var st = AuthService.Load();
        // Both the "subscription" mode and a non-empty token are required; a token under any other
        // mode still shows the sign-in card.
        var signed = st.Mode == "subscription" && !string.IsNullOrEmpty(st.Token);

        SignInCard.Visibility = signed ? Visibility.Collapsed : Visibility.Visible;
        SignedInCard.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = signed ? "当前账号" : "登录以继续";
        PageSubtitle.Text = signed
            ? "授权状态见下方；功能包目录已按你的订阅过滤"
            : "账号授权 · 换电脑不用重新激活";

        // When signed out, the account detail texts are left unchanged and only hidden.
        if (!signed) return;
        var name = string.IsNullOrWhiteSpace(st.Username) ? "已登录" : st.Username;
        UserNameText.Text = name;
        // name is never empty here because of the fallback above, so the avatar is its first
        // character.
        AvatarText.Text = name.Length > 0 ? name.Substring(0, 1) : "?";
        EditionText.Text = DescribeEdition(st);
        ModeText.Text = st.IsTrial ? "试用订阅" : "账号订阅";
        // A null expiry is shown as permanent.
        ExpiryText.Text = st.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd") ?? "永久";
    }

    /// <summary>刷新卡片并显示登录失效原因横幅。</summary>
    public void ShowInvalidation(string reason)
    {
        Refresh();
        Show(string.IsNullOrWhiteSpace(reason) ? "登录已失效，请重新登录。" : "登录已失效：" + reason + "。请重新登录。",
            InfoBarSeverity.Warning);
    }

    private static string DescribeEdition(AuthState st)
    {
        if (string.IsNullOrEmpty(st.Edition)) return "未知版本";
        // Known editions are matched after lower-casing. Any other value is shown lower-cased, for
        // example "Enterprise" becomes "enterprise".
        return st.Edition.ToLowerInvariant() switch
        {
            "pro" => "专业版 Pro",
            "standard" => "标准版 Standard",
            var e => e,
        };
    }

    private async void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var account = AccountBox.Text?.Trim() ?? "";
        if (account.Length == 0)
        {
            Show("请先填写账号", InfoBarSeverity.Warning);
            AccountBox.Focus(FocusState.Programmatic);
            return;
        }

        // The button is disabled while the sign-in call is awaited so clicks cannot start a second
        // request. The finally restores its label and state.
        SignInButton.IsEnabled = false;
        var original = SignInButton.Content;
        SignInButton.Content = "登录中…";
        ResultBar.IsOpen = false;
        try
        {
            var result = await AuthService.SignInAsync(account, PasswordBox.Password);
            if (result.Ok)
            {
                // Only the password is cleared on success; the account text is kept.
                PasswordBox.Password = "";
                Show("登录成功，欢迎 " + result.State!.Username, InfoBarSeverity.Success);
                Refresh();
            }
            else
            {
                Show(result.Error!, InfoBarSeverity.Error);
            }
        }
        finally
        {
            SignInButton.Content = original;
            SignInButton.IsEnabled = true;
        }
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        // The session is cleared before Refresh so the page switches back to the sign-in card.
        AuthService.Clear();
        PasswordBox.Password = "";
        Show("已退出登录", InfoBarSeverity.Informational);
        Refresh();
    }

    private void Show(string message, InfoBarSeverity severity)
    {
        ResultBar.Severity = severity;
        ResultBar.Message = message;
        ResultBar.IsOpen = true;
    }
}
