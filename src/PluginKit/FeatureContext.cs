/*
 * What a feature registers against while it activates: commands and menu items go to the host's
 * registries, and every registration is recorded as an effect of the toolbox context, so disposing
 * the context takes them all back. WithTabRouter gives a copy whose menu items also carry a
 * ribbon tab chosen from the panel name.
 */
using System;

namespace CadQuantityTakeoffToolbox.PluginKit;

/// <summary>功能激活时拿到的上下文：命令、菜单、服务网关及副作用登记。</summary>
public sealed class FeatureContext
{
    private readonly ToolboxContext _toolbox;
    private readonly ILicenseGate? _license;
    private readonly Func<string, string>? _tabRouter;

    public FeatureContext(string featureId, ToolboxContext toolbox, ICommandRegistry commands, IMenuRegistry menu,
        IFeatureServices services, ILicenseGate? license, Func<string, string>? tabRouter)
    {
        FeatureId = featureId;
        _toolbox = toolbox ?? throw new ArgumentNullException(nameof(toolbox));
        Commands = commands;
        Menu = menu;
        Services = services;
        _license = license;
        _tabRouter = tabRouter;
    }

    public string FeatureId { get; }
    public ICommandRegistry Commands { get; }
    public IMenuRegistry Menu { get; }
    public IFeatureServices Services { get; }

    /// <summary>同一上下文，菜单项按 <paramref name="tabRouter"/>（面板名 → 主选项卡）归到选项卡。</summary>
    public FeatureContext WithTabRouter(Func<string, string> tabRouter) =>
        new FeatureContext(FeatureId, _toolbox, Commands, Menu, Services, _license, tabRouter);

    /// <summary>登记一个副作用的撤销动作，上下文释放时执行。</summary>
    public IDisposable Effect(Action undo) => _toolbox.Effect(undo);

    /// <summary>注册命令：全局名 → 处理器；注销随上下文释放。</summary>
    public void Command(string globalName, string localName, Action handler)
    {
        var registration = Commands.Register(globalName, localName, handler);
        Effect(() => registration?.Dispose());
    }

    /// <summary>把命令挂进宿主菜单（有选项卡路由时带上选项卡）；撤销随上下文释放。</summary>
    public void MenuItem(string panel, string item, string route)
    {
        var registration = _tabRouter == null
            ? Menu.AddMenuItem(panel, item, route)
            : Menu.AddMenuItem(_tabRouter(panel), panel, item, route);
        Effect(() => registration?.Dispose());
    }
}
