/*
 * Opens, or brings back, the one counting palette. The flow matches the other statistics commands:
 * reuse through TryActivate, or build a config, a panel with an OnClose that clears the fields,
 * and a palette, then call ConsumePendingImport. The difference is that every entity is accepted
 * and each one measures as 1.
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
    internal static class CountEntitiesCommand
    {
        internal static PaletteSet _countPalette;
        internal static QuantityPanelBase _countPanel;

        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("JSTJ")]
        public static void Run()
        {
            if (QuantityPanelBase.TryActivate(_countPalette))
            {
                _countPanel?.ConsumePendingImport();
                return;
            }

            var cfg = new QuantityPanelConfig
            {
                Title = "计数统计 (JSTJ)",
                TabName = "计数统计",
                InfoText = "支持所有图元类型: 块参照/直线/多段线/圆弧/圆/样条曲线/填充图案/三维实体/文字等",
                QuantityLabel = "数量",
                UnitLabel = "",
                QuantityType = "CountSum",
                QuantityUnit = "",
                UnitDimension = 0,
                SupportedTypes = new[] { "所有图元" },
                IsMeasurable = _ => true,
                GetQuantity = _ => 1d,
                TypeLabel = EntityTypeNames.Get,
            };

            // A CountEntitiesPanel is created instead of the base panel so that refresh shows
            // whole-number counts. It is still stored in the QuantityPanelBase-typed field.
            var panel = new CountEntitiesPanel(cfg)
            {
                OnClose = () => { _countPalette = null; _countPanel = null; }
            };
            _countPanel = panel;
            _countPalette = QuantityPanelBase.CreatePalette(panel, cfg.Title, cfg.TabName);
            panel.ConsumePendingImport();
        }
    }
}
