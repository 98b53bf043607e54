/*
 * Opens, or brings back, the volume palette, which accepts only 3D solids. On both paths pending
 * imports are handed to the panel. A new palette is built from a config using
 * QuantityMeasure.Volume, and its OnClose clears both static fields.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using CadQuantityTakeoffToolbox.Features.Sdk;

namespace CadQuantityTakeoffToolbox.Features.General
{
    /// <summary>
    /// 体积统计 —— 命令入口。已有面板时激活并复用，只维护一份 PaletteSet。
    /// </summary>
    internal static class VolumeStatsCommand
    {
        internal static PaletteSet _volumePalette;
        internal static QuantityPanelBase _volumePanel;

        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("TJTJ")]
        public static void Run()
        {
            // While the palette is still open, TryActivate reuses it and no new config or panel is
            // built.
            if (QuantityPanelBase.TryActivate(_volumePalette))
            {
                _volumePanel?.ConsumePendingImport();
                return;
            }

            var cfg = new QuantityPanelConfig
            {
                Title = "体积统计 (TJTJ)",
                TabName = "体积统计",
                InfoText = "支持图元类型:三维实体(Solid3d)",
                QuantityLabel = "体积",
                UnitLabel = "mm³",
                QuantityType = "VolumeSum",
                QuantityUnit = "m^3",
                UnitSuffix = "³",
                UnitDimension = 3,
                SupportedTypes = new[] { "三维实体" },
                IsMeasurable = e => e is Solid3d,
                GetQuantity = QuantityMeasure.Volume,
                TypeLabel = EntityTypeNames.Get,
            };

            // The OnClose callback nulls both fields, so a later TJTJ call after the palette is
            // closed creates a fresh panel.
            var panel = new QuantityPanelBase(cfg)
            {
                OnClose = () => { _volumePalette = null; _volumePanel = null; }
            };
            _volumePanel = panel;
            _volumePalette = QuantityPanelBase.CreatePalette(panel, cfg.Title, cfg.TabName);
            panel.ConsumePendingImport();
        }
    }
}
