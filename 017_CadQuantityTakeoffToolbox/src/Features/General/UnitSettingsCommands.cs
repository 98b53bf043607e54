/*
 * Lets the user change two independent unit settings in one modal dialog: the active drawing's
 * INSUNITS value, limited to mm, cm or m, and the display units that quantity reports use for
 * length, area, volume and mass. Run reads the drawing unit and the shared UnitSettings.Current
 * and passes both into the dialog as starting values. Only after OK does it write the drawing unit
 * into the database and copy the four display units back before saving them. The dialog itself
 * touches neither the drawing nor the settings; it only holds the user's choices in its
 * properties.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;

namespace CadQuantityTakeoffToolbox.Features.General;

/// <summary>
/// 基础设置：统一同时维护两套单位概念。
/// 1) <b>图纸单位</b>（INSUNITS）：会真实写回当前图纸数据库。
/// 2) <b>工程量单位</b>（长度/面积/体积/质量 的显示单位）：工程量统计的<b>显示层</b>单位，不改图纸。
/// </summary>
internal static class UnitSettingsCommands
{
    /// <summary>
    /// Enum values are cast to int so they can serve as constant patterns in the switch expressions
    /// below.
    /// </summary>
    private const int InsunitsMm = (int)UnitsValue.Millimeters;
    private const int InsunitsCm = (int)UnitsValue.Centimeters;
    private const int InsunitsM = (int)UnitsValue.Meters;

    [CadCommand("UnitSettings")]
    public static void Run()
    {
        if (!GeneralLicense.RequireLogin("UnitSettings")) return;
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        var ed = doc.Editor;
        var database = doc.Database;

        // Any INSUNITS other than mm, cm or m maps to "mm", so such a drawing opens with
        // millimeters checked, and pressing OK rewrites its INSUNITS to millimeters.
        var currentDrawingUnit = InsunitsToUnitString((int)database.Insunits);
        var us = UnitSettings.Current;

        using var dlg = new UnitSettingsDialog(currentDrawingUnit, us);
        // Only the OK button carries DialogResult.OK; Cancel or closing the window leaves both the
        // drawing and the saved settings untouched.
        if (Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg) == DialogResult.OK)
        {
            // 1) 图纸单位 → 写回当前 DWG（INSUNITS）
            SetDatabaseUnit(database, dlg.SelectedDrawingUnit);
            // 2) 工程量显示单位 → 持久化
            us.LengthUnit = dlg.LengthUnit;
            us.AreaUnit = dlg.AreaUnit;
            us.VolumeUnit = dlg.VolumeUnit;
            us.MassUnit = dlg.MassUnit;
            // Persists the shared settings object that Run read at the start; the drawing unit is
            // not part of it and is stored only in the drawing database.
            us.Save();

            ed.WriteMessage("\n✓ 单位设置已保存：图纸单位={0}，工程量单位 长度={1} 面积={2} 体积={3} 质量={4}",
                GetUnitDisplayName(dlg.SelectedDrawingUnit),
                dlg.LengthUnit, dlg.AreaUnit, dlg.VolumeUnit, dlg.MassUnit);
        }
    }

    private static string InsunitsToUnitString(int insunits)
    {
        return insunits switch
        {
            InsunitsMm => "mm",
            InsunitsCm => "cm",
            InsunitsM => "m",
            _ => "mm"
        };
    }

    private static string GetUnitDisplayName(string unit)
    {
        return unit switch
        {
            "mm" => "毫米 (mm)",
            "cm" => "厘米 (cm)",
            "m" => "米 (m)",
            _ => unit
        };
    }

    /// <summary>
    /// Writes INSUNITS inside a transaction, with an unknown string falling back to millimeters,
    /// and forces the drawing's Measurement to metric for every choice, matching the three metric
    /// units offered.
    /// </summary>
    private static void SetDatabaseUnit(Database database, string unit)
    {
        var insunits = unit switch
        {
            "mm" => InsunitsMm,
            "cm" => InsunitsCm,
            "m" => InsunitsM,
            _ => InsunitsMm
        };

        using var tr = database.TransactionManager.StartTransaction();
        database.Insunits = (Autodesk.AutoCAD.DatabaseServices.UnitsValue)insunits;
        database.Measurement = MeasurementValue.Metric;
        tr.Commit();
    }

    private class UnitSettingsDialog : ToolboxDialog
    {
        /// <summary>
        /// These are the results Run reads after OK; each starts from the values passed to the
        /// constructor and changes only through the event handlers below.
        /// </summary>
        public string SelectedDrawingUnit { get; private set; } = "mm";
        public string LengthUnit { get; private set; } = "m";
        public string AreaUnit { get; private set; } = "m2";
        public string VolumeUnit { get; private set; } = "m3";
        public string MassUnit { get; private set; } = "kg";

        public UnitSettingsDialog(string currentDrawingUnit, UnitSettings us)
        {
            SelectedDrawingUnit = currentDrawingUnit;
            LengthUnit = us.LengthUnit;
            AreaUnit = us.AreaUnit;
            VolumeUnit = us.VolumeUnit;
            MassUnit = us.MassUnit;

            Text = "单位设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(500, 380);

            // —— 图纸单位（写入数据库）——
            var grpDraw = new GroupBox
            {
                Text = "图纸单位（写入当前图纸 INSUNITS）",
                Location = new Point(15, 12),
                Size = new Size(470, 86)
            };

            // currentDrawingUnit is always one of the three tags, because InsunitsToUnitString
            // returns nothing else, so exactly one button starts checked.
            var rbMm = new RadioButton { Text = "毫米 (mm)", Location = new Point(15, 42), Size = new Size(140, 24), Tag = "mm", Checked = currentDrawingUnit == "mm" };
            var rbCm = new RadioButton { Text = "厘米 (cm)", Location = new Point(165, 42), Size = new Size(140, 24), Tag = "cm", Checked = currentDrawingUnit == "cm" };
            var rbM = new RadioButton { Text = "米 (m)", Location = new Point(315, 42), Size = new Size(140, 24), Tag = "m", Checked = currentDrawingUnit == "m" };

            // CheckedChanged also fires when a button becomes unchecked, so each handler acts only
            // when its own button turns checked.
            rbMm.CheckedChanged += (s, e) => { if (rbMm.Checked) SelectedDrawingUnit = "mm"; };
            rbCm.CheckedChanged += (s, e) => { if (rbCm.Checked) SelectedDrawingUnit = "cm"; };
            rbM.CheckedChanged += (s, e) => { if (rbM.Checked) SelectedDrawingUnit = "m"; };

            grpDraw.Controls.AddRange(new Control[] { rbMm, rbCm, rbM });

            // —— 工程量单位（显示层，不改图纸）——
            var grpQ = new GroupBox
            {
                Text = "工程量单位设置（显示单位，独立于图纸单位）",
                Location = new Point(15, 108),
                Size = new Size(470, 200)
            };

            // Each quantity row sits 32 pixels below the previous one: row 0 puts the label at y
            // 59 and the combo at y 57, and row 3 puts them at 155 and 153.
            int row = 0;
            Label MakeLabel(string text, int y) => new() { Text = text, Location = new Point(15, y), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };

            // 长度
            var lbLen = MakeLabel("长度", 59 + row * 32);
            var cmbLen = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 57 + row * 32), Size = new Size(150, 22) };
            foreach (var opt in UnitSettings.LengthOptions) cmbLen.Items.Add(UnitSettings.FriendlyName(opt));
            // The list holds friendly names, not keys; if the stored key's friendly name is not
            // among the options, nothing is selected and LengthUnit keeps the stored value unless
            // the user picks one.
            cmbLen.SelectedItem = UnitSettings.FriendlyName(LengthUnit);
            row++;

            // 面积
            var lbArea = MakeLabel("面积", 59 + row * 32);
            var cmbArea = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 57 + row * 32), Size = new Size(150, 22) };
            foreach (var opt in UnitSettings.AreaOptions) cmbArea.Items.Add(UnitSettings.FriendlyName(opt));
            cmbArea.SelectedItem = UnitSettings.FriendlyName(AreaUnit);
            row++;

            // 体积
            var lbVol = MakeLabel("体积", 59 + row * 32);
            var cmbVol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 57 + row * 32), Size = new Size(150, 22) };
            foreach (var opt in UnitSettings.VolumeOptions) cmbVol.Items.Add(UnitSettings.FriendlyName(opt));
            cmbVol.SelectedItem = UnitSettings.FriendlyName(VolumeUnit);
            row++;

            // 质量
            var lbMass = MakeLabel("质量", 59 + row * 32);
            var cmbMass = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 57 + row * 32), Size = new Size(150, 22) };
            foreach (var opt in UnitSettings.MassOptions) cmbMass.Items.Add(UnitSettings.FriendlyName(opt));
            cmbMass.SelectedItem = UnitSettings.FriendlyName(MassUnit);

            // 事件：下拉选择
            cmbLen.SelectedIndexChanged += (s, e) => { if (cmbLen.SelectedItem is string f) LengthUnit = UnitSettings.KeyFromFriendlyName(f); };
            // The handlers turn the chosen friendly name back into a key with KeyFromFriendlyName;
            // they are attached after the initial selections, so opening the dialog does not
            // rewrite the properties.
            cmbArea.SelectedIndexChanged += (s, e) => { if (cmbArea.SelectedItem is string f) AreaUnit = UnitSettings.KeyFromFriendlyName(f); };
            cmbVol.SelectedIndexChanged += (s, e) => { if (cmbVol.SelectedItem is string f) VolumeUnit = UnitSettings.KeyFromFriendlyName(f); };
            cmbMass.SelectedIndexChanged += (s, e) => { if (cmbMass.SelectedItem is string f) MassUnit = UnitSettings.KeyFromFriendlyName(f); };

            grpQ.Controls.AddRange(new Control[] { lbLen, cmbLen, lbArea, cmbArea, lbVol, cmbVol, lbMass, cmbMass });

            // —— 按钮 ——
            var btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(160, 322), Size = new Size(80, 28) };
            // Both buttons set DialogResult, which closes the modal dialog and becomes the value
            // ShowModalDialog returns to Run.
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(260, 322), Size = new Size(80, 28) };

            Controls.AddRange(new Control[] { grpDraw, grpQ, btnOk, btnCancel });
        }
    }
}
