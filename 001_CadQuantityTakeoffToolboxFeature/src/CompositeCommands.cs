/*
 * Opens one palette docked on the left that hosts the composite calculation panel, after a login
 * check. Static fields keep the palette and panel so later runs reuse them and the close method
 * can tear them down. If building the palette throws, the error is shown, both fields are cleared,
 * and a WinForms panel is opened through QuantityPanelBase instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using CadQuantityTakeoffToolbox.Infrastructure.Services;
using Newtonsoft.Json;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class CompositeCommands
{
    /// <summary>
    /// Null until a palette is built; after the fallback path this holds the fallback palette while
    /// the panel field stays null.
    /// </summary>
    private static PaletteSet _compositePalette;
    private static CompositeCalcPanel _compositePanel;

    internal static void CloseCompositePanel()
    {
        try
        {
            if (_compositePalette != null)
            {
                _compositePalette.Close();
                _compositePalette = null;
            }
        }
        catch { }
        // Runs even if Close throws, leaving the palette field set, so the next run reuses that
        // palette with no panel to import into.
        _compositePanel = null;
    }

    [CadCommand("FHJS")]
    public static void Run()
    {
        if (!GeneralLicense.RequireLogin("")) return;

        // An existing palette is reused whether it is visible or hidden, and a hidden one is
        // shown again.
        if (_compositePalette != null)
        {
            try { _compositePalette.Size = new Size(550, 520); } catch { }
            _compositePalette.Visible = true;
            // The null check matters after the fallback, where no panel is tracked.
            _compositePanel?.ConsumePendingImport();
            return;
        }

        try
        {
            _compositePalette = new PaletteSet("复合计算 (FHJS)", new Guid("C4F5A6B7-89D0-1234-EFAB-3456789012CD"))
            {
                Style = PaletteSetStyles.ShowAutoHideButton
                      | PaletteSetStyles.ShowCloseButton
                      | PaletteSetStyles.Snappable,
                MinimumSize = new Size(400, 300),
                Size = new Size(550, 520),
                DockEnabled = DockSides.Left,
            };

            var panel = new CompositeCalcPanel();
            _compositePalette.AddVisual("复合计算", panel);
            _compositePanel = panel;
            _compositePalette.Visible = true;
            _compositePalette.Dock = DockSides.Left;
            QuantityPanelBase.TrackPalette(_compositePalette);
            panel.ConsumePendingImport();
        }
        catch (System.Exception ex)
        {
            MessageBox.Show("WPF 加载失败, 已降级: " + ex.Message);
            // Clearing both fields first stops later runs from reusing a half-built palette.
            _compositePalette = null;
            _compositePanel = null;
            ShowWinFormsFallback();
        }
    }

    private static void ShowWinFormsFallback()
    {
        if (QuantityPanelBase.TryActivate(_compositePalette)) return;
        _compositePalette = QuantityPanelBase.CreatePalette(
            new CompositeCalculationPanel(), "复合计算 (FHJS)", "复合计算");
    }
}
