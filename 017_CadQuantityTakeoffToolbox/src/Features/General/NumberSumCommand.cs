/*
 * Opens a floating palette that adds up numbers written as single-line or multiline text. The
 * panel's unit comes from _numberSumUnit when it is set, and otherwise from the drawing's INSUNITS
 * through GetDefaultUnit. That unit's fields fill the labels and quantity metadata of the config.
 * Only text whose whole string parses as a number is accepted, and the same parse supplies its
 * value.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 数字求和 - 浮动面板模式
/// 命令: SZQH
/// </summary>
internal static class NumberSumCommand
{
    internal static PaletteSet? _numberPalette;
    internal static QuantityPanelBase? _numberPanel;
    /// <summary>
    /// When null, the unit follows the drawing; when set, it takes precedence over INSUNITS for a
    /// newly created panel.
    /// </summary>
    internal static NumberSumUnit _numberSumUnit;

    [CadCommand("SZQH")]
    public static void Run()
    {
        if (QuantityPanelBase.TryActivate(_numberPalette))
        {
            _numberPanel?.ConsumePendingImport();
            return;
        }

        // 未选定单位时按当前图纸 INSUNITS 选择（跟随图纸）
        var unit = _numberSumUnit ?? GetDefaultUnit();

        var config = new QuantityPanelConfig
        {
            Title = "数字求和 (SZQH)",
            TabName = "数字求和",
            InfoText = "选择含数字的文字后添加图元",
            QuantityLabel = "数值",
            UnitLabel = unit.DisplayUnit,
            QuantityType = unit.QuantityType,
            QuantityUnit = unit.QuantityUnit,
            UnitSuffix = unit.UnitSuffix,
            UnitDimension = unit.UnitDimension,
            SupportedTypes = new[] { "单行文字", "多行文字" },
            IsMeasurable = e => TryParseDouble(e, out _),
            GetQuantity = e => TryParseDouble(e, out double val) ? val : 0,
            TypeLabel = EntityTypeNames.Get,
        };

        var panel = new NumberSumPanel(config)
        {
            OnClose = () => { _numberPalette = null; _numberPanel = null; },
        };
        _numberPanel = panel;
        _numberPalette = QuantityPanelBase.CreatePalette(panel, config.Title, config.TabName);
        panel.ConsumePendingImport();
    }

    /// <summary>
    /// Parses the raw TextString or Contents with the current culture's number format; text such as
    /// "12.5m" fails, which makes the entity unmeasurable and its quantity 0.
    /// </summary>
    private static bool TryParseDouble(Entity e, out double value)
    {
        value = 0;
        if (e is DBText text)
        {
            return double.TryParse(text.TextString, out value);
        }
        if (e is MText mText)
        {
            return double.TryParse(mText.Contents, out value);
        }
        return false;
    }

    /// <summary>按当前图纸 INSUNITS 选出与之匹配的显示单位（无法识别时退回第一项）</summary>
    internal static NumberSumUnit GetDefaultUnit()
    {
        // InsunitsLabel is matched against the same three keys, so a drawing in centimeters, for
        // example, takes Entries[2].
        var insUnit = QuantityPanelBase.InsunitsLabel();
        return insUnit switch
        {
            "mm" => NumberSumUnit.Entries[1], // 毫米
            "cm" => NumberSumUnit.Entries[2], // 厘米
            "m"  => NumberSumUnit.Entries[3], // 米
            _    => NumberSumUnit.Entries[0]  // 兜底
        };
    }
}
