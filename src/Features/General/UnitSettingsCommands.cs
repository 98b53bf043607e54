/*
 * Implements the UnitSettings command, which requires a login. It maps the drawing's INSUNITS to
 * "mm", "cm" or "m", then shows a modal dialog preloaded with that unit and the current quantity
 * units. The dialog stores each choice in its own properties through control events, and Run reads
 * those properties after the dialog closes. Only OK writes the chosen unit back to the database
 * and saves the four quantity units. The drawing unit and the quantity units are stored
 * separately.
 */
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using CadQuantityTakeoffToolbox.Features.Sdk;
using CadQuantityTakeoffToolbox.Features.Sdk.Panels;
using CadQuantityTakeoffToolbox;

namespace CadQuantityTakeoffToolbox.Features.General;

internal static class UnitSettingsCommands
{
    // AutoCAD INSUNITS values: 4 = mm, 5 = cm, 6 = m
    private const int InsunitsMm = 4;
    private const int InsunitsCm = 5;
    private const int InsunitsM = 6;

    [CadCommand("UnitSettings")]
    public static void Run()
    {
        // If RequireLogin returns false, the command ends before touching any document.
        if (!GeneralLicense.RequireLogin("UnitSettings")) return;

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        // With no active document there is no database to read or write, so the command returns
        // silently.
        if (doc == null)
            return;

        var ed = doc.Editor;
        var db = doc.Database;

        // Read current drawing units from database
        string currentDrawingUnit = InsunitsToUnitString((int)db.Insunits);

        // Load current quantity units
        var quantityUnits = Features.Sdk.Panels.UnitSettings.Current;

        // Show combined dialog
        using (var dlg = new UnitSettingsDialog(currentDrawingUnit, quantityUnits))
        {
            // The dialog blocks until it is closed. Any result other than OK discards everything
            // chosen in it.
            var result = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);

            if (result == DialogResult.OK)
            {
                // Write new drawing units to database
                SetDatabaseUnit(db, dlg.SelectedDrawingUnit);

                // Save quantity units
                quantityUnits.LengthUnit = dlg.LengthUnit;
                // These assignments change the object obtained from UnitSettings.Current, and Save
                // is called once after all four are set.
                quantityUnits.AreaUnit = dlg.AreaUnit;
                quantityUnits.VolumeUnit = dlg.VolumeUnit;
                quantityUnits.MassUnit = dlg.MassUnit;
                quantityUnits.Save();

                // The confirmation shows the display name for the drawing unit but the raw keys
                // for the four quantity units.
                ed.WriteMessage($"\n✓ 单位设置已保存：图纸单位={GetUnitDisplayName(dlg.SelectedDrawingUnit)}，工程量单位 长度={dlg.LengthUnit} 面积={dlg.AreaUnit} 体积={dlg.VolumeUnit} 质量={dlg.MassUnit}");
            }
        }
    }

    /// <summary>
    /// Any INSUNITS value other than 4, 5 or 6 falls back to "mm". For example, a drawing with
    /// INSUNITS 1 preselects millimetres, and pressing OK writes 4 back.
    /// </summary>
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

    /// <summary>
    /// Unknown keys are returned unchanged, so the message never prints an empty name.
    /// </summary>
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
    /// This is the reverse of InsunitsToUnitString, and an unknown key also maps to millimetres.
    /// Measurement is set to metric whichever unit is chosen.
    /// </summary>
    private static void SetDatabaseUnit(Database database, string unit)
    {
        int insunits = unit switch
        {
            "mm" => InsunitsMm,
            "cm" => InsunitsCm,
            "m" => InsunitsM,
            _ => InsunitsMm
        };

        using (var trans = database.TransactionManager.StartTransaction())
        {
            database.Insunits = (UnitsValue)insunits;
            database.Measurement = MeasurementValue.Metric;
            trans.Commit();
        }
    }

    /// <summary>
    /// Combined dialog for both drawing units and quantity units settings.
    /// </summary>
    private class UnitSettingsDialog : ToolboxDialog
    {
        /// <summary>
        /// These defaults are replaced in the constructor, and Run reads the final values after the
        /// dialog closes.
        /// </summary>
        public string SelectedDrawingUnit { get; private set; } = "mm";
        public string LengthUnit { get; private set; } = "m";
        public string AreaUnit { get; private set; } = "m2";
        public string VolumeUnit { get; private set; } = "m3";
        public string MassUnit { get; private set; } = "kg";

        public UnitSettingsDialog(string currentDrawingUnit, Features.Sdk.Panels.UnitSettings us)
        {
            // The properties are seeded before the controls exist, so pressing OK without changing
            // anything returns the current settings unchanged.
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

            // --- Group: Drawing units ---
            var grpDrawing = new GroupBox
            {
                Text = "图纸单位（写入当前图纸 INSUNITS）",
                Location = new Point(15, 12),
                Size = new Size(470, 86)
            };

            // InsunitsToUnitString returns only "mm", "cm" or "m", so exactly one of the three
            // buttons starts checked. The Tag values are not read here, because the selection is
            // tracked by the CheckedChanged handlers.
            var rbMm = new RadioButton
            {
                Text = "毫米 (mm)",
                Location = new Point(15, 42),
                Size = new Size(140, 24),
                Tag = "mm",
                Checked = currentDrawingUnit == "mm"
            };
            var rbCm = new RadioButton
            {
                Text = "厘米 (cm)",
                Location = new Point(165, 42),
                Size = new Size(140, 24),
                Tag = "cm",
                Checked = currentDrawingUnit == "cm"
            };
            var rbM = new RadioButton
            {
                Text = "米 (m)",
                Location = new Point(315, 42),
                Size = new Size(140, 24),
                Tag = "m",
                Checked = currentDrawingUnit == "m"
            };

            // Each handler acts only when its button becomes checked, because unchecking the
            // previous button also raises CheckedChanged.
            rbMm.CheckedChanged += (s, e) => { if (rbMm.Checked) SelectedDrawingUnit = "mm"; };
            rbCm.CheckedChanged += (s, e) => { if (rbCm.Checked) SelectedDrawingUnit = "cm"; };
            rbM.CheckedChanged += (s, e) => { if (rbM.Checked) SelectedDrawingUnit = "m"; };

            grpDrawing.Controls.AddRange(new Control[] { rbMm, rbCm, rbM });

            // --- Group: Quantity display units ---
            var grpQuantity = new GroupBox
            {
                Text = "工程量单位设置（显示单位，独立于图纸单位）",
                Location = new Point(15, 108),
                Size = new Size(470, 200)
            };

            var lblLen = new Label { Text = "长度", Location = new Point(15, 59), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };
            var cmbLen = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 57), Size = new Size(150, 22) };
            foreach (var s in Features.Sdk.Panels.UnitSettings.LengthOptions)
                cmbLen.Items.Add(Features.Sdk.Panels.UnitSettings.FriendlyName(s));
            // The initial selection is set before the SelectedIndexChanged handlers are attached
            // below, so it does not run them and LengthUnit keeps its seeded key.
            cmbLen.SelectedItem = Features.Sdk.Panels.UnitSettings.FriendlyName(LengthUnit);

            var lblArea = new Label { Text = "面积", Location = new Point(15, 91), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };
            var cmbArea = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 89), Size = new Size(150, 22) };
            foreach (var s in Features.Sdk.Panels.UnitSettings.AreaOptions)
                cmbArea.Items.Add(Features.Sdk.Panels.UnitSettings.FriendlyName(s));
            cmbArea.SelectedItem = Features.Sdk.Panels.UnitSettings.FriendlyName(AreaUnit);

            var lblVol = new Label { Text = "体积", Location = new Point(15, 123), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };
            var cmbVol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 121), Size = new Size(150, 22) };
            foreach (var s in Features.Sdk.Panels.UnitSettings.VolumeOptions)
                cmbVol.Items.Add(Features.Sdk.Panels.UnitSettings.FriendlyName(s));
            cmbVol.SelectedItem = Features.Sdk.Panels.UnitSettings.FriendlyName(VolumeUnit);

            var lblMass = new Label { Text = "质量", Location = new Point(15, 155), Size = new Size(60, 22), TextAlign = ContentAlignment.MiddleLeft };
            var cmbMass = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 153), Size = new Size(150, 22) };
            foreach (var s in Features.Sdk.Panels.UnitSettings.MassOptions)
                cmbMass.Items.Add(Features.Sdk.Panels.UnitSettings.FriendlyName(s));
            cmbMass.SelectedItem = Features.Sdk.Panels.UnitSettings.FriendlyName(MassUnit);

            // Each handler converts the displayed friendly name back to its key. When nothing is
            // selected, the handler leaves the property as it was.
            cmbLen.SelectedIndexChanged += (s, e) => { if (cmbLen.SelectedItem != null) LengthUnit = Features.Sdk.Panels.UnitSettings.KeyFromFriendlyName((string)cmbLen.SelectedItem); };
            cmbArea.SelectedIndexChanged += (s, e) => { if (cmbArea.SelectedItem != null) AreaUnit = Features.Sdk.Panels.UnitSettings.KeyFromFriendlyName((string)cmbArea.SelectedItem); };
            cmbVol.SelectedIndexChanged += (s, e) => { if (cmbVol.SelectedItem != null) VolumeUnit = Features.Sdk.Panels.UnitSettings.KeyFromFriendlyName((string)cmbVol.SelectedItem); };
            cmbMass.SelectedIndexChanged += (s, e) => { if (cmbMass.SelectedItem != null) MassUnit = Features.Sdk.Panels.UnitSettings.KeyFromFriendlyName((string)cmbMass.SelectedItem); };

            grpQuantity.Controls.AddRange(new Control[] {
                lblLen, cmbLen,
                lblArea, cmbArea,
                lblVol, cmbVol,
                lblMass, cmbMass
            });

            // --- Bottom buttons ---
            var btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(160, 322), Size = new Size(80, 28) };
            // Both buttons carry a DialogResult, so clicking either closes the modal form and
            // returns that result to ShowModalDialog without any extra handler.
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(260, 322), Size = new Size(80, 28) };

            Controls.AddRange(new Control[] { grpDrawing, grpQuantity, btnOk, btnCancel });
        }
    }
}
