/*
 * Shows a page title chosen from the navigation parameter.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace CadQuantityTakeoffToolbox.Launcher.Views;

/// <summary>
/// 占位页：按导航参数显示页面标题。
/// </summary>
public sealed partial class PlaceholderPage : Page
{
    public PlaceholderPage() => InitializeComponent();

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Only "settings" is mapped. Null, any other string or a non-string parameter gives the
        // untitled label.
        TitleText.Text = (e.Parameter as string) switch
        {
            "settings" => "设置",
            _ => "未命名页面",
        };
    }
}
