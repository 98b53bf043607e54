/*
 * An AutoCAD command opens, or brings back, a palette that totals numbers read from selected
 * single-line and multi-line text, with a user-chosen unit for those numbers. The command class
 * keeps the palette, its panel and the last chosen unit in static fields, so a repeat run reuses
 * an open palette and the unit choice outlives a closed one. The panel replaces the base title
 * label with a bar holding a unit drop-down. Changing the unit rewrites the shared config and the
 * rows of tracked entities, while refresh also drops erased entities. A fixed table supplies the
 * unit choices.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class NumberSumCommand
{
    /// <summary>
    /// Palette and panel are cleared together by the panel's OnClose callback; the unit is written
    /// whenever the drop-down selection changes, so it persists after the palette closes.
    /// </summary>
    internal static PaletteSet? _numberPalette;
    internal static QuantityPanelBase? _numberPanel;
    internal static NumberSumUnit? _numberSumUnit;

    [CadCommand("SZQH")]
    public static void Run()
    {
        // When TryActivate succeeds, only the pending import is handed to the current panel and no
        // new palette is built.
        if (QuantityPanelBase.TryActivate(_numberPalette)) { _numberPanel?.ConsumePendingImport(); return; }

        // The last chosen unit takes priority; without one, the default follows the drawing's unit
        // label.
        var defaultUnit = _numberSumUnit ?? GetDefaultUnit();
        var cfg = new QuantityPanelConfig
        {
            Title = "数字求和 (SZQH)", TabName = "数字求和", InfoText = "选择含数字的文字后添加图元",
            QuantityLabel = "数值", UnitLabel = defaultUnit.DisplayUnit,
            QuantityType = defaultUnit.QuantityType,
            QuantityUnit = defaultUnit.QuantityUnit,
            UnitSuffix = defaultUnit.UnitSuffix,
            UnitDimension = defaultUnit.UnitDimension,
            SupportedTypes = new[] { "单行文字", "多行文字" },
            IsMeasurable = e => TryParseDouble(e, out _),
            GetQuantity = e => TryParseDouble(e, out var v) ? v : 0,
            TypeLabel = EntityTypeNames.Get
        };

        var panel = new NumberSumPanel(cfg)
        {
            OnClose = () => { _numberPalette = null; _numberPanel = null; }
        };

        // The panel reference is stored before the palette is built, and the pending import is
        // consumed only after both static fields are set.
        _numberPanel = panel;
        _numberPalette = QuantityPanelBase.CreatePalette(panel, cfg.Title, cfg.TabName);
        panel.ConsumePendingImport();
    }

    /// <summary>
    /// Only DBText and MText yield a number; anything else, or text with extra words or formatting
    /// codes around the digits, gives false with value 0.
    /// </summary>
    private static bool TryParseDouble(Entity e, out double value)
    {
        value = 0;
        if (e is DBText t) return double.TryParse(t.TextString, out value);
        if (e is MText m) return double.TryParse(m.Contents, out value);
        return false;
    }

    /// <summary>
    /// "mm" maps to index 1, "cm" to 2 and "m" to 3; any other label falls back to index 0, the
    /// unitless count entry.
    /// </summary>
    internal static NumberSumUnit GetDefaultUnit()
    {
        var label = QuantityPanelBase.InsunitsLabel();
        return label switch
        {
            "mm" => NumberSumUnit.Entries[1],
            "cm" => NumberSumUnit.Entries[2],
            "m" => NumberSumUnit.Entries[3],
            _ => NumberSumUnit.Entries[0],
        };
    }
}

public class NumberSumPanel : QuantityPanelBase
{
    private readonly ComboBox _cbUnit;

    public NumberSumPanel(QuantityPanelConfig config) : base(config)
    {
        // The title's position in Controls is kept so the new top bar can take the same docking
        // order.
        var titleIdx = Controls.IndexOf(_lblTitle);
        Controls.Remove(_lblTitle);
        _cbUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 132, Height = 24 };
        foreach (var u in NumberSumUnit.Entries) _cbUnit.Items.Add(u);
        _cbUnit.SelectedIndexChanged += OnUnitChanged;
        // IndexOf compares references, which matches because both sources return elements of
        // Entries; with the handler already attached, setting SelectedIndex runs OnUnitChanged
        // once.
        var defaultIdx = Array.IndexOf(NumberSumUnit.Entries, NumberSumCommand._numberSumUnit ?? NumberSumCommand.GetDefaultUnit());
        _cbUnit.SelectedIndex = defaultIdx >= 0 ? defaultIdx : 0;

        var lblName = new Label { Text = _lblTitle.Text, AutoSize = true, Padding = new Padding(6, 9, 0, 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        var lblUnit = new Label { Text = "数值单位:", AutoSize = true, Padding = new Padding(0, 4, 0, 0), TextAlign = System.Drawing.ContentAlignment.MiddleRight };

        var topBar = new Panel { Dock = DockStyle.Top, Height = 44 };
        topBar.Controls.Add(lblName);
        topBar.Controls.Add(lblUnit);
        topBar.Controls.Add(_cbUnit);
        // On every resize the combo sits 8 px from the bar's right edge and its label 4 px to its
        // left.
        topBar.Resize += (_, _) => { _cbUnit.Location = new System.Drawing.Point(topBar.Width - _cbUnit.Width - 8, 4); lblUnit.Location = new System.Drawing.Point(_cbUnit.Left - lblUnit.Width - 4, 4); };

        Controls.Add(topBar);
        Controls.SetChildIndex(topBar, titleIdx);
    }

    private void OnUnitChanged(object sender, EventArgs e)
    {
        if (_cbUnit.SelectedItem is not NumberSumUnit unit) return;

        NumberSumCommand._numberSumUnit = unit;

        _cfg.UnitLabel = unit.DisplayUnit;
        _cfg.QuantityType = unit.QuantityType;
        _cfg.QuantityUnit = unit.QuantityUnit;
        _cfg.UnitSuffix = unit.UnitSuffix;
        _cfg.UnitDimension = unit.UnitDimension;

        // For example, "数值" with unit "m2" gives "数值(m2)"; the count unit has an empty
        // DisplayUnit, so the header stays "数值".
        var qtHeader = string.IsNullOrEmpty(_cfg.UnitLabel) ? _cfg.QuantityLabel : $"{_cfg.QuantityLabel}({_cfg.UnitLabel})";
        _grid.Columns[4].HeaderText = qtHeader;

        if (_doc is null || _ids.Count == 0) return;
        using var tr = _db.TransactionManager.StartTransaction();
        // Erased ids are skipped but kept here; each live row is rewritten with the quantity to
        // two decimals, colour 0 shown as ByBlock, 256 as ByLayer, others as the index.
        for (int i = _ids.Count - 1; i >= 0; i--)
        {
            if (_ids[i].IsNull || _ids[i].IsErased || _ids[i].IsEffectivelyErased) continue;
            if (tr.GetObject(_ids[i], OpenMode.ForRead) is not Entity ent) continue;
            var qt = _cfg.GetQuantity?.Invoke(ent) ?? 0.0;
            var handle = _ids[i].Handle.ToString();
            var typ = _cfg.TypeLabel?.Invoke(ent) ?? ent.GetType().Name;
            var lyr = ent.Layer ?? "?";
            var cr = ent.ColorIndex;
            string col = cr switch { 0 => "ByBlock", 256 => "ByLayer", _ => cr.ToString() };
            UpdateRowByHandle(handle, typ, lyr, col, $"{qt:F2}");
        }
        tr.Commit();
    }

    protected override void OnRefresh(object s, EventArgs e)
    {
        if (_doc is null || _ids.Count == 0) return;
        using var tr = _db.TransactionManager.StartTransaction();
        // Walking backwards lets RemoveAt drop erased ids without shifting indices still to be
        // visited; a failed row removal is swallowed so the loop continues.
        for (int i = _ids.Count - 1; i >= 0; i--)
        {
            var objId = _ids[i];
            if (objId.IsNull || objId.IsErased || objId.IsEffectivelyErased)
            {
                _ids.RemoveAt(i);
                try { RemoveRowByHandle(objId.Handle.ToString()); } catch { }
                continue;
            }
            if (tr.GetObject(objId, OpenMode.ForRead) is not Entity ent) continue;
            var qt = _cfg.GetQuantity?.Invoke(ent) ?? 0.0;
            var handle = objId.Handle.ToString();
            var typ = _cfg.TypeLabel?.Invoke(ent) ?? ent.GetType().Name;
            var lyr = ent.Layer ?? "?";
            var col = ent.ColorIndex;
            string colorStr = col switch { 0 => "ByBlock", 256 => "ByLayer", _ => col.ToString() };
            UpdateRowByHandle(handle, typ, lyr, colorStr, $"{qt:F2}");
        }
        tr.Commit();
        // Source text sync runs only after the transaction commits and only when a source text id
        // is set.
        if (!_sourceTextId.IsNull) SyncSourceInCommandContext();
    }
}

/// <summary>
/// ToString returns Label, which is what the drop-down shows; UnitDimension is 0 in every entry.
/// </summary>
public class NumberSumUnit
{
    public string Label, QuantityType, QuantityUnit;
    public string UnitSuffix, DisplayUnit;
    public int UnitDimension;
    public override string ToString() => Label;
    /// <summary>
    /// Order matters: GetDefaultUnit picks indices 1 to 3 for mm, cm and m, and index 0 as the
    /// fallback.
    /// </summary>
    public static readonly NumberSumUnit[] Entries = new[]
    {
        new NumberSumUnit { Label = "个 (无单位)",   QuantityType = "NumberCountSum",  QuantityUnit = "",    UnitSuffix = "",   DisplayUnit = "",   UnitDimension = 0 },
        new NumberSumUnit { Label = "毫米 (mm)",     QuantityType = "NumberLengthSum", QuantityUnit = "mm",  UnitSuffix = "",   DisplayUnit = "mm", UnitDimension = 0 },
        new NumberSumUnit { Label = "厘米 (cm)",     QuantityType = "NumberLengthSum", QuantityUnit = "cm",  UnitSuffix = "",   DisplayUnit = "cm", UnitDimension = 0 },
        new NumberSumUnit { Label = "米 (m)",        QuantityType = "NumberLengthSum", QuantityUnit = "m",   UnitSuffix = "",   DisplayUnit = "m",  UnitDimension = 0 },
        new NumberSumUnit { Label = "平方米 (m2)",   QuantityType = "NumberAreaSum",   QuantityUnit = "m^2", UnitSuffix = "²",  DisplayUnit = "m2", UnitDimension = 0 },
        new NumberSumUnit { Label = "立方米 (m3)",   QuantityType = "NumberVolumeSum", QuantityUnit = "m^3", UnitSuffix = "³", DisplayUnit = "m3", UnitDimension = 0 },
        new NumberSumUnit { Label = "千克 (kg)",     QuantityType = "NumberMassSum",   QuantityUnit = "kg",  UnitSuffix = "",   DisplayUnit = "kg", UnitDimension = 0 },
        new NumberSumUnit { Label = "吨 (t)",        QuantityType = "NumberMassSum",   QuantityUnit = "t",   UnitSuffix = "",   DisplayUnit = "t",  UnitDimension = 0 },
    };
}
