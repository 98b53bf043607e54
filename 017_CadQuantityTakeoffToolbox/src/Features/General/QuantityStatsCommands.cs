/*
 * Opens three floating palettes that total the length, area or volume of selected drawing objects.
 * Each command keeps its palette and panel in static fields and reuses an existing palette when
 * TryActivate succeeds. Otherwise it builds a QuantityPanelConfig that tells the shared
 * QuantityPanelBase which entities to accept, how to measure them and how to label them. A panel's
 * OnClose clears both fields, so the next run builds a fresh palette, and in either path
 * ConsumePendingImport is called on the panel last.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 长度统计 - 浮动面板模式
/// 命令: CDTJ
/// </summary>
internal static class LengthStatsCommand
{
    /// <summary>
    /// Null while no palette is open; the two fields are set together below and cleared together by
    /// the panel's OnClose.
    /// </summary>
    internal static PaletteSet? _lengthPalette;
    internal static QuantityPanelBase? _lengthPanel;

    [CadCommand("CDTJ")]
    public static void Run()
    {
        // A palette that is still open is reused as it is, so its config, including the unit label
        // read below, is not rebuilt.
        if (QuantityPanelBase.TryActivate(_lengthPalette))
        {
            _lengthPanel?.ConsumePendingImport();
            return;
        }
        // The label is taken from the drawing's INSUNITS when the panel is created and is stored
        // in the config as a fixed string.
        var insUnit = QuantityPanelBase.InsunitsLabel();

        var config = new QuantityPanelConfig
        {
            Title = "长度统计 (CDTJ)",
            TabName = "长度统计",
            InfoText = "支持图元类型:多段线/样条曲线/直线/圆(弧)/椭圆/螺旋线/三维实体(最长边长度)",
            QuantityLabel = "长度",
            UnitLabel = insUnit,
            QuantityType = "LengthSum",
            QuantityUnit = "m",
            UnitDimension = 1,
            SupportedTypes = new[] { "多段线", "样条曲线", "直线", "圆弧", "圆", "椭圆", "螺旋线", "三维实体" },
            IsMeasurable = (Autodesk.AutoCAD.DatabaseServices.Entity e) =>
                e is Curve || e is Solid3d,
            GetQuantity = QuantityMeasure.Length,
            TypeLabel = EntityTypeNames.Get,
        };

        var panel = new QuantityPanelBase(config)
        {
            OnClose = () => { _lengthPalette = null; _lengthPanel = null; },
        };
        _lengthPanel = panel;
        _lengthPalette = QuantityPanelBase.CreatePalette(panel, config.Title, config.TabName);
        // Runs only after both static fields are set, so the panel is already reachable through
        // them when it consumes the pending import.
        panel.ConsumePendingImport();
    }
}

/// <summary>
/// 面积统计 - 浮动面板模式
/// 命令: MJTJ
/// </summary>
internal static class AreaStatsCommand
{
    internal static PaletteSet? _areaPalette;
    internal static QuantityPanelBase? _areaPanel;

    [CadCommand("MJTJ")]
    public static void Run()
    {
        if (QuantityPanelBase.TryActivate(_areaPalette))
        {
            _areaPanel?.ConsumePendingImport();
            return;
        }
        // Unlike the length panel, the area panel has its label fixed to mm² rather than read from
        // INSUNITS; the volume panel likewise uses a fixed mm³.
        var config = new QuantityPanelConfig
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

        var panel = new QuantityPanelBase(config)
        {
            OnClose = () => { _areaPalette = null; _areaPanel = null; },
        };
        _areaPanel = panel;
        _areaPalette = QuantityPanelBase.CreatePalette(panel, config.Title, config.TabName);
        panel.ConsumePendingImport();
    }

    /// <summary>
    /// Accepts only shapes that enclose an area: circles, ellipses, regions and hatches always, and
    /// polylines and splines only when closed, so an open polyline is skipped.
    /// </summary>
    private static bool IsAreaEntity(Autodesk.AutoCAD.DatabaseServices.Entity e)
    {
        return e is Circle
            || e is Ellipse
            || e is Region
            || e is Hatch
            || (e is Polyline pl && pl.Closed)
            || (e is Spline sp && sp.Closed);
    }
}

/// <summary>
/// 体积统计 - 浮动面板模式
/// 命令: TJTJ
/// </summary>
internal static class VolumeStatsCommand
{
    internal static PaletteSet? _volumePalette;
    internal static QuantityPanelBase? _volumePanel;

    [CadCommand("TJTJ")]
    public static void Run()
    {
        if (QuantityPanelBase.TryActivate(_volumePalette))
        {
            _volumePanel?.ConsumePendingImport();
            return;
        }
        var config = new QuantityPanelConfig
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
            IsMeasurable = (Autodesk.AutoCAD.DatabaseServices.Entity e) => e is Solid3d,
            GetQuantity = QuantityMeasure.Volume,
            TypeLabel = EntityTypeNames.Get,
        };

        var panel = new QuantityPanelBase(config)
        {
            OnClose = () => { _volumePalette = null; _volumePanel = null; },
        };
        _volumePanel = panel;
        _volumePalette = QuantityPanelBase.CreatePalette(panel, config.Title, config.TabName);
        panel.ConsumePendingImport();
    }
}
