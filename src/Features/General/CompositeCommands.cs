/*
 * Opens the composite-calculation panel after a login check. An existing palette is resized and
 * reused; otherwise a new left-docked palette hosting the WPF panel is built. If building it
 * throws, the fields are cleared and a Windows Forms panel is shown in a palette instead.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General
{
    internal static class CompositeCommands
    {
        /// <summary>
        /// Shared across runs. _compositePanel is set only for the WPF panel, so after the fallback
        /// it stays null.
        /// </summary>
        private static PaletteSet _compositePalette;
        private static CompositeCalcPanel _compositePanel;

        /// <summary>
        /// Errors from Close are swallowed, and _compositePanel is cleared even when Close throws.
        /// </summary>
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
            catch
            {
            }

            _compositePanel = null;
        }

        [CadCommand("FHJS")]
        public static void Run()
        {
            if (!GeneralLicense.RequireLogin(""))
                return;

            // An existing palette, visible or hidden, is reused and shown; otherwise a new
            // palette is built.
            if (_compositePalette != null)
            {
                try { _compositePalette.Size = new Size(550, 520); } catch { }
                _compositePalette.Visible = true;
                _compositePanel?.ConsumePendingImport();
                return;
            }

            try
            {
                _compositePalette = new PaletteSet("复合计算 (FHJS)",
                    new Guid("C4F5A6B7-89D0-1234-EFAB-3456789012CD"))
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu |
                            PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.Snappable,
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
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("WPF 加载失败, 已降级: " + ex.Message);
                _compositePalette = null;
                _compositePanel = null;
                ShowWinFormsFallback();
            }
        }

        private static void ShowWinFormsFallback()
        {
            if (QuantityPanelBase.TryActivate(_compositePalette)) return;
            // The fallback palette is stored in _compositePalette, so a later visible check reuses
            // it, but no pending import is consumed for it.
            _compositePalette = QuantityPanelBase.CreatePalette(
                new CompositeCalculationPanel(), "复合计算 (FHJS)", "复合计算");
        }
    }
}
