/*
 * Opens the single shared alignment-parameter palette for the XLCX command. Static fields hold one
 * PaletteSet and its view, so a later Show re-shows and reloads them instead of building new ones.
 * Both fields are cleared when the view's handle is destroyed or when Terminate runs, and the next
 * Show then builds a fresh palette.
 */
using System.Drawing;
using System.Windows.Forms;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.Municipal;

// XLCX - 线路参数列表面板

internal static class AlignmentPaletteMenu
{
    [CadCommand("XLCX")]
    public static void Run()
    {
        AlignmentPaletteHost.Show();
    }
}

public static class AlignmentPaletteHost
{
    private static PaletteSet? _palette;
    private static AlignmentView? _view;

    /// <summary>
    /// True whenever the palette object exists, even while it is hidden.
    /// </summary>
    public static bool IsVisible => _palette is not null;

    public static void Show()
    {
        if (_palette is not null)
        {
            _palette.Visible = true;
            _view?.ReloadAll();
            return;
        }

        // Without an active drawing no palette is created, and a later call can try again.
        if (AcadApp.DocumentManager.MdiActiveDocument is null)
        {
            return;
        }

        _view = new AlignmentView();
        _palette = new PaletteSet("线路参数 (XLCX)")
        {
            Style = PaletteSetStyles.ShowPropertiesMenu
                    | PaletteSetStyles.ShowCloseButton
                    | PaletteSetStyles.Snappable,
            MinimumSize = new Size(880, 480),
            Size = new Size(1180, 680),
            DockEnabled = DockSides.Left | DockSides.Right,
        };
        _palette.Add("线路参数", _view);
        _palette.Dock = DockSides.Right;

        _palette.Visible = true;
        // 显示后再设一次停靠和大小；大小只在浮动时生效。
        _palette.Dock = DockSides.Right;
        // An exception from setting the size is ignored, so it cannot stop the palette from
        // opening.
        try { _palette.Size = new Size(1180, 680); } catch { }

        // Clearing both fields when the view goes away makes the next Show build a new palette
        // instead of touching a disposed one.
        _view.HandleDestroyed += (_, _) =>
        {
            _palette = null;
            _view = null;
        };
    }

    public static void RefreshIfVisible()
    {
        // Does nothing when no view exists.
        _view?.ReloadAll();
    }

    public static void Terminate()
    {
        // Hiding may throw during shutdown; the error is ignored, and both fields are cleared
        // afterwards either way.
        try
        {
            if (_palette is not null) { _palette.Visible = false; }
        }
        catch
        {
        }
        _palette = null;
        _view = null;
    }
}
