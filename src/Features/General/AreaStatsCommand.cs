/*
 * Opens, or brings back, the one palette that sums the areas of selected entities. Run first asks
 * QuantityPanelBase.TryActivate to reuse the palette held in the static fields. Otherwise it
 * builds a QuantityPanelConfig around IsAreaEntity and QuantityMeasure.Area, creates the panel
 * with an OnClose that clears both fields, and hosts the panel in a new palette. On both paths the
 * panel's ConsumePendingImport runs last.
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
    internal static class AreaStatsCommand
    {
        /// <summary>
        /// Kept together with _areaPanel so a repeated MJTJ call can reactivate the open palette.
        /// The panel's OnClose sets both fields back to null, so the call after a close builds a
        /// new palette and panel.
        /// </summary>
        internal static PaletteSet _areaPalette;
        internal static QuantityPanelBase _areaPanel;

        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("MJTJ")]
        public static void Run()
        {
            if (QuantityPanelBase.TryActivate(_areaPalette))
            {
                // The reuse path still hands pending imports to the existing panel, so they are
                // not lost just because no new panel is built.
                _areaPanel?.ConsumePendingImport();
                return;
            }

            var cfg = new QuantityPanelConfig
            {
                Title = "面积统计 (MJTJ)",
                TabName = "面积统计",
                InfoText = "支持图元类型:圆/椭圆/封闭多段线/面域/填充/封闭样条曲线",
                QuantityLabel = "面积",
                UnitLabel = "mm²",
                UnitSuffix = "²",
                UnitDimension = 2,
                QuantityType = "AreaSum",
                QuantityUnit = "m^2",
                SupportedTypes = new[] { "圆", "椭圆", "封闭多段线", "面域", "填充", "封闭样条曲线" },
                IsMeasurable = IsAreaEntity,
                GetQuantity = QuantityMeasure.Area,
                TypeLabel = EntityTypeNames.Get,
            };

            var panel = new QuantityPanelBase(cfg)
            {
                OnClose = () => { _areaPalette = null; _areaPanel = null; }
            };
            _areaPanel = panel;
            _areaPalette = QuantityPanelBase.CreatePalette(panel, cfg.Title, cfg.TabName);
            panel.ConsumePendingImport();
        }

        /// <summary>
        /// Serves as the panel's IsMeasurable filter. Circles, ellipses, regions and hatches always
        /// pass, while polylines and splines pass only when Closed is true, so an open polyline
        /// returns false.
        /// </summary>
        private static bool IsAreaEntity(Entity e)
        {
            return e switch
            {
                Circle => true,
                Ellipse => true,
                Autodesk.AutoCAD.DatabaseServices.Region => true,
                Hatch => true,
                Polyline pl => pl.Closed,
                Spline sp => sp.Closed,
                _ => false
            };
        }
    }
}
