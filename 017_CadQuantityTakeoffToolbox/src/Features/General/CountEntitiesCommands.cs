/*
 * Opens a floating palette that counts selected drawing objects of any type, with each object
 * counting as one. It follows the same static-field reuse pattern as the other quantity panels. It
 * differs in using CountEntitiesPanel, whose refresh drops the rows of erased objects and rewrites
 * the row of every surviving object from a fresh read.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using System;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 计数统计 - 浮动面板模式（统计所有图元类型）
/// 命令: JSTJ
/// </summary>
internal static class CountEntitiesCommand
{
    internal static PaletteSet? _countPalette;
    internal static QuantityPanelBase? _countPanel;

    [CadCommand("JSTJ")]
    public static void Run()
    {
        if (QuantityPanelBase.TryActivate(_countPalette))
        {
            _countPanel?.ConsumePendingImport();
            return;
        }
        // Every entity is measurable and contributes exactly 1, so each row's quantity is 1.
        var config = new QuantityPanelConfig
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
            GetQuantity = _ => 1,
            TypeLabel = EntityTypeNames.Get,
        };

        // 创建面板（自定义 Refresh：对齐「选择缺失的也删除行」）
        var panel = new CountEntitiesPanel(config)
        {
            OnClose = () => { _countPalette = null; _countPanel = null; },
        };
        _countPanel = panel;
        _countPalette = QuantityPanelBase.CreatePalette(panel, config.Title, config.TabName);
        panel.ConsumePendingImport();
    }
}

/// <summary>
/// 计数面板 - 支持删除已删除的图元
/// </summary>
public class CountEntitiesPanel : QuantityPanelBase
{
    public CountEntitiesPanel(QuantityPanelConfig config) : base(config) { }

    /// <summary>
    /// 覆盖刷新：统计所有图元，选择缺失的也删除行
    /// </summary>
    protected override void OnRefresh(object s, EventArgs e)
    {
        // With no document or an empty list there is nothing to refresh, and no transaction is
        // started.
        if (_doc == null || _ids.Count == 0)
        {
            return;
        }

        using (var tr = _db.TransactionManager.StartTransaction())
        {
            // Walks backwards so that RemoveAt does not shift indices still to be visited;
            // removing index 2 of 5, for example, leaves indices 0 and 1 where they were.
            for (int i = _ids.Count - 1; i >= 0; i--)
            {
                var id = _ids[i];
                if (id.IsNull || id.IsErased || id.IsEffectivelyErased)
                {
                    _ids.RemoveAt(i);
                    // Failures while removing the row are swallowed, so one stale row cannot stop
                    // the refresh of the remaining ones.
                    try { RemoveRowByHandle(id.Handle.ToString()); } catch { }
                    continue;
                }
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent != null)
                {
                    var quantity = _cfg.GetQuantity?.Invoke(ent) ?? 0;
                    var handle = id.Handle.ToString();
                    var typeName = _cfg.TypeLabel?.Invoke(ent) ?? ent.GetType().Name;
                    var layer = ent.Layer ?? "?";
                    var colorIndex = ent.ColorIndex;
                    // Color index 0 shows as ByBlock and 256 as ByLayer; any other index, such as
                    // 1, is shown as its number.
                    var color = colorIndex == 0 ? "ByBlock" : colorIndex == 256 ? "ByLayer" : colorIndex.ToString();
                    // F0 formats the quantity with no decimals, so the constant 1 from GetQuantity
                    // appears as "1".
                    UpdateRowByHandle(handle, typeName, layer, color, $"{quantity:F0}");
                }
            }
            tr.Commit();
        }
    }
}
