/*
 * Opens, or brings back, the one palette that sums the lengths of curves and 3D solids. It reuses
 * the open palette through TryActivate. Otherwise it builds a config whose unit label comes from
 * the drawing, creates the panel with an OnClose that clears both static fields, hosts it in a
 * palette, and then consumes pending imports.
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
    internal static class LengthStatsCommand
    {
        internal static PaletteSet _lengthPalette;
        internal static QuantityPanelBase _lengthPanel;

        [CadQuantityTakeoffToolbox.Features.Sdk.CadCommand("CDTJ")]
        public static void Run()
        {
            if (QuantityPanelBase.TryActivate(_lengthPalette))
            {
                _lengthPanel?.ConsumePendingImport();
                return;
            }

            // The label is read only when a new palette is built. The reuse path returns earlier,
            // so it keeps the label that was read at creation.
            string unitLabel = QuantityPanelBase.InsunitsLabel();
            var cfg = new QuantityPanelConfig
            {
                Title = "长度统计 (CDTJ)",
                TabName = "长度统计",
                InfoText = "支持图元类型:多段线/样条曲线/直线/圆(弧)/椭圆/螺旋线/三维实体(最长边长度)",
                QuantityLabel = "长度",
                UnitLabel = unitLabel,
                QuantityType = "LengthSum",
                QuantityUnit = "m",
                UnitDimension = 1,
                SupportedTypes = new[] { "多段线", "样条曲线", "直线", "圆弧", "圆", "椭圆", "螺旋线", "三维实体" },
                IsMeasurable = e => e is Curve || e is Solid3d,
                GetQuantity = QuantityMeasure.Length,
                TypeLabel = EntityTypeNames.Get,
            };

            var panel = new QuantityPanelBase(cfg)
            {
                OnClose = () => { _lengthPalette = null; _lengthPanel = null; }
            };
            _lengthPanel = panel;
            _lengthPalette = QuantityPanelBase.CreatePalette(panel, cfg.Title, cfg.TabName);
            panel.ConsumePendingImport();
        }
    }
}
