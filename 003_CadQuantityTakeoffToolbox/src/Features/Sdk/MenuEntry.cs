/*
 * One menu placement: the panel, the button label and the shortcut that the binder matches against
 * CadCommand attributes.
 */
namespace CadQuantityTakeoffToolbox.Features.Sdk;

public sealed class MenuEntry
{
    public MenuEntry(string panel, string button, string shortcut)
    {
        Panel = panel;
        Button = button;
        Shortcut = shortcut;
    }

    public string Panel { get; }
    public string Button { get; }
    public string Shortcut { get; }

    // 稳定的路由键：CADQTO_ 前缀加短码。
    public string Route => "CADQTO_" + Shortcut;
}
