/*
 * Holds one menu item's panel, button text and shortcut, and derives the command route from the
 * shortcut.
 */
namespace CadQuantityTakeoffToolbox.Features.Sdk;

/// <summary>功能菜单表中的一项：面板、按钮与短码。</summary>
public sealed class MenuEntry
{
    private readonly string panel;
    private readonly string button;
    private readonly string shortcut;

    public MenuEntry(string panel, string button, string shortcut)
    {
        this.panel = panel;
        this.button = button;
        this.shortcut = shortcut;
    }

    public string Panel => panel;

    public string Button => button;

    public string Shortcut => shortcut;

    /// <summary>
    /// Shortcut "QL" gives route "CADQTO_QL"; no trimming is applied.
    /// </summary>
    public string Route => "CADQTO_" + Shortcut;
}
