// Stand-in for the CAD host's page setup (Autodesk.AutoCAD.DatabaseServices.PlotSettings): the
// device, paper, scale, rotation and plot style table of a layout, changed through
// PlotSettingsValidator and kept in the drawing; the papers and style tables the validator offers
// are the ones of the stand-in's plotters (PlottingServices.PlotConfigManager).
using System;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.StandIn;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum StdScaleType
    {
        ScaleToFit = 0, StdScale1To128In = 1, StdScale1To64In = 2, StdScale1To1 = 16, StdScale1To2 = 17, StdScale1To4 = 18,
        StdScale1To5 = 19, StdScale1To8 = 20, StdScale1To10 = 21, StdScale1To16 = 22, StdScale1To20 = 23, StdScale1To30 = 24,
        StdScale1To40 = 25, StdScale1To50 = 26, StdScale1To100 = 27, StdScale2To1 = 28, StdScale4To1 = 29, StdScale8To1 = 30,
        StdScale10To1 = 31, StdScale100To1 = 32, StdScale1000To1 = 33,
    }

    public partial struct CustomScale
    {
        public CustomScale(double numerator, double denominator) { Numerator = numerator; Denominator = denominator; }
        public double Numerator { get; }
        public double Denominator { get; }
        public double GetScale() => Denominator == 0 ? 0 : Numerator / Denominator;
    }

    public partial class PlotSettings : DBObject
    {
        public PlotSettings() { }
        public PlotSettings(bool modelType) { ModelType = modelType; }

        public string PlotSettingsName { get; set; } = "";
        public bool ModelType { get; internal set; }
        public string PlotConfigurationName { get; internal set; } = "无";
        public string CanonicalMediaName { get; internal set; } = "";
        public string CurrentStyleSheet { get; internal set; } = "";
        public PlotRotation PlotRotation { get; internal set; }
        public PlotType PlotType { get; internal set; } = PlotType.Layout;
        public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;
        public bool PlotCentered { get; internal set; }
        public bool UseStandardScale { get; internal set; } = true;
        public StdScaleType StdScaleType { get; internal set; } = StdScaleType.StdScale1To1;
        public CustomScale CustomPrintScale { get; internal set; } = new CustomScale(1, 1);
        public bool PlotPlotStyles { get; set; } = true;
        public bool ScaleLineweights { get; set; }
        public bool PrintLineweights { get; set; } = true;
        public Point2d PlotOrigin { get; set; }

        /// <summary>The scale the standard scale type stands for (paper units per drawing unit).</summary>
        public double StdScale
        {
            get
            {
                if (StdScaleType == StdScaleType.ScaleToFit) return CustomPrintScale.GetScale();
                // The scale is read from the enum name, so the inch-foot types give the bare ratio
                // here: StdScale1To128In becomes "1To128" and gives 1/128, whereas AutoCAD's
                // 1/128" = 1'-0" scale stands for 1/1536.
                var name = StdScaleType.ToString().Replace("StdScale", "").Replace("In", "");
                var parts = name.Split(new[] { "To" }, StringSplitOptions.None);
                return parts.Length == 2 && double.TryParse(parts[0], out var a) && double.TryParse(parts[1], out var b) && b != 0 ? a / b : 1;
            }
        }

        /// <summary>Paper size of the canonical media (millimetres), landscape as the media is named.</summary>
        public Point2d PlotPaperSize => PlotConfig.MediaSize(CanonicalMediaName);
        /// <summary>
        /// This stub always reports a fixed margin of 5 on every side, whatever the device, paper
        /// or units; AutoCAD takes the margins from the printable area of the chosen device's
        /// media.
        /// </summary>
        public Extents2d PlotPaperMargins => new Extents2d(5, 5, 5, 5);

        public void CopyFrom(PlotSettings other)
        {
            Db?.TransactionManager.NoteOpenForWrite(this);
            var f = new DwgFields("PLOTSETTINGS");
            other.SaveSettings(f);
            LoadSettings(f);
        }

        internal void SaveSettings(DwgFields f)
        {
            f.Set("psname", PlotSettingsName);
            if (ModelType) f.Set("model", true);
            f.Set("device", PlotConfigurationName);
            if (CanonicalMediaName.Length > 0) f.Set("media", CanonicalMediaName);
            if (CurrentStyleSheet.Length > 0) f.Set("stylesheet", CurrentStyleSheet);
            f.Set("rotation", (int)PlotRotation);
            f.Set("plottype", (int)PlotType);
            if (PlotCentered) f.Set("centered", true);
            f.Set("stdscale", UseStandardScale);
            f.Set("stdscaletype", (int)StdScaleType);
            f.Set("customscale", DwgFields.D(CustomPrintScale.Numerator) + "," + DwgFields.D(CustomPrintScale.Denominator));
        }

        internal void LoadSettings(DwgFields f)
        {
            PlotSettingsName = f.Str("psname", "");
            ModelType = f.Bool("model");
            PlotConfigurationName = f.Str("device", "无");
            CanonicalMediaName = f.Str("media", "");
            CurrentStyleSheet = f.Str("stylesheet", "");
            PlotRotation = (PlotRotation)f.Int("rotation");
            PlotType = (PlotType)f.Int("plottype", (int)PlotType.Layout);
            PlotCentered = f.Bool("centered");
            UseStandardScale = f.Bool("stdscale", true);
            StdScaleType = (StdScaleType)f.Int("stdscaletype", (int)StdScaleType.StdScale1To1);
            var cs = f.Pt("customscale", new Point3d(1, 1, 0));
            CustomPrintScale = new CustomScale(cs.X, cs.Y);
        }

        protected internal override void SaveFields(DwgFields f) { base.SaveFields(f); SaveSettings(f); }
        protected internal override void LoadFields(DwgFields f) { base.LoadFields(f); LoadSettings(f); }
    }

    /// <summary>Changes a page setup: the device and paper must be ones the stand-in's plotters offer.</summary>
    public partial class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        private static void Write(PlotSettings ps) => ps.Db?.TransactionManager.NoteOpenForWrite(ps);

        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            var cfg = PlotConfigManager.Find(plotDeviceName)
                ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 没有这个输出设备：" + plotDeviceName);
            Write(plotSet);
            plotSet.PlotConfigurationName = cfg.DeviceName;
            plotSet.CanonicalMediaName = !string.IsNullOrEmpty(mediaName) && cfg.Media.Contains(mediaName) ? mediaName : cfg.Media.FirstOrDefault() ?? "";
        }
        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
        {
            var cfg = PlotConfigManager.Find(plotSet.PlotConfigurationName);
            if (cfg == null || !cfg.Media.Contains(mediaName)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 设备 " + plotSet.PlotConfigurationName + " 没有纸张 " + mediaName);
            Write(plotSet);
            plotSet.CanonicalMediaName = mediaName;
        }
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
        {
            var list = new StringCollection();
            var cfg = PlotConfigManager.Find(plotSet.PlotConfigurationName);
            if (cfg != null) list.AddRange(cfg.Media.ToArray());
            return list;
        }
        public string GetLocaleMediaName(PlotSettings plotSet, string canonicalName) => PlotConfig.LocaleName(canonicalName);
        public string GetLocaleMediaName(PlotSettings plotSet, int index) => PlotConfig.LocaleName(GetCanonicalMediaNameList(plotSet)[index]);
        public StringCollection GetPlotStyleSheetList()
        {
            var list = new StringCollection();
            list.AddRange(PlotConfigManager.StyleSheets.ToArray());
            return list;
        }
        public StringCollection GetPlotDeviceList()
        {
            var list = new StringCollection();
            list.AddRange(PlotConfigManager.Devices.Select(d => d.DeviceName).ToArray());
            return list;
        }
        /// <summary>
        /// This stub does nothing here; AutoCAD rereads the available plot devices, media and plot
        /// style tables so that the lists reflect the current configuration.
        /// </summary>
        public void RefreshLists(PlotSettings plotSet) { }
        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName)
        {
            if (!string.IsNullOrEmpty(styleSheetName) && !PlotConfigManager.StyleSheets.Contains(styleSheetName, StringComparer.OrdinalIgnoreCase))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 没有这个打印样式表：" + styleSheetName);
            Write(plotSet); plotSet.CurrentStyleSheet = styleSheetName ?? "";
        }
        public void SetPlotRotation(PlotSettings plotSet, PlotRotation plotRotation) { Write(plotSet); plotSet.PlotRotation = plotRotation; }
        public void SetPlotType(PlotSettings plotSet, PlotType plotType) { Write(plotSet); plotSet.PlotType = plotType; }
        public void SetPlotCentered(PlotSettings plotSet, bool isCentered) { Write(plotSet); plotSet.PlotCentered = isCentered; }
        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) { Write(plotSet); plotSet.UseStandardScale = useStandard; }
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) { Write(plotSet); plotSet.StdScaleType = scaleType; }
        public void SetCustomPrintScale(PlotSettings plotSet, CustomScale scale)
        {
            if (scale.Numerator <= 0 || scale.Denominator <= 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: 比例必须为正");
            Write(plotSet); plotSet.UseStandardScale = false; plotSet.CustomPrintScale = scale;
        }
        public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) { Write(plotSet); plotSet.PlotPaperUnits = units; }
        public void SetPlotOrigin(PlotSettings plotSet, Point2d origin) { Write(plotSet); plotSet.PlotOrigin = origin; }
    }
}
