// Stand-in for the CAD host's plotter configurations (Autodesk.AutoCAD.PlottingServices): the
// stand-in has the file plotters it can write itself ("DWG To PDF.pc3" writes a PDF, "PublishToWeb
// PNG.pc3" a PNG, both from the drawing's own geometry, see StandIn.PlotWriter) and the
// placeholder "无" (none); the plot style tables are the host's usual .ctb/.stb names.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.PlottingServices
{
    public partial class PlotConfig
    {
        internal PlotConfig(string name, string ext, bool toFile, params string[] media) { DeviceName = name; DefaultFileExtension = ext; IsPlotToFile = toFile; Media = media.ToList(); }
        public string DeviceName { get; }
        /// <summary>
        /// FullPath gives just the device name here, not the path of the configuration file as in
        /// the host.
        /// </summary>
        public string FullPath => DeviceName;
        public string DefaultFileExtension { get; }
        public bool IsPlotToFile { get; }
        public bool PlotToFileCapability => IsPlotToFile;
        internal List<string> Media { get; }

        /// <summary>ISO_full_bleed_A3_(420.00_x_297.00_MM) → (420, 297); an unknown name is A4 landscape.</summary>
        internal static Point2d MediaSize(string canonical)
        {
            var m = System.Text.RegularExpressions.Regex.Match(canonical ?? "", @"\(([\d.]+)_x_([\d.]+)_(MM|Inches|Pixels)\)");
            if (!m.Success) return new Point2d(297, 210);
            return new Point2d(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        internal static string LocaleName(string canonical)
        {
            var m = System.Text.RegularExpressions.Regex.Match(canonical ?? "", @"(A\d|Letter)_\(([\d.]+)_x_([\d.]+)_(MM|Inches|Pixels)\)");
            return m.Success ? m.Groups[1].Value + " (" + m.Groups[2].Value + " x " + m.Groups[3].Value + " " + (m.Groups[4].Value == "MM" ? "毫米" : m.Groups[4].Value) + ")" : canonical ?? "";
        }
    }

    public static partial class PlotConfigManager
    {
        internal static readonly List<PlotConfig> Devices = new List<PlotConfig>
        {
            new PlotConfig("无", "", false),
            new PlotConfig("DWG To PDF.pc3", "pdf", true,
                "ISO_full_bleed_A4_(297.00_x_210.00_MM)", "ISO_full_bleed_A3_(420.00_x_297.00_MM)",
                "ISO_full_bleed_A2_(594.00_x_420.00_MM)", "ISO_full_bleed_A1_(841.00_x_594.00_MM)", "ISO_full_bleed_A0_(1189.00_x_841.00_MM)"),
            new PlotConfig("PublishToWeb PNG.pc3", "png", true,
                "VGA_(640.00_x_480.00_Pixels)", "Sun_Hi-Res_(1600.00_x_1280.00_Pixels)"),
        };
        internal static readonly List<string> StyleSheets = new List<string> { "acad.ctb", "monochrome.ctb", "Grayscale.ctb", "acad.stb", "monochrome.stb" };
        private static PlotConfig _current = Devices[1];

        internal static PlotConfig Find(string name) =>
            Devices.FirstOrDefault(d => string.Equals(d.DeviceName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(System.IO.Path.GetFileNameWithoutExtension(d.DeviceName), name, StringComparison.OrdinalIgnoreCase));

        public static PlotConfig CurrentConfig => _current;
        public static PlotConfig SetCurrentConfig(string deviceName) => _current = Find(deviceName) ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: " + deviceName);
        public static StringCollection ColorDependentPlotStyles { get { var c = new StringCollection(); c.AddRange(StyleSheets.Where(s => s.EndsWith(".ctb")).ToArray()); return c; } }
        public static StringCollection NamedPlotStyles { get { var c = new StringCollection(); c.AddRange(StyleSheets.Where(s => s.EndsWith(".stb")).ToArray()); return c; } }
        /// <summary>
        /// RefreshList does nothing in this stub; in the host it rescans the plotter configurations
        /// and plot style tables.
        /// </summary>
        public static void RefreshList(RefreshCode refreshCode) { }
    }

    public enum RefreshCode { All = 0, AllDoIncludeCustom = 1 }
}
