/*
 * Keeps the chosen display units for length, area, volume and mass, saves them as indented JSON
 * under the application-data folder, and converts SI values (m, m², m³, kg) into those units.
 * Current loads on first access and caches the instance. Load falls back to defaults when the file
 * is missing, unreadable or deserializes to null, and Validate resets any unit outside its option
 * list. Conversions and labels use a dimension code: 1 length, 2 area, 3 volume, 4 mass.
 * Friendly-name maps turn unit keys into longer captions and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace CadQuantityTakeoffToolbox.Features.Sdk.Panels
{
    public sealed class UnitSettings
    {
        public string LengthUnit = "m";
        public string AreaUnit = "m2";
        public string VolumeUnit = "m3";
        public string MassUnit = "kg";

        public static readonly string[] LengthOptions = { "mm", "cm", "dm", "m", "km" };
        public static readonly string[] AreaOptions = { "mm2", "cm2", "dm2", "m2", "km2", "公顷", "亩" };
        public static readonly string[] VolumeOptions = { "mm3", "cm3", "dm3", "m3", "km3" };
        public static readonly string[] MassOptions = { "kg", "t" };

        /// <summary>
        /// Factors multiply an SI value into the target unit, and lookups ignore case. For example,
        /// 2.5 m shown in "cm" is 250.
        /// </summary>
        private static readonly Dictionary<string, double> LengthFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { {"mm",1000},{"cm",100},{"dm",10},{"m",1},{"km",0.001} };
        /// <summary>
        /// From square metres, 10000 m² gives 1 公顷 and 15 亩.
        /// </summary>
        private static readonly Dictionary<string, double> AreaFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { {"mm2",1e6},{"cm2",1e4},{"dm2",100},{"m2",1},{"km2",1e-6},{"公顷",1e-4},{"亩",1.5e-3} };
        private static readonly Dictionary<string, double> VolumeFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { {"mm3",1e9},{"cm3",1e6},{"dm3",1000},{"m3",1},{"km3",1e-9} };
        private static readonly Dictionary<string, double> MassFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { {"kg",1},{"t",0.001} };

        /// <summary>
        /// Turns unit keys into labels with superscripts; DisplayLabel and MassLabel show the raw
        /// key when a unit is not listed.
        /// </summary>
        private static readonly Dictionary<string, string> UnitDisplayLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"mm","mm"},{"cm","cm"},{"dm","dm"},{"m","m"},{"km","km"},
            {"mm2","mm²"},{"cm2","cm²"},{"dm2","dm²"},{"m2","m²"},{"km2","km²"},{"公顷","公顷"},{"亩","亩"},
            {"mm3","mm³"},{"cm3","cm³"},{"dm3","dm³"},{"m3","m³"},{"km3","km³"},
            {"kg","kg"},{"t","t"}
        };

        public static readonly Dictionary<string, string> FriendlyNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"mm","毫米(mm)"},{"cm","厘米(cm)"},{"dm","分米(dm)"},{"m","米(m)"},{"km","千米(km)"},
            {"mm2","平方毫米(mm2)"},{"cm2","平方厘米(cm2)"},{"dm2","平方分米(dm2)"},{"m2","平方米(m2)"},{"km2","平方千米(km2)"},{"公顷","公顷"},{"亩","亩"},
            {"mm3","立方毫米(mm3)"},{"cm3","立方厘米(cm3)"},{"dm3","立方分米(dm3)"},{"m3","立方米(m3)"},{"km3","立方千米(km3)"},
            {"kg","千克(kg)"},{"t","吨(t)"}
        };

        /// <summary>
        /// Built by inverting FriendlyNameMap, so it maps each caption back to its key.
        /// </summary>
        private static readonly Dictionary<string, string> ReverseFriendlyNameMap = CreateReverse();

        public static string FriendlyName(string key) { string v; return FriendlyNameMap.TryGetValue(key, out v) ? v : key; }
        private static Dictionary<string, string> CreateReverse() { var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); foreach (var kv in FriendlyNameMap) d[kv.Value] = kv.Key; return d; }
        /// <summary>
        /// An unknown caption is returned unchanged, so a bare unit key passes straight through.
        /// </summary>
        public static string KeyFromFriendlyName(string friendlyName) { string k; return ReverseFriendlyNameMap.TryGetValue(friendlyName, out k) ? k : friendlyName; }

        private static UnitSettings instance;
        public static UnitSettings Current { get { return instance ?? (instance = Load()); } }

        private static string SettingsFilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadQto", "unit_settings.json"); } }

        public static UnitSettings Load()
        {
            // Every exception is swallowed and ends in defaults. Validate uses case-sensitive
            // Array.IndexOf, so a stored "M" is reset to "m" even though factor lookups ignore
            // case.
            try { string p = SettingsFilePath; if (File.Exists(p)) { var s = JsonConvert.DeserializeObject<UnitSettings>(File.ReadAllText(p)); if (s != null) { Validate(s); return s; } } } catch { }
            return new UnitSettings();
        }

        /// <summary>
        /// Creates the folder first. Write failures are swallowed, so a failed save gives no error
        /// and the old file stays.
        /// </summary>
        public void Save() { try { string p = SettingsFilePath; Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, JsonConvert.SerializeObject(this, Formatting.Indented)); } catch { } }

        private static void Validate(UnitSettings s)
        {
            if (Array.IndexOf(LengthOptions, s.LengthUnit) < 0) s.LengthUnit = "m";
            if (Array.IndexOf(AreaOptions, s.AreaUnit) < 0) s.AreaUnit = "m2";
            if (Array.IndexOf(VolumeOptions, s.VolumeUnit) < 0) s.VolumeUnit = "m3";
            if (Array.IndexOf(MassOptions, s.MassUnit) < 0) s.MassUnit = "kg";
        }

        /// <summary>
        /// Example: dim 3 in "cm3" turns 0.002 m³ into 2000. An unknown dim, or a unit missing from
        /// its factor table, returns the value unchanged.
        /// </summary>
        public double SiToDisplay(double siValue, int dim)
        {
            if (dim == 1) { double f; return LengthFactors.TryGetValue(LengthUnit, out f) ? siValue * f : siValue; }
            if (dim == 2) { double f; return AreaFactors.TryGetValue(AreaUnit, out f) ? siValue * f : siValue; }
            if (dim == 3) { double f; return VolumeFactors.TryGetValue(VolumeUnit, out f) ? siValue * f : siValue; }
            if (dim == 4) return MassToDisplay(siValue);
            return siValue;
        }

        /// <summary>
        /// Any dim other than 1 to 4 gets the "kg" label.
        /// </summary>
        public string DisplayLabel(int dim)
        {
            string unit; string label;
            switch (dim)
            {
                case 1: unit = LengthUnit; break;
                case 2: unit = AreaUnit; break;
                case 3: unit = VolumeUnit; break;
                case 4: unit = MassUnit; break;
                default: unit = "kg"; break;
            }
            return UnitDisplayLabels.TryGetValue(unit, out label) ? label : unit;
        }

        /// <summary>
        /// Takes kilograms; 1500 kg shown in "t" is 1.5.
        /// </summary>
        public double MassToDisplay(double kgValue) { double f; return MassFactors.TryGetValue(MassUnit, out f) ? kgValue * f : kgValue; }
        public string MassLabel() { string v; return UnitDisplayLabels.TryGetValue(MassUnit, out v) ? v : MassUnit; }
    }
}
